using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Base of the help windows that show notes and tables: a scrolling top-to-bottom stack over a
/// footer with a Close button. Subclasses fill <see cref="Stack"/> and call
/// <see cref="FinishPage"/>; table cells are read-only text boxes, so their text can be copied,
/// and wrapping cells grow to their text whenever the width changes.
/// </summary>
public class HelpTableForm : Form
{
    private readonly List<Label> _notes = new();

    /// <summary>The page content, laid out top to bottom. Each child's Margin sets its spacing.</summary>
    protected FlowLayoutPanel Stack { get; }

    protected HelpTableForm(string title)
    {
        Text = title;
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        UiLayout.ApplySubWindowStyle(this);
        ClientSize = new Size(UiLayout.Px(720), UiLayout.Px(560));
        MinimumSize = new Size(UiLayout.Px(480), UiLayout.Px(320));

        Stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(UiLayout.FormMargin),
        };
        Stack.Resize += (_, _) => FitWidths();

        // The footer starts at the client width, so the right-anchored button keeps its place.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = UiLayout.FooterHeight, Width = ClientSize.Width };
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(ThemeManager.Current.Border);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };
        var closeBtn = new Button
        {
            Text = LocaleManager.Get("OptClose"),
            Height = UiLayout.ControlHeight,
            Top = UiLayout.FormMargin,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            DialogResult = DialogResult.Cancel,
        };
        UiLayout.FitButton(closeBtn, Font, UiLayout.ButtonMinWidth);
        closeBtn.Left = ClientSize.Width - UiLayout.FormMargin - closeBtn.Width;
        footer.Controls.Add(closeBtn);
        AcceptButton = closeBtn;
        CancelButton = closeBtn;

        Controls.Add(Stack);
        Controls.Add(footer);
    }

    /// <summary>Width left for the page content inside the stack's padding.</summary>
    private int ContentWidth => Math.Max(1, Stack.ClientSize.Width - Stack.Padding.Horizontal);

    /// <summary>A wrapped note line with <paramref name="bottomGap"/> logical px below it.</summary>
    protected Label NoteLabel(string text, int bottomGap)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = false,
            UseMnemonic = false,
            Margin = new Padding(0, 0, 0, UiLayout.Px(bottomGap)),
        };
        _notes.Add(label);
        return label;
    }

    /// <summary>
    /// A table that takes the page width and grows to its rows; the caller adds column and row
    /// styles. Each cell is filled with its text box's colour, margins included.
    /// </summary>
    protected internal TableLayoutPanel NewTable(int columns)
    {
        var table = new TableLayoutPanel
        {
            ColumnCount = columns,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.Single,
            Margin = Padding.Empty,
        };
        table.CellPaint += (_, e) =>
        {
            if (CellAt(table, e.Column, e.Row) is not { } cell) return;
            var b = e.CellBounds;
            using var brush = new SolidBrush(cell.BackColor);
            // One pixel in from every side, so the grid lines stay visible.
            e.Graphics.FillRectangle(brush, Rectangle.FromLTRB(b.Left + 1, b.Top + 1, b.Right - 1, b.Bottom - 1));
        };
        return table;
    }

    /// <summary>The control covering a cell, spans included.</summary>
    private static Control? CellAt(TableLayoutPanel table, int column, int row)
    {
        foreach (Control c in table.Controls)
        {
            var pos = table.GetPositionFromControl(c);
            if (column >= pos.Column && column < pos.Column + table.GetColumnSpan(c)
                && row >= pos.Row && row < pos.Row + table.GetRowSpan(c))
                return c;
        }
        return null;
    }

    /// <summary>
    /// One read-only table cell. A wrapping cell grows to its text at the column width; bold
    /// text uses the standard size in bold.
    /// </summary>
    protected internal TextBox CellText(string text, HorizontalAlignment align, bool wrap = false,
        Color? fill = null, Color? fore = null, bool boldText = false)
    {
        var box = new TextBox
        {
            Text = text,
            ReadOnly = true,
            TabStop = false,
            BorderStyle = BorderStyle.None,
            Multiline = wrap,
            WordWrap = wrap,
            TextAlign = align,
            Dock = DockStyle.Fill,
            Margin = new Padding(UiLayout.Px(6), UiLayout.Px(3), UiLayout.Px(6), UiLayout.Px(3)),
            // "cell" keeps ThemeManager from recolouring the cell.
            Tag = "cell",
        };
        if (fill is { } back) box.BackColor = back;
        if (fore is { } front) box.ForeColor = front;
        if (boldText) box.Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold);
        return box;
    }

    /// <summary>Empty space of <paramref name="height"/> logical px at the end of the page.</summary>
    protected void AddBottomSpacer(int height) =>
        Stack.Controls.Add(new Panel { Width = 1, Height = UiLayout.Px(height), Margin = Padding.Empty });

    /// <summary>Colours the page and fits every note and table to the width.</summary>
    protected void FinishPage()
    {
        ThemeManager.Apply(this);
        FitWidths();
    }

    /// <summary>
    /// Notes and tables take the content width; wrapped notes and cells take the height of their
    /// text at their new width.
    /// </summary>
    private void FitWidths()
    {
        int width = ContentWidth;
        Stack.SuspendLayout();
        try
        {
            foreach (var note in _notes)
            {
                note.Width = width;
                note.Height = TextRenderer.MeasureText(note.Text, note.Font, new Size(width, int.MaxValue),
                    TextFormatFlags.WordBreak).Height + UiLayout.Px(2);
            }
            foreach (Control c in Stack.Controls)
            {
                if (c is TableLayoutPanel table) FitTable(table, width);
            }
        }
        finally { Stack.ResumeLayout(true); }
    }

    private static void FitTable(TableLayoutPanel table, int width)
    {
        table.MinimumSize = new Size(width, 0);
        table.MaximumSize = new Size(width, 0);
        table.Width = width;
        table.PerformLayout();
        int[] columns = table.GetColumnWidths();
        foreach (Control c in table.Controls)
        {
            if (c is not TextBox { Multiline: true } cell) continue;
            var pos = table.GetPositionFromControl(cell);
            if (pos.Column < 0) continue;
            int span = table.GetColumnSpan(cell);
            int cellWidth = 0;
            for (int i = pos.Column; i < Math.Min(columns.Length, pos.Column + span); i++) cellWidth += columns[i];
            int textWidth = Math.Max(1, cellWidth - cell.Margin.Horizontal);
            cell.Height = TextRenderer.MeasureText(cell.Text, cell.Font, new Size(textWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + UiLayout.Px(2);
        }
        table.PerformLayout();
    }
}
