using System;
using System.Diagnostics;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Navigation for Excel quick switches. Opens the worksheet, then first tries a named
/// table, then falls back to the A1 reference.
/// </summary>
internal static partial class ExcelNavigator
{
    private static ExcelJumpResult TryOpenAtTable(string filePath, string sheetName, string tableName, string text, string navCell, bool maximize)
    {
        // A null worksheet means opening failed or was handled elsewhere; openOutcome already
        // carries the result to return.
        dynamic? ws = OpenWorksheet(filePath, sheetName, out dynamic? app, out bool hiddenSheet, out ExcelJumpResult openOutcome);
        if (ws == null)
            return openOutcome;

        // A hidden sheet cannot be shown, so nothing is selected; the window is only brought
        // forward.
        if (hiddenSheet)
            return ShowOpenedBook(app, maximize);

        try
        {
            bool selected = false;

            // 1) Table by name: its matching column header, else the whole table.
            if (tableName.Length > 0)
            {
                dynamic? lo = null;
                // A missing table name makes the COM call throw, so failure is logged and treated
                // as no table.
                try { lo = ws.ListObjects(tableName); }
                catch (Exception ex) { AppLog.Debug("ExcelNavigator.TryOpenAtTable/ListObjects", ex); }
                if (lo != null)
                    selected = TrySelectTableColumnHeader(lo, text)
                        || TrySelectTableRange(lo);
            }

            // 2) A1 cell reference.
            if (!selected && navCell.Length > 0)
                ws.Range[navCell].Select();

            // Runs even when nothing was selected, so the sheet is still shown.
            FinishForeground(app, maximize);
            return ExcelJumpResult.Jumped;
        }
        catch (Exception ex)
        {
            return AfterOpenFailure(ex, app, maximize, "ExcelNavigator.TryOpenAtTable");
        }
    }
}
