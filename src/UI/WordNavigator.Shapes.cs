using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// MatchSpot 하나를 Word로 열어 해당 위치로 이동하고 창을 앞으로 가져오는 창구.
/// </summary>
internal static partial class WordNavigator
{
    /// <summary>
    /// 글상자·다이어그램(SmartArt) 안의 일치 위치를 먼저 선택해 보고, 실패하면 본문에서 찾는다.
    /// </summary>
    private static JumpOutcome TryOpenAtShape(string filePath, MatchSpot spot)
    {
        // A missing Word registration is reported as NotOpened instead of throwing, so callers
        // never see a COM activation error for an absent install.
        var wordType = OfficeProgId.TypeFor("Word.Application");
        if (wordType is null) return JumpOutcome.NotOpened;

        try
        {
            var opened = EnsureOpen(wordType, filePath);
            if (opened is null) return JumpOutcome.NotOpened;
            var (wordApp, document) = opened.Value;

            // Restore runs in the finally below, so the user's find settings come back even when
            // shape selection or the body search throws.
            var findOptions = FindOptions.Capture(wordApp); // 찾기 옵션을 먼저 기억해 두고 끝에 되돌린다
            try
            {
                var needle = Truncate(spot.MatchedText);
                if (needle.Length > 0)
                {
                    bool selected = false;
                    try
                    {
                        if (spot.HasSmartArtNode)
                            selected = TrySelectInSmartArts(document.Shapes, spot) || TrySelectInSmartArts(document.InlineShapes, spot);
                        var lineHint = Truncate(spot.LineText);
                        if (!selected)
                        {
                            // 줄 문구가 일치 문구와 다를 때만 줄로 먼저 찾아 본다
                            selected = lineHint.Length > 0 && lineHint != needle && TrySelectInShapes(document.Shapes, spot, lineHint);
                        }
                        if (!selected)
                        {
                            selected = TrySelectInShapes(document.Shapes, spot, needle);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions here are only logged, leaving selected false so the body
                        // search still runs.
                        AppLog.Debug("WordNavigator.OpenAtText/Shapes", ex); // 글상자 선택이 막혀도 본문 찾기로 넘어감
                    }
                    // An empty needle skips this whole block, so the document still opens and
                    // comes to the front with no selection move.
                    if (!selected)
                    {
                        FindInBody(wordApp, needle);
                    }
                }
            }
            finally
            {
                findOptions.Restore();
            }

            BringToFront(wordApp);
            return new JumpOutcome(true, AppSettingRequest.None);
        }
        catch (Exception ex)
        {
            return FailureOutcome(ex, "WordNavigator.TryOpenAtShape");
        }
    }

    /// <summary>문서를 열어 지정한 댓글 위치로 이동한다.</summary>
    public static JumpOutcome OpenAtComment(string filePath, int commentIndex, string searchText)
    {
        return ComRelease.Run(() => TryOpenAtComment(filePath, commentIndex, searchText));
    }
}
