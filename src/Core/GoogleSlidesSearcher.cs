/*
 * Searches one Google Slides presentation. It fetches the whole presentation through a cached
 * SlidesService, flattens every slide into DocLine entries that each carry the slide's object id,
 * and passes each line to GoogleDocsSearcher.EmitMatches. ExtractLines walks the slides in order
 * and gathers placeholder and shape text, table cells, alt text, link URLs and speaker notes, as
 * far as the SearchScope allows. The recursive Collect helpers descend into element groups. Link
 * URLs are counted per slide and added after that slide's other lines, and lines from skipped
 * slides are flagged as hidden afterwards.
 */
using System.Text;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Slides.v1;
using Google.Apis.Slides.v1.Data;
using Sylavo.Core.Models;

namespace Sylavo.Core;

/// <summary>Google スライド（Slides API）を検索する。</summary>
public static class GoogleSlidesSearcher
{
    /// <summary>
    /// One SlidesService is reused through GoogleServiceCache and is looked up by the user
    /// credential in Service.
    /// </summary>
    private static readonly GoogleServiceCache<SlidesService> Cache =
        new(init => new SlidesService(init));
    /// <summary>利用者には読まれない、ノートページの定型要素のプレースホルダー種別
    /// （スライドの縮小画像・ページ番号・日付・ヘッダー・フッター）。</summary>
    private static readonly HashSet<string> NotesNoisePlaceholders =
        new(StringComparer.OrdinalIgnoreCase) { "SLIDE_IMAGE", "SLIDE_NUMBER", "DATE_AND_TIME", "HEADER", "FOOTER" };

    private static SlidesService Service(UserCredential cred) => Cache.Get(cred);

    /// <summary>
    /// Returns without calling the API when the path yields no presentation id or the query cannot
    /// be turned into a matcher. Cancellation is checked before each extracted line and is also
    /// passed to the fetch.
    /// </summary>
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
        // 未指定の場合は従来相当（本文＋ノート＋表）の SearchScope を組み立てて使う
        // （`searchAuxParts` を後方互換で受ける）。
        scope ??= SearchScope.FromFlags(true, true, true, false, searchAuxParts);
        // A null or empty id ends the search quietly, with no request sent.
        string? docId = GoogleAuth.ParseDocId(filePath);
        if (string.IsNullOrEmpty(docId)) return;

        // A null matcher means the query settings gave nothing usable, so the search stops before
        // the presentation is fetched.
        LineMatcher? matcher = LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana);
        if (matcher is null) return;

        // The presentation is fetched in a single request, and all extraction afterwards works on
        // the in-memory model.
        var request = Service(cred).Presentations.Get(docId);
        var pres = await request.ExecuteAsync(token);

        var linesWithIds = ExtractLines(pres, scope);

        // index is a 1-based running count across the whole presentation, not per slide. For
        // example, if slide 1 yields 3 lines, the first line of slide 2 gets index 4.
        int index = 0;
        foreach (var item in linesWithIds)
        {
            var docLine = item.Line;
            string eid = item.ElementId;

            token.ThrowIfCancellationRequested();
            index++;
            // ElementId holds the slide's ObjectId, so every match links to its slide rather than
            // to the shape that contains it.
            string? docUrl = GoogleUrls.Slide(docId!, eid);
            GoogleDocsSearcher.EmitMatches(matcher, docLine, index, filePath, docUrl, onMatch, scope);
        }
    }

    /// <summary>
    /// Maps the boolean to the same scope that SearchAsync builds when no scope is given.
    /// </summary>
    internal static List<(DocLine Line, string ElementId)> ExtractLines(Presentation pres, bool includeAuxParts)
        => ExtractLines(pres, SearchScope.FromFlags(true, true, true, false, includeAuxParts));

    /// <summary>スライドごとに本文・図形・表セル・代替テキスト・リンク・ノートの行を抽出する。</summary>
    internal static List<(DocLine Line, string ElementId)> ExtractLines(Presentation pres, SearchScope scope)
    {
        // Formats fmt with baseLoc, or uses the bare locale key when baseLoc is empty. This is how
        // slide-level links, which are collected with an empty location, get the plain link label.
        static string Wrap(string fmt, string bareKey, string baseLoc)
            => baseLoc.Length != 0 ? string.Format(fmt, baseLoc) : LocaleManager.Get(bareKey);

        var result = new List<(DocLine Line, string ElementId)>();
        if (pres.Slides == null) return result;

        string notesLoc = LocaleManager.Get("LocNotes");
        string tableFmt = LocaleManager.Get("LocTableCell");
        string linkFmt = LocaleManager.Get("LocLink");
        string occurrencesFmt = LocaleManager.Get("LocOccurrences");

        for (int i = 0; i < pres.Slides.Count; i++)
        {
            Page slide = pres.Slides[i];
            int slideNo = i + 1;
            string objectId = slide.ObjectId ?? string.Empty;
            // Marks where this slide's lines begin, so the hidden-slide pass at the end rewrites
            // only this slide's lines.
            int firstIndex = result.Count;
            bool skipped = slide.SlideProperties?.IsSkipped ?? false;
            // The counts are scoped to one slide. Repeats of the same URL at the same location and
            // part collapse into one line.
            var linkCounts = new Dictionary<(string BaseLoc, string Url, DocPartKind Part), int>();
            string shapeLoc = LocaleManager.Get("LocShape");

            // Splits the text into lines and drops blank or whitespace-only ones. Each kept line
            // becomes a DocLine with the 1-based slide number and the slide's object id. Empty
            // text adds nothing.
            void AddText(string text, string loc, DocPartKind part, SearchContentKind? contentKind = null)
            {
                if (text.Length == 0) return;
                foreach (string line in LineMatcher.SplitLines(text))
                {
                    if (line.Trim().Length == 0) continue;
                    result.Add((new DocLine(loc, slideNo, line, false, false, -1, part, -1, 0, 0, DocAnchorUnit.Slide, null, false, false, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None, false, false, null, contentKind, false, "", false, false, false), objectId));
                }
            }

            void AddLink(string? url, string baseLoc, DocPartKind part)
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                // The URL is trimmed, so copies that differ only by surrounding whitespace share a
                // key. For example, one URL on two shapes ends with a count of 2.
                var key = (baseLoc, url.Trim(), part);
                linkCounts[key] = linkCounts.TryGetValue(key, out int n) ? n + 1 : 1;
            }

            // Covers links on shapes, images and lines, and on each text run inside a shape,
            // recursing into groups. Table-cell links are gathered separately so that they keep a
            // cell location.
            void CollectLinks(IList<PageElement>? elements, string baseLoc, DocPartKind part)
            {
                if (elements == null) return;
                foreach (PageElement pe in elements)
                {
                    AddLink(pe.Shape?.ShapeProperties?.Link?.Url, baseLoc, part);
                    AddLink(pe.Image?.ImageProperties?.Link?.Url, baseLoc, part);
                    AddLink(pe.Line?.LineProperties?.Link?.Url, baseLoc, part);
                    if (pe.Shape?.Text?.TextElements != null)
                    {
                        foreach (TextElement te in pe.Shape.Text.TextElements)
                            AddLink(te.TextRun?.Style?.Link?.Url, baseLoc, part);
                    }
                    if (pe.ElementGroup?.Children != null)
                        CollectLinks(pe.ElementGroup.Children, baseLoc, part);
                }
            }

            // Text without a placeholder, such as text boxes and WordArt, counts only under
            // Shapes. Placeholder text counts under BodyText and is labelled with its placeholder
            // kind.
            CollectText(slide.PageElements, (text, placeholder) =>
            {
                if (placeholder == null)
                {
                    if (scope.Has(SearchContentKind.Shapes))
                        AddText(text, shapeLoc, DocPartKind.Body, SearchContentKind.Shapes);
                }
                else if (scope.Has(SearchContentKind.BodyText))
                {
                    AddText(text, DocTextExtractor.PlaceholderLabel(DocTextExtractor.GslidesPlaceholderOf(placeholder.Type)), DocPartKind.Body);
                }
            });

            if (scope.Has(SearchContentKind.BodyText))
            {
                // Each cell's location label is formatted from its 1-based row and column.
                CollectTableCells(slide.PageElements, (row, col, text) =>
                    AddText(text, string.Format(tableFmt, row, col), DocPartKind.Body));
            }

            if (scope.Has(SearchContentKind.AltText))
            {
                // Titles and descriptions from every element on the slide are joined into one
                // block under a single label. AddText then splits that block back into lines.
                var altText = new StringBuilder();
                CollectAltText(slide.PageElements, altText);
                AddText(altText.ToString(), LocaleManager.Get("LocAltTextNoLoc"), DocPartKind.Body, SearchContentKind.AltText);
            }

            if (scope.Has(SearchContentKind.LinkUrls))
            {
                // Slide-level links get an empty location, which Wrap turns into the plain link
                // label. Table-cell links get a row and column location.
                CollectLinks(slide.PageElements, string.Empty, DocPartKind.Body);
                CollectTableCellLinks(slide.PageElements, (row, col, url) =>
                    AddLink(url, string.Format(tableFmt, row, col), DocPartKind.Body));
            }

            if (scope.Has(SearchContentKind.SpeakerNotes))
            {
                // A missing notes page, or one without elements, is only logged at debug level,
                // and the slide's other lines are still kept.
                Page? notes = slide.SlideProperties?.NotesPage;
                if (notes == null)
                    AppLog.Debug("GoogleSlidesSearcher.ExtractLines/NotesPage", $"ノートページが取得できません（スライド {slideNo}）");
                else if (notes.PageElements == null)
                    AppLog.Debug("GoogleSlidesSearcher.ExtractLines/NotesPage", $"ノートページに要素がありません（スライド {slideNo}）");

                if (notes?.PageElements != null)
                {
                    var notesText = new StringBuilder();
                    // Boilerplate placeholders are filtered from the top-level notes elements
                    // only. The same builder is passed for both targets, so placeholder and free
                    // text merge into one notes block.
                    CollectText(notes.PageElements.Where(pe => !IsNotesNoise(pe)).ToList(), notesText, notesText);
                    AddText(notesText.ToString(), notesLoc, DocPartKind.Notes);
                    // Table cells on the notes page share the plain notes label, without row and
                    // column.
                    CollectTableCells(notes.PageElements, (row, col, text) =>
                        AddText(text, notesLoc, DocPartKind.Notes));
                    // Links in the notes are collected only when both speaker notes and link URLs
                    // are in scope.
                    if (scope.Has(SearchContentKind.LinkUrls))
                        CollectLinks(notes.PageElements, notesLoc, DocPartKind.Notes);
                }
            }

            // Link lines come after all other lines of the slide. A count above 1 appends the
            // occurrences suffix, so a URL used in two runs becomes one line whose suffix is
            // formatted with 2.
            foreach (var (key, count) in linkCounts)
            {
                string loc = Wrap(linkFmt, "LocLinkNoLoc", key.BaseLoc);
                if (count > 1)
                    loc += string.Format(occurrencesFmt, count);
                result.Add((new DocLine(loc, slideNo, key.Url, false, false, -1, key.Part, -1, 0, 0, DocAnchorUnit.Slide, null, false, false, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None, false, false, null, SearchContentKind.LinkUrls, false, "", false, false, false), objectId));
            }

            // Every line added for this slide, link lines included, is replaced by a copy with
            // OnHiddenSlide set. The with expression makes a new value, so the copy must be
            // written back into the list.
            if (skipped)
            {
                for (int j = firstIndex; j < result.Count; j++)
                {
                    DocLine line = result[j].Line;
                    line = line with { OnHiddenSlide = true };
                    result[j] = (line, result[j].ElementId);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Row and column come from the cell's Location and fall back to the loop position, then are
    /// made 1-based. For example, a null Location at r=0, c=2 gives (1, 3). Each run's link is
    /// reported separately, and duplicates are counted later in AddLink.
    /// </summary>
    private static void CollectTableCellLinks(IList<PageElement>? elements, Action<int, int, string> onLink)
    {
        if (elements == null) return;
        foreach (PageElement pe in elements)
        {
            if (pe.Table?.TableRows != null)
            {
                for (int r = 0; r < pe.Table.TableRows.Count; r++)
                {
                    IList<TableCell>? cells = pe.Table.TableRows[r].TableCells;
                    if (cells == null) continue;
                    for (int c = 0; c < cells.Count; c++)
                    {
                        TableCell cell = cells[c];
                        if (cell.Text?.TextElements == null) continue;
                        int row = (cell.Location?.RowIndex ?? r) + 1;
                        int col = (cell.Location?.ColumnIndex ?? c) + 1;
                        foreach (TextElement te in cell.Text.TextElements)
                        {
                            string? url = te.TextRun?.Style?.Link?.Url;
                            if (!string.IsNullOrEmpty(url))
                                onLink(row, col, url);
                        }
                    }
                }
            }
            if (pe.ElementGroup?.Children != null)
                CollectTableCellLinks(pe.ElementGroup.Children, onLink);
        }
    }

    /// <summary>
    /// Appends Title and then Description, each followed by a newline, going depth-first through
    /// groups.
    /// </summary>
    private static void CollectAltText(IList<PageElement>? elements, StringBuilder sb)
    {
        if (elements == null) return;
        foreach (PageElement pe in elements)
        {
            if (!string.IsNullOrEmpty(pe.Title))
            {
                sb.Append(pe.Title);
                sb.Append('\n');
            }
            if (!string.IsNullOrEmpty(pe.Description))
            {
                sb.Append(pe.Description);
                sb.Append('\n');
            }
            if (pe.ElementGroup?.Children != null)
                CollectAltText(pe.ElementGroup.Children, sb);
        }
    }

    /// <summary>
    /// Only shape placeholders are checked, so any other element is kept as notes content.
    /// </summary>
    private static bool IsNotesNoise(PageElement pe)
    {
        string? type = pe.Shape?.Placeholder?.Type;
        return type != null && NotesNoisePlaceholders.Contains(type);
    }

    /// <summary>
    /// Sends placeholder text to body and all other text to shapes, with a newline after each
    /// piece.
    /// </summary>
    private static void CollectText(IList<PageElement>? elements, StringBuilder body, StringBuilder shapes)
        => CollectText(elements, (text, placeholder) =>
            (placeholder != null ? body : shapes).Append(text).Append('\n'));

    /// <summary>
    /// Joins a shape's text runs in order. A shape that has text elements but no runs still reports
    /// an empty string, which AddText ignores. WordArt's rendered text is reported as text without
    /// a placeholder.
    /// </summary>
    private static void CollectText(IList<PageElement>? elements, Action<string, Placeholder?> add)
    {
        if (elements == null) return;
        foreach (PageElement pe in elements)
        {
            if (pe.Shape?.Text?.TextElements != null)
            {
                var sb = new StringBuilder();
                foreach (TextElement te in pe.Shape.Text.TextElements)
                {
                    if (te.TextRun?.Content != null)
                        sb.Append(te.TextRun.Content);
                }
                add(sb.ToString(), pe.Shape.Placeholder);
            }
            if (!string.IsNullOrEmpty(pe.WordArt?.RenderedText))
                add(pe.WordArt.RenderedText, null);
            if (pe.ElementGroup?.Children != null)
                CollectText(pe.ElementGroup.Children, add);
        }
    }

    /// <summary>
    /// Joins each cell's runs and skips cells that end up empty. Coordinates are 1-based and fall
    /// back to loop positions, as in CollectTableCellLinks.
    /// </summary>
    private static void CollectTableCells(IList<PageElement>? elements, Action<int, int, string> onCell)
    {
        if (elements == null) return;
        foreach (PageElement pe in elements)
        {
            if (pe.Table?.TableRows != null)
            {
                for (int r = 0; r < pe.Table.TableRows.Count; r++)
                {
                    IList<TableCell>? cells = pe.Table.TableRows[r].TableCells;
                    if (cells == null) continue;
                    for (int c = 0; c < cells.Count; c++)
                    {
                        TableCell cell = cells[c];
                        var sb = new StringBuilder();
                        if (cell.Text?.TextElements != null)
                        {
                            foreach (TextElement te in cell.Text.TextElements)
                            {
                                if (te.TextRun?.Content != null)
                                    sb.Append(te.TextRun.Content);
                            }
                        }
                        if (sb.Length != 0)
                        {
                            int row = (cell.Location?.RowIndex ?? r) + 1;
                            int col = (cell.Location?.ColumnIndex ?? c) + 1;
                            onCell(row, col, sb.ToString());
                        }
                    }
                }
            }
            // Recursing into groups finds tables nested inside element groups.
            if (pe.ElementGroup?.Children != null)
                CollectTableCells(pe.ElementGroup.Children, onCell);
        }
    }
}
