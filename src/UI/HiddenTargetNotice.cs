using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// The notice after a jump to a hit that is hidden in the document: its message key, or null
/// when the hit is not hidden. A hidden sheet is reported by the jump itself.
/// </summary>
internal static class HiddenTargetNotice
{
    private const string ShapeNotSelectable = "MsgHiddenShapeNotSelectable";
    private const string CellSelected = "MsgHiddenCellSelected";
    private const string OnHiddenSlide = "MsgHiddenSlideJump";

    /// <summary>
    /// A hidden shape cannot be selected, so the jump stops at the document; a cell in a hidden
    /// row or column is selected but only its value shows, in the cell bar.
    /// </summary>
    public static string? KeyFor(SearchResult r)
        => r.HiddenShape ? ShapeNotSelectable : r.HiddenCell ? CellSelected : null;

    /// <summary>
    /// A hit inside a hidden shape cannot be selected; a hit on a hidden slide is shown, but the
    /// slide does not play in a slide show. Hidden text comes back as an app-setting request.
    /// </summary>
    public static string? KeyFor(DocSearchResult r)
        => r.InHiddenShape ? ShapeNotSelectable : r.OnHiddenSlide ? OnHiddenSlide : null;

    /// <summary>LibreOffice Calc treats hidden shapes and cells as Excel does.</summary>
    public static string? KeyForLibreOffice(SearchResult r) => KeyFor(r);

    /// <summary>LibreOffice Writer and Impress treat hidden shapes and slides as Word and PowerPoint do.</summary>
    public static string? KeyForLibreOffice(DocSearchResult r) => KeyFor(r);

    /// <summary>Locale key of the bar that shows a selected cell's value: Calc's input line or Excel's formula bar.</summary>
    public static string CellBarKeyFor(string appName)
        => appName.StartsWith("LibreOffice", StringComparison.Ordinal) ? "CellBarLibreOffice" : "CellBarExcel";
}
