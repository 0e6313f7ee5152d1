/*
 * Builds the About dialog by stacking controls from top to bottom with a running y coordinate. The
 * stack holds the icon and title labels, an optional edition line, a wrapped description, three
 * buttons, three links, a trademark note and a footer with a close button. The final width is
 * known only after the button row is laid out, so the description is measured again at that width
 * and the button row is moved to sit below it. Each of the three buttons closes the dialog before
 * it calls the callback the caller supplied. TrademarksText drops sentences that mention Google
 * unless that build feature is on.
 */
using System.Text.RegularExpressions;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>バージョン・メーカー情報を表示する「Crimdio (T) について」ダイアログ。メニュー「ヘルプ」→「Crimdio (T) について」から開く。</summary>
public class AboutForm : Form
{
    // 版表示行の高さ（版情報を出す場合のみ確保する）
    private const int EditionRowHeight = 26;

    private static string L(string k) => LocaleManager.Get(k);

    public AboutForm(Action openManual, Action openFormats, Action openLicenses)
    {
        Text = L("AboutMenu");
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        UiLayout.ApplySubWindowStyle(this);

        var showEdition = EditionService.ShowEditionInfo;
        var pad = UiLayout.FormMargin;
        var y = pad;
        var iconSize = UiLayout.Px(64);
        var textX = pad + iconSize + UiLayout.LabelGap + UiLayout.Px(4);
        int clientW = UiLayout.Px(440);

        // アイコン
        var icon = new PictureBox
        {
            Left = pad,
            Top = pad,
            Width = 64,
            Height = 64,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        try
        {
            // If the resource is absent the stream is null and the picture box stays empty; any
            // other failure is logged at debug level so the dialog still opens.
            using var iconStream = typeof(AboutForm).Assembly.GetManifestResourceStream("Sylavo.Crimdio.ico");
            if (iconStream is not null)
            {
                // Asks for the 256×256 frame, and the Zoom size mode scales it down to fit the
                // picture box.
                using var ic = new Icon(iconStream, 256, 256);
                icon.Image = ic.ToBitmap();
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("AboutForm.AboutForm", ex);
        }

        var title = new Label
        {
            Left = textX,
            Top = pad - 4,
            AutoSize = true,
            Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeAppTitle, FontStyle.Bold),
            Text = L("AppTitle"),
        };
        var version = new Label
        {
            Left = textX,
            Top = title.Top + title.PreferredHeight + UiLayout.Px(2),
            AutoSize = true,
            Font = Font,
            Text = $"{L("AboutVersion")} {AppInfo.Version}",
        };
        var maker = new Label
        {
            Left = textX,
            Top = version.Top + version.PreferredHeight + UiLayout.Px(4),
            AutoSize = true,
            Font = Font,
            Text = $"{L("AboutPublisher")} {AppInfo.Publisher}",
        };
        var copyright = new Label
        {
            Left = textX,
            Top = maker.Top + maker.PreferredHeight + UiLayout.Px(4),
            AutoSize = true,
            Font = Font,
            Text = $"© {AppInfo.CopyrightYear} {AppInfo.Publisher}",
        };

        y = Math.Max(icon.Bottom, copyright.Top + copyright.PreferredHeight + UiLayout.Px(4)) + UiLayout.LabelGap;

        // 版（PDF等の高度機能を含むか）
        var editionLabel = new Label
        {
            Left = pad,
            Top = y,
            AutoSize = true,
            Visible = showEdition,
            Text = L("AboutEdition") + " " + (EditionService.IsPro ? L("EditionPro") : L("EditionFree")),
        };
        // The edition row's height is added only when the label is visible, so no blank gap is
        // left when it is hidden.
        if (showEdition)
        {
            y += EditionRowHeight;
        }

        // 説明文（上の行を踏まえた top 位置・幅が決まる）
        var textWidth = clientW - (pad * 2);
        var descText = L("AboutDescription");
        // Measuring at a fixed width with unbounded height and WordBreak gives the height of the
        // wrapped text; four pixels are added as slack.
        var descSize = TextRenderer.MeasureText(descText, Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        int descHeight = descSize.Height + 4;
        var desc = new Label
        {
            Left = pad,
            Top = y,
            Width = textWidth,
            Height = descHeight,
            AutoSize = false,
            Text = descText,
        };
        y = desc.Bottom + UiLayout.LabelGap;

        var helpBtn = new Button { Left = pad, Top = y, Height = UiLayout.ControlHeight, Text = L("HelpBtn") };
        var formatsBtn = new Button { Top = y, Height = UiLayout.ControlHeight, Text = L("FormatsHelpBtn") };
        var licensesBtn = new Button { Top = y, Height = UiLayout.ControlHeight, Text = L("LicensesMenu") };
        // Buttons are sized before they are flowed, so licensesBtn.Right then gives the true right
        // edge of the row that decides the width below.
        foreach (var b in new[] { helpBtn, formatsBtn, licensesBtn })
        {
            UiLayout.FitButton(b, Font, UiLayout.SecondaryButtonWidth);
        }
        UiLayout.FlowFrom(pad, UiLayout.ControlGap, helpBtn, formatsBtn, licensesBtn);
        y = helpBtn.Bottom + UiLayout.LabelGap;

        // クライアント幅は「説明文の折り返し」と「ボタン行」の両方が入る幅
        var rowRight = licensesBtn.Right + pad;
        // For example, with clientW 440 and a button row whose right edge plus pad is 500, the
        // dialog becomes 500 wide and the text width becomes 500 − 2·pad.
        int clientWFinal = Math.Max(clientW, rowRight);
        textWidth = clientWFinal - (pad * 2);
        desc.Width = textWidth;
        // A wider dialog can wrap the description into fewer lines, so its height is measured
        // again.
        descSize = TextRenderer.MeasureText(descText, Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        desc.Height = descSize.Height + 4;
        // This is the gap between the new bottom of the description and the current button row. It
        // can be zero or negative, and it moves the buttons so they sit LabelGap below the
        // description.
        int rowShift = desc.Bottom + UiLayout.LabelGap - helpBtn.Top;
        foreach (var b in new[] { helpBtn, formatsBtn, licensesBtn })
        {
            b.Top += rowShift;
        }
        y += rowShift;

        // The links are placed 28 pixels apart, and the 84 added below is three of those rows.
        var websiteLink = MakeLink(L("LinkWebsite"), SiteLinks.Home, pad, y);
        var supportLink = MakeLink(L("LinkSupport"), SiteLinks.Support, pad, y + 28);
        var privacyLink = MakeLink(L("LinkPrivacy"), SiteLinks.Privacy, pad, y + 56);
        y += 84 + UiLayout.ControlGap;

        // 商標注記（小さめの文字）。Google ビルドでは Google サービスに触れる文も出す（AppFeatures.GoogleEnabled）
        var noteFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeNote);
        var tmText = TrademarksText(L("AboutTrademarks"), AppFeatures.GoogleEnabled);
        var tmSize = TextRenderer.MeasureText(tmText, noteFont, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        int tmHeight = tmSize.Height + 4;
        var tmLabel = new Label
        {
            Left = pad,
            Top = y,
            Width = textWidth,
            Height = tmHeight,
            AutoSize = false,
            Font = noteFont,
            Text = tmText,
        };

        // The height includes FooterHeight because the footer panel docks to the bottom of the
        // client area.
        ClientSize = new Size(clientWFinal, tmLabel.Bottom + pad + UiLayout.FooterHeight);

        var closeBtn = new Button { Height = UiLayout.ControlHeight, Text = L("OptClose"), DialogResult = DialogResult.Cancel };
        UiLayout.FitButton(closeBtn, Font, UiLayout.ButtonMinWidth);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = UiLayout.FooterHeight };
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(ThemeManager.Current.Border);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };
        closeBtn.Left = clientWFinal - pad - closeBtn.Width;
        // Centres the button vertically inside the footer.
        closeBtn.Top = (UiLayout.FooterHeight - UiLayout.ControlHeight) / 2;
        footer.Controls.Add(closeBtn);

        // The dialog closes before the callback runs, so whatever the callback opens does not
        // appear on top of this dialog.
        helpBtn.Click += (_, _) => { Close(); openManual(); };
        formatsBtn.Click += (_, _) => { Close(); openFormats(); };
        licensesBtn.Click += (_, _) => { Close(); openLicenses(); };
        // Enter and Escape both press the close button, which has DialogResult Cancel.
        CancelButton = closeBtn;
        AcceptButton = closeBtn;

        Controls.AddRange([icon, title, version, maker, editionLabel, copyright, desc, helpBtn, formatsBtn, licensesBtn, websiteLink, supportLink, privacyLink, tmLabel, footer]);
        ThemeManager.Apply(this);
        // The separator line is painted with the theme's border colour, so the footer is repainted
        // after the theme is applied.
        footer.Invalidate();
    }

    private static LinkLabel MakeLink(string text, string url, int left, int top)
    {
        var link = new LinkLabel { Left = left, Top = top, AutoSize = true, Text = text };
        link.LinkClicked += (_, _) => ExternalOpener.OpenUrl(url);
        return link;
    }

    // 商標注記の文単位（。. ）の切り出し結果から、Google に触れる文を落とす（Google ビルド時は落とさない）
    internal static string TrademarksText(string text, bool googleEnabled)
    {
        if (googleEnabled)
        {
            return text;
        }
        // The lookbehind split keeps each delimiter at the end of its sentence. "A. Google B. C."
        // becomes "A. ", "Google B. " and "C.", and after filtering this gives "A. C.". The match
        // is ordinal and case-sensitive, and TrimEnd removes a trailing space left behind by the
        // join.
        return string.Concat(Regex.Split(text, @"(?<=。|\. )").Where(x => !x.Contains("Google", StringComparison.Ordinal))).TrimEnd();
    }
}
