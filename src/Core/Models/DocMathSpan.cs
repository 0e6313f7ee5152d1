namespace Sylavo.Core.Models;

/// <summary>본문 글자 구간 하나가 어느 수식 조각에 해당하는지 — 글자 <see cref="Start"/>부터
/// <see cref="Length"/>자가 <see cref="MathIndex"/> 번째 수식 조각이다</summary>
/// <param name="Start">본문에서 수식이 차지하는 범위의 첫 글자 위치(0 기준)</param>
/// <param name="Length">그 수식의 글자 수</param>
/// <param name="MathIndex">수식 조각 목록 안 순번(0 기준)</param>
public readonly record struct DocMathSpan(int Start, int Length, int MathIndex)
{
    public int End => Start + Length;
    public const int NoMath = -1;

    /// <summary><paramref name="start"/>부터 <paramref name="length"/>자가 완전히 들어가는 수식과 그 안의 위치를 구한다.
    /// 없으면 (<see cref="NoMath"/>, 0)</summary>
    public static (int MathIndex, int OffsetInMath) Locate(IReadOnlyList<DocMathSpan>? spans, int start, int length)
    {
        // A negative start or a non-positive length never lies inside a formula.
        if (spans is null || length <= 0 || start < 0) return (NoMath, 0);
        foreach (var s in spans)
            if (start >= s.Start && start + length <= s.End)
                return (s.MathIndex, start - s.Start);
        return (NoMath, 0);
    }

    /// <summary><paramref name="start"/>부터 <paramref name="length"/>자 구간에 걸리는 수식 구간을 그 구간 기준으로
    /// 잘라 옮긴다. 걸리지 않으면 <c>null</c></summary>
    public static IReadOnlyList<DocMathSpan>? Slice(IReadOnlyList<DocMathSpan>? spans, int start, int length)
    {
        // Returns null rather than an empty list when nothing overlaps, so callers test for null.
        if (spans is null || spans.Count == 0 || length <= 0) return null;
        List<DocMathSpan>? kept = null;
        var end = start + length;
        foreach (var s in spans)
        {
            var cutBegin = Math.Max(s.Start, start);
            var cutEnd = Math.Min(s.End, end);
            // Partial overlaps are clipped. Span (10, 5) sliced at start 12, length 10 becomes (0,
            // 3) with the same MathIndex.
            if (cutEnd > cutBegin) (kept ??= []).Add(new DocMathSpan(cutBegin - start, cutEnd - cutBegin, s.MathIndex));
        }
        return kept;
    }
}
