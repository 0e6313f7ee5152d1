/*
 * Runs a text search over the lines an OCR pass read from one image and turns each matching line
 * into a search result, and it also holds helpers for images stored as zip entries. Each line is
 * tried as read; if that fails and the search is not a regex, it is retried with all whitespace
 * removed, so text whose spacing differs from the query can still match. Images with a sheet name
 * report through the optional sheet callback as SearchResult, while the others report a
 * DocSearchResult carrying the OCR line. ZipImageRefs filters entries by image extension and turns
 * ODF hrefs into relative entry paths.
 */
using System.Text;
using Sylavo.Core.Models;

namespace Sylavo.Core.Ocr;

internal static class OcrTextMatcher
{
    /// <summary>
    /// Drops every char.IsWhiteSpace character, so "a b\tc" becomes "abc".
    /// </summary>
    internal static string RemoveWhitespace(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
            if (!char.IsWhiteSpace(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// <returns>일치한 줄 수</returns>
    public static int Match(ImageRef imageRef, IReadOnlyList<OcrLine> lines, LineMatcher matcher, bool useRegex,
                            Action<DocSearchResult> onMatch, Action<SearchResult>? onSheetMatch = null)
    {
        int found = 0;
        string label = LocaleManager.Get("LocImageText");
        for (int li = 0; li < lines.Count; li++)
        {
            var text = lines[li].Text;
            if (!TryMatch(matcher, text, out int col, out int len, out int count))
            {
                // On a compact retry, text is replaced by the whitespace-free string, so col and
                // len point into it and that is the text the result stores.
                if (useRegex || !TryMatchCompact(matcher, text, out text, out col, out len, out count))
                    continue;
            }
            var snippet = DocSearcher.AppendOccurrences(label, count);
            if (imageRef.SheetName is not null)
            {
                // Without a sheet callback, a sheet image match is skipped and not counted.
                if (onSheetMatch is null) continue;
                onSheetMatch(new SearchResult(imageRef.FilePath, imageRef.SheetName, snippet, text,
                    HitKind.ImageText, imageRef.AnchorCell, imageRef.ShapeName, "", null, CellValueType.String,
                    imageRef.HiddenSheet, false, "", 0, 0, ChartElement.None, -1, -1, "", PivotElement.None, "", "",
                    imageRef.HiddenShape));
            }
            else
            {
                // The line number is 1-based (li + 1), and a snippet from a hidden shape gets the
                // hidden mark.
                onMatch(new DocSearchResult(imageRef.FilePath,
                    imageRef.HiddenShape ? ExcelSearcher.WithHiddenMark(snippet) : snippet,
                    li + 1, col, len, text, false, imageRef.Order, "", false, -1,
                    imageRef.Part, -1, 0, 0, imageRef.AnchorUnit, -1, 0, false, false,
                    ChartElement.None, -1, -1, imageRef.AnchorUnit == DocAnchorUnit.Paragraph,
                    "", WordRevisionKind.None, false, false, null, false,
                    imageRef.ShapeName, false, false, false,
                    SearchContentKind.ImageText, imageRef.OnHiddenSlide, imageRef.HiddenShape, imageRef.ShapeId,
                    imageRef.ImageNo, lines[li]));
            }
            // Counts matching lines, not occurrences; the occurrence count only goes into the
            // snippet.
            found++;
        }
        return found;
    }

    private static bool TryMatch(LineMatcher matcher, string text, out int col, out int len, out int count)
    {
        int firstCol = 0, firstLen = 0, n = 0;
        // FindInLine reports every hit, but only the first position is kept while n counts them
        // all.
        matcher.FindInLine(text, (hc, hl) => { if (n++ == 0) { firstCol = hc; firstLen = hl; } });
        (col, len, count) = (firstCol, firstLen, n);
        return n > 0;
    }

    private static bool TryMatchCompact(LineMatcher matcher, string text, out string compact, out int col, out int len, out int count)
    {
        compact = RemoveWhitespace(text);
        col = len = count = 0;
        // Retries only when removing whitespace changed the text and left something, so "  " gives
        // no retry.
        return compact.Length != text.Length && compact.Length != 0 && TryMatch(matcher, compact, out col, out len, out count);
    }
}

internal static class ZipImageRefs
{
    /// <summary>
    /// Adds .jpe to the scanner's image extensions and matches without regard to case.
    /// </summary>
    static readonly HashSet<string> SupportedExtensions = new(FileScanner.ImageExtensions.Append(".jpe"), StringComparer.OrdinalIgnoreCase);

    internal static bool IsSupportedName(string entryPath)
        => SupportedExtensions.Contains(Path.GetExtension(entryPath));

    internal static ImageRef? Create(System.IO.Compression.ZipArchive zip, string filePath, string entryPath)
    {
        if (string.IsNullOrEmpty(entryPath) || !IsSupportedName(entryPath)) return null;
        var entry = zip.GetEntry(entryPath);
        // Missing or zero-length entries give no reference; otherwise the entry's CRC and length
        // are carried on the reference.
        if (entry is null || entry.Length <= 0) return null;
        return new ImageRef(filePath, ImageRefKind.ZipEntry, 0, 1, entry.FullName, Crc32: entry.Crc32, Length: entry.Length);
    }

    /// <summary>
    /// Turns an ODF href into a zip entry path, so "./Pictures/a.png" becomes "Pictures/a.png", and
    /// returns null for a blank value, an absolute path, a parent reference or anything containing
    /// a colon.
    /// </summary>
    internal static string? OdfHrefToEntry(string? href)
    {
        if (string.IsNullOrWhiteSpace(href)) return null;
        // Backslashes become forward slashes before the checks, so "..\x" is rejected like "../x".
        var value = href.Trim().Replace('\\', '/');
        if (value.StartsWith("./", StringComparison.Ordinal)) value = value[2..];
        if (value.Length == 0 || value.StartsWith('/') || value.StartsWith("../", StringComparison.Ordinal) ||
            value.Contains(':')) return null;
        return value;
    }
}
