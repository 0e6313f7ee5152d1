/*
 * Matches a hit row to one of the revisions read from Word. Candidates keeps the revisions of the
 * row's type whose text contains the match, Choose picks one by paragraph start, and OffsetOf
 * places the match inside its text. Kinds with no revision type and empty matches yield no
 * candidates, and Choose then returns None.
 */
namespace Sylavo.UI;

using Sylavo.Core.Models;

// 探知行の追跡changeを、読み込めたRevisionsのどれへ結びつけるかの計算。
// CLR側だけで済ませるため、COM境界へ触れない。
internal static class WordRevisionJump
{
    internal const int NoIndex = -1;  // WordRevisionCandidate.None.Index
    internal const int NoOffset = -1; // WordRevisionCandidate.None.Offset
    internal const int NoRevisionType = 0; // 検索種別から追跡changeの型への対応が無い(通常の検索)

    internal const int NoParagraphStart = -1; // 段落に属さない

    // 削除・移動元の追跡changeだけが全マークアップ表示を要する。
    internal static bool NeedsAllMarkup(WordRevisionKind kind)
    {
        return kind == WordRevisionKind.Deleted || kind == WordRevisionKind.MovedFrom;
    }

    // WdRevisionType の値。
    private const int WdRevisionInsert = 1;
    private const int WdRevisionDelete = 2;
    private const int WdRevisionMovedFrom = 14;
    private const int WdRevisionMovedTo = 15;

    // 追跡changeを持たないKindはNoRevisionType。
    internal static int RevisionTypeOf(WordRevisionKind kind) => kind switch
    {
        WordRevisionKind.Inserted => WdRevisionInsert,
        WordRevisionKind.Deleted => WdRevisionDelete,
        WordRevisionKind.MovedFrom => WdRevisionMovedFrom,
        WordRevisionKind.MovedTo => WdRevisionMovedTo,
        _ => NoRevisionType,
    };

    // 探知行と同じ型の追跡changeを部分文字列で絞る。
    internal static List<WordRevisionCandidate> Candidates(
        IReadOnlyList<WordRevisionEntry> revisions, MatchSpot spot)
    {
        var result = new List<WordRevisionCandidate>();
        int type = RevisionTypeOf(spot.RevisionKind);
        string matched = spot.MatchedText;
        if (type == NoRevisionType || matched.Length == 0) return result;

        for (int i = 0; i < revisions.Count; i++)
        {
            if (revisions[i].Type != type) continue;
            // Line breaks stored as CR or vertical tab are compared as "\n".
            string text = Normalize(revisions[i].Text);
            if (!text.Contains(matched, StringComparison.Ordinal)) continue;
            // The offset can be NoOffset, which leaves HasCharacters false while HasRevision stays
            // true.
            result.Add(new WordRevisionCandidate(i, OffsetOf(text, spot), matched.Length));
        }
        return result;
    }

    // 段落の開始位置が一致する候補に当て、なければ先頭へ戻す。
    internal static WordRevisionCandidate Choose(
        IReadOnlyList<WordRevisionCandidate> candidates, IReadOnlyList<int>? paragraphStarts, int paragraphStart)
    {
        if (candidates.Count == 0) return WordRevisionCandidate.None;
        if (paragraphStarts != null && paragraphStart != NoParagraphStart)
        {
            // paragraphStarts is read by position alongside candidates, so only as many candidates
            // as it has entries are checked. The first equal start wins.
            for (int k = 0; k < candidates.Count && k < paragraphStarts.Count; k++)
                if (paragraphStarts[k] == paragraphStart) return candidates[k];
        }
        return candidates[0];
    }

    // 追跡changeの文字列内での一致位置。
    // まず探知側が持つ位置を使い、取れなければ行内で何番目の出現かで数える。
    internal static int OffsetOf(string rangeText, MatchSpot spot)
    {
        string matched = spot.MatchedText;
        if (rangeText.Length == 0 || matched.Length == 0) return NoOffset;

        // The position the hit row itself reports is used whenever it is non-negative.
        int ownOffset = spot.OffsetIn(rangeText);
        if (ownOffset >= 0) return ownOffset;

        int first = rangeText.IndexOf(matched, StringComparison.Ordinal);
        if (first < 0) return NoOffset;

        // An occurrence of 0 counts as the first. For "abab" with match "ab" and occurrence 2, the
        // search starts at 0, finds the next match from 2 and returns 2. If fewer occurrences
        // exist, the first position is returned.
        int ordinal = spot.OccurrenceInLine == 0 ? 1 : spot.OccurrenceInLine;
        int at = first;
        for (int k = 2; k <= ordinal; k++)
        {
            int next = rangeText.IndexOf(matched, at + matched.Length, StringComparison.Ordinal);
            if (next < 0) return first;
            at = next;
        }
        return at;
    }

    internal static string Normalize(string? text)
        => string.IsNullOrEmpty(text) ? string.Empty : text.Replace('\r', '\n').Replace('\u000B', '\n');
}
