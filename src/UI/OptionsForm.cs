/*
 * Builds the settings window as a scrolling column of cards; each control writes its change to the
 * shared AppSettings through Settings.Update as soon as it changes. Construction, and each
 * font-size change, runs the same three steps in a fixed order. InitializeComponent creates the
 * controls and lays them out through ApplyFormLocale. LoadValues copies settings into the
 * controls. WireEvents attaches handlers last, so loading values fires none of them. RelayoutCards
 * stacks the visible cards and sizes the window to their content, and it runs again whenever a
 * card's height changes, such as after the OCR cache is cleared or Google accounts change. Two
 * suppress flags stop re-entrant CheckedChanged handling while the code resets a checkbox itself.
 */
using Sylavo.Core;
using Sylavo.Core.Ocr;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Sylavo.UI
{
    /// <summary>設定ウィンドウ(縦長・固定幅・カード分け)。</summary>
    public class OptionsForm : Form
    {
        /// <summary>
        /// These control fields are assigned by InitializeComponent, which runs again on every
        /// font-size rebuild, so after a rebuild each field refers to a newly created control.
        /// </summary>
        private CardPanel _displayGroup;
        private Label _fontSizeLabel;
        private RadioButton _fontSizeSmall;
        private RadioButton _fontSizeStandard;
        private RadioButton _fontSizeLarge;
        private Label _fontSizeHint;
        private CardPanel _excelGroup;
        private CheckBox _maximizeChk;
        private CardPanel _resultGroup;
        private CheckBox _autoFitChk;
        private CardPanel _cloudGroup;
        private CheckBox _skipCloudOnlyChk;
        private CardPanel _ocrGroup;
        private CheckBox _ocrEnabledChk;
        private Label _ocrLangLabel;
        private CheckBox _ocrLangCjkChk;
        private CheckBox _ocrLangKoreanChk;
        private CheckBox _ocrCacheChk;
        private Button _ocrClearCacheBtn;
        private Label _ocrCacheSizeLabel;
        /// <summary>
        /// Last measured OCR cache size in bytes. It stays 0 when the OCR card is hidden or the
        /// measurement threw, and UpdateOcrState enables the clear button only when it is above
        /// zero.
        /// </summary>
        private long _ocrCacheBytes;
        /// <summary>
        /// True only while OcrLanguageChanged re-checks a box itself, so the nested CheckedChanged
        /// it raises returns at once instead of writing settings.
        /// </summary>
        private bool _suppressOcrEvents;
        private CardPanel _historyGroup;
        private CheckBox _saveSearchHistoryChk;
        private Button _clearHistoryBtn;
        private Button _clearSearchHistoryBtn;
        private Label _favoriteLabel;
        private ListBox _favoriteList;
        private Button _removeFavoriteBtn;
        private CardPanel _googleGroup;
        private Label _googleStateLabel;
        private Label _googleAccountsHint;
        private CheckBox _gdocTipChk;
        private Label _googleAccountsLabel;
        private Button _googleDisconnectAllBtn;
        private CardPanel _contextMenuGroup;
        private CheckBox _contextMenuChk;
        private CheckBox _contextMenuShiftChk;
        private Label _contextMenuHint;
        private Button _closeBtn;
        private Panel _body;
        private Panel _footer;

        /// <summary>
        /// Called only after the auto-fit option changes; the other options just update Settings.
        /// </summary>
        private readonly Action _onSettingsChanged;
        /// <summary>
        /// Receives the ratio of the new font scale factor to the previous one, not the absolute
        /// factor.
        /// </summary>
        private readonly Action<float>? _onFontSizeChanged;
        private readonly SearchHistory _searchHistory;
        /// <summary>
        /// In simple mode the Excel, result and cloud cards, the OCR card and the favorite-folder
        /// rows are left out.
        /// </summary>
        private readonly bool _simple;
        /// <summary>
        /// Client width in pixels after UiLayout.Px scaling; CardWidth and CardInnerWidth are
        /// derived from it.
        /// </summary>
        private static int ClientWidthBase => UiLayout.Px(400);

        /// <summary>
        /// The AppSettings instance passed to the constructor; every change goes through its Update
        /// method.
        /// </summary>
        public AppSettings Settings { get; }

        private readonly ToolTip _skipCloudOnlyTip = new ToolTip();
        private readonly ToolTip _ocrTip = new ToolTip();
        private readonly ToolTip _saveSearchHistoryTip = new ToolTip();
        private readonly ToolTip _clearHistoryTip = new ToolTip();
        private readonly ToolTip _clearSearchHistoryTip = new ToolTip();
        private readonly ToolTip _removeFavoriteTip = new ToolTip();
        /// <summary>
        /// Per-account label and button controls in the Google card. UpdateGoogleState removes and
        /// disposes them and recreates them on each call, because the number of accounts can
        /// change.
        /// </summary>
        private readonly List<Control> _googleAccountRows = new List<Control>();
        private readonly ToolTip _googleDisconnectTip = new ToolTip();

        /// <summary>
        /// The caller's AppSettings and SearchHistory are modified directly; no copy is made.
        /// </summary>
        public OptionsForm(AppSettings current, SearchHistory searchHistory,
            Action onSettingsChanged,
            Action<float>? onFontSizeChanged = null,
            bool simple = false)
        {
            _simple = simple;
            Settings = current;
            _searchHistory = searchHistory;
            _onSettingsChanged = onSettingsChanged;
            _onFontSizeChanged = onFontSizeChanged;
            // Controls must exist before LoadValues fills them, and WireEvents comes last so that
            // filling them raises no handler.
            InitializeComponent();
            LoadValues();
            WireEvents();
        }

        /// <summary>
        /// Copies settings into controls while no event handlers are attached. RebuildForFontSize
        /// also relies on this after it recreates the controls.
        /// </summary>
        private void LoadValues()
        {
            _maximizeChk.Checked = Settings.MaximizeExcelOnOpen;
            _autoFitChk.Checked = Settings.AutoFitColumns;
            _skipCloudOnlyChk.Checked = Settings.SkipCloudOnlyFiles;
            _saveSearchHistoryChk.Checked = Settings.SaveSearchHistory;
            _gdocTipChk.Checked = !Settings.HideGDocOpensAtTopNotice;
            LoadOcrValues();
            UpdateSearchHistoryState();
            // The checkbox reflects what ContextMenuRegistrar reports as actually registered, not
            // the saved ContextMenuEnabled value, and it stays off when the feature is
            // unavailable.
            _contextMenuChk.Checked = AppFeatures.ContextMenuAvailable
                && ContextMenuRegistrar.IsEnabled(EditionService.IsStorePackaged);
            _contextMenuShiftChk.Checked = Settings.ContextMenuShiftOnly;
            // The Shift-only option can be changed only while the menu itself is enabled.
            _contextMenuShiftChk.Enabled = _contextMenuChk.Checked;
            // Small and Large select their own radio button; any other scale falls to the default
            // branch and selects Standard.
            switch (UiFont.ScaleFromKey(Settings.FontSizeKey))
            {
                case UiFont.Scale.Small: _fontSizeSmall.Checked = true; break;
                case UiFont.Scale.Large: _fontSizeLarge.Checked = true; break;
                default: _fontSizeStandard.Checked = true; break;
            }
        }

        /// <summary>文字サイズを切り替える。設定の保存・フォント差し替え・親フォームへの通知を行い、
        /// このウィンドウを組み直す。</summary>
        private void FontSizeChanged(UiFont.Scale scale)
        {
            // Returns early when nothing changes, so checking the radio that matches the current
            // scale does not save settings or rebuild the window.
            if (UiFont.CurrentScale == scale) { return; }
            // The ratio is computed before ApplyScale changes CurrentScaleFactor. For example,
            // with a current factor of 1.0 and a target factor of 1.25, the parent receives 1.25.
            float factor = UiFont.ScaleFactorOf(scale) / UiFont.CurrentScaleFactor;
            Settings.Update(s => s.FontSizeKey = UiFont.KeyOf(scale));
            UiFont.ApplyScale(scale);
            _onFontSizeChanged?.Invoke(factor);
            // Every control is recreated so that fixed sizes computed from the old font are
            // measured again.
            RebuildForFontSize();
        }

        /// <summary>全子コントロールを破棄し、現在の文字サイズでウィンドウを作り直す。</summary>
        private void RebuildForFontSize()
        {
            // Layout stays suspended until all controls are recreated, so the half-built window is
            // not laid out.
            SuspendLayout();
            // 列挙中に消さないよう、配列へ写してから破棄する。
            Control[] snapshot = new Control[Controls.Count];
            Controls.CopyTo(snapshot, 0);
            // Clearing detaches the old cards and footer before disposal, so only the new controls
            // remain in the form.
            Controls.Clear();
            foreach (Control c in snapshot) { c.Dispose(); }
            // Recreates every field and lays the cards out with the newly applied UiFont scale.
            // LoadValues and WireEvents then follow in the same order as in the constructor.
            InitializeComponent();
            LoadValues();
            WireEvents();
            // ResumeLayout(true) performs the deferred layout once, with the final controls in
            // place.
            ResumeLayout(true);
        }

        /// <summary>
        /// Looks up a display string for the current UI language.
        /// </summary>
        private static string L(string key) => LocaleManager.Get(key);

        /// <summary>OCR カードを表示するか(簡易版と OCR を含まない版では出さない)。</summary>
        private bool ShowOcrGroup => !_simple && AppFeatures.OcrEnabled;

        /// <summary>
        /// For example, with a ClientWidthBase of 400 and a FormMargin of 12, each card is 376
        /// wide, and with a CardPadding of 12 the content area inside it is 352.
        /// </summary>
        private static int CardWidth => ClientWidthBase - UiLayout.FormMargin * 2;
        private static int CardInnerWidth => CardWidth - UiLayout.CardPadding * 2;

        /// <summary>カード見出し(Name=cardHeading の Label)の表示テキストを差し替える。</summary>
        private void SetCardHeading(CardPanel card, string text)
        {
            // Searches only the card's direct children; if no Label is named "cardHeading", the
            // card is left unchanged.
            foreach (Control c in card.Controls)
            {
                if (c is Label l && l.Name == "cardHeading") { l.Text = text; return; }
            }
        }

        // チェック記号の幅。チェックボックス文言の折り返し幅から差し引く。
        private const int CheckGlyphWidth = 28;

        /// <summary>チェックボックスを切り詰めずに折り返し、文言の量から高さを決める。</summary>
        private void SizeCheck(CheckBox chk, int top, int indent = 0)
        {
            // The check glyph takes part of the width, so text is measured against the inner width
            // minus CheckGlyphWidth and indent. The height is the larger of one row and the
            // measured text plus 8 pixels. For example, text that wraps to two 17-pixel lines
            // gives 34 + 8 = 42.
            chk.AutoSize = false;
            chk.Left = UiLayout.CardPadding + indent;
            chk.Top = top;
            chk.Width = CardInnerWidth - indent;
            int textHeight = TextRenderer.MeasureText(chk.Text, Font,
                new Size(CardInnerWidth - indent - CheckGlyphWidth, int.MaxValue),
                TextFormatFlags.WordBreak).Height;
            chk.Height = Math.Max(UiLayout.CheckRowHeight, textHeight + 8);
        }

        /// <summary>表示文言を現在の言語で設定し、各カードを配置する。</summary>
        private void ApplyFormLocale()
        {
            // Reset from UiFont so that a rebuild after a scale change measures text in the new
            // size.
            Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);
            Text = L("OptTitle");

            // Shared content top for the first control of each simple card, below the heading that
            // MakeCard places.
            int top = UiLayout.CardContentTop;

            SetCardHeading(_displayGroup, L("OptGroupDisplay"));
            _fontSizeLabel.Text = L("OptFontSize");
            _fontSizeSmall.Text = L("OptFontSizeSmall");
            _fontSizeStandard.Text = L("OptFontSizeStandard");
            _fontSizeLarge.Text = L("OptFontSizeLarge");
            LayoutDisplayCard(top);

            SetCardHeading(_excelGroup, L("OptGroupExcel"));
            _maximizeChk.Text = L("OptMaximize");
            SizeCheck(_maximizeChk, top);
            // Each card's height is fitted to its children before RelayoutCards stacks the cards.
            UiLayout.AutoSizeToContent(_excelGroup);

            SetCardHeading(_resultGroup, L("OptGroupResult"));
            _autoFitChk.Text = L("OptAutoFit");
            SizeCheck(_autoFitChk, top);
            UiLayout.AutoSizeToContent(_resultGroup);

            SetCardHeading(_cloudGroup, L("OptGroupCloud"));
            _skipCloudOnlyChk.Text = L("OptSkipCloudOnly");
            SizeCheck(_skipCloudOnlyChk, top);
            _skipCloudOnlyTip.SetToolTip(_skipCloudOnlyChk, L("OptSkipCloudOnlyHint"));
            UiLayout.AutoSizeToContent(_cloudGroup);

            LayoutOcrCard(top);

            SetCardHeading(_historyGroup, L("OptGroupHistory"));
            _clearHistoryBtn.Text = L("OptClearFolderHistory");
            UiLayout.FitButton(_clearHistoryBtn, Font, UiLayout.ButtonMinWidth);
            _clearHistoryTip.SetToolTip(_clearHistoryBtn, L("OptClearFolderHistoryHint"));
            // Button and tooltip text are set first, then enabled states are refreshed from the
            // current history counts.
            UpdateFolderHistoryState();
            _saveSearchHistoryChk.Text = L("OptSaveSearchHistory");
            _saveSearchHistoryTip.SetToolTip(_saveSearchHistoryChk, L("OptSaveSearchHistoryHint"));
            _clearSearchHistoryBtn.Text = L("OptClearSearchHistory");
            UiLayout.FitButton(_clearSearchHistoryBtn, Font, UiLayout.ButtonMinWidth);
            _clearSearchHistoryTip.SetToolTip(_clearSearchHistoryBtn, L("OptClearSearchHistoryHint"));
            UpdateSearchHistoryState();
            _favoriteLabel.Text = L("OptFavoriteFolders");
            _removeFavoriteBtn.Text = L("OptRemoveFavoriteFolder");
            UiLayout.FitButton(_removeFavoriteBtn, Font, UiLayout.SecondaryButtonWidth);
            _removeFavoriteTip.SetToolTip(_removeFavoriteBtn, L("OptRemoveFavoriteFolderHint"));
            // LayoutHistoryCard needs the fitted button widths set just above, so it runs after
            // them.
            LayoutHistoryCard();
            RefreshFavoriteList();

            SetCardHeading(_contextMenuGroup, L("OptContextMenuGroup"));
            _contextMenuChk.Text = L("OptContextMenuEnabled");
            SizeCheck(_contextMenuChk, top);
            _contextMenuShiftChk.Text = L("OptContextMenuShiftOnly");
            // The Shift-only checkbox sits under the main checkbox, indented 14 pixels to mark it
            // as a sub-option.
            SizeCheck(_contextMenuShiftChk, _contextMenuChk.Bottom, 14);
            bool shiftSupported = ContextMenuRegistrar.ShiftOnlySupported(EditionService.IsStorePackaged);
            _contextMenuShiftChk.Visible = shiftSupported;
            // When Shift-only registration is not supported, the checkbox is hidden and a
            // different hint is shown. The hint is then placed directly under the main checkbox.
            _contextMenuHint.Text = L(shiftSupported ? "OptContextMenuHint" : "OptContextMenuHintStore");
            _contextMenuHint.Left = UiLayout.CardPadding;
            _contextMenuHint.Top = (shiftSupported ? _contextMenuShiftChk.Bottom : _contextMenuChk.Bottom)
                + UiLayout.ControlGap / 2;
            _contextMenuHint.Width = CardInnerWidth;
            // The label's height is measured explicitly because it has AutoSize off and wraps
            // within the card.
            _contextMenuHint.Height = MeasureWrapped(_contextMenuHint, CardInnerWidth);
            UiLayout.AutoSizeToContent(_contextMenuGroup);

            SetCardHeading(_googleGroup, L("OptGroupGoogle"));
            _googleAccountsHint.Text = L("OptGoogleAccountsHint");
            _gdocTipChk.Text = L("OptShowGDocOpenTip");
            _googleAccountsLabel.Text = L("OptGoogleAccountsLabel");
            _googleDisconnectAllBtn.Text = L("OptGoogleDisconnectAll");
            UiLayout.FitButton(_googleDisconnectAllBtn, Font, UiLayout.ButtonMinWidth);
            _googleDisconnectTip.SetToolTip(_googleDisconnectAllBtn, L("OptGoogleDisconnectHint"));
            // UpdateGoogleState ends with RelayoutCards in both of its branches, so this call also
            // positions every card and sizes the window.
            UpdateGoogleState();

            _closeBtn.Text = L("OptClose");
        }

        /// <summary>
        /// Places the label, the three size radios in wrapping rows, and the note below them, then
        /// fits the card height.
        /// </summary>
        private void LayoutDisplayCard(int contentTop)
        {
            int pad = UiLayout.CardPadding;
            int rowH = UiLayout.CheckRowHeight;
            int right = pad + CardInnerWidth;

            _fontSizeLabel.Left = pad;
            _fontSizeLabel.Top = contentTop;
            // 3 項目を 1 行に置く。収まらない場合は次の行へ折り返す。
            int rx = pad;
            int ry = _fontSizeLabel.Bottom + UiLayout.ControlGap / 2;
            foreach (RadioButton rb in new[] { _fontSizeSmall, _fontSizeStandard, _fontSizeLarge })
            {
                // Wraps to a new row when the next radio would pass the card's right edge. The rx
                // > pad check keeps a single radio wider than the card on its own row instead of
                // producing an empty row first. For example, if Small and Standard fit but Large
                // would end past right, Large starts a new row at pad, one rowH lower.
                if (rx + rb.Width > right && rx > pad)
                {
                    rx = pad;
                    ry += rowH;
                }
                rb.Left = rx;
                // Centers each radio vertically within its row height.
                rb.Top = ry + (rowH - rb.Height) / 2;
                rx = rb.Right + UiLayout.LabelGap;
            }
            // Moves below the last radio row plus half a gap, where the hint begins.
            ry += rowH + UiLayout.ControlGap / 2;

            _fontSizeHint.Text = L("OptFontSizeHint");
            // 高さは折り返した文言の実測値で明示する。
            _fontSizeHint.Left = pad;
            _fontSizeHint.Top = ry;
            _fontSizeHint.Width = CardInnerWidth;
            // Two extra pixels keep the last wrapped line from being clipped at the label's bottom
            // edge.
            _fontSizeHint.Height = TextRenderer.MeasureText(_fontSizeHint.Text, _fontSizeHint.Font,
                new Size(CardInnerWidth, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 2;

            UiLayout.AutoSizeToContent(_displayGroup);
        }

        /// <summary>
        /// Lays out the OCR card on three indent levels: the main switch at the padding, the
        /// language label and cache controls indented 14, and the language checkboxes indented 28.
        /// </summary>
        private void LayoutOcrCard(int contentTop)
        {
            int pad = UiLayout.CardPadding;
            int indent = 14;

            SetCardHeading(_ocrGroup, L("OptGroupOcr"));
            _ocrEnabledChk.Text = L("OptOcrEnabled");
            SizeCheck(_ocrEnabledChk, contentTop);

            _ocrLangLabel.Text = L("OptOcrLanguages");
            _ocrLangLabel.Left = pad + indent;
            _ocrLangLabel.Top = _ocrEnabledChk.Bottom + UiLayout.ControlGap / 2;
            _ocrLangLabel.Width = CardInnerWidth - indent;
            // Measured explicitly because the label has AutoSize off and may wrap at the narrower
            // indented width.
            _ocrLangLabel.Height = MeasureWrapped(_ocrLangLabel, CardInnerWidth - indent);

            _ocrLangCjkChk.Text = L("OptOcrLangCjk");
            SizeCheck(_ocrLangCjkChk, _ocrLangLabel.Bottom, indent * 2);
            _ocrLangKoreanChk.Text = L("OptOcrLangKorean");
            SizeCheck(_ocrLangKoreanChk, _ocrLangCjkChk.Bottom, indent * 2);

            _ocrCacheChk.Text = L("OptOcrCacheEnabled");
            // Half a gap separates the cache option from the language list above it.
            SizeCheck(_ocrCacheChk, _ocrLangKoreanChk.Bottom + UiLayout.ControlGap / 2, indent);

            _ocrClearCacheBtn.Text = L("OptOcrClearCache");
            UiLayout.FitButton(_ocrClearCacheBtn, Font, UiLayout.ButtonMinWidth);
            _ocrClearCacheBtn.Height = UiLayout.ControlHeight;
            _ocrClearCacheBtn.Left = pad + indent;
            _ocrClearCacheBtn.Top = _ocrCacheChk.Bottom + UiLayout.ControlGap / 2;

            _ocrTip.SetToolTip(_ocrEnabledChk, L("OptOcrEnabledHint"));
            foreach (Control c in new Control[] { _ocrLangLabel, _ocrLangCjkChk, _ocrLangKoreanChk })
            {
                _ocrTip.SetToolTip(c, L("OptOcrLanguagesHint"));
            }
            _ocrTip.SetToolTip(_ocrCacheChk, L("OptOcrCacheEnabledHint"));
            _ocrTip.SetToolTip(_ocrClearCacheBtn, L("OptOcrClearCacheHint"));

            // Refreshes the size label and places it next to the clear button. It must follow the
            // button's placement, since it reads the button's position.
            UpdateOcrCacheSize();
            UiLayout.AutoSizeToContent(_ocrGroup);
        }

        /// <summary>
        /// Reads the cache size only when the OCR card is shown. ArgumentException, IOException and
        /// UnauthorizedAccessException are logged by type name, and the size is then shown as 0.
        /// </summary>
        private void UpdateOcrCacheSize()
        {
            long bytes = 0;
            if (ShowOcrGroup)
            {
                try
                {
                    bytes = OcrCache.ForCurrentUser().GetTotalBytes();
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
                {
                    AppLog.Warn("OptionsForm.OcrCacheSize", ex.GetType().Name);
                }
            }
            // The stored value also decides whether the clear button is enabled, through
            // UpdateOcrState below.
            _ocrCacheBytes = bytes;
            _ocrCacheSizeLabel.Text = FormatCacheSize(bytes);
            // ボタンの右隣に置く。カード右端に収まらなければ次行へ送る。
            int cardRight = UiLayout.CardPadding + CardInnerWidth;
            int x = _ocrClearCacheBtn.Right + UiLayout.LabelGap;
            Size sz = _ocrCacheSizeLabel.PreferredSize;
            // If the label would pass the card's right edge beside the button, it moves under the
            // button at the button's left edge. Otherwise it is centered vertically on the
            // button's row.
            if (x + sz.Width > cardRight)
            {
                _ocrCacheSizeLabel.Left = _ocrClearCacheBtn.Left;
                _ocrCacheSizeLabel.Top = _ocrClearCacheBtn.Bottom + UiLayout.ControlGap / 2;
            }
            else
            {
                _ocrCacheSizeLabel.Left = x;
                _ocrCacheSizeLabel.Top = _ocrClearCacheBtn.Top
                    + (_ocrClearCacheBtn.Height - sz.Height) / 2;
            }
            // Runs last so the clear button's enabled state uses the size just measured.
            UpdateOcrState();
        }

        // キャッシュ量の表示は 1 MB = 1,048,576 バイトで換算する。
        private const double CacheSizeDisplayMegabytesBytes = 1_048_576;

        /// <summary>
        /// Divides by 1,048,576 and formats one decimal with invariant culture, so the decimal
        /// separator is always a period. For example, 1,572,864 bytes gives "1.5 MB" and 0 gives
        /// "0.0 MB".
        /// </summary>
        internal static string FormatCacheSize(long bytes)
        {
            return (bytes / CacheSizeDisplayMegabytesBytes).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>OCR 言語が未設定なら、UI の言語に応じた既定値を使う。</summary>
        private void LoadOcrValues()
        {
            // Loads the OCR switch, language flags and cache option from settings, then applies
            // the enabled rules.
            _ocrEnabledChk.Checked = Settings.OcrEnabled;
            OcrLanguage langs = OcrSettings.Parse(Settings.OcrLanguages);
            // When the stored list parses to no languages, the default for the current UI language
            // is shown instead. Nothing is written back until the user changes a language box.
            if (langs == OcrLanguage.None) { langs = OcrSettings.DefaultFor(LocaleManager.Current); }
            _ocrLangCjkChk.Checked = langs.HasFlag(OcrLanguage.Cjk);
            _ocrLangKoreanChk.Checked = langs.HasFlag(OcrLanguage.Korean);
            _ocrCacheChk.Checked = Settings.OcrCacheEnabled;
            UpdateOcrState();
        }

        /// <summary>子項目はメインスイッチがオフのとき操作不能。言語は最低 1 つを残す。</summary>
        private void UpdateOcrState()
        {
            // The child controls follow the main switch. A language box is enabled unless it is
            // the only one checked; for example, with only CJK checked, CJK is disabled and Korean
            // stays enabled.
            bool on = _ocrEnabledChk.Checked;
            _ocrLangLabel.Enabled = on;
            // 最後に残った 1 つは外せないよう無効にする。
            _ocrLangCjkChk.Enabled = on && (!_ocrLangCjkChk.Checked || _ocrLangKoreanChk.Checked);
            _ocrLangKoreanChk.Enabled = on && (!_ocrLangKoreanChk.Checked || _ocrLangCjkChk.Checked);
            _ocrCacheChk.Enabled = on;
            // Clearing also requires a nonzero measured cache size.
            _ocrClearCacheBtn.Enabled = on && _ocrCacheBytes > 0;
            _ocrCacheSizeLabel.Enabled = on;
        }

        /// <summary>
        /// Saves the checked languages, or undoes the change if it would leave none checked.
        /// </summary>
        private void OcrLanguageChanged(CheckBox changed)
        {
            if (_suppressOcrEvents) { return; }
            // If the change left both boxes cleared, the box just cleared is re-checked and
            // settings are not written.
            if (!_ocrLangCjkChk.Checked && !_ocrLangKoreanChk.Checked)
            {
                // 最後の 1 つを外さない(自動で戻す)。
                _suppressOcrEvents = true;
                // Re-checking raises CheckedChanged again; the suppress flag makes that nested
                // call return at its first line, and the finally block resets the flag even if a
                // handler throws.
                try { changed.Checked = true; }
                finally { _suppressOcrEvents = false; }
                UpdateOcrState();
                return;
            }
            // Languages are saved as codes in a fixed order, "cjk" before "ko", and the list is
            // never empty at this point.
            var list = new List<string>();
            if (_ocrLangCjkChk.Checked) { list.Add("cjk"); }
            if (_ocrLangKoreanChk.Checked) { list.Add("ko"); }
            Settings.Update(s => s.OcrLanguages = list);
            UpdateOcrState();
        }

        /// <summary>確認のうえ OCR キャッシュを消去する。</summary>
        private void OcrClearCacheBtn_Click(object? sender, EventArgs e)
        {
            // The second button, No, is the default, so pressing Enter cancels the clear.
            if (LocalizedMessageBox.Show(this, L("MsgConfirmClearOcrCache"), L("MsgConfirm"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { return; }

            // The completion message appears only when clearing succeeded; a failure was already
            // logged inside ClearOcrCache.
            if (ClearOcrCache())
            {
                Msg.InfoWithHeading(this, "MsgOcrCacheCleared", "MsgComplete");
            }
        }

        /// <summary>OCR キャッシュを消去し、表示を更新する。戻り値: 消去できたか。</summary>
        internal bool ClearOcrCache()
        {
            bool ok = false;
            try
            {
                OcrCache.ForCurrentUser().Clear();
                ok = true;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("OptionsForm.OcrClearCache", ex.GetType().Name);
            }
            // Measures again, which can move the size label and change whether the clear button is
            // enabled.
            UpdateOcrCacheSize();
            // キャッシュ量の表示が変わるため、カードの並びも組み直す。
            UiLayout.AutoSizeToContent(_ocrGroup);
            // The OCR card's height may have changed, so the cards below it and the window height
            // are recalculated.
            RelayoutCards();
            return ok;
        }

        private void LayoutHistoryCard()
        {
            // 履歴の保存・消去と「よく使うフォルダ」の一覧。カードの高さは中身に合わせる。
            int pad = UiLayout.CardPadding;
            // Starts from CardContentTop directly rather than taking a top value from
            // ApplyFormLocale.
            int top = UiLayout.CardContentTop;

            SizeCheck(_saveSearchHistoryChk, top);
            top = _saveSearchHistoryChk.Bottom + UiLayout.ControlGap;

            // 2 つの消去ボタンは横一列に並べる(収まらない場合は折り返し)。
            _clearHistoryBtn.Height = _clearSearchHistoryBtn.Height = UiLayout.ControlHeight;
            _clearHistoryBtn.Top = _clearSearchHistoryBtn.Top = top;
            // FlowFrom places the two buttons from the left padding with a gap between them, and
            // its result, minus one gap, is compared with the card's right edge. If that is past
            // the edge, the second button moves to its own row under the first.
            int fit = UiLayout.FlowFrom(pad, UiLayout.ControlGap,
                _clearHistoryBtn, _clearSearchHistoryBtn) - UiLayout.ControlGap;
            if (fit > pad + CardInnerWidth)
            {
                _clearSearchHistoryBtn.Left = pad;
                _clearSearchHistoryBtn.Top = _clearHistoryBtn.Bottom + UiLayout.ControlGap;
            }
            // The next row starts below whichever button is lower, so both the one-row and the
            // wrapped layouts are handled.
            top = Math.Max(_clearHistoryBtn.Bottom, _clearSearchHistoryBtn.Bottom)
                + UiLayout.CardPadding / 2 + UiLayout.ControlGap;

            // 簡易版では「よく使うフォルダ」の行をカードから外す。
            if (_simple)
            {
                // In simple mode the favorite rows are hidden and removed from the card, so
                // AutoSizeToContent does not reserve room for them. The method then returns before
                // positioning them.
                foreach (Control c in new Control[] { _favoriteLabel, _favoriteList, _removeFavoriteBtn })
                {
                    c.Visible = false;
                    _historyGroup.Controls.Remove(c);
                }
                UiLayout.AutoSizeToContent(_historyGroup);
                return;
            }

            _favoriteLabel.AutoSize = true;
            _favoriteLabel.Left = pad;
            _favoriteLabel.Top = top;
            top = _favoriteLabel.Bottom + UiLayout.ControlGap;

            // ボタンをカードの右端に置き、一覧はその左に並べる。
            _removeFavoriteBtn.Height = UiLayout.ControlHeight;
            // The remove button is aligned to the card's right edge; the list fills the space to
            // its left, minus one gap.
            _removeFavoriteBtn.Left = pad + CardInnerWidth - _removeFavoriteBtn.Width;
            _removeFavoriteBtn.Top = top;
            _favoriteList.Left = pad;
            _favoriteList.Top = top;
            _favoriteList.Height = FavoriteListHeight;
            _favoriteList.Width = _removeFavoriteBtn.Left - UiLayout.ControlGap - pad;
            UiLayout.AutoSizeToContent(_historyGroup);
        }

        /// <summary>
        /// Fixed list height in pixels; the list is created with IntegralHeight off, so it keeps
        /// this exact height.
        /// </summary>
        private const int FavoriteListHeight = 72;
        // 作業領域の高さから差し引く、ウィンドウの装飾分の余裕。
        private const int ScreenHeightReserve = 80;
        // クライアント領域の高さの上限(論理値)。
        private const int MaxLogicalClientHeight = 720;

        /// <summary>カード内のどこでホイールを回しても本体がスクロールするようにする(一覧は除く)。</summary>
        private void WireWheelToBody(Control root)
        {
            // Walks the control tree recursively and attaches the wheel handler to every control
            // except list boxes and their children, so a list keeps scrolling its own items.
            foreach (Control c in root.Controls)
            {
                if (c is ListBox) { continue; }
                c.MouseWheel += ForwardWheelToBody;
                WireWheelToBody(c);
            }
        }

        private void ForwardWheelToBody(object? sender, MouseEventArgs e)
        {
            // Does nothing when the content fits and no vertical scrollbar is shown.
            if (!_body.VerticalScroll.Visible) { return; }
            // AutoScrollPosition reads as a negative offset but is set as a positive one. For
            // example, when the body is scrolled down 120 and one wheel notch down gives Delta
            // -120, the new position is 120 + 120 = 240.
            _body.AutoScrollPosition = new Point(0, -_body.AutoScrollPosition.Y - e.Delta);
            // Marks the event handled so the control under the pointer does not also act on the
            // wheel.
            if (e is HandledMouseEventArgs handled) { handled.Handled = true; }
        }

        /// <summary>カードの並びとクライアント高さを、現在の内容量から再計算して揃える。</summary>
        private void RelayoutCards()
        {
            int y = UiLayout.FormMargin;
            // A card that is skipped takes no vertical space, so the cards after it move up.
            foreach (CardPanel card in new[] { _displayGroup, _excelGroup, _resultGroup, _cloudGroup, _ocrGroup, _historyGroup, _contextMenuGroup, _googleGroup })
            {
                // 簡易版は Excel 表示/結果の表示/クラウドファイルの 3 カードを除く。
                if (_simple && (card == _excelGroup || card == _resultGroup || card == _cloudGroup))
                {
                    card.Visible = false;
                    continue;
                }
                if (card == _ocrGroup && !ShowOcrGroup)
                {
                    card.Visible = false;
                    continue;
                }
                // When Google is unavailable, UpdateGoogleState has already removed this card from
                // the body, so it only needs to be skipped here.
                if (card == _googleGroup && !AppFeatures.GoogleEnabled)
                {
                    continue; // Google 連携を含まない版には Google 連携カード自体が無い
                }
                if (card == _contextMenuGroup && !AppFeatures.ContextMenuAvailable)
                {
                    continue; // 右クリックメニューを使えない版ではカードを置かない
                }
                card.Left = UiLayout.FormMargin;
                // y counts from the top of the content; the body may be scrolled, and
                // AutoScrollPosition (zero or negative) turns it into view coordinates.
                card.Top = y + _body.AutoScrollPosition.Y;
                card.Width = CardWidth;
                // Each card's height must already be fitted by AutoSizeToContent, because the next
                // card's position depends on it.
                y += card.Height + UiLayout.CardGap;
            }

            // The trailing gap is replaced by a bottom margin. For example, with a margin of 12, a
            // gap of 8 and cards 100 and 80 high, y ends at 208, so content is 208 - 8 + 12 = 212.
            int content = y - UiLayout.CardGap + UiLayout.FormMargin;
            // The height cap is the smaller of the screen's working area minus a reserve for the
            // window frame and the scaled logical maximum.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            int clientMax = Math.Min(work.Height - ScreenHeightReserve,
                UiLayout.Px(MaxLogicalClientHeight));
            int full = content + UiLayout.FooterHeight;
            // The window scrolls only when the content plus the footer would be taller than that
            // cap.
            bool scrolls = full > clientMax;
            // Sets the scrollable content height of the body; a width of 0 keeps horizontal
            // scrolling off.
            _body.AutoScrollMinSize = new Size(0, content);

            // 縦スクロールバー分だけ横に広げ、横スクロールを出さない
            int w = ClientWidthBase + (scrolls ? SystemInformation.VerticalScrollBarWidth : 0);
            // The previous limits are cleared first so they cannot clamp the new client size.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            ClientSize = new Size(w, scrolls ? clientMax : full);
            // 幅は固定し、高さだけ作業領域の範囲で変えられるようにする。
            MinimumSize = new Size(Width, Math.Min(Height, UiLayout.Px(360)));
            MaximumSize = new Size(Width, Math.Max(Height, work.Height));
            // The close button is anchored right, but it is placed again because the width may
            // have just grown by the scrollbar width.
            // Placed against the footer's own width: while a rebuild holds layout suspended the
            // footer is not docked yet, and its anchor carries the button along when it is.
            _closeBtn.Left = _footer.ClientSize.Width - UiLayout.FormMargin - _closeBtn.Width;
        }

        /// <summary>
        /// Rebuilds the Google card from the accounts currently listed, or removes the card when
        /// Google is unavailable. Both paths end by calling RelayoutCards.
        /// </summary>
        private void UpdateGoogleState()
        {
            if (!AppFeatures.GoogleEnabled)
            {
                // Google 連携を含まない版ではカードごと外す。
                _googleGroup.Visible = false;
                // The card is taken out of the body entirely rather than only hidden.
                _body.Controls.Remove(_googleGroup);
                RelayoutCards();
                return;
            }
            // The list is read once, and the status text, the enabled state of the disconnect-all
            // button and the per-account rows all use it.
            var accounts = GoogleAuth.ListAccounts();
            bool connected = accounts.Count > 0;
            _googleStateLabel.Text = L(connected ? "OptGoogleConnected" : "OptGoogleNotConnected");
            _googleDisconnectAllBtn.Enabled = connected;

            // 連携アカウントは本数が変わるためカード内にその都度組み直す。
            foreach (Control c in _googleAccountRows)
            {
                _googleGroup.Controls.Remove(c);
                c.Dispose();
            }
            _googleAccountRows.Clear();

            int pad = UiLayout.CardPadding;
            int top = UiLayout.CardContentTop;
            int right = pad + CardInnerWidth;

            _googleStateLabel.Left = pad;
            _googleStateLabel.Top = top;
            _googleAccountsHint.Left = pad;
            _googleAccountsHint.Top = _googleStateLabel.Bottom + UiLayout.ControlGap / 2;
            _googleAccountsHint.Width = CardInnerWidth;
            _googleAccountsHint.Height = MeasureWrapped(_googleAccountsHint, CardInnerWidth);
            top = _googleAccountsHint.Bottom + UiLayout.ControlGap;

            _gdocTipChk.Left = pad;
            _gdocTipChk.Top = top;
            top = _gdocTipChk.Bottom + UiLayout.ControlGap;

            // With no accounts the label is hidden and left at the status label's position, and
            // top does not advance past it.
            _googleAccountsLabel.Visible = connected;
            _googleAccountsLabel.Left = pad;
            _googleAccountsLabel.Top = connected ? top : _googleStateLabel.Top;
            if (connected) { top = _googleAccountsLabel.Bottom + UiLayout.ControlGap / 2; }

            // 連携アカウントごとに、アドレスと許可範囲の行を切断ボタンと並べる。
            foreach (GoogleAccount account in accounts)
            {
                // The account is stored in Tag; GoogleDisconnectAccountBtn_Click reads it back
                // from there.
                var btn = new Button
                {
                    Height = UiLayout.ControlHeight,
                    Text = L("OptGoogleDisconnect"),
                    Tag = account
                };
                UiLayout.FitButton(btn, Font, UiLayout.SecondaryButtonWidth);
                btn.Left = right - btn.Width;
                btn.Top = top;
                btn.Click += GoogleDisconnectAccountBtn_Click;
                _googleDisconnectTip.SetToolTip(btn, L("OptGoogleDisconnectHint"));

                // The email and scope labels take the width to the left of the button, minus a
                // label gap.
                int nameW = btn.Left - UiLayout.LabelGap - pad;
                // UseMnemonic is off so that an ampersand in the address is shown as written
                // rather than as a shortcut marker.
                var name = new Label
                {
                    AutoSize = false,
                    Left = pad,
                    Top = top,
                    Width = nameW,
                    UseMnemonic = false,
                    Text = account.Email ?? L("OptGoogleAccountUnknown")
                };
                // The label is added to the card before it is measured, so MeasureWrapped uses the
                // font the label inherits from the card.
                _googleGroup.Controls.Add(name);
                name.Height = MeasureWrapped(name, nameW);
                // With no granted scopes, a separate "none" string is shown instead of an empty
                // list.
                IReadOnlyList<string> granted = GoogleAuth.GetGrantedScopes(account);
                var scopes = new Label
                {
                    AutoSize = false,
                    Left = pad,
                    Top = name.Bottom + UiLayout.ControlGap / 4,
                    Width = nameW,
                    Text = granted.Count > 0
                        ? string.Format(L("OptGoogleScopesLabel"),
                            string.Join(", ", granted.Select(GoogleAuth.ScopeDisplayName)))
                        : L("OptGoogleScopesNone")
                };
                _googleGroup.Controls.Add(scopes);
                scopes.Height = MeasureWrapped(scopes, nameW);
                // The rows are recorded here so the next call can remove and dispose them.
                _googleAccountRows.AddRange(new Control[] { name, scopes, btn });
                _googleGroup.Controls.Add(btn);
                // The next row starts below whichever is lower, the scope text or the button.
                top = Math.Max(scopes.Bottom, btn.Bottom) + UiLayout.ControlGap;
            }

            _googleDisconnectAllBtn.Height = UiLayout.ControlHeight;
            _googleDisconnectAllBtn.Left = right - _googleDisconnectAllBtn.Width;
            _googleDisconnectAllBtn.Top = top;

            // 追加した行にも配色を当てる。
            Sylavo.Core.ThemeManager.Apply(this);
            UiLayout.AutoSizeToContent(_googleGroup);
            // The card height and the window size change with the number of accounts.
            RelayoutCards();
        }

        /// <summary>折り返す Label の高さを、指定幅で測った文言の高さから決める。</summary>
        private static int MeasureWrapped(Label label, int width)
        {
            // Wraps the text at the given width; the two extra pixels keep the last line from
            // being clipped.
            return TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 2;
        }

        /// <summary>フォルダ履歴があるときだけ消去ボタンを有効にする。</summary>
        private void UpdateFolderHistoryState()
        {
            // The button is enabled only when there is folder history to clear.
            _clearHistoryBtn.Enabled = Settings.FolderHistory.Count > 0;
        }

        /// <summary>キーワード履歴があるときだけ消去ボタンを有効にする。</summary>
        private void UpdateSearchHistoryState()
        {
            // The button is enabled only when there are saved keyword queries to clear.
            _clearSearchHistoryBtn.Enabled = _searchHistory.Queries.Count > 0;
        }


        /// <summary>よく使うフォルダの一覧を、現在の設定値から組み直す。</summary>
        private void RefreshFavoriteList()
        {
            // BeginUpdate and EndUpdate keep the list from redrawing once for each added item, and
            // finally ensures EndUpdate runs.
            _favoriteList.BeginUpdate();
            try
            {
                _favoriteList.Items.Clear();
                foreach (string path in Settings.FavoriteFolders)
                {
                    _favoriteList.Items.Add(path);
                }
            }
            finally
            {
                _favoriteList.EndUpdate();
            }
            // Clearing the items drops the selection, so the remove button becomes disabled until
            // a row is selected again.
            UpdateFavoriteState();
        }

        private void UpdateFavoriteState()
            => _removeFavoriteBtn.Enabled = _favoriteList.SelectedIndex >= 0;

        /// <summary>
        /// MemberNotNull tells nullable analysis that every listed field is assigned here, so the
        /// constructor and RebuildForFontSize may use them without null checks. The method builds
        /// each card with its controls, adds the OCR and context-menu cards only when they apply,
        /// and adds a footer whose close button returns Cancel and serves as both accept and cancel
        /// button. It then calls ApplyFormLocale to set texts and lay everything out, and applies
        /// the theme.
        /// </summary>
        [MemberNotNull(nameof(_displayGroup), nameof(_fontSizeLabel), nameof(_fontSizeSmall),
            nameof(_fontSizeStandard), nameof(_fontSizeLarge), nameof(_fontSizeHint),
            nameof(_excelGroup), nameof(_maximizeChk), nameof(_resultGroup), nameof(_autoFitChk),
            nameof(_cloudGroup), nameof(_skipCloudOnlyChk), nameof(_ocrGroup), nameof(_ocrEnabledChk),
            nameof(_ocrLangLabel), nameof(_ocrLangCjkChk), nameof(_ocrLangKoreanChk), nameof(_ocrCacheChk),
            nameof(_ocrClearCacheBtn), nameof(_ocrCacheSizeLabel), nameof(_historyGroup),
            nameof(_clearHistoryBtn), nameof(_saveSearchHistoryChk), nameof(_clearSearchHistoryBtn),
            nameof(_favoriteLabel), nameof(_favoriteList), nameof(_removeFavoriteBtn),
            nameof(_googleGroup), nameof(_googleStateLabel), nameof(_googleAccountsHint),
            nameof(_gdocTipChk), nameof(_googleAccountsLabel), nameof(_googleDisconnectAllBtn),
            nameof(_closeBtn), nameof(_body), nameof(_footer), nameof(_contextMenuGroup),
            nameof(_contextMenuChk), nameof(_contextMenuShiftChk), nameof(_contextMenuHint))]
        private void InitializeComponent()
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            UiLayout.ApplySubWindowStyle(this);
            ClientSize = new Size(ClientWidthBase, UiLayout.Px(600));
            Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);

            _displayGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _fontSizeLabel = new Label { AutoSize = true };
            _fontSizeSmall = new RadioButton { AutoSize = true, Tag = UiFont.Scale.Small };
            _fontSizeStandard = new RadioButton { AutoSize = true, Tag = UiFont.Scale.Standard };
            _fontSizeLarge = new RadioButton { AutoSize = true, Tag = UiFont.Scale.Large };
            _fontSizeHint = new Label
            {
                AutoSize = false,
                Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeNote)
            };
            _displayGroup.Controls.AddRange(new Control[]
            {
                _fontSizeLabel, _fontSizeSmall, _fontSizeStandard, _fontSizeLarge, _fontSizeHint
            });

            _excelGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _maximizeChk = new CheckBox();
            _excelGroup.Controls.Add(_maximizeChk);

            _resultGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _autoFitChk = new CheckBox();
            _resultGroup.Controls.Add(_autoFitChk);

            _cloudGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _skipCloudOnlyChk = new CheckBox();
            _cloudGroup.Controls.Add(_skipCloudOnlyChk);

            _ocrGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _ocrEnabledChk = new CheckBox();
            _ocrLangLabel = new Label { AutoSize = false };
            _ocrLangCjkChk = new CheckBox();
            _ocrLangKoreanChk = new CheckBox();
            _ocrCacheChk = new CheckBox();
            _ocrClearCacheBtn = new Button { Width = UiLayout.ButtonMinWidth, Height = UiLayout.ControlHeight };
            _ocrCacheSizeLabel = new Label { AutoSize = true, UseMnemonic = false };
            _ocrGroup.Controls.AddRange(new Control[]
            {
                _ocrEnabledChk, _ocrLangLabel, _ocrLangCjkChk, _ocrLangKoreanChk,
                _ocrCacheChk, _ocrClearCacheBtn, _ocrCacheSizeLabel
            });

            _historyGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _saveSearchHistoryChk = new CheckBox();
            _clearHistoryBtn = new Button { Width = UiLayout.ButtonMinWidth, Height = UiLayout.ControlHeight };
            _clearSearchHistoryBtn = new Button { Width = UiLayout.ButtonMinWidth, Height = UiLayout.ControlHeight };
            _favoriteLabel = new Label { AutoSize = true };
            _favoriteList = new ListBox
            {
                Height = FavoriteListHeight,
                IntegralHeight = false,
                HorizontalScrollbar = true
            };
            _removeFavoriteBtn = new Button { Width = UiLayout.SecondaryButtonWidth, Height = UiLayout.ControlHeight };
            _historyGroup.Controls.AddRange(new Control[]
            {
                _saveSearchHistoryChk, _clearHistoryBtn, _clearSearchHistoryBtn,
                _favoriteLabel, _favoriteList, _removeFavoriteBtn
            });

            _contextMenuGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _contextMenuChk = new CheckBox();
            _contextMenuShiftChk = new CheckBox();
            _contextMenuHint = new Label
            {
                AutoSize = false,
                Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeNote)
            };
            _contextMenuGroup.Controls.AddRange(new Control[] { _contextMenuChk, _contextMenuShiftChk, _contextMenuHint });

            _googleGroup = UiLayout.MakeCard("", Font, UiLayout.FormMargin, 0, CardWidth);
            _googleStateLabel = new Label { AutoSize = true };
            _googleAccountsHint = new Label { AutoSize = false };
            _gdocTipChk = new CheckBox { AutoSize = true };
            _googleAccountsLabel = new Label { AutoSize = true };
            _googleDisconnectAllBtn = new Button { Width = UiLayout.ButtonMinWidth, Height = UiLayout.ControlHeight };
            _googleGroup.Controls.AddRange(new Control[]
            {
                _googleStateLabel, _googleAccountsHint, _gdocTipChk, _googleAccountsLabel, _googleDisconnectAllBtn
            });

            _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            _body.Controls.AddRange(new Control[]
            {
                _displayGroup, _excelGroup, _resultGroup, _cloudGroup, _historyGroup, _googleGroup
            });
            if (ShowOcrGroup)
            {
                _body.Controls.Add(_ocrGroup);
            }
            if (AppFeatures.ContextMenuAvailable)
            {
                _body.Controls.Add(_contextMenuGroup);
            }
            WireWheelToBody(_body);

            _footer = new Panel { Dock = DockStyle.Bottom, Height = UiLayout.FooterHeight };
            Panel footer = _footer;
            footer.Paint += (_, e) =>
            {
                using var pen = new Pen(ThemeManager.Current.Border);
                e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            _closeBtn = new Button
            {
                Top = UiLayout.FormMargin,
                Width = UiLayout.ButtonMinWidth,
                Height = UiLayout.ControlHeight,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };
            footer.Controls.Add(_closeBtn);
            AcceptButton = _closeBtn;
            CancelButton = _closeBtn;

            Controls.Add(_body);
            Controls.Add(footer);
            ApplyFormLocale();
            ThemeManager.Apply(this);
        }

        /// <summary>
        /// Attaches all handlers. It runs only after LoadValues, so the values loaded from settings
        /// raise no handler.
        /// </summary>
        private void WireEvents()
        {
            foreach (RadioButton rb in new[] { _fontSizeSmall, _fontSizeStandard, _fontSizeLarge })
            {
                rb.CheckedChanged += (s, _) =>
                {
                    // Unchecking a radio also raises CheckedChanged, so only the radio that became
                    // checked starts a font-size change.
                    if (s is RadioButton r && r.Checked && r.Tag is UiFont.Scale scale)
                    {
                        FontSizeChanged(scale);
                    }
                };
            }

            // The saved value is updated but the parent is not notified.
            _maximizeChk.CheckedChanged += (_, _) =>
            {
                Settings.Update(s => s.MaximizeExcelOnOpen = _maximizeChk.Checked);
            };
            _autoFitChk.CheckedChanged += (_, _) =>
            {
                Settings.Update(s => s.AutoFitColumns = _autoFitChk.Checked);
                // Auto-fit is the only simple option that also notifies the parent.
                _onSettingsChanged();
            };
            _skipCloudOnlyChk.CheckedChanged += (_, _) =>
            {
                Settings.Update(s => s.SkipCloudOnlyFiles = _skipCloudOnlyChk.Checked);
            };
            _clearHistoryBtn.Click += ClearHistoryBtn_Click;
            _saveSearchHistoryChk.CheckedChanged += SaveSearchHistoryChk_CheckedChanged;
            _gdocTipChk.CheckedChanged += (_, _) =>
            {
                // The checkbox means "show the tip", so the stored hide flag is its opposite.
                Settings.Update(s => s.HideGDocOpensAtTopNotice = !_gdocTipChk.Checked);
            };
            _clearSearchHistoryBtn.Click += ClearSearchHistoryBtn_Click;
            _favoriteList.SelectedIndexChanged += (_, _) => UpdateFavoriteState();
            _removeFavoriteBtn.Click += RemoveFavoriteBtn_Click;
            _googleDisconnectAllBtn.Click += GoogleDisconnectBtn_Click;
            // Both context-menu checkboxes go through ApplyContextMenu, which registers or removes
            // the menu with the current values of both.
            _contextMenuChk.CheckedChanged += (_, _) => ApplyContextMenu();
            _contextMenuShiftChk.CheckedChanged += (_, _) => ApplyContextMenu();
            _ocrEnabledChk.CheckedChanged += (_, _) =>
            {
                // Saves the main switch, then enables or disables the OCR child controls to match
                // it.
                Settings.Update(s => s.OcrEnabled = _ocrEnabledChk.Checked);
                UpdateOcrState();
            };
            // Each language box passes itself so that OcrLanguageChanged knows which box to
            // restore.
            _ocrLangCjkChk.CheckedChanged += (_, _) => OcrLanguageChanged(_ocrLangCjkChk);
            _ocrLangKoreanChk.CheckedChanged += (_, _) => OcrLanguageChanged(_ocrLangKoreanChk);
            _ocrCacheChk.CheckedChanged += (_, _) =>
            {
                Settings.Update(s => s.OcrCacheEnabled = _ocrCacheChk.Checked);
            };
            _ocrClearCacheBtn.Click += OcrClearCacheBtn_Click;
        }

        // 表示を実態へ戻す間、チェック変更による再登録を止める。
        private bool _suppressContextMenuEvents;

        /// <summary>右クリックメニューへの登録・解除を行い、結果を設定へ書き戻す。</summary>
        private void ApplyContextMenu()
        {
            // Returns at once while the method itself is restoring the checkbox to the actual
            // registration state.
            if (_suppressContextMenuEvents) { return; }
            bool enable = _contextMenuChk.Checked;
            bool shiftOnly = _contextMenuShiftChk.Checked;
            // The Shift-only option follows the main checkbox even before the registration result
            // is known.
            _contextMenuShiftChk.Enabled = enable;
            bool store = EditionService.IsStorePackaged;
            bool ok = ContextMenuRegistrar.Apply(store, enable,
                new ContextMenuSettings(shiftOnly), L("ContextMenuSearch"));
            // 失敗したときは実際の登録状態を読み直す。
            bool actual = ok ? enable : ContextMenuRegistrar.IsEnabled(store);
            // Settings record the actual registration state. On success that is what was
            // requested; on failure it is what IsEnabled reports.
            Settings.Update(s =>
            {
                s.ContextMenuEnabled = actual;
                s.ContextMenuShiftOnly = shiftOnly;
            });
            if (!ok)
            {
                // 表示も実際の状態へ戻す。
                _suppressContextMenuEvents = true;
                try
                {
                    // Setting Checked raises CheckedChanged again, which returns early because of
                    // the suppress flag; finally resets the flag even if that throws.
                    _contextMenuChk.Checked = actual;
                    _contextMenuShiftChk.Enabled = actual;
                }
                finally { _suppressContextMenuEvents = false; }
                // The user is told that registration failed, after the display has been corrected.
                Msg.Warn(this, Msg.UnexpectedErrorKey);
            }
        }

        // ===== 履歴 =====
        private void ClearHistoryBtn_Click(object? sender, EventArgs e)
        {
            // No is the default button, so Enter cancels. Only a Yes answer clears the folder
            // history.
            if (LocalizedMessageBox.Show(this, L("MsgConfirmClearFolderHistory"),
                L("MsgConfirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            Settings.Update(s => s.FolderHistory.Clear());
            // The clear button becomes disabled now that the history is empty.
            UpdateFolderHistoryState();
            Msg.InfoWithHeading(this, "MsgFolderHistoryCleared", "MsgComplete");
        }

        /// <summary>「検索キーワードの履歴を保存する」チェックボックスの切替。</summary>
        private void SaveSearchHistoryChk_CheckedChanged(object? sender, EventArgs e)
        {
            // Saving is turned off in settings and in the history object before the user is asked.
            // If the answer is No, the existing queries stay but no new ones are recorded.
            bool enabled = _saveSearchHistoryChk.Checked;
            Settings.Update(s => s.SaveSearchHistory = enabled);
            _searchHistory.Enabled = enabled;
            if (!enabled && _searchHistory.Queries.Count > 0)
            {
                // Unlike the other confirmations, Yes is the default button here.
                DialogResult answer = LocalizedMessageBox.Show(this, L("MsgConfirmClearSearchHistoryOnDisable"),
                    L("MsgConfirm"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (answer == DialogResult.Yes)
                {
                    _searchHistory.Clear();
                    Msg.InfoWithHeading(this, "MsgSearchHistoryCleared", "MsgComplete");
                }
            }
            // Refreshes the clear button whether or not the history was cleared.
            UpdateSearchHistoryState();
        }

        private void ClearSearchHistoryBtn_Click(object? sender, EventArgs e)
        {
            // No is the default button; only Yes clears the keyword history.
            if (LocalizedMessageBox.Show(this, L("MsgConfirmClearSearchHistory"),
                L("MsgConfirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            _searchHistory.Clear();
            UpdateSearchHistoryState();
            Msg.InfoWithHeading(this, "MsgSearchHistoryCleared", "MsgComplete");
        }

        /// <summary>選択中のよく使うフォルダを登録から外す(確認は出さない)。</summary>
        private void RemoveFavoriteBtn_Click(object? sender, EventArgs e)
        {
            // Does nothing when no row is selected.
            if (_favoriteList.SelectedItem is not string path) { return; }
            // The index is captured before RefreshFavoriteList rebuilds the list and loses the
            // selection.
            int index = _favoriteList.SelectedIndex;
            // If the settings did not remove the folder, the list is left as it is.
            if (!Settings.RemoveFavoriteFolder(path)) { return; }
            RefreshFavoriteList();
            // For example, removing index 2 of three entries leaves two, so the selection moves to
            // index 1.
            if (_favoriteList.Items.Count > 0)
            {
                // 末尾を消した場合は残った最後の行へ選択を送る。
                _favoriteList.SelectedIndex = Math.Min(index, _favoriteList.Items.Count - 1);
            }
            // Enables the remove button according to the restored selection, or disables it when
            // the list is now empty.
            UpdateFavoriteState();
        }

        /// <summary>すべての連携アカウントを切断する(確認表示付き)。</summary>
        private void GoogleDisconnectBtn_Click(object? sender, EventArgs e)
            => AsyncHandler.Run(GoogleDisconnectBtnClickAsync, this);

        /// <summary>
        /// Asks for confirmation, with No as the default, before disconnecting all accounts.
        /// </summary>
        private async Task GoogleDisconnectBtnClickAsync()
        {
            string title = L("MsgGoogleDisconnectTitle");
            if (LocalizedMessageBox.Show(this, L("MsgGoogleDisconnectConfirm"), title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            // The shared helper shows the result and rebuilds the card afterwards.
            await RunDisconnectAsync(title, () => GoogleAuth.DisconnectAsync());
        }

        /// <summary>連携アカウント単位の切断(確認表示付き。ほかの連携先はそのまま残す)。</summary>
        private void GoogleDisconnectAccountBtn_Click(object? sender, EventArgs e)
        {
            // Reads the account from the Tag of the clicked button; any other sender is ignored.
            if (sender is not Button { Tag: GoogleAccount account }) { return; }
            AsyncHandler.Run(() => GoogleDisconnectAccountBtnClickAsync(account), this);
        }

        private async Task GoogleDisconnectAccountBtnClickAsync(GoogleAccount account)
        {
            string title = L("MsgGoogleDisconnectTitle");
            // An account without an address is named with the same fallback text used in the card.
            string email = account.Email ?? L("OptGoogleAccountUnknown");
            if (LocalizedMessageBox.Show(this,
                    string.Format(L("MsgGoogleDisconnectAccountConfirm"), email), title,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            await RunDisconnectAsync(title, () => GoogleAuth.DisconnectAccountAsync(account));
        }

        /// <summary>
        /// Disables the Google card and shows a wait cursor while the disconnect runs, so its
        /// buttons cannot be clicked again meanwhile. The finally block restores the cursor and the
        /// card even if the disconnect throws.
        /// </summary>
        private async Task RunDisconnectAsync(string title, Func<Task<GoogleAuth.DisconnectResult>> disconnect)
        {
            _googleGroup.Enabled = false;
            Cursor prevCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                GoogleAuth.DisconnectResult outcome = await disconnect();
                // LocalOnly gets its own message and a warning icon; any result other than
                // Disconnected or LocalOnly gets the "none" message.
                string message = outcome switch
                {
                    GoogleAuth.DisconnectResult.Disconnected => L("MsgGoogleDisconnectDone"),
                    GoogleAuth.DisconnectResult.LocalOnly => L("MsgGoogleDisconnectLocalOnly"),
                    _ => L("MsgGoogleDisconnectNone")
                };
                LocalizedMessageBox.Show(this, message, title, MessageBoxButtons.OK,
                    outcome == GoogleAuth.DisconnectResult.LocalOnly ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            finally
            {
                Cursor = prevCursor;
                _googleGroup.Enabled = true;
                // The account list has changed, so the rows are rebuilt and the cards laid out
                // again.
                UpdateGoogleState();
            }
        }
    }
}
