/*
 * Orders search results and manages the main form's result tabs and grid column layout. Each
 * result kind keeps a base list in a fixed normal order and a separate view list that its grid
 * shows. When that kind's column sort state is non-empty, the view is rebuilt with a multi-key
 * comparer that falls back to the normal order. Tab visibility and order are held as string keys,
 * mapped to and from tab pages, and written to settings after each change. The tab right-click
 * menu hides, shows and reorders tabs, and a column drag saves the grid's new column order once
 * the drag's events have settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    #region 点选栏位排序功能

    /// <summary>
    /// Normal order for text results compares file path, then file name, ordinally and ignoring
    /// case, then line number, then column.
    /// </summary>
    private static int CompareTextNormalOrder(TextSearchResult a, TextSearchResult b)
    {
        int c = string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;
        c = string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;
        c = a.LineNumber.CompareTo(b.LineNumber);
        if (c != 0) return c;
        return a.Column.CompareTo(b.Column);
    }

    /// <summary>
    /// Sorts the base list in place, then copies it into the view so a later manual sort orders
    /// only the copy. Clearing _textSort marks the view as being back in normal order, and RowCount
    /// is reset so the grid row count matches the view before repainting.
    /// </summary>
    private void ApplyTextNormalSort()
    {
        _textResults.Sort(CompareTextNormalOrder);
        _textView = new List<TextSearchResult>(_textResults);
        _textSort.Clear();
        _textGrid.RowCount = _textView.Count;
        _textGrid.Invalidate();
    }

    /// <summary>
    /// Document results use the same four keys as text results: path, name, line, column.
    /// </summary>
    private static int CompareDocNormalOrder(DocSearchResult a, DocSearchResult b)
    {
        int c = string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;
        c = string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;
        c = a.LineNumber.CompareTo(b.LineNumber);
        if (c != 0) return c;
        return a.Column.CompareTo(b.Column);
    }

    /// <summary>
    /// Same steps as the text version, for the document list, view, sort state and grid.
    /// </summary>
    private void ApplyDocNormalSort()
    {
        _docResults.Sort(CompareDocNormalOrder);
        _docView = new List<DocSearchResult>(_docResults);
        _docSort.Clear();
        _docGrid.RowCount = _docView.Count;
        _docGrid.Invalidate();
    }

    /// <summary>
    /// For each result kind, with no column sort the normal sort runs and also clears the sort
    /// state; otherwise the base list is put back into normal order and the manual view is rebuilt
    /// from it. Image results are ordered with the document comparer.
    /// </summary>
    private void ReapplySortsAfterMerge()
    {
        if (_tableSort.Count == 0) ApplyNormalSort(); else { _results.Sort(CompareNormalOrder); ApplyManualSort(); }
        if (_textSort.Count == 0) ApplyTextNormalSort(); else { _textResults.Sort(CompareTextNormalOrder); ApplyTextManualSort(); }
        if (_docSort.Count == 0) ApplyDocNormalSort(); else { _docResults.Sort(CompareDocNormalOrder); ApplyDocManualSort(); }
        if (_imageSort.Count == 0) ApplyImageNormalSort(); else { _imageResults.Sort(CompareDocNormalOrder); ApplyImageManualSort(); }
        if (_nameSort.Count == 0) ApplyNameNormalSort(); else { _nameResults.Sort(CompareNameNormalOrder); ApplyNameManualSort(); }
        // The combined tab is rebuilt last, after every per-kind list has been re-sorted.
        ApplyAllManualSort();
    }

    /// <summary>
    /// Name results are ordered by full path only, so two entries with equal paths compare as
    /// equal.
    /// </summary>
    private static int CompareNameNormalOrder(NameSearchResult a, NameSearchResult b)
    {
        return string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyNameNormalSort()
    {
        _nameResults.Sort(CompareNameNormalOrder);
        _nameView = new List<NameSearchResult>(_nameResults);
        _nameSort.Clear();
        _nameGrid.RowCount = _nameView.Count;
        _nameGrid.Invalidate();
    }

    /// <summary>
    /// With no sort keys the view is a plain copy of the base list; otherwise a copy is sorted, so
    /// _nameResults stays in normal order.
    /// </summary>
    private void ApplyNameManualSort()
    {
        if (_nameSort.Count == 0) _nameView = new List<NameSearchResult>(_nameResults);
        else
        {
            var list = new List<NameSearchResult>(_nameResults);
            list.Sort(CompareNameByOrder);
            _nameView = list;
        }
        _nameGrid.RowCount = _nameView.Count;
        _nameGrid.Invalidate();
    }

    /// <summary>
    /// Keys are tried in _nameSort.Order and the first non-zero result wins, with the sign flipped
    /// for descending keys. Example: Order [3, 1] with 3 descending sorts by extension Z to A, then
    /// by name. Ties fall back to normal order so the result does not depend on the unstable
    /// List.Sort.
    /// </summary>
    private int CompareNameByOrder(NameSearchResult a, NameSearchResult b)
    {
        foreach (int idx in _nameSort.Order)
        {
            int c = KeyCompareName(idx, a, b);
            if (_nameSort.IsDescending(idx)) c = -c;
            if (c != 0) return c;
        }
        return CompareNameNormalOrder(a, b);
    }

    /// <summary>
    /// Key 2 compares b to a, so directories (true) come before files when ascending. Indexes
    /// outside 0 to 5 compare as equal and pass control to the next key.
    /// </summary>
    internal static int KeyCompareName(int idx, NameSearchResult a, NameSearchResult b) => idx switch
    {
        0 => string.Compare(FolderSortKey(a.FilePath), FolderSortKey(b.FilePath), StringComparison.OrdinalIgnoreCase),
        1 => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
        2 => b.IsDirectory.CompareTo(a.IsDirectory),
        3 => string.Compare(a.Extension, b.Extension, StringComparison.OrdinalIgnoreCase),
        4 => CompareTimestamp(a.FilePath, b.FilePath, true),
        5 => CompareTimestamp(a.FilePath, b.FilePath, false),
        _ => 0,
    };

    /// <summary>
    /// Same pattern as the name view: the base list is copied, and only the copy is sorted.
    /// </summary>
    private void ApplyTextManualSort()
    {
        if (_textSort.Count == 0) _textView = new List<TextSearchResult>(_textResults);
        else
        {
            var list = new List<TextSearchResult>(_textResults);
            list.Sort(CompareTextByOrder);
            _textView = list;
        }
        _textGrid.RowCount = _textView.Count;
        _textGrid.Invalidate();
    }

    /// <summary>
    /// Same key loop as CompareNameByOrder, falling back to the text normal order.
    /// </summary>
    private int CompareTextByOrder(TextSearchResult a, TextSearchResult b)
    {
        foreach (int idx in _textSort.Order)
        {
            int c = KeyCompareText(idx, a, b);
            if (_textSort.IsDescending(idx)) c = -c;
            if (c != 0) return c;
        }
        return CompareTextNormalOrder(a, b);
    }

    /// <summary>
    /// Keys 3 and 4 compare numbers; all other string keys compare ordinally, ignoring case.
    /// </summary>
    private int KeyCompareText(int idx, TextSearchResult a, TextSearchResult b) => idx switch
    {
        0 => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase),
        1 => string.Compare(a.Extension, b.Extension, StringComparison.OrdinalIgnoreCase),
        2 => string.Compare(FolderSortKey(a.FilePath), FolderSortKey(b.FilePath), StringComparison.OrdinalIgnoreCase),
        3 => a.LineNumber.CompareTo(b.LineNumber),
        4 => a.Column.CompareTo(b.Column),
        5 => string.Compare(a.LineContent, b.LineContent, StringComparison.OrdinalIgnoreCase),
        6 => CompareTimestamp(a.FilePath, b.FilePath, true),
        7 => CompareTimestamp(a.FilePath, b.FilePath, false),
        _ => 0,
    };

    /// <summary>
    /// Same view rebuild as the other kinds, for document results.
    /// </summary>
    private void ApplyDocManualSort()
    {
        if (_docSort.Count == 0) _docView = new List<DocSearchResult>(_docResults);
        else { var list = new List<DocSearchResult>(_docResults); list.Sort(CompareDocByOrder); _docView = list; }
        _docGrid.RowCount = _docView.Count;
        _docGrid.Invalidate();
    }

    /// <summary>
    /// Same key loop, using document keys and the document normal order.
    /// </summary>
    private int CompareDocByOrder(DocSearchResult a, DocSearchResult b)
    {
        foreach (int idx in _docSort.Order)
        {
            int c = KeyCompareDoc(idx, a, b);
            if (_docSort.IsDescending(idx)) c = -c;
            if (c != 0) return c;
        }
        return CompareDocNormalOrder(a, b);
    }

    /// <summary>
    /// Key 3 sorts by anchor through CompareDocAnchor rather than by line number.
    /// </summary>
    private int KeyCompareDoc(int idx, DocSearchResult a, DocSearchResult b) => idx switch
    {
        0 => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase),
        1 => string.Compare(a.Extension, b.Extension, StringComparison.OrdinalIgnoreCase),
        2 => string.Compare(FolderSortKey(a.FilePath), FolderSortKey(b.FilePath), StringComparison.OrdinalIgnoreCase),
        3 => CompareDocAnchor(a, b),
        4 => string.Compare(a.CategoryDisplay, b.CategoryDisplay, StringComparison.OrdinalIgnoreCase),
        5 => string.Compare(a.LineText, b.LineText, StringComparison.OrdinalIgnoreCase),
        6 => CompareTimestamp(a.FilePath, b.FilePath, true),
        7 => CompareTimestamp(a.FilePath, b.FilePath, false),
        _ => 0,
    };

    /// <summary>
    /// Anchor units are compared by their integer enum value first, and then by Order within the
    /// same unit.
    /// </summary>
    internal static int CompareDocAnchor(DocSearchResult a, DocSearchResult b)
    {
        int c = ((int)a.AnchorUnit).CompareTo((int)b.AnchorUnit);
        return c != 0 ? c : a.Order.CompareTo(b.Order);
    }

    /// <summary>
    /// Table results compare path, file name and sheet name, and only then the parsed cell address.
    /// </summary>
    private static int CompareNormalOrder(SearchResult a, SearchResult b)
    {
        int c = string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;
        c = string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;
        c = string.Compare(a.SheetName, b.SheetName, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;
        return CompareCellAddress(a.CellAddress, b.CellAddress);
    }

    /// <summary>
    /// Row is compared before column. Example: "B1" parses to (2, 1) and "A2" to (1, 2), so B1
    /// sorts first because row 1 is less than row 2.
    /// </summary>
    private static int CompareCellAddress(string a, string b)
    {
        var (ac, ar) = ParseCellRef(a);
        var (bc, br) = ParseCellRef(b);
        int r = ar.CompareTo(br);
        return r != 0 ? r : ac.CompareTo(bc);
    }

    /// <summary>
    /// Leading letters are read as base-26 digits with A = 1 and case ignored, and the digits that
    /// follow are read as the row. Example: "ab12" gives col 1, then 1*26+2 = 28, and row 12, so
    /// (28, 12). An empty string gives (0, 0).
    /// </summary>
    private static (int col, int row) ParseCellRef(string s)
    {
        int i = 0, col = 0;
        while (i < s.Length && char.IsLetter(s[i]))
        {
            col = col * 26 + (char.ToUpperInvariant(s[i]) - 'A' + 1);
            i++;
        }
        int row = 0;
        while (i < s.Length && char.IsDigit(s[i]))
        {
            row = row * 10 + (s[i] - '0');
            i++;
        }
        return (col, row);
    }

    #endregion

    #region 点页籤标头功能

    /// <summary>
    /// Returns the index into the kind flags; the combined and scan tabs have no kind and return
    /// -1.
    /// </summary>
    private int KindOfTab(TabPage page)
    {
        if (page == _tableTab) return 0;
        if (page == _docTab) return 1;
        if (page == _textTab) return 2;
        if (page == _nameTab) return 3;
        if (page == _imageTab) return ImageKindIndex;
        return -1;
    }

    /// <summary>
    /// Any page not listed, including the scan tab, maps to "scan".
    /// </summary>
    private string TabKey(TabPage page)
    {
        if (page == _allTab) return "all";
        if (page == _imageTab) return "image";
        if (page == _tableTab) return "table";
        if (page == _docTab) return "doc";
        if (page == _textTab) return "text";
        if (page == _nameTab) return "name";
        return "scan";
    }

    /// <summary>
    /// Inverse of TabKey; any unknown key maps to the scan tab.
    /// </summary>
    private TabPage TabOfKey(string key) => key switch
    {
        "all" => _allTab,
        "image" => _imageTab,
        "table" => _tableTab,
        "doc" => _docTab,
        "text" => _textTab,
        "name" => _nameTab,
        _ => _scanTab,
    };

    /// <summary>
    /// Keys of the pages currently in the tab control, in their displayed order.
    /// </summary>
    private List<string> VisibleTabKeys() => _resultTabs.TabPages.Cast<TabPage>().Select(TabKey).ToList();

    /// <summary>
    /// Available tabs, in default order, that are not currently shown.
    /// </summary>
    private List<string> HiddenTabKeys() =>
        TabOrder.Default.Where(k => IsTabAvailable(k) && !_resultTabs.TabPages.Contains(TabOfKey(k))).ToList();

    /// <summary>
    /// Unavailable tabs are not in the tab control, so their hidden flag is taken from the saved
    /// settings; otherwise it would be lost on save.
    /// </summary>
    private List<string> HiddenTabKeysToSave()
    {
        var saved = TabVisibility.Normalize(_settings.ResultHiddenTabs);
        return TabOrder.Default.Where(k => IsTabAvailable(k) ? !_resultTabs.TabPages.Contains(TabOfKey(k)) : saved.Contains(k)).ToList();
    }

    /// <summary>
    /// Combines the saved order with the currently visible keys through TabOrder.MergeVisible.
    /// </summary>
    private List<string> CurrentTabOrder() => TabOrder.MergeVisible(_settings.ResultTabOrder, VisibleTabKeys()).ToList();

    /// <summary>
    /// Rebuilds the page set from scratch in normalized order, leaving out tabs that are hidden in
    /// settings or not available.
    /// </summary>
    private void ApplyTabOrder(IEnumerable<string> order)
    {
        var ord = TabOrder.Normalize(order);
        var hidden = TabVisibility.Normalize(_settings.ResultHiddenTabs);
        var prevSelected = _resultTabs.SelectedTab;
        _resultTabs.SuspendLayout();
        try
        {
            _resultTabs.TabPages.Clear();
            foreach (var k in ord.Where(k => !hidden.Contains(k) && IsTabAvailable(k))) _resultTabs.TabPages.Add(TabOfKey(k));
            // The previous selection is restored only if that page is still shown.
            if (prevSelected != null && _resultTabs.TabPages.Contains(prevSelected)) _resultTabs.SelectedTab = prevSelected;
        }
        finally { _resultTabs.ResumeLayout(); }
        // Tab widths are recomputed after the page set has changed.
        AdjustTabWidths();
    }

    private void SaveTabOrder() => _settings.Update(s => s.ResultTabOrder = CurrentTabOrder());

    /// <summary>
    /// Turns off the kind flag for each hidden tab that has a kind. If no available kind is left
    /// on, the first shown tab with a kind is switched back on.
    /// </summary>
    private void ApplyHiddenTabKinds()
    {
        foreach (var key in TabVisibility.Normalize(_settings.ResultHiddenTabs))
        {
            int kind = KindOfTab(TabOfKey(key));
            if (kind >= 0) _kind[kind] = false;
        }
        if (AnyAvailableKindOn()) return;
        for (int i = 0; i < _resultTabs.TabCount; i++)
        {
            int kind = KindOfIndex(i);
            if (kind >= 0) { _kind[kind] = true; return; }
        }
    }

    /// <summary>
    /// Returns with no change if the tab is already in the requested state, if an unavailable tab
    /// is to be shown, or if TabVisibility.CanHide refuses the hide.
    /// </summary>
    private void SetTabHidden(string key, bool hidden)
    {
        var page = TabOfKey(key);
        if (_resultTabs.TabPages.Contains(page) != hidden) return;
        if (!hidden && !IsTabAvailable(key)) return;

        if (hidden && !TabVisibility.CanHide(VisibleTabKeys(), key)) return;

        // The order is captured before the page set changes and is saved with the new hidden list
        // below.
        var order = CurrentTabOrder();
        _resultTabs.SuspendLayout();
        try
        {
            if (hidden)
            {
                int prev = _resultTabs.SelectedIndex;
                bool selectionLost = _resultTabs.SelectedTab == page;
                _resultTabs.TabPages.Remove(page);
                // Keeps the same index, clamped to the new count. Example: with 3 tabs and index 2
                // hidden, 2 tabs remain and index min(2, 1) = 1 is selected.
                if (selectionLost && _resultTabs.TabCount > 0)
                    _resultTabs.SelectedIndex = Math.Min(Math.Max(prev, 0), _resultTabs.TabCount - 1);
            }
            else
            {
                // The insert position is the number of keys before this one in the order that are
                // currently shown. Example: order [all, image, table] with all and table shown;
                // showing image gives [all], 1 shown, so it is inserted at 1.
                int idx = order.TakeWhile(k => k != key).Count(k => _resultTabs.TabPages.Contains(TabOfKey(k)));
                _resultTabs.TabPages.Insert(idx, page);
            }
        }
        finally { _resultTabs.ResumeLayout(); }
        var hiddenKeys = HiddenTabKeysToSave();
        _settings.Update(s => { s.ResultHiddenTabs = TabVisibility.Normalize(hiddenKeys).ToList(); s.ResultTabOrder = order; });
        // Toggling the image tab restarts the folder preview. Hiding a tab with a kind also
        // re-applies the kind flags and refreshes the action buttons.
        if (key == "image") StartFolderPreview();
        if (hidden && KindOfTab(page) >= 0) { ApplyHiddenTabKinds(); UpdateActionButtons(); StartFolderPreview(); }
        AdjustTabWidths();
        _resultTabs.Invalidate();
    }

    /// <summary>
    /// Maps a tab key to its localized name; unknown keys use the scan tab text.
    /// </summary>
    private string TabNameOf(string key) => L(key switch
    {
        "all" => "TabAll",
        "image" => "TabImage",
        "table" => "TabTable",
        "doc" => "TabDocument",
        "text" => "TabText",
        "name" => "TabName",
        _ => "ScanTab",
    });

    /// <summary>
    /// Opens only for a right-click that is not part of a tab drag, and only when the click falls
    /// on a tab.
    /// </summary>
    private void ResultTabs_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || _resultTabs.IsDragging) return;
        string? clickedKey = null;
        // The loop stops at the first tab rectangle that contains the click point.
        for (int i = 0; i < _resultTabs.TabCount && clickedKey == null; i++)
            if (_resultTabs.GetTabRect(i).Contains(e.Location)) clickedKey = TabKey(_resultTabs.TabPages[i]);
        if (clickedKey == null) return;

        // 单一右键菜单：统一的 ContextMenuStrip
        var menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = false };

        var hide = new ToolStripMenuItem(L("HideTabMenu"));
        hide.Click += (_, __) => SetTabHidden(clickedKey!, true);
        menu.Items.Add(hide);

        var visibility = new ToolStripMenuItem(L("TabVisibilityMenu"));
        var showAll = new ToolStripMenuItem(L("ShowAllTabsMenu"));
        // 记录子选单里包含的 tab，用于刷新开关状态
        var toggles = new List<ToolStripMenuItem>();
        foreach (var key in TabOrder.Default.Where(IsTabAvailable))
        {
            var it = new ToolStripMenuItem(TabNameOf(key)) { Tag = key };
            // The click hides the tab if it is shown and shows it if it is hidden.
            it.Click += (_, __) => SetTabHidden(key, _resultTabs.TabPages.Contains(TabOfKey(key)));
            toggles.Add(it);
            visibility.DropDownItems.Add(it);
        }
        visibility.DropDown.Closing += (_, ev) =>
        {
            // 子选单上的点击不关闭子选单，让使用者能连续切换
            if (ev.CloseReason == ToolStripDropDownCloseReason.ItemClicked) ev.Cancel = true;
        };
        menu.Items.Add(visibility);
        // Shows every tab through SetVisibleTabs without changing the selection.
        showAll.Click += (_, __) => SetVisibleTabs(TabVisibility.AllKeys, autoSelect: false);
        menu.Items.Add(showAll);
        menu.Items.Add(new ToolStripSeparator());
        // Enabled only when the current order differs from the default.
        var resetOrder = new ToolStripMenuItem(L("ResetTabOrderMenu")) { Enabled = !TabOrder.IsDefault(CurrentTabOrder()) };
        resetOrder.Click += (_, __) =>
        {
            ApplyTabOrder(TabOrder.Default);
            // The saved order is cleared to null rather than stored as the default list.
            _settings.Update(s => s.ResultTabOrder = null);
        };
        menu.Items.Add(resetOrder);

        // 刷新开关状态（可见=打勾）与可否隐藏
        void RefreshMenu()
        {
            var visible = VisibleTabKeys();
            foreach (var it in toggles)
            {
                // A shown tab is checked; each toggle's enabled state comes from
                // TabVisibility.CanHide for the shown set.
                it.Checked = visible.Contains((string)it.Tag!);
                it.Enabled = TabVisibility.CanHide(visible, (string)it.Tag!);
            }
            // "Show all" is enabled only while fewer tabs are shown than are available.
            showAll.Enabled = visible.Count < TabOrder.Default.Count(IsTabAvailable);
        }
        RefreshMenu();
        ThemeManager.ApplyToolStrip(menu);
        // 子选单：不要左侧空白长条；需跟随主题配色
        if (visibility.DropDown is ToolStripDropDownMenu sub) { sub.ShowImageMargin = false; sub.ShowCheckMargin = true; }
        ThemeManager.ApplyToolStrip(visibility.DropDown);
        // 关闭后补一次套色
        menu.Closed += (_, __) =>
        {
            // Skips recoloring once the form is disposed or HidBorderPainting no longer tracks the
            // menu.
            if (IsDisposed || !HidBorderPainting.IsTracked(menu)) return;
            ThemeManager.ApplyToolStrip(menu);
        };
        menu.Show(_resultTabs, e.Location);
    }
    #endregion

    #region 点选栏位标头功能
    /// <summary>
    /// Settings key for a grid; any grid not listed maps to "scan".
    /// </summary>
    private string GridKeyOf(DataGridView g)
    {
        if (g == _grid) return "table";
        if (g == _docGrid) return "doc";
        if (g == _textGrid) return "text";
        if (g == _imageGrid) return "image";
        if (g == _nameGrid) return "name";
        if (g == _allGrid) return "all";
        return "scan";
    }

    /// <summary>
    /// Column definitions for a grid, with the scan columns as the fallback.
    /// </summary>
    private ColumnDef[] ColumnDefsOf(DataGridView g)
    {
        if (g == _grid) return TableColumns;
        if (g == _docGrid) return DocColumns;
        if (g == _textGrid) return TextColumns;
        if (g == _imageGrid) return ImageColumns;
        if (g == _nameGrid) return NameColumns;
        if (g == _allGrid) return AllColumns;
        return ScanColumns;
    }

    /// <summary>
    /// Saved order for the key, normalized; a missing entry is passed to ColumnOrder.Normalize as
    /// null.
    /// </summary>
    private string[] SavedColumnOrder(string gridKey)
        => ColumnOrder.Normalize(gridKey, _settings.ResultColumnOrder.TryGetValue(gridKey, out var v) ? v : null);

    /// <summary>
    /// Column names ordered by DisplayIndex, which is their on-screen order.
    /// </summary>
    private static List<string> CurrentColumnOrder(DataGridView g)
        => g.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToList();

    /// <summary>
    /// Ignored while the order is being applied in code, for non-grid senders, and before the
    /// handle exists, since BeginInvoke needs it. The pending set lets only the first event per
    /// grid queue a save, so one drag with several index changes saves once.
    /// </summary>
    private void AnyGrid_ColumnDisplayIndexChanged(object? sender, DataGridViewColumnEventArgs e)
    {
        if (_applyingColumnOrder || sender is not DataGridView g || !IsHandleCreated) return;
        if (!_columnOrderSavePending.Add(g)) return;
        BeginInvoke(() =>
        {
            _columnOrderSavePending.Remove(g);
            SaveColumnOrder(g);
        });
    }

    /// <summary>
    /// Simple mode never saves. No write occurs when the normalized current order already equals
    /// the saved order.
    /// </summary>
    private void SaveColumnOrder(DataGridView g)
    {
        if (_simpleMode) return;
        string key = GridKeyOf(g);
        var order = CurrentColumnOrder(g);
        if (SavedColumnOrder(key).SequenceEqual(ColumnOrder.Normalize(key, order), StringComparer.Ordinal)) return;
        _settings.Update(s => s.SetResultColumnOrder(key, order));
    }

    #endregion
}
