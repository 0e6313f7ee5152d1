/*
 * Selects a search match inside a PowerPoint table shape through COM automation. It first reads
 * the table and its size, then tries a position-based selection. If that fails, it scans every
 * cell in up to three passes, giving each pass number to MatchesCellText. At the first matching
 * cell it selects, in order of preference, the matched characters, the cell's shape, or the whole
 * table shape.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI
{
    /// <summary>
    /// Helpers for navigating PPTX slides via PowerPoint COM automation.
    /// </summary>
    internal static partial class PowerPointNavigator
    {
        private static bool TrySelectInTable(dynamic shp, MatchSpot spot, string key, string matchedText)
        {
            dynamic tbl;
            int rows;
            int cols;
            // A shape without a usable table, or one whose row and column counts cannot be read,
            // makes the method report no selection.
            try
            {
                tbl = shp.Table;
                rows = (int)tbl.Rows.Count;
                cols = (int)tbl.Columns.Count;
            }
            catch (Exception ex)
            {
                AppLog.Debug("PowerPointNavigator.TrySelectInTable/Table", ex);
                return false;
            }
            // The recorded match position is tried first; the cell scan below only runs as a
            // fallback.
            if (TrySelectCellByPosition(tbl, rows, cols, spot, matchedText))
                return true;
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var (r, c) in EnumerateCellPositions(rows, cols))
                {
                    dynamic rng;
                    string cellText;
                    try
                    {
                        rng = tbl.Cell(r, c).Shape.TextFrame.TextRange;
                        cellText = (string)rng.Text;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Debug("PowerPointNavigator.TrySelectInTable/Cell", ex);
                        // An unreadable cell is skipped so one failing cell does not end the scan.
                        continue;
                    }
                    if (!MatchesCellText(cellText, key, pass))
                        continue;
                    int idx = ResolveMatchOffset(spot, cellText, matchedText);
                    // A negative offset or empty match text skips straight to selecting the whole
                    // cell.
                    if (idx >= 0 && matchedText.Length > 0)
                    {
                        // TextRange.Characters is 1-based, so a zero-based offset of 0 becomes
                        // start 1.
                        var (startIdx, len) = ClampCharacterRange(idx + 1, matchedText.Length, cellText.Length);
                        try
                        {
                            rng.Characters(startIdx, len).Select();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            AppLog.Debug("PowerPointNavigator.TrySelectInTable/Characters", ex);
                        }
                    }
                    try
                    {
                        tbl.Cell(r, c).Shape.Select();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Debug("PowerPointNavigator.TrySelectInTable/CellShape", ex);
                    }
                    try
                    {
                        shp.Select();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Debug("PowerPointNavigator.TrySelectInTable/Shape", ex);
                    }
                    // Once a cell matches, the search ends with true even if every select call
                    // above failed.
                    return true;
                }
            }
            return false;
        }
    }
}
