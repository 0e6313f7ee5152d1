using System;
using Sylavo.Core;
using Sylavo.Core.Models;
namespace Sylavo.UI;
/// <summary>
/// Drives the already-running Microsoft Word instance so the user's open
/// document scrolls to - and visibly selects - the matched text.
/// </summary>
/// <remarks>
/// Word finds text by searching, exactly like Ctrl+F, so the range is
/// located from the row's paragraph (or the whole document) and the
/// N-th occurrence of the match within it. Selecting the found range
/// marks which occurrence this destination means.
/// </remarks>
internal static partial class WordNavigator
{
    // Selects the match when it spans ruby runs - see WordRubyFind. Asks
    // Word's own find engine, so fields/hyperlinks/content controls are
    // matched without us having to navigate their object model. False on any
    // failure.
    private static bool TrySelectAcrossRuby(dynamic doc, MatchSpot spot)
    {
        string? needle = WordRubyFind.BuildNeedle(
            spot.LineText, spot.RubySpans, spot.Column, spot.MatchLength);
        // No needle can be built for this spot, so this strategy gives up and leaves the choice to
        // the caller.
        if (needle is null) return false;
        string literal = WordFindText.Sanitize(Truncate(needle));
        if (literal.Length == 0) return false;
        try
        {
            dynamic paragraphs = doc.Paragraphs;
            dynamic r;
            // Word paragraphs are 1-based. A number that is zero, negative or past the count falls
            // back to searching the whole document.
            if (spot.ParagraphNumber > 0 && spot.ParagraphNumber <= (int)paragraphs.Count)
                r = paragraphs[spot.ParagraphNumber].Range;
            else
                r = doc.Content;

            // A successful Execute shrinks r to the found text, so the original end is kept here
            // to resume each later search up to it.
            int end = (int)r.End;
            // An occurrence of 0 is treated as the first one.
            int occurrences = spot.OccurrenceInLine == 0 ? 1 : spot.OccurrenceInLine;
            for (int found = 1; found <= occurrences; found++)
            {
                // Find is read again on each pass because r now covers a different span than on
                // the last pass.
                dynamic find = r.Find;
                ConfigureLiteralFind(find, WdFindStop);
                find.Text = literal;
                if (!(bool)find.Execute()) return false;
                if (found == occurrences)
                {
                    r.Select();
                    return true;
                }
                // Not the occurrence this column belongs to - search on
                // from right after it to the end of the original range.
                r.SetRange((int)r.End, end);
            }
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectAcrossRuby", ex); }
        return false;
    }

    // The last resort: finds the row's own line text inside its paragraph
    // and selects what Word found.
    private static bool TrySelectRubyText(dynamic doc, MatchSpot spot)
    {
        // Unlike the ruby search, there is no whole-document fallback here, so an unknown
        // paragraph fails at once.
        if (spot.ParagraphNumber <= 0) return false;
        string literal = WordFindText.Sanitize(Truncate(spot.LineText));
        if (literal.Length == 0) return false;
        try
        {
            dynamic paragraphs = doc.Paragraphs;
            if (spot.ParagraphNumber > (int)paragraphs.Count) return false;
            dynamic r = paragraphs[spot.ParagraphNumber].Range;
            dynamic find = r.Find;
            ConfigureLiteralFind(find, WdFindStop);
            find.Text = literal;
            if (!(bool)find.Execute()) return false;
            // Execute has narrowed r to the found text, so only the match is selected, not the
            // whole paragraph.
            r.Select();
            return true;
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectRubyText", ex); }
        return false;
    }
}
