using System;
using System.IO;

namespace Sylavo.Core;

/// <summary>
/// 検索フォルダーがシステムディレクトリ（Windows、Program Files、ドライブ直下）に当たる場合の確認要否判定。
/// 確認ダイアログは呼び出し側（画面）が出し、ここは判定のみを行う。
/// システムディレクトリは Environment.SpecialFolder から取得する。
/// </summary>
public static class SystemFolderGuard
{
    /// <summary>
    /// Folders are resolved once per process; an empty result, such as no x86 folder, is skipped by
    /// IsUnderOrEqual.
    /// </summary>
    private static readonly string WindowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static readonly string ProgramFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    private static readonly string ProgramFilesX86Dir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    private static readonly string SystemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);

    /// <summary>
    /// <paramref name="folderFullPath"/> の検索に確認が必要か。
    /// <br/>
    /// &#x25CB;ドライブ直下（例: "C:\"）かつ再帰（サブフォルダーを含めて検索）の場合。
    ///   非再帰ならドライブ直下でも確認しない。
    /// <br/>
    /// &#x25CB;Windows / System / Program Files / Program Files (x86) 自身、またはその配下
    ///   (例: "C:\Windows", "C:\Windows\System32", "C:\Program Files\X", "C:\Program Files (x86)\Y")。
    /// <br/>
    /// 空・空白のパスは <c>false</c>。
    /// </summary>
    public static bool RequiresConfirmation(string folderFullPath, bool recursive)
    {
        if (string.IsNullOrWhiteSpace(folderFullPath))
            return false;
        // A drive root alone is only flagged for recursive searches, but a root equal to a system
        // folder is still caught below.
        if (recursive && IsDriveRoot(folderFullPath))
            return true;
        return IsUnderOrEqual(folderFullPath, WindowsDir)
               || IsUnderOrEqual(folderFullPath, ProgramFilesDir)
               || IsUnderOrEqual(folderFullPath, ProgramFilesX86Dir)
               || IsUnderOrEqual(folderFullPath, SystemDir);
    }

    /// <summary>
    /// 指定パスがドライブ直下(ルート)か。末尾の区切り文字の有無は問わない。
    /// </summary>
    private static bool IsDriveRoot(string path)
    {
        string? root = Path.GetPathRoot(path);
        // Example: "C:" and "C:\" both trim to "C:" and match the root "C:\".
        return !string.IsNullOrEmpty(root) && string.Equals(TrimSep(path), TrimSep(root), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <paramref name="path"/> が <paramref name="baseDir"/> 自身、またはその配下か（大文字・小文字は区別しない）。
    /// 配下判定は区切り文字付きで行うため、C:\Program と C:\Programme は一致しない。
    /// </summary>
    private static bool IsUnderOrEqual(string path, string baseDir)
    {
        // An empty base would otherwise trim to "" and make every path look like it is under the
        // base.
        if (string.IsNullOrEmpty(baseDir))
            return false;
        string p = TrimSep(path);
        string b = TrimSep(baseDir);
        return string.Equals(p, b, StringComparison.OrdinalIgnoreCase)
               || p.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimSep(string p) => p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
