/*
 * Rebuilds a slice of a line with each ruby reading placed before its base characters, so a marker
 * that touches ruby can be searched for.
 */
using Sylavo.Core.Models;

namespace Sylavo.UI;

// ルビ付きの目印を本文から探し当てる検索文字列を組み立てる。
internal static class WordRubyFind
{
    // lineText の column(1始まり)から matchLength 文字の目印にかかるすべてのルビを含むよう範囲を広げ、
    // 各ルビの読みを親文字の前に挟んだ検索文字列を返す。組み立てられなければ null。
    internal static string? BuildNeedle(
        string lineText,
        System.Collections.Generic.IReadOnlyList<DocRubySpan> spans,
        int column,
        int matchLength)
    {
        if (string.IsNullOrEmpty(lineText) || spans == null || spans.Count == 0) return null;
        if (column < 1 || matchLength <= 0 || column - 1 >= lineText.Length) return null;

        int start = column - 1;
        // The end is clipped to the line, so a match that runs past the line's end is shortened.
        int end = System.Math.Min(start + matchLength, lineText.Length);
        var overlapping = DocRubySpan.Overlapping(spans, start, end - start);
        if (overlapping == null) return null;

        // 目印にかかるルビの全体を含むよう範囲を広げる。
        foreach (var span in overlapping)
        {
            // For line "東京へ" with ruby "とうきょう" at offset 0 and length 2, column 2 and length 1
            // give start 1 and end 2. The range widens to 0..2, and the needle becomes "とうきょう東京".
            if (span.Offset < start) start = span.Offset;
            if (span.End > end) end = span.End;
        }
        if (start < 0 || end > lineText.Length) return null;

        var sb = new System.Text.StringBuilder();
        // Spans must come in ascending, non-overlapping order; otherwise the result is null.
        int at = start;
        foreach (var span in overlapping)
        {
            // 重なり合うルビは組み立てられない。
            if (span.Offset < at) return null;
            sb.Append(lineText, at, span.Offset - at);
            sb.Append(span.Reading);
            sb.Append(lineText, span.Offset, span.Length);
            at = span.End;
        }
        sb.Append(lineText, at, end - at);
        return sb.ToString();
    }
}
