namespace Sylavo.UI;

/// <summary>
/// Result tabs that the user can reorder by dragging a tab along the strip. A plain left click
/// on a tab raises <see cref="TabClick"/>; a drag that moved a tab raises
/// <see cref="TabReordered"/> once, when the button is released.
/// </summary>
public sealed class ResultTabControl : TabControl
{
    private int _pressedIndex = -1;
    private Point _pressPoint;
    private bool _moved;

    /// <summary>True from the moment a press turns into a drag until the left button is released.</summary>
    public bool IsDragging { get; private set; }

    public event MouseEventHandler? TabClick;

    public event EventHandler? TabReordered;

    private int TabIndexAt(Point p)
    {
        for (int i = 0; i < TabCount; i++)
        {
            if (GetTabRect(i).Contains(p)) return i;
        }
        return -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _pressedIndex = TabIndexAt(e.Location);
        _pressPoint = e.Location;
        _moved = false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_pressedIndex < 0 || (e.Button & MouseButtons.Left) == 0) return;
        if (!IsDragging)
        {
            // Small jitters during a click are not a drag.
            var drag = SystemInformation.DragSize;
            if (Math.Abs(e.X - _pressPoint.X) < drag.Width && Math.Abs(e.Y - _pressPoint.Y) < drag.Height) return;
            IsDragging = true;
            Cursor = Cursors.SizeWE;
        }
        int target = TabIndexAt(e.Location);
        if (target < 0 || target == _pressedIndex) return;
        MoveTab(_pressedIndex, target);
        _pressedIndex = target;
        _moved = true;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            bool pressed = _pressedIndex >= 0;
            bool dragged = IsDragging;
            bool moved = _moved;
            _pressedIndex = -1;
            _moved = false;
            if (dragged)
            {
                IsDragging = false;
                Cursor = Cursors.Default;
                if (moved) TabReordered?.Invoke(this, EventArgs.Empty);
            }
            else if (pressed && TabIndexAt(e.Location) >= 0)
            {
                TabClick?.Invoke(this, e);
            }
        }
        base.OnMouseUp(e);
    }

    /// <summary>Moves the dragged page to the slot under the pointer; it stays selected.</summary>
    private void MoveTab(int from, int to)
    {
        var page = TabPages[from];
        SuspendLayout();
        try
        {
            TabPages.Remove(page);
            TabPages.Insert(to, page);
            SelectedTab = page;
        }
        finally { ResumeLayout(true); }
    }
}
