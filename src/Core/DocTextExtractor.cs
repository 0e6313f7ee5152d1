/*
 * Pulls searchable text out of PowerPoint .pptx packages and out of the auxiliary parts of Word
 * documents, appending DocLine records that carry a label, an order number, an anchor unit and a
 * content kind. ExtractPptOoxml streams each slide's XML through a forward-only XmlReader state
 * machine, then makes further per-slide passes over related parts (comments, SmartArt, charts,
 * notes), and only then flags lines that belong to hidden slides. After that it adds sections,
 * masters/layouts and document properties. The Word helpers work on an already loaded XDocument
 * and use the relationship map built by LoadRelationships to find header, footer and note parts.
 * Every content kind is gated by the SearchScope, so out-of-scope parts are never read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;

namespace Sylavo.Core
{
    public static partial class DocTextExtractor
    {
        /// <summary>PowerPoint OOXML（pptx）から本文・スピーカーノートを抽出する。</summary>
        private static List<DocLine> ExtractPptOoxml(string filePath, Action<Exception>? onFailure,
            SearchScope scope, CancellationToken token, Action<ImageRef>? onImage = null)
        {
            // Collected lines are returned even when a general exception aborts extraction
            // part-way, so callers can get a partial result plus an onFailure report.
            List<DocLine> lines = new List<DocLine>();
            using FileStream pptxFs = OpenShared(filePath);
            // OpenShared sits outside this try, so failures opening the file always propagate to
            // the caller.
            try
            {
                using ZipArchive zip = SafeZip.Open(pptxFs);
                // When LoadPptSlideOrder returns null, slides are found by path pattern instead
                // and numbered by SlideNumber from the file name. In both cases entries with
                // number 0 or less are dropped and the rest are sorted numerically, so slide10.xml
                // comes after slide2.xml.
                Dictionary<string, int>? slideOrder = LoadPptSlideOrder(zip);
                var slideEntries = (slideOrder != null
                        ? zip.Entries
                            .Where(e => slideOrder.ContainsKey(e.FullName))
                            .Select(e => (entry: e, num: slideOrder[e.FullName]))
                        : zip.Entries
                            .Where(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                                && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                                && !e.FullName.Contains("/_rels/", StringComparison.OrdinalIgnoreCase))
                            .Select(e => (entry: e, num: SlideNumber(e.FullName))))
                    .Where(x => x.num > 0)
                    .OrderBy(x => x.num)
                    .ToList();

                // Format string that takes the 1-based row and column of a table cell as its two
                // arguments.
                string cellFmt = LocaleManager.Get("LocTableCell");
            bool wantsAltText = scope.Has(SearchContentKind.AltText);
            // Filled during the first pass and used after all per-slide passes, because lines
            // added later (comments, charts, notes) also need the hidden-slide flag.
            var hiddenSlideNos = new HashSet<int>();   // PowerPoint: スライド単位の非表示属性
            bool wantsLinks = scope.Has(SearchContentKind.LinkUrls);

                foreach (var (entry, slideNo) in slideEntries)
                {
                    // Checked once per slide, so a cancel takes effect between slides and not in
                    // the middle of a slide's XML.
                    token.ThrowIfCancellationRequested();
                    using Stream ss = entry.Open();
                    using XmlReader reader = XmlReader.Create(ss, XmlSettings);
                    // Accumulates one paragraph's text; it is cleared at both the start and the
                    // end of each paragraph.
                    var currentLine = new StringBuilder();
                    bool inText = false;
                    // 入れ子の表ごとに、現在の行番号と列番号を積むスタック。
                    var tableStack = new List<(int rows, int cols)>();
                    var slideLinks = new PptLinkCounter();   // このスライドの外部リンク
                    string? pendingLink = null;     // ラン書式内で見つけたリンク（ランの終わりで確定）
                    string? lastMatched = null;     // 確定済みの直前のリンク（同じリンクの連続を省く）
                    bool inRunProps = false;        // ラン書式 <a:rPr>（hlinkClick はここだけ）
                    bool inDefaultProps = false;    // 末尾改行・既定書式 <a:endParaRPr>／<a:defRPr>
                    bool inShape = false;           // <p:sp>（スライド上の図形）内であること
                    bool shapeHasPh = false;        // 図形配置プレースホルダ（<p:ph>）を持つこと
                    string? currentPh = null;       // そのプレースホルダの種類（title／body 等）
                    // MarkHiddenSlide later uses this index to reach only the lines this slide's
                    // first pass added.
                    int slideHiddenMark = lines.Count;   // このスライドの行の開始位置
                    bool slideHidden = false;       // スライドの show="0"
                    int spStart = 0;                // この図形の本文開始位置（非表示なら打ち消す）
                    bool shapeHidden = false;       // 図形 cNvPr の hidden="1"
                    var partBlips = onImage != null ? new List<PartBlip>() : null;   // このスライドが参照する画像
                    // partName, partShapeId and partHidden hold the values of the most recent
                    // cNvPr and are not reset per shape. A blip therefore takes whichever cNvPr
                    // preceded it in document order.
                    string partName = "";
                    int partShapeId = 0;
                    bool partHidden = false;

                    // mc:Fallback は AlternateContent の代替側。同じ画像を二重に拾わないよう、その中の深さを数える。
                    int fallbackDepth = 0;

                    // One forward pass per slide. Flags set on a start element are cleared on the
                    // matching end element, which is why empty elements are guarded against
                    // setting them.
                    while (reader.Read())
                    {
                        bool isA = reader.NamespaceURI == NsADml;   // DrawingML
                        bool isP = reader.NamespaceURI == NsP.NamespaceName;   // PresentationML
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                switch (reader.LocalName)
                                {
                                    case "sld" when isP:
                                        // show="0" on the root p:sld marks the slide hidden; the
                                        // flag is applied after the loop so it also covers lines
                                        // added before the attribute was seen.
                                        slideHidden = reader.GetAttribute("show") == "0";   // ppt/slides/slideN.xml
                                        break;
                                    case "p":   // 段落
                                        currentLine.Clear();
                                        break;
                                    case "t":   // テキスト
                                        // An empty <a:t/> produces no EndElement, so setting the
                                        // flag for it would leave it stuck on and pull later text
                                        // nodes into the line.
                                        inText = !reader.IsEmptyElement;
                                        break;
                                    case "br":
                                        // A soft break stays inside the current paragraph, so the
                                        // string later passed to AddLines can contain several
                                        // '\n'-separated lines.
                                        currentLine.Append('\n');
                                        break;
                                    case "sp" when isP:   // 図形（プレースホルダ判定の枠）
                                        // Starting a shape resets all per-shape state. spStart
                                        // records where this shape's lines begin, so that on
                                        // </p:sp> a hidden shape can mark exactly its own lines.
                                        inShape = true;
                                        shapeHasPh = false;
                                        currentPh = null;
                                        shapeHidden = false;
                                        spStart = lines.Count;
                                        break;
                                    case "ph" when isP && inShape:   // プレースホルダ配置（<p:ph type="title/body/..."）
                                        shapeHasPh = true;
                                        // The type attribute may be absent, in which case null is
                                        // passed on to PptxPlaceholderOf when the paragraph label
                                        // is built.
                                        currentPh = reader.GetAttribute("type");
                                        break;
                                    case "cNvPr":
                                        // 図形/画像の非表示フラグ。画像参照用に名前と ID も控える。
                                        bool isHidden = reader.GetAttribute("hidden") == "1";
                                        // Only a cNvPr seen while inside a p:sp updates the
                                        // shape's hidden flag; the flag still applies to alt text
                                        // below through isHidden.
                                        if (inShape && isP) shapeHidden = isHidden;
                                        if (onImage != null)
                                        {
                                            partName = reader.GetAttribute("name") ?? "";
                                            partHidden = isHidden;
                                            // A missing or non-numeric id yields shape id 0.
                                            partShapeId = int.TryParse(reader.GetAttribute("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int gid) ? gid : 0;
                                        }
                                        // 代替テキスト（スクリーンリーダーが読み上げる文言）。
                                        if (wantsAltText)
                                        {
                                            // altFrom lets MarkHiddenShape flag only the alt-text
                                            // line just added when this element itself has
                                            // hidden="1".
                                            int altFrom = lines.Count;
                                            AddAltTextLines(lines, reader.GetAttribute("descr"), reader.GetAttribute("title"), slideNo, DocAnchorUnit.Slide, reader.GetAttribute("name"));
                                            if (isHidden) MarkHiddenShape(lines, altFrom);
                                        }
                                        break;
                                    // An empty <a:rPr/> has no end element that would clear the
                                    // flag, so it is ignored here.
                                    case "rPr" when isA && !reader.IsEmptyElement:   // ラン書式（<a:rPr rtl=".." b="1">）
                                        inRunProps = true;
                                        break;
                                    case "endParaRPr":
                                    case "defRPr":
                                        // Same empty-element guard as for rPr: links found while
                                        // this flag is set are skipped further down.
                                        if (isA && !reader.IsEmptyElement) inDefaultProps = true;
                                        break;
                                    case "hlinkClick":   // 図形アクション（クリック時）
                                    case "hlinkHover":   // 図形アクション（ポインタ上）
                                        // 末尾改行・既定書式の中のリンクは本文に属さないため除外する。
                                        if (isA && wantsLinks && !inDefaultProps)
                                        {
                                            // The value is a relationship id, not a URL. The
                                            // slide's ids are passed to AddPptLinkLines together
                                            // with the slide's part name once the slide is done.
                                            string? linkId = reader.GetAttribute("id", NsR.NamespaceName);
                                            if (!string.IsNullOrEmpty(linkId))
                                            {
                                                // Inside run properties the link is held until the
                                                // run ends, so a run of consecutive text runs that
                                                // share one link is counted once.
                                                if (inRunProps) pendingLink = linkId;
                                                else slideLinks.Add(linkId);   // ラン書式外のクリック動作+ホバー⇒スライド内リンク
                                            }
                                        }
                                        break;
                                    case "blip" when isA:   // 画像参照（<a:blip r:embed>）← 直前の cNvPr の名前・ID を使う
                                        // Blips inside mc:Fallback are skipped because the Choice
                                        // branch already yielded the same image.
                                        if (partBlips != null && fallbackDepth == 0)
                                        {
                                            string? e = reader.GetAttribute("embed", NsR.NamespaceName);
                                            // The image counts as hidden if its own cNvPr is
                                            // hidden or if the enclosing shape is hidden.
                                            if (e != null && e.Length > 0) partBlips.Add(new PartBlip(e, partName, partHidden || (inShape && shapeHidden), partShapeId, 0));
                                        }
                                        break;
                                    // Only a non-empty Fallback is counted, because an empty one
                                    // has no end element to decrement the depth.
                                    case "Fallback" when reader.NamespaceURI == NsMc.NamespaceName && !reader.IsEmptyElement:
                                        fallbackDepth++;
                                        break;
                                    case "tbl" when isA && !reader.IsEmptyElement:   // 表
                                        // Each table pushes a (rows, cols) counter; a:tr bumps
                                        // rows and resets cols, and a:tc bumps cols. The top of
                                        // the stack is then the 1-based position of the current
                                        // cell, e.g. (3, 2) for the second cell of the third row.
                                        tableStack.Add((0, 0));
                                        break;
                                    case "tr" when isA && tableStack.Count > 0:
                                        tableStack[tableStack.Count - 1] = (tableStack[tableStack.Count - 1].rows + 1, 0);
                                        break;
                                    case "tc" when isA && tableStack.Count > 0:
                                        tableStack[tableStack.Count - 1] = (tableStack[tableStack.Count - 1].rows, tableStack[tableStack.Count - 1].cols + 1);
                                        break;
                                }
                                break;
                            case XmlNodeType.Text:
                            case XmlNodeType.Whitespace:   // インデント整形された runs で必須
                            case XmlNodeType.SignificantWhitespace:
                                // Whitespace nodes are kept only inside <a:t>, so indentation
                                // between elements never reaches the text.
                                if (inText)
                                    currentLine.Append(reader.Value);
                                break;
                            case XmlNodeType.EndElement:
                                switch (reader.LocalName)
                                {
                                    case "t":
                                        inText = false;
                                        break;
                                    case "sp":
                                        if (!isP) break;
                                        // Marks every line added since the shape started,
                                        // including its alt text and table cells.
                                        if (shapeHidden) MarkHiddenShape(lines, spStart);                 // 図形が非表示なら、その本文に印を付ける
                                        inShape = false;
                                        break;
                                    case "tbl" when isA && tableStack.Count > 0:
                                        tableStack.RemoveAt(tableStack.Count - 1);
                                        break;
                                    case "Fallback" when reader.NamespaceURI == NsMc.NamespaceName && fallbackDepth > 0:
                                        fallbackDepth--;
                                        break;
                                    case "rPr" when isA:
                                        inRunProps = false;
                                        break;
                                    case "endParaRPr":
                                    case "defRPr":
                                        if (!isA) break;
                                        inDefaultProps = false;
                                        break;
                                    // ランの終わりでリンクを確定する。直前のランと同じリンクの繰り返しだけ省く。
                                    case "fld" or "r" when isA:
                                        if (pendingLink is not null && pendingLink != lastMatched)
                                            slideLinks.Add(pendingLink);
                                        lastMatched = pendingLink;
                                        pendingLink = null;
                                        break;
                                    case "p":
                                        // The innermost table decides the cell; outside any table
                                        // this is (0, 0).
                                        var cur = tableStack.Count > 0 ? tableStack[tableStack.Count - 1] : (rows: 0, cols: 0);
                                        // A cell label is used only when both counters are
                                        // positive, i.e. after at least one a:tr and one a:tc of
                                        // the current table.
                                        if (cur.rows > 0 && cur.cols > 0)
                                        {
                                            // Cell text is always treated as BodyText, whether or
                                            // not the table sits in a placeholder, and no content
                                            // kind is passed for it.
                                            if (scope.Has(SearchContentKind.BodyText))
                                                AddLines(lines, currentLine.ToString(), string.Format(cellFmt, cur.rows, cur.cols), slideNo,
                                                    false, false, -1, DocPartKind.Body, -1, cur.rows, cur.cols, DocAnchorUnit.Slide,
                                                    null, false, false, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None,
                                                    false, false, null, null, "", false);
                                        }
                                        else
                                        {
                                            // Text in a shape without a placeholder counts as
                                            // Shapes; placeholder text and text outside any p:sp
                                            // count as BodyText, and each is kept only if that
                                            // kind is in scope.
                                            var pk = inShape && !shapeHasPh ? SearchContentKind.Shapes  // 枠付き図形
                                                : SearchContentKind.BodyText;                              // プレースホルダ・その他の本文
                                            // The label is empty outside shapes, the placeholder's
                                            // label for placeholder shapes, or the generic shape
                                            // label otherwise.
                                            string p = !inShape ? "" : shapeHasPh ? PlaceholderLabel(PptxPlaceholderOf(currentPh)) : LocaleManager.Get("LocShape");
                                            if (scope.Has(pk))
                                                AddLines(lines, currentLine.ToString(), p, slideNo,
                                                    false, false, -1, DocPartKind.Body, -1, 0, 0, DocAnchorUnit.Slide,
                                                    null, false, false, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None,
                                                    false, false, null, pk, "", false);
                                        }
                                        // Link de-duplication does not carry across paragraphs, so
                                        // the same link in two paragraphs is counted twice.
                                        currentLine.Clear();
                                        lastMatched = null;
                                        pendingLink = null;
                                        break;
                                }
                                break;
                        }
                    }

                    // MarkHiddenSlide is called whether or not the slide is hidden and is given
                    // the flag itself.
                    if (slideHidden) hiddenSlideNos.Add(slideNo);
                    MarkHiddenSlide(lines, slideHiddenMark, slideHidden);
                    // External links of the slide are added after its text lines.
                    AddPptLinkLines(zip, entry.FullName, slideNo, slideLinks, "", DocPartKind.Body, lines);

                    // このスライドが参照する画像を、スライド番号と非表示状態を付けて渡す。
                    if (partBlips != null && partBlips.Count > 0)
                        EmitPartImages(zip, entry.FullName, filePath, partBlips, onImage,
                            r => r with { DocUnit = DocAnchorUnit.Slide, DocOrder = slideNo, OnHiddenSlide = slideHidden });
                }

                // The passes below go through all slides again, each reading the parts related to
                // a slide, with a cancellation check before each pass.
                token.ThrowIfCancellationRequested();
                // Both the classic comments part and the threaded-comments part of each slide are
                // resolved and read.
                if (scope.Has(SearchContentKind.Comments))
                foreach (var (entry, slideNo) in slideEntries)
                {
                    // スライドに紐づくコメント（新旧両形式）。
                    foreach (string commentPart in ResolvePptParts(zip, entry.FullName, "comments", "threadedComment"))
                        ExtractPptCommentPart(zip, commentPart, slideNo, lines);
                }
                // コメント作成者名。
                if (scope.Has(SearchContentKind.CommentAuthor))
                    ExtractPptCommentAuthors(zip, slideEntries.Select(s => (s.entry.FullName, s.num)), lines);

                token.ThrowIfCancellationRequested();
                // SmartArt text comes from each diagramData part related to the slide.
                if (scope.Has(SearchContentKind.SmartArt))
                    foreach (var (entry, slideNo) in slideEntries)
                        foreach (string part in ResolvePptParts(zip, entry.FullName, "diagramData"))
                        AddSmartArtLines(LoadPart(zip, part), lines, slideNo, DocAnchorUnit.Slide);
                // グラフ内の文字列。
                token.ThrowIfCancellationRequested();
                if (scope.Has(SearchContentKind.ChartText))
                    foreach (var (entry, slideNo) in slideEntries)
                    {
                        // Chart numbering restarts for every slide; the pre-increment gives the
                        // first chart number 1.
                        int chartNo = 0;
                        foreach (string part in ResolvePptParts(zip, entry.FullName, "chart"))
                            AddChartLines(LoadPart(zip, part), lines, ++chartNo, slideNo, DocAnchorUnit.Slide);
                    }

                token.ThrowIfCancellationRequested();
                // Notes are read when either kind is requested because notes can hold links. The
                // scope is passed along so the helper can filter what it adds.
                if (scope.HasAny(SearchContentKind.SpeakerNotes, SearchContentKind.LinkUrls))
                    foreach (var (entry, slideNo) in slideEntries)
                        foreach (string notesPart in ResolvePptParts(zip, entry.FullName, "notesSlide"))
                        ExtractPptNotesPart(zip, notesPart, slideNo, lines, scope);

                // Lines from the later passes carry the slide number as Order and Slide as anchor;
                // those on a hidden slide get the flag through a record copy that replaces the
                // list entry.
                if (hiddenSlideNos.Count > 0)
                    for (int k = 0; k < lines.Count; k++)
                        if (!lines[k].OnHiddenSlide && lines[k].AnchorUnit == DocAnchorUnit.Slide && hiddenSlideNos.Contains(lines[k].Order))
                            lines[k] = lines[k] with { OnHiddenSlide = true };

                token.ThrowIfCancellationRequested();
                // These parts are not tied to a slide, so they are added last and are not affected
                // by the hidden-slide flagging above.
                if (scope.Has(SearchContentKind.SectionNames)) ExtractPptSections(zip, lines);
                if (scope.Has(SearchContentKind.MasterLayout)) ExtractPptMasterLayouts(zip, lines);
                if (scope.Has(SearchContentKind.DocProperties)) ExtractDocProps(zip, lines);
            }
            catch (OperationCanceledException) { throw; }
            catch (IOException) { throw; }
            catch (SafeZip.LimitExceededException) { throw; }
            catch (Exception ex)
            {
                // Any other failure is logged and reported through onFailure, and the lines
                // gathered so far are still returned. Cancellation, I/O errors and zip limit
                // breaches are rethrown by the catches above.
                AppLog.Warn("DocTextExtractor.ExtractPptOoxml: " + filePath, ex);
                onFailure?.Invoke(ex);
            }
            return lines;
        }

        /// <summary>ヘッダー/フッター、脚注/文末脚注を、本文の後に続けて抽出する。
        /// パーツは word/_rels/document.xml.rels から解決する。</summary>
        private static void ExtractWordAuxParts(ZipArchive zip, XDocument doc, XName txbx,
            List<DocLine> lines, SearchScope scope)
        {
            // Returns before reading the relationships part when neither kind is in scope.
            bool wantsHeaderFooter = scope.Has(SearchContentKind.HeaderFooter);
            bool wantsNotes = scope.Has(SearchContentKind.Footnotes);
            if (!wantsHeaderFooter && !wantsNotes) return;
            // Maps relationship ids to part paths resolved against the "word" folder; external
            // targets are left out.
            Dictionary<string, string> rels = LoadRelationships(zip, "word/_rels/document.xml.rels", "word");

            if (wantsHeaderFooter)
                foreach (var (reference, kind, posTag) in new[]
                {
                (NsW + "headerReference", DocPartKind.Header, "LocHeader"),
                (NsW + "footerReference", DocPartKind.Footer, "LocFooter")
                })
                {
                    // Tracks part paths case-insensitively per kind, so several sections that
                    // point at the same header part emit its text only once.
                    var linked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (XElement refEl in doc.Descendants(reference))
                    {
                        string? rid = (string?)refEl.Attribute(NsR + "id");
                        // References without an id, with an unknown id, or pointing to a part
                        // already emitted are skipped.
                        if (rid is null || !rels.TryGetValue(rid, out string? partPath) || !linked.Add(partPath)) continue;
                        XDocument? partDoc = LoadPart(zip, partPath);
                        if (partDoc is null) continue;
                        // Every paragraph of the part becomes its own entry with order 0 and no
                        // anchor unit.
                        foreach (XElement p in partDoc.Descendants(NsW + "p"))
                            AddLines(lines, ParagraphText(p, txbx), LocaleManager.Get(posTag), 0,
                                false, false, -1, kind, -1, 0, 0, DocAnchorUnit.None,
                                null, false, false, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None,
                                false, false, null, null, "", false);
                    }
                }

            if (!wantsNotes) return;
            // 脚注・文末脚注。番号は本文の参照の出現順で振る（区切り線などの特殊な注記は除く）。
            foreach (var (refName, noteName, relSuffix, kind, posTag) in new[]
            {
            (NsW + "footnoteReference", NsW + "footnote", "footnotes", DocPartKind.Footnote, "LocFootnote"),
            (NsW + "endnoteReference", NsW + "endnote", "endnotes", DocPartKind.Endnote, "LocEndnote")
            })
            {
                // The notes part is the first internal relationship target whose file name is
                // footnotes.xml or endnotes.xml, compared case-insensitively; "word/footnotes.xml"
                // matches on its "footnotes.xml" tail.
                string? relPath = rels.Values.FirstOrDefault(v =>
                v.Substring(v.LastIndexOf('/') + 1).Equals(relSuffix + ".xml", StringComparison.OrdinalIgnoreCase));
                if (relPath is null) continue;
                XDocument? notesDoc = LoadPart(zip, relPath);
                if (notesDoc is null) continue;
                // 参照(本文)側の出現順の採番で結ぶ（Wordの画面番号と同じ）。
                var refIndexById = new Dictionary<string, int>(StringComparer.Ordinal);
                int refIdx = 0;
                // Ids are numbered by their first appearance in the body. Example: reference ids
                // 5, 3, 5, 7 give 5→0, 3→1, 7→2.
                foreach (XElement refEl in doc.Descendants(NsW + refName.LocalName))
                {
                    string? id = (string?)refEl.Attribute(NsW + "id");
                    if (id is not null && !refIndexById.ContainsKey(id)) refIndexById[id] = refIdx++;
                }
                foreach (XElement note in notesDoc.Descendants(NsW + noteName.LocalName))
                {
                    string? type = (string?)note.Attribute(NsW + "type");
                    // Notes without a type attribute count as normal; typed notes other than
                    // "normal" are skipped.
                    if (type != null && !type.Equals("normal", StringComparison.OrdinalIgnoreCase)) continue;   // 区切り線など
                    string? id = (string?)note.Attribute(NsW + "id");
                    // A note that no body reference points to gets -1 and the label without a
                    // number.
                    int serial = id != null && refIndexById.TryGetValue(id, out int n) ? n : -1;
                    var body = new StringBuilder();
                    foreach (XElement np in note.Descendants(NsW + "p"))
                    {
                        // All paragraphs of one note are joined with '\n' into a single entry.
                        if (body.Length > 0) body.Append('\n');
                        body.Append(ParagraphText(np, txbx));
                    }
                    // The shown number is 1-based: serial 0 is labelled as note 1.
                    string posLabel = serial >= 0
                    ? string.Format(LocaleManager.Get(posTag), serial + 1)
                    : LocaleManager.Get(posTag + "NoNum");
                    AddLines(lines, body.ToString(), posLabel, 0,
                        false, false, -1, kind, serial, 0, 0, DocAnchorUnit.None,
                        null, false, false, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None,
                        false, false, null, null, "", false);
                }
            }
        }

        /// <summary>関係部品（_rels の Id → 対象パーツパス）を読む。外部リンクは除く。</summary>
        private static Dictionary<string, string> LoadRelationships(ZipArchive zip, string relPath, string baseDir)
        {
            // Relationship ids are matched case-sensitively.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            ZipArchiveEntry? rel = zip.GetEntry(relPath);
            // A missing relationships part yields an empty map, so callers find no targets.
            if (rel is null) return map;
            using Stream str = rel.Open();
            XDocument relDoc = SafeXml.Load(str);
            // Relationship elements are matched by local name only, without checking their
            // namespace.
            foreach (XElement r in relDoc.Descendants())
            {
                if (r.Name.LocalName != "Relationship") continue;
                if (string.Equals((string?)r.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) continue;
                string? id = (string?)r.Attribute("Id");
                string? target = (string?)r.Attribute("Target");
                // For a repeated Id the later entry overwrites the earlier one.
                if (id != null && target != null) map[id] = ResolveZipRelative(baseDir, target);
            }
            return map;
        }


        /// <summary>Word 文書の図・図形の代替テキストを、属する本文段落の番号付きで抽出する。</summary>
        private static void ExtractWordAltText(XDocument doc, XName txbx, List<DocLine> lines)
        {
            // The list is built before anything else so a document without drawings costs no
            // paragraph numbering.
            List<XElement> pics = doc.Descendants(NsWp + "docPr").ToList();   // 図・図形
            if (pics.Count == 0) return;   // 図なしなら段落を数えない

            // 段落番号はテキストボックス内を除いた本文段落で数える。
            var paraNoOf = new Dictionary<XElement, int>();
            int para = 0;
            // Body paragraphs are numbered from 1 in document order; paragraphs inside text boxes
            // get no number.
            foreach (XElement p in doc.Descendants(NsW + "p"))
                if (!p.Ancestors(txbx).Any()) paraNoOf[p] = ++para;

            foreach (XElement docPr in pics)
            {
                // Ancestors runs from the nearest parent outwards, so LastOrDefault picks the
                // outermost numbered paragraph. With no such paragraph the number is 0 and no
                // anchor unit is used.
                XElement? owner = docPr.Ancestors(NsW + "p").LastOrDefault(p => paraNoOf.ContainsKey(p));
                int no = owner != null ? paraNoOf[owner] : 0;
                int before = lines.Count;   // 非表示ならここから後の行に印を付ける
                AddAltTextLines(lines, (string?)docPr.Attribute("descr"), (string?)docPr.Attribute("title"), no, no > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None, (string?)docPr.Attribute("name"));
                // Only the lines this drawing added are marked when its hidden attribute is "1" or
                // "true".
                if (IsXmlTrue((string?)docPr.Attribute("hidden"))) MarkHiddenShape(lines, before);
            }
            // Shapes and pictures inside drawing groups get their alt text from their own cNvPr.
            // Distinct removes the repeats that nested groups produce, since an inner group's
            // descendants also show up under the outer group.
            foreach (XElement el in doc.Descendants(NsWpg + "wgp").SelectMany(g => g.Descendants())
                .Where(e => e.Name == NsWps + "cNvPr" || e.Name == NsPic + "cNvPr").Distinct())
            {
                XElement? owner = el.Ancestors(NsW + "p").LastOrDefault(p => paraNoOf.ContainsKey(p));
                int no = owner != null ? paraNoOf[owner] : 0;
                AddAltTextLines(lines, (string?)el.Attribute("descr"), (string?)el.Attribute("title"), no, no > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None, (string?)el.Attribute("name"));
            }
        }

        /// <summary>xsd:boolean の真（"1"/"true"）か。</summary>
        private static bool IsXmlTrue(string? v) => v == "1" || v == "true";

        /// <summary>代替テキスト（説明・タイトル）を1行にまとめて追加する。</summary>
        private static void AddAltTextLines(List<DocLine> lines, string? descr, string? title, int order,
            DocAnchorUnit anchorUnit, string? shapeName = null)
        {
            // Whitespace-only or missing descriptions and titles give an empty string, and then
            // nothing is added.
            string text = JoinAltText(descr, title);
            if (text.Length == 0) return;
            // The line is tagged as AltText with the shape name, or an empty string when none is
            // given.
            AddLines(lines, text, LocaleManager.Get("LocAltTextNoLoc"), order,
                false, false, -1, DocPartKind.Body, -1, 0, 0, anchorUnit,
                null, false, true, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None,
                false, false, null, SearchContentKind.AltText, shapeName ?? "", false);
        }

        /// <summary>ODF の描画要素のうち、svg:title か svg:desc を持つもの。</summary>
        internal static IEnumerable<XElement> OdfAltTextElements(XElement root, XNamespace nsDraw, XNamespace nsSvg) =>
            root.Descendants().Where(e => e.Name.Namespace == nsDraw
                && (e.Element(nsSvg + "title") != null || e.Element(nsSvg + "desc") != null));

        /// <summary>説明とタイトルを改行なしの1行にし、重複を除いて " / " でつなぐ。</summary>
        internal static string JoinAltText(string? descr, string? title)
        {
            // The description comes before the title, and an exact duplicate after flattening is
            // dropped.
            var parts = new List<string>();
            foreach (string? s in new[] { descr, title })
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                // Each line break becomes one space. Example: description "Logo\nA" and title
                // "Logo A" both flatten to "Logo A", so only one copy is kept.
                string flat = s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (flat.Length > 0 && !parts.Contains(flat)) parts.Add(flat);
            }
            // The result is an empty string when both inputs are null or blank.
            return string.Join(" / ", parts);
        }
    }
}
