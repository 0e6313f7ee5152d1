/*
 * Searches one Google spreadsheet for a query and reports each hit through a callback. SearchAsync
 * first asks only for sheet sizes and estimates the total cells as the sum of rows times columns.
 * If that is over the limit, it reports the file through onSkipped and stops. Otherwise it fetches
 * grid data with a field mask from BuildFields, passes on the non-cell items found by
 * ExtractNonCellHits, and then walks every cell for values, formulas, validation, links, chips and
 * notes. The mask and the readers must agree: a field left out of BuildFields comes back null and
 * yields no hits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Sheets.v4; using Google.Apis.Sheets.v4.Data;
using Sylavo.Core.Models;

namespace Sylavo.Core;

/// <summary>
/// Holds no per-call state; the only shared member is the static service cache, which is used by
/// every search.
/// </summary>
public static class GoogleSheetsSearcher
{
    /// <summary>
    /// One static cache serves all searches; the lambda tells it how to build a SheetsService from
    /// the initializer it supplies.
    /// </summary>
    private static readonly GoogleServiceCache<SheetsService> Cache = new(init => new SheetsService(init));
    /// <summary>
    /// Every API call in this class gets its service here, passing the caller's credential to the
    /// cache.
    /// </summary>
    private static SheetsService Service(UserCredential cred) => Cache.Get(cred);

    /// <summary>
    /// 着色などのメタデータを省いた寸法だけの取得。値を含む全体取得の前に行数の積を見積もるための軽い問い合わせ。
    /// </summary>
    internal const string SizeFields =
        "sheets.properties(sheetId,title,gridProperties(rowCount,columnCount))";

    /// <summary>
    /// Google スプレッドシートを検索し、一致ごとに onMatch を呼ぶ。
    /// scope 指定時はスコープに含む項目（セル以外のシート名・グラフ・ピボット/スライサー/テーブル・条件付き書式・定義済み名前を含む）を検索する。
    /// </summary>
    public static async Task SearchAsync(
        UserCredential cred, string filePath, string query,
        bool exactMatch, bool caseSensitive, bool ignoreWidth, bool useRegex, Action<SearchResult> onMatch,
        CancellationToken token = default, bool unifyKana = false,
        bool searchFormulas = false,
        bool searchCells = true, bool searchNotes = true,
        SearchScope? scope = null,
        Action<string, string>? onSkipped = null)
    {
        // スコープ未指定時は種別別フラグから組み立てる
        scope ??= SearchScope.FromFlags(searchCells, true, searchNotes, searchFormulas, true);
        // 目に見える行・列だけに絞る場合の絞り込み
        onMatch = scope.HiddenFilter(onMatch);

        // A path from which no document id can be parsed ends the search silently, with no match
        // and no skip notice.
        var docId = GoogleAuth.ParseDocId(filePath);
        if (string.IsNullOrEmpty(docId)) return;

        // When the scope holds none of the kinds this searcher reads, no request is sent at all.
        if (!scope.HasAny(SearchContentKind.CellValue, SearchContentKind.Notes,
                            SearchContentKind.CellFormula, SearchContentKind.DataValidation, SearchContentKind.LinkUrls,
                            SearchContentKind.SmartChips, SearchContentKind.SheetNames, SearchContentKind.ChartText,
                            SearchContentKind.PivotSlicerTable, SearchContentKind.ConditionalFormat,
                            SearchContentKind.DefinedNames)) return;

        var service = Service(cred);
        // The matcher and the locator are built from the same six options, so a text the matcher
        // accepts can also be located. Cell values, formulas and notes go through emit; non-cell
        // hits and cell extras call the filtered onMatch directly.
        var matches = ExcelSearcher.CreateMatcher(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana);
        var emit = ExcelSearcher.WithOccurrences(onMatch, ExcelSearcher.CreateLocator(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana));

        // 値ダンプを引く前に大きさを測る
        var sizeReq = service.Spreadsheets.Get(docId);
        // Turning grid data off and using SizeFields keeps this first request to sheet properties
        // only.
        sizeReq.IncludeGridData = false;
        sizeReq.Fields = SizeFields;
        var meta = await sizeReq.ExecuteAsync(token);
        // Example: sheets of 1000×26 and 500×10 give 26000 + 5000 = 31000 estimated cells, whether
        // or not those cells hold data.
        var estimated = EstimateCellCount(meta);
        // The limit test is strictly greater-than, so an estimate equal to the limit is still
        // searched.
        if (ExceedsCellLimit(estimated))
        {
            AppLog.Info("GoogleSheetsSearcher.SizeLimit: " + filePath,
                $"セル数の見積もり {estimated:N0} が上限 {Limits.GSheetCellsMax:N0} を超えるため見送りました。");
            // The grid request below is never made for a skipped file; the caller gets only the
            // path and the reason key.
            onSkipped?.Invoke(filePath, "ScanSkipTooLarge");
            return;
        }

        // 選ばれた項目からフィールドマスクを組む
        var req = service.Spreadsheets.Get(docId);
        // This second request carries cell data, narrowed by the mask to the fields the scope
        // needs.
        req.IncludeGridData = true;
        req.Fields = BuildFields(scope);

        var ss = await req.ExecuteAsync(token);
        // With no sheets in the response nothing is reported, named ranges included.
        if (ss.Sheets == null) return;

        // シート名・グラフ・ピボット/スライサー・条件付き書式・名前付き範囲などセル以外の項目
        foreach (var hit in ExtractNonCellHits(ss, filePath, docId, matches, scope))
        {
            // ExtractNonCellHits is lazy, so its work happens inside this loop and cancellation is
            // checked between hits.
            token.ThrowIfCancellationRequested();
            onMatch(hit);
        }

        foreach (var sheet in ss.Sheets)
        {
            token.ThrowIfCancellationRequested();
            var sheetTitle = sheet.Properties?.Title;
            // Sheets without a title are skipped here just as in ExtractNonCellHits, so their
            // cells are never read.
            if (string.IsNullOrEmpty(sheetTitle)) continue;
            // A missing sheet id falls back to 0 for the cell URLs.
            var gid = sheet.Properties?.SheetId ?? 0;
            var sheetHidden = sheet.Properties?.Hidden ?? false;
            if (sheet.Data == null) continue;

            foreach (var gridData in sheet.Data)
            {
                if (gridData?.RowData == null) continue;
                // A grid block may start partway into the sheet. Adding startRow and startCol
                // turns the block-relative r and c into sheet positions, e.g. startRow 10 and r =
                // 2 give row index 12.
                var startRow = gridData.StartRow ?? 0;
                var startCol = gridData.StartColumn ?? 0;
                for (int r = 0; r < gridData.RowData.Count; r++)
                {
                    // Row metadata is indexed like RowData. A row past the end of the metadata
                    // counts as visible.
                    var hiddenRow = gridData.RowMetadata != null && r < gridData.RowMetadata.Count
                        && IsHiddenDimension(gridData.RowMetadata[r]);
                    // Cancellation is checked once per row, not per cell.
                    token.ThrowIfCancellationRequested();
                    var row = gridData.RowData[r];
                    if (row.Values == null) continue;
                    for (int c = 0; c < row.Values.Count; c++)
                    {
                        var cell = row.Values[c];
                        if (cell is null) continue;
                        // The reference is built from zero-based sheet indices and shared by every
                        // hit kind for this cell.
                        var a1 = ExcelSearcher.CellReference(startRow + r, startCol + c);
                        var hiddenCol = gridData.ColumnMetadata != null && c < gridData.ColumnMetadata.Count
                            && IsHiddenDimension(gridData.ColumnMetadata[c]);

                        // セル値。表示値と生の値の両方で照合する
                        if (scope.Has(SearchContentKind.CellValue))
                        {
                            // Both texts are tried, e.g. a number 0.5 shown as "50%" gives shown
                            // "0.5" and formatted "50%", so a query "50" hits through the
                            // formatted text.
                            var (shown, formatted, vtype) = Detail(cell);
                            // A cell whose two texts are both empty is never passed to the
                            // matcher.
                            if ((shown.Length > 0 || formatted.Length > 0) && (matches(shown) || matches(formatted)))
                            {
                                emit(new SearchResult(filePath, sheetTitle, a1,
                                    shown, HitKind.Cell,
                                    WebUrl: CellUrl(docId, gid, a1),
                                    FormattedValue: formatted, ValueType: vtype,
                                    HiddenSheet: sheetHidden, HiddenCell: hiddenRow || hiddenCol));
                            }
                        }

                        if (scope.Has(SearchContentKind.CellFormula))
                        {
                            // Formula text comes only from the user-entered value, which the mask
                            // requests only when CellFormula is in scope.
                            var fv = cell.UserEnteredValue?.FormulaValue ?? string.Empty;
                            if (fv.Length > 0 && matches(fv))
                            {
                                // The location is the formula marker form of a1, while a1 itself
                                // is passed separately so navigation still lands on the cell.
                                emit(new SearchResult(filePath, sheetTitle,
                                    ExcelSearcher.FormulaMarker(a1), fv,
                                    HitKind.Formula, a1,
                                    WebUrl: CellUrl(docId, gid, a1),
                                    FormattedValue: null, ValueType: CellValueType.String,
                                    HiddenSheet: sheetHidden, HiddenCell: hiddenRow || hiddenCol));
                            }
                        }

                        // 値規制の入力メッセージ・設定値/リンクURL/@スマートチップ
                        if (scope.HasAny(SearchContentKind.DataValidation, SearchContentKind.LinkUrls, SearchContentKind.SmartChips))
                            foreach (var sr in ExtractCellExtras(cell, filePath, docId, sheetTitle, gid, a1,
                                sheetHidden, hiddenRow || hiddenCol, matches, scope))
                                onMatch(sr);

                        // コメント
                        var noteSrc = scope.Has(SearchContentKind.Notes) ? cell.Note ?? string.Empty : string.Empty;
                        // Outside the Notes scope the note source is forced empty, so this one
                        // length check covers both scope and absence.
                        if (noteSrc.Length > 0 && matches(noteSrc))
                        {
                            // The location is the cell reference followed by a localized note
                            // label in parentheses.
                            emit(new SearchResult(filePath, sheetTitle,
                                a1 + "(" + LocaleManager.Get("CellNoteGoogle") + ")", noteSrc,
                                HitKind.Comment, a1,
                                WebUrl: CellUrl(docId, gid, a1),
                                HiddenSheet: sheetHidden, HiddenCell: hiddenRow || hiddenCol));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// sheets.get のシート一覧（<paramref name="ss"/>）からシート名・グラフ情報（表題/補助テキスト/代替テキスト・軸見出し）・
    /// スライサー名・テーブル名/列名・条件付き書式の値・保護範囲の説明・名前付き範囲を取り出す。
    /// <para>scope 指定時はスコープに含むキーの項目だけを返す。</para>
    /// </summary>
    internal static IEnumerable<SearchResult> ExtractNonCellHits(Spreadsheet ss, string filePath, string docId,
        ExcelSearcher.CellMatcher matches, SearchScope? scope = null)
    {
        // A null scope means every kind here, unlike ExtractCellExtras, whose null scope falls
        // back to SearchScope.Default.
        scope ??= SearchScope.All;
        if (ss.Sheets == null) yield break;
        // Named ranges sit at spreadsheet level, so this id map is how they find their sheet's
        // title and hidden flag; a repeated id keeps the last sheet.
        var sheetById = new Dictionary<int, Sheet>();
        foreach (var s in ss.Sheets)
            if (s.Properties?.SheetId is int sid) sheetById[sid] = s;

        foreach (var sheet in ss.Sheets)
        {
            var title = sheet.Properties?.Title ?? string.Empty;
            // An untitled sheet is skipped with all its charts, slicers, tables, formats and
            // protected ranges.
            if (title.Length == 0) continue;
            var gid = sheet.Properties?.SheetId ?? 0;
            var hidden = sheet.Properties?.Hidden ?? false;

            // A sheet-name hit carries a bare marker rather than a cell and links to the sheet
            // itself.
            if (scope.Has(SearchContentKind.SheetNames) && matches(title))
                yield return new SearchResult(filePath, title, Marker("CellSheetName"), title,
                    HitKind.SheetName, WebUrl: GoogleUrls.Sheet(docId, gid), HiddenSheet: hidden);

            if (scope.Has(SearchContentKind.ChartText) && sheet.Charts != null)
                foreach (var ch in sheet.Charts)
                {
                    if (ch?.Spec == null) continue;
                    // Charts are placed by their overlay anchor cell. Without one, at is null,
                    // NavCell is empty and the URL falls back to the sheet.
                    var at = CoordTopLeft(ch.Position?.OverlayPosition?.AnchorCell);
                    // Each title, subtitle, alt text and axis title is matched on its own, so one
                    // chart can yield several hits.
                    foreach (var text in ChartTexts(ch.Spec))
                        if (matches(text))
                            yield return new SearchResult(filePath, title, RangeMarker(at, "CellChart"), text,
                                HitKind.Cell, NavCell: at ?? string.Empty,
                                WebUrl: CoordUrl(docId, gid, ch.Position?.OverlayPosition?.AnchorCell) ?? GoogleUrls.Sheet(docId, gid), HiddenSheet: hidden);
                }

            // Slicer titles are searched under the same PivotSlicerTable kind as tables.
            if (scope.Has(SearchContentKind.PivotSlicerTable) && sheet.Slicers != null)
                foreach (var sl in sheet.Slicers)
                {
                    var name = sl?.Spec?.Title ?? string.Empty;
                    if (name.Length == 0 || !matches(name)) continue;
                    var at = CoordTopLeft(sl?.Position?.OverlayPosition?.AnchorCell);
                    yield return new SearchResult(filePath, title, RangeMarker(at, "CellSlicer"), name,
                        HitKind.Cell, NavCell: at ?? string.Empty,
                        WebUrl: CoordUrl(docId, gid, sl?.Position?.OverlayPosition?.AnchorCell) ?? GoogleUrls.Sheet(docId, gid), HiddenSheet: hidden);
                }

            // テーブルの名前・列名
            if (scope.Has(SearchContentKind.PivotSlicerTable) && sheet.Tables != null)
                foreach (var tb in sheet.Tables)
                {
                    if (tb is null) continue;
                    // The top-left cell is used for navigation and the URL; the A1 range goes into
                    // the marker text.
                    var at = RangeTopLeft(tb.Range);
                    var ranges = ExcelSearcher.RangeList(new[] { RangeA1(tb.Range) });
                    var names = new List<string>();
                    if (!string.IsNullOrEmpty(tb.Name)) names.Add(tb.Name);
                    if (tb.ColumnProperties != null)
                        foreach (var cp in tb.ColumnProperties)
                            if (!string.IsNullOrEmpty(cp?.ColumnName)) names.Add(cp.ColumnName);
                    // The table name is tried first, then each column name. Every matching name
                    // gives its own hit with the same location.
                    foreach (var name in names)
                        if (matches(name))
                            yield return new SearchResult(filePath, title, RangeMarker(ranges, "CellTable"), name,
                                HitKind.Cell, NavCell: at ?? string.Empty,
                                WebUrl: RangeUrl(docId, gid, tb.Range) ?? GoogleUrls.Sheet(docId, gid), HiddenSheet: hidden);
                }

            if (scope.Has(SearchContentKind.ConditionalFormat) && sheet.ConditionalFormats != null)
                foreach (var rule in sheet.ConditionalFormats)
                {
                    // Only rules with boolean-condition values are searched; a rule without
                    // BooleanRule or condition values is skipped.
                    var values = rule?.BooleanRule?.Condition?.Values;
                    if (values == null) continue;
                    // A rule may cover several ranges. All of them are listed in the marker, but
                    // navigation and the URL use only the first.
                    var first = rule!.Ranges?.FirstOrDefault();
                    var at = RangeTopLeft(first);
                    var ranges = RangeListOf(rule.Ranges);
                    foreach (var cv in values)
                    {
                        var text = cv?.UserEnteredValue ?? string.Empty;
                        if (text.Length == 0 || !matches(text)) continue;
                        yield return new SearchResult(filePath, title, RangeMarker(ranges, "CellCondFormat"), text,
                            HitKind.Cell, NavCell: at ?? string.Empty,
                            WebUrl: RangeUrl(docId, gid, first) ?? GoogleUrls.Sheet(docId, gid), HiddenSheet: hidden);
                    }
                }

            // 保護範囲Description
            if (scope.Has(SearchContentKind.DefinedNames) && sheet.ProtectedRanges != null)
                foreach (var pr in sheet.ProtectedRanges)
                {
                    // Protected-range descriptions are searched under the DefinedNames kind, not a
                    // kind of their own.
                    var desc = pr?.Description ?? string.Empty;
                    if (desc.Length == 0 || !matches(desc)) continue;
                    var at = RangeTopLeft(pr!.Range);
                    yield return new SearchResult(filePath, title,
                        RangeMarker(ExcelSearcher.RangeList(new[] { RangeA1(pr.Range) }), "CellProtectedRange"),
                        desc, HitKind.Cell, NavCell: at ?? string.Empty,
                        WebUrl: RangeUrl(docId, gid, pr.Range) ?? GoogleUrls.Sheet(docId, gid), HiddenSheet: hidden);
                }
        }

        if (scope.Has(SearchContentKind.DefinedNames) && ss.NamedRanges != null)
            foreach (var nr in ss.NamedRanges)
            {
                var name = nr?.Name ?? string.Empty;
                if (name.Length == 0 || !matches(name)) continue;
                // No range gives a null sheet id, while a range with no sheet id reads as 0.
                int? nSheetId = nr!.Range != null ? nr.Range.SheetId ?? 0 : (int?)null;
                // An id not found among the sheets leaves s null, so the hit gets an empty sheet
                // title and is not marked hidden.
                Sheet? s = nSheetId.HasValue && sheetById.TryGetValue(nSheetId.Value, out var ss0) ? ss0 : null;
                var at = RangeTopLeft(nr.Range);
                // Without a range, the URL falls back to the spreadsheet as a whole rather than to
                // a sheet.
                yield return new SearchResult(filePath, s?.Properties?.Title ?? string.Empty,
                    RangeMarker(ExcelSearcher.RangeList(new[] { RangeA1(nr.Range) }), "CellNamedRange"), name,
                    HitKind.Cell, NavCell: at ?? string.Empty,
                    WebUrl: RangeUrl(docId, nSheetId ?? 0, nr.Range) ?? GoogleUrls.Spreadsheet(docId), HiddenSheet: s?.Properties?.Hidden ?? false);
            }
    }

    private static string Marker(string localeKey) => ExcelSearcher.BareMarker(localeKey);
    /// <summary>
    /// Only a null range gives null; missing start indices read as 0.
    /// </summary>
    private static string? RangeTopLeft(GridRange? range) => range != null
        ? ExcelSearcher.CellReference(range.StartRowIndex ?? 0, range.StartColumnIndex ?? 0) : null;
    /// <summary>
    /// End indices are exclusive. Example: start row 1, column 0 and end row 4, column 2 give
    /// CellReference(1,0) + ":" + CellReference(3,1). The masks from BuildFields request only start
    /// indices, so ranges read from SearchAsync responses come out as their top-left cell.
    /// </summary>
    private static string? RangeA1(GridRange? range)
    {
        if (range == null) return null;
        var r1 = range.StartRowIndex ?? 0;
        var c1 = range.StartColumnIndex ?? 0;
        var rN = range.EndRowIndex ?? 0;
        var cN = range.EndColumnIndex ?? 0;
        // A1記法（終端排他）。1セルならセル単独表記
        return (rN > r1 && cN > c1)
            ? ExcelSearcher.CellReference(r1, c1) + ":" + ExcelSearcher.CellReference(rN - 1, cN - 1)
            : ExcelSearcher.CellReference(r1, c1);
    }
    /// <summary>
    /// A null range collection yields an empty string; otherwise each range is turned to A1 and
    /// joined by ExcelSearcher.RangeList.
    /// </summary>
    private static string RangeListOf(IEnumerable<GridRange?>? ranges) =>
        ranges != null ? ExcelSearcher.RangeList(ranges.Select(RangeA1)) : string.Empty;
    /// <summary>
    /// The range's own sheet id wins over fallbackGid. A null range gives null so that callers can
    /// fall back to a sheet URL.
    /// </summary>
    private static string? RangeUrl(string docId, int fallbackGid, GridRange? range)
    {
        var at = RangeTopLeft(range);
        return at != null ? CellUrl(docId, range!.SheetId ?? fallbackGid, at) : null;
    }

    /// <summary>
    /// 1セルの値規制（dataValidation）とリンク（hyperlink・run単位のリンク）と@スマートチップを取り出す。
    /// <paramref name="scope"/> 指定時はスコープ内キーの項目だけを返す。
    /// </summary>
    internal static IEnumerable<SearchResult> ExtractCellExtras(CellData cell, string filePath, string docId,
        string sheetTitle, int gid, string a1, bool sheetHidden, bool cellHidden,
        ExcelSearcher.CellMatcher matches, SearchScope? scope = null)
    {
        // A null scope falls back to SearchScope.Default here.
        scope ??= SearchScope.Default;

        // The input message and each condition value are matched separately, and each match is
        // reported with a count of 1.
        if (scope.Has(SearchContentKind.DataValidation))
            if (cell.DataValidation is { } dv)
            {
                // 入力メッセージに加えて設定値も検索対象にする
                if (!string.IsNullOrEmpty(dv.InputMessage) && matches(dv.InputMessage))
                    yield return Ctx("CellValidation", dv.InputMessage, 1);
                if (dv.Condition?.Values is { } cvs)
                    foreach (var v in cvs)
                    {
                        var text = v?.UserEnteredValue ?? string.Empty;
                        if (text.Length > 0 && matches(text)) yield return Ctx("CellValidation", text, 1);
                    }
            }

        if (scope.Has(SearchContentKind.LinkUrls))
        {
            // 同じURLを複数runに持つことがあるため、URL単位に集約して登場回数を付ける
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            // The cell-level hyperlink is tracked before any run links, so it decides where its
            // URL comes in the order.
            Track(cell.Hyperlink);
            if (cell.TextFormatRuns != null)
                foreach (var run in cell.TextFormatRuns)
                    Track(run?.Format?.Link?.Uri);
            foreach (var url in order)
                if (matches(url)) yield return Ctx("CellHyperlink", url, counts[url]);

            // Null or empty URIs are ignored, so a cell without links yields no entries.
            void Track(string? uri)
            {
                if (string.IsNullOrEmpty(uri)) return;
                if (!counts.ContainsKey(uri)) order.Add(uri);
                counts[uri] = counts.TryGetValue(uri, out var c) ? c + 1 : 1;
            }
        }

        // For each chip, the person email and the rich-link URI are each matched on their own, and
        // empty values are skipped.
        if (scope.Has(SearchContentKind.SmartChips) && cell.ChipRuns != null)
            foreach (var run in cell.ChipRuns)
            {
                var chip = run?.Chip;
                if (chip == null) continue;
                foreach (var text in new[] { chip.PersonProperties?.Email, chip.RichLinkProperties?.Uri })
                    if (!string.IsNullOrEmpty(text) && matches(text))
                        yield return Ctx("CellChip", text, 1);
            }

        // The location is a1 plus a kind marker, with a localized occurrence count added only when
        // the count is above 1.
        SearchResult Ctx(string kindKey, string text, int count = 1) => new(
            filePath, sheetTitle, a1 + ExcelSearcher.KindMarker(kindKey)
                + (count > 1 ? string.Format(LocaleManager.Get("LocOccurrences"), count) : string.Empty),
            text, HitKind.Cell, NavCell: a1,
            WebUrl: CellUrl(docId, gid, a1),
            HiddenSheet: sheetHidden, HiddenCell: cellHidden);
    }

    /// <summary>グラフ項目から検索対象文字列を取り出す（空は除外）</summary>
    private static IEnumerable<string> ChartTexts(ChartSpec spec)
    {
        // Texts are trimmed before matching, and whitespace-only values are dropped.
        foreach (var t in new[] { spec.Title, spec.Subtitle, spec.AltText })
            if (!string.IsNullOrWhiteSpace(t)) yield return t!.Trim();
        // Axis titles are read only from basic charts.
        if (spec.BasicChart?.Axis != null)
            foreach (var ax in spec.BasicChart.Axis)
                if (!string.IsNullOrWhiteSpace(ax?.Title)) yield return ax!.Title!.Trim();
    }

    /// <summary>
    /// A null coordinate gives null; missing row or column indices read as 0.
    /// </summary>
    private static string? CoordTopLeft(GridCoordinate? at) => at != null
        ? ExcelSearcher.CellReference(at.RowIndex ?? 0, at.ColumnIndex ?? 0) : null;
    // 所属シートは anchorCell.sheetId を優先する
    private static string? CoordUrl(string docId, int fallbackGid, GridCoordinate? at)
    {
        // The anchor's own sheet id is used when present, otherwise the sheet being scanned.
        var a1 = CoordTopLeft(at);
        return a1 != null ? CellUrl(docId, at!.SheetId ?? fallbackGid, a1) : null;
    }
    private static string RangeMarker(string? rangeList, string kindKey) =>
        ExcelSearcher.RangeMarker(rangeList, kindKey);

    /// <summary>見える行・列だけに絞る条件用：行/列の非表示判定</summary>
    private static bool IsHiddenDimension(DimensionProperties? dim) =>
        dim != null && ((dim.HiddenByUser ?? false) || (dim.HiddenByFilter ?? false));

    /// <summary>
    /// セルから取り出す値。1つ目は有効値の文字列、2つ目は書式付きの表示値（なければ1つ目と同じ）、3つ目は値の型。
    /// </summary>
    internal static (string Shown, string Formatted, CellValueType Type) Detail(CellData cell)
    {
        // A missing formatted value becomes an empty string so that the length checks below work.
        var formatted = cell.FormattedValue ?? string.Empty;
        var ev = cell.EffectiveValue;
        // Without an effective value both texts are the formatted value and the type is String.
        if (ev == null) return (formatted, formatted, CellValueType.String);

        // Booleans become "True" or "False", and the formatted text is used for the second slot
        // when there is one.
        if (ev.BoolValue.HasValue)
        {
            var s = ev.BoolValue.Value ? "True" : "False";
            return (s, formatted.Length > 0 ? formatted : s, CellValueType.Boolean);
        }

        // Numbers are printed in the invariant culture, so the raw text does not change with the
        // machine locale.
        if (ev.NumberValue.HasValue)
        {
            var num = ev.NumberValue.Value;
            // 日付・時刻の書式ならOA日付として変換する
            var numberType = cell.EffectiveFormat?.NumberFormat?.Type ?? string.Empty;
            string converted;
            // A number under a DATE, TIME or DATE_TIME format is read as an OLE Automation date.
            // If FromOADate throws for an out-of-range value, the plain number is used and
            // numberType is cleared so the type is reported as Number.
            if (numberType is "DATE" or "TIME" or "DATE_TIME")
            {
                try { converted = DateTime.FromOADate(num).ToString(CultureInfo.InvariantCulture); }
                catch (ArgumentException) { converted = num.ToString(CultureInfo.InvariantCulture); numberType = ""; }
            }
            else converted = num.ToString(CultureInfo.InvariantCulture);
            return (converted, formatted.Length > 0 ? formatted : converted,
                numberType is "DATE" or "TIME" or "DATE_TIME" ? CellValueType.Date : CellValueType.Number);
        }

        // A string value is used as is; when there is none, the formatted text stands in.
        var str = ev.StringValue ?? formatted;
        return (str, formatted.Length > 0 ? formatted : str, CellValueType.String);
    }

    /// <summary>セルへのリンクURL</summary>
    private static string? CellUrl(string docId, int gid, string a1) =>
        GoogleUrls.SheetCell(docId, gid, a1);

    /// <summary>
    /// 種別別フラグ（searchCells=セル値・値規制・リンク・スマートチップ, searchNotes=コメント, searchFormulas=数式）から sheets.get のフィールドマスクを組み立てる。
    /// </summary>
    internal static string BuildFields(bool searchCells, bool searchNotes, bool searchFormulas) =>
        BuildFields(SearchScope.None
            .With(SearchContentKind.CellValue, searchCells)
            .With(SearchContentKind.DataValidation, searchCells)
            .With(SearchContentKind.LinkUrls, searchCells)
            .With(SearchContentKind.SmartChips, searchCells)
            .With(SearchContentKind.Notes, searchNotes)
            .With(SearchContentKind.CellFormula, searchFormulas));

    /// <summary>対象スコープからフィールドマスクを組み立てる</summary>
    internal static string BuildFields(SearchScope scope)
    {
        // Only the per-cell fields the scope needs are requested, which keeps the response small.
        var cellFields = new List<string>();
        if (scope.Has(SearchContentKind.Notes)) cellFields.Add("note");
        // Detail's date branch needs numberFormat.type, so it is requested together with the value
        // fields.
        if (scope.Has(SearchContentKind.CellValue))
            cellFields.AddRange(new[] { "formattedValue", "effectiveValue", "effectiveFormat.numberFormat.type" });
        if (scope.Has(SearchContentKind.DataValidation)) cellFields.Add("dataValidation(inputMessage,condition.values.userEnteredValue)");
        if (scope.Has(SearchContentKind.LinkUrls)) cellFields.AddRange(new[] { "hyperlink", "textFormatRuns.format.link.uri" });
        if (scope.Has(SearchContentKind.SmartChips)) cellFields.Add("chipRuns.chip(personProperties.email,richLinkProperties.uri)");
        if (scope.Has(SearchContentKind.CellFormula)) cellFields.Add("userEnteredValue.formulaValue");

        // The sheet properties and the non-cell parts are requested for every scope; filtering by
        // kind happens later in ExtractNonCellHits.
        return "sheets.properties(title,sheetId,hidden),"
             + "namedRanges(name,range(sheetId,startRowIndex,startColumnIndex)),"
             + "sheets.protectedRanges(description,range(sheetId,startRowIndex,startColumnIndex)),"
             + "sheets.charts(position.overlayPosition.anchorCell(sheetId,rowIndex,columnIndex),spec(title,subtitle,altText,basicChart.axis(title))),"
             + "sheets.slicers(position.overlayPosition.anchorCell(sheetId,rowIndex,columnIndex),spec.title),"
             + "sheets.tables(name,range(sheetId,startRowIndex,startColumnIndex),columnProperties(columnName)),"
             + "sheets.conditionalFormats(ranges(sheetId,startRowIndex,startColumnIndex),booleanRule.condition.values.userEnteredValue),"
             + "sheets.data(startRow,startColumn,rowMetadata(hiddenByUser,hiddenByFilter),columnMetadata(hiddenByUser,hiddenByFilter),"
             + "rowData.values(" + string.Join(",", cellFields) + "))";
    }

    /// <summary>
    /// 取得前の大きさの見積もり（全シートの 行数×列数 の和）。
    /// </summary>
    internal static long EstimateCellCount(Spreadsheet? meta)
    {
        // A null response or one with no sheets is estimated at 0 cells and so is never skipped.
        if (meta?.Sheets == null) return 0;
        long total = 0;
        foreach (var s in meta.Sheets)
        {
            var gp = s?.Properties?.GridProperties;
            if (gp == null) continue;
            // Negative counts are clamped to 0, and the product is taken in long so that a large
            // sheet cannot overflow an int.
            total += (long)Math.Max(0, gp.RowCount ?? 0) * Math.Max(0, gp.ColumnCount ?? 0);
        }
        return total;
    }

    /// <summary>
    /// Only an estimate strictly above Limits.GSheetCellsMax counts as too large.
    /// </summary>
    internal static bool ExceedsCellLimit(long cells) => cells > Limits.GSheetCellsMax;
}
