/*
 * Walks a PowerPoint shape collection through late-bound COM calls to find the first shape whose
 * text holds a search key, then selects the matched characters or the whole shape. Group shapes
 * are searched recursively, SmartArt and table shapes are handed to their own helpers, and other
 * shapes are checked through their text frame. Each COM property read has its own try/catch, so a
 * failing probe is logged and treated as "no". The first successful hit ends the walk, and the
 * result tells the caller whether anything was found.
 */
using System;
using System.Diagnostics;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Brings a PowerPoint window forward and, when the spot carries a slide plus
/// shape references, selects that shape via the COM automation surface.
///
/// Failures at any layer are absorbed: the window-activation path always runs,
/// and the selection path quietly does nothing when COM is unavailable
/// (PowerPoint not running, slide id stale, automation refused, ...). The
/// jump-back experience therefore never throws even if the deck moved.
/// </summary>
internal static partial class PowerPointNavigator
{
    /// <summary>
    /// Searches depth-first in collection order and returns true on the first shape that contains
    /// the key; false means no shape, at any depth, matched.
    /// </summary>
    private static bool TrySelectInShapes(dynamic shapes, MatchSpot spot, string key)
    {
        // The needle is the truncated matched text; its length sets how many characters get
        // selected.
        string needle = Truncate(spot.MatchedText);
        int needleLength = needle.Length;

        foreach (dynamic shape in shapes)
        {
            try
            {
                // msoGroup = 6: descend into the group's children.
                bool isGroup = false;
                try
                {
                    isGroup = (int)shape.Type == 6;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("PowerPointNavigator.TrySelectInShapes/Type", ex);
                }
                if (isGroup)
                {
                    // A group is never selected itself; only its children are searched.
                    if (TrySelectInShapes(shape.GroupItems, spot, key))
                    {
                        return true;
                    }
                    // A group without a hit is skipped and the search moves on to its siblings.
                    continue;
                }

                // msoTrue = -1 for the Has* flags below.
                bool hasSmartArt = false;
                try
                {
                    hasSmartArt = (int)shape.HasSmartArt == -1;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("PowerPointNavigator.TrySelectInShapes", ex);
                    hasSmartArt = false;
                }
                if (hasSmartArt)
                {
                    // SmartArt shapes are only searched when the spot names a SmartArt node, and
                    // are never scanned as plain text.
                    if (spot.HasSmartArtNode && TrySelectInSmartArt(shape, spot))
                    {
                        return true;
                    }
                    continue;
                }

                bool hasTable = false;
                try
                {
                    hasTable = (int)shape.HasTable == -1;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("PowerPointNavigator.TrySelectInShapes/HasTable", ex);
                }
                if (hasTable)
                {
                    // A table shape is searched only by the table helper, even when it finds
                    // nothing.
                    if (TrySelectInTable(shape, spot, key, needle))
                    {
                        return true;
                    }
                    continue;
                }

                bool hasTextFrame = false;
                try
                {
                    hasTextFrame = (int)shape.HasTextFrame == -1;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("PowerPointNavigator.TrySelectInShapes", ex);
                    hasTextFrame = false;
                }
                if (!hasTextFrame)
                {
                    continue;
                }

                // If reading TextFrame throws, the outer catch logs it and moves on to the next
                // shape.
                dynamic textFrame = shape.TextFrame;
                bool hasText = false;
                try
                {
                    hasText = (int)textFrame.HasText == -1;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("PowerPointNavigator.TrySelectInShapes", ex);
                    hasText = false;
                }
                if (!hasText)
                {
                    continue;
                }

                string text;
                try
                {
                    text = (string)textFrame.TextRange.Text;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("PowerPointNavigator.TrySelectInShapes", ex);
                    continue;
                }
                // Ordinal comparison makes the key match case-sensitive; null or empty text is
                // skipped.
                if (string.IsNullOrEmpty(text) || !text.Contains(key, StringComparison.Ordinal))
                {
                    continue;
                }

                int offset = spot.OffsetIn(text);
                // With a negative offset or an empty needle, the exact range is unknown, so the
                // code falls through and selects the whole shape.
                if (offset >= 0 && needleLength > 0)
                {
                    // Characters() is 1-based.
                    (int start, int length) = ClampCharacterRange(offset + 1, needleLength, text.Length);
                    try
                    {
                        textFrame.TextRange.Characters(start, length).Select();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Debug("PowerPointNavigator.TrySelectInShapes/Characters", ex);
                    }
                }

                try
                {
                    // Reached when the character range cannot be selected; the shape is selected
                    // as a coarser target.
                    shape.Select();
                    return true;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("PowerPointNavigator.TrySelectInShapes/Select", ex);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Catches any other COM failure for this shape, such as reading GroupItems, so one
                // bad shape does not stop the search.
                AppLog.Debug("PowerPointNavigator.TrySelectInShapes", ex);
            }
        }
        return false;
    }
}
