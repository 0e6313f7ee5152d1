/*
 * Turns Word and PDF files into searchable DocLine records, and routes other supported extensions
 * to extractors defined elsewhere in the class. Extract first narrows the scope using the two
 * flags and wraps the image callback in the scope's filter, then picks an extractor by extension.
 * ExtractWord walks every w:p of word/document.xml and splits each paragraph's runs into body,
 * hidden, deleted and inserted text, all fed through AddLines; after that, scope-gated helpers add
 * further lines. A thread-static cache of paragraph numbers is shared by WordPosition during one
 * ExtractWord call and is cleared in its finally block. ExtractPdf reads letters, annotations,
 * bookmarks, form fields and document info, and, like ExtractWord, reports mid-read failures
 * through onFailure while returning the lines gathered so far.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Parser.Parts;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Util;

namespace Sylavo.Core;

public static partial class DocTextExtractor
{
    /// <summary>DrawingML の名前空間（XmlReader の NamespaceURI と比べる文字列）。</summary>
    private const string NsADml = "http://schemas.openxmlformats.org/drawingml/2006/main";

    /// <summary>パッケージ内 XML をストリームで読むときの設定（DTD 禁止・上限付き）。</summary>
    private static readonly XmlReaderSettings XmlSettings = SafeXml.CreateSettings();

    /// <summary>文字列引数を持つ Word フィールドのキーワード（XE/TC は別扱い）。</summary>
    private static readonly Regex fieldCode = new(
        @"(?<=^\s*)(?:HYPERLINK|INCLUDETEXT|INCLUDEPICTURE|MERGEFIELD|REF|PAGEREF|NOTEREF|DOCPROPERTY|FILLIN|ASK|QUOTE|MACROBUTTON|GOTOBUTTON|AUTOTEXT|SET)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>キーワードの次の引数。1 番目のグループが引用符付き、2 番目が裸の語。</summary>
    private static readonly Regex fieldString = new(
        @"^\s*\S+\s+(?:""([^""]*)""|([^\s\\""]+))", RegexOptions.CultureInvariant);

    /// <summary>
    /// 文書から検索用の行を取り出す。拡張子で形式を選ぶ。コメント・補助部品を外すと、その群をスコープから除く。
    /// 開けない・読めないファイルは例外で返し、読み始めた後の失敗は <paramref name="onFailure"/> へ渡して
    /// それまでの行を返す。
    /// </summary>
    public static List<DocLine> Extract(string filePath, bool searchComments, Action<Exception>? onFailure,
        bool searchAuxParts, SearchScope scope, CancellationToken token, Action<ImageRef>? onImage = null)
    {
        // The two flags can only remove groups, so a true flag never adds a group the scope lacks.
        if (!searchComments) scope = scope.WithoutGroup(SearchContentGroup.Comments);
        if (!searchAuxParts) scope = scope.WithoutGroup(SearchContentGroup.Others);
        // Images the scope hides never reach the OCR queue.
        onImage = onImage is null ? null : scope.ImageFilter(onImage);
        // The extension is lowercased, so ".PDF" matches. A missing or unknown extension throws
        // NotSupportedException before the file is opened.
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".docx" or ".docm" => ExtractWord(filePath, onFailure, scope, token, onImage),
            ".pptx" or ".pptm" or ".ppsx" => ExtractPptOoxml(filePath, onFailure, scope, token, onImage),
            ".odt" => ExtractOdf(filePath, false, onFailure, scope, token, onImage),
            ".odp" => ExtractOdf(filePath, true, onFailure, scope, token, onImage),
            ".pdf" => ExtractPdf(filePath, onFailure, scope, token, onImage),
            _ => throw new NotSupportedException("DocTextExtractor: " + Path.GetExtension(filePath)),
        };
    }

    /// <summary>共有読み取り（他プロセスが開いたままでも読める）でファイルを開く。</summary>
    private static FileStream OpenShared(string filePath) =>
        new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// テキストを改行（\r\n・\r・\n）で行に分け、空白だけの行を除いて同じ属性で追加する。
    /// 数式・ルビの範囲は各行の範囲へ切り直す。<paramref name="collapseMatches"/> は 1 要素 1 件（一致を折りたたむ）。
    /// </summary>
    private static void AddLines(List<DocLine> lines, string? text, string location, int order,
        bool isShape = false, bool isComment = false, int commentIndex = -1, DocPartKind part = DocPartKind.Body,
        int partIndex = -1, int tableRow = 0, int tableColumn = 0, DocAnchorUnit anchorUnit = DocAnchorUnit.None,
        IReadOnlyList<DocMathSpan>? mathSpans = null, bool isSmartArt = false, bool collapseMatches = false, bool isChart = false,
        ChartElement chartElement = ChartElement.None, int chartSeriesIndex = -1, int chartPointIndex = -1,
        bool isParagraphSideText = false, string bookmarkName = "", WordRevisionKind revisionKind = WordRevisionKind.None,
        bool hiddenText = false, bool isRuby = false, IReadOnlyList<DocRubySpan>? rubySpans = null,
        SearchContentKind? kindOverride = null, string controlName = "", bool isMathObject = false,
        bool strikethrough = false)
    {
        // Null or empty text adds nothing; whitespace-only pieces are dropped further down.
        if (string.IsNullOrEmpty(text)) return;
        // Struck-through text is the deleted side of a change.
        if (strikethrough && revisionKind == WordRevisionKind.None) revisionKind = WordRevisionKind.Deleted;
        // start marks where the current line begins in the original text, so math and ruby spans
        // can be sliced at the same offsets.
        int start = 0;
        // The loop runs one step past the end (i == Length) so the last segment is flushed even
        // without a trailing break. For "ab\r\ncd" it yields "ab" (start 0, len 2) and "cd" (start
        // 4, len 2).
        for (int i = 0; i <= text!.Length; i++)
        {
            // Characters that are not breaks only extend the current line.
            if (i < text.Length && text[i] != '\r' && text[i] != '\n') continue;
            int len = i - start;
            string line = text.Substring(start, len);
            // Blank or whitespace-only segments add no line, but their offsets are still consumed,
            // which keeps span slicing aligned for the lines that follow.
            if (line.Trim().Length > 0)
                lines.Add(new DocLine(location, order, line, isShape, isComment, commentIndex, part, partIndex,
                    tableRow, tableColumn, anchorUnit, DocMathSpan.Slice(mathSpans, start, len), isSmartArt, collapseMatches,
                    isChart, chartElement, chartSeriesIndex, chartPointIndex, isParagraphSideText, bookmarkName,
                    revisionKind, hiddenText, isRuby, DocRubySpan.Slice(rubySpans, start, len), kindOverride,
                    kindOverride == SearchContentKind.AltText, controlName, IsMathObject: isMathObject));
            // A \r\n pair counts as one break; a lone \r or \n each ends a line, so "a\n\nb" gives
            // "a" and "b" with the empty middle segment skipped.
            if (i < text.Length && text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            start = i + 1;
        }
    }

    /// <summary><paramref name="from"/> 以降の行を非表示図形の本文として印を付ける。</summary>
    private static void MarkHiddenShape(List<DocLine> lines, int from)
    {
        // Every line appended since from is replaced by a copy with the flag set. This relies on
        // callers recording lines.Count before adding the shape's lines; a negative from is
        // clamped to 0.
        for (int k = Math.Max(from, 0); k < lines.Count; k++)
            lines[k] = lines[k] with { InHiddenShape = true };
    }

    /// <summary>スライドが非表示なら、<paramref name="from"/> 以降の行に非表示スライドの印を付ける。</summary>
    private static void MarkHiddenSlide(List<DocLine> lines, int from, bool hidden)
    {
        // Lines of a visible slide are left unchanged.
        if (!hidden) return;
        for (int k = Math.Max(from, 0); k < lines.Count; k++)
            lines[k] = lines[k] with { OnHiddenSlide = true };
    }

    // ---- Placeholders --------------------------------

    /// <summary>プレースホルダー種類の表示名。種類が分からなければ汎用の「プレースホルダー」。</summary>
    internal static string PlaceholderLabel(SlidePlaceholderKind? kind) =>
        LocaleManager.Get(kind is { } k ? "LocPh" + k : "LocPlaceholder");

    /// <summary>PowerPoint の p:ph type。省略時は本文（オブジェクト）プレースホルダー。</summary>
    internal static SlidePlaceholderKind? PptxPlaceholderOf(string? type) => type switch
    {
        null or "body" or "obj" => SlidePlaceholderKind.Body,
        "title" or "ctrTitle" => SlidePlaceholderKind.Title,
        "subTitle" => SlidePlaceholderKind.Subtitle,
        "hdr" => SlidePlaceholderKind.Header,
        "ftr" => SlidePlaceholderKind.Footer,
        "dt" => SlidePlaceholderKind.Date,
        "sldNum" => SlidePlaceholderKind.SlideNumber,
        _ => null,
    };

    /// <summary>Google スライドの placeholder.type。</summary>
    internal static SlidePlaceholderKind? GslidesPlaceholderOf(string? type) => type switch
    {
        "TITLE" or "CENTERED_TITLE" => SlidePlaceholderKind.Title,
        "SUBTITLE" => SlidePlaceholderKind.Subtitle,
        "BODY" => SlidePlaceholderKind.Body,
        "HEADER" => SlidePlaceholderKind.Header,
        "FOOTER" => SlidePlaceholderKind.Footer,
        "DATE_AND_TIME" => SlidePlaceholderKind.Date,
        "SLIDE_NUMBER" => SlidePlaceholderKind.SlideNumber,
        _ => null,
    };

    /// <summary>ODP の presentation:class。</summary>
    private static SlidePlaceholderKind? OdpPlaceholderOf(string presentationClass) => presentationClass switch
    {
        "title" => SlidePlaceholderKind.Title,
        "subtitle" => SlidePlaceholderKind.Subtitle,
        "outline" or "text" => SlidePlaceholderKind.Body,
        "header" => SlidePlaceholderKind.Header,
        "footer" => SlidePlaceholderKind.Footer,
        "date-time" => SlidePlaceholderKind.Date,
        "page-number" => SlidePlaceholderKind.SlideNumber,
        _ => null,
    };

    /// <summary>変更履歴の種類ごとの位置表記。</summary>
    private static string RevLocationOf(WordRevisionKind kind) => LocaleManager.Get(kind switch
    {
        WordRevisionKind.Inserted => "LocRevInserted",
        WordRevisionKind.Deleted => "LocRevDeleted",
        WordRevisionKind.MovedFrom => "LocRevMovedFrom",
        WordRevisionKind.MovedTo => "LocRevMovedTo",
        _ => "LocRevision",
    });

    // ---- Images ---------------------------------------

    /// <summary>
    /// パーツの画像参照（関係 ID）を zip エントリへ解決し、図形名・非表示・ID・番号を付けて
    /// <paramref name="adjust"/> を通して渡す。番号が 0 の参照はパーツ内の出現順で振る。
    /// </summary>
    private static void EmitPartImages(ZipArchive zip, string partPath, string filePath,
        IEnumerable<PartBlip> blips, Action<ImageRef> onImage, Func<ImageRef, ImageRef> adjust)
    {
        // The relationships part sits in a _rels folder beside the part, so
        // "ppt/slides/slide3.xml" reads "ppt/slides/_rels/slide3.xml.rels". A path with no slash
        // reads "_rels/name.rels".
        int i = partPath.LastIndexOf('/');
        string dir = i >= 0 ? partPath[..i] : string.Empty;
        string file = i >= 0 ? partPath[(i + 1)..] : partPath;
        var rels = LoadRelationships(zip, (dir.Length > 0 ? dir + "/" : string.Empty) + "_rels/" + file + ".rels", dir);
        // seq counts every blip, including ones that fail to resolve. Fallback numbers therefore
        // keep their appearance order: with three unnumbered blips where the second is skipped,
        // the others get 1 and 3.
        int seq = 0;
        foreach (var b in blips)
        {
            seq++;
            // A relationship id with no entry, or a target that ZipImageRefs cannot turn into an
            // image, is skipped without any report.
            if (!rels.TryGetValue(b.Rid, out string? target)) continue;
            ImageRef? pic = ZipImageRefs.Create(zip, filePath, target);
            if (pic == null) continue;
            // Shape details are copied onto the reference first, and adjust sees the result last,
            // so adjust can override any of them before onImage.
            onImage(adjust(pic with { ShapeName = b.Name, HiddenShape = b.Hidden, ShapeId = b.ShapeId, ImageNo = b.No > 0 ? b.No : seq }));
        }
    }

    // ---- Word -----------------------------------------

    /// <summary>段落番号の書式（4 桁ゼロ埋め）。</summary>
    private static string FmtPara(int para) => para.ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>
    /// ブックマーク・コンテンツ コントロール・フォーム・フィールドの印から検索用の本文を作る。
    /// フィールド由来（フィールド コード、XE/TC 項目、ブックマーク）は <paramref name="isField"/> が真で、
    /// コンテンツ コントロールとリスト項目はフォーム コントロール扱い。空の名前は空の本文になり行を作らない。
    /// </summary>
    private static void LocFieldMarker(string name, string para, string? listText, out bool isField, out string text)
    {
        // XE and TC index entries are matched on the exact name before anything else.
        bool entry = name is "FldXE" or "FldTC";
        // The name is a field code only when it consists of a keyword alone. The lookbehind allows
        // only leading whitespace, and the match must span the whole trimmed name, so "REF" or "
        // REF " qualify while "REF bm1" does not.
        bool code = !entry && fieldCode.IsMatch(name) && fieldCode.Match(name).Length == name.Trim().Length;
        // A marker whose list text equals its name is treated as a bookmark.
        bool bookmark = !entry && !code && listText == name;
        isField = entry || code || bookmark;
        // Field entries and codes show their argument text; everything else shows its name, or
        // "name (choice)" for a list entry, for example "Color (Red)".
        if (entry || code) text = listText ?? string.Empty;
        else if (bookmark || string.IsNullOrEmpty(listText)) text = name;
        // A drop-down entry of a legacy form field carries its field's name.
        else text = name.Length == 0 ? string.Empty : $"{name} ({listText})";
    }

    /// <summary>本文段落（テキストボックス外）の番号を、文書ごとに一度だけ数える。</summary>
    [ThreadStatic] private static (XDocument? Doc, Dictionary<XElement, int>? Map) wordParaCache;

    /// <summary>
    /// The cache is keyed by the XDocument object itself, so repeated lookups within one document
    /// reuse a single numbering pass.
    /// </summary>
    private static Dictionary<XElement, int> WordParaNumbers(XElement e)
    {
        XDocument? doc = e.Document;
        // A detached element (no document) never matches the cache and always gets a fresh
        // numbering.
        if (wordParaCache.Doc == doc && doc != null && wordParaCache.Map != null) return wordParaCache.Map;
        var map = new Dictionary<XElement, int>();
        int n = 0;
        XName txbx = NsW + "txbxContent";
        // Every w:p that is not inside txbxContent is numbered from 1 in document order. This is
        // the same set and order ExtractWord counts, so comment anchors agree with body line
        // numbers. A detached element is numbered from its topmost ancestor instead.
        foreach (XElement p in (doc?.Root ?? e.AncestorsAndSelf().Last()).Descendants(NsW + "p"))
            if (!p.Ancestors(txbx).Any()) map[p] = ++n;
        // The map is stored per thread; ExtractWord resets it in its finally block so the document
        // is not kept alive.
        wordParaCache = (doc, map);
        return map;
    }

    /// <summary>
    /// 要素の位置（本文段落の 1 始まりの番号）。段落の外にある要素は次の本文段落、それも無ければ -1。
    /// </summary>
    private static (int p, XElement? para) WordPosition(XElement e)
    {
        var numbers = WordParaNumbers(e);
        // AncestorsAndSelf runs from the element upward, so LastOrDefault picks the outermost
        // numbered paragraph. A mark inside a text box therefore resolves to the body paragraph
        // that holds the box.
        XElement? para = e.AncestorsAndSelf(NsW + "p").LastOrDefault(numbers.ContainsKey);
        if (para != null) return (numbers[para], para);
        // Following siblings are searched first, then the following siblings of each ancestor from
        // nearest to farthest, so the first numbered paragraph after the element in document order
        // wins.
        XElement? next = e.ElementsAfterSelf().SelectMany(x => x.DescendantsAndSelf(NsW + "p")).FirstOrDefault(numbers.ContainsKey)
            ?? e.Ancestors().SelectMany(a => a.ElementsAfterSelf()).SelectMany(x => x.DescendantsAndSelf(NsW + "p")).FirstOrDefault(numbers.ContainsKey);
        // -1 means nothing numbered follows, for example a mark after the last paragraph.
        return next != null ? (numbers[next], next) : (-1, null);
    }

    /// <summary>段落の表示文字列（削除された文字を除き、入れ子のテキストボックスの中身も除く）。</summary>
    private static string ParagraphText(XElement p, XName txbx)
    {
        var sb = new StringBuilder();
        // Hidden text stays in the result; only deleted text is left out.
        foreach (var (node, _, deleted, _) in WordTextNodes(p, txbx, false, false))
            if (!deleted) AppendWordText(sb, node);
        return sb.ToString();
    }

    /// <summary>
    /// 段落の文字要素を文書順に、非表示・削除・挿入の別と一緒に列挙する。テキストボックスとルビの読みは潜らない。
    /// </summary>
    private static IEnumerable<(XElement Node, bool Hidden, bool Deleted, XElement? Inserted)> WordTextNodes(
        XElement el, XName txbx, bool hidden, bool deleted, XElement? inserted = null)
    {
        // Recursion passes the hidden, deleted and inserted state down, so a flag set on an outer
        // element applies to every text leaf beneath it.
        foreach (XElement c in el.Elements())
        {
            // Text boxes, ruby readings and property elements are skipped entirely; text boxes and
            // ruby get their own lines elsewhere.
            if (c.Name == txbx || c.Name == NsW + "rt" || c.Name == NsW + "rPr" || c.Name == NsW + "pPr") continue;
            string local = c.Name.LocalName;
            // && binds tighter than ||, so this accepts either a WordprocessingML text-like leaf
            // or a math text element.
            if (c.Name.Namespace == NsW && local is "t" or "delText" or "tab" or "br" or "cr" or "noBreakHyphen"
                || c.Name == NsM + "t")
            {
                yield return (c, hidden, deleted, inserted);
                continue;
            }
            bool h = hidden, d = deleted;
            XElement? ins = inserted;
            // vanish turns hidden on unless its val is "0" or "false", which turn it off
            // explicitly. A run without vanish keeps the inherited state.
            if (c.Name == NsW + "r" && c.Element(NsW + "rPr")?.Element(NsW + "vanish") is { } v)
                h = !((string?)v.Attribute(NsW + "val") is "0" or "false");
            // w:del and w:moveFrom make all nested text deleted.
            if (c.Name == NsW + "del" || c.Name == NsW + "moveFrom") d = true;
            // The nearest enclosing w:ins or w:moveTo becomes the group key, so each insertion can
            // become its own revision line.
            if (c.Name == NsW + "ins" || c.Name == NsW + "moveTo") ins = c;
            foreach (var x in WordTextNodes(c, txbx, h, d, ins)) yield return x;
        }
    }

    private static void AppendWordText(StringBuilder sb, XElement node)
    {
        switch (node.Name.LocalName)
        {
            case "tab": sb.Append('\t'); break;
            // Line and carriage breaks become \n, so AddLines splits them into separate lines.
            case "br" or "cr": sb.Append('\n'); break;
            case "noBreakHyphen": sb.Append('-'); break;
            default: sb.Append(node.Value); break;
        }
    }

    /// <summary>Word（docx/docm）: 本文・表・テキストボックス・非表示文字・変更履歴・コメント、続いて補助部品。</summary>
    private static List<DocLine> ExtractWord(string filePath, Action<Exception>? onFailure, SearchScope scope,
        CancellationToken token, Action<ImageRef>? onImage)
    {
        var lines = new List<DocLine>();
        using FileStream fs = OpenShared(filePath);
        // Opening the file happens before this try, so a missing or locked file reaches the caller
        // as an exception.
        try
        {
            using ZipArchive zip = SafeZip.Open(fs);
            XDocument? doc = LoadPart(zip, "word/document.xml");
            // A package without a readable main document part yields no lines and no failure
            // report.
            if (doc?.Root == null) return lines;
            // Fallback copies repeat the text boxes of the chosen alternative.
            foreach (XElement fb in doc.Descendants(NsMc + "Fallback").ToList()) fb.Remove();
            XName txbx = NsW + "txbxContent";
            string cellFmt = LocaleManager.Get("LocTableCell");
            string shapeLoc = LocaleManager.Get("LocShape");
            string hiddenLoc = LocaleManager.Get("LocHidden");
            string rubyLoc = LocaleManager.Get("LocRuby");
            // The relationship map is loaded only when link URLs are searched; otherwise
            // hyperlinks stays null and the link step is skipped.
            var hyperlinks = scope.Has(SearchContentKind.LinkUrls) ? LoadPptHyperlinks(zip, "word/document.xml") : null;
            var paraNo = new Dictionary<XElement, int>();
            // para numbers body paragraphs in the same way WordParaNumbers does.
            int para = 0;
            foreach (XElement p in doc.Descendants(NsW + "p"))
            {
                token.ThrowIfCancellationRequested();
                bool inBox = p.Ancestors(txbx).Any();
                int order;
                // Paragraphs are visited in document order, so an enclosing body paragraph is
                // numbered before the text boxes inside it.
                if (!inBox) order = paraNo[p] = ++para;
                else
                {
                    // Ancestors runs from the nearest upward, so LastOrDefault picks the outermost
                    // numbered body paragraph. Text-box text is anchored there, or gets order 0
                    // and no anchor if there is none.
                    XElement? owner = p.Ancestors(NsW + "p").LastOrDefault(paraNo.ContainsKey);
                    order = owner != null ? paraNo[owner] : 0;
                }
                var unit = order > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None;
                // Table cell of the nearest table that is not across a text box.
                XElement? tc = p.Ancestors().TakeWhile(a => a.Name != txbx).FirstOrDefault(a => a.Name == NsW + "tc");
                int row = 0, col = 0;
                if (tc?.Parent is { } tr && tr.Name == NsW + "tr")
                {
                    // Rows are 1-based among the sibling w:tr elements.
                    row = tr.ElementsBeforeSelf(NsW + "tr").Count() + 1;
                    // Columns add up the gridSpan of the preceding cells, so merged cells count
                    // their full width. Preceding spans of 2 and 1 put this cell in column 4; a
                    // missing, unparsable or non-positive span counts as 1.
                    col = tc.ElementsBeforeSelf(NsW + "tc").Sum(c =>
                        int.TryParse((string?)c.Element(NsW + "tcPr")?.Element(NsW + "gridSpan")?.Attribute(NsW + "val"), out int span) && span > 0 ? span : 1) + 1;
                }
                // The location label is chosen in priority order: text box, then table cell, then
                // nothing.
                string loc = inBox ? shapeLoc : row > 0 ? string.Format(cellFmt, row, col) : string.Empty;

                var body = new StringBuilder();
                var hidden = new StringBuilder();
                var deleted = new StringBuilder();
                // Inserted text is grouped by its w:ins or w:moveTo element, so separate
                // insertions in one paragraph stay as separate lines.
                var inserted = new Dictionary<XElement, StringBuilder>();
                foreach (var (node, isHidden, isDeleted, ins) in WordTextNodes(p, txbx, false, false))
                {
                    // Deleted text goes only to the deleted buffer and never to the body.
                    if (isDeleted) { AppendWordText(deleted, node); continue; }
                    AppendWordText(isHidden ? hidden : body, node);
                    // Inserted text is also kept in body or hidden text, so it is searchable both
                    // as current text and as a revision line.
                    if (ins != null)
                    {
                        if (!inserted.TryGetValue(ins, out var sb)) inserted[ins] = sb = new StringBuilder();
                        AppendWordText(sb, node);
                    }
                }
                // before records where this paragraph's lines start, for MarkHiddenShape.
                int before = lines.Count;
                AddLines(lines, body.ToString(), loc, order, inBox, false, -1, DocPartKind.Body, -1, row, row > 0 ? col : 0, unit);
                AddLines(lines, hidden.ToString(), hiddenLoc, order, inBox, false, -1, DocPartKind.Body, -1, row, row > 0 ? col : 0, unit, hiddenText: true);
                // Deleted lines are always collapsed and never flagged as shape text, even inside
                // a text box.
                AddLines(lines, deleted.ToString(), RevLocationOf(WordRevisionKind.Deleted), order, false, false, -1, DocPartKind.Body, -1,
                    row, row > 0 ? col : 0, unit, collapseMatches: true, revisionKind: WordRevisionKind.Deleted);
                foreach (var (ins, sb) in inserted)
                {
                    var kind = ins.Name.LocalName == "moveTo" ? WordRevisionKind.MovedTo : WordRevisionKind.Inserted;
                    AddLines(lines, sb.ToString(), RevLocationOf(kind), order, false, false, -1, DocPartKind.Body, -1,
                        row, row > 0 ? col : 0, unit, revisionKind: kind);
                }
                // Ruby readings are their own lines, so the base text stays one searchable run.
                foreach (XElement rt in p.Descendants(NsW + "rt").Where(r => !r.Ancestors(txbx).Except(p.Ancestors(txbx)).Any()))
                    AddLines(lines, string.Concat(rt.Descendants(NsW + "t").Select(t => t.Value)), rubyLoc, order, inBox, false, -1,
                        DocPartKind.Body, -1, row, row > 0 ? col : 0, unit, isRuby: true);
                // External hyperlinks of this paragraph's own runs, one line per target.
                if (hyperlinks is { Count: > 0 })
                    AddOdfLinkLines(lines, p.Descendants(NsW + "hyperlink")
                            .Where(h => !h.Ancestors(txbx).Except(p.Ancestors(txbx)).Any())
                            .Select(h => (string?)h.Attribute(NsR + "id") is { } rid && hyperlinks.TryGetValue(rid, out var url) ? url : null)
                            .OfType<string>().ToList(),
                        loc, order, DocPartKind.Body, unit, row, row > 0 ? col : 0);
                // A text-box paragraph is marked hidden when any enclosing anchored or inline
                // drawing has docPr hidden set to true.
                if (inBox && p.Ancestors().Any(a => (a.Name == NsWp + "anchor" || a.Name == NsWp + "inline")
                        && IsXmlTrue((string?)a.Element(NsWp + "docPr")?.Attribute("hidden"))))
                    MarkHiddenShape(lines, before);
            }

            // Everything below runs once the body pass is complete, and each step is gated by the
            // scope.
            token.ThrowIfCancellationRequested();
            if (scope.HasAny(SearchContentKind.Comments, SearchContentKind.CommentAuthor))
                ExtractWordComments(zip, doc, lines);
            ExtractWordAuxParts(zip, doc, txbx, lines, scope);
            if (scope.Has(SearchContentKind.AltText)) ExtractWordAltText(doc, txbx, lines);
            if (scope.HasAny(SearchContentKind.ParagraphSideText, SearchContentKind.FormControls))
                ExtractWordFieldBookmarkSdt(doc, txbx, lines, scope);
            token.ThrowIfCancellationRequested();
            if (scope.Has(SearchContentKind.SmartArt)) ExtractWordSmartArt(zip, doc, lines);
            if (scope.Has(SearchContentKind.ChartText)) ExtractWordCharts(zip, doc, lines);
            if (scope.Has(SearchContentKind.DocProperties)) ExtractDocProps(zip, lines);
            if (onImage != null) CollectWordImages(zip, doc, txbx, filePath, scope, onImage);
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { throw; }
        catch (SafeZip.LimitExceededException) { throw; }
        catch (Exception ex)
        {
            AppLog.Warn("DocTextExtractor.ExtractWord: " + filePath, ex);
            onFailure?.Invoke(ex);
        }
        finally
        {
            // Clearing the cache here also runs on failure, so the next document on this thread
            // starts from a fresh numbering.
            wordParaCache = default;
        }
        return lines;
    }

    /// <summary>word/comments.xml のコメント本文と作成者。位置はコメント範囲の始まる本文段落。</summary>
    private static void ExtractWordComments(ZipArchive zip, XDocument doc, List<DocLine> lines)
    {
        var rels = LoadRelationships(zip, "word/_rels/document.xml.rels", "word");
        // The comments part is found through the document's relationships, using the first target
        // that ends in /comments.xml.
        string? part = rels.Values.FirstOrDefault(v => v.EndsWith("/comments.xml", StringComparison.OrdinalIgnoreCase));
        XDocument? comments = part != null ? LoadPart(zip, part) : null;
        if (comments?.Root == null) return;
        var anchorOf = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only the first range start or reference seen in document order sets a comment's anchor
        // paragraph.
        foreach (XElement mark in doc.Descendants().Where(e => e.Name == NsW + "commentRangeStart" || e.Name == NsW + "commentReference"))
            if ((string?)mark.Attribute(NsW + "id") is { } id && !anchorOf.ContainsKey(id))
                anchorOf[id] = WordPosition(mark).p;
        string loc = LocaleManager.Get("LocComment");
        string authorLoc = LocaleManager.Get("LocCommentAuthor");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int index = 0;
        XName txbx = NsW + "txbxContent";
        foreach (XElement c in comments.Root.Elements(NsW + "comment"))
        {
            // A comment with no mark, or one whose mark has no following body paragraph (-1), is
            // anchored at 0 with no anchor unit.
            int at = anchorOf.TryGetValue((string?)c.Attribute(NsW + "id") ?? "", out int n) && n > 0 ? n : 0;
            var unit = at > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None;
            // Paragraphs are joined with \n so each becomes its own line, with deleted text
            // removed.
            string text = string.Join("\n", c.Elements(NsW + "p").Select(p => ParagraphText(p, txbx)));
            // index is the comment's position in comments.xml and is shared by its text and author
            // lines.
            AddLines(lines, text, loc, at, false, true, index, DocPartKind.Body, -1, 0, 0, unit, collapseMatches: true);
            string? author = (string?)c.Attribute(NsW + "author");
            // An author is listed once per anchor paragraph: two comments by the same author in
            // paragraph 5 give one author line, and a third in paragraph 6 adds another.
            if (!string.IsNullOrWhiteSpace(author) && seen.Add(author + "|" + at))
                AddLines(lines, author, authorLoc, at, false, true, index, DocPartKind.Body, -1, 0, 0, unit,
                    collapseMatches: true, kindOverride: SearchContentKind.CommentAuthor);
            index++;
        }
    }

    // ---- PDF ------------------------------------------

    /// <summary>描かれない文字（描画モード 3/7、OCR の透明テキスト層）か。</summary>
    private static bool IsInvisibleLetter(Letter letter) =>
        letter.RenderingMode is TextRenderingMode.Neither or TextRenderingMode.NeitherClip;

    /// <summary>PDF: ページごとの本文（見えない文字は別種別）、注釈、しおり、フォーム、文書情報。</summary>
    private static List<DocLine> ExtractPdf(string filePath, Action<Exception>? onFailure, SearchScope scope,
        CancellationToken token, Action<ImageRef>? onImage)
    {
        var lines = new List<DocLine>();
        using FileStream fs = OpenShared(filePath);
        // Opening errors (encrypted, not a PDF) reach the caller, which reports the skip reason.
        using PdfDocument pdf = PdfDocument.Open(fs);
        try
        {
            int pageCount = pdf.NumberOfPages;
            string invisibleLoc = LocaleManager.Get("LocInvisibleText");
            string commentLoc = LocaleManager.Get("LocComment");
            string authorLoc = LocaleManager.Get("LocCommentAuthor");
            // Pages are 1-based, and the page number is both the order and the anchor of each
            // line.
            for (int n = 1; n <= pageCount; n++)
            {
                token.ThrowIfCancellationRequested();
                Page page = pdf.GetPage(n);
                // Invisible letters are kept out of the body text so that they can be searched as
                // their own kind.
                var visible = page.Letters.Where(l => !IsInvisibleLetter(l)).ToList();
                AddLines(lines, PdfText(visible), string.Empty, n, anchorUnit: DocAnchorUnit.Page);
                // The invisible pass runs only when the scope asks for it and the page actually
                // has letters that are not drawn.
                if (scope.Has(SearchContentKind.InvisibleText) && visible.Count < page.Letters.Count)
                    AddLines(lines, PdfText(page.Letters.Where(IsInvisibleLetter)), invisibleLoc, n,
                        anchorUnit: DocAnchorUnit.Page, kindOverride: SearchContentKind.InvisibleText);
                // Each annotation is read by itself, not through PdfPig's GetAnnotations, which throws on one
                // without /Rect (LibreOffice's comment popups): an unreadable annotation costs only itself.
                // Links give their addresses, the other annotations their text and author.
                if ((scope.Has(SearchContentKind.Comments) || scope.Has(SearchContentKind.CommentAuthor) || scope.Has(SearchContentKind.LinkUrls))
                    && page.Dictionary.TryGetOptionalTokenDirect(NameToken.Annots, pdf.Structure.TokenScanner, out ArrayToken annots))
                {
                    // idx counts only non-link annotations that resolved to a dictionary, and it
                    // ties a content line to its author line.
                    int idx = 0;
                    var uris = new List<string>();
                    // Authors are deduplicated per page after trimming.
                    var authors = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var item in annots.Data)
                    {
                        // Array items may be indirect references; any that cannot be resolved to a
                        // dictionary are skipped.
                        if (!DirectObjectFinder.TryGet(item, pdf.Structure.TokenScanner, out DictionaryToken annot)) continue;
                        if (annot.GetNameOrDefault(NameToken.Subtype) == NameToken.Link)
                        {
                            if (scope.Has(SearchContentKind.LinkUrls)
                                && annot.TryGetOptionalTokenDirect(NameToken.A, pdf.Structure.TokenScanner, out DictionaryToken action)
                                && action.TryGetOptionalStringDirect(NameToken.Uri, pdf.Structure.TokenScanner, out string? uri))
                                uris.Add(uri);
                            // Link annotations contribute only their URI and no comment lines.
                            continue;
                        }
                        if (scope.Has(SearchContentKind.Comments)
                            && annot.TryGetOptionalStringDirect(NameToken.Contents, pdf.Structure.TokenScanner, out string? content))
                            AddLines(lines, content, commentLoc, n, false, true, idx, DocPartKind.Body, -1, 0, 0,
                                DocAnchorUnit.Page, collapseMatches: true);
                        if (scope.Has(SearchContentKind.CommentAuthor)
                            && annot.TryGetOptionalStringDirect(NameToken.T, pdf.Structure.TokenScanner, out string? author)
                            && authors.Add(author.Trim()))
                            AddLines(lines, author.Trim(), authorLoc, n, false, true, idx, DocPartKind.Body, -1, 0, 0,
                                DocAnchorUnit.Page, collapseMatches: true, kindOverride: SearchContentKind.CommentAuthor);
                        idx++;
                    }
                    // The collected URIs are written after the loop, so link lines follow the
                    // page's comment lines.
                    AddOdfLinkLines(lines, uris, string.Empty, n, DocPartKind.Body, DocAnchorUnit.Page, 0, 0);
                }
                if (onImage != null) EmitPdfPageImages(page, pageCount, filePath, scope, onImage);
            }
            if (scope.Has(SearchContentKind.PdfBookmarks) && pdf.TryGetBookmarks(out var bookmarks))
            {
                string loc = LocaleManager.Get("LocBookmark");
                foreach (var node in bookmarks.GetNodes())
                {
                    // Nodes that are not document bookmarks get page 0 and no anchor.
                    int target = node is UglyToad.PdfPig.Outline.DocumentBookmarkNode d ? d.PageNumber : 0;
                    AddLines(lines, node.Title, loc, target, anchorUnit: target > 0 ? DocAnchorUnit.Page : DocAnchorUnit.None,
                        collapseMatches: true, kindOverride: SearchContentKind.PdfBookmarks);
                }
            }
            if (scope.Has(SearchContentKind.FormControls) && pdf.TryGetForm(out var form))
            {
                string loc = LocaleManager.Get("CellFormControl");
                foreach (var field in form.GetFields())
                {
                    // Text fields give their value, and combo and list boxes give their first
                    // selected option. Other field types give null, which adds no line.
                    string? value = field switch
                    {
                        UglyToad.PdfPig.AcroForms.Fields.AcroTextField t => t.Value,
                        UglyToad.PdfPig.AcroForms.Fields.AcroComboBoxField c => c.SelectedOptions.FirstOrDefault(),
                        UglyToad.PdfPig.AcroForms.Fields.AcroListBoxField l => l.SelectedOptions.FirstOrDefault(),
                        _ => null,
                    };
                    // A field without a page number gets order 0 and no anchor.
                    int at = field.PageNumber ?? 0;
                    AddLines(lines, value, loc, at, anchorUnit: at > 0 ? DocAnchorUnit.Page : DocAnchorUnit.None,
                        collapseMatches: true, kindOverride: SearchContentKind.FormControls,
                        controlName: field.Information.PartialName ?? string.Empty);
                }
            }
            if (scope.Has(SearchContentKind.DocProperties))
            {
                string loc = LocaleManager.Get("LocProperty");
                var info = pdf.Information;
                // Only these four info entries are searched. Each value is trimmed, and the label
                // is the localized property name placed into the format.
                foreach (var (key, value) in new[] { ("PropTitle", info.Title), ("PropSubject", info.Subject),
                    ("PropAuthor", info.Author), ("PropKeywords", info.Keywords) })
                    AddLines(lines, value?.Trim(), string.Format(loc, LocaleManager.Get(key)), 0, part: DocPartKind.Property,
                        collapseMatches: true);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { throw; }
        catch (Exception ex)
        {
            AppLog.Warn("DocTextExtractor.ExtractPdf: " + filePath, ex);
            onFailure?.Invoke(ex);
        }
        return lines;
    }

    /// <summary>文字を描画順に並べ、ベースラインが変われば改行、字間が空けば空白を挟む。</summary>
    private static string PdfText(IEnumerable<Letter> letters)
    {
        var sb = new StringBuilder();
        Letter? prev = null;
        foreach (Letter l in letters)
        {
            // Letters with an empty value add nothing and do not become prev, so they never affect
            // spacing.
            if (string.IsNullOrEmpty(l.Value)) continue;
            if (prev != null)
            {
                // The threshold is half the taller glyph height, with a floor of 1. For heights 10
                // and 12, a baseline that moves by more than 6 starts a new line.
                double height = Math.Max(Math.Max(prev.GlyphRectangle.Height, l.GlyphRectangle.Height), 1);
                if (Math.Abs(l.StartBaseLine.Y - prev.StartBaseLine.Y) > height * 0.5) sb.Append('\n');
                else if (l.StartBaseLine.X - prev.EndBaseLine.X > Math.Max(Math.Max(prev.Width, l.Width), 1) * 0.3
                    && sb.Length > 0 && sb[sb.Length - 1] != ' ' && !string.IsNullOrWhiteSpace(l.Value))
                    sb.Append(' ');
            }
            // Any whitespace letter is normalized to a single space.
            sb.Append(string.IsNullOrWhiteSpace(l.Value) ? " " : l.Value);
            prev = l;
        }
        return sb.ToString();
    }
}
