using System.Diagnostics;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class ExcelNavigator
{
    /// <summary>
    /// Navigates to a chart element; each failed step falls back to the chart shape, then to the
    /// anchor cell. Empty chartName or anchorCell skips that step.
    /// </summary>
    private static ExcelJumpResult TryOpenAtChartElement(string filePath, string sheetName, string chartName, string anchorCell, ChartElement element, int seriesIndex, int pointIndex, string text, bool maximize)
    {
        var ws = OpenWorksheet(filePath, sheetName, out var excel, out bool hiddenSheet, out var fail);
        if (ws == null) return fail;
        // A hidden sheet cannot be shown, so its book is only shown and nothing is selected.
        if (hiddenSheet) return ShowOpenedBook(excel, maximize);

        try
        {
            bool navigated = false;
            if (!string.IsNullOrEmpty(chartName))
            {
                // A null result means the chart object could not be found or activated, so element
                // selection is skipped.
                dynamic? co = ActivateChart(ws, chartName);
                if (co != null)
                    navigated = TrySelectChartElement(co, element, seriesIndex, pointIndex, text);
                if (!navigated)
                {
                    // Fall back to selecting the chart shape by name.
                    try { ws.Shapes.Item(chartName).Select(); navigated = true; }
                    catch (Exception z) { AppLog.Debug("ExcelNavigator.TryOpenAtChartElement/Shape", z); }
                }
            }
            // Anchor cell fallback: only when no chart element can be selected, so the
            // selection coordinates are not overridden by a later cell selection.
            if (!navigated && !string.IsNullOrEmpty(anchorCell))
                ws.Range[anchorCell].Select();
            FinishForeground(excel, maximize);
            return ExcelJumpResult.Jumped;
        }
        catch (Exception ex)
        {
            // Reached once the workbook is open, so the failure handler gets the workbook along
            // with the error.
            return AfterOpenFailure(ex, excel, maximize, "ExcelNavigator.TryOpenAtChartElement");
        }
    }

    private static object? ActivateChart(object ws, string chartName)
    {
        // Activate the ChartObject, then return its inner Chart.
        try
        {
            object co = ((dynamic)ws).ChartObjects(chartName);
            ((dynamic)co).Activate();
            // Returns the inner Chart rather than the container, since element selection works on
            // the Chart.
            return ((dynamic)co).Chart;
        }
        catch (Exception ex) { AppLog.Debug("ExcelNavigator.ActivateChart", ex); return null; }
    }
}
