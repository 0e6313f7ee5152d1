using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.UI;

namespace Crimdio.Tests;

public class ResultLayoutTests
{
    // D3: sort keys combine in the order they were chosen; the header shows that priority.
    [Fact]
    public void SortKeysKeepTheOrderTheyWereChosen()
    {
        var state = new SortState(8);
        state.Set(2, SortOrder.Ascending);
        state.Set(6, SortOrder.Descending);
        state.Set(0, SortOrder.Ascending);
        Assert.Equal(new[] { 2, 6, 0 }, state.Order);
        Assert.Equal(2, state.PriorityFor(6));
        Assert.True(state.IsDescending(6));

        // Turning a key round keeps its place; None drops it and the later keys move up.
        state.Set(2, SortOrder.Descending);
        Assert.Equal(new[] { 2, 6, 0 }, state.Order);
        state.Set(6, SortOrder.None);
        Assert.Equal(new[] { 2, 0 }, state.Order);
        Assert.Equal(0, state.PriorityFor(6));
        Assert.Equal(SortOrder.None, state.DirFor(6));

        state.Clear();
        Assert.Equal(0, state.Count);
        Assert.Equal(SortOrder.None, state.DirFor(2));
    }

    // D3 while a search streams in: a row goes after the rows it ties with, as a stable sort puts it.
    [Fact]
    public void StreamedRowsLandWhereAStableSortPutsThem()
    {
        var arrivals = new[] { ("b", 1), ("a", 2), ("b", 3), ("a", 4), ("c", 5), ("a", 6) };
        var view = new List<(string, int)>();
        foreach (var row in arrivals)
            SortedInsert.Insert(view, row, (x, y) => string.CompareOrdinal(x.Item1, y.Item1));
        Assert.Equal(arrivals.OrderBy(r => r.Item1, StringComparer.Ordinal), view);
    }

    // D4: a saved hidden-column list that would hide every column keeps the first one visible.
    [Fact]
    public void HidingEveryColumnKeepsTheFirstVisible()
    {
        var all = ColumnOrder.Default("name");
        var hidden = ColumnVisibility.Normalize("name", all.Reverse().Append("Gone").Append("NName"));
        Assert.Equal(all.Skip(1), hidden);
        Assert.False(ColumnVisibility.CanHide(1));
        Assert.True(ColumnVisibility.CanHide(2));
    }

    // D2: a drag among the visible tabs is saved into the full order; hidden tabs keep their slots
    // and the saved order comes back unchanged.
    [Fact]
    public void TabDragIsSavedAroundHiddenTabsAndRestored()
    {
        // "doc" and "image" hidden; the user drags "name" in front of "table".
        string[] saved = [.. TabOrder.Default];
        var visible = new[] { "all", "name", "table", "text", "scan" };
        var order = TabOrder.MergeVisible(saved, visible);
        Assert.Equal(new[] { "all", "name", "doc", "table", "image", "text", "scan" }, order);
        Assert.Equal(order, TabOrder.Normalize(order));
        Assert.False(TabOrder.IsDefault(order));

        // An order saved before the "all" and "image" tabs existed gains both.
        Assert.Equal(new[] { "all", "doc", "table", "text", "image", "name", "scan" },
            TabOrder.Normalize(["doc", "table", "text", "name", "scan"]));
    }

    // D2: one per-kind tab always stays; the others can be hidden.
    [Fact]
    public void TheLastPerKindTabCannotBeHidden()
    {
        Assert.Equal(new[] { "doc", "text", "name" },
            TabVisibility.Normalize(["name", "text", "table", "doc", "bogus"]));
        Assert.False(TabVisibility.CanHide(["all", "text", "scan"], "text"));
        Assert.True(TabVisibility.CanHide(["all", "text", "scan"], "scan"));
        Assert.True(TabVisibility.CanHide(["table", "text"], "text"));
    }
}
