/*
 * Holds the app's identity constants and variant defaults, and resolves where data is stored. The
 * roaming and local folders each read the same environment variable on every access. One valid
 * override therefore points both of them, and the OCR cache under the local folder, at the same
 * directory.
 */
namespace Sylavo.Core;

// アプリ名・識別子・版などの定数。
public static class AppInfo
{
    public const string HpAppId = "sylavo";
    public const string StoreProductId = "YOUR_STORE_PRODUCT_ID";
    public const string StoreAddonId = "YOUR_STORE_ADDON_ID";
    public const string Name = "Crimdio";
    public const string StorageId = "Crimdio";
    public const string Publisher = "Lorvivex";

    public const string Version = "1.2.0";
    public const string CopyrightYear = "2026";

    // ── ビルドごとの既定値 ─────────────
    public const bool GoogleFeaturesBuild = VariantFeatures.GoogleDefault;
    public const bool OcrFeaturesBuild = VariantFeatures.OcrDefault;
    public const string TimeLimitKind = VariantFeatures.TimeLimitKindDefault;
    public const string TimeLimitPublicKeyBase64 = VariantFeatures.TimeLimitPublicKeyBase64Default;

    /// <summary>ローミングするデータの保存先。環境変数で上書きできる。</summary>
    public static string DataFolder => ResolveDataFolder(
        Environment.GetEnvironmentVariable(DataDirOverrideEnv),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StorageId));

    /// <summary>端末ローカルのデータの保存先。環境変数で上書きできる。</summary>
    public static string LocalDataFolder => ResolveDataFolder(
        Environment.GetEnvironmentVariable(DataDirOverrideEnv),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StorageId));

    public static string OcrCacheFolder => Path.Combine(LocalDataFolder, "ocr-cache");

    // データ保存先を上書きする環境変数の名前。
    public static readonly string DataDirOverrideEnv = StorageId.ToUpperInvariant() + "_DATA_DIR";

    /// <summary>
    /// Blank input falls back to the default. Otherwise the trimmed value must be free of invalid
    /// path characters and fully qualified, so "data" or "C:data" are rejected. GetFullPath then
    /// normalizes the path, turning "C:\a\..\b" into "C:\b", and any of the listed exceptions also
    /// yields the default.
    /// </summary>
    internal static string ResolveDataFolder(string overrideValue, string defaultPath)
    {
        if (string.IsNullOrWhiteSpace(overrideValue)) return defaultPath;
        string value = overrideValue.Trim();

        // 不正な文字を含むものや完全修飾でないパスは使わない。
        if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return defaultPath;
        if (!Path.IsPathFullyQualified(value)) return defaultPath;

        try
        { return Path.GetFullPath(value); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return defaultPath; }
    }
}
