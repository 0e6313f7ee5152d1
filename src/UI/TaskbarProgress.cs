using System.Runtime.InteropServices;

namespace Sylavo.UI;

/// <summary>
/// Progress on the window's taskbar button (Windows' ITaskbarList3). Where the platform has no
/// such taskbar, every call does nothing.
/// </summary>
internal static class TaskbarProgress
{
    private const int TbpfNoProgress = 0;
    private const int TbpfIndeterminate = 0x1;
    private const int TbpfNormal = 0x2;

    private static ITaskbarList3? _taskbar;
    private static bool _unavailable;

    public static void SetProgress(IntPtr hwnd, int done, int total) => Use(t =>
    {
        t.SetProgressState(hwnd, TbpfNormal);
        t.SetProgressValue(hwnd, (ulong)Math.Max(0, Math.Min(done, total)), (ulong)total);
    });

    public static void SetIndeterminate(IntPtr hwnd) => Use(t => t.SetProgressState(hwnd, TbpfIndeterminate));

    public static void Clear(IntPtr hwnd) => Use(t => t.SetProgressState(hwnd, TbpfNoProgress));

    private static void Use(Action<ITaskbarList3> action)
    {
        if (_unavailable) return;
        try
        {
            if (_taskbar == null)
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    _unavailable = true;
                    return;
                }
                var taskbar = (ITaskbarList3)new TaskbarList();
                taskbar.HrInit();
                _taskbar = taskbar;
            }
            action(_taskbar);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or NotSupportedException)
        {
            // No taskbar (for example Explorer is not running): progress stays off from now on.
            _unavailable = true;
        }
    }

    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList
    {
    }

    /// <summary>The vtable up to SetProgressState; later members are not called.</summary>
    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int flags);
    }
}
