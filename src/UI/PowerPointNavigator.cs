namespace Sylavo.UI;

using Sylavo.Core;
using Sylavo.Core.Models;

internal static partial class PowerPointNavigator
{
    // --- Backend 1: PowerPoint automation ---
    /// <summary>PowerPoint automation (shared helper). Opens the file at a slide and selects the
    /// exact picture image.</summary>
    private static JumpOutcome TryOpenAtSlideImage(string filePath, int slideNumber,
        string shapeName, int shapeId, int imageNo)
    {
        // A null type means the ProgID is not registered, so no automation is attempted.
        var t = OfficeProgId.TypeFor("PowerPoint.Application");
        if (t is null)
            return JumpOutcome.NotOpened; // PowerPoint not installed
        try
        {
            var opened = EnsureOpen(t, filePath);
            if (opened is null)
                return JumpOutcome.NotOpened;
            var (app, pres, win) = opened.Value;

            // Selecting a shape is attempted only when the view passes PptNormalOk; otherwise the
            // outcome carries PptNormal so the caller can report that the window needs a
            // different view.
            var setting = AppSettingCheck.PptNormalOk(ViewTypeOf(win)) ? AppSettingRequest.None : AppSettingRequest.PptNormal;

            // Go to the label's slide first.
            GotoSlide(win, slideNumber);

            // Then select the specific picture on that slide (best-effort).
            if (setting == AppSettingRequest.None) // only when the current view allows selecting
            {
                try
                {
                    object? img = FindImageShape(pres, slideNumber, shapeName, shapeId, imageNo);
                    if (img is not null)
                    {
                        dynamic im = img;
                        // Visible is compared as an int because COM returns a tri-state value
                        // rather than a bool; hidden pictures are never selected.
                        if ((int)im.Visible != 0)
                            im.Select();
                    }
                }
                catch (Exception ex)
                {
                    // Selection failures are only logged, so the slide jump still counts as
                    // success.
                    AppLog.Debug("PowerPointNavigator.TryOpenAtSlideImage/Select", ex);
                }
            }

            BringToFront(app, win);
            return new JumpOutcome(true, setting);
        }
        catch (Exception ex)
        {
            return FailureOutcome(ex, "PowerPointNavigator.TryOpenAtSlideImage");
        }
    }

    /// <summary>Gather the slide's pictures (recursing into groups) and pick by name/alt text, then
    /// shape id, then nth picture.</summary>
    private static object? FindImageShape(object pres, int slideNumber,
        string shapeName, int shapeId, int imageNo)
    {
        dynamic p = pres;
        int count = (int)p.Slides.Count;
        // Slides are 1-based; an out-of-range number yields null instead of a COM exception.
        if (slideNumber < 1 || slideNumber > count)
            return null;

        var raw = new List<object>();
        var cands = new List<ImageShapeCandidate>();
        CollectImageCandidates(p.Slides[slideNumber].Shapes, raw, cands);
        int pick = ImageShapePick.Pick(cands, shapeName, shapeId, imageNo);
        // Pick returns an index into cands, which is only valid for raw because
        // CollectImageCandidates fills both lists in step; -1 means no match.
        return pick != -1 ? raw[pick] : null;
    }
}
