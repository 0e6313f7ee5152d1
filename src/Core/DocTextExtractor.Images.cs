/*
 * Collects embedded images from Word, ODF and PDF documents and passes each one to a
 * caller-supplied callback as an ImageRef carrying its anchor position and an image number that
 * counts within that anchor. Word images are found by walking the a:blip and v:imagedata elements
 * and are numbered per body paragraph. Header and footer parts are loaded through the document
 * relationships only when the search scope asks for them. ODF images are numbered per placement,
 * which a caller-supplied function returns. A PDF page becomes either one whole-page reference or
 * a list of per-image references, depending on whether it has visible text. Small helpers parse
 * ODF cell addresses, pick a shape's hyperlink relationship ID, and count relationship IDs in
 * first-seen order.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Util;

namespace Sylavo.Core;

public static partial class DocTextExtractor
{
    /// <summary>Word XML の名前空間（本文ドキュメント専用）。</summary>
    private static readonly XNamespace NsW =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private static readonly XNamespace NsMc =
        "http://schemas.openxmlformats.org/markup-compatibility/2006";
    private static readonly XNamespace NsR =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace NsDgm =
        "http://schemas.openxmlformats.org/drawingml/2006/diagram";
    private static readonly XNamespace NsA =
        "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace NsWp =
        "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private static readonly XNamespace NsWpg =
        "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup";
    private static readonly XNamespace NsWps =
        "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
    private static readonly XNamespace NsPic =
        "http://schemas.openxmlformats.org/drawingml/2006/picture";
    private static readonly XNamespace NsC =
        "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private static readonly XNamespace NsM =
        "http://schemas.openxmlformats.org/officeDocument/2006/math";
    private static readonly XNamespace NsP =
        "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace NsP14 =
        "http://schemas.microsoft.com/office/powerpoint/2010/main";

    private static readonly List<(WordRevisionKind, bool, string, List<DocMathSpan>, List<DocRubySpan>)> NoSegments =
        new List<(WordRevisionKind, bool, string, List<DocMathSpan>, List<DocRubySpan>)>();

    private static readonly HashSet<string> PptNonNotesPlaceholders =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sldImg", "sldNum", "dt", "ftr", "hdr" };

    private static readonly HashSet<string> OdfShapeNames =
        new HashSet<string> { "text-box", "custom-shape", "rect", "ellipse" };

    private static readonly HashSet<string> OdpNonNotesClasses =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "page-number", "date-time", "header", "footer" };

    private static readonly XNamespace NsChart =
        "urn:oasis:names:tc:opendocument:xmlns:chart:1.0";
    private static readonly XNamespace NsMathMl =
        "http://www.w3.org/1998/Math/MathML";
    private static readonly XNamespace NsForm =
        "urn:oasis:names:tc:opendocument:xmlns:form:1.0";

    private static readonly HashSet<string> OdfFormLabelControls =
        new HashSet<string>(StringComparer.Ordinal) { "button", "checkbox", "radio", "fixed-text", "frame" };
    private static readonly HashSet<string> OdfFormValueControls =
        new HashSet<string>(StringComparer.Ordinal) { "text", "textarea", "formatted-text", "combobox" };

    private static readonly XNamespace NsDrawOoo =
        "http://openoffice.org/2010/draw";
    private static readonly XNamespace NsDrawOdf =
        "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace NsVml =
        "urn:schemas-microsoft-com:vml";

    /// <summary>
    /// Word 文書の XML パート（本文・ヘッダー / フッター）から到達するすべての
    /// <c>a:blip</c>（描画）と <c>v:imagedata</c>（レガシー VML）を <paramref name="onImage"/> へ流す。
    /// <para>
    /// 本文の図は常に流し、ヘッダー / フッターの図は <see cref="SearchContentKind.HeaderFooter"/> が
    /// スコープに含まれるときだけ流す。
    /// </para>
    /// </summary>
    private static void CollectWordImages(
        ZipArchive zip, XDocument doc, XName txbx, string filePath, SearchScope scope,
        Action<ImageRef> onImage)
    {
        // 本文段落（テキストボックス外の <w:p>）に、文字と同じ ordinal で通し番号を振る。
        var paraNoOf = new Dictionary<XElement, int>();
        // The first paragraph outside any text box gets number 1, which leaves order 0 for images
        // that sit in no numbered paragraph. Paragraphs inside text boxes get no number at all.
        int pn = 0;
        foreach (XElement p in doc.Descendants(NsW + "p"))
            if (!p.Ancestors(txbx).Any()) paraNoOf[p] = ++pn;
        var imgCounter = new Dictionary<int, int>();               // order 別の通し N
        foreach (var (blip, rid) in WordBlips(doc))
        {
            var (name, hidden, shapeId) = WordDrawingName(blip);
            // Ancestors runs from the nearest element outward, so LastOrDefault picks the
            // outermost numbered paragraph. An image inside a text box in body paragraph 5
            // therefore gets order 5, because the text box's own paragraphs were never numbered.
            XElement? owner = blip.Ancestors(NsW + "p").LastOrDefault(p => paraNoOf.ContainsKey(p));
            int order = owner != null ? paraNoOf[owner] : 0;
            // The counter is kept per order, so two images in paragraph 3 get No 1 and 2. All
            // images with order 0 share one count of their own.
            int imgNo = imgCounter[order] = imgCounter.GetValueOrDefault(order) + 1;
            // Each body image is emitted alone, in a one-element array, so the transform can stamp
            // that image's own order onto it. Order 0 maps to DocAnchorUnit.None.
            EmitPartImages(zip, "word/document.xml", filePath, new[] { new PartBlip(rid, name, hidden, ShapeId: shapeId, No: imgNo) }, onImage,
                           r => r with { DocUnit = order > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None, DocOrder = order });
        }

        // Body images above are emitted whatever the scope; everything below runs only when the
        // scope includes HeaderFooter.
        if (!scope.Has(SearchContentKind.HeaderFooter)) return;

        var docRels = LoadRelationships(zip, "word/_rels/document.xml.rels", "word");
        // Several section references can point to the same header or footer part. This set, which
        // compares paths ignoring case, makes sure each part is emitted only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (element, kind) in new[]
        {
            (NsW + "headerReference", DocPartKind.Header),
            (NsW + "footerReference", DocPartKind.Footer),
        })
        {
            foreach (XElement reference in doc.Descendants(element))
            {
                string? rid = (string?)reference.Attribute(NsR + "id");
                // A reference is skipped when it has no r:id, when the ID is not in the
                // relationships, or when its part was already handled.
                if (rid == null || !docRels.TryGetValue(rid, out string? partPath) || !seen.Add(partPath)) continue;

                XDocument? part = LoadPart(zip, partPath);
                if (part == null) continue;

                // 代替（Fallback）の中の blip はひとつの図に対して二重に列挙されるため取り除く。
                foreach (XElement fallback in part.Descendants(NsMc + "Fallback").ToList())
                    fallback.Remove();

                // Header and footer images get no No, so they keep PartBlip's default of 0 and are
                // not numbered per paragraph.
                List<PartBlip> partBlips = WordBlips(part).Select(b =>
                {
                    var (name, hidden, shapeId) = WordDrawingName(b.Blip);
                    return new PartBlip(b.Rid, name, hidden, ShapeId: shapeId);
                }).ToList();
                if (partBlips.Count > 0)
                    EmitPartImages(zip, partPath, filePath, partBlips, onImage,
                                   r => r with { DocUnit = DocAnchorUnit.None, Part = kind });
            }
        }
    }

    private static IEnumerable<(XElement Blip, string Rid)> WordBlips(XDocument doc)
    {
        // Elements come back in document order. An a:blip takes its ID from r:embed and a
        // v:imagedata from r:id; an element whose ID is missing or empty is skipped.
        foreach (XElement b in doc.Descendants())
        {
            string? rid = b.Name == NsA + "blip" ? (string?)b.Attribute(NsR + "embed")
                        : b.Name == NsVml + "imagedata" ? (string?)b.Attribute(NsR + "id")
                        : null;
            if (!string.IsNullOrEmpty(rid)) yield return (b, rid!);
        }
    }

    /// <summary>Word の描画の <c>docPr</c> から名前・非表示フラグ・図形 ID を取る。</summary>
    private static (string Name, bool Hidden, int ShapeId) WordDrawingName(XElement el)
    {
        // The nearest wp:anchor or wp:inline ancestor holds docPr. An element with neither
        // ancestor yields an empty name, not hidden, and shape ID 0.
        XElement? anchor = el.Ancestors().FirstOrDefault(
            a => a.Name == NsWp + "anchor" || a.Name == NsWp + "inline");
        XElement? docPr = anchor?.Element(NsWp + "docPr");
        // A missing or non-numeric id gives shape ID 0.
        int shapeId = int.TryParse((string?)docPr?.Attribute("id"),
                                   NumberStyles.Integer, CultureInfo.InvariantCulture, out int sid) ? sid : 0;
        return ((string?)docPr?.Attribute("name") ?? "", docPr != null && IsXmlTrue((string?)docPr.Attribute("hidden")), shapeId);
    }

    /// <summary>図形のハイパーリンク（クリック優先、なければホバー）の関係 ID。</summary>
    internal static string? HyperlinkRid(XElement? holder)
    {
        // A click link wins over a hover link. A null holder, or one with neither link, returns
        // null.
        XElement? link = holder?.Element(NsA + "hlinkClick") ?? holder?.Element(NsA + "hlinkHover");
        return (string?)link?.Attribute(NsR + "id");
    }

    // ---- ODF ----

    /// <summary>
    /// ODF のセル参照（"Sheet1.$B$3" など）を 1 始まりの (行, 列) に変換する。解釈できなければ null。
    /// </summary>
    internal static (int Row, int Col)? ParseOdfCellAddress(string part)
    {
        // LastIndexOf keeps only the text after the final dot, so a sheet name that contains dots
        // does not matter. For example, "Sheet1.$B$3" becomes "B3": one letter and row 3, which
        // gives (3, 2).
        int dot = part.LastIndexOf('.');
        string cell = (dot >= 0 ? part.Substring(dot + 1) : part).Replace("$", "");
        int letters = 0;
        while (letters < cell.Length && char.IsAsciiLetterUpper(cell[letters])) letters++;
        // Only uppercase ASCII letters count as column letters. Null is returned when there are no
        // letters, no digits, or a remainder that is not an integer.
        if (letters == 0 || letters == cell.Length || !int.TryParse(cell.Substring(letters), out int row))
            return null;
        int col = 0;
        // The column is read in base 26 with A=1, so "AA" gives 1*26+1 = 27.
        foreach (char ch in cell.Substring(0, letters))
            col = col * 26 + (ch - 'A' + 1);
        return (row, col);
    }

    /// <summary>
    /// ODF 文書の埋め込み画像を本文位置付きで <paramref name="onImage"/> へ流す共通エミッタ。
    /// <para>
    /// <paramref name="place"/> はその要素の (order, unit) を返す。同じ <c>draw:frame</c> に乗った図は
    /// 最初に出せた 1 件だけを掲出する。
    /// </para>
    /// </summary>
    internal static void EmitOdfImages(
        ZipArchive zip, IEnumerable<XElement> images, string filePath,
        XNamespace nsDraw, XNamespace nsXlink,
        Func<XElement, (int Order, DocAnchorUnit Unit)> place,
        Action<ImageRef> onImage, bool onHiddenSlide = false)
    {
        // pictureFramed holds the frames that have already produced a picture. oleFramed holds the
        // frames that have already taken an image number.
        var pictureFramed = new HashSet<XElement>();
        var oleFramed = new HashSet<XElement>();
        // The key is (Order, Unit), so numbering restarts for each anchor.
        var imgCounter = new Dictionary<(int Order, DocAnchorUnit Unit), int>();  // アンカー片ごとの通し N
        foreach (XElement image in images)
        {
            XElement? parent = image.Parent;
            bool ole = parent != null && parent.Name == nsDraw + "frame";
            // Once a frame has emitted a picture, any further images in the same frame are
            // skipped.
            if (ole && pictureFramed.Contains(parent!)) continue;  // 同じ frame の図は掲出済み

            (int Order, DocAnchorUnit Unit) = place(image);
            int imageNo;
            // A later image in a frame whose earlier image did not resolve reuses the current
            // number instead of taking a new one. Images outside a frame always take the next
            // number.
            if (ole && !oleFramed.Add(parent!))
                imageNo = imgCounter.GetValueOrDefault((Order, Unit));
            else
                imageNo = imgCounter[(Order, Unit)] = imgCounter.GetValueOrDefault((Order, Unit)) + 1;

            string entry = ZipImageRefs.OdfHrefToEntry((string?)image.Attribute(nsXlink + "href"));
            ImageRef? pic = ZipImageRefs.Create(zip, filePath, entry);
            // An href that cannot be resolved to a zip entry is skipped, even though its number
            // has already been counted.
            if (pic == null) continue;

            // A frame is marked only after a picture resolves, so its next image still gets a try.
            if (parent != null) pictureFramed.Add(parent);
            onImage(pic with {
                ShapeName = (string?)parent?.Attribute(nsDraw + "name") ?? "",
                HiddenShape = parent != null && IsOdfShapeHidden(parent),
                OnHiddenSlide = onHiddenSlide,
                DocUnit = Unit, DocOrder = Order, ImageNo = imageNo,
            });
        }
    }

    // ---- PDF ----

    private static void EmitPdfPageImages(
        Page page, int pageCount, string filePath, SearchScope scope,
        Action<ImageRef> onImage)
    {
        // PdfPig page numbers start at 1, so pageIndex starts at 0.
        int pageIndex = page.Number - 1;

        bool visibleText = false;   // 可視テキストを置いた描き。ページの「可視テキストレイヤー」判定に使う
        bool invisibleText = false; // Letter.Value を持つ不可視文字
        // Whitespace letters are ignored. The loop stops at the first visible letter, so
        // invisibleText only records invisible letters found before that point.
        foreach (Letter letter in page.Letters)
        {
            if (string.IsNullOrWhiteSpace(letter.Value)) continue;
            if (IsInvisibleLetter(letter)) invisibleText = true;
            else { visibleText = true; break; }
        }

        // 可視テキストを持つページと持たないページで扱いが違う。
        if (!visibleText)
        {
            // On a page with no visible text, nothing is emitted when invisible text exists and
            // the scope includes InvisibleText. Otherwise the whole page goes out as one PdfPage
            // reference.
            if (invisibleText && scope.Has(SearchContentKind.InvisibleText)) return;
            onImage(new ImageRef(filePath, ImageRefKind.PdfPage, pageIndex, pageCount));
            return;
        }

        // ページ内の画像を順に登録する（1 ページあたり上限あり）。
        int imageCount;
        // If image enumeration throws, the error is logged and this page emits no image
        // references.
        try { imageCount = page.GetImages().Count(); }
        catch (Exception ex)
        {
            AppLog.Debug($"DocTextExtractor.EmitPdfPageImages: page {page.Number}", ex);
            return;
        }
        // At most 1000 references per page. ObjectIndex starts at 0 and ImageNo starts at 1.
        imageCount = Math.Min(imageCount, 1000);
        for (int i = 0; i < imageCount; i++)
            onImage(new ImageRef(filePath, ImageRefKind.PdfPageImage, pageIndex, pageCount)
                { ObjectIndex = i, ImageNo = i + 1 });
    }

    internal readonly record struct ChartText(ChartElement Element, int SeriesIndex, int PointIndex, string Text);

    /// <summary>関係 ID ごとの出現回数を、初出順を保って数える。</summary>
    private sealed class PptLinkCounter
    {
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();

        /// <summary>
        /// The first Add of an ID records its position and then increments from 0. Add("a"),
        /// Add("b"), Add("a") yields Items (a,2), (b,1). IDs are compared case-sensitively.
        /// </summary>
        public void Add(string rid)
        {
            if (!_counts.ContainsKey(rid))
            {
                _counts[rid] = 0;
                _order.Add(rid);
            }
            _counts[rid]++;
        }

        public bool IsEmpty => _order.Count == 0;

        public IEnumerable<(string Rid, int Count)> Items => _order.Select(rid => (rid, _counts[rid]));
    }

    /// <summary>
    /// ShapeId and No default to 0 when not given.
    /// </summary>
    private readonly record struct PartBlip(string Rid, string Name, bool Hidden, int ShapeId = 0, int No = 0);
}
