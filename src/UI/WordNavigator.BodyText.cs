using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Navigates the OPEN Word document to the exact spot of an issue by TEXT MATCH: searches the
/// document for the line text, then selects the flagged span at the column within
/// the found text. If the text there no longer matches, it walks the occurrences of the flagged text
/// in the found range and selects the occurrence. Lives at the app layer because it needs
/// the live Word COM object.
/// </summary>
internal static partial class WordNavigator
{
    /// <summary>
    /// Selects the exact occurrence in the open document via Range.Find. Returns false if the
    /// spot has no real position or the document/match can't be reached.
    /// </summary>
    private static bool TrySelectInBody(dynamic doc, MatchSpot spot)
    {
        if (!spot.HasPosition) return false;

        string searchText = WordFindText.Sanitize(Truncate(spot.LineText));
        if (searchText.Length == 0) return false;

        try
        {
            dynamic body = doc.Content;
            dynamic find = body.Find;
            // Configure plain (literal) matching — critical so a "." issue matches the period itself,
            // not "any character", and regex metacharacters in the text don't hijack the search.
            ConfigureLiteralFind(find, WdFindStop);
            find.Text = searchText;
            if (!((bool)find.Execute())) return false;

            // After a successful Execute, Find narrows body to the matched text, so Start is where
            // the line was found rather than 0.
            int foundStart = (int)body.Start;
            // Column is 1-based: a line found at offset 120 with column 5 gives target 124.
            int target = foundStart + (spot.Column - 1);   // book column → doc offset of the matched text
            dynamic flagged = doc.Range(target, target + spot.MatchLength);
            // Ordinal, so a change of case counts as a mismatch and falls back to the occurrence
            // walk.
            if (string.Equals((string)flagged.Text, spot.MatchedText, StringComparison.Ordinal))
            {
                flagged.Select();
                return true;
            }
            // Otherwise walk the occurrences in the found range and select the one.
            return TrySelectNthInRange(body, spot);
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.TrySelectInBody", ex);
        }
        return false;
    }

    /// <summary>
    /// Selects the OccurrenceInLine-th literal match of the flagged text inside lineRange, with 1
    /// meaning the first; returns false if there are fewer matches.
    /// </summary>
    private static bool TrySelectNthInRange(dynamic lineRange, MatchSpot spot)
    {
        int occ = spot.OccurrenceInLine;
        string pattern = WordFindText.Sanitize(spot.MatchedText);
        // An occurrence of 0 selects nothing, since the loop would never reach a match to select.
        if (occ == 0 || pattern.Length == 0) return false;

        try
        {
            int rangeEnd = (int)lineRange.End;
            // Duplicate lets each pass narrow the search range without moving the caller's range.
            dynamic one = lineRange.Duplicate;
            for (int i = 1; i <= occ; i++)
            {
                dynamic f = one.Find;
                ConfigureLiteralFind(f, WdFindStop);   // literal — keep "." as a literal period
                f.Text = pattern;
                if (!((bool)f.Execute())) return false;
                if (i == occ) { one.Select(); return true; }
                // Restart just past this match, so the next pass finds the following occurrence
                // instead of this one again.
                one.SetRange((int)one.End, rangeEnd);
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.TrySelectNthInRange", ex);
        }
        return false;
    }
}
