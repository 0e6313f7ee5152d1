/*
 * Entry point that first installs logging handlers for UI-thread, app-domain and unobserved task
 * exceptions. It then sets the DPI scale and starts a background cleanup of old temporary files.
 * Settings are loaded and applied, and startup must pass a time-limit check (only when that
 * service is active) and terms acceptance. It finally runs the main form with the startup path
 * parsed from the arguments. Returning early at either gate ends the process before any main
 * window appears.
 */
using Sylavo.Core;
using Sylavo.UI;

namespace Sylavo;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to ThreadException below instead of letting
        // them end the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ReportUnhandled("Program.ThreadException", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                AppLog.Error("Program.UnhandledException", ex);
            }
            else
            {
                AppLog.Error("Program.UnhandledException", e.ExceptionObject?.ToString() ?? "(null)");
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("Program.UnobservedTaskException", e.Exception);
            // Marking the exception observed stops it from being raised again once it has been
            // logged.
            e.SetObserved();
        };
        UiLayout.InitDpiScale();
        // Fire-and-forget: a failure here is never awaited and can only reach the
        // UnobservedTaskException log.
        _ = Task.Run(TempHitFileCleaner.CleanOldFiles);
        var settings = AppSettings.Load(out var loadOutcome);
        settings.Apply();
        if (TimeLimitService.IsActive)
        {
            var status = TimeLimitService.CheckAtStartup(settings);
            if (status != TimeLimitStatus.Ok)
            {
                TimeLimitForm.ShowBlocked(status);
                return;
            }
            TimeLimitForm.ShowStartup();
        }
        if (!TermsForm.EnsureAccepted(settings))
        {
            return;
        }
        var startupArgs = StartupArgs.Parse(args);
        Application.Run(new MainForm(settings, loadOutcome, startupArgs.StartupPath));
    }

    private static void ReportUnhandled(string context, Exception ex)
    {
        AppLog.Error(context, ex);
        // The dialog sits in its own try so a failure while showing it is logged under the context
        // plus "/dialog" and does not escape the handler.
        try
        {
            Msg.ErrorLocalized(null, LocaleManager.Get(Msg.UnexpectedErrorKey));
        }
        catch (Exception uiEx)
        {
            AppLog.Error($"{context}/dialog", uiEx);
        }
    }
}
