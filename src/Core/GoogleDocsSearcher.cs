/*
 * Searches the text of one Google Docs document for a query. The whole document, with tab content,
 * is fetched through a Docs service that is reused while the credential stays the same. The tab
 * tree is flattened, and each tab's body paragraphs, table cells, chips, links, alt text, headers,
 * footers and footnotes become lines labelled with a location, chosen by a scope. Each line is
 * then matched locally, and each matching line reports one result through a callback, with the
 * line's match count folded into its location. Closures inside the per-tab extraction share a
 * paragraph counter and a footnote-number map.
 */
using System.Text;
using Sylavo.Core.Models;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Docs.v1;
using Google.Apis.Docs.v1.Data;

namespace Sylavo.Core;

/// <summary>
/// Google Docs の全文検索。Docs API で文書を取得してテキストを抽出し、ローカルで行単位に照合するため、
/// 既存オプション一式（完全一致・正規表現・かな統一など）を共有する。
/// 全タブ（子タブを含む）の本文・表セルに加え、検索対象の種別に応じて
/// スマートチップ・リンクURL・代替テキスト・ヘッダー/フッター・脚注も検索する。
/// </summary>
public static class GoogleDocsSearcher
{
    /// <summary>
    /// Every call shares this single cached service; the cache builds a new one only when a
    /// different credential object is passed.
    /// </summary>
    private static readonly GoogleServiceCache<DocsService> Cache =
        new(init => new DocsService(init));

    private static DocsService Service(UserCredential cred) => Cache.Get(cred);

    // ── 検索 ──

    public static async Task SearchAsync(
        UserCredential cred,
        string filePath,
        string query,
        bool exactMatch,
        bool caseSensitive,
        bool ignoreWidth,
        bool useRegex,
        Action<DocSearchResult> onMatch,
        CancellationToken token = default,
        bool unifyKana = false,
        bool searchAuxParts = true,
        SearchScope? scope = null)
    {
        // 検索対象の種別集合。null のときは本文・表・スマートチップを対象とし、
        // 補助部分はフラグどおりとする既定を作る。
        scope ??= SearchScope.FromFlags(cells: true, shapes: false, comments: false, auxParts: searchAuxParts)
            .With(SearchContentKind.SmartChips).Without(SearchContentKind.LinkUrls);
        // A path that yields no document ID ends the search without an error and without calling
        // onMatch.
        string? docId = GoogleAuth.ParseDocId(filePath);
        if (string.IsNullOrEmpty(docId)) return;

        var matcher = LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana);
        // A null matcher also ends the search silently, and this happens before any request is
        // sent.
        if (matcher == null) return;

        var svc = Service(cred);
        var req = svc.Documents.Get(docId);
        // v1 API は include_tabs_content 未指定だとタブの内容を返さないため、常に true で取得する
        req.IncludeTabsContent = true;
        // One request returns every tab. The token cancels it, and API exceptions are not caught
        // here, so they reach the caller.
        var doc = await req.ExecuteAsync(token);

        int order = 0;
        foreach (var (line, tabId) in ExtractLines(doc, scope))
        {
            // Cancellation is checked once per extracted line, so results already passed to
            // onMatch stay delivered when it throws.
            token.ThrowIfCancellationRequested();
            order++;
            // The order is one-based and counts every extracted line in extraction order, not only
            // the lines that match.
            // タブ識別子が無い行は文書そのものの URL で開く
            string url = string.IsNullOrEmpty(tabId)
                ? GoogleUrls.Document(docId)
                : GoogleUrls.DocumentTab(docId, tabId);
            // The running order becomes the result's line number, while line.Order carries the
            // paragraph number within the tab.
            EmitMatches(matcher, line, order, filePath, url, onMatch, scope);
        }
    }

    /// <summary>
    /// 行を照合し、当たりがあれば1行につき1件だけ結果を出す。位置表示には行内の当たり件数を付ける。
    /// </summary>
    internal static void EmitMatches(LineMatcher matcher, DocLine line, int ln,
        string filePath, string url, Action<DocSearchResult> onMatch, SearchScope? scope = null)
    {
        // Lines that the scope rejects through AllowsHidden are dropped before any counting or
        // matching.
        if (scope != null && !scope.AllowsHidden(line)) return;

        string loc = line.Location;
        // A location that DocSearcher already recognises as carrying a count is kept as is.
        // Otherwise the number of matches in the text is appended, so a line with three hits
        // yields one result whose location shows three.
        if (!DocSearcher.HasOccurrenceSuffix(loc))
            loc = DocSearcher.AppendOccurrences(loc, DocSearcher.CountMatches(matcher, line.Text));

        // Only the first match that FindInLine reports produces a result, and its column and
        // length mark the highlight.
        int emitted = 0;
        matcher.FindInLine(line.Text, (col, len) =>
        {
            // 1行1件。同じ行の2件目以降は件数として位置表示に含まれている。
            if (emitted++ > 0) return;

            // Fields that Google Docs lines do not use get fixed neutral values such as false, -1,
            // 0, empty text or None. The part, anchor, kind and hidden flags come from the line.
            onMatch(new DocSearchResult(
                filePath,
                loc,
                ln,
                col,
                len,
                line.Text,
                false,
                line.Order,
                url,
                false,
                -1,
                line.Part,
                -1,
                0,
                0,
                line.AnchorUnit,
                -1,
                0,
                false,
                false,
                ChartElement.None,
                -1,
                -1,
                false,
                "",
                WordRevisionKind.None,
                false,
                false,
                null,
                false,
                "",
                false,
                false,
                false,
                line.Kind,
                line.OnHiddenSlide,
                line.InHiddenShape,
                0,
                0,
                null));
        });
    }

    // ── タブ木の平坦化 / テキスト抽出 ──

    /// <summary>
    /// 検索対象となる全タブを列挙する。タブは入れ子になり得る（子タブ）ので、
    /// 親タブの直後に子タブを続けて平坦化する。
    /// </summary>
    private static List<Tab> FlattenTabs(IList<Tab>? tabs)
    {
        // Parents come before their children, depth first. If tab A has children B and C, and B
        // has child D, the list is A, B, D, C.
        var flat = new List<Tab>();

        void Walk(IList<Tab>? list)
        {
            // Leaf tabs have a null ChildTabs, so the recursion stops here.
            if (list == null) return;
            foreach (var t in list)
            {
                flat.Add(t);
                Walk(t.ChildTabs);
            }
        }

        Walk(tabs);
        return flat;
    }

    /// <summary>
    /// ドキュメント全タブの行を抽出する。各行にはそのタブの識別子を組にして返す。
    /// 識別子の無いタブは、最初に見つかった識別子を代わりに使う。
    /// </summary>
    internal static List<(DocLine Line, string TabId)> ExtractLines(Document doc, bool includeAuxParts)
        => ExtractLines(doc, SearchScope.FromFlags(cells: true, shapes: false, comments: false, auxParts: includeAuxParts)
            .With(SearchContentKind.SmartChips).Without(SearchContentKind.LinkUrls));

    /// <param name="scope">検索対象の種別集合。</param>
    internal static List<(DocLine Line, string TabId)> ExtractLines(Document doc, SearchScope scope)
    {
        var tabs = FlattenTabs(doc.Tabs);

        // Lines paired with a null tab ID make SearchAsync fall back to the plain document URL.
        static IEnumerable<(DocLine, string)> Plain(IEnumerable<DocLine> lines)
            => lines.Select(x => (x, (string)null!));

        // タブ情報が取れない場合は文書直下の本文を対象にする
        if (tabs.Count == 0)
            return Plain(ExtractFromTab(doc.Body, doc.Headers, doc.Footers, doc.Footnotes, scope, doc.InlineObjects, doc.PositionedObjects)).ToList();

        // Location formats are read once per extraction and reused for every tab.
        string inTabFmt = LocaleManager.Get("LocInTab");
        string tabFmt = LocaleManager.Get("LocTab");
        // A single-tab document gets no tab prefix, so its locations look the same as those of a
        // document without tabs.
        bool multipleTabs = tabs.Count > 1;
        // This is the first non-empty tab ID in flattened order. It stays null if no tab has an
        // ID, and then lines open the plain document URL.
        string? rootTabId = tabs.Select(x => x.TabProperties?.TabId).FirstOrDefault(id => !string.IsNullOrEmpty(id));

        var results = new List<(DocLine, string)>();

        for (int ti = 0; ti < tabs.Count; ti++)
        {
            var dt = tabs[ti].DocumentTab;
            // A skipped tab still uses up its index, so the numbers given to untitled tabs follow
            // the flattened position.
            if (dt == null) continue; // 文書の内容を持たないタブは飛ばす

            string? tabIdTag = tabs[ti].TabProperties?.TabId;
            if (string.IsNullOrEmpty(tabIdTag)) tabIdTag = rootTabId;

            // 複数タブのとき、各行の位置に「タブ名」を足す。タブ名が無いものは番号で表す。
            string? tabPrefix = null;
            if (multipleTabs)
            {
                string title = tabs[ti].TabProperties?.Title ?? "";
                // For example, an untitled third flattened tab is labelled by formatting tabFmt
                // with 3.
                tabPrefix = title.Length > 0 ? title : string.Format(tabFmt, ti + 1);
            }

            var tabLines = new List<DocLine>();

            foreach (var line in ExtractFromTab(dt.Body, dt.Headers, dt.Footers, dt.Footnotes, scope, dt.InlineObjects, dt.PositionedObjects))
            {
                // A line with an empty location, such as a body paragraph outside any table, takes
                // the tab name alone. Other lines wrap their location with the tab name through
                // inTabFmt.
                tabLines.Add(tabPrefix != null
                    ? line with { Location = line.Location.Length == 0 ? tabPrefix : string.Format(inTabFmt, tabPrefix, line.Location) }
                    : line);
            }

            foreach (var line in tabLines)
            {
                results.Add((line, tabIdTag));
            }
        }

        return results;
    }

    /// <summary>
    /// 1タブ分の抽出。本文は段落と表をブロック順に返し、表は結合セルを考慮したセル番地付きで返す。
    /// 検索対象の種別に応じて、スマートチップ・リンクURL・代替テキスト・ヘッダー/フッター・脚注も加える。
    /// </summary>
    private static List<DocLine> ExtractFromTab(
        Body? body,
        IDictionary<string, Header>? headers,
        IDictionary<string, Footer>? footers,
        IDictionary<string, Footnote>? footnotes,
        SearchScope scope,
        IDictionary<string, InlineObject>? inlineObjects = null,
        IDictionary<string, PositionedObject>? positionedObjects = null)
    {
        // Lines are appended in this order: body paragraphs, each followed by its chip, link and
        // alt-text lines, then headers, footers and footnotes.
        var lines = new List<DocLine>();

        string tableFmt = LocaleManager.Get("LocTableCell");
        string altFmt = LocaleManager.Get("LocAltText");
        string chipFmt = LocaleManager.Get("LocChip");
        string linkFmt = LocaleManager.Get("LocLink");
        string occFmt = LocaleManager.Get("LocOccurrences");

        // 脚注の位置表示には本文中の参照番号を使う。本文を読む間に記録しておき、
        // 参照の無い脚注は通し番号にフォールバックする。
        var footnoteNumbers = new Dictionary<string, string>(StringComparer.Ordinal);

        // Counts non-empty paragraphs, including those inside table cells, even when body text is
        // out of scope. It numbers body lines and anchors the chip, link and alt-text lines of the
        // same paragraph.
        int paraNo = 0;

        // With a count of 1 the location is unchanged; with a count of 4, occFmt formatted with 4
        // is appended.
        string WithCount(string loc, int count)
            => count <= 1 ? loc : loc + string.Format(occFmt, count);

        // Cell (2,3) gives tableFmt formatted with 2 and 3. Outside a table the result is empty.
        string CellLoc((int Row, int Col)? cell)
            => cell is { } c ? string.Format(tableFmt, c.Row, c.Col) : string.Empty;

        // With no cell location, a standalone localized label named by bareKey is used instead of
        // formatting an empty string.
        static string LocOrBare(string fmt, string bareKey, string baseLoc)
            => baseLoc.Length != 0 ? string.Format(fmt, baseLoc) : LocaleManager.Get(bareKey);

        void ProcessElements(IList<StructuralElement>? elems, (int Row, int Col)? cell)
        {
            if (elems == null) return;
            foreach (var elem in elems)
            {
                if (elem.Paragraph?.Elements != null)
                {
                    foreach (var pe in elem.Paragraph.Elements)
                    {
                        var fnRef = pe.FootnoteReference;
                        // References are recorded only from body and cell paragraphs. TryAdd keeps
                        // the first number seen for each footnote ID.
                        if (fnRef?.FootnoteId is string fid && fnRef.FootnoteNumber is string num)
                            footnoteNumbers.TryAdd(fid, num);
                    }

                    string text = ParagraphText(elem.Paragraph);
                    // An empty paragraph produces no line and does not advance paraNo.
                    if (text.Length > 0)
                    {
                        paraNo++;
                        if (scope.Has(SearchContentKind.BodyText))
                            lines.Add(MakeLine(CellLoc(cell), paraNo, text, DocPartKind.Body, DocAnchorUnit.Paragraph, null));
                    }

                    // Chips, links and alt text are extracted even when the paragraph's own text
                    // is empty.
                    if (scope.HasAny(SearchContentKind.LinkUrls, SearchContentKind.SmartChips))
                        ExtractSmartChipsAndLinks(elem.Paragraph, cell);
                    if (scope.Has(SearchContentKind.AltText))
                        ExtractInlineObjects(elem.Paragraph, cell);
                }
                else if (elem.Table?.TableRows != null)
                {
                    // Each cell recurses with its own 1-based position. A cell of a nested table
                    // reports the inner table's position, not the outer one.
                    foreach (var (content, row, col) in WalkTableCells(elem.Table))
                        ProcessElements(content, (row, col));
                }
            }
        }

        // スマートチップ（人物のメール・リッチリンクの URL）とリンクURL を、段落内で重複をまとめて行にする。
        void ExtractSmartChipsAndLinks(Paragraph para, (int Row, int Col)? cell)
        {
            if (para.Elements == null) return;
            // Chips in an empty paragraph take the previous paragraph's number. Before any text
            // paragraph they take 1.
            int no = Math.Max(paraNo, 1);
            string baseLoc = CellLoc(cell);
            // The key includes the format and label key, so the same URL counted as a chip and as
            // a link stays separate.
            var counts = new Dictionary<(string Fmt, string BareKey, string Text), int>();
            bool chips = scope.Has(SearchContentKind.SmartChips);
            bool links = scope.Has(SearchContentKind.LinkUrls);

            void Count(string fmt, string bareKey, string? text)
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                // Trimming lets entries that differ only in surrounding whitespace share one
                // count.
                var key = (fmt, bareKey, text.Trim());
                counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
            }

            foreach (var pe in para.Elements)
            {
                var person = pe.Person?.PersonProperties;
                if (person != null)
                {
                    // A person chip is counted by email only when it has a name. A nameless one
                    // already shows its email in ParagraphText.
                    if (chips && !string.IsNullOrEmpty(person.Name))
                        Count(chipFmt, "LocChipNoLoc", person.Email);
                }
                else if (pe.RichLink?.RichLinkProperties?.Uri is string uri)
                {
                    if (chips)
                        Count(chipFmt, "LocChipNoLoc", uri);
                }

                // Link URLs are checked on every element, independently of the chip branches
                // above.
                if (links)
                    Count(linkFmt, "LocLinkNoLoc", pe.TextRun?.TextStyle?.Link?.Url);
            }

            foreach (var ((fmt, bareKey, text), n) in counts)
            {
                // For example, the same URL linked twice in cell (1,2) gives one line whose
                // location is the link label for that cell plus a count of 2. The label key
                // decides the kind.
                lines.Add(MakeLine(WithCount(LocOrBare(fmt, bareKey, baseLoc), n), no, text,
                    DocPartKind.Body, DocAnchorUnit.Paragraph,
                    bareKey == "LocChipNoLoc" ? SearchContentKind.SmartChips : SearchContentKind.LinkUrls));
            }
        }

        // 画像などの埋め込みオブジェクトのタイトル・説明（代替テキスト）を行にする。
        void ExtractInlineObjects(Paragraph para, (int Row, int Col)? cell)
        {
            int no = Math.Max(paraNo, 1);

            void ExtractFromEmbeddedObject(EmbeddedObject? obj)
            {
                if (obj == null) return;
                // Title and description become separate trimmed lines, and blank ones are skipped.
                // Identical title and description still give two lines.
                foreach (var alt in new[] { obj.Title, obj.Description })
                {
                    if (!string.IsNullOrWhiteSpace(alt))
                        lines.Add(MakeLine(LocOrBare(altFmt, "LocAltTextNoLoc", CellLoc(cell)), no, alt.Trim(),
                            DocPartKind.Body, DocAnchorUnit.Paragraph, SearchContentKind.AltText));
                }
            }

            if (para.Elements != null && inlineObjects != null)
            {
                foreach (var pe in para.Elements)
                {
                    // Elements that are not inline objects, or whose ID is missing from the tab's
                    // object map, are skipped.
                    if (pe.InlineObjectElement?.InlineObjectId is not string objId) continue;
                    if (!inlineObjects.TryGetValue(objId, out var obj)) continue;

                    ExtractFromEmbeddedObject(obj?.InlineObjectProperties?.EmbeddedObject);
                }
            }

            // Positioned objects are tied to the paragraph through its ID list, not through its
            // elements.
            if (para.PositionedObjectIds != null && positionedObjects != null)
            {
                foreach (var posId in para.PositionedObjectIds)
                {
                    if (posId is not string pid) continue;
                    if (!positionedObjects.TryGetValue(pid, out var posObj)) continue;

                    ExtractFromEmbeddedObject(posObj?.PositionedObjectProperties?.EmbeddedObject);
                }
            }
        }

        // ヘッダー・フッター。同一文言が繰り返し出るため、初出順に1行へまとめて件数を付ける。
        void ExtractFromStructuralElements(
            IEnumerable<IList<StructuralElement>?>? contents,
            DocPartKind part,
            string loc)
        {
            if (contents == null) return;
            // All headers, or all footers, are pooled. A default and a first-page header that both
            // read the same text give one line with a count of 2, order 0 and no anchor.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var ordered = new List<string>();
            foreach (var content in contents)
            {
                foreach (var txt in CollectLines(content))
                {
                    if (!counts.ContainsKey(txt)) ordered.Add(txt);
                    counts[txt] = counts.TryGetValue(txt, out int n) ? n + 1 : 1;
                }
            }

            foreach (var txt in ordered)
                lines.Add(MakeLine(WithCount(loc, counts[txt]), 0, txt, part, DocAnchorUnit.None, null));
        }

        // The body must be read first, because the footnote labels below depend on the reference
        // numbers collected here.
        ProcessElements(body?.Content, null);

        if (scope.Has(SearchContentKind.HeaderFooter))
        {
            ExtractFromStructuralElements(headers?.Values.Select(h => h.Content), DocPartKind.Header, LocaleManager.Get("LocHeader"));
            ExtractFromStructuralElements(footers?.Values.Select(f => f.Content), DocPartKind.Footer, LocaleManager.Get("LocFooter"));
        }

        if (scope.Has(SearchContentKind.Footnotes) && footnotes != null)
        {
            string? fnFmt = LocaleManager.Get("LocFootnote"); // "脚注{0}"
            // The running number also advances for footnotes without content, so fallback labels
            // follow each footnote's position in the map.
            int fnRunning = 0;
            foreach (var kv in footnotes)
            {
                fnRunning++;
                if (kv.Value?.Content == null) continue;
                // The label is the body's reference number when one was recorded; otherwise it is
                // the running number.
                string label = footnoteNumbers.TryGetValue(kv.Key, out var n) && !string.IsNullOrEmpty(n)
                    ? n : fnRunning.ToString();
                string locF = string.Format(fnFmt, label);
                // Each paragraph of a footnote becomes its own line with the same location, and
                // repeated text is not merged.
                foreach (var txt in CollectLines(kv.Value.Content))
                    lines.Add(MakeLine(locF, 0, txt, DocPartKind.Footnote, DocAnchorUnit.None, null));
            }
        }

        return lines;
    }

    /// <summary>
    /// DocLine fields not used here get fixed neutral values, and both hidden flags are false.
    /// </summary>
    private static DocLine MakeLine(string loc, int order, string text,
        DocPartKind part, DocAnchorUnit anchor, SearchContentKind? kind)
        => new DocLine(loc, order, text, false, false, -1, part, -1, 0, 0, anchor, null,
            false, false, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None,
            false, false, null, kind, false, "", false, false, false);

    // ── 表セルの列挙 ──

    /// <summary>
    /// 表セルを行順に列挙し、1始まりの行・列番号を付ける。結合セルは先頭セルだけが返るため、
    /// tableCellStyle.rowSpan／columnSpan から占有マップを作って実際の列位置を求める。
    /// 列数どおりにセルが揃っている行はそのままの位置を使う。
    /// </summary>
    private static IEnumerable<(IList<StructuralElement>? Content, int Row, int Col)> WalkTableCells(Table table)
    {
        var rows = table.TableRows;
        if (rows == null) yield break;

        // An unknown column count becomes 0, which sends every row through the occupancy path.
        int columns = table.Columns ?? 0;
        var occupied = new HashSet<(int r, int c)>();

        for (int r = 0; r < rows.Count; r++)
        {
            var cells = rows[r].TableCells;
            if (cells == null) continue;

            // A row with exactly Columns cells uses the cell index as its column. Its spans are
            // still recorded so later incomplete rows can skip them.
            bool colsComplete = columns > 0 && cells.Count == columns;
            int next = 0; // 占有マップで位置を求めるときのカーソル

            for (int i = 0; i < cells.Count; i++)
            {
                int c;
                // Example: a 3-column table where row 0's first cell spans 2 rows. Row 1 then has
                // two cells, and (1,0) is occupied, so its cells land in columns 2 and 3.
                if (colsComplete) { c = i; }
                else { while (occupied.Contains((r, next))) next++; c = next; }

                var st = cells[i].TableCellStyle;
                // A missing span, or a span below 1, is treated as 1.
                int rowSpan = Math.Max(1, st?.RowSpan ?? 1);
                int colSpan = Math.Max(1, st?.ColumnSpan ?? 1);

                for (int dr = 0; dr < rowSpan; dr++)
                    for (int dc = 0; dc < colSpan; dc++)
                        occupied.Add((r + dr, c + dc));

                // The cursor jumps past the cell's whole column span.
                if (!colsComplete) next = c + colSpan;
                yield return (cells[i].Content, r + 1, c + 1);
            }
        }
    }

    /// <summary>段落の本文を連結して返す（改行を除き前後の空白を詰める）。</summary>
    private static string ParagraphText(Paragraph para)
    {
        // Only text runs and person, rich-link and date chips contribute text. Other elements add
        // nothing.
        var sb = new StringBuilder();
        if (para.Elements != null)
            foreach (var pe in para.Elements)
                if (pe.TextRun?.Content != null)
                    sb.Append(pe.TextRun.Content);
                else
                {
                    // メンション・リッチリンク・日付は表示テキストを本文として含める
                    var person = pe.Person?.PersonProperties;
                    // The person's name is preferred; the email is used only when the name is
                    // empty.
                    if (person != null)
                    {
                        sb.Append(string.IsNullOrEmpty(person.Name) ? person.Email : person.Name);
                        continue;
                    }

                    var link = pe.RichLink?.RichLinkProperties;
                    if (link?.Title is string linkTitle)
                    {
                        sb.Append(linkTitle);
                        continue;
                    }

                    var date = pe.DateElement?.DateElementProperties;
                    if (date?.DisplayText is string dateText)
                    {
                        sb.Append(dateText);
                        continue;
                    }
                }
        // CR and LF are removed rather than replaced with a space, so "a\nb" becomes "ab". The
        // text is then trimmed.
        return sb.ToString().Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
    }

    /// <summary>構造要素（表の中も再帰的に）から空でない段落テキストを集める。</summary>
    private static List<string> CollectLines(IList<StructuralElement>? elems)
    {
        // Table cells are flattened row by row without positions. Headers, footers and footnotes
        // use this method.
        var list = new List<string>();
        if (elems == null) return list;
        foreach (var e in elems)
        {
            if (e.Paragraph != null)
            {
                var t = ParagraphText(e.Paragraph);
                if (t.Length > 0) list.Add(t);
            }
            else if (e.Table?.TableRows != null)
            {
                foreach (var row in e.Table.TableRows)
                    if (row.TableCells != null)
                        foreach (var cell in row.TableCells)
                            list.AddRange(CollectLines(cell.Content));
            }
        }
        return list;
    }
}
