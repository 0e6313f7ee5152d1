/*
 * A settings sub-window built in one of two modes, chosen at construction: ON/OFF switches for
 * each search engine's extensions, or the program used to open each kind of file. The constructor
 * copies the disabled keys into a set, and InitializeComponent builds the chosen section into a
 * scrolling panel, sizes the window from the returned bottom edge and the computed content width,
 * and adds a footer with a help link and a close button. In the targets mode each checkbox edit
 * updates the set and the group's tristate box, then writes the whole set back through Save; the
 * _suppress flag keeps bulk changes from saving once per box. In the launch mode each row
 * registers a Refresh closure that rebuilds its combo from LaunchService, so a reset can redraw
 * every row. When the form loads, its height is fitted to the actual content and capped at 85% of
 * the screen's working area.
 */
using System.Diagnostics.CodeAnalysis;
using Core = Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Sub-window that switches which file types each search engine checks — ON/OFF per
/// engine and per extension — or which program opens each kind of file. Cards in a row
/// are stretched to the same height. Settings are saved immediately against
/// Core.SearchTargets/SearchTargets.Disabled.
/// </summary>
public class SearchTargetsForm : Form {
  /// <summary>
  /// Hides the base DeviceDpi with the value from DpiCompat; the Load handler uses it to scale the
  /// 320-pixel minimum height, e.g. 480 at 144 DPI.
  /// </summary>
  private new int DeviceDpi => DpiCompat.DeviceDpi(this);

  private readonly Core.AppSettings _settings;
  private readonly HashSet<string> _disabled;   // keys of Core.SearchTargets.Key(group, ext)
  /// <summary>
  /// One entry per target card: its group checkbox and its extension checkboxes. SetAll and the
  /// reset handler walk these; the list is filled only in the targets mode.
  /// </summary>
  private readonly List<(CheckBox GroupChk, List<CheckBox> Exts)> _rows = new();
  private readonly ToolTip _ruleTip = new();
  // Full path of the selected launch app, shown when hovering over its combo.
  private readonly ToolTip _launchPathTip = new();
  /// <summary>
  /// One Refresh closure per launch row, run after the launch programs are reset so every combo
  /// shows the new settings.
  /// </summary>
  private readonly List<Action> _launchRefreshers = new();
  /// <summary>
  /// Set during bulk changes so the per-checkbox CheckedChanged handler neither edits _disabled nor
  /// saves for each box; the bulk code then updates the group state and saves once.
  /// </summary>
  private bool _suppress;
  private Button _closeBtn = null!;
  /// <summary>
  /// Stays null unless a "text" group card was built.
  /// </summary>
  private Button? _customBtn;
  private LinkLabel _helpPageBtn = null!;
  /// <summary>
  /// Set by whichever Build method runs, before InitializeComponent reads it for the first
  /// ClientSize.
  /// </summary>
  private int _contentWidth;
  // Which section this sub-window shows: the extensions to check, or the launch programs.
  private readonly Section _section;

  public enum Section {
    Targets,
    Launch
  }

  public SearchTargetsForm(Core.AppSettings settings, Section section) {
    _settings = settings;
    _section = section;
    // Keys are compared ignoring case, so a stored key that differs only in letter case from
    // Core.SearchTargets.Key still unchecks its box.
    _disabled = new HashSet<string>(settings.DisabledSearchTargets,
      StringComparer.OrdinalIgnoreCase);
    InitializeComponent();
  }

  private static string L(string key) => Core.LocaleManager.Get(key);

  /// Custom button text — "Custom checked extensions" plus the count ("(2)") when more than 0.
  /// The number next to the button is the count already checked.
  private string CustomBtnText() {
    // While the feature is locked the text gets a lock prefix and no count.
    if (!EditionService.IsFeatureUnlocked) {
      return "🔒" + L("CustomExtBtn");
    }

    int count = _settings.CustomTextExtensions.Count;
    return count <= 0 ? L("CustomExtBtn") : $"{L("CustomExtBtn")} ({count})";
  }

  /// <summary>
  /// The attribute lets the constructor's call satisfy nullable analysis for the two fields
  /// assigned in this method.
  /// </summary>
  [MemberNotNull(nameof(_closeBtn), nameof(_helpPageBtn))]
  private void InitializeComponent() {
    FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
    UiLayout.ApplySubWindowStyle(this);
    Font = UiFont.Get(Core.LocaleManager.UiFontFamily, UiFont.SizeStandard);
    Text = _section == Section.Launch ? L("LaunchTab") : L("TargetsTab");
    int margin = UiLayout.FormMargin;

    var page = new Panel { AutoScroll = true, Dock = DockStyle.Fill, Font = Font };
    int bottom = _section == Section.Launch ? BuildLaunchTab(page) : BuildTargetsTab(page);

    ClientSize = new Size(_contentWidth, bottom + margin + UiLayout.FooterHeight);

    var footer = new Panel { Dock = DockStyle.Bottom, Height = UiLayout.FooterHeight, Width = ClientSize.Width };
    footer.Paint += (_, e) => { using var pen = new Pen(Core.ThemeManager.Current.Border); e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
    _closeBtn = new Button { Height = UiLayout.ControlHeight, Text = L("OptClose"), DialogResult = DialogResult.OK };
    UiLayout.FitButton(_closeBtn, Font, UiLayout.ButtonMinWidth, 24);
    _closeBtn.Top = (UiLayout.FooterHeight - _closeBtn.Height) / 2;
    _closeBtn.Left = footer.Width - margin - _closeBtn.Width;
    _closeBtn.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
    AcceptButton = _closeBtn;
    CancelButton = _closeBtn;
    bool isLaunch = _section == Section.Launch;
    // Help link in the bottom-left: the double-click reference for the launch section,
    // the document format reference otherwise.
    _helpPageBtn = new LinkLabel {
      Left = margin, AutoSize = true,
      Text = isLaunch ? L("DblClickHelpTitle") : L("FormatsHelpBtn"),
      Anchor = AnchorStyles.Left | AnchorStyles.Bottom
    };
    _helpPageBtn.Top = (UiLayout.FooterHeight - _helpPageBtn.PreferredHeight) / 2;
    _helpPageBtn.LinkClicked += (_, _) => {
      using Form help = isLaunch ? new SearchContentsForm(_settings, true) : new FormatsHelpForm();
      help.ShowDialog(this);
    };
    footer.Controls.Add(_helpPageBtn);
    footer.Controls.Add(_closeBtn);

    Controls.Add(page);
    Controls.Add(footer);

    Load += (_, _) => {
      var wa = Screen.FromControl(this).WorkingArea;
      int pageBottom = page.Controls.Cast<Control>().Max(c => c.Bottom) + margin;
      int pageRight = page.Controls.Cast<Control>().Max(c => c.Right) + margin;
      int chrome = Height - ClientSize.Height;
      int wanted = pageBottom + footer.Height;
      int maxClient = (int)(wa.Height * 0.85) - chrome;
      ClientSize = new Size(Math.Max(ClientSize.Width, pageRight), Math.Min(wanted, maxClient));
      _closeBtn.Left = footer.ClientSize.Width - margin - _closeBtn.Width;
      MinimumSize = new Size(Width, Math.Min(Height, (int)(320 * DeviceDpi / 96.0)));
    };
    Core.ThemeManager.Apply(this);
    if (_customBtn is not null && !EditionService.IsFeatureUnlocked) {
      _customBtn.ForeColor = SystemColors.GrayText;
    }
  }

  /// The ON/OFF screen for each check target. Each group gets a card sized to its content,
  /// and all cards in the row are stretched to the same height. Returns the bottom edge.
  private int BuildTargetsTab(Control parent) {
    int margin = UiLayout.FormMargin;
    var all = Core.SearchTargets.Groups;
    Core.SearchTargets.Group G(string id) => all.First(g => g.Id == id);
    // Cards appear in a fixed order (table, doc, text), with image last only when a group with
    // that id exists.
    var groups = all.Any(g => g.Id == "image")
      ? new[] { G("table"), G("doc"), G("text"), G("image") }
      : new[] { G("table"), G("doc"), G("text") };
    // Card width per group
    int[] widths = groups.Select(TargetCardWidth).ToArray();
    // Example: card widths 200, 220 and 240 with a CardGap of 10 and a margin of 12 give 660 + 20
    // + 24 = 704.
    _contentWidth = widths.Sum() + UiLayout.CardGap * (groups.Length - 1) + margin * 2;

    var hint = new Label {
      Left = margin, Top = margin, AutoSize = true,
      MaximumSize = new Size(_contentWidth - margin * 2, 0),
      Text = L("TargetsHint")
    };
    parent.Controls.Add(hint);

    // The action buttons sit under the hint's wrapped height, measured at the same maximum width
    // the label uses.
    int actionTop = margin + hint.GetPreferredSize(new Size(_contentWidth - margin * 2, 0)).Height + UiLayout.ControlGap;
    var selectAll = new Button { Top = actionTop, Height = UiLayout.ControlHeight, Text = L("TargetsSelectAll") };
    var clearAll = new Button { Top = actionTop, Height = UiLayout.ControlHeight, Text = L("TargetsClearAll") };
    var resetBtn = new Button { Top = actionTop, Height = UiLayout.ControlHeight, Text = L("TargetsResetDefaults") };
    selectAll.Click += (_, _) => SetAll(true);
    clearAll.Click += (_, _) => SetAll(false);
    resetBtn.Click += ResetToDefaultsBtn_Click;
    parent.Controls.AddRange([selectAll, clearAll, resetBtn]);
    UiLayout.FitButton(selectAll, Font, UiLayout.ButtonMinWidth, 24);
    UiLayout.FitButton(clearAll, Font, UiLayout.ButtonMinWidth, 24);
    UiLayout.FitButton(resetBtn, Font, UiLayout.ButtonMinWidth, 24);
    UiLayout.FlowFrom(margin, UiLayout.ControlGap, selectAll, clearAll, resetBtn);

    // Cards are placed left to right below the action row, each x advanced by the card's width
    // plus CardGap.
    int cardsTop = actionTop + UiLayout.ControlHeight + UiLayout.CardGap;
    var cards = new List<CardPanel>();
    int x = margin;
    for (int gi = 0; gi < groups.Length; gi++) {
      cards.Add(BuildTargetCard(parent, groups[gi], x, cardsTop, widths[gi]));
      x += widths[gi] + UiLayout.CardGap;
    }

    // Card heights differ with the number of extensions, so stretch them
    // all to the tallest card.
    int bottom = cards.Max(c => c.Bottom);
    foreach (var c in cards) {
      c.Height = bottom - c.Top;
    }

    return bottom;
  }

  /// <summary>
  /// Must agree with the layout in BuildTargetCard: the width is the padding on both sides plus the
  /// larger of the bold header text + 28 px and a 28 px indent plus the column width times the
  /// column count. Example: a 100 px header and a widest extension of 40 px in one column give
  /// max(128, 28 + 68) = 128 before padding.
  /// </summary>
  private int TargetCardWidth(Core.SearchTargets.Group g) {
    int pad = UiLayout.Px(28);
    var catFont = UiFont.Get(Font.FontFamily.Name, Font.Size, FontStyle.Bold);
    int header = TextRenderer.MeasureText(L(g.LabelKey), catFont).Width + UiLayout.Px(28);
    int columns = g.Id == "doc" ? 2 : 1;
    int colWidth = g.Extensions.Max(e => TextRenderer.MeasureText(e, Font).Width) + UiLayout.Px(28);
    int content = Math.Max(header, pad + colWidth * columns);
    // The text card must also fit the custom-extensions button, whose text can grow with the
    // count.
    if (g.Id == "text") {
      content = Math.Max(content, pad + Math.Max(UiLayout.SecondaryButtonWidth,
        TextRenderer.MeasureText(CustomBtnText(), Font).Width + UiLayout.Px(24)));
    }
    return UiLayout.CardPadding * 2 + content;
  }

  /// <summary>
  /// A case for each search engine. The group checkbox (tristate ON/OFF/some) and the
  /// check row for each extension right under it line up to the left — the
  /// stickers-page look.
  /// </summary>
  private CardPanel BuildTargetCard(Control parent, Core.SearchTargets.Group g, int x, int y,
    int width) {
    // The indent of the extension checkboxes under the group checkbox; it matches the 28 px pad in
    // TargetCardWidth.
    int catAreaWidth = UiLayout.Px(28);
    int groupTopWanted = UiLayout.Px(6);
    int itemTopWanted = UiLayout.Px(6);
    var card = UiLayout.MakeCard("", Font, x, y, width);
    // The card is made with an empty heading and its heading control removed, so the group
    // checkbox acts as the heading.
    card.Controls.RemoveByKey("cardHeading");
    parent.Controls.Add(card);

    // ThreeState — all on whenever every extension is ON, all off whenever every one is OFF
    var groupChk = new CheckBox {
      Left = UiLayout.CardPadding, Top = groupTopWanted + itemTopWanted, AutoSize = true, ThreeState = true, AutoCheck = false,
      Font = UiFont.Get(Font.FontFamily.Name, Font.Size, FontStyle.Bold),
      Text = L(g.LabelKey)
    };
    card.Controls.Add(groupChk);

    var exts = new List<CheckBox>();
    int columns = g.Id == "doc" ? 2 : 1;
    // Rows are the count divided by columns, rounded up, and items fill column by column: 5
    // extensions in 2 columns give 3 rows, and index 3 lands at column 1, row 0.
    int rows = (g.Extensions.Count + columns - 1) / columns;
    int colWidth = g.Extensions.Max(e => TextRenderer.MeasureText(e, this.Font).Width) + UiLayout.Px(28);
    for (int i = 0; i < g.Extensions.Count; i++) {
      string ext = g.Extensions[i];
      string key = Core.SearchTargets.Key(g.Id, ext);
      int col = i / rows;
      int row = i % rows;
      var chk = new CheckBox {
        Left = UiLayout.CardPadding + catAreaWidth + col * colWidth,
        Top = groupTopWanted + UiLayout.CheckRowHeight * (row + 1) + itemTopWanted, AutoSize = true,
        Text = ext, Tag = key,
        Checked = !_disabled.Contains(key)
      };
      chk.CheckedChanged += (_, _) => {
        if (_suppress) {
          return;
        }

        SetDisabled(key, !chk.Checked);
        UpdateGroupState(groupChk, exts);
        Save();
      };
      card.Controls.Add(chk);
      exts.Add(chk);
    }

    // Extended ranges for the text engine — browse button under the extension list
    if (g.Id == "text") {
      // Placed one row below the last extension row.
      var customBtn = new Button {
        Left = UiLayout.CardPadding + catAreaWidth,
        Top = groupTopWanted + UiLayout.CheckRowHeight * (rows + 1) + UiLayout.Px(4), Height = UiLayout.ControlHeight
      };
      // When locked, the click only shows the upgrade prompt; otherwise the count text is
      // refreshed after the dialog closes.
      customBtn.Click += (_, _) => {
        if (!EditionService.IsFeatureUnlocked) {
          EditionService.RequirePro(this, L("CustomExtTitle"));
          return;
        }

        using var form = new CustomTextExtensionsForm(_settings);
        form.ShowDialog(this);
        customBtn.Text = CustomBtnText();
      };
      customBtn.Text = CustomBtnText();
      UiLayout.FitButton(customBtn, Font, UiLayout.SecondaryButtonWidth, 24);
      card.Controls.Add(customBtn);
      // Kept for the reset handler's text refresh and for the grey colour applied in
      // InitializeComponent.
      _customBtn = customBtn;
    }

    groupChk.Click += (_, _) => {
      // A fully checked group turns every extension off; an unchecked or partly checked group
      // turns every extension on.
      bool toOn = groupChk.CheckState != CheckState.Checked;
      // Suppressed so the per-box handlers skip their own update and save; the group state and
      // settings are written once after the loop.
      _suppress = true;
      foreach (var chk in exts) {
        chk.Checked = toOn;
        SetDisabled((string)chk.Tag!, !toOn);
      }

      _suppress = false;
      UpdateGroupState(groupChk, exts);
      Save();
    };

    UpdateGroupState(groupChk, exts);
    _rows.Add((groupChk, exts));
    // Sized to its content here; BuildTargetsTab later stretches every card to the tallest one.
    UiLayout.AutoSizeToContent(card);
    return card;
  }

  /// The screen for which program opens each extension (the section on an extension's
  /// 🔍 popup, promoted to a tab of its own) — same cases as the check targets.
  private int BuildLaunchTab(Control parent) {
    int margin = UiLayout.FormMargin;
    // The widest group label plus a gap, so every combo in every card starts at the same x.
    int labelW = Core.LaunchGroups.Groups.Max(g => TextRenderer.MeasureText(L(g.LabelKey), Font).Width)
      + UiLayout.LabelGap;
    // Each launch row is one control height tall; the label, combo and buttons are centred within
    // it.
    int itemTopWanted = UiLayout.ControlHeight;
    int trailButtonWidth = Math.Max(UiLayout.CompactButtonWidth, Math.Max(
      TextRenderer.MeasureText(L("LaunchBrowse"), Font).Width,
      TextRenderer.MeasureText(L("LaunchAuto"), Font).Width) + UiLayout.Px(24));
    // At least 620 px, or enough for the margins, padding, labels, 240 px for the combo and the
    // two trailing buttons. The content width adds a vertical scroll bar so the bar doesn't cover
    // the cards.
    int cardWidth = Math.Max(UiLayout.Px(620), margin * 2 + UiLayout.CardPadding * 2 + labelW + UiLayout.Px(240)
      + (trailButtonWidth + UiLayout.ControlGap) * 2);
    _contentWidth = cardWidth + SystemInformation.VerticalScrollBarWidth;
    int rowWidth = cardWidth - margin * 2;
    // The hint is kept 24 px narrower to leave room for the info icon placed just right of it.
    int hintMaxWidth = rowWidth - UiLayout.Px(24);

    var hint = new Label {
      Left = margin, Top = margin, AutoSize = true,
      MaximumSize = new Size(hintMaxWidth, 0),
      Text = L("LaunchTabHint")
    };
    parent.Controls.Add(hint);

    var info = new InfoIcon();
    info.Left = margin + hintMaxWidth + UiLayout.Px(6);
    // "Ag" measures one text line, so the icon is centred on the hint's first line.
    info.Top = margin + (TextRenderer.MeasureText("Ag", Font).Height - info.Height) / 2;
    info.Click += (_, _) => ShowRulePopup(info);
    _ruleTip.SetToolTip(info, L("LaunchRuleTip"));
    parent.Controls.Add(info);
    info.BringToFront();

    int top = margin + hint.GetPreferredSize(new Size(hintMaxWidth, 0)).Height + UiLayout.CardGap;
    Core.LaunchGroups.Section? current = null;
    CardPanel? card = null;
    int itemTop = 0;
    foreach (var g in Core.LaunchGroups.Groups) {
      // A new card starts whenever a group's section differs from the previous group's; the
      // finished card is sized to its content first, and the next card starts below it.
      if (current != g.Section) {
        if (card is not null) {
          UiLayout.AutoSizeToContent(card);
          top = card.Bottom + UiLayout.CardGap;
        }

        current = g.Section;
        card = UiLayout.MakeCard(L(Core.LaunchGroups.SectionLabelKey(g.Section)), Font, margin, top, rowWidth);
        parent.Controls.Add(card);
        itemTop = UiLayout.CardContentTop;
      }

      var catLabel = new Label {
        Left = UiLayout.CardPadding, AutoSize = true,
        Text = L(g.LabelKey)
      };
      catLabel.Top = itemTop + (itemTopWanted - catLabel.PreferredHeight) / 2;
      card!.Controls.Add(catLabel);
      var box = new BorderedComboBox {
        Left = UiLayout.CardPadding + labelW, Width = UiLayout.Px(200), DropDownStyle = ComboBoxStyle.DropDownList,
        CenterTextOwnerDraw = true
      };
      var metrics = MainForm.NormalComboMetrics(Font);
      int outerHeight = Math.Max(UiLayout.ControlHeight, metrics.OuterHeight);
      box.SetOwnerDrawItemHeight(metrics.ItemHeight, outerHeight);
      box.Top = itemTop + (itemTopWanted - outerHeight) / 2;
      // Refresh clears and refills the items and sets SelectedIndex, which raises
      // SelectedIndexChanged; this flag stops that event from writing settings back.
      bool refreshing = false;
      string gid = g.Id;
      void Refresh() {
        refreshing = true;
        try {
          box.Items.Clear();
          var choices = LaunchService.Choices(gid, _settings);
          foreach (var choice in choices) {
            box.Items.Add(choice);
          }

          var cur = LaunchService.Current(gid, _settings);
          // -1 leaves nothing selected, both when there is no current choice and when it isn't
          // found among the choices.
          box.SelectedIndex = cur is null ? -1 : choices.ToList().IndexOf(cur);
          box.Enabled = choices.Count > 0;
          // The tooltip shows the not-set text, otherwise the exe path when non-empty, otherwise
          // the choice's label.
          string text = cur is null ? L("LaunchNotSet")
            : cur.ExePath.Length > 0 ? cur.ExePath : cur.Label;
          _launchPathTip.SetToolTip(box, text);
        } finally {
          refreshing = false;
        }
      }

      Refresh();
      _launchRefreshers.Add(Refresh);
      box.SelectedIndexChanged += (_, _) => {
        if (refreshing || box.SelectedItem is not LaunchService.LaunchChoice choice) {
          return;
        }

        // Applied through LaunchService, then refreshed so the combo shows what was actually
        // stored.
        _settings.Update(s => LaunchService.Apply(gid, choice, s));
        Refresh();
      };
      var browseBtn = new Button {
        Top = itemTop + (itemTopWanted - UiLayout.ControlHeight) / 2, Height = UiLayout.ControlHeight,
        Text = L("LaunchBrowse")
      };
      var autoBtn = new Button {
        Top = browseBtn.Top, Height = UiLayout.ControlHeight,
        Text = L("LaunchAuto")
      };
      UiLayout.FitButton(browseBtn, Font, UiLayout.CompactButtonWidth, 24);
      UiLayout.FitButton(autoBtn, Font, UiLayout.CompactButtonWidth, 24);
      // Both buttons take the wider width and are laid out from the right edge. With a row width
      // of 700, padding 12, a button width of 80 and a gap of 6, auto sits at 608, browse at 522,
      // and the combo spans from its left edge to 516.
      int trailButtonW = Math.Max(browseBtn.Width, autoBtn.Width);
      browseBtn.Width = trailButtonW;
      autoBtn.Width = trailButtonW;
      autoBtn.Left = rowWidth - UiLayout.CardPadding - trailButtonW;
      browseBtn.Left = autoBtn.Left - UiLayout.ControlGap - trailButtonW;
      box.Width = browseBtn.Left - UiLayout.ControlGap - box.Left;
      // The combo is anchored on both sides so it stretches with the window while the buttons stay
      // at the right.
      box.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
      browseBtn.Anchor = AnchorStyles.Right | AnchorStyles.Top;
      autoBtn.Anchor = AnchorStyles.Right | AnchorStyles.Top;
      browseBtn.Click += (_, _) => {
        using var dlg = new OpenFileDialog {
          Filter = "Application (*.exe)|*.exe",
          CheckFileExists = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) {
          return;
        }

        string full;
        // If the path can't be normalised, the raw dialog name is used and the failure is logged
        // at debug level.
        try {
          full = Path.GetFullPath(dlg.FileName);
        } catch (Exception ex) {
          Core.AppLog.Debug("BuildLaunchTab.browse.GetFullPath", ex);
          full = dlg.FileName;
        }

        if (!Core.ExePathRules.IsAllowed(full)) {
          Msg.WarnWithHeading(this, "MsgOpenNotAllowed", "MsgConfirm", System.IO.Path.GetFileName(full));
          return;
        }

        // A path in an untrusted location is stored only after an explicit Yes; No is the default
        // button.
        if (Core.UntrustedExeGuard.IsUntrustedLocation(full) && LocalizedMessageBox.Show(this,
              Core.LocaleManager.Get("MsgUntrustedExeConfirm"),
              Core.LocaleManager.Get("MsgConfirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
              MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
          return;
        }

        _settings.Update(s => s.LaunchApps[gid] = full);
        Refresh();
      };
      autoBtn.Click += (_, _) => {
        // Removes the group's entry from LaunchApps instead of storing a path.
        _settings.Update(s => s.LaunchApps.Remove(gid));
        Refresh();
      };
      card.Controls.AddRange([box, browseBtn, autoBtn]);
      itemTop += (itemTopWanted + UiLayout.ControlGap);
    }
    // The last card is sized here because the loop only sizes a card when the next section begins.
    if (card is not null) {
      UiLayout.AutoSizeToContent(card);
      top = card.Bottom + UiLayout.CardGap;
    }

    var resetBtn = new Button {
      Left = margin, Top = top, Height = UiLayout.ControlHeight,
      Text = L("TargetsResetDefaults")
    };
    resetBtn.Click += ResetToDefaultsBtn_Click;
    UiLayout.FitButton(resetBtn, Font, UiLayout.ButtonMinWidth, 24);
    parent.Controls.Add(resetBtn);
    // The bottom edge of the reset button, used for the first window height.
    return top + UiLayout.ControlHeight;
  }

  /// <summary>
  /// Popup that explains the launch rules as a two-column table. A custom borderless form
  /// rather than LocalizedMessageBox, so long text is laid out row by row; it closes when
  /// it loses focus and is kept inside the screen's working area.
  /// </summary>
  private void ShowRulePopup(Control anchor) {
    var pop = new Form {
      FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      ShowInTaskbar = false, TopMost = true, MaximizeBox = false, MinimizeBox = false,
      Font = Font
    };
    var panel = new FlowLayoutPanel {
      AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false,
      Padding = new Padding(12)
    };
    var title = new Label {
      AutoSize = true,
      Margin = new Padding(0, 0, 0, UiLayout.Px(8)),
      Font = UiFont.Get(Font.FontFamily.Name, Font.Size, FontStyle.Bold),
      Text = L("LaunchRuleTitle")
    };
    panel.Controls.Add(title);
    var table = new TableLayoutPanel {
      AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
    };
    // The rule text is split into rows on '\n' and each row into cells on '\t'. A missing cell
    // becomes an empty label, and '\r' inside a body cell becomes a line break.
    string[] rows = L("LaunchTabRule").Split('\n');
    table.RowCount = rows.Length;
    for (int row = 0; row < rows.Length; row++) {
      string[] cells = rows[row].Split('\t');
      var heading = new Label {
        AutoSize = true, Padding = new Padding(UiLayout.Px(8), UiLayout.Px(5), UiLayout.Px(12), UiLayout.Px(5)),
        Anchor = AnchorStyles.Left,
        Font = UiFont.Get(Font.FontFamily.Name, Font.Size, FontStyle.Bold),
        Text = cells.Length > 0 ? cells[0] : ""
      };
      var body = new Label {
        AutoSize = true, MaximumSize = new Size(UiLayout.Px(380), 0),
        Padding = new Padding(UiLayout.Px(8), UiLayout.Px(5), UiLayout.Px(8), UiLayout.Px(5)),
        Anchor = AnchorStyles.Left,
        Text = cells.Length > 1 ? cells[1].Replace("\r", Environment.NewLine) : ""
      };
      table.Controls.Add(heading, 0, row);
      table.Controls.Add(body, 1, row);
    }
    panel.Controls.Add(table);
    pop.Controls.Add(panel);
    Core.ThemeManager.Apply(pop);
    // The form has no border, so a one-pixel frame is painted in the theme's border colour.
    pop.Paint += (_, pe) => {
      using var borderPen = new Pen(Core.ThemeManager.Current.Border);
      pe.Graphics.DrawRectangle(borderPen, 0, 0, pop.ClientSize.Width - 1, pop.ClientSize.Height - 1);
    };
    // Opens 2 px below the anchor. Once shown and auto-sized, the popup is clamped into the
    // working area with 4 px of slack, so a 300 px wide popup at x = 1800 on a screen whose right
    // edge is 1920 moves to x = 1616.
    var pt = anchor.PointToScreen(new Point(0, anchor.Height + 2));
    pop.Location = pt;
    // Clicking anywhere outside deactivates the popup and closes it.
    pop.Deactivate += (_, _) => pop.Close();
    pop.Shown += (_, _) => {
      var wa = Screen.FromControl(anchor).WorkingArea;
      int x = Math.Max(wa.Left, Math.Min(pt.X, wa.Right - pop.Width - 4));
      int y = Math.Max(wa.Top, Math.Min(pt.Y, wa.Bottom - pop.Height - 4));
      pop.Location = new Point(x, y);
    };
    // Shown without blocking and owned by this window.
    pop.Show(this);
  }

  /// <summary>
  /// Adding a key already present or removing a missing one leaves the set unchanged.
  /// </summary>
  private void SetDisabled(string key, bool disabled) {
    if (disabled) {
      _ = _disabled.Add(key);
    } else {
      _ = _disabled.Remove(key);
    }
  }

  /// <summary>
  /// Zero checked gives Unchecked, all checked gives Checked, and anything between gives
  /// Indeterminate.
  /// </summary>
  private void UpdateGroupState(CheckBox groupChk, List<CheckBox> exts) {
    int onCount = exts.Count(c => c.Checked);
    groupChk.CheckState = onCount == 0 ? CheckState.Unchecked
      : onCount == exts.Count ? CheckState.Checked : CheckState.Indeterminate;
  }

  /// Turns every extension on or off.
  private void SetAll(bool on) {
    // Every box is changed with the handlers suppressed, each group state is recomputed, and then
    // the set is saved once.
    _suppress = true;
    foreach (var (groupChk, exts) in _rows) {
      foreach (var chk in exts) {
        chk.Checked = on;
        SetDisabled((string)chk.Tag!, !on);
      }

      UpdateGroupState(groupChk, exts);
    }

    _suppress = false;
    Save();
  }

  private void Save() {
    // Replaces the stored list with a fresh copy of the whole set on each call.
    _settings.Update(s => s.DisabledSearchTargets = [.. _disabled]);
  }

  /// Puts this section back to its initial state — the check targets in the targets section,
  /// the launch programs in the launch section. Confirmed with a dialog first.
  private void ResetToDefaultsBtn_Click(object? sender, EventArgs e) {
    if (_section == Section.Targets) {
      var confirm = LocalizedMessageBox.Show(this, L("MsgConfirmResetSearchTargets"),
        L("MsgConfirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
      if (confirm != DialogResult.Yes) {
        return;
      }

      // The stored settings come from this update; the in-memory set is cleared and every box
      // checked with _suppress on, so no per-box save runs afterwards.
      _settings.Update(Core.SearchTargetDefaults.ResetSearchTargets);
      _disabled.Clear();
      _suppress = true;
      foreach (var (groupChk, exts) in _rows) {
        foreach (var chk in exts) {
          chk.Checked = true;
        }

        UpdateGroupState(groupChk, exts);
      }

      _suppress = false;
      // Refreshed so the button's count matches the settings after the reset.
      if (_customBtn is not null) {
        _customBtn.Text = CustomBtnText();
      }

      Msg.InfoWithHeading(this, "MsgSearchTargetsResetDone", "MsgComplete");
    } else {
      var confirm = LocalizedMessageBox.Show(this, L("MsgConfirmResetLaunchApps"),
        L("MsgConfirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
      if (confirm != DialogResult.Yes) {
        return;
      }

      _settings.Update(Core.SearchTargetDefaults.ResetLaunchApps);
      // Each registered Refresh rebuilds its combo and tooltip from the reset settings.
      foreach (var refresh in _launchRefreshers) {
        refresh();
      }

      Msg.InfoWithHeading(this, "MsgLaunchAppsResetDone", "MsgComplete");
    }
  }
}
