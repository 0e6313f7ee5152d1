/*
 * Reads the first chart:chart in an ODF chart document and lazily yields ChartText entries in a
 * fixed order: title, subtitle, axis titles, categories, then for each series its name, values and
 * data labels. Cell-range addresses are resolved by ParseRange against the chart's embedded table.
 * That table is first flattened into the grid of the OdfChartScope value, which is passed by ref
 * so Text and ParseRange share one copy. The grid is filled before the first ParseRange call,
 * while titles and axis titles are read before it exists.
 */
using System.Xml.Linq;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Dml.Chart;
using NPOI.POIFS.FileSystem;
using NPOI.POIFS.Properties;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using static System.Math;
using Sylavo.Core.Models;

namespace Sylavo.Core;

public static partial class DocTextExtractor
{
    public enum SlidePlaceholderKind { Title, Subtitle, Body, Header, Footer, Date, SlideNumber }

    /// <summary>ODF チャート読み取り中に共有する名前空間と埋め込み表。</summary>
    private struct OdfChartScope
    {
        public XNamespace nsText;
        /// <summary>
        /// Rows of the embedded table as (text, description) pairs; repeated columns are expanded,
        /// so a position in a row list matches the column it stands for.
        /// </summary>
        public List<List<(string Text, string? Alt)>> grid;
    }

    /// <summary>ODF の chart:chart からタイトル・軸・分類・系列・データラベルの文字列を取り出す。</summary>
    internal static IEnumerable<ChartText> ExtractFromOdfChart(XDocument doc)
    {
        var scope = default(OdfChartScope);
        scope.nsText = (XNamespace)"urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        var nsSvg = (XNamespace)"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";

        // Searches all descendants of the root, not only its children, and takes the first match;
        // with no chart the sequence is empty.
        var chart = doc.Root?.Descendants(NsChart + "chart").FirstOrDefault();
        if (chart is null)
            yield break;

        // Title and subtitle are both yielded as Title with indexes -1, whether or not the element
        // exists; when it is absent, Text receives null.
        yield return new ChartText(ChartElement.Title, -1, -1, Text(chart.Element(NsChart + "title"), ref scope));
        yield return new ChartText(ChartElement.Title, -1, -1, Text(chart.Element(NsChart + "subtitle"), ref scope));
        var plot = chart.Element(NsChart + "plot-area");
        // Without a plot area only the two title entries come out.
        if (plot is null)
            yield break;

        foreach (var axis in plot.Elements(NsChart + "axis"))
            yield return new ChartText(ChartElement.AxisTitle, -1, -1, Text(axis.Element(NsChart + "title"), ref scope));

        // 範囲参照の解決に使う埋め込み表（列の繰り返しは展開し、説明は先頭セルにだけ付ける）。
        scope.grid = new List<List<(string, string?)>>();
        // Only a table that is a direct child of chart:chart is read; rows are gathered with
        // Descendants, so rows nested in row groups are included too.
        if (chart.Element(NsOdfTable + "table") is { } tbl)
               foreach (var row in tbl.Descendants(NsOdfTable + "table-row"))
               {
                   var cells = new List<(string, string?)>();
                   foreach (var cell in row.Elements(NsOdfTable + "table-cell"))
                   {
                       var repeat = (int?)cell.Attribute(NsOdfTable + "number-columns-repeated") ?? 1;
                       // A missing attribute counts as 1, zero or negative as 1, and anything
                       // above 1024 as 1024, e.g. repeated="5000" adds 1024 copies.
                       var n = Math.Clamp(repeat, 1, 1024);
                       // A cell with several paragraphs becomes one string with the paragraphs
                       // joined by newlines.
                       var text = string.Join("\n", cell.Elements(scope.nsText + "p").Select(p => p.Value));
                       var desc = cell.Descendants(nsSvg + "desc").FirstOrDefault()?.Value;
                       for (var i = 0; i < n; i++)
                           cells.Add((text, i == 0 ? desc : null));
                   }
                   scope.grid.Add(cells);
               }

        // Categories come from the first axis that has a chart:categories element; a null address
        // is handed on to ParseRange unchanged.
        var categories = plot.Elements(NsChart + "axis")
               .Select(a => a.Element(NsChart + "categories"))
               .FirstOrDefault(c => c is not null);
        var categoryIndex = 0;
        foreach (var text in ParseRange(categories?.Attribute(NsOdfTable + "cell-range-address")?.Value, ref scope))
            yield return new ChartText(ChartElement.Category, -1, categoryIndex++, text);

        {
            var seriesIndex = 0;
            // Descendants also finds nested series, and seriesIndex counts each one in document
            // order.
            foreach (var ser in plot.Descendants(NsChart + "series"))
            {
                // A name entry is yielded for every series, joining all cells of the label range
                // with newlines.
                yield return new ChartText(ChartElement.SeriesName, seriesIndex, -1,
                    string.Join("\n", ParseRange(ser.Attribute(NsChart + "label-cell-address")?.Value, ref scope)));
                var valueIndex = 0;
                foreach (var text in ParseRange(ser.Attribute(NsChart + "values-cell-range-address")?.Value, ref scope))
                    yield return new ChartText(ChartElement.Value, seriesIndex, valueIndex++, text);
                var catIndex = 0;
                foreach (var dp in ser.Elements(NsChart + "data-point"))
                {
                    // A data point element can stand for several points; the clamp keeps the count
                    // between 1 and 100,000.
                    var repeat = Math.Clamp((int?)dp.Attribute(NsChart + "repeated") ?? 1, 1, 100_000);
                    var label = Text(dp.Element(NsChart + "data-label"), ref scope);
                    // Empty labels are skipped but still advance catIndex, e.g. a first point with
                    // repeated="3" and no label puts the next point's label at index 3.
                    if (label.Length > 0)
                        yield return new ChartText(ChartElement.DataLabel, seriesIndex, catIndex, label);
                    catIndex += repeat;
                }
                seriesIndex++;
            }
        }
    }
}
