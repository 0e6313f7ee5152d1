/*
 * Sizes and places the simple-mode controls. FitSimpleColumns sets each listed column's width from
 * a sample of cell text, which SimpleSampleContentWidth gets by calling the grid's cell-value
 * handler directly. The search row puts the browse, search and cancel buttons in one shared column
 * at the right edge. Search and cancel share one spot, so UpdateSimpleSearchButtons' visibility
 * decides which one shows. The other controls are placed relative to the query box and the result
 * tabs, so those must be laid out first.
 */
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Markdig;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    private void FitSimpleColumns()
    {
        if (!_simpleMode) return;

        var grid = _allGrid;
        foreach (var name in SimpleAllColumns)
        {
            var column = grid.Columns[name];
            // Names the grid lacks are skipped.
            if (column is null) continue;

            int baseW = BaseColumnWidth(grid, column.Index);
            if (name == "AContent")
            {
                // 内容列は残り幅を埋める（最小幅は骨組み幅と 200px の大きい方）。
                column.MinimumWidth = Math.Max(baseW, UiLayout.Px(SimpleContentMinWidth));
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                continue;
            }
            int minW = Math.Max(baseW, UiLayout.Px(SimpleColumnMinWidth));
            int maxW = Math.Max(minW, UiLayout.Px(SimpleColumnMaxWidth));
            int sampleW = SimpleSampleContentWidth(column.Index);
            // サンプル幅を下限～上限に収める。幅を縮められるよう最小幅を一旦下げてから設定する。
            column.MinimumWidth = 5;
            // With minW 80 and maxW 300, a sample of 0 gives 80 and a sample of 350 gives 300.
            column.Width = Math.Clamp(sampleW, minW, maxW);
            column.MinimumWidth = minW;
        }
    }

    /// <summary>簡易モードの列の内容幅を先頭から最大 200 行のサンプルで測る。</summary>
    private int SimpleSampleContentWidth(int col)
    {
        // Bounded by both the grid rows and the view items, so no row past either is requested.
        int n = Math.Min(Math.Min(_allGrid.RowCount, _allView.Count), SimpleFitSampleRows);
        var font = _allGrid.Font;
        int maxW = 0;
        for (int i = 0; i < n; i++)
        {
            var e = new DataGridViewCellValueEventArgs(col, i);
            // The value handler is called with a null sender to get the text the cell would show.
            AllGrid_CellValueNeeded(null, e);
            var text = e.Value?.ToString();
            if (string.IsNullOrEmpty(text)) continue;
            int w = TextRenderer.MeasureText(text, font).Width;
            if (w > maxW) maxW = w;
        }
        // 計測できないとき（0 行・空の行だけなど）は 0 を返し、呼び出し側で minW/maxW に収める。
        if (maxW <= 0) return 0;
        return maxW + HintMargin;
    }

    /// <summary>簡易モードでは検索ボタンは検索していない間だけ、取消ボタンは検索中だけ表示する。
    /// </summary>
    private void UpdateSimpleSearchButtons()
    {
        _searchBtn.Visible = !_simpleMode || !_isSearching;
        _cancelBtn.Visible = !_simpleMode || _isSearching;
    }

    /// <summary>簡易モードの右列に、フォルダ欄の横へフォルダ選択ボタンを、検索欄の横へ検索・取消ボタンを
    /// 同じ幅（広い方）で置き、入力欄はその左まで詰める。</summary>
    private void LayoutSimpleSearchRow()
    {
        // 左端は右端から共通幅を引いて求める。
        int rightEdge = _searchBtn.Right;
        int w = Math.Max(_searchBtn.Width, _browseBtn.Width);
        int left = rightEdge - w;
        // The buttons keep the row height the geometry gave them: Mono's combo box keeps its own,
        // shorter height, which would cut the captions off.
        _browseBtn.SetBounds(left, _folderBox.Top, w, _browseBtn.Height);
        _searchBtn.SetBounds(left, _queryBox.Top, w, _searchBtn.Height);
        // Cancel takes the search button's exact bounds.
        _cancelBtn.SetBounds(left, _queryBox.Top, w, _searchBtn.Height);
        // Both inputs end the same gap before the button column.
        int inputW = left - SearchRowColGap - _folderBox.Left;
        _folderBox.Width = inputW;
        _queryBox.Width = inputW;
    }

    /// <summary>簡易モードの「再帰」チェックを検索欄の下に左端をそろえて置き、その下端を返す。</summary>
    private int LayoutSimpleOptionRow()
    {
        // Needs the simple-mode check box to exist already.
        _simpleRecursiveChk!.Left = _queryBox.Left;
        _simpleRecursiveChk.Top = _queryBox.Bottom + UiLayout.ControlGap;
        // The caller gets this bottom edge to lay out what follows.
        return _simpleRecursiveChk.Bottom;
    }

    /// <summary>簡易モードの結果領域を結果タブと同じ位置・大きさに置く。</summary>
    private void LayoutSimpleHost() => _simpleHost!.Bounds = _resultTabs.Bounds;
}
