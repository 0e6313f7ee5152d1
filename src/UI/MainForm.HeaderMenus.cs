/*
 * Handles mouse input on the result grids' column headers and on the owner-drawn category tabs. A
 * header click first goes through HandleNonLeftHeaderClick. A right-click opens a menu that hides,
 * shows or resets columns and saves the hidden set to settings after each change. A left-click on
 * the sort button opens a sort menu that updates the grid's SortState and then runs that grid's
 * apply callback, which rebuilds its view list and row count. A left-click to the left of the sort
 * button on a folder or date column opens a mode menu; the choice is saved to settings and all
 * seven grids repaint, with date columns also re-sized. Category tabs draw a checkbox glyph, and
 * only a click near that glyph toggles the category.
 */
using System.ComponentModel;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    // ---------- Column order (right-click a header) ----------

    private void ShowColumnOrderMenu(DataGridView g, int clickedColumnIndex)
    {
        // In simple mode no menu is built at all, but the right-click is still consumed, because
        // HandleNonLeftHeaderClick returns true before looking at this flag.
        if (_simpleMode) return;
        // The grid key selects both the default column order and the settings entry that holds
        // this grid's hidden columns.
        string key = GridKeyOf(g);
        var menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = false };

        var hide = new ToolStripMenuItem(L("HideColumnMenu"));
        // The clicked index is captured when the menu is built and resolved to a name only on
        // click; SetColumnHidden quietly does nothing if this is the last visible column, without
        // the hint the toggles show.
        hide.Click += (_, _) => SetColumnHidden(g, g.Columns[clickedColumnIndex].Name, true);
        menu.Items.Add(hide);

        var visibility = new ToolStripMenuItem(L("ColumnVisibilityMenu"));
        var showAll = new ToolStripMenuItem(L("ShowAllColumnsMenu"));
        var toggles = new List<ToolStripMenuItem>();
        // Toggles follow the grid's default order rather than its current display order. Default
        // names that the grid has no column for are skipped.
        foreach (string name in ColumnOrder.Default(key))
        {
            if (g.Columns[name] is not DataGridViewColumn col) continue;
            var item = new ToolStripMenuItem(col.HeaderText) { Tag = col };
            item.Click += (_, _) =>
            {
                // The handler reads the item's Checked state as the visibility wanted after the
                // click: unchecked means hide.
                bool show = item.Checked;
                if (!show)
                {
                    // Minimum one visible column per grid: a grid with zero columns is a
                    // dead end with no visible way back. Re-check and say why.
                    int visible = g.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible);
                    if (!ColumnVisibility.CanHide(visible))
                    {
                        // Restores the tick so the menu matches the grid, where the column is
                        // still visible.
                        item.Checked = true;
                        StatusHint(L("AllColumnsHidden"), error: true);
                        return;
                    }
                }
                // SetColumnHidden checks the minimum again, drops any sort on a newly hidden
                // column and saves the result, so this handler does not have to.
                SetColumnHidden(g, col.Name, hidden: !show);
            };
            toggles.Add(item);
            visibility.DropDownItems.Add(item);
        }
        // A checkbox menu stays open while items are toggled; an outside click still
        // closes it through the normal path.
        visibility.DropDown.Closing += (_, e) =>
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true;
        };
        // The parent menu shares that rule: ticking a column toggle must keep the whole
        // menu open, not just the inner submenu. Only an outside click closes it.
        menu.Closing += (_, e) =>
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true;
        };
        menu.Items.Add(visibility);
        showAll.Click += (_, _) =>
        {
            // Each hidden column is shown by its own call, so with three hidden columns the widths
            // are re-applied and settings are saved three times.
            foreach (var col in g.Columns.Cast<DataGridViewColumn>().Where(c => !c.Visible))
                SetColumnHidden(g, col.Name, hidden: false);
        };
        menu.Items.Add(showAll);

        menu.Items.Add(new ToolStripSeparator());

        // Enabled only when the grid's current order differs from the default for its key. This is
        // checked once, when the menu opens.
        var reset = new ToolStripMenuItem(L("ResetColumnOrderMenu"))
        {
            Enabled = !ColumnOrder.IsDefault(key, CurrentColumnOrder(g))
        };
        reset.Click += (_, _) => SetColumnOrder(g, ColumnOrder.Default(key));
        menu.Items.Add(reset);

        // Sets each toggle's check mark from the grid's actual column visibility.
        void Resync() => RefreshColumnToggles(toggles, g);

        // Runs once before the menu is shown, so the ticks match the grid's state at right-click
        // time.
        Resync();
        ThemeManager.ApplyToolStrip(menu);
        // The submenu needs a check margin to show the ticks, while the image margin stays off as
        // on the parent menu.
        if (visibility.DropDown is ToolStripDropDownMenu drop)
        {
            drop.ShowImageMargin = false;
            drop.ShowCheckMargin = true;
        }
        // The dropdown is themed on its own, apart from the parent strip.
        ThemeManager.ApplyToolStrip(visibility.DropDown);
        // Clears the tooltip-suppression flag once the menu closes, whichever way it closes.
        menu.Closed += (_, _) => ContextMenuHidesTooltip = false;
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Returns the names of invisible columns in the grid's column order. This full list is what
    /// gets saved.
    /// </summary>
    private static List<string> HiddenColumnNames(DataGridView g) =>
        g.Columns.Cast<DataGridViewColumn>().Where(c => !c.Visible).Select(c => c.Name)
            .ToList();

    /// <summary>
    /// Passes null to Normalize when no entry is saved for this grid key, so Normalize alone
    /// decides what an unsaved grid gets.
    /// </summary>
    private IReadOnlyList<string> SavedHiddenColumns(string gridKey) =>
        ColumnVisibility.Normalize(
            gridKey,
            _settings.ResultHiddenColumns.TryGetValue(gridKey, out var hidden) ? hidden : null);

    /// <summary>
    /// Does nothing when the name is unknown or the column is already in the requested state. A
    /// hide is refused when CanHide rejects the current visible count.
    /// </summary>
    private void SetColumnHidden(DataGridView g, string name, bool hidden)
    {
        DataGridViewColumn? col = g.Columns[name];
        if (col == null || col.Visible == !hidden) return;
        if (hidden
            && !ColumnVisibility.CanHide(g.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible)))
            return;

        col.Visible = !hidden;
        SortState state = StateFor(g);
        // A column that disappears while it is a sort key has its direction cleared, and the
        // grid's own apply action re-sorts the rows without it.
        if (hidden && state.DirFor(col.Index) != SortOrder.None)
        {
            state.Set(col.Index, SortOrder.None);
            ManualSortFor(g)();
        }
        // Widths are recomputed for the columns that remain visible before the repaint.
        ApplyResultColumnWidths(g);
        g.Invalidate();

        string key = GridKeyOf(g);
        // The whole hidden set is saved rather than a single change, so after each call the
        // settings mirror the grid exactly.
        var names = HiddenColumnNames(g);
        _settings.Update(s => s.SetResultHiddenColumns(key, names));
    }

    /// <summary>
    /// Maps a grid to the method that rebuilds its sorted view. Any grid not listed, including the
    /// main _grid, falls through to ApplyManualSort.
    /// </summary>
    private Action ManualSortFor(DataGridView g)
    {
        if (g == _textGrid)
            return ApplyTextManualSort;
        if (g == _docGrid)
            return ApplyDocManualSort;
        if (g == _imageGrid)
            return ApplyImageManualSort;
        if (g == _nameGrid)
            return ApplyNameManualSort;
        if (g == _scanGrid)
            return ApplyScanManualSort;
        if (g == _allGrid)
            return ApplyAllManualSort;
        return ApplyManualSort;
    }

    /// <summary>
    /// Returns true when the caller should stop. A right-click opens the column menu, other
    /// non-left buttons are ignored, and only a left-click returns false.
    /// </summary>
    private bool HandleNonLeftHeaderClick(DataGridView g, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            ShowColumnOrderMenu(g, e.ColumnIndex);
            return true;
        }
        return e.Button != MouseButtons.Left;
    }

    // ---------- Category tabs (subset selection) ----------

    private int KindOfIndex(int index) =>
        index >= 0 && index < _resultTabs.TabCount ? KindOfTab(_resultTabs.TabPages[index]) : -1;

    /// <summary>
    /// KindOfIndex returns -1 for an index outside the tab range; a tab that KindOfTab maps to a
    /// negative value also counts as not a kind tab.
    /// </summary>
    private bool IsKindTab(int index) => KindOfIndex(index) >= 0;

    // Glyph geometry scales through UiLayout, so the checkbox glyphs stay legible at high DPI.
    private static Rectangle GlyphRect(Rectangle tab)
    {
        // The glyph is a square of side s, centred vertically. For example, with s = 16 in a
        // 30-pixel-high tab, it starts 7 pixels below the tab top.
        int s = TabGlyphSize;
        return new Rectangle(tab.Left + TabGlyphLeft, tab.Top + (tab.Height - s) / 2, s, s);
    }

    private static int TabGlyphSize => UiLayout.Px(HintMargin);
    private static int TabGlyphLeft => UiLayout.Px(8);
    /// <summary>
    /// Text starts after the glyph, plus a gap of six scaled pixels.
    /// </summary>
    private static int TabTextLeft => TabGlyphLeft + TabGlyphSize + UiLayout.Px(6);

    private void ResultTabs_DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _resultTabs.TabCount) return;
        ColorTheme t = ThemeManager.Current;

        var bounds = _resultTabs.GetTabRect(e.Index);
        bool selected = e.Index == _resultTabs.SelectedIndex;
        // The selected tab uses accent colours; all other tabs use header colours.
        Color back = selected ? t.Accent : t.Header;
        Color fore = selected ? t.AccentText : t.HeaderText;

        using (var bg = new SolidBrush(back)) e.Graphics.FillRectangle(bg, bounds);

        int kind = KindOfIndex(e.Index);
        bool isKind = kind >= 0;
        if (isKind)
        {
            // Checkbox glyph at the left so the on/off affordance never depends on color:
            // an outlined square, plus a check when the category is included. On the
            // selected tab the glyph swaps fill and mark colors so the box stays readable.
            Rectangle glyph = GlyphRect(bounds);
            // _kind is indexed by category number and holds whether that category is included.
            bool included = _kind[kind];
            Color boxFill = selected ? t.AccentText : t.Accent;
            Color boxMark = selected ? t.Accent : t.AccentText;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var box = UiLayout.RoundedRectPath(glyph, UiLayout.Px(3)))
            {
                if (included)
                    using (var fill = new SolidBrush(boxFill)) e.Graphics.FillPath(fill, box);
                // An included box is outlined in its own fill colour, so the border blends into
                // it. An excluded box is an outline in the tab's text colour.
                using var pen = new Pen(included ? boxFill : fore, 1f);
                e.Graphics.DrawPath(pen, box);
            }
            if (included)
            {
                // Round-capped check: mitered joints look boxy at this size.
                using var pen = new Pen(boxMark, System.Math.Max(1.5f, UiLayout.Px(1) * 1.5f))
                    { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                // The three check points for a 16-pixel glyph at the origin are (4,8), (6,12) and
                // (12,4), using integer division.
                e.Graphics.DrawLines(pen, new[]
                {
                    new Point(glyph.Left + glyph.Width / 4, glyph.Top + glyph.Height / 2),
                    new Point(glyph.Left + glyph.Width * 2 / 5, glyph.Bottom - glyph.Height / 4),
                    new Point(glyph.Right - glyph.Width / 4, glyph.Top + glyph.Height / 4)
                });
            }
            // Smoothing is reset so the tab text is drawn with the default mode.
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
        }

        string title = _resultTabs.TabPages[e.Index].Text;
        // Kind tabs get left-aligned text after the glyph; other tabs centre their title across
        // the whole tab.
        Rectangle textBounds = isKind
            ? Rectangle.FromLTRB(bounds.Left + TabTextLeft, bounds.Top, bounds.Right, bounds.Bottom)
            : bounds;
        var tf = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                 | (isKind ? 0 : TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(e.Graphics, title, _resultTabs.Font, textBounds, fore, tf);
    }

    private void ResultTabs_TabClick(object? sender, MouseEventArgs e)
    {
        // The first tab whose glyph contains the click toggles its category. A click elsewhere
        // changes nothing here and is left to the tab control's normal selection.
        for (int i = 0; i < _resultTabs.TabCount; i++)
        {
            int kind = KindOfIndex(i);
            if (kind < 0) continue;
            // The glyph only reads as a checkbox, so only a click on it may toggle —
            // anywhere else on a kind tab is just a tab switch. Inflated hit target.
            if (Rectangle.Inflate(GlyphRect(_resultTabs.GetTabRect(i)), 4, 4).Contains(e.Location))
            {
                ToggleKind(kind);
                return;
            }
        }
    }

    private void Grid_RowPostPaint(object? sender, DataGridViewRowPostPaintEventArgs e)
    {
        // Row headers show a number that starts at one, not the zero-based index.
        string text = (e.RowIndex + 1).ToString();
        var rect = new Rectangle(
            e.RowBounds.Left, e.RowBounds.Top, _grid.RowHeadersWidth - 4, e.RowBounds.Height);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center
        };
        using var brush = new SolidBrush(ThemeManager.Current.HeaderText);
        e.Graphics.DrawString(text, _grid.Font, brush, rect, format);
    }

    // A header click opens the sort menu on the sort button, or the mode menu left of it.
    private void Grid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        int col = e.ColumnIndex;
        // A negative column index is ignored, as are clicks already handled as non-left buttons.
        if (col < 0 || HandleNonLeftHeaderClick(_grid, e))
            return;
        var sortButton = SortButtonLocalRect(_grid, col);
        // e.X is relative to the header cell, and both edges of the button count as a hit. Clicks
        // to the right of the button, or left of it on a column that has no mode, do nothing.
        if (e.X >= sortButton.X && e.X <= sortButton.Right)
        {
            OpenSortMenu(_grid, _tableSort, col, ApplyManualSort);
        }
        else if (IsModeColumn(_grid, col) && e.X < sortButton.X)
        {
            OpenModeMenu(_grid, col);
        }
    }

    private void OpenSortMenu(DataGridView g, SortState state, int idx, Action apply)
    {
        var menu = new ContextMenuStrip();
        void Add(string label, SortOrder dir)
        {
            // AddPopupMenuItem receives Choose, which sets only this column's entry and then runs
            // the grid's apply action.
            void Choose() { state.Set(idx, dir); apply(); }
            // Close first, then sort: a synchronous sort-and-repaint clobbers the menu's
            // last-item highlight and pressed state.
            AddPopupMenuItem(menu, label, Choose);
        }
        Add(L("SortNone"), SortOrder.None);
        Add(L("SortAsc"), SortOrder.Ascending);
        Add(L("SortDesc"), SortOrder.Descending);
        menu.Items.Add(new ToolStripSeparator());
        var clear = new ToolStripMenuItem(L("SortClear"));
        // Clears every sort entry in this grid's state, then re-applies, which restores the normal
        // order.
        clear.Click += (_, _) => { state.Clear(); apply(); };
        menu.Items.Add(clear);
        ThemeManager.ApplyToolStrip(menu);
        menu.Closed += (_, _) => ContextMenuHidesTooltip = false;
        menu.Show(Cursor.Position);
    }

    private void ApplyManualSort()
    {
        // With no sort keys, the view is a fresh copy of _results in their original order. Sorting
        // always works on a copy, so _results never changes.
        if (_tableSort.Count == 0)
            _view = new List<SearchResult>(_results);
        else
        {
            var sorted = new List<SearchResult>(_results);
            // List.Sort is not stable, but the comparer ends with CompareNormalOrder, so rows that
            // tie on every key still land in a fixed order.
            sorted.Sort(CompareByActiveColumns);
            _view = sorted;
        }
        UpdateSortGlyphs();
        // The row count is set from the rebuilt view, then the grid repaints.
        _grid.RowCount = _view.Count;
        _grid.Invalidate();
    }

    private int CompareByActiveColumns(SearchResult a, SearchResult b)
    {
        // Keys are compared in the state's Order sequence, and the first non-zero result decides.
        // For example, with Order [extension descending, name], "txt" against "csv" compares above
        // zero, is negated, and so puts txt first.
        foreach (int col in _tableSort.Order)
        {
            int c = KeyCompareTable(col, a, b);
            if (_tableSort.IsDescending(col)) c = -c;
            if (c != 0) return c;
        }
        return CompareNormalOrder(a, b);
    }

    private int KeyCompareTable(int idx, SearchResult a, SearchResult b)
    {
        // A column index with no case here compares as equal, so the next sort key or the normal
        // order decides.
        return idx switch
        {
            ColFileName => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase),
            ColExt => string.Compare(a.Extension, b.Extension, StringComparison.OrdinalIgnoreCase),
            ColFolder => string.Compare(FolderSortKey(a.FilePath), FolderSortKey(b.FilePath), StringComparison.OrdinalIgnoreCase),
            ColSheet => string.Compare(a.SheetName, b.SheetName, StringComparison.OrdinalIgnoreCase),
            ColCell => CompareCellAddress(a.CellColumn, b.CellColumn),
            ColCategory => string.Compare(a.CategoryColumn, b.CategoryColumn, StringComparison.OrdinalIgnoreCase),
            ColType => a.ValueType.CompareTo(b.ValueType),
            ColValueFmt => string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase),
            ColValueRaw => string.Compare(a.CellValue, b.CellValue, StringComparison.OrdinalIgnoreCase),
            ColCreated => CompareTimestamp(a.FilePath, b.FilePath, created: true),
            ColModified => CompareTimestamp(a.FilePath, b.FilePath, created: false),
            _ => 0
        };
    }

    private void UpdateSortGlyphs()
    {
        // Clears the built-in header sort glyph on the first eleven columns, indices 0 through 10.
        for (int c = 0; c <= 10; c++) _grid.Columns[c].HeaderCell.SortGlyphDirection = SortOrder.None;
        _grid.Invalidate();
    }

    // ---------- Text grid sorting ----------

    private void TextGrid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        int col = e.ColumnIndex;
        if (col < 0 || HandleNonLeftHeaderClick(_textGrid, e))
            return;
        var sortButton = SortButtonLocalRect(_textGrid, col);
        if (e.X >= sortButton.X && e.X <= sortButton.Right)
        {
            OpenSortMenu(_textGrid, _textSort, col, ApplyTextManualSort);
        }
        else if (IsModeColumn(_textGrid, col) && e.X < sortButton.X)
        {
            OpenModeMenu(_textGrid, col);
        }
    }

    // ---------- Documents grid sorting ----------

    private void DocGrid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        int col = e.ColumnIndex;
        if (col < 0 || HandleNonLeftHeaderClick(_docGrid, e))
            return;
        var sortButton = SortButtonLocalRect(_docGrid, col);
        if (e.X >= sortButton.X && e.X <= sortButton.Right)
        {
            OpenSortMenu(_docGrid, _docSort, col, ApplyDocManualSort);
        }
        else if (IsModeColumn(_docGrid, col) && e.X < sortButton.X)
        {
            OpenModeMenu(_docGrid, col);
        }
    }

    private void NameGrid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        int col = e.ColumnIndex;
        if (col < 0 || HandleNonLeftHeaderClick(_nameGrid, e))
            return;
        var sortButton = SortButtonLocalRect(_nameGrid, col);
        if (e.X >= sortButton.X && e.X <= sortButton.Right)
        {
            OpenSortMenu(_nameGrid, _nameSort, col, ApplyNameManualSort);
        }
        else if (IsModeColumn(_nameGrid, col) && e.X < sortButton.X)
        {
            OpenModeMenu(_nameGrid, col);
        }
    }

    /// <summary>
    /// The folder key is the directory part of the path. When GetDirectoryName returns null, the
    /// key is empty and sorts before every named folder.
    /// </summary>
    private static string FolderSortKey(string filePath) => Path.GetDirectoryName(filePath) ?? string.Empty;

    /// <summary>
    /// The column's role is found from the ordinal, case-sensitive end of its Name. Out-of-range
    /// indices are never a match.
    /// </summary>
    private static bool IsFolderColumn(DataGridView g, int col) =>
        col >= 0 && col < g.Columns.Count && g.Columns[col].Name.EndsWith("Folder", StringComparison.Ordinal);

    private static bool IsCreatedColumn(DataGridView g, int col) =>
        col >= 0 && col < g.Columns.Count && g.Columns[col].Name.EndsWith("Created", StringComparison.Ordinal);

    private static bool IsModifiedColumn(DataGridView g, int col) =>
        col >= 0 && col < g.Columns.Count && g.Columns[col].Name.EndsWith("Modified", StringComparison.Ordinal);

    private static bool IsModeColumn(DataGridView g, int col) =>
        IsFolderColumn(g, col) || IsCreatedColumn(g, col) || IsModifiedColumn(g, col);

    /// <summary>
    /// Gives the with-time setting of a date column, or null for any column that is not a created
    /// or modified column.
    /// </summary>
    private bool? DateColumnWithTime(DataGridView g, int col) =>
        IsCreatedColumn(g, col) ? CreatedWithTime :
        IsModifiedColumn(g, col) ? ModifiedWithTime :
        null;

    private void OpenModeMenu(DataGridView g, int col)
    {
        var menu = new ContextMenuStrip();
        // Each option passes, as its third argument, whether it is the current setting, read from
        // FolderFullPath.
        if (IsFolderColumn(g, col))
        {
            AddPopupMenuItem(menu, L("FolderNameMode"), () => SetFolderColumnMode(ColumnModes.FolderName), !FolderFullPath);
            AddPopupMenuItem(menu, L("FullPathCheck"), () => SetFolderColumnMode(ColumnModes.FolderFullPath), FolderFullPath);
        }
        else
        {
            // Every mode column that is not a folder column is treated as a date column; created
            // versus modified picks which setting it reads and writes.
            bool created = IsCreatedColumn(g, col);
            bool withTime = created ? CreatedWithTime : ModifiedWithTime;
            AddPopupMenuItem(menu, L("DateModeDate"), () => SetDateColumnMode(created, ColumnModes.DateOnly), !withTime);
            AddPopupMenuItem(menu, L("DateModeDateTime"), () => SetDateColumnMode(created, ColumnModes.DateTime), withTime);
        }
        ThemeManager.ApplyToolStrip(menu);
        menu.Closed += (_, _) => ContextMenuHidesTooltip = false;
        menu.Show(Cursor.Position);
    }

    // ---------- Scan grid sorting ----------

    private void ScanGrid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        int col = e.ColumnIndex;
        if (col < 0 || HandleNonLeftHeaderClick(_scanGrid, e))
            return;
        var sortButton = SortButtonLocalRect(_scanGrid, col);
        if (e.X >= sortButton.X && e.X <= sortButton.Right)
        {
            OpenSortMenu(_scanGrid, _scanSort, col, ApplyScanManualSort);
        }
        else if (IsModeColumn(_scanGrid, col) && e.X < sortButton.X)
        {
            OpenModeMenu(_scanGrid, col);
        }
    }

    /// <summary>
    /// Follows the same copy-then-sort pattern as ApplyManualSort, but updates no header glyphs.
    /// </summary>
    private void ApplyScanManualSort()
    {
        if (_scanSort.Count == 0)
            _scanView = new List<ScannedFile>(_scannedFiles);
        else
        {
            var sorted = new List<ScannedFile>(_scannedFiles);
            sorted.Sort(CompareScanByOrder);
            _scanView = sorted;
        }
        _scanGrid.RowCount = _scanView.Count;
        _scanGrid.Invalidate();
    }

    private int CompareScanByOrder(ScannedFile a, ScannedFile b)
    {
        foreach (int col in _scanSort.Order)
        {
            int c = KeyCompareScan(col, a, b);
            if (_scanSort.IsDescending(col)) c = -c;
            if (c != 0) return c;
        }
        // When every sort key ties, the full path compared without case decides, so the scan order
        // stays fixed.
        return string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
    }

    private int KeyCompareScan(int idx, ScannedFile a, ScannedFile b)
    {
        return idx switch
        {
            0 => string.Compare(FolderSortKey(a.FilePath), FolderSortKey(b.FilePath), StringComparison.OrdinalIgnoreCase),
            1 => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase),
            2 => _hitCounts.GetValueOrDefault(a.FilePath).CompareTo(_hitCounts.GetValueOrDefault(b.FilePath)),
            3 => string.Compare(KindText(a), KindText(b), StringComparison.OrdinalIgnoreCase),
            4 => string.Compare(NoteText(a), NoteText(b), StringComparison.OrdinalIgnoreCase),
            5 => CompareTimestamp(a.FilePath, b.FilePath, created: true),
            6 => CompareTimestamp(a.FilePath, b.FilePath, created: false),
            _ => 0
        };
    }

    private void SetFolderColumnMode(string mode)
    {
        // Choosing the mode already in effect skips both the settings save and the repaint.
        if (_settings.FolderColumnMode == mode) return;
        _settings.Update(s => s.FolderColumnMode = mode);
        _grid.Invalidate();
        _textGrid.Invalidate();
        _docGrid.Invalidate();
        _imageGrid.Invalidate();
        _nameGrid.Invalidate();
        _scanGrid.Invalidate();
        _allGrid.Invalidate();
    }

    private void SetDateColumnMode(bool created, string mode)
    {
        // Reads the setting the menu targets, and returns if it already holds the chosen mode.
        if ((created ? _settings.CreatedColumnMode : _settings.ModifiedColumnMode) == mode) return;
        _settings.Update(s =>
        {
            if (created) s.CreatedColumnMode = mode;
            else s.ModifiedColumnMode = mode;
        });
        foreach (var g in new[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
        {
            // Width changes are bracketed by Begin and End, and End runs in finally even if a
            // width step throws.
            BeginCodeColumnWidths(g);
            try
            {
                foreach (DataGridViewColumn col in g.Columns)
                {
                    bool affected = created ? IsCreatedColumn(g, col.Index) : IsModifiedColumn(g, col.Index);
                    if (!affected) continue;
                    int baseWidth = BaseColumnWidth(g, col.Index);
                    // The minimum is lowered before setting Width, because a DataGridView column
                    // cannot be set narrower than its MinimumWidth; the base width then becomes
                    // the new minimum.
                    col.MinimumWidth = 5;
                    col.Width = baseWidth;
                    col.MinimumWidth = baseWidth;
                    if (_settings.AutoFitColumns)
                    {
                        int content = VisibleContentWidth(g, col.Index);
                        // The content width is clamped between the base width and twice it. With a
                        // base of 100, content of 250 gives 200 and content of 80 gives 100; zero
                        // content leaves the base width.
                        if (content > 0) col.Width = Math.Clamp(content, baseWidth, baseWidth * 2);
                    }
                }
            }
            finally
            {
                EndCodeColumnWidths(g, keepManual: true);
            }
            g.Invalidate();
        }
    }

    // Slash marks a cell that isn't there, as opposed to an empty value.
    private bool IsEmptySlashColumn(DataGridView g, int col, int row)
    {
        // The sheet, cell and formatted-value columns of the main grid, the document grid's page
        // column, and cells chosen by IsAllSlashCell show the slash.
        return (g == _grid && (col == ColSheet || col == ColCell || col == ColValueFmt))
               || (g == _docGrid && col == DocColPage)
               || (g == _allGrid && IsAllSlashCell(col, row));
    }
}
