using System.Collections.Generic;

namespace Sylavo.Core;

/// <summary>
/// 結果グリッドの列をドラッグで動かすときの受け入れ位置の計算だけを集めた静的クラス。
///
/// 描画や DataGridView への依存を持たず、入力は「表示順の左から並べた各列の
/// (左端 X, 幅)」と「カーソルの X」。
/// </summary>
public static class ColumnDrag
{
    /// <summary>
    /// カーソル X から、挿入スロット番号（0..列数）を返す。
    ///
    /// 表示順の各列に、下げる前に挿入線を引くスロットがあり、左から右へスロット 0..列数ある。
    /// 列 i の中点より左なら i、どれより右なら列数。
    /// </summary>
    public static int InsertSlotAt(IReadOnlyList<(int Left, int Width)> rectsInDisplayOrder, int x)
    {
        for (var i = 0; i < rectsInDisplayOrder.Count; i++)
        {
            var (left, width) = rectsInDisplayOrder[i];
            // The midpoint uses integer division. For example, with left 100 and width 51, any x
            // below 125 gives slot i.
            if (x < left + width / 2)
                return i;
        }
        return rectsInDisplayOrder.Count;
    }

    /// <summary>
    /// 列を oldPos からスロット slot へ下げたときの、新しい表示位置。
    /// 下げない（意味がない）なら null。
    ///
    /// 列を引き抜くと、右側に挿入したとき（slot &gt; oldPos）は挿入線と
    /// ぶつかって前側へ詰まる。引いた分を直して、挿入線が実際に立つ位置にそろえる。
    /// </summary>
    public static int? NewDisplayPosition(int oldPos, int slot)
    {
        if (oldPos < 0 || slot < 0) return null;
        // Pulling the column out moves every later slot one place to the left. Dropping column 1
        // at slot 3 gives position 2, while slot 1 or slot 2 both leave it at 1 and return null.
        var newPos = slot > oldPos ? slot - 1 : slot;
        return newPos == oldPos ? null : newPos;
    }
}
