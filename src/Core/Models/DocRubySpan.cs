namespace Sylavo.Core.Models;

/// <summary>본문 안의 윗주 하나 — <paramref name="Offset"/>째 글자부터 <paramref name="Length"/>글자짜리 덩어리의
/// 읽기=<paramref name="Reading"/>. 본문이 잘리면 이 목록도 <see cref="Slice"/>로 옮겨 둔다</summary>
public readonly record struct DocRubySpan(int Offset, int Length, string Reading)
{
    public int End => Offset + Length;

    /// <summary><paramref name="start"/>부터 <paramref name="length"/>자 구간 안에 완전히 들어가는 윗주만 골라
    /// <see cref="Offset"/>을 그 구간 기준으로 옮긴다. 걸리는 윗주가 하나도 없으면 null</summary>
    public static IReadOnlyList<DocRubySpan>? Slice(IReadOnlyList<DocRubySpan>? spans, int start, int length)
    {
        if (spans is null || spans.Count == 0 || length <= 0) return null;
        List<DocRubySpan>? kept = null;
        var end = start + length;
        foreach (var s in spans)
            if (s.Offset >= start && s.End <= end)
                (kept ??= []).Add(s with { Offset = s.Offset - start });
        return kept;
    }

    /// <summary><paramref name="start"/>부터 <paramref name="length"/>자 구간과 겹치는 윗주를 옮기지 않고 그대로
    /// 돌려준다. 겹치는 윗주가 없으면 null</summary>
    public static IReadOnlyList<DocRubySpan>? Overlapping(IReadOnlyList<DocRubySpan>? spans, int start, int length)
    {
        if (spans is null || spans.Count == 0 || length <= 0 || start < 0) return null;
        List<DocRubySpan>? kept = null;
        var end = start + length;
        foreach (var s in spans)
            if (s.Offset < end && s.End > start)
                (kept ??= []).Add(s);
        return kept;
    }
}
