namespace Sylavo.Core;

/// <summary>テキスト検索エンジン。拡張子フィルタなしで全ファイルを検索する。</summary>
public static class TextSearcher
{
    /// <summary>Thin wrapper: a <c>null</c> scope means "search everything", so
    /// callers that have no format/scope notion need touch nothing.</summary>
    public static void SearchFile(
        string filePath,
        string query,
        bool exactMatch,
        bool caseSensitive,
        bool ignoreWidth,
        bool useRegex,
        Action<Models.TextSearchResult> onMatch,
        Action<string>? onLocked = null,
        Action<string, string>? onSkipped = null,
        CancellationToken token = default,
        bool unifyKana = false,
        SearchScope? scope = null) =>
        SearchFileCore(filePath, query, exactMatch, caseSensitive, ignoreWidth, useRegex, onMatch,
            onLocked, onSkipped, token, unifyKana, scope);

    /// <summary>Searches one file line by line, reporting each match, a locked file or a
    /// skipped file. A <c>null</c> budget gets a fresh one.</summary>
    internal static void SearchFileCore(
        string filePath,
        string query,
        bool exactMatch,
        bool caseSensitive,
        bool ignoreWidth,
        bool useRegex,
        Action<Models.TextSearchResult> onMatch,
        Action<string>? onLocked,
        Action<string, string>? onSkipped,
        CancellationToken token,
        bool unifyKana,
        SearchScope? scope,
        RegexTimeoutBudget? budget = null)
    {
        // With a scope that excludes body text, the file is not opened and no callback runs.
        if (scope is not null && !scope.Has(SearchContentKind.BodyText))
            return;
        // FileShare.ReadWrite: overlap a writer that opened with ReadWrite share;
        // a writer that holds exclusive access still raises IOException, which is
        // reported as a lock.
        FileStream stream;
        try
        {
            stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        catch (IOException)
        {
            // Every IOException, file-not-found included, is reported through onLocked.
            onLocked?.Invoke(filePath);
            return;
        }
        // Any other open failure is logged and reported as a skip.
        catch (Exception ex)
        {
            AppLog.Warn(nameof(TextSearcher) + "." + nameof(SearchFile) + ": " + filePath, ex);
            onSkipped?.Invoke(filePath, SkipReason.Classify(filePath, ex));
            return;
        }

        using (stream)
        {
            // A budget passed in by the caller is shared across calls; otherwise each file gets
            // its own.
            var matcher = LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana, budget ?? new RegexTimeoutBudget(Limits.RegexTimeoutsPerFileMax));
            // A null matcher ends the search with no callback.
            if (matcher is null)
                return;

            // ReadLines is lazy, so encoding detection and read errors surface inside MoveNext and
            // reach the catches below. Disposing the enumerator disposes the reader, but not the
            // stream.
            using var lines = TextEncoding.ReadLines(stream).GetEnumerator();
            for (int lineNum = 0; ; lineNum++)
            {
                // Cancellation is checked once per line and returns without a callback.
                if (token.IsCancellationRequested) return;
                string? captured;
                try
                {
                    if (!lines.MoveNext())
                        return;

                    // The line is copied to a local so the match callback sees this line's text.
                    captured = lines.Current;
                }
                catch (Exception ex) when (SkipReason.IsFileLock(filePath, ex))
                {
                    // The reader pulls its data when MoveNext runs, not when the stream is
                    // opened, so a lock can surface here too.
                    onLocked?.Invoke(filePath);
                    // Matches already reported for earlier lines are kept.
                    return;
                }
                // Any other mid-file read failure is logged and reported as a skip.
                catch (Exception ex)
                {
                    AppLog.Warn(nameof(TextSearcher) + "." + nameof(SearchFile) + ": " + filePath, ex);
                    onSkipped?.Invoke(filePath, SkipReason.Classify(filePath, ex));
                    return;
                }

                try
                {
                    // lineNum is the shared loop variable and is read when the callback runs, so
                    // FindInLine must invoke it before returning. Line numbers are 1-based.
                    matcher.FindInLine(captured, (col, len) =>
                        onMatch(new Models.TextSearchResult(filePath, lineNum + 1, col, len, captured)));
                }
                catch (RegexTimeoutBudgetExceededException ex)
                {
                    // The rest of this file is not scanned, but that must not be silent.
                    AppLog.Warn(nameof(TextSearcher) + "." + nameof(SearchFile) + ": " + filePath,
                        $"regex timed out {ex.Count} times");
                    // Matches found before the timeout have already been reported.
                    onSkipped?.Invoke(filePath, "ScanSkipRegexTimeout");
                    return;
                }
            }
        }
    }
}
