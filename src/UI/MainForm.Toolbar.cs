/*
 * Handles the form's lifecycle hooks, the toolbar's dialog buttons, the edition-dependent ad or
 * time-limit banner and result export. Settings flow from _settings into checkboxes and helper
 * dialogs, and after each modal dialog closes the dependent UI is re-synced. First-run logic
 * depends on order: ShowUiModeChoiceIfNeeded checks the same flag that ShowWelcomeIfNeeded sets,
 * so the mode choice must run first. Export takes the rows of the selected result tab, reorders
 * their values to match the grid's visible column order when it can, and hands them to
 * ResultExportWriter in the format picked by file extension.
 */
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    /// <summary>設定の読み込みがバックアップ復元・既定値リセットだった場合に知らせる。</summary>
    private void NotifySettingsRecoveryIfNeeded()
    {
        // Only a backup recovery or a reset to defaults yields a message key. Any other outcome
        // gives null, and no dialog appears.
        string? key = _settingsLoadOutcome switch
        {
            LoadOutcome.RecoveredFromBackup => "MsgSettingsRecovered",
            LoadOutcome.ResetToDefaults => "MsgSettingsReset",
            _ => null,
        };
        if (key == null)
        {
            return;
        }
        // The looked-up key becomes the warning body and "MsgError" supplies its heading.
        Msg.WarnWithHeading(this, key, "MsgError");
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Any resize snaps a scrolled form back to the origin, so the layout code below always
        // works in unscrolled coordinates.
        if (AutoScrollPosition.X != 0 || AutoScrollPosition.Y != 0)
        {
            AutoScrollPosition = Point.Empty;
        }
        if (_conditionCard != null && _targetGroup != null)
        {
            // The card fills the client width minus a margin on each side, but never gets narrower
            // than needed to contain _targetGroup. Example: with a client width of 800 and a
            // margin of 12 the card gets 776, but if _targetGroup.Right plus padding is 820 it
            // stays 820.
            int cardWidth = Math.Max(_targetGroup.Right + UiLayout.CardPadding, ClientSize.Width - UiLayout.FormMargin * 2);
            if (_conditionCard.Width != cardWidth)
            {
                _conditionCard.Width = cardWidth;
            }
            // The inner layout is rerun only when the header width no longer matches the card,
            // which avoids a relayout on every resize.
            if (_conditionHeader != null && _conditionHeader.Width != _conditionCard.Width)
            {
                LayoutConditionCard();
            }
        }
        // Positioning depends on the status label and table button as well, so it is skipped until
        // all three controls exist.
        if (_progressBar != null && _statusLabel != null && _tableBtn != null)
        {
            PositionProgressBar();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The flag keeps registration to one call per form. Because the flag stores Register's
        // result, a failed registration is retried on a later handle creation.
        if (!_oleFilterRegistered)
        {
            _oleFilterRegistered = OleMessageFilter.Register();
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // A startup path, when given, replaces whatever the folder box held.
        if (_startupPath != null)
        {
            _folderBox.Text = _startupPath;
        }
        SampleTimestamps.Align(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SampleFolderName));
        AdaptLayout();
        ApplyResultColumnWidths();
        // The width is fitted to the table only when no saved window bounds were restored, so a
        // restored size is kept.
        if (!_windowBoundsRestored)
        {
            AdjustWindowWidthToTable();
        }
    }

    /// <summary>
    /// Shorthand for a localized string lookup, used throughout for labels and message keys.
    /// </summary>
    private static string L(string key) => LocaleManager.Get(key);

    private void OptionsBtn_Click(object? sender, EventArgs e)
    {
        using (var form = new OptionsForm(_settings, _searchHistory, ApplyLocale, RelayoutForFontSize, _simpleMode))
        {
            // The dialog gets the shared settings object plus callbacks to apply a locale and
            // relayout for font size, so those changes can take effect while it is open.
            form.ShowDialog(this);
            // After the dialog closes, the dependent UI is re-read from settings: folder history,
            // the history-saving flag, query history and image tab availability.
            RefreshFolderHistory();
            _searchHistory.Enabled = _settings.SaveSearchHistory;
            RefreshQueryHistory();
            RefreshImageTabAvailability();
        }
    }

    private void SyncContextMenuAtStartup()
    {
        // Context menu integration is skipped entirely where the feature is unavailable.
        if (!AppFeatures.ContextMenuAvailable)
        {
            return;
        }
        // The startup sync receives the whole settings object, while the locale refresh below
        // passes only the shift-only flag; both pass the localized menu label.
        ContextMenuRegistrar.SyncAtStartup(EditionService.IsStorePackaged, _settings, L("ContextMenuSearch"));
    }

    private void RefreshContextMenuForLocale()
    {
        if (!AppFeatures.ContextMenuAvailable)
        {
            return;
        }
        ContextMenuRegistrar.Refresh(EditionService.IsStorePackaged, new ContextMenuSettings(_settings.ContextMenuShiftOnly), L("ContextMenuSearch"));
    }

    private void OpenSearchContents(bool showBehavior = false)
    {
        using (var form = new SearchContentsForm(_settings, showBehavior))
        {
            form.ShowDialog(this);
            // The checkboxes are re-synced because the dialog edits the same settings object.
            RefreshSearchGroupChecks();
        }
    }

    /// <summary>検索対象チェックボックスを設定値に合わせる。</summary>
    private void RefreshSearchGroupChecks()
    {
        _cellChk.Checked = _settings.SearchCells;
        _shapeChk.Checked = _settings.SearchShapes;
        _commentChk.Checked = _settings.SearchComments;
        _formulaChk.Checked = _settings.SearchFormulas;
        _auxPartChk.Checked = _settings.SearchAuxParts;
        _hiddenChk.Checked = _settings.SearchHidden;
    }

    private void OpenTargetsSettings(SearchTargetsForm.Section section)
    {
        using (var form = new SearchTargetsForm(_settings, section))
        {
            form.ShowDialog(this);
            RefreshSearchGroupChecks();
            // After the targets are re-synced, the folder preview is restarted.
            StartFolderPreview();
        }
    }

    private void FormatsBtn_Click(object? sender, EventArgs e)
    {
        using (var form = new FormatsHelpForm())
        {
            form.ShowDialog(this);
        }
    }

    private void RegexHelpIcon_Click(object? sender, EventArgs e)
    {
        using (var form = new RegexHelpForm())
        {
            form.ShowDialog(this);
        }
    }

    private void DblClickBtn_Click(object? sender, EventArgs e)
    {
        // True opens the contents dialog with its behavior section shown.
        OpenSearchContents(true);
    }

    /// <summary>初回起動時のみ歓迎画面を出す。サンプル検索が要求されたら true。</summary>
    private bool ShowWelcomeIfNeeded()
    {
        // The welcome appears only on a first run, meaning the settings were newly created and the
        // welcome flag is still unset.
        if (!_settings.CreatedNew || _settings.WelcomeShown)
        {
            return false;
        }
        bool trySample = ShowWelcome();
        // The flag is saved whether or not a sample was requested, so the welcome never appears
        // automatically again.
        _settings.Update(s => s.WelcomeShown = true);
        return trySample;
    }

    private void ShowUiModeChoiceIfNeeded()
    {
        // This is the same test as in ShowWelcomeIfNeeded, and nothing here sets WelcomeShown, so
        // this method must be called before that one or it will be skipped.
        if (!_settings.CreatedNew || _settings.WelcomeShown)
        {
            return;
        }
        using (var form = new UiModeChoiceForm())
        {
            form.ShowDialog(this);
            SetSimpleMode(form.SimpleChosen, true);
        }
    }

    private bool ShowWelcome()
    {
        using (var form = new WelcomeForm(_simpleMode))
        {
            form.ShowDialog(this);
            return form.TrySampleRequested;
        }
    }

    private void WelcomeBtn_Click(object? sender, EventArgs e)
    {
        if (ShowWelcome())
        {
            // The sample search runs only when the welcome form reports that the user asked for
            // it.
            TrySampleSearch();
        }
    }

    /// <summary>同梱のサンプルフォルダで検索を実行する。</summary>
    private void TrySampleSearch()
    {
        string sampleDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SampleFolderName);
        if (!Directory.Exists(sampleDir))
        {
            Msg.WarnWithHeading(this, "SampleNotFound", "MsgError");
            return;
        }
        // The sample folder's full path is added to _confirmedSystemFolders before the search is
        // triggered.
        _confirmedSystemFolders.Add(Path.GetFullPath(sampleDir));
        _folderBox.Text = sampleDir;
        _queryBox.Text = L("SampleQuery");
        if (_guide != null)
        {
            // An active guide is finished first, so it does not stay open over the search.
            FinishGuide();
        }
        // Calls the search button's handler directly, as though the user had clicked it.
        SearchBtn_Click(_searchBtn, EventArgs.Empty);
    }

    private void HelpBtn_Click(object? sender, EventArgs e)
    {
        string manualDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manual");
        // The manual is chosen by language, with the English file as fallback. If neither file
        // exists, a warning is shown.
        string manualPath = Path.Combine(manualDir, GetManualFileName(_settings.Language));
        if (!File.Exists(manualPath))
        {
            manualPath = Path.Combine(manualDir, "manual_en.txt");
        }
        if (!File.Exists(manualPath))
        {
            Msg.WarnWithHeading(this, "HelpNotFound", "MsgError");
            return;
        }
        using (var form = new HelpForm(File.ReadAllText(manualPath, Encoding.UTF8), null))
        {
            form.ShowDialog(this);
        }
    }

    private void LicensesBtn_Click(object? sender, EventArgs e)
    {
        string noticesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        if (!File.Exists(noticesPath))
        {
            Msg.WarnWithHeading(this, "HelpNotFound", "MsgError");
            return;
        }
        // Passing a title here, where the help button passes null, labels this viewer as the
        // license notices.
        using (var form = new HelpForm(File.ReadAllText(noticesPath, Encoding.UTF8), L("LicensesMenu")))
        {
            form.ShowDialog(this);
        }
    }

    private void AboutBtn_Click(object? sender, EventArgs e)
    {
        // Each callback reopens an existing toolbar handler, so the About form reuses the same
        // help, formats and licenses dialogs.
        using (var form = new AboutForm(
            () => HelpBtn_Click(this, EventArgs.Empty),
            () => FormatsBtn_Click(this, EventArgs.Empty),
            () => LicensesBtn_Click(this, EventArgs.Empty)))
        {
            form.ShowDialog(this);
        }
    }

    /// <summary>
    /// Japanese, and any language not listed, maps to the Japanese manual.
    /// </summary>
    private static string GetManualFileName(AppLanguage lang) => lang switch
    {
        AppLanguage.English => "manual_en.txt",
        AppLanguage.ChineseSimplified => "manual_zh-CN.txt",
        AppLanguage.ChineseTraditional => "manual_zh-TW.txt",
        AppLanguage.Korean => "manual_ko.txt",
        _ => "manual_ja.txt",
    };

    /// <summary>製品エディションに応じて広告・テーマ・検索対象・結果タブを切り替える。</summary>
    private void ApplyEdition()
    {
        _adBanner.Visible = EditionService.ShowAds;
        UpdateAdRotationTimerState();
        LayoutResultTabs();
        // The flag is held true while the checkboxes and tab kinds are rewritten, then cleared
        // before the button texts and tab texts are refreshed.
        _applyingEdition = true;
        // If the current edition does not allow the saved theme, "Light" is used instead; the
        // saved theme key itself is not changed.
        ThemeManager.SetTheme(EditionService.IsThemeAllowed(_settings.ThemeKey) ? _settings.ThemeKey : "Light");
        // AutoCheck is switched back on for every checkbox so the user can toggle it, and each box
        // is then restored from its setting.
        _regexChk.AutoCheck = true;
        _regexChk.Checked = _settings.UseRegex;
        _shapeChk.AutoCheck = true;
        _shapeChk.Checked = _settings.SearchShapes;
        _commentChk.AutoCheck = true;
        _commentChk.Checked = _settings.SearchComments;
        _formulaChk.AutoCheck = true;
        _formulaChk.Checked = _settings.SearchFormulas;
        _auxPartChk.AutoCheck = true;
        _auxPartChk.Checked = _settings.SearchAuxParts;
        _hiddenChk.AutoCheck = true;
        _hiddenChk.Checked = _settings.SearchHidden;
        bool unlocked = EditionService.IsFeatureUnlocked;
        // Kind 0 is always enabled, and kinds 1 through 4 follow the feature-unlock state.
        _kind[0] = true;
        _kind[1] = unlocked;
        _kind[2] = unlocked;
        _kind[3] = unlocked;
        _kind[4] = unlocked;
        ApplyHiddenTabKinds();
        _applyingEdition = false;
        UpdateGatedButtonText();
        UpdateTabTexts();
        UpdateActionButtons();
    }

    private void UpdateGatedButtonText()
    {
        _clearBtn.Text = L("ClearBtn");
        _exportBtn.Text = L("ExportBtn");
        _tableBtn.Text = L("ShowRowsBtn");
    }

    private void OnEditionChanged()
    {
        if (IsHandleCreated)
        {
            // Once a handle exists, the update is queued with BeginInvoke and also reapplies the
            // theme. Before that, only ApplyEdition runs, directly on the calling thread.
            BeginInvoke(new Action(() =>
            {
                ApplyEdition();
                ApplyTheme();
            }));
            return;
        }
        ApplyEdition();
    }

    /// <summary>期限付き版の残り時間を帯に表示する（タップ不可）。</summary>
    private void ApplyTimeLimitBanner()
    {
        _upgradeBtn.Visible = false;
        _adImage.Visible = false;
        _adLabel.Visible = true;
        // The banner text is rebuilt from the current local time on each call, so every timer tick
        // refreshes the remaining-time display.
        _adLabel.Text = TimeLimitForm.BannerText(DateTimeOffset.Now);
        _adLabel.Cursor = Cursors.Default;
        UpdateAdBannerHeight();
    }

    private void UpdateTimeLimitTimerState()
    {
        bool active = TimeLimitService.IsActive;
        // Nothing happens when the timer already matches the time-limit state.
        if (active == _timeLimitTimer.Enabled)
        {
            return;
        }
        if (active)
        {
            // The tick handler and the stop-on-close handler are attached when the timer goes from
            // stopped to running.
            _timeLimitTimer.Tick += (_, _) => ApplyTimeLimitBanner();
            FormClosed += (_, _) => _timeLimitTimer.Stop();
            _timeLimitTimer.Start();
            ApplyTimeLimitBanner();
            return;
        }
        _timeLimitTimer.Stop();
    }

    /// <summary>現在の広告枠の文言・画像・リンク有無を帯に反映する。</summary>
    private void ApplyAdSlot()
    {
        if (TimeLimitService.IsActive)
        {
            ApplyTimeLimitBanner();
            return;
        }
        // _adSlotIndex must be a valid index into AdSlots.All; the rotation-stop path resets it to
        // 0.
        AdSlot slot = AdSlots.All[_adSlotIndex];
        bool hasText = slot.TextKey != null;
        bool hasImage = slot.ImageResourceName != null;
        _adLabel.Visible = hasText;
        if (hasText)
        {
            _adLabel.Text = L(slot.TextKey!);
        }
        _adImage.Visible = hasImage;
        if (hasImage)
        {
            // The image docks on the left beside the text, or fills the banner when the slot has
            // no text.
            _adImage.Dock = hasText ? DockStyle.Left : DockStyle.Fill;
            _adImage.Width = AdImageSize;
            _adImage.Image = LoadAdImage(slot.ImageResourceName!);
        }
        // The hand cursor appears only when the slot has a link, which matches AdSlot_Click
        // opening links only in that case.
        Cursor cursor = slot.LinkPath != null ? Cursors.Hand : Cursors.Default;
        _adLabel.Cursor = cursor;
        _adImage.Cursor = cursor;
        UpdateAdBannerHeight();
    }

    /// <summary>広告文の折り返し高さに合わせて帯の高さを決める（上限 <see cref="AdBannerHeightMax"/>、超過分は省略記号）。</summary>
    private void UpdateAdBannerHeight()
    {
        int height = AdBannerHeightMin;
        if (_adLabel.Visible && !string.IsNullOrEmpty(_adLabel.Text))
        {
            // The text width is the banner's inner width minus the upgrade button, a left-docked
            // image and the label padding. Example: 600 − 16 − 120 − 0 − 8 leaves 456 pixels for
            // wrapping.
            int textWidth = _adBanner.ClientSize.Width
                - _adBanner.Padding.Horizontal
                - (_upgradeBtn.Visible ? _upgradeBtn.Width : 0)
                - (_adImage.Visible && _adImage.Dock == DockStyle.Left ? AdImageSize : 0)
                - _adLabel.Padding.Horizontal;
            if (textWidth > 0)
            {
                // The height is measured with word wrapping at that width and no height limit, so
                // the full wrapped height is known.
                Size measured = TextRenderer.MeasureText(_adLabel.Text, _adLabel.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
                height = Math.Max(AdBannerHeightMin, measured.Height + _adBanner.Padding.Vertical + AdBannerTextMargin);
            }
        }
        // Overflow is decided before the height is capped. Example: if the maximum is 80 and the
        // measured height is 95, ellipsis is turned on and the banner is set to 80.
        bool overflow = height > AdBannerHeightMax;
        if (_adLabel.AutoEllipsis != overflow)
        {
            _adLabel.AutoEllipsis = overflow;
        }
        height = Math.Min(height, AdBannerHeightMax);
        // When the height is unchanged, the method returns early and skips a relayout of the
        // result tabs.
        if (height == _adBannerHeight)
        {
            return;
        }
        _adBannerHeight = height;
        _adBanner.Height = height;
        LayoutResultTabs();
    }

    private void UpdateAdRotationTimerState()
    {
        UpdateTimeLimitTimerState();
        // Rotation needs ads shown, no active time limit and at least two slots to cycle through.
        bool rotate = EditionService.ShowAds && !TimeLimitService.IsActive && AdSlots.All.Length >= 2;
        if (rotate == _adRotateTimer.Enabled)
        {
            return;
        }
        if (rotate)
        {
            _adRotateTimer.Start();
            return;
        }
        _adRotateTimer.Stop();
        // Stopping the rotation resets to the first slot and redraws the banner so it is not left
        // on a rotated slot.
        _adSlotIndex = 0;
        ApplyAdSlot();
    }

    private void AdSlot_Click(object? sender, EventArgs e)
    {
        // The banner is not clickable while the time-limit text is shown.
        if (TimeLimitService.IsActive)
        {
            return;
        }
        string? linkPath = AdSlots.All[_adSlotIndex].LinkPath;
        if (linkPath != null)
        {
            ExternalOpener.OpenUrl(SiteLinks.AppUrl(linkPath));
        }
    }

    /// <summary>埋め込みリソースの広告画像を読み込み、キャッシュする。</summary>
    private static Image LoadAdImage(string resourceName)
    {
        // The cache is static, so all instances share it, and entries are never removed in this
        // code.
        if (_adImageCache.TryGetValue(resourceName, out Image? cached))
        {
            return cached;
        }
        using Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("広告画像リソースが見つかりません: " + resourceName);
        using Image source = Image.FromStream(stream);
        // The decoded image is copied into a new Bitmap so the cached bitmap no longer needs the
        // resource stream, which is disposed along with the source image.
        var bitmap = new Bitmap(source);
        _adImageCache[resourceName] = bitmap;
        return bitmap;
    }

    /// <summary>選択中の結果タブの内容をファイルへ書き出す。</summary>
    private void ExportBtn_Click(object? sender, EventArgs e)
    {
        // The column modes are captured once, so every row in this export uses the same folder and
        // date formatting.
        ResultColumnModes.Options modes = CurrentColumnModes();
        // The selected tab decides which rows and headers are exported; any other tab falls back
        // to the cell results grid.
        if (_resultTabs.SelectedTab == _textTab)
        {
            // Line and column numbers are formatted with the invariant culture, so exported
            // numbers do not depend on the user's locale.
            ExportGridResults("text_search_results", _textGrid,
                [.. IdentityHeaderKeys, "ColLineNo", "ColCharPos", "ColLineText"],
                () => _textResults.Select(r => new[]
                {
                    r.FileName,
                    modes.Folder(r.FilePath),
                    modes.Created(r.FilePath),
                    modes.Modified(r.FilePath),
                    r.LineNumber.ToString(CultureInfo.InvariantCulture),
                    r.Column.ToString(CultureInfo.InvariantCulture),
                    r.LineContent,
                }));
            return;
        }
        if (_resultTabs.SelectedTab == _allTab)
        {
            ExportGridResults("all_search_results", _allGrid, AllExportHeaderKeys, () => BuildAllExportRows(modes));
            return;
        }
        if (_resultTabs.SelectedTab == _imageTab)
        {
            ExportGridResults("image_search_results", _imageGrid, ImageExportHeaderKeys, () => BuildImageExportRows(modes));
            return;
        }
        if (_resultTabs.SelectedTab == _nameTab)
        {
            ExportGridResults("name_search_results", _nameGrid, NameExportHeaderKeys,
                () => _nameResults.Select(r => new[]
                {
                    modes.Folder(r.FilePath),
                    r.Name,
                    NameKindText(r),
                    r.Extension,
                    modes.Created(r.FilePath),
                    modes.Modified(r.FilePath),
                }));
            return;
        }
        if (_resultTabs.SelectedTab == _docTab)
        {
            ExportGridResults("doc_search_results", _docGrid,
                [.. IdentityHeaderKeys, "ColDocPage", "ColDocLocation", "ColDocText"],
                () => _docResults.Select(r => new[]
                {
                    r.FileName,
                    modes.Folder(r.FilePath),
                    modes.Created(r.FilePath),
                    modes.Modified(r.FilePath),
                    r.AnchorDisplay,
                    r.CategoryDisplay,
                    r.LineText,
                }));
            return;
        }
        ExportGridResults("search_results", _grid,
            [.. IdentityHeaderKeys, "ColSheet", "ColCell", "ColCategory", "ColType", "ColValueFmt", "ColValueRaw"],
            () => _results.Select(r => new[]
            {
                r.FileName,
                modes.Folder(r.FilePath),
                modes.Created(r.FilePath),
                modes.Modified(r.FilePath),
                r.SheetDisplay,
                r.CellColumn,
                r.CategoryColumn,
                TypeLabel(r.ValueType),
                r.Display,
                r.CellValue,
            }));
    }

    /// <summary>表示中の列の並び順に合わせて値の列を並べ替えて書き出す。合わせられなければ既定の並びで書き出す。</summary>
    private void ExportGridResults(string filePrefix, DataGridView g, string[] valueKeys, Func<IEnumerable<string[]>> buildRows)
    {
        // Each visible column is matched to its header key by column name; a column without a
        // definition gets an empty key.
        ColumnDef[] defs = ColumnDefsOf(g);
        string[] orderedKeys = ExportColumnOrder.Order(
            g.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .Select(c => (c.Name, defs.FirstOrDefault(d => d.Name == c.Name)?.HeaderKey ?? string.Empty, c.DisplayIndex)),
            new HashSet<string>(valueKeys, StringComparer.Ordinal));
        // Each perm entry is an index into a row's value array, so output column j is r[perm[j]].
        // Example: perm [2, 0] writes each row's third value first, then its first.
        int[]? perm = ExportColumnOrder.SubsetPermutation(valueKeys, orderedKeys);
        // With a null or empty permutation, rows are exported in their default order. The extra
        // notice appears only when no visible column matched a value key.
        if (perm == null || perm.Length == 0)
        {
            AppLog.Warn("MainForm.ExportGridResults", "列の並びを表示順に合わせられないため既定の並びで出力します: " + filePrefix);
            if (orderedKeys.Length == 0)
            {
                Msg.Info(this, "MsgExportAllColumnsFallback");
            }
            ExportResults(filePrefix, valueKeys, buildRows);
            return;
        }
        ExportResults(filePrefix, orderedKeys,
            () => buildRows().Select(r => Array.ConvertAll(perm, i => r[i])));
    }

    private void ExportResults(string filePrefix, string[] headerKeys, Func<IEnumerable<string[]>> buildRows)
    {
        // The default file name is the prefix plus a local timestamp with a .csv extension, and
        // the output format is chosen from the extension of the name the user saves under.
        using var dialog = new SaveFileDialog
        {
            Filter = $"{L("CsvFilter")}|{L("XlsxFilter")}|{L("JsonFilter")}|{L("MarkdownFilter")}",
            FileName = $"{filePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
        };
        try
        {
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                ResultExportWriter.Format format = ResultExportWriter.FormatFromExtension(Path.GetExtension(dialog.FileName));
                string[] headers = headerKeys.Select(L).ToArray();
                // All rows are built up front so the writer receives a complete list.
                List<string[]> rows = buildRows().ToList();
                ResultExportWriter.Write(dialog.FileName, format, headers, rows);
                Msg.InfoWithHeading(this, "MsgCsvSaved", "MsgComplete", dialog.FileName);
            }
            catch (ExportTooManyRowsException ex)
            {
                Msg.Info(this, "MsgExportTooManyRows", ex.Rows);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainForm.ExportResults", ex);
                Msg.ErrorLocalized(this, L("MsgExportFailed"));
            }
        }
        finally
        {
            // This runs even when the dialog is cancelled, and BeginInvoke defers it until the
            // dialog has finished closing.
            BeginInvoke(new Action(() => ClearDefaultButtonRing(_exportBtn)));
        }
    }

    /// <summary>ダイアログ後にボタンに残る既定ボタンの枠を消す。</summary>
    private void ClearDefaultButtonRing(Button btn)
    {
        // Focus moves to the result tabs only if their handle exists, and the button then drops
        // its default-button look.
        if (_resultTabs.IsHandleCreated)
        {
            _resultTabs.Focus();
        }
        btn.NotifyDefault(false);
    }

    private void TableBtn_Click(object? sender, EventArgs e)
    {
        // The click handler passes the asynchronous work and this form to AsyncHandler.Run.
        AsyncHandler.Run(TableBtnClickAsync, this);
    }
}
