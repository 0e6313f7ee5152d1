/*
 * Helpers that turn OpenDocument XML into search lines for ExtractOdf. Predicates decide which
 * text:p and text:h elements count as body, slide frame, notes, table cell or comment text, and
 * OdfBodyText flattens a chosen paragraph into one string. Table, tracked-change, link, form,
 * note, header and embedded-object helpers either return maps that the caller looks paragraphs up
 * in or append DocLine entries through AddLines. Three thread-static fields hold per-file state
 * read here by the hidden-style checks and OdfCommentAuthor. OdtChangedRegions must build its map
 * before OdtParagraphSegments runs, and one emitted set is passed to every paragraph of a
 * document.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;

namespace Sylavo.Core;

// OpenDocument (odt/odp) helpers of ExtractOdf.
public static partial class DocTextExtractor
{
    /// <summary>
    /// XName equality compares namespace and local name, so each test below is written as a
    /// namespace plus local name; NsXml is the fixed namespace of the xml prefix and is used to
    /// read xml:id.
    /// </summary>
    private static readonly XNamespace NsOdfText = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace NsOdfOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace NsOdfPres = "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0";
    private static readonly XNamespace NsOdfTable = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace NsOdfStyle = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace NsOdfXlink = "http://www.w3.org/1999/xlink";
    private static readonly XNamespace NsOdfDc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace NsXml = "http://www.w3.org/XML/1998/namespace";

    // Per-file state of ExtractOdf, reset at its start; one extraction per thread at a time.
    [ThreadStatic] private static HashSet<string>? hiddenTextStyles;   // 非表示文字のスタイル名
    /// <summary>
    /// When this is null, OdfCommentAuthor falls back to the localized LocCommentAuthor label.
    /// </summary>
    [ThreadStatic] private static string? authorLoc;                    // コメント作成者の位置表記
    /// <summary>
    /// Keys are "name|order"; while the set is null, OdfCommentAuthor skips the duplicate check and
    /// adds every author.
    /// </summary>
    [ThreadStatic] private static HashSet<string>? seenAuthors;         // 作成者|位置 の既出

    // ---- Paragraphs and text ----

    private static bool IsOdfParagraph(XElement e) => e.Name == NsOdfText + "p" || e.Name == NsOdfText + "h";

    /// <summary>本文の段落: office:text 内で、図形・注釈・脚注・変更履歴（削除文）の中ではないもの。表のセルは含む。</summary>
    private static bool OdfBodyParagraph(XElement e) =>
        IsOdfParagraph(e)
        && e.Ancestors(NsOdfOffice + "text").Any()
        && !e.Ancestors().Any(a => a.Name.Namespace == NsDrawOdf
            || a.Name == NsOdfOffice + "annotation" || a.Name == NsOdfText + "note"
            || a.Name == NsOdfText + "tracked-changes" || IsOdfParagraph(a));

    /// <summary>位置の基準になる本文段落（ExtractOdf の段落一覧に入るもの）。</summary>
    private static bool OdtBodyParagraph(XElement e) => OdfBodyParagraph(e);

    /// <summary>段落の文字列。図形・注釈・脚注本文・変更の印は除き、text:s/tab/line-break を文字に戻す。</summary>
    private static string OdfBodyText(XElement para, XNamespace nsd)
    {
        var sb = new StringBuilder();
        // One builder is shared by the whole recursion, so nested spans and links add their text
        // in document order.
        AppendOdfText(sb, para, nsd);
        return sb.ToString();
    }

    private static void AppendOdfText(StringBuilder sb, XElement el, XNamespace nsd)
    {
        // Child nodes are walked instead of reading Value so that the text inside skipped elements
        // never reaches the result.
        foreach (XNode node in el.Nodes())
        {
            // Text is appended exactly as stored; runs of spaces come only from text:s elements.
            if (node is XText t) { sb.Append(t.Value); continue; }
            if (node is not XElement c) continue;
            // These elements are dropped together with everything under them; nsd is the drawing
            // namespace the caller passes in.
            if (c.Name.Namespace == nsd || c.Name == NsOdfOffice + "annotation" || c.Name == NsOdfText + "note"
                || c.Name == NsOdfText + "tracked-changes") continue;
            // The c attribute is the count of spaces: missing gives 1, c="5" gives 5, c="0" is
            // raised to 1 and anything above 1000 is capped at 1000.
            if (c.Name == NsOdfText + "s")
                sb.Append(' ', Math.Clamp((int?)c.Attribute(NsOdfText + "c") ?? 1, 1, 1000));
            else if (c.Name == NsOdfText + "tab") sb.Append('\t');
            else if (c.Name == NsOdfText + "line-break") sb.Append('\n');
            else AppendOdfText(sb, c, nsd);
        }
    }

    /// <summary>段落スタイルが非表示（text:display="none"）の段落か。</summary>
    private static bool OdfHiddenPara(XElement para) =>
        (string?)para.Attribute(NsOdfText + "style-name") is { } s && hiddenTextStyles?.Contains(s) == true;

    /// <summary>非表示スタイルの text:span か。</summary>
    private static bool OdfHiddenSpan(XElement span) =>
        (string?)span.Attribute(NsOdfText + "style-name") is { } s && hiddenTextStyles?.Contains(s) == true;

    /// <summary>描画要素が非表示（draw:display="none"）か。要素自身と、それを包む描画要素を見る。</summary>
    private static bool IsOdfShapeHidden(XElement el) =>
        el.AncestorsAndSelf().TakeWhile(a => a.Name.Namespace == NsDrawOdf || a.Name.Namespace == NsDrawOoo)
            .Any(a => (string?)a.Attribute(NsDrawOdf + "display") == "none" || (string?)a.Attribute(NsDrawOoo + "display") == "none");

    // ---- Tracked changes ----

    /// <summary>text:changed-region の id → (種類, 削除された文字列)。書式変更は含めない。</summary>
    private static Dictionary<string, (WordRevisionKind Kind, string Text)> OdtChangedRegions(XDocument doc, XNamespace ns, XNamespace nsd)
    {
        // Ordinal keys, because change ids are matched exactly against text:change-id values.
        var map = new Dictionary<string, (WordRevisionKind, string)>(StringComparer.Ordinal);
        foreach (XElement region in doc.Descendants(ns + "changed-region"))
        {
            // text:id is preferred and xml:id is the fallback; a region with neither cannot be
            // referenced and is skipped.
            string? id = (string?)region.Attribute(ns + "id") ?? (string?)region.Attribute(NsXml + "id");
            if (id == null) continue;
            // A deletion keeps its removed paragraphs joined by newlines. An insertion keeps empty
            // text because its words sit in the body between change-start and change-end. Any
            // other region type gets no entry at all.
            if (region.Element(ns + "deletion") is { } del)
                map[id] = (WordRevisionKind.Deleted, string.Join("\n", del.Elements().Where(IsOdfParagraph).Select(p => OdfBodyText(p, nsd))));
            else if (region.Element(ns + "insertion") != null)
                map[id] = (WordRevisionKind.Inserted, string.Empty);
        }
        return map;
    }

    /// <summary>
    /// 段落の本文（挿入された文字を含む今の文字列）と、段落内の挿入・削除それぞれの文字列。
    /// 同じ変更は文書全体で一度だけ出す。
    /// </summary>
    private static IEnumerable<(WordRevisionKind Kind, string Text)> OdtParagraphSegments(XElement para, XNamespace ns, XNamespace nsd,
        Dictionary<string, (WordRevisionKind Kind, string Text)> changes, HashSet<string> emitted)
    {
        // The first segment is always the paragraph's present text. OdfBodyText skips
        // tracked-changes but not the change markers, so inserted words are already part of it.
        var segments = new List<(WordRevisionKind, string)> { (WordRevisionKind.None, OdfBodyText(para, nsd)) };
        // With no tracked changes in the document, only the body segment is returned.
        if (changes.Count == 0) return segments;
        // Maps each insertion id to the text gathered since its change-start. Several insertions
        // can be open at once, and every text node is appended to each open builder.
        var open = new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
        void Walk(XElement el)
        {
            foreach (XNode node in el.Nodes())
            {
                if (node is XText t) { foreach (var sb in open.Values) sb.Append(t.Value); continue; }
                // Drawing elements and annotations are skipped, so text inside them never counts
                // toward an insertion.
                if (node is not XElement c || c.Name.Namespace == nsd || c.Name == NsOdfOffice + "annotation") continue;
                string? id = (string?)c.Attribute(ns + "change-id");
                // A deletion is emitted at its text:change marker. emitted.Add returns false for
                // an id already seen, so a deletion referenced twice is reported only once per
                // document.
                if (c.Name == ns + "change" && id != null && changes.TryGetValue(id, out var ch)
                    && ch.Kind == WordRevisionKind.Deleted && emitted.Add(id))
                    segments.Add((WordRevisionKind.Deleted, ch.Text));
                else if (c.Name == ns + "change-start" && id != null && changes.TryGetValue(id, out var st)
                    && st.Kind == WordRevisionKind.Inserted && !emitted.Contains(id))
                    open[id] = new StringBuilder();
                else if (c.Name == ns + "change-end" && id != null && open.TryGetValue(id, out var done))
                {
                    // Closing removes the id, so text after change-end no longer goes into this
                    // builder.
                    open.Remove(id);
                    // The emitted check keeps an insertion that was already reported elsewhere
                    // from appearing twice.
                    if (emitted.Add(id)) segments.Add((WordRevisionKind.Inserted, done.ToString()));
                }
                else if (c.Name == ns + "s") foreach (var sb in open.Values) sb.Append(' ');
                else if (c.Name == ns + "tab") foreach (var sb in open.Values) sb.Append('\t');
                else Walk(c);
            }
        }
        // Walk fills segments in marker order after the body segment.
        Walk(para);
        // An insertion running past this paragraph ends here for this paragraph's line.
        foreach (var (id, sb) in open)
            if (emitted.Add(id)) segments.Add((WordRevisionKind.Inserted, sb.ToString()));
        // Example: body "abc" with one deletion "x" yields (None, "abc") followed by (Deleted,
        // "x").
        return segments;
    }

    // ---- Tables ----

    /// <summary>ODF 表のセル内の段落（と表を持つ描画枠の段落）→ 1 始まりの (行, 列)。繰り返し行・列を展開して数える。</summary>
    private static Dictionary<XElement, (int Row, int Col)> MapOdfTableCells(XDocument doc, XNamespace nst, Func<XElement, bool> skipCell)
    {
        // Keys are the paragraph elements themselves, so lookups work by element identity.
        var map = new Dictionary<XElement, (int Row, int Col)>();
        foreach (XElement table in doc.Descendants(nst + "table"))
        {
            int row = 0;
            // Only rows whose nearest table ancestor is this table are counted; a nested table's
            // rows are counted when the outer loop reaches that table.
            foreach (XElement tr in table.Descendants(nst + "table-row").Where(r => r.Ancestors(nst + "table").First() == table))
            {
                // Paragraphs in a repeated row map only to the block's first row, while later rows
                // still shift by the full repeat count.
                int rowRepeat = Math.Clamp((int?)tr.Attribute(nst + "number-rows-repeated") ?? 1, 1, Limits.OdsRepeatedCellsMax);
                int col = 0;
                // Covered cells take a column too, so cells after a merged span keep their real
                // column numbers.
                foreach (XElement cell in tr.Elements().Where(c => c.Name == nst + "table-cell" || c.Name == nst + "covered-table-cell"))
                {
                    col++;
                    // Cells skipped by skipCell still advance col, which keeps later cells in the
                    // right column.
                    if (cell.Name == nst + "table-cell" && !skipCell(cell))
                        foreach (XElement p in cell.Descendants().Where(IsOdfParagraph)
                            .Where(p => p.Ancestors().First(a => a.Name == nst + "table-cell" || a.Name == nst + "covered-table-cell") == cell))
                            map[p] = (row + 1, col);
                    // Example: a cell at column 1 with number-columns-repeated="3" moves col to 3,
                    // so the next cell becomes column 4.
                    col += Math.Clamp((int?)cell.Attribute(nst + "number-columns-repeated") ?? 1, 1, Limits.OdsRepeatedCellsMax) - 1;
                }
                // Example: a row repeated 5 times starting at row 0 gives its paragraphs row 1 and
                // starts the next row at 6.
                row += rowRepeat;
            }
        }
        return map;
    }

    /// <summary>注釈（コメント）の中に置かれたセルか。コメント本文は表の本文として数えない。</summary>
    private static bool OdfCellInComment(XElement cell) => cell.Ancestors(NsOdfOffice + "annotation").Any();

    // ---- Shapes, frames, images ----

    /// <summary>ODP のスライド上の描画（枠・図形）内の段落。ノート・注釈の中は除く。</summary>
    private static bool OdpTextFrame(XElement e) =>
        IsOdfParagraph(e)
        && e.Ancestors().Any(a => a.Name.Namespace == NsDrawOdf && (a.Name.LocalName == "frame" || OdfShapeNames.Contains(a.Name.LocalName)))
        && !e.Ancestors().Any(a => a.Name == NsOdfPres + "notes" || a.Name == NsOdfOffice + "annotation" || IsOdfParagraph(a));

    /// <summary>ODP の発表者ノートの段落。ページ番号・日付・ヘッダー・フッターの枠は除く。</summary>
    private static bool OdpNotesFrame(XElement e) =>
        IsOdfParagraph(e)
        && e.Ancestors(NsOdfPres + "notes").Any()
        && !e.Ancestors().Any(a => IsOdfParagraph(a) || a.Name == NsOdfOffice + "annotation"
            || (string?)a.Attribute(NsOdfPres + "class") is { } c && OdpNonNotesClasses.Contains(c));

    /// <summary>段落を載せた描画の presentation:class（プレースホルダーの種類）。無ければ null。</summary>
    private static string? OdpPresentationClassOf(XElement tf)
    {
        // The nearest frame or custom-shape above the paragraph is the one whose class counts,
        // even when outer frames exist.
        XElement? holder = tf.Ancestors().FirstOrDefault(a => a.Name == NsDrawOdf + "frame" || a.Name == NsDrawOdf + "custom-shape");
        string? cls = (string?)holder?.Attribute(NsOdfPres + "class");
        // An empty class attribute is treated the same as a missing one.
        return string.IsNullOrEmpty(cls) ? null : cls;
    }

    /// <summary>ODT 本文に置かれた文字付き図形（テキストボックス・図形）。入れ子の内側は外側がまとめて読む。</summary>
    private static bool OdtBlockShape(XElement e) =>
        e.Name.Namespace == NsDrawOdf && OdfShapeNames.Contains(e.Name.LocalName)
        && e.Ancestors(NsOdfOffice + "text").Any()
        && !e.Ancestors().Any(a => a.Name.Namespace == NsDrawOdf && OdfShapeNames.Contains(a.Name.LocalName)
            || a.Name == NsOdfOffice + "annotation");

    /// <summary>図形の中の文字の段落（入れ子の段落は外側の段落が含む）。</summary>
    private static bool OdfTextBox(XElement e) =>
        IsOdfParagraph(e) && !e.Ancestors().TakeWhile(a => !(a.Name.Namespace == NsDrawOdf && OdfShapeNames.Contains(a.Name.LocalName))).Any(IsOdfParagraph);

    /// <summary>OCR へ渡す画像: 枠に置かれた図で、埋め込みオブジェクトの代替画像でも注釈の中でもないもの。</summary>
    private static bool OdfImageInTextHost(XElement img) =>
        img.Parent?.Name == NsDrawOdf + "frame"
        && !((string?)img.Attribute(NsOdfXlink + "href") ?? "").TrimStart('.', '/').StartsWith("ObjectReplacements/", StringComparison.OrdinalIgnoreCase)
        && !img.Ancestors(NsOdfOffice + "annotation").Any();

    /// <summary>代替テキストの対象にする描画要素（ページ・レイヤー・注釈内は除く）。</summary>
    private static bool OdfAltTextTarget(XElement e) =>
        e.Name.LocalName is not ("page" or "layer" or "layer-set") && !e.Ancestors(NsOdfOffice + "annotation").Any();

    // ---- Comments ----

    /// <summary>注釈の本文（段落を改行でつなぐ。作成者と日付は除く）。</summary>
    private static string OdfAnnotationText(XElement ann) =>
        string.Join("\n", ann.Elements().Where(IsOdfParagraph).Select(p => OdfBodyText(p, NsDrawOdf)));

    /// <summary>注釈の作成者を、同じ位置で同じ名前は一度だけ、作成者の行として足す。</summary>
    private static void OdfCommentAuthor(List<DocLine> lines, XElement ann, int order, DocAnchorUnit unit, int seq)
    {
        // A missing or blank creator produces no author line.
        string? name = ann.Element(NsOdfDc + "creator")?.Value.Trim();
        // The set key includes order, so the same name is added once at each anchor position but
        // again at a different one.
        if (string.IsNullOrEmpty(name) || seenAuthors?.Add(name + "|" + order) == false) return;
        AddLines(lines, name, authorLoc ?? LocaleManager.Get("LocCommentAuthor"), order, false, true, seq, DocPartKind.Body,
            -1, 0, 0, order > 0 ? unit : DocAnchorUnit.None, collapseMatches: true, kindOverride: SearchContentKind.CommentAuthor);
    }

    // ---- Links ----

    /// <summary>要素内のハイパーリンク先（text:a・draw:a・クリック動作）を出現順に。</summary>
    private static List<string> OdfLinks(XElement root, XNamespace ns, XNamespace nsp, XNamespace nxl, Func<XElement, bool> filter)
    {
        // Links are collected in document order; duplicates are kept so AddOdfLinkLines can count
        // them.
        var list = new List<string>();
        foreach (XElement e in root.Descendants())
        {
            // Text links, drawing links and event listeners in the nsp namespace all count; filter
            // limits them to one part of the document.
            bool link = e.Name == ns + "a" || e.Name == NsDrawOdf + "a" || e.Name == nsp + "event-listener";
            if (!link || !filter(e)) continue;
            // The href is trimmed before the empty and "#" checks.
            string? href = ((string?)e.Attribute(nxl + "href"))?.Trim();
            // Jumps inside the document (#Slide 2, #bookmark) are not link targets.
            if (!string.IsNullOrEmpty(href) && !href!.StartsWith("#", StringComparison.Ordinal)) list.Add(href);
        }
        return list;
    }

    /// <summary>ODT: 入れ子の図形・注釈・脚注の中ではなく、その段落自身に属するリンク。</summary>
    private static bool OdtLinkFilter(XElement a) => a.Ancestors().FirstOrDefault(IsOdfParagraph) is { } p && OdfBodyParagraph(p);

    /// <summary>ODP: スライド本体のリンク（ノート・注釈の中は除く）。</summary>
    private static bool OdpBodyLinkFilter(XElement a) =>
        !a.Ancestors().Any(x => x.Name == NsOdfPres + "notes" || x.Name == NsOdfOffice + "annotation");

    /// <summary>ODP: 発表者ノートのリンク。</summary>
    private static bool OdpNotesLinkFilter(XElement a) => a.Ancestors(NsOdfPres + "notes").Any();

    /// <summary>リンク先ごとに 1 行（複数回なら出現回数付き）。</summary>
    private static void AddOdfLinkLines(List<DocLine> lines, List<string> links, string baseLoc, int order,
        DocPartKind part, DocAnchorUnit unit, int row, int col)
    {
        // Nothing is added when no links were found.
        if (links.Count == 0) return;
        // An empty base location uses a separate label in place of formatting an empty location.
        string loc = baseLoc.Length == 0 ? LocaleManager.Get("LocLinkNoLoc") : string.Format(LocaleManager.Get("LocLink"), baseLoc);
        string occFmt = LocaleManager.Get("LocOccurrences");
        // GroupBy keeps groups in order of first appearance, so ["a", "b", "a"] yields "a" with
        // count 2, then "b".
        foreach (var g in links.GroupBy(l => l, StringComparer.Ordinal))
        {
            int n = g.Count();
            // The count suffix is added only when a link target occurs more than once.
            AddLines(lines, g.Key, n > 1 ? loc + string.Format(occFmt, n) : loc, order, false, false, -1, part, -1, row, col,
                order > 0 ? unit : DocAnchorUnit.None, collapseMatches: true, kindOverride: SearchContentKind.LinkUrls);
        }
    }

    // ---- Form controls ----

    /// <summary>フォームのコントロールの文字: ボタン等はラベル、入力欄は値、リストは項目。</summary>
    private static IEnumerable<(XElement Control, string Value)> OdfFormControlTexts(XElement forms)
    {
        // Every element in the form namespace under forms is looked at, at any depth.
        foreach (XElement el in forms.Descendants().Where(e => e.Name.Namespace == NsForm))
        {
            string local = el.Name.LocalName;
            // Label controls read form:label; value controls read current-value first and then
            // value; any other control has no text of its own.
            string? text = OdfFormLabelControls.Contains(local) ? (string?)el.Attribute(NsForm + "label")
                : OdfFormValueControls.Contains(local) ? (string?)el.Attribute(NsForm + "current-value") ?? (string?)el.Attribute(NsForm + "value")
                : null;
            // Blank or whitespace-only texts are not yielded.
            if (!string.IsNullOrWhiteSpace(text)) yield return (el, text!);
            // List and combo items are yielded against their list element, whether or not the list
            // itself produced any text.
            if (local is "listbox" or "combobox")
                foreach (XElement item in el.Elements().Where(i => i.Name == NsForm + "option" || i.Name == NsForm + "item"))
                    if ((string?)item.Attribute(NsForm + "label") is { } label && label.Trim().Length > 0)
                        yield return (el, label);
        }
    }

    /// <summary>コントロールの ID（draw:control が指す form:id または xml:id）。</summary>
    private static string OdfFormControlId(XElement control) =>
        (string?)control.Attribute(NsForm + "id") ?? (string?)control.Attribute(NsXml + "id") ?? string.Empty;

    /// <summary>draw:control の図形を、それが指すコントロール ID で引く表。</summary>
    private static Dictionary<string, XElement> OdfControlShapesById(XElement root, XNamespace nsd)
    {
        // When several draw:control shapes point to the same id, the first one in document order
        // is kept.
        var map = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (XElement c in root.Descendants(nsd + "control"))
            if ((string?)c.Attribute(nsd + "control") is { } id && !map.ContainsKey(id)) map[id] = c;
        return map;
    }

    // ---- Embedded objects ----

    /// <summary>パッケージ内に中身を持つ埋め込みオブジェクト（外部 URL は除く）。</summary>
    private static bool OdfObjectInPackage(XElement obj)
    {
        // A colon marks a scheme such as a URL, so only colon-free relative paths like "./Object
        // 1" count as package contents.
        string? href = (string?)obj.Attribute(NsOdfXlink + "href");
        return !string.IsNullOrWhiteSpace(href) && !href!.Contains(':');
    }

    /// <summary>
    /// 埋め込みオブジェクトの中身: グラフはグラフ文字列、数式は式の注記、表・文書は段落の文字。
    /// 中身の XML を持たない（他形式の OLE で代替画像だけの）ものは数えるだけ。
    /// </summary>
    private static void ExtractOdfEmbeddedObject(ZipArchive za, XElement obj, XNamespace nxl, List<DocLine> lines,
        ref int chartSeq, ref int groupSeq, ref int unreadableObjectCount, SearchScope scope,
        int objOrder, DocAnchorUnit objUnit, int contentOrder, DocAnchorUnit contentUnit)
    {
        // The trailing slash is trimmed so that the part path becomes dir + "/content.xml".
        string? dir = ZipImageRefs.OdfHrefToEntry((string?)obj.Attribute(nxl + "href"))?.TrimEnd('/');
        if (string.IsNullOrEmpty(dir)) return;
        XDocument? content = LoadPart(za, dir + "/content.xml");
        XElement? body = content?.Root?.Element(NsOdfOffice + "body");
        // An object without a readable office:body is only counted and logged, and no lines are
        // added for it.
        if (body == null)
        {
            unreadableObjectCount++;
            AppLog.Debug("DocTextExtractor.ExtractOdfEmbeddedObject", "no readable content: " + dir);
            return;
        }
        // before marks the first line added by this object, so MarkHiddenShape touches only those
        // lines.
        int before = lines.Count;
        if (body.Element(NsOdfOffice + "chart") != null)
        {
            // The chart number increases even when chart text is out of scope, so chart numbers
            // stay the same whatever the scope.
            int chartNo = ++chartSeq;
            if (scope.Has(SearchContentKind.ChartText))
                foreach (var t in ExtractFromOdfChart(content!))
                    AddChartLine(lines, t.Text, t.Element, chartNo, contentOrder, contentUnit, t.SeriesIndex, t.PointIndex);
        }
        else if (body.Element(NsOdfOffice + "formula") is { } formula)
        {
            // StarMath source kept as the annotation is what a user types and searches.
            string text = formula.Descendants(NsMathMl + "annotation").FirstOrDefault()?.Value
                ?? string.Concat(formula.Descendants().Where(e => e.Name.Namespace == NsMathMl && !e.HasElements).Select(e => e.Value));
            // The formula text is the first annotation when present, otherwise the joined values
            // of the MathML leaf elements.
            if (scope.Has(SearchContentKind.BodyText))
                AddLines(lines, text, LocaleManager.Get("LocMath"), contentOrder, false, false, -1, DocPartKind.Body, -1, 0, 0,
                    contentUnit, collapseMatches: true, isMathObject: true);
        }
        else if (scope.Has(SearchContentKind.Shapes))
        {
            // The group number increases only when shapes are in scope.
            int group = ++groupSeq;
            string loc = string.Format(LocaleManager.Get("LocEmbeddedObject"), group);
            // Only outermost paragraphs are read, because OdfBodyText already includes the text of
            // nested ones.
            foreach (XElement p in body.Descendants().Where(IsOdfParagraph).Where(p => !p.Ancestors().Any(IsOdfParagraph)))
                AddLines(lines, OdfBodyText(p, NsDrawOdf), loc, objOrder > 0 ? objOrder : contentOrder, true, false, -1, DocPartKind.Body,
                    group, 0, 0, objOrder > 0 ? objUnit : contentUnit);
        }
        // Hidden state is read from the frame that holds the object, including any drawing
        // elements around it.
        XElement? frame = obj.Parent;
        if (frame != null && IsOdfShapeHidden(frame)) MarkHiddenShape(lines, before);
    }

    // ---- Notes, header/footer, masters ----

    /// <summary>脚注・文末脚注の本文。番号は種類ごとに本文の出現順。</summary>
    private static void ExtractOdtNotes(XDocument doc, XNamespace ns, XNamespace nsd, List<DocLine> lines)
    {
        // Footnotes and endnotes are numbered separately, each in body order.
        int foot = 0, end = 0;
        foreach (XElement note in doc.Descendants(ns + "note"))
        {
            bool isEnd = (string?)note.Attribute(ns + "note-class") == "endnote";
            // serial is advanced before the note-body check, so a note without a body still uses
            // up a number; labels show serial + 1.
            int serial = isEnd ? end++ : foot++;
            XElement? body = note.Element(ns + "note-body");
            if (body == null) continue;
            string text = string.Join("\n", body.Elements().Where(IsOdfParagraph).Select(p => OdfBodyText(p, nsd)));
            string key = isEnd ? "LocEndnote" : "LocFootnote";
            AddLines(lines, text, string.Format(LocaleManager.Get(key), serial + 1), 0, false, false, -1,
                isEnd ? DocPartKind.Endnote : DocPartKind.Footnote, serial);
        }
    }

    /// <summary>styles.xml のマスターページのヘッダー・フッター（左右・先頭ページ用を含む）。同じ文字は一度だけ。</summary>
    private static void ExtractOdtHeaderFooter(ZipArchive za, XNamespace ns, XNamespace nsd, List<DocLine> lines)
    {
        // A package without styles.xml has no master-page headers or footers to read.
        XDocument? styles = LoadPart(za, "styles.xml");
        if (styles?.Root == null) return;
        // Keys are prefixed "h|" or "f|", so the same text in a header and in a footer is kept in
        // both.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (XElement master in styles.Descendants(NsOdfStyle + "master-page"))
            foreach (XElement part in master.Elements())
            {
                string local = part.Name.LocalName;
                // StartsWith also matches header-left, header-first and the footer variants.
                bool header = local.StartsWith("header", StringComparison.Ordinal);
                if (part.Name.Namespace != NsOdfStyle || !header && !local.StartsWith("footer", StringComparison.Ordinal)) continue;
                // Elements ending in "-style" carry formatting, not text, and are skipped.
                if (local.EndsWith("-style", StringComparison.Ordinal)) continue;
                foreach (XElement p in part.Descendants().Where(IsOdfParagraph).Where(p => !p.Ancestors().Any(IsOdfParagraph)))
                {
                    string text = OdfBodyText(p, nsd);
                    if (!seen.Add((header ? "h|" : "f|") + text)) continue;
                    AddLines(lines, text, LocaleManager.Get(header ? "LocHeader" : "LocFooter"), 0, false, false, -1,
                        header ? DocPartKind.Header : DocPartKind.Footer);
                }
            }
    }

    /// <summary>ODP のマスタースライドの文字。既定のプレースホルダー（タイトル・アウトライン等）は除き、フッターは残す。</summary>
    private static void ExtractOdpMasterText(ZipArchive za, XNamespace ns, XNamespace nsd, XNamespace nsp, List<DocLine> lines)
    {
        // Without styles.xml there are no master slides to read.
        XDocument? styles = LoadPart(za, "styles.xml");
        if (styles?.Root == null) return;
        string loc = LocaleManager.Get("LocSlideMaster");
        foreach (XElement master in styles.Descendants(NsOdfStyle + "master-page"))
            foreach (XElement p in master.Descendants().Where(IsOdfParagraph).Where(p => !p.Ancestors().Any(IsOdfParagraph)))
            {
                // Master notes pages are left out.
                if (p.Ancestors(nsp + "notes").Any()) continue;
                // The nearest ancestor with presentation:class decides. Text with no class is
                // kept, "footer" is kept, and every other class is skipped.
                string? cls = (string?)p.Ancestors().FirstOrDefault(a => a.Attribute(nsp + "class") != null)?.Attribute(nsp + "class");
                if (cls != null && cls != "footer") continue;
                AddLines(lines, OdfBodyText(p, nsd), loc, 0, false, false, -1, DocPartKind.Body, -1, 0, 0, DocAnchorUnit.None,
                    collapseMatches: true, kindOverride: SearchContentKind.MasterLayout);
            }
    }

    // ---- ODF chart helpers of ExtractFromOdfChart ----

    /// <summary>グラフ要素（タイトル・ラベル）の段落を改行でつなぐ。要素が無ければ空。</summary>
    private static string Text(XElement? el, ref OdfChartScope scope) =>
        el == null ? string.Empty : string.Join("\n", el.Elements(scope.nsText + "p").Select(p => p.Value));

    /// <summary>
    /// セル範囲（"local-table.$A$2:.$A$5"、空白区切りで複数可）を埋め込み表で引き、範囲内のセル文字列を行順に返す。
    /// </summary>
    private static List<string> ParseRange(string? address, ref OdfChartScope scope)
    {
        // An empty address or an absent embedded grid returns an empty list.
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(address) || scope.grid == null) return result;
        // Several ranges separated by spaces add their cells one after another.
        foreach (string range in address!.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // An address with no colon is a single cell, so from and to are the same.
            string[] ends = range.Split(':');
            var from = ParseOdfCellAddress(ends[0]);
            var to = ends.Length > 1 ? ParseOdfCellAddress(ends[1]) : from;
            // A range whose ends do not parse is skipped and does not stop the others.
            if (from is not { } a || to is not { } b) continue;
            // Min and max let reversed ranges work: ends at row 5 and row 2 in column 1 still walk
            // rows 2 to 5, read from grid[1] to grid[4] at index 0, and skip empty cells.
            for (int r = Math.Min(a.Row, b.Row); r <= Math.Max(a.Row, b.Row); r++)
                for (int c = Math.Min(a.Col, b.Col); c <= Math.Max(a.Col, b.Col); c++)
                    if (r - 1 < scope.grid.Count && c - 1 < scope.grid[r - 1].Count && scope.grid[r - 1][c - 1].Text.Length > 0)
                        result.Add(scope.grid[r - 1][c - 1].Text);
        }
        // Cells come row by row, and left to right within a row.
        return result;
    }
}
