/*
 * Provides two modal dialogs. The first is a wait window that polls three caller-supplied
 * delegates on a UI timer and closes itself by setting DialogResult to OK when startup is
 * finished, to Abort when it is overdue, or to Cancel from its button. The second is a message box
 * built from LocaleManager strings. It lays out its controls in units derived from the font
 * height, can show a check box, and refuses user closing for Yes/No boxes. The static Show helpers
 * play the icon's sound, build the box, show it modally and dispose it.
 */
using Sylavo.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sylavo.UI
{
    /// <summary>
    /// Wait window shown while LibreOffice is initializing. Polls the shared
    /// wrapper instance's start state (and the LibreOfficeNavigator overdue
    /// rule) without blocking the UI thread, and offers a Cancel button.
    /// </summary>
    internal sealed class LibreOfficeWaitForm : Form
    {
        /// <summary>
        /// Sets how often the delegates are checked, so the message switch and the overdue check
        /// both react within about 100 ms.
        /// </summary>
        private const int PollIntervalMs = 100;
        private const int MessageWidth = 320;
        private readonly Func<bool> _isConnected;
        private readonly Func<bool> _isFinished;
        private readonly Func<long> _elapsedMs;
        private readonly Label _message;
        private readonly Button _cancelBtn;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so Poll can change the label and
        /// DialogResult without marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = PollIntervalMs };
        private long _connectedAtMs = -1; // -1 until the startup connection succeeds

        /// <summary>
        /// The delegates are read only inside Poll; elapsedMs is the single clock used both for the
        /// connection time and for the overdue check.
        /// </summary>
        public LibreOfficeWaitForm(Func<bool> isConnected, Func<bool> isFinished, Func<long> elapsedMs)
        {
            _isConnected = isConnected;
            _isFinished = isFinished;
            _elapsedMs = elapsedMs;

            Text = "LibreOffice";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false; // the Cancel button is the only way out
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            UiLayout.ApplySubWindowStyle(this);
            Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
            int margin = UiLayout.FormMargin;
            int contentW = UiLayout.Px(MessageWidth);

            // A MaximumSize of width contentW and height 0 lets the label wrap at the content
            // width and grow only downward.
            _message = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(contentW, 0),
                Left = margin,
                Top = margin,
                Text = LocaleManager.Get("LoWaitConnecting")
            };
            // Clicking the button sets DialogResult to Cancel, which ends the modal loop; the
            // FormClosed handler then stops the timer.
            _cancelBtn = new Button
            {
                Text = LocaleManager.Get("CancelBtn"),
                DialogResult = DialogResult.Cancel,
                AutoSize = false
            };
            UiLayout.FitButton(_cancelBtn, Font, UiLayout.Px(88));
            _cancelBtn.Height = UiLayout.Px(30);

            Controls.Add(_message);
            Controls.Add(_cancelBtn);
            // Maps Esc to the Cancel button, since there is no title-bar close button.
            CancelButton = _cancelBtn;

            // Size to fit BOTH localized message lines so the button never moves
            // when the second line appears.
            int msgH = Math.Max(
                TextRenderer.MeasureText(LocaleManager.Get("LoWaitConnecting"), Font,
                    new Size(contentW, 0), TextFormatFlags.WordBreak).Height,
                TextRenderer.MeasureText(LocaleManager.Get("LoWaitOpening"), Font,
                    new Size(contentW, 0), TextFormatFlags.WordBreak).Height);
            _cancelBtn.Top = margin + msgH + margin;
            // Right-aligns the button to the content edge; with margin 12, contentW 320 and a
            // button 88 wide, Left = 12 + 320 - 88 = 244.
            _cancelBtn.Left = margin + contentW - _cancelBtn.Width;
            ClientSize = new Size(margin + contentW + margin, _cancelBtn.Bottom + margin);

            ThemeManager.Apply(this);

            _timer.Tick += (_, _) => Poll();
            // Polls once on Shown so an already finished startup returns at once instead of after
            // the first tick; the timer starts only after the form is visible.
            Shown += (_, _) => { Poll(); _timer.Start(); };
            // Stopping here keeps Poll from running against a closed form.
            FormClosed += (_, _) => _timer.Stop();
        }

        private void Poll()
        {
            // Checked first, so a terminal state wins over the overdue check in the same tick.
            if (_isFinished())
            {
                // The wrapper reached a terminal state - hand control back to
                // the caller.
                DialogResult = DialogResult.OK;
                return;
            }
            long elapsed = _elapsedMs();
            // The negative sentinel makes the message switch and the timestamp happen only once,
            // at the first tick that sees the connection.
            if (_connectedAtMs < 0 && _isConnected())
            {
                // Once the connection is up, switch the message.
                _connectedAtMs = elapsed;
                _message.Text = LocaleManager.Get("LoWaitOpening");
            }
            // Runs after the connection check, so a time recorded in this tick is already passed
            // in; while not connected, -1 is passed. Abort lets the caller tell a timeout apart
            // from OK and Cancel.
            if (LibreOfficeNavigator.IsOverdue(documentRegistered: false, elapsed, _connectedAtMs))
            {
                // Startup took too long.
                DialogResult = DialogResult.Abort;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Message box that follows the app's <see cref="LocaleManager"/> language
    /// instead of the operating system language. It uses the app's resources
    /// and default font, is modal, can show an optional check box, and plays
    /// the standard alert sound for its icon.
    /// </summary>
    internal sealed class LocalizedMessageBox : Form
    {
        private const int BodyMaxWidthUnits = 26;
        private const int MinContentWidthUnits = 14;
        private const int IconSizeUnits = 2;
        private readonly Icon? _icon;
        private readonly CheckBox? _check;
        private readonly bool _disableCloseButton;

        internal bool IsChecked => _check?.Checked ?? false;

        internal LocalizedMessageBox(string text, string heading, MessageBoxIcon icon)
            : this(text, heading, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1)
        {
        }

        internal LocalizedMessageBox(string text, string heading, MessageBoxButtons buttons,
            MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, string? checkBoxText = null)
        {
            Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
            Text = heading;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiLayout.ApplySubWindowStyle(this);

            // All sizes scale from unit. For example, with Font.Height 15: unit 15, gap 15*3/4 =
            // 11, icon 30 px square, and a body wrap width of 390 px.
            int unit = Math.Max(MinContentWidthUnits, Font.Height);
            int margin = Math.Max(unit, UiLayout.FormMargin);
            int gap = unit * 3 / 4;
            int iconEdge = unit * IconSizeUnits;

            Icon? iconImage = SystemIconFor(icon);
            // Builds an icon of the required edge size from the system icon; this copy belongs to
            // the box and is freed in Dispose.
            _icon = iconImage == null ? null : new Icon(iconImage, iconEdge, iconEdge);
            Panel? iconBox = null;
            if (_icon != null)
            {
                iconBox = new Panel { Left = margin, Top = margin, Width = iconEdge, Height = iconEdge };
                // The icon is drawn by hand in Paint so it fills the panel at iconEdge size.
                iconBox.Paint += IconBox_Paint;
            }

            // Without an icon the text starts at the margin; otherwise it starts after the icon
            // column plus the gap.
            int textLeft = margin + (_icon == null ? 0 : iconEdge + gap);
            // Body text
            Label label = new()
            {
                Left = textLeft,
                Top = margin,
                AutoSize = true,
                MaximumSize = new Size(unit * BodyMaxWidthUnits, 0),
                Font = Font,
                Text = text
            };
            // Asking with the wrap width wraps under Mono too, whose PreferredSize ignores MaximumSize;
            // the minimum keeps Mono's AutoSize from cutting the label back to one line.
            Size labelSize = label.GetPreferredSize(new Size(label.MaximumSize.Width, 0));
            label.MinimumSize = labelSize;
            // Example: with iconEdge 30 and a label 15 high, Top becomes margin + 7.
            if (iconBox != null && labelSize.Height < iconEdge)
            {
                // Short body text: centre it vertically against the icon.
                label.Top = margin + (iconEdge - labelSize.Height) / 2;
            }

            // Content width covers the icon column plus the text, with a floor of unit * 14 (210
            // px when unit is 15).
            int contentW = Math.Max(textLeft - margin + labelSize.Width, unit * MinContentWidthUnits);
            // rowBottom is the lowest edge so far; the check box and then the buttons are stacked
            // below it.
            int rowBottom = margin + Math.Max(iconBox?.Height ?? 0, labelSize.Height);
            CheckBox? check = null;
            if (checkBoxText != null)
            {
                // Optional "don't show again"-style check box under the text.
                check = new CheckBox
                {
                    AutoSize = true,
                    Font = Font,
                    Text = checkBoxText,
                    Left = textLeft
                };
                check.Top = rowBottom + unit / 2;
                Size checkSize = check.PreferredSize;
                // Widens the content if the check box text is wider than the body text.
                contentW = Math.Max(contentW, textLeft - margin + checkSize.Width);
                rowBottom = check.Top + checkSize.Height;
            }
            _check = check;

            // Buttons, right-aligned in localized YES / NO / ... order.
            int gapBtn = UiLayout.ControlGap;
            List<Button> buttonCtrls = new();
            int row = 0;
            // ButtonSpecFor always returns at least one entry, so buttonCtrls is never empty and
            // the indexing below cannot fail.
            foreach ((string textId, DialogResult result) in ButtonSpecFor(buttons))
            {
                Button b = new Button
                {
                    Text = LocaleManager.Get(textId),
                    Height = UiLayout.ControlHeight,
                    Font = Font,
                    DialogResult = result
                };
                UiLayout.FitButton(b, Font, UiLayout.ButtonMinWidth);
                row += b.Width;
                buttonCtrls.Add(b);
            }
            // row is the total button strip width: the sum of the button widths plus one gap
            // between each pair.
            row += gapBtn * (buttonCtrls.Count - 1);
            contentW = Math.Max(contentW, row);
            // The first button starts where the strip ends flush with the right content edge; the
            // strip can itself widen the content.
            int x = margin + contentW - row;
            int btnTop = rowBottom + unit;
            foreach (Button b in buttonCtrls)
            {
                b.Left = x;
                b.Top = btnTop;
                x += b.Width + gapBtn;
            }

            // The height uses the first button as the height of the whole row.
            ClientSize = new Size(margin * 2 + contentW, btnTop + buttonCtrls[0].Height + margin);

            // Maps the default button to an index; an index past the end falls back to the first
            // button, so Button3 on a Yes/No box selects Yes.
            int defaultIndex = defaultButton == MessageBoxDefaultButton.Button2 ? 1
                : defaultButton == MessageBoxDefaultButton.Button3 ? 2 : 0;
            if (defaultIndex >= buttonCtrls.Count)
            {
                defaultIndex = 0;
            }
            // Enter triggers the default button.
            AcceptButton = buttonCtrls[defaultIndex];
            if (buttons == MessageBoxButtons.YesNo)
            {
                // No close button on YES/NO boxes: only the buttons close it.
                _disableCloseButton = true;
                // Alt+F4 and the title-bar close arrive as UserClosing and are refused. Clicking a
                // button still closes the box (Mono reports that close as UserClosing too, with the
                // button's Yes/No already set).
                FormClosing += (_, e) =>
                {
                    // Only user-initiated closes without a Yes or No result are cancelled;
                    // programmatic closes and button clicks pass.
                    if (e.CloseReason == CloseReason.UserClosing && DialogResult is not (DialogResult.Yes or DialogResult.No))
                    {
                        e.Cancel = true;
                    }
                };
            }
            else
            {
                // Esc picks the Cancel button if there is one; otherwise it picks the first
                // button, so Esc on an OK box returns OK.
                CancelButton = buttonCtrls.FirstOrDefault(b => b.DialogResult == DialogResult.Cancel) ?? buttonCtrls[0];
            }
            if (iconBox != null)
            {
                Controls.Add(iconBox);
            }
            Controls.Add(label);
            if (_check != null)
            {
                Controls.Add(_check);
            }
            Controls.AddRange(buttonCtrls.ToArray());
            // Gives keyboard focus to the default button, not just the Enter mapping.
            buttonCtrls[defaultIndex].Select();
            ThemeManager.Apply(this);
        }

        // Grays out the system menu's Close item for YES/NO boxes.
        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bRevert);

        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// These are the standard Win32 values for the Close system command, for addressing a menu
        /// item by command id, and for the grayed state.
        /// </summary>
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x0;
        private const uint MF_GRAYED = 0x1;
        /// <summary>
        /// The system menu exists only once the window handle does, so graying is done here, after
        /// the base handler runs.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_disableCloseButton)
            {
                try
                {
                    IntPtr hMenu = GetSystemMenu(Handle, false);
                    EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
                }
                catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
                {
                    // No user32 system menu on this platform (Mono): the box still refuses
                    // UserClosing in FormClosing.
                }
            }
        }

        /// <summary>
        /// Convenience overload for an OK-only box; the result is discarded.
        /// </summary>
        public static void Show(IWin32Window? owner, string text, string heading, MessageBoxIcon icon)
        {
            Show(owner, text, heading, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// The sound plays before the box is built. Without an owner the box centres on the screen.
        /// The using declaration disposes the box and its icon copy once ShowDialog returns.
        /// </summary>
        public static DialogResult Show(IWin32Window? owner, string text, string heading,
            MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            PlaySound(icon);
            using LocalizedMessageBox box = new(text, heading, buttons, icon, defaultButton);
            box.StartPosition = owner == null
                ? FormStartPosition.CenterScreen
                : FormStartPosition.CenterParent;
            return box.ShowDialog(owner);
        }

        /// <summary>
        /// IsChecked is read after ShowDialog returns but before the box is disposed at the end of
        /// scope. It reflects the check box however the box was closed.
        /// </summary>
        public static bool ShowWithCheck(IWin32Window? owner, string text, string heading,
            MessageBoxIcon icon, string checkBoxText)
        {
            PlaySound(icon);
            using LocalizedMessageBox box = new(text, heading, MessageBoxButtons.OK,
                icon, MessageBoxDefaultButton.Button1, checkBoxText);
            box.StartPosition = owner == null
                ? FormStartPosition.CenterScreen
                : FormStartPosition.CenterParent;
            box.ShowDialog(owner);
            return box.IsChecked;
        }

        /// <summary>
        /// Localized button set for each <see cref="MessageBoxButtons"/> value
        /// used by the app (see <see cref="LocaleManager"/> ids OkBtn/YesBtn/
        /// NoBtn/RetryBtn/CancelBtn).
        /// </summary>
        internal static (string TextId, DialogResult Result)[] ButtonSpecFor(MessageBoxButtons buttons)
        {
            // Any other value, such as YesNoCancel or AbortRetryIgnore, falls back to a single OK
            // button.
            return buttons switch
            {
                MessageBoxButtons.OKCancel => [("OkBtn", DialogResult.OK), ("CancelBtn", DialogResult.Cancel)],
                MessageBoxButtons.YesNo => [("YesBtn", DialogResult.Yes), ("NoBtn", DialogResult.No)],
                MessageBoxButtons.RetryCancel => [("RetryBtn", DialogResult.Retry), ("CancelBtn", DialogResult.Cancel)],
                _ => [("OkBtn", DialogResult.OK)]
            };
        }

        private static Icon? SystemIconFor(MessageBoxIcon icon)
        {
            // The enum aliases Hand/Stop, Asterisk and Exclamation share values with Error,
            // Information and Warning and take the same branches. None gives null, so no icon
            // column is laid out.
            return icon switch
            {
                MessageBoxIcon.Error => SystemIcons.Error,
                MessageBoxIcon.Question => SystemIcons.Question,
                MessageBoxIcon.Warning => SystemIcons.Warning,
                MessageBoxIcon.Information => SystemIcons.Information,
                _ => null
            };
        }

        private static void PlaySound(MessageBoxIcon icon)
        {
            // Uses the same icon-to-sound pairing as SystemIconFor; no sound plays for None.
            switch (icon)
            {
                case MessageBoxIcon.Error:
                    System.Media.SystemSounds.Hand.Play();
                    break;
                case MessageBoxIcon.Question:
                    System.Media.SystemSounds.Question.Play();
                    break;
                case MessageBoxIcon.Warning:
                    System.Media.SystemSounds.Exclamation.Play();
                    break;
                case MessageBoxIcon.Information:
                    System.Media.SystemSounds.Asterisk.Play();
                    break;
            }
        }

        private void IconBox_Paint(object? sender, PaintEventArgs e)
        {
            // Guards against a paint with no icon or from a non-control sender.
            if (_icon == null || sender is not Control c)
            {
                return;
            }
            e.Graphics.DrawIcon(_icon, new Rectangle(0, 0, c.Width, c.Height));
        }

        protected override void Dispose(bool disposing)
        {
            // Only the resized icon is disposed here; the SystemIcons instance it was built from
            // is left alone.
            if (disposing)
            {
                _icon?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
