using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>Finds where a parsed Word-revision candidate sits inside the original <c>.docx</c> and moves Word's
/// selection there, via late-bound Word COM. Once the reviewer commits to a candidate, this can select its
/// side-text anchor (a bookmark or content control), or fall back to the start of its paragraph. If Word isn't
/// available, or a paragraph can't be found, these aids fade quietly and the failure is logged.</summary>
internal static partial class WordNavigator
{
    /// <summary>For each candidate, the start position of the first paragraph its revision touches, or −1 where
    /// it can't be resolved. <paramref name="revisions"/> is the document's <c>Revisions</c> collection and each
    /// candidate's <c>Index</c> is 0-based into it.</summary>
    private static List<int> ParagraphStartsOf(object? revisions, IReadOnlyList<WordRevisionCandidate> candidates)
    {
        var starts = new List<int>(candidates.Count);
        foreach (var c in candidates)
        {
            int start = -1;
            try
            {
                // Word's Revisions and Paragraphs collections are 1-based, so the 0-based
                // candidate Index is shifted by one, and Paragraphs[1] is the first paragraph the
                // revision's range touches.
                start = (int)((dynamic)revisions!)[c.Index + 1].Range.Paragraphs[1].Range.Start;
            }
            catch (Exception ex) { AppLog.Debug("WordNavigator.ParagraphStartsOf", ex); /* leave -1 */ }
            // A -1 is still added on failure, so the list always has one entry per candidate and
            // stays aligned with it by position.
            starts.Add(start);
        }
        return starts;
    }

    private static void LandOnParagraph(object? doc, MatchSpot spot)
    {
        if (spot.ParagraphNumber <= 0) return;
        try
        {
            dynamic paras = ((dynamic)doc!).Paragraphs;
            // Checked against Count first, because a paragraph number past the end would otherwise
            // throw inside Word and only be logged.
            if (spot.ParagraphNumber > (int)paras.Count) return;
            dynamic range = paras[spot.ParagraphNumber].Range;
            int start = (int)range.Start;
            // Collapsing the range to its start puts the cursor at the start of the paragraph
            // rather than selecting the whole paragraph.
            range.SetRange(start, start);
            range.Select();
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.LandOnParagraph", ex); /* No usable paragraph — leave the selection where it is. */ }
    }

    private static void SelectSideText(object? doc, MatchSpot spot, WordSideTextPlan plan)
    {
        bool selected = plan.Target switch
        {
            WordSideTextTarget.Bookmark => TrySelectBookmark(doc, plan.Name!),
            WordSideTextTarget.ContentControl => TrySelectContentControl(doc, plan.Name!),
            _ => false,
        };
        // The paragraph is used only when the anchor couldn't be selected and the plan allows
        // falling back; otherwise the selection stays where it is.
        if (!selected && plan.FallsBackToParagraph)
            LandOnParagraph(doc, spot);
    }

    private static bool TrySelectBookmark(object? doc, string name)
    {
        try
        {
            dynamic bookmarks = ((dynamic)doc!).Bookmarks;
            // Asking Exists first means a missing bookmark returns false without relying on an
            // exception.
            if (!(bool)bookmarks.Exists(name)) return false;
            bookmarks[name].Select();
            return true;
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectBookmark", ex); return false; }
    }
}
