/*
 * Pulls searchable text out of an OpenDocument package by reading its content.xml and turning
 * matching elements into DocLine entries, filtered by the requested SearchScope. Presentations are
 * walked slide by slide, and each slide's lines are anchored to its slide number. Text documents
 * are walked as one ordered paragraph list, and later passes use their position in that list to
 * anchor shapes, objects, controls, alt text, comments, links and images. The hidden-text style
 * set, comment-author label and seen-author set are assigned to class-level members at the start
 * of each run, and the helpers then read them. Cancellation, I/O and zip-limit errors propagate to
 * the caller, while any other failure is logged and reported, and the lines gathered so far are
 * returned.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Sylavo.Core.Models;

namespace Sylavo.Core;

public static partial class DocTextExtractor
{
    static List<DocLine> ExtractOdf(string filePath, bool presentation, Action<Exception>? onFailure, SearchScope scope,
        CancellationToken token, Action<Ocr.ImageRef>? onImage = null)
    {
        // Namespace URIs for the ODF vocabularies queried below; element lookups only match when
        // both the namespace and the local name agree.
        XNamespace ns  = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        XNamespace nsd = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
        XNamespace nso = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        XNamespace nsp = "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0";
        XNamespace nst = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        XNamespace ndc = "http://purl.org/dc/elements/1.1/";
        XNamespace nxl = "http://www.w3.org/1999/xlink";
        // SVG互換はリンクではなく代替テキスト（図形の説明/タイトル）にだけ使う。
        XNamespace nsc = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
        // The result list keeps its contents even after a failure, because the final return hands
        // back whatever was added before an exception.
        var lines = new List<DocLine>();
        // The stream is opened with the shared-access helper and disposed when the method exits,
        // after the zip archive built over it has been disposed.
        using var fs = OpenShared(filePath);
        try
        {
            using var za = SafeZip.Open(fs);
            var contentEntry = za.GetEntry("content.xml");
            // A package without content.xml is not treated as a failure: an empty list comes back
            // and onFailure is not invoked.
            if (contentEntry == null) return lines;
            using var cs = contentEntry.Open();
            var doc = SafeXml.Load(cs);
            XNamespace stNs = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
            // 自動スタイルから非表示スライド（drawing-page-properties visibility="hidden"）と
            // 非表示テキスト（text-properties display="none"）のスタイル名を集める。
            var hiddenSlideStyle = new HashSet<string>(StringComparer.Ordinal);
            // Assigned to a class-level member rather than a local, so it is rebuilt on every
            // call, and helpers such as the hidden-span checks can read it without a parameter.
            hiddenTextStyles = new HashSet<string>(StringComparer.Ordinal);
            // A document with no automatic-styles element yields an empty sequence instead of a
            // null dereference, leaving both hidden sets empty.
            foreach (var style in doc.Root.Element(nso + "automatic-styles")?.Elements(stNs + "style") ?? System.Linq.Enumerable.Empty<XElement>())
            {
                var styleName = (string?)style.Attribute(stNs + "name");
                if (styleName == null) continue;
                if ((string?)style.Element(stNs + "drawing-page-properties")?.Attribute(nsp + "visibility") == "hidden")
                    hiddenSlideStyle.Add(styleName);
                if ((string?)style.Element(stNs + "text-properties")?.Attribute(ns + "display") == "none")
                    hiddenTextStyles.Add(styleName);
            }
            // Document properties are added before any body content, so they always lead the
            // returned list.
            if (scope.Has(SearchContentKind.DocProperties)) ExtractDocProps(za, lines);
            // The comment counter is shared by the slide and text paths, and each annotation's
            // author line and comment line take the same sequence value.
            int commentSeq = 0;
            authorLoc = LocaleManager.Get("LocCommentAuthor");
            seenAuthors = new HashSet<string>(StringComparer.Ordinal);

            // Built once up front so that body paragraphs and slide text frames which sit in table
            // cells can be labelled with their row and column.
            var odfCells = MapOdfTableCells(doc, nst, OdfCellInComment);
            var cellFmt = LocaleManager.Get("LocTableCell");
            // These counters are passed by ref into the embedded-object extractor so numbering
            // carries on across slides and objects instead of restarting.
            int chartSeq = 0, groupSeq = 0, unreadableObjectCount = 0;

            if (presentation)
            {
                int slide = 0;
                // Slides are numbered from 1 in document order, and that number is the anchor for
                // every line the slide produces.
                foreach (var page in doc.Descendants(nsd + "page"))
                {
                    token.ThrowIfCancellationRequested();
                    slide++;
                    // 非表示スライドも抽出対象とし、抽出後にその行を非表示として印付けする。
                    int pageLineBefore = lines.Count;
                    var pageStyle = (string?)page.Attribute(nsd + "style-name");
                    bool pageHidden = pageStyle != null && hiddenSlideStyle.Contains(pageStyle);
                    foreach (var tf in page.Descendants().Where(OdpTextFrame))
                    {
                        // A frame inside a table cell is emitted once, with the cell label, and
                        // then skipped so it is not emitted again as a placeholder or shape.
                        if (odfCells.TryGetValue(tf, out var cell))
                        {
                            if (scope.Has(SearchContentKind.BodyText))
                                AddLines(lines, tf.Value, string.Format(cellFmt, cell.Row, cell.Col), slide, false, false, -1, DocPartKind.Body, -1,
                                    cell.Row, cell.Col, DocAnchorUnit.Slide);
                            continue;
                        }
                        var ph = OdpPresentationClassOf(tf);
                        // Frames with a presentation class count as body text, and all others
                        // count as shapes, so each kind is gated by its own scope flag.
                        var kind = ph != null ? SearchContentKind.BodyText : SearchContentKind.Shapes;
                        var placeholderLabel = ph != null ? PlaceholderLabel(OdpPlaceholderOf(ph)) : LocaleManager.Get("LocShape");
                        if (scope.Has(kind))
                        {
                            // The index before adding is kept so MarkHiddenShape can flag only
                            // this frame's lines when its enclosing frame or custom shape is
                            // hidden.
                            int at = lines.Count;
                            AddLines(lines, tf.Value, placeholderLabel, slide, false, false, -1, DocPartKind.Body, -1, 0, 0, DocAnchorUnit.Slide, kindOverride: kind);
                            var holder = tf.Ancestors().FirstOrDefault(a => a.Name == nsd + "frame" || a.Name == nsd + "custom-shape");
                            if (holder != null && IsOdfShapeHidden(holder)) MarkHiddenShape(lines, at);
                        }
                    }
                    if (scope.Has(SearchContentKind.Comments) || scope.Has(SearchContentKind.CommentAuthor))
                    foreach (var ann in page.Descendants(nso + "annotation"))
                    {
                        // The sequence number advances even when only the author is in scope, so
                        // comment numbering stays the same whichever of the two flags is on.
                        int seq = commentSeq++;
                        OdfCommentAuthor(lines, ann, slide, DocAnchorUnit.Slide, seq);
                        if (scope.Has(SearchContentKind.Comments))
                            AddLines(lines, OdfAnnotationText(ann), LocaleManager.Get("LocComment"), slide, false, true, seq, DocPartKind.Body, -1, 0, 0, DocAnchorUnit.Slide, collapseMatches: true);
                    }
                    if (scope.Has(SearchContentKind.SpeakerNotes))
                    foreach (var tf in page.Descendants().Where(OdpNotesFrame))
                        AddLines(lines, tf.Value, LocaleManager.Get("LocNotes"), slide, false, false, -1, DocPartKind.Notes, -1, 0, 0, DocAnchorUnit.Slide);
                    if (scope.Has(SearchContentKind.LinkUrls))
                    {
                        // ページ本体と発表者ノートはパートが異なるため別々に出す。
                        AddOdfLinkLines(lines, OdfLinks(page, ns, nsp, nxl, OdpBodyLinkFilter), string.Empty, slide,
                            DocPartKind.Body, DocAnchorUnit.Slide, 0, 0);
                        AddOdfLinkLines(lines, OdfLinks(page, ns, nsp, nxl, OdpNotesLinkFilter), LocaleManager.Get("LocNotes"), slide,
                            DocPartKind.Notes, DocAnchorUnit.Slide, 0, 0);
                    }
                    if (scope.Has(SearchContentKind.AltText))
                        foreach (var obj in OdfAltTextElements(page, nsd, nsc).Where(OdfAltTextTarget))
                        {
                            int at = lines.Count;
                            AddAltTextLines(lines, (string?)obj.Element(nsc + "desc"), (string?)obj.Element(nsc + "title"),
                                slide, DocAnchorUnit.Slide, (string?)obj.Attribute(nsd + "name"));
                            if (IsOdfShapeHidden(obj)) MarkHiddenShape(lines, at);
                        }
                    // Embedded objects are visited whatever the scope; the scope is passed through
                    // so the extractor decides what to emit, and the slide number fills both
                    // anchor pairs.
                    foreach (var obj in page.Descendants(nsd + "object").Where(OdfObjectInPackage))
                        ExtractOdfEmbeddedObject(za, obj, nxl, lines, ref chartSeq, ref groupSeq, ref unreadableObjectCount,
                            scope, slide, DocAnchorUnit.Slide, slide, DocAnchorUnit.Slide);
                    if (scope.Has(SearchContentKind.FormControls))
                    {
                        var pageCtrl = OdfControlShapesById(page, nsd);
                        foreach (var forms in page.Elements(nso + "forms"))
                            foreach (var (el, val) in OdfFormControlTexts(forms))
                            {
                                // When no drawing shape matches the control id, shape stays null
                                // and the control name falls back to an empty string.
                                pageCtrl.TryGetValue(OdfFormControlId(el), out var shape);
                                AddLines(lines, val, LocaleManager.Get("CellFormControl"), slide, false, false, -1,
                                    DocPartKind.Body, -1, 0, 0, DocAnchorUnit.Slide, collapseMatches: true, kindOverride: SearchContentKind.FormControls,
                                    controlName: (string?)shape?.Attribute(nsd + "name") ?? string.Empty);
                            }
                    }
                    // This runs after every part of the slide is added, so notes, comments, links
                    // and controls on a hidden slide are flagged too.
                    MarkHiddenSlide(lines, pageLineBefore, pageHidden);
                    if (onImage != null)
                        EmitOdfImages(za, page.Descendants(nsd + "image").Where(OdfImageInTextHost), filePath, nsd, nxl,
                            _ => (slide, DocAnchorUnit.Slide), onImage, onHiddenSlide: pageHidden);
                }
                // Master and layout text is gathered once after all slides, and the early return
                // keeps the text-document passes from running on a presentation.
                if (scope.Has(SearchContentKind.MasterLayout)) ExtractOdpMasterText(za, ns, nsd, nsp, lines);
                return lines;
            }

            // 本文段落を文書順に一度だけ列挙する。
            var paragraphs = doc.Descendants().Where(OdfBodyParagraph).ToList();
            // The tracked-change regions are collected once for the whole document and handed to
            // every paragraph's segment split.
            var trackChanges = OdtChangedRegions(doc, ns, nsd);
            // This set lives across the whole paragraph loop instead of being reset per paragraph,
            // so the segment splitter can see ids it has already used in earlier paragraphs.
            var emittedRevisedIds = new HashSet<string>(StringComparer.Ordinal);
            var revDel = RevLocationOf(WordRevisionKind.Deleted); var revIns = RevLocationOf(WordRevisionKind.Inserted);
            int paraNo = 0;
            // Revisions also need this paragraph walk, because inserted and deleted segments come
            // out of the same split as the plain text.
            bool wantBody = scope.HasAny(SearchContentKind.BodyText, SearchContentKind.Revisions);
            foreach (var para in paragraphs)
            {
                token.ThrowIfCancellationRequested();
                // The counter advances even when body text is not wanted, keeping paragraph
                // numbers 1-based and equal to the position in the paragraphs list.
                paraNo++;
                if (wantBody)
                {
                    bool isCell = odfCells.TryGetValue(para, out var cell);
                    int rowN = isCell ? cell.Row : 0, colN = isCell ? cell.Col : 0;
                    // 非表示部分は本文と別種別で出す。
                    bool hiddenPara = OdfHiddenPara(para);
                    var parCheck = para;
                    if (hiddenPara)
                    {
                        if (scope.Has(SearchContentKind.HiddenText))
                            AddLines(lines, OdfBodyText(para, nsd), LocaleManager.Get("LocHidden"), paraNo, false, false, -1, DocPartKind.Body, -1, rowN, colN, DocAnchorUnit.Paragraph, hiddenText: true);
                    }
                    else
                    {
                        var hiddenSpans = para.Descendants(ns + "span").Where(OdfHiddenSpan).ToList();
                        if (hiddenSpans.Count > 0)
                        {
                            if (scope.Has(SearchContentKind.HiddenText))
                                foreach (var hs in hiddenSpans)
                                    AddLines(lines, hs.Value, LocaleManager.Get("LocHidden"), paraNo, false, false, -1, DocPartKind.Body, -1, rowN, colN, DocAnchorUnit.Paragraph, hiddenText: true);
                            // Hidden spans are removed from a copy, so the loaded document stays
                            // intact for the later link, shape and image passes that walk the same
                            // elements.
                            parCheck = new XElement(para);
                            foreach (var hs in parCheck.Descendants(ns + "span").Where(OdfHiddenSpan).ToList()) hs.Remove();
                        }
                    foreach (var (kind, text) in OdtParagraphSegments(parCheck, ns, nsd, trackChanges, emittedRevisedIds))
                    {
                        if (kind == WordRevisionKind.None)
                        {
                            if (scope.Has(SearchContentKind.BodyText))
                                AddLines(lines, text, isCell ? string.Format(cellFmt, cell.Row, cell.Col) : string.Empty, paraNo, false, false, -1, DocPartKind.Body, -1, rowN, colN, DocAnchorUnit.Paragraph);
                            continue;
                        }
                        // Inserted and deleted segments are dropped unless Revisions is in scope,
                        // even when body text is.
                        if (!scope.Has(SearchContentKind.Revisions)) continue;
                        // Deleted text is drawn struck through and marked to collapse repeated
                        // matches, while inserted text is added with the inserted-revision
                        // location label.
                        if (kind == WordRevisionKind.Deleted)
                            AddLines(lines, text, revDel, paraNo, false, false, -1, DocPartKind.Body, -1, rowN, colN, DocAnchorUnit.Paragraph, collapseMatches: true, strikethrough: true, kindOverride: SearchContentKind.Revisions);
                        else
                            AddLines(lines, text, revIns, paraNo, false, false, -1, DocPartKind.Body, -1, rowN, colN, DocAnchorUnit.Paragraph, kindOverride: SearchContentKind.Revisions);
                    }
                    }
                }
            }
            int shapeSeq = 0;
            if (scope.Has(SearchContentKind.Shapes))
            foreach (var shape in doc.Descendants().Where(OdtBlockShape))
            {
                token.ThrowIfCancellationRequested();
                var texts = shape.Descendants().Where(OdfTextBox).ToList();
                if (texts.Count == 0) continue;
                shapeSeq++;
                var anchor = shape.Ancestors().FirstOrDefault(OdtBodyParagraph);
                // A shape anchored in the paragraph at list index 4 gets at = 5; with no
                // body-paragraph ancestor, or one missing from the list, IndexOf gives -1, so at =
                // 0 and the shape's own sequence number is used with no anchor unit.
                int at = anchor != null ? paragraphs.IndexOf(anchor) + 1 : 0;
                var shapeLoc = string.Format(LocaleManager.Get("LocShape"), shapeSeq);
                int before = lines.Count;
                foreach (var tb in texts)
                    AddLines(lines, tb.Value, shapeLoc, at > 0 ? at : shapeSeq, true, false, -1, DocPartKind.Body, -1, 0, 0, at > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None);
                // The count taken before adding lets only this shape's text boxes be marked when
                // the shape itself is hidden.
                if (IsOdfShapeHidden(shape)) MarkHiddenShape(lines, before);
            }
            // Objects get the same 1-based paragraph anchor as shapes, and the primary anchor is
            // left at zero with no unit.
            foreach (var obj in doc.Descendants(nsd + "object").Where(OdfObjectInPackage))
            {
                var anchor = obj.Ancestors().FirstOrDefault(OdtBodyParagraph);
                int at = anchor != null ? paragraphs.IndexOf(anchor) + 1 : 0;
                ExtractOdfEmbeddedObject(za, obj, nxl, lines, ref chartSeq, ref groupSeq, ref unreadableObjectCount,
                    scope, 0, DocAnchorUnit.None, at, at > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None);
            }
            if (scope.Has(SearchContentKind.FormControls))
            {
                // Control shapes are indexed over the whole document so that each form control can
                // be tied back to its drawing shape and, through it, to a paragraph.
                var allIds = OdfControlShapesById(doc.Root, nsd);
                foreach (var forms in doc.Descendants(nso + "forms"))
                    foreach (var (el, val) in OdfFormControlTexts(forms))
                    {
                        allIds.TryGetValue(OdfFormControlId(el), out var shape);
                        var anchor = shape?.Ancestors().FirstOrDefault(OdtBodyParagraph);
                        int at = anchor != null ? paragraphs.IndexOf(anchor) + 1 : 0;
                        AddLines(lines, val, LocaleManager.Get("CellFormControl"), at, false, false, -1,
                            DocPartKind.Body, -1, 0, 0, at > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None,
                            collapseMatches: true, kindOverride: SearchContentKind.FormControls,
                            controlName: (string?)shape?.Attribute(nsd + "name") ?? string.Empty);
                    }
            }
            // 代替テキストは所属する本文段落があればその段落へ、なければ文書先頭へ結び付ける。
            if (scope.Has(SearchContentKind.AltText))
                foreach (var el in OdfAltTextElements(doc.Root, nsd, nsc).Where(OdfAltTextTarget))
                {
                    // Same 1-based lookup as the shapes: 0 means the alt text is tied to the start
                    // of the document with no anchor unit.
                    var sh = el.Ancestors().FirstOrDefault(OdtBodyParagraph);
                    int at = sh != null ? paragraphs.IndexOf(sh) + 1 : 0;
                    int before = lines.Count;
                    AddAltTextLines(lines, (string?)el.Element(nsc + "desc"), (string?)el.Element(nsc + "title"), at, at > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None, (string?)el.Attribute(nsd + "name"));
                    if (IsOdfShapeHidden(el)) MarkHiddenShape(lines, before);
                }
            if (scope.Has(SearchContentKind.Comments) || scope.Has(SearchContentKind.CommentAuthor))
                foreach (var ann in doc.Descendants(nso + "annotation"))
                {
                    var anchor = ann.Ancestors().FirstOrDefault(OdtBodyParagraph);
                    int at = anchor != null ? paragraphs.IndexOf(anchor) + 1 : 0;
                    int seq = commentSeq++;
                    // The author line is passed the Paragraph unit even when at is 0, while the
                    // comment line below falls back to None in that case.
                    OdfCommentAuthor(lines, ann, at, DocAnchorUnit.Paragraph, seq);
                    if (scope.Has(SearchContentKind.Comments))
                        AddLines(lines, OdfAnnotationText(ann), LocaleManager.Get("LocComment"), at, false, true,
                            seq, DocPartKind.Body, -1, 0, 0, at > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None, collapseMatches: true);
                }
            if (scope.Has(SearchContentKind.LinkUrls))
            {
                // This counter steps through the same list in the same order as paraNo, so link
                // lines share paragraph numbers with the body lines.
                int linkLine = 0;
                foreach (var para in paragraphs)
                {
                    token.ThrowIfCancellationRequested();
                    linkLine++;
                    var links = OdfLinks(para, ns, nsp, nxl, OdtLinkFilter);
                    // Paragraphs without links are skipped after the counter advances, so the
                    // numbering stays aligned.
                    if (links.Count == 0) continue;
                    bool isCell = odfCells.TryGetValue(para, out var cell);
                    AddOdfLinkLines(lines, links,
                        isCell ? string.Format(cellFmt, cell.Row, cell.Col) : string.Empty,
                        linkLine, DocPartKind.Body, DocAnchorUnit.Paragraph,
                        isCell ? cell.Row : 0, isCell ? cell.Col : 0);
                }
            }
            // A cancellation check here stops the run before the footnote, header/footer and image
            // passes start.
            token.ThrowIfCancellationRequested();
            if (scope.Has(SearchContentKind.Footnotes))
                ExtractOdtNotes(doc, ns, nsd, lines);
            if (scope.Has(SearchContentKind.HeaderFooter))
                ExtractOdtHeaderFooter(za, ns, nsd, lines);
            if (onImage != null)
            {
                token.ThrowIfCancellationRequested();
                var paraIndex = new Dictionary<XElement, int>();
                // Maps each body paragraph to its 1-based number so image anchoring needs a
                // dictionary lookup, not a list search.
                for (int i = 0; i < paragraphs.Count; i++) paraIndex[paragraphs[i]] = i + 1;
                EmitOdfImages(za,
                    doc.Descendants(nsd + "image").Where(OdfImageInTextHost),
                    filePath, nsd, nxl,
                    img => paraIndex.TryGetValue(img.Ancestors().FirstOrDefault(OdtBodyParagraph) ?? img, out int n)
                        ? (n, n > 0 ? DocAnchorUnit.Paragraph : DocAnchorUnit.None)
                        : (0, DocAnchorUnit.None),
                    onImage, onHiddenSlide: false);
            }
        }
        catch (OperationCanceledException)
        {
            // 抽出取消しは正常路。テキスト無し（偽の陰性）と誤認しないよう上位の完走判定へ伝え、失敗通知へ流出させない。
            throw;
        }
        catch (IOException) { throw; }
        catch (SafeZip.LimitExceededException) { throw; }
        catch (Exception ex)
        {
            // Failures other than cancellation, I/O and zip limits are logged and reported to
            // onFailure, and the lines already added are still returned below.
            AppLog.Warn($"DocTextExtractor.ExtractOdf: {filePath}", ex);
            onFailure?.Invoke(ex);
        }
        // Reached on success and after a reported failure, so callers may get a partial list
        // together with an onFailure call.
        return lines;
    }
}
