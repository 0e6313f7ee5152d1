using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// WORD 모드 대비 — 라인/위치 매칭된 단어 1개를 빨강+볼드로 강조.
/// 단어를 못 찾을 때(WORD 원문이 없는 등) 단락 빨강으로 폴백.
/// </summary>
internal static partial class WordNavigator
{
    /// <summary>
    /// 숨김(히든) 텍스트 전용 선택.
    /// 1) 단락 범위 시작으로 캐럿을 옮기고 줄 텍스트를 찾아, 선택이 단락 범위 안이면 그 위치를 기준으로 선택.
    /// 2) 위치 정보가 있으면 찾은 위치부터 위치 매칭 → 찾은 구간 기준 n번째 매칭 순으로 시도.
    /// 3) 그래도 못 잡으면 단락 범위 기준 n번째 매칭으로 폴백.
    /// </summary>
    private static bool TrySelectHiddenText(dynamic app, dynamic doc, MatchSpot spot)
    {
        // Any failure reading the selection aborts the whole attempt, because every later step
        // moves or reads that selection.
        dynamic sel;
        try
        {
            sel = app.Selection;
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.TrySelectHiddenText/Selection", ex);
            return false;
        }

        (int, int) scope = ParagraphScopeOf(doc, spot);
        int scopeStart = scope.Item1;
        int scopeEnd = scope.Item2;
        string word = WordFindText.Sanitize(Truncate(spot.LineText));
        // The line search only counts when the caret starts at the paragraph scope and the found
        // selection stays within its end.
        if (word.Length > 0
            && MoveCaretTo(doc, sel, scopeStart)
            && SelectionFind(sel, word)
            && WithinLimit(sel, scopeEnd))
        {
            (int, int) found = RangeOf(sel);
            int foundStart = found.Item1;
            int foundEnd = found.Item2;
            // A found range of -1 means its bounds could not be read, so nothing is selected.
            if (foundStart == -1) return false;
            // Without position data, the found line stays selected as the match.
            if (!spot.HasPosition) return true;
            if (TrySelectAtFrom(doc, foundStart, spot)) return true;
            if (TrySelectNthFrom(doc, sel, spot, foundStart, foundEnd)) return true;
        }

        // 단락 범위 기준 n번째 매칭으로 폴백
        return TrySelectNthFrom(doc, sel, spot, scopeStart, scopeEnd);
    }
}
