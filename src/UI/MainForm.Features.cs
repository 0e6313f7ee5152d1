using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm
{
    // === ImageTableBtnClickAsync ===
    // ALL heavy work (BuildImageHitRows + Measure + WriteXlsx) off the UI thread.
    private async Task ImageTableBtnClickAsync()
    {
        if (_imageResults.Count == 0) return;
        // A snapshot copy, so the background task never enumerates _imageResults while the UI
        // thread may change it.
        var snap = _imageResults.ToList();
        // Capture column modes on the UI thread.
        var modes = CurrentColumnModes();
        // Capture header label on the UI thread.
        string dataHeader = L("ColHitText");

        // Disabled for the whole await so a second click cannot start a parallel export; the
        // finally block always re-enables it.
        _tableBtn.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            bool tooLarge = false;
            // Build rows + measure + write — all on background thread.
            string? xlsxPath = await Task.Run(() =>
            {
                var rows = BuildImageHitRows(snap);
                if (rows.Count == 0) return (string?)null;
                // Measure uses the supplied modes.
                var (estCells, estBytes) = HitRowTableWriter.Measure(
                    rows, includeCol2: false, modes, false);
                // Limits of 300,000 estimated cells or 3,000,000 estimated bytes; either one alone
                // blocks the export before any file is written.
                if (estCells > Limits.HitRowTableMaxCells || estBytes > Limits.HitRowTableMaxChars)
                {
                    // We cannot show a dialog from Task.Run, so we record the flag
                    // and re-check below.
                    tooLarge = true;
                    return null;
                }
                return HitRowTableWriter.WriteXlsx(
                    rows, null, false, dataHeader, null,
                    default, modes, false);
            });

            // Checked before the null path so an oversized table reports its size rather than "no
            // hit rows".
            if (tooLarge)
            {
                Msg.Info(this, "MsgTableTooLarge");
                return;
            }
            if (xlsxPath is null) { Msg.Info(this, "MsgNoHitRows"); return; }
            OpenWithShell(xlsxPath);
        }
        catch (Exception ex)
        {
            AppLog.Error("MainForm.ImageTableBtnClick", ex);
            Msg.ErrorLocalized(this, L("MsgTableFailed"));
        }
        finally
        {
            Cursor = Cursors.Default;
            _tableBtn.Enabled = true;
            UpdateActionButtons();
            // Posted with BeginInvoke so the ring is cleared after focus handling for the
            // re-enabled button has run.
            BeginInvoke(new Action(() => ClearDefaultButtonRing(_tableBtn)));
        }
    }

    /// <summary>
    /// Builds export rows (string[]) from the image results, applying
    /// the path-column modes.
    /// </summary>
    private IEnumerable<string[]> BuildImageExportRows(ResultColumnModes.Options modes) =>
        _imageResults.Select(r => new[]
        {
            r.FileName,
            modes.Folder(r.FilePath),
            modes.Created(r.FilePath),
            modes.Modified(r.FilePath),
            r.LineText,
        });

    // === ApplyTheme ===
    private void ApplyTheme()
    {
        ThemeManager.Apply(this);
        // Column header captions do not wrap.
        foreach (var g in new[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;

        _grid.Invalidate();
        _textGrid.Invalidate();
        _docGrid.Invalidate();
        _imageGrid.Invalidate();
        _nameGrid.Invalidate();
        _scanGrid.Invalidate();
        _allGrid.Invalidate();

        _progressBar.Invalidate();
        _ocrProgressBar.Invalidate();

        // Column-header context menu.
        if (_cellMenu is not null)
            ThemeManager.ApplyToolStrip(_cellMenu);

        var theme = ThemeManager.Current;

        // Ad banner strip — flat colours, transparent labels, image banner.
        _adBanner.BackColor = theme.Surface;
        _adLabel.BackColor = Color.Transparent;
        _adLabel.ForeColor = theme.Text;
        _adImage.BackColor = Color.Transparent;

        // Standard purchase button. FlatAppearance belongs to ButtonBase.
        _upgradeBtn.BackColor = theme.Accent;
        _upgradeBtn.ForeColor = theme.AccentText;
        _upgradeBtn.FlatAppearance.BorderColor = theme.Accent;

        StylePrimaryButton();
        StyleActionButtons();
        _separator.BackColor = theme.Border;

        ApplyGuideTheme();
        ApplyNoHitHintTheme();
    }

    private void StylePrimaryButton()
    {
        var theme = ThemeManager.Current;
        _searchBtn.BackColor = theme.Accent;
        _searchBtn.ForeColor = theme.AccentText;
        _searchBtn.FlatAppearance.BorderColor = theme.Accent;
        _searchBtn.FlatAppearance.BorderSize = 1;
        _searchBtn.Font = UiFont.Get(Font.FontFamily.Name, UiFont.SizeStandard * _dpiFontFactor,
                                     FontStyle.Bold);
        // UiLayout.FitButton (applied in AdaptLayout) measures with this padding, so
        // the caption can never be clipped regardless of language or button width.
        _searchBtn.Padding = Padding.Empty;
    }

    private void UpdateAutoScrollMinSize()
    {
        if (_resultTabs is null) return;
        // AutoScrollMinSize and MinimumSize are refreshed together.
        MinimumSize = new Size(UiLayout.Px(MinWindowWidth), UiLayout.Px(MinWindowHeight));
        // 200 = minimum result-tabs height; the extra padding keeps the banner whole.
        int tabsBottom = _resultTabs.Top + UiLayout.Px(ResultTabsMinHeight) + UiLayout.Px(AutoScrollBottomMargin);
        // With ads shown the scroll minimum also covers the banner and its gap, so scrolling can
        // always bring the whole banner into view.
        if (EditionService.ShowAds) tabsBottom += _adBannerHeight + UiLayout.Px(8);
        AutoScrollMinSize = new Size(0, tabsBottom);
    }

    private void LayoutResultTabs()
    {
        int gap = UiLayout.Px(8);
        int edgeMargin = UiLayout.Px(10);
        bool showAds = EditionService.ShowAds;
        UpdateAutoScrollMinSize();
        // The banner anchors to the bottom of the view height with margin.
        int viewHeight = ResultTabsViewHeight(ClientSize.Height, AutoScrollMinSize.Height);
        int tabsHeight = viewHeight - _resultTabs.Top - edgeMargin;
        // Clamped at zero so a short view never yields a negative height; with ads the banner and
        // gap are taken off the tabs height.
        _resultTabs.Height = Math.Max(0, showAds ? tabsHeight - (_adBannerHeight + gap) : tabsHeight);
        if (showAds)
            _adBanner.Top = viewHeight - edgeMargin - _adBannerHeight;
        if (_simpleMode) LayoutSimpleHost();
    }

    internal static int ResultTabsViewHeight(int clientHeight, int autoScrollMinHeight)
    {
        // The form scrolls whenever its client area is shorter than the minimum,
        // and plain .NET scrolling scrolls everything — banner included.
        return Math.Max(clientHeight, autoScrollMinHeight);
    }

    private void AdaptLayout()
    {
        // Every position derives from UiLayout and UiFont, so font scale, DPI and
        // locale all leave spacing consistent.
        if (AutoScrollPosition != Point.Empty)
            AutoScrollPosition = Point.Empty;

        int gap = UiLayout.ControlGap * 2;
        int inset = UiLayout.CardPadding;

        InitSearchRowGeometry();

        // Two check rows on a shared pitch; each check is centred in its row.
        int checkH = Math.Max(_recursiveChk.Height, _cellChk.Height);
        // The pitch is at least one pixel taller than the tallest check, so checks in adjacent
        // rows never touch.
        int rowPitch = Math.Max(UiLayout.CheckRowHeight, checkH + 1);
        int row1Top = GroupRow1Top;
        int row2Top = row1Top + rowPitch;
        int optionsContentH = row2Top + rowPitch;
        // Example: a pitch of 24 with a check height of 17 gives an offset of 3, the integer half
        // of the 7 spare pixels.
        int r1Vcenter = row1Top + (rowPitch - checkH) / 2;
        int r2Vcenter = row2Top + (rowPitch - checkH) / 2;

        _recursiveChk.Top = r1Vcenter;
        _exactMatchChk.Top = r1Vcenter;
        // Non-English layouts put three checks in each row, including the full-width check;
        // English uses two rows of two and lays out no full-width check.
        if (UsesWideOptionsLayout(LocaleManager.Current))
        {
            _regexChk.Top = r1Vcenter;
            _caseSensitiveChk.Top = r2Vcenter;
            _fullWidthChk.Top = r2Vcenter;
            _unifyKanaChk.Top = r2Vcenter;
            UiLayout.FlowFrom(0, gap, _recursiveChk, _exactMatchChk, _regexChk);
            UiLayout.FlowFrom(0, gap, _caseSensitiveChk, _fullWidthChk, _unifyKanaChk);
        }
        else
        {
            _caseSensitiveChk.Top = r2Vcenter;
            _regexChk.Top = r2Vcenter;
            UiLayout.FlowFrom(0, gap, _recursiveChk, _exactMatchChk);
            UiLayout.FlowFrom(0, gap, _caseSensitiveChk, _regexChk);
        }
        // Regex help cue: keep the existing row flow intact, then place the small
        // separate icon immediately after the regex check.
        _regexHelpIcon.Left = _regexChk.Right + UiLayout.Px(4);
        _regexHelpIcon.Top = _regexChk.Top + (_regexChk.Height - _regexHelpIcon.Height) / 2;
        _cellChk.Top = r1Vcenter;
        _shapeChk.Top = r1Vcenter;
        _commentChk.Top = r1Vcenter;
        _formulaChk.Top = r1Vcenter;
        _hiddenChk.Top = r2Vcenter;
        _auxPartChk.Top = r2Vcenter;
        // Caption-sized button, centered in the second row.
        _targetDetailBtn.Height = UiLayout.ControlHeight;
        _targetDetailBtn.Top = row2Top + (rowPitch - _targetDetailBtn.Height) / 2;
        _targetDetailBtn.BringToFront();

        UiLayout.FlowFrom(0, gap, _cellChk, _shapeChk, _commentChk, _formulaChk);
        UiLayout.FlowFrom(0, gap, _hiddenChk, _auxPartChk, _targetDetailBtn);

        const int titleBarH = 12;
        const int bodyGap = -1;

        _optionsGroup.Height = optionsContentH;
        // Widths come from the laid-out children only, so checks hidden for the current language
        // do not widen the group.
        _optionsGroup.Width = ContentRight(_optionsGroup);
        _targetGroup.Height = optionsContentH;
        _targetGroup.Width = ContentRight(_targetGroup);
        _optionsGroup.Left = inset;
        _optionsGroup.Top = 0;
        // Space for both groups needs twice the inset plus one pixel between them.
        _targetGroup.Left = _optionsGroup.Right + (inset * 2) + 1;
        _targetGroup.Top = 0;
        _conditionBody.Height = optionsContentH + UiLayout.Px(titleBarH) + bodyGap;

        _conditionCard.Left = UiLayout.FormMargin;
        _conditionCard.Top = _queryBox.Bottom + UiLayout.CardGap;
        // The card fills the client width but is never narrower than the target group plus its
        // inset, so it cannot clip the groups.
        _conditionCard.Width = Math.Max(
            _targetGroup.Right + inset,
            ClientSize.Width - (UiLayout.FormMargin * 2));
        LayoutConditionCard();

        // Action button row — caption-driven widths, shared height, one left margin.
        int actionTop = (_simpleMode ? LayoutSimpleOptionRow() : _conditionCard.Bottom) + UiLayout.CardGap;
        int actionHeight = ActionRowHeight;
        // First pass: widths and the tallest caption height; heights are applied in a second pass
        // so every button shares the largest one.
        foreach (var btn in ActionButtons)
        {
            var textSize = TextRenderer.MeasureText(btn.Text, btn.Font);
            btn.Top = actionTop;
            btn.Width = Math.Max(ActionButtonMinWidth, textSize.Width + ActionButtonPadding);
            actionHeight = Math.Max(actionHeight, textSize.Height + ActionButtonVPadding);
        }
        int actionLeft = UiLayout.FormMargin;
        foreach (var btn in ActionButtons)
        {
            btn.Height = actionHeight;
            btn.Left = actionLeft;
            actionLeft = btn.Right + UiLayout.ControlGap;
        }

        _progressBar.Height = actionHeight;
        _progressBar.Top = actionTop;
        PositionProgressBar();
        _statusLabel.Top = actionTop + (actionHeight - _statusLabel.Height) / 2;

        // === Grid column-header and row height ===
        int headerH = Math.Max(HeaderRowH, _statusLabel.Height + HeaderRowPadding);
        foreach (var g in new[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
        {
            // Assigned only on change, since each assignment makes the grid lay out and repaint
            // again.
            if (g.ColumnHeadersHeight != headerH) g.ColumnHeadersHeight = headerH;
            if (g.RowTemplate.Height != headerH) g.RowTemplate.Height = headerH;
        }

        // Set before LayoutResultTabs, which sizes the tabs and scroll minimum from this Top.
        _resultTabs.Top = actionTop + actionHeight + UiLayout.CardGap;
        LayoutResultTabs();
    }

    internal static bool UsesWideOptionsLayout(AppLanguage lang) => lang != AppLanguage.English;

    internal static bool ShowsUnifyKana(AppLanguage lang) => lang == AppLanguage.Japanese;

    private bool IsLaidOut(Control c)
    {
        if (c == _fullWidthChk) return UsesWideOptionsLayout(LocaleManager.Current);
        if (c == _unifyKanaChk) return ShowsUnifyKana(LocaleManager.Current);
        return true;
    }

    private int ContentRight(Panel p)
    {
        int right = 0;
        foreach (Control c in p.Controls)
            if (IsLaidOut(c))
                right = Math.Max(right, c.Right);
        return right;
    }

    private void LayoutConditionCard()
    {
        int width = _conditionCard.Width;
        int headerH = ConditionHeaderHeight;
        _conditionHeader.SetBounds(0, 0, width, headerH);
        // Rounded top corners only — the bottom stays square.
        int r = UiLayout.ControlCornerRadius;
        // The path is drawn 2r taller than the header so its lower rounded corners fall outside
        // the region, leaving only the top rounded.
        using (var path = UiLayout.RoundedRectPath(new Rectangle(0, 0, width - 1, headerH + (r * 2)), r))
            _conditionHeader.Region = new Region(path);
        _conditionTitle.Left = UiLayout.CardPadding;
        _conditionTitle.Top = (headerH - _conditionTitle.Height) / 2;
        _conditionTitle.Visible = !_conditionsExpanded;
        _conditionSummary.Left = _conditionTitle.Right + UiLayout.LabelGap;
        _conditionSummary.Top = (headerH - _conditionSummary.Height) / 2;
        _conditionSummary.Width = Math.Max(0, width - _conditionSummary.Left - UiLayout.Px(40));
        _conditionSummary.Visible = !_conditionsExpanded;
        _optionsHeading.Left = _optionsGroup.Left;
        _optionsHeading.Top = (headerH - _optionsHeading.Height) / 2;
        _optionsHeading.Visible = _conditionsExpanded;
        _targetHeading.Left = _targetGroup.Left;
        _targetHeading.Top = _optionsHeading.Top;
        _targetHeading.Visible = _conditionsExpanded;
        _conditionBody.SetBounds(0, headerH, width, _conditionBody.Height);
        _conditionBody.Visible = _conditionsExpanded;
        _conditionCard.Height = _conditionsExpanded
            ? headerH + _conditionBody.Height
            : headerH;
        _conditionHeader.Invalidate();
    }

    private void SetConditionsExpanded(bool expanded)
    {
        // Returns early on no change so a repeated call causes no relayout.
        if (_conditionsExpanded == expanded) return;
        _conditionsExpanded = expanded;
        UpdateConditionSummary();
        AdaptLayout();
        LayoutGuideStep();
        LayoutNoHitHint();
    }

    private void UpdateConditionSummary()
    {
        string itemSep = L("ConditionsItemSep");
        var matchingChecks = new[]
        {
            _recursiveChk, _exactMatchChk, _regexChk,
            _caseSensitiveChk, _fullWidthChk, _unifyKanaChk,
        };
        string matching = string.Join(
            itemSep,
            matchingChecks.Where(c => c.Checked && IsLaidOut(c)).Select(c => c.Text));
        string targets = string.Join(
            itemSep,
            new[]
            {
                _cellChk, _shapeChk, _commentChk, _formulaChk, _hiddenChk, _auxPartChk,
            }.Where(c => c.Checked).Select(c => c.Text));
        // An empty group shows a dash so the separator is never left dangling.
        if (matching.Length == 0) matching = "—";
        if (targets.Length == 0) targets = "—";
        _conditionSummary.Text = matching + L("ConditionsGroupSep") + targets;
    }

    private void RelayoutForFontSize(float ratio)
    {
        // Resizing applies only to a normal window; a maximized or minimized window keeps its
        // bounds, though the relayout still runs.
        if (ratio != 1f && WindowState == FormWindowState.Normal)
        {
            // The enlarged size never exceeds the current screen's WorkingArea, and
            // the window is kept inside it.
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // Each dimension is scaled by ratio, capped at the working area and then raised to
            // MinimumSize; the minimum wins if the two conflict.
            int w = Math.Max(MinimumSize.Width, Math.Min(wa.Width, (int)Math.Round(Width * ratio)));
            int h = Math.Max(MinimumSize.Height, Math.Min(wa.Height, (int)Math.Round(Height * ratio)));
            // Left is moved back so the right edge stays inside the working area, but never past
            // its left edge.
            int l = Math.Max(wa.Left, Math.Min(Left, wa.Right - w));
            int t = Math.Max(wa.Top, Math.Min(Top, wa.Bottom - h));
            SetBounds(l, t, w, h);
        }
        RelayoutForDpi();
    }

    /// <summary>
    /// Rebuilds every font and control size for the current UiFont scale and DPI.
    /// Called on font scale change and on a per-monitor DPI change.
    /// </summary>
    private void RelayoutForDpi()
    {
        var font = UiFont.Get(LocaleManager.UiFontFamily,
            UiFont.SizeStandard * _dpiFontFactor);
        // The form font is set first because StylePrimaryButton and the layout calls after it
        // measure with Font.
        Font = font;
        _toolbar.Font = font;
        StylePrimaryButton();
        ApplyLanguageMenuState();
        AdaptLayout();
        PositionProgressBar();
        ApplyResultColumnWidths();
        UpdateTabTexts();
        LayoutGuideStep();
        LayoutNoHitHint();
    }

    /// <summary>
    /// Folder-box column bounds, shared with the simple-mode layout.
    /// </summary>
    private int SearchRowInputLeft =>
        UiLayout.FormMargin
        + Math.Max(_folderLabel.Width, _queryLabel.Width) + UiLayout.LabelGap;

    private int SearchButtonsLeftMin =>
        SearchRowInputLeft + FolderBoxMin + SearchRowColGap
        + FavoriteButtonWidth + SearchRowColGap
        + _browseBtn.Width + SearchRowColGap;

    private int SearchRowMinWidth =>
        SearchButtonsLeftMin + _searchBtn.Width + SearchRowMargin;

    private void InitSearchRowGeometry()
    {
        // === MEASURED + CACHED combo caption size ===
        ComboMetrics metrics = NormalComboMetrics(Font);
        // The row is at least ControlHeight and grows to the combo's own outer height at larger
        // fonts.
        int rowH = Math.Max(UiLayout.ControlHeight, metrics.OuterHeight);

        // Items must paint to exactly ItemHeight, or the list and its scrollbar drift.
        _folderBox.SetOwnerDrawItemHeight(metrics.ItemHeight, rowH);
        _queryBox.SetOwnerDrawItemHeight(metrics.ItemHeight, rowH);

        // The toolbar owns y=0; the row starts on the shared FormMargin grid.
        int top = _toolbar.Bottom + UiLayout.FormMargin;
        _folderBox.Top = top;
        _folderBox.Height = rowH;
        _queryBox.Top = _folderBox.Bottom + UiLayout.ControlGap;
        _queryBox.Height = rowH;
        _folderLabel.Top = _folderBox.Top + (rowH - _folderLabel.Height) / 2;
        _queryLabel.Top = _queryBox.Top + (rowH - _queryLabel.Height) / 2;

        int inputLeft = SearchRowInputLeft;

        // FitButton so the caption never clips; the buttons share the wider width,
        // which sits as close to the inputs as their MINIMUM widths allow, and the
        // folder box is stretched right up against them.
        UiLayout.FitButton(_searchBtn, _searchBtn.Font, UiLayout.ButtonMinWidth, 24);
        UiLayout.FitButton(_cancelBtn, _cancelBtn.Font, UiLayout.ButtonMinWidth, 24);
        int buttonW = Math.Max(_searchBtn.Width, _cancelBtn.Width);
        _searchBtn.Width = buttonW;
        _cancelBtn.Width = buttonW;
        // The buttons keep to the right margin but never move left of the point that keeps the
        // folder box at FolderBoxMin.
        _searchBtn.Left = Math.Max(SearchButtonsLeftMin, ClientSize.Width - SearchRowMargin - buttonW);
        _cancelBtn.Left = _searchBtn.Left;

        _searchBtn.Top = _folderBox.Top;
        _searchBtn.Height = rowH;
        _cancelBtn.Top = _queryBox.Top;
        _cancelBtn.Height = rowH;

        UiLayout.FitButton(_browseBtn, Font, UiLayout.SecondaryButtonWidth, 24);
        _browseBtn.Height = rowH;
        _browseBtn.Top = _folderBox.Top;
        _favoriteBtn.Width = FavoriteButtonWidth;
        _favoriteBtn.Height = rowH;
        _favoriteBtn.Top = _folderBox.Top;

        // The star slot sits left of the browse button.
        int minButtonsLeft = inputLeft + FolderBoxMin + SearchRowColGap + FavoriteButtonWidth + SearchRowColGap;
        // The browse button sits left of the search button, held back at the same minimum so the
        // folder box keeps FolderBoxMin.
        _browseBtn.Left = Math.Max(minButtonsLeft, _searchBtn.Left - SearchRowColGap - _browseBtn.Width);
        _favoriteBtn.Left = _browseBtn.Left - SearchRowColGap - _favoriteBtn.Width;

        _folderBox.Left = inputLeft;
        _queryBox.Left = inputLeft;
        // The folder box fills up to the star; the query box runs on under the star to the right
        // edge of browse.
        _folderBox.Width = _favoriteBtn.Left - SearchRowColGap - inputLeft;
        _queryBox.Width = _browseBtn.Left + _browseBtn.Width - inputLeft;

        // Simple mode re-positions the row from the same rules (option-row order).
        if (_simpleMode) LayoutSimpleSearchRow();
    }

    // === Combo caption metrics (measured, cached, cheap at paint time) ===

    internal static ComboMetrics NormalComboMetrics(Font font)
    {
        // Cached per Font instance, since creating a handle on each paint is costly.
        if (_comboMetricsCache.TryGetValue(font, out var cached)) return cached;
        using var combo = new ComboBox { Font = font, DrawMode = DrawMode.Normal };
        // Without the handle both values read 0 and the zero would be cached for this font.
        _ = combo.Handle; // force CreateHandle — ItemHeight/Height read 0 before it
        var computed = new ComboMetrics(combo.ItemHeight, combo.Height);
        _comboMetricsCache[font] = computed;
        return computed;
    }

    private void QueryBox_DrawItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // Index is -1 when the list has no item to draw; only the background is painted then.
        if (e.Index < 0) return;
        var theme = ThemeManager.Current;
        string text = _queryBox.Items[e.Index]?.ToString() ?? string.Empty;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        // In notice-only mode every item keeps the surface colour and faded text, even when
        // selected, so the notice does not look choosable.
        Color backColor = _queryHistoryNoticeOnly ? theme.Surface
            : selected ? theme.Accent : theme.Surface;
        Color foreColor = _queryHistoryNoticeOnly ? ThemeManager.Blend(theme.Text, theme.Surface, NoticeTextFade)
            : selected ? theme.AccentText : theme.Text;
        using (var fill = new SolidBrush(backColor))
            e.Graphics.FillRectangle(fill, e.Bounds);
        var textRect = Rectangle.FromLTRB(e.Bounds.Left + 4, e.Bounds.Top, e.Bounds.Right, e.Bounds.Bottom);
        TextRenderer.DrawText(e.Graphics, text, e.Font ?? _queryBox.Font, textRect, foreColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    private void FavoriteBtn_Paint(object? sender, PaintEventArgs e)
    {
        // Ten pixels of inset in total; a button smaller than that draws no star.
        int size = Math.Min(_favoriteBtn.Width, _favoriteBtn.Height) - 10;
        if (size <= 0) return;
        var rect = new RectangleF((_favoriteBtn.Width - size) / 2f, (_favoriteBtn.Height - size) / 2f, size, size);
        UiLayout.DrawStar(e.Graphics, rect, _favoriteOn,
            _favoriteOn ? FavoriteStarColor : _favoriteBtn.ForeColor);
    }
}
