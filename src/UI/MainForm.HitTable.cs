/*
 * Turns the hits of the selected result tab into HitRow lists and writes them to an xlsx table,
 * which is then opened with the shell. Snapshots and column modes are taken on the UI thread, rows
 * are built and measured on a worker, and warnings collected there are shown only after the await.
 * It also runs a three-step first-run guide balloon, whose step index `_guideStep` is shared by
 * the click, resize and layout handlers. Last, it runs the virtual-mode image-analysis grid:
 * `_imageResults` keeps every received block, `_imageView` is the displayed order, and
 * `_imageSort` drives the comparer that rebuilds it.
 */
using System.ComponentModel;
using System.IO;
using Sylavo.Core;
using Sylavo.Core.Models;
using Sylavo.UI;

namespace Sylavo.UI;

/// <summary>
/// 結果 (検索結果または画像解析) を <see cref="HitRow"/> に展開し、表 (xlsx) にして開く。
/// 検索結果は HitRow、画像解析結果は DocSearchResult (1 行 = 1 文字列ブロック) から組み立てる。
/// 初回起動時のガイド表示と、画像解析の結果グリッド (フォルダ / ファイル名 / 拡張子 / 作成日時 / 更新日時 / 文字列の 6 列) もここで扱う。
/// </summary>
public partial class MainForm
{
    /// <summary>
    /// Handler for the table button; the name tab has no table path and returns with no message.
    /// </summary>
    private async Task TableBtnClickAsync()
    {
        if (_resultTabs.SelectedTab == _nameTab) return;

        // 画像解析タブは文字列ブロックから HitRow を組み立てる別経路
        if (_resultTabs.SelectedTab == _imageTab)
        {
            await ImageTableBtnClickAsync();
            return;
        }

        // 全件タブは別経路
        if (_resultTabs.SelectedTab == _allTab)
        {
            await AllTableBtnClickAsync();
            return;
        }

        // The hit count comes from the collection behind the selected tab; the generic table
        // collection `_results` is used for any tab not matched above.
        bool textTab = _resultTabs.SelectedTab == _textTab;
        bool docTab = _resultTabs.SelectedTab == _docTab;
        int count = textTab ? _textResults.Count
            : docTab ? _docResults.Count
            : _results.Count;
        // With no hits there is nothing to build, so the button is left untouched and no message
        // is shown.
        if (count == 0) return;

        bool includeCol2 = !textTab; // 全文タブは 2 列目を出さない
        string? col2 = docTab ? L("ColDocParagraph") : null; // 文書タブのみ 2 列目の見出しを指定する
        string? dataHeader = (textTab || docTab) ? L("ColHitText") : null;
        // ToList copies are made here on the UI thread so the worker lambda reads fixed lists
        // rather than the live result collections; exactly one of the three snapshots is non-null.
        List<TextSearchResult>? snapText = textTab ? _textResults.ToList() : null;
        List<DocSearchResult>? snapDoc = docTab ? _docResults.ToList() : null;
        List<SearchResult>? snapTable = (!textTab && !docTab) ? _results.ToList() : null;
        // Google results are split off and never extracted; they only trigger an informational
        // message after the table is built.
        List<SearchResult> googleHits = [];
        if (snapTable != null)
        {
            (snapTable, googleHits) = ExcelSearcher.SplitGoogleResults(snapTable);
        }

        // Column modes are read before Task.Run so the worker does not touch form state.
        ResultColumnModes.Options modes = CurrentColumnModes();
        _tableBtn.Enabled = false;
        Cursor = Cursors.WaitCursor;
        // 抽出中に出た警告は UI に出さず、生成完了後にまとめて出す
        bool tooLarge = false;
        // The lambda overwrites this captured variable through the out argument, so the list read
        // after the await is the one from ExcelSearcher, or this empty one on the text and doc
        // paths.
        var failedFiles = new List<string>();
        try
        {
            // 重い抽出はワーカースレッドで実行する
            string? path = await Task.Run(() =>
            {
                List<HitRow> rows;
                if (snapText != null)
                    rows = BuildTextHitRows(snapText);
                else if (snapDoc != null)
                    rows = BuildDocHitRows(snapDoc); // 文書タブは結果行からそのまま HitRow にする (重複行は除く)
                else
                    rows = ExcelSearcher.ExtractHitRows(snapTable!, out failedFiles);
                // No rows gives a null path, which is reported as "no hit rows" below.
                if (rows.Count == 0)
                    return null;

                (long approx, long maxCell) = HitRowTableWriter.Measure(rows, includeCol2,
                    modes, doubleImageEmbed: !docTab);
                // The size check comes before writing: if the estimated cell count or the largest
                // cell exceeds the limits, nothing is written and only the flag is set. The doc
                // tab measures and writes with doubleImageEmbed off.
                if (approx > Limits.HitRowTableMaxCells || maxCell > Limits.HitRowTableMaxChars)
                {
                    tooLarge = true;
                    return null;
                }
                return HitRowTableWriter.WriteXlsx(rows, col2, includeCol2, dataHeader, modes: modes,
                    doubleImageEmbed: !docTab);
            });

            // Skipped files are listed one per line by file name only, each prefixed with a
            // bullet.
            if (failedFiles.Count > 0)
            {
                string names = string.Join("\n", failedFiles.Select(p => "・" + Path.GetFileName(p)));
                Msg.Warn(this, "MsgTableSkippedFiles", names);
            }
            if (googleHits.Count > 0)
                Msg.Info(this, "MsgTableGoogleSkipped");

            if (tooLarge)
            {
                Msg.Info(this, "MsgTableTooLarge");
                return;
            }
            if (path == null)
            {
                // The no-rows message is suppressed only when every table result was a Google hit,
                // because that case was already explained above. Trace: snapTable is empty after
                // the split and googleHits has 3 → silent; if 2 ordinary results remain but yield
                // no rows → message. Text and doc tabs always have zero Google hits, so they
                // always get the message.
                if (googleHits.Count == 0 || (snapTable is { Count: > 0 }))
                    Msg.Info(this, "MsgNoHitRows");
                return;
            }

            OpenWithShell(path);
        }
        catch (Exception ex)
        {
            // Any failure in building, writing or opening is logged and shown as one localized
            // error.
            AppLog.Error("MainForm.TableBtnClick", ex);
            Msg.ErrorLocalized(this, L("MsgTableFailed"));
        }
        finally
        {
            // The button is re-enabled first and then UpdateActionButtons gets the final say, so
            // it can disable it again for the current state; the focus-ring cleanup is posted so
            // it runs after pending UI messages.
            Cursor = Cursors.Default;
            _tableBtn.Enabled = true;
            UpdateActionButtons();
            BeginInvoke(new Action(() => ClearDefaultButtonRing(_tableBtn)));
        }
    }

    /// <summary>作成した表を関連付けられたアプリで開く (切り離し起動に失敗したら通常の起動を試す)。</summary>
    private static void OpenWithShell(string path)
    {
        // The detached launch is tried first; only if it reports failure is the ordinary file open
        // used, with both failures logged at warning level.
        if (!ProcessLauncher.TryOpenDetached("MainForm.OpenWithShell", path, AppLog.Level.Warn))
            ProcessLauncher.TryOpenFile("MainForm.OpenWithShell/fallback", path, null, AppLog.Level.Warn);
    }

    /// <summary>(path, lineNumber) で重複排除した全文ヒット行を ファイル名・行番号順で返す。</summary>
    private static List<HitRow> BuildTextHitRows(List<TextSearchResult> results)
    {
        // The key is the exact path string plus line number, so the first occurrence wins and
        // paths differing only in case stay separate; the second column is left empty.
        var seen = new HashSet<(string, int)>();
        var rows = new List<HitRow>();
        foreach (var r in results)
        {
            if (!seen.Add((r.FilePath, r.LineNumber))) continue;
            rows.Add(new HitRow(r.FilePath, string.Empty, r.LineNumber, [r.LineContent]));
        }
        rows.Sort((a, b) =>
        {
            int c = string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            c = a.RowNumber.CompareTo(b.RowNumber);
            if (c != 0) return c;
            return string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
        });
        return rows;
    }

    // 文書タブの結果行から表用の HitRow を組み立てる ((パス, 行番号) の重複だけ除く)。
    private static List<HitRow> BuildDocHitRows(List<DocSearchResult> results)
    {
        // Same dedupe and ordering as the text rows, but the second column carries the
        // anchor/location text.
        var seen = new HashSet<(string, int)>();
        var rows = new List<HitRow>();
        foreach (var r in results)
        {
            if (!seen.Add((r.FilePath, r.LineNumber))) continue;
            rows.Add(new HitRow(r.FilePath, DocHitRowLocation(r), r.LineNumber, [r.LineText]));
        }
        rows.Sort((a, b) =>
        {
            int c = string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            c = a.RowNumber.CompareTo(b.RowNumber);
            if (c != 0) return c;
            return string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
        });
        return rows;
    }

    /// <summary>文書検索ヒットの表の場所列: アンカー表示を先頭に出し、続けて場所。</summary>
    internal static string DocHitRowLocation(DocSearchResult r)
    {
        // Example: anchor "Heading" with location "p.3" gives "Heading p.3"; an empty anchor
        // returns just the location, and both empty give an empty string.
        string anchor = r.AnchorDisplay;
        if (anchor.Length == 0) return r.Location;
        return r.Location.Length == 0 ? anchor : anchor + " " + r.Location;
    }

    /// <summary>CSV フィールドのエスケープ。</summary>
    internal static string CsvEscape(string? value) => ResultExportWriter.CsvEscapeCell(value);

    // ----- 初回起動ガイド -----

    private (Control Target, string Key)[] GuideSteps =>
    [
        (_folderBox, "GuideStep1"),
        (_queryBox, "GuideStep2"),
        (_searchBtn, "GuideStep3"),
    ];

    /// <summary>
    /// The guide is shown at most once per settings state, never twice at once, and never in simple
    /// mode.
    /// </summary>
    private void ShowFirstRunGuideIfNeeded()
    {
        if (_settings.FirstRunGuideDone || _guide != null) return;
        if (_simpleMode) return;

        _guideStep = 0;
        _guide = new GuideBalloon();
        _guide.NextButton.Click += GuideNext_Click;
        _guide.TryButton.Click += GuideTry_Click;
        _guide.SkipLink.Click += GuideSkip_Click;
        // The balloon is added to the form's own controls and brought to the front so it floats
        // over the layout; Resize is hooked last and unhooked in FinishGuide.
        Controls.Add(_guide);
        _guide.BringToFront();
        ApplyGuideTheme();
        LayoutGuideStep();
        Resize += Guide_Resize;
    }

    /// <summary>
    /// Colors come from the current theme; with no balloon showing this does nothing.
    /// </summary>
    private void ApplyGuideTheme()
    {
        if (_guide == null) return;
        ColorTheme theme = ThemeManager.Current;
        _guide.BackColor = theme.Surface;
        _guide.ForeColor = theme.Text;
        _guide.Message.BackColor = Color.Transparent;
        _guide.Message.ForeColor = theme.Text;
        _guide.NextButton.FlatStyle = FlatStyle.Flat;
        _guide.NextButton.BackColor = theme.Accent;
        _guide.NextButton.ForeColor = theme.AccentText;
        _guide.NextButton.FlatAppearance.BorderColor = theme.Accent;
        _guide.TryButton.FlatStyle = FlatStyle.Flat;
        _guide.TryButton.BackColor = theme.Surface;
        _guide.TryButton.ForeColor = theme.Text;
        _guide.TryButton.FlatAppearance.BorderColor = theme.Accent;
        _guide.SkipLink.BackColor = Color.Transparent;
        _guide.SkipLink.ForeColor = theme.Text;
        _guide.SkipLink.LinkColor = theme.Accent;
        _guide.SkipLink.ActiveLinkColor = theme.Accent;
        _guide.SkipLink.VisitedLinkColor = theme.Accent;
        _guide.Invalidate();
    }

    private void LayoutGuideStep()
    {
        if (_guide == null) return;

        (Control target, string key) = GuideSteps[_guideStep];
        // Step index 2 is the last of the three GuideSteps entries; GuideNext_Click uses the same
        // bound.
        bool lastStep = _guideStep == 2;
        _guide.Message.Text = L(key);
        _guide.NextButton.Text = lastStep ? L("GuideClose") : L("GuideNext");
        _guide.TryButton.Text = L("GuideTrySample");
        _guide.SkipLink.Text = L("GuideSkip");
        // The sample-search button appears only on the first and last step, which changes the
        // width computed below.
        bool showTry = _guideStep == 0 || lastStep;
        _guide.TryButton.Visible = showTry;

        int pad = UiLayout.Px(GuidePadding);
        int gap = UiLayout.Px(GuideButtonGap);
        Size nextText = TextRenderer.MeasureText(_guide.NextButton.Text, _guide.NextButton.Font);
        Size tryText = TextRenderer.MeasureText(_guide.TryButton.Text, _guide.TryButton.Font);
        int nextWidth = Math.Max(UiLayout.Px(GuideButtonMinWidth), nextText.Width + UiLayout.Px(GuideButtonTextPadding));
        int tryWidth = Math.Max(UiLayout.Px(GuideButtonMinWidth), tryText.Width + UiLayout.Px(GuideButtonTextPadding));
        // Button height is the larger of the minimum height and the taller button text plus one
        // gap.
        int buttonHeight = Math.Max(UiLayout.Px(GuideButtonMinHeight), Math.Max(nextText.Height, tryText.Height) + gap);

        // The needed width covers both paddings, the skip link, the next button and, when shown,
        // the try button with its gap.
        int needed = pad * 2 + _guide.SkipLink.Width + gap + nextWidth + (showTry ? tryWidth + gap : 0);
        int available = ClientSize.Width - UiLayout.FormMargin * 2;
        // The width grows past GuideMaxWidth only when the content needs it, is capped by the
        // form's free width, and never drops below GuideMinWidth. Example: max 300, needed 350,
        // available 320 → 320.
        int width = Math.Max(UiLayout.Px(GuideMinWidth), Math.Min(Math.Max(UiLayout.Px(GuideMaxWidth), needed), available));
        // Clamped to 1 so the wrapped text measurement never gets a zero or negative width.
        int textWidth = Math.Max(1, width - pad * 2);
        Size message = TextRenderer.MeasureText(_guide.Message.Text, _guide.Message.Font,
            new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        // The message height is measured with word wrapping at the text width, and the button row
        // starts below it.
        int buttonTop = pad + message.Height + UiLayout.Px(GuideRowGap);
        int height = buttonTop + buttonHeight + pad;

        _guide.Size = new Size(width, height);
        _guide.Message.Bounds = new Rectangle(pad, pad, textWidth, message.Height);
        _guide.NextButton.Size = new Size(nextWidth, buttonHeight);
        _guide.NextButton.Location = new Point(width - pad - nextWidth, buttonTop);
        int leftmost = _guide.NextButton.Left;
        if (showTry)
        {
            _guide.TryButton.Size = new Size(tryWidth, buttonHeight);
            _guide.TryButton.Location = new Point(_guide.NextButton.Left - gap - tryWidth, buttonTop);
            leftmost = _guide.TryButton.Left;
        }
        // The skip link sits at the left padding unless the buttons leave less room, in which case
        // it moves further left, stopping at x = 0; it is centered vertically on the button row.
        int skipX = Math.Min(pad, leftmost - gap - _guide.SkipLink.Width);
        _guide.SkipLink.Location = new Point(Math.Max(0, skipX), buttonTop + (buttonHeight - _guide.SkipLink.Height) / 2);

        // Positioning runs after sizing, because GuideLocationFor needs the final balloon size.
        _guide.Location = GuideLocationFor(target, _guide.Size);
        _guide.BringToFront();
    }

    /// <summary>対象コントロールの下 (入り切らなければ上) に、フォームからはみ出さない位置を返す。</summary>
    private Point GuideLocationFor(Control target, Size size)
    {
        // The balloon goes below the target, or above it if it would cross the bottom margin; the
        // top is then clamped to the margin, so a balloon that fits neither way overlaps the
        // target.
        int top = target.Bottom + UiLayout.Px(GuideTargetGap);
        if (top + size.Height > ClientSize.Height - UiLayout.FormMargin)
            top = target.Top - UiLayout.Px(GuideTargetGap) - size.Height;
        top = Math.Max(UiLayout.FormMargin, top);
        // Left edge aligns with the target, shifted left to fit; when the form is narrower than
        // the balloon the left margin wins and the balloon runs off the right.
        int left = Math.Min(target.Left, ClientSize.Width - UiLayout.FormMargin - size.Width);
        left = Math.Max(UiLayout.FormMargin, left);
        return new Point(left, top);
    }

    private void GuideNext_Click(object? sender, EventArgs e)
    {
        // On the last step the next button closes the guide instead of advancing.
        if (_guideStep >= 2)
        {
            FinishGuide();
            return;
        }
        _guideStep++;
        LayoutGuideStep();
    }

    // Deferred: Mono's link label still repaints itself after its Click, and the balloon is disposed by then.
    private void GuideSkip_Click(object? sender, EventArgs e) => BeginInvoke(new Action(FinishGuide));

    /// <summary>
    /// Deferred the same way as the skip link, so the sample search starts after the click
    /// finishes.
    /// </summary>
    private void GuideTry_Click(object? sender, EventArgs e) => BeginInvoke(new Action(TrySampleSearch));

    private void Guide_Resize(object? sender, EventArgs e) => LayoutGuideStep();

    private void FinishGuide()
    {
        // The done flag is saved and the resize hook removed before the null check, so this stays
        // effective even if the balloon is already gone.
        _settings.Update(s => s.FirstRunGuideDone = true);
        Resize -= Guide_Resize;
        if (_guide == null) return;
        _guide.NextButton.Click -= GuideNext_Click;
        _guide.TryButton.Click -= GuideTry_Click;
        _guide.SkipLink.Click -= GuideSkip_Click;
        Controls.Remove(_guide);
        _guide.Dispose();
        _guide = null;
    }

    // ----- 画像解析タブ -----

    internal static bool IsImageTabAvailable(bool featureEnabled, bool settingEnabled, bool simpleMode) =>
        featureEnabled && settingEnabled && !simpleMode;

    internal static bool IsImageFileResult(DocSearchResult r) => FileScanner.IsImageFile(r.FilePath);

    private bool ImageTabAvailable() =>
        IsImageTabAvailable(AppFeatures.OcrEnabled, Core.Ocr.OcrSettings.IsEnabled(_settings), _simpleMode);

    /// <summary>
    /// Only the "image" tab key can be unavailable; every other key always counts as available.
    /// </summary>
    private bool IsTabAvailable(string key) => key != "image" || ImageTabAvailable();

    /// <summary>チェックボックスの種別単位の利用可否: 画像ブロックは画像解析が利用可能なときだけ対象 (文書解析のチェックには影響しない)。</summary>
    private bool KindAvailable(int k) => k != ImageKindIndex || ImageTabAvailable();

    /// <summary>ボタン可否判定用: 利用可能な種別のチェックが 1 つでも入っているか (画像ブロックだけの選択でもボタンを有効にする)。</summary>
    private bool AnyAvailableKindOn() => Enumerable.Range(0, _kind.Length).Any(i => _kind[i] && KindAvailable(i));

    /// <summary>画像ブロックのチェック状態 (画像解析タブをユーザーが非表示にしていれば OFF 扱い)。</summary>
    private bool ImageKindSelected() => _kind[ImageKindIndex] && !ImageTabHiddenByUser();

    private bool ImageTabHiddenByUser() =>
        TabVisibility.Normalize(_settings.ResultHiddenTabs).Contains("image");

    /// <summary>画像解析タブの表示可否が変わったときにタブ一覧を作り直す。</summary>
    private void RefreshImageTabAvailability()
    {
        // The tab list is rebuilt only when the wanted visibility differs from what the tab
        // control currently holds.
        bool wantImage = ImageTabAvailable() && !ImageTabHiddenByUser();
        if (_resultTabs.TabPages.Contains(_imageTab) == wantImage) return;
        ApplyTabOrder(_settings.ResultTabOrder);
        if (!wantImage)
        {
            // Clears the check at index 4 only when the feature is not unlocked and image analysis
            // is unavailable; being hidden alone does not clear it.
            if (!EditionService.IsFeatureUnlocked && _kind[4] && !ImageTabAvailable())
                _kind[4] = false; // 利用できない画像ブロックのチェックは外す
            ApplyHiddenTabKinds(); // 非表示タブに対応する種別のチェック状態を反映する
        }
        _resultTabs.Invalidate();
        UpdateActionButtons();
    }

    /// <summary>
    /// Virtual mode means the grid stores no cell values; it asks ImageGrid_CellValueNeeded for
    /// each visible cell using RowCount.
    /// </summary>
    private void BuildImageTab()
    {
        _imageTab = new TabPage(L("TabImage"));
        _imageGrid = new ResultGrid
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            BackgroundColor = SystemColors.Window,
            VirtualMode = true,
            AllowUserToOrderColumns = false,
        };
        AddColumns(_imageGrid, ImageColumns);
        // Built-in column sorting is disabled because sorting goes through the sort-button menu
        // and `_imageSort`.
        foreach (DataGridViewColumn c in _imageGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        ApplyColumnOrder(_imageGrid, SavedColumnOrder("image"));
        ApplyColumnVisibility(_imageGrid, SavedHiddenColumns("image"));
        FitColumnWidthToSortButton(_imageGrid);
        _imageTab.Controls.Add(_imageGrid);
    }

    private void WireImageGridEvents()
    {
        _imageGrid.CellValueNeeded += ImageGrid_CellValueNeeded;
        _imageGrid.CellDoubleClick += ImageGrid_CellDoubleClick;
        _imageGrid.ColumnHeaderMouseClick += ImageGrid_ColumnHeaderMouseClick;
        _imageGrid.CellPainting += AnyGrid_CellPainting;
        _imageGrid.CellContextMenuStripNeeded += Grid_CellContextMenu;
        _imageGrid.CellToolTipTextNeeded += Grid_CellToolTip;
    }

    private void ImageGrid_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        // Guards against the grid asking for a row outside the current `_imageView`.
        if (e.RowIndex < 0 || e.RowIndex >= _imageView.Count) return;
        DocSearchResult r = _imageView[e.RowIndex];
        e.Value = e.ColumnIndex switch
        {
            ImageColFolder => FolderText(r.FilePath),
            ImageColFile => r.FileName,
            ImageColExt => r.Extension,
            ImageColCreated => CreatedText(r.FilePath),
            ImageColModified => ModifiedText(r.FilePath),
            ImageColText => r.LineText, // 文字列ブロック 1 件
            _ => null,
        };
    }

    /// <summary>結果受信の途中で 1 件ずつ加える (ソート中は適切な位置に挿入する)。</summary>
    private void AddImageRow(DocSearchResult r)
    {
        // `_imageResults` always gets the block; the view gets a sorted insert only while a sort
        // order is active, otherwise an append.
        _imageResults.Add(r);
        if (_imageSort.Count > 0) SortedInsert.Insert(_imageView, r, CompareImageByOrder);
        else _imageView.Add(r);
    }

    /// <summary>全結果を受け取った直後に通常の順で整え直し、並び順情報をクリアする。</summary>
    private void ApplyImageNormalSort()
    {
        // After all results arrive, both lists are reset to normal order and any user sort is
        // dropped.
        _imageResults.Sort(CompareDocNormalOrder);
        _imageView = new List<DocSearchResult>(_imageResults);
        _imageSort.Clear();
        _imageGrid.RowCount = _imageView.Count;
        _imageGrid.Invalidate();
    }

    /// <summary>ソート指定が変わったとき (ヘッダークリック直後) に、現在の指定順で整え直す。</summary>
    private void ApplyImageManualSort()
    {
        // With no sort keys the view returns to the receiving order of `_imageResults`.
        if (_imageSort.Count == 0)
        {
            _imageView = new List<DocSearchResult>(_imageResults);
        }
        else
        {
            var list = new List<DocSearchResult>(_imageResults);
            list.Sort(CompareImageByOrder);
            _imageView = list;
        }

        _imageGrid.RowCount = _imageView.Count;
        _imageGrid.Invalidate();
    }

    private int CompareImageByOrder(DocSearchResult a, DocSearchResult b)
    {
        // Sort keys are applied in the user's chosen order, each negated when descending; full
        // ties fall back to the normal document order.
        foreach (int idx in _imageSort.Order)
        {
            int c = KeyCompareImage(idx, a, b);
            if (_imageSort.IsDescending(idx)) c = -c;
            if (c != 0) return c;
        }

        return CompareDocNormalOrder(a, b);
    }

    /// <summary>
    /// An unknown column index compares as equal, leaving the decision to the next key.
    /// </summary>
    private static int KeyCompareImage(int idx, DocSearchResult a, DocSearchResult b) => idx switch
    {
        ImageColFolder => string.Compare(FolderSortKey(a.FilePath), FolderSortKey(b.FilePath), StringComparison.OrdinalIgnoreCase),
        ImageColFile => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase),
        ImageColExt => string.Compare(a.Extension, b.Extension, StringComparison.OrdinalIgnoreCase),
        ImageColCreated => CompareTimestamp(a.FilePath, b.FilePath, true),
        ImageColModified => CompareTimestamp(a.FilePath, b.FilePath, false),
        ImageColText => string.Compare(a.LineText, b.LineText, StringComparison.OrdinalIgnoreCase),
        _ => 0,
    };

    private void ImageGrid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        int col = e.ColumnIndex;
        // Negative column indexes and non-left clicks are handled by HandleNonLeftHeaderClick or
        // ignored.
        if (col < 0 || HandleNonLeftHeaderClick(_imageGrid, e)) return;
        var r = SortButtonLocalRect(_imageGrid, col);
        // A click inside the sort button opens the sort menu; a click left of it on a mode column
        // opens the mode menu; any other header click does nothing.
        if (e.X >= r.X && e.X <= r.Right)
        {
            OpenSortMenu(_imageGrid, _imageSort, col, ApplyImageManualSort);
            return;
        }
        if (IsModeColumn(_imageGrid, col) && e.X < r.X)
            OpenModeMenu(_imageGrid, col);
    }

    private void ImageGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _imageView.Count) return;
        var hit = _imageView[e.RowIndex];
        // Whether the folder column was double-clicked is passed on so OpenDocHit can choose what
        // to open.
        OpenDocHit(hit, IsFolderColumn(_imageGrid, e.ColumnIndex));
    }

    // ----- 表作成: 画像解析結果を HitRow に展開する(文字列ブロック 1 件 = 1 行) -----

    /// <summary>同一ファイル・同じブロック・同じ行の重複を除き、ファイル名・ブロック順・行番号順に並べた行を返す。</summary>
    internal static List<HitRow> BuildImageHitRows(IEnumerable<DocSearchResult> results)
    {
        // The path is upper-cased invariantly for the key, so paths differing only in case
        // collapse to one, unlike the text and doc row builders.
        var seen = new HashSet<(string Path, int Order, int Line)>();
        var deduped = new List<DocSearchResult>();
        foreach (var r in results)
            if (seen.Add((r.FilePath.ToUpperInvariant(), r.Order, r.LineNumber)))
                deduped.Add(r);

        // Order is file name, then block order, then line, then full path, keeping each image's
        // blocks together in block sequence.
        deduped.Sort((a, b) =>
        {
            int c = string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            c = a.Order.CompareTo(b.Order);
            if (c != 0) return c;
            c = a.LineNumber.CompareTo(b.LineNumber);
            return c != 0 ? c : string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
        });
        // Each kept block becomes one row with an empty second column and its text as the only
        // data cell.
        return deduped.Select(r => new HitRow(r.FilePath, string.Empty, r.LineNumber, [r.LineText])).ToList();
    }
}
