using Sylavo.Core.Models;

namespace Sylavo.Core;

/// <summary>
/// File-name matching against the query, with the exact-match, case sensitivity, half-/full-width,
/// regex and kana options.
/// </summary>
public static class NameSearcher
{
    /// <summary>
    /// Run the name search, invoking <paramref name="onMatch"/> for each match in enumeration order. <paramref name="token"/>
    /// is checked before each entry; cancelling returns whatever was found so far.
    /// Returns false when the search aborted because the regex hit the shared time budget.
    /// </summary>
    public static bool Search(
        string folder,
        bool recursive,
        string query,
        bool exactMatch,
        bool caseSensitive,
        bool ignoreWidth,
        bool useRegex,
        bool unifyKana,
        Action<NameSearchResult> onMatch,
        CancellationToken token = default)
        => SearchCore(folder, recursive, query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana,
            onMatch, token, null);

    internal static bool SearchCore(
        string folder,
        bool recursive,
        string query,
        bool exactMatch,
        bool caseSensitive,
        bool ignoreWidth,
        bool useRegex,
        bool unifyKana,
        Action<NameSearchResult> onMatch,
        CancellationToken token,
        RegexTimeoutBudget? budget)
    {
        var matcher = LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana,
            budget ?? new RegexTimeoutBudget(10));
        // A null matcher ends the search with a success result and onMatch never called.
        if (matcher is null) return true; // nothing to match — the results box stays empty

        foreach ((string path, bool isDirectory) in FileScanner.EnumerateNames(folder, recursive))
        {
            if (token.IsCancellationRequested) break;

            string name = NameSearchResult.NameOf(path);
            // A path with an empty name has nothing to match and is skipped.
            if (name.Length == 0) continue;

            // Column 0 means no match.
            int col = 0, len = 0;
            try
            {
                matcher.FindInLine(name, (c, l) =>
                {
                    if (col == 0) { col = c; len = l; } // first occurrence in the name
                });
            }
            catch (RegexTimeoutBudgetExceededException ex)
            {
                AppLog.Warn("NameSearcher.Search", $"regex timed out {ex.Count} times");
                // One budget overrun ends the whole search; matches already passed to onMatch stay
                // delivered.
                return false;
            }
            // Only the first hit per name is reported, so each file or folder yields at most one
            // result.
            if (col > 0) onMatch(new NameSearchResult(path, isDirectory, col, len));
        }
        return true;
    }
}
