using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Runs an async UI handler without awaiting it. A cancellation ends it quietly; any other
/// failure is logged and, while the owner window is still open, reported to the user.
/// </summary>
internal static class AsyncHandler
{
    public static async void Run(Func<Task> work, Control owner)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the user or by a newer request: nothing to report.
        }
        catch (Exception ex)
        {
            AppLog.Error("AsyncHandler.Run", ex);
            if (owner.IsDisposed || owner.Disposing) return;
            Msg.ErrorLocalized(owner, LocaleManager.Get(Msg.UnexpectedErrorKey));
        }
    }
}
