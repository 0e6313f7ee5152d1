/*
 * Immutable search hit located by sheet and cell address, extending SearchHitBase with the file
 * path. Most fields have defaults, so callers set only what applies. The computed properties build
 * display text from the stored values.
 */
namespace Sylavo.Core.Models;

public record SearchResult(
    string FilePath,
    string SheetName,
    string CellAddress,
    string CellValue,
    HitKind Kind = HitKind.Cell,
    string NavCell = "",
    string ShapeName = "",
    string WebUrl = "",
    string? FormattedValue = null,
    CellValueType ValueType = CellValueType.String,
    bool HiddenSheet = false,
    bool HiddenCell = false,
    string DefinedName = "",
    int MatchColumn = 0,
    int MatchLength = 0,
    ChartElement ChartElement = ChartElement.None,
    int ChartSeriesIndex = -1,
    int ChartPointIndex = -1,
    string PivotName = "",
    PivotElement PivotElement = PivotElement.None,
    string PivotFieldName = "",
    string TableName = "",
    bool HiddenShape = false) : SearchHitBase(FilePath)
{
    /// <summary>
    /// Empty unless the formatted value is non-empty and differs ordinally from CellValue. For
    /// example, FormattedValue "1,000" with CellValue "1000" shows "1,000", but equal strings show
    /// nothing.
    /// </summary>
    public string Display => HasFormatted ? FormattedValue! : string.Empty;
    public bool HasFormatted => !string.IsNullOrEmpty(FormattedValue)
        && !string.Equals(FormattedValue, CellValue, StringComparison.Ordinal);

    public string SheetDisplay => HiddenSheet ? ExcelSearcher.WithHiddenMark(SheetName) : SheetName;
    public string CellDisplay => (HiddenCell || HiddenShape) ? ExcelSearcher.WithHiddenMark(CellAddress) : CellAddress;
    public string CellColumn => CellLabelSplit.Split(CellAddress).Cell;
    public string CategoryColumn
    {
        get
        {
            var (column, row) = CellLabelSplit.Split(CellAddress);
            // When the column part is non-empty and the row part is empty or starts with '(', the
            // localized "CellValue" label is prefixed to the row part.
            if (column.Length > 0 && (row.Length == 0 || row[0] == '('))
                row = LocaleManager.Get("CellValue") + row;
            return (HiddenCell || HiddenShape) ? ExcelSearcher.WithHiddenMark(row) : row;
        }
    }
}
