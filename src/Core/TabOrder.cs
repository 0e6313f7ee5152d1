namespace Sylavo.Core;

/// <summary>
/// Pure helpers for the main-form results tabs: the default order and migration of an
/// older saved order. No WinForms dependency, so it is unit-testable.
/// </summary>
public static class TabOrder
{
    /// <summary>
    /// Normalize accepts only an exact permutation of these seven keys, so adding a key here needs
    /// one more migration step below.
    /// </summary>
    public static readonly string[] Default = ["all", "table", "doc", "text", "image", "name", "scan"];

    public const string All = "all";
    public const string Table = "table";
    public const string Doc = "doc";
    public const string Text = "text";
    public const string Image = "image";
    public const string Name = "name";
    public const string Scan = "scan";

    /// Earlier saved tab orders, oldest first:
    ///   V4 {table,doc,text,scan}            → "name" goes right before "scan"
    ///   V5 {table,doc,text,name,scan}       → "all" in front
    ///   V6 {all,table,doc,text,name,scan}   → "image" goes right after "text"
    /// <see cref="IsValid"/> refuses duplicates and unknown keys so any other shape falls
    /// through to the default.
    private static readonly string[] V4 = ["table", "doc", "text", "scan"];
    private static readonly string[] V5 = ["table", "doc", "text", "name", "scan"];
    private static readonly string[] V6 = ["all", "table", "doc", "text", "name", "scan"];

    /// Maps a saved tab-order list to a current, valid order. <c>null</c>, empty and
    /// unknown shapes yield the default.
    public static string[] Normalize(IEnumerable<string>? keys)
    {
        if (keys is null)
            return (string[])Default.Clone();

        var list = keys.ToList();
        // The steps run in sequence, each feeding the next: V4 {table,doc,text,scan} gains "name",
        // then matches V5 and gains "all", then matches V6 and gains "image", ending as a full
        // seven-key order.
        if (list.Count == V4.Length && IsValid(list, V4))
            list.Insert(list.IndexOf(Scan), Name);
        if (list.Count == V5.Length && IsValid(list, V5))
            list.Insert(0, All); // was always visible before the "All" tab existed
        if (list.Count == V6.Length && IsValid(list, V6))
            list.Insert(list.IndexOf(Text) + 1, Image);
        // IsValid only checks membership and uniqueness, so the length test is what rejects a
        // subset of the keys.
        if (list.Count != Default.Length || !IsValid(list, Default))
            return (string[])Default.Clone();
        // Return a fresh array, like every other Normalize return.
        return list.Select(k => k).ToArray();
    }

    /// Exact permutation check: <paramref name="list"/> contains only keys of
    /// <paramref name="allowed"/>, each at most once.
    private static bool IsValid(List<string> list, string[] allowed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var k in list)
        {
            if (k is null || Array.IndexOf(allowed, k) < 0 || !seen.Add(k))
                return false;
        }
        return true;
    }

    /// True when a saved value normalizes to the default order.
    public static bool IsDefault(IEnumerable<string>? keys)
        => Normalize(keys).SequenceEqual(Default, StringComparer.Ordinal);

    /// <summary>
    /// Reorders <paramref name="saved"/>'s slots so the slots holding the keys listed in
    /// <paramref name="visibleInOrder"/> take those keys in <paramref name="visibleInOrder"/>'s
    /// own order, leaving every other key exactly where it was. Keys of
    /// <paramref name="visibleInOrder"/> outside <see cref="Default"/> and duplicates are ignored.
    /// </summary>
    public static string[] MergeVisible(IEnumerable<string> saved, IEnumerable<string> visibleInOrder)
    {
        // A null or unrecognised saved order starts from the default.
        var stored = Normalize(saved);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        foreach (var k in visibleInOrder ?? Array.Empty<string>())
            if (k is not null && Array.IndexOf(Default, k) >= 0 && seen.Add(k))
                queue.Enqueue(k);
        // stored is a full permutation of Default and seen holds only Default keys, so the queue
        // has exactly one key per matched slot and never runs dry. With visible {doc,table}, the
        // "table" slot gets "doc" and the "doc" slot gets "table".
        return stored.Select(k => seen.Contains(k) ? queue.Dequeue() : k).ToArray();
    }
}
