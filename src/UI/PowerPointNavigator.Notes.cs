using System;
using System.Diagnostics;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class PowerPointNavigator {
    private static JumpOutcome TryOpenAtNotes(string filePath, int slideNumber, MatchSpot spot) {
        Type? type = OfficeProgId.TypeFor("PowerPoint.Application");
        if (type is null) return JumpOutcome.NotOpened;
        try {
            var snapshot = EnsureOpen(type, filePath);
            if (snapshot is null) return JumpOutcome.NotOpened;
            var (app, presentation, window) = snapshot.Value;

            // The notes selection is attempted only when AppSettingCheck accepts the window's view
            // type; otherwise the window is still opened at the slide and the outcome carries
            // PptNotes.
            AppSettingRequest req = AppSettingCheck.PptNotesOk(ViewTypeOf(window)) ? AppSettingRequest.None : AppSettingRequest.PptNotes;
            // A failed GotoSlide is only logged, so the jump still reports success with the window
            // at whatever slide it showed.
            try { window.View.GotoSlide(slideNumber); } catch (Exception ex) { AppLog.Debug("PowerPointNavigator.OpenAtNotes/GotoSlide", ex); }
            if (req == AppSettingRequest.None) TrySelectInNotes(presentation, slideNumber, spot, Truncate(spot.LineText), Truncate(spot.MatchedText));
            BringToFront(app, window);
            return new JumpOutcome(true, req);
        } catch (Exception ex) {
            return FailureOutcome(ex, "PowerPointNavigator.TryOpenAtNotes");
        }
    }

    /// <summary>
    /// Gets the view type of the window; returns 0 if it cannot be read.
    /// </summary>
    private static int ViewTypeOf(dynamic win) {
        // Any failure reading ViewType yields 0, which goes to PptNotesOk like any other view
        // type.
        try { return (int)win.ViewType; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator.ViewTypeOf", ex); return 0; }
    }
}
