/*
 * Builds a fixed-size dialog: a centred heading, two side-by-side columns that each hold a bold
 * button over a description, and a link below them that opens UiModeCompareForm as a modal dialog.
 * Each button carries DialogResult.OK, so one click both records its column's mode in SimpleChosen
 * and closes a modal dialog. Every size comes from UiLayout, and the client height is set last,
 * from the link's position.
 */
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// First-run choice between Simple and Advanced mode (<see cref="SimpleChosen"/>). Closing the
/// window without choosing keeps Advanced, the default mode; the ⓘ link opens the comparison.
/// </summary>
public sealed class UiModeChoiceForm : Form
{
    public bool SimpleChosen { get; private set; }

    public UiModeChoiceForm()
    {
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
        Text = L("UiModeChoiceTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        UiLayout.ApplySubWindowStyle(this);

        int margin = UiLayout.FormMargin;
        int colW = UiLayout.Px(240);
        int gap = UiLayout.Px(16);
        // Two columns, one gap and a margin on each side; if Px returned its argument unchanged,
        // the span between the margins would be 2 × 240 + 16 = 496.
        int clientW = margin * 2 + colW * 2 + gap;

        var heading = new Label
        {
            Left = margin, Top = margin, Width = clientW - margin * 2, AutoSize = false,
            Height = UiLayout.Px(32), TextAlign = ContentAlignment.MiddleCenter,
            Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeSubtitle, FontStyle.Bold),
            Text = L("UiModeChoiceHeading"),
        };
        Controls.Add(heading);

        int top = heading.Bottom + gap;
        int bottom = top;
        foreach (var (simple, nameKey, descKey) in new[]
        {
            (true, "UiModeSimpleName", "UiModeSimpleDesc"),
            (false, "UiModeAdvancedName", "UiModeAdvancedDesc"),
        })
        {
            // Simple takes the left column at the margin; Advanced starts one column width plus
            // the gap further right.
            int left = margin + (simple ? 0 : colW + gap);
            var btn = new Button
            {
                Left = left, Top = top, Width = colW, Height = UiLayout.Px(44),
                Text = L(nameKey),
                Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold),
                DialogResult = DialogResult.OK,
            };
            // Each foreach pass declares a new simple, so each lambda keeps its own column's
            // value.
            btn.Click += (_, _) => SimpleChosen = simple;
            var desc = new Label
            {
                Left = left, Top = btn.Bottom + UiLayout.Px(8), Width = colW, AutoSize = false,
                Height = UiLayout.Px(96), Text = L(descKey),
            };
            Controls.Add(btn);
            Controls.Add(desc);
            // Both columns share the same top and heights, so the last description's bottom is the
            // lowest point of either column.
            bottom = desc.Bottom;
        }

        var compare = new LinkLabel
        {
            Left = margin, Top = bottom + UiLayout.Px(8), AutoSize = true,
            Text = L("UiModeCompareTitle"),
        };
        compare.LinkClicked += (_, _) =>
        {
            using var form = new UiModeCompareForm();
            form.ShowDialog(this);
        };
        Controls.Add(compare);
        // The height runs to the link's preferred height plus one bottom margin.
        ClientSize = new Size(clientW, compare.Top + compare.PreferredHeight + margin);
    }

    private static string L(string key) => LocaleManager.Get(key);
}
