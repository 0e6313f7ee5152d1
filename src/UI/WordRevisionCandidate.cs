/*
 * Links a hit row to a loaded Word revision by index, with the match's offset and length inside
 * that revision's text.
 */
namespace Sylavo.UI;

// 探知行のうち、Wordに読み込んでいる追跡changeと結びつくもの。
internal readonly record struct WordRevisionCandidate(int Index, int Offset, int Length)
{
    // Index < 0 は結びつく追跡changeが無い。
    internal bool HasRevision => Index >= 0;
    internal bool HasCharacters => HasRevision && Offset >= 0 && Length > 0;

    internal static readonly WordRevisionCandidate None = new(-1, -1, 0);
}
