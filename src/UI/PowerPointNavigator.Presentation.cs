using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Jumps into PowerPoint decks through late-bound COM automation. App-level and
/// cached: one PowerPoint instance is reused across calls while it is alive.
/// </summary>
internal static partial class PowerPointNavigator
{
    private static (dynamic app, dynamic pres, dynamic? win)? EnsureOpen(Type pptType, string filePath)
    {
        if (!Path.IsPathFullyQualified(filePath))
            filePath = Path.GetFullPath(filePath);

        // A cached instance is probed by reading Version; only a "dead" COM error drops the cache,
        // so a busy instance is retried and then kept.
        if (_ppt is not null)
        {
            try
            {
                OfficeComErrors.Retry(() => _ppt.Version, "PowerPointNavigator.EnsureOpen/Version", OfficeComErrors.DefaultAttempts, OfficeComErrors.DefaultDelayMs);
            }
            catch (Exception ex) when (OfficeComErrors.IsDead(ex))
            { AppLog.Debug("PowerPointNavigator.EnsureOpen/Dead", ex); _ppt = null; } // its process died — start fresh
        }
        // A null cache means either the first call or a dead process from the check above; either
        // way a new PowerPoint is started.
        _ppt ??= Activator.CreateInstance(pptType)!;
        dynamic app = _ppt;
        try
        {
            // -1 is the COM true value (msoTrue); PowerPoint's Visible is a tri-state, not a .NET
            // bool.
            app.Visible = -1;
        }
        catch (Exception ex)
        {
            AppLog.Debug("PowerPointNavigator.EnsureOpen", ex); /* Visible throws if already visible — fine either way */
        }
        // The deck is opened by automation (the user doesn't choose it) — keep
        // PowerPoint from popping a security prompt over it, or the jump just
        // hangs behind a modal dialog.
        OfficeAutomationSecurity.ApplyByUI(app, "PowerPointNavigator.EnsureOpen");
        dynamic? existing = null;
        foreach (var p in app.Presentations)
        {
            string? full = null;
            // A presentation that can't report its path is skipped rather than aborting the
            // search.
            try { full = (string)p.FullName; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator.EnsureOpen", ex); continue; }
            // The path was made fully qualified above so it compares to FullName; the comparison
            // ignores case as Windows paths do.
            if (string.Equals(full, filePath, StringComparison.OrdinalIgnoreCase))
            {
                existing = p;
                break;
            }
        }
        // Arguments are ReadOnly, Untitled, WithWindow; only WithWindow is true (-1), so the deck
        // opens editable under its own name.
        existing ??= app.Presentations.Open(filePath, 0, 0, -1);
        return (app, existing!, WindowOf(app, existing!));
    }

    // The deck's first window, activated; otherwise the application's active
    // window. The Open call above asks for a window (WithWindow:=-1).
    // All best-effort: the deck/slide must still be found and opened if it fails.
    private static dynamic? WindowOf(dynamic app, dynamic pres)
    {
        try
        {
            // Windows is 1-based, so index 1 is the first window.
            if ((int)pres.Windows.Count >= 1)
            {
                dynamic win = pres.Windows[1];
                try { win.Activate(); } catch (Exception ex) { AppLog.Debug("PowerPointNavigator.WindowOf/Activate", ex); }
                return win;
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("PowerPointNavigator.WindowOf", ex);
        }
        return app.ActiveWindow;
    }

    private static JumpOutcome FailureOutcome(Exception ex, string where)
    {
        AppLog.Debug(where, ex);
        if (OfficeComErrors.IsTransient(ex)) return JumpOutcome.Busy;
        // A non-transient failure drops the cached instance so the next call starts PowerPoint
        // afresh.
        _ppt = null;
        return JumpOutcome.NotOpened;
    }

    /// <summary>
    /// Scroll the deck's window to a 1-based slide. Best-effort.
    /// </summary>
    private static void GotoSlide(dynamic? win, int slideNumber)
    {
        if (slideNumber < 1) return;
        try
        {
            dynamic view = win!.View;
            view.GotoSlide(slideNumber);
        }
        catch (Exception ex)
        {
            AppLog.Debug("PowerPointNavigator.GotoSlide", ex); /* a failed jump mustn't break the action */
        }
    }

    internal static dynamic? FindAltTextShape(dynamic shapes, string shapeName, string altText)
    {
        dynamic? byAlt = null;
        dynamic? byName = null;
        // An exact alt-text match wins; otherwise the byAlt match, then the byName one.
        return FindAltTextIn(shapes, shapeName, altText, ref byAlt, ref byName) ?? byAlt ?? byName;
    }
}
