using System.Text;

namespace Sylavo.UI;

/// <summary>
/// The text side of the "find this in the Word original" flow — sanitising a cell's text into
/// something Word's Find will accept and cutting it back under a length limit without splitting a
/// surrogate pair or a "^" escape.
/// </summary>
internal static class WordFindText
{
    /// <summary>Default upper bound for the sanitised search text.</summary>
    internal const int MaxLength = 200;

    /// <summary>Word Find's escape character.</summary>
    private const char Caret = '^';

    /// <summary>DEL, treated as unsearchable.</summary>
    private const char Del = '\u007F';

    /// <summary>
    /// Copies the text up to the first character Find cannot match (U+0000–U+001F other than tab,
    /// and U+007F) or until <paramref name="maxLength"/> is reached. A tab is written as "^t" and
    /// "^" is doubled so it matches literally.
    /// </summary>
    internal static string Sanitize(string text) => Sanitize(text, MaxLength);

    internal static string Sanitize(string text, int maxLength)
    {
        // An empty input or a non-positive limit gives an empty string, and a null input also
        // returns here.
        if (string.IsNullOrEmpty(text) || maxLength <= 0) return string.Empty;

        // The capacity is capped near maxLength because the loop stops at or just past the limit.
        var sb = new StringBuilder(Math.Min(text.Length + 1, maxLength + 1));
        foreach (char c in text)
        {
            // The tab check comes before IsUnsearchable, because a tab is below the space
            // character and would otherwise end the copy.
            if (c == '\t') { sb.Append(Caret).Append('t'); }
            else if (IsUnsearchable(c)) break;
            else if (c == Caret) sb.Append(Caret).Append(Caret);
            else sb.Append(c);
            // Two-character escapes can overshoot maxLength; TrimTail cuts them back.
            if (sb.Length >= maxLength) break;
        }
        return TrimTail(sb, maxLength);
    }

    /// <summary>U+0000–U+001F and U+007F — the characters that stop the Sanitize pass.</summary>
    private static bool IsUnsearchable(char c) => c < ' ' || c == Del;

    /// <summary>
    /// Cuts the escaped string under <paramref name="maxLength"/> without splitting a surrogate
    /// pair and drops a trailing odd "^" run, so escapes are only ever emitted whole.
    /// </summary>
    private static string TrimTail(StringBuilder sb, int maxLength)
    {
        int idx = Math.Min(sb.Length, maxLength);
        // If the cut falls right after a high surrogate, that surrogate is dropped so no half pair
        // is left over.
        if (idx > 0 && char.IsHighSurrogate(sb[idx - 1])) idx--;
        int trailingCarets = 0;
        while (trailingCarets < idx && sb[idx - 1 - trailingCarets] == Caret) trailingCarets++;
        if (trailingCarets % 2 == 1) idx--;
        return idx > 0 ? sb.ToString(0, idx) : string.Empty;
    }
}
