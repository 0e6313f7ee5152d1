/*
 * Opens a workbook sheet through late-bound COM and puts its active window in page layout view. It
 * also exposes a chart-element jump that runs inside ComRelease.Run and hands its result to
 * Finish.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class ExcelNavigator
{
    /// <summary>
    /// Opens the sheet and switches it to page layout view scrolled to the top-left before bringing
    /// it forward; a hidden sheet cannot be shown, so its book keeps its current view.
    /// </summary>
    private static ExcelJumpResult TryOpenSheetInPageLayout(string filePath, string sheetName, bool maximize)
    {
        var worksheet = OpenWorksheet(filePath, sheetName, out var excel, out bool hiddenSheet, out var openFailure);

        // A null worksheet means the open failed, and openFailure already holds the result to
        // return.
        if (worksheet == null)
        {
            return openFailure;
        }

        if (hiddenSheet)
        {
            return ShowOpenedBook(excel, maximize);
        }

        try
        {
            // Errors while setting the view are only logged, so the book still comes forward and
            // reports Jumped.
            try
            {
                dynamic activeWindow = excel.ActiveWindow;
                activeWindow.View = 3;
                activeWindow.ScrollRow = 1;
                activeWindow.ScrollColumn = 1;
            }
            catch (Exception ex)
            {
                AppLog.Debug("ExcelNavigator.OpenSheetInPageLayout/View", ex);
            }

            FinishForeground(excel, maximize);
            return ExcelJumpResult.Jumped;
        }
        catch (Exception ex)
        {
            // Only errors from bringing the window forward reach here.
            return AfterOpenFailure(ex, excel, maximize, "ExcelNavigator.TryOpenSheetInPageLayout");
        }
    }

    /// <summary>
    /// Public entry point that wraps the chart-element jump in ComRelease.Run before passing the
    /// result to Finish.
    /// </summary>
    public static ExcelJumpResult OpenAtChartElement(
        string filePath,
        string sheetName,
        string? chartName,
        string? anchorCell,
        ChartElement element,
        int seriesIndex,
        int pointIndex,
        string? text,
        bool maximize = false)
        => Finish(filePath, ComRelease.Run(() =>
            TryOpenAtChartElement(filePath, sheetName, chartName, anchorCell, element,
                seriesIndex, pointIndex, text, maximize)));
}
