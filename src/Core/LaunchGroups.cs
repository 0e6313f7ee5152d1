/*
 * Maps file extensions to launch-menu group ids, and describes each group by its id, label key,
 * extension list and section. Groups is ordered so that entries sharing a Section appear in tab
 * order, while the g-numbered ids are fixed keys that do not depend on that order. The three
 * Group-for helpers each sort a path or extension into one section's ids. SectionLabelKey and the
 * LabelKey fields return keys that the display layer resolves into text.
 */
using System.IO;

namespace Sylavo.Core;

/// <summary>
/// 起動メニューの項目（グループ）定義。
/// 「画面タブ順」と「項目キー順」の暗黙の対応をなくすための単一の真実。
/// 表示ラベルは表示層が解決し、レイアウトはキー文字列だけを見る。
/// </summary>
public static class LaunchGroups
{
    /// <summary>
    /// Ids are compared as plain strings, and Groups repeats the same literals, so changing a
    /// constant here also means changing the matching literal in Groups.
    /// </summary>
    public const string Table = "g1";
    public const string Word = "g2";
    public const string Ppt = "g3";
    public const string Pdf = "g4";
    public const string Text = "g5";
    public const string Markdown = "g6";
    public const string Ods = "g7";
    public const string Odt = "g8";
    public const string Odp = "g9";
    public const string Csv = "g10";

    public enum Section { Spreadsheet, Document, Text }

    public sealed record Group(
        string Id,
        string LabelKey,
        IReadOnlyList<string> Extensions,
        Section Section);

    /// <summary>
    /// 全項目。タブ内の並びが表示順。
    /// </summary>
    public static readonly IReadOnlyList<Group> Groups = new[]
    {
        new Group("g1",  "LaunchGroupTable",    new[] { ".xlsx", ".xlsm", ".xls" },   Section.Spreadsheet),
        new Group("g7",  "LaunchGroupOds",      new[] { ".ods" },                     Section.Spreadsheet),
        new Group("g10", "LaunchGroupCsv",      new[] { ".csv" },                     Section.Spreadsheet),
        new Group("g2",  "LaunchGroupWord",     new[] { ".docx", ".docm" },           Section.Document),
        new Group("g8",  "LaunchGroupOdt",      new[] { ".odt" },                     Section.Document),
        new Group("g3",  "LaunchGroupPpt",      new[] { ".pptx", ".pptm", ".ppsx" },  Section.Document),
        new Group("g9",  "LaunchGroupOdp",      new[] { ".odp" },                     Section.Document),
        new Group("g4",  "LaunchGroupPdf",      new[] { ".pdf" },                     Section.Document),
        new Group("g5",  "LaunchGroupText",     new[] { ".txt", ".csv", ".log" },     Section.Text),
        new Group("g6",  "LaunchGroupMarkdown", new[] { ".md" },                      Section.Text),
    };

    /// <summary>
    /// Any Section other than Spreadsheet and Document falls to the text tab key.
    /// </summary>
    public static string SectionLabelKey(Section section) => section switch
    {
        Section.Spreadsheet => "TabTable",
        Section.Document => "TabDocument",
        _ => "TabText",
    };

    /// <summary>
    /// True only for the three OpenDocument ids g7, g8 and g9, compared case-sensitively.
    /// </summary>
    public static bool IsOpenDocument(string groupId) =>
        groupId == Ods || groupId == Odt || groupId == Odp;

    /// <summary>spreadsheet グループの項目。拡張子で三択。</summary>
    public static string TableGroupFor(string filePath) =>
        Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".ods" => Ods,
            ".csv" => Csv,
            _ => Table,
        };

    /// <summary>document グループの項目。OpenDocument は拡張子で分岐、OOXML と PDF は1対1、未対応は null。</summary>
    public static string? DocGroupFor(string ext) => ext.ToLowerInvariant() switch
    {
        ".docx" or ".docm" => Word,
        ".odt" => Odt,
        ".pptx" or ".pptm" or ".ppsx" => Ppt,
        ".odp" => Odp,
        ".pdf" => Pdf,
        _ => null,
    };

    /// <summary>text グループの項目。.md/.markdown は Markdown（g6）、それ以外はプレーン（g5）。</summary>
    public static string TextGroupFor(string filePath)
    {
        // ToLowerInvariant makes the test case-insensitive. For example, notes.MD and
        // notes.markdown both give g6, and a path with no extension gives an empty string and so
        // g5.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext == ".md" || ext == ".markdown" ? LaunchGroups.Markdown : LaunchGroups.Text;
    }
}
