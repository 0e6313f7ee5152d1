/*
 * Selects a matched word inside a Word range by trying strategies in order: an exact offset
 * checked against the matched text, then locating the spot's line and delegating to
 * TrySelectNthInRange, then a literal find of the needle, then the whole range. A strategy that
 * fails or throws (logged at debug level) returns false, so the next one is tried.
 */
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Word の先頭ページへ戻し <c>Find</c> で対象語句までスクロールして選択する。
/// （最後ページ先頭から前後へスクロールすると、末尾付近に同じ語がある場合に
/// 実際とは異なる画面が表示されることがある問題への対策。）
/// </summary>
internal static partial class WordNavigator
{
    /// <summary>対象へ移動し、テキスト編集で持続する選択を試みる（ダイアログでは選択不可の場合あり）。</summary>
    private static bool SelectInRange(dynamic range, MatchSpot spot, string needle)
    {
        // 1) 直接 Start/End（ページ・サンプルで最も安定）
        if (TrySelectAt(range, spot))
            return true;

        // 2) 同一行内の n 番目の語（PDF 座標では MatchIndex が全体の語インデックスにならない場合がある）
        if (TrySelectNthInLine(range, spot))
            return true;

        // An empty needle skips the text search.
        if (needle.Length > 0 && FindAndSelect(range, needle))
            return true;

        try
        {
            // Last resort: select the whole range, so true here does not mean the exact word was
            // found.
            range.Select();
            return true;
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.SelectInRange/Select", ex); }
        return false;
    }

    /// <summary>選択したページ行テキスト内で、記譜位置に一致する語を「同一行内 n 番目」として選ぶ。</summary>
    private static bool TrySelectNthInLine(dynamic range, MatchSpot spot)
    {
        if (!spot.HasPosition)
            return false;

        // The line text is truncated and sanitized before being used as search text; if nothing is
        // left, this strategy cannot apply.
        var line = WordFindText.Sanitize(Truncate(spot.LineText));
        if (line.Length == 0)
            return false;

        try
        {
            // Find runs on a duplicate, so the caller's range stays unchanged; after a successful
            // Execute, the duplicate covers the found line.
            dynamic scan = range.Duplicate;
            dynamic find = scan.Find;
            ConfigureLiteralFind(find, WdFindStop);
            find.Text = line;
            if (!(bool)find.Execute())
                return false;

            return TrySelectNthInRange(scan, spot);
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectNthInLine", ex); }
        return false;
    }

    // ── 位置指定による選択（語サンプル向け） ──────────────────────────────

    private static bool TrySelectAt(dynamic range, MatchSpot spot)
    {
        if (!spot.HasPosition)
            return false;

        try
        {
            string text = range.Text;
            // A negative offset means the spot could not be located in this range's text.
            var offset = spot.OffsetIn(text);
            if (offset < 0)
                return false;

            // The offset is relative to the range, so add range.Start. For example, Start 1000,
            // offset 12 and length 5 give the span 1012 to 1017.
            int start = (int)range.Start + offset;
            dynamic sel = range.Duplicate;
            sel.SetRange(start, start + spot.MatchLength);

            // 取れた語句が一致するか検証（ページ番号等のズレを誤判定しない）
            string got = sel.Text;
            // An ordinal mismatch, for example from offsets shifted by page numbers, sends control
            // to the later strategies.
            if (!string.Equals(got, spot.MatchedText, StringComparison.Ordinal))
                return false;

            sel.Select();
            return true;
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectAt", ex); }
        return false;
    }
}
