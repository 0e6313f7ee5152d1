using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// First-run consent to the OCR provider terms (<see cref="TermsConsent"/>). Asked until the
/// accepted version is current; declining ends the start.
/// </summary>
public sealed class TermsForm : Form
{
    /// <summary>True when the terms are (or now become) accepted; false when the user declines.</summary>
    public static bool EnsureAccepted(AppSettings settings)
    {
        // The dialog appears only while the stored version is not accepted as current.
        if (TermsConsent.IsAccepted(settings.TermsAcceptedVersion)) return true;
        using var form = new TermsForm();
        // Only the Accept button returns OK. Esc goes to the CancelButton, and closing the window
        // also returns Cancel, so either one counts as declining.
        if (form.ShowDialog() == DialogResult.OK)
        {
            settings.Update(s => s.TermsAcceptedVersion = TermsConsent.CurrentVersion);
            return true;
        }
        // A decline is written only when ShouldSaveDecline allows it for a newly created settings
        // file. Otherwise the settings stay as they were.
        if (TermsConsent.ShouldSaveDecline(settings.CreatedNew))
        {
            settings.Update(s => s.TermsAcceptedVersion = TermsConsent.NotAccepted);
        }
        return false;
    }

    private TermsForm()
    {
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
        Text = LocaleManager.Get("TermsTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The dialog has no owner window, and the taskbar entry keeps it reachable.
        ShowInTaskbar = true;
        UiLayout.ApplyAppIcon(this);

        int margin = UiLayout.FormMargin;
        int formWidth = UiLayout.Px(560);
        var bodyBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Left = margin,
            Top = margin,
            Width = formWidth - margin * 2,
            Height = UiLayout.Px(260),
            Text = string.Format(LocaleManager.Get("TermsBody"), TermsConsent.FormatVersion(TermsConsent.CurrentVersion)),
            BackColor = SystemColors.Window,
            TabStop = false,
        };
        var declineBtn = new Button
        {
            Height = UiLayout.ControlHeight,
            Text = LocaleManager.Get("TermsDecline"),
            DialogResult = DialogResult.Cancel,
        };
        var acceptBtn = new Button
        {
            Height = UiLayout.ControlHeight,
            Text = LocaleManager.Get("TermsAccept"),
            DialogResult = DialogResult.OK,
        };
        UiLayout.FitButton(declineBtn, Font, UiLayout.ButtonMinWidth, 24);
        UiLayout.FitButton(acceptBtn, Font, UiLayout.ButtonMinWidth, 24);
        // Both buttons are sized by FitButton first, then right-aligned. Decline sits at the right
        // margin, and Accept sits 8 px to its left.
        declineBtn.Left = formWidth - margin - declineBtn.Width;
        acceptBtn.Left = declineBtn.Left - UiLayout.Px(8) - acceptBtn.Width;
        acceptBtn.Top = declineBtn.Top = bodyBox.Bottom + margin;

        Controls.AddRange([bodyBox, acceptBtn, declineBtn]);
        AcceptButton = acceptBtn;
        CancelButton = declineBtn;
        // The height follows the buttons, so this must come after their Top is set.
        ClientSize = new Size(formWidth, declineBtn.Bottom + margin);
        Shown += (_, _) => acceptBtn.Focus();
    }
}
