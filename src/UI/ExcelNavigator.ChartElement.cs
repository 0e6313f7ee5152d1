/*
 * Selects one element of an Excel chart through late-bound COM calls.
 * ExcelChartPivotJump.PlanChart first turns the element kind and the series and point indexes into
 * a single step, and each step maps to one selection call. Indexes go through ComIndex before they
 * reach a COM collection. If a call throws, or the step is not handled here, the method returns
 * false.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class ExcelNavigator
{
    private static bool TrySelectChartElement(
        dynamic chart,
        ChartElement element,
        int seriesIndex,
        int pointIndex,
        string text)
    {
        // The plan is made before the try block so the catch can put the step name in the log. An
        // exception thrown by PlanChart itself is not caught here.
        var action = ExcelChartPivotJump.PlanChart(element, seriesIndex, pointIndex);
        try
        {
            switch (action)
            {
                case ChartJumpStep.SelectChartTitle:
                    chart.ChartTitle.Select();
                    return true;
                case ChartJumpStep.SelectAxisTitle:
                    // The caller's text is passed on, and that method's result is returned as is.
                    return TrySelectAxisTitle(chart, text);
                case ChartJumpStep.SelectCategoryAxis:
                    chart.Axes(ExcelChartPivotJump.CategoryAxisIndex).Select();
                    return true;
                case ChartJumpStep.SelectSeries:
                    chart.SeriesCollection(ExcelChartPivotJump.ComIndex(seriesIndex)).Select();
                    return true;
                case ChartJumpStep.SelectLegendEntry:
                    // A chart without a legend has no entries to select, so the whole series is
                    // selected instead, and the method still reports success.
                    if ((bool)chart.HasLegend)
                        chart.Legend.LegendEntries(ExcelChartPivotJump.ComIndex(seriesIndex)).Select();
                    else
                        chart.SeriesCollection(ExcelChartPivotJump.ComIndex(seriesIndex)).Select();
                    return true;
                case ChartJumpStep.SelectSeriesPoint:
                    chart.SeriesCollection(ExcelChartPivotJump.ComIndex(seriesIndex))
                        .Points(ExcelChartPivotJump.ComIndex(pointIndex)).Select();
                    return true;
                case ChartJumpStep.SelectSeriesPointDataLabel:
                    // Selects the label of one point. The case below selects the label collection
                    // of the whole series.
                    chart.SeriesCollection(ExcelChartPivotJump.ComIndex(seriesIndex))
                        .Points(ExcelChartPivotJump.ComIndex(pointIndex)).DataLabel.Select();
                    return true;
                case ChartJumpStep.SelectSeriesDataLabel:
                    chart.SeriesCollection(ExcelChartPivotJump.ComIndex(seriesIndex)).DataLabels().Select();
                    return true;
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug($"ExcelNavigator.TrySelectChartElement/{action}", ex);
        }
        // Reached after a logged exception or when the switch has no case for the planned step.
        return false;
    }
}
