/*
 * Selects the range behind an Excel defined name, trying each scope in the order
 * ExcelDefinedNameJump.LookupOrder gives: sheet scope through the worksheet, other scopes through
 * its parent workbook. The first scope that yields a name object decides the result. Opening a
 * sheet in page layout runs inside ComRelease.Run, and Finish shapes the result.
 */
using System.Diagnostics;
using Sylavo.Core;

namespace Sylavo.UI;

internal static partial class ExcelNavigator
{
    private static bool TrySelectNamedRange(dynamic ws, string sheetName, string definedName, string navCell)
    {
        foreach (DefinedNameScope scope in ExcelDefinedNameJump.LookupOrder(sheetName))
        {
            dynamic? nameObj = null;
            try
            {
                nameObj = scope == DefinedNameScope.Sheet
                    ? ws.Names.Item(definedName)
                    : ws.Parent.Names.Item(definedName);
            }
            catch (Exception ex)
            {
                AppLog.Debug($"ExcelNavigator.TrySelectNamedRange/Item({scope})", ex);
            }
            // A thrown lookup is logged and leaves nameObj null, so it falls through to the next
            // scope.
            if (nameObj == null) continue;

            // If RefersTo cannot be read, the plan is built from an empty reference.
            string refersTo = string.Empty;
            try { refersTo = (string)nameObj.RefersTo; }
            catch (Exception ex) { AppLog.Debug("ExcelNavigator.TrySelectNamedRange/RefersTo", ex); }

            DefinedNameJumpStep plan = ExcelDefinedNameJump.PlanForReference(refersTo, navCell);
            // Any other plan returns false without trying later scopes.
            if (plan != DefinedNameJumpStep.SelectNamedRange) return false;

            try
            {
                dynamic? target = nameObj.RefersToRange;
                if (target == null) return false;
                dynamic? navWs = target.Worksheet;
                if ((int)navWs.Visible != XlSheetVisible) return false;
                // The sheet is activated before Select, since Excel only selects ranges on the
                // active sheet.
                navWs.Activate();
                target.Select();
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Debug("ExcelNavigator.TrySelectNamedRange/Select", ex);
                return false;
            }
        }
        return false;
    }

    public static ExcelJumpResult OpenSheetInPageLayout(string filePath, string sheetName, bool maximize = false)
        => Finish(filePath, ComRelease.Run(() => TryOpenSheetInPageLayout(filePath, sheetName, maximize)));
}
