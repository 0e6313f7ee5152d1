/*
 * Custom-paints the result grids' cells and column headers for the main form, and handles their
 * tooltips, right-click menu and LibreOffice jumps. Empty cells in slash columns get a diagonal
 * slash. Header cells get hand-drawn text, a sort button with arrows and a priority number, and
 * mode columns also get a small triangle. Each grid is matched by reference to its own sort state
 * and view list. The cell-menu event stores grid, row and column in _menuGrid/_menuRow/_menuCol,
 * which the menu click handlers read later. The LibreOffice jump methods pick a navigator call
 * from the hit's kind, then report the outcome or fall back to opening the whole file with the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    /// <summary>
    /// Shared paint handler: body rows are only custom-drawn for empty slash-column cells, header
    /// cells (row -1) are drawn by hand, and the top-left corner (column -1) keeps default
    /// painting.
    /// </summary>
    private void AnyGrid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        var g = (DataGridView)sender!;
        // Returning from a body cell without setting Handled leaves normal painting to the grid.
        if (e.RowIndex >= 0)
        {
            if (e.Graphics != null && IsEmptySlashColumn(g, e.ColumnIndex, e.RowIndex)
                && string.IsNullOrEmpty(e.FormattedValue as string))
            {
                // The normal cell is painted first so the slash lies on top of its background and
                // border. Line width follows DPI, e.g. at 144 DPI 144/96 = 1.5 px, never below 1
                // px.
                e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
                var t = ThemeManager.Current;
                UiLayout.DrawEmptyCellSlash(e.Graphics, e.CellBounds,
                    ThemeManager.Blend(t.Border, t.Text, EmptyCellSlashBlend), Math.Max(1f, DeviceDpi / 96f),
                    LogicalToDeviceUnits(EmptyCellSlashInset));
                e.Handled = true;
            }
            return;
        }
        // Past this point the row is the header row; column -1 is the row-header corner and gets
        // default painting.
        if (e.RowIndex != -1 || e.ColumnIndex < 0) return;
        if (IsModeColumn(g, e.ColumnIndex)) { PaintModeHeader(g, e); return; }

        var gr = e.Graphics;
        // Marking the event handled with no Graphics suppresses default painting for this cell.
        if (gr == null) { e.Handled = true; return; }
        // Only background and border are painted by the grid; the text is drawn here so the sort
        // button can sit right after it.
        e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
        var b = e.CellBounds;
        var th = ThemeManager.Current;
        var font = g.Font;
        // Text starts 6 px from the left edge, the same inset SortButtonLocalRect adds before the
        // text width.
        int tw = TextRenderer.MeasureText(g.Columns[e.ColumnIndex].HeaderText, font).Width;
        TextRenderer.DrawText(gr, g.Columns[e.ColumnIndex].HeaderText, font,
            new Rectangle(b.Left + 6, b.Top, tw + 4, b.Height),
            th.HeaderText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
            TextFormatFlags.NoPadding);
        PaintSortButton(g, e.ColumnIndex, b, gr);
        e.Handled = true;
    }

    /// <summary>
    /// Draws the sort button inside header cell b, using SortButtonLocalRect shifted by the cell's
    /// origin. Ascending shows one up arrow and descending one down arrow. Unsorted shows a dimmed
    /// pair (alpha 120) 5 px either side of centre. The smoothing mode of the shared Graphics is
    /// saved and restored around the drawing.
    /// </summary>
    private void PaintSortButton(DataGridView g, int idx, Rectangle b, Graphics gr)
    {
        var th = ThemeManager.Current;
        var line = th.SortGlyph;
        var rr = SortButtonLocalRect(g, idx);
        var rc = new Rectangle(b.Left + rr.X, b.Top + rr.Y, rr.Width, rr.Height);

        var sm = gr.SmoothingMode;
        gr.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(th.Border)) gr.DrawRectangle(pen, rc);

        var dir = SortDirFor(g, idx);
        int ay = rc.Top + rc.Height / 2, ax = rc.Left + rc.Width / 2;
        if (dir == SortOrder.Ascending)
            DrawSortArrow(gr, ax, ay, true, line, 7, 12, 2f);
        else if (dir == SortOrder.Descending)
            DrawSortArrow(gr, ax, ay, false, line, 7, 12, 2f);
        else
        {
            var dim = Color.FromArgb(120, line);
            DrawSortArrow(gr, ax - 5, ay, true, dim, 5, 11, 1.4f);
            DrawSortArrow(gr, ax + 5, ay, false, dim, 5, 11, 1.4f);
        }
        gr.SmoothingMode = sm;

        // A sort priority is drawn only when positive, 4 px to the right of the button, in the
        // rest of the cell width.
        int prio = SortPriorityFor(g, idx);
        if (prio > 0)
        {
            int px = rc.Right + 4;
            TextRenderer.DrawText(gr, prio.ToString(), g.Font,
                new Rectangle(px, b.Top, b.Right - px - 2, b.Height), line,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Returns the button rectangle relative to the header cell's top-left corner. Left edge = 6 px
    /// text inset + text width + 12 for a mode column's triangle + 5 px gap. For example, 40 px
    /// text in a mode column gives 6+40+12+5 = 63. Height is header height minus Px(10), centred
    /// vertically; width is Px(30).
    /// </summary>
    private Rectangle SortButtonLocalRect(DataGridView g, int col)
    {
        int tw = TextRenderer.MeasureText(g.Columns[col].HeaderText, g.Font).Width;
        int modeInd = IsModeColumn(g, col) ? 12 : 0;
        int left = 6 + tw + modeInd + 5;
        int headerH = g.ColumnHeadersHeight;
        int h = headerH - UiLayout.Px(10);
        return new Rectangle(left, (headerH - h) / 2, UiLayout.Px(30), h);
    }

    private static void DrawSortArrow(Graphics gr, int cx, int cy, bool up,
        Color color, int w, int h, float pw)
        => UiLayout.DrawSortArrow(gr, cx, cy, up, color, w, h, pw);

    /// <summary>
    /// Lays out mode-column headers like other headers, then adds a filled triangle after the text
    /// before the sort button.
    /// </summary>
    private void PaintModeHeader(DataGridView g, DataGridViewCellPaintingEventArgs e)
    {
        e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
        var gr = e.Graphics;
        if (gr == null) { e.Handled = true; return; }
        var b = e.CellBounds;
        var th = ThemeManager.Current;
        var font = g.Font;
        var text = g.Columns[e.ColumnIndex].HeaderText;
        int tw = TextRenderer.MeasureText(text, font).Width;
        TextRenderer.DrawText(gr, text, font,
            new Rectangle(b.Left + 6, b.Top, tw + 4, b.Height), th.HeaderText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
            TextFormatFlags.NoPadding);

        var sm = gr.SmoothingMode;
        gr.SmoothingMode = SmoothingMode.AntiAlias;
        // The triangle is centred 8 px after the text and spans ±4 px, ending at text width + 12,
        // which matches modeInd in SortButtonLocalRect.
        int mx = b.Left + 6 + tw + 8, my = b.Top + b.Height / 2;
        using (var br = new SolidBrush(th.HeaderText))
            gr.FillPolygon(br, new Point[] { new(mx - 4, my - 2), new(mx + 4, my - 2), new(mx, my + 3) });
        gr.SmoothingMode = sm;

        PaintSortButton(g, e.ColumnIndex, b, gr);
        e.Handled = true;
    }

    /// <summary>
    /// Maps a grid to its sort state by reference; any grid not listed, including _grid, gets
    /// _tableSort.
    /// </summary>
    private SortState StateFor(DataGridView g)
    {
        if (ReferenceEquals(g, _textGrid))
            return _textSort;
        if (ReferenceEquals(g, _docGrid))
            return _docSort;
        if (ReferenceEquals(g, _imageGrid))
            return _imageSort;
        if (ReferenceEquals(g, _nameGrid))
            return _nameSort;
        if (ReferenceEquals(g, _scanGrid))
            return _scanSort;
        if (ReferenceEquals(g, _allGrid))
            return _allSort;

        return _tableSort;
    }

    /// <summary>
    /// Unknown grids report no direction instead of falling through to _tableSort; _grid is listed,
    /// so it reads _tableSort's direction.
    /// </summary>
    private SortOrder SortDirFor(DataGridView g, int col)
        => !ReferenceEquals(g, _grid) && !ReferenceEquals(g, _textGrid) && !ReferenceEquals(g, _docGrid)
           && !ReferenceEquals(g, _imageGrid) && !ReferenceEquals(g, _nameGrid)
           && !ReferenceEquals(g, _scanGrid) && !ReferenceEquals(g, _allGrid)
            ? SortOrder.None
            : StateFor(g).DirFor(col);

    private int SortPriorityFor(DataGridView g, int col)
        => StateFor(g).PriorityFor(col);

    /// <summary>Path for context-menu / tooltip actions for a grid row.</summary>
    private string? FilePathForRow(DataGridView g, int row)
    {
        // Each grid's row index points into that grid's own view list; out-of-range rows and
        // unknown grids return null. Rows of the all grid resolve their path through AllFilePath.
        if (ReferenceEquals(g, _grid))
            return row >= 0 && row < _view.Count ? _view[row].FilePath : null;
        if (ReferenceEquals(g, _textGrid))
            return row >= 0 && row < _textView.Count ? _textView[row].FilePath : null;
        if (ReferenceEquals(g, _docGrid))
            return row >= 0 && row < _docView.Count ? _docView[row].FilePath : null;
        if (ReferenceEquals(g, _imageGrid))
            return row >= 0 && row < _imageView.Count ? _imageView[row].FilePath : null;
        if (ReferenceEquals(g, _nameGrid))
            return row >= 0 && row < _nameView.Count ? _nameView[row].FilePath : null;
        if (ReferenceEquals(g, _scanGrid))
            return row >= 0 && row < _scanView.Count ? _scanView[row].FilePath : null;
        if (ReferenceEquals(g, _allGrid))
            return row >= 0 && row < _allView.Count ? AllFilePath(_allView[row]) : null;
        return null;
    }

    private void Grid_CellToolTip(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        // Tooltips appear only on folder-column body cells and show the parent directory of the
        // row's file; a path with no directory part yields an empty tip.
        if (e.RowIndex < 0 || sender is not DataGridView g || !IsFolderColumn(g, e.ColumnIndex)) return;
        string? path = FilePathForRow(g, e.RowIndex);
        if (path != null)
            e.ToolTipText = Path.GetDirectoryName(path) ?? string.Empty;
    }

    /// <summary>Opens the folder containing <paramref name="filePath"/> in Explorer (best-effort).</summary>
    private static void OpenFolder(string filePath)
    {
        // Returns quietly when the path has no directory part or the directory no longer exists.
        string? dir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return;

        ProcessLauncher.TryOpenFolder("MainForm.OpenFolder", dir, AppLog.Level.Warn);
    }

    /// <summary>
    /// MemberNotNull tells nullable analysis that these four fields are set once this method
    /// returns.
    /// </summary>
    [MemberNotNull(nameof(_copyItem), nameof(_openFileItem), nameof(_openFolderItem), nameof(_cellMenu))]
    private void BuildCellMenu()
    {
        _copyItem = new ToolStripMenuItem(L("CopyMenu"), ToolbarIcons.Copy());
        _copyItem.Click += CopyCell_Click;
        _openFileItem = new ToolStripMenuItem(L("OpenFileMenu"), ToolbarIcons.OpenFile());
        _openFileItem.Click += OpenFileMenu_Click;
        _openFolderItem = new ToolStripMenuItem(L("OpenFolderMenu"), ToolbarIcons.Folder());
        _openFolderItem.Click += OpenFolderMenu_Click;

        _cellMenu = new ContextMenuStrip();
        _cellMenu.Items.AddRange(new ToolStripItem[] { _copyItem, _openFileItem, _openFolderItem });
        // Extra text items are appended after the three fixed items, and the theme is applied
        // last, after all items exist.
        AddCellTextMenuItems(_cellMenu);
        ThemeManager.ApplyToolStrip(_cellMenu);
    }

    private void Grid_CellContextMenu(object? sender, DataGridViewCellContextMenuStripNeededEventArgs e)
    {
        // Row-header clicks (column -1) still reach here. Math.Max makes column 0 current, while
        // _menuCol keeps -1, so Copy then does nothing.
        if (e.RowIndex < 0 || sender is not DataGridView g) return;
        _menuGrid = g;
        _menuRow = e.RowIndex;
        _menuCol = e.ColumnIndex;
        // Right-click a cell: make it the current cell, then show the cell menu.
        g.CurrentCell = g[Math.Max(0, e.ColumnIndex), e.RowIndex];
        e.ContextMenuStrip = _cellMenu;
    }

    private void CopyCell_Click(object? sender, EventArgs e)
    {
        // The stored row and column come from the last right-click, not the current selection.
        if (_menuGrid == null || _menuRow < 0 || _menuCol < 0) return;
        string text = _menuGrid[_menuCol, _menuRow].Value?.ToString() ?? string.Empty;
        try
        {
            // An empty value clears the clipboard, since Clipboard.SetText rejects empty text.
            // Clipboard errors, e.g. when another process holds it, are logged and not rethrown.
            if (text.Length > 0) Clipboard.SetText(text); else Clipboard.Clear();
        }
        catch (Exception ex)
        {
            AppLog.Warn("MainForm.CopyCell", ex);
        }
    }

    private void OpenFileMenu_Click(object? sender, EventArgs e)
    {
        if (_menuGrid == null || _menuRow < 0) return;
        // Reuses the double-click handlers with column 0, whatever column was right-clicked. The
        // name and all grids index their views directly, so their rows are bounds-checked here.
        // Scan-grid rows open the file only if it still exists.
        var args = new DataGridViewCellEventArgs(0, _menuRow); // drive the existing jump-open path
        if (ReferenceEquals(_menuGrid, _grid)) Grid_CellDoubleClick(_grid, args);
        else if (ReferenceEquals(_menuGrid, _textGrid)) TextGrid_CellDoubleClick(_textGrid, args);
        else if (ReferenceEquals(_menuGrid, _docGrid)) DocGrid_CellDoubleClick(_docGrid, args);
        else if (ReferenceEquals(_menuGrid, _imageGrid)) ImageGrid_CellDoubleClick(_imageGrid, args);
        else if (ReferenceEquals(_menuGrid, _allGrid) && _menuRow < _allView.Count)
            OpenAllRow(_allView[_menuRow], false);
        else if (ReferenceEquals(_menuGrid, _nameGrid) && _menuRow < _nameView.Count)
            OpenNameEntry(_nameView[_menuRow], false);
        else if (ReferenceEquals(_menuGrid, _scanGrid))
        {
            string? path = FilePathForRow(_scanGrid, _menuRow);
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                ProcessLauncher.TryOpenFile("MainForm.OpenFileMenu", path, this, AppLog.Level.Warn);
        }
    }

    private void OpenFolderMenu_Click(object? sender, EventArgs e)
    {
        if (_menuGrid == null || _menuRow < 0) return;
        // Name-grid rows, and name-search results shown in the all grid, open through
        // OpenNameEntry with the folder flag set. Other grids open the containing folder of the
        // row's path.
        if (ReferenceEquals(_menuGrid, _nameGrid))
        {
            if (_menuRow < _nameView.Count) OpenNameEntry(_nameView[_menuRow], true);
            return;
        }
        if (ReferenceEquals(_menuGrid, _allGrid) && _menuRow < _allView.Count
            && _allView[_menuRow].Item is NameSearchResult nar)
        {
            OpenNameEntry(nar, true);
            return;
        }
        string? path = FilePathForRow(_menuGrid, _menuRow);
        if (path != null) OpenFolder(path);
    }

    private void ShowJumpFallback(string appName)
    {
        // Only updates the status bar; no dialog is shown.
        _statusLabel.Text = Msg.BuildText("StatusJumpFallback", appName);
    }

    private void ShowOfficeBusy(string appName)
    {
        // Activate brings the form forward so the warning is not hidden behind the external
        // application.
        Activate();
        Msg.Warn(this, "MsgOfficeBusy", appName);
    }

    private void ShowLibreOfficeTimedOut()
    {
        Activate();
        Msg.Warn(this, "MsgLoTimedOut");
    }

    /// <summary>
    /// Opens a table hit in LibreOffice Calc at the most specific target its kind allows, then
    /// reports the outcome.
    /// </summary>
    private void LibreOfficeTableJump(SearchResult r, string exePath)
    {
        // Hidden-shape hits open at their nav cell with no value. Shapes, charts and slicers open
        // at the shape with the cell value; image-text hits open at the shape with no text;
        // comments open at the note. Anything else opens at a cell: NavCell when non-empty, else
        // CellAddress for Cell hits. Only Cell hits in .csv files also pass the cell value.
        var outcome = r.HiddenShape
            ? LibreOfficeNavigator.OpenAtCell(r.FilePath, r.SheetName, r.NavCell, string.Empty)
            : r.Kind is HitKind.Shape or HitKind.Chart or HitKind.Slicer
                ? LibreOfficeNavigator.OpenAtShape(r.FilePath, r.SheetName, r.ShapeName, r.CellValue, r.NavCell)
                : r.Kind == HitKind.ImageText
                    ? LibreOfficeNavigator.OpenAtShape(r.FilePath, r.SheetName, r.ShapeName, string.Empty, r.NavCell)
                : r.Kind == HitKind.Comment
                    ? LibreOfficeNavigator.OpenAtNote(r.FilePath, r.SheetName, r.NavCell)
                    : LibreOfficeNavigator.OpenAtCell(r.FilePath, r.SheetName,
                        r.NavCell.Length > 0 ? r.NavCell : r.Kind == HitKind.Cell ? r.CellAddress : string.Empty,
                        r.Kind == HitKind.Cell && r.FilePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                            ? r.CellValue
                            : string.Empty);
        // Opened is checked first; its request can ask for a hidden-sheet or CSV-reopened notice,
        // and any other request goes through NotifyAfterJump. Busy and timeout each show their own
        // warning, and cancel does nothing.
        if (outcome.Opened)
        {
            if (outcome.Request == AppSettingRequest.LibreOfficeHiddenSheet)
            {
                Activate();
                Msg.Info(this, "MsgHiddenSheetNoJump", r.SheetName, "LibreOffice Calc");
            }
            else if (outcome.Request == AppSettingRequest.LibreOfficeCsvReopened)
            {
                Activate();
                Msg.Info(this, "MsgLoCsvReopened");
            }
            else
            {
                NotifyAfterJump(outcome.Request, HiddenTargetNotice.KeyForLibreOffice(r),
                    HiddenCellOf(r), "LibreOffice Calc", "HiddenShapeOpenedSheet");
            }
        }
        else if (outcome.IsBusy)
            ShowOfficeBusy("LibreOffice");
        else if (outcome.IsTimedOut)
            ShowLibreOfficeTimedOut();
        else if (outcome.IsCancelled)
        {
            // Cancelled: no fallback.
        }
        else
        {
            ShowJumpFallback("LibreOffice");
            // Any other failure shows the fallback status and opens the whole file with the given
            // executable, with no position.
            ExternalOpener.OpenWithExe(exePath, r.FilePath, 0, 0, 0);
        }
    }

    /// <summary>
    /// gid "g3"/"g9" take the slide navigator calls (reported as Impress) and "g2"/"g8" the Writer
    /// calls. Property hits and any other gid only open the file. Hidden-shape hits open at the
    /// slide for the slide gids and open the file otherwise.
    /// </summary>
    private void LibreOfficeDocJump(DocSearchResult r, MatchSpot spot, string gid, string exePath)
    {
        // Slide branch order matters: chart, form control, math, link, image text and section
        // names are checked before notes and plain slide text. In the Writer branch, image text
        // outside the body only opens the file, form controls count only when not paragraph side
        // text, and SmartArt passes Order while other text passes -1.
        var outcome = r.Part == DocPartKind.Property
            ? LibreOfficeNavigator.OpenFile(r.FilePath)
            : r.InHiddenShape
                ? ((gid == "g3" || gid == "g9")
                    ? LibreOfficeNavigator.OpenAtSlide(r.FilePath, r.Order, spot, true)
                    : LibreOfficeNavigator.OpenFile(r.FilePath))
                : (gid == "g3" || gid == "g9")
                    ? (r.IsChart
                        ? LibreOfficeNavigator.OpenAtSlideChart(r.FilePath, r.Order, r.PartIndex)
                        : r.IsFormControl
                            ? LibreOfficeNavigator.OpenAtSlideControl(r.FilePath, r.Order, r.AltShapeName, r.LineText)
                            : r.IsMathObject
                                ? LibreOfficeNavigator.OpenAtSlideMath(r.FilePath, r.Order, r.PartIndex)
                                : r.IsLinkUrl
                                    ? LibreOfficeNavigator.OpenAtSlideLink(r.FilePath, r.Order, r.LineText, r.Part == DocPartKind.Notes)
                                    : r.ContentKind == SearchContentKind.ImageText
                                        ? LibreOfficeNavigator.OpenAtSlideImage(r.FilePath, r.Order, r.AltShapeName, r.ImageNo)
                                        : r.ContentKind == SearchContentKind.SectionNames
                                            ? LibreOfficeNavigator.OpenAtSlide(r.FilePath, r.Order, spot, true)
                                            : r.Part == DocPartKind.Notes
                                                ? LibreOfficeNavigator.OpenAtNotes(r.FilePath, r.Order, spot)
                                                : LibreOfficeNavigator.OpenAtSlide(r.FilePath, r.Order, spot, r.IsComment))
                    : (gid == "g2" || gid == "g8")
                        ? (r.IsChart
                            ? LibreOfficeNavigator.OpenAtWriterChart(r.FilePath, r.PartIndex)
                            : r.ContentKind == SearchContentKind.ImageText && r.Part != DocPartKind.Body
                                ? LibreOfficeNavigator.OpenFile(r.FilePath)
                            : r.ContentKind == SearchContentKind.ImageText
                                ? LibreOfficeNavigator.OpenAtWriterImage(
                                    r.FilePath, spot, r.AltShapeName, r.ImageNo)
                            : r.IsFormControl && !r.IsParagraphSideText
                                ? LibreOfficeNavigator.OpenAtWriterControl(
                                    r.FilePath, r.AltShapeName, r.LineText)
                            : r.IsMathObject
                                ? LibreOfficeNavigator.OpenAtWriterMath(r.FilePath, r.PartIndex)
                            : r.IsLinkUrl
                                ? LibreOfficeNavigator.OpenAtWriterLink(r.FilePath, r.LineText)
                                : LibreOfficeNavigator.OpenAtText(
                                r.FilePath, spot, r.IsShape, r.IsComment, r.CommentIndex,
                                r.Part, r.PartIndex, r.IsSmartArt ? r.Order : -1))
                        : LibreOfficeNavigator.OpenFile(r.FilePath);
        // The gid again picks the application name and notice key; document hits pass an empty
        // hidden-cell argument.
        if (outcome.Opened)
        {
            bool isImpress = gid == "g3" || gid == "g9";
            NotifyAfterJump(outcome.Request, HiddenTargetNotice.KeyForLibreOffice(r), "",
                isImpress ? "LibreOffice Impress" : "LibreOffice Writer",
                isImpress ? "HiddenShapeOpenedSlide" : "HiddenShapeOpenedDoc");
        }
        else if (outcome.IsBusy)
            ShowOfficeBusy("LibreOffice");
        else if (outcome.IsTimedOut)
            ShowLibreOfficeTimedOut();
        else if (outcome.IsCancelled)
        {
            // Cancelled: no fallback.
        }
        else
        {
            ShowJumpFallback("LibreOffice");
            ExternalOpener.OpenWithExe(exePath, r.FilePath, 0, 0, 0);
        }
    }

    /// <summary>
    /// The row is checked against _view because OpenFileMenu_Click also calls this with a row
    /// stored at right-click. Folder-column clicks set the folder flag for OpenTableHit.
    /// </summary>
    private void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _view.Count) return;
        OpenTableHit(_view[e.RowIndex], IsFolderColumn(_grid, e.ColumnIndex));
    }
}
