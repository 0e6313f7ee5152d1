/*
 * Opens a PowerPoint file at a slide through COM automation and, if the window's view already
 * suits the notes or normal case, selects the link in that slide's shapes. Otherwise it returns
 * the needed view-setting request.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class PowerPointNavigator
{
    static JumpOutcome TryOpenAtSlideLink(string filePath, int slideNumber, string url, bool notes)
    {
        var pptType = OfficeProgId.TypeFor("PowerPoint.Application");
        if (pptType == null)
            return JumpOutcome.NotOpened;

        try
        {
            var open = EnsureOpen(pptType, filePath);
            if (open == null)
                return JumpOutcome.NotOpened;

            var (app, pres, window) = open.Value;

            // The request is None when the current view type passes the matching check, so
            // selection below runs only then.
            var request = (notes ? AppSettingCheck.PptNotesOk(ViewTypeOf(window)) : AppSettingCheck.PptNormalOk(ViewTypeOf(window)))
                ? AppSettingRequest.None
                : (notes ? AppSettingRequest.PptNotes : AppSettingRequest.PptNormal);

            GotoSlide(window, slideNumber);
            if (request == AppSettingRequest.None)
            {
                try
                {
                    int n     = (int)pres.Slides.Count;
                    // Out-of-range numbers skip selection: with 5 slides, 0 and 6 are skipped.
                    if (slideNumber >= 1 && slideNumber <= n)
                    {
                        var slide   = pres.Slides[slideNumber];
                        var shapes  = notes ? slide.NotesPage.Shapes : slide.Shapes;
                        TrySelectLinkIn(shapes, url);
                    }
                }
                catch (Exception exSlide) { AppLog.Debug("PowerPointNavigator.TryOpenAtSlideLink", exSlide); }
            }

            BringToFront(app, window);
            // Reported as opened even if link selection failed.
            return new JumpOutcome(true, request);
        }
        catch (Exception ex)
        {
            return FailureOutcome(ex, "PowerPointNavigator.TryOpenAtSlideLink");
        }
    }
}
