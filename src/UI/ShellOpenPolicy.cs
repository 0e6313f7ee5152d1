using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// シェル（関連付け）に渡してよいものの判定。ファイルは検索対象の拡張子・走査一覧に出る旧形式・
/// ユーザーが足した拡張子だけ、URL は http/https だけを通す。実行形式などはシェルに渡さない。
/// </summary>
internal static class ShellOpenPolicy
{
    /// <summary>The user's own text extensions (Settings); set once by the main window.</summary>
    public static Func<IEnumerable<string>>? UserExtensionsProvider { get; set; }

    public static bool IsAllowedFile(string path)
    {
        string ext = Path.GetExtension(path);
        if (ext.Length == 0) return false;
        if (SearchTargets.IsKnownExtension(ext) || FileScanner.UnsupportedFormats.ContainsKey(ext)) return true;
        var user = UserExtensionsProvider?.Invoke() ?? [];
        return user.Any(raw => string.Equals(FileScanner.NormalizeExtension(raw), ext, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsAllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
