using System.Diagnostics;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Navigates an Excel workbook by cell reference.
/// </summary>
internal static partial class ExcelNavigator
{
    /// <summary>
    /// Selects a pivot element at the left edge of a jump. Uses ExcelChartPivotJump to plan
    /// the selection steps; the first step that succeeds wins.
    /// </summary>
    private static bool TrySelectPivotElement(object pivot, Sylavo.Core.Models.PivotElement element,
        string? fieldName, string text)
    {
        // Steps run in the planned order and the first one that does not throw ends the loop, so
        // an earlier step in the plan takes priority over a later one.
        foreach (var step in ExcelChartPivotJump.PlanPivot(element, fieldName, text))
        {
            try
            {
                switch (step)
                {
                    // Field and item steps share one PivotSelect call, and the name passed to it
                    // is built from the element, field name and text.
                    case PivotJumpStep.PivotSelectField:
                    case PivotJumpStep.PivotSelectItem:
                        // 1 = xlLabelOnly
                        ((dynamic)pivot).PivotSelect(ExcelChartPivotJump.PivotSelectName(element, fieldName, text), ExcelChartPivotJump.XlLabelOnly);
                        return true;
                    case PivotJumpStep.SelectFieldLabelRange:
                        ((dynamic)pivot).PivotFields(text).LabelRange.Select();
                        return true;
                    case PivotJumpStep.SelectDataFieldLabelRange:
                        ((dynamic)pivot).DataFields(text).LabelRange.Select();
                        return true;
                    case PivotJumpStep.SelectDataLabelRange:
                        ((dynamic)pivot).DataLabelRange.Select();
                        return true;
                    case PivotJumpStep.SelectItemLabelRange:
                        ((dynamic)pivot).PivotFields(fieldName).PivotItems(text).LabelRange.Select();
                        return true;
                    // Any step without its own case selects the whole pivot table through
                    // TableRange2, so it returns true unless that call throws.
                    default:
                        ((dynamic)pivot).TableRange2.Select();
                        return true;
                }
            }
            catch (Exception e)
            {
                // A failed step is only logged and the loop goes on to the next planned step.
                AppLog.Debug($"ExcelNavigator.TrySelectPivotElement/{step}", e);
            }
        }

        // Reached when the plan is empty or every step threw.
        return false;
    }

    /// <summary>Brings the cell for a table-jump record and selects it. The Table branch of
    /// OpenAtCell, phrased for a callee that already knows it has a table + label.</summary>
    public static ExcelJumpResult OpenAtTable(string filePath, string sheetName,
        string tableName, string text, string navCell, bool maximize = false)
        => Finish(filePath, ComRelease.Run(() =>
            TryOpenAtTable(filePath, sheetName, tableName, text, navCell, maximize)));
}
