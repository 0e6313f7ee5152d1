using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Sylavo.UI;

/// <summary>A named, id-keyed shape (v1.0.28).</summary>
internal readonly record struct ImageShapeCandidate(string Name, int Id, bool IsPicture);

/// <summary>
/// Word image-candidate picker (v1.0.28). A backup item keeps (title, id). Matching goes by exact id
/// first, then by a unique title (falling back to the nth picture when the title is ambiguous),
/// then by the nth picture; <see cref="None"/> when nothing resolves.
/// </summary>
internal static class ImageShapePick
{
    /// <summary>-1 = unresolved → caller falls through (null).</summary>
    internal const int None = -1;

    /// <summary>
    /// Returns an index into candidates, or None. An empty name skips the title step; id 0 or less
    /// skips the id step.
    /// </summary>
    internal static int Pick(IReadOnlyList<ImageShapeCandidate> candidates, string name, int id, int imageNo)
    {
        if (id > 0)
        {
            // v1.0.28: exact id first (pre-id backup → 0 = skip this step).
            for (int i = 0; i < candidates.Count; i++)
                if (candidates[i].Id == id) return i;
        }

        // v1.0.11: nth picture (the natural render order) …
        int nth = NthPicture(candidates, imageNo);
        if (name.Length > 0)
        {
            int named = -1, hits = 0;
            for (int i = 0; i < candidates.Count; i++)
                if (candidates[i].Name == name) { hits++; named = named < 0 ? i : named; }
            // A single match wins over the nth slot, so a moved image is still found by its title.
            if (hits == 1) return named;                          // unambiguous title → it (e.g. a reorder)
            // Several shapes share the title: the nth picture wins only if it carries that title
            // too, else the first holder of the title.
            if (hits > 1) return nth >= 0 && candidates[nth].Name == name ? nth : named;   // disambiguate
        }
        // Reached when the title is empty or matches nothing; may be None.
        return nth;                                               // title not found → original slot
    }

    private static int NthPicture(IReadOnlyList<ImageShapeCandidate> candidates, int imageNo)
    {
        // imageNo is 1-based; 0 or below never resolves.
        if (imageNo < 1) return None;
        int n = 0;
        for (int i = 0; i < candidates.Count; i++)
            if (candidates[i].IsPicture && ++n == imageNo) return i;
        return None;
    }
}

/// <summary>
/// v1.0.4: a Word image's human-given <c>wp:docPr</c> name + id — newer Word emits no <c>descr</c>
/// (alt text), but the shape name / id survive <c>WordOpenXML</c> and are an immediate, readable id.
/// </summary>
internal static partial class WordDocPr
{
    [GeneratedRegex("<wp:docPr\\b[^>]*>")]
    private static partial Regex DocPrTag();
    private static partial Regex DocPrTag() => DocPrTagRegex;
    private static readonly Regex DocPrTagRegex = new("<wp:docPr\\b[^>]*>");

    /// <summary>
    /// The leading whitespace keeps attributes such as "descr" or "noname" from matching.
    /// </summary>
    [GeneratedRegex("\\s(name|id)=\"([^\"]*)\"")]
    private static partial Regex Attr();
    private static partial Regex Attr() => AttrRegex;
    private static readonly Regex AttrRegex = new("\\s(name|id)=\"([^\"]*)\"");

    /// <summary>(name, id) of the first <c>wp:docPr</c>; id 0 = none/unparsed (encoded → decoded).</summary>
    internal static (string Name, int Id) Parse(string? wordOpenXml)
    {
        if (string.IsNullOrEmpty(wordOpenXml)) return (string.Empty, 0);
        var tag = DocPrTag().Match(wordOpenXml);
        if (!tag.Success) return (string.Empty, 0);

        string name = string.Empty;
        int id = 0;
        // A repeated attribute overwrites the earlier value, so the last one wins.
        foreach (Match m in Attr().Matches(tag.Value))
        {
            // Decode FIRST so an encoded name (entity form) yields the true displayed name.
            string value = WebUtility.HtmlDecode(m.Groups[2].Value);
            // Any attribute other than "name" is the id; a non-numeric id resets it to 0.
            if (m.Groups[1].Value == "name") name = value;
            else if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) id = 0;
        }
        return (name, id);
    }
}
