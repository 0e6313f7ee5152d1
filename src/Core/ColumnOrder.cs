/*
 * Keeps the default column order for each result-grid key and rebuilds a saved order so that it
 * holds each known column exactly once. Normalize first keeps known, first-seen names in their
 * saved order. It then inserts each missing default column just after the nearest earlier default
 * column already in the result. IsDefault compares that normalized result with the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylavo.Core;

/// <summary>
/// 結果グリッドの列の並びと、保存された値を安全な並びにする正規化を集めた静的クラス。
///
/// 保存した値は古い版・編集されたファイルに由来しうるため、そこから並びに直すときは必ず
/// 正規化を通す。知らない列は捨て、漏れた既知の列は直前の既知列の直後へ差し込む。
/// </summary>
public static class ColumnOrder
{
    /// <summary>
    /// Keys use ordinal comparison. Default hands out clones, so callers may change the returned
    /// array without affecting these defaults.
    /// </summary>
    private static readonly Dictionary<string, string[]> Defaults = new(StringComparer.Ordinal)
    {
        ["table"] = new[] { "Folder", "FileName", "Ext", "Created", "Modified", "Sheet", "Cell", "Category", "Type", "ValueRaw", "ValueFmt" },
        ["text"]  = new[] { "TFolder", "TFile", "TExt", "TCreated", "TModified", "TLine", "TCol", "TText" },
        ["doc"]   = new[] { "DFolder", "DFile", "DExt", "DCreated", "DModified", "DPage", "DLoc", "DText" },
        ["scan"]  = new[] { "SFolder", "SFile", "SCreated", "SModified", "SHits", "SKind", "SNote" },
        ["name"]  = new[] { "NFolder", "NName", "NKind", "NExt", "NCreated", "NModified" },
        ["all"]   = new[] { "AFolder", "AFile", "AExt", "ACreated", "AModified", "APlace", "ACategory", "AContent" },
        ["image"] = new[] { "IFolder", "IFile", "IExt", "ICreated", "IModified", "IText" },
    };

    /// <summary>既知のグリッドキーか</summary>
    public static bool IsKnownGrid(string gridKey) => gridKey != null && Defaults.ContainsKey(gridKey);

    /// <summary>既定の並びの複製。知らないグリッドキーは例外にする</summary>
    public static string[] Default(string gridKey)
        => Defaults.TryGetValue(gridKey, out var d)
            ? (string[])d.Clone()
            : throw new ArgumentOutOfRangeException(nameof(gridKey), gridKey, "unknown grid key");

    /// <summary>
    /// 保存された並びを有効な並びにする。重複・既知でない列名を捨て、漏れた既知の列を直前の
    /// 既知列（処理済みの並び内）の直後の位置に戻す（直前のものがなければ先頭）。
    /// </summary>
    public static string[] Normalize(string gridKey, IEnumerable<string>? saved)
    {
        // An unknown grid key throws here, before saved is read, so Normalize and IsDefault both
        // throw for it.
        var defaults = Default(gridKey);
        if (saved is null) return defaults;

        var result = new List<string>(defaults.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in saved)
        {
            if (name is not null
                && Array.IndexOf(defaults, name) >= 0
                && seen.Add(name))
                result.Add(name);
        }
        // Example: with defaults [A,B,C,D] and saved [C,X,A,A], the first pass gives [C,A]. B is
        // then inserted after A, giving [C,A,B], and D is inserted after C, giving [C,D,A,B].
        for (var i = 0; i < defaults.Length; i++)
        {
            if (seen.Contains(defaults[i])) continue;
            // If no earlier default column is in the result, the missing column goes to the front.
            var insertAt = 0;
            for (var j = i - 1; j >= 0; j--)
            {
                var at = result.IndexOf(defaults[j]);
                if (at >= 0) { insertAt = at + 1; break; }
            }
            result.Insert(insertAt, defaults[i]);
            seen.Add(defaults[i]);
        }
        return result.ToArray();
    }

    /// <summary>
    /// A saved order that contains unknown or duplicate names still counts as default if cleaning
    /// it yields the default order.
    /// </summary>
    public static bool IsDefault(string gridKey, IEnumerable<string> order)
        => Normalize(gridKey, order).SequenceEqual(Defaults[gridKey], StringComparer.Ordinal);
}
