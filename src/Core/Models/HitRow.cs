namespace Sylavo.Core.Models;

/// <summary>
/// One matching row within a workbook: the values of the row's cells, in
/// column order.
/// </summary>
public sealed record HitRow(
    string FilePath,
    string SheetName,
    int RowNumber,
    IReadOnlyList<string> Cells)
{
    /// <summary>
    /// Derived on each access from FilePath; a path ending in a separator yields "".
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
}
