namespace Sylavo.UI;

/// <summary>
/// One result-grid column: name, header locale key and width. A null value leaves the grid's
/// own default for that setting.
/// </summary>
internal sealed record ColumnDef(
    string Name,
    string HeaderKey,
    int? Width,
    DataGridViewAutoSizeColumnMode? AutoSizeMode = null,
    int? MinimumWidth = null,
    DataGridViewContentAlignment? Alignment = null);
