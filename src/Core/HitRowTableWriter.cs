/*
 * Writes hit rows to a temporary .xlsx file with NPOI and returns its path. Measure and MeasureAll
 * estimate cell and character counts before writing. WriteXlsx and WriteAllXlsx build a header
 * list and a lazily produced list of values per row. Save writes them, producing a bold frozen
 * header row with an autofilter and sanitized, clipped text.
 */
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Sylavo.Core.Models;
using Sylavo.UI;

namespace Sylavo.Core;

/// <summary>
/// 「行を表示」: ヒットした行を一時フォルダの sylavo_hits_*.xlsx に 1 行ずつ書き出す。
/// 古いファイルは TempHitFileCleaner が消す。
/// </summary>
public static class HitRowTableWriter
{
    /// <summary>全件タブの 1 行（表示中の文字列をそのまま書く）。</summary>
    public sealed record AllHitRow(string FilePath, string FileName, string Place, string Category, string Content);

    /// <summary>Excel のセルに入る最大の文字数。</summary>
    private const int MaxCellChars = 32767;

    /// <summary>
    /// 書く前の見積もり: (セル数, 文字数)。doubleImageEmbed のときは行の文字列を
    /// 2 回分（値と共有文字列）として数える。
    /// </summary>
    public static (long Cells, long Bytes) Measure(
        IReadOnlyList<HitRow> rows, bool includeCol2, ResultColumnModes.Options modes, bool doubleImageEmbed)
    {
        long cells = 0, bytes = 0;
        foreach (var row in rows)
        {
            // The fixed columns come before the data cells, so a row with four cells and
            // includeCol2 set counts 6 + 4 = 10.
            cells += FixedColumns(includeCol2) + row.Cells.Count;
            // Null cells count as zero characters.
            long text = row.Cells.Sum(c => (long)(c?.Length ?? 0));
            bytes += modes.Folder(row.FilePath).Length + row.FileName.Length
                + (includeCol2 ? row.SheetName.Length : 0)
                + (doubleImageEmbed ? text * 2 : text);
        }
        return (cells, bytes);
    }

    /// <summary>全件タブの見積もり: (セル数, 文字数)。</summary>
    public static (long Cells, long Bytes) MeasureAll(IReadOnlyList<AllHitRow> rows, ResultColumnModes.Options modes)
    {
        long bytes = rows.Sum(r => (long)modes.Folder(r.FilePath).Length + r.FileName.Length
            + r.Place.Length + r.Category.Length + r.Content.Length);
        // Seven cells per row, one for each header written by WriteAllXlsx.
        return (rows.Count * 7L, bytes);
    }

    /// <summary>
    /// 行を書き出して一時ファイルのパスを返す。行がなければ null。
    /// col2Header が null ならシート名の見出し、dataHeader が null なら元の列記号（A, B, …）を見出しにする。
    /// </summary>
    public static string? WriteXlsx(
        IReadOnlyList<HitRow> rows, string? col2Header, bool includeCol2, string? dataHeader,
        string? rowHeader = null, CancellationToken token = default,
        ResultColumnModes.Options modes = default, bool doubleImageEmbed = false)
    {
        if (rows.Count == 0) return null;
        // The widest row sets how many column-letter headers are made, so shorter rows leave their
        // right-hand cells empty.
        int dataColumns = rows.Max(r => r.Cells.Count);
        var headers = new List<string> { L("ColFolder"), L("ColFileName") };
        if (includeCol2) headers.Add(col2Header ?? L("ColSheet"));
        headers.Add(rowHeader ?? L("ColRowNo"));
        headers.Add(L("ColCreated"));
        headers.Add(L("ColModified"));
        if (dataHeader != null)
            headers.Add(dataHeader);
        else
            for (int c = 0; c < dataColumns; c++) headers.Add(CellReference.ConvertNumToColString(c));

        return Save(headers, rows.Select(r =>
        {
            // Rows are built lazily while Save writes them, so a cancellation throws before
            // File.Create is reached and no file is left behind.
            token.ThrowIfCancellationRequested();
            var values = new List<object> { modes.Folder(r.FilePath), r.FileName };
            if (includeCol2) values.Add(r.SheetName);
            values.Add(r.RowNumber);
            values.Add(modes.Created(r.FilePath));
            values.Add(modes.Modified(r.FilePath));
            values.AddRange(r.Cells);
            return values;
        }));
    }

    /// <summary>全件タブの行を書き出して一時ファイルのパスを返す。行がなければ null。</summary>
    public static string? WriteAllXlsx(IReadOnlyList<AllHitRow> rows, ResultColumnModes.Options modes)
    {
        if (rows.Count == 0) return null;
        string[] headers = ["ColFolder", "ColFileName", "ColCreated", "ColModified", "ColPlace", "ColCategory", "ColContent"];
        return Save(headers.Select(L).ToList(), rows.Select(r => new List<object>
        {
            modes.Folder(r.FilePath), r.FileName, modes.Created(r.FilePath), modes.Modified(r.FilePath),
            r.Place, r.Category, r.Content,
        }));
    }

    /// <summary>
    /// The fixed columns are folder, file name, optional sheet, row number, created and modified,
    /// in the same order WriteXlsx uses.
    /// </summary>
    private static int FixedColumns(bool includeCol2) => includeCol2 ? 6 : 5;

    private static string? Save(List<string> headers, IEnumerable<List<object>> rows)
    {
        var book = new XSSFWorkbook();
        var sheet = book.CreateSheet("Hits");
        var bold = book.CreateFont();
        bold.IsBold = true;
        var headStyle = book.CreateCellStyle();
        headStyle.SetFont(bold);
        var head = sheet.CreateRow(0);
        for (int c = 0; c < headers.Count; c++)
        {
            var cell = head.CreateCell(c);
            cell.SetCellValue(headers[c]);
            cell.CellStyle = headStyle;
        }
        // Row 0 holds the headers, so data starts at row 1. After the loop, r is one past the last
        // written row.
        int r = 1;
        foreach (var values in rows)
        {
            var row = sheet.CreateRow(r++);
            for (int c = 0; c < values.Count; c++)
            {
                var cell = row.CreateCell(c);
                // Only int values become numeric cells. Everything else is written as text, with
                // null written as an empty string.
                if (values[c] is int n) cell.SetCellValue(n);
                else cell.SetCellValue(Clip(FormulaInjectionGuard.Sanitize(values[c]?.ToString() ?? string.Empty)));
            }
        }
        // Freezing at row 1 keeps the header row visible while the data scrolls.
        sheet.CreateFreezePane(0, 1);
        // The filter spans from the header row to the last data row, across every header column.
        sheet.SetAutoFilter(new CellRangeAddress(0, r - 1, 0, headers.Count - 1));

        // The timestamp plus a GUID keeps names unique when several files are written within the
        // same second.
        string path = Path.Combine(Path.GetTempPath(), $"sylavo_hits_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.xlsx");
        using (var stream = File.Create(path))
        {
            book.Write(stream);
        }
        return path;
    }

    /// <summary>
    /// Longer text is cut to Excel's per-cell maximum instead of failing the write.
    /// </summary>
    private static string Clip(string value) => value.Length > MaxCellChars ? value.Substring(0, MaxCellChars) : value;

    private static string L(string key) => LocaleManager.Get(key);
}
