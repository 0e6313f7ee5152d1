/*
 * Helpers that read and select inside a Word document through late-bound dynamic COM calls. Each
 * one catches every exception, logs it with AppLog.Debug, and returns a fallback value (false,
 * true, -1 or null) instead of throwing.
 */
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
    private static bool TrySelectRevisionCharacters(
        dynamic doc, dynamic range, WordRevisionCandidate candidate, MatchSpot spot)
    {
        try
        {
            // candidate.Offset is relative to range, so it is added to range.Start: with Start
            // 100, Offset 5 and Length 4 the span is doc.Range(105, 109).
            int begin = (int)range.Start + candidate.Offset;
            dynamic hit = doc.Range(begin, begin + candidate.Length);
            // The span is selected only if its normalized text matches spot.MatchedText exactly
            // (ordinal comparison); otherwise the selection is left as it was.
            if (!string.Equals(
                WordRevisionJump.Normalize((string)hit.Text),
                spot.MatchedText,
                StringComparison.Ordinal))
            {
                return false;
            }
            hit.Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug(nameof(WordNavigator) + "." + nameof(TrySelectRevisionCharacters), ex);
        }
        return false;
    }

    // 非表示テキストが表示中か（ページ算出に反映させる判定の補助）。
    private static bool HiddenTextShown(dynamic doc)
    {
        try
        {
            dynamic view = doc.ActiveWindow.View;
            return AppSettingCheck.WordHiddenTextOk((bool)view.ShowAll, (bool)view.ShowHiddenText);
        }
        catch (Exception ex)
        {
            AppLog.Debug(nameof(WordNavigator) + "." + nameof(HiddenTextShown), ex);
            // When the view can't be read, hidden text is treated as shown.
            return true;
        }
    }

    // 朱書き表示中か。View.ShowRevisionsAndComments は表示モード（変更履歴のマーク）と
    // 朱書き線表示の両方の状態が返るため、RevisionsFilter.Markup（None/AllMarkup/Simple）で
    // マークの実表示を判定する。
    private static int RevisionsMarkupOf(dynamic doc)
    {
        try { return (int)doc.ActiveWindow.View.RevisionsFilter.Markup; }
        catch (Exception ex) { AppLog.Debug(nameof(WordNavigator) + "." + nameof(RevisionsMarkupOf), ex); return -1; }
    }

    /// <summary>
    /// The nullable result separates "could not be read" (null) from "revisions hidden" (false).
    /// </summary>
    private static bool? RevisionsShownOf(dynamic doc)
    {
        try { return (bool)doc.ActiveWindow.View.ShowRevisionsAndComments; }
        catch (Exception ex) { AppLog.Debug(nameof(WordNavigator) + "." + nameof(RevisionsShownOf), ex); return null; }
    }

    private static int ParagraphStartOf(dynamic doc, MatchSpot spot)
    {
        // ParagraphNumber is used as a 1-based index into doc.Paragraphs; zero, negative and
        // out-of-range numbers give -1 instead of an exception.
        if (spot.ParagraphNumber <= 0)
        {
            return -1;
        }
        try
        {
            dynamic paragraphs = doc.Paragraphs;
            if (spot.ParagraphNumber > (int)paragraphs.Count)
            {
                return -1;
            }

            return (int)paragraphs[spot.ParagraphNumber].Range.Start;
        }
        catch (Exception ex)
        {
            AppLog.Debug(nameof(WordNavigator) + "." + nameof(ParagraphStartOf), ex);
        }
        return -1;
    }
}
