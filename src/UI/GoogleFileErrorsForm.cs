/*
 * Builds the dialog shown when a search finishes with Google file failures. It shows a warning
 * icon, a scrollable list of each failed file with its localized reason, and follow-up hints
 * chosen by the reasons present. For each distinct non-legacy account that had a permission error,
 * it adds one re-login button. The form width grows when that avoids a paragraph ending in a short
 * trailing line, and the body height is capped, with scrolling beyond the cap. Re-login buttons
 * sit beside OK when a single one fits there, and otherwise in a panel of their own. Clicking one
 * sets SelectedAccount and closes with OK, so callers tell the cases apart by whether
 * SelectedAccount is null.
 */
using System.Media;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>検索完了時、Google 取得で失敗したファイルをファイル名と理由まで列挙する（不足時にどのファイルか辿れるように）。</summary>
internal sealed class GoogleFileErrorsForm : Form
{
    public static class AutomationIds
    {
        public const string Form = nameof(GoogleFileErrorsForm);
        public const string Body = "GoogleFileErrorsBody";
        public const string OkButton = "GoogleFileErrorsOkButton";
        public const string ReauthButtonPrefix = "GoogleFileErrorsReauth"; // + 行番号（0 始まり）
        public const string ReauthPanel = "GoogleFileErrorsReauthPanel";
    }

    private const int ClientWidthPx = 560;
    private const int BodyMaxHeightPx = 320;
    /// <summary>
    /// Rows shown before the re-login panel starts to scroll; with five or more buttons the panel
    /// stays four rows tall.
    /// </summary>
    internal const int MaxVisibleReauthRows = 4;
    private const int OrphanMaxExtraPx = 48;
    private const int OrphanStepPx = 4;
    private const int IconSizePx = 32;
    private const int BodyTextInsetPx = 3;
    private const TextFormatFlags MeasureFlags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
    private readonly Icon _icon;
    /// <summary>
    /// Stays null unless a re-login button closed the dialog; OK, Enter and Esc leave it unset.
    /// </summary>
    public GoogleAccount? SelectedAccount { get; private set; }
    private const string AccountLineIndent = "　"; // アカウント行を全角空白で字下げする

    /// <summary>権限エラー行から、重複なく再ログイン候補アカウントを抽出する（旧形式のアカウントは除く）。</summary>
    internal static IReadOnlyList<GoogleAccount> ReauthAccounts(IEnumerable<GoogleFileFailure> failures) =>
        failures.Where(HasReauthAccount)
                .Select(f => f.Account!)
                .Distinct()
                .OrderBy(a => a.Email, StringComparer.Ordinal)
                .ToList();

    /// <summary>
    /// BuildText and ReauthAccounts both use this test, so the indented account lines in the text
    /// match the accounts offered as buttons.
    /// </summary>
    private static bool HasReauthAccount(GoogleFileFailure f) =>
        f.ReasonKey == "GoogleErrPermission" && f.Account is { IsLegacy: false };

    /// <summary>再ログインボタンが1つだけで、OK ボタンの横に余白を残して収まるかを返す。</summary>
    internal static bool FitsBesideOk(Button ok, IReadOnlyList<Button> reauth, int right, int margin) =>
        reauth.Count == 1
        && right - ok.Width - UiLayout.ControlGap - reauth[0].Width >= margin;

    /// <summary>再ログインボタンを右寄せで縦に並べたパネルを作る（表示行数を超えるとスクロール）。</summary>
    internal static Panel BuildReauthPanel(IReadOnlyList<Button> reauth, int left, int top, int width)
    {
        // Each row is a button plus a gap, and the trailing gap is removed from the height: with a
        // control height of 24 and a gap of 6, three buttons give 3 * 30 - 6 = 84.
        var rowHeight = UiLayout.ControlHeight + UiLayout.ControlGap;
        var scroll = reauth.Count > MaxVisibleReauthRows;
        var panel = new Panel
        {
            Name = AutomationIds.ReauthPanel,
            Left = left,
            Top = top,
            Width = width,
            Height = Math.Min(reauth.Count, MaxVisibleReauthRows) * rowHeight - UiLayout.ControlGap,
            AutoScroll = scroll
        };
        // When the panel scrolls, the scrollbar width and a gap are subtracted so that
        // right-aligned buttons are not covered by the scrollbar.
        var rowWidth = width - (scroll ? SystemInformation.VerticalScrollBarWidth + UiLayout.ControlGap : 0);
        var top2 = 0;
        foreach (var btn in reauth)
        {
            // Wider buttons are clipped to the row width, and each button is placed so its right
            // edge meets the row's right edge.
            btn.Width = Math.Min(btn.Width, rowWidth);
            btn.Left = rowWidth - btn.Width;
            btn.Top = top2;
            top2 += rowHeight;
            panel.Controls.Add(btn);
        }
        return panel;
    }

    /// <summary>
    /// 行数が減る最小の横拡張を step 刻みで maxExtra まで探して返す。
    /// 0 は拡張不要（1行の段落）か、範囲内で行数が減らないことを示す。
    /// </summary>
    internal static int ExtraWidthToAvoidOrphan(Func<int, int> linesAt, int maxExtra, int step)
    {
        // The baseline line count is measured at zero extra width; a paragraph of one line, or one
        // measured as zero lines, needs no widening.
        var baseline = linesAt(0);
        if (baseline <= 1)
        {
            return 0;
        }
        // Widths are tried in ascending order, and the first that lowers the count wins: with step
        // 4, a maximum of 48 and a baseline of 3, it tries 4, 8, … 48 and returns the first that
        // gives 2 lines.
        for (var extra = step; extra <= maxExtra; extra += step)
        {
            if (linesAt(extra) < baseline)
            {
                return extra;
            }
        }
        return 0;
    }

    internal static string BuildText(IReadOnlyList<GoogleFileFailure> failures)
    {
        // One bullet line per failure; a permission failure with a non-legacy account gets a
        // second line, indented by a full-width space, that names the account.
        var lines = string.Join("\n", failures.Select(f =>
        {
            var text = "・" + f.FileName + " — " + LocaleManager.Get(f.ReasonKey);
            return !HasReauthAccount(f)
                ? text
                : text + "\n" + AccountLineIndent + string.Format(LocaleManager.Get("GoogleSyncAccountLine"), f.Account!.Email);
        }));
        var text = Msg.BuildText("MsgGoogleFileErrors", lines);
        var hints = new List<string>();
        // Each hint is added once for its reason, however many failures share that reason.
        if (failures.Any(f => f.ReasonKey == "GoogleErrNetwork"))
        {
            hints.Add(Msg.BuildText("MsgGoogleNetworkHint"));
        }
        if (failures.Any(f => f.ReasonKey == "GoogleErrNotFound"))
        {
            hints.Add(Msg.BuildText("MsgGoogleNotFoundHint"));
        }
        if (ReauthAccounts(failures).Count > 0)
        {
            hints.Add(Msg.BuildText("MsgGoogleReauthHint"));
        }
        if (hints.Count > 0)
        {
            text += "\n\n" + string.Join("\n", hints);
        }
        // Newlines are normalized the same way as in the prompt window so the multiline TextBox
        // breaks lines where intended.
        return text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }

    public GoogleFileErrorsForm(IReadOnlyList<GoogleFileFailure> failures)
    {
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);
        Text = LocaleManager.Get("MsgConfirm");
        Name = nameof(GoogleFileErrorsForm);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        UiLayout.ApplySubWindowStyle(this);

        var m = UiLayout.FormMargin;
        var clientWidth = UiLayout.Px(ClientWidthPx);
        var iconSize = UiLayout.Px(IconSizePx);

        // A separately sized copy owned by this form; the Dispose override releases it.
        _icon = new Icon(SystemIcons.Warning, iconSize, iconSize);
        var iconBox = new Panel
        {
            Left = m,
            Top = m,
            Width = iconSize,
            Height = iconSize
        };
        // The icon is painted into the panel at the scaled icon size on each repaint.
        iconBox.Paint += (_, e) =>
        {
            e.Graphics.DrawIcon(_icon, new Rectangle(0, 0, iconSize, iconSize));
        };

        var textLeft = iconBox.Right + UiLayout.LabelGap;
        var textWidth = clientWidth - textLeft - m;

        var text = BuildText(failures);

        // スクロールバー幅を引いて測定する。引かないと測定上は収まっても
        // 実際の折返し幅が狭く、次の行に回り込むことがある。
        var measureWidth = textWidth - SystemInformation.VerticalScrollBarWidth;

        // 最後の行が数文字だけ孤立する段落を避けるため、段落ごとに幅を
        // 少しずつ広げて再測定し、必要な拡張の最大値だけフォームを広げる。
        var lineHeight = TextRenderer.MeasureText("X", Font, new Size(int.MaxValue, int.MaxValue), MeasureFlags).Height;
        // Holds the largest widening any single paragraph needs; one widening of the form then
        // serves every paragraph.
        var maxOrphanWidth = 0;
        // Empty entries are dropped, so the blank separator lines are skipped, and each bullet,
        // account line and hint is measured separately.
        foreach (var paragraph in text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
        {
            // The line count is the measured height divided by the height of one line, where
            // Math.Max keeps the divisor at least 1: a height of 60 with a line height of 20
            // counts as 3 lines.
            var extra = ExtraWidthToAvoidOrphan(
                e => TextRenderer.MeasureText(paragraph, Font, new Size(measureWidth + e, int.MaxValue), MeasureFlags).Height / Math.Max(1, lineHeight),
                UiLayout.Px(OrphanMaxExtraPx),
                UiLayout.Px(OrphanStepPx));
            maxOrphanWidth = Math.Max(maxOrphanWidth, extra);
        }
        if (maxOrphanWidth > 0)
        {
            // The client width and the text width grow together, so all the extra width goes to
            // the body panel.
            clientWidth += maxOrphanWidth;
            textWidth += maxOrphanWidth;
        }

        // The final height is measured at the widened width, again minus the scrollbar width, so
        // that it matches the real wrap width.
        var measured = TextRenderer.MeasureText(text, Font, new Size(textWidth - SystemInformation.VerticalScrollBarWidth, int.MaxValue), MeasureFlags);
        var contentHeight = measured.Height + UiLayout.Px(8);

        // 枠は外側の Panel に持たせ、TextBox は枠なしで Panel を埋める。
        // Panel の左パディングで文字が枠に貼り付かないようにする。
        var bodyBox = new TextBox
        {
            Name = AutomationIds.Body,
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            BorderStyle = BorderStyle.None,
            TabStop = false,
            Dock = DockStyle.Fill,
            Text = text
        };
        var textInset = UiLayout.Px(BodyTextInsetPx);
        var bodyPanel = new Panel
        {
            Left = textLeft,
            Top = m,
            Width = textWidth,
            Height = Math.Min(contentHeight, UiLayout.Px(BodyMaxHeightPx)),
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(textInset, 0, 0, 0)
        };
        bodyPanel.Controls.Add(bodyBox);
        // A scrollbar is shown only when the content is taller than the capped panel height.
        bodyBox.ScrollBars = contentHeight > bodyPanel.Height ? ScrollBars.Vertical : ScrollBars.None;

        var ok = new Button
        {
            Name = AutomationIds.OkButton,
            Text = LocaleManager.Get("OkBtn"),
            DialogResult = DialogResult.OK
        };
        UiLayout.FitButton(ok, Font, UiLayout.ButtonMinWidth, 24);
        ok.Height = UiLayout.ControlHeight;

        var reauth = new List<Button>();
        var reauthIndex = 0;
        // Buttons are numbered from 0 in the order ReauthAccounts returns the accounts, which is
        // sorted by email, and that number becomes the end of each button's automation name.
        foreach (var account in ReauthAccounts(failures))
        {
            var btn = new Button
            {
                Name = AutomationIds.ReauthButtonPrefix + reauthIndex++,
                Text = string.Format(LocaleManager.Get("GoogleReauthBtn"), account.Email),
                UseMnemonic = false,
                Height = UiLayout.ControlHeight
            };
            UiLayout.FitButton(btn, Font, UiLayout.ButtonMinWidth, 24);
            // Buttons are capped to the content width between the margins so that a long email
            // does not push a button off the form.
            btn.Width = Math.Min(btn.Width, clientWidth - m * 2);
            // Setting DialogResult on the form closes it when it is shown modally, and returns the
            // chosen account through SelectedAccount.
            btn.Click += (_, _) =>
            {
                SelectedAccount = account;
                DialogResult = DialogResult.OK;
            };
            reauth.Add(btn);
        }

        // Buttons start one margin below whichever is lower, the body panel or the icon.
        var bodyBottom = Math.Max(bodyPanel.Bottom, iconBox.Bottom) + m;
        var rightEdge = clientWidth - m;
        ok.Left = rightEdge - ok.Width;

        Controls.Add(iconBox);
        Controls.Add(bodyPanel);
        // There are three layouts: no re-login buttons, a single button beside OK, or a panel of
        // buttons with OK below it.
        if (reauth.Count == 0)
        {
            ok.Top = bodyBottom;
        }
        else if (FitsBesideOk(ok, reauth, rightEdge, m))
        {
            // 専用行を増やさず OK の横に置く。
            var reauthBtn = reauth[0];
            reauthBtn.Left = ok.Left - UiLayout.ControlGap - reauthBtn.Width;
            reauthBtn.Top = bodyBottom;
            ok.Top = bodyBottom;
            Controls.Add(reauthBtn);
        }
        else
        {
            var panel = BuildReauthPanel(reauth, m, bodyBottom, clientWidth - m * 2);
            ok.Top = panel.Bottom + UiLayout.ControlGap;
            Controls.Add(panel);
        }
        // OK is the lowest control in every branch, so its bottom edge sets the form height.
        var formHeight = ok.Bottom;
        Controls.Add(ok);
        AcceptButton = ok;
        // Enter and Esc both press OK, which closes the dialog with OK and leaves SelectedAccount
        // null.
        CancelButton = ok;
        ClientSize = new Size(clientWidth, formHeight + m);
        bodyPanel.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
        ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // The panel exists only in the multi-button branch; it is looked up by name among the
        // form's direct children.
        var actualPanel = Controls.OfType<Panel>().FirstOrDefault(p => p.Name == AutomationIds.ReauthPanel);
        if (actualPanel is not null)
        {
            actualPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        }
        // パネル内のボタンは上右に、OK の横に置いたボタンは下右に固定する。
        foreach (var reauthBtn in reauth)
        {
            reauthBtn.Anchor = reauthBtn.Parent is Panel
                ? AnchorStyles.Top | AnchorStyles.Right
                : AnchorStyles.Bottom | AnchorStyles.Right;
        }
        // Taken after the final ClientSize is set, so resizing can enlarge the initial layout but
        // never shrink it.
        MinimumSize = Size;
        ThemeManager.Apply(this);
        bodyBox.BorderStyle = BorderStyle.None; // Apply 内で枠が再設定されるため戻す。
        bodyPanel.BackColor = bodyBox.BackColor; // 枠内を本文と同じ色にする。

        Shown += (_, _) =>
        {
            bodyBox.Select(0, 0);
            // After the caret is reset to the start of the text, focus moves to OK so Enter closes
            // the dialog at once.
            ok.Focus();
            // 長い処理の結果として失敗を伝えるため、警告音を鳴らす。
            SystemSounds.Exclamation.Play();
        };
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the icon copy made in the constructor, and only on an explicit dispose.
            _icon.Dispose();
        }
        base.Dispose(disposing);
    }
}
