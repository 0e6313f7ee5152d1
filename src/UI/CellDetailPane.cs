using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Fold-out pane under a result grid that shows the whole text of the current cell. A click on
/// its header folds it in or out; the <see cref="Splitter"/> above it sets the expanded height.
/// Docked at the bottom; the owner adds <see cref="Splitter"/> to the same parent first.
/// </summary>
internal sealed class CellDetailPane : Control
{
    private readonly TextBox _text = new()
    {
        Multiline = true,
        ReadOnly = true,
        WordWrap = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill,
    };
    private readonly HeaderBar _header;
    private bool _expanded;
    private int _expandedLogicalHeight = 140;

    public CellDetailPane(bool expanded)
    {
        _expanded = expanded;
        _header = new HeaderBar(this) { Dock = DockStyle.Top };
        Dock = DockStyle.Bottom;
        Splitter = new Splitter { Dock = DockStyle.Bottom, Height = UiLayout.Px(4), MinSize = UiLayout.Px(72) };
        Splitter.SplitterMoved += (_, _) =>
        {
            // The splitter has already resized this pane; the new height is kept in logical px.
            _expandedLogicalHeight = Math.Max(1, (int)Math.Round(Height / UiLayout.DpiScale));
            ExpandedHeightChanged?.Invoke(this, EventArgs.Empty);
        };
        // Added first so it docks last and fills what the header leaves.
        Controls.Add(_text);
        Controls.Add(_header);
        ApplyLayout();
    }

    /// <summary>Raised when the user folds the pane in or out (not when code sets <see cref="Expanded"/>).</summary>
    public event EventHandler? ExpandedChanged;

    /// <summary>Raised when the user drags the splitter (not when code sets the height).</summary>
    public event EventHandler? ExpandedHeightChanged;

    public Splitter Splitter { get; }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            ApplyLayout();
        }
    }

    /// <summary>Height while expanded, in px at 96 DPI.</summary>
    public int ExpandedLogicalHeight
    {
        get => _expandedLogicalHeight;
        set
        {
            if (_expandedLogicalHeight == value) return;
            _expandedLogicalHeight = value;
            ApplyLayout();
        }
    }

    public void SetHeaderText(string text)
    {
        if (_header.Text == text) return;
        _header.Text = text;
        _header.Invalidate();
    }

    /// <summary>Shows the cell text; null (no current cell) empties the box.</summary>
    public void ShowText(string? text)
    {
        // Grid values may break lines with LF or CR alone; the multiline box needs CRLF.
        string value = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        // Refreshes come with every grid repaint; an unchanged text keeps its scroll position.
        if (_text.Text != value) _text.Text = value;
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        ApplyLayout();
    }

    private int HeaderHeight => Font.Height + UiLayout.Px(8);

    private void ApplyLayout()
    {
        _header.Height = HeaderHeight;
        _text.Visible = _expanded;
        Splitter.Visible = _expanded;
        // The expanded height covers the header too, as the splitter measures it.
        Height = _expanded ? Math.Max(HeaderHeight, UiLayout.Px(_expandedLogicalHeight)) : HeaderHeight;
        _header.Invalidate();
    }

    private void Toggle()
    {
        Expanded = !_expanded;
        ExpandedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The clickable title row: a fold glyph and the header text, in the theme's header colours.</summary>
    private sealed class HeaderBar : Control
    {
        private readonly CellDetailPane _owner;

        public HeaderBar(CellDetailPane owner)
        {
            _owner = owner;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left) _owner.Toggle();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ColorTheme t = ThemeManager.Current;
            using (var bg = new SolidBrush(t.Header)) e.Graphics.FillRectangle(bg, ClientRectangle);
            int pad = UiLayout.Px(6);
            string glyph = _owner._expanded ? "▾" : "▸";
            var glyphRect = new Rectangle(pad, 0, UiLayout.Px(14), Height);
            TextRenderer.DrawText(e.Graphics, glyph, Font, glyphRect, t.HeaderText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            var textRect = Rectangle.FromLTRB(glyphRect.Right + pad, 0, Width - pad, Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, textRect, t.HeaderText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
