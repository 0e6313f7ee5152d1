/*
 * Tests that a drag across the result tab strip reorders tabs while a plain click does not, and
 * that text-size keys parse to a scale. Mouse input is simulated by calling the control's own
 * non-public mouse handlers, and the window test runs through UiThread.Run.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Sylavo.UI;

namespace Crimdio.Tests;

public class UiLayoutTests
{
    /// <summary>
    /// Finds the non-public instance handler that takes one MouseEventArgs and invokes it with one
    /// click and zero wheel delta; if no such handler exists, the call on the null method throws.
    /// </summary>
    private static void Mouse(Control c, string handler, MouseButtons button, Point p) =>
        c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)!
            .Invoke(c, new object[] { new MouseEventArgs(button, 1, p.X, p.Y, 0) });

    /// <summary>
    /// Uses integer halves, so a tab at (0,0,100,24) gives the point (50,12).
    /// </summary>
    private static Point Inside(Rectangle r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);

    // D2: dragging a result tab along the strip moves it; the drop raises TabReordered once and
    // the moved tab stays selected. A plain click is a TabClick and reorders nothing.
    [Fact]
    public void DraggingATabReordersAndAPlainClickDoesNot() => UiThread.Run(() =>
    {
        using var form = new Form { ClientSize = new Size(600, 300) };
        var tabs = new ResultTabControl { Dock = DockStyle.Fill, SizeMode = TabSizeMode.Fixed, ItemSize = new Size(100, 24) };
        foreach (var name in new[] { "all", "table", "doc" }) tabs.TabPages.Add(new TabPage(name));
        form.Controls.Add(tabs);
        int reordered = 0, clicks = 0;
        tabs.TabReordered += (_, _) => reordered++;
        tabs.TabClick += (_, _) => clicks++;
        form.Show();
        Application.DoEvents();

        var from = Inside(tabs.GetTabRect(0));
        var to = Inside(tabs.GetTabRect(2));
        Mouse(tabs, "OnMouseDown", MouseButtons.Left, from);
        // Moving with the left button still held from the press is what starts the drag.
        Mouse(tabs, "OnMouseMove", MouseButtons.Left, to);
        Assert.True(tabs.IsDragging);
        Mouse(tabs, "OnMouseUp", MouseButtons.Left, to);

        Assert.False(tabs.IsDragging);
        // Dropping "all" on the last slot gives all,table,doc → table,doc,all.
        Assert.Equal(new[] { "table", "doc", "all" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Equal("all", tabs.SelectedTab!.Text);
        Assert.Equal(1, reordered);
        Assert.Equal(0, clicks);

        // Index 1 now holds "doc"; a press and release at the same point with no move counts as a
        // click.
        var click = Inside(tabs.GetTabRect(1));
        Mouse(tabs, "OnMouseDown", MouseButtons.Left, click);
        Mouse(tabs, "OnMouseUp", MouseButtons.Left, click);
        Assert.Equal(1, clicks);
        Assert.Equal(1, reordered);
        Assert.Equal(new[] { "table", "doc", "all" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
    });

    // A saved text-size key that is unknown or from another version reads as Standard.
    [Theory]
    [InlineData("Large", "Large")]
    [InlineData("small", "Small")]
    [InlineData("Huge", "Standard")]
    [InlineData("7", "Standard")]
    [InlineData(null, "Standard")]
    public void UnknownTextSizeKeysReadAsStandard(string? key, string expected) =>
        Assert.Equal(expected, UiFont.ScaleFromKey(key).ToString());
}
