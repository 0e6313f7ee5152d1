using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Read-only text window: the manual (Help ▸ Help) and the third-party notices (Help ▸ Licenses).
/// The title defaults to the Help menu's label.
/// </summary>
public class HelpForm : Form
{
    public HelpForm(string text, string? title)
    {
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
        Text = title ?? LocaleManager.Get("HelpBtn");
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        UiLayout.ApplyAppIcon(this);

        int margin = UiLayout.FormMargin;
        int formWidth = UiLayout.Px(720);

        var bodyBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = true,
            Left = margin,
            Top = margin,
            Width = formWidth - margin * 2,
            Height = UiLayout.Px(480),
            // Files may use bare "\n"; a TextBox breaks lines only at CRLF.
            Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            BackColor = SystemColors.Window,
        };
        var closeBtn = new Button
        {
            Width = UiLayout.Px(120),
            Height = UiLayout.ControlHeight,
            Text = LocaleManager.Get("CloseBtn"),
            DialogResult = DialogResult.OK,
        };
        closeBtn.Left = formWidth - margin - closeBtn.Width;
        closeBtn.Top = bodyBox.Bottom + margin;

        Controls.Add(bodyBox);
        Controls.Add(closeBtn);
        AcceptButton = closeBtn;
        CancelButton = closeBtn;
        ClientSize = new Size(formWidth, closeBtn.Bottom + margin);
        bodyBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        closeBtn.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        MinimumSize = new Size(UiLayout.Px(360), UiLayout.Px(240));

        Shown += (_, _) =>
        {
            closeBtn.Focus();
            bodyBox.Select(0, 0);
        };
    }
}

/// <summary>Context menu "Cell text…": the whole text of one result cell, titled with its column.</summary>
public sealed class CellTextForm(string columnHeader, string cellText) : HelpForm(cellText, columnHeader);
