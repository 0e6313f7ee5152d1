/*
 * Walks a shapes collection through late-bound COM calls to find and select the first shape whose
 * text frame contains key, recursing into group shapes through their GroupItems. For a shape that
 * matches, it tries four selections in turn: the match position via TrySelectAt, a search for the
 * truncated matched text via FindAndSelect, the shape's anchor, and then the shape itself. A
 * failure on one shape is logged at debug level, and the loop moves on to the next shape.
 */
using System.Diagnostics;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
    /// <summary>
    /// Shapes コレクションを走査し、TextFrame のテキストに key を含む図形を探して選択する。
    /// グループ図形は子図形を再帰的に走査する。
    /// 戻り値: key を含む図形が見つかったか。
    /// </summary>
    private static bool TrySelectInShapes(object shapes, MatchSpot spot, string key)
    {
        // Computed once before the loop because it depends only on spot; an empty result skips the
        // FindAndSelect fallback.
        string keyText = Truncate(spot.MatchedText);
        foreach (object sObj in (System.Collections.IEnumerable)shapes)
        {
            try
            {
                // MsoShapeType.Group(6) の Shape は子グループに対応
                bool isGroup = false;
                // If reading Type throws, isGroup stays false and the shape is handled as an
                // ordinary shape.
                try { isGroup = (int)sObj.GetType().InvokeMember("Type",
                    System.Reflection.BindingFlags.GetProperty, null, sObj, null)! == MsoGroupShapeType; }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInShapes/Type", ex); }
                if (isGroup)
                {
                    if (TrySelectInShapes(
                        sObj.GetType().InvokeMember("GroupItems",
                            System.Reflection.BindingFlags.GetProperty, null, sObj, null)!,
                        spot, key)) return true;
                    // A group whose children hold no match is skipped without checking any text
                    // frame on the group itself.
                    continue;
                }

                object? tf;
                try { tf = sObj.GetType().InvokeMember("TextFrame",
                    System.Reflection.BindingFlags.GetProperty, null, sObj, null); }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInShapes", ex); continue; }

                bool hasText = false;
                // HasText is compared with -1, the COM true value, so any other value counts as no
                // text.
                try { hasText = (int)tf!.GetType().InvokeMember("HasText",
                    System.Reflection.BindingFlags.GetProperty, null, tf, null)! == -1; }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInShapes", ex); hasText = false; }
                if (!hasText) continue;

                string? shapeText;
                try
                {
                    var tr = tf!.GetType().InvokeMember("TextRange",
                        System.Reflection.BindingFlags.GetProperty, null, tf, null)!;
                    shapeText = (string?)tr.GetType().InvokeMember("Text",
                        System.Reflection.BindingFlags.GetProperty, null, tr, null);
                }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInShapes", ex); continue; }

                // The ordinal, case-sensitive test uses key, not keyText, so key alone decides
                // whether a shape matches.
                if (string.IsNullOrEmpty(shapeText) || !shapeText.Contains(key, StringComparison.Ordinal))
                    continue;

                if (TrySelectAt((dynamic)tf!.GetType().InvokeMember("TextRange",
                    System.Reflection.BindingFlags.GetProperty, null, tf, null)!, spot)) return true;

                // Short-circuits when keyText is empty, so FindAndSelect is not called.
                bool found = keyText.Length > 0 && FindAndSelect(
                    (dynamic)tf!.GetType().InvokeMember("TextRange",
                        System.Reflection.BindingFlags.GetProperty, null, tf, null)!,
                    keyText);
                if (found) return true;
                try
                {
                    dynamic anchor = sObj.GetType().InvokeMember("Anchor",
                        System.Reflection.BindingFlags.GetProperty, null, sObj, null)!;
                    anchor.Select();
                    return true;
                }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInShapes/Anchor", ex); }
                try { sObj.GetType().InvokeMember("Select",
                    System.Reflection.BindingFlags.InvokeMethod, null, sObj, null); return true; }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInShapes/Select", ex); }
                // Once the shape's text contains key, the method reports success even when every
                // selection attempt failed.
                return true;
            }
            catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInShapes", ex); }
        }
        // Reached when no shape returned true, which includes an empty collection.
        return false;
    }
}
