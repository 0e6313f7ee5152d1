/*
 * Turns a header row and string rows into one of four export files. CSV and XLSX cells pass
 * through the formula guard, Markdown escapes pipes and line breaks, and JSON turns each row into
 * an object keyed by the headers. Write picks the writer by format, and the text formats are built
 * fully in memory before being written as UTF-8.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using NPOI.XSSF.UserModel;

namespace Sylavo.Core;

/// <summary>
/// 結果タブの内容を CSV / XLSX / JSON / Markdown のファイルに書き出す。
/// 見出しと行は呼び出し側で表示中の列順にそろえてから渡す。
/// </summary>
public static class ResultExportWriter
{
    public enum Format { Csv, Xlsx, Json, Markdown }

    /// <summary>1 シートに書ける行数（見出し行を含む）。</summary>
    private const int XlsxMaxRows = Limits.XlsxMaxRows;

    /// <summary>保存ダイアログで選んだ拡張子から形式を決める。知らない拡張子は CSV。</summary>
    public static Format FormatFromExtension(string? extension) => extension?.ToLowerInvariant() switch
    {
        ".xlsx" => Format.Xlsx,
        ".json" => Format.Json,
        ".md" or ".markdown" => Format.Markdown,
        _ => Format.Csv,
    };

    /// <summary>
    /// Any format other than Xlsx, Json or Markdown is written as CSV, the same fallback
    /// FormatFromExtension uses.
    /// </summary>
    public static void Write(string path, Format format, string[] headers, IReadOnlyList<string[]> rows)
    {
        switch (format)
        {
            case Format.Xlsx:
                WriteXlsx(path, headers, rows);
                break;
            case Format.Json:
                WriteJson(path, headers, rows);
                break;
            case Format.Markdown:
                WriteText(path, BuildMarkdown(headers, rows), bom: false);
                break;
            default:
                WriteText(path, BuildCsv(headers, rows), bom: true);
                break;
        }
    }

    /// <summary>CSV の 1 フィールド。数式として解釈される先頭文字は無効化してから引用する。</summary>
    public static string CsvEscapeCell(string? value)
    {
        // A null cell becomes an empty field, and the guard runs before the quoting test so that
        // test sees the text actually written.
        string v = FormulaInjectionGuard.Sanitize(value ?? string.Empty);
        // Inner quotes are doubled, so the value a"b is written as "a""b"; a value with none of
        // the trigger characters stays unquoted.
        return v.IndexOfAny(CsvQuoteTriggers) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    private static readonly char[] CsvQuoteTriggers = { ',', '"', '\r', '\n' };

    private static string BuildCsv(string[] headers, IReadOnlyList<string[]> rows)
    {
        var sb = new StringBuilder();
        // Headers are escaped the same way as data, and every line, the last included, ends with
        // CRLF.
        foreach (var row in rows.Prepend(headers))
        {
            sb.Append(string.Join(",", row.Select(CsvEscapeCell))).Append("\r\n");
        }
        return sb.ToString();
    }

    private static string BuildMarkdown(string[] headers, IReadOnlyList<string[]> rows)
    {
        // Backslashes are escaped first so those added before pipes are not doubled again, and
        // CRLF is replaced before lone LF or CR so it gives one <br>; a|b becomes a\|b.
        static string Cell(string? v) => (v ?? string.Empty)
            .Replace("\\", "\\\\").Replace("|", "\\|").Replace("\r\n", "<br>").Replace("\n", "<br>").Replace("\r", "<br>");
        var sb = new StringBuilder();
        sb.Append("| ").Append(string.Join(" | ", headers.Select(Cell))).Append(" |\n");
        // The separator row has one column per header, so three headers give | --- | --- | --- |.
        sb.Append('|').Append(string.Concat(headers.Select(_ => " --- |"))).Append('\n');
        foreach (var row in rows)
        {
            sb.Append("| ").Append(string.Join(" | ", row.Select(Cell))).Append(" |\n");
        }
        return sb.ToString();
    }

    private static void WriteJson(string path, string[] headers, IReadOnlyList<string[]> rows)
    {
        using var stream = File.Create(path);
        using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) });
        json.WriteStartArray();
        foreach (var row in rows)
        {
            json.WriteStartObject();
            for (int c = 0; c < headers.Length; c++)
            {
                // Missing trailing cells are written as empty strings, and cells beyond the header
                // count are dropped.
                json.WriteString(headers[c], c < row.Length ? row[c] : string.Empty);
            }
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    private static void WriteXlsx(string path, string[] headers, IReadOnlyList<string[]> rows)
    {
        // The extra one counts the header row; the check runs before the workbook is built, so an
        // oversized export creates no file.
        if (rows.Count + 1 > XlsxMaxRows) throw new ExportTooManyRowsException(rows.Count);
        var book = new XSSFWorkbook();
        var sheet = book.CreateSheet("Results");
        int r = 0;
        foreach (var values in rows.Prepend(headers))
        {
            var row = sheet.CreateRow(r++);
            for (int c = 0; c < values.Length; c++)
            {
                row.CreateCell(c).SetCellValue(FormulaInjectionGuard.Sanitize(values[c] ?? string.Empty));
            }
        }
        using var stream = File.Create(path);
        book.Write(stream);
    }

    private static void WriteText(string path, string text, bool bom)
        => File.WriteAllText(path, text, new UTF8Encoding(bom));
}
