/*
 * Shows a fixed dialog with the saved custom text extensions, one per line, in a multiline box,
 * and writes the parsed lines back through settings.Update when OK is clicked. ParseLines splits
 * on CR and LF, trims, drops blank lines and keeps the first of any case-insensitive duplicates,
 * so "txt\r\nTXT\r\n\r\n log " is saved as ["txt", "log"]. Controls are stacked from the margin
 * downward, and the window size follows from the last button.
 */
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Search targets ▸ text ▸ "Custom extensions" (Pro): extra extensions searched as plain text,
/// one per line. Saved on OK; the scan normalises each entry (FileScanner.NormalizeExtension).
/// </summary>
public sealed class CustomTextExtensionsForm : Form
{
    public CustomTextExtensionsForm(AppSettings settings)
    {
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
        Text = L("CustomExtTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        UiLayout.ApplySubWindowStyle(this);

        int margin = UiLayout.FormMargin;
        int width = UiLayout.Px(360);
        var note = new Label
        {
            Left = margin, Top = margin, Width = width, AutoSize = false, Height = UiLayout.Px(40),
            Text = L("CustomExtNote"),
        };
        var box = new TextBox
        {
            Left = margin, Top = note.Bottom + UiLayout.Px(6), Width = width, Height = UiLayout.Px(180),
            Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
            Text = string.Join(Environment.NewLine, settings.CustomTextExtensions),
        };
        var okBtn = new Button { Height = UiLayout.ControlHeight, Text = LocaleManager.Get("OkBtn"), DialogResult = DialogResult.OK };
        var cancelBtn = new Button { Height = UiLayout.ControlHeight, Text = LocaleManager.Get("CancelBtn"), DialogResult = DialogResult.Cancel };
        UiLayout.FitButton(okBtn, Font, UiLayout.ButtonMinWidth);
        UiLayout.FitButton(cancelBtn, Font, UiLayout.ButtonMinWidth);
        // Cancel's right edge lines up with the box's right edge (margin + width), and OK sits 8
        // logical px to its left; FitButton has already set both widths.
        cancelBtn.Left = margin + width - cancelBtn.Width;
        okBtn.Left = cancelBtn.Left - UiLayout.Px(8) - okBtn.Width;
        okBtn.Top = cancelBtn.Top = box.Bottom + margin;
        // Only OK's Click saves, so Cancel or closing the window leaves the settings unchanged.
        okBtn.Click += (_, _) => settings.Update(s => s.CustomTextExtensions = ParseLines(box.Text));

        Controls.AddRange([note, box, okBtn, cancelBtn]);
        AcceptButton = null; // Enter adds a line in the list
        CancelButton = cancelBtn;
        // The width is the box plus a margin on each side, and the height ends one margin below
        // the button row.
        ClientSize = new Size(width + margin * 2, okBtn.Bottom + margin);
    }

    /// <summary>Non-blank lines, trimmed, each once (ignoring case).</summary>
    internal static List<string> ParseLines(string text)
        => text.Split('\r', '\n').Select(l => l.Trim()).Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static string L(string key) => LocaleManager.Get(key);
}
