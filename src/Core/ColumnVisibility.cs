/*
 * Cleans a saved set of hidden column names for one grid. The result keeps only known names, lists
 * them in default column order and never hides every column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylavo.Core;

/// <summary>
/// 結果グリッドの列を隠している集合と、保存された値を安全な集合にする正規化を集めた静的クラス。
///
/// 保存した値は古い版・編集されたファイルに由来しうるため、そこから読むときは必ず正規化を通す
/// （ColumnOrder.Normalize と同じ規律 — 表示が空になってはならない）。
/// </summary>
public static class ColumnVisibility
{
    /// <summary>
    /// 保存された値を安全な列名の一覧にする。既知でない名・重複を捨て、
    /// 全部の列を隠そうとしたら先頭の列を表示に戻す。結果は既定の並び順。
    /// </summary>
    public static IReadOnlyList<string> Normalize(string gridKey, IEnumerable<string>? hidden)
    {
        var defaults = ColumnOrder.Default(gridKey);
        // Null means nothing is hidden. The key is still checked first, so an unknown grid throws
        // even when hidden is null.
        if (hidden is null) return Array.Empty<string>();

        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in hidden)
        {
            if (name is not null && Array.IndexOf(defaults, name) >= 0)
                set.Add(name);
        }
        // The set can never be larger than defaults, so this triggers only when every column is
        // hidden. For example, if all six columns are hidden, the first column is shown again and
        // five stay hidden.
        if (set.Count >= defaults.Length)
            set.Remove(defaults[0]);
        return defaults.Where(set.Contains).ToArray();
    }

    /// <summary>
    /// さらに 1 列隠せるか。見えている列は 1 列以上残す。
    /// </summary>
    public static bool CanHide(int visibleCount) => visibleCount > 1;

    /// <summary>保存された値を正規化しても残る列がない — 隠す列なしの状態</summary>
    public static bool IsNoneHidden(string gridKey, IEnumerable<string>? hidden)
        => Normalize(gridKey, hidden).Count == 0;
}
