/*
 * Opens a workbook at a worksheet and tries to select an element of a pivot table there, falling
 * back to a plain cell. OpenWorksheet either yields the sheet or supplies the result to return.
 * Hidden sheets only bring the book forward. FindPivotTable resolves the table,
 * TrySelectPivotElement selects within it, and any exception goes through AfterOpenFailure.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class ExcelNavigator
{
    private static ExcelJumpResult TryOpenAtPivot(
        string filePath,
        string sheetName,
        string pivotName,
        PivotElement element,
        string fieldName,
        string text,
        string navCell,
        bool maximize)
    {
        dynamic app;
        bool hiddenSheet;
        ExcelJumpResult earlyExit;
        dynamic ws = OpenWorksheet(filePath, sheetName, out app, out hiddenSheet, out earlyExit);
        // A null sheet means OpenWorksheet already chose the outcome, handed back through
        // earlyExit.
        if (ws == null) return earlyExit;

        if (hiddenSheet)
            return ShowOpenedBook(app, maximize);

        try
        {
            // PivotTable 查找更宽松：先按 .Name 精确匹配，失败就回退到第一个 PT
            dynamic pivot = FindPivotTable(ws, pivotName);

            if (!(pivot != null && TrySelectPivotElement(pivot, element, fieldName, text)))
            {
                // With an empty navCell the current selection is left as it is.
                if (navCell.Length > 0)
                    ws.Range[navCell].Select();
            }

            // Jumped is returned even when neither the pivot element nor navCell was selected.
            FinishForeground(app, maximize);
            return ExcelJumpResult.Jumped;
        }
        catch (Exception ex)
        {
            return AfterOpenFailure(ex, app, maximize, "ExcelNavigator.TryOpenAtPivot");
        }
    }

    /// <summary>
    /// 通过 PivotTable.Name 查找对应表。
    /// 名字不匹配时回退到第一个 PT。
    /// </summary>
    private static object? FindPivotTable(dynamic ws, string pivotName)
    {
        if (pivotName.Length > 0)
        {
            // A failed name lookup is only logged, then falls through to the first table.
            try { return ws.PivotTables(pivotName); }
            catch (Exception ex) { AppLog.Debug("ExcelNavigator.FindPivotTable/Name", ex); }
        }
        // If this lookup also fails, null makes the caller use navCell instead.
        try { return ws.PivotTables(1); }
        catch (Exception ex) { AppLog.Debug("ExcelNavigator.FindPivotTable/First", ex); return null; }
    }
}
