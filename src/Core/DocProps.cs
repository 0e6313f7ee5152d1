/*
 * Reads a document's title, author, keywords and similar properties out of an already-open zip
 * package and returns them as display-ready entries. When meta.xml exists the ODF reader handles
 * the whole package. Otherwise core.xml, app.xml and custom.xml are read in that order, so the
 * list keeps that order. Any part that is missing or fails to parse adds nothing. Blank values are
 * dropped and the rest are trimmed.
 */
namespace Sylavo.Core;

using System.IO.Compression;
using System.Xml.Linq;
using Models;

// Document properties (title, author, keywords, comments, ...) as a flat list of
// entries, read from OOXML files (docProps/*.xml) and from ODF files (meta.xml).
internal static class DocProps
{
    // ODF carries all document properties in one part with its own schema (no
    // custom.xml, so user-defined fields are <meta:user-defined>).
    private const string OdfMetaPart = "meta.xml";

    private static readonly XNamespace NsDc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace NsCp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    private static readonly XNamespace NsApp = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
    private static readonly XNamespace NsCustom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
    private static readonly XNamespace NsMeta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    private static readonly XNamespace NsOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";

    private const string CorePart = "docProps/core.xml";
    private const string AppPart = "docProps/app.xml";
    private const string CustomPart = "docProps/custom.xml";

    /// <summary>
    /// Array order sets output order for core properties, and each Key is a locale key that
    /// Entry.DisplayName resolves later; Category exists only on this OOXML path.
    /// </summary>
    private static readonly (XName Name, string Key)[] CoreItems =
    [
        (NsDc + "title", "PropTitle"),
        (NsDc + "subject", "PropSubject"),
        (NsDc + "creator", "PropAuthor"),
        (NsCp + "keywords", "PropKeywords"),
        (NsDc + "description", "PropDescription"),
        (NsCp + "category", "PropCategory"),
    ];

    private static readonly (XName Name, string Key)[] AppItems =
    [
        (NsApp + "Company", "PropCompany"),
        (NsApp + "Manager", "PropManager"),
    ];

    /// <summary>
    /// CustomName is non-null only for custom.xml properties and ODF user-defined fields, so those
    /// show their own name while fixed properties show the localized NameKey.
    /// </summary>
    public readonly record struct Entry(string NameKey, string? CustomName, string Value)
    {
        public string DisplayName => CustomName ?? LocaleManager.Get(NameKey);
    }

    public static List<Entry> Read(ZipArchive zip)
    {
        // The mere presence of meta.xml selects ODF, and the OOXML parts are then never consulted
        // even if the package also contains them.
        if (zip.GetEntry(OdfMetaPart) is not null) return ReadOdf(zip);

        var list = new List<Entry>();
        var core = LoadPart(zip, CorePart);
        // A null document or root (part absent or unparsable) skips this whole group without
        // affecting the groups after it.
        if (core?.Root is { } croot)
            foreach (var (name, key) in CoreItems)
                Add(list, key, null, croot.Element(name)?.Value);

        var app = LoadPart(zip, AppPart);
        if (app?.Root is { } aroot)
            foreach (var (name, key) in AppItems)
                Add(list, key, null, aroot.Element(name)?.Value);

        var custom = LoadPart(zip, CustomPart);
        if (custom?.Root is { } droot)
            foreach (var el in droot.Elements(NsCustom + "property"))
            {
                // A custom property's value is the text of its first child element, whatever typed
                // element wraps it; properties whose name attribute is missing or blank are
                // skipped entirely.
                var name = (string?)el.Attribute("name");
                if (!string.IsNullOrWhiteSpace(name))
                    Add(list, "PropCustom", name, el.Elements().FirstOrDefault()?.Value);
            }

        return list;
    }

    // Entry order follows the OOXML path (Title, Subject, Author, Keywords,
    // Description, [custom]); user-defined fields land where custom.xml
    // properties land.
    internal static List<Entry> ReadOdf(ZipArchive zip)
    {
        var list = new List<Entry>();
        // A meta.xml whose root lacks an office:meta child yields an empty list, not an OOXML
        // fallback.
        var root = LoadPart(zip, OdfMetaPart)?.Root?.Element(NsOffice + "meta");
        if (root is null) return list;

        Add(list, "PropTitle", null, root.Element(NsDc + "title")?.Value);
        Add(list, "PropSubject", null, root.Element(NsDc + "subject")?.Value);
        // The author the user set is <meta:initial-creator>; dc:creator is the
        // editor who last saved. Initial wins.
        Add(list, "PropAuthor", null, root.Element(NsMeta + "initial-creator")?.Value
            ?? root.Element(NsDc + "creator")?.Value);
        // Each meta:keyword is trimmed and empties removed before joining, so " a ", "" and "b"
        // become "a, b"; with no keywords the empty join is dropped by Add.
        Add(list, "PropKeywords", null, string.Join(", ",
            root.Elements(NsMeta + "keyword").Select(k => k.Value.Trim()).Where(k => k.Length > 0)));
        Add(list, "PropDescription", null, root.Element(NsDc + "description")?.Value);

        foreach (var ud in root.Elements(NsMeta + "user-defined"))
        {
            // The name attribute is namespaced here, unlike custom.xml, and ud.Value concatenates
            // all text inside the element.
            var name = (string?)ud.Attribute(NsMeta + "name");
            if (!string.IsNullOrWhiteSpace(name))
                Add(list, "PropCustom", name, ud.Value);
        }

        return list;
    }

    /// <summary>
    /// Null or whitespace-only values produce no entry, and stored values are trimmed, so "  Draft
    /// " is stored as "Draft".
    /// </summary>
    private static void Add(List<Entry> list, string key, string? customName, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            list.Add(new Entry(key, customName, value.Trim()));
    }

    private static XDocument? LoadPart(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        if (entry is null) return null;
        // IOException and SafeZip.LimitExceededException are not caught and reach the caller;
        // every other failure, such as malformed XML, is logged at debug level and treated as an
        // absent part.
        try
        {
            using var stream = entry.Open();
            return SafeXml.Load(stream);
        }
        catch (Exception ex) when (ex is not IOException and not SafeZip.LimitExceededException)
        {
            AppLog.Debug("DocProps.LoadPart: " + path, ex);
            return null;
        }
    }
}
