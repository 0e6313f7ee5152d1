namespace Sylavo.UI;

/// <summary>Picks the column whose text a grid's cell detail pane shows.</summary>
internal static class CellDetailTarget
{
    // Each detail grid's content column, as MainForm.FillContentColumnName names them; without a
    // current cell the pane stands on it.
    private static readonly string[] ContentColumns = ["ValueFmt", "TText", "DText", "IText", "AContent"];

    /// <summary>
    /// The current column when the grid has it; otherwise the grid's content column, else its
    /// first column; null for a grid without columns.
    /// </summary>
    public static string? Resolve(IReadOnlyList<string> columnNames, string? currentName)
    {
        if (currentName is not null && columnNames.Contains(currentName))
            return currentName;
        return columnNames.FirstOrDefault(n => Array.IndexOf(ContentColumns, n) >= 0)
               ?? columnNames.FirstOrDefault();
    }
}
