using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Result grid: Ctrl+C asks the owner to copy (<see cref="CopyRequested"/>), columns are
/// reordered by dragging their headers (an accent line marks the drop slot), and the vertical
/// scrollbar's visibility is reported so the owner can refit the columns.
/// </summary>
public sealed class ResultGrid : DataGridView
{
    private int _dragColumn = -1;
    private Point _dragStart;
    private bool _dragging;
    private int _dropSlotX = -1;
    private bool _suppressHeaderClick;

    public ResultGrid()
    {
        DoubleBuffered = true;
        VerticalScrollBar.VisibleChanged += (_, _) => VerticalScrollVisibleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised for Ctrl+C and Ctrl+Insert; the grid's own copy is left to the owner.</summary>
    public event EventHandler? CopyRequested;

    public event EventHandler? VerticalScrollVisibleChanged;

    public bool VerticalScrollVisible => VerticalScrollBar.Visible;

    public int VerticalScrollWidth => VerticalScrollBar.Visible ? VerticalScrollBar.Width : 0;

    /// <summary>Whether header drags reorder the columns.</summary>
    public bool ColumnDragEnabled { get; set; } = true;

    /// <summary>
    /// (column index, x inside the header cell) → true where a press must not start a drag, such
    /// as the header's sort button.
    /// </summary>
    public Func<int, int, bool>? DragExcluded { get; set; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Control && !e.Alt && !e.Shift && (e.KeyCode == Keys.C || e.KeyCode == Keys.Insert))
        {
            CopyRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        _suppressHeaderClick = false;
        _dragColumn = -1;
        if (e.Button == MouseButtons.Left && ColumnDragEnabled)
        {
            var hit = HitTest(e.X, e.Y);
            if (hit.Type == DataGridViewHitTestType.ColumnHeader && hit.ColumnIndex >= 0)
            {
                var cell = GetColumnDisplayRectangle(hit.ColumnIndex, false);
                int x = e.X - cell.Left;
                // Presses on the divider zone belong to column resizing.
                int edge = UiLayout.Px(5);
                bool onDivider = x < edge || x > cell.Width - edge;
                // Mono raises a header click for a press on the divider too; .NET does not.
                _suppressHeaderClick = onDivider;
                if (!onDivider && !(DragExcluded?.Invoke(hit.ColumnIndex, x) ?? false))
                {
                    _dragColumn = hit.ColumnIndex;
                    _dragStart = e.Location;
                }
            }
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragColumn < 0 || (e.Button & MouseButtons.Left) == 0) return;
        if (!_dragging)
        {
            var drag = SystemInformation.DragSize;
            if (Math.Abs(e.X - _dragStart.X) < drag.Width && Math.Abs(e.Y - _dragStart.Y) < drag.Height) return;
            _dragging = true;
        }
        int slotX = DropSlot(e.X).X;
        if (slotX != _dropSlotX)
        {
            _dropSlotX = slotX;
            Invalidate(new Rectangle(0, 0, ClientSize.Width, ColumnHeadersHeight));
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && _dragging)
        {
            var (_, displayIndex) = DropSlot(e.X);
            var column = Columns[_dragColumn];
            int? newPos = ColumnDrag.NewDisplayPosition(column.DisplayIndex, displayIndex);
            EndDrag();
            // The release after a drag is not a header click (no sort menu).
            _suppressHeaderClick = true;
            if (newPos is { } pos) MoveColumn(column, pos);
        }
        else if (e.Button == MouseButtons.Left)
        {
            _dragColumn = -1;
        }
        base.OnMouseUp(e);
    }

    // Mono's grid never raises CellContextMenuStripNeeded or ColumnDividerDoubleClick; there a right click
    // asks for the cell menu and a double click on a header divider raises the divider event itself.
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// Moves <paramref name="column"/> to <paramref name="displayIndex"/> and shifts the others, as .NET
    /// does for one DisplayIndex. Mono stores the number, re-sorts all columns and keeps the older column
    /// first on a tie, so the columns from that place on go past the last one in turn.
    /// </summary>
    public static void MoveColumn(DataGridViewColumn column, int displayIndex)
    {
        var columns = column.DataGridView!.Columns;
        var order = columns.Cast<DataGridViewColumn>().Where(c => c != column).OrderBy(c => c.DisplayIndex).ToList();
        order.Insert(displayIndex, column);
        for (int i = displayIndex; i < order.Count; i++)
            order[i].DisplayIndex = OnMono ? columns.Count + i : columns.Count - 1;
        // Mono repaints only the headers after a DisplayIndex change.
        column.DataGridView.Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (!OnMono || e.Button != MouseButtons.Left) return;
        var hit = HitTest(e.X, e.Y);
        if (hit.Type != DataGridViewHitTestType.ColumnHeader || hit.ColumnIndex < 0) return;
        var cell = GetColumnDisplayRectangle(hit.ColumnIndex, false);
        // As for a press (OnMouseDown), the divider zone reaches into the columns on both sides.
        int edge = UiLayout.Px(5);
        int displayIndex = Columns[hit.ColumnIndex].DisplayIndex;
        var column = e.X - cell.Left < edge
            ? Columns.Cast<DataGridViewColumn>().Where(c => c.Visible && c.DisplayIndex < displayIndex).OrderBy(c => c.DisplayIndex).LastOrDefault()
            : e.X > cell.Right - edge ? Columns[hit.ColumnIndex] : null;
        if (column != null)
            OnColumnDividerDoubleClick(new DataGridViewColumnDividerDoubleClickEventArgs(column.Index, new HandledMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta)));
    }

    protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
    {
        base.OnCellMouseClick(e);
        if (!OnMono || e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (!VirtualMode && DataSource == null) return;
        var args = new DataGridViewCellContextMenuStripNeededEventArgs(e.ColumnIndex, e.RowIndex);
        OnCellContextMenuStripNeeded(args);
        args.ContextMenuStrip?.Show(this, PointToClient(MousePosition));
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (_dragging && !Capture) EndDrag();
    }

    private void EndDrag()
    {
        _dragging = false;
        _dragColumn = -1;
        _dropSlotX = -1;
        Invalidate(new Rectangle(0, 0, ClientSize.Width, ColumnHeadersHeight));
    }

    protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
    {
        // Mono raises the click of a drop before OnMouseUp, while the drag still runs.
        if (_suppressHeaderClick || _dragging)
        {
            _suppressHeaderClick = false;
            return;
        }
        base.OnColumnHeaderMouseClick(e);
    }

    /// <summary>
    /// The drop slot under <paramref name="x"/> among the columns on screen: the x where its
    /// marker line goes, and the display index a column dropped there is inserted before.
    /// </summary>
    private (int X, int DisplayIndex) DropSlot(int x)
    {
        var shown = new List<DataGridViewColumn>();
        var rects = new List<(int Left, int Width)>();
        foreach (var c in Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex))
        {
            var r = GetColumnDisplayRectangle(c.Index, false);
            if (r.Width <= 0) continue;
            shown.Add(c);
            rects.Add((r.Left, r.Width));
        }
        if (shown.Count == 0) return (-1, -1);
        int slot = ColumnDrag.InsertSlotAt(rects, x);
        if (slot < shown.Count) return (rects[slot].Left, shown[slot].DisplayIndex);
        var last = rects[rects.Count - 1];
        return (last.Left + last.Width, shown[shown.Count - 1].DisplayIndex + 1);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_dragging || _dropSlotX < 0) return;
        int w = Math.Max(2, UiLayout.Px(2));
        int x = Math.Max(0, Math.Min(ClientSize.Width - w, _dropSlotX - w / 2));
        using var brush = new SolidBrush(ThemeManager.Current.Accent);
        e.Graphics.FillRectangle(brush, x, 0, w, ColumnHeadersHeight);
    }
}
