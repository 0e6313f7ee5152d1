/*
 * Selects a search match inside a slide's speaker notes through PowerPoint's late-bound COM object
 * model. It gathers the notes-page shapes, then makes three passes with a looser text test each
 * time. In the first shape that passes, it selects the matched characters, or the whole shape if
 * that fails. COM errors are logged and swallowed, so the caller only ever sees false.
 */
using System;
using System.Collections.Generic;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// PowerPoint invocation scoped to a specific shape. For notes we
/// iterate the notes-page shapes for a text frame that contains the
/// matched string.
/// </summary>
internal static partial class PowerPointNavigator
{
    private static bool TrySelectInNotes(dynamic pres, int slideNumber, Sylavo.Core.Models.MatchSpot spot, string lineText, string matchedText)
    {
        // Build the candidate shape list once.
        try
        {
            var notesPage = pres.Slides[slideNumber].NotesPage;
            var shapes = new List<dynamic>();
            foreach (var candidate in notesPage.Shapes)
            {
                try
                {
                    if ((int)candidate.Type == MsoPlaceholder && (int)candidate.PlaceholderFormat.Type != 2) continue; // 2 = body placeholder
                }
                catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectInNotes/PlaceholderType", ex); }
                // A shape whose placeholder type can't be read still reaches here and is kept.
                shapes.Add(candidate);
            }

            // Multi-pass: exact line > line-contains > matched-text-contains.
            for (int pass = 0; pass < 3; pass++)
            {
                // Passes 0 and 1 search for lineText and pass 2 for matchedText; an empty needle
                // skips its pass.
                string needle = pass == 2 ? matchedText : lineText;
                if (needle.Length == 0) continue;

                foreach (var shape in shapes)
                {
                    string text;
                    try
                    {
                        // COM booleans arrive as MsoTriState, where -1 means true, so any other
                        // value skips the shape.
                        if ((int)shape.HasTextFrame != -1) continue;
                        if ((int)shape.TextFrame.HasText != -1) continue;
                        text = (string)shape.TextFrame.TextRange.Text;
                    }
                    catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectInNotes/Text", ex); continue; }

                    bool match = pass == 0
                        ? string.Equals(text.Trim(), needle.Trim(), StringComparison.Ordinal)
                        : text.Contains(needle, StringComparison.Ordinal);
                    if (!match) continue;

                    int relativeIndex = spot.OffsetIn(text);
                    // When the spot yields no offset, the first ordinal occurrence of matchedText
                    // is used instead.
                    if (relativeIndex < 0 && matchedText.Length > 0)
                    {
                        relativeIndex = text.IndexOf(matchedText, StringComparison.Ordinal);
                    }
                    if (relativeIndex >= 0)
                    {
                        // TextRange.Characters is 1-based, so offset 0 with a 5-character match
                        // asks for characters 1 to 5.
                        var (start, length) = ClampCharacterRange(relativeIndex + 1, matchedText.Length, text.Length);
                        try
                        {
                            shape.TextFrame.TextRange.Characters(start, length).Select();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            AppLog.Debug("PowerPointNavigator.TrySelectInNotes/Characters", ex);
                        }
                    }
                    // Reached when no offset was found or character selection threw; selecting the
                    // whole shape still counts as success.
                    try
                    {
                        shape.Select();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Debug("PowerPointNavigator.TrySelectInNotes/Shape", ex);
                    }
                }
            }
        }
        catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectInNotes", ex); }
        // False when no shape matched in any pass or every selection attempt threw.
        return false;
    }
}
