/*
 * Searches spreadsheet files for a query and formats where each hit was found. CreateMatcher and
 * CreateLocator wrap one LineMatcher built from the same options: the matcher answers yes or no
 * for a string, and the locator lists each match position. SearchFile wraps the caller's onMatch
 * in scope.HiddenFilter, then in WithOccurrences. It packs the matcher, this wrapped callback, the
 * scope and the token into a Context. It then hands the Context to SearchCsv, SearchOds or
 * SearchWorkbook according to the extension. The matcher and the locator share one per-file regex
 * timeout budget, and errors are turned into onLocked or onSkipped calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;

namespace Sylavo.Core;

/// <summary>
/// 表計算ファイル（.xlsx/.xlsm/.xls/.ods/.csv）の検索エンジン。
/// 照合・正規化・位置表記の部品は Google スプレッドシートや行照合（LineMatcher）とも共有する。
/// </summary>
public static partial class ExcelSearcher
{
    /// <summary>1 つの文字列が検索条件に一致するか。</summary>
    public delegate bool CellMatcher(string text);

    /// <summary>文字列の中の一致位置（1 始まりの桁と長さ）を読み順に返す。</summary>
    public delegate IReadOnlyList<(int Column, int Length)> MatchLocator(string text);

    /// <summary>
    /// Each match may run this long; a pattern that backtracks past it is cut off and counted
    /// against the caller's budget.
    /// </summary>
    internal static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    /// <summary>RangeList names at most this many ranges before the "and N more" note.</summary>
    private const int MaxListedRanges = 3;

    /// <summary>
    /// 全角半角・ひらがなカタカナの違いを無視するための正規化。
    /// 検索語と対象文字列の両方に同じ正規化をかけて照合する。
    /// </summary>
    public sealed class NormalizeOptions
    {
        private readonly bool _ignoreWidth;
        private readonly bool _unifyKana;

        // Full-width forms of U+FF61..U+FF9F (half-width katakana and punctuation), in code order.
        private const string HalfKanaToFull =
            "。「」、・ヲァィゥェォャュョッーアイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワン゛゜";
        /// <summary>
        /// Voiceable holds the katakana whose voiced form is the next code point (カ to ガ).
        /// SemiVoiceable holds those whose semi-voiced form is two code points on (ハ to パ).
        /// </summary>
        private const string Voiceable = "カキクケコサシスセソタチツテトハヒフヘホ";
        private const string SemiVoiceable = "ハヒフヘホ";

        public NormalizeOptions(bool ignoreWidth, bool unifyKana)
        {
            _ignoreWidth = ignoreWidth;
            _unifyKana = unifyKana;
        }

        /// <summary>何かしらの正規化をかけるか。false なら Apply は文字列をそのまま返す。</summary>
        public bool Any => _ignoreWidth || _unifyKana;

        public string Apply(string s) => Apply(s, out _);

        /// <summary>
        /// 正規化した文字列を返し、<paramref name="map"/> に正規化後の添字→元の添字の対応を入れる
        /// （長さは結果の長さ + 1 で、末尾は元の長さ）。正規化しないときは null。
        /// </summary>
        public string Apply(string s, out int[]? map)
        {
            // Without any normalization, or for null or empty input, the string comes back as is
            // and map stays null.
            map = null;
            if (!Any || string.IsNullOrEmpty(s)) return s;

            var sb = new StringBuilder(s.Length);
            var m = new List<int>(s.Length + 1);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // from keeps the index of the first source character, so a kana and voiced-mark
                // pair merged below maps back to the kana's position.
                int from = i;
                if (_ignoreWidth)
                {
                    // Full-width ASCII shifts down to plain ASCII: Ａ (U+FF21) minus 0xFEE0 is A
                    // (U+0041).
                    if (c >= '\uFF01' && c <= '\uFF5E') c = (char)(c - 0xFEE0);
                    else if (c == '\u3000') c = ' ';
                    else if (c >= '\uFF61' && c <= '\uFF9F')
                    {
                        // The table is indexed from U+FF61, so ｶ (U+FF76) reads entry 21, which is
                        // カ.
                        c = HalfKanaToFull[c - 0xFF61];
                        // A half-width voiced mark merges into the kana before it: ｶﾞ becomes ガ.
                        if (i + 1 < s.Length && (s[i + 1] == '\uFF9E' || s[i + 1] == '\uFF9F'))
                        {
                            char composed = Compose(c, s[i + 1] == '\uFF9E');
                            // The mark is consumed only when a voiced form exists. In ｱﾞ, ア has no
                            // voiced form, so the mark stays and becomes its own full-width
                            // character on the next pass.
                            if (composed != c) { c = composed; i++; }
                        }
                    }
                }
                // Hiragana moves up 0x60 to katakana, for example あ (U+3042) to ア (U+30A2). This
                // runs after the width step, so half-width input is already full-width katakana
                // here.
                if (_unifyKana && ((c >= '\u3041' && c <= '\u3096') || c == '\u309D' || c == '\u309E'))
                    c = (char)(c + 0x60);
                sb.Append(c);
                m.Add(from);
            }
            // The trailing entry maps the end of the result to the end of the source: "ｶﾞ" gives
            // "ガ" with map [0, 2].
            m.Add(s.Length);
            map = m.ToArray();
            return sb.ToString();
        }

        private static char Compose(char kana, bool voiced)
        {
            if (voiced)
            {
                if (kana == 'ウ') return 'ヴ';
                return Voiceable.IndexOf(kana) >= 0 ? (char)(kana + 1) : kana;
            }
            return SemiVoiceable.IndexOf(kana) >= 0 ? (char)(kana + 2) : kana;
        }
    }

    /// <summary>
    /// 正規表現モードの検索語から Regex を作る。完全一致なら文字列全体への一致に限る。
    /// 照合にはタイムアウトを付ける。パターンが不正なら null。
    /// </summary>
    public static Regex? TryCreateSearchRegex(string pattern, bool exactMatch, bool caseSensitive)
    {
        // CultureInvariant keeps case-insensitive matching independent of the current culture.
        var options = RegexOptions.CultureInvariant | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        try
        {
            // The non-capturing group keeps an alternation inside both anchors. Without it, "a|b"
            // would become \Aa|b\z, which matches "xb".
            return new Regex(exactMatch ? @"\A(?:" + pattern + @")\z" : pattern, options, RegexTimeout);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>正規表現の誤りを利用者向けの文で返す。正しければ null。</summary>
    public static string? ValidateRegex(string pattern)
    {
        try
        {
            // Only the syntax is checked here, so no case option is passed. An invalid pattern
            // raises ArgumentException, whose message goes back to the user.
            _ = new Regex(pattern, RegexOptions.CultureInvariant, RegexTimeout);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// 検索条件から照合関数を作る。正規表現が不正なら何にも一致しない。
    /// タイムアウトは <paramref name="budget"/> に数える（無ければその文字列を不一致とする）。
    /// </summary>
    public static CellMatcher CreateMatcher(string query, bool exactMatch, bool caseSensitive, bool ignoreWidth,
        bool useRegex, bool unifyKana, RegexTimeoutBudget? budget = null)
    {
        var matcher = LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana, budget);
        // A null matcher means the query cannot be searched, so every string is treated as a
        // non-match.
        if (matcher is null) return _ => false;
        return text =>
        {
            bool hit = false;
            // The callback only sets a flag, so the first reported match decides the result.
            matcher.FindInLine(text, (_, _) => hit = true);
            return hit;
        };
    }

    /// <summary>検索条件から一致位置を返す関数を作る。</summary>
    public static MatchLocator CreateLocator(string query, bool exactMatch, bool caseSensitive, bool ignoreWidth,
        bool useRegex, bool unifyKana, RegexTimeoutBudget? budget = null)
    {
        var matcher = LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana, budget);
        if (matcher is null) return _ => Array.Empty<(int, int)>();
        return text =>
        {
            var spots = new List<(int, int)>();
            // Positions are collected in the order FindInLine reports them. An empty list means no
            // match.
            matcher.FindInLine(text, (col, len) => spots.Add((col, len)));
            return spots;
        };
    }

    /// <summary>
    /// ヒットに一致位置（最初の一致の桁と長さ）を付けてから渡す。同じ値の中に複数一致するときは
    /// 位置表記に件数を添え、移動先のセルは NavCell に残す。
    /// </summary>
    public static Action<SearchResult> WithOccurrences(Action<SearchResult> onMatch, MatchLocator locate) => r =>
    {
        var spots = locate(r.CellValue);
        // Without a located match, the result passes on unchanged, with no match column or length
        // set.
        if (spots.Count == 0)
        {
            onMatch(r);
            return;
        }
        var (column, length) = spots[0];
        var address = r.CellAddress;
        var nav = r.NavCell;
        if (spots.Count > 1)
        {
            // The label gains an occurrence count, so the plain reference is kept for navigation
            // first. For example, "B12" becomes NavCell "B12" before the address becomes "B12"
            // plus the count.
            if (nav.Length == 0 && IsCellReference(address)) nav = address;
            address += string.Format(LocaleManager.Get("LocOccurrences"), spots.Count);
        }
        onMatch(r with { CellAddress = address, NavCell = nav, MatchColumn = column, MatchLength = length });
    };

    /// <summary>表示用の位置表記に非表示の印を付ける。</summary>
    public static string WithHiddenMark(string label) => label + LocaleManager.Get("HiddenMark");

    /// <summary>0 始まりの行・列から A1 形式のセル参照を作る。</summary>
    public static string CellReference(int row, int column)
    {
        var letters = new StringBuilder();
        // This is bijective base 26: column 27 gives n = 28, then 'B' with n = 1, then 'A', so (0,
        // 27) becomes "AB1".
        for (int n = column + 1; n > 0; n = (n - 1) / 26)
            letters.Insert(0, (char)('A' + (n - 1) % 26));
        return letters.ToString() + (row + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 範囲の並びを「, 」で繋ぐ。空と重複は除き、多いときは先頭の数個と「ほか N 件」にする。
    /// </summary>
    public static string RangeList(IEnumerable<string?> ranges)
    {
        // Null and empty entries are dropped, and duplicates are removed by ordinal comparison
        // while the first-seen order is kept.
        var list = ranges.Where(r => !string.IsNullOrEmpty(r)).Select(r => r!).Distinct(StringComparer.Ordinal).ToList();
        if (list.Count <= MaxListedRanges) return string.Join(", ", list);
        // With five distinct ranges, the first three are joined and the note reports 2 more.
        return string.Join(", ", list.Take(MaxListedRanges)) + ", "
            + string.Format(LocaleManager.Get("CellRangeMore"), list.Count - MaxListedRanges);
    }

    /// <summary>セル参照を伴わない種別の位置表記（シート名・文書プロパティなど）。</summary>
    public static string BareMarker(string localeKey) => LocaleManager.Get(localeKey);

    /// <summary>セル参照の後ろに付ける種別の印。</summary>
    public static string KindMarker(string localeKey) => "(" + LocaleManager.Get(localeKey) + ")";

    /// <summary>数式ヒットの位置表記。</summary>
    public static string FormulaMarker(string cellReference) => cellReference + KindMarker("CellFormula");

    /// <summary>範囲の並びに種別の印を付けた位置表記。範囲が無ければ種別名だけ。</summary>
    public static string RangeMarker(string? rangeList, string kindKey) =>
        string.IsNullOrEmpty(rangeList) ? BareMarker(kindKey) : rangeList + KindMarker(kindKey);

    /// <summary>Google スプレッドシートのヒット（Web で開くもの）とファイルのヒットに分ける。</summary>
    public static (List<SearchResult> Local, List<SearchResult> Google) SplitGoogleResults(List<SearchResult> results)
    {
        var local = new List<SearchResult>();
        var google = new List<SearchResult>();
        foreach (var r in results)
            (string.IsNullOrEmpty(r.WebUrl) ? local : google).Add(r);
        return (local, google);
    }

    private static bool IsCellReference(string s)
    {
        int i = 0;
        while (i < s.Length && s[i] is >= 'A' and <= 'Z') i++;
        int letters = i;
        while (i < s.Length && s[i] is >= '0' and <= '9') i++;
        return letters > 0 && i > letters && i == s.Length;
    }

    /// <summary>
    /// 1 ファイルを検索し、一致ごとに onMatch を呼ぶ。ロック中のファイルは onLocked、
    /// 読めないファイルは onSkipped に理由キーを渡す。scope に含む内容だけを検索する。
    /// </summary>
    public static void SearchFile(string filePath, string query, bool exactMatch, bool caseSensitive, bool ignoreWidth,
        bool useRegex, SearchScope scope, Action<SearchResult> onMatch, Action<string>? onLocked = null,
        Action<string, string>? onSkipped = null, CancellationToken token = default, bool unifyKana = false,
        Action<ImageRef>? onImage = null)
    {
        // A null scope falls back to the default set of contents.
        scope ??= SearchScope.Default;
        // Regex timeouts are counted per file; past the limit the rest of the file is skipped.
        var budget = new RegexTimeoutBudget(Limits.RegexTimeoutsPerFileMax);
        // A query that cannot be searched (a broken pattern) finds nothing, as in the other searchers.
        if (useRegex && LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana) is null)
            return;
        // Hits pass first through WithOccurrences and then through the hidden filter before
        // reaching onMatch. The matcher and the locator count timeouts against the same budget.
        var ctx = new Context(filePath,
            CreateMatcher(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana, budget),
            WithOccurrences(scope.HiddenFilter(onMatch),
                CreateLocator(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana, budget)),
            scope, token);

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // Only .csv and .xls files have a size cap here; other extensions are opened at any size.
        long? cap = ext switch { ".csv" => Limits.CsvMaxBytes, ".xls" => Limits.XlsMaxBytes, _ => null };
        if (cap is { } size && Limits.ExceedsSizeLimit(filePath, size))
        {
            AppLog.Info($"ExcelSearcher.SearchFile: {filePath}", $"size limit exceeded ({size} bytes)");
            onSkipped?.Invoke(filePath, SkipReason.TooLarge);
            return;
        }

        try
        {
            // FileShare.ReadWrite lets a file that another process holds open for writing still be
            // opened for reading.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            switch (ext)
            {
                case ".csv":
                    SearchCsv(stream, ctx);
                    break;
                case ".ods":
                    SearchOds(stream, ctx);
                    break;
                default:
                    SearchWorkbook(stream, ctx);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (RegexTimeoutBudgetExceededException ex)
        {
            // When the per-file timeout budget runs out, the rest of the file is abandoned and
            // reported as skipped for regex timeouts. A cancellation above ends the search without
            // any callback.
            AppLog.Warn($"ExcelSearcher.SearchFile: {filePath}", $"regex timed out {ex.Count} times");
            onSkipped?.Invoke(filePath, SkipReason.RegexTimeout);
        }
        catch (Exception ex) when (SkipReason.IsFileLock(filePath, ex))
        {
            // This filtered catch must come before the general one, or locked files would be
            // reported as skipped.
            onLocked?.Invoke(filePath);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"ExcelSearcher.SearchFile: {filePath}", ex);
            // Any other failure is logged and then sorted into a skip reason key.
            onSkipped?.Invoke(filePath, SkipReason.Classify(filePath, ex));
        }
    }

    /// <summary>1 ファイルの検索中に持ち回る状態。</summary>
    private sealed class Context(string filePath, CellMatcher matches, Action<SearchResult> emit, SearchScope scope,
        CancellationToken token)
    {
        public string FilePath { get; } = filePath;
        public CellMatcher Matches { get; } = matches;
        public Action<SearchResult> Emit { get; } = emit;
        public SearchScope Scope { get; } = scope;
        public CancellationToken Token { get; } = token;

        /// <summary>
        /// Both checks defer to the scope, so each format searcher asks the Context which kinds of
        /// content to look at.
        /// </summary>
        public bool Has(SearchContentKind kind) => Scope.Has(kind);
        public bool HasAny(params SearchContentKind[] kinds) => Scope.HasAny(kinds);

        /// <summary>Empty text is never offered, so an empty query cannot hit blank parts.</summary>
        public bool Hit(string? text) => !string.IsNullOrEmpty(text) && Matches(text!);
    }
}
