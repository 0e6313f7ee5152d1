/*
 * Builds a help window that lists features as table rows, with check or dash marks in a Simple
 * column and an Advanced column. The constructor adds a legend note and the table to the base
 * form's Stack, then a bottom spacer, and calls FinishPage last. BuildTable gets the feature list
 * from ShownRows, which reads AppFeatures.OcrEnabled and passes it to RowsFor to decide whether
 * the OCR row is spliced in. Each Mark cell takes its glyph and colour from whether the feature is
 * in Simple mode.
 */
using Sylavo.Core;
using Font = System.Drawing.Font;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Sylavo.UI;

/// <summary>
/// Side-by-side map of what Simple mode offers versus Advanced. One row per feature, taken from
/// the <c>UiModeCompareRow*</c> locale keys; when OCR is enabled its row is inserted after row 09.
/// Strings go through <see cref="LocaleManager"/>.<c>Get</c>.
/// </summary>
public class UiModeCompareForm : HelpTableForm
{
    public UiModeCompareForm() : base(LocaleManager.Get("UiModeCompareTitle"))
    {
        ClientSize = new Size(UiLayout.Px(640), UiLayout.Px(700));
        MinimumSize = new Size(UiLayout.Px(480), UiLayout.Px(320));

        Stack.Controls.Add(NoteLabel(LocaleManager.Get("UiModeCompareLegend"), 24));
        Stack.Controls.Add(BuildTable());
        AddBottomSpacer(20);
        FinishPage();
    }

    internal const string Yes = "✓";
    internal const string No = "—";

    internal static readonly (string Key, bool InSimple)[] Rows =
    [
        ("UiModeCompareRow01", true),
        ("UiModeCompareRow02", true),
        ("UiModeCompareRow03", true),
        ("UiModeCompareRow04", true),
        ("UiModeCompareRow05", true),
        ("UiModeCompareRow06", false),
        ("UiModeCompareRow07", false),
        ("UiModeCompareRow08", false),
        ("UiModeCompareRow09", false),
        ("UiModeCompareRow10", false),
        ("UiModeCompareRow11", false),
        ("UiModeCompareRow12", false),
        ("UiModeCompareRow13", false),
        ("UiModeCompareRow14", false),
        ("UiModeCompareRow15", false),
    ];

    internal static readonly (string Key, bool InSimple) OcrRow = ("UiModeCompareRowOcr", false);

    private static readonly Color YesColor = Color.FromArgb(46, 160, 67);
    private static readonly Color NoColor = Color.FromArgb(140, 140, 140);

    /// <summary>
    /// Evaluated again on every read, so the row set follows the OCR flag as it stands at that
    /// moment.
    /// </summary>
    internal static (string Key, bool InSimple)[] ShownRows => RowsFor(AppFeatures.OcrEnabled);

    internal static (string Key, bool InSimple)[] RowsFor(bool ocr)
    {
        // Without OCR the shared static array itself is returned, not a copy, so callers must not
        // modify it.
        if (!ocr) return Rows;
        // Row 09 sits at index 8, so anchor is 9, giving rows 01–09, then the OCR row, then rows
        // 10–15, for 16 rows in all. If the key were missing, FindIndex gives -1 and anchor 0 puts
        // OCR first.
        var anchor = Array.FindIndex(Rows, r => r.Key == "UiModeCompareRow09") + 1;
        var inserted = new List<(string Key, bool InSimple)>();
        inserted.AddRange(Rows.Take(anchor));
        inserted.Add(OcrRow);
        inserted.AddRange(Rows.Skip(anchor));
        return [.. inserted];
    }

    private TableLayoutPanel BuildTable()
    {
        var theme = ThemeManager.Current;
        string[] headers =
        [
            LocaleManager.Get("UiModeCompareFeature"),
            LocaleManager.Get("UiModeCompareSimple"),
            LocaleManager.Get("UiModeCompareAdvanced"),
        ];
        // Percent widths that sum to 100, one for each header in the same order.
        int[] widths = [60, 20, 20];

        var table = NewTable(headers.Length);
        foreach (int width in widths)
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));

        var rows = ShownRows;
        // Row 0 holds the headers, so 15 feature rows give 16 table rows, or 17 with OCR.
        table.RowCount = 1 + rows.Length;
        for (int r = 0; r < table.RowCount; r++)
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, UiLayout.ControlHeight));

        for (int c = 0; c < headers.Length; c++)
        {
            table.Controls.Add(
                CellText(headers[c], HorizontalAlignment.Center, boldText: true, fill: theme.Header, fore: theme.HeaderText),
                c, 0);
        }

        for (int r = 0; r < rows.Length; r++)
        {
            // Even feature rows, starting with the first, use Surface and odd ones use AltRow, and
            // all three cells in a row share that colour.
            var bg = r % 2 == 0 ? theme.Surface : theme.AltRow;
            table.Controls.Add(CellText(LocaleManager.Get(rows[r].Key), HorizontalAlignment.Left, boldText: true,
                fill: bg, fore: theme.Text), 0, 1 + r);
            table.Controls.Add(Mark(rows[r].InSimple, bg), 1, 1 + r);
            table.Controls.Add(Mark(true, bg), 2, 1 + r);           // Advanced is the full feature set
        }
        return table;
    }

    private TextBox Mark(bool yes, Color bg)
    {
        var box = CellText(yes ? Yes : No, HorizontalAlignment.Center, boldText: true, fill: bg,
            fore: yes ? YesColor : NoColor);
        // Set after CellText, so the mark glyph always uses the standard UI size in bold, whatever
        // font CellText assigned.
        box.Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold);
        return box;
    }
}
