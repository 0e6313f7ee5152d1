namespace Sylavo.UI;

internal static partial class ExcelNavigator
{
    /// <summary>
    /// Opens the workbook and jumps to the defined name, falling back to navCell when the name is
    /// not selected. A hidden sheet cannot be shown, so the book is only brought forward, with no
    /// selection made.
    /// </summary>
    private static ExcelJumpResult TryOpenAtDefinedName(
        string filePath,
        string sheetName,
        string definedName,
        string navCell,
        bool maximize)
    {
        dynamic sheet = OpenWorksheet(filePath, sheetName, out dynamic excel, out bool hiddenSheet, out ExcelJumpResult failure);

        if (sheet == null)
        {
            return failure;
        }

        if (hiddenSheet)
        {
            return ShowOpenedBook(excel, maximize);
        }

        try
        {
            // The short-circuit skips TrySelectNamedRange unless the plan asks for the named
            // range.
            bool namedRangeSelected = ExcelDefinedNameJump.Plan(definedName, navCell)
                                      == DefinedNameJumpStep.SelectNamedRange
                                      && TrySelectNamedRange(sheet, sheetName, definedName, navCell);

            if (!namedRangeSelected
                && ExcelDefinedNameJump.Fallback(navCell) == DefinedNameJumpStep.SelectNavCell)
            {
                sheet.Range[navCell].Select();
            }

            FinishForeground(excel, maximize);
            return ExcelJumpResult.Jumped;
        }
        catch (Exception ex)
        {
            // Failures after opening still go through the book, so it can be shown before the
            // result is returned.
            return AfterOpenFailure(ex, excel, maximize, "ExcelNavigator.TryOpenAtDefinedName");
        }
    }
}
