// Stand-in for Microsoft Word's automation server ("Word.Application"), which is not served here.
// Only the members WordNavigator calls to open a document and find and select text in its body, a
// comment's scope, a header or footer, a footnote or an endnote; each story is the paragraph text of
// its part (word/document.xml, comments, headers, footers, notes), each paragraph ended by "\r" as
// in Word. It keeps what was opened and selected (OpenedPath, SelectedStory, SelectedText,
// SelectionStart) and shows nothing.
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Sylavo.Stubs.OfficeHosts;

/// <summary>
/// Keeps the selection as a story plus offsets instead of driving Word. Activate only sets
/// Activated, Version is fixed at "16.0", and Documents.Open takes the file name alone, where Word
/// accepts many options.
/// </summary>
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
    public WordWindow ActiveWindow { get; } = new();
    public bool Activated { get; private set; }

    public void Activate() => Activated = true;

    /// <summary>The document opened or brought up last.</summary>
    public string? OpenedPath { get; internal set; }
    /// <summary>"Body", "Footnote 1", "Section 1 primary footer" and so on.</summary>
    public string? SelectedStory => Selection.Story?.Name;
    public string? SelectedText => Selection.Story?.Slice(Selection.Start, Selection.End);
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

/// <summary>One story's text (the body, a comment, a header or footer, a note); selecting in it records it.</summary>
public class WordStory
{
    internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private readonly WordDocument? _doc;

    internal WordStory(WordDocument? doc, string name, XElement? part, Dictionary<(string, string), int>? marks = null)
    {
        _doc = doc ?? (WordDocument)this; // the body is the document's own story
        Name = name;
        var text = new System.Text.StringBuilder();
        foreach (var p in part?.Descendants(W + "p") ?? [])
        {
            int start = text.Length;
            foreach (var e in p.Descendants())
            {
                // Offsets count only w:t text, tabs and one "\r" per paragraph. Word also counts
                // line breaks, fields, note and comment reference marks and table cell ends as
                // characters, so positions here match Word's only in text without them.
                if (e.Name == W + "t") text.Append(e.Value);
                else if (e.Name == W + "tab") text.Append('\t');
                else if (marks != null && (string?)e.Attribute(W + "id") is { } id) marks[(e.Name.LocalName, id)] = text.Length;
            }
            text.Append('\r');
            ParagraphRanges.Add((start, text.Length));
        }
        Text = text.ToString();
    }

    public string Name { get; }
    internal string Text { get; }
    internal List<(int Start, int End)> ParagraphRanges { get; } = [];
    internal WordRange Whole => new(this, 0, Text.Length);

    internal string Slice(int start, int end)
    {
        start = Math.Max(0, Math.Min(start, Text.Length));
        end = Math.Max(start, Math.Min(end, Text.Length));
        return Text.Substring(start, end - start);
    }

    internal void Select(int start, int end)
    {
        _doc!.App.ActiveDocument = _doc;
        _doc.App.Selection.Story = this;
        _doc.App.Selection.Start = start;
        _doc.App.Selection.End = end;
    }
}

public class WordDocument : WordStory
{
    private static readonly string[] HeaderFooterTypes = ["default", "first", "even"];

    internal WordDocument(WordApplication app, string fullName) : this(app, fullName, [],
        OfficeFile.Part(fullName, "word/document.xml")?.Root?.Element(W + "body"))
    { }

    private WordDocument(WordApplication app, string fullName, Dictionary<(string, string), int> marks, XElement? body)
        : base(null, "Body", body, marks)
    {
        App = app;
        FullName = fullName;
        Paragraphs = new WordParagraphs(this, ParagraphRanges);
        var rels = OfficeFile.Rels(fullName, "word/", "word/_rels/document.xml.rels");

        // Comments in word/comments.xml order, their scope between the body's range marks.
        var comments = new List<WordComment>();
        foreach (var c in OfficeFile.Part(fullName, "word/comments.xml")?.Root?.Elements(W + "comment") ?? [])
        {
            string id = (string?)c.Attribute(W + "id") ?? "";
            int start = marks.TryGetValue(("commentRangeStart", id), out int s) ? s : marks.TryGetValue(("commentReference", id), out s) ? s : 0;
            int end = marks.TryGetValue(("commentRangeEnd", id), out int e) ? e : start;
            comments.Add(new WordComment(new WordStory(this, "Comment " + (comments.Count + 1), c), (string?)c.Attribute(W + "author") ?? "",
                new WordRange(this, start, end), new WordRange(this, end, end)));
        }
        Comments = new WordCollection<WordComment>(comments);

        // Notes in the order of their references in the body, as Word numbers them.
        WordCollection<WordNote> Notes(string kind, string part)
        {
            var byId = OfficeFile.Part(fullName, part)?.Root?.Elements(W + kind).ToDictionary(n => (string?)n.Attribute(W + "id") ?? "") ?? [];
            var order = body?.Descendants(W + kind + "Reference").Select(r => (string?)r.Attribute(W + "id") ?? "").Distinct() ?? [];
            return new WordCollection<WordNote>(order.Where(byId.ContainsKey)
                .Select((id, i) => new WordNote(new WordStory(this, char.ToUpperInvariant(kind[0]) + kind.Substring(1) + " " + (i + 1), byId[id]))).ToList());
        }
        Footnotes = Notes("footnote", "word/footnotes.xml");
        Endnotes = Notes("endnote", "word/endnotes.xml");

        // One section per w:sectPr, each with its header and footer references by type.
        var sections = new List<WordSection>();
        foreach (var sect in body?.Descendants(W + "sectPr") ?? [])
        {
            int n = sections.Count + 1;
            WordHeadersFooters Parts(string kind) => new(HeaderFooterTypes.Select(t =>
            {
                string? rid = (string?)sect.Elements(W + kind + "Reference").FirstOrDefault(r => (string?)r.Attribute(W + "type") == t)?.Attribute(OfficeFile.Rel + "id");
                bool exists = rid != null && rels.ContainsKey(rid);
                // A section with no reference of a type gets an empty story and Exists false. In
                // Word, a later section without one takes the previous section's header or footer,
                // and Exists is always true for the primary one.
                return new WordHeaderFooter(new WordStory(this, $"Section {n} {t} {kind}", exists ? OfficeFile.Part(fullName, rels[rid!])?.Root : null), exists);
            }).ToList());
            sections.Add(new WordSection(Parts("header"), Parts("footer")));
        }
        Sections = new WordCollection<WordSection>(sections);
    }

    internal WordApplication App { get; }
    public string FullName { get; }
    public WordParagraphs Paragraphs { get; }
    public WordCollection<WordComment> Comments { get; }
    public WordCollection<WordNote> Footnotes { get; }
    public WordCollection<WordNote> Endnotes { get; }
    public WordCollection<WordSection> Sections { get; }

    public WordRange Content => new(this, 0, Text.Length);

    public WordRange Range(int start, int end) => new(this, start, end);

    public void Activate()
    {
        App.ActiveDocument = this;
        App.OpenedPath = FullName;
    }
}

public class WordCollection<T> : OfficeCollection<T>
{
    internal WordCollection(List<T> items)
        : base(items, "The requested member of the collection does not exist.", unchecked((int)0x800A1745)) { }
}

public class WordComment
{
    internal WordComment(WordStory text, string author, WordRange scope, WordRange reference)
    {
        Range = text.Whole;
        Author = author;
        Scope = scope;
        Reference = reference;
    }

    public WordRange Range { get; }
    public string Author { get; }
    /// <summary>The commented body text.</summary>
    public WordRange Scope { get; }
    public WordRange Reference { get; }
}

public class WordNote
{
    internal WordNote(WordStory story) => Range = story.Whole;
    public WordRange Range { get; }
}

public class WordSection
{
    internal WordSection(WordHeadersFooters headers, WordHeadersFooters footers) { Headers = headers; Footers = footers; }
    public WordHeadersFooters Headers { get; }
    public WordHeadersFooters Footers { get; }
}

/// <summary>Indexed by wdHeaderFooterPrimary (1), FirstPage (2) and EvenPages (3).</summary>
public class WordHeadersFooters
{
    private readonly List<WordHeaderFooter> _items;
    internal WordHeadersFooters(List<WordHeaderFooter> items) => _items = items;

    public WordHeaderFooter this[int index] => index >= 1 && index <= _items.Count
        ? _items[index - 1]
        : throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A1745));
}

public class WordHeaderFooter
{
    private readonly WordStory _story;
    internal WordHeaderFooter(WordStory story, bool exists) { _story = story; Exists = exists; }

    public bool Exists { get; }
    public WordRange Range => _story.Whole;
}

public class WordWindow
{
    public WordView View { get; } = new();
}

public class WordView
{
    /// <summary>wdPrintView is 3.</summary>
    public int Type { get; set; } = 3;
}

public class WordParagraphs : IEnumerable
{
    private readonly WordStory _doc;
    private readonly List<(int Start, int End)> _items;
    internal WordParagraphs(WordStory doc, List<(int Start, int End)> items) { _doc = doc; _items = items; }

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
    private readonly WordStory _doc;

    internal WordRange(WordStory doc, int start, int end)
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
    /// <summary>
    /// Selection.Find has no range, so its Execute always returns false. Word searches from the
    /// selection and moves the selection to the hit.
    /// </summary>
    internal WordSelection(WordApplication app) { _app = app; Find = new WordFind(null); }

    public int Start { get; internal set; }
    public int End { get; internal set; }
    internal WordStory? Story { get; set; }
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

    /// <summary>
    /// Forward, Wrap, Format, MatchWholeWord, MatchSoundsLike and MatchAllWordForms are ignored,
    /// and the first hit in the range is taken. Escapes other than ^t and ^^, such as ^p, are
    /// matched literally, unlike in Word.
    /// </summary>
    public bool Execute()
    {
        if (_range == null || Text.Length == 0) return false;
        // Wildcard searches throw here, where Word runs them.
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
