namespace Sylavo.UI;

/// <summary>
/// Multi-key sort state of one result grid: a direction per column and the order in which the
/// keys were chosen. The first key in <see cref="Order"/> decides first.
/// </summary>
internal sealed class SortState
{
    private readonly SortOrder[] _dirs;
    private readonly List<int> _order = [];

    public SortState(int columnCount) => _dirs = new SortOrder[columnCount];

    /// <summary>Number of active sort keys.</summary>
    public int Count => _order.Count;

    /// <summary>Column indexes of the active keys, first chosen first.</summary>
    public IReadOnlyList<int> Order => _order;

    public SortOrder DirFor(int column) => _dirs[column];

    public bool IsDescending(int column) => _dirs[column] == SortOrder.Descending;

    /// <summary>1-based position of the column among the keys, or 0 when it does not sort.</summary>
    public int PriorityFor(int column) => _order.IndexOf(column) + 1;

    /// <summary>
    /// None drops the column's key; a direction adds it as the last key, or changes the direction
    /// of a key already there without moving it.
    /// </summary>
    public void Set(int column, SortOrder dir)
    {
        _dirs[column] = dir;
        if (dir == SortOrder.None)
            _order.Remove(column);
        else if (!_order.Contains(column))
            _order.Add(column);
    }

    public void Clear()
    {
        Array.Clear(_dirs, 0, _dirs.Length);
        _order.Clear();
    }
}
