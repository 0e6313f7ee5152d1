/*
 * Builds the main search window's whole control tree in one pass. It creates a toolbar with
 * drop-down menus, folder and query inputs, and a collapsible search-conditions card holding
 * option and target check boxes. It also creates search and cancel buttons, a progress row, a tab
 * control of virtual-mode result grids and a bottom banner. Initial check states are read from
 * _settings, so settings must be loaded before InitializeComponent runs. Visible text comes from L
 * for the locale current at build time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using Sylavo.Core;
using Markdig;
using Microsoft.Web.WebView2.WinForms;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    private BorderedComboBox _folderBox = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained button through Controls.")]
    private Button _favoriteBtn = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained button through Controls.")]
    private Button _browseBtn = null!;
    /// <summary>
    /// Query input, capped at Limits.SearchQueryMaxChars characters through MaxLength.
    /// </summary>
    private BorderedComboBox _queryBox = null!;
    /// <summary>
    /// Option check boxes start from the matching _settings flags. Recursive, exact and case share
    /// row 1; full-width, kana and regex share row 2. Full-width and kana visibility is decided by
    /// the locale current at construction.
    /// </summary>
    private CheckBox _recursiveChk = null!;
    private CheckBox _exactMatchChk = null!;
    private CheckBox _caseSensitiveChk = null!;
    private CheckBox _regexChk = null!;
    private CheckBox _fullWidthChk = null!;
    private CheckBox _unifyKanaChk = null!;
    /// <summary>
    /// Target check boxes also start from _settings. Row 1 holds cell, shape, comment and formula;
    /// row 2 holds aux part, hidden and the details button, which calls OpenSearchContents. The
    /// shape tooltip uses the OCR text key when AppFeatures.OcrEnabled is set.
    /// </summary>
    private CheckBox _cellChk = null!;
    private CheckBox _shapeChk = null!;
    private CheckBox _commentChk = null!;
    private CheckBox _formulaChk = null!;
    /// <summary>
    /// Clicking it runs RegexHelpIcon_Click; it is the last control added to the options panel.
    /// </summary>
    private InfoIcon _regexHelpIcon = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained panel through Controls.")]
    private Panel _optionsGroup = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained panel through Controls.")]
    private Panel _targetGroup = null!;
    private CheckBox _auxPartChk = null!;
    private CheckBox _hiddenChk = null!;
    private Button _targetDetailBtn = null!;
    /// <summary>
    /// The card holds a header panel and a body panel that contains both group panels. Clicking the
    /// header, its title, its summary or either group heading flips _conditionsExpanded through
    /// SetConditionsExpanded. UpdateConditionSummary fills the summary once at build time.
    /// </summary>
    private CardPanel _conditionCard = null!;
    private Panel _conditionHeader = null!;
    private Label _conditionTitle = null!;
    private Label _conditionSummary = null!;
    private Panel _conditionBody = null!;
    private Label _optionsHeading = null!;
    private Label _targetHeading = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained button through Controls.")]
    private Button _searchBtn = null!;
    /// <summary>
    /// Starts disabled, as do the clear, export and rows buttons, while the search button starts
    /// enabled.
    /// </summary>
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained button through Controls.")]
    private Button _cancelBtn = null!;
    /// <summary>
    /// PositionProgressBar reruns on every SizeChanged of the bar and once after _statusLabel is
    /// created, so it can place both. MinWidthPx keeps the bar at least Px(216) wide.
    /// </summary>
    private TextProgressBar _progressBar = null!;
    private Label _statusLabel = null!;
    /// <summary>
    /// Pages are added in the order all, table, document, text, image, name, scan. The image page
    /// and _imageGrid come from BuildImageTab, which runs before the pages are added and before the
    /// header-height and copy loops that include _imageGrid.
    /// </summary>
    private ResultTabControl _resultTabs = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained tab page through the TabControl.")]
    private TabPage _tableTab = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained tab page through the TabControl.")]
    private TabPage _docTab = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained tab page through the TabControl.")]
    private TabPage _textTab = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained tab page through the TabControl.")]
    private TabPage _nameTab = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained tab page through the TabControl.")]
    private TabPage _scanTab = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained tab page through the TabControl.")]
    private TabPage _allTab = null!;
    /// <summary>
    /// The table grid is the only grid built here with row headers and Programmatic sort mode, so
    /// header clicks are left for code to sort. Its text, document, name, scan and all-results
    /// siblings use NotSortable.
    /// </summary>
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained grid through the result tab.")]
    private DataGridView _grid = null!;
    /// <summary>
    /// Every grid built here sets VirtualMode, so cell values are requested through the
    /// CellValueNeeded event instead of being stored in rows. Each grid loads the column order and
    /// hidden columns saved under its own key: table, doc, text, name, scan or all.
    /// </summary>
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained grid through the result tab.")]
    private DataGridView _docGrid = null!;
    /// <summary>
    /// Built-in clipboard copy is disabled on each grid. Copying goes through
    /// ResultGrid.CopyRequested to CopySelectedRowsAsTsv, passing the grid that raised the event.
    /// </summary>
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained grid through the result tab.")]
    private DataGridView _textGrid = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained grid through the result tab.")]
    private DataGridView _nameGrid = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained grid through the result tab.")]
    private DataGridView _scanGrid = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained grid through the result tab.")]
    private DataGridView _allGrid = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained button through Controls.")]
    private Button _clearBtn = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained button through Controls.")]
    private Button _exportBtn = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained button through Controls.")]
    private Button _tableBtn = null!;
    /// <summary>
    /// Starts hidden and spans the client width minus Px(20), anchored so it stretches with the
    /// form.
    /// </summary>
    private Panel _separator = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained toolbar through Controls.")]
    private ToolStrip _toolbar = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained toolbar item through the ToolStrip.")]
    private ToolStripButton _optionsBtn = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained toolbar item through the ToolStrip.")]
    private ToolStripDropDownButton _targetsBtn = null!;
    private ToolStripMenuItem _targetsTargetsItem = null!;
    private ToolStripMenuItem _targetsLaunchItem = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained toolbar item through the ToolStrip.")]
    private ToolStripButton _themeBtn = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained toolbar item through the ToolStrip.")]
    private ToolStripDropDownButton _langBtn = null!;
    /// <summary>
    /// One item per AppLanguage value, labelled by LanguageSelfName and carrying the value in Tag.
    /// ApplyLanguageMenuState runs right after the items are added to _langBtn.
    /// </summary>
    private ToolStripMenuItem[] _langItems = null!;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "WinForms hierarchy owns and disposes the contained toolbar item through the ToolStrip.")]
    private ToolStripDropDownButton _helpBtn = null!;
    /// <summary>
    /// Help menu order is sample, welcome, a separator, then help, formats, double-click, licenses,
    /// privacy and about.
    /// </summary>
    private ToolStripMenuItem _sampleItem = null!;
    private ToolStripMenuItem _welcomeItem = null!;
    private ToolStripMenuItem _helpItem = null!;
    private ToolStripMenuItem _formatsItem = null!;
    private ToolStripMenuItem _dblClickItem = null!;
    private ToolStripMenuItem _licensesItem = null!;
    private ToolStripMenuItem _privacyItem = null!;
    private ToolStripMenuItem _aboutItem = null!;

    /// <summary>
    /// Placed at ClientSize.Height - Px(10) - Px(AdBannerHeightMin) and anchored to the bottom. It
    /// holds the label, the image hidden at start and the upgrade button; clicks on either the
    /// label or the image go to AdSlot_Click.
    /// </summary>
    private Panel _adBanner = null!;
    private Label _adLabel = null!;
    private PictureBox _adImage = null!;

    /// <summary>
    /// Must run before any listed field is read, since MemberNotNull promises them non-null
    /// afterwards. Window height is max(InitialHeight, min(max(InitialHeight, Px(640)), three
    /// quarters of the primary working-area height)). For example, with InitialHeight 600, Px(640)
    /// = 640 and a 1040-pixel working area: 1040*3/4 = 780, min(640, 780) = 640, max(600, 640) =
    /// 640. With no primary screen, the working height is used as the screen height. Top-level
    /// controls go into Controls in one AddRange at the end.
    /// </summary>
    [MemberNotNull(nameof(_folderLabel), nameof(_folderBox), nameof(_favoriteBtn), nameof(_browseBtn), nameof(_queryLabel), nameof(_queryBox), nameof(_recursiveChk), nameof(_exactMatchChk), nameof(_caseSensitiveChk), nameof(_regexChk), nameof(_regexHelpIcon), nameof(_optionsGroup), nameof(_targetGroup), nameof(_cellChk), nameof(_shapeChk), nameof(_conditionCard), nameof(_conditionHeader), nameof(_conditionTitle), nameof(_conditionSummary), nameof(_conditionBody), nameof(_optionsHeading), nameof(_targetHeading), nameof(_commentChk), nameof(_formulaChk), nameof(_auxPartChk), nameof(_hiddenChk), nameof(_targetDetailBtn), nameof(_searchBtn), nameof(_cancelBtn), nameof(_progressBar), nameof(_statusLabel), nameof(_resultTabs), nameof(_tableTab), nameof(_docTab), nameof(_textTab), nameof(_nameTab), nameof(_scanTab), nameof(_allTab), nameof(_grid), nameof(_docGrid), nameof(_textGrid), nameof(_nameGrid), nameof(_scanGrid), nameof(_allGrid), nameof(_clearBtn), nameof(_exportBtn), nameof(_tableBtn), nameof(_separator), nameof(_toolbar), nameof(_optionsBtn), nameof(_targetsBtn), nameof(_targetsTargetsItem), nameof(_targetsLaunchItem), nameof(_themeBtn), nameof(_langBtn), nameof(_langItems), nameof(_helpBtn), nameof(_sampleItem), nameof(_welcomeItem), nameof(_helpItem), nameof(_formatsItem), nameof(_dblClickItem), nameof(_licensesItem), nameof(_privacyItem), nameof(_aboutItem), nameof(_fullWidthChk), nameof(_unifyKanaChk), nameof(_adBanner), nameof(_adLabel), nameof(_adImage), nameof(_upgradeBtn))]
    private void InitializeComponent()
    {
        Text = L("AppTitle");
        MinimumSize = new Size(UiLayout.Px(MinWindowWidth), UiLayout.Px(MinWindowHeight));
        var workingHeight = Math.Max(InitialHeight, UiLayout.Px(640));
        var primary = Screen.PrimaryScreen;
        var screenHeight = primary == null ? workingHeight : primary.WorkingArea.Height;
        var initialHeightForMetrics = Math.Max(
            InitialHeight,
            Math.Min(workingHeight, screenHeight * 3 / 4));
        Size = new Size(InitialWidth, initialHeightForMetrics);
        StartPosition = FormStartPosition.CenterScreen;
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);
        KeyPreview = true;
        AutoScroll = true;

        _toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard), ImageScalingSize = new Size(UiLayout.Px(16), UiLayout.Px(16)), Padding = new Padding(4, 2, 4, 2) };
        _optionsBtn = new ToolStripButton(L("OptionsBtn")) { Image = ToolbarIcons.Gear(), DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        _targetsBtn = new ToolStripDropDownButton(L("SearchTargetsMenu")) { Image = ToolbarIcons.Folder(), DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        _targetsTargetsItem = new ToolStripMenuItem(L("TargetsTab"));
        _targetsLaunchItem = new ToolStripMenuItem(L("LaunchTab"));
        _targetsBtn.DropDownItems.AddRange([_targetsTargetsItem, _targetsLaunchItem]);
        _themeBtn = new ToolStripButton(L("ThemeMenu")) { Image = ToolbarIcons.Palette(), DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        _langBtn = new ToolStripDropDownButton(L("LanguageMenu")) { Image = ToolbarIcons.Globe(), DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        _langItems = Enum.GetValues<AppLanguage>().Select(lang => new ToolStripMenuItem(LanguageSelfName(lang)) { Tag = lang }).ToArray();
        _langBtn.DropDownItems.AddRange(_langItems);
        ApplyLanguageMenuState();
        _helpBtn = new ToolStripDropDownButton(L("HelpBtn")) { Image = ToolbarIcons.Help(), DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        _sampleItem = new ToolStripMenuItem(L("MenuTrySample"));
        _welcomeItem = new ToolStripMenuItem(L("WelcomeMenu"));
        _helpItem = new ToolStripMenuItem(L("HelpBtn"));
        _formatsItem = new ToolStripMenuItem(L("FormatsHelpBtn"));
        _dblClickItem = new ToolStripMenuItem(L("DblClickHelpTitle"));
        _licensesItem = new ToolStripMenuItem(L("LicensesMenu"));
        _privacyItem = new ToolStripMenuItem(L("LinkPrivacy"));
        _aboutItem = new ToolStripMenuItem(L("AboutMenu"));
        _helpBtn.DropDownItems.AddRange([_sampleItem, _welcomeItem, new ToolStripSeparator(), _helpItem, _formatsItem, _dblClickItem, _licensesItem, _privacyItem, _aboutItem]);
        // Drop-down items are text-only: they do not need
        // a blank icon/check margin before their labels.
        if (_helpBtn.DropDown is ToolStripDropDownMenu helpMenu) helpMenu.ShowImageMargin = false;
        if (_targetsBtn.DropDown is ToolStripDropDownMenu targetsMenu) targetsMenu.ShowImageMargin = false;
        _toolbar.Items.AddRange([_targetsBtn, _themeBtn, _langBtn, _optionsBtn, _helpBtn]);

        _folderLabel = new Label { Text = L("FolderLabel"), AutoSize = true, Top = UiLayout.Px(46), Left = UiLayout.FormMargin };
        _folderBox = new BorderedComboBox
        {
            Left = UiLayout.Px(130), Top = UiLayout.Px(40), Width = UiLayout.Px(600),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            DropDownStyle = ComboBoxStyle.DropDown,
            EnableFolderPathPaste = true,
            DrawMode = DrawMode.OwnerDrawFixed
        };
        _favoriteBtn = new Button
        {
            Left = UiLayout.Px(700), Top = UiLayout.Px(38), Width = UiLayout.Px(38), Height = UiLayout.ControlHeight, Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Text = string.Empty, TabStop = true
        };
        _browseBtn = new Button { Text = L("BrowseBtn"), Left = UiLayout.Px(740), Top = UiLayout.Px(38), Width = UiLayout.Px(UiLayout.SecondaryButtonWidth), Height = UiLayout.ControlHeight, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _queryLabel = new Label { Text = L("QueryLabel"), AutoSize = true, Top = UiLayout.Px(84), Left = UiLayout.Px(UiLayout.FormMargin) };
        _queryBox = new BorderedComboBox
        {
            Left = UiLayout.Px(130), Top = UiLayout.Px(78), Width = UiLayout.Px(MinWindowHeight),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            DropDownStyle = ComboBoxStyle.DropDown, MaxLength = Limits.SearchQueryMaxChars,
            DrawMode = DrawMode.OwnerDrawFixed
        };

        _optionsGroup = new Panel { Tag = "cardBody", Left = UiLayout.Px(UiLayout.CardPadding), Top = 0, Width = UiLayout.Px(560), Height = UiLayout.Px(84) };
        _optionsHeading = new Label { Text = L("GroupSearchOptions"), AutoSize = true, Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold) };
        _recursiveChk = new CheckBox { Text = L("RecursiveChk"), Top = UiLayout.Px(GroupRow1Top), AutoSize = true, Checked = _settings.Recursive };
        _exactMatchChk = new CheckBox { Text = L("ExactMatchChk"), Top = UiLayout.Px(GroupRow1Top), AutoSize = true, Checked = _settings.ExactMatch };
        _caseSensitiveChk = new CheckBox { Text = L("CaseSensitiveChk"), Top = UiLayout.Px(GroupRow1Top), AutoSize = true, Checked = _settings.CaseSensitive };
        _fullWidthChk = new CheckBox { Text = L("FullWidthChk"), Top = UiLayout.Px(GroupRow2Top), AutoSize = true, Checked = _settings.DistinguishWidth, Visible = UsesWideOptionsLayout(LocaleManager.Current) };
        _unifyKanaChk = new CheckBox { Text = L("UnifyKanaChk"), Top = UiLayout.Px(GroupRow2Top), AutoSize = true, Checked = _settings.UnifyKana, Visible = ShowsUnifyKana(LocaleManager.Current) };
        _regexChk = new CheckBox { Text = L("RegexChk"), Top = UiLayout.Px(GroupRow2Top), AutoSize = true, Checked = _settings.UseRegex };
        _regexHelpIcon = new InfoIcon();
        _regexHelpIcon.Click += RegexHelpIcon_Click;
        _optionsGroup.Controls.AddRange([_recursiveChk, _exactMatchChk, _caseSensitiveChk, _fullWidthChk, _unifyKanaChk, _regexChk, _regexHelpIcon]);

        _targetGroup = new Panel { Tag = "cardBody", Left = UiLayout.Px(404), Top = 0, Width = UiLayout.Px(300), Height = UiLayout.Px(84) };
        _targetHeading = new Label { Text = L("GroupSearchTarget"), AutoSize = true, Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold) };
        _cellChk = new CheckBox { Text = L("TargetCell"), Top = UiLayout.Px(GroupRow1Top), AutoSize = true, Checked = _settings.SearchCells };
        _shapeChk = new CheckBox { Text = L("TargetShape"), Top = UiLayout.Px(GroupRow1Top), AutoSize = true, Checked = _settings.SearchShapes };
        _commentChk = new CheckBox { Text = L("TargetComment"), Top = UiLayout.Px(GroupRow1Top), AutoSize = true, Checked = _settings.SearchComments };
        _formulaChk = new CheckBox { Text = L("TargetFormula"), Top = UiLayout.Px(GroupRow1Top), AutoSize = true, Checked = _settings.SearchFormulas };
        _auxPartChk = new CheckBox { Text = L("TargetAux"), Top = UiLayout.Px(GroupRow2Top), AutoSize = true, Checked = _settings.SearchAuxParts };
        _hiddenChk = new CheckBox { Text = L("TargetHidden"), Top = UiLayout.Px(GroupRow2Top), AutoSize = true, Checked = _settings.SearchHidden };
        _targetDetailBtn = new Button { Text = L("TargetDetailBtn"), Top = UiLayout.Px(GroupRow2Top), Height = UiLayout.ControlHeight };
        UiLayout.FitButton(_targetDetailBtn, Font, UiLayout.CompactButtonWidth);
        _targetDetailBtn.Click += (_, _) => OpenSearchContents();
        _targetGroup.Controls.AddRange([_cellChk, _shapeChk, _commentChk, _formulaChk, _auxPartChk, _hiddenChk, _targetDetailBtn]);

        _conditionCard = new CardPanel { Left = UiLayout.FormMargin, Top = OcrProgressMinWidthLogical, Width = UiLayout.Px(800), Height = OcrProgressMinWidthLogical, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        _conditionHeader = new Panel { Tag = "cardHeader", Cursor = Cursors.Hand };
        _conditionTitle = new Label { Text = L("SearchConditionsHeader"), AutoSize = true, Cursor = Cursors.Hand, Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold) };
        _conditionSummary = new Label { AutoSize = false, AutoEllipsis = true, Cursor = Cursors.Hand, Height = UiLayout.Px(20), TextAlign = ContentAlignment.MiddleLeft, Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeNote) };
        _conditionHeader.Controls.AddRange([_conditionTitle, _conditionSummary, _optionsHeading, _targetHeading]);
        _optionsHeading.Cursor = Cursors.Hand;
        _targetHeading.Cursor = Cursors.Hand;
        _conditionHeader.Paint += ConditionHeader_Paint;
        void ToggleConditions(object? _, EventArgs _e) => SetConditionsExpanded(!_conditionsExpanded);
        _conditionHeader.Click += ToggleConditions;
        _conditionTitle.Click += ToggleConditions;
        _conditionSummary.Click += ToggleConditions;
        _optionsHeading.Click += ToggleConditions;
        _targetHeading.Click += ToggleConditions;
        _conditionBody = new Panel { Tag = "cardBody" };
        _conditionBody.Paint += ConditionBody_Paint;
        _conditionBody.Controls.AddRange([_optionsGroup, _targetGroup]);
        _conditionCard.Controls.AddRange([_conditionHeader, _conditionBody]);
        UpdateConditionSummary();

        _targetTip.SetToolTip(_cellChk, L("TipSearchCell"));
        _targetTip.SetToolTip(_shapeChk, L(Sylavo.Core.AppFeatures.OcrEnabled ? "TipSearchShape_Ocr" : "TipSearchShape"));
        _targetTip.SetToolTip(_commentChk, L("TipSearchComment"));
        _targetTip.SetToolTip(_formulaChk, L("TipSearchFormula"));
        _targetTip.SetToolTip(_auxPartChk, L("TipSearchAux"));
        _targetTip.SetToolTip(_hiddenChk, L("TipSearchHidden"));
        _targetTip.SetToolTip(_targetDetailBtn, L("TipTargetDetail"));

        _searchBtn = new Button { Text = L("SearchBtn"), Left = UiLayout.Px(600), Top = UiLayout.Px(38), Width = UiLayout.Px(UiLayout.ButtonMinWidth), Height = UiLayout.ControlHeight, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _cancelBtn = new Button { Text = L("CancelBtn"), Left = UiLayout.Px(600), Top = UiLayout.Px(78), Width = UiLayout.Px(UiLayout.ButtonMinWidth), Height = UiLayout.ControlHeight, Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _clearBtn = new Button { Text = L("ClearBtn"), Left = UiLayout.Px(UiLayout.FormMargin), Top = 0, Width = UiLayout.Px(UiLayout.ButtonMinWidth), Height = UiLayout.Px(ActionRowHeight), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _exportBtn = new Button { Text = L("ExportBtn"), Left = UiLayout.Px(UiLayout.FormMargin), Top = 0, Width = UiLayout.Px(UiLayout.ButtonMinWidth), Height = UiLayout.Px(ActionRowHeight), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _tableBtn = new Button { Text = L("ShowRowsBtn"), Left = UiLayout.Px(156), Top = 0, Width = UiLayout.Px(UiLayout.ButtonMinWidth), Height = UiLayout.Px(ActionRowHeight), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };

        _separator = new Panel { Left = UiLayout.Px(10), Top = UiLayout.Px(240), Width = ClientSize.Width - UiLayout.Px(20), Height = UiLayout.Px(2), Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        _progressBar = new TextProgressBar { Left = UiLayout.Px(UiLayout.FormMargin), Top = 0, Height = UiLayout.ControlHeight, Anchor = AnchorStyles.Top | AnchorStyles.Left, MinWidthPx = UiLayout.Px(216) };
        _progressBar.ProgressText = L("ProgressIdle");
        _progressBar.SizeChanged += (_, _) => PositionProgressBar();
        _statusLabel = new Label { Text = L("StatusGuide"), Left = UiLayout.Px(UiLayout.FormMargin), Top = 0, AutoSize = false, AutoEllipsis = true };
        PositionProgressBar();

        _resultTabs = new ResultTabControl { Left = UiLayout.Px(10), Top = UiLayout.Px(288), Width = ClientSize.Width - UiLayout.Px(20), Height = ClientSize.Height - UiLayout.Px(288) - UiLayout.Px(10), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, DrawMode = TabDrawMode.OwnerDrawFixed, Padding = new Point(UiLayout.Px(HintMargin), UiLayout.Px(3)), SizeMode = TabSizeMode.Fixed };
        _tableTab = new TabPage(L("TabTable"));
        _docTab = new TabPage(L("TabDocument"));
        _textTab = new TabPage(L("TabText"));
        _nameTab = new TabPage(L("TabName"));
        _scanTab = new TabPage(L("ScanTab"));
        _allTab = new TabPage(L("TabAll"));
        BuildImageTab();
        _resultTabs.TabPages.AddRange([_allTab, _tableTab, _docTab, _textTab, _imageTab, _nameTab, _scanTab]);

        _grid = new ResultGrid
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = true,
            RowHeadersWidth = UiLayout.Px(45),
            RowHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Padding = ScaledPadding(0, 0, 4, 0)
            },
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            BackgroundColor = SystemColors.Window,
            VirtualMode = true,
            AllowUserToOrderColumns = false
        };
        AddColumns(_grid, TableColumns);
        foreach (DataGridViewColumn column in _grid.Columns)
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
        ApplyColumnOrder(_grid, SavedColumnOrder("table"));
        ApplyColumnVisibility(_grid, SavedHiddenColumns("table"));
        FitColumnWidthToSortButton(_grid);
        _tableTab.Controls.Add(_grid);
        _textGrid = new ResultGrid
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
            AllowUserToOrderColumns = false
        };
        AddColumns(_textGrid, TextColumns);
        foreach (DataGridViewColumn column in _textGrid.Columns)
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        ApplyColumnOrder(_textGrid, SavedColumnOrder("text"));
        ApplyColumnVisibility(_textGrid, SavedHiddenColumns("text"));
        FitColumnWidthToSortButton(_textGrid);
        _textTab.Controls.Add(_textGrid);
        _docGrid = new ResultGrid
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
            AllowUserToOrderColumns = false
        };
        AddColumns(_docGrid, DocColumns);
        foreach (DataGridViewColumn column in _docGrid.Columns)
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        ApplyColumnOrder(_docGrid, SavedColumnOrder("doc"));
        ApplyColumnVisibility(_docGrid, SavedHiddenColumns("doc"));
        FitColumnWidthToSortButton(_docGrid);
        _docTab.Controls.Add(_docGrid);
        _nameGrid = new ResultGrid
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
            AllowUserToOrderColumns = false
        };
        AddColumns(_nameGrid, NameColumns);
        foreach (DataGridViewColumn column in _nameGrid.Columns)
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        ApplyColumnOrder(_nameGrid, SavedColumnOrder("name"));
        ApplyColumnVisibility(_nameGrid, SavedHiddenColumns("name"));
        FitColumnWidthToSortButton(_nameGrid);
        _nameTab.Controls.Add(_nameGrid);
        _scanGrid = new ResultGrid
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
            AllowUserToOrderColumns = false
        };
        AddColumns(_scanGrid, ScanColumns);
        foreach (DataGridViewColumn column in _scanGrid.Columns)
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        ApplyColumnOrder(_scanGrid, SavedColumnOrder("scan"));
        ApplyColumnVisibility(_scanGrid, SavedHiddenColumns("scan"));
        FitColumnWidthToSortButton(_scanGrid);
        _scanTab.Controls.Add(_scanGrid);
        _allGrid = new ResultGrid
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
            AllowUserToOrderColumns = false
        };
        AddColumns(_allGrid, AllColumns);
        foreach (DataGridViewColumn column in _allGrid.Columns)
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        ApplyColumnOrder(_allGrid, SavedColumnOrder("all"));
        ApplyColumnVisibility(_allGrid, SavedHiddenColumns("all"));
        FitColumnWidthToSortButton(_allGrid);
        _allTab.Controls.Add(_allGrid);
        foreach (var grid in new[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
            grid.ColumnHeadersHeight = UiLayout.Px(HeaderRowH);
        foreach (ResultGrid grid in new[] { _grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _scanGrid, _allGrid })
            grid.CopyRequested += (s, _) => CopySelectedRowsAsTsv((DataGridView)s!);
        _adBanner = new Panel
        {
            Left = UiLayout.Px(10),
            Top = ClientSize.Height - UiLayout.Px(10) - UiLayout.Px(AdBannerHeightMin),
            Width = ClientSize.Width - UiLayout.Px(20),
            Height = UiLayout.Px(AdBannerHeightMin),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Padding = ScaledPadding(10, 6, 10, 6)
        };
        _adLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = false,
            Padding = ScaledPadding(12, 0, 0, 0),
            Text = L("AdUpsellText")
        };

        _upgradeBtn = new Button
        {
            Dock = DockStyle.Left,
            Width = UiLayout.Px(190),
            Text = L("UpgradeBtn")
        };

        _adImage = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Width = UiLayout.Px(AdImageSize),
            Visible = false
        };
        _adImage.Click += AdSlot_Click;
        _adLabel.Click += AdSlot_Click;
        _adBanner.Controls.Add(_adLabel);
        _adBanner.Controls.Add(_adImage);
        _adBanner.Controls.Add(_upgradeBtn);

        Controls.AddRange([_toolbar, _folderLabel, _folderBox, _favoriteBtn, _browseBtn, _queryLabel, _queryBox, _conditionCard, _searchBtn, _cancelBtn, _separator, _clearBtn, _exportBtn, _tableBtn, _progressBar, _statusLabel, _resultTabs, _adBanner]);
    }
}
