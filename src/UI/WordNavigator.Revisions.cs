/*
 * Selects a match inside a tracked revision of a Word document through late-bound COM calls. It
 * snapshots each revision's type and text, then lets WordRevisionJump find the candidates. It
 * selects the chosen revision's range, preferring a character-level selection.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
    /// <summary>
    /// Returns true only once something is selected; any COM failure is logged and gives false.
    /// </summary>
    private static bool TrySelectInRevision(dynamic doc, MatchSpot spot)
    {
        if (!spot.HasRevision)
            return false;
        try
        {
            dynamic revisions = doc.Revisions;
            int revisionCount = (int)revisions.Count;
            if (revisionCount <= 0)
                return false;
            var entries = new System.Collections.Generic.List<WordRevisionEntry>(revisionCount);
            // Word's Revisions collection is 1-based, so the loop starts at 1.
            for (int i = 1; i <= revisionCount; i++)
            {
                int type = 0;
                string text = null;
                try
                {
                    dynamic revision = revisions[i];
                    type = (int)revision.Type;
                    text = (string)revision.Range.Text;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("WordNavigator.TrySelectInRevision/Read", ex);
                }
                // A revision that fails to read still adds an entry (type 0, null text), so list
                // positions keep matching revision indexes.
                entries.Add(new WordRevisionEntry(type, text));
            }

            var candidates = WordRevisionJump.Candidates(entries, spot);
            if (candidates.Count == 0)
                return false;
            // Paragraph starts are only read when several candidates must be told apart.
            dynamic candidate = candidates.Count == 1
                ? candidates[0]
                : WordRevisionJump.Choose(candidates, ParagraphStartsOf(revisions, candidates), ParagraphStartOf(doc, spot));
            if (!candidate.HasRevision)
                return false;
            // Index is a position in the list, so index 0 maps to revisions[1].
            dynamic range = revisions[candidate.Index + 1].Range;
            if (candidate.HasCharacters && TrySelectRevisionCharacters(doc, range, candidate, spot))
                return true;
            // Falls back to selecting the whole revision range.
            range.Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.TrySelectInRevision", ex);
        }
        return false;
    }

}
