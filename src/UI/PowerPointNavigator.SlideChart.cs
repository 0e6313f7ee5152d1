/*
 * Opens a presentation in PowerPoint through late-bound COM, moves to a slide and, in Normal view,
 * selects a chart shape there. The public entry points run their work inside ComRelease.Run.
 * EnsureOpen supplies the application, presentation and window, and the window's view type decides
 * whether the chart is selected. If chart selection fails, it is only logged and the jump still
 * succeeds.
 */
namespace Sylavo.UI;

/// <summary>PowerPoint を開いて指定箇所へ移動する。</summary>
internal static partial class PowerPointNavigator
{
    /// <summary>
    /// An empty first string never matches. Trailing slashes and letter case are ignored, so "A/"
    /// equals "a".
    /// </summary>
    internal static bool UrlEquals(string a, string b)
        => a.Length > 0 && string.Equals(a.TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>当該スライドへ移動（開いていなければ開く）し、前面に出す。
    /// Normal ビューのときは該当チャートも選択する。</summary>
    public static Sylavo.Core.Models.JumpOutcome OpenAtSlideChart(string filePath, int slideNumber, int chartNo)
        => ComRelease.Run(() => TryOpenAtSlideChart(filePath, slideNumber, chartNo));

    private static Sylavo.Core.Models.JumpOutcome TryOpenAtSlideChart(string filePath, int slideNumber, int chartNo)
    {
        var t = OfficeProgId.TypeFor("PowerPoint.Application");
        if (t is null) return Sylavo.Core.Models.JumpOutcome.NotOpened;
        try
        {
            (dynamic app, dynamic pres, dynamic win)? opened = EnsureOpen(t, filePath);
            if (opened is null) return Sylavo.Core.Models.JumpOutcome.NotOpened;
            var (app, pres, win) = opened.Value;
            // If the view is not Normal, the jump still succeeds and reports a PptNormal request
            // to the caller.
            Sylavo.Core.Models.AppSettingRequest request = AppSettingCheck.PptNormalOk(ViewTypeOf(win))
                ? Sylavo.Core.Models.AppSettingRequest.None
                : Sylavo.Core.Models.AppSettingRequest.PptNormal;
            GotoSlide(win, slideNumber);
            // チャートの選択は Normal ビューでのみ行う。
            if (request == Sylavo.Core.Models.AppSettingRequest.None)
            {
                try
                {
                    dynamic? target = FindChartShape(pres, slideNumber, chartNo);
                    if (target != null)
                        target.Select();
                }
                catch (Exception ex)
                {
                    Sylavo.Core.AppLog.Debug("PowerPointNavigator.TryOpenAtSlideChart/Select", ex);
                }
            }
            BringToFront(app, win);
            return new Sylavo.Core.Models.JumpOutcome(true, request);
        }
        catch (Exception ex)
        {
            return FailureOutcome(ex, "PowerPointNavigator.TryOpenAtSlideChart");
        }
    }

    /// <summary>
    /// chartNo counts chart shapes across slides 1 to slideNumber, not within the slide. For
    /// example, if slide 1 has two charts and slide 2 has one, chartNo 3 with slideNumber 2 returns
    /// slide 2's chart. If the count misses, the slide's first chart is returned, or null if the
    /// slide has none.
    /// </summary>
    private static object? FindChartShape(dynamic pres, int slideNumber, int chartNo)
    {
        var count = (int)pres.Slides.Count;
        if (slideNumber < 1 || slideNumber > count) return null;
        int seen = 0;
        object? firstOnSlide = null;
        for (var s = 1; s <= slideNumber; s++)
            foreach (var sh in pres.Slides[s].Shapes)
            {
                var hc = false;
                // A shape whose HasChart cannot be read is treated as a non-chart and is not
                // counted.
                try { hc = (int)sh.HasChart != 0; } catch (Exception ex) { Sylavo.Core.AppLog.Debug("PowerPointNavigator/HasChart", ex); }
                if (!hc) continue;
                seen++;
                if (s == slideNumber)
                {
                    firstOnSlide ??= sh;
                    if (seen == chartNo) return sh;
                }
            }
        return firstOnSlide;
    }

    /// <summary>
    /// Wraps TryOpenAtNotes in ComRelease.Run, the same way OpenAtSlideChart does.
    /// </summary>
    public static Sylavo.Core.Models.JumpOutcome OpenAtNotes(string filePath, int slideNumber, Sylavo.Core.Models.MatchSpot spot)
        => ComRelease.Run(() => TryOpenAtNotes(filePath, slideNumber, spot));
}
