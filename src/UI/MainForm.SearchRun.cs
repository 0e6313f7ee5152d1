/*
 * Runs a search and keeps the main window in step with it, and also manages the folder and query
 * drop-downs and the switch between simple and advanced mode. A search starts in
 * BeginSearchUiState, which starts _flushTimer. On each tick FlushPending moves results from the
 * four pending queues into the per-tab lists, the sorted views and the "all" list, then sets the
 * grid row counts. OnSearchCompleted only sets _workerDone. FlushPending calls FinalizeSearch once
 * that flag is set and all queues are empty. FinalizeSearch can then post a locked-file retry or a
 * Google re-authorisation search, and both of these reuse _lastSearchOptions.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    /// <summary>
    /// 検索開始時の UI 状態（ボタン・進捗表示・状態欄）を整える。
    /// </summary>
    private void BeginSearchUiState()
    {
        _progressBar.Value = 0;
        _progressBar.ProgressText = null;
        _progressBar.Refresh();
        ResetOcrProgress();
        _searchBtn.Enabled = false;
        _cancelBtn.Enabled = true;
        _searchCompleted = false;
        _searchCancelled = false;
        _isSearching = true;
        UpdateSimpleSearchButtons();
        // Clearing _workerDone before the timer starts matters. If the flag were still true from
        // the last search, the first tick would find empty queues and finalize the new search at
        // once.
        _workerDone = false;
        UpdateActionButtons();
        _statusLabel.Text = "";
        _progressBar.Animating = true;
        _flushTimer.Start();
        TaskbarProgress.SetIndeterminate(Handle);
    }

    /// <summary>
    /// ロック中で読めなかったファイルだけを、前回の検索条件でもう一度検索する。
    /// 対象ファイルの既存の結果は先に取り除く。
    /// </summary>
    private void StartLockedRetrySearch() => AsyncHandler.Run(StartLockedRetrySearchAsync, this);

    /// <summary>
    /// Does nothing while a search is running or before any search has completed. It also does
    /// nothing, and removes nothing, when SelectTargets returns no files.
    /// </summary>
    private async Task StartLockedRetrySearchAsync()
    {
        if (_isSearching || _lastSearchOptions == null) return;
        var targets = LockedFileRetry.SelectTargets(_lockedFiles);
        if (targets.Count == 0) return;
        // Old rows for the retried files are removed from every list, including _allRows, so that
        // their new hits do not appear twice.
        LockedFileRetry.RemoveResultsOf(_results, r => r.FilePath, targets);
        LockedFileRetry.RemoveResultsOf(_textResults, r => r.FilePath, targets);
        LockedFileRetry.RemoveResultsOf(_docResults, r => r.FilePath, targets);
        LockedFileRetry.RemoveResultsOf(_imageResults, r => r.FilePath, targets);
        LockedFileRetry.RemoveResultsOf(_allRows, AllFilePath, targets);
        foreach (var path in targets)
        {
            // Clearing the hit count lets FlushPending count these files again from zero. Clearing
            // the skip reason drops the old lock result.
            _hitCounts.Remove(path);
            _skipReasons.Remove(path);
        }
        ReapplySortsAfterMerge();
        // FinalizeLockedRetry reads _retryTargets and fills _retryLockedFiles. _isRetrySearch
        // sends FinalizeSearch into the retry branch, which keeps the condition card open.
        _retryTargets = targets;
        _retryLockedFiles = [];
        _isRetrySearch = true;
        _googleFailures = [];
        CancelFolderPreview();
        // The UI state, including the running flush timer, has to be in place before the worker
        // starts producing results.
        BeginSearchUiState();
        // Only the target paths are searched again, with the previous options.
        await _worker.StartAsync(_lastSearchOptions, targets);
    }

    /// <summary>
    /// Cancelling does not finalize by itself: FinalizeSearch still waits for _workerDone. Setting
    /// _searchCancelled first makes FinalizeSearch show the cancelled status and leave the progress
    /// bar where it stopped.
    /// </summary>
    private void CancelBtn_Click(object? sender, EventArgs e)
    {
        _searchCancelled = true;
        _worker.Cancel();
        DiscardAllPending();
    }

    /// <summary>
    /// キャンセル時、集計済みだが画面へ未反映の結果を破棄する。
    /// </summary>
    private void DiscardAllPending()
    {
        _pending.Clear();
        _textPending.Clear();
        _docPending.Clear();
        _namePending.Clear();
    }

    /// <summary>
    /// 検索終了時にプログレスバーを満たすか。
    /// キャンセルならバーの値は止めた時点のままにする。
    /// </summary>
    internal static bool ShouldFillProgressOnFinish(bool cancelled) => !cancelled;

    /// <summary>
    /// Escape で検索を中止する。検索中でない場合、またはドロップダウンを開いている間は何もしない。
    /// </summary>
    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape) return;
        // While a folder or query list is dropped down, Escape is left to close that list.
        bool dropDownOpen = _folderBox.DroppedDown || _queryBox.DroppedDown;
        if (!ShouldCancelSearchOnEscape(_isSearching, _cancelBtn.Enabled, dropDownOpen)) return;
        e.Handled = true;
        CancelBtn_Click(_cancelBtn, EventArgs.Empty);
    }

    /// <summary>
    /// All three conditions must hold. For example, searching with Cancel enabled and no list open
    /// gives true, and the same state with the query list open gives false.
    /// </summary>
    internal static bool ShouldCancelSearchOnEscape(bool isSearching, bool cancelBtnEnabled, bool anyDropDownOpen)
        => isSearching && cancelBtnEnabled && !anyDropDownOpen;
    #region 検索

    /// <summary>
    /// 未反映の結果を、タイマーごとに一定件数ずつ各一覧へ取り込む。
    /// </summary>
    private void FlushPending(object? sender, EventArgs e)
    {
        // maxItems is only used to pre-size the lists. The loop below is bounded by
        // FlushBatchLimit and stops early when the queue runs dry.
        int maxItems = Math.Min(_pending.Count, FlushBatchLimit);
        if (maxItems > 0)
        {
            _results.EnsureCapacity(_results.Count + maxItems);
            _view.EnsureCapacity(_view.Count + maxItems);
        }
        bool changed = false;
        int n = 0;
        // Each tick takes at most FlushBatchLimit items from each of the four queues. With a limit
        // of 500 and 1,200 queued table hits, ticks take 500, 500, then 200.
        while (n < FlushBatchLimit && _pending.TryDequeue(out var r))
        {
            _results.Add(r);
            // Every drained item is also added to the "all" list, whatever its kind.
            AddAllRow(ResultKind.Table, r);
            // While a sort is active, the item is inserted at its sorted place so the view stays
            // ordered without a full re-sort. Otherwise it is appended in arrival order.
            if (_tableSort.Count > 0)
                SortedInsert.Insert(_view, r, CompareByActiveColumns);
            else
                _view.Add(r);
            // Counts hits per file path. Three table hits from one workbook leave that path at 3.
            _hitCounts[r.FilePath] = _hitCounts.GetValueOrDefault(r.FilePath) + 1;
            changed = true;
            n++;
        }
        // The row count is set once per batch, not once per item.
        if (changed) _grid.RowCount = _view.Count;

        int textMax = Math.Min(_textPending.Count, FlushBatchLimit);
        if (textMax > 0)
        {
            _textResults.EnsureCapacity(_textResults.Count + textMax);
            _textView.EnsureCapacity(_textView.Count + textMax);
        }
        bool textChanged = false;
        int t = 0;
        while (t < FlushBatchLimit && _textPending.TryDequeue(out var tr))
        {
            _textResults.Add(tr);
            AddAllRow(ResultKind.Text, tr);
            if (_textSort.Count > 0)
                SortedInsert.Insert(_textView, tr, CompareTextByOrder);
            else
                _textView.Add(tr);
            _hitCounts[tr.FilePath] = _hitCounts.GetValueOrDefault(tr.FilePath) + 1;
            textChanged = true;
            t++;
        }
        if (textChanged) _textGrid.RowCount = _textView.Count;

        int docMax = Math.Min(_docPending.Count, FlushBatchLimit);
        if (docMax > 0)
        {
            _docResults.EnsureCapacity(_docResults.Count + docMax);
            _docView.EnsureCapacity(_docView.Count + docMax);
        }
        bool docChanged = false;
        bool imageChanged = false;
        int dn = 0;
        // Document results that are image files go only to the image list through AddImageRow, not
        // to _docResults. They still set docChanged and add to the hit count.
        while (dn < FlushBatchLimit && _docPending.TryDequeue(out var dr))
        {
            AddAllRow(ResultKind.Doc, dr);
            if (IsImageFileResult(dr))
            {
                AddImageRow(dr);
                imageChanged = true;
            }
            else
            {
                _docResults.Add(dr);
                if (_docSort.Count > 0)
                    SortedInsert.Insert(_docView, dr, CompareDocByOrder);
                else
                    _docView.Add(dr);
            }
            _hitCounts[dr.FilePath] = _hitCounts.GetValueOrDefault(dr.FilePath) + 1;
            docChanged = true;
            dn++;
        }
        if (docChanged) _docGrid.RowCount = _docView.Count;
        // The image grid is resized only when an image result arrived in this tick.
        if (imageChanged) _imageGrid.RowCount = _imageView.Count;

        int nameMax = Math.Min(_namePending.Count, FlushBatchLimit);
        if (nameMax > 0)
        {
            _nameResults.EnsureCapacity(_nameResults.Count + nameMax);
            _nameView.EnsureCapacity(_nameView.Count + nameMax);
        }
        bool nameChanged = false;
        int nn = 0;
        // Name hits are not added to _hitCounts, unlike the other three kinds.
        while (nn < FlushBatchLimit && _namePending.TryDequeue(out var nr))
        {
            _nameResults.Add(nr);
            AddAllRow(ResultKind.Name, nr);
            if (_nameSort.Count > 0)
                SortedInsert.Insert(_nameView, nr, CompareNameByOrder);
            else
                _nameView.Add(nr);
            nameChanged = true;
            nn++;
        }
        if (nameChanged) _nameGrid.RowCount = _nameView.Count;

        // An image result always also sets docChanged, so these four flags cover every kind.
        if (changed || textChanged || docChanged || nameChanged)
            _allGrid.RowCount = _allView.Count;

        // ヒット数は全タブ合計
        if (changed || textChanged || docChanged || nameChanged)
        {
            // TotalCount is the total across all tabs, so the status shows every hit found so far.
            _statusLabel.Text = string.Format(L("StatusSearchingWithCount"), TotalCount);
            UpdateTabTexts();
            // Only the scan grid that is on screen is repainted.
            if (_resultTabs.SelectedTab == _scanTab) _scanGrid.Invalidate();
        }

        // Finalization waits until the worker has finished and every queue is drained, so the
        // final status includes the last results. The timer stops first, which keeps a later tick
        // from finalizing a second time.
        if (_workerDone && _pending.IsEmpty && _textPending.IsEmpty
            && _docPending.IsEmpty && _namePending.IsEmpty)
        {
            _flushTimer.Stop();
            FinalizeSearch();
        }
    }

    /// <summary>
    /// Finalizing here directly would bypass queues that are not yet drained, so the flag lets
    /// FlushPending decide when to finish.
    /// </summary>
    private void OnSearchCompleted()
    {
        _workerDone = true;
    }

    /// <summary>
    /// 検索完了後の UI 確定処理。ワーカーが終わり、未反映の結果をすべて取り込んだ後に呼ぶ。
    /// </summary>
    private void FinalizeSearch()
    {
        // The retry flag is read and then reset here, so the branch below still knows which kind
        // of search just ended.
        bool retry = _isRetrySearch;
        _isRetrySearch = false;
        _searchCompleted = true;
        _isSearching = false;
        _searchBtn.Enabled = true;
        _cancelBtn.Enabled = false;
        UpdateSimpleSearchButtons();
        // When the worker reports no OCR outcome, the default value is used.
        _lastOcrOutcome = _worker.LastOcrOutcome ?? default;
        _statusLabel.Text = _searchCancelled
            ? L("StatusCancelled")
            : CompletedStatusText(TotalCount, _lastOcrOutcome);
        _progressBar.Animating = false;
        // A finished search fills the bar. A cancelled one keeps the value it had and shows the
        // cancelled text instead.
        if (ShouldFillProgressOnFinish(_searchCancelled)) _progressBar.Value = _progressBar.Maximum;
        else _progressBar.ProgressText = L("StatusCancelled");
        TaskbarProgress.Clear(Handle);

        if (retry)
        {
            // 再検索では条件カードを閉じない
            FinalizeLockedRetry();
        }
        else
        {
            SetConditionsExpanded(false);
            ReapplySortsAfterMerge();
        }
        UpdateTabTexts();
        UpdateActionButtons();
        // Posted with BeginInvoke so the column fit runs after this handler and the final repaint.
        if (_settings.AutoFitColumns || _simpleMode)
        {
            // 描画タイマーの停止・最終描画より後に走らせる
            BeginInvoke(AutoFitAllVisible);
        }

        ShowNoHitHintIfNeeded();
        // ファイルがロック中だったことを知らせ、もう一度検索するか尋ねる
        bool retryLocked = false;
        if (_lockedFiles.Count > 0)
        {
            // Lists one line per locked file, showing only the file name.
            var files = string.Join("\n", _lockedFiles.Select(p => "・" + Path.GetFileName(p)));
            retryLocked = LocalizedMessageBox.Show(
                this,
                Msg.BuildText("MsgFilesLocked", files),
                L("MsgConfirm"),
                MessageBoxButtons.RetryCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1) == DialogResult.Retry;
        }
        GoogleAccount? reauthAccount = null;
        // The dialog can return an account to re-authorise. It returns null when no account is
        // chosen.
        if (_googleFailures.Count > 0)
        {
            using var dlg = new GoogleFileErrorsForm(_googleFailures);
            dlg.ShowDialog(this);
            reauthAccount = dlg.SelectedAccount;
        }

        // At most one follow-up search is started, and re-authorisation wins over the locked-file
        // retry. Both are posted so they run after this method has returned.
        if (reauthAccount is not null)
            BeginInvoke(() => StartGoogleReauthSearch(reauthAccount));
        else if (retryLocked)
            BeginInvoke(StartLockedRetrySearch);
    }

    /// <summary>
    /// 認可エラーを出したアカウントのトークンを破棄し、前回と同じ条件で検索し直す。
    /// </summary>
    private void StartGoogleReauthSearch(GoogleAccount account) =>
        AsyncHandler.Run(() => StartGoogleReauthSearchAsync(account), this);

    /// <summary>
    /// Unlike the locked-file retry, this one clears every result and repeats the whole search
    /// without a target list.
    /// </summary>
    private async Task StartGoogleReauthSearchAsync(GoogleAccount account)
    {
        if (_isSearching || _lastSearchOptions == null) return;

        // The account's token is dropped first, so the repeated search has to sign in again.
        await GoogleAuth.DisconnectAccountAsync(account, true);
        if (_isSearching) return; // 戻る間に別の検索が始まっていたら、その結果を消さない
        CancelFolderPreview();
        // 再検索は条件を変えずに同じ検索を繰り返す
        ClearAllResults();
        // Resetting the flag makes FinalizeSearch take the normal path rather than the locked-file
        // branch.
        _isRetrySearch = false;
        BeginSearchUiState();
        await _worker.StartAsync(_lastSearchOptions);
    }

    /// <summary>
    /// 未取得ファイルの再検索完了後、ロック中のファイル一覧を更新する。
    /// キャンセルされた場合は一覧を変えない。
    /// </summary>
    private void FinalizeLockedRetry()
    {
        // After a cancel, the locked list keeps its pre-retry contents. Otherwise the retried
        // targets are merged with the files that were still locked.
        if (!_searchCancelled)
        {
            _lockedFiles = LockedFileRetry.MergeLocked(_lockedFiles, _retryTargets, _retryLockedFiles);
        }
        // The retry state is cleared in both cases, so a later retry starts empty.
        _retryTargets = [];
        _retryLockedFiles = [];
        ReapplySortsAfterMerge();
        _scanGrid.Invalidate();
    }
    #endregion

    #region 結果操作

    /// <summary>
    /// Empties every result store, queue, count, failure list and sort order. Each grid's row count
    /// is set to zero and repainted before its lists are cleared, and each view is replaced with a
    /// new list rather than cleared.
    /// </summary>
    private void ClearAllResults()
    {
        HideNoHitHint();
        FileTimestampCache.Clear();
        _grid.RowCount = 0; _grid.Refresh();
        _results.Clear(); _view = [];
        // Drops queued results so the flush timer cannot add rows from the old search back in.
        DiscardAllPending();
        _textGrid.RowCount = 0; _textGrid.Refresh();
        _textResults.Clear(); _textView = [];
        _docGrid.RowCount = 0; _docGrid.Refresh();
        _docResults.Clear(); _docView = [];
        _imageGrid.RowCount = 0; _imageGrid.Refresh();
        _imageResults.Clear(); _imageView = [];
        _nameGrid.RowCount = 0; _nameGrid.Refresh();
        _nameResults.Clear(); _nameView = [];
        _allGrid.RowCount = 0; _allGrid.Refresh();
        _allRows.Clear(); _allView = [];
        _scanGrid.RowCount = 0; _scannedFiles = []; _scanView = [];
        _scanSort.Clear();
        _hitCounts.Clear();
        _skipReasons.Clear();
        UpdateTabTexts();
        _lockedFiles = [];
        _googleFailures = [];
        _googleFailureNotes.Clear();
        // Sort orders are cleared together with the results, and the column glyphs are redrawn to
        // match.
        _tableSort.Clear(); _textSort.Clear(); _docSort.Clear(); _imageSort.Clear(); _nameSort.Clear(); _allSort.Clear(); UpdateSortGlyphs();
    }

    /// <summary>
    /// Besides clearing results, this returns the progress bar, OCR progress and status line to
    /// their idle text.
    /// </summary>
    private void ClearBtn_Click(object? sender, EventArgs e)
    {
        ClearAllResults();
        _searchCompleted = false;
        _searchCancelled = false;
        _progressBar.Animating = false;
        _progressBar.Value = 0;
        _progressBar.ProgressText = L("ProgressIdle");
        _progressBar.Refresh();
        ResetOcrProgress();
        _statusLabel.Text = L("StatusGuide");
        PositionProgressBar();
        UpdateActionButtons();
    }

    /// <summary>
    /// Scanned files count here too, so a search that scanned files but found no hits still counts
    /// as having a result.
    /// </summary>
    private bool HasAnyResult()
        => _results.Count > 0 || _textResults.Count > 0 || _docResults.Count > 0 || _imageResults.Count > 0 || _nameResults.Count > 0 || _scannedFiles.Count > 0;
    #endregion

    #region 検索条件カード / 表示スイッチ

    /// <summary>
    /// Returns the result count for the selected tab. The scan tab, or any other tab, gives 0.
    /// </summary>
    private int ActiveTabResultCount()
    {
        if (_resultTabs.SelectedTab == _textTab) return _textResults.Count;
        if (_resultTabs.SelectedTab == _docTab) return _docResults.Count;
        if (_resultTabs.SelectedTab == _imageTab) return _imageResults.Count;
        if (_resultTabs.SelectedTab == _nameTab) return _nameResults.Count;
        if (_resultTabs.SelectedTab == _allTab) return _allRows.Count;
        return _resultTabs.SelectedTab == _tableTab ? _results.Count : 0;
    }

    /// <summary>
    /// フォルダ履歴・お気に入り欄を最新の状態に再構成する。
    /// 一覧は「お気に入り部分 ＋ 履歴部分」の順で、履歴部分の開始位置を覚えておく。
    /// </summary>
    private void RefreshFolderHistory()
    {
        // Clearing Items can change the box text, so the typed text is saved here and put back
        // afterwards.
        string current = _folderBox.Text;
        IReadOnlyList<FolderDropDownItem> combined =
            FolderFavorites.BuildDropDownItems(_settings.FavoriteFolders, _settings.FolderHistory);
        _folderItemFavorite.Clear();
        _folderBox.Items.Clear();
        foreach (var item in combined)
        {
            _folderBox.Items.Add(item.Path);
            _folderItemFavorite.Add(item.IsFavorite);
        }
        // The history part starts at the first entry that is not a favorite. For example, two
        // favorites followed by history gives 2. With no favorites, first is 0 and the index is
        // stored as -1. With no history, IndexOf already returns -1.
        int first = _folderItemFavorite.IndexOf(false);
        _folderHistoryStartIndex = first > 0 ? first : -1;
        _folderBox.Text = current;
        UpdateFavoriteButton();
    }

    /// <summary>
    /// 検索条件カードの☆ボタン。現在の入力フォルダのお気に入りを追加/解除する。
    /// </summary>
    private void FavoriteBtn_Click(object? sender, EventArgs e)
    {
        // An empty or blank path after normalising stops here with a warning.
        string path = FolderFavorites.Normalize(_folderBox.Text);
        if (path.Length == 0)
        {
            Msg.Warn(this, "MsgNoFolder");
            return;
        }
        var result = _settings.ToggleFavoriteFolder(path);
        // When the favorite limit is reached, the warning shows the maximum and the lists are not
        // rebuilt.
        if (result == FavoriteToggleResult.LimitReached)
        {
            Msg.Warn(this, "MsgFavoriteFolderLimit", Limits.FavoriteFolderMax);
            return;
        }

        RefreshFolderHistory();
    }

    /// <summary>入力欄のフォルダがお気に入り済みかどうかに合わせて ★/☆ ボタンを描き直す。</summary>
    private void UpdateFavoriteButton()
    {
        bool fav = FolderFavorites.Contains(_settings.FavoriteFolders, _folderBox.Text);
        // The button is repainted and relabelled only when its state actually changes.
        if (fav == _favoriteOn) return;
        _favoriteOn = fav;
        _favoriteBtn.Invalidate();
        ApplyFavoriteButtonLocale();
    }

    /// <summary>
    /// ★/☆ ボタンのツールチップと読み上げ名を表示状態に合わせて出し分ける。
    /// お気に入り済みは解除、未登録なら追加と分かる文言にする。
    /// </summary>
    private void ApplyFavoriteButtonLocale()
    {
        string text = L(_favoriteOn ? "FavoriteBtnHintOn" : "FavoriteBtnHintOff");
        _favoriteTip.SetToolTip(_favoriteBtn, text);
        _favoriteBtn.AccessibleName = text;
    }

    /// <summary>
    /// 検索文字列履歴の表示欄を最新の状態に再構成する。
    /// 入力中の文字列は保つ。履歴OFF中は説明文だけを出す。
    /// </summary>
    private void RefreshQueryHistory()
    {
        string current = _queryBox.Text;
        _queryHistoryNoticeText = L("QueryHistoryOffNotice");
        // When history is off, the drop-down holds only the notice text, and the selection handler
        // uses this flag to undo selecting it.
        _queryHistoryNoticeOnly = !_searchHistory.Enabled;
        // The flag makes CaptureQueryText ignore the text changes caused by clearing and refilling
        // the items.
        _restoringQueryText = true;
        try
        {
            _queryBox.Items.Clear();
            foreach (var item in SearchHistory.BuildDropDownItems(_searchHistory.Enabled, _searchHistory.Queries, _queryHistoryNoticeText))
                _queryBox.Items.Add(item);
            _queryBox.SelectedIndex = -1;
            _queryBox.Text = current;
        }
        finally
        {
            EndRestoringQueryText();
        }
    }

    private void EndRestoringQueryText()
    {
        // The reset is posted so that events still queued from the same change see the flag set.
        // Without a window handle nothing can be posted, so the flag is reset directly.
        if (IsHandleCreated) BeginInvoke(() => _restoringQueryText = false);
        else _restoringQueryText = false;
    }

    /// <summary>
    /// 履歴OFF中の説明だけの候補（検索に使えない文言）を選んだとき、
    /// 入力中の文字列を道連れで消さない（説明を選んでも何も起きないのが正しい挙動）。
    /// </summary>
    private void QueryBox_HistorySelected(object? sender, EventArgs e)
    {
        // Acts only when the list holds just the notice and no restore is already under way.
        if (!_queryHistoryNoticeOnly || _restoringQueryText) return;
        // 開いている一覧を閉じる処理より後に、入力欄を書き戻す
        if (!IsHandleCreated) return;
        _restoringQueryText = true;
        // Posted so the restore runs after the list has closed and put the notice into the box.
        BeginInvoke(RestoreQueryTextAfterNotice);
    }

    private void RestoreQueryTextAfterNotice()
    {
        try
        {
            if (_queryBox.SelectedIndex != -1) _queryBox.SelectedIndex = -1;
            // Puts back the text saved by CaptureQueryText and places the caret at its end with
            // nothing selected.
            _queryBox.Text = _queryTextBeforeSelect;
            _queryBox.SelectionStart = _queryBox.Text.Length;
            _queryBox.SelectionLength = 0;
        }
        finally
        {
            EndRestoringQueryText();
        }
    }

    /// <summary>
    /// 選択で文字列が差し替わる前の入力中文字列を覚えておく（履歴OFF中の説明選択時に書き戻す）。
    /// </summary>
    private void CaptureQueryText()
    {
        if (_restoringQueryText) return;
        // 説明だけの候補を表示している最中は、記録済みの入力中文字列を上書きしない
        if (_queryHistoryNoticeOnly && _queryBox.Text == _queryHistoryNoticeText) return;
        _queryTextBeforeSelect = _queryBox.Text;
    }

    private void QueryBox_TextChanged(object? sender, EventArgs e) => CaptureQueryText();

    private void QueryBox_DropDown(object? sender, EventArgs e) => CaptureQueryText();
    #endregion

    #region シンプルモード

    /// <summary>
    /// Builds the fixed options used in simple mode: partial, case-insensitive matching without
    /// regex, hidden content included, and cloud-only files skipped. A null kinds list means table,
    /// doc, text and name. A supplied list is copied.
    /// </summary>
    internal static SearchOptions SimpleSearchOptions(string folder, string query, bool recursive, IReadOnlyList<string>? kinds = null)
    {
        return new SearchOptions
        {
            Folder = folder, Query = query, Recursive = recursive,
            ExactMatch = false, CaseSensitive = false, DistinguishWidth = false, UnifyKana = false, UseRegex = false,
            SearchCells = true, SearchShapes = true, SearchComments = true,
            SearchFormulas = false, SearchAuxParts = true, SearchHidden = true,
            DisabledTargets = [], DisabledSearchContents = SimpleDisabledContents,
            CustomTextExtensions = [], SearchKinds = kinds?.ToList() ?? ["table", "doc", "text", "name"],
            SkipCloudOnlyFiles = true
        };
    }

    /// <summary>
    /// シンプルモード関連の部品（結果の置き場・再帰チェック・モード切替ボタン）を作成する。
    /// </summary>
    private void InitSimpleMode()
    {
        _simpleHost = new Panel { Visible = false, Anchor = _resultTabs.Anchor };
        _simpleRecursiveChk = new CheckBox { AutoSize = true, Visible = false, Checked = _settings.SimpleRecursive, Text = L("RecursiveChk") };
        // The recursive setting is saved on every toggle.
        _simpleRecursiveChk.CheckedChanged += (_, _) => _settings.Update(s => s.SimpleRecursive = _simpleRecursiveChk.Checked);
        Controls.Add(_simpleHost);
        Controls.Add(_simpleRecursiveChk);

        _modeBtn = new ToolStripButton { DisplayStyle = ToolStripItemDisplayStyle.Text, Alignment = ToolStripItemAlignment.Right };
        // Toggles the mode and saves it to the settings.
        _modeBtn.Click += (_, _) => SetSimpleMode(!_simpleMode, true);
        var info = _modeInfoIcon = new InfoIcon { Width = UiLayout.Px(18), Height = UiLayout.Px(18) };
        // Mono's tool strip host squeezes a hosted Label to zero width; the minimum keeps the icon.
        info.MinimumSize = info.Size;
        info.Click += (_, _) => { using var dlg = new UiModeCompareForm(); dlg.ShowDialog(this); };
        _toolbar.Items.Add(new ToolStripControlHost(info)
        {
            Alignment = ToolStripItemAlignment.Right,
            AutoSize = false,
            Size = info.Size,
            Margin = new Padding(0, 0, UiLayout.Px(6), 0),
            BackColor = Color.Transparent
        });
        _toolbar.Items.Add(_modeBtn);

        ApplySimpleModeLocale();
        // Only the exact value "simple" turns simple mode on. Any other value starts in advanced
        // mode.
        _simpleMode = _settings.UiMode == "simple";
    }

    private void ApplySimpleModeLocale()
    {
        _simpleRecursiveChk.Text = L("RecursiveChk");
        _modeBtn.Text = L(_simpleMode ? "UiModeToAdvanced" : "UiModeToSimple");
        _modeInfoTip.SetToolTip(_modeInfoIcon, L("UiModeCompareTitle"));
    }

    /// <summary>
    /// 表示モードを切り替える。検索中は切り替えない（結果の置き場が道中で変わるのを防ぐ）。
    /// </summary>
    private void SetSimpleMode(bool simple, bool save)
    {
        // Ignored during a search so results do not move between hosts mid-run.
        if (_isSearching) return;
        // With save false, the mode is applied even when it is unchanged.
        if (_simpleMode != simple || !save)
        {
            // The advanced tab is remembered only once, on entering simple mode. It is restored
            // and reset to -1 when leaving.
            if (simple && _advancedTabIndex < 0) _advancedTabIndex = _resultTabs.SelectedIndex;
            _simpleMode = simple;
        }
        if (save) _settings.Update(s => s.UiMode = simple ? "simple" : "advanced");
        ApplyUiMode();
    }

    private void ApplyUiMode()
    {
        bool simple = _simpleMode;
        SuspendLayout();
        try
        {
            // ツールバーの各項目・条件カード・操作ボタンは詳しいモード専用
            _targetsBtn.Visible = !simple;
            _themeBtn.Visible = !simple;
            _dblClickItem.Visible = !simple;
            _favoriteBtn.Visible = !simple;
            _conditionCard.Visible = !simple;
            _simpleRecursiveChk.Visible = simple;
            foreach (var b in ActionButtons) b.Visible = !simple;

            if (simple)
            {
                HideNoHitHint();
                if (_guide != null) FinishGuide();
                // 「すべて」の結果グリッドをシンプルモード用の枠へ移す
                _resultTabs.SelectedTab = _allTab;
                RefreshImageTabAvailability();
                if (_allGrid.Parent != _simpleHost)
                {
                    _simpleHost.Controls.Add(_allGrid);
                    _allGrid.Dock = DockStyle.Fill;
                }
                // 見せる列を主な列に限り、その並びを先頭にする
                foreach (DataGridViewColumn col in _allGrid.Columns)
                    col.Visible = Array.IndexOf(SimpleAllColumns, col.Name) >= 0;
                // The simple columns come first in their fixed order, followed by the remaining
                // columns in their current order.
                ApplyColumnOrder(_allGrid, [.. SimpleAllColumns, .. CurrentColumnOrder(_allGrid).Except(SimpleAllColumns)]);
            }
            else
            {
                if (_allGrid.Parent != _allTab) _allTab.Controls.Add(_allGrid);
                // シンプルモード中に外した列を表示し、列の順も既定に戻してから保存済みの状態を当てる
                foreach (DataGridViewColumn col in _allGrid.Columns) col.Visible = true;
                // The order is restored before visibility, because every column was made visible
                // just above.
                ApplyColumnOrder(_allGrid, SavedColumnOrder("all"));
                ApplyColumnVisibility(_allGrid, SavedHiddenColumns("all"));
                RefreshImageTabAvailability();
                // The saved tab index is used only if it is still in range, because image tab
                // availability may have changed the tab count.
                if (_advancedTabIndex >= 0 && _advancedTabIndex < _resultTabs.TabCount)
                    _resultTabs.SelectedIndex = _advancedTabIndex;
                _advancedTabIndex = -1;
            }
            // Column dragging is turned off while the grid sits in the simple host.
            if (_allGrid is ResultGrid simpleGrid) simpleGrid.ColumnDragEnabled = !simple;
            _resultTabs.Visible = !simple;
            _simpleHost.Visible = simple;
            UpdateSimpleSearchButtons();
            _modeBtn.Text = L(simple ? "UiModeToAdvanced" : "UiModeToSimple");
        }
        finally
        {
            ResumeLayout();
        }
        // Layout, column widths, theme and button state are reapplied after ResumeLayout, once the
        // controls have moved.
        AdaptLayout();
        ApplyResultColumnWidths(_allGrid);
        ApplyTheme();
        UpdateActionButtons();
    }

    /// <summary>
    /// In simple mode, only the "all" grid counts as the simple grid.
    /// </summary>
    private bool IsSimpleModeGrid(DataGridView g) => _simpleMode && g == _allGrid;
    #endregion
}
