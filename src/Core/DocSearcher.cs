/*
 * Searches one document file for a query and reports each hit through the onMatch callback. The
 * public SearchFile forwards to SearchFileCore, leaving the size override and regex budget unset.
 * SearchFileCore applies a size cap, builds one LineMatcher, extracts every DocLine up front,
 * filters lines by scope and hidden state, and then turns matches into DocSearchResult rows.
 * Failures are reported through onLocked or onSkipped instead of being thrown, and cancellation
 * simply returns. The occurrence helpers support lines that collapse all their hits into one row
 * by suffixing the location with a count.
 */
namespace Sylavo.Core;

using System.Linq;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;

// Extract-then-search pipeline: DocTextExtractor pulls (line, location) pairs
// out of the file, a shared LineMatcher scans them, and one emit loop turns
// each match into a DocSearchResult.
public static class DocSearcher
{
    public static void SearchFile(
        string filePath,
        string query,
        bool exactMatch,
        bool caseSensitive,
        bool ignoreWidth,
        bool useRegex,
        Action<DocSearchResult> onMatch,
        Action<string>? onLocked = null,
        Action<string, string>? onSkipped = null,
        bool searchShapes = true,
        bool searchComments = true,
        CancellationToken token = default,
        bool unifyKana = false,
        bool searchAuxParts = true,
        SearchScope? scope = null,
        Action<ImageRef>? onImage = null)
        => SearchFileCore(filePath, query, exactMatch, caseSensitive, ignoreWidth, useRegex, onMatch,
            onLocked, onSkipped, searchShapes, searchComments, token, unifyKana, searchAuxParts, scope,
            onImage: onImage);

    // maxBytesOverride replaces the .pdf default size cap.
    internal static void SearchFileCore(
        string filePath,
        string query,
        bool exactMatch,
        bool caseSensitive,
        bool ignoreWidth,
        bool useRegex,
        Action<DocSearchResult> onMatch,
        Action<string>? onLocked,
        Action<string, string>? onSkipped,
        bool searchShapes,
        bool searchComments,
        CancellationToken token,
        bool unifyKana = false,
        bool searchAuxParts = true,
        SearchScope? scope = null,
        long? maxBytesOverride = null,
        RegexTimeoutBudget? budget = null,
        Action<ImageRef>? onImage = null)
    {
        // Size cap: an oversized file is skipped whole.
        long? cap = maxBytesOverride ?? (string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase) ? Limits.PdfMaxBytes : null);
        // Without an override only .pdf files are capped; an override applies to every extension,
        // and a file over the cap triggers onSkipped before any matcher or extraction work.
        if (cap is { } size && Limits.ExceedsSizeLimit(filePath, size))
        {
            AppLog.Info($"DocSearcher.SearchFile: {filePath}", $"size limit exceeded ({size} bytes)");
            onSkipped?.Invoke(filePath, "ScanSkipTooLarge");
            return;
        }

        // Build the matcher once per file.
        var matcher = LineMatcher.Create(query, exactMatch, caseSensitive, ignoreWidth, useRegex, unifyKana, budget ?? new RegexTimeoutBudget(Limits.RegexTimeoutsPerFileMax));
        // A null matcher ends the search silently, and neither onSkipped nor onLocked is called.
        if (matcher is null) return;

        var effectiveScope = scope ?? SearchScope.FromFlags(true, searchShapes, searchComments, false, searchAuxParts);

        List<DocLine> lines;
        // Catch order matters: cancellation returns quietly, a detected file lock goes to
        // onLocked, the zip limit exception reports its own ReasonKey, and anything else is logged
        // and classified by SkipReason.
        try
        {
            // Errors that extraction reports through the callback instead of throwing are sent to
            // onSkipped with a classified reason, so onSkipped may fire even when lines are still
            // returned.
            lines = DocTextExtractor.Extract(filePath, searchComments,
                ex => onSkipped?.Invoke(filePath, SkipReason.Classify(filePath, ex)),
                searchAuxParts, effectiveScope, token, onImage);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (SkipReason.IsFileLock(filePath, ex))
        {
            onLocked?.Invoke(filePath);
            return;
        }
        catch (SafeZip.LimitExceededException ex)
        {
            // zip-bomb guard: report the skip reason.
            AppLog.Warn($"DocSearcher.SearchFile: {filePath}", ex);
            onSkipped?.Invoke(filePath, ex.ReasonKey);
            return;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"DocSearcher.SearchFile: {filePath}", ex);
            onSkipped?.Invoke(filePath, SkipReason.Classify(filePath, ex));
            return;
        }

        try
        {
            int lineNum = 0;
            foreach (var dl in lines)
            {
                if (token.IsCancellationRequested) return;
                // The counter advances before the scope filter, so ln is the 1-based position in
                // the full extracted list, and filtered lines still consume numbers.
                lineNum++;
                if (!effectiveScope.Has(dl.Kind) || !effectiveScope.AllowsHidden(dl))
                    continue;
                var text = dl.Text;
                var loc = dl.Location;
                if (dl.InHiddenShape) loc = ExcelSearcher.WithHiddenMark(loc);
                // Bake the occurrence count into the location before
                // enumerating matches.
                if (dl.CollapseMatches && !HasOccurrenceSuffix(loc))
                    loc = AppendOccurrences(loc, CountMatches(matcher, text));
                int ln = lineNum;
                bool isShape = dl.IsShape;
                bool isComment = dl.IsComment;
                int commentIndex = dl.CommentIndex;
                int order = dl.Order;
                int emitted = 0;
                DocPartKind part = dl.Part;
                int partIndex = dl.PartIndex;
                int tableRow = dl.TableRow;
                int tableColumn = dl.TableColumn;
                DocAnchorUnit anchorUnit = dl.AnchorUnit;
                IReadOnlyList<DocMathSpan> mathSpans = dl.MathSpans;
                IReadOnlyList<DocRubySpan> rubySpans = dl.RubySpans;
                matcher.FindInLine(text, (col, len) =>
                {
                    // One row per line when collapsing, not one per occurrence.
                    if (dl.CollapseMatches && emitted++ > 0) return;
                    // The match start is handed over as col - 1, so math-span lookup works on a
                    // zero-based position while the result keeps col itself.
                    var (spanStart, spanLen) = DocMathSpan.Locate(mathSpans, col - 1, len);
                    onMatch(new DocSearchResult(filePath, loc, ln, col, len, text, isShape, order, "",
                        isComment, commentIndex, part, partIndex, tableRow, tableColumn, anchorUnit,
                        spanStart, spanLen,
                        dl.IsSmartArt, dl.IsChart, dl.ChartElement, dl.ChartSeriesIndex, dl.ChartPointIndex,
                        dl.IsParagraphSideText, dl.BookmarkName, dl.RevisionKind,
                        dl.IsHidden, dl.IsRuby, rubySpans,
                        dl.IsAltText, dl.AltShapeName, dl.Kind == SearchContentKind.FormControls,
                        dl.IsMathObject, dl.Kind == SearchContentKind.LinkUrls,
                        ContentKind: dl.Kind, OnHiddenSlide: dl.OnHiddenSlide, InHiddenShape: dl.InHiddenShape));
                });
            }
        }
        catch (RegexTimeoutBudgetExceededException ex)
        {
            // Per-run regex-timeout budget: stop scanning this file gracefully,
            // surface the count once via the existing skip-reason channel.
            AppLog.Warn($"DocSearcher.SearchFile: {filePath}", $"regex timed out {ex.Count} times");
            // The budget exception is caught only around this emit loop, so rows already sent
            // through onMatch stay delivered and the skip is reported afterwards; CountMatches can
            // also raise it.
            onSkipped?.Invoke(filePath, "ScanSkipRegexTimeout");
        }
    }

    // Dedup helpers: count matches and suffix the location with the count.
    internal static int CountMatches(LineMatcher matcher, string text)
    {
        // Counting reuses FindInLine and ignores the positions, so for regex queries it spends the
        // same timeout budget as real matching.
        int n = 0;
        matcher.FindInLine(text, (_, _) => n++);
        return n;
    }

    // Appends the localized occurrence count when there is more than one.
    internal static string AppendOccurrences(string location, int count)
    {
        // Zero or one occurrence leaves the location unchanged.
        if (count <= 1) return location;
        return location + string.Format(LocaleManager.Get("LocOccurrences"), count);
    }

    internal static bool HasOccurrenceSuffix(string location)
    {
        var template = LocaleManager.Get("LocOccurrences");
        // A localized template without {0} can never be recognized, so every location is then
        // treated as lacking a suffix.
        var brace = template.IndexOf("{0}", StringComparison.Ordinal);
        if (brace < 0) return false;
        var prefix = template[..brace];
        var suffix = template[(brace + 3)..];
        // With a template such as " ({0})", "A1 (12)" splits into prefix " (", suffix ")" and
        // digits "12", so the check returns true, while "A1 ()" fails because the digit run is
        // empty.
        if (!location.EndsWith(suffix, StringComparison.Ordinal)) return false;
        var prefixAt = location.LastIndexOf(prefix, StringComparison.Ordinal);
        if (prefixAt < 0) return false;
        var digits = location[(prefixAt + prefix.Length)..^suffix.Length];
        return digits.Length > 0 && digits.All(char.IsDigit);
    }
}
