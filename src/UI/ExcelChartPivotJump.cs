/*
 * Plans how to land on a chart or pivot-table element in Excel. Pure functions turn an element
 * kind plus indexes or text into one chart jump step, or into an ordered list of pivot steps that
 * ends in a fallback. Helpers pick an axis by whitespace-normalized title and a table column by
 * exact name. Both return 1-based COM indexes, with 0 meaning none.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static class ExcelChartPivotJump
{
    internal const int XlLabelOnly = 1;
    internal const int CategoryAxisIndex = 1;
    internal const int NoAxis = 0;
    internal const int NoTableColumn = 0;

    /// <summary>
    /// Converts a 0-based list position to the 1-based index COM collections use, so 0 becomes 1.
    /// </summary>
    internal static int ComIndex(int zeroBased) => zeroBased + 1;

    internal static ChartJumpStep PlanChart(ChartElement element, int seriesIndex, int pointIndex)
    {
        // A negative series or point index means none was given. A value with no series falls back
        // to the whole chart shape, and one with a series but no point falls back to the category
        // axis.
        return element switch
        {
            ChartElement.Title => ChartJumpStep.SelectChartTitle,
            ChartElement.AxisTitle => ChartJumpStep.SelectAxisTitle,
            ChartElement.Category => ChartJumpStep.SelectCategoryAxis,
            ChartElement.SeriesName => HasSeries(seriesIndex)
                ? ChartJumpStep.SelectSeries
                : ChartJumpStep.SelectChartShape,
            ChartElement.Value => !HasSeries(seriesIndex) ? ChartJumpStep.SelectChartShape
                : HasPoint(pointIndex) ? ChartJumpStep.SelectSeriesPoint : ChartJumpStep.SelectCategoryAxis,
            ChartElement.DataLabel => !HasSeries(seriesIndex) ? ChartJumpStep.SelectChartShape
                : HasPoint(pointIndex) ? ChartJumpStep.SelectSeriesPointDataLabel : ChartJumpStep.SelectSeriesDataLabel,
            _ => ChartJumpStep.SelectChartShape
        };
    }

    /// <summary>
    /// Prefers the first value axis whose title matches the text, then the first value axis in list
    /// order. Returns NoAxis (0) when the list holds no value axis, including when it is empty.
    /// </summary>
    internal static int PickAxisIndex(IReadOnlyList<(int Index, bool IsValueAxis, string Title)> axes, string text)
    {
        foreach (var axis in axes)
        {
            if (axis.IsValueAxis && AxisTitleMatches(axis.Title, text))
                return axis.Index;
        }
        foreach (var axis in axes)
        {
            if (axis.IsValueAxis)
                return axis.Index;
        }
        return NoAxis;
    }

    internal static bool AxisTitleMatches(string axisTitle, string text)
    {
        // A blank or whitespace-only title normalizes to empty and never matches, even empty text;
        // "Sales  Q1 " matches " Sales Q1".
        string titled = NormalizeSpace(axisTitle);
        return titled.Length > 0 && string.Equals(titled, NormalizeSpace(text), StringComparison.Ordinal);
    }

    internal static IReadOnlyList<PivotJumpStep> PlanPivot(PivotElement element, string fieldName, string text)
    {
        // Steps are returned in attempt order, and SelectTableRange is always appended last, so
        // the list is never empty.
        var steps = new List<PivotJumpStep>();
        switch (element)
        {
            case PivotElement.Field:
                // For a field, PivotSelect is asked with the field name, or with the text when the
                // name is empty.
                if (CanPivotSelect(PivotSelectName(element, fieldName, text)))
                    steps.Add(PivotJumpStep.PivotSelectField);
                if (text.Length > 0)
                    steps.Add(PivotJumpStep.SelectFieldLabelRange);
                break;
            case PivotElement.DataField:
                if (text.Length > 0)
                    steps.Add(PivotJumpStep.SelectDataFieldLabelRange);
                // The data label range is always added; the data field label range only when text
                // exists.
                steps.Add(PivotJumpStep.SelectDataLabelRange);
                break;
            case PivotElement.Item:
                // An item needs both a field name and item text; otherwise only the table range
                // step remains.
                if (fieldName.Length > 0 && text.Length > 0)
                {
                    // The parts are checked separately because the combined "field[item]" name
                    // itself contains brackets.
                    if (CanPivotSelect(fieldName) && CanPivotSelect(text))
                        steps.Add(PivotJumpStep.PivotSelectItem);
                    steps.Add(PivotJumpStep.SelectItemLabelRange);
                }
                break;
        }
        // The table range is only the fallback when the object itself cannot be selected.
        steps.Add(PivotJumpStep.SelectTableRange);
        return steps;
    }

    internal static string PivotSelectName(PivotElement element, string fieldName, string text) => element switch
    {
        PivotElement.Field => fieldName.Length > 0 ? fieldName : text,
        PivotElement.Item => fieldName + "[" + text + "]",
        _ => string.Empty
    };

    internal static bool CanPivotSelect(string name) => name.Length > 0 && name.IndexOfAny(PivotSelectBreakers) < 0;

    /// <summary>
    /// Returns the 1-based position of the first exact, case-sensitive match, so "Total" at list
    /// index 2 yields 3. Empty text or no match yields NoTableColumn (0).
    /// </summary>
    internal static int FindTableColumn(IReadOnlyList<string> columnNames, string text)
    {
        if (text.Length == 0)
            return NoTableColumn;
        for (int i = 0; i < columnNames.Count; i++)
        {
            if (string.Equals(columnNames[i], text, StringComparison.Ordinal))
                return ComIndex(i);
        }
        return NoTableColumn;
    }

    private static bool HasSeries(int seriesIndex) => seriesIndex >= 0;

    private static bool HasPoint(int pointIndex) => pointIndex >= 0;

    private static string NormalizeSpace(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var builder = new StringBuilder(text.Length);
        bool pendingSpace = false;
        foreach (char ch in text)
        {
            // Runs of whitespace collapse to one space, and leading and trailing runs are dropped.
            // pendingSpace is set only after something has been written and is emitted only before
            // a later non-space character, so "  a \t b " becomes "a b".
            if (char.IsWhiteSpace(ch)) { pendingSpace = builder.Length > 0; continue; }
            if (pendingSpace) { builder.Append(' '); pendingSpace = false; }
            builder.Append(ch);
        }
        return builder.ToString();
    }

    internal static IReadOnlyList<int> AxisIndexes { get; } = [1, 2, 3];

    // VBA's label delimiters, and a name is only askable of Excel when it has none of them —
    // otherwise PivotSelect compiles an object path it can never match.
    private static readonly char[] PivotSelectBreakers = ['[', ']', '\''];
}
