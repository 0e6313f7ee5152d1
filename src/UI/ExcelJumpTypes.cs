namespace Sylavo.UI;

/// <summary>
/// How an Excel jump ended; every value other than Jumped makes the form tell the user why.
/// </summary>
internal enum ExcelJumpResult
{
    Jumped,
    /// <summary>Excel could not be driven; the file is opened the plain way.</summary>
    Fallback,
    HiddenSheet,
    Busy,
    /// <summary>The book was opened, but the open itself failed part way.</summary>
    OpenedOnly,
    /// <summary>The book was opened, but the target could not be selected.</summary>
    OpenedNoJump,
}

/// <summary>Where a defined name is looked up.</summary>
internal enum DefinedNameScope { Sheet, Workbook }

/// <summary>What a defined-name jump selects.</summary>
internal enum DefinedNameJumpStep { SelectNamedRange, SelectNavCell, ActivateSheetOnly }

/// <summary>Which chart element a chart jump selects.</summary>
internal enum ChartJumpStep
{
    SelectChartShape,
    SelectChartTitle,
    SelectAxisTitle,
    SelectCategoryAxis,
    SelectSeries,
    SelectLegendEntry,
    SelectSeriesPoint,
    SelectSeriesPointDataLabel,
    SelectSeriesDataLabel,
}

/// <summary>One way of selecting a pivot element, tried in the planned order.</summary>
internal enum PivotJumpStep
{
    PivotSelectField,
    PivotSelectItem,
    SelectFieldLabelRange,
    SelectDataFieldLabelRange,
    SelectDataLabelRange,
    SelectItemLabelRange,
    SelectTableRange,
}
