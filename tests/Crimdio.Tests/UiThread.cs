using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Crimdio.Tests;

/// <summary>
/// Mono's WinForms sends every UI continuation to the thread that made the first control, so all
/// tests that build windows run on this one thread, as a program's UI does.
/// </summary>
internal static class UiThread
{
    private static readonly BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }
}
