using System;
using System.Linq;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Selects matched text in a Word document through late-bound COM automation.
/// </summary>
internal static partial class WordNavigator
{
    /// <summary>
    /// Selects the match at an absolute Range start/end on <paramref name="doc"/>, but only when the text
    /// there equals the matched text. <paramref name="lineStart"/> is the character index where the line begins.
    /// </summary>
    private static bool TrySelectAtFrom(dynamic doc, int lineStart, MatchSpot spot)
    {
        try
        {
            // Column is 1-based, so a match at column 1 of a line starting at index 40 begins at
            // 40 and spans 40 to 40 plus MatchLength.
            int s = lineStart + (spot.Column - 1);
            dynamic r = doc.Range(s, s + spot.MatchLength);
            string verify = r.Text;
            // Ordinal comparison rejects the spot when the document text shifted since indexing,
            // so the caller can fall back to searching.
            if (!string.Equals(verify, spot.MatchedText, StringComparison.Ordinal))
                return false;
            r.Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.TrySelectAtFrom", ex);
            return false;
        }
    }

    /// <summary>
    /// Starting at <paramref name="from"/>, finds the match's occurrence within the line with a literal Find
    /// and keeps the selection on it; fails when a hit runs past <paramref name="limit"/>.
    /// </summary>
    private static bool TrySelectNthFrom(dynamic doc, dynamic sel, MatchSpot spot, int from, int limit)
    {
        string needle = WordFindText.Sanitize(spot.MatchedText);
        if (string.IsNullOrEmpty(needle)) return false;

        if (!MoveCaretTo(doc, sel, from)) return false;

        // An occurrence of 0 is treated as the first hit; each loop pass finds the next occurrence
        // after the current selection.
        int remaining = spot.OccurrenceInLine == 0 ? 1 : spot.OccurrenceInLine;
        for (int i = 1; i <= remaining; i++)
        {
            // Stopping on a hit past the limit keeps the search from selecting a later line's
            // occurrence.
            if (!SelectionFind(sel, needle) || !WithinLimit(sel, limit))
                return false;
            if (i == remaining)
                return true;
        }

        // Reached only when the occurrence count is negative, since the loop body never runs.
        return false;
    }

    /// <summary>Runs a literal <c>Find</c> on the selection; true when the text was found.</summary>
    private static bool SelectionFind(dynamic sel, string findText)
    {
        try
        {
            dynamic find = sel.Find;
            ConfigureLiteralFind(find, WdFindStop);
            find.Text = findText;
            return (bool)find.Execute();
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.SelectionFind", ex);
        }

        return false;
    }

    /// <param name="start">&lt;=0: beginning of document; otherwise collapse at absolute character index.</param>
    private static bool MoveCaretTo(dynamic doc, dynamic sel, int start)
    {
        try
        {
            if (start <= 0)
                sel.HomeKey(6);
            else
                doc.Range(start, start).Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.MoveCaretTo", ex);
        }

        return false;
    }
}
