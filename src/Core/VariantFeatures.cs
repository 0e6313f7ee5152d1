/*
 * Build-time defaults for this variant, Google and OCR features on and a trial time limit, read by
 * AppInfo, with BuildInfo passing AppInfo's run-time values through.
 */
namespace Sylavo.Core;

// この版のビルド既定値。AppInfo が定数として読む。
internal static class VariantFeatures
{
    public const bool GoogleDefault = true;
    public const bool OcrDefault = true;

    // 期限付きの版。公開鍵は持たないので、どの期限ファイルも署名の検証を通らない。
    public const string TimeLimitKindDefault = nameof(Core.TimeLimitKind.Trial);
    public const string TimeLimitPublicKeyBase64Default = "";
}

// 実行時に読むビルド情報。
internal static class BuildInfo
{
    public static string TimeLimitKind => AppInfo.TimeLimitKind;
    public static string TimeLimitPublicKey => AppInfo.TimeLimitPublicKeyBase64;
}
