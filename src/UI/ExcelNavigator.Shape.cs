/*
 * Opens a workbook at one worksheet and selects a named shape there, trying a span of its text
 * first, then the whole shape, and then an anchor cell, before bringing Excel forward. Errors
 * raised after the sheet is open go to AfterOpenFailure. The defined-name entry point runs its
 * work inside ComRelease.Run and hands the result to Finish.
 */
using System;
using System.Windows.Forms;
using Sylavo.Core;
using WF = System.Windows.Forms;

namespace Sylavo.UI;

/// <summary>
/// Select + scroll a cell or shape into view.
/// </summary>
internal static partial class ExcelNavigator
{
    private static ExcelJumpResult TryOpenAtShape(string filePath, string sheetName,
        string shapeName, string anchorCell, bool maximize, ShapeTextMatch match)
    {
        dynamic sheetObj = OpenWorksheet(filePath, sheetName,
            out dynamic excel, out bool hiddenSheet, out ExcelJumpResult earlyReturn);
        // A null sheet means opening failed, and earlyReturn already holds the result to report.
        if (sheetObj == null) return earlyReturn;

        // A hidden sheet cannot be shown: the book is only shown, without selecting any shape or cell.
        if (hiddenSheet)
            return ShowOpenedBook(excel, maximize);

        try
        {
            bool selectedShape = false;
            if (shapeName.Length > 0)
            {
                dynamic shape = null;
                // Item throws when no shape has this name, so the catch leaves shape null and the
                // anchor-cell fallback runs.
                try { shape = sheetObj.Shapes.Item(shapeName); }
                catch (Exception ex) { AppLog.Debug("ExcelNavigator.TryOpenAtShape", ex); }

                if (shape != null)
                {
                    selectedShape = TrySelectShapeCharacters(shape, match);
                    if (!selectedShape)
                    {
                        try { shape.Select(); selectedShape = true; }
                        catch (Exception ex) { AppLog.Debug("ExcelNavigator.TryOpenAtShape/Select", ex); }
                    }
                }
            }

            // The anchor cell is used only when no shape got selected, which includes an empty
            // shapeName.
            if (!selectedShape && anchorCell.Length > 0)
                sheetObj.Range[anchorCell].Select();

            FinishForeground(excel, maximize);
            return ExcelJumpResult.Jumped;
        }
        catch (Exception ex)
        {
            return AfterOpenFailure(ex, excel, maximize, "ExcelNavigator.TryOpenAtShape");
        }
    }

    private static bool TrySelectShapeCharacters(dynamic shape, ShapeTextMatch match)
    {
        // Without a text position there is no span to pick, and the caller selects the whole shape
        // instead.
        if (!match.HasPosition) return false;
        try
        {
            dynamic textRange = shape.TextFrame2.TextRange;
            // Null shape text is planned as empty, and a zero or negative length means there is
            // nothing to select.
            var (start, length) = ExcelShapeCharacterJump.PlanCharacterRange((string)textRange.Text ?? string.Empty, match);
            if (length <= 0) return false;

            textRange.Characters(start, length).Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.TrySelectShapeCharacters", ex);
            return false;
        }
    }

    public static ExcelJumpResult OpenAtDefinedName(string filePath, string sheetName, string definedName, string navCell, bool maximize = false)
        => Finish(filePath, ComRelease.Run(() => TryOpenAtDefinedName(filePath, sheetName, definedName, navCell, maximize)));
}
