// Stand-in support for the Office host programs (Excel, Word, PowerPoint), which are not
// served here: reads what the stand-ins need (sheet names, paragraph, note and shape texts, names,
// anchors) out of the OOXML package that a stand-in "opens".
using System.Collections;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Sylavo.Stubs.OfficeHosts;

/// <summary>A 1-based collection, indexed as coll[n] and enumerable; an index out of range throws the host's COM error.</summary>
public class OfficeCollection<T> : IEnumerable
{
    private readonly List<T> _items;
    private readonly string _outOfRange;
    private readonly int _hresult;

    protected OfficeCollection(List<T> items, string outOfRange, int hresult)
    {
        _items = items;
        _outOfRange = outOfRange;
        _hresult = hresult;
    }

    public int Count => _items.Count;

    public T this[int index] => index >= 1 && index <= _items.Count ? _items[index - 1] : throw new COMException(_outOfRange, _hresult);

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

internal static class OfficeFile
{
    public static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public static readonly XNamespace PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>The XML part at path inside the package, or null when the file or part is missing.</summary>
    public static XDocument? Part(string filePath, string partPath)
    {
        try
        {
            using var zip = new ZipArchive(File.OpenRead(filePath), ZipArchiveMode.Read);
            var entry = zip.GetEntry(partPath);
            if (entry == null) return null;
            using var s = entry.Open();
            return XDocument.Load(s);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Relationship id → target part path (resolved against the part's folder).</summary>
    public static Dictionary<string, string> Rels(string filePath, string folder, string relsPath)
    {
        var map = new Dictionary<string, string>();
        var doc = Part(filePath, relsPath);
        if (doc == null) return map;
        foreach (var r in doc.Root!.Elements(PkgRel + "Relationship"))
            map[(string?)r.Attribute("Id") ?? ""] = Resolve(folder, (string?)r.Attribute("Target") ?? "");
        return map;
    }

    /// <summary>The parts that partPath points to by relationships whose type ends in "/" + type.</summary>
    public static List<string> Related(string filePath, string partPath, string type)
    {
        string folder = partPath.Substring(0, partPath.LastIndexOf('/') + 1);
        var doc = Part(filePath, folder + "_rels/" + partPath.Substring(folder.Length) + ".rels");
        return (doc?.Root?.Elements(PkgRel + "Relationship") ?? [])
            .Where(r => ((string?)r.Attribute("Type") ?? "").EndsWith("/" + type))
            .Select(r => Resolve(folder, (string?)r.Attribute("Target") ?? "")).ToList();
    }

    /// <summary>A target ("../x.xml" or "/a/b.xml") as a path inside the package.</summary>
    private static string Resolve(string folder, string target)
        => Uri.UnescapeDataString(new Uri(new Uri("pkg://p/" + folder), target).AbsolutePath.TrimStart('/'));
}
