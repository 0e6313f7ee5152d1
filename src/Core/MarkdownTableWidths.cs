using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Sylavo.Core;

/// <summary>
/// The column layout of the markdown tables <em>on screen</em>: one entry per table in document
/// order, each carrying its pixel width per column.
/// </summary>
/// <remarks>
/// The entries are exchanged with the WebView as a JSON array of <c>{ i, w }</c> objects:
/// <c>i</c> is the table's index, <c>w</c> its column widths in pixels.
/// </remarks>
public static class MarkdownTableWidths
{
    /// <summary>The narrowest accepted column width, in pixels.</summary>
    public const int MinWidth = 40;
    /// <summary>The widest accepted column width, in pixels.</summary>
    public const int MaxWidth = 10000;
    /// <summary>The most columns accepted for one table.</summary>
    public const int MaxColumns = 200;
    /// <summary>A document showing enough tables to approach it has left the realm of markdown.</summary>
    public const int MaxTables = 1000;

    /// <summary>One table's index and its column widths in pixels.</summary>
    public sealed record Table(int Index, int[] Widths);

    /// <summary>Parse a JSON array of <see cref="Table"/>; null for malformed input, never a throw.</summary>
    /// <remarks>It only parses and bounds: malformed entries are dropped.</remarks>
    public static IReadOnlyList<Table>? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        JsonDocument doc;
        // Only JsonException is caught; every other path below returns null or skips an entry, so
        // malformed input never throws.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return null; }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var tables = new List<Table>();
            var seen = new HashSet<int>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                // At most MaxTables entries are kept; a repeated index keeps its first entry.
                if (tables.Count >= MaxTables) break;

                var table = ParseTable(element);
                // An entry is counted only once ParseTable accepts it, so a rejected entry frees
                // its slot for a later one.
                if (table is not null && seen.Add(table.Index)) tables.Add(table);
            }
            return tables;
        }
    }

    private static Table? ParseTable(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;

        if (!e.TryGetProperty("i", out var ip) || ip.ValueKind != JsonValueKind.Number
            // TryGetInt32 rejects a fractional index rather than moving it.
            || !ip.TryGetInt32(out int index)
            || index < 0 || index >= MaxTables) return null;

        if (!e.TryGetProperty("w", out var wp) || wp.ValueKind != JsonValueKind.Array) return null;
        int n = wp.GetArrayLength();
        // An empty width list is rejected, so every returned table has at least one column.
        if (n < 1 || n > MaxColumns) return null;

        var widths = new int[n];
        int k = 0;
        foreach (var w in wp.EnumerateArray())
        {
            // Anything but a number, or NaN, spoils the whole table.
            if (w.ValueKind != JsonValueKind.Number || !w.TryGetDouble(out double d) || double.IsNaN(d))
                return null;

            // Fractional widths round to whole pixels; out-of-range widths are rejected, not clamped.
            int v = (int)Math.Round(d);
            // Checking the range first keeps the cast from infinite or very large doubles out of
            // the result, since such a value falls outside the range.
            if (v < MinWidth || v > MaxWidth) return null;
            widths[k++] = v;
        }
        return new Table(index, widths);
    }

    /// <summary>
    /// Encode the map as a JSON array of <c>{ i, w }</c> objects.
    /// </summary>
    public static string ToJson(IReadOnlyList<Table>? tables)
    {
        // A null or empty list gives the same output, so a parse that kept nothing and no input
        // look alike to the WebView.
        if (tables is null || tables.Count == 0) return "[]";

        var sb = new StringBuilder("[");
        for (int t = 0; t < tables.Count; t++)
        {
            if (t > 0) sb.Append(',');
            // Written by hand: the whole of it is bounded integers and commas.
            sb.Append("{\"i\":").Append(tables[t].Index.ToString(CultureInfo.InvariantCulture))
              .Append(",\"w\":[");
            sb.Append(string.Join(',', tables[t].Widths.Select(
                v => v.ToString(CultureInfo.InvariantCulture))));
            sb.Append("]}");
        }
        return sb.Append(']').ToString();
    }
}
