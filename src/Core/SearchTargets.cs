/*
 * Defines the extension groups offered as search targets and decides whether an extension is
 * enabled from a set of disabled keys of the form groupId|extension. Groups is rebuilt on every
 * access from AppFeatures, so every helper here follows the current GoogleEnabled and OcrEnabled
 * flags. Extensions inside groups are matched case-insensitively. A caller-supplied disabled set
 * that is not already an ISet is looked up with ordinal, case-sensitive comparison, so a key built
 * from ".XLSX" does not match one stored as ".xlsx".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylavo.Core;

/// <summary>
/// 検索対象（コア）。設定の検索対象タブが用いるグループ別拡張子テーブルと、
/// 拡張子の有効/無効状態を「グループ×拡張子ごとに1行」で扱うためのキー生成・解決ロジック。
/// UI・検索側・設定保存(<see cref="AppSettings.DisabledSearchTargets"/>)のいずれもここを通ることで、
/// 同じ対象一覧を共有する。
/// <para>キーはグループ＋拡張子で作る。同じ拡張子がグループをまたいで現れても競合しない。</para>
/// </summary>
public static class SearchTargets
{
    /// <summary>1グループ = 検索対象一覧の1項目。</summary>
    public sealed record Group(string Id, string LabelKey, IReadOnlyList<string> Extensions);

    /// <summary>テーブル/ テキスト/ ドキュメント/（OCR 有効時のみ画像）の全グループ。
    /// Google 連携が無効なら Google 形式の拡張子を除いたものを返す。</summary>
    public static IReadOnlyList<Group> Groups
    {
        get
        {
            // With GoogleEnabled off, the filtered list precomputed at startup is used. With
            // OcrEnabled on, a new list with the image group appended is built on each access.
            var baseGroups = AppFeatures.GoogleEnabled ? AllGroups : GroupsWithoutGoogle;
            return AppFeatures.OcrEnabled ? [.. baseGroups, ImageGroup] : baseGroups;
        }
    }

    public const string ImageGroupId = "image";

    /// <summary>Google 連携が有効な場合の全グループ（画像を除く）。</summary>
    private static readonly IReadOnlyList<Group> AllGroups =
    [
        new Group("table", "TabTable", [".xlsx", ".xlsm", ".xls", ".ods", ".gsheet", ".csv"]),
        new Group("text", "TabText", FileScanner.TextExtensions),
        new Group("doc", "TabDocument", [".docx", ".docm", ".gdoc", ".pptx", ".pptm", ".ppsx", ".gslides", ".odt", ".odp", ".pdf"]),
    ];
    /// <summary>
    /// Static initializers run in textual order, so this must stay below AllGroups. Each group is
    /// cloned with "with", keeping its Id and LabelKey, and only its extension list is filtered
    /// through IsGoogleExtension.
    /// </summary>
    private static readonly IReadOnlyList<Group> GroupsWithoutGoogle = [.. AllGroups.Select(g => g with
    {
        Extensions = [.. g.Extensions.Where(e => !IsGoogleExtension(e))],
    })];

    private static readonly Group ImageGroup = new(ImageGroupId, "TargetGroupImage", FileScanner.ImageExtensions);

    /// <summary>画像拡張子かどうか。</summary>
    public static bool IsImageExtension(string ext) =>
        FileScanner.ImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);

    /// <summary>Google 形式（スプレッドシート・ドキュメント・スライド）の拡張子かどうか。
    /// Google 連携を無効にしたときのグループから除外する（<see cref="Groups"/>）。</summary>
    public static bool IsGoogleExtension(string ext) =>
        FileScanner.GSheetExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
        || FileScanner.GoogleDocExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);

    /// <summary>グループ＋拡張子のキー。<see cref="AppSettings.DisabledSearchTargets"/> に保存する文字列。</summary>
    public static string Key(string groupId, string ext) => groupId + "|" + ext;

    /// <summary>いずれかのグループに属する拡張子か。</summary>
    public static bool IsKnownExtension(string ext) =>
        Groups.Any(g => g.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase));

    /// <summary>全グループの拡張子（大文字小文字を区別せず重複なし）。</summary>
    public static IReadOnlyList<string> AllExtensions =>
        Groups.SelectMany(g => g.Extensions).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// <paramref name="ext"/> が属するグループに1つでも有効(キー未登録)なものがあるか。
    /// 「所属グループのどれか1つでも有効なら、その拡張子は検索を通す」という OR 解決。
    /// どのグループにも属さない拡張子は false。
    /// </summary>
    public static bool IsExtensionEnabled(string ext, IEnumerable<string> disabled)
    {
        // A caller's ISet is reused with its own comparer; otherwise an ordinal, case-sensitive
        // set is built. A null disabled argument throws here.
        var dis = disabled as ISet<string> ?? new HashSet<string>(disabled, StringComparer.Ordinal);
        var owners = Groups.Where(g => g.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)).ToList();
        // Suppose an extension belonged to both table and text and only text|ext were disabled.
        // Because table|ext is absent, the extension stays enabled. It is disabled only when the
        // key for every owning group is present.
        return owners.Count > 0 && owners.Any(g => !dis.Contains(Key(g.Id, ext)));
    }

    /// <summary>
    /// 指定グループの有効な（<paramref name="disabled"/> に含まれない）拡張子集合。
    /// 未知のグループや有効な拡張子が1つもないグループは空集合になる。
    /// </summary>
    public static HashSet<string> EnabledExtensions(string groupId, IEnumerable<string> disabled)
    {
        // Group ids are compared with ordinal ==, so the id must match exactly. The result set is
        // case-insensitive, unlike the disabled-key lookup.
        var group = Groups.FirstOrDefault(g => g.Id == groupId);
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (group is null) return s;
        // The disabled argument is only read once the group is known, so an unknown id returns an
        // empty set even if disabled is null.
        var dis = disabled as ISet<string> ?? new HashSet<string>(disabled, StringComparer.Ordinal);
        foreach (var ext in group.Extensions)
            if (!dis.Contains(Key(groupId, ext))) s.Add(ext);
        return s;
    }
}
