/*
 * Stores the packaged app's context-menu state as a small UTF-8 text file in the package's
 * LocalState folder, locating it from the current package family name returned by
 * GetCurrentPackageFamilyName. Write and IsEnabled both resolve that path first and return false
 * when it is null, so outside a package nothing is read or written. BuildContent writes both the
 * enabled and title lines, while ParseEnabled reads back only the enabled line.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Sylavo.Core;

/// <summary>
/// Store 版の右クリックメニュー表示（COM サーバー）の状態を保存するファイル。
/// 保存場所は <c>%LOCALAPPDATA%\Packages\&lt;パッケージファミリ名&gt;\LocalState\contextmenu.txt</c>。
/// 内容は enabled=0/1 と title= の2行で、ファイルが無ければ「無効」とみなす。
/// パッケージ外で実行中（Store 版以外）は場所を算出できず、読み書きしない。
/// </summary>
public static class StoreContextMenuState
{
    /// <summary>右クリックメニュー用 COM サーバーの CLSID。</summary>
    public const string Clsid = "32DA0C2F-1568-4A0F-9A90-266EEA79F08C";

    /// <summary>パッケージフォルダー（LocalState）配下の状態ファイル名。</summary>
    public const string FileName = "contextmenu.txt";

    /// <summary>メニューに出すタイトルの最大文字数。</summary>
    public const int TitleMaxLength = 120;

    /// <summary>
    /// The keys include the equals sign, so ParseEnabled compares whole lines such as enabled=1.
    /// </summary>
    private const string EnabledKey = "enabled=";
    private const string TitleKey = "title=";
    private const int ErrorSuccess = 0;                //   ERROR_SUCCESS
    private const int ErrorInsufficientBuffer = 122;   //   ERROR_INSUFFICIENT_BUFFER

    /// <summary>
    /// DLL lookup is limited to System32. On systems without this export the call throws
    /// EntryPointNotFoundException, which CurrentFilePath catches.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, [Out] char[]? familyName);

    /// <summary>
    /// パッケージファミリ名から状態ファイルのパスを組み立てる。
    /// </summary>
    public static string FilePathFor(string localAppData, string packageFamilyName) =>
        Path.Combine(localAppData, "Packages", packageFamilyName, "LocalState", FileName);

    /// <summary>
    /// 現在実行中のプロセスのパッケージファミリ名から、状態ファイルの絶対パスを組み立てる。
    /// </summary>
    /// <returns>パッケージ外で実行中など、算出できない場合は null。</returns>
    public static string? CurrentFilePath()
    {
        try
        {
            // 1回目は必要な長さだけを取得する。パッケージ外では ERROR_INSUFFICIENT_BUFFER 以外が返る。
            var length = 0u;
            // A null buffer with length 0 only asks for the required size, and length is updated
            // to that size including the terminating null.
            var first = GetCurrentPackageFamilyName(ref length, null);
            // A zero length would produce an empty buffer, so it is treated as failure as well.
            if (first != ErrorInsufficientBuffer || length == 0)
                return null;

            var buffer = new char[length];
            var second = GetCurrentPackageFamilyName(ref length, buffer);
            // The second call reuses the length returned by the first, and any status other than
            // success returns null.
            if (second != ErrorSuccess)
                return null;

            // 末尾のヌル文字を除く。
            var familyName = new string(buffer).TrimEnd('\0');
            // This is the current user's local application data folder; FilePathFor appends the
            // Packages, family name and LocalState parts.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return FilePathFor(localAppData, familyName);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            AppLog.Warn("StoreContextMenuState.CurrentFilePath", ex);
            return null;
        }
    }

    /// <summary>
    /// タイトルを状態ファイルに書ける1行に整える（改行を除き、最大文字数で切る）。
    /// </summary>
    public static string SanitizeTitle(string title)
    {
        // Carriage returns are removed and line feeds become spaces, so the title stays on a
        // single line; trimming runs before truncation. For example, "A\r\nB" becomes "A B".
        var s = title.Replace("\r", "").Replace("\n", " ").Trim();
        return s.Length > TitleMaxLength ? s[..TitleMaxLength] : s;
    }

    /// <summary>状態ファイルの内容（enabled=0/1 + title=）を組み立てる。</summary>
    public static string BuildContent(bool enabled, string title) =>
        $"{EnabledKey}{(enabled ? '1' : '0')}\n{TitleKey}{SanitizeTitle(title)}\n";

    /// <summary>状態ファイルの内容に <c>enabled=1</c> の行があるか。</summary>
    public static bool ParseEnabled(string content)
    {
        // Each line loses a trailing \r, so files with CRLF endings also parse. The match must be
        // exact, so "enabled=1 " with a trailing space, or "Enabled=1", reads as disabled.
        foreach (var line in content.Split('\n'))
        {
            if (line.TrimEnd('\r') == EnabledKey + "1")
                return true;
        }
        return false;
    }

    /// <summary>
    /// 状態ファイルを書く。Store 版以外や書き込み失敗時は <c>false</c> を返す。
    /// フォルダーが無ければ作る。
    /// </summary>
    public static bool Write(bool enabled, string title)
    {
        var path = CurrentFilePath();
        if (path == null)
            return false;
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with
            // enabled=.
            File.WriteAllText(path, BuildContent(enabled, title), new UTF8Encoding(false));
            AppLog.Info("StoreContextMenuState.Write", $"右クリックメニューの表示: {enabled}");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("StoreContextMenuState.Write", ex);
            return false;
        }
    }

    /// <summary>
    /// 状態ファイルから現在有効かを読む。ファイルが無い・読めない場合は無効。
    /// </summary>
    public static bool IsEnabled()
    {
        var path = CurrentFilePath();
        if (path == null)
            return false;
        try
        {
            if (!File.Exists(path))
                return false;
            // A missing file has already returned false above, so an exception here comes from a
            // file that exists but cannot be read.
            return ParseEnabled(File.ReadAllText(path, Encoding.UTF8));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("StoreContextMenuState.IsEnabled", ex);
            return false;
        }
    }
}
