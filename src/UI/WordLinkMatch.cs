namespace Sylavo.UI;

/// <summary>
/// Pure comparison of whether a Word hyperlink points at a given URL. Kept free of any Word
/// process so it can be tested on its own. Trailing "/" is ignored, so
/// "https://example.com/x/" and "https://example.com/x" count as the same place.
/// </summary>
internal static class WordLinkMatch
{
    /// <summary>
    /// True when (<paramref name="address"/>, <paramref name="subAddress"/>) — the hyperlink's
    /// Address and SubAddress — point at <paramref name="url"/>. The two are joined with "#" when
    /// SubAddress is present, and the address alone is also compared, so a link matches whether
    /// its fragment is stored in Address or in SubAddress. Comparison ignores case and surrounding
    /// whitespace.
    /// </summary>
    public static bool IsSameUrl(string address, string subAddress, string url)
    {
        string wanted = Normalize(url);
        // A blank URL never matches, even against a blank link address.
        if (wanted.Length == 0) return false;
        string joinedWithFragment = Normalize(subAddress.Length > 0 ? address + "#" + subAddress : address);
        return joinedWithFragment == wanted || Normalize(address) == wanted;
    }

    /// <summary>
    /// Trim runs before TrimEnd('/'), so a slash followed by spaces is still removed; all trailing
    /// slashes are stripped.
    /// </summary>
    private static string Normalize(string s) =>
        s.Trim().TrimEnd('/').ToLowerInvariant();
}
