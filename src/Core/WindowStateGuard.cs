/*
 * Decides whether a saved window rectangle can be restored. It picks the working area that
 * overlaps the saved rectangle most and requires that overlap to reach the guard size in both
 * directions. It then keeps the saved location and clamps width and height between the minimum
 * size and that area. Null means the saved rectangle should not be used.
 */
using System.Drawing;

namespace Sylavo.Core;

/// <summary>
/// 設定ファイルに保存された前回の終了位置を、現在どの画面にも十分に見えていないなら破棄する。
/// </summary>
public static class WindowStateGuard
{
    public static Rectangle? Resolve(Rectangle saved, Size minimumSize, IReadOnlyList<Rectangle> workingAreas)
    {
        if (workingAreas.Count == 0) return null;
        if (saved.Width <= 0 || saved.Height <= 0) return null;

        var visible = Rectangle.Empty;
        var bestArea = Rectangle.Empty;
        // Starting at -1 makes the first area win even with zero overlap, and a tie keeps the
        // earlier area.
        long bestCoverage = -1;
        foreach (Rectangle area in workingAreas)
        {
            Rectangle part = Rectangle.Intersect(saved, area);
            long coverage = part.IsEmpty ? 0 : (long)part.Width * part.Height;
            if (coverage > bestCoverage)
            {
                bestCoverage = coverage;
                visible = part;
                bestArea = area;
            }
        }

        // A window smaller than the guard only needs to be fully visible. For example, with a
        // guard of 50 and a width of 30, 30 pixels are required.
        int needW = Math.Min(Limits.WindowOffScreenGuardPx, saved.Width);
        int needH = Math.Min(Limits.WindowOffScreenGuardPx, saved.Height);
        if (visible.Width < needW || visible.Height < needH) return null;

        int w = ClampSize(saved.Width, minimumSize.Width, bestArea.Width);
        int h = ClampSize(saved.Height, minimumSize.Height, bestArea.Height);
        return new Rectangle(saved.Location, new Size(w, h));
    }

    /// <summary>
    /// The minimum wins when the area is smaller than it. For example, value 2000, min 400 and max
    /// 1920 give 1920, while max 300 gives 400.
    /// </summary>
    private static int ClampSize(int value, int min, int max) => Math.Max(min, Math.Min(value, Math.Max(min, max)));
}
