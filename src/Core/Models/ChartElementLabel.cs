/*
 * Maps a chart element kind to its localized display name through the locale manager, returning an
 * empty string for any kind not listed.
 */
namespace Sylavo.Core.Models;

/// <summary>차트 요소 종류의 표시 이름</summary>
public static class ChartElementLabel
{
    /// <summary>
    /// Unlisted values such as ChartElement.None fall to the discard arm and yield an empty string
    /// without any lookup.
    /// </summary>
    public static string Get(ChartElement element) => element switch
    {
        ChartElement.Title => LocaleManager.Get("ChartElemTitle"),
        ChartElement.AxisTitle => LocaleManager.Get("ChartElemAxisTitle"),
        ChartElement.SeriesName => LocaleManager.Get("ChartElemSeries"),
        ChartElement.Category => LocaleManager.Get("ChartElemCategory"),
        ChartElement.Value => LocaleManager.Get("ChartElemValue"),
        ChartElement.DataLabel => LocaleManager.Get("ChartElemDataLabel"),
        _ => "",
    };
}
