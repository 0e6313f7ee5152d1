using System.IO.Compression;
using System.Text;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Sylavo.Core;
using Sylavo.Core.Models;
using Sylavo.Stubs.OfficeHosts;
using Sylavo.UI;

namespace Crimdio.Tests;

// E2–E4: jumps into Excel, Word and PowerPoint, driven as MainForm drives them; the Office
// programs are the stand-ins in stubs/OfficeHosts, found through their ProgIDs.
public class OfficeJumpTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "crimdio-office-" + Guid.NewGuid().ToString("N"));

    public OfficeJumpTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    // E2: a cell hit opens the book in Excel with the sheet's cell selected.
    [Fact]
    public void ExcelCellJumpSelectsTheCellOnItsSheet()
    {
        var path = MakeBook();
        Assert.True(ExcelNavigator.IsExcelInstalled);

        Assert.Equal(ExcelJumpResult.Jumped, ExcelNavigator.OpenAtCell(path, "Data", "B3", false));

        var excel = ExcelApplication.Current!;
        Assert.Equal(path, excel.OpenedPath);
        Assert.Equal("Data", excel.SelectedSheet);
        Assert.Equal("B3", excel.SelectedAddress);
    }

    // E2: a hidden sheet cannot be shown; the book comes up and the form is told why.
    [Fact]
    public void ExcelJumpToAHiddenSheetReportsIt()
    {
        var path = MakeBook();

        Assert.Equal(ExcelJumpResult.HiddenSheet, ExcelNavigator.OpenAtCell(path, "Secret", "A1", true));

        var excel = ExcelApplication.Current!;
        Assert.NotEqual("Secret", excel.SelectedSheet);
        Assert.Equal(-4137, excel.WindowState); // maximized as asked
    }

    // E2: a shape hit selects the matched characters in the shape's text.
    [Fact]
    public void ExcelShapeJumpSelectsTheMatchInTheShape()
    {
        Assert.Equal(ExcelJumpResult.Jumped, ExcelNavigator.OpenAtShape(MakeRichBook(), "Data", "Shape 1", "D6", false, new("Call about the plum order", 16, 4)));

        Assert.Equal(("Shape 1", "plum"), (ExcelApplication.Current!.SelectedObject, ExcelApplication.Current.SelectedText));
    }

    // E2: a chart title hit found by the search selects the title of the chart the hit names, passed as MainForm passes it.
    [Fact]
    public void ExcelChartJumpSelectsTheChartTitle()
    {
        var hits = new List<SearchResult>();
        ExcelSearcher.SearchFile(MakeRichBook(), "plum sales", false, false, true, false, SearchScope.FromGroups(true, true, true, true, true, true, Array.Empty<string>()),
            hits.Add, _ => { }, (_, _) => { }, CancellationToken.None, false, null);
        var r = Assert.Single(hits, h => h.Kind == HitKind.Chart);

        Assert.Equal(ExcelJumpResult.Jumped, ExcelNavigator.OpenAtChartElement(r.FilePath, r.SheetName, r.ShapeName, r.NavCell, r.ChartElement, r.ChartSeriesIndex, r.ChartPointIndex, r.CellValue));

        Assert.Equal("Diagramm0.ChartTitle", ExcelApplication.Current!.SelectedObject);
    }

    // E2: a defined-name hit selects the whole range the name refers to, not only its first cell,
    // also on a copied sheet, whose name holds a parenthesis.
    [Theory]
    [InlineData("Data")]
    [InlineData("Data (2)")]
    public void ExcelDefinedNameJumpSelectsTheNamedRange(string sheet)
    {
        Assert.Equal(ExcelJumpResult.Jumped, ExcelNavigator.OpenAtDefinedName(MakeRichBook(sheet), sheet, "PlumCells", "A2"));

        Assert.Equal((sheet, "A2:A3"), (ExcelApplication.Current!.SelectedSheet, ExcelApplication.Current.SelectedAddress));
    }

    // E2: a comment hit selects the cell and, the note being hidden, asks for comments to be shown.
    [Fact]
    public void ExcelCommentJumpSelectsTheCellAndSeesTheHiddenNote()
    {
        var outcome = ExcelNavigator.OpenAtComment(MakeRichBook(), "Data", "B3");

        Assert.Equal(new ExcelJumpOutcome(ExcelJumpResult.Jumped, AppSettingRequest.ExcelComment), outcome);
        Assert.Equal("B3", ExcelApplication.Current!.SelectedAddress);
    }

    // E2: a pivot field hit selects the field's label in the named pivot table.
    [Fact]
    public void ExcelPivotJumpSelectsTheField()
    {
        Assert.Equal(ExcelJumpResult.Jumped, ExcelNavigator.OpenAtPivot(MakeRichBook(), "Data", "PivotTable2", PivotElement.Field, "Fruit", "Fruit", "E12"));

        Assert.Equal("PivotTable2: Fruit", ExcelApplication.Current!.SelectedObject);
    }

    // E2: a table hit on a column name selects that column's header cell.
    [Fact]
    public void ExcelTableJumpSelectsTheColumnHeader()
    {
        Assert.Equal(ExcelJumpResult.Jumped, ExcelNavigator.OpenAtTable(MakeRichBook(), "Data", "PlumTable", "Count", "A1"));

        Assert.Equal("B1", ExcelApplication.Current!.SelectedAddress);
    }

    // E3: a body hit selects the match in Word at its column, not an earlier copy of the word.
    [Fact]
    public void WordTextJumpSelectsTheMatchAtItsColumn()
    {
        var path = MakeDocx("brown bread", "The brown fox and the brown dog");
        Assert.True(WordNavigator.IsWordInstalled);

        var outcome = WordNavigator.OpenAtText(path, new MatchSpot("The brown fox and the brown dog", 23, 5));

        Assert.Equal(new JumpOutcome(true, AppSettingRequest.None), outcome);
        var word = WordApplication.Current!;
        Assert.Equal(path, word.OpenedPath);
        Assert.Equal("brown", word.SelectedText);
        Assert.Equal("brown bread\r".Length + 22, word.SelectionStart);
    }

    // E3: a comment hit selects the body text the comment is on.
    [Fact]
    public void WordCommentJumpSelectsTheCommentedText()
    {
        Assert.True(WordNavigator.OpenAtComment(MakeRichDocx(), 0, "check the plum").Opened);

        Assert.Equal(("Body", "plum pie"), (WordApplication.Current!.SelectedStory, WordApplication.Current.SelectedText));
    }

    // E3: a header hit selects the match in the section's header, not a copy of it in the body.
    [Fact]
    public void WordHeaderJumpSelectsTheMatchInTheHeader()
    {
        Assert.True(WordNavigator.OpenAtPart(MakeRichDocx(), DocPartKind.Header, -1, new MatchSpot("Plum pie menu", 1, 4)).Opened);

        Assert.Equal(("Section 1 default header", "Plum"), (WordApplication.Current!.SelectedStory, WordApplication.Current.SelectedText));
    }

    // E3: a footnote hit selects the match in the note its reference numbers.
    [Fact]
    public void WordFootnoteJumpSelectsTheMatchInTheNote()
    {
        Assert.True(WordNavigator.OpenAtPart(MakeRichDocx(), DocPartKind.Footnote, 0, new MatchSpot("\tA plum from the garden", 4, 4)).Opened);

        Assert.Equal(("Footnote 1", "plum"), (WordApplication.Current!.SelectedStory, WordApplication.Current.SelectedText));
    }

    // E4: a slide hit goes to the slide and selects the matched characters in the shape.
    [Fact]
    public void PowerPointShapeJumpSelectsTheTextOnItsSlide()
    {
        var path = MakePptx(("Title 1", "Agenda"), ("Body 2", "Quarterly results are up"));
        Assert.True(PowerPointNavigator.IsPowerPointInstalled);

        var outcome = PowerPointNavigator.OpenAtSlideShape(path, 2, new MatchSpot("Quarterly results are up", 11, 7));

        Assert.True(outcome.Opened);
        var ppt = PowerPointApplication.Current!;
        Assert.Equal(2, ppt.CurrentSlide);
        Assert.Equal("Body 2", ppt.SelectedShape);
        Assert.Equal("results", ppt.SelectedText);
    }

    // E4: a notes hit selects the match in the slide's notes, not the slide's own copy of the word.
    [Fact]
    public void PowerPointNotesJumpSelectsTheTextInTheNotes()
    {
        var path = MakePptx("Say the results in detail", ("Title 1", "Agenda"), ("Body 2", "Quarterly results are up"));

        Assert.True(PowerPointNavigator.OpenAtNotes(path, 2, new MatchSpot("Say the results in detail", 9, 7)).Opened);

        var ppt = PowerPointApplication.Current!;
        Assert.Equal(("Notes Placeholder 2", "results"), (ppt.SelectedShape, ppt.SelectedText));
    }

    // E4: in a view where shapes cannot be selected (slide sorter) only the slide is shown and
    // the form is asked to tell the user about the normal view.
    [Fact]
    public void PowerPointJumpInSlideSorterAsksForTheNormalView()
    {
        var path = MakePptx(("Title 1", "Agenda"), ("Body 2", "Quarterly results are up"));
        PowerPointNavigator.OpenAtSlideOnly(path, 1);
        var ppt = PowerPointApplication.Current!;
        ppt.ActiveWindow!.ViewType = 7; // ppViewSlideSorter

        var outcome = PowerPointNavigator.OpenAtSlideShape(path, 2, new MatchSpot("Quarterly results are up", 11, 7));

        Assert.Equal(new JumpOutcome(true, AppSettingRequest.PptNormal), outcome);
        Assert.Equal(2, ppt.CurrentSlide);
        Assert.Null(ppt.SelectedShape);
    }

    private string MakeBook()
    {
        var path = Path.Combine(_dir, "book.xlsx");
        using var wb = new XSSFWorkbook();
        wb.CreateSheet("Data").CreateRow(2).CreateCell(1).SetCellValue("hit");
        wb.CreateSheet("Secret");
        wb.SetSheetHidden(1, SheetState.Hidden);
        using var fs = File.Create(path);
        wb.Write(fs);
        return path;
    }

    /// <summary>A sheet with a text box, a titled chart, a defined name, a hidden note, a table and a pivot table.</summary>
    private string MakeRichBook(string sheetName = "Data")
    {
        var path = Path.Combine(_dir, "rich.xlsx");
        using var wb = new XSSFWorkbook();
        var sheet = (XSSFSheet)wb.CreateSheet(sheetName);
        for (int r = 0; r < 3; r++)
        {
            var row = sheet.CreateRow(r);
            row.CreateCell(0).SetCellValue(r == 0 ? "Fruit" : "plum " + r);
            row.CreateCell(1).SetCellValue(r == 0 ? "Count" : r.ToString());
        }
        var drawing = (XSSFDrawing)sheet.CreateDrawingPatriarch();
        drawing.CreateTextbox(new XSSFClientAnchor(0, 0, 0, 0, 3, 5, 6, 8)).SetText(new XSSFRichTextString("Call about the plum order"));
        drawing.CreateChart(new XSSFClientAnchor(0, 0, 0, 0, 8, 1, 14, 12)).SetTitle("Plum sales");
        var name = wb.CreateName();
        name.NameName = "PlumCells";
        name.RefersToFormula = $"'{sheetName}'!$A$2:$A$3";
        var note = drawing.CreateCellComment(wb.GetCreationHelper().CreateClientAnchor());
        note.String = new XSSFRichTextString("plum note");
        sheet.GetRow(2).GetCell(1).CellComment = note;
        var table = sheet.CreateTable();
        table.Name = table.DisplayName = "PlumTable";
        table.SetCellReferences(new AreaReference("A1:B3", SpreadsheetVersion.EXCEL2007));
        table.CreateColumn("Fruit");
        table.CreateColumn("Count");
        sheet.CreatePivotTable(new AreaReference("A1:B3", SpreadsheetVersion.EXCEL2007), new CellReference("E12")).AddRowLabel(0);
        using var fs = File.Create(path);
        wb.Write(fs);
        return path;
    }

    private string MakeDocx(params string[] paragraphs)
    {
        var body = string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t xml:space=\"preserve\">{p}</w:t></w:r></w:p>"));
        return MakeZip("doc.docx",
            ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
            ("word/document.xml", $"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>{body}</w:body></w:document>"));
    }

    /// <summary>A body with a commented "plum pie" and a footnote reference, a header and the footnote.</summary>
    private string MakeRichDocx()
    {
        const string w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        return MakeZip("rich.docx",
            ("word/document.xml", $"<w:document {w}><w:body><w:p><w:r><w:t xml:space=\"preserve\">Bake a plum tart, then a </w:t></w:r><w:commentRangeStart w:id=\"0\"/>"
                + "<w:r><w:t>plum pie</w:t></w:r><w:commentRangeEnd w:id=\"0\"/><w:r><w:footnoteReference w:id=\"1\"/></w:r></w:p>"
                + "<w:sectPr><w:headerReference w:type=\"default\" r:id=\"rH\"/></w:sectPr></w:body></w:document>"),
            ("word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rH\" "
                + "Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/header\" Target=\"header1.xml\"/></Relationships>"),
            ("word/header1.xml", $"<w:hdr {w}><w:p><w:r><w:t>Plum pie menu</w:t></w:r></w:p></w:hdr>"),
            ("word/comments.xml", $"<w:comments {w}><w:comment w:id=\"0\" w:author=\"Ann\"><w:p><w:r><w:t>check the plum</w:t></w:r></w:p></w:comment></w:comments>"),
            ("word/footnotes.xml", $"<w:footnotes {w}><w:footnote w:type=\"separator\" w:id=\"0\"><w:p><w:r><w:separator/></w:r></w:p></w:footnote>"
                + "<w:footnote w:id=\"1\"><w:p><w:r><w:footnoteRef/></w:r><w:r><w:tab/><w:t>A plum from the garden</w:t></w:r></w:p></w:footnote></w:footnotes>"));
    }

    private string MakePptx(params (string Name, string Text)[] slides) => MakePptx(null, slides);

    /// <summary>lastSlideNotes, when given, is the text of the last slide's notes page.</summary>
    private string MakePptx(string? lastSlideNotes, params (string Name, string Text)[] slides)
    {
        const string p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        const string a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var parts = new List<(string, string)>
        {
            ("ppt/presentation.xml", $"<p:presentation xmlns:p=\"{p}\" xmlns:r=\"{r}\"><p:sldIdLst>"
                + string.Concat(slides.Select((_, i) => $"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 1}\"/>")) + "</p:sldIdLst></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(slides.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{r}/slide\" Target=\"slides/slide{i + 1}.xml\"/>")) + "</Relationships>"),
        };
        for (int i = 0; i < slides.Length; i++)
            parts.Add(($"ppt/slides/slide{i + 1}.xml", $"<p:sld xmlns:p=\"{p}\" xmlns:a=\"{a}\"><p:cSld><p:spTree><p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"{slides[i].Name}\"/></p:nvSpPr>"
                + $"<p:txBody><a:p><a:r><a:t>{slides[i].Text}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>"));
        if (lastSlideNotes != null)
        {
            parts.Add(($"ppt/slides/_rels/slide{slides.Length}.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + $"<Relationship Id=\"rId1\" Type=\"{r}/notesSlide\" Target=\"../notesSlides/notesSlide1.xml\"/></Relationships>"));
            parts.Add(("ppt/notesSlides/notesSlide1.xml", $"<p:notes xmlns:p=\"{p}\" xmlns:a=\"{a}\"><p:cSld><p:spTree><p:sp><p:nvSpPr><p:cNvPr id=\"3\" name=\"Notes Placeholder 2\"/></p:nvSpPr>"
                + $"<p:txBody><a:p><a:r><a:t>{lastSlideNotes}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:notes>"));
        }
        return MakeZip("deck.pptx", [.. parts]);
    }

    private string MakeZip(string name, params (string Path, string Xml)[] parts)
    {
        var path = Path.Combine(_dir, name);
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        foreach (var (entry, xml) in parts)
        {
            using var w = new StreamWriter(zip.CreateEntry(entry).Open(), new UTF8Encoding(false));
            w.Write(xml);
        }
        return path;
    }
}
