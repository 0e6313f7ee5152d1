/*
 * Turns the first command-line argument into the absolute path of an existing file or folder, or
 * null when there is no argument or it cannot be used. Only args[0] is examined; any later
 * arguments are ignored.
 */
using System;
using System.IO;

namespace Sylavo.Core;

/// <summary>
/// 起動引数の解釈。妥当な既存フォルダー/ファイルのパスなら、その絶対パスを起動時の対象として返す。
/// </summary>
public sealed class StartupArgs
{
    private const int DriveRootQuotedLength = 3;

    /// <summary>
    /// 起動引数で渡されたパスの絶対パス。該当なし(引数なし・妥当でない)なら null（既定フォルダーに委ねる）。
    /// </summary>
    public string? StartupPath { get; }

    private StartupArgs(string? startupPath)
    {
        StartupPath = startupPath;
    }

    /// <summary>
    /// 起動引数 <paramref name="args"/>（先頭の1件）を解釈する。
    /// <list type="bullet">
    /// <item>実在するフォルダー / ファイルのパス → その絶対パス</item>
    /// <item>引数なし → null</item>
    /// <item>上記以外（空白・スイッチ・長すぎる文字列・存在しないパス等）→ null</item>
    /// </list>
    /// </summary>
    public static StartupArgs Parse(string?[]? args)
    {
        if (args == null || args.Length == 0)
            return new StartupArgs(null);

        return new StartupArgs(ParsePath(args[0]));
    }

    /// <summary>
    /// 引数1件の妥当性判定。妥当でない値や、絶対パス化で例外になる値は null。
    /// 妥当な値は判定に使った絶対パスをそのまま返す。
    /// </summary>
    private static string? ParsePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // スイッチ形式の引数(例: --contextmenu)はパスではないため「起動パスなし」として扱う。
        if (raw.StartsWith("--", StringComparison.Ordinal))
            return null;

        // The length is checked before GetFullPath, so oversized input never reaches path
        // normalization.
        if (raw.Length > Limits.StartupPathMaxChars)
            return null;

        // "C:\" のように引用されたドライブ直下は、末尾の \" が引用符と解釈されて C:" で届くため補正する。
        if (raw.Length == DriveRootQuotedLength && char.IsAsciiLetter(raw[0]) && raw[1] == ':' && raw[2] == '"')
            raw = raw[..2] + "\\";
        string full;
        try
        {
            // A relative argument is resolved against the current working directory, so the same
            // text can point to different places depending on where the process was started.
            full = Path.GetFullPath(raw);
        }
        catch (Exception e) when (
            e is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // Only the exception type name is logged, not the argument text.
            AppLog.Debug("StartupArgs.Parse", e.GetType().Name);
            return null;
        }

        // Directory.Exists and File.Exists return false rather than throwing on inaccessible or
        // malformed paths, so no try block is needed here.
        bool exists = Directory.Exists(full) || File.Exists(full);
        return exists ? full : null;
    }
}
