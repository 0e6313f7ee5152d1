/*
 * Composes OCR-aware status text, decides whether image-text OCR applies to a search, and drives a
 * second progress bar for OCR beside the main one. InitOcrProgress forwards the worker's OCR
 * progress to the UI thread, where OnOcrProgress records it and shows the bar.
 * OnSearchProgressForTaskbar records text-search progress, and UpdateTaskbarProgress adds both
 * pairs of counts for the taskbar. ResetOcrProgress zeroes all four counters and hides the bar.
 * PositionOcrProgressBar takes a left edge and returns the next free left position.
 */
using Sylavo.Core;
using Sylavo.Core.Ocr;

namespace Sylavo.UI;

/// <summary>メインフォーム ocr 機能を切り出した部分実装。</summary>
public partial class MainForm
{
    internal static string CompletedStatusText(int total, OcrSearchOutcome ocr)
    {
        // The total-hit message always comes first; OCR notes are appended after it.
        var parts = new List<string> { string.Format(L("StatusComplete"), total) };
        // When OCR is unavailable, that one note replaces the not-analyzed and unreadable counts.
        if (ocr.Unavailable)
            parts.Add(L("StatusOcrUnavailable"));
        else
        {
            // The per-search image limit is formatted with the invariant culture, so its digit
            // grouping does not depend on the user's locale.
            if (ocr.NotAnalyzed > 0)
                parts.Add(string.Format(L("StatusOcrNotAnalyzed"), ocr.NotAnalyzed,
                    Limits.OcrMaxImagesPerSearch.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
            if (ocr.Unreadable > 0)
                parts.Add(string.Format(L("StatusOcrUnreadable"), ocr.Unreadable));
        }
        // English and Korean sentences are joined with a space; other languages are joined with no
        // separator.
        return string.Join(LocaleManager.Current is AppLanguage.English or AppLanguage.Korean ? " " : "", parts);
    }

    /// <summary>
    /// All four conditions must hold, so simple mode always turns OCR off whatever the settings
    /// say.
    /// </summary>
    internal static bool IsOcrActive(
        bool featureEnabled, bool settingEnabled, bool simpleMode, SearchScope scope)
        => featureEnabled
            && settingEnabled
            && !simpleMode
            && scope.Has(SearchContentKind.ImageText);

    /// <summary>
    /// The scope is rebuilt from the live checkboxes and the contents disabled in settings each
    /// time this is called.
    /// </summary>
    private bool OcrSearchActive()
        => IsOcrActive(
            AppFeatures.OcrEnabled,
            OcrSettings.IsEnabled(_settings),
            _simpleMode,
            SearchScope.FromGroups(
                _cellChk.Checked, _shapeChk.Checked, _commentChk.Checked,
                _formulaChk.Checked, _auxPartChk.Checked, _hiddenChk.Checked,
                _settings.DisabledSearchContents));

    // ---- OCR 進捗（検索中のみ）----

    private void InitOcrProgress()
    {
        // The minimum width is given in logical units and converted to pixels here.
        _ocrProgressBar.MinWidthPx = UiLayout.Px(OcrProgressMinWidthLogical);
        Controls.Add(_ocrProgressBar);
        // The bar's width affects what sits to its right, so a size change triggers relayout.
        _ocrProgressBar.SizeChanged += (_, _) => PositionProgressBar();
        // Invoke runs OnOcrProgress on the UI thread and blocks the worker until it returns.
        _worker.OcrProgressChanged += (done, total) =>
            Invoke(new Action(() => OnOcrProgress(done, total)));
    }

    /// <summary>検索実行中だけ表示する。終わったら隠す（次の検索まで）。</summary>
    private void OnOcrProgress(int done, int total)
    {
        // Events outside a search, in simple mode, or with no images to process are ignored.
        if (!_isSearching || _simpleMode || total <= 0) return;
        // 他の実行・キャンセル直後に届いた古いイベントで数が逆戻りしない
        if (done < _ocrProgressDone && total == _ocrProgressTotal) return;
        _ocrProgressDone = done;
        _ocrProgressTotal = total;

        // Maximum is set before Value, and Value is clamped to total so done never exceeds the
        // maximum.
        _ocrProgressBar.Maximum = total;
        _ocrProgressBar.Value = Math.Min(done, total);
        _ocrProgressBar.ProgressText = string.Format(L("OcrProgressFormat"), done, total);

        // 表示前に高さと位置を合わせ、1 フレームの乱れを防ぐ
        if (!_ocrProgressBar.Visible)
        {
            // ResumeLayout in finally restores layout even if positioning throws.
            SuspendLayout();
            try
            {
                _ocrProgressBar.Height = _progressBar.Height;
                _ocrProgressBar.Top = _progressBar.Top;
                _ocrProgressBar.Visible = true;
                PositionProgressBar();
            }
            finally { ResumeLayout(true); }
        }
        UpdateTaskbarProgress();
    }

    /// <summary>文字検索の進捗を記録してタスクバー進捗を更新する。</summary>
    private void OnSearchProgressForTaskbar(int done, int total)
    {
        _searchProgressDone = done;
        _searchProgressTotal = total;
        UpdateTaskbarProgress();
    }

    /// <summary>
    /// タスクバー進捗 = 文字検索 + OCR（併存実行中は両方の合算）。
    /// </summary>
    private void UpdateTaskbarProgress()
    {
        var (done, total) = CombinedProgress(
            _searchProgressDone, _searchProgressTotal, _ocrProgressDone, _ocrProgressTotal);
        // With a total of 0 there is nothing to report, so the taskbar is left as it is.
        if (total > 0) TaskbarProgress.SetProgress(Handle, done, total);
    }

    // ---- 進捗バー幅（OCR 併存時）----

    /// <summary>併存時の文字進捗の最大幅。OCR 進捗の最小幅を確保し、足りなければ利用幅の 60% にする。</summary>
    internal static int MainProgressMaxWidthWithOcr(int avail, int mainMin, int ocrMin)
    {
        // For example, avail 500, mainMin 200 and ocrMin 150 give 350. With avail 300, only 150 is
        // left, which is below 200, so the result is 300 * 3 / 5 = 180.
        if (avail - ocrMin < mainMin) return Math.Max(1, avail * 3 / 5);
        return avail - ocrMin;
    }

    /// <summary>文字検索と OCR の進捗を合算する（併存時のタスクバー進捗）。</summary>
    internal static (int Done, int Total) CombinedProgress(
        int searchDone, int searchTotal, int ocrDone, int ocrTotal)
        => (searchDone + ocrDone, searchTotal + ocrTotal);

    /// <summary>進捗の記録を戻し、OCR 進捗バーを隠す。</summary>
    private void ResetOcrProgress()
    {
        // The counters are cleared even when the bar is already hidden, so the next search's
        // stale-event check and taskbar total start from zero.
        _searchProgressDone = _searchProgressTotal = _ocrProgressDone = _ocrProgressTotal = 0;
        // If the bar is already hidden, the relayout below is skipped.
        if (!_ocrProgressBar.Visible) return;
        _ocrProgressBar.Visible = false;
        _ocrProgressBar.Value = 0;
        _ocrProgressBar.ProgressText = null;
        PositionProgressBar();
    }

    /// <summary>
    /// 言語切替時: 表示中なら最後に届いた件数で進捗文言を作り直す。
    /// </summary>
    private void ApplyOcrProgressLocale()
    {
        if (_ocrProgressBar.Visible)
            _ocrProgressBar.ProgressText = string.Format(L("OcrProgressFormat"), _ocrProgressDone, _ocrProgressTotal);
    }

    private int PositionOcrProgressBar(int left)
    {
        if (!_ocrProgressBar.Visible) return left;
        _ocrProgressBar.Top = _progressBar.Top;
        _ocrProgressBar.Height = _progressBar.Height;
        // The bar may widen up to the right form margin, but never below 1 pixel.
        _ocrProgressBar.MaxWidthPx = Math.Max(1, ClientSize.Width - UiLayout.FormMargin - left);
        _ocrProgressBar.Left = left;
        // The caller places the next element at the returned left position, past this bar and the
        // gap.
        return _ocrProgressBar.Right + ProgressToStatusGap;
    }
}
