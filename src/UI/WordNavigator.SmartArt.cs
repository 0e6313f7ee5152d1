/*
 * Searches a shape collection for the SmartArt holding the match spot and selects it. Groups are
 * searched recursively. SmartArtNodeJump.Plan chooses a node and character span from the node
 * texts. The first SmartArt with a planned node ends the search, even if selection fails.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;
using AppLog = Sylavo.Core.AppLog;

namespace Sylavo.UI;

/// <summary>
/// Server-side Word COM jump: locates the text range on word.exe and calls Select().
/// </summary>
internal static partial class WordNavigator
{
    /// <summary>
    /// A Type equal to this marks a group shape, whose GroupItems are searched instead.
    /// </summary>
    private const int MsoGroupShapeType = 6;

    private static bool TrySelectInSmartArts(dynamic shapes, MatchSpot spot)
    {
        foreach (dynamic s in shapes)
        {
            try
            {
                bool isGroup = false;
                try { isGroup = (int)s.Type == MsoGroupShapeType; }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInSmartArts/Type", ex); }
                if (isGroup)
                {
                    if (TrySelectInSmartArts(s.GroupItems, spot))
                        return true;
                    // A group with no hit skips the SmartArt checks below.
                    continue;
                }

                bool hasSmartArt = false;
                // Office returns -1 (msoTrue) for true, so any other value counts as no SmartArt.
                try { hasSmartArt = (int)s.HasSmartArt == -1; }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInSmartArts", ex); hasSmartArt = false; }

                if (!hasSmartArt) continue;

                dynamic plan = SmartArtNodeJump.Plan(ReadSmartArtNodeTexts(s.SmartArt), spot);
                // No planned node means this SmartArt does not hold the spot, so the search moves
                // on.
                if (!plan.HasNode) continue;

                try
                {
                    dynamic n = s.SmartArt.AllNodes.Item(plan.NodeIndex).TextFrame2.TextRange;
                    if (plan.HasCharacters)
                        n.Characters(plan.Start, plan.Length).Select();
                    else
                        n.Select();
                    return true;
                }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInSmartArts/Select", ex); }

                // If the node text cannot be selected, the whole shape is selected instead.
                try { s.Select(); return true; }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInSmartArts/ShapeSelect", ex); }
                // A node was planned, so success is reported even when both selections fail.
                return true;
            }
            catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInSmartArts", ex); }
        }
        return false;
    }
}
