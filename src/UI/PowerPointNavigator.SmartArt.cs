using Sylavo.Core;
using Sylavo.Core.Models;
using System.Diagnostics;

namespace Sylavo.UI;

/// <summary>
/// Locates a hit inside a PowerPoint deck and renders it (red frame + page number).
///
/// PowerPoint is a hard app: it auto-opens as the user's own instance (wasn't running),
/// and a hit can be in a text box, a TABLE CELL (table.Shapes iteration misses these —
/// that was the original blank-page bug), a grouped shape or a notes-slide placeholder.
/// After locating we show THAT instance — never a second hidden Visible=false app, which
/// risks prompts/save dialogs and would be killed by the focus helper's IM_QUIT.
/// </summary>
static partial class PowerPointNavigator
{
    /// <summary>
    /// Returns false only when the node list can't be read or the plan finds no node; once a node
    /// is planned, every later path returns true.
    /// </summary>
    static bool TrySelectInSmartArt(dynamic shp, MatchSpot spot)
    {
        // Collect node texts in flattened document order — the same granularity the COM
        // offsets were computed at (AllNodes across nested SmartArt).
        var texts = new List<string>();
        try
        {
            dynamic all = shp.SmartArt.AllNodes;
            int n = (int)all.Count;
            // COM collections are 1-based, so i runs from 1 to Count inclusive.
            for (int i = 1; i <= n; i++)
            {
                // A node whose text can't be read is kept as null so later indexes still line up
                // with AllNodes positions.
                string t = null;
                try { t = (string)all.Item(i).TextFrame2.TextRange.Text; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectInSmartArt/Text", ex); }
                texts.Add(t);
            }
        }
        catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectInSmartArt/AllNodes", ex); return false; }

        var plan = SmartArtNodeJump.Plan(texts, spot);
        if (!plan.HasNode) return false;

        try
        {
            // Fetch the node's text range once so the Select and the character range agree.
            dynamic range = shp.SmartArt.AllNodes.Item(plan.NodeIndex).TextFrame2.TextRange;
            if (plan.HasCharacters)
                range.Characters(plan.Start, plan.Length).Select();
            else
                range.Select();
            return true;
        }
        catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectInSmartArt/Select", ex); }

        // Node text couldn't be located by COM: fall back to selecting the whole
        // SmartArt object (red frame still shows the region).
        try { shp.Select(); return true; }
        catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectInSmartArt/ShapeSelect", ex); }
        // Reached when both the range select and the shape select threw; the hit still counts as
        // located.
        return true; // the node itself exists, so treat the SmartArt as resolved
    }
}
