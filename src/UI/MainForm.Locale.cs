/*
 * Draws the folder list entries, switches the UI language, keeps window geometry and result tabs
 * in step with settings, and builds grid columns from ColumnDef arrays. A language change runs in
 * a fixed order: LangMenuItem_Click saves the setting, switches LocaleManager, and only then calls
 * ApplyLocale. ApplyLocale re-reads every string through L(), refreshes fonts, tooltips, status
 * text, column headers and tab labels, and resizes the window to fit the table. Window bounds and
 * the selected tab go to _settings in SaveWindowState and come back in
 * RestoreWindowStateFromSettings. UpdateTabTexts remembers its last result in _lastTabTextsKey,
 * and ApplyColumnOrder raises _applyingColumnOrder while it moves columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI
{
    public partial class MainForm : Form
    {
        // =====================================================================
        // OwnerDraw
        // =====================================================================

        /// <summary>選択中の項目は Accent の塗り＋AccentText の文字で描く。
        /// お気に入りの項目には先頭に☆を付ける。</summary>
        private void FolderBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The background is erased before the index check, so a call with index -1 (no item to
            // draw) still clears the area and then returns.
            e.DrawBackground();
            if (e.Index < 0)
                return;
            var theme = ThemeManager.Current;
            string item = _folderBox.Items[e.Index]?.ToString() ?? string.Empty;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // The favorite list may be shorter than Items, so the index is bounds-checked and any
            // missing entry counts as not favorite.
            bool favorite = e.Index < _folderItemFavorite.Count && _folderItemFavorite[e.Index];
            // When any entry is a favorite, every row reserves a star column so all texts line up.
            // The list is scanned on every item draw.
            bool anyFavorite = _folderItemFavorite.Contains(true);
            Color bg = selected ? theme.Accent : theme.Surface;
            Color fg = selected ? theme.AccentText : theme.Text;
            using var bgBrush = new SolidBrush(bg);
            e.Graphics.FillRectangle(bgBrush, e.Bounds);

            // The star is the row height minus 6, with a floor of 8. A 20 px row gives 14 and a 12
            // px row gives max(8, 6) = 8. With no favorites the star column is 0.
            int starSize = anyFavorite ? Math.Max(8, e.Bounds.Height - 6) : 0;
            if (favorite)
            {
                // The star is centred vertically. For a 20 px row with a 14 px star, it starts (20
                // - 14) / 2 = 3 px below the row top.
                var starRect = new RectangleF(
                    e.Bounds.Left + FavoriteItemGlyphPad,
                    e.Bounds.Top + (e.Bounds.Height - starSize) / 2f,
                    starSize, starSize);
                UiLayout.DrawStar(e.Graphics, starRect, true, FavoriteStarColor);
            }

            // 履歴と初期表示の間に区切り線を出す
            if (e.Index == _folderHistoryStartIndex)
            {
                // The line sits on the top edge of the first history row, so it falls between the
                // entries above it and the history entries.
                using var historySeparator = new Pen(theme.Border);
                e.Graphics.DrawLine(historySeparator, e.Bounds.Left + 2, e.Bounds.Top, e.Bounds.Right - 2, e.Bounds.Top);
            }

            // With favorites the text starts at 6 + starSize (20 px for a 14 px star), otherwise
            // at 4 px.
            var textRect = Rectangle.FromLTRB(e.Bounds.Left + (anyFavorite ? 6 + starSize : 4), e.Bounds.Top, e.Bounds.Right, e.Bounds.Bottom);
            // NoPrefix makes an ampersand in a folder name show as a literal character instead of
            // an underlined access key.
            TextRenderer.DrawText(
                e.Graphics, item, e.Font ?? _folderBox.Font, textRect,
                fg, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        private void ThemeBtn_Click(object sender, EventArgs e)
        {
            // The theme dialog is modal to this form and gets ApplyTheme as a callback.
            using var dlg = new ThemeForm(_settings, ApplyTheme);
            dlg.ShowDialog(this);
        }

        /// <summary>言語メニューに表示する、各言語自身の表記による言語名</summary>
        internal static string LanguageSelfName(AppLanguage lang) => lang switch
        {
            AppLanguage.English => "English",
            AppLanguage.ChineseTraditional => "繁體中文",
            AppLanguage.ChineseSimplified => "简体中文",
            AppLanguage.Korean => "한국어",
            _ => "日本語",
        };

        /// <summary><see cref="_langItems"/>の各項目を、その言語のフォントで表示し、現在の言語にチェックを付ける</summary>
        private void ApplyLanguageMenuState()
        {
            foreach (var item in _langItems)
            {
                // Items whose Tag is not an AppLanguage are left unchanged.
                if (item.Tag is AppLanguage lang)
                {
                    // Each item uses the font family for its own language, so its self-name shows
                    // in a suitable face whatever the current UI language is. The size is scaled
                    // by _dpiFontFactor.
                    item.Font = UiFont.Get(LocaleManager.UiFontFamilyFor(lang), UiFont.SizeStandard * _dpiFontFactor);
                    item.Checked = lang == LocaleManager.Current;
                }
            }
        }

        private void LangMenuItem_Click(object sender, EventArgs e)
        {
            // Choosing the language that is already active does nothing. The setting is saved
            // before LocaleManager switches, and ApplyLocale must come after SetLanguage because
            // every L() call reads the current language.
            if (sender is ToolStripMenuItem { Tag: AppLanguage lang } && lang != LocaleManager.Current)
            {
                _settings.Update(s => s.Language = lang);
                LocaleManager.SetLanguage(lang);
                ApplyLocale();
                RefreshContextMenuForLocale();
            }
        }

        // =====================================================================
        // Locale
        // =====================================================================

        private void ApplyLocale()
        {
            // The font family follows the current language, so the form, the toolbar and
            // everything that inherits Font change face together.
            var uiFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard * _dpiFontFactor);
            Font = uiFont;
            _toolbar.Font = uiFont;
            StylePrimaryButton();
            Text = L("AppTitle");
            _folderLabel.Text = L("FolderLabel");
            _browseBtn.Text = L("BrowseBtn");
            ApplyFavoriteButtonLocale();
            _queryLabel.Text = L("QueryLabel");
            _recursiveChk.Text = L("RecursiveChk");
            _exactMatchChk.Text = L("ExactMatchChk");
            _caseSensitiveChk.Text = L("CaseSensitiveChk");
            _fullWidthChk.Text = L("FullWidthChk");
            // Whether the full-width and kana options are shown depends on the language, so their
            // visibility is reset on every locale change and not only their text.
            _fullWidthChk.Visible = UsesWideOptionsLayout(LocaleManager.Current);
            _unifyKanaChk.Text = L("UnifyKanaChk");
            _unifyKanaChk.Visible = ShowsUnifyKana(LocaleManager.Current);
            _regexChk.Text = L("RegexChk");
            _targetTip.SetToolTip(_regexHelpIcon, L("RegexHelpTip"));
            _optionsHeading.Text = L("GroupSearchOptions");
            _targetHeading.Text = L("GroupSearchTarget");
            _conditionTitle.Text = L("SearchConditionsHeader");
            _targetTip.SetToolTip(_cellChk, L("TipSearchCell"));
            // The shape tooltip key depends on the OCR feature flag.
            _targetTip.SetToolTip(_shapeChk, L(AppFeatures.OcrEnabled ? "TipSearchShape_Ocr" : "TipSearchShape"));
            _targetTip.SetToolTip(_commentChk, L("TipSearchComment"));
            _targetTip.SetToolTip(_formulaChk, L("TipSearchFormula"));
            _targetTip.SetToolTip(_auxPartChk, L("TipSearchAux"));
            _targetTip.SetToolTip(_hiddenChk, L("TipSearchHidden"));
            _targetTip.SetToolTip(_targetDetailBtn, L("TipTargetDetail"));
            _targetDetailBtn.Text = L("TargetDetailBtn");
            // The button is refitted because the translated label may be longer or shorter.
            UiLayout.FitButton(_targetDetailBtn, Font, UiLayout.CompactButtonWidth);
            _cellChk.Text = L("TargetCell");
            _shapeChk.Text = L("TargetShape");
            _commentChk.Text = L("TargetComment");
            _formulaChk.Text = L("TargetFormula");
            _auxPartChk.Text = L("TargetAux");
            _hiddenChk.Text = L("TargetHidden");
            _searchBtn.Text = L("SearchBtn");
            _cancelBtn.Text = L("CancelBtn");
            UpdateGatedButtonText();
            _optionsBtn.Text = L("OptionsBtn");
            _targetsBtn.Text = L("SearchTargetsMenu");
            _targetsTargetsItem.Text = L("TargetsTab");
            _targetsLaunchItem.Text = L("LaunchTab");
            _themeBtn.Text = L("ThemeMenu");
            _langBtn.Text = L("LanguageMenu");
            ApplyLanguageMenuState();
            _helpBtn.Text = L("HelpBtn");
            ApplySimpleModeLocale();
            _sampleItem.Text = L("MenuTrySample");
            _welcomeItem.Text = L("WelcomeMenu");
            _helpItem.Text = L("HelpBtn");
            _formatsItem.Text = L("FormatsHelpBtn");
            _dblClickItem.Text = L("DblClickHelpTitle");
            _licensesItem.Text = L("LicensesMenu");
            _privacyItem.Text = L("LinkPrivacy");
            _aboutItem.Text = L("AboutMenu");
            _copyItem.Text = L("CopyMenu");
            ApplyCellTextMenuLocale();
            _openFileItem.Text = L("OpenFileMenu");
            _openFolderItem.Text = L("OpenFolderMenu");
            ApplyAdSlot();
            _upgradeBtn.Text = L("UpgradeBtn");

            // The summary and layout are recomputed after all labels change, because label widths
            // affect the layout.
            UpdateConditionSummary();
            AdaptLayout();

            // The status text is picked in order of precedence: searching, then cancelled, then
            // completed, then the idle guide. The progress bar text is reset only in the idle
            // case.
            if (_isSearching)
                _statusLabel.Text = string.Format(L("StatusSearchingWithCount"), TotalCount);
            else if (_searchCancelled)
                _statusLabel.Text = L("StatusCancelled");
            else if (_searchCompleted)
                _statusLabel.Text = CompletedStatusText(TotalCount, _lastOcrOutcome);
            else
            {
                _statusLabel.Text = L("StatusGuide");
                _progressBar.ProgressText = L("ProgressIdle");
            }
            // A pending target-file count replaces any of the above status texts whenever no
            // search is running, including after a completed or cancelled search.
            if (!_isSearching && _previewFileCount is { } n)
                _statusLabel.Text = string.Format(L("StatusTargetFiles"), n);
            ApplyOcrProgressLocale();
            PositionProgressBar();
            // Only header texts are rewritten here. Column widths are applied afterwards because
            // translated headers can change them.
            ApplyColumnLocale(_grid, TableColumns);
            ApplyColumnLocale(_textGrid, TextColumns);
            ApplyColumnLocale(_docGrid, DocColumns);
            ApplyColumnLocale(_imageGrid, ImageColumns);
            ApplyColumnLocale(_nameGrid, NameColumns);
            ApplyColumnLocale(_scanGrid, ScanColumns);
            ApplyColumnLocale(_allGrid, AllColumns);
            ApplyResultColumnWidths();
            _scanGrid.Invalidate();
            _nameGrid.Invalidate();
            _allGrid.Invalidate();
            // This runs after the headers and widths are updated, so the window width matches the
            // translated table.
            AdjustWindowWidthToTable();
            RefreshQueryHistory();
            UpdateTabTexts();
            LayoutGuideStep();
            LayoutNoHitHint();
            ApplyCellDetailLocale();
        }

        private void AdjustWindowWidthToTable()
        {
            // The client width is changed only when the window handle exists and the window is
            // neither maximized nor minimized.
            if (!IsHandleCreated || WindowState != FormWindowState.Normal)
                return;
            // The table width is the row header width plus 2, plus each column's base width, plus
            // room for a vertical scrollbar.
            int tableWidth = _grid.RowHeadersWidth + 2;
            foreach (DataGridViewColumn col in _grid.Columns)
                tableWidth += BaseColumnWidth(_grid, col.Index);
            tableWidth += SystemInformation.VerticalScrollBarWidth;
            int tabStripOverhead = _resultTabs.Width - _resultTabs.DisplayRectangle.Width;
            // A tab-control overhead outside 0 to 40 px is treated as 8 px.
            if (tabStripOverhead < 0 || tabStripOverhead > 40)
                tabStripOverhead = 8;
            // The tab control's left offset is counted twice to leave an equal margin on the
            // right.
            int desiredWidth = _resultTabs.Left * 2 + tabStripOverhead + tableWidth;
            // The window is also kept wide enough for the target group card and for the full
            // status label.
            desiredWidth = Math.Max(
                desiredWidth,
                Math.Max(_targetGroup.Right + UiLayout.CardPadding + UiLayout.FormMargin, _statusLabel.Left + _statusLabel.PreferredWidth)
                + UiLayout.FormMargin);
            desiredWidth = Math.Max(desiredWidth, SearchRowMinWidth);
            int frameWidth = Width - ClientSize.Width;
            int maxClientWidth =
                Screen.FromControl(this).WorkingArea.Width - frameWidth;
            // The width is capped at the screen working width minus the frame, but never below the
            // minimum client width. With a 1920 px working area and a 16 px frame the cap is 1904,
            // so a desired 2100 becomes 1904.
            desiredWidth = Math.Max(MinimumSize.Width - frameWidth,
                Math.Min(desiredWidth, maxClientWidth));
            // Assigning only when the width differs avoids a needless resize and relayout.
            if (ClientSize.Width != desiredWidth)
                ClientSize = new Size(desiredWidth, ClientSize.Height);
        }

        private void RestoreWindowStateFromSettings()
        {
            // Saved bounds are used only when all four values are present. Otherwise the form
            // keeps its default start position.
            if (
                _settings.WindowLeft is { } l
                && _settings.WindowTop is { } t
                && _settings.WindowWidth is { } w
                && _settings.WindowHeight is { } h
            )
            {
                var restored = new Rectangle(l, t, w, h);
                // The resolver checks the saved rectangle against the minimum size and the working
                // areas of all screens. A null result means the saved bounds are discarded.
                var resolved = WindowStateGuard.Resolve(
                    restored,
                    MinimumSize,
                    Screen.AllScreens.Select(s => s.WorkingArea).ToArray());
                if (resolved is { } safe)
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = safe;
                    _windowBoundsRestored = true;
                    // Maximizing after Bounds is set makes the restored rectangle the normal-state
                    // size.
                    if (_settings.WindowMaximized)
                        WindowState = FormWindowState.Maximized;
                }
            }

            // The saved tab order is applied only when it differs from the default, when some tabs
            // are hidden, or when the image tab is unavailable.
            if (!TabOrder.IsDefault(_settings.ResultTabOrder) || _settings.ResultHiddenTabs.Count > 0
                || !ImageTabAvailable())
                ApplyTabOrder(_settings.ResultTabOrder);

            int selected = _settings.SelectedResultTabIndex;
            // A saved tab index outside the current page range is ignored.
            if (selected >= 0 && selected < _resultTabs.TabPages.Count)
                _resultTabs.SelectedIndex = selected;
        }

        private void SaveWindowState()
        {
            bool maximized = WindowState == FormWindowState.Maximized;
            // When the window is maximized or minimized, RestoreBounds supplies the normal-state
            // rectangle, so the saved geometry is always the non-maximized one.
            Rectangle normalBounds = WindowState == FormWindowState.Normal
                ? new Rectangle(Location, Size)
                : RestoreBounds;

            _settings.Update(s =>
            {
                s.WindowLeft = normalBounds.Left;
                s.WindowTop = normalBounds.Top;
                s.WindowWidth = normalBounds.Width;
                s.WindowHeight = normalBounds.Height;
                s.WindowMaximized = maximized;
                // 簡易モード中は、詳細モードで選んでいたタブを保存する
                s.SelectedResultTabIndex =
                    _simpleMode && _advancedTabIndex >= 0 ? _advancedTabIndex : _resultTabs.SelectedIndex;
                // The cell detail state is written in the same settings update as the window
                // geometry.
                SaveCellDetailState(s);
            });
        }

        // =====================================================================
        // Locale - tab texts
        // =====================================================================

        private void UpdateTabTexts()
        {
            _tableTab.Text = L("TabTable") + CountSuffix(_results.Count);
            _docTab.Text = L("TabDocument") + CountSuffix(_docResults.Count);
            _textTab.Text = L("TabText") + CountSuffix(_textResults.Count);
            _imageTab.Text = L("TabImage") + CountSuffix(_imageResults.Count);
            _nameTab.Text = L("TabName") + CountSuffix(_nameResults.Count);
            // The scan tab shows the number of searched files, not a hit count.
            _scanTab.Text = L("ScanTab") + CountSuffix(SearchedFileCount);
            // The All tab adds up the five result lists. The scan count is not included.
            _allTab.Text = L("TabAll") + CountSuffix(
                _results.Count + _docResults.Count + _textResults.Count + _imageResults.Count + _nameResults.Count);
            // タブ文字列とフォントが変わっていなければ幅の再計算を省く
            string key = $"{_allTab.Text}\n{_tableTab.Text}\n{_docTab.Text}\n{_textTab.Text}\n{_imageTab.Text}\n{_nameTab.Text}\n{_scanTab.Text}\n{_resultTabs.Font.Name}:{_resultTabs.Font.Size}";
            // The key also holds the font name and size, so a font change alone still forces the
            // widths to be recalculated.
            if (key == _lastTabTextsKey)
                return;
            _lastTabTextsKey = key;
            AdjustTabWidths();
            _resultTabs.Invalidate();
        }

        /// <summary>件数が 1 以上のときだけタブ名に付ける「 (n)」</summary>
        private static string CountSuffix(int n) => n > 0 ? $" ({n})" : string.Empty;

        /// <summary>全タブを最長のタブ文字列に合わせた同じ幅にそろえる</summary>
        private void AdjustTabWidths()
        {
            // Each tab's width comes from its measured text. Kind tabs add TabTextLeft plus 10
            // scaled px, and other tabs add 20 scaled px. The largest width is used for every tab.
            int maxWidth = 0;
            for (int i = 0; i < _resultTabs.TabCount; i++)
            {
                int textWidth = TextRenderer.MeasureText(_resultTabs.TabPages[i].Text, _resultTabs.Font).Width;
                int width = IsKindTab(i) ? TabTextLeft + textWidth + UiLayout.Px(10) : textWidth + UiLayout.Px(20);
                if (width > maxWidth)
                    maxWidth = width;
            }
            // With no tabs the item size is left unchanged.
            if (maxWidth <= 0)
                return;
            // The height is the measured height of "Ag" plus 8 scaled px, but never less than the
            // standard control height.
            int height = Math.Max(UiLayout.ControlHeight,
                TextRenderer.MeasureText("Ag", _resultTabs.Font).Height + UiLayout.Px(8));
            var size = new Size(maxWidth, height);
            // The ItemSize is assigned only when it changes, which avoids relaying out the tab
            // strip.
            if (_resultTabs.ItemSize == size)
                return;
            _resultTabs.ItemSize = size;
        }

        private void ApplyColumnOrder(DataGridView g, IReadOnlyList<string> names)
        {
            // The flag stays true only while columns are moving. The finally block clears it even
            // if a move throws.
            _applyingColumnOrder = true;
            try
            {
                for (int i = 0; i < names.Count; i++)
                {
                    // Names that have no column in the grid are skipped. Each found column moves
                    // to the position of its name in the list.
                    var col = g.Columns[names[i]];
                    if (col != null)
                        ResultGrid.MoveColumn(col, i);
                }
            }
            finally
            {
                _applyingColumnOrder = false;
            }
        }

        private static void ApplyColumnVisibility(DataGridView g, IReadOnlyList<string> hidden)
        {
            // Hidden names are matched ordinally and case-sensitively. Every column not in the
            // list is made visible again.
            foreach (DataGridViewColumn col in g.Columns)
                col.Visible = !hidden.Contains(col.Name, StringComparer.Ordinal);
        }

        private static void AddColumns(DataGridView g, ColumnDef[] defs)
        {
            foreach (var c in defs)
            {
                // The header text is localized when the column is created. ApplyColumnLocale later
                // refreshes it under the same key.
                var col = new DataGridViewTextBoxColumn
                {
                    Name = c.Name,
                    HeaderText = L(c.HeaderKey),
                };
                // Optional ColumnDef settings are applied only when they are set. Otherwise the
                // DataGridView defaults stay.
                if (c.Width is { } width)
                    col.Width = width;
                if (c.AutoSizeMode is { } mode)
                    col.AutoSizeMode = mode;
                if (c.MinimumWidth is { } minWidth)
                    col.MinimumWidth = minWidth;
                // An alignment replaces the column's whole default cell style with one that sets
                // only the alignment.
                if (c.Alignment is { } a)
                    col.DefaultCellStyle = new DataGridViewCellStyle { Alignment = a };
                g.Columns.Add(col);
            }
        }

        private static void ApplyColumnLocale(DataGridView g, ColumnDef[] defs)
        {
            // Every def name must exist as a column in the grid. The indexer gives null for an
            // unknown name, and setting HeaderText on it then throws.
            foreach (var c in defs)
                g.Columns[c.Name].HeaderText = L(c.HeaderKey);
        }
    }
}
