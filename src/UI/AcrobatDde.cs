/*
 * Asks a running Acrobat or Acrobat Reader, over Windows DDE, to open a PDF and jump to a page.
 * TryGoToPage checks the platform and executable name, starts a client-only DDEML instance and
 * tries each candidate service name until one accepts the command. Execute connects on the control
 * topic, sends an execute transaction and frees its handles. The instance is released in finally
 * whenever one was created.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// 起動中の Acrobat / Acrobat Reader に DDE でファイルを開かせ、ページへ移動させる。
/// Acrobat 以外の EXE、起動していない Acrobat、Windows 以外では何もせず false を返す（呼び出し側が引数付き起動で続ける）。
/// </summary>
internal static class AcrobatDde
{
    /// <summary>
    /// APPCMD_CLIENTONLY registers a client only, so DDEML sends no server transactions to the
    /// callback.
    /// </summary>
    private const uint AppCmdClientOnly = 0x00000010;
    private const int CpWinUnicode = 1200;
    private const uint XtypExecute = 0x4050;
    /// <summary>
    /// Each execute transaction waits at most this many milliseconds for the server to answer.
    /// </summary>
    private const uint TimeoutMs = 3000;

    private delegate IntPtr DdeCallback(uint type, uint fmt, IntPtr conv, IntPtr hsz1, IntPtr hsz2, IntPtr data, IntPtr data1, IntPtr data2);

    // DDEML keeps the callback for the instance's lifetime, so the delegate must not be collected.
    private static readonly DdeCallback Callback = (_, _, _, _, _, _, _, _) => IntPtr.Zero;

    public static bool TryGoToPage(string exePath, string filePath, int page)
    {
        // Pages are 1-based here; page 1 becomes DocGoTo index 0, and 0 or negative pages are
        // refused.
        if (page < 1 || Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        string exe = Path.GetFileName(exePath).ToLowerInvariant();
        // The name is lowercased first, so AcroRd32.exe also matches.
        if (exe is not ("acrobat.exe" or "acrord32.exe")) return false;

        uint instance = 0;
        try
        {
            if (DdeInitializeW(ref instance, Callback, AppCmdClientOnly, 0) != 0) return false;
            // DocGoTo counts pages from 0.
            string command = $"[DocOpen(\"{filePath}\")][DocGoTo(\"{filePath}\",{page - 1})]";
            // Service names are tried in order, and the first accepted command ends the loop.
            foreach (string service in ServiceNames(exePath, exe == "acrobat.exe"))
            {
                if (Execute(instance, service, command)) return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing library or export is swallowed; other exceptions reach the caller
            // after the instance is released.
            AppLog.Debug("AcrobatDde.TryGoToPage", ex);
            return false;
        }
        finally
        {
            if (instance != 0) DdeUninitialize(instance);
        }
    }

    /// <summary>
    /// Acrobat answers as "AcroViewA&lt;major&gt;" (Reader "AcroViewR&lt;major&gt;"); versions before
    /// Acrobat X answer as "acroview".
    /// </summary>
    private static IEnumerable<string> ServiceNames(string exePath, bool acrobat)
    {
        int major = 0;
        // If the version cannot be read, major stays 0 and only the acroview name is tried.
        try { major = FileVersionInfo.GetVersionInfo(exePath).FileMajorPart; }
        catch (Exception ex) when (ex is FileNotFoundException or ArgumentException) { AppLog.Debug("AcrobatDde.ServiceNames", ex); }
        // A Reader file with major version 11 yields AcroViewR11, then acroview.
        if (major > 0) yield return (acrobat ? "AcroViewA" : "AcroViewR") + major;
        yield return "acroview";
    }

    private static bool Execute(uint instance, string service, string command)
    {
        IntPtr hszService = DdeCreateStringHandleW(instance, service, CpWinUnicode);
        IntPtr hszTopic = DdeCreateStringHandleW(instance, "control", CpWinUnicode);
        IntPtr conv = IntPtr.Zero;
        try
        {
            conv = DdeConnect(instance, hszService, hszTopic, IntPtr.Zero);
            if (conv == IntPtr.Zero) return false;
            // The command is sent as UTF-16 with a terminating null, and the length passed is in
            // bytes, null included.
            byte[] data = Encoding.Unicode.GetBytes(command + "\0");
            // A non-zero return handle means the server accepted the execute.
            return DdeClientTransaction(data, (uint)data.Length, conv, IntPtr.Zero, 0, XtypExecute, TimeoutMs, IntPtr.Zero) != IntPtr.Zero;
        }
        finally
        {
            if (conv != IntPtr.Zero) DdeDisconnect(conv);
            DdeFreeStringHandle(instance, hszTopic);
            DdeFreeStringHandle(instance, hszService);
        }
    }

    [DllImport("user32.dll")]
    private static extern uint DdeInitializeW(ref uint instance, DdeCallback callback, uint cmd, uint reserved);

    [DllImport("user32.dll")]
    private static extern bool DdeUninitialize(uint instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr DdeCreateStringHandleW(uint instance, string text, int codePage);

    [DllImport("user32.dll")]
    private static extern bool DdeFreeStringHandle(uint instance, IntPtr hsz);

    [DllImport("user32.dll")]
    private static extern IntPtr DdeConnect(uint instance, IntPtr service, IntPtr topic, IntPtr context);

    [DllImport("user32.dll")]
    private static extern bool DdeDisconnect(IntPtr conv);

    [DllImport("user32.dll")]
    private static extern IntPtr DdeClientTransaction(byte[] data, uint length, IntPtr conv, IntPtr item, uint format, uint type, uint timeout, IntPtr result);
}
