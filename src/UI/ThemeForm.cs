/*
 * Shows a dialog that lists every theme from ThemeManager as a radio button beside a mock main
 * window painted in the current theme. Themes that EditionService does not allow get AutoCheck
 * off, and clicking one only runs the Pro upsell. Checking an allowed theme saves its key to the
 * settings, makes it the current theme, repaints this dialog and the mock, and then calls the
 * caller's callback. InitializeComponent has to build the controls before SelectCurrent and
 * UpdatePreview use them.
 */
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Theme picker. Choosing a theme applies it at once and remembers it
/// in the settings.
///
/// A plain list of radio buttons sits beside a live preview panel that
/// shows a mock of the main window in the selected theme.
/// </summary>
public class ThemeForm : Form
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Called after each accepted theme change, once this dialog and its preview already show the
    /// new theme.
    /// </summary>
    private readonly Action _onThemeChanged;
    private readonly List<RadioButton> _radios = new();
    /// <summary>
    /// True only while SelectCurrent sets Checked in code, so that setting the starting selection
    /// neither writes settings nor fires the callback.
    /// </summary>
    private bool _suppress;

    private Label _listHeading = null!;
    private Label _previewHeading = null!;
    private CardPanel _previewCard = null!;
    private Label _noteLabel = null!;
    private Button _closeBtn = null!;

    // Mini main-window mock.
    private Panel _pvWindow = null!;
    private Label _pvMenu = null!;
    private Label _pvText = null!;
    private Panel _pvInput = null!;
    private Label _pvInputText = null!;
    private Panel _pvButton = null!;
    private Label _pvButtonText = null!;
    private Panel _pvCard = null!;
    private Label _pvCardTitle = null!;
    private Label _pvHeader = null!;
    private Label _pvRow1 = null!;
    private Label _pvRow2 = null!;
    private Label _pvRowSel = null!;

    // DPI-scaled mini-window metrics (see UiLayout).
    private static int PreviewContentLeft => UiLayout.Px(12);
    private static int PreviewRowHeight => UiLayout.Px(22);
    private static int PreviewWindowWidth => UiLayout.Px(264);
    private static int PreviewWindowHeight => UiLayout.Px(228);

    public ThemeForm(AppSettings settings, Action onThemeChanged)
    {
        _settings = settings;
        _onThemeChanged = onThemeChanged;

        // Must come first, because SelectCurrent, the GrayText loop and UpdatePreview all use the
        // radios and preview controls it creates.
        InitializeComponent();
        SelectCurrent();

        // Repaint on top of whatever theme the caller left applied, so the
        // dialog itself matches the theme it is asking about.
        ThemeManager.Apply(this);

        // Locked (Pro-only) rows stay focusable but are painted in GrayText
        // to read as inert.
        foreach (var radio in _radios)
        {
            // AutoCheck false is the marker InitializeComponent sets for themes that
            // EditionService does not allow.
            if (!radio.AutoCheck)
                radio.ForeColor = SystemColors.GrayText;
        }
        UpdatePreview();
    }

    private static string L(string key) => LocaleManager.Get(key);

    [System.Diagnostics.CodeAnalysis.MemberNotNull(
        nameof(_listHeading), nameof(_previewHeading), nameof(_previewCard),
        nameof(_noteLabel), nameof(_closeBtn), nameof(_pvWindow), nameof(_pvMenu),
        nameof(_pvText), nameof(_pvInput), nameof(_pvInputText), nameof(_pvButton),
        nameof(_pvButtonText), nameof(_pvCard), nameof(_pvCardTitle), nameof(_pvHeader),
        nameof(_pvRow1), nameof(_pvRow2), nameof(_pvRowSel))]
    private void InitializeComponent()
    {
        Text = L("ThemeTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        UiLayout.ApplySubWindowStyle(this);
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
        var headingFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold);
        var noteFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeNote, FontStyle.Regular);

        // ---- Selection list ----
        int top = UiLayout.FormMargin;
        int bodyTop = top + UiLayout.CardHeadingHeight;

        _listHeading = new Label
        {
            Text = L("ThemeMenu"),
            Font = headingFont,
            AutoSize = true,
            Left = UiLayout.FormMargin,
            Top = top
        };

        var radiosTab = new List<RadioButton>();
        int y = bodyTop;
        foreach (ColorTheme theme in ThemeManager.All)
        {
            bool allowed = EditionService.IsThemeAllowed(theme.Key);
            var radio = new RadioButton
            {
                Text = L("Theme" + theme.Key) + (allowed ? "" : "  🔒"),
                Tag = theme.Key,
                Left = UiLayout.FormMargin,
                Top = y,
                AutoSize = true,
                MinimumSize = new Size(0, UiLayout.CheckRowHeight),
                // Locked themes stay focusable, but activation goes through
                // the upsell.
                AutoCheck = allowed
            };
            radio.CheckedChanged += Radio_CheckedChanged;
            if (!allowed)
            {
                radio.Click += (_, _) => EditionService.RequirePro(this, L("ThemeMenu"));
            }

            _radios.Add(radio);
            radiosTab.Add(radio);
            y += UiLayout.CheckRowHeight;
        }

        int listColumnW = (radiosTab.Count == 0
                ? 0
                : radiosTab.Max(c => TextRenderer.MeasureText(c.Text, Font).Width))
            + UiLayout.Px(24) // radio circle + gap
            + UiLayout.Px(8);
        int leftEnd = UiLayout.FormMargin + listColumnW + UiLayout.FormMargin;

        // ---- Preview ----
        _previewHeading = new Label
        {
            Text = L("ThemePreview"),
            Font = headingFont,
            AutoSize = true,
            Left = leftEnd,
            Top = top
        };

        int cardWidth = PreviewWindowWidth + UiLayout.CardPadding * 2;

        // The mock window: title bar, an input with a search button, a
        // card, and a grid (header + three rows, one highlighted). Rounded
        // corners are painted on the input, button and card.
        _previewCard = new CardPanel { Left = leftEnd, Top = bodyTop, Width = cardWidth };
        _pvWindow = new Panel { Left = UiLayout.CardPadding, Top = UiLayout.CardPadding, Width = PreviewWindowWidth, Height = PreviewWindowHeight, BorderStyle = BorderStyle.FixedSingle };
        int pad = PreviewContentLeft;
        int winContentW = PreviewWindowWidth - pad * 2 - 2;

        _pvMenu = new Label { Left = 0, Top = 0, Width = PreviewWindowWidth - 2, Height = UiLayout.Px(24), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(UiLayout.Px(8), 0, 0, 0), Text = L("ThemeMenu") };
        int inputsTop = _pvMenu.Bottom + UiLayout.Px(8);

        int btnWidth = UiLayout.CompactButtonWidth;
        _pvButton = new Panel { Left = pad + winContentW - btnWidth, Top = inputsTop, Width = btnWidth, Height = UiLayout.ControlHeight };
        int focusInset = UiLayout.ControlCornerRadius + 1;
        _pvButtonText = new Label { Left = focusInset, Top = focusInset, Width = btnWidth - focusInset * 2, Height = UiLayout.ControlHeight - focusInset * 2, TextAlign = ContentAlignment.MiddleCenter, Text = L("SearchBtn") };
        _pvButton.Controls.Add(_pvButtonText);
        _pvButton.Paint += (_, e) => UiLayout.PaintRoundedCorners(_pvButton, e.Graphics, ThemeManager.Current.Accent, 1);
        _pvInput = new Panel { Left = pad, Top = inputsTop, Width = _pvButton.Left - UiLayout.ControlGap - pad, Height = UiLayout.ControlHeight };
        _pvInputText = new Label { Left = focusInset, Top = focusInset, Width = _pvInput.Width - focusInset * 2, Height = UiLayout.ControlHeight - focusInset * 2, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(UiLayout.Px(8) - focusInset, 0, 0, 0), Text = L("QueryLabel") };
        _pvInput.Controls.Add(_pvInputText);
        _pvInput.Paint += (_, e) => UiLayout.PaintRoundedCorners(_pvInput, e.Graphics, BorderedComboBox.InputBorderColor, 1);

        // Card with a title and a line of sample text.
        int cardTop = inputsTop + UiLayout.ControlHeight + UiLayout.Px(8);
        int matchesHeaderH = UiLayout.Px(20);
        int matchesRowH = UiLayout.Px(20);
        int cardH = matchesHeaderH + matchesRowH + UiLayout.Px(12);
        _pvCard = new Panel { Left = pad, Top = cardTop, Width = winContentW, Height = cardH };
        _pvCardTitle = new Label { Left = UiLayout.Px(8), Top = UiLayout.Px(4), AutoSize = true, Text = L("GroupSearchOptions"), Font = headingFont };
        _pvText = new Label { Left = UiLayout.Px(8), Top = UiLayout.Px(24), Width = winContentW - UiLayout.Px(16), Height = matchesRowH, Text = L("ThemeSample"), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _pvCard.Controls.AddRange(new Control[] { _pvCardTitle, _pvText });
        _pvCard.Paint += (_, e) => UiLayout.PaintRoundedCorners(_pvCard, e.Graphics, ThemeManager.Current.Border, 1);

        int gridTop = cardTop + cardH + UiLayout.Px(8);
        int rowH = PreviewRowHeight;
        var padding = new Padding(UiLayout.Px(6), 0, 0, 0);
        _pvHeader = new Label { Left = pad, Top = gridTop, Width = winContentW, Height = rowH, TextAlign = ContentAlignment.MiddleLeft, Padding = padding, Text = L("ColFileName") };
        _pvRow1 = new Label { Left = pad, Top = gridTop + rowH, Width = winContentW, Height = rowH, TextAlign = ContentAlignment.MiddleLeft, Padding = padding, Text = "Book1.xlsx" };
        _pvRowSel = new Label { Left = pad, Top = gridTop + rowH * 2, Width = winContentW, Height = rowH, TextAlign = ContentAlignment.MiddleLeft, Padding = padding, Text = "Book2.xlsx" };
        _pvRow2 = new Label { Left = pad, Top = gridTop + rowH * 3, Width = winContentW, Height = rowH, TextAlign = ContentAlignment.MiddleLeft, Padding = padding, Text = "Book3.xlsx" };
        _pvWindow.Controls.AddRange(new Control[] { _pvMenu, _pvInput, _pvButton, _pvCard, _pvHeader, _pvRow1, _pvRowSel, _pvRow2 });
        _previewCard.Controls.Add(_pvWindow);
        UiLayout.AutoSizeToContent(_previewCard);

        _noteLabel = new Label
        {
            Left = leftEnd,
            Top = _previewCard.Bottom + UiLayout.ControlGap,
            Width = cardWidth,
            Text = L("ThemeApplyNote"),
            AutoSize = false,
            Font = noteFont
        };
        _noteLabel.Height = TextRenderer.MeasureText(
            _noteLabel.Text, noteFont, new Size(cardWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + 2;

        int contentBottom = Math.Max(y, _noteLabel.Bottom);
        ClientSize = new Size(leftEnd + cardWidth + UiLayout.FormMargin,
            contentBottom + UiLayout.FormMargin + UiLayout.FooterHeight);

        // ---- Footer ----
        var footer = new Panel { Dock = DockStyle.Bottom, Height = UiLayout.FooterHeight };
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(ThemeManager.Current.Border);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };

        _closeBtn = new Button
        {
            Text = L("OptClose"),
            Width = UiLayout.ButtonMinWidth,
            Height = UiLayout.ControlHeight,
            Top = UiLayout.FormMargin,
            DialogResult = DialogResult.Cancel
        };
        _closeBtn.Left = ClientSize.Width - UiLayout.FormMargin - _closeBtn.Width;
        footer.Resize += (_, _) => _closeBtn.Left = footer.Width - UiLayout.FormMargin - _closeBtn.Width;
        footer.Controls.Add(_closeBtn);

        AcceptButton = _closeBtn;
        CancelButton = _closeBtn;

        Controls.Add(_listHeading);
        Controls.AddRange(radiosTab.ToArray());
        Controls.AddRange(new Control[] { _previewHeading, _previewCard, _noteLabel, footer });
    }

    /// <summary>
    /// Checks the radio whose Tag equals the current theme key; if no key matches, every radio
    /// stays unchecked.
    /// </summary>
    private void SelectCurrent()
    {
        _suppress = true;
        foreach (var radio in _radios)
            radio.Checked = (string)radio.Tag! == ThemeManager.Current.Key;
        _suppress = false;
    }

    private void Radio_CheckedChanged(object? sender, EventArgs e)
    {
        // Unchecking the previous radio raises this event too, and returning on !Checked lets only
        // the newly checked radio act, once per switch.
        if (_suppress || sender is not RadioButton radio || !radio.Checked) return;
        // Mono's RadioButton checks itself on a click even with AutoCheck off: a locked row is
        // cleared again, and only its upsell runs.
        if (!radio.AutoCheck) { radio.Checked = false; return; }
        string key = (string)radio.Tag!;

        // The theme is saved and made current before it is applied here, so the callback runs
        // after the dialog and preview already show it.
        _settings.Update(s => s.ThemeKey = key);
        ThemeManager.SetTheme(key);
        ThemeManager.Apply(this);
        UpdatePreview();
        _onThemeChanged();
    }

    /// <summary>
    /// Repaint the mock window in the currently applied theme.
    /// </summary>
    private void UpdatePreview()
    {
        var theme = ThemeManager.Current;
        _pvWindow.BackColor = theme.Window;
        _pvMenu.BackColor = theme.Header;
        _pvMenu.ForeColor = theme.HeaderText;
        _pvCard.BackColor = theme.Surface;
        _pvCardTitle.BackColor = theme.Surface;
        _pvCardTitle.ForeColor = theme.Text;
        _pvText.BackColor = theme.Surface;
        _pvText.ForeColor = theme.Text;
        // Invalidate makes the Paint handlers of the card, input and button redraw their rounded
        // corners over the new back colors.
        _pvCard.Invalidate();
        _pvInput.BackColor = theme.Surface;
        _pvInputText.BackColor = theme.Surface;
        _pvInputText.ForeColor = theme.Text;
        _pvInput.Invalidate();
        _pvButton.BackColor = theme.Accent;
        _pvButtonText.BackColor = theme.Accent;
        _pvButtonText.ForeColor = theme.AccentText;
        _pvButton.Invalidate();
        _pvHeader.BackColor = theme.Header;
        _pvHeader.ForeColor = theme.HeaderText;
        _pvRow1.BackColor = theme.Surface;
        _pvRow1.ForeColor = theme.Text;
        // The bottom row, Book3, is drawn with the alternate-row color, while the Book2 row above
        // it shows the accent selection.
        _pvRow2.BackColor = theme.AltRow;
        _pvRow2.ForeColor = theme.Text;
        _pvRowSel.BackColor = theme.Accent;
        _pvRowSel.ForeColor = theme.AccentText;
    }
}
