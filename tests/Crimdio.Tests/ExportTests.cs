/*
 * Checks that search results export correctly and that collected hit rows are written correctly.
 * ResultExportWriter picks CSV, XLSX, JSON or Markdown from the file extension and writes the same
 * headers and rows in that format. HitRowTableWriter measures collected source rows and writes
 * them to a temporary workbook. Every test reads the written file back, and the per-instance
 * folder is deleted in Dispose.
 */
using System.Text.Json;
using NPOI.XSSF.UserModel;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Crimdio.Tests;

public class ExportTests : IDisposable
{
    /// <summary>
    /// The folder is created while the field is initialised, so the class needs no constructor.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crimdio-export-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly string[] Headers = { "File", "Text" };
    /// <summary>
    /// The rows hold a formula-like value, a comma and a line break, each of which every format has
    /// to escape in its own way.
    /// </summary>
    private static readonly List<string[]> Rows = new() { new[] { "a.xlsx", "=HYPERLINK(\"x\")" }, new[] { "b, c.txt", "line\nbreak" } };

    // D9: the format follows the chosen extension, and every format carries the rows with formulas defused.
    [Fact]
    public void ExportWritesEachFormatWithFormulasDefused()
    {
        // Extension matching ignores case, as ".MD" shows.
        Assert.Equal(ResultExportWriter.Format.Markdown, ResultExportWriter.FormatFromExtension(".MD"));

        string csv = Path.Combine(_dir, "r.csv");
        ResultExportWriter.Write(csv, ResultExportWriter.FormatFromExtension(".csv"), Headers, Rows);
        // In the CSV, the formula gets a leading apostrophe and its quotes are doubled. Fields
        // with a comma or line break are quoted, rows end with CRLF, and the embedded "\n" is
        // kept.
        Assert.Equal("File,Text\r\na.xlsx,\"'=HYPERLINK(\"\"x\"\")\"\r\n\"b, c.txt\",\"line\nbreak\"\r\n",
            File.ReadAllText(csv));

        string xlsx = Path.Combine(_dir, "r.xlsx");
        ResultExportWriter.Write(xlsx, ResultExportWriter.FormatFromExtension(".xlsx"), Headers, Rows);
        using (var stream = File.OpenRead(xlsx))
        {
            var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
            Assert.Equal("Text", sheet.GetRow(0).GetCell(1).StringCellValue);
            Assert.Equal("'=HYPERLINK(\"x\")", sheet.GetRow(1).GetCell(1).StringCellValue);
        }

        string json = Path.Combine(_dir, "r.json");
        ResultExportWriter.Write(json, ResultExportWriter.FormatFromExtension(".json"), Headers, Rows);
        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        // The JSON is an array of objects keyed by header, with the line break kept as it is.
        Assert.Equal("line\nbreak", doc.RootElement[1].GetProperty("Text").GetString());

        string md = Path.Combine(_dir, "r.md");
        ResultExportWriter.Write(md, ResultExportWriter.Format.Markdown, Headers, Rows);
        // Markdown cells turn the line break into <br> so the row stays on one table line.
        Assert.Contains("| b, c.txt | line<br>break |", File.ReadAllText(md));
    }

    // D10: "Collect rows" writes the hit rows, whole, under the file columns into a temporary
    // sylavo_hits_*.xlsx that the cleaner later finds.
    [Fact]
    public void CollectedRowsGoToATemporaryWorkbook()
    {
        var rows = new List<HitRow> { new(Path.Combine(_dir, "costs.xlsx"), "Q1", 3, new[] { "budget", "=42" }) };
        var modes = new ResultColumnModes.Options(false, false, false);
        // The eight cells are six leading file columns plus the row's two source cells.
        Assert.Equal(8, HitRowTableWriter.Measure(rows, true, modes, false).Cells);

        string path = HitRowTableWriter.WriteXlsx(rows, null, true, null, modes: modes)!;
        try
        {
            Assert.StartsWith("sylavo_hits_", Path.GetFileName(path));
            using var stream = File.OpenRead(path);
            var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
            // GetCell may return null for a blank cell, hence the ?. operator.
            var values = Enumerable.Range(0, 8).Select(c => sheet.GetRow(1).GetCell(c)?.ToString()).ToList();
            Assert.Equal(new[] { "costs.xlsx", "Q1", "3" }, values.Skip(1).Take(3));
            // Source cells keep their order, but "=42" gets an apostrophe in front so it is not
            // taken as a formula.
            Assert.Equal(new[] { "budget", "'=42" }, values.Skip(6));
            // The first source column, at index 6, is headed with its column letter.
            Assert.Equal("A", sheet.GetRow(0).GetCell(6).StringCellValue);
        }
        finally { File.Delete(path); }
    }
}
