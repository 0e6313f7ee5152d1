/*
 * Runs the spreadsheet searcher end to end on files each test writes itself: NPOI workbooks, a
 * hand-written CSV and a hand-zipped ODS. Every file is passed through the Search helper, which
 * gathers hits and skip reasons through the searcher's callbacks so a test can check both.
 * MakeXlsx builds a shared workbook that several tests reuse. It has a visible data sheet with a
 * text cell, a number, a formula and a cell comment, plus a hidden sheet holding one text cell.
 * The temp folder is created in the constructor and deleted with all its contents in Dispose, so
 * every test instance starts with an empty folder.
 */
using System.IO.Compression;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Crimdio.Tests;

public sealed class ExcelSearcherTests : IDisposable
{
    /// <summary>
    /// The Guid in the name keeps concurrently running test instances from sharing a folder; the
    /// "N" format writes it as 32 hex digits without hyphens.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "crimdio-excel-" + Guid.NewGuid().ToString("N"));

    public ExcelSearcherTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// The delete is recursive, so every test must have closed its file streams first (hence the
    /// using blocks) or this throws.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The broadest scope, with every group flag set; other tests narrow it with Without or build a
    /// smaller scope from SearchScope.None or FromGroups.
    /// </summary>
    private static readonly SearchScope AllGroups = SearchScope.FromGroups(true, true, true, true, true, true, Array.Empty<string>());

    /// <summary>Calls the searcher the way SearchBackends.Excel does.</summary>
    private static (List<SearchResult> Hits, List<string> Skips) Search(string file, string query, bool exact = false,
        bool caseSensitive = false, bool distinguishWidth = false, bool regex = false, SearchScope? scope = null)
    {
        var hits = new List<SearchResult>();
        var skips = new List<string>();
        // The searcher takes an ignore-width flag, so the helper negates distinguishWidth: the
        // default false means full-width and normal letters match each other. Locked files are
        // recorded as the literal "locked" and other skips as their reason, all in one list, so a
        // test can assert that nothing at all was skipped.
        ExcelSearcher.SearchFile(file, query, exact, caseSensitive, !distinguishWidth, regex, scope ?? AllGroups,
            hits.Add, p => skips.Add("locked"), (p, reason) => skips.Add(reason), CancellationToken.None, false, null);
        return (hits, skips);
    }

    /// <summary>
    /// Layout of Data: A1 "Name", B1 "Memo" (carrying the comment), A2 "Alpha", B2 the number 42,
    /// C2 a formula; the Secret sheet is hidden and holds D5. The file name is fixed, so a second
    /// call in the same test would overwrite the first file.
    /// </summary>
    private string MakeXlsx()
    {
        var path = Path.Combine(_dir, "book.xlsx");
        using var wb = new XSSFWorkbook();
        var sheet = wb.CreateSheet("Data");
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue("Name");
        header.CreateCell(1).SetCellValue("Memo");
        var row = sheet.CreateRow(1);
        row.CreateCell(0).SetCellValue("Alpha");
        row.CreateCell(1).SetCellValue(42);
        // The formula text itself contains "alpha", which is what produces the Formula hit; the
        // workbook is saved without evaluating it, and the row-extraction test later reads this
        // cell as "0".
        row.CreateCell(2).SetCellFormula("IF(A2=\"alpha\",1,0)");
        var note = sheet.CreateDrawingPatriarch().CreateCellComment(wb.GetCreationHelper().CreateClientAnchor());
        note.String = new XSSFRichTextString("check alpha later");
        note.Author = "Ken";
        // Attaching the comment to B1 is what makes the comment hit navigate to B1.
        header.GetCell(1).CellComment = note;
        // Row index 4 and cell index 3 are zero-based, giving address D5.
        wb.CreateSheet("Secret").CreateRow(4).CreateCell(3).SetCellValue("alpha in hiding");
        // Index 1 is the Secret sheet, the second sheet created.
        wb.SetSheetHidden(1, true);
        using var fs = File.Create(path);
        wb.Write(fs);
        return path;
    }

    [Fact]
    public void XlsxGivesCellFormulaAndCommentHitsWithTheirAddresses()
    {
        // With the defaults the search ignores case, so "alpha" matches A2 "Alpha", the formula
        // text, the comment and the hidden sheet's cell; the Data filter on the cell hit keeps the
        // hidden one out of the Single check.
        var (hits, skips) = Search(MakeXlsx(), "alpha");

        Assert.Empty(skips);
        var cell = Assert.Single(hits, h => h.Kind == HitKind.Cell && h.SheetName == "Data");
        Assert.Equal(("A2", "Alpha"), (cell.CellAddress, cell.CellValue));
        var formula = Assert.Single(hits, h => h.Kind == HitKind.Formula);
        // NavCell holds the bare address, while CellAddress is the same address followed by extra
        // text in parentheses, as the StartsWith check shows.
        Assert.Equal(("C2", "=IF(A2=\"alpha\",1,0)"), (formula.NavCell, formula.CellValue));
        Assert.StartsWith("C2(", formula.CellAddress);
        var comment = Assert.Single(hits, h => h.Kind == HitKind.Comment);
        Assert.Equal(("B1", "check alpha later"), (comment.NavCell, comment.CellValue));
        // In "check alpha later" the match begins after "check " (six characters), so a one-based
        // column gives 7, and "alpha" gives a length of 5.
        Assert.Equal((7, 5), (comment.MatchColumn, comment.MatchLength));
    }

    [Fact]
    public void HiddenSheetHitsAreMarkedAndDroppedWhenHiddenSheetsAreOff()
    {
        var file = MakeXlsx();

        // Only Secret!D5 contains "hiding", so exactly one hit is expected, and it is flagged as
        // coming from a hidden sheet.
        var hidden = Assert.Single(Search(file, "hiding").Hits);
        Assert.True(hidden.HiddenSheet);
        Assert.Equal(("Secret", "D5"), (hidden.SheetName, hidden.CellAddress));
        // For a hidden sheet the display name differs from the raw sheet name.
        Assert.NotEqual(hidden.SheetName, hidden.SheetDisplay);

        // Without the HiddenSheets group the hit is dropped altogether, not just flagged.
        var scope = AllGroups.Without(SearchContentKind.HiddenSheets);
        Assert.Empty(Search(file, "hiding", scope: scope).Hits);
    }

    [Fact]
    public void PartsBesideCellsAreFoundOnlyWhenTheScopeAsks()
    {
        var path = Path.Combine(_dir, "parts.xlsx");
        using (var wb = new XSSFWorkbook())
        {
            var sheet = (XSSFSheet)wb.CreateSheet("Kiwi list");
            for (int r = 0; r < 3; r++)
            {
                var row = sheet.CreateRow(r);
                // Row 0 holds the headers "Fruit" and "Count"; rows 1 and 2 hold "kiwi 1" and
                // "kiwi 2" with counts 1 and 2.
                row.CreateCell(0).SetCellValue(r == 0 ? "Fruit" : "kiwi " + r);
                if (r == 0) row.CreateCell(1).SetCellValue("Count");
                else row.CreateCell(1).SetCellValue(r);
            }
            var name = wb.CreateName();
            name.NameName = "KiwiRange";
            // The name covers A2:A3, and its hit is expected to navigate to A2, the range's
            // top-left cell, with the sheet taken from the reference.
            name.RefersToFormula = "'Kiwi list'!$A$2:$A$3";
            var helper = sheet.GetDataValidationHelper();
            // Zero-based rows 1 to 2 in column 1 are B2:B3; the prompt hit navigates to B2.
            var dv = helper.CreateValidation(helper.CreateExplicitListConstraint(new[] { "x", "y" }),
                new NPOI.SS.Util.CellRangeAddressList(1, 2, 1, 1));
            dv.CreatePromptBox("Pick", "choose a kiwi count");
            dv.ShowPromptBox = true;
            sheet.AddValidationData(dv);
            // The header starts with a font code; the expected hit value "Kiwi report" is the text
            // with that code removed.
            sheet.Header.Center = "&\"Arial\"Kiwi report";
            // The pivot reads A1:B3 and is placed at E2. AddRowLabel(0) makes the first column,
            // headed "Fruit", a row field, so searching "fruit" gives a Pivot hit at E2.
            var pivot = sheet.CreatePivotTable(new NPOI.SS.Util.AreaReference("A1:B3", NPOI.SS.SpreadsheetVersion.EXCEL2007),
                new NPOI.SS.Util.CellReference("E2"));
            pivot.AddRowLabel(0);
            wb.GetProperties().CoreProperties.Title = "Kiwi audit";
            using var fs = File.Create(path);
            wb.Write(fs);
        }

        // A scope with only cell values must skip the sheet name, the defined name, the validation
        // prompt, the header, the pivot and the title, leaving just A2 and A3.
        var cellHits = Search(path, "kiwi", scope: SearchScope.None.With(SearchContentKind.CellValue)).Hits;
        Assert.Equal(new[] { "A2", "A3" }, cellHits.Select(h => h.CellAddress));

        // With every group on, each of those other places gives exactly one hit of its own kind.
        var hits = Search(path, "kiwi").Hits;
        var byKind = hits.ToLookup(h => h.Kind);
        Assert.Equal(("Kiwi list", "KiwiRange", "A2"), (byKind[HitKind.DefinedName].Single().SheetName,
            byKind[HitKind.DefinedName].Single().DefinedName, byKind[HitKind.DefinedName].Single().NavCell));
        Assert.Equal(("choose a kiwi count", "B2"), (byKind[HitKind.DataValidation].Single().CellValue, byKind[HitKind.DataValidation].Single().NavCell));
        Assert.Equal("Kiwi report", byKind[HitKind.HeaderFooter].Single().CellValue);
        Assert.Equal("Kiwi list", byKind[HitKind.SheetName].Single().CellValue);
        Assert.Equal("Kiwi audit", byKind[HitKind.DocumentProperty].Single().CellValue);
        // "fruit" also matches the A1 cell, so the Single check filters on the Pivot kind.
        var pivotHit = Assert.Single(Search(path, "fruit").Hits, h => h.Kind == HitKind.Pivot);
        Assert.Equal((PivotElement.Field, "Fruit", "E2"), (pivotHit.PivotElement, pivotHit.PivotFieldName, pivotHit.NavCell));
    }

    [Fact]
    public void ExactCaseWidthAndRegexOptionsAreHonoured()
    {
        var path = Path.Combine(_dir, "opts.xlsx");
        using (var wb = new XSSFWorkbook())
        {
            var row = wb.CreateSheet("S").CreateRow(0);
            // D1 holds full-width letters, which match "alpha" only while width is ignored.
            string[] values = { "Alpha", "alpha", "alphabet", "ＡＬＰＨＡ" };
            for (int i = 0; i < values.Length; i++) row.CreateCell(i).SetCellValue(values[i]);
            using var fs = File.Create(path);
            wb.Write(fs);
        }
        // Only the first group flag is set, which these assertions show to mean cell values alone.
        var cellsOnly = SearchScope.FromGroups(true, false, false, false, false);
        // The arguments follow Search's order, so width here is distinguishWidth.
        string[] Cells(bool exact, bool cs, bool width, bool regex, string q) =>
            Search(path, q, exact, cs, width, regex, cellsOnly).Hits.Select(h => h.CellAddress).ToArray();

        // Ignoring case and width, a substring search matches all four cells.
        Assert.Equal(new[] { "A1", "B1", "C1", "D1" }, Cells(false, false, false, false, "alpha"));
        // Case-sensitive search keeps "alpha" and "alphabet" and drops "Alpha" and the full-width
        // cell.
        Assert.Equal(new[] { "B1", "C1" }, Cells(false, true, false, false, "alpha"));
        // Exact matching needs the whole value, so "alphabet" drops out; distinguishing width
        // drops D1, and with case ignored A1 and B1 remain.
        Assert.Equal(new[] { "A1", "B1" }, Cells(true, false, true, false, "alpha"));
        // The pattern "ha.e" needs "ha", any one character, then "e", which only "habe" inside
        // "alphabet" supplies.
        Assert.Equal(new[] { "C1" }, Cells(false, false, false, true, "ha.e"));
        // An exact, case-sensitive pattern must match the whole value, so only B1 "alpha"
        // qualifies: A1 fails on case and C1 has trailing text.
        Assert.Equal(new[] { "B1" }, Cells(true, true, false, true, "al.ha"));
    }

    [Fact]
    public void InvalidRegexIsReportedAndFindsNothing()
    {
        // ValidateRegex returns something non-null for a pattern that cannot compile (the unclosed
        // group here) and null for a valid one.
        Assert.NotNull(ExcelSearcher.ValidateRegex("(alpha"));
        Assert.Null(ExcelSearcher.ValidateRegex("alpha|beta"));
        // The bad pattern neither finds anything nor counts as a skipped file.
        var (hits, skips) = Search(MakeXlsx(), "(alpha", regex: true);
        Assert.Empty(hits);
        Assert.Empty(skips);
    }

    [Fact]
    public void XlsCsvAndOdsAreSearchedToo()
    {
        var xls = Path.Combine(_dir, "old.xls");
        // HSSFWorkbook writes the older binary .xls format.
        using (var wb = new HSSFWorkbook())
        {
            // Zero-based row 2 and cell 1 give B3.
            wb.CreateSheet("Old").CreateRow(2).CreateCell(1).SetCellValue("legacy needle");
            using var fs = File.Create(xls);
            wb.Write(fs);
        }
        var csv = Path.Combine(_dir, "list.csv");
        // UTF8Encoding(true) puts a byte-order mark at the start, and the second field is quoted
        // because it contains a comma.
        File.WriteAllText(csv, "id,text\r\n1,\"a needle, quoted\"\r\n", new UTF8Encoding(true));
        var ods = Path.Combine(_dir, "calc.ods");
        WriteOds(ods);

        var x = Assert.Single(Search(xls, "needle").Hits);
        Assert.Equal(("Old", "B3"), (x.SheetName, x.CellAddress));
        var c = Assert.Single(Search(csv, "needle").Hits);
        // The CSV hit takes its sheet name from the file name without its extension and its value
        // without the quotes.
        Assert.Equal(("list", "B2", "a needle, quoted"), (c.SheetName, c.CellAddress, c.CellValue));

        var o = Search(ods, "needle").Hits;
        // In "the<text:s/> needle" the text:s element counts as one space and the literal space as
        // another, giving two spaces. C2 follows because the row's first cell repeats over A and
        // B.
        Assert.Contains(o, h => h.Kind == HitKind.Cell && h.SheetName == "Calc" && h.CellAddress == "C2" && h.CellValue == "the  needle");
        Assert.Contains(o, h => h.Kind == HitKind.Comment && h.NavCell == "A1");
        // The validation sits on a cell repeated over two columns, so its address lists A2 and B2
        // before the parenthesised part and navigates to A2.
        Assert.Contains(o, h => h.Kind == HitKind.DataValidation && h.NavCell == "A2" && h.CellAddress.StartsWith("A2, B2("));
        // Back uses the table style ta2, whose table properties set display to false, so its cells
        // count as hidden.
        Assert.Contains(o, h => h.Kind == HitKind.Cell && h.SheetName == "Back" && h.HiddenSheet && h.CellAddress == "B1");
        var f = Assert.Single(Search(ods, "SUM(", scope: SearchScope.FromGroups(false, false, false, true, false)).Hits);
        // The formula hit shows the cell's formula without the "of:" namespace prefix, at D3 after
        // three empty cells in the third row.
        Assert.Equal((HitKind.Formula, "D3", "=SUM([.A1:.A2])"), (f.Kind, f.NavCell, f.CellValue));
    }

    [Fact]
    public void CorruptWorkbookIsSkippedWithItsReason()
    {
        var path = Path.Combine(_dir, "broken.xlsx");
        // Plain text under an .xlsx name cannot be opened as a workbook.
        File.WriteAllText(path, "not a workbook");
        var (hits, skips) = Search(path, "x");
        Assert.Empty(hits);
        // The reason comes through the general skip callback, not the locked one.
        Assert.Equal(new[] { SkipReason.Corrupt }, skips);
    }

    [Fact]
    public void ExtractHitRowsReturnsWholeSourceRowsOnce()
    {
        var file = MakeXlsx();
        var hits = Search(file, "alpha").Hits;
        // A result pointing at a file that was never written, used to exercise the failure list.
        var missing = new SearchResult(Path.Combine(_dir, "gone.xlsx"), "S", "A1", "alpha");

        // The unreadable file's path comes back in failed instead of stopping the extraction.
        var rows = ExcelSearcher.ExtractHitRows(hits.Append(missing).ToList(), out var failed);

        Assert.Equal(new[] { missing.FilePath }, failed);
        // Data row 2 appears once even though both the A2 cell hit and the C2 formula hit sit on
        // it; the hidden sheet's row is included as well.
        Assert.Equal(new[] { ("Data", 2), ("Data", 1), ("Secret", 5) }, rows.Select(r => (r.SheetName, r.RowNumber)));
        // The number 42 comes back as text "42", and the unevaluated formula comes back as "0".
        Assert.Equal(new[] { "Alpha", "42", "0" }, rows[0].Cells);
        Assert.Equal(new[] { "Name", "Memo" }, rows[1].Cells);
        // Cells before D are filled with empty strings, so each value stays at its column
        // position.
        Assert.Equal(new[] { "", "", "", "alpha in hiding" }, rows[2].Cells);
    }

    /// <summary>
    /// Zips a minimal OpenDocument spreadsheet by hand, writing only the mimetype entry and
    /// content.xml.
    /// </summary>
    private static void WriteOds(string path)
    {
        // Calc has a commented head cell in A1, a validation on a two-column repeated cell, the
        // needle text in C2 and a formula in D3. A very large repeated block of empty rows follows
        // them. Back is hidden through its table style.
        const string content = """
            <?xml version="1.0" encoding="UTF-8"?>
            <office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0"
              xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0"
              xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"
              xmlns:style="urn:oasis:names:tc:opendocument:xmlns:style:1.0"
              xmlns:dc="http://purl.org/dc/elements/1.1/" office:version="1.3">
              <office:automatic-styles>
                <style:style style:name="ta2" style:family="table"><style:table-properties table:display="false"/></style:style>
              </office:automatic-styles>
              <office:body><office:spreadsheet>
                <table:content-validations>
                  <table:content-validation table:name="val1" table:condition="of:cell-content-is-in-list(&quot;x&quot;)">
                    <table:help-message table:title="Hint"><text:p>type a needle count</text:p></table:help-message>
                  </table:content-validation>
                </table:content-validations>
                <table:table table:name="Calc">
                  <table:table-column table:number-columns-repeated="4"/>
                  <table:table-row>
                    <table:table-cell office:value-type="string"><text:p>head</text:p>
                      <office:annotation><dc:creator>Ann</dc:creator><text:p>needle note</text:p></office:annotation>
                    </table:table-cell>
                    <table:table-cell table:number-columns-repeated="3"/>
                  </table:table-row>
                  <table:table-row>
                    <table:table-cell table:number-columns-repeated="2" table:content-validation-name="val1"/>
                    <table:table-cell office:value-type="string"><text:p>the<text:s/> needle</text:p></table:table-cell>
                  </table:table-row>
                  <table:table-row>
                    <table:table-cell table:number-columns-repeated="3"/>
                    <table:table-cell table:formula="of:=SUM([.A1:.A2])" office:value-type="float" office:value="0"><text:p>0</text:p></table:table-cell>
                  </table:table-row>
                  <table:table-row table:number-rows-repeated="1048573"><table:table-cell table:number-columns-repeated="1024"/></table:table-row>
                </table:table>
                <table:table table:name="Back" table:style-name="ta2">
                  <table:table-row>
                    <table:table-cell/>
                    <table:table-cell office:value-type="string"><text:p>hidden needle</text:p></table:table-cell>
                  </table:table-row>
                </table:table>
              </office:spreadsheet></office:body>
            </office:document-content>
            """;
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // OpenDocument packaging requires the mimetype entry to be the first entry and stored
        // uncompressed.
        using (var w = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open()))
            w.Write("application/vnd.oasis.opendocument.spreadsheet");
        // UTF8Encoding(false) writes no byte-order mark ahead of the XML declaration.
        using (var w = new StreamWriter(zip.CreateEntry("content.xml").Open(), new UTF8Encoding(false)))
            w.Write(content);
    }
}
