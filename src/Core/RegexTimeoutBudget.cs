/*
 * Counts regex timeouts, possibly from several threads at once, and throws once the count reaches
 * the limit so the caller abandons the rest of the work.
 */
namespace Sylavo.Core;

/// <summary>
/// 正規表現のタイムアウト回数の上限。照合側はタイムアウトのたびに Hit を呼び、
/// 上限に達したら例外でそのファイル（または検索）の残りを打ち切る。
/// </summary>
public sealed class RegexTimeoutBudget(int maxTimeouts)
{
    private int _count;

    public int Count => Volatile.Read(ref _count);

    /// <summary>タイムアウトを 1 回数える。上限に達したら <see cref="RegexTimeoutBudgetExceededException"/>。</summary>
    public void Hit()
    {
        int count = Interlocked.Increment(ref _count);
        // With a limit of 3, two timeouts pass and the third throws; every later Hit throws again.
        if (count >= maxTimeouts) throw new RegexTimeoutBudgetExceededException(count);
    }
}

public sealed class RegexTimeoutBudgetExceededException(int count)
    : Exception($"Regex timed out {count} times.")
{
    public int Count { get; } = count;
}
