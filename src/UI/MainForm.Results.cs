/*
 * Supplies cell values to the virtual-mode result grids and sets their column widths. Each
 * CellValueNeeded handler maps a column index to a field of the row in its own view list. Folder
 * and timestamp columns are formatted by the current column-mode settings and the shared timestamp
 * cache. Widths start from BaseColumnWidth, which leaves room for the header text, the sort button
 * and any sort-priority number; auto-fit then widens visible columns to at most twice that base.
 * All width changes are wrapped in BeginCodeColumnWidths/EndCodeColumnWidths. ApplyNormalSort
 * restores the default order and clears the table sort.
 */
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm
{
    // ================================================================== 結果表

    private void Grid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        // Row indexes outside the view leave the value unset.
        if (e.RowIndex < 0 || e.RowIndex >= _view.Count) return;
        var r = _view[e.RowIndex];
        switch (e.ColumnIndex)
        {
            case ColFileName: e.Value = r.FileName; break;
            case ColExt: e.Value = r.Extension; break;
            case ColFolder: e.Value = FolderText(r.FilePath); break;
            case ColSheet: e.Value = r.SheetDisplay; break;
            case ColCell: e.Value = r.CellColumn; break;
            case ColCategory: e.Value = r.CategoryColumn; break;
            case ColType: e.Value = TypeLabel(r.ValueType); break;
            case ColValueFmt: e.Value = r.Display; break;
            case ColValueRaw: e.Value = r.CellValue; break;
            case ColCreated: e.Value = CreatedText(r.FilePath); break;
            case ColModified: e.Value = ModifiedText(r.FilePath); break;
            // Unknown column indexes get an empty cell.
            default: e.Value = null; break;
        }
    }

    // 列名と ▲▼ ボタンが重ならない幅を各列の最小幅にする
    private void FitColumnWidthToSortButton(DataGridView g)
    {
        // Width changes made here are bracketed by Begin/EndCodeColumnWidths, with the end call in
        // finally.
        BeginCodeColumnWidths(g);
        try
        {
            foreach (DataGridViewColumn col in g.Columns)
            {
                int baseWidth = BaseColumnWidth(g, col.Index);
                // Fill columns are switched to None so the width set below is kept.
                if (col.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // The minimum is lowered first so a column whose old minimum was larger can shrink
                // to its base width; it is then raised to that base.
                col.MinimumWidth = 5;
                col.Width = baseWidth;
                col.MinimumWidth = baseWidth;
            }
        }
        finally
        {
            EndCodeColumnWidths(g, false);
        }
    }

    // 見出し + ▲▼ ボタン + 優先番号 + 余白。
    // 日時列は表示形式ごとの最小幅を下回らない
    private int BaseColumnWidth(DataGridView g, int col)
    {
        var rect = SortButtonLocalRect(g, col);
        int btnRight = rect.Right;
        int sortPri = SortPriorityFor(g, col);
        // For example, a button ending at 80, priority 2 and a digit width of 7 give 80 + 4 + 7 +
        // 2 = 93, so the base width is 103.
        if (sortPri > 0)
            btnRight += 4
                + TextRenderer.MeasureText(sortPri.ToString(), g.Font).Width
                + 2;
        int baseWidth = btnRight + 10;
        // DateColumnWithTime is null for non-date columns; true or false selects the date-time or
        // date-only minimum.
        if (DateColumnWithTime(g, col) is { } t)
        {
            baseWidth = Math.Max(
                baseWidth,
                UiLayout.Px(t ? DateColumnWidthDateTime : DateColumnWidthDate));
        }

        return baseWidth;
    }

    /// <summary>全結果表の列幅を整える。自動調整が有効なら可視行の内容幅に合わせる。</summary>
    private void ApplyResultColumnWidths()
    {
        // Covers all seven result grids, visible or not.
        foreach (var g in new[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
            ApplyResultColumnWidths(g);
    }

    private void ApplyResultColumnWidths(DataGridView g)
    {
        FitColumnWidthToSortButton(g);
        // Simple-mode grids use their own fitting regardless of the AutoFitColumns setting.
        if (IsSimpleModeGrid(g))
        {
            FitSimpleColumns();
            return;
        }

        if (_settings.AutoFitColumns)
            AutoFitColumnsToVisible(g);
    }

    private void AutoFitColumnsToVisible(DataGridView g)
    {
        if (IsSimpleModeGrid(g))
        {
            FitSimpleColumns();
            return;
        }

        BeginCodeColumnWidths(g);
        try
        {
            foreach (DataGridViewColumn col in g.Columns)
            {
                if (!col.Visible) continue;
                int baseWidth = BaseColumnWidth(g, col.Index);
                int visW = VisibleContentWidth(g, col.Index);
                // The content width is clamped between the base width and twice the base. With
                // base 100, content 250 gives 200, content 60 gives 100, and no content keeps 100.
                int target = visW > 0
                    ? Math.Clamp(visW, baseWidth, baseWidth * 2)
                    : baseWidth;
                // The width is assigned only when it changes, which avoids needless column
                // resizes.
                if (col.Width != target) col.Width = target;
            }
        }
        finally
        {
            EndCodeColumnWidths(g, false);
        }
    }

    private static int VisibleContentWidth(DataGridView g, int col)
        => UiLayout.VisibleContentWidth(g, col);

    private void Grid_ColumnDividerDoubleClick(object? sender, DataGridViewColumnDividerDoubleClickEventArgs e)
    {
        if (sender is not DataGridView g || e.ColumnIndex < 0) return;
        int baseWidth = BaseColumnWidth(g, e.ColumnIndex);
        int visW = VisibleContentWidth(g, e.ColumnIndex);
        // A divider double-click has no upper cap, unlike auto-fit, and never goes below the base
        // width.
        g.Columns[e.ColumnIndex].Width = Math.Max(baseWidth, visW);
        e.Handled = true;
    }

    private DataGridView? ActiveResultGrid()
    {
        // Maps the selected tab to its grid, or null when no result tab matches.
        if (_resultTabs.SelectedTab == _tableTab) return _grid;
        if (_resultTabs.SelectedTab == _textTab) return _textGrid;
        if (_resultTabs.SelectedTab == _docTab) return _docGrid;
        if (_resultTabs.SelectedTab == _imageTab) return _imageGrid;
        if (_resultTabs.SelectedTab == _nameTab) return _nameGrid;
        if (_resultTabs.SelectedTab == _allTab) return _allGrid;
        if (_resultTabs.SelectedTab == _scanTab) return _scanGrid;
        return null;
    }

    private void AutoFitAllVisible()
    {
        // Unlike ApplyResultColumnWidths, this skips the base-width pass and only refits content.
        foreach (var g in new[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
        {
            if (IsSimpleModeGrid(g))
                FitSimpleColumns();
            else if (_settings.AutoFitColumns)
                AutoFitColumnsToVisible(g);
        }
    }

    // ---------------------------------------------------------------- ソート

    private string FolderText(string filePath)
        => ResultColumnModes.FolderText(filePath, FolderFullPath);

    /// <summary>
    /// Only the exact value "DateTime" shows the time; any other value shows the date only.
    /// </summary>
    private bool CreatedWithTime => _settings.CreatedColumnMode == "DateTime";
    private bool ModifiedWithTime => _settings.ModifiedColumnMode == "DateTime";

    private string CreatedText(string filePath)
        => FileTimestampCache.Format(FileTimestampCache.Get(filePath).Created, CreatedWithTime);

    private string ModifiedText(string filePath)
        => FileTimestampCache.Format(FileTimestampCache.Get(filePath).Modified, ModifiedWithTime);

    private ResultColumnModes.Options CurrentColumnModes()
        => new(FolderFullPath, CreatedWithTime, ModifiedWithTime);

    private static int CompareTimestamp(string pathA, string pathB, bool created)
    {
        var (ca, ma) = FileTimestampCache.Get(pathA);
        var (cb, mb) = FileTimestampCache.Get(pathB);
        DateTime? a = created ? ca : ma;
        DateTime? b = created ? cb : mb;
        // Missing timestamps sort after present ones, and two missing timestamps compare equal.
        if (!a.HasValue) return b.HasValue ? 1 : 0; // 日時のないものは後ろに並べる
        if (!b.HasValue) return -1;
        return a.Value.CompareTo(b.Value);
    }

    private static string TypeLabel(CellValueType t) => t switch
    {
        CellValueType.Number => L("TypeNumber"),
        CellValueType.Date => L("TypeDate"),
        CellValueType.Boolean => L("TypeBoolean"),
        _ => L("TypeString"),
    };

    private void TextGrid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _textView.Count) return;
        var r = _textView[e.RowIndex];
        switch (e.ColumnIndex)
        {
            case 0: e.Value = r.FileName; break;
            case 1: e.Value = r.Extension; break;
            case 2: e.Value = FolderText(r.FilePath); break;
            case 3: e.Value = r.LineNumber; break;
            case 4: e.Value = r.Column; break;
            case 5: e.Value = r.LineContent; break;
            case 6: e.Value = CreatedText(r.FilePath); break;
            case 7: e.Value = ModifiedText(r.FilePath); break;
            default: e.Value = null; break;
        }
    }

    private void DocGrid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _docView.Count) return;
        var r = _docView[e.RowIndex];
        switch (e.ColumnIndex)
        {
            case 0: e.Value = r.FileName; break;
            case 1: e.Value = r.Extension; break;
            case 2: e.Value = FolderText(r.FilePath); break;
            case 3: e.Value = r.AnchorDisplay; break;
            case 4: e.Value = r.CategoryDisplay; break;
            case 5: e.Value = r.LineText; break;
            case 6: e.Value = CreatedText(r.FilePath); break;
            case 7: e.Value = ModifiedText(r.FilePath); break;
            default: e.Value = null; break;
        }
    }

    private void NameGrid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _nameView.Count) return;
        var r = _nameView[e.RowIndex];
        switch (e.ColumnIndex)
        {
            case 0: e.Value = FolderText(r.FilePath); break;
            case 1: e.Value = r.Name; break;
            case 2: e.Value = NameKindText(r); break;
            case 3: e.Value = r.Extension; break;
            case 4: e.Value = CreatedText(r.FilePath); break;
            case 5: e.Value = ModifiedText(r.FilePath); break;
            default: e.Value = null; break;
        }
    }

    private static string NameKindText(NameSearchResult r)
        => r.IsDirectory ? L("NameKindFolder") : L("NameKindFile");

    private void ScanGrid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _scanView.Count) return;
        var f = _scanView[e.RowIndex];
        switch (e.ColumnIndex)
        {
            case 0: e.Value = FolderText(f.FilePath); break;
            case 1: e.Value = f.FileName; break;
            // Unsupported files show a blank hit count; a supported file with no recorded hits
            // shows 0.
            case 2: e.Value = f.IsUnsupported ? null : _hitCounts.GetValueOrDefault(f.FilePath); break;
            case 3: e.Value = KindText(f); break;
            case 4: e.Value = NoteText(f); break;
            case 5: e.Value = CreatedText(f.FilePath); break;
            case 6: e.Value = ModifiedText(f.FilePath); break;
            default: e.Value = null; break;
        }
    }

    // 走査ファイル表の備考: 非対応理由、スキップ理由、ロック中、Google 取得失敗の順に出す
    private string NoteText(ScannedFile f)
    {
        // Only the first matching note is shown, following the precedence given above.
        if (f.UnsupportedKey != null) return L(f.UnsupportedKey);
        if (_skipReasons.TryGetValue(f.FilePath, out var note)) return L(note);
        // Locked paths are matched without regard to case.
        if (_lockedFiles.Contains(f.FilePath, StringComparer.OrdinalIgnoreCase)) return L("ScanLockedNote");
        if (_googleFailureNotes.TryGetValue(f.FilePath, out var googleNote)) return L(googleNote);
        return string.Empty;
    }

    private static string KindText(ScannedFile f)
    {
        var parts = new List<string>(3);
        if (f.InTable) parts.Add(L("KindTable"));
        // A file found by the document scan is labelled as an image when it is an image file.
        if (f.InDoc) parts.Add(L(FileScanner.IsImageFile(f.FilePath) ? "KindImage" : "KindDoc"));
        if (f.InText) parts.Add(L("KindText"));
        // The labels are joined with "/", giving an empty string when the file is in no category.
        return string.Join("/", parts);
    }

    private void ApplyNormalSort()
    {
        // _results is sorted in place and then copied, so later view changes do not reorder
        // _results.
        _results.Sort(CompareNormalOrder);
        _view = new List<SearchResult>(_results);
        _tableSort.Clear();
        UpdateSortGlyphs();
        // The row count is reset and the grid invalidated, so the virtual grid fetches every cell
        // again from the new view.
        _grid.RowCount = _view.Count;
        _grid.Invalidate();
    }
}
