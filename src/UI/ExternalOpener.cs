/*
 * Opens files and https links through ProcessLauncher, first trying to pass line, column or page
 * arguments to a known editor or viewer. The text, PDF and explicit-exe methods get an executable,
 * ask BuildJumpArgs for its argument format and launch it. When no format fits or the launch
 * fails, they fall back to a plain launch, Notepad, or the default association via OpenFile.
 * ResolveDefaultExe reads the shell association and keeps the result only if ValidateExePath
 * accepts it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Sylavo.Core;

namespace Sylavo.UI
{
    /// <summary>
    /// ファイルを既定のアプリや既知のエディタで開き、可能なら行・桁・ページへ移動する。
    /// </summary>
    public static class ExternalOpener
    {
        /// <summary>
        /// The resolve methods call this twice: first with a null buffer so only the required
        /// length comes back in pcchOut, then with a buffer of that size. A return of 0 is treated
        /// as success.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "AssocQueryString", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int AssocQueryString(int flags, int str,
            string? pszAssoc, string? extra, StringBuilder? pszOut, ref uint pcchOut);

        public static void OpenFile(string filePath)
        {
            ProcessLauncher.TryOpenFile("ExternalOpener.OpenFile", filePath, null, AppLog.Level.Warn);
        }

        public static void OpenUrl(string url)
        {
            // https 以外は開かない。
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
                return;

            ProcessLauncher.TryOpenUrl("ExternalOpener.OpenUrl", uri.AbsoluteUri, AppLog.Level.Warn);
        }

        /// <summary>
        /// 既定のエディタで行・桁を指定して開く。引数の形式が分からなければメモ帳で開く。
        /// </summary>
        public static void OpenTextAt(string filePath, int line, int col)
        {
            try
            {
                // This may be empty when no association is found. Path.GetFileName then gives an
                // empty name, BuildJumpArgs returns null, and Notepad is used.
                var exe = ResolveDefaultExe(filePath);
                // Line is raised to at least 1, so the line branch of BuildJumpArgs is always
                // entered. Page 0 disables the page branch.
                var args = BuildJumpArgs(Path.GetFileName(exe), filePath,
                                         Math.Max(1, line), col, 0);
                if (args != null && ProcessLauncher.TryLaunch("ExternalOpener.OpenTextAt", exe, args, AppLog.Level.Debug))
                    return;
            }
            catch (Exception ex)
            {
                AppLog.Debug("ExternalOpener.OpenTextAt/args: " + filePath, ex);
            }

            OpenWithNotepad(filePath);
        }

        /// <summary>
        /// 既知のエディタ・ビューアごとの行・桁・ページ指定の引数。対応しなければ null。
        /// </summary>
        internal static string[]? BuildJumpArgs(string exeFileName, string filePath, int line, int col, int page)
        {
            var exe = exeFileName.ToLowerInvariant();
            var l = Math.Max(1, line);
            var c = Math.Max(1, col);

            if (line > 0)
            {
                if (exe is "code.exe" or "code - insiders.exe")
                    return new[] { "-g", $"{filePath}:{l}:{c}" };
                if (exe == "notepad++.exe")
                    return new[] { $"-n{l}", $"-c{c}", filePath };
                if (exe is "subl.exe" or "sublime_text.exe")
                    return new[] { $"{filePath}:{l}:{c}" };
                if (exe == "sakura.exe")
                    return new[] { $"-Y={l}", $"-X={c}", filePath };
            }

            if (page > 0)
            {
                if (exe is "msedge.exe" or "chrome.exe")
                {
                    var uri = PdfPageUri(filePath, page);
                    // A path that cannot become a file URI yields null, so the caller falls back.
                    return uri == null ? null : new[] { uri };
                }
                if (exe is "acrobat.exe" or "acrord32.exe")
                    return new[] { "/A", $"page={page}", filePath };
            }

            // Unknown executables end here, as do calls where both line and page are 0 or below.
            return null;
        }

        /// <summary>ローカルファイルのページ指定 URI。ファイルの絶対パスでなければ null。</summary>
        internal static string? PdfPageUri(string filePath, int page)
        {
            if (!Uri.TryCreate(filePath, UriKind.Absolute, out var uri) || !uri.IsFile)
                return null;

            return $"{uri.AbsoluteUri}#page={page}";
        }

        static string NotepadPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe");

        static void OpenWithNotepad(string filePath)
        {
            // If Notepad cannot be launched either, the default association is the last resort.
            if (!ProcessLauncher.TryLaunch(
                    "ExternalOpener.OpenWithNotepad", NotepadPath, new[] { filePath },
                    AppLog.Level.Warn))
                OpenFile(filePath);
        }

        /// <summary>
        /// 指定の EXE で行・桁・ページを指定して開く。引数の形式が分からなければファイルだけ渡し、
        /// 起動できなければ既定の関連付けで開く。
        /// </summary>
        public static void OpenWithExe(string exePath, string filePath, int line, int col, int page)
        {
            try
            {
                // The DDE attempt runs first and its result is not checked; the launch below still
                // happens.
                if (page >= 1)
                    AcrobatDde.TryGoToPage(exePath, filePath, page);

                var args = BuildJumpArgs(Path.GetFileName(exePath), filePath, line, col, page);
                if (args != null && ProcessLauncher.TryLaunch("ExternalOpener.OpenWithExe/jump", exePath, args, AppLog.Level.Debug))
                    return;
            }
            catch (Exception ex)
            {
                AppLog.Debug("ExternalOpener.OpenWithExe/args: " + filePath, ex);
            }

            // Reached when no argument format exists, the jump launch failed, or an exception was
            // logged. The file alone is passed before falling back to the association.
            if (!ProcessLauncher.TryLaunch("ExternalOpener.OpenWithExe", exePath, new[] { filePath }, AppLog.Level.Warn))
                OpenFile(filePath);
        }

        /// <summary>
        /// 既定のビューアでページを指定して開く。できなければ既定の関連付けで開く。
        /// </summary>
        public static void OpenPdfAt(string filePath, int page)
        {
            try
            {
                // A page below 1 skips the viewer lookup and goes straight to OpenFile.
                if (page >= 1)
                {
                    var exe = ResolveDefaultExe(filePath);
                    AcrobatDde.TryGoToPage(exe, filePath, page);

                    var args = BuildJumpArgs(Path.GetFileName(exe), filePath, 0, 0, page);
                    if (args != null && ProcessLauncher.TryLaunch("ExternalOpener.OpenPdfAt", exe, args, AppLog.Level.Debug))
                        return;
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("ExternalOpener.OpenPdfAt/args: " + filePath, ex);
            }

            OpenFile(filePath);
        }

        /// <summary>
        /// 拡張子に関連付けられた EXE のパス。見つからなければ空文字列。
        /// </summary>
        internal static string ResolveDefaultExe(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            // When no extension is found but the path starts with a dot, the whole string is used
            // as the extension.
            if (string.IsNullOrEmpty(ext) && filePath.StartsWith(".", StringComparison.Ordinal))
                ext = filePath;
            if (string.IsNullOrEmpty(ext)) return "";

            try
            {
                uint len = 0;
                AssocQueryString(0, 2, ext, null, null, ref len);
                if (len == 0) return "";

                var sb = new StringBuilder((int)len);
                // Even a successful lookup is discarded unless ValidateExePath accepts it. Callers
                // therefore get either a checked existing path or an empty string.
                return AssocQueryString(0, 2, ext, null, sb, ref len) == 0
                    ? ValidateExePath(sb.ToString())
                    : "";
            }
            catch (Exception ex)
            {
                AppLog.Debug("ExternalOpener.ResolveDefaultExe: " + ext, ex);
                return "";
            }
        }

        internal static string ResolveDefaultAppName(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return "";
            try
            {
                uint len = 0;
                AssocQueryString(0, 4, ext, null, null, ref len);
                if (len == 0) return "";

                var sb = new StringBuilder((int)len);
                return AssocQueryString(0, 4, ext, null, sb, ref len) == 0
                    ? sb.ToString().Trim()
                    : "";
            }
            catch (Exception ex)
            {
                AppLog.Debug("ExternalOpener.ResolveDefaultAppName: " + ext, ex);
                return "";
            }
        }

        /// <summary>
        /// 許可された実在の EXE パスだけを返す。それ以外は空文字列。
        /// </summary>
        internal static string ValidateExePath(string path)
        {
            // ExePathRules sees the untrimmed string. Surrounding whitespace and quotes are
            // removed only afterwards, for the existence check.
            if (!ExePathRules.IsAllowed(path)) return "";

            path = path.Trim().Trim('"');
            try
            {
                return File.Exists(path) ? path : "";
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }
}
