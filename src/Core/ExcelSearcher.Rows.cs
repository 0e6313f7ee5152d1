/*
 * Rebuilds the full source row behind each cell-like hit so the rows can be shown or exported.
 * ExtractHitRows groups hits by file and reduces each hit to a zero-based row number. It keeps the
 * distinct sheet-and-row pairs in hit order. ReadRows then reopens the file and reads only those
 * rows, as CSV, as .ods through ReadOdsSheets, or as a workbook through NPOI with CellText. A file
 * that fails to read is logged and listed in failedFiles, and the other files are still processed.
 */
using System.Globalization;
using System.IO.Compression;
using NPOI.SS.UserModel;
using Sylavo.Core.Models;

namespace Sylavo.Core;

public static partial class ExcelSearcher
{
    /// <summary>
    /// ヒットしたセルの行を、元のファイルから行ごと取り出す（ヒット順、同じ行は 1 回）。
    /// セル以外のヒット（シート名・図形など）は行を持たないので除く。開けなかったファイルは <paramref name="failedFiles"/> へ。
    /// </summary>
    public static List<HitRow> ExtractHitRows(IReadOnlyList<SearchResult> hits, out List<string> failedFiles)
    {
        failedFiles = new List<string>();
        var rows = new List<HitRow>();
        // Paths differing only in case are treated as one file.
        foreach (var file in hits.GroupBy(h => h.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            var wanted = new List<(string Sheet, int Row)>();
            var seen = new HashSet<(string, int)>();
            foreach (var hit in file)
            {
                if (hit.Kind is not (HitKind.Cell or HitKind.Formula or HitKind.Comment)) continue;
                // NavCell is preferred. Otherwise the cell part of the displayed label is used, so
                // a formula or comment label still resolves to its cell.
                int row = RowOf(hit.NavCell.Length > 0 ? hit.NavCell : CellLabelSplit.Split(hit.CellAddress).Cell);
                // Hits without a usable cell give -1 and are dropped. A second hit on the same
                // sheet row adds nothing, so the first hit's order decides where the row appears.
                if (row >= 0 && seen.Add((hit.SheetName, row))) wanted.Add((hit.SheetName, row));
            }
            if (wanted.Count == 0) continue;

            try
            {
                // ReadRows gets the set for fast lookup, while wanted keeps hit order for the
                // output.
                var source = ReadRows(file.Key, new HashSet<(string, int)>(wanted));
                foreach (var (sheet, row) in wanted)
                    if (source.TryGetValue((sheet, row), out var cells))
                        rows.Add(new HitRow(file.Key, sheet, row + 1, cells));
            }
            catch (Exception ex)
            {
                // Any read or parse failure affects only this file; its rows are skipped.
                AppLog.Warn($"ExcelSearcher.ExtractHitRows: {file.Key}", ex);
                failedFiles.Add(file.Key);
            }
        }
        return rows;
    }

    /// <summary>"B12" の 0 始まりの行番号。セル参照でなければ -1。</summary>
    private static int RowOf(string cell)
    {
        if (!IsCellReference(cell)) return -1;
        int digits = cell.IndexOfAny("0123456789".ToCharArray());
        // Example: "B12" has its first digit at 1, parses "12" and returns 11. NumberStyles.None
        // rejects signs and spaces, and "A0" returns -1.
        return int.TryParse(cell[digits..], NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0 ? n - 1 : -1;
    }

    /// <summary>指定の (シート, 行) だけを、表示される文字列のセル並びとして読む。</summary>
    private static Dictionary<(string, int), IReadOnlyList<string>> ReadRows(string filePath, HashSet<(string Sheet, int Row)> wanted)
    {
        var result = new Dictionary<(string, int), IReadOnlyList<string>>();
        // FileShare.ReadWrite allows opening a file that another process still has open for
        // writing.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The extension picks the reader. Anything other than .csv or .ods goes to NPOI.
        switch (Path.GetExtension(filePath).ToLowerInvariant())
        {
            case ".csv":
            {
                var sheetName = Path.GetFileNameWithoutExtension(filePath);
                int r = 0;
                foreach (var row in CsvParser.ReadRows(stream))
                {
                    // The whole file is read even after every wanted row is found, because row
                    // numbers depend on counting every row.
                    if (wanted.Contains((sheetName, r))) result[(sheetName, r)] = row;
                    r++;
                }
                break;
            }
            case ".ods":
            {
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
                foreach (var sheet in ReadOdsSheets(LoadXml(zip, "content.xml")))
                    foreach (var group in sheet.Cells.Where(c => wanted.Contains((sheet.Name, c.Row))).GroupBy(c => c.Row))
                    {
                        // Only non-empty cells exist in OdsSheet. The array spans up to the
                        // highest column, and the gaps become empty strings.
                        var cells = new string[group.Max(c => c.Column) + 1];
                        foreach (var c in group) cells[c.Column] = c.Text;
                        result[(sheet.Name, group.Key)] = cells.Select(c => c ?? string.Empty).ToArray();
                    }
                break;
            }
            default:
            {
                using var wb = WorkbookFactory.Create(stream, true);
                var formatter = new DataFormatter(CultureInfo.CurrentCulture);
                foreach (var (sheetName, r) in wanted)
                {
                    var row = wb.GetSheet(sheetName)?.GetRow(r);
                    if (row == null) continue;
                    // NPOI's LastCellNum is one past the last column index, or -1 for a row
                    // without cells, which Math.Max turns into an empty array.
                    var cells = new string[Math.Max(row.LastCellNum, (short)0)];
                    foreach (var cell in row.Cells)
                    {
                        var (raw, shown, _) = CellText(cell, formatter);
                        // The displayed text is preferred, falling back to the raw value when
                        // formatting changes nothing.
                        cells[cell.ColumnIndex] = shown ?? raw;
                    }
                    result[(sheetName, r)] = cells.Select(c => c ?? string.Empty).ToArray();
                }
                break;
            }
        }
        return result;
    }
}
