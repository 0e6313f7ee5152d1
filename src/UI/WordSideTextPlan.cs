/*
 * Chooses how to jump to a hit row's side text. A bookmark name is used first, then the trimmed
 * line text as a content control title, then the paragraph itself. Rows that are not side text get
 * None, which allows the normal body search.
 */
using Sylavo.Core.Models;

namespace Sylavo.UI;

// サイドテキストへ飛ばす方法
internal enum WordSideTextTarget
{
    None,          // サイドテキストではない
    Bookmark,      // ブックマーク名で探す
    ContentControl, // コンテンツ コントロールを見出し文字で探す
    Paragraph,     // 段落へ飛ばす
}

// 探知行へ飛ばすとき、サイドテキストをどこから探すか。
internal readonly record struct WordSideTextPlan(WordSideTextTarget Target, string Name)
{
    internal static readonly WordSideTextPlan None = new(WordSideTextTarget.None, "");

    // サイドテキストでなければ本文を探す。
    internal bool AllowBodyFind => Target == WordSideTextTarget.None;

    // サイドテキストで見つからないときは段落へ飛ばす。
    internal bool FallsBackToParagraph => Target != WordSideTextTarget.None;

    /// <summary>
    /// A bookmark name that trims to empty leaves HasName false, while FallsBackToParagraph stays
    /// true.
    /// </summary>
    internal bool HasName => (Target is WordSideTextTarget.Bookmark or WordSideTextTarget.ContentControl)
                             && Name.Length > 0;
}

// 探知行からサイドテキストへ飛ばす方法を選ぶ。
internal static class WordSideTextJump
{
    internal static WordSideTextPlan Plan(MatchSpot spot)
    {
        if (!spot.IsParagraphSideText) return WordSideTextPlan.None;
        if (spot.HasBookmarkName) return new(WordSideTextTarget.Bookmark, spot.BookmarkName.Trim());

        string name = spot.LineText.Trim();
        return name.Length > 0
            ? new(WordSideTextTarget.ContentControl, name)
            // 見出し文字がなければ段落へ飛ばす。
            : new(WordSideTextTarget.Paragraph, string.Empty);
    }
}
