/*
 * Tells whether an executable path lies in or under one of several user folders: Downloads,
 * Desktop, Documents, roaming and local application data, or the temp folder. Each folder path is
 * resolved once, when the class is first used. A path matches a folder when, after trailing
 * separators are trimmed, it equals that folder or starts with it followed by a separator. Both
 * checks ignore case.
 */
namespace Sylavo.Core;

/// <summary>
/// ダウンロードフォルダーやデスクトップなど、編集者が普段触っていない場所から
/// Crimdio がそのまま実行されているのを検知する。
/// </summary>
public static class UntrustedExeGuard
{
    private static readonly string UserProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Downloads is built by joining the profile folder with "Downloads" rather than taken from a
    /// special-folder lookup.
    /// </summary>
    private static readonly string DownloadsDir = Path.Combine(UserProfileDir, "Downloads");
    private static readonly string DesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    private static readonly string MyDocumentsDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    private static readonly string ApplicationDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string LocalApplicationDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string TempDir = Path.GetTempPath();

    public static bool IsUntrustedLocation(string exeFullPath)
    {
        // A blank path counts as not untrusted.
        if (string.IsNullOrWhiteSpace(exeFullPath)) return false;

        return IsUnderOrEqual(exeFullPath, DownloadsDir)
            || IsUnderOrEqual(exeFullPath, DesktopDir)
            || IsUnderOrEqual(exeFullPath, MyDocumentsDir)
            || IsUnderOrEqual(exeFullPath, ApplicationDataDir)
            || IsUnderOrEqual(exeFullPath, LocalApplicationDataDir)
            || IsUnderOrEqual(exeFullPath, TempDir);
    }

    private static bool IsUnderOrEqual(string path, string baseDir)
    {
        // GetFolderPath returns an empty string for a folder it cannot resolve, so that folder
        // never matches.
        if (string.IsNullOrEmpty(baseDir)) return false;
        string p = TrimSep(path);
        string b = TrimSep(baseDir);
        if (string.Equals(p, b, StringComparison.OrdinalIgnoreCase)) return true;
        // The added separator stops a path such as ...\Downloads2\app.exe from matching
        // ...\Downloads.
        return p.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trailing separators are trimmed so that the temp path, which GetTempPath returns with a
    /// trailing separator, still compares equal to the same folder without one.
    /// </summary>
    private static string TrimSep(string p) => p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
