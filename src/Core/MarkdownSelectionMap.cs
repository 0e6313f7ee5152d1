namespace Sylavo.Core;

/// <summary>Selection over <em>rendered</em> markdown text, mapped back to <em>source</em> offsets.</summary>
/// <remarks>
/// The WebView renders markdown to styled text. When the user selects part of a cell and edits it
/// inline, the selection is a substring of the *rendered* string — but the source we must splice
/// into still carries its markup (<c>**</c>, <c>[t](u)</c>, backticks, backslash escapes, …).
/// Rather than improvise that mapping inside a WebView script, this holds both strings plus, for
/// every rendered character, the source offset it came from, so native code can apply the edit to
/// the source bytes.
/// <para>Rendered text is markup-free and gains a single space between native <c>textContent</c>
/// nodes; the source has no such spaces. The normalisation drops whitespace and markup characters
/// from both sides in a <em>consistent</em> way, so matching survives either.</para>
/// <para>When the selection no longer exists verbatim in the source (it was already edited once this
/// session, or spans markup whose rendering we could not reverse) the caller falls back to matching
/// on the text alone.</para>
/// </remarks>
public static partial class MarkdownSelectionMap
{
    /// <summary>The characters whose rendering vanishes entirely.</summary>
    /// <remarks>No markup character ever <em>looks</em> like a word character, so it is always
    /// safe to skip from a match. Everything else is kept.</remarks>
    private const string MarkupChars = "*_`~#>|";

    /// <summary>
    /// Map[k] is the offset in the original string of Text[k]; both always have the same length.
    /// </summary>
    public sealed record Normalized(string Text, int[] Map);

    private static bool IsDropped(char c) => char.IsWhiteSpace(c) || MarkupChars.Contains(c);

    /// <summary>Normalise the <b>rendered</b> text: drop whitespace and all markup characters,
    /// remembering where each surviving character came from.</summary>
    public static Normalized NormalizeRendered(string text)
    {
        var outC = new System.Text.StringBuilder(text.Length);
        var map = new List<int>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (IsDropped(text[i])) continue;
            outC.Append(text[i]);
            map.Add(i);
        }
        return new Normalized(outC.ToString(), map.ToArray());
    }

    /// <summary>Normalise the <b>source</b>: apply each construct's rendering rule (table separator
    /// rows, list markers, escapes, link/image punctuation) and then the same whitespace/markup drop as
    /// <see cref="NormalizeRendered"/>, so the two strings line up.</summary>
    public static Normalized NormalizeSource(string raw)
    {
        var outC = new System.Text.StringBuilder(raw.Length);
        var map = new List<int>(raw.Length);
        int n = raw.Length, i = 0;

        // Table separator rows render to nothing at all (an empty <tr>), and the interior pipes of a
        // data row render to a space each — which the match below already tolerates.
        bool atLineStart = true;
        while (i < n)
        {
            char c = raw[i];

            if (c == '\n') { atLineStart = true; i++; continue; }
            if (atLineStart)
            {
                atLineStart = false;
                int eol = raw.IndexOf('\n', i);
                if (eol < 0) eol = n;
                string line = raw[i..eol];
                // The whole separator row is skipped, so none of its characters reach the map; the
                // newline after it then sets atLineStart again.
                if (TableSeparator().IsMatch(line)) { i = eol; continue; }
                // `- item` / `1. item`: the marker and the whitespace after it are skipped whole.
                var lm = ListMarker().Match(line);
                // Only the marker at the very start of a line counts; a later "- " in the same
                // line goes through the normal path.
                if (lm.Success) { i += lm.Length; continue; }
            }

            // An escaped character is consumed with its backslash; a markup one (e.g. \*) is then
            // dropped just as the rendered side drops it, any other is mapped to the character
            // rather than the backslash.
            if (c == '\\' && i + 1 < n && IsAsciiPunctuation(raw[i + 1]))
            { if (!IsDropped(raw[i + 1])) { outC.Append(raw[i + 1]); map.Add(i + 1); } i += 2; continue; }

            // `![alt](url)`: drop the leading `!` here; the brackets and destination go below.
            if (c == '!' && i + 1 < n && raw[i + 1] == '[') { i++; continue; }

            // link syntax: drop the brackets/parens and the destination
            if (c == '[') { i++; continue; }
            if (c == ']')
            {
                if (i + 1 < n && raw[i + 1] == '(')
                {
                    int close = raw.IndexOf(')', i + 2);
                    // only a same-line destination is real link syntax; otherwise a literal `]`
                    int eol = raw.IndexOf('\n', i + 2);
                    // The destination runs to the first ')' and is dropped whole, so a URL
                    // containing ')' ends early and its tail is treated as text.
                    if (close >= 0 && (eol < 0 || close < eol)) { i = close + 1; continue; }
                }
                // A ']' with no same-line destination is dropped like '[', so "[x]" and "x"
                // normalise alike.
                i++; continue;
            }

            if (IsDropped(c)) { i++; continue; }

            outC.Append(c); map.Add(i); i++;
        }

        return new Normalized(outC.ToString(), map.ToArray());
    }

    /// <summary>Markdown escapes only these as punctuation; a backslash before anything else is literal.</summary>
    static bool IsAsciiPunctuation(char c) => c < 128 && (char.IsPunctuation(c) || char.IsSymbol(c));

    /// <summary>A GFM table's separator row: <c>|---|:--:|--:|</c>.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?\s*$")]
    private static partial System.Text.RegularExpressions.Regex TableSeparator();
    private static partial System.Text.RegularExpressions.Regex TableSeparator() => TableSeparatorRegex;
    private static readonly System.Text.RegularExpressions.Regex TableSeparatorRegex = new(@"^\s*\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?\s*$");

    /// <summary>A list item's rendered marker: a bullet (<c>-</c>, <c>+</c>, <c>*</c>) or an ordered
    /// <c>1.</c> / <c>1)</c> up to nine digits, then whitespace (CommonMark's own limit).</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*([-+*]|\d{1,9}[.)])\s+")]
    private static partial System.Text.RegularExpressions.Regex ListMarker();
    private static partial System.Text.RegularExpressions.Regex ListMarker() => ListMarkerRegex;
    private static readonly System.Text.RegularExpressions.Regex ListMarkerRegex = new(@"^\s*([-+*]|\d{1,9}[.)])\s+");

    public sealed record Located(int Start, int Length, bool Exact);

    /// <summary>Find the rendered needle's source span.</summary>
    /// <remarks>Without a verbatim match, the end of the longest matching prefix nearest
    /// <paramref name="near"/> is returned as a zero-length, inexact anchor; failing that, the
    /// source offset at <paramref name="near"/> itself.</remarks>
    public static Located? Locate(Normalized hay, string needle, int near)
    {
        // With nothing left after normalisation there is no offset to map to, so the caller gets
        // no location at all.
        if (hay.Text.Length == 0) return null;

        if (needle.Length > 0)
        {
            int hit = Nearest(hay.Text, needle, near);
            if (hit >= 0)
            {
                int start = hay.Map[hit];
                // The span ends one past the source offset of the needle's last character, so
                // markup between the first and last matched characters falls inside it.
                int end = hay.Map[hit + needle.Length - 1] + 1;
                return new Located(start, end - start, true);
            }

            // No verbatim match: try progressively shorter prefixes for an anchor.
            for (int use = needle.Length - 1; use >= 1; use--)
            {
                int h = Nearest(hay.Text, needle[..use], near);
                // The anchor sits just after the last character of the matched prefix, e.g. a
                // prefix of 3 found at 10 anchors after the source offset of Text[12].
                if (h >= 0) return new Located(hay.Map[h + use - 1] + 1, 0, false);
            }
        }

        // Reached with an empty needle or when no prefix of even one character occurs; near is
        // clamped so an out-of-range caret still lands on the first or last kept character.
        int clamped = Math.Clamp(near, 0, hay.Text.Length - 1);
        return new Located(hay.Map[clamped], 0, false);
    }

    /// <summary>The occurrence of <paramref name="needle"/> nearest <paramref name="near"/>.</summary>
    /// <remarks>A selection can repeat a phrase (every row of a rule list starts the same way), and
    /// a naive first-hit match then edits the wrong row. Searched in place rather than against
    /// <c>hay[start..]</c>, which copies the suffix once per match.</remarks>
    static int Nearest(string hay, string needle, int near)
    {
        int best = -1, bestD = int.MaxValue;
        for (int p = hay.IndexOf(needle, StringComparison.Ordinal); p >= 0;
             p = p + 1 < hay.Length ? hay.IndexOf(needle, p + 1, StringComparison.Ordinal) : -1)
        {
            int d = Math.Abs(p - near);
            if (d < bestD) { best = p; bestD = d; }
            // The first hit past near is the closest one to its right; any later hit only lies
            // farther away.
            if (p > near) break; // positions only move right from here
        }
        return best;
    }
}
