namespace Sylavo.UI;

/// <summary>
/// The column that fills a grid's spare width, and its width before it was stretched, so the
/// column can go back to that width when another column takes over the filling.
/// </summary>
internal readonly record struct FillNatural(DataGridViewColumn Column, int Width);
