/*
 * Builds public site URLs in the form origin/go/{id}/{language segment}{path}, choosing the
 * language segment from LocaleManager.Current each time a URL is requested.
 */
namespace Sylavo.Core;

/// <summary>
/// 公開サイトの URL。書式を1箇所に閉じ込め、画面側はここを参照する。
/// </summary>
public static class SiteLinks
{
    private const string Origin = "https://apps.example";

    /// <summary>このアプリのトップ・プライバシー・規約、および共通のサポートページ。</summary>
    public static string Home => AppUrl("");
    /// <summary>
    /// These are computed properties, not cached values, so a language change made after startup is
    /// reflected. For example, Privacy yields /go/sylavo/ja/privacy/ under Japanese and
    /// /go/sylavo/privacy/ otherwise.
    /// </summary>
    public static string Privacy => AppUrl("privacy/");
    public static string Terms => AppUrl("terms/");
    public static string Support => CommonUrl("support/");

    /// <summary>このアプリ(sylavo)の公開 URL。<paramref name="path"/> は
    /// アプリのページからの相対（末尾スラッシュ付き）。空はトップページ。</summary>
    public static string AppUrl(string path) => Build("sylavo", path);

    /// <summary>アプリ共通ページ(/common/)の URL。<paramref name="path"/> は
    /// 共通ページからの相対（末尾スラッシュ付き）。</summary>
    public static string CommonUrl(string path) => Build("common", path);

    /// <summary>言語別入口 URL（/go/&lt;ID&gt;/&lt;言語&gt;&lt;path&gt;）。</summary>
    private static string Build(string id, string path)
        => $"{Origin}/go/{id}/{LangSegment(LocaleManager.Current)}{path}";

    /// <summary>入口 URL の言語セグメント。日本語は /ja/、それ以外は無印。</summary>
    internal static string LangSegment(AppLanguage lang) => lang switch
    {
        AppLanguage.Japanese => "ja/",
        _ => "",
    };
}
