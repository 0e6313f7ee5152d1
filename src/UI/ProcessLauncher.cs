using System.Diagnostics;
using System.Text;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// ファイル・フォルダ・URL・外部 EXE の起動。失敗は例外にせず、指定のレベルでログに残して false を返す。
/// Windows はシェル（エクスプローラー）、それ以外は xdg-open に渡す。
/// </summary>
internal static class ProcessLauncher
{
    private static bool IsUnix =>
        Environment.OSVersion.Platform is PlatformID.Unix or PlatformID.MacOSX;

    private static string ExplorerPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    /// <summary>Opens an http(s) address in the default browser.</summary>
    public static bool TryOpenUrl(string context, string url, AppLog.Level level = AppLog.Level.Warn)
    {
        if (!ShellOpenPolicy.IsAllowedUrl(url))
            return Refuse(context, url, level);
        return IsUnix
            ? Start(context, new ProcessStartInfo("xdg-open", Quote(url)) { UseShellExecute = false }, level)
            : Start(context, new ProcessStartInfo(url) { UseShellExecute = true }, level);
    }

    /// <summary>
    /// Opens a file with its associated app. With an owner, Windows shows its own error dialog
    /// (for example "no app is associated") over that window.
    /// </summary>
    public static bool TryOpenFile(string context, string path, IWin32Window? owner, AppLog.Level level = AppLog.Level.Warn)
    {
        if (!ShellOpenPolicy.IsAllowedFile(path))
            return Refuse(context, path, level);
        if (IsUnix)
            return Start(context, new ProcessStartInfo("xdg-open", Quote(path)) { UseShellExecute = false }, level);
        return Start(context, new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            ErrorDialog = owner is not null,
            ErrorDialogParentHandle = owner?.Handle ?? IntPtr.Zero,
        }, level);
    }

    /// <summary>
    /// Opens a file with its associated app through Explorer, so the app does not start as a
    /// child of this process.
    /// </summary>
    public static bool TryOpenDetached(string context, string path, AppLog.Level level = AppLog.Level.Warn)
    {
        if (!ShellOpenPolicy.IsAllowedFile(path))
            return Refuse(context, path, level);
        return IsUnix
            ? Start(context, new ProcessStartInfo("xdg-open", Quote(path)) { UseShellExecute = false }, level)
            : Start(context, new ProcessStartInfo(ExplorerPath, Quote(path)) { UseShellExecute = false }, level);
    }

    public static bool TryOpenFolder(string context, string folder, AppLog.Level level = AppLog.Level.Warn)
        => Start(context, new ProcessStartInfo(IsUnix ? "xdg-open" : ExplorerPath, Quote(folder)) { UseShellExecute = false }, level);

    /// <summary>
    /// Shows the file or folder selected in Explorer. xdg-open cannot select, so elsewhere the
    /// containing folder opens.
    /// </summary>
    public static bool TryOpenFolderSelecting(string context, string path, AppLog.Level level = AppLog.Level.Warn)
    {
        if (IsUnix)
        {
            string? parent = Path.GetDirectoryName(Path.GetFullPath(path));
            return parent is not null && TryOpenFolder(context, parent, level);
        }
        return Start(context, new ProcessStartInfo(ExplorerPath, "/select," + Quote(path)) { UseShellExecute = false }, level);
    }

    /// <summary>Starts an EXE with the given arguments, each quoted as one argument.</summary>
    public static bool TryLaunch(string context, string exePath, IEnumerable<string> args, AppLog.Level level = AppLog.Level.Warn)
        => Start(context, new ProcessStartInfo(exePath, string.Join(" ", args.Select(Quote))) { UseShellExecute = false }, level);

    private static bool Start(string context, ProcessStartInfo info, AppLog.Level level)
    {
        try
        {
            // Shell execution may hand the request to a running app and return no process; that
            // still counts as opened.
            using Process? process = Process.Start(info);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or PlatformNotSupportedException)
        {
            AppLog.Log(level, context, info.FileName + " " + info.Arguments, ex);
            return false;
        }
    }

    private static bool Refuse(string context, string target, AppLog.Level level)
    {
        AppLog.Log(level, context, "シェルに渡さない対象: " + target);
        return false;
    }

    /// <summary>
    /// Quotes one argument so that the launched program reads it back unchanged: Windows programs
    /// split the command line by the MSVCRT rules, Mono splits it like a shell.
    /// </summary>
    internal static string Quote(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"', '\'', '\\']) < 0) return arg;
        if (IsUnix) return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in arg)
        {
            if (c == '\\') { backslashes++; continue; }
            // Backslashes count only before a quote: there they are doubled and the quote escaped.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
