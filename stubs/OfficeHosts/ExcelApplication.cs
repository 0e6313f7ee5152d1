// Stand-in for Microsoft Excel's automation server ("Excel.Application"), which is not served
// here. Only the members ExcelNavigator calls to open a book, reach a sheet and select a range, a
// shape or its characters, a chart's title, a defined name's range, a commented cell, a pivot table
// or a table's header; names, anchors and texts come from the .xlsx parts. It keeps what was opened
// and selected (OpenedPath, SelectedSheet, SelectedAddress, SelectedObject, SelectedText) and shows nothing.
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Sylavo.Stubs.OfficeHosts;

[ProgId("Excel.Application")]
public class ExcelApplication
{
    private const int DispEBadIndex = unchecked((int)0x8002000B);

    public ExcelApplication()
    {
        Workbooks = new ExcelWorkbooks(this);
        Current = this;
    }

    /// <summary>The instance made last (the program keeps one).</summary>
    public static ExcelApplication? Current { get; private set; }

    public bool Visible { get; set; }
    public int AutomationSecurity { get; set; } = 1;
    /// <summary>
    /// Fixed here; Excel reports the installed version.
    /// </summary>
    public string Version => "16.0";
    public int WindowState { get; set; } = -4143;
    /// <summary>
    /// Always 0 here; Excel gives the handle of its main window.
    /// </summary>
    public int Hwnd => 0;
    public int DisplayCommentIndicator { get; set; } = -1;
    public ExcelWorkbooks Workbooks { get; }
    public ExcelWorkbook? ActiveWorkbook { get; internal set; }
    public ExcelWindow ActiveWindow { get; } = new();

    /// <summary>The book opened or brought up last.</summary>
    public string? OpenedPath { get; internal set; }
    public string? SelectedSheet { get; internal set; }
    public string? SelectedAddress { get; internal set; }
    /// <summary>The shape, chart or chart part selected ("Chart 1.ChartTitle"); null while a range is.</summary>
    public string? SelectedObject { get; internal set; }
    /// <summary>The characters selected in a shape's text.</summary>
    public string? SelectedText { get; internal set; }

    internal static COMException BadIndex(string what) => new($"{what} not found", DispEBadIndex);

    internal static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
}

public class ExcelWorkbooks : IEnumerable
{
    private readonly ExcelApplication _app;
    private readonly List<ExcelWorkbook> _books = [];

    internal ExcelWorkbooks(ExcelApplication app) => _app = app;

    public int Count => _books.Count;

    /// <summary>
    /// Unlike Excel, Open does not make the book the active workbook, and opening a book that is
    /// already open adds a second entry instead of returning the open one.
    /// </summary>
    public ExcelWorkbook Open(string filename)
    {
        if (!File.Exists(filename)) throw new COMException($"'{filename}' could not be found.", unchecked((int)0x800A03EC));
        var book = new ExcelWorkbook(_app, Path.GetFullPath(filename));
        _books.Add(book);
        _app.OpenedPath = book.FullName;
        return book;
    }

    public IEnumerator GetEnumerator() => _books.GetEnumerator();
}

public class ExcelWorkbook
{
    private readonly ExcelApplication _app;
    private readonly List<ExcelWorksheet> _sheets = [];

    internal ExcelWorkbook(ExcelApplication app, string fullName)
    {
        _app = app;
        FullName = fullName;
        // Sheet names, visibility and parts from xl/workbook.xml; defined names, a sheet's own by its localSheetId.
        var x = ExcelApplication.X;
        var wb = OfficeFile.Part(fullName, "xl/workbook.xml");
        var rels = OfficeFile.Rels(fullName, "xl/", "xl/_rels/workbook.xml.rels");
        foreach (var s in wb?.Root?.Element(x + "sheets")?.Elements(x + "sheet") ?? [])
        {
            int visible = (string?)s.Attribute("state") switch { "hidden" => 0, "veryHidden" => 2, _ => -1 };
            rels.TryGetValue((string?)s.Attribute(OfficeFile.Rel + "id") ?? "", out var part);
            // Every sheet entry of workbook.xml becomes a worksheet here, chart sheets included;
            // Excel keeps chart sheets out of Worksheets.
            _sheets.Add(new ExcelWorksheet(app, this, (string?)s.Attribute("name") ?? "", visible, part ?? ""));
        }
        Worksheets = new ExcelSheets(_sheets);
        var names = new List<ExcelName>();
        foreach (var n in wb?.Root?.Element(x + "definedNames")?.Elements(x + "definedName") ?? [])
        {
            var name = new ExcelName(this, (string?)n.Attribute("name") ?? "", n.Value);
            if ((int?)n.Attribute("localSheetId") is int i && i >= 0 && i < _sheets.Count) _sheets[i].Names.Add(name);
            else names.Add(name);
        }
        // Only book-level names go here; Excel's Workbook.Names also lists each sheet-level name,
        // as Sheet1!Name.
        Names = new ExcelNames(names);
    }

    public string FullName { get; }
    public ExcelSheets Worksheets { get; }
    /// <summary>The book's own names; a sheet's local names are on the sheet.</summary>
    public ExcelNames Names { get; }
    /// <summary>
    /// Until a sheet is activated, the first sheet counts as active here, and a book that is not
    /// the active one always gives its first sheet; Excel starts from the tab saved as active in
    /// the file and keeps each book's own active sheet.
    /// </summary>
    public ExcelWorksheet? ActiveSheet => _app.ActiveWorkbook == this ? _activeSheet ?? _sheets.FirstOrDefault() : _sheets.FirstOrDefault();
    internal ExcelWorksheet? _activeSheet;

    public void Activate()
    {
        _app.ActiveWorkbook = this;
        _app.OpenedPath = FullName;
    }
}

public class ExcelSheets : IEnumerable
{
    private readonly List<ExcelWorksheet> _sheets;
    internal ExcelSheets(List<ExcelWorksheet> sheets) => _sheets = sheets;

    public int Count => _sheets.Count;

    public ExcelWorksheet this[object index] => index is int i
        ? (i >= 1 && i <= _sheets.Count ? _sheets[i - 1] : throw ExcelApplication.BadIndex($"Sheet {i}"))
        : _sheets.FirstOrDefault(s => string.Equals(s.Name, index as string, StringComparison.OrdinalIgnoreCase))
          ?? throw ExcelApplication.BadIndex($"Sheet '{index}'");

    public IEnumerator GetEnumerator() => _sheets.GetEnumerator();
}

public class ExcelWorksheet
{
    private static readonly XNamespace Xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private readonly ExcelApplication _app;
    private readonly string _part;
    private List<ExcelShape>? _shapes;

    internal ExcelWorksheet(ExcelApplication app, ExcelWorkbook book, string name, int visible, string part)
    {
        _app = app;
        Parent = book;
        Name = name;
        Visible = visible;
        _part = part;
        Range = new ExcelRanges(this);
    }

    public string Name { get; }
    public int Visible { get; set; }
    public ExcelRanges Range { get; }
    public ExcelWorkbook Parent { get; }
    public ExcelNames Names { get; } = new([]);
    internal ExcelApplication App => _app;

    /// <summary>Shapes and chart frames of the sheet's drawing, by their names (cNvPr).</summary>
    public ExcelShapes Shapes => new(_shapes ??= LoadShapes());

    public ExcelChartObject ChartObjects(object index)
    {
        // Only a name finds a chart here, so an int index always throws, while Excel also accepts
        // a 1-based number.
        var chart = (_shapes ??= LoadShapes()).FirstOrDefault(s => s.ChartPart != null && string.Equals(s.Name, index as string, StringComparison.OrdinalIgnoreCase));
        return chart != null ? new ExcelChartObject(chart) : throw ExcelApplication.BadIndex($"Chart '{index}'");
    }

    /// <summary>Pivot tables by name or 1-based number; each from its pivotTable part (name, location).</summary>
    public ExcelPivotTable PivotTables(object index)
    {
        var pivots = OfficeFile.Related(Parent.FullName, _part, "pivotTable")
            .Select(p => (Part: p, Xml: OfficeFile.Part(Parent.FullName, p))).Where(p => p.Xml != null)
            .Select(p => new ExcelPivotTable(this, Parent.FullName, p.Part, p.Xml!.Root!)).ToList();
        return (index is int i ? pivots.ElementAtOrDefault(i - 1) : pivots.FirstOrDefault(p => string.Equals(p.Name, index as string, StringComparison.OrdinalIgnoreCase)))
            ?? throw ExcelApplication.BadIndex($"PivotTable '{index}'");
    }

    /// <summary>Tables (list objects) by name or 1-based number; each from its table part (name, ref, columns).</summary>
    public ExcelListObject ListObjects(object index)
    {
        var tables = Related("table").Select(p => new ExcelListObject(this, p.Root!)).ToList();
        return (index is int i ? tables.ElementAtOrDefault(i - 1) : tables.FirstOrDefault(t => string.Equals(t.Name, index as string, StringComparison.OrdinalIgnoreCase)))
            ?? throw ExcelApplication.BadIndex($"ListObject '{index}'");
    }

    /// <summary>The comment on one cell (xl/commentsN.xml), shown when its VML note says x:Visible; null without one.</summary>
    internal ExcelComment? CommentAt(string address)
    {
        var cell = ExcelRange.Cell(address);
        bool commented = Related("comments").SelectMany(c => c.Descendants(ExcelApplication.X + "comment"))
            .Any(c => ExcelRange.Cell((string?)c.Attribute("ref") ?? "") == cell);
        if (!commented) return null;
        XNamespace vx = "urn:schemas-microsoft-com:office:excel";
        bool visible = Related("vmlDrawing").SelectMany(v => v.Descendants(vx + "ClientData"))
            .Any(d => (int?)d.Element(vx + "Row") == cell.Row - 1 && (int?)d.Element(vx + "Column") == cell.Column - 1 && d.Element(vx + "Visible") != null);
        return new ExcelComment(visible);
    }

    private IEnumerable<XDocument> Related(string type) =>
        OfficeFile.Related(Parent.FullName, _part, type).Select(p => OfficeFile.Part(Parent.FullName, p)).OfType<XDocument>();

    private List<ExcelShape> LoadShapes()
    {
        var shapes = new List<ExcelShape>();
        foreach (var drawing in OfficeFile.Related(Parent.FullName, _part, "drawing"))
        {
            var rels = OfficeFile.Rels(Parent.FullName, drawing.Substring(0, drawing.LastIndexOf('/') + 1),
                drawing.Insert(drawing.LastIndexOf('/') + 1, "_rels/") + ".rels");
            foreach (var e in OfficeFile.Part(Parent.FullName, drawing)?.Descendants() ?? [])
            {
                // Descendants also reach shapes inside groups, which become items of their own
                // here; Excel's Shapes lists only the group.
                if (e.Name != Xdr + "sp" && e.Name != Xdr + "graphicFrame" && e.Name != Xdr + "pic") continue;
                string? text = e.Element(Xdr + "txBody") is { } body
                    ? string.Join("\r", body.Elements(A + "p").Select(p => string.Concat(p.Descendants(A + "t").Select(t => t.Value))))
                    : null;
                string? chartId = (string?)e.Descendants().FirstOrDefault(c => c.Name.LocalName == "chart")?.Attribute(OfficeFile.Rel + "id");
                shapes.Add(new ExcelShape(this, (string?)e.Descendants(Xdr + "cNvPr").FirstOrDefault()?.Attribute("name") ?? "", text,
                    chartId != null && rels.TryGetValue(chartId, out var chart) ? chart : null));
            }
        }
        return shapes;
    }

    public void Activate()
    {
        if (Visible != -1) throw new COMException("Activate method of Worksheet class failed", unchecked((int)0x800A03EC));
        if (_app.ActiveWorkbook != null) _app.ActiveWorkbook._activeSheet = this;
        _app.SelectedSheet = Name;
    }

    internal void Select(string address)
    {
        _app.SelectedSheet = Name;
        _app.SelectedAddress = address;
        _app.SelectedObject = null;
        _app.SelectedText = null;
    }

    internal void Select(string what, string? text)
    {
        _app.SelectedSheet = Name;
        _app.SelectedObject = what;
        _app.SelectedText = text;
    }
}

/// <summary>Worksheet.Range[address].</summary>
public class ExcelRanges
{
    private readonly ExcelWorksheet _sheet;
    internal ExcelRanges(ExcelWorksheet sheet) => _sheet = sheet;

    /// <summary>
    /// Any string makes a range here without a check; Excel throws for an address or name it cannot
    /// read.
    /// </summary>
    public ExcelRange this[string address] => new(_sheet, address);
}

public class ExcelRange
{
    private readonly ExcelWorksheet _sheet;
    /// <summary>
    /// Dollar signs are dropped, so Address reads A1 where Excel's Address gives $A$1 by default.
    /// </summary>
    internal ExcelRange(ExcelWorksheet sheet, string address) { _sheet = sheet; Address = address.Replace("$", ""); }

    public string Address { get; }
    public ExcelWorksheet Worksheet => _sheet;
    public ExcelComment? Comment => _sheet.CommentAt(Address);

    /// <summary>The cell at a 1-based row and column counted from the range's first cell.</summary>
    public ExcelRange Cells(int row, int column)
    {
        var first = Cell(Address.Split(':')[0]);
        return new ExcelRange(_sheet, A1(first.Row + row - 1, first.Column + column - 1));
    }

    /// <summary>
    /// Selects on any sheet; Excel's Range.Select fails unless the range's sheet is the active one.
    /// </summary>
    public void Select() => _sheet.Select(Address);

    internal static (int Row, int Column) Cell(string a1)
    {
        int letters = a1.TakeWhile(char.IsLetter).Count();
        int column = a1.Take(letters).Aggregate(0, (n, c) => n * 26 + char.ToUpperInvariant(c) - 'A' + 1);
        return (int.TryParse(a1.Substring(letters).Replace("$", ""), out int row) ? row : 0, column);
    }

    internal static string A1(int row, int column)
    {
        string letters = "";
        for (; column > 0; column = (column - 1) / 26) letters = (char)('A' + (column - 1) % 26) + letters;
        return letters + row;
    }
}

public class ExcelComment
{
    internal ExcelComment(bool visible) => Visible = visible;
    public bool Visible { get; set; }
}

/// <summary>A defined name: what it refers to, and that range when it is one ("Sheet!$A$1:$B$2").</summary>
public class ExcelName
{
    private readonly ExcelWorkbook _book;
    internal ExcelName(ExcelWorkbook book, string name, string refersTo) { _book = book; Name = name; RefersTo = "=" + refersTo; }

    public string Name { get; }
    public string RefersTo { get; }

    public ExcelRange RefersToRange
    {
        get
        {
            int bang = RefersTo.LastIndexOf('!');
            string sheet = bang > 1 ? RefersTo.Substring(1, bang - 1).Trim('\'').Replace("''", "'") : "";
            if (bang < 0 || (bang > 1 && RefersTo[1] == '\'' ? RefersTo.Substring(bang) : RefersTo).Contains('(')) throw new COMException("Application-defined or object-defined error", unchecked((int)0x800A03EC));
            return new ExcelRange(_book.Worksheets[sheet], RefersTo.Substring(bang + 1));
        }
    }
}

public class ExcelNames
{
    private readonly List<ExcelName> _names;
    internal ExcelNames(List<ExcelName> names) => _names = names;

    internal void Add(ExcelName name) => _names.Add(name);

    public ExcelName Item(string name) =>
        _names.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw ExcelApplication.BadIndex($"Name '{name}'");
}

public class ExcelShapes
{
    private readonly List<ExcelShape> _shapes;
    internal ExcelShapes(List<ExcelShape> shapes) => _shapes = shapes;

    public ExcelShape Item(object index) => (index is int i ? _shapes.ElementAtOrDefault(i - 1)
        : _shapes.FirstOrDefault(s => string.Equals(s.Name, index as string, StringComparison.OrdinalIgnoreCase)))
        ?? throw ExcelApplication.BadIndex($"Shape '{index}'");
}

public class ExcelShape
{
    private readonly ExcelWorksheet _sheet;
    private readonly string? _text;

    internal ExcelShape(ExcelWorksheet sheet, string name, string? text, string? chartPart)
    {
        _sheet = sheet;
        Name = name;
        _text = text;
        ChartPart = chartPart;
    }

    public string Name { get; }
    internal string? ChartPart { get; }
    internal ExcelWorksheet Sheet => _sheet;

    /// <summary>Excel throws for a shape that holds no text.</summary>
    public ExcelTextFrame2 TextFrame2 => _text != null ? new(new ExcelTextRange(this, _text, 1, _text.Length))
        : throw new COMException("The specified value is out of range.", unchecked((int)0x80070057));

    public void Select() => _sheet.Select(Name, null);
}

public class ExcelTextFrame2
{
    internal ExcelTextFrame2(ExcelTextRange range) => TextRange = range;
    public ExcelTextRange TextRange { get; }
}

public class ExcelTextRange
{
    private readonly ExcelShape _shape;
    private readonly string _all;
    private readonly int _start, _length;

    internal ExcelTextRange(ExcelShape shape, string all, int start, int length) { _shape = shape; _all = all; _start = start; _length = length; }

    public string Text => _all.Substring(_start - 1, _length);

    /// <summary>1-based, clipped to the text.</summary>
    public ExcelTextRange Characters(int start, int length)
    {
        int s = Math.Max(1, Math.Min(start, _all.Length + 1));
        return new ExcelTextRange(_shape, _all, s, Math.Max(0, Math.Min(length, _all.Length - s + 1)));
    }

    public void Select() => _shape.Sheet.Select(_shape.Name, Text);
}

/// <summary>A chart frame of the drawing; Activate selects it, its Chart reads the chart part.</summary>
public class ExcelChartObject
{
    private readonly ExcelShape _frame;
    internal ExcelChartObject(ExcelShape frame) => _frame = frame;

    public string Name => _frame.Name;
    public ExcelChart Chart => new(_frame);

    public void Activate() => _frame.Select();
}

public class ExcelChart
{
    private readonly ExcelShape _frame;
    internal ExcelChart(ExcelShape frame) => _frame = frame;

    /// <summary>Excel throws for a chart without a title (no c:title in the chart part).</summary>
    public ExcelChartTitle ChartTitle
    {
        get
        {
            XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
            bool titled = OfficeFile.Part(_frame.Sheet.Parent.FullName, _frame.ChartPart!)?.Root?.Element(c + "chart")?.Element(c + "title") != null;
            return titled ? new ExcelChartTitle(_frame) : throw new COMException("Method 'ChartTitle' of object '_Chart' failed", unchecked((int)0x800A03EC));
        }
    }
}

public class ExcelChartTitle
{
    private readonly ExcelShape _frame;
    internal ExcelChartTitle(ExcelShape frame) => _frame = frame;

    public void Select() => _frame.Sheet.Select(_frame.Name + ".ChartTitle", null);
}

/// <summary>A pivot table of the sheet: its name, the location range it fills and its cache's fields and items.</summary>
public class ExcelPivotTable
{
    private readonly ExcelWorksheet _sheet;
    private readonly string _location;
    private readonly List<string> _labels = [];

    internal ExcelPivotTable(ExcelWorksheet sheet, string book, string part, XElement definition)
    {
        var x = ExcelApplication.X;
        _sheet = sheet;
        Name = (string?)definition.Attribute("name") ?? "";
        _location = (string?)definition.Element(x + "location")?.Attribute("ref") ?? "";
        foreach (var cache in OfficeFile.Related(book, part, "pivotCacheDefinition"))
            foreach (var field in OfficeFile.Part(book, cache)?.Descendants(x + "cacheField") ?? [])
            {
                string name = (string?)field.Attribute("name") ?? "";
                _labels.Add(name);
                // Only text items (s) are read, so a field's numeric or date items cannot be
                // selected here as they can be in Excel.
                _labels.AddRange(field.Element(x + "sharedItems")?.Elements(x + "s").Select(i => name + "[" + (string?)i.Attribute("v") + "]") ?? []);
            }
    }

    public string Name { get; }
    public ExcelRange TableRange2 => new(_sheet, _location);

    /// <summary>Selects a field ("Fruit") or an item ("Fruit[plum]") by name; Excel throws for one the pivot lacks.</summary>
    public void PivotSelect(string name, int mode)
    {
        // mode is ignored here; in Excel it decides whether labels, data or both get selected.
        if (!_labels.Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new COMException("PivotSelect method of PivotTable class failed", unchecked((int)0x800A03EC));
        _sheet.Select(Name + ": " + name, null);
    }
}

/// <summary>A table (list object): its name, columns, header row and whole range from the table part.</summary>
public class ExcelListObject
{
    private readonly ExcelWorksheet _sheet;
    private readonly string _ref;
    private readonly bool _hasHeader;

    internal ExcelListObject(ExcelWorksheet sheet, XElement table)
    {
        _sheet = sheet;
        Name = (string?)table.Attribute("displayName") ?? (string?)table.Attribute("name") ?? "";
        _ref = (string?)table.Attribute("ref") ?? "";
        _hasHeader = (int?)table.Attribute("headerRowCount") != 0;
        ListColumns = table.Element(ExcelApplication.X + "tableColumns")?.Elements(ExcelApplication.X + "tableColumn")
            .Select(c => new ExcelListColumn((string?)c.Attribute("name") ?? "")).ToList() ?? [];
    }

    public string Name { get; }
    /// <summary>
    /// A plain list with 0-based indexing, where Excel's ListColumns collection counts from 1 and
    /// also looks up by name.
    /// </summary>
    public List<ExcelListColumn> ListColumns { get; }
    public ExcelRange Range => new(_sheet, _ref);

    public ExcelRange HeaderRowRange => _hasHeader
        ? new(_sheet, _ref.Split(':')[0] + ":" + ExcelRange.A1(ExcelRange.Cell(_ref.Split(':')[0]).Row, ExcelRange.Cell(_ref.Split(':').Last()).Column))
        : throw new COMException("The table has no header row.", unchecked((int)0x800A03EC));
}

public class ExcelListColumn
{
    internal ExcelListColumn(string name) => Name = name;
    public string Name { get; }
}

public class ExcelWindow
{
    /// <summary>
    /// These only keep what is set; Excel scrolls the window or switches its view.
    /// </summary>
    public int View { get; set; } = 1;
    public int ScrollRow { get; set; } = 1;
    public int ScrollColumn { get; set; } = 1;
}
