/*
 * Splits page text into lines at '\n', drops a trailing '\r', runs the matcher on each non-empty
 * line and collects its matches as absolute page offsets.
 */
namespace Sylavo.Core;

internal static class PdfTextHighlight
{
    public static List<(int Start, int Length)> Find(string pageText, LineMatcher matcher)
    {
        var spans = new List<(int Start, int Length)>();
        var lineStart = 0;
        while (lineStart <= pageText.Length)
        {
            var newline = pageText.IndexOf('\n', lineStart);
            var lineEnd = newline < 0 ? pageText.Length : newline;
            var contentEnd = lineEnd > lineStart && pageText[lineEnd - 1] == '\r' ? lineEnd - 1 : lineEnd;
            if (contentEnd > lineStart)
            {
                var offset = lineStart;
                // Matcher columns are one-based, so a line starting at offset 10 with column 3
                // yields start 12.
                matcher.FindInLine(pageText[lineStart..contentEnd], (col, len) => spans.Add((offset + col - 1, len)));
            }

            if (newline < 0)
            {
                break;
            }

            lineStart = newline + 1;
        }

        return spans;
    }
}
