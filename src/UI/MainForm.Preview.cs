/*
 * Counts in the background the files a search would scan for the path in the folder box, and shows
 * that count in the status label. StartFolderPreview cancels any earlier count, builds
 * ScanTargetOptions from the same settings a search uses, and hands a generation number to
 * RunFolderPreviewAsync. A result is dropped if the generation has moved on, a search has started
 * or the form is closing. Pressing Enter in the box or committing a drop-down choice starts a
 * preview.
 */
using Sylavo.Core;
using Sylavo.Core.Ocr;

namespace Sylavo.UI;

public partial class MainForm
{
    private void StartFolderPreview()
    {
        // Cancelling comes first, so an older count cannot overwrite the label even when this call
        // returns early below.
        CancelFolderPreview();
        if (_isSearching) return;
        if (Disposing || IsDisposed || !IsHandleCreated) return;
        // Surrounding quotes are removed so a pasted quoted path is still found.
        string input = _folderBox.Text.Trim().Trim('"');
        if (input.Length == 0
            || (!Directory.Exists(input) && !File.Exists(input)))
        {
            ClearFolderPreview();
            return;
        }

        // A path that names an existing file is counted as a single-file search.
        bool singleFile = File.Exists(input);
        var options = new ScanTargetOptions
        {
            Folder = input,
            Recursive = _simpleMode ? _simpleRecursiveChk.Checked : _recursiveChk.Checked,
            // 簡易版は全対象固定（無効化を保存したフラグで対象数を出してはいけない）
            DisabledTargets = _simpleMode ? [] : _settings.DisabledSearchTargets.ToList(),
            CustomTextExtensions = !_simpleMode && EditionService.IsFeatureUnlocked
                ? _settings.CustomTextExtensions.ToList()
                : [],
            // 単一ファイル指定は種別選択に依らず数える（検索実体と同じ）
            SearchKinds = singleFile
                ? ["table", "doc", "text"]
                : _simpleMode && EditionService.IsFeatureUnlocked
                    ? ["table", "doc", "text", "name"]
                    : SelectedKinds(),
            // 画像は OCR 検索が有効な時だけ数える。
            // 単一ファイル指定は種別選択に依らず含める
            IncludeImages = OcrSearchActive() && (singleFile || ImageKindSelected())
        };

        // The token source is kept in _previewCts so CancelFolderPreview can cancel it; the
        // generation is captured for the staleness check.
        var cts = new CancellationTokenSource();
        _previewCts = cts;
        int generation = ++_previewGeneration;
        AsyncHandler.Run(() => RunFolderPreviewAsync(input, options, generation, cts.Token), this);
    }

    private async Task RunFolderPreviewAsync(
        string input, ScanTargetOptions options, int generation, CancellationToken token)
    {
        int count;
        try
        {
            // The token goes to both CountFiles and Task.Run, so cancelling stops the count before
            // or during the run.
            count = await Task.Run(
                () => ScanTargetCollector.CountFiles(options, token), token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            AppLog.Debug("MainForm.FolderPreview", ex);
            // On failure the label is cleared only if this preview is still the current one.
            if (generation == _previewGeneration && !IsClosed)
                ClearFolderPreview();
            return;
        }
        // 別の予約・検索が始まったら直ちに破棄する
        if (generation != _previewGeneration) return;
        if (_isSearching || IsClosed) return;
        AppLog.Debug("MainForm.FolderPreview", $"{input}: {count} files");
        // The count is kept in _previewFileCount as well as shown in the status label.
        _previewFileCount = count;
        _statusLabel.Text = string.Format(L("StatusTargetFiles"), count);
    }

    private bool IsClosed =>
        Disposing
        || IsDisposed
        || !IsHandleCreated
        || _statusLabel.IsDisposed;

    private void CancelFolderPreview()
    {
        // Bumping the generation makes any in-flight count stale even if it finishes before it
        // sees the cancellation.
        _previewGeneration++;
        _previewFileCount = null;
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;
    }

    private void ClearFolderPreview()
    {
        _previewFileCount = null;
        // During a search the status label belongs to the search, so only the cached count is
        // cleared.
        if (_isSearching) return;
        // Restores the label by precedence: cancelled, then the completed summary with OCR notes,
        // otherwise the guide text.
        _statusLabel.Text = _searchCancelled
            ? L("StatusCancelled")
            : _searchCompleted
                ? CompletedStatusText(TotalCount, _lastOcrOutcome)
                : L("StatusGuide");
    }

    private void FolderBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // The Enter key is consumed here so the combo box does nothing further with it.
        e.SuppressKeyPress = true;
        e.Handled = true;
        if (_folderBox.DroppedDown) _folderBox.DroppedDown = false;
        StartFolderPreview();
    }

    private void FolderBox_SelectionCommitted(object sender, EventArgs e)
    {
        // 選択の確定後に走らせるため、1 拍遅らせる
        if (IsHandleCreated) BeginInvoke(new Action(StartFolderPreview));
        else StartFolderPreview();
    }
}
