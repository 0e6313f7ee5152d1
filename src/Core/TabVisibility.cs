namespace Sylavo.Core;

/// <summary>
/// Pure visibility helpers for the results tabs (<see cref="TabOrder.Default"/> slots).
/// "scan", "all" and "image" are not per-kind tabs. No WinForms dependency, so it is
/// unit-testable.
/// </summary>
public static class TabVisibility
{
    /// <summary>Every tab key, in <see cref="TabOrder.Default"/>'s order (nothing hidden).</summary>
    public static IReadOnlyList<string> AllKeys => TabOrder.Default;

    /// True if <paramref name="key"/> is one of the per-kind tabs — the default slots
    /// other than "scan", "all" and "image".
    public static bool IsKindTab(string key)
        => key != TabOrder.Scan && key != TabOrder.All && key != TabOrder.Image
           && Array.IndexOf(TabOrder.Default, key) >= 0;

    /// <summary>
    /// Normalizes a raw hidden-list: only known keys, in <see cref="TabOrder.Default"/>'s
    /// order; unknown keys and duplicates are dropped. If every per-kind tab is hidden, the
    /// first one is shown again. <c>null</c> yields an empty result.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? hidden)
    {
        if (hidden is null)
            return [];

        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var k in hidden)
            if (k is not null && Array.IndexOf(TabOrder.Default, k) >= 0)
                set.Add(k);

        // The per-kind tabs, in Default order: table, doc, text, name.
        var kinds = TabOrder.Default.Where(IsKindTab).ToArray();
        // Hiding every per-kind tab is not kept: the first one, "table", is shown again.
        if (kinds.Length > 0 && kinds.All(set.Contains))
            set.Remove(kinds[0]);

        // The result follows Default's order, whatever order the input had.
        return TabOrder.Default.Where(set.Contains).ToArray();
    }

    /// <summary>
    /// True if hiding <paramref name="key"/> from the currently visible
    /// <paramref name="visibleKeys"/> leaves at least one visible tab, and — for a per-kind
    /// tab — at least one <i>other</i> per-kind tab still visible.
    /// </summary>
    public static bool CanHide(IReadOnlyList<string> visibleKeys, string key)
    {
        // A tab that is not visible, or the only visible one, cannot be hidden.
        if (!visibleKeys.Contains(key) || visibleKeys.Count <= 1)
            return false;
        // Tabs that are not per-kind can be hidden whenever another tab stays visible.
        return !IsKindTab(key) || visibleKeys.Any(k => k != key && IsKindTab(k));
    }
}
