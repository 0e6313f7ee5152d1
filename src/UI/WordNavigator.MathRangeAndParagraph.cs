/*
 * Selects a piece of matched text in a Word document through late-bound COM calls, either inside a
 * math zone's text or within a numbered paragraph. The math path picks the occurrence nearest a
 * stored offset and checks that the document range still reads the needle before selecting it. The
 * paragraph path repeats a Find to reach the requested occurrence. Both log COM exceptions and
 * return false.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI
{
    internal static partial class WordNavigator
    {
        // ----- self-math navigation (Word math mode) -----

        private static bool TrySelectInMathRange(dynamic doc, dynamic math, MatchSpot spot, string needle)
        {
            if (needle.Length == 0) return false;
            try
            {
                dynamic mathTextRange = math.Range;
                string t = (string)mathTextRange.Text;
                // Picks the index within the math text closest to the offset the match was
                // recorded at.
                int i = NearestOccurrence(t, needle, spot.MathOffset);
                if (i < 0) return false;
                int start = (int)mathTextRange.Start + i;
                dynamic range = doc.Range(start, start + needle.Length);
                // The math-relative index is mapped onto document positions, which can drift, so
                // an ordinal text comparison stops a wrong span from being selected.
                if (!string.Equals((string)range.Text, needle, StringComparison.Ordinal)) return false; // positions shifted
                range.Select();
                return true;
            }
            catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInMathRange", ex); }
            return false;
        }

        /// <summary>
        /// Returns the start index closest to hint, or -1; the strict comparison keeps the earlier
        /// one on ties, so "abab", "ab", hint 1 gives 0, not 2.
        /// </summary>
        internal static int NearestOccurrence(string container, string needle, int hint)
        {
            if (string.IsNullOrEmpty(container) || string.IsNullOrEmpty(needle)) return -1;
            int best = -1, bestDist = int.MaxValue, pos = 0;
            while ((pos = container.IndexOf(needle, pos, StringComparison.Ordinal)) >= 0)
            {
                int dist = Math.Abs(pos - hint);
                if (dist < bestDist) { bestDist = dist; best = pos; }
                // Stepping by one counts overlapping hits: "aaa" with "aa" yields 0 and 1.
                pos += 1;
            }
            return best;
        }

        // ----- paragraph fallback -----

        private static bool TrySelectInParagraph(dynamic doc, MatchSpot spot)
        {
            if (spot.ParagraphNumber <= 0) return false;
            string needle = WordFindText.Sanitize(spot.MatchedText);
            if (needle.Length == 0) return false;
            try
            {
                dynamic paras = doc.Paragraphs;
                if (spot.ParagraphNumber > (int)paras.Count) return false;
                dynamic pRange = paras[spot.ParagraphNumber].Range;
                int pEnd = (int)pRange.End;
                // Zero is treated as the first occurrence.
                int target = spot.OccurrenceInLine == 0 ? 1 : spot.OccurrenceInLine;
                for (int occ = 1; occ <= target; occ++)
                {
                    dynamic find = pRange.Find;
                    ConfigureLiteralFind(find, WdFindStop);
                    find.Text = needle;
                    // A successful Execute shrinks pRange to the hit, so pRange.End marks where
                    // the next search starts.
                    if (!(bool)find.Execute()) return false;
                    if (occ == target) { pRange.Select(); return true; }
                    // pEnd was saved before the range narrowed, so later searches stay inside the
                    // paragraph.
                    pRange.SetRange((int)pRange.End, pEnd); // skip past this hit
                }
            }
            catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInParagraph", ex); }
            return false;
        }
    }
}
