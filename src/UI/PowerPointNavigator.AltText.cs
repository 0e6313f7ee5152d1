/*
 * Searches a PowerPoint shape collection, descending into groups, for a shape whose name and
 * joined alt text both match. The first full match is returned at once, while the first alt-only
 * and first name-only matches are left in the ref parameters for the caller. Property reads that
 * throw are logged and treated as empty.
 */
using System;
using System.Windows.Forms;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// PowerPointの図形を、図形名と代替テキスト(AlternativeText/Title)で特定する。
/// 名前と代替テキストの両方が一致する図形を優先し、なければ代替テキストのみ、
/// 名前のみ一致した最初の図形をそれぞれ候補として返す。
/// </summary>
internal static partial class PowerPointNavigator
{
    /// <summary>
    /// byAlt and byName are shared across the recursion and set only while null, so the earliest
    /// match in traversal order, group members included, is kept.
    /// </summary>
    private static object? FindAltTextIn(dynamic shapes, string shapeName, string altText,
        ref object? byAlt, ref object? byName)
    {
        foreach (dynamic shape in shapes)
        {
            try
            {
                // msoGroup=6 はグループを再帰探索。
                // Type の取得にも例外安全を張る。
                bool isGroup = false;
                try { isGroup = (int)shape.Type == 6; } catch (Exception exType) { AppLog.Debug("PowerPointNavigator/Type", exType); }
                if (isGroup)
                {
                    // A full match inside a group ends the whole search, skipping later siblings.
                    object? hit = FindAltTextIn(shape.GroupItems, shapeName, altText, ref byAlt, ref byName);
                    if (hit is not null)
                    {
                        return hit;
                    }
                    continue;
                }
                string name = "", alt = "", title = "";
                try { name = (string?)shape.Name ?? ""; } catch (Exception exName) { AppLog.Debug("PowerPointNavigator/Name", exName); }
                try { alt = (string?)shape.AlternativeText ?? ""; } catch (Exception exAlt) { AppLog.Debug("PowerPointNavigator/AlternativeText", exAlt); }
                try { title = (string?)shape.Title ?? ""; } catch (Exception exTitle) { AppLog.Debug("PowerPointNavigator/Title", exTitle); }
                // An empty search key never matches, so unnamed shapes aren't matched by an empty
                // name.
                bool sameName = shapeName.Length > 0 && name == shapeName;
                // altText must be in the form JoinAltText produces from AlternativeText and Title.
                bool sameAlt = altText.Length > 0 && DocTextExtractor.JoinAltText(alt, title) == altText;
                if (sameName && sameAlt)
                {
                    return shape;
                }
                if (sameAlt && byAlt == null)
                {
                    byAlt = shape;
                }
                if (sameName && byName == null)
                {
                    byName = shape;
                }
            }
            catch (Exception ex)
            {
                // A failure here skips only this shape.
                AppLog.Debug("PowerPointNavigator.FindAltTextIn", ex);
            }
        }
        return null;
    }
}
