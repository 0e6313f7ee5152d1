/*
 * Splits a hit label into a leading list of cell references and the remaining location text. Split
 * asks RangeListLength how long that leading list is. RangeListLength reads each reference with
 * AddressLength and accepts a closing "more" marker through MoreLength. The tail is then kept as
 * it is if StartsWithOccurrences matches an occurrence count; otherwise MatchingClose finds its
 * outer bracket pair and Split removes it. Both format matchers try the strings of every language
 * table from AllLanguages, so a label written in any of those languages splits the same way.
 */
using System;
using System.Collections.Generic;

namespace Sylavo.Core;

/// <summary>
/// hit 行のラベルから、グリッドの「セル」列に出す片と「場所」に出す片を切り分ける。
///
/// 先頭から「:」「, 」で繋いだセル参照の並び（または「ほか N 件」表記で打ち切った並び）を
/// セルとし、その残りを場所とする。残りが件数表記（L10n.LocOccurrences）で始まるならそのまま、
/// 対応する括弧で始まるなら括弧を外して場所にする。先頭がセル参照でなければセルは空。
/// </summary>
internal static class CellLabelSplit {
    // セル参照の列文字数・行桁数の上限
    private const int MaxColumnLetters = 3;
    private const int MaxRowDigits = 7;

    /// <summary>
    /// Example, assuming no "more" or occurrence format matches: "A1:B2, C3(Sheet1)" splits into
    /// cell "A1:B2, C3" and tail "(Sheet1)". The tail's bracket closes at index 7, so the location
    /// becomes "Sheet1".
    /// </summary>
    public static (string Cell, string Location) Split(string label)
    {
        if (string.IsNullOrEmpty(label)) return (string.Empty, string.Empty);

        // Zero means the label does not begin with a complete, well-formed list, so no part of it
        // is treated as cells.
        var cellLen = RangeListLength(label);
        if (cellLen == 0)
            return (string.Empty, label); // 全部が場所: セル列は空

        // The leading range list becomes the Cell element of the result.
        var cell = label.Substring(0, cellLen);
        var tail = label.Substring(cellLen);

        if (tail.Length == 0)
            return (cell, string.Empty);
        // An occurrence-count tail is returned unchanged, with any brackets after the count left
        // in place.
        if (StartsWithOccurrences(tail))
            return (cell, tail);

        // Only a tail that starts with '(' and has a matching ')' is unwrapped, and any text after
        // the ')' is kept. For example, "(a)b" becomes "ab".
        var close = MatchingClose(tail);
        return close >= 0
            ? (cell, tail.Substring(1, close - 1) + tail.Substring(close + 1))
            : (cell, tail);
    }

    /// <summary>全言語の文字列表から key の訳文（空でないもの）を集める</summary>
    private static IEnumerable<string> AllLanguages(string key)
    {
        foreach (var table in LocaleManager.AllStrings.Values)
        {
            if (table.TryGetValue(key, out var text) && text.Length > 0)
                yield return text;
        }
    }

    /// <summary>先頭から「:」「, 」で繋いだセル参照の並びの終端位置（0 = 該当なし）</summary>
    private static int RangeListLength(string s)
    {
        // Any malformed item makes the whole list length 0, so a partly matching prefix never
        // counts as cells.
        var len = AddressLength(s, 0);
        if (len == 0) return 0;
        while (true)
        {
            // Only one ':' is allowed per item. "A1:B2:C3" reaches the second ':' at the end check
            // below and returns 0.
            if (len < s.Length && s[len] == ':')
            {
                var next = AddressLength(s, len + 1);
                if (next == 0) return 0;
                len = next;
            }
            // A valid list must end at the end of the string or just before '('. For example, "A1
            // x" returns 0 because a space follows "A1".
            if (len == s.Length || s[len] == '(') return len;
            if (!s.AsSpan(len).StartsWith(", ")) return 0;

            // ", " の後に次のアドレス、または「ほか N 件」表記
            var item = len + 2;
            // The "more" marker is tried before another address. Nothing may follow it except the
            // end of the string or '('.
            var more = MoreLength(s, item);
            if (more > 0) // 「ほか N 件」表記で打ち切られたらその後は続かない
            {
                len = more;
                return len == s.Length || s[len] == '(' ? len : 0;
            }
            var end = AddressLength(s, item);
            if (end == 0) return 0;
            len = end;
        }
    }

    /// <summary>start から始まるセル参照の終端位置（0 = 該当なし）。列は最大 MaxColumnLetters 字・
    /// 行は最大 MaxRowDigits 桁</summary>
    private static int AddressLength(string s, int start)
    {
        // Columns are upper-case A–Z only, with at most three letters, followed by at most seven
        // digits. "AB12" gives 4, "ABCD1" gives 0 because a fourth letter is not a digit, and "A"
        // with no digits gives 0.
        var i = start;
        while (i < s.Length && i - start < MaxColumnLetters && s[i] is >= 'A' and <= 'Z') i++;
        var cols = i - start;
        if (cols == 0) return 0;
        while (i < s.Length && i - start - cols < MaxRowDigits && s[i] is >= '0' and <= '9') i++;
        // If no digit follows the letters, the end equals start + cols, so the address is
        // rejected.
        return i - start == cols ? 0 : i;
    }

    /// <summary>start から始まる「ほか N 件」表記（L10n.CellRangeMore）の終端位置（0 = 該当なし）</summary>
    private static int MoreLength(string s, int start)
    {
        foreach (var fmt in AllLanguages("CellRangeMore"))
        {
            // Each format is split around its "{0}" placeholder. The text before and after it must
            // surround at least one digit, and the first language that matches decides the length.
            var i = fmt.IndexOf("{0}", StringComparison.Ordinal);
            if (i < 0) continue;
            var before = fmt[..i];
            var after = fmt[(i + 3)..];
            if (string.CompareOrdinal(s, start, before, 0, before.Length) != 0)
                continue;
            var digits = start + before.Length;
            while (digits < s.Length && s[digits] is >= '0' and <= '9') digits++;
            if (digits != start + before.Length
                && string.CompareOrdinal(s, digits, after, 0, after.Length) == 0)
                return digits + after.Length;
        }
        return 0;
    }

    /// <summary>開き括弧に対応する閉じ括弧の位置（s[0] が '(' でないか、対応が無ければ -1）</summary>
    private static int MatchingClose(string s)
    {
        // Split only calls this with a non-empty tail, so s[0] is in range.
        if (s[0] != '(') return -1;
        // Depth follows nesting, so "((a)b)" closes at the last ')'. "(a(b)" never returns to
        // depth 0 and gives -1.
        var depth = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>切り出し位置から件数表記（L10n.LocOccurrences）が始まるか</summary>
    private static bool StartsWithOccurrences(string s)
    {
        // This uses the same placeholder split as MoreLength, but anchored at index 0. It only
        // needs the format to match at the start; text may follow it.
        foreach (var fmt in AllLanguages("LocOccurrences"))
        {
            var i = fmt.IndexOf("{0}", StringComparison.Ordinal);
            if (i < 0) continue;
            var prefix = fmt[..i];
            var after = fmt[(i + 3)..];
            if (!s.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var digits = prefix.Length;
            while (digits < s.Length && s[digits] is >= '0' and <= '9') digits++;
            if (digits != prefix.Length
                && string.CompareOrdinal(s, digits, after, 0, after.Length) == 0)
                return true;
        }
        return false;
    }
}
