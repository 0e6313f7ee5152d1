using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// The PowerPoint instance, the slide / shape / picture entry points and the small pieces the
/// other PowerPoint jumps share.
/// </summary>
internal static partial class PowerPointNavigator
{
    private const int MsoLinkedPicture = 11;
    private const int MsoPlaceholder = 14;
    private const int MsoPicture = 13;
    private const int PpWindowNormal = 1;
    private const int PpWindowMinimized = 2;

    /// <summary>The PowerPoint instance this program drives; dropped when it dies.</summary>
    private static dynamic? _ppt;

    private static readonly Lazy<bool> _installed = new(() => OfficeProgId.TypeFor("PowerPoint.Application") != null);

    /// <summary>Whether PowerPoint can be automated here (checked once).</summary>
    public static bool IsPowerPointInstalled => _installed.Value;

    /// <summary>Opens the presentation at the slide, selecting nothing.</summary>
    public static JumpOutcome OpenAtSlideOnly(string filePath, int slideNumber)
        => ComRelease.Run(() => TryOpenAtSlideOnly(filePath, slideNumber));

    /// <summary>Opens the presentation at the slide and selects the matched text in its shape.</summary>
    public static JumpOutcome OpenAtSlideShape(string filePath, int slideNumber, MatchSpot spot)
        => ComRelease.Run(() => TryOpenAtSlideShape(filePath, slideNumber, spot));

    /// <summary>Opens the presentation at the slide and selects the picture.</summary>
    public static JumpOutcome OpenAtSlideImage(string filePath, int slideNumber, string shapeName, int shapeId, int imageNo)
        => ComRelease.Run(() => TryOpenAtSlideImage(filePath, slideNumber, shapeName, shapeId, imageNo));

    private static JumpOutcome TryOpenAtSlideOnly(string filePath, int slideNumber)
    {
        var t = OfficeProgId.TypeFor("PowerPoint.Application");
        if (t is null) return JumpOutcome.NotOpened;
        try
        {
            var opened = EnsureOpen(t, filePath);
            if (opened is null) return JumpOutcome.NotOpened;
            var (app, _, win) = opened.Value;
            GotoSlide(win, slideNumber);
            BringToFront(app, win);
            return new JumpOutcome(true, AppSettingRequest.None);
        }
        catch (Exception ex)
        {
            return FailureOutcome(ex, "PowerPointNavigator.TryOpenAtSlideOnly");
        }
    }

    /// <summary>
    /// Goes to the slide and, when the view lets shapes be selected, selects the match in its
    /// shape (text frame, table cell or SmartArt node); otherwise the view setting is reported.
    /// </summary>
    private static JumpOutcome TryOpenAtSlideShape(string filePath, int slideNumber, MatchSpot spot)
    {
        var t = OfficeProgId.TypeFor("PowerPoint.Application");
        if (t is null) return JumpOutcome.NotOpened;
        try
        {
            var opened = EnsureOpen(t, filePath);
            if (opened is null) return JumpOutcome.NotOpened;
            var (app, pres, win) = opened.Value;

            var setting = AppSettingCheck.PptNormalOk(ViewTypeOf(win)) ? AppSettingRequest.None : AppSettingRequest.PptNormal;
            GotoSlide(win, slideNumber);
            if (setting == AppSettingRequest.None)
            {
                string needle = Truncate(spot.MatchedText);
                if (needle.Length > 0)
                    TrySelectShapeOnSlide(pres, slideNumber, spot, needle);
            }

            BringToFront(app, win);
            return new JumpOutcome(true, setting);
        }
        catch (Exception ex)
        {
            return FailureOutcome(ex, "PowerPointNavigator.TryOpenAtSlideShape");
        }
    }

    /// <summary>Restores PowerPoint from minimized and activates the presentation's window.</summary>
    private static void BringToFront(dynamic app, dynamic? win)
    {
        try
        {
            if ((int)app.WindowState == PpWindowMinimized)
                app.WindowState = PpWindowNormal;
            if (win != null) win.Activate();
            else app.Activate();
        }
        catch (Exception ex)
        {
            AppLog.Debug("PowerPointNavigator.BringToFront", ex);
        }
    }

    /// <summary>Cuts a search text to the Find length, never inside a surrogate pair.</summary>
    private static string Truncate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length <= WordFindText.MaxLength) return text;
        int n = WordFindText.MaxLength;
        if (char.IsHighSurrogate(text[n - 1])) n--;
        return text.Substring(0, n);
    }

    /// <summary>Keeps a 1-based Characters(start, length) inside a text of textLength characters.</summary>
    private static (int Start, int Length) ClampCharacterRange(int start, int length, int textLength)
    {
        if (textLength <= 0) return (1, 0);
        start = Math.Max(1, Math.Min(start, textLength));
        length = Math.Max(0, Math.Min(length, textLength - start + 1));
        return (start, length);
    }

    /// <summary>Selects the match in the hit's own cell (row/column from the spot) when it holds the text.</summary>
    private static bool TrySelectCellByPosition(dynamic tbl, int rows, int cols, MatchSpot spot, string matchedText)
    {
        if (!spot.HasTableCell || spot.TableRow > rows || spot.TableColumn > cols) return false;
        try
        {
            dynamic cellShape = tbl.Cell(spot.TableRow, spot.TableColumn).Shape;
            dynamic rng = cellShape.TextFrame.TextRange;
            string cellText = (string)rng.Text ?? string.Empty;
            int idx = ResolveMatchOffset(spot, cellText, matchedText);
            if (idx < 0) return false;
            if (matchedText.Length > 0)
            {
                var (start, len) = ClampCharacterRange(idx + 1, matchedText.Length, cellText.Length);
                try
                {
                    rng.Characters(start, len).Select();
                    return true;
                }
                catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectCellByPosition/Characters", ex); }
            }
            cellShape.Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("PowerPointNavigator.TrySelectCellByPosition", ex);
            return false;
        }
    }

    /// <summary>Every (row, column) of the table, 1-based, row by row.</summary>
    private static IEnumerable<(int Row, int Column)> EnumerateCellPositions(int rows, int cols)
    {
        for (int r = 1; r <= rows; r++)
            for (int c = 1; c <= cols; c++)
                yield return (r, c);
    }

    /// <summary>Pass 0: the whole cell is the key; pass 1: the cell holds it; pass 2: the same ignoring case.</summary>
    private static bool MatchesCellText(string cellText, string key, int pass)
    {
        if (string.IsNullOrEmpty(cellText) || key.Length == 0) return false;
        return pass switch
        {
            0 => string.Equals(cellText.Trim(), key.Trim(), StringComparison.Ordinal),
            1 => cellText.Contains(key, StringComparison.Ordinal),
            _ => cellText.Contains(key, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>The 0-based offset of the match in the cell: by the spot's column, else the first occurrence.</summary>
    private static int ResolveMatchOffset(MatchSpot spot, string cellText, string matchedText)
    {
        int idx = spot.OffsetIn(cellText);
        if (idx < 0 && matchedText.Length > 0)
            idx = cellText.IndexOf(matchedText, StringComparison.Ordinal);
        return idx;
    }
}
