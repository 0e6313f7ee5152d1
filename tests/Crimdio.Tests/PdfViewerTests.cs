/*
 * These tests cover the built-in PDF viewer, each in its own temporary folder that Dispose
 * deletes. One test builds a two-page PDF with PdfPig and opens it through PdfiumDocument to check
 * the page count, page size, properties, per-character text boxes and rendering. Another writes a
 * PDF by hand with two commented Text annotations, finds one comment's author with DocSearcher,
 * and hands that hit to PdfViewerForm, then reads the viewer's private fields by reflection. The
 * last checks that a file with only a PDF header is reported as damaged.
 */
using System.Reflection;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;
using Sylavo.UI;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Crimdio.Tests;

public class PdfViewerTests : IDisposable
{
    /// <summary>
    /// A fresh GUID in the name keeps test instances from sharing files, and the folder exists
    /// before any test writes into it.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crimdio-pdf-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Both pages are A4, 595 by 842 points, and only the second holds "budget", at x = 72 and y =
    /// 700 from the bottom.
    /// </summary>
    private string MakePdf()
    {
        var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = "Quarterly report";
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("first page", 12, new PdfPoint(72, 720), font);
        builder.AddPage(PageSize.A4).AddText("budget total 42", 12, new PdfPoint(72, 700), font);
        string path = Path.Combine(_dir, "report.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    // E8: the built-in viewer opens the PDF, knows its pages and properties, and finds the hit's place on the page.
    [Fact]
    public void ViewerDocumentGivesPagesPropertiesAndTextBoxes()
    {
        using var doc = PdfiumDocument.Open(MakePdf());
        Assert.Equal(2, doc.PageCount);
        // Page indexes start at zero, so 1 is the page that holds "budget".
        var (w, h) = doc.PageSize(1);
        Assert.Equal(595, w, 0);
        Assert.Contains(("PropTitle", "Quarterly report"), doc.GetProperties());

        // Passing the page's own point size draws at 1 px per point, so a box's bottom lands near
        // 842 - 700 = 142.
        var page = doc.GetPageText(1, 595, 842);
        int at = page.Text.IndexOf("budget", StringComparison.Ordinal);
        Assert.True(at >= 0);
        // Boxes is indexed by character position in Text, so the index of "budget" gives its first
        // letter's box.
        var box = page.Boxes[at];
        // Drawn at 1 px per point, text set at y = 700 from the bottom sits about 142 px from the top.
        Assert.InRange(box.X, 70, 76);
        Assert.InRange(box.Y + box.Height, 135, 146);

        // Four bytes per pixel with a stride of 595 * 4; the buffer is pinned so native code can
        // write through its address, and freed even if Render throws.
        var pixels = new byte[595 * 4 * 842];
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try { doc.Render(1, 595, 842, pin.AddrOfPinnedObject(), 595 * 4); }
        finally { pin.Free(); }
        Assert.Contains(pixels, b => b < 128); // the text drew dark pixels on the white page
    }

    // C7, E8: LibreOffice ends a comment's author with a blank; the author row, opened as MainForm
    // opens it, still pins that comment's popup and frame.
    [Fact]
    public void AuthorHitWithTrailingBlankOpensItsComment()
    {
        string path = Path.Combine(_dir, "lo.pdf");
        File.WriteAllText(path, @"%PDF-1.4
1 0 obj <</Type/Catalog/Pages 2 0 R>> endobj
2 0 obj <</Type/Pages/Kids[3 0 R]/Count 1>> endobj
3 0 obj <</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Annots[5 0 R 6 0 R 7 0 R 8 0 R]>> endobj
5 0 obj <</Type /Annot /Subtype /Text /Rect[74 757 94 771] /Popup 6 0 R /Contents (first remark) /T (Ann Otter, 01/03/26, )>> endobj
6 0 obj <</Type /Annot /Subtype /Popup /Parent 5 0 R >> endobj
7 0 obj <</Type /Annot /Subtype /Text /Rect[74 700 94 714] /Popup 8 0 R /Contents (second remark) /T (Rosa Meerkat, 01/03/26, )>> endobj
8 0 obj <</Type /Annot /Subtype /Popup /Parent 7 0 R >> endobj
trailer <</Size 9/Root 1 0 R>>
%%EOF");
        var hits = new List<DocSearchResult>();
        // Only the second annotation's /T holds "Meerkat", so exactly one hit must arrive through
        // the callback.
        DocSearcher.SearchFile(path, "Meerkat", false, false, false, false, hits.Add);
        var hit = Assert.Single(hits);
        Assert.Equal(SearchContentKind.CommentAuthor, hit.ContentKind);

        UiThread.Run(() =>
        {
            using var viewer = new PdfViewerForm();
            viewer.LoadRequest(new PdfViewerForm.Request(path, hit.Order, PdfViewerForm.Target.CommentAuthor, hit.LineText, null));
            viewer.Show();
            // Pending messages are processed here so the shown form finishes loading before its
            // fields are read.
            Application.DoEvents();
            var pages = typeof(PdfViewerForm).GetField("_pages", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(viewer)!;
            object? Field(string name) => typeof(PdfPagesView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pages);
            Assert.Equal(((int, int)?)(0, 2), Field("_popupKey"));
            Assert.NotNull(Field("_frame"));
        });
    }

    [Fact]
    public void DamagedFileIsReportedAsDamaged()
    {
        string path = Path.Combine(_dir, "broken.pdf");
        // Only a header follows, with no objects or trailer, so the open must fail with Damaged
        // and not another error.
        File.WriteAllText(path, "%PDF-1.7 not really");
        var ex = Assert.Throws<PdfiumDocument.OpenException>(() => PdfiumDocument.Open(path));
        Assert.Equal(PdfiumDocument.OpenError.Damaged, ex.Error);
    }
}
