/*
 * Searches OpenDocument spreadsheets and CSV files and emits each match through the shared
 * Context. The .ods path opens the file as a zip archive and parses content.xml, plus meta.xml
 * when document properties are wanted. Parsing goes through LoadXml, which refuses DTDs and caps
 * document size. ReadOdsSheets then turns the XML into per-sheet OdsSheet records: it expands
 * repeated rows and columns up to a limit, records hidden rows, columns, sheets and shapes, and
 * maps validation names to cell addresses. SearchOds matches those records by content kind, and
 * ExtractHitRows reuses ReadOdsSheets to rebuild whole rows. A CSV file is searched as one sheet
 * of plain cell values.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Sylavo.Core.Models;

namespace Sylavo.Core;

public static partial class ExcelSearcher
{
    /// <summary>
    /// Element and attribute names are built from these URIs, so lookups match on namespace plus
    /// local name whatever prefixes a file declares.
    /// </summary>
    private static readonly XNamespace NsOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace NsTable = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace NsText = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace NsStyle = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace NsDraw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace NsDc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace NsMeta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    private static readonly XNamespace NsXlink = "http://www.w3.org/1999/xlink";

    /// <summary>.ods の 1 セル。行・列は 0 始まり。</summary>
    private sealed record OdsCell(int Row, int Column, string Text, string Formula, CellValueType Type,
        string Note, string NoteAuthor, bool Hidden, IReadOnlyList<string> Links);

    /// <summary>.ods の 1 シート。</summary>
    private sealed record OdsSheet(string Name, bool Hidden, List<OdsCell> Cells, List<(string Name, string Text, int Row, int Column, bool Hidden)> Shapes,
        Dictionary<string, List<string>> ValidationCells);

    /// <summary>
    /// A missing entry yields an XDocument with no root, so callers get Root == null and empty
    /// Descendants rather than an exception.
    /// </summary>
    private static XDocument LoadXml(ZipArchive zip, string entryName)
    {
        var entry = zip.GetEntry(entryName);
        if (entry == null) return new XDocument();
        using var s = entry.Open();
        return LoadXml(s);
    }

    /// <summary>DTD を読まず、文字数に上限を付けて XML を読む。</summary>
    private static XDocument LoadXml(Stream s)
    {
        // With DTDs prohibited and no resolver, a document with a DOCTYPE fails to load instead of
        // expanding entities. Input past either character cap throws an XmlException rather than
        // being read in full.
        using var reader = XmlReader.Create(s, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = Limits.XmlMaxCharactersFromEntities,
            MaxCharactersInDocument = Limits.XmlMaxCharactersInDocument,
        });
        return XDocument.Load(reader);
    }

    /// <summary>.ods（zip の content.xml / meta.xml）を検索する。</summary>
    private static void SearchOds(Stream stream, Context ctx)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // content.xml is parsed once and reused for sheets, named ranges and validation rules.
        var content = LoadXml(zip, "content.xml");

        if (ctx.Has(SearchContentKind.DocProperties))
        {
            // The ODF creator fields map this way: meta:initial-creator is reported as Creator and
            // dc:creator as LastModifiedBy. Each meta:keyword element becomes its own Keywords
            // entry.
            var meta = LoadXml(zip, "meta.xml").Root?.Element(NsOffice + "meta");
            if (meta != null)
                EmitDocProperties(new (string, string?)[]
                {
                    ("Title", (string?)meta.Element(NsDc + "title")), ("Subject", (string?)meta.Element(NsDc + "subject")),
                    ("Creator", (string?)meta.Element(NsMeta + "initial-creator")), ("Description", (string?)meta.Element(NsDc + "description")),
                    ("LastModifiedBy", (string?)meta.Element(NsDc + "creator")),
                }.Concat(meta.Elements(NsMeta + "keyword").Select(k => ("Keywords", (string?)k.Value))), ctx);
        }

        // Sheets are read before named ranges so that a named range's hidden flag can be taken
        // from the sheet list.
        var sheets = ReadOdsSheets(content);
        if (ctx.Has(SearchContentKind.DefinedNames))
            foreach (var named in content.Descendants(NsTable + "named-range"))
            {
                var name = (string?)named.Attribute(NsTable + "name") ?? string.Empty;
                // Only the name itself is matched here; the address is used only to label and
                // place the hit.
                if (!ctx.Hit(name)) continue;
                var (sheetName, range, nav) = OdsRange((string?)named.Attribute(NsTable + "cell-range-address") ?? string.Empty);
                // The flag is set only when a hidden sheet has exactly this name. An address
                // without a sheet part gives an empty name, which matches no sheet.
                bool hidden = sheets.Any(s => s.Name == sheetName && s.Hidden);
                ctx.Emit(new SearchResult(ctx.FilePath, sheetName, RangeMarker(range, "CellNamedRange"), name, HitKind.DefinedName, nav,
                    HiddenSheet: hidden, DefinedName: name));
            }

        bool values = ctx.Has(SearchContentKind.CellValue);
        bool formulas = ctx.Has(SearchContentKind.CellFormula);
        bool notes = ctx.HasAny(SearchContentKind.Notes, SearchContentKind.Comments);
        bool authors = ctx.Has(SearchContentKind.CommentAuthor);
        bool links = ctx.Has(SearchContentKind.LinkUrls);
        // When validation is not searched, the empty dictionary makes the per-sheet validation
        // loop below skip every key.
        var validations = ctx.Has(SearchContentKind.DataValidation) ? OdsValidationTexts(content) : new();
        foreach (var sheet in sheets)
        {
            // Cancellation is checked once per sheet, not per cell.
            ctx.Token.ThrowIfCancellationRequested();
            if (ctx.Has(SearchContentKind.SheetNames) && ctx.Hit(sheet.Name))
                ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, BareMarker("CellSheetName"), sheet.Name, HitKind.SheetName,
                    HiddenSheet: sheet.Hidden));
            foreach (var c in sheet.Cells)
            {
                var a1 = CellReference(c.Row, c.Column);
                if (values && ctx.Hit(c.Text))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, a1, c.Text, HitKind.Cell, a1, ValueType: c.Type,
                        HiddenSheet: sheet.Hidden, HiddenCell: c.Hidden));
                if (formulas && ctx.Hit(c.Formula))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, FormulaMarker(a1), c.Formula, HitKind.Formula, a1,
                        HiddenSheet: sheet.Hidden, HiddenCell: c.Hidden));
                if (notes && ctx.Hit(c.Note))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, a1 + KindMarker("CellComment"), c.Note, HitKind.Comment, a1,
                        HiddenSheet: sheet.Hidden, HiddenCell: c.Hidden));
                if (authors && ctx.Hit(c.NoteAuthor))
                    ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, a1 + KindMarker("CellCommentAuthor"), c.NoteAuthor, HitKind.Comment, a1,
                        HiddenSheet: sheet.Hidden, HiddenCell: c.Hidden));
                // Distinct stops a cell that links the same URL several times from producing
                // duplicate hits.
                if (links)
                    foreach (var url in c.Links.Distinct())
                        if (ctx.Hit(url))
                            ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, a1 + KindMarker("CellHyperlink"), url, HitKind.Cell, a1,
                                HiddenSheet: sheet.Hidden, HiddenCell: c.Hidden));
            }
            // Each key is a validation name, and each value lists the cells on this sheet that use
            // it. pair.Value[0] always exists because a list is created only when its first cell
            // is added.
            foreach (var pair in sheet.ValidationCells)
            {
                if (!validations.TryGetValue(pair.Key, out var texts)) continue;
                var label = RangeMarker(RangeList(pair.Value), "CellValidation");
                foreach (var text in texts)
                    if (ctx.Hit(text))
                        ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, label, text, HitKind.DataValidation, pair.Value[0],
                            HiddenSheet: sheet.Hidden));
            }
            if (ctx.Has(SearchContentKind.Shapes))
                foreach (var shape in sheet.Shapes)
                    if (ctx.Hit(shape.Text))
                    {
                        // Shapes taken from table:shapes were added with row -1, so they have no
                        // cell to jump to and their label is the marker alone.
                        var nav = shape.Row >= 0 ? CellReference(shape.Row, shape.Column) : string.Empty;
                        ctx.Emit(new SearchResult(ctx.FilePath, sheet.Name, nav + KindMarker("CellShape"), shape.Text, HitKind.Shape, nav,
                            ShapeName: shape.Name, HiddenSheet: sheet.Hidden, HiddenShape: shape.Hidden));
                    }
        }
    }

    /// <summary>content.xml の表をシートごとのセル一覧にする。空のセルは含めない。</summary>
    private static List<OdsSheet> ReadOdsSheets(XDocument content)
    {
        var root = content.Root;
        var result = new List<OdsSheet>();
        if (root == null) return result;

        // Automatic styles tell which sheets (table:display="false") and shapes are hidden.
        var hiddenTableStyles = new HashSet<string>(StringComparer.Ordinal);
        var hiddenGraphicStyles = new HashSet<string>(StringComparer.Ordinal);
        // Style names are gathered up front because tables and shapes refer to their automatic
        // styles by name only.
        foreach (var style in root.Descendants(NsStyle + "style"))
        {
            var name = (string?)style.Attribute(NsStyle + "name");
            if (name == null) continue;
            if ((string?)style.Element(NsStyle + "table-properties")?.Attribute(NsTable + "display") == "false")
                hiddenTableStyles.Add(name);
            if ((string?)style.Element(NsStyle + "graphic-properties")?.Attribute(NsStyle + "display") == "none")
                hiddenGraphicStyles.Add(name);
        }

        // Only direct table children of office:body/office:spreadsheet count as sheets; a document
        // without them yields an empty list.
        var spreadsheet = root.Element(NsOffice + "body")?.Element(NsOffice + "spreadsheet");
        if (spreadsheet == null) return result;
        foreach (var table in spreadsheet.Elements(NsTable + "table"))
        {
            var name = (string?)table.Attribute(NsTable + "name") ?? string.Empty;
            bool hiddenSheet = hiddenTableStyles.Contains((string?)table.Attribute(NsTable + "style-name") ?? string.Empty);
            var cells = new List<OdsCell>();
            var validationCells = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Counts every validation cell on the sheet, repeats included. Positions beyond the
            // cap get no address, but the cells themselves are still read.
            int validationCount = 0;
            var shapes = new List<(string, string, int, int, bool)>();

            // Indexed by column number. Each column element adds its repeat count of flags, capped
            // per element, so any column past the list's end counts as visible.
            var hiddenColumns = new List<bool>();
            foreach (var col in table.Descendants(NsTable + "table-column"))
            {
                int repeat = Math.Min(Repeat(col, "number-columns-repeated"), Limits.OdsRepeatedCellsMax);
                bool hidden = (string?)col.Attribute(NsTable + "visibility") is "collapse" or "filter";
                hiddenColumns.AddRange(Enumerable.Repeat(hidden, repeat));
            }

            foreach (var shape in table.Element(NsTable + "shapes")?.Elements() ?? Enumerable.Empty<XElement>())
                AddOdsShape(shape, -1, -1, shapes, hiddenGraphicStyles);

            int row = 0;
            // Descendants also reaches rows of tables nested inside cell text, hence the ancestor
            // check just below.
            foreach (var tr in table.Descendants(NsTable + "table-row"))
            {
                // Rows of a table nested in a cell's text belong to that text, not to this sheet.
                if (tr.Ancestors(NsTable + "table").First() != table) continue;
                // Example: a row with number-rows-repeated="1000" and one text cell yields that
                // cell at min(1000, cap) consecutive rows. row still advances by the full 1000, so
                // later rows keep their true positions.
                int rowRepeat = Repeat(tr, "number-rows-repeated");
                bool hiddenRow = (string?)tr.Attribute(NsTable + "visibility") is "collapse" or "filter";
                var rowCells = new List<(int Column, XElement Cell)>();
                int col = 0;
                // col always advances by the full repeat count, skipped empty cells included.
                // Covered cells of merged areas take positions too, so each kept cell lands at its
                // real column.
                foreach (var tc in tr.Elements())
                {
                    if (tc.Name != NsTable + "table-cell" && tc.Name != NsTable + "covered-table-cell") continue;
                    int colRepeat = Repeat(tc, "number-columns-repeated");
                    // A cell is kept only if it has child elements, a formula or a validation
                    // name. A cell holding its value only in attributes, with no text:p, produces
                    // nothing.
                    if (tc.HasElements || tc.Attribute(NsTable + "formula") != null || tc.Attribute(NsTable + "content-validation-name") != null)
                        for (int k = 0; k < Math.Min(colRepeat, Limits.OdsRepeatedCellsMax); k++) rowCells.Add((col + k, tc));
                    col += colRepeat;
                }
                if (rowCells.Count > 0)
                    for (int k = 0; k < Math.Min(rowRepeat, Limits.OdsRepeatedCellsMax); k++)
                        foreach (var (c, tc) in rowCells)
                        {
                            // A cell counts as hidden when either its row or its column is hidden.
                            bool hidden = hiddenRow || (c < hiddenColumns.Count && hiddenColumns[c]);
                            var validation = (string?)tc.Attribute(NsTable + "content-validation-name");
                            if (validation != null && validationCount++ < Limits.OdsValidationCellsMax)
                            {
                                if (!validationCells.TryGetValue(validation, out var list)) validationCells[validation] = list = new List<string>();
                                list.Add(CellReference(row + k, c));
                            }
                            // The same XElement is converted once for each repeated position, so
                            // identical copies differ only in row and column.
                            var cell = OdsCellOf(tc, row + k, c, hidden);
                            // Cells with no text, formula or note are left out of Cells. Their
                            // validation address and any anchored shapes are still recorded.
                            if (cell.Text.Length > 0 || cell.Formula.Length > 0 || cell.Note.Length > 0) cells.Add(cell);
                            foreach (var shape in tc.Elements().Where(e => e.Name.Namespace == NsDraw))
                                AddOdsShape(shape, row + k, c, shapes, hiddenGraphicStyles);
                        }
                row += rowRepeat;
            }
            result.Add(new OdsSheet(name, hiddenSheet, cells, shapes, validationCells));
        }
        return result;
    }

    /// <summary>
    /// A missing, non-numeric, zero or negative repeat count all become 1.
    /// </summary>
    private static int Repeat(XElement e, string attribute) =>
        int.TryParse((string?)e.Attribute(NsTable + attribute), out int n) && n > 0 ? n : 1;

    private static OdsCell OdsCellOf(XElement tc, int row, int column, bool hidden)
    {
        // Each text:p becomes one line, so a two-paragraph cell reads as "first\nsecond".
        var text = string.Join("\n", tc.Elements(NsText + "p").Select(OdfParagraphText));
        var formula = (string?)tc.Attribute(NsTable + "formula") ?? string.Empty;
        // "of:=SUM([.A1:.A3])": the namespace prefix before '=' names the formula syntax only.
        int eq = formula.IndexOf('=');
        // Example: "of:=SUM([.A1:.A3])" has '=' at 3 and ':' at 2, so it becomes
        // "=SUM([.A1:.A3])". A formula already starting with '=' has eq == 0 and is left as is.
        if (eq > 0 && formula.IndexOf(':') < eq) formula = formula[eq..];
        // Percentage and currency count as numbers, and time counts as a date. A missing or
        // unknown value-type falls back to String.
        var type = (string?)tc.Attribute(NsOffice + "value-type") switch
        {
            "float" or "percentage" or "currency" => CellValueType.Number,
            "date" or "time" => CellValueType.Date,
            "boolean" => CellValueType.Boolean,
            _ => CellValueType.String,
        };
        var annotation = tc.Element(NsOffice + "annotation");
        var note = annotation == null ? string.Empty
            : string.Join("\n", annotation.Elements(NsText + "p").Select(OdfParagraphText));
        // The note author is the dc:creator inside the annotation, and is empty when there is no
        // annotation.
        var author = (string?)annotation?.Element(NsDc + "creator") ?? string.Empty;
        // Only text:a elements inside the cell's own paragraphs are collected. Links inside the
        // annotation are not, and empty hrefs are dropped.
        var links = tc.Elements(NsText + "p").Descendants(NsText + "a")
            .Select(a => (string?)a.Attribute(NsXlink + "href") ?? string.Empty).Where(h => h.Length > 0).ToList();
        return new OdsCell(row, column, text, formula, type, note, author, hidden, links);
    }

    /// <summary>入力規則の名前ごとに、検索する文字列（条件・入力時メッセージ・エラーメッセージ）。</summary>
    private static Dictionary<string, List<string>> OdsValidationTexts(XDocument content)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var v in content.Descendants(NsTable + "content-validation"))
        {
            var name = (string?)v.Attribute(NsTable + "name");
            if (name == null) continue;
            // The condition comes first. Then each help message and each error message adds its
            // title and its joined paragraph text.
            var texts = new List<string> { (string?)v.Attribute(NsTable + "condition") ?? string.Empty };
            foreach (var message in v.Elements(NsTable + "help-message").Concat(v.Elements(NsTable + "error-message")))
            {
                texts.Add((string?)message.Attribute(NsTable + "title") ?? string.Empty);
                texts.Add(string.Join("\n", message.Elements(NsText + "p").Select(OdfParagraphText)));
            }
            // Empty strings are dropped and duplicates removed, so a title equal to its message
            // text is searched once.
            result[name] = texts.Where(t => t.Length > 0).Distinct().ToList();
        }
        return result;
    }

    private static void AddOdsShape(XElement shape, int row, int column,
        List<(string, string, int, int, bool)> shapes, HashSet<string> hiddenStyles)
    {
        // Only drawing-namespace elements are shapes. Other children of table:shapes or of a cell
        // are ignored.
        if (shape.Name.Namespace != NsDraw) return;
        // Text is gathered from every nested paragraph and trimmed, so shapes with only whitespace
        // are skipped entirely.
        var text = string.Join("\n", shape.Descendants(NsText + "p").Select(OdfParagraphText)).Trim();
        if (text.Length == 0) return;
        var name = (string?)shape.Attribute(NsDraw + "name") ?? string.Empty;
        // A shape counts as hidden when its style-name is one whose graphic properties set
        // display="none".
        bool hidden = hiddenStyles.Contains((string?)shape.Attribute(NsDraw + "style-name") ?? string.Empty);
        shapes.Add((name, text, row, column, hidden));
    }

    /// <summary>text:p の文字列。text:s（空白の連続）・タブ・改行を文字に戻し、注釈は除く。</summary>
    private static string OdfParagraphText(XElement p)
    {
        var sb = new StringBuilder();
        // Walk recurses through spans and other inline wrappers, appending text in document order.
        void Walk(XElement e)
        {
            foreach (var node in e.Nodes())
            {
                if (node is XText t) sb.Append(t.Value);
                else if (node is XElement child)
                {
                    // Example: <text:s text:c="3"/> appends three spaces. A missing or
                    // non-positive count appends one.
                    if (child.Name == NsText + "s")
                        sb.Append(' ', int.TryParse((string?)child.Attribute(NsText + "c"), out int n) && n > 0 ? n : 1);
                    else if (child.Name == NsText + "tab") sb.Append('\t');
                    else if (child.Name == NsText + "line-break") sb.Append('\n');
                    else if (child.Name == NsOffice + "annotation" || child.Name.Namespace == NsDraw) continue;
                    else Walk(child);
                }
            }
        }
        Walk(p);
        return sb.ToString();
    }

    /// <summary>"$Sheet1.$A$1:.$B$2" の形の範囲をシート名・A1 範囲・先頭セルに分ける。</summary>
    private static (string Sheet, string Range, string Nav) OdsRange(string address)
    {
        // Several ranges may be listed with spaces; the first one places the hit.
        var first = address.Split(' ')[0];
        // sheet is filled inside the Select lambda. ToList forces the lambda to run before sheet
        // is read in the return.
        string sheet = string.Empty;
        var parts = first.Split(':').Select(part =>
        {
            int dot = part.LastIndexOf('.');
            // Only the first part with a sheet prefix sets the name. Example: "$Sheet1.$A$1" has
            // dot at 7, giving sheet "Sheet1" and cell "A1", and ".$B$2" has dot at 0, giving just
            // "B2".
            if (dot > 0 && sheet.Length == 0) sheet = part[..dot].TrimStart('$').Trim('\'');
            return part[(dot + 1)..].Replace("$", string.Empty);
        }).Where(p => p.Length > 0).ToList();
        // Example: "$Sheet1.$A$1:.$B$2" gives ("Sheet1", "A1:B2", "A1"). If the first part is not
        // a cell reference, both range and nav come back empty.
        var nav = parts.Count > 0 && IsCellReference(parts[0]) ? parts[0] : string.Empty;
        return (sheet, nav.Length > 0 ? string.Join(":", parts) : string.Empty, nav);
    }

    /// <summary>.csv を 1 シートとして検索する。シート名はファイル名（拡張子なし）。</summary>
    private static void SearchCsv(Stream stream, Context ctx)
    {
        // A CSV file has only cell values, so every other content kind finds nothing here.
        if (!ctx.Has(SearchContentKind.CellValue)) return;
        // The file name without extension is used as the sheet name, the same key ReadRows uses,
        // so row extraction finds these hits again.
        var sheetName = Path.GetFileNameWithoutExtension(ctx.FilePath);
        int r = 0;
        foreach (var row in CsvParser.ReadRows(stream))
        {
            ctx.Token.ThrowIfCancellationRequested();
            for (int c = 0; c < row.Count; c++)
                if (ctx.Hit(row[c]))
                {
                    var a1 = CellReference(r, c);
                    ctx.Emit(new SearchResult(ctx.FilePath, sheetName, a1, row[c], HitKind.Cell, a1));
                }
            r++;
        }
    }
}
