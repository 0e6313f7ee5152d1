using System;
using System.IO;

namespace Sylavo.Core;

/// <summary>
/// 外部実行ファイルパスの受け入れ規則の純粋関数核。
/// </summary>
public static class ExePathRules
{
    /// <summary>
    /// 外部実行ファイルのパスとして受け入れれば true を返す。
    /// 完全修飾された .exe のパスだけを受け入れ、PATH 経由のファイル名だけのものは受け入れない
    /// （``cmd.exe`` のような入力を弾く）。
    /// </summary>
    public static bool IsAllowed(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Quotes are stripped so a pasted path like "C:\Tools\x.exe" is judged by its content; a
        // bare name such as cmd.exe still fails the fully qualified check below.
        path = path.Trim().Trim('"');
        // Unix programs carry no .exe; there LibreOffice's soffice is taken as LaunchService finds it.
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && !(Environment.OSVersion.Platform == PlatformID.Unix && Path.GetFileName(path) == "soffice")) return false;
        try
        {
            return Path.IsPathFullyQualified(path);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
