/*
 * Reads positions from Word selection and document objects through late-bound calls, and turns any
 * failure into a logged fallback value instead of an exception.
 */
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
    // Возвращает начало и конец выделения Word; (-1, -1), если их не удалось прочитать.
    private static (int Start, int End) RangeOf(dynamic sel)
    {
        try
        {
            return ((int)sel.Start, (int)sel.End);
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.RangeOf", ex);
            return (-1, -1);
        }
    }

    private static bool WithinLimit(dynamic sel, int limit)
    {
        // A limit of -1 means no bound, which matches the open end that ParagraphScopeOf returns
        // for the whole document.
        if (limit == -1)
        {
            return true;
        }

        try
        {
            return (int)sel.End <= limit;
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.WithinLimit", ex);
            // A failed read counts as outside the limit.
            return false;
        }
    }

    /// <summary>
    /// Область поиска: абзац n, если он есть в документе; иначе весь
    /// документ (0, -1).
    /// </summary>
    private static (int Start, int End) ParagraphScopeOf(dynamic doc, MatchSpot spot)
    {
        if (spot.ParagraphNumber > 0)
        {
            try
            {
                dynamic paragraphs = doc.Paragraphs;
                // Paragraph numbers are 1-based, so number 5 in a 3-paragraph document falls
                // through to the whole-document scope.
                if (spot.ParagraphNumber <= (int)paragraphs.Count)
                {
                    var paragraph = paragraphs[spot.ParagraphNumber];
                    return ((int)paragraph.Range.Start, (int)paragraph.Range.End);
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("WordNavigator.ParagraphScopeOf", ex);
            }
        }

        // Reached for non-positive numbers, out-of-range numbers and failed reads alike.
        return (0, -1);
    }
}
