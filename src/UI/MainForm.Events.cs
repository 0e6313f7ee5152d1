/*
 * Wires the main form's controls, menus, timers, result grids and search worker to their handlers,
 * and holds the paint, layout and button-state helpers those handlers call. WireEvents runs each
 * subscription once. The worker's hit events only enqueue into pending queues, which FlushPending
 * drains on the flush timer tick. Progress, completion, error and file-list events are marshalled
 * onto the UI thread with Invoke. Several FormClosed handlers cancel, stop and dispose what the
 * form owns, and the no-hit hint panel is created and torn down together with its Resize
 * subscription.
 */
using Sylavo.Core;
using Sylavo.Core.Models;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;

namespace Sylavo.UI;

public partial class MainForm : Form {

    /// <summary>Button clicks, keyboard shortcuts, and mouse events.</summary>
    [MemberNotNull(nameof(_cellMenu), nameof(_copyItem), nameof(_openFileItem), nameof(_openFolderItem))]
    private void WireEvents() {
        // Every line here adds a handler with +=, so calling WireEvents a second time would attach
        // every handler twice.
        _browseBtn.Click += BrowseBtn_Click;
        _searchBtn.Click += SearchBtn_Click;
        _folderBox.SelectionChangeCommitted += FolderBox_SelectionCommitted;
        _folderBox.KeyDown += FolderBox_KeyDown;
        // Leaving the folder box starts a folder preview; the FormClosed handler below cancels any
        // preview still running.
        _folderBox.Leave += (_, _) => StartFolderPreview();
        _folderBox.DrawItem += FolderBox_DrawItem;
        _folderBox.TextChanged += (_, _) => UpdateFavoriteButton();
        _favoriteBtn.Click += FavoriteBtn_Click;
        _favoriteBtn.Paint += FavoriteBtn_Paint;
        FormClosed += (_, _) => CancelFolderPreview();
        _queryBox.KeyDown += QueryBox_KeyDown;
        _queryBox.TextChanged += QueryBox_TextChanged;
        _queryBox.DropDown += QueryBox_DropDown;
        // The same history handler is attached to three events, so it can run more than once for a
        // single pick and must tolerate repeated calls.
        _queryBox.SelectedIndexChanged += QueryBox_HistorySelected;
        _queryBox.SelectionChangeCommitted += QueryBox_HistorySelected;
        _queryBox.DropDownClosed += QueryBox_HistorySelected;
        _queryBox.DrawItem += QueryBox_DrawItem;
        _cancelBtn.Click += CancelBtn_Click;
        KeyDown += MainForm_KeyDown;
        _clearBtn.Click += ClearBtn_Click;
        _exportBtn.Click += ExportBtn_Click;
        _tableBtn.Click += TableBtn_Click;
        // These five buttons share one Paint handler for their disabled look.
        foreach (var b in new[] { _searchBtn, _cancelBtn, _clearBtn, _exportBtn, _tableBtn })
            b.Paint += UiLayout.DisabledButtonPaint;
        _optionsBtn.Click += OptionsBtn_Click;
        _targetsTargetsItem.Click += (_, _) => OpenTargetsSettings(SearchTargetsForm.Section.Targets);
        _targetsLaunchItem.Click += (_, _) => OpenTargetsSettings(SearchTargetsForm.Section.Launch);
        _themeBtn.Click += ThemeBtn_Click;
        foreach (var item in _langItems) item.Click += LangMenuItem_Click;
        _sampleItem.Click += (_, _) => TrySampleSearch();
        _welcomeItem.Click += WelcomeBtn_Click;
        _helpItem.Click += HelpBtn_Click;
        _formatsItem.Click += FormatsBtn_Click;
        _dblClickItem.Click += DblClickBtn_Click;
        _licensesItem.Click += LicensesBtn_Click;
        _privacyItem.Click += (_, _) => ExternalOpener.OpenUrl(SiteLinks.Privacy);
        _aboutItem.Click += AboutBtn_Click;
        _upgradeBtn.Click += async (_, _) => await EditionService.PurchaseUnlockAsync(this);
        // Each tick moves to the slot index returned by AdSlots.NextIndex and then applies that
        // slot to the banner.
        _adRotateTimer.Tick += (_, _) => {
            _adSlotIndex = AdSlots.NextIndex(_adSlotIndex);
            ApplyAdSlot();
        };
        _adBanner.Resize += (_, _) => UpdateAdBannerHeight();
        FormClosed += (_, _) => _adRotateTimer.Stop();
        // EditionChanged is subscribed through the type name, so it is a static event holding a
        // delegate to this form; the matching unsubscribe on close stops it from reaching a closed
        // form.
        EditionService.EditionChanged += OnEditionChanged;
        FormClosed += (_, _) => EditionService.EditionChanged -= OnEditionChanged;
        // FormClosing fires before FormClosed, so the window state is saved while the form is
        // still intact.
        FormClosing += (_, _) => SaveWindowState();
        FormClosed += (_, _) => {
            if (_mdViewer is not null && !_mdViewer.IsDisposed) _mdViewer.Close();
            if (_pdfViewer is not null && !_pdfViewer.IsDisposed) _pdfViewer.Close();
        };
        FormClosed += (_, _) => {
            // The worker is cancelled first, then the timer that drains its results is stopped,
            // and the worker is disposed only after the other resources. The OLE filter flag is
            // cleared after Revoke so that a second pass cannot revoke it again.
            _worker.Cancel();
            _flushTimer.Stop();
            _flushTimer.Dispose();
            _favoriteTip.Dispose();
            _targetTip.Dispose();
            _cellMenu?.Dispose();
            _worker.Dispose();
            if (_oleFilterRegistered) { OleMessageFilter.Revoke(); _oleFilterRegistered = false; }
        };

        // Tabs.
        _resultTabs.DrawItem += ResultTabs_DrawItem;
        _resultTabs.SelectedIndexChanged += (_, _) => {
            UpdateActionButtons();
            // BeginInvoke defers the auto-fit until the current message has been handled, after
            // the newly selected tab has switched in.
            if (_settings.AutoFitColumns) BeginInvoke(() => {
                var g = ActiveResultGrid();
                if (g is not null) AutoFitColumnsToVisible(g);
            });
            LayoutNoHitHint();
        };

        // Grid: double-click preview.
        _grid.CellDoubleClick += Grid_CellDoubleClick;
        _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
        _textGrid.CellDoubleClick += TextGrid_CellDoubleClick;
        _textGrid.ColumnHeaderMouseClick += TextGrid_ColumnHeaderMouseClick;
        _docGrid.CellDoubleClick += DocGrid_CellDoubleClick;
        _docGrid.ColumnHeaderMouseClick += DocGrid_ColumnHeaderMouseClick;
        _nameGrid.CellDoubleClick += NameGrid_CellDoubleClick;
        _nameGrid.ColumnHeaderMouseClick += NameGrid_ColumnHeaderMouseClick;
        // _imageGrid and _scanGrid are left out of this CellPainting loop; _scanGrid is given the
        // same handler further down.
        foreach (var g in new DataGridView[] { _grid, _textGrid, _docGrid, _nameGrid, _allGrid })
            g.CellPainting += AnyGrid_CellPainting;
        foreach (var g in new DataGridView[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
            g.ColumnDisplayIndexChanged += AnyGrid_ColumnDisplayIndexChanged;

        // Clicks on a header's sort button are not treated as column drags.
        foreach (var g in new DataGridView[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
            if (g is ResultGrid rg) rg.DragExcluded = (col, x) =>
                x >= SortButtonLocalRect(rg, col).X && x <= SortButtonLocalRect(rg, col).Right;
        // Double-clicking a column divider is handled the same way on all seven result grids.
        foreach (var g in new DataGridView[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
            g.ColumnDividerDoubleClick += Grid_ColumnDividerDoubleClick;
        _grid.RowPostPaint += Grid_RowPostPaint;
        // These grids do not store cell values; DataGridView asks for each one through
        // CellValueNeeded when the cell is shown.
        _grid.CellValueNeeded += Grid_CellValueNeeded;
        _textGrid.CellValueNeeded += TextGrid_CellValueNeeded;
        _docGrid.CellValueNeeded += DocGrid_CellValueNeeded;
        _nameGrid.CellValueNeeded += NameGrid_CellValueNeeded;
        _scanGrid.CellValueNeeded += ScanGrid_CellValueNeeded;
        _allGrid.CellValueNeeded += AllGrid_CellValueNeeded;
        _allGrid.CellDoubleClick += AllGrid_CellDoubleClick;
        _allGrid.ColumnHeaderMouseClick += AllGrid_ColumnHeaderMouseClick;
        // The MemberNotNull attribute requires _cellMenu and the three menu items to be non-null
        // when this method returns. No line in this body assigns them, so one of these helper
        // calls has to.
        WireColumnFillEvents();
        WireImageGridEvents();
        BuildCellMenu();
        BuildCellDetailPanes();
        // Every grid except _imageGrid gets the shared context menu handler, with _scanGrid wired
        // separately below.
        _grid.CellContextMenuStripNeeded += Grid_CellContextMenu;
        _textGrid.CellContextMenuStripNeeded += Grid_CellContextMenu;
        _docGrid.CellContextMenuStripNeeded += Grid_CellContextMenu;
        _nameGrid.CellContextMenuStripNeeded += Grid_CellContextMenu;
        _allGrid.CellContextMenuStripNeeded += Grid_CellContextMenu;
        foreach (var g in new DataGridView[] { _grid, _textGrid, _docGrid, _nameGrid, _allGrid })
            g.CellToolTipTextNeeded += Grid_CellToolTip;
        _scanGrid.CellContextMenuStripNeeded += Grid_CellContextMenu;
        _scanGrid.CellToolTipTextNeeded += Grid_CellToolTip;
        _scanGrid.CellPainting += AnyGrid_CellPainting;
        _scanGrid.ColumnHeaderMouseClick += ScanGrid_ColumnHeaderMouseClick;

        // Save whenever a search option changes.
        _recursiveChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.Recursive = _recursiveChk.Checked);
            StartFolderPreview(); };
        // Each remaining option follows the same pattern: skip while _applyingEdition is set,
        // otherwise write one settings field.
        _exactMatchChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.ExactMatch = _exactMatchChk.Checked); };
        _caseSensitiveChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.CaseSensitive = _caseSensitiveChk.Checked); };
        _fullWidthChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.DistinguishWidth = _fullWidthChk.Checked); };
        _unifyKanaChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.UnifyKana = _unifyKanaChk.Checked); };
        _regexChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.UseRegex = _regexChk.Checked); };
        _cellChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.SearchCells = _cellChk.Checked); };
        _shapeChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.SearchShapes = _shapeChk.Checked); };
        _commentChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.SearchComments = _commentChk.Checked); };
        _formulaChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.SearchFormulas = _formulaChk.Checked); };
        _auxPartChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.SearchAuxParts = _auxPartChk.Checked); };
        _hiddenChk.CheckedChanged += (_, _) => { if (_applyingEdition) return; _settings.Update(s => s.SearchHidden = _hiddenChk.Checked); };
        _resultTabs.TabClick += ResultTabs_TabClick;
        // After a drag reorder, tab widths are recomputed and the new order is saved.
        _resultTabs.TabReordered += (_, _) => {
            AdjustTabWidths();
            SaveTabOrder();
        };
        _resultTabs.MouseUp += ResultTabs_MouseUp;

        // Buffer search results and flush them on a timer, and update the progress bar.
        _flushTimer.Tick += FlushPending;
        // Hit events do no UI work here; each result waits in its queue until FlushPending runs on
        // the flush timer.
        _worker.ResultFound += r => _pending.Enqueue(r);
        _worker.TextResultFound += r => _textPending.Enqueue(r);
        _worker.DocResultFound += r => _docPending.Enqueue(r);
        _worker.NameResultFound += r => _namePending.Enqueue(r);
        _worker.ProgressChanged += (done, total) => Invoke(() => {
            // Ignore a stale lower count arriving late: progress events are
            // marshalled asynchronously.
            if (done > 0 && done < _progressBar.Value && total == _progressBar.Maximum) return;
            _progressBar.Maximum = total;
            _progressBar.Value = done;
            _progressBar.ProgressText = string.Format(L("StatusProgressBar"), done, total);
            // The running hit count replaces the status text only while a search is active and at
            // least one item is done.
            if (_isSearching && done > 0)
                _statusLabel.Text = string.Format(L("StatusSearchingWithCount"), TotalCount);
            OnSearchProgressForTaskbar(done, total);
        });
        _worker.SearchCompleted += () => Invoke(OnSearchCompleted);
        _worker.SearchError += msg => Invoke(() => Msg.ErrorLocalized(this, msg));
        _worker.FilesLocked += list => Invoke(() => {
            // During a retry search the locked list goes to _retryLockedFiles, leaving
            // _lockedFiles and the scan grid as they were.
            if (_isRetrySearch) _retryLockedFiles = list; else { _lockedFiles = list; _scanGrid.Invalidate(); }
        });
        _worker.GoogleFilesFailed += list => Invoke(() => {
            _googleFailures = list;
            // Failure reasons are keyed by file path, so a later entry for the same path
            // overwrites an earlier one.
            foreach (var f in list) _googleFailureNotes[f.FilePath] = f.ReasonKey;
            _scanGrid.Invalidate();
        });

        _worker.FilesSkipped += list => Invoke(() => {
            foreach (var x in list) _skipReasons[x.FilePath] = x.ReasonKey;
            _scanGrid.Invalidate();
        });
        // A new scan list clears the sort, the hit counts, the skip reasons and the failure notes.
        // Reasons reported before this event are lost, so they must arrive after it.
        _worker.FilesScanned += list => Invoke(() => {
            _scannedFiles = list;
            // Until a sort replaces it, the view is the scanned list itself.
            _scanView = _scannedFiles;
            _scanSort.Clear();
            _hitCounts.Clear();
            _skipReasons.Clear();
            _googleFailureNotes.Clear();
            // Setting RowCount lets the scan grid request exactly one row per scanned file through
            // CellValueNeeded.
            _scanGrid.RowCount = _scanView.Count;
            UpdateTabTexts();
        });
        InitOcrProgress();
    }

    /// <summary>
    /// Draws the header's bottom border, a vertical separator when the conditions are expanded, and
    /// a chevron near the right edge showing the expand state.
    /// </summary>
    private void ConditionHeader_Paint(object? sender, PaintEventArgs e) {
        var t = ThemeManager.Current;
        using (var p = new Pen(t.Border)) {
            // The line is drawn at Height - 1 because that is the last pixel row inside the
            // control.
            e.Graphics.DrawLine(p, 0, _conditionHeader.Height - 1, _conditionHeader.Width, _conditionHeader.Height - 1);
            if (_conditionsExpanded) {
                int sepX = _optionsGroup.Right + UiLayout.CardPadding;
                e.Graphics.DrawLine(p, sepX, 0, sepX, _conditionHeader.Height - 1);
            }
        }
        // The chevron is centred Px(24) from the right edge. Its arms reach Px(5) to each side and
        // Px(3) above and below the middle, so the expanded shape runs from (rightX-5, y+3) up to
        // (rightX, y-3) and down to (rightX+5, y+3).
        int rightX = _conditionHeader.Width - UiLayout.Px(24);
        int toggleY = _conditionHeader.Height / 2;
        int arm = UiLayout.Px(5);
        int half = UiLayout.Px(3);
        // Math.Max keeps the pen at least 1 unit wide whatever Px(1) returns.
        using var pen = new Pen(t.HeaderText, Math.Max(1f, UiLayout.Px(1)));
        // The smoothing mode is saved and restored in finally, because the Graphics object is
        // passed on to any later painting in the same event.
        var mode = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        try {
            if (_conditionsExpanded) { // Expanded: chevron pointing up.
                e.Graphics.DrawLine(pen, rightX - arm, toggleY + half, rightX, toggleY - half);
                e.Graphics.DrawLine(pen, rightX, toggleY - half, rightX + arm, toggleY + half);
            } else {                         // Collapsed: chevron pointing down.
                e.Graphics.DrawLine(pen, rightX - arm, toggleY - half, rightX, toggleY + half);
                e.Graphics.DrawLine(pen, rightX, toggleY + half, rightX + arm, toggleY - half);
            }
        } finally { e.Graphics.SmoothingMode = mode; }
    }

    private void ConditionBody_Paint(object? sender, PaintEventArgs e) {
        // Vertical separator to the right of the options group.
        int sepX = _optionsGroup.Right + UiLayout.CardPadding;
        using var p = new Pen(ThemeManager.Current.Border);
        // The separator runs the full height of the body, continuing the one drawn in the header.
        e.Graphics.DrawLine(p, sepX, 0, sepX, _conditionBody.Height);
    }

    private void PositionProgressBar() {
        // SuspendLayout batches the position changes; ResumeLayout(true) then performs any layout
        // still pending.
        SuspendLayout();
        try { PositionStatusRow(); } finally { ResumeLayout(true); }
    }

    private void PositionStatusRow() {
        // In simple mode the bar starts at the form margin; otherwise it starts one margin to the
        // right of the table button.
        _progressBar.Left = _simpleMode ? UiLayout.FormMargin : _tableBtn.Right + UiLayout.FormMargin;
        // With the OCR bar visible, MainProgressMaxWidthWithOcr divides the remaining width
        // between the two bars. Otherwise the main bar may take all of it but never less than its
        // minimum. For example, a client width of 800, a margin of 10 and Left = 200 give
        // Max(MinWidthPx, 590).
        _progressBar.MaxWidthPx = _ocrProgressBar.Visible
            ? MainProgressMaxWidthWithOcr(ClientSize.Width - UiLayout.FormMargin - _progressBar.Left - ProgressToStatusGap,
                                          _progressBar.MinWidthPx, _ocrProgressBar.MinWidthPx)
            : Math.Max(_progressBar.MinWidthPx, ClientSize.Width - UiLayout.FormMargin - _progressBar.Left);
        // The status label starts where PositionOcrProgressBar places it, but never beyond the
        // right margin. Its width is floored at 0, so a narrow window cannot make it negative.
        _statusLabel.Left = Math.Min(PositionOcrProgressBar(_progressBar.Right + ProgressToStatusGap),
                                     ClientSize.Width - UiLayout.FormMargin);
        _statusLabel.Height = _statusLabel.PreferredHeight;
        _statusLabel.Width = Math.Max(0, ClientSize.Width - UiLayout.FormMargin - _statusLabel.Left);
    }

    private void UpdateActionButtons() {
        // Export needs a finished search, a tab other than the scan tab, and hits on the active
        // tab. The table button also excludes the name tab, and Clear needs hits on any tab.
        bool canExport = !_isSearching && _resultTabs.SelectedTab != _scanTab
                        && ActiveTabResultCount() > 0;
        _exportBtn.Enabled = canExport;
        _tableBtn.Enabled = canExport && _resultTabs.SelectedTab != _nameTab;
        _clearBtn.Enabled = !_isSearching && HasAnyResult();
        StyleActionButtons();
    }

    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    private Button[] ActionButtons => new[] { _clearBtn, _exportBtn, _tableBtn };

    /// <summary>
    /// Colors the action buttons from the current theme: accent fill when
    /// enabled, a muted blend of the theme colors when disabled.
    /// </summary>
    private void StyleActionButtons() {
        var t = ThemeManager.Current;
        foreach (var b in ActionButtons) {
            // The border width is 1 in both states; only the colors differ.
            b.FlatAppearance.BorderSize = 1;
            if (b.Enabled) {
                b.BackColor = t.Accent;
                b.FlatAppearance.BorderColor = t.Text;
                ThemeManager.SetButtonForeColor(b, t.AccentText);
            } else {
                b.BackColor = ThemeManager.Blend(t.ButtonBack, t.Window, 0.6);
                b.FlatAppearance.BorderColor = ThemeManager.Blend(t.Border, t.Window, 0.5);
                ThemeManager.SetButtonForeColor(b, t.ButtonText);
            }
        }
    }

    /// <summary>
    /// If no hit was found, shows a hint panel over the results.
    /// </summary>
    private void ShowNoHitHintIfNeeded() {
        // Any existing hint is removed first, so only one panel and one Resize subscription exist
        // at a time. No hint appears after a cancelled search or when there are hits.
        HideNoHitHint();
        if (_simpleMode) return; // No hint panel over the simple-mode grid.
        if (_searchCancelled || TotalCount > 0) return;

        _noHitHint = new HintPanel();
        _noHitHint.CloseButton.Click += NoHitHintClose_Click;
        Controls.Add(_noHitHint);
        ApplyNoHitHintTheme();
        LayoutNoHitHint();
        _noHitHint.BringToFront();
        // This subscription is paired with the removal at the top of HideNoHitHint.
        Resize += NoHitHint_Resize;
    }

    private void HideNoHitHint() {
        // Unsubscribing before the null check detaches the handler even when no panel exists;
        // removing a handler that is not attached does nothing.
        Resize -= NoHitHint_Resize;
        if (_noHitHint == null) return;
        _noHitHint.CloseButton.Click -= NoHitHintClose_Click;
        Controls.Remove(_noHitHint);
        _noHitHint.Dispose();
        _noHitHint = null;
    }

    /// <summary>
    /// Hides the hint after the Click handler returns, so the panel is not
    /// disposed while its own button is still handling the click.
    /// </summary>
    private void NoHitHintClose_Click(object? sender, EventArgs e) =>
        BeginInvoke(new Action(HideNoHitHint));

    /// <summary>
    /// Keeps the hint panel placed over the results whenever the form is resized.
    /// </summary>
    private void NoHitHint_Resize(object? sender, EventArgs e) => LayoutNoHitHint();

}
