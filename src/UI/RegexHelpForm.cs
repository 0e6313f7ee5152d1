using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>The regex option's ⓘ: a table of the common .NET regular-expression tokens.</summary>
public class RegexHelpForm : HelpTableForm
{
    /// <summary>Token, then the locale key that explains it.</summary>
    internal static readonly (string Token, string Key)[] Rows =
    [
        (".", "RegexHelpAnyChar"),
        ("\\d  \\w  \\s", "RegexHelpClasses"),
        ("[abc]  [^abc]  [a-z]", "RegexHelpSet"),
        ("*  +  ?", "RegexHelpRepeat"),
        ("{n}  {n,m}", "RegexHelpCount"),
        ("^  $", "RegexHelpAnchors"),
        ("a|b", "RegexHelpAlternation"),
        ("( )", "RegexHelpGroup"),
        ("\\.  \\(  \\\\", "RegexHelpEscape"),
    ];

    public RegexHelpForm() : base(LocaleManager.Get("RegexHelpTitle"))
    {
        ClientSize = new Size(UiLayout.Px(600), UiLayout.Px(520));
        MinimumSize = new Size(UiLayout.Px(420), UiLayout.Px(300));
        // The intro note goes above the table.
        Stack.Controls.Add(NoteLabel(LocaleManager.Get("RegexHelpIntro"), 24));
        Stack.Controls.Add(HelpTables.Build(this,
            [LocaleManager.Get("RegexHelpToken"), LocaleManager.Get("RegexHelpMeaning")], [30, 70],
            Rows.Select(r => new[] { r.Token, LocaleManager.Get(r.Key) }).ToArray()));
        AddBottomSpacer(20);
        FinishPage();
    }
}

/// <summary>Two-column help tables shared by the small help windows.</summary>
internal static class HelpTables
{
    public static TableLayoutPanel Build(HelpTableForm form, string[] headers, int[] percents, string[][] rows)
    {
        var theme = ThemeManager.Current;
        var table = form.NewTable(headers.Length);
        // One percent style is added per entry, so percents should have one entry per header.
        foreach (int width in percents)
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        // Row 0 holds the headers, so data row r goes in table row r + 1.
        table.RowCount = 1 + rows.Length;
        for (int c = 0; c < headers.Length; c++)
            table.Controls.Add(form.CellText(headers[c], HorizontalAlignment.Center, boldText: true, fill: theme.Header, fore: theme.HeaderText), c, 0);
        for (int r = 0; r < rows.Length; r++)
        {
            // Even data rows use Surface and odd rows use AltRow.
            var bg = r % 2 == 0 ? theme.Surface : theme.AltRow;
            for (int c = 0; c < rows[r].Length; c++)
                table.Controls.Add(form.CellText(rows[r][c], HorizontalAlignment.Left, wrap: true, fill: bg, fore: theme.Text), c, 1 + r);
        }
        return table;
    }
}
