/*
 * Builds small Word, PowerPoint, OpenDocument and PDF files in a temporary folder, runs
 * DocSearcher.SearchFile on each, and checks what comes back. It checks each hit's anchor
 * (paragraph, slide or page order, column, table row and column), its part kind and its hidden,
 * revision and comment marks, plus the skip reasons for corrupt, encrypted, DTD-bearing and
 * oversized files. Zip writes the hand-made XML parts, and Search gathers both hits and skip
 * reasons for one file. xUnit makes a new instance for each test, so every test gets its own
 * folder from the constructor, and Dispose deletes it recursively.
 */
using System.IO.Compression;
using NPOI.POIFS.FileSystem;
using Sylavo.Core;
using Sylavo.Core.Models;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Crimdio.Tests;

// C3: document search (Word, PowerPoint, OpenDocument, PDF) through DocSearcher as the search worker calls it.
public sealed class DocSearchTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format (32 hex digits, no hyphens) keeps parallel test classes and repeated
    /// runs from sharing a folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "crimdio-doc-" + Guid.NewGuid().ToString("N"));

    public DocSearchTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// These namespace URIs must match the real ones exactly, because XML readers match element
    /// names by namespace URI, not by the prefix written in the part.
    /// </summary>
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private const string Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// One attribute string pasted into each ODF root element, so content.xml and styles.xml
    /// declare every prefix they use, including drawooo for the display="none" mark on a shape.
    /// </summary>
    private const string OdfNs =
        "xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" " +
        "xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\" " +
        "xmlns:presentation=\"urn:oasis:names:tc:opendocument:xmlns:presentation:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" " +
        "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:drawooo=\"http://openoffice.org/2010/draw\"";

    /// <summary>
    /// Entries are written in the order given, each as UTF-8 text through a StreamWriter, and the
    /// path is returned once the archive is disposed and complete.
    /// </summary>
    private string Zip(string name, params (string Entry, string Xml)[] parts)
    {
        string path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, xml) in parts)
        {
            // In ZipArchiveMode.Create only one entry stream can be open at a time, so this writer
            // must be disposed before the loop creates the next entry.
            using var w = new StreamWriter(zip.CreateEntry(entry).Open());
            w.Write(xml);
        }
        return path;
    }

    /// <summary>
    /// The query defaults to "needle", and every option flag is false. The skip callback's file
    /// argument is dropped, so a test sees only the reasons, in order, and can assert there were
    /// none.
    /// </summary>
    private static (List<DocSearchResult> Hits, List<string> Skips) Search(string path, string query = "needle")
    {
        var hits = new List<DocSearchResult>();
        var skips = new List<string>();
        DocSearcher.SearchFile(path, query, false, false, false, false, hits.Add, onSkipped: (_, reason) => skips.Add(reason));
        return (hits, skips);
    }

    [Fact]
    public void WordHitsCarryParagraphCellHeaderAndCommentAnchors()
    {
        // Paragraph 1 carries comment range 0. Paragraph 2 mixes a plain run, a w:vanish run and a
        // deleted run. The header and comments parts are reached only through the relationships
        // file, by rH from sectPr and by the comments relationship.
        string path = Zip("a.docx",
            ("word/document.xml", $@"<w:document xmlns:w=""{W}"" xmlns:r=""{R}""><w:body>
<w:p><w:commentRangeStart w:id=""0""/><w:r><w:t>intro</w:t></w:r><w:commentRangeEnd w:id=""0""/></w:p>
<w:p><w:r><w:t xml:space=""preserve"">the needle </w:t></w:r><w:r><w:rPr><w:vanish/></w:rPr><w:t>secret needle</w:t></w:r><w:del><w:r><w:delText>old needle</w:delText></w:r></w:del></w:p>
<w:tbl><w:tr><w:tc><w:p><w:r><w:t>a</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>needle cell</w:t></w:r></w:p></w:tc></w:tr></w:tbl>
<w:sectPr><w:headerReference w:type=""default"" r:id=""rH""/></w:sectPr></w:body></w:document>"),
            ("word/_rels/document.xml.rels", $@"<Relationships xmlns=""{Rels}"">
<Relationship Id=""rH"" Type=""{R}/header"" Target=""header1.xml""/>
<Relationship Id=""rC"" Type=""{R}/comments"" Target=""comments.xml""/></Relationships>"),
            ("word/header1.xml", $@"<w:hdr xmlns:w=""{W}""><w:p><w:r><w:t>needle header</w:t></w:r></w:p></w:hdr>"),
            ("word/comments.xml", $@"<w:comments xmlns:w=""{W}""><w:comment w:id=""0"" w:author=""Kim""><w:p><w:r><w:t>needle comment</w:t></w:r></w:p></w:comment></w:comments>"));

        var (hits, skips) = Search(path);

        Assert.Empty(skips);
        // LineText is the single run "the needle ", not the whole paragraph, so the hidden and
        // deleted runs come back as separate hits with their own marks.
        var body = Assert.Single(hits, h => h.LineText == "the needle ");
        // In "the needle ", the word starts at zero-based index 4, so Column is 5 (1-based). Order
        // 2 counts w:p elements in body order.
        Assert.Equal((DocAnchorUnit.Paragraph, 2, 5), (body.AnchorUnit, body.Order, body.Column));
        Assert.True(Assert.Single(hits, h => h.LineText == "secret needle").IsHidden);
        Assert.Equal(WordRevisionKind.Deleted, Assert.Single(hits, h => h.LineText == "old needle").RevisionKind);
        var cell = Assert.Single(hits, h => h.LineText == "needle cell");
        // Table paragraphs continue the same count: "a" is paragraph 3 and "needle cell" is 4. Row
        // 1 and column 2 are 1-based positions in the table.
        Assert.Equal((4, 1, 2), (cell.Order, cell.TableRow, cell.TableColumn));
        Assert.Equal(DocPartKind.Header, Assert.Single(hits, h => h.LineText == "needle header").Part);
        var comment = Assert.Single(hits, h => h.LineText == "needle comment");
        Assert.True(comment.IsComment);
        // The comment is matched to the body by w:id 0 on commentRangeStart, so it takes the Order
        // of paragraph 1, where that range begins.
        Assert.Equal((DocAnchorUnit.Paragraph, 1), (comment.AnchorUnit, comment.Order));
    }

    [Fact]
    public void PowerPointHitsCarrySlidesNotesAndHiddenMarks()
    {
        // Slide puts the show attribute on the root element. Shape puts a placeholder in nvPr and
        // a hidden attribute on cNvPr, so each shape can be a placeholder or a plain shape, shown
        // or hidden.
        string Slide(string show, string body) => $@"<p:sld xmlns:p=""{P}"" xmlns:a=""{A}""{show}><p:cSld><p:spTree>{body}</p:spTree></p:cSld></p:sld>";
        string Shape(string ph, string hidden, string text) =>
            $@"<p:sp><p:nvSpPr><p:cNvPr id=""2"" name=""s""{hidden}/><p:cNvSpPr/><p:nvPr>{ph}</p:nvPr></p:nvSpPr><p:txBody><a:p><a:r><a:t>{text}</a:t></a:r></a:p></p:txBody></p:sp>";
        // Slide order follows sldIdLst through the relationship ids, not the part file names. The
        // notes part is found through the slide's own relationship, whose target is relative to
        // the slides folder.
        string path = Zip("b.pptx",
            ("ppt/presentation.xml", $@"<p:presentation xmlns:p=""{P}"" xmlns:r=""{R}""><p:sldIdLst><p:sldId id=""256"" r:id=""r2""/><p:sldId id=""257"" r:id=""r1""/></p:sldIdLst></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", $@"<Relationships xmlns=""{Rels}""><Relationship Id=""r1"" Type=""{R}/slide"" Target=""slides/slide1.xml""/><Relationship Id=""r2"" Type=""{R}/slide"" Target=""slides/slide2.xml""/></Relationships>"),
            // slide2.xml is listed first, so it is slide 1.
            ("ppt/slides/slide2.xml", Slide("", Shape(@"<p:ph type=""title""/>", "", "needle title") + Shape("", @" hidden=""1""", "needle shape"))),
            ("ppt/slides/_rels/slide2.xml.rels", $@"<Relationships xmlns=""{Rels}""><Relationship Id=""n"" Type=""{R}/notesSlide"" Target=""../notesSlides/notesSlide1.xml""/></Relationships>"),
            ("ppt/notesSlides/notesSlide1.xml", $@"<p:notes xmlns:p=""{P}"" xmlns:a=""{A}""><p:cSld><p:spTree>{Shape(@"<p:ph type=""body""/>", "", "needle note")}</p:spTree></p:cSld></p:notes>"),
            ("ppt/slides/slide1.xml", Slide(@" show=""0""", Shape(@"<p:ph type=""body""/>", "", "needle two"))));

        var (hits, skips) = Search(path);

        Assert.Empty(skips);
        var title = Assert.Single(hits, h => h.LineText == "needle title");
        // A title placeholder counts as BodyText, while the plain shape without a placeholder
        // counts as Shapes, and its hidden="1" sets InHiddenShape.
        Assert.Equal((DocAnchorUnit.Slide, 1, SearchContentKind.BodyText, false), (title.AnchorUnit, title.Order, title.ContentKind, title.InHiddenShape));
        var shape = Assert.Single(hits, h => h.LineText == "needle shape");
        Assert.True(shape.InHiddenShape);
        Assert.Equal(SearchContentKind.Shapes, shape.ContentKind);
        var note = Assert.Single(hits, h => h.LineText == "needle note");
        Assert.Equal((DocPartKind.Notes, 1), (note.Part, note.Order));
        var two = Assert.Single(hits, h => h.LineText == "needle two");
        // slide1.xml is second in sldIdLst, so its Order is 2, and show="0" on its root marks it
        // OnHiddenSlide.
        Assert.Equal((2, true), (two.Order, two.OnHiddenSlide));
    }

    [Fact]
    public void OdtHitsCarryParagraphCommentNoteAndHeader()
    {
        // The text:s element stands for a space. The annotation and footnote sit inside the second
        // paragraph, and the first table cell repeats across two columns.
        string path = Zip("c.odt",
            ("content.xml", $@"<office:document-content {OdfNs}><office:body><office:text>
<text:p>first</text:p>
<text:p>a needle<text:s/>here<office:annotation><dc:creator>Lee</dc:creator><text:p>needle remark</text:p></office:annotation><text:note text:note-class=""footnote""><text:note-citation>1</text:note-citation><text:note-body><text:p>needle foot</text:p></text:note-body></text:note></text:p>
<table:table><table:table-row><table:table-cell table:number-columns-repeated=""2""><text:p/></table:table-cell><table:table-cell><text:p>needle cell</text:p></table:table-cell></table:table-row></table:table>
</office:text></office:body></office:document-content>"),
            ("styles.xml", $@"<office:document-styles {OdfNs}><office:master-styles><style:master-page style:name=""Standard""><style:header><text:p>needle top</text:p></style:header></style:master-page></office:master-styles></office:document-styles>"));

        var (hits, skips) = Search(path);

        Assert.Empty(skips);
        // The annotation and note text is kept out of LineText: the paragraph reads "a needle
        // here", with text:s turned into one space.
        var body = Assert.Single(hits, h => h.LineText == "a needle here");
        // In "a needle here", the word starts at zero-based 2, so Column is 3.
        Assert.Equal((DocAnchorUnit.Paragraph, 2, 3), (body.AnchorUnit, body.Order, body.Column));
        var cell = Assert.Single(hits, h => h.LineText == "needle cell");
        // The nested annotation and note paragraphs take no Order. The count goes "first" 1, body
        // 2, the empty repeated cell 3, "needle cell" 4. The repeat of 2 pushes the next cell to
        // column 3.
        Assert.Equal((4, 1, 3), (cell.Order, cell.TableRow, cell.TableColumn));
        var remark = Assert.Single(hits, h => h.LineText == "needle remark");
        // The annotation takes the Order of the paragraph that holds it, 2.
        Assert.Equal((true, 2), (remark.IsComment, remark.Order));
        Assert.Equal(DocPartKind.Footnote, Assert.Single(hits, h => h.LineText == "needle foot").Part);
        Assert.Equal(DocPartKind.Header, Assert.Single(hits, h => h.LineText == "needle top").Part);
    }

    [Fact]
    public void OdpHitsCarrySlidesPlaceholdersNotesAndHiddenMarks()
    {
        // Page p2 is hidden only through its automatic style dpHidden, whose visibility is hidden.
        // The custom shape is hidden by drawooo:display="none", and the notes live inside
        // presentation:notes on page p1.
        string path = Zip("d.odp",
            ("content.xml", $@"<office:document-content {OdfNs}>
<office:automatic-styles><style:style style:name=""dpHidden""><style:drawing-page-properties presentation:visibility=""hidden""/></style:style></office:automatic-styles>
<office:body><office:presentation>
<draw:page draw:name=""p1""><draw:frame presentation:class=""title""><draw:text-box><text:p>needle title</text:p></draw:text-box></draw:frame>
<draw:custom-shape drawooo:display=""none""><text:p>needle shape</text:p></draw:custom-shape>
<presentation:notes><draw:frame presentation:class=""notes""><draw:text-box><text:p>needle note</text:p></draw:text-box></draw:frame></presentation:notes></draw:page>
<draw:page draw:name=""p2"" draw:style-name=""dpHidden""><draw:frame><draw:text-box><text:p>needle two</text:p></draw:text-box></draw:frame></draw:page>
</office:presentation></office:body></office:document-content>"));

        var (hits, skips) = Search(path);

        Assert.Empty(skips);
        var title = Assert.Single(hits, h => h.LineText == "needle title");
        Assert.Equal((DocAnchorUnit.Slide, 1, false), (title.AnchorUnit, title.Order, title.InHiddenShape));
        Assert.True(Assert.Single(hits, h => h.LineText == "needle shape").InHiddenShape);
        Assert.Equal(DocPartKind.Notes, Assert.Single(hits, h => h.LineText == "needle note").Part);
        var two = Assert.Single(hits, h => h.LineText == "needle two");
        Assert.Equal((2, true), (two.Order, two.OnHiddenSlide));
    }

    [Fact]
    public void PdfHitsCarryPagesAndKeepInvisibleTextApart()
    {
        // Page 1 holds only "alpha", which gives no hit. The Order of the page 2 hits is the
        // 1-based page number.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("alpha", 12, new PdfPoint(50, 700), font);
        var page2 = builder.AddPage(PageSize.A4);
        page2.AddText("needle beta", 12, new PdfPoint(50, 700), font);
        // Rendering mode Neither neither fills nor strokes glyphs, so text drawn after it is
        // present but not shown. It must come after "needle beta" so only the second line is
        // invisible.
        page2.SetTextRenderingMode(TextRenderingMode.Neither);
        page2.AddText("needle layer", 12, new PdfPoint(50, 600), font);
        string path = Path.Combine(_dir, "e.pdf");
        File.WriteAllBytes(path, builder.Build());

        var (hits, skips) = Search(path);

        Assert.Empty(skips);
        var visible = Assert.Single(hits, h => h.LineText == "needle beta");
        Assert.Equal((DocAnchorUnit.Page, 2, 1, SearchContentKind.BodyText), (visible.AnchorUnit, visible.Order, visible.Column, visible.ContentKind));
        var layer = Assert.Single(hits, h => h.LineText == "needle layer");
        Assert.Equal((2, SearchContentKind.InvisibleText), (layer.Order, layer.ContentKind));
    }

    // C7: LibreOffice writes each comment as a /Text annotation followed by a /Popup without /Rect
    // (the shape LibreOffice 7.4 exports); the second comment, its author, the link's address and
    // the bookmark still count.
    [Fact]
    public void PdfCommentPopupsWithoutRectCostNothing()
    {
        string path = Path.Combine(_dir, "lo.pdf");
        // A hand-written PDF: Length 37 is the exact byte count of the content line "BT ... ET".
        // The Annots array lists the link first, then two Text and Popup pairs, and the catalog's
        // Outlines points at one bookmark.
        File.WriteAllText(path, @"%PDF-1.4
1 0 obj <</Type/Catalog/Pages 2 0 R/Outlines 9 0 R>> endobj
2 0 obj <</Type/Pages/Kids[3 0 R]/Count 1>> endobj
3 0 obj <</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>/Contents 4 0 R/Annots[11 0 R 5 0 R 6 0 R 7 0 R 8 0 R]>> endobj
4 0 obj <</Length 37>> stream
BT /F1 12 Tf 50 760 Td (needle) Tj ET
endstream endobj
5 0 obj <</Type /Annot /Subtype /Text /Rect[74.05 757.589 74.1 771.389] /Popup 6 0 R /Contents (needle remark)>> endobj
6 0 obj <</Type /Annot /Subtype /Popup /Parent 5 0 R >> endobj
7 0 obj <</Type /Annot /Subtype /Text /Rect[74.05 743.789 74.1 757.589] /Popup 8 0 R /Contents (needle second) /T (needle author)>> endobj
8 0 obj <</Type /Annot /Subtype /Popup /Parent 7 0 R >> endobj
9 0 obj <</Count 1/First 10 0 R/Last 10 0 R>> endobj
10 0 obj <</Count 0/Title(needle top)/Dest[3 0 R/XYZ 50 780 0]/Parent 9 0 R>> endobj
11 0 obj <</Type/Annot/Subtype/Link/Rect[50 755 90 770]/A<</S/URI/URI(https://example.com/needle)>>>> endobj
trailer <</Size 12/Root 1 0 R>>
%%EOF");

        var (hits, skips) = Search(path);

        Assert.Empty(skips);
        // Sorting with StringComparer.Ordinal makes the check independent of hit order, and
        // "https..." sorts before "needle" because 'h' < 'n'. The two Popup annotations add no
        // text of their own.
        Assert.Equal(new[] { "https://example.com/needle", "needle", "needle author", "needle remark", "needle second", "needle top" },
            hits.Select(h => h.LineText).OrderBy(t => t, StringComparer.Ordinal));
    }

    [Fact]
    public void CorruptAndEncryptedFilesAreSkippedWithTheirReason()
    {
        // Each bad file must give exactly one skip reason, because the asserts compare whole
        // arrays.
        string corrupt = Path.Combine(_dir, "broken.pptx");
        File.WriteAllText(corrupt, "not a zip at all");
        // A password-protected docx is a compound file holding EncryptedPackage.
        string encrypted = Path.Combine(_dir, "locked.docx");
        var cfb = new POIFSFileSystem();
        // NPOI writes a compound file holding a 4096-byte zero stream named EncryptedPackage, so
        // the file is not a zip but has the encrypted container's layout.
        cfb.CreateDocument(new MemoryStream(new byte[4096]), "EncryptedPackage");
        using (var fs = File.Create(encrypted)) cfb.WriteFileSystem(fs);
        string badPdf = Path.Combine(_dir, "broken.pdf");
        File.WriteAllText(badPdf, "%PDF-1.4 garbage");

        Assert.Equal(new[] { SkipReason.Corrupt }, Search(corrupt).Skips);
        Assert.Equal(new[] { SkipReason.Encrypted }, Search(encrypted).Skips);
        // A PDF with a valid header but nothing after it must give no hits and exactly one Corrupt
        // skip, not an exception.
        var (hits, skips) = Search(badPdf);
        Assert.Empty(hits);
        Assert.Equal(new[] { SkipReason.Corrupt }, skips);
    }

    [Fact]
    public void DtdsAndZipBombsAreRefused()
    {
        // An entity would put the word into the text if DTDs were processed.
        string dtd = Zip("dtd.docx", ("word/document.xml",
            $@"<!DOCTYPE d [<!ENTITY e ""needle"">]><w:document xmlns:w=""{W}""><w:body><w:p><w:r><w:t>&e;</w:t></w:r></w:p></w:body></w:document>"));
        // 10,001 entries, each just "<x/>": the archive is tiny in bytes, so only the number of
        // entries can lead to TooLarge.
        var many = Enumerable.Range(0, 10_001).Select(i => ($"ppt/media/x{i}.xml", "<x/>")).ToArray();
        string bomb = Zip("many.pptx", many);

        var (hits, skips) = Search(dtd);
        Assert.Empty(hits);
        // The DTD file is refused as Corrupt with no hits at all. So a DOCTYPE rejects the whole
        // part, rather than being read with the entity left unexpanded.
        Assert.Equal(new[] { SkipReason.Corrupt }, skips);
        Assert.Equal(new[] { SkipReason.TooLarge }, Search(bomb).Skips);
    }
}
