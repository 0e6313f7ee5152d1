/*
 * Builds the ordered list of exported column keys and maps ordered key lists back to their source
 * positions. Order filters by the export set, sorts by the declared order and drops repeated keys.
 * Permutation requires equal counts and then relies on SubsetPermutation, which finds each key by
 * ordinal linear search.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylavo.Core;

/// <summary>
/// 出力列の並び順を決める純粋関数群。キーの比較は常に序数比較で行う。
/// </summary>
public static class ExportColumnOrder
{
    /// <summary>
    /// 出力対象のキーだけを宣言順に並べ、重複を除いて返す。
    /// </summary>
    public static string[] Order(
        IEnumerable<(string Ext, string Key, int Order)> columns,
        ISet<string> exportKeys)
    {
        // OrderBy is stable and Distinct keeps the first occurrence, e.g. (a,2),(b,1),(a,0) sorts
        // to a,b,a and returns [a,b].
        return columns
            .Where(c => exportKeys.Contains(c.Key))
            .OrderBy(c => c.Order)
            .Select(c => c.Key)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// <paramref name="orderedKeys"/> が <paramref name="sourceKeys"/> の並べ替えなら、
    /// 各位置に対応する元の添字を返す。件数が違う・対応しない場合は null。
    /// </summary>
    public static int[]? Permutation(IReadOnlyList<string> sourceKeys, IReadOnlyList<string> orderedKeys)
    {
        if (orderedKeys.Count != sourceKeys.Count) return null;
        return SubsetPermutation(sourceKeys, orderedKeys);
    }

    /// <summary>
    /// <paramref name="orderedKeys"/> の各キーが <paramref name="sourceKeys"/> のどこにあるかを返す。
    /// 見つからないキーや重複した対応があれば null。
    /// </summary>
    public static int[]? SubsetPermutation(IReadOnlyList<string> sourceKeys, IReadOnlyList<string> orderedKeys)
    {
        if (orderedKeys.Count > sourceKeys.Count) return null;
        int[] indexes = new int[orderedKeys.Count];
        for (int i = 0; i < orderedKeys.Count; i++)
        {
            int found = -1;
            for (int j = 0; j < sourceKeys.Count; j++)
            {
                if (string.Equals(sourceKeys[j], orderedKeys[i], StringComparison.Ordinal))
                {
                    found = j;
                    break;
                }
            }
            if (found < 0) return null;
            indexes[i] = found;
        }
        // Each search stops at the first match, so a repeated key maps to one index twice and is
        // rejected here, e.g. source [a,b] with ordered [a,a] gives [0,0] and then null.
        if (indexes.Distinct().Count() != indexes.Length) return null;
        return indexes;
    }
}
