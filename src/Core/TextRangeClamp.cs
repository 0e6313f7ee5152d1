namespace Sylavo.Core;

/// <summary>
/// Clamp a user-entered, inclusive text-range (start line + length line) against a
/// file's real total line count, so every caller agrees about which lines a given
/// start/length means:
/// Start is clamped into [1, max(Total, 1)] — never above the last real line, and
/// never below line 1 itself (even when Total is 0, an empty file, Start clamps to 1
/// rather than going negative — callers then rely on *Count* being 0 to trim
/// nothing); Count is the requested length, clamped into [0, Total - Start + 1], where
/// Total - Start + 1 is the real number of lines from Start through the file's end
/// (0 when Start itself is past the end).
/// </summary>
internal static class TextRangeClamp
{
    internal static (int Start, int Count) Clamp(int start, int length, int total)
    {
        // A negative total is handled as an empty file.
        if (total < 0) total = 0; // defensive: a caller-side mistake, never the normal path
        // Total 10, start 15, length 5 gives start 10, available 1, count 1. Total 0, start 3
        // gives start 1, count 0.
        var safeStart = Math.Clamp(start, 1, Math.Max(total, 1));
        var available = Math.Max(total - safeStart + 1, 0);
        // available is never negative, so Math.Clamp always gets min <= max; a negative length
        // becomes 0.
        var safeLength = Math.Clamp(length, 0, available);
        return (safeStart, safeLength);
    }
}
