/*
 * Searches .xlsx, .xlsm and .xls workbooks opened through NPOI and emits each match through the
 * shared Context. SearchWorkbook first handles the workbook-wide parts: document properties,
 * defined names and, for XSSF only, external links. It then visits each sheet in order and calls
 * one helper per enabled content kind: cells, comments, header and footer, validation, conditional
 * formatting, drawings, tables, pivots and slicers. Every helper receives the sheet's hidden flag,
 * and cell-level helpers add their own row or column hidden state. CellText, which turns a cell
 * into raw and displayed text, is shared with row extraction.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Sylavo.Core.Models;

namespace Sylavo.Core;

public static partial class ExcelSearcher
{
    // Header/footer codes: &"font,style", &12 (size), and one-letter codes such as &P, &L, &B.
    private static readonly Regex HeaderFooterCodes = new("&\"[^\"]*\"|&\\d+|&[A-Za-z&]", RegexOptions.CultureInvariant);

    /// <summary>.xlsx/.xlsm/.xls を NPOI で読んで検索する。</summary>
    private static void SearchWorkbook(Stream stream, Context ctx)
    {
        // One DataFormatter in the current culture is shared by all cells, so displayed numbers
        // follow the user's locale.
        using var wb = WorkbookFactory.Create(stream, true);
        var formatter = new DataFormatter(CultureInfo.CurrentCulture);

        if (ctx.Has(SearchContentKind.DocProperties))
            SearchDocProperties(wb, ctx);
        if (ctx.Has(SearchContentKind.DefinedNames))
            SearchDefinedNames(wb, ctx);
        // External links are read only from XSSF workbooks; for .xls this kind produces no hits.
        if (ctx.Has(SearchContentKind.ExternalLinks) && wb is XSSFWorkbook linked)
            foreach (var link in linked.ExternalLinksTable)
            {
                var target = link.LinkedFileName;
                if (ctx.Hit(target))
                    ctx.Emit(new SearchResult(ctx.FilePath, string.Empty, BareMarker("CellExternalLink"), target, HitKind.ExternalLink));
            }

        for (int i = 0; i < wb.NumberOfSheets; i++)
        {
            ctx.Token.ThrowIfCancellationRequested();
            var sheet = wb.GetSheetAt(i);
            // Both hidden and very hidden sheets count as hidden.
            bool hidden = wb.IsSheetHidden(i) || wb.IsSheetVeryHidden(i);
            string name = sheet.SheetName;

            if (ctx.Has(SearchContentKind.SheetNames) && ctx.Hit(name))
                ctx.Emit(new SearchResult(ctx.FilePath, name, BareMarker("CellSheetName"), name, HitKind.SheetName,
                    HiddenSheet: hidden));

            SearchCells(sheet, name, hidden, formatter, ctx);
            if (ctx.HasAny(SearchContentKind.Notes, SearchContentKind.Comments, SearchContentKind.CommentAuthor))
                SearchComments(sheet, name, hidden, ctx);
            if (ctx.Has(SearchContentKind.PrintHeaderFooter))
                SearchHeaderFooter(sheet, name, hidden, ctx);
            if (ctx.Has(SearchContentKind.DataValidation))
                SearchDataValidations(sheet, name, hidden, ctx);
            if (ctx.Has(SearchContentKind.ConditionalFormat))
                SearchConditionalFormats(sheet, name, hidden, ctx);
            if (ctx.Has(SearchContentKind.Shapes) || ctx.Has(SearchContentKind.ChartText))
                SearchDrawing(sheet, name, hidden, ctx);
            // Tables, pivots and slicers are read only from XSSF sheets.
            if (sheet is XSSFSheet xs && ctx.HasAny(SearchContentKind.PivotSlicerTable, SearchContentKind.TableCalcColumn))
                SearchTables(xs, name, hidden, ctx);
            if (sheet is XSSFSheet ps && ctx.Has(SearchContentKind.PivotSlicerTable))
            {
                SearchPivots(ps, name, hidden, ctx);
                SearchSlicers(ps, name, hidden, ctx);
            }
        }
    }

    /// <summary>セル値・数式・リンクを走査する。</summary>
    private static void SearchCells(ISheet sheet, string sheetName, bool hiddenSheet, DataFormatter formatter, Context ctx)
    {
        bool values = ctx.Has(SearchContentKind.CellValue);
        bool formulas = ctx.Has(SearchContentKind.CellFormula);
        bool links = ctx.Has(SearchContentKind.LinkUrls);
        if (!values && !formulas && !links) return;

        // GetRow returns null for rows that have no record, and those are skipped.
        for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
        {
            ctx.Token.ThrowIfCancellationRequested();
            var row = sheet.GetRow(r);
            if (row == null) continue;
            foreach (var cell in row.Cells)
            {
                var a1 = CellReference(r, cell.ColumnIndex);
                // A cell counts as hidden when its row has zero height or its column is hidden.
                bool hiddenCell = row.ZeroHeight || sheet.IsColumnHidden(cell.ColumnIndex);

                if (values)
                {
                    var (raw, shown, type) = CellText(cell, formatter);
                    // A match on either the raw or the displayed text yields one hit. The hit text
                    // is always the raw value, with the displayed one alongside.
                    if (ctx.Hit(raw) || (shown != null && ctx.Hit(shown)))
                        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, a1, raw, HitKind.Cell, a1,
                            FormattedValue: shown, ValueType: type, HiddenSheet: hiddenSheet, HiddenCell: hiddenCell));
                }
                if (formulas && cell.CellType == CellType.Formula)
                {
                    // NPOI's formula text has no leading '=', so one is added to match what a user
                    // types and sees.
                    var formula = "=" + cell.CellFormula;
                    if (ctx.Hit(formula))
                        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, FormulaMarker(a1), formula, HitKind.Formula, a1,
                            HiddenSheet: hiddenSheet, HiddenCell: hiddenCell));
                }
                if (links && cell.Hyperlink?.Address is { Length: > 0 } url && ctx.Hit(url))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheetName, a1 + KindMarker("CellHyperlink"), url, HitKind.Cell, a1,
                        HiddenSheet: hiddenSheet, HiddenCell: hiddenCell));
            }
        }
    }

    /// <summary>
    /// セルの値を文字列にする。1 つ目は値そのもの、2 つ目は表示形式を当てた文字列（値と同じなら null）、3 つ目は型。
    /// 数式セルは最後に計算された値を使う。
    /// </summary>
    internal static (string Raw, string? Shown, CellValueType Type) CellText(ICell cell, DataFormatter formatter)
    {
        // A formula cell is classified by its cached result, so "=1+1" is a Number and its last
        // computed value is searched.
        var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
        switch (type)
        {
            case CellType.String:
                return (cell.RichStringCellValue?.String ?? string.Empty, null, CellValueType.String);
            case CellType.Boolean:
                return (cell.BooleanCellValue ? "TRUE" : "FALSE", null, CellValueType.Boolean);
            case CellType.Error:
                return (FormulaError.ForInt(cell.ErrorCellValue).String, null, CellValueType.String);
            case CellType.Numeric:
                double v = cell.NumericCellValue;
                // The raw text uses the invariant culture, so 1234.5 always reads "1234.5"
                // whatever the locale.
                var raw = v.ToString(CultureInfo.InvariantCulture);
                short index = cell.CellStyle?.DataFormat ?? 0;
                string code = cell.CellStyle?.GetDataFormatString() ?? "General";
                // Date-formatted numbers in the valid date range return the formatted date as the
                // raw text with no separate display. ExcelDateFormat is tried first, then NPOI's
                // formatter.
                if (DateUtil.IsADateFormat(index, code) && DateUtil.IsValidExcelDate(v))
                {
                    string date = ExcelDateFormat.TryFormat(v, code, CultureInfo.CurrentCulture, out var s)
                        ? s : formatter.FormatRawCellContents(v, index, code);
                    return (date, null, CellValueType.Date);
                }
                string shown;
                // If formatting throws, the raw text is used. Example: 0.5 styled "0%" gives raw
                // "0.5" and shown "50%", while a General 3 gives shown equal to raw, so null.
                try { shown = formatter.FormatRawCellContents(v, index, code); }
                catch (Exception) { shown = raw; }
                return (raw, shown == raw ? null : shown, CellValueType.Number);
            default:
                return (string.Empty, null, CellValueType.String);
        }
    }

    /// <summary>コメント（メモ）の本文と作成者。</summary>
    private static void SearchComments(ISheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        bool body = ctx.HasAny(SearchContentKind.Notes, SearchContentKind.Comments);
        bool author = ctx.Has(SearchContentKind.CommentAuthor);
        foreach (var pair in sheet.GetCellComments())
        {
            ctx.Token.ThrowIfCancellationRequested();
            var comment = pair.Value;
            var a1 = CellReference(pair.Key.Row, pair.Key.Column);
            // A comment on a row that has no row record is hidden only if its column is hidden.
            bool hiddenCell = (sheet.GetRow(pair.Key.Row)?.ZeroHeight ?? false) || sheet.IsColumnHidden(pair.Key.Column);
            var text = comment.String?.String ?? string.Empty;
            if (body && ctx.Hit(text))
                ctx.Emit(new SearchResult(ctx.FilePath, sheetName, a1 + KindMarker("CellComment"), text, HitKind.Comment, a1,
                    HiddenSheet: hiddenSheet, HiddenCell: hiddenCell));
            if (author && ctx.Hit(comment.Author))
                ctx.Emit(new SearchResult(ctx.FilePath, sheetName, a1 + KindMarker("CellCommentAuthor"), comment.Author,
                    HitKind.Comment, a1, HiddenSheet: hiddenSheet, HiddenCell: hiddenCell));
        }
    }

    /// <summary>印刷用のヘッダー・フッター（左・中央・右）。</summary>
    private static void SearchHeaderFooter(ISheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        // Header and footer are each split into left, center and right sections, and each section
        // is matched separately.
        foreach (var (part, key) in new (IHeaderFooter? Part, string Key)[] { (sheet.Header, "CellHeader"), (sheet.Footer, "CellFooter") })
        {
            if (part == null) continue;
            foreach (var section in new[] { part.Left, part.Center, part.Right })
            {
                // Formatting codes are stripped before matching, so the search sees only the
                // visible text.
                var text = HeaderFooterCodes.Replace(section ?? string.Empty, string.Empty).Trim();
                if (ctx.Hit(text))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheetName, BareMarker(key), text, HitKind.HeaderFooter,
                        HiddenSheet: hiddenSheet));
            }
        }
    }

    /// <summary>入力規則のメッセージ・エラー文・リスト値・数式。</summary>
    private static void SearchDataValidations(ISheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        foreach (var dv in sheet.GetDataValidations())
        {
            // All regions are listed in the label, and navigation goes to the top-left cell of the
            // first one.
            var regions = dv.Regions?.CellRangeAddresses ?? Array.Empty<CellRangeAddress>();
            var label = RangeMarker(RangeList(regions.Select(RangeText)), "CellValidation");
            var nav = regions.Length > 0 ? CellReference(regions[0].FirstRow, regions[0].FirstColumn) : string.Empty;
            var texts = new List<string?> { dv.PromptBoxTitle, dv.PromptBoxText, dv.ErrorBoxTitle, dv.ErrorBoxText };
            var constraint = dv.ValidationConstraint;
            // An explicit list replaces the formulas. Otherwise Formula1 and Formula2 are
            // searched, and Distinct collapses duplicate or repeated null entries.
            if (constraint?.ExplicitListValues is { } list) texts.AddRange(list);
            else texts.AddRange(new[] { constraint?.Formula1, constraint?.Formula2 });
            foreach (var text in texts.Distinct())
                if (ctx.Hit(text))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheetName, label, text!, HitKind.DataValidation, nav,
                        HiddenSheet: hiddenSheet));
        }
    }

    /// <summary>条件付き書式の条件式・比較値。</summary>
    private static void SearchConditionalFormats(ISheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        var cf = sheet.SheetConditionalFormatting;
        // Each conditional formatting covers a set of ranges, labelled and navigated like
        // validation regions. Each of its rules contributes both formulas.
        for (int i = 0; i < cf.NumConditionalFormattings; i++)
        {
            var formatting = cf.GetConditionalFormattingAt(i);
            var ranges = formatting.GetFormattingRanges();
            var label = RangeMarker(RangeList(ranges.Select(RangeText)), "CellCondFormat");
            var nav = ranges.Length > 0 ? CellReference(ranges[0].FirstRow, ranges[0].FirstColumn) : string.Empty;
            for (int j = 0; j < formatting.NumberOfRules; j++)
            {
                var rule = formatting.GetRule(j);
                foreach (var text in new[] { rule.Formula1, rule.Formula2 })
                    if (ctx.Hit(text))
                        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, label, text, HitKind.CondFormat, nav,
                            HiddenSheet: hiddenSheet));
            }
        }
    }

    /// <summary>定義された名前（名前そのものと参照先）。印刷範囲などの組み込み名は除く。</summary>
    private static void SearchDefinedNames(IWorkbook wb, Context ctx)
    {
        foreach (var name in wb.GetAllNames())
        {
            var text = name.NameName ?? string.Empty;
            // Built-in names prefixed "_xlnm.", such as print areas, and function names are
            // skipped, as are unnamed entries.
            if (text.Length == 0 || text.StartsWith("_xlnm.", StringComparison.Ordinal) || name.IsFunctionName) continue;
            var refersTo = name.RefersToFormula ?? string.Empty;
            // A sheet-scoped name takes its sheet from the scope. A global one may take it from
            // the reference below.
            string sheetName = name.SheetIndex >= 0 ? wb.GetSheetName(name.SheetIndex) : string.Empty;
            string range = string.Empty, nav = string.Empty;
            try
            {
                // AreaReference parses references such as Sheet1!$A$1:$B$3 into nav "A1" and range
                // "A1:B3". A single cell gives range equal to nav.
                var area = new AreaReference(refersTo, wb.SpreadsheetVersion);
                var first = area.FirstCell;
                if (sheetName.Length == 0 && first.SheetName != null) sheetName = first.SheetName;
                nav = CellReference(first.Row, first.Col);
                range = area.IsSingleCell ? nav : nav + ":" + CellReference(area.LastCell.Row, area.LastCell.Col);
            }
            catch (Exception)
            {
                // A constant or a formula names no cells; the hit stays without a place to jump to.
            }
            // Hidden state comes from the resolved sheet name, and a name with no sheet is never
            // hidden.
            int sheetIndex = sheetName.Length > 0 ? wb.GetSheetIndex(sheetName) : -1;
            bool hidden = sheetIndex >= 0 && (wb.IsSheetHidden(sheetIndex) || wb.IsSheetVeryHidden(sheetIndex));
            var label = RangeMarker(range, "CellNamedRange");
            // One hit per name: the name itself, else what it refers to.
            var value = ctx.Hit(text) ? text : ctx.Hit(refersTo) ? refersTo : null;
            if (value != null)
                ctx.Emit(new SearchResult(ctx.FilePath, sheetName, label, value, HitKind.DefinedName, nav,
                    HiddenSheet: hidden, DefinedName: text));
        }
    }

    /// <summary>文書プロパティ（タイトル・作成者など）。</summary>
    private static void SearchDocProperties(IWorkbook wb, Context ctx)
    {
        var props = new List<(string Name, string? Value)>();
        if (wb is XSSFWorkbook xwb)
        {
            // Core, extended and custom OOXML properties are all gathered. Custom values are
            // turned into text with ToString.
            var p = xwb.GetProperties();
            var core = p.CoreProperties;
            props.AddRange(new (string, string?)[]
            {
                ("Title", core.Title), ("Subject", core.Subject), ("Creator", core.Creator), ("Keywords", core.Keywords),
                ("Description", core.Description), ("Category", core.Category), ("LastModifiedBy", core.LastModifiedByUser),
            });
            var ext = p.ExtendedProperties?.GetUnderlyingProperties();
            if (ext != null) props.AddRange(new (string, string?)[] { ("Company", ext.Company), ("Manager", ext.Manager) });
            var custom = p.CustomProperties?.GetUnderlyingProperties();
            if (custom?.property != null)
                foreach (var cp in custom.property)
                    props.Add((cp.name, cp.Item?.ToString()));
        }
        else if (wb is HSSFWorkbook hwb)
        {
            // For .xls the summary streams may be absent, in which case their properties are just
            // skipped.
            var si = hwb.SummaryInformation;
            var dsi = hwb.DocumentSummaryInformation;
            if (si != null)
                props.AddRange(new (string, string?)[]
                {
                    ("Title", si.Title), ("Subject", si.Subject), ("Creator", si.Author), ("Keywords", si.Keywords),
                    ("Description", si.Comments), ("LastModifiedBy", si.LastAuthor),
                });
            if (dsi != null)
                props.AddRange(new (string, string?)[] { ("Category", dsi.Category), ("Company", dsi.Company), ("Manager", dsi.Manager) });
        }
        EmitDocProperties(props, ctx);
    }

    /// <summary>
    /// Every property is matched by value. The label shows the property name in parentheses, and
    /// hits carry no sheet.
    /// </summary>
    private static void EmitDocProperties(IEnumerable<(string Name, string? Value)> props, Context ctx)
    {
        foreach (var (name, value) in props)
            if (ctx.Hit(value))
                ctx.Emit(new SearchResult(ctx.FilePath, string.Empty, BareMarker("CellDocProperty") + "(" + name + ")", value!,
                    HitKind.DocumentProperty));
    }

    /// <summary>図形のテキストとグラフのタイトル。</summary>
    private static void SearchDrawing(ISheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        if (sheet is XSSFSheet xs)
        {
            // A sheet without a drawing has no shapes or charts to search.
            if (xs.GetDrawingPatriarch() is not XSSFDrawing drawing) return;
            if (ctx.Has(SearchContentKind.Shapes))
                foreach (var shape in drawing.GetShapes())
                    SearchXssfShape(shape, sheetName, hiddenSheet, ctx);
            if (ctx.Has(SearchContentKind.ChartText))
                foreach (var chart in drawing.GetCharts())
                {
                    // Only chart titles are searched, and a chart without a title gives an empty
                    // string.
                    var title = ChartTitleText(chart.GetCTChart()?.title);
                    if (!ctx.Hit(title)) continue;
                    // A chart read from a file has no frame of its own; find its frame by the chart's relationship id.
                    var relId = "\"" + drawing.GetRelationId(chart) + "\"";
                    var frame = chart.GetGraphicFrame() ?? drawing.GetShapes().OfType<XSSFGraphicFrame>().FirstOrDefault(f =>
                        drawing.GetCTDrawing().CellAnchors.Any(x => x.graphicFrame?.nvGraphicFramePr?.cNvPr?.id == f.ID
                            && x.graphicFrame.graphic?.graphicData?.Any?.Any(e => e.Contains(relId)) == true));
                    // When no frame or client anchor is found, the hit has no cell to jump to.
                    var nav = frame?.GetAnchor() is XSSFClientAnchor a ? CellReference(a.Row1, a.Col1) : string.Empty;
                    ctx.Emit(new SearchResult(ctx.FilePath, sheetName, RangeMarker(nav, "CellChart"), title, HitKind.Chart, nav,
                        ShapeName: frame?.Name ?? string.Empty, HiddenSheet: hiddenSheet, ChartElement: ChartElement.Title));
                }
        }
        else if (sheet is HSSFSheet hs && ctx.Has(SearchContentKind.Shapes))
        {
            if (hs.DrawingPatriarch is not HSSFPatriarch patriarch) return;
            foreach (var shape in patriarch.Children)
                SearchHssfShape(shape, sheetName, hiddenSheet, ctx);
        }
    }

    private static void SearchXssfShape(XSSFShape shape, string sheetName, bool hiddenSheet, Context ctx)
    {
        // Only simple shapes carry searchable text here. Other shape kinds are passed over.
        if (shape is not XSSFSimpleShape simple) return;
        var text = simple.Text;
        if (!ctx.Hit(text)) return;
        var nav = shape.GetAnchor() is XSSFClientAnchor a ? CellReference(a.Row1, a.Col1) : string.Empty;
        // The hidden flag comes from the shape's non-visual properties and defaults to visible.
        bool hidden = simple.GetCTShape()?.nvSpPr?.cNvPr?.hidden ?? false;
        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, nav + KindMarker("CellShape"), text, HitKind.Shape, nav,
            ShapeName: shape.ShapeName ?? string.Empty, HiddenSheet: hiddenSheet, HiddenShape: hidden));
    }

    private static void SearchHssfShape(HSSFShape shape, string sheetName, bool hiddenSheet, Context ctx)
    {
        // Groups are entered recursively, so shapes nested at any depth are searched.
        if (shape is HSSFShapeGroup group)
        {
            foreach (var child in group.Children)
                SearchHssfShape(child, sheetName, hiddenSheet, ctx);
            return;
        }
        // Cell comments are drawn as shapes too; they are searched as comments.
        if (shape is HSSFComment || shape is not HSSFSimpleShape simple) return;
        var text = simple.String?.String;
        if (!ctx.Hit(text)) return;
        var nav = shape.Anchor is HSSFClientAnchor a ? CellReference(a.Row1, a.Col1) : string.Empty;
        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, nav + KindMarker("CellShape"), text!, HitKind.Shape, nav,
            ShapeName: shape.ShapeName ?? string.Empty, HiddenSheet: hiddenSheet));
    }

    /// <summary>テーブルの名前・列名・集計列の数式。</summary>
    private static void SearchTables(XSSFSheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        foreach (var table in sheet.GetTables())
        {
            var ct = table.GetCTTable();
            var start = table.StartCellReference;
            var end = table.EndCellReference;
            var nav = start != null ? CellReference(start.Row, start.Col) : string.Empty;
            var range = start != null && end != null ? nav + ":" + CellReference(end.Row, end.Col) : nav;
            var label = RangeMarker(range, "CellTable");
            // The display name is preferred over the internal name, and it is the name attached to
            // every hit from this table.
            var name = table.DisplayName ?? table.Name ?? string.Empty;
            if (ctx.Has(SearchContentKind.PivotSlicerTable))
            {
                // The table name and each column name are matched separately against the same
                // range label.
                var texts = new List<string?> { name };
                if (ct.tableColumns?.tableColumn != null) texts.AddRange(ct.tableColumns.tableColumn.Select(c => c.name));
                foreach (var text in texts)
                    if (ctx.Hit(text))
                        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, label, text!, HitKind.Table, nav,
                            HiddenSheet: hiddenSheet, TableName: name));
            }
            if (ctx.Has(SearchContentKind.TableCalcColumn) && ct.tableColumns?.tableColumn != null)
                foreach (var column in ct.tableColumns.tableColumn)
                {
                    // Only columns with a calculated formula can match; the rest give null.
                    var formula = column.calculatedColumnFormula?.Value;
                    if (ctx.Hit(formula))
                        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, label, formula!, HitKind.Table, nav,
                            HiddenSheet: hiddenSheet, TableName: name));
                }
        }
    }

    /// <summary>ピボットテーブルの名前・行/列/フィルターのフィールド名とその項目・値フィールド名。</summary>
    private static void SearchPivots(XSSFSheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        foreach (var pivot in sheet.GetPivotTables())
        {
            var def = pivot.GetCTPivotTableDefinition();
            if (def == null) continue;
            var name = def.name ?? string.Empty;
            var location = def.location?.@ref ?? string.Empty;
            // The location is an A1 range such as "A3:C20"; its first cell, "A3", is the jump
            // target.
            var nav = location.Split(':')[0];
            var label = RangeMarker(location, "CellPivot");
            // A pivot read from a file reaches its cache only through its relations.
            var cache = pivot.GetPivotCacheDefinition() ?? pivot.GetRelations().OfType<XSSFPivotCacheDefinition>().FirstOrDefault();
            var cacheFields = cache?.GetCTPivotCacheDefinition()?.cacheFields?.cacheField;
            // Indexes outside the cache field list, negative ones included, give an empty name,
            // and such fields are skipped below.
            string FieldName(long index) =>
                cacheFields != null && index >= 0 && index < cacheFields.Count ? cacheFields[(int)index].name ?? string.Empty : string.Empty;

            var texts = new List<(string Text, PivotElement Element, string Field)> { (name, PivotElement.Name, string.Empty) };
            // Distinct means a field used on several axes is listed once.
            var axisFields = (def.rowFields?.field?.Select(f => (long)f.x) ?? Enumerable.Empty<long>())
                .Concat(def.colFields?.field?.Select(f => (long)f.x) ?? Enumerable.Empty<long>())
                .Concat(def.pageFields?.pageField?.Select(f => (long)f.fld) ?? Enumerable.Empty<long>())
                .Distinct();
            foreach (var index in axisFields)
            {
                var field = FieldName(index);
                if (field.Length == 0) continue;
                texts.Add((field, PivotElement.Field, field));
                // The index was checked by FieldName, so it is in range here. Only string shared
                // items are added as searchable items.
                var items = cacheFields![(int)index].sharedItems?.Items;
                if (items != null)
                    foreach (var item in items.OfType<NPOI.OpenXmlFormats.Spreadsheet.CT_String>())
                        texts.Add((item.v ?? string.Empty, PivotElement.Item, field));
            }
            if (def.dataFields?.dataField != null)
                texts.AddRange(def.dataFields.dataField.Select(d => (d.name ?? FieldName(d.fld), PivotElement.DataField, string.Empty)));

            // Distinct on whole tuples removes repeats, such as an item listed under the same
            // field twice.
            foreach (var (text, element, field) in texts.Distinct())
                if (ctx.Hit(text))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheetName, label, text, HitKind.Pivot, nav, HiddenSheet: hiddenSheet,
                        PivotName: name, PivotElement: element, PivotFieldName: field));
        }
    }

    private const string SlicerRelationship = "http://schemas.microsoft.com/office/2007/relationships/slicer";

    /// <summary>スライサーの名前と見出し。NPOI は読まないので、シートから張られたスライサーの部品を直に読む。</summary>
    private static void SearchSlicers(XSSFSheet sheet, string sheetName, bool hiddenSheet, Context ctx)
    {
        // Slicer parts are found through the sheet part's relationships of this type and parsed
        // with the same limited XML reader.
        var part = sheet.GetPackagePart();
        foreach (var rel in part.GetRelationshipsByType(SlicerRelationship))
        {
            var slicerPart = part.GetRelatedPart(rel);
            XDocument doc;
            using (var s = slicerPart.GetInputStream())
                doc = LoadXml(s);
            // Slicers are matched by local name, so the namespace the part declares does not
            // matter.
            foreach (var slicer in doc.Descendants().Where(e => e.Name.LocalName == "slicer"))
            {
                var name = (string?)slicer.Attribute("name") ?? string.Empty;
                // The name and caption are searched separately; when they are equal, Distinct
                // keeps one.
                foreach (var text in new[] { name, (string?)slicer.Attribute("caption") ?? string.Empty }.Distinct())
                    if (ctx.Hit(text))
                        ctx.Emit(new SearchResult(ctx.FilePath, sheetName, BareMarker("CellSlicer"), text, HitKind.Slicer,
                            ShapeName: name, HiddenSheet: hiddenSheet));
            }
        }
    }

    /// <summary>グラフ表題の文字列（書式の区切りを除いて繋ぐ）。</summary>
    private static string ChartTitleText(NPOI.OpenXmlFormats.Dml.Chart.CT_Title? title)
    {
        var paragraphs = title?.tx?.rich?.p;
        if (paragraphs == null) return string.Empty;
        // Runs within a paragraph are joined directly and paragraphs are joined with "\n", so
        // formatting boundaries do not split words.
        return string.Join("\n", paragraphs.Select(p => string.Concat(p.r?.Select(r => r.t) ?? Enumerable.Empty<string>()))).Trim();
    }

    /// <summary>
    /// A one-cell range prints as "B2" and anything larger as "B2:D5".
    /// </summary>
    private static string RangeText(CellRangeAddress r) =>
        r.FirstRow == r.LastRow && r.FirstColumn == r.LastColumn
            ? CellReference(r.FirstRow, r.FirstColumn)
            : CellReference(r.FirstRow, r.FirstColumn) + ":" + CellReference(r.LastRow, r.LastColumn);
}
