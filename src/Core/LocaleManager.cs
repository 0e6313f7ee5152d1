/*
 * Keeps every language's UI string table in memory and resolves keys for the current language or a
 * given one. All tables load when the class is first used, from embedded JSON resources named by
 * locale code. A missing or unreadable resource therefore fails at that point, not at each lookup.
 * SetLanguage changes only Current, and Get and UiFontFamily read Current at each call.
 */
using System.Reflection;
using System.Text.Json;

namespace Sylavo.Core;

/// <summary>
/// UI 文字列テーブルの解決。
/// 文字列テーブルは Resources/Locales/*.json に置かれ、埋め込みリソースとして読み込む。
/// キー未登録の言語では日本語へフォールバックし、それも無いキーはキー文字列を返す。
/// </summary>
public static class LocaleManager
{
    /// <summary>現在の UI 言語。SetLanguage で切り替える。</summary>
    public static AppLanguage Current { get; private set; } = AppLanguage.Japanese;

    /// <summary>全言語の文字列テーブル（テスト用）。</summary>
    internal static IReadOnlyDictionary<AppLanguage, Dictionary<string, string>> AllStrings => _strings;

    /// <summary>
    /// Filled by LoadAll in the static initializer. An exception there surfaces as a
    /// TypeInitializationException the first time the class is accessed.
    /// </summary>
    private static readonly Dictionary<AppLanguage, Dictionary<string, string>> _strings = LoadAll();

    /// <summary>全言語の文字列テーブルを読み込む。リソースが無い場合は例外とする。</summary>
    private static Dictionary<AppLanguage, Dictionary<string, string>> LoadAll()
    {
        var all = new Dictionary<AppLanguage, Dictionary<string, string>>();
        foreach (AppLanguage lang in Enum.GetValues<AppLanguage>())
        {
            all[lang] = LoadOne(lang);
        }
        return all;
    }

    private static Dictionary<string, string> LoadOne(AppLanguage lang)
    {
        string resourceName = "Sylavo.Resources.Locales." + LocaleCodeFor(lang) + ".json";
        using var stream = typeof(LocaleManager).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"埋め込みロケールリソースが見つかりません: {resourceName}（ビルド構成を確認してください）");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidOperationException($"ロケールリソースの読み込みに失敗しました: {resourceName}");
    }

    /// <summary>
    /// Every language without its own case, Japanese included, maps to the ja resource.
    /// </summary>
    private static string LocaleCodeFor(AppLanguage lang) => lang switch
    {
        AppLanguage.English => "en",
        AppLanguage.ChineseSimplified => "zh-CN",
        AppLanguage.ChineseTraditional => "zh-TW",
        AppLanguage.Korean => "ko",
        _ => "ja",
    };

    /// <summary>
    /// 表示言語を切り替える。
    /// </summary>
    public static void SetLanguage(AppLanguage lang)
    {
        Current = lang;
    }

    /// <summary>
    /// 現在の言語に対応する UI フォント ファミリを返す。
    /// </summary>
    public static string UiFontFamily => UiFontFamilyFor(Current);

    /// <summary>
    /// 指定言語に対応する UI フォント ファミリを返す。
    /// </summary>
    public static string UiFontFamilyFor(AppLanguage lang) => lang switch
    {
        AppLanguage.English => "Segoe UI",
        AppLanguage.ChineseSimplified => "Microsoft YaHei UI",
        AppLanguage.ChineseTraditional => "Microsoft JhengHei UI",
        AppLanguage.Korean => "Malgun Gothic",
        _ => "Yu Gothic UI",
    };

    /// <summary>
    /// 指定キーの文字列を現在の言語で返す。キー未登録の言語では日本語へフォールバックし、
    /// それも無ければキー文字列を返す。"@STORAGEID@" は保存フォルダ名に置き換える。
    /// </summary>
    public static string Get(string key) => Get(key, Current);

    /// <summary>
    /// 指定言語で文字列を返す。
    /// </summary>
    public static string Get(string key, AppLanguage lang)
    {
        // The lookup falls back from the requested table to the Japanese table, then to the key
        // itself. For example, a key found only in ja and asked for in English returns the
        // Japanese text. The Japanese indexer cannot miss, because LoadAll stores a table for
        // every enum value.
        string raw = _strings.TryGetValue(lang, out var table) && table.TryGetValue(key, out var v)
            ? v
            : (_strings[AppLanguage.Japanese].TryGetValue(key, out var d) ? d : key);
        // Only strings that contain the placeholder are rewritten; all others are returned as
        // read.
        return raw.Contains("@STORAGEID@", StringComparison.Ordinal)
            ? raw.Replace("@STORAGEID@", "Crimdio")
            : raw;
    }
}
