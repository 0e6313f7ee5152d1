/*
 * List operations for retrying locked files: picking deduplicated targets, rebuilding the locked
 * list after a retry, and dropping earlier results of retried files. All three compare paths with
 * one case-insensitive ordinal comparer, so A.txt and a.txt count as the same file.
 */
namespace Sylavo.Core;

/// <summary>
/// 他アプリが開いていてロックされていたファイルを、再試行して採り直すための純粋ロジック
/// （UI に依存しないため単独でテストできる）。
/// </summary>
public static class LockedFileRetry
{
    /// <summary>
    /// 再試行対象を選ぶ（null/空白はスキップ・パスの重複を排除・元の順序を維持）。
    /// </summary>
    public static List<string> SelectTargets(IEnumerable<string> lockedFiles)
    {
        // The first spelling of a path is the one kept; later case variants are dropped.
        var seen = new HashSet<string>(PathComparer);
        var targets = new List<string>();
        foreach (var item in lockedFiles)
        {
            if (!string.IsNullOrWhiteSpace(item) && seen.Add(item))
            {
                targets.Add(item);
            }
        }
        return targets;
    }

    /// <summary>
    /// 再試行後のロック一覧を作る。再試行して読めたファイルを外し、まだロックされているファイルを残す。
    /// </summary>
    public static List<string> MergeLocked(
        IEnumerable<string> before,
        IEnumerable<string> retried,
        IEnumerable<string> stillLocked)
    {
        var retriedSet = new HashSet<string>(retried, PathComparer);
        var stillSet = new HashSet<string>(stillLocked, PathComparer);
        var merged = new List<string>();
        var seen = new HashSet<string>(PathComparer);
        // 再試行して読めたものだけを外し、それ以外は元の順序で残す。
        foreach (var item in before)
        {
            // An entry is dropped only if it was retried and is not reported locked again. For
            // example, before [A, B, C], retried [A, B] and still locked [b] give [B, C], because
            // b matches B and is not appended a second time.
            if (retriedSet.Contains(item) && !stillSet.Contains(item))
            {
                continue;
            }
            if (seen.Add(item))
            {
                merged.Add(item);
            }
        }
        // まだロックされているものを追加する。
        foreach (var item in stillSet)
        {
            if (seen.Add(item))
            {
                merged.Add(item);
            }
        }
        return merged;
    }

    /// <summary>
    /// 対象ファイルの結果を一覧から取り除き、取り除いた件数を返す（再試行で結果が重複しないように）。
    /// </summary>
    public static int RemoveResultsOf<T>(List<T> results, Func<T, string> filePathOf, IEnumerable<string> targets)
    {
        var targetSet = new HashSet<string>(targets, PathComparer);
        if (targetSet.Count == 0 || results.Count == 0)
        {
            return 0;
        }

        // filePathOf is called once per result, and the count comes from RemoveAll.
        return results.RemoveAll(r => targetSet.Contains(filePathOf(r)));
    }

    /// <summary>パスの同一性判定（大文字小文字を区別しない）。</summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;
}
