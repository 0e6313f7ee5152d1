namespace Sylavo.UI;

/// <summary>Measured combo box sizes for one font: the list item height and the outer height.</summary>
internal readonly record struct ComboMetrics(int ItemHeight, int OuterHeight);
