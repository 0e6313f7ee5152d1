/*
 * Finds a query inside single lines of text and reports each hit's column and length in the
 * original, unnormalized line. Create normalizes the query once with the width and kana options
 * and, in regex mode, builds the regex from the normalized query. FindInLine normalizes each line
 * the same way, then uses regex, whole-line or substring matching. A position map from
 * normalization turns positions back into original ones. SplitLines breaks text into the lines
 * that FindInLine takes.
 */
using System.Text.RegularExpressions;

namespace Sylavo.Core;

/// <summary>
/// 行単位の照合ロジックを Excel/Word/PDF/Markdown/テキスト共通で扱う。
/// 検索語は Create で正規化し、行テキストも同じ正規化を通して照合する。
/// </summary>
internal sealed class LineMatcher
{
    private readonly string _normQuery;
    private readonly bool _exact;
    private readonly bool _useRegex;
    private readonly ExcelSearcher.NormalizeOptions _norm;
    private readonly Regex? _regex;
    private readonly StringComparison _comparison;
    /// <summary>
    /// An optional counter that is told about each regex timeout; when it is null, timeouts are
    /// only logged.
    /// </summary>
    private readonly RegexTimeoutBudget? _budget;

    private LineMatcher(string normQuery, bool exact, bool useRegex,
        ExcelSearcher.NormalizeOptions norm, Regex? regex, StringComparison comparison,
        RegexTimeoutBudget? budget)
    {
        _normQuery = normQuery;
        _exact = exact;
        _useRegex = useRegex;
        _norm = norm;
        _regex = regex;
        _comparison = comparison;
        _budget = budget;
    }

    /// <summary>検索器を生成する。正規表現モードで query が無効な場合は null。</summary>
    public static LineMatcher? Create(string query, bool exactMatch, bool caseSensitive, bool ignoreWidth, bool useRegex, bool unifyKana = false, RegexTimeoutBudget? budget = null)
    {
        var norm = new ExcelSearcher.NormalizeOptions(ignoreWidth, unifyKana);
        string normQuery = norm.Apply(query);

        Regex? regex = null;
        if (useRegex)
        {
            regex = ExcelSearcher.TryCreateSearchRegex(normQuery, exactMatch, caseSensitive);
            // An invalid pattern yields no matcher at all, so callers must treat null as an
            // unusable query.
            if (regex == null) return null;
        }

        var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return new LineMatcher(normQuery, exactMatch, useRegex, norm, regex, cmp, budget);
    }

    /// <summary>行 <paramref name="line"/> を検索し、ヒットごとに元の行での 1 始まりの列番号と
    /// ヒット長さをコールバックに渡す。</summary>
    public void FindInLine(string line, Action<int, int> onHit)
    {
        int[]? map = null;
        // With no normalization, positions already refer to the original line. A hit that ends at
        // the line's end looks up map at s.Length, so the map must reach one entry past the last
        // character.
        int Org(int g) => map == null ? g : map[g];

        string s = _norm.Any ? _norm.Apply(line, out map) : line;

        if (_useRegex)
        {
            try
            {
                // Matches is evaluated lazily, so a timeout is raised partway through the loop.
                // Hits found before it have already gone to onHit, and the rest of the line is
                // skipped.
                foreach (Match m in _regex!.Matches(s))
                {
                    int start = Org(m.Index), end = Org(m.Index + m.Length);
                    onHit(start + 1, end - start); // 列番号は 1 始まり
                }
            }
            catch (RegexMatchTimeoutException ex)
            {
                AppLog.Debug("LineMatcher.FindInLine: regex timeout", ex);
                _budget?.Hit();
            }
            return;
        }

        if (_exact)
        {
            if (string.Equals(s, _normQuery, _comparison))
            {
                // A whole-line hit uses the original line's length, not the normalized one.
                onHit(1, line.Length);
            }
            return;
        }

        if (_normQuery.Length == 0)
        {
            return;
        }

        int index = 0;
        // The scan does not overlap: for "aaaa" and the query "aa", the hits are columns 1 and 3,
        // each of length 2.
        while (index <= s.Length - _normQuery.Length)
        {
            int found = s.IndexOf(_normQuery, index, _comparison);
            if (found < 0)
            {
                break;
            }
            int start = Org(found), end = Org(found + _normQuery.Length);
            onHit(start + 1, end - start);
            index = found + _normQuery.Length;
        }
    }

    /// <summary>テキストを行に分割する（\r\n・\r・\n を区切りとし、末尾の改行の後の空行は返さない）。
    /// 1 回の走査で、行ごとに 1 回だけ部分文字列を作る。</summary>
    public static IEnumerable<string> SplitLines(string text)
    {
        int start = 0;
        for (int i = 0, n = text.Length; i < n; i++)
        {
            char c = text[i];
            if (c == '\r' || c == '\n')
            {
                yield return text.Substring(start, i - start);
                // \r\n counts as one break. "a\r\nb\n" gives "a" and "b", "a\n\nb" gives "a", ""
                // and "b", and empty text gives no lines.
                if (c == '\r' && i + 1 < n && text[i + 1] == '\n') i++;
                start = i + 1;
            }
        }
        if (start < text.Length) yield return text.Substring(start);
    }
}
