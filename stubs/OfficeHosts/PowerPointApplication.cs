// Stand-in for Microsoft PowerPoint's automation server ("PowerPoint.Application"), which is not
// served here. Only the members PowerPointNavigator calls to open a presentation, go to a slide
// and select a shape, a picture or characters in a shape's text, on the slide or its notes page;
// slides, notes pages and shapes come from the .pptx (text boxes and pictures). It keeps what was
// opened and selected (OpenedPath, CurrentSlide, SelectedShape, SelectedText) and shows nothing.
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Sylavo.Stubs.OfficeHosts;

/// <summary>
/// Records what a caller does in properties instead of driving PowerPoint, and nothing is shown.
/// Open reads the slides from the .pptx and ignores readOnly and untitled, which PowerPoint honors.
/// Activate does nothing, where PowerPoint brings its window forward. Version is fixed at "16.0",
/// where PowerPoint reports the installed version.
/// </summary>
[ProgId("PowerPoint.Application")]
public class PowerPointApplication
{
    public PowerPointApplication()
    {
        Presentations = new PptPresentations(this);
        Current = this;
    }

    /// <summary>The instance made last (the program keeps one).</summary>
    public static PowerPointApplication? Current { get; private set; }

    public int Visible { get; set; }
    public int AutomationSecurity { get; set; } = 1;
    public string Version => "16.0";
    public int WindowState { get; set; } = 1;
    public PptPresentations Presentations { get; }
    public PptWindow? ActiveWindow { get; internal set; }

    public void Activate() { }

    /// <summary>The presentation opened or brought up last.</summary>
    public string? OpenedPath { get; internal set; }
    public int CurrentSlide { get; internal set; }
    public string? SelectedShape { get; internal set; }
    public string? SelectedText { get; internal set; }
}

public class PptPresentations : IEnumerable
{
    private readonly PowerPointApplication _app;
    private readonly List<PptPresentation> _items = [];
    internal PptPresentations(PowerPointApplication app) => _app = app;

    public int Count => _items.Count;

    public PptPresentation Open(string fileName, int readOnly, int untitled, int withWindow)
    {
        if (!File.Exists(fileName)) throw new COMException("PowerPoint could not open the file.", unchecked((int)0x80004005));
        var pres = new PptPresentation(_app, Path.GetFullPath(fileName), withWindow != 0);
        _items.Add(pres);
        _app.OpenedPath = pres.FullName;
        _app.CurrentSlide = pres.Slides.Count > 0 ? 1 : 0;
        return pres;
    }

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public class PptPresentation
{
    internal PptPresentation(PowerPointApplication app, string fullName, bool withWindow)
    {
        FullName = fullName;
        var slides = new List<PptSlide>();
        XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        var rels = OfficeFile.Rels(fullName, "ppt/", "ppt/_rels/presentation.xml.rels");
        var pres = OfficeFile.Part(fullName, "ppt/presentation.xml");
        foreach (var id in pres?.Root?.Element(p + "sldIdLst")?.Elements(p + "sldId") ?? [])
        {
            string rid = (string?)id.Attribute(OfficeFile.Rel + "id") ?? "";
            if (rels.TryGetValue(rid, out var part))
                slides.Add(new PptSlide(app, slides.Count + 1, OfficeFile.Part(fullName, part),
                    OfficeFile.Related(fullName, part, "notesSlide").Select(n => OfficeFile.Part(fullName, n)).FirstOrDefault()));
        }
        Slides = new PptCollection<PptSlide>(slides);
        var windows = new List<PptWindow>();
        if (withWindow)
        {
            var win = new PptWindow(app, fullName);
            windows.Add(win);
            app.ActiveWindow = win;
        }
        Windows = new PptCollection<PptWindow>(windows);
    }

    public string FullName { get; }
    public PptCollection<PptSlide> Slides { get; }
    public PptCollection<PptWindow> Windows { get; }
}

public class PptCollection<T> : OfficeCollection<T>
{
    internal PptCollection(List<T> items) : base(items, "Integer out of range.", unchecked((int)0x80070057)) { }
}

public class PptWindow
{
    private readonly PowerPointApplication _app;
    private readonly string _path;
    internal PptWindow(PowerPointApplication app, string path) { _app = app; _path = path; View = new PptView(app); }

    /// <summary>ppViewNormal.</summary>
    public int ViewType { get; set; } = 9;
    public PptView View { get; }

    public void Activate()
    {
        _app.ActiveWindow = this;
        _app.OpenedPath = _path;
    }
}

public class PptView
{
    private readonly PowerPointApplication _app;
    internal PptView(PowerPointApplication app) => _app = app;

    /// <summary>Going to a slide drops the selection, as in PowerPoint.</summary>
    public void GotoSlide(int index)
    {
        _app.CurrentSlide = index;
        _app.SelectedShape = null;
        _app.SelectedText = null;
    }
}

public class PptSlide
{
    private readonly Lazy<PptSlide> _notesPage;

    internal PptSlide(PowerPointApplication app, int index, XDocument? xml, XDocument? notes = null)
    {
        _notesPage = new(() => new PptSlide(app, index, notes));
        SlideIndex = index;
        XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        var shapes = new List<PptShape>();
        // Only p:sp and p:pic elements are read, and Descendants flattens groups into their
        // members. PowerPoint's Shapes lists a group as one shape and also holds tables, charts
        // and connectors, so here HasTable, HasChart and HasSmartArt stay 0.
        foreach (var e in xml?.Root?.Descendants() ?? [])
        {
            bool isText = e.Name == p + "sp";
            if (!isText && e.Name != p + "pic") continue;
            var nv = e.Descendants(p + "cNvPr").FirstOrDefault();
            // Only a:t runs are joined. PowerPoint returns a line break (a:br) as a vertical-tab
            // character, which this text leaves out.
            string? text = isText
                ? string.Join("\r", e.Descendants(a + "p").Select(para => string.Concat(para.Descendants(a + "t").Select(t => t.Value))))
                : null;
            // Every p:sp gets type 17, msoTextBox, although PowerPoint reports placeholders and
            // auto shapes with their own types.
            shapes.Add(new PptShape(app, this, (string?)nv?.Attribute("name") ?? "", (int?)nv?.Attribute("id") ?? 0,
                isText ? 17 : 13, text, (string?)nv?.Attribute("descr") ?? "", (string?)nv?.Attribute("title") ?? ""));
        }
        Shapes = new PptCollection<PptShape>(shapes);
    }

    public int SlideIndex { get; }
    public PptCollection<PptShape> Shapes { get; }
    /// <summary>The slide's notes page; its shapes are selected while the slide is the current one.</summary>
    public PptSlide NotesPage => _notesPage.Value;
}

public class PptShape
{
    private readonly PowerPointApplication _app;
    private readonly PptSlide _slide;

    internal PptShape(PowerPointApplication app, PptSlide slide, string name, int id, int type, string? text, string alt, string title)
    {
        _app = app;
        _slide = slide;
        Name = name;
        Id = id;
        Type = type;
        AlternativeText = alt;
        Title = title;
        if (text != null) TextFrame = new PptTextFrame(new PptTextRange(this, text, 1, text.Length));
    }

    public string Name { get; }
    public int Id { get; }
    /// <summary>msoTextBox (17) or msoPicture (13).</summary>
    public int Type { get; }
    public int Visible { get; set; } = -1;
    public string AlternativeText { get; }
    public string Title { get; }
    public int HasSmartArt => 0;
    public int HasTable => 0;
    public int HasChart => 0;
    public int HasTextFrame => TextFrame != null ? -1 : 0;
    public PptTextFrame? TextFrame { get; }

    public void Select() => Select(null);

    internal void Select(string? text)
    {
        if (_app.CurrentSlide != _slide.SlideIndex)
            throw new COMException("Shape.Select : Invalid request. The shape is not on the current slide.", unchecked((int)0x80048240));
        _app.SelectedShape = Name;
        _app.SelectedText = text;
    }
}

public class PptTextFrame
{
    internal PptTextFrame(PptTextRange range) => TextRange = range;
    public int HasText => TextRange.Text.Length > 0 ? -1 : 0;
    public PptTextRange TextRange { get; }
}

public class PptTextRange
{
    private readonly PptShape _shape;
    private readonly string _all;

    internal PptTextRange(PptShape shape, string all, int start, int length)
    {
        _shape = shape;
        _all = all;
        Start = start;
        Length = length;
    }

    public int Start { get; }
    public int Length { get; }
    public string Text => _all.Substring(Start - 1, Length);

    /// <summary>1-based, clipped to the text as PowerPoint does.</summary>
    public PptTextRange Characters(int start, int length)
    {
        int s = Math.Max(1, Math.Min(start, _all.Length + 1));
        int len = Math.Max(0, Math.Min(length, _all.Length - s + 1));
        return new PptTextRange(_shape, _all, s, len);
    }

    public void Select() => _shape.Select(Text);
}
