// Stand-in for Microsoft Excel's automation server ("Excel.Application"), which is not served
// here. Only the members ExcelNavigator calls to open a book, reach a sheet and select a range;
// it keeps what was opened and selected (OpenedPath, SelectedSheet, SelectedAddress) and shows nothing.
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
    public string Version => "16.0";
    public int WindowState { get; set; } = -4143;
    public int Hwnd => 0;
    public int DisplayCommentIndicator { get; set; } = -1;
    public ExcelWorkbooks Workbooks { get; }
    public ExcelWorkbook? ActiveWorkbook { get; internal set; }
    public ExcelWindow ActiveWindow { get; } = new();

    public string? OpenedPath { get; internal set; }
    public string? SelectedSheet { get; internal set; }
    public string? SelectedAddress { get; internal set; }

    internal static COMException BadIndex(string what) => new($"{what} not found", DispEBadIndex);
}

public class ExcelWorkbooks : IEnumerable
{
    private readonly ExcelApplication _app;
    private readonly List<ExcelWorkbook> _books = [];

    internal ExcelWorkbooks(ExcelApplication app) => _app = app;

    public int Count => _books.Count;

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
        // Sheet names and visibility from xl/workbook.xml.
        XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var wb = OfficeFile.Part(fullName, "xl/workbook.xml");
        foreach (var s in wb?.Root?.Element(x + "sheets")?.Elements(x + "sheet") ?? [])
        {
            int visible = (string?)s.Attribute("state") switch { "hidden" => 0, "veryHidden" => 2, _ => -1 };
            _sheets.Add(new ExcelWorksheet(app, (string?)s.Attribute("name") ?? "", visible));
        }
        Worksheets = new ExcelSheets(_sheets);
    }

    public string FullName { get; }
    public ExcelSheets Worksheets { get; }
    public ExcelWorksheet? ActiveSheet => _app.ActiveWorkbook == this ? _activeSheet ?? _sheets.FirstOrDefault() : _sheets.FirstOrDefault();
    internal ExcelWorksheet? _activeSheet;

    public void Activate() => _app.ActiveWorkbook = this;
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
    private readonly ExcelApplication _app;

    internal ExcelWorksheet(ExcelApplication app, string name, int visible)
    {
        _app = app;
        Name = name;
        Visible = visible;
        Range = new ExcelRanges(this);
    }

    public string Name { get; }
    public int Visible { get; set; }
    public ExcelRanges Range { get; }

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
    }
}

/// <summary>Worksheet.Range[address].</summary>
public class ExcelRanges
{
    private readonly ExcelWorksheet _sheet;
    internal ExcelRanges(ExcelWorksheet sheet) => _sheet = sheet;

    public ExcelRange this[string address] => new(_sheet, address);
}

public class ExcelRange
{
    private readonly ExcelWorksheet _sheet;
    internal ExcelRange(ExcelWorksheet sheet, string address) { _sheet = sheet; Address = address; }

    public string Address { get; }

    public void Select() => _sheet.Select(Address);
}

public class ExcelWindow
{
    public int View { get; set; } = 1;
    public int ScrollRow { get; set; } = 1;
    public int ScrollColumn { get; set; } = 1;
}
