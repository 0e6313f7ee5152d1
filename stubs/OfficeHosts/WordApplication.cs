// Stand-in for Microsoft Word's automation server ("Word.Application"), which is not served here.
// Only the members WordNavigator calls to open a document and find and select text in its body;
// the body is the paragraph text of word/document.xml, each paragraph ended by "\r" as in Word.
// It keeps what was opened and selected (OpenedPath, SelectedText, SelectionStart) and shows nothing.
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Sylavo.Stubs.OfficeHosts;

[ProgId("Word.Application")]
public class WordApplication
{
    public WordApplication()
    {
        Documents = new WordDocuments(this);
        Selection = new WordSelection(this);
        Current = this;
    }

    /// <summary>The instance made last (the program keeps one).</summary>
    public static WordApplication? Current { get; private set; }

    public bool Visible { get; set; }
    public int AutomationSecurity { get; set; } = 1;
    public string Version => "16.0";
    public int WindowState { get; set; }
    public WordDocuments Documents { get; }
    public WordDocument? ActiveDocument { get; internal set; }
    public WordSelection Selection { get; }
    public bool Activated { get; private set; }

    public void Activate() => Activated = true;

    public string? OpenedPath { get; internal set; }
    public string? SelectedText => ActiveDocument?.Slice(Selection.Start, Selection.End);
    public int SelectionStart => Selection.Start;
}

public class WordDocuments : IEnumerable
{
    private readonly WordApplication _app;
    private readonly List<WordDocument> _docs = [];
    internal WordDocuments(WordApplication app) => _app = app;

    public int Count => _docs.Count;

    public WordDocument Open(string fileName)
    {
        if (!File.Exists(fileName)) throw new COMException("This file could not be found.", unchecked((int)0x800A1436));
        var doc = new WordDocument(_app, Path.GetFullPath(fileName));
        _docs.Add(doc);
        _app.OpenedPath = doc.FullName;
        return doc;
    }

    public IEnumerator GetEnumerator() => _docs.GetEnumerator();
}

public class WordDocument
{
    private readonly WordApplication _app;
    private readonly List<(int Start, int End)> _paragraphs = [];

    internal WordDocument(WordApplication app, string fullName)
    {
        _app = app;
        FullName = fullName;
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var body = OfficeFile.Part(fullName, "word/document.xml")?.Root?.Element(w + "body");
        var text = new System.Text.StringBuilder();
        foreach (var p in body?.Descendants(w + "p") ?? [])
        {
            int start = text.Length;
            foreach (var e in p.Descendants())
            {
                if (e.Name == w + "t") text.Append(e.Value);
                else if (e.Name == w + "tab") text.Append('\t');
            }
            text.Append('\r');
            _paragraphs.Add((start, text.Length));
        }
        Text = text.ToString();
        Paragraphs = new WordParagraphs(this, _paragraphs);
    }

    public string FullName { get; }
    internal string Text { get; }
    public WordParagraphs Paragraphs { get; }

    public WordRange Content => new(this, 0, Text.Length);

    public WordRange Range(int start, int end) => new(this, start, end);

    public void Activate() => _app.ActiveDocument = this;

    internal string Slice(int start, int end)
    {
        start = Math.Max(0, Math.Min(start, Text.Length));
        end = Math.Max(start, Math.Min(end, Text.Length));
        return Text.Substring(start, end - start);
    }

    internal void Select(int start, int end)
    {
        _app.ActiveDocument = this;
        _app.Selection.Start = start;
        _app.Selection.End = end;
    }
}

public class WordParagraphs : IEnumerable
{
    private readonly WordDocument _doc;
    private readonly List<(int Start, int End)> _items;
    internal WordParagraphs(WordDocument doc, List<(int Start, int End)> items) { _doc = doc; _items = items; }

    public int Count => _items.Count;

    public WordParagraph this[int index] => index >= 1 && index <= _items.Count
        ? new WordParagraph(new WordRange(_doc, _items[index - 1].Start, _items[index - 1].End))
        : throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A1745));

    public IEnumerator GetEnumerator()
    {
        for (int i = 1; i <= _items.Count; i++) yield return this[i];
    }
}

public class WordParagraph
{
    internal WordParagraph(WordRange range) => Range = range;
    public WordRange Range { get; }
}

public class WordRange
{
    private readonly WordDocument _doc;

    internal WordRange(WordDocument doc, int start, int end)
    {
        _doc = doc;
        Start = start;
        End = end;
        Find = new WordFind(this);
    }

    public int Start { get; set; }
    public int End { get; set; }
    public string Text => _doc.Slice(Start, End);
    public WordFind Find { get; }
    public WordRange Duplicate => new(_doc, Start, End);

    public void SetRange(int start, int end) { Start = start; End = end; }

    public void Select() => _doc.Select(Start, End);
}

public class WordSelection
{
    private readonly WordApplication _app;
    internal WordSelection(WordApplication app) { _app = app; Find = new WordFind(null); }

    public int Start { get; internal set; }
    public int End { get; internal set; }
    public string Text => _app.SelectedText ?? string.Empty;
    public WordFind Find { get; }
}

/// <summary>Find over one range: a hit narrows the range to the found text, as Word's Range.Find does.</summary>
public class WordFind
{
    private readonly WordRange? _range;
    internal WordFind(WordRange? range) => _range = range;

    public string Text { get; set; } = string.Empty;
    public bool Forward { get; set; } = true;
    public int Wrap { get; set; }
    public bool Format { get; set; }
    public bool MatchCase { get; set; }
    public bool MatchWholeWord { get; set; }
    public bool MatchWildcards { get; set; }
    public bool MatchSoundsLike { get; set; }
    public bool MatchAllWordForms { get; set; }

    public void ClearFormatting() { }

    public bool Execute()
    {
        if (_range == null || Text.Length == 0) return false;
        if (MatchWildcards) throw new NotSupportedException("wildcard Find is not part of this stand-in");
        // Word's Find escapes: ^t is a tab, ^^ a caret.
        string needle = Text.Replace("^^", "\u0001").Replace("^t", "\t").Replace("\u0001", "^");
        string scope = _range.Text;
        int at = scope.IndexOf(needle, MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        if (at < 0) return false;
        int start = _range.Start + at;
        _range.SetRange(start, start + needle.Length);
        return true;
    }
}
