using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Plain dialogs for the trial / tester build's valid period.
///
/// Deliberately minimal: a read-only message and a single close button.
/// `ShowBlocked` is shown when the licence is invalid, missing, expired or
/// the clock was rolled back.
/// </summary>
public sealed class TimeLimitForm : Form
{
    /// <summary>Stable control names for automation tests.</summary>
    public static class AutomationIds
    {
        /// <summary>Form name.</summary>
        public const string Form = "TimeLimitForm";
        /// <summary>Message body (read-only) name.</summary>
        public const string Body = "TimeLimitBody";
        /// <summary>Single close-button name (label: OkBtn).</summary>
        public const string CloseButton = "TimeLimitCloseButton";
    }

    /// <summary>
    /// Show the startup message (valid period, remaining time). English
    /// first; when the UI language differs, its text follows below a divider.
    /// </summary>
    public static void ShowStartup()
    {
        // The clock is read once and passed in, so the English and localised bodies show the same
        // remaining time.
        using var form = new TimeLimitForm(BuildText(lang => StartupText(lang, DateTimeOffset.Now)));
        form.ShowDialog();
    }

    /// <summary>
    /// Show the blocking message for an invalid / missing / expired /
    /// clock-rolled-back licence.
    /// </summary>
    public static void ShowBlocked(TimeLimitStatus status)
    {
        using var form = new TimeLimitForm(BuildText(lang => BlockedText(lang, status)));
        form.ShowDialog();
    }

    internal static string BuildText(Func<AppLanguage, string> bodyFor)
    {
        // English always comes first; in an English UI the body is shown once, with no divider.
        string en = bodyFor(AppLanguage.English);
        if (LocaleManager.Current == AppLanguage.English) return en;

        // Example: a non-English UI gives the English body, a blank line, "----", a blank line,
        // then the same message in the UI language.
        return en + Environment.NewLine + Environment.NewLine
            + "----" + Environment.NewLine + Environment.NewLine + bodyFor(LocaleManager.Current);
    }

    internal static string StartupText(AppLanguage lang, DateTimeOffset now)
    {
        var remaining = TimeLimitService.Remaining(now);
        var (days, hours) = TimeLimitService.SplitRemaining(remaining);
        // The expiry is shown in local time; with no expiry value the placeholder "-" is used.
        string expires = TimeLimitService.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-";

        string intro = LocaleManager.Get(IntroKey(TimeLimitService.Kind), lang);
        // The localised format string takes days as {0}, hours as {1} and the expiry text as {2}.
        string line2 = string.Format(LocaleManager.Get("TimeLimitRemaining", lang), days, hours, expires);
        return intro + Environment.NewLine + Environment.NewLine + line2;
    }

    internal static string BlockedText(AppLanguage lang, TimeLimitStatus status)
    {
        string expires = TimeLimitService.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-";
        // Any status not listed here, including an invalid licence, falls back to the invalid-file
        // message naming the licence file.
        string line = status switch
        {
            TimeLimitStatus.FileMissing => string.Format(LocaleManager.Get("TimeLimitBlockedMissing", lang), TimeLimitService.FileName),
            TimeLimitStatus.Expired => string.Format(LocaleManager.Get("TimeLimitBlockedExpired", lang), expires),
            TimeLimitStatus.ClockRolledBack => LocaleManager.Get("TimeLimitBlockedClock", lang),
            _ => string.Format(LocaleManager.Get("TimeLimitBlockedInvalid", lang), TimeLimitService.FileName),
        };
        string intro = LocaleManager.Get(IntroKey(TimeLimitService.Kind), lang);
        return intro + Environment.NewLine + Environment.NewLine + line;
    }

    internal static string BannerText(DateTimeOffset now)
    {
        var remaining = TimeLimitService.Remaining(now);
        var (days, hours) = TimeLimitService.SplitRemaining(remaining);
        // Unlike the dialogs, the banner uses only the current UI language, with no English copy.
        return string.Format(LocaleManager.Get("TimeLimitBanner"), days, hours);
    }

    /// <summary>
    /// Every kind other than Trial gets the tester introduction.
    /// </summary>
    private static string IntroKey(TimeLimitKind kind)
        => kind == TimeLimitKind.Trial ? "TimeLimitTrialIntro" : "TimeLimitTesterIntro";

    /// <summary>
    /// Built for one body text only; the static Show methods own and dispose each instance.
    /// </summary>
    internal TimeLimitForm(string body)
    {
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
        Text = LocaleManager.Get("TimeLimitTitle");
        Name = "TimeLimitForm";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        // Match the app icon so the message dialog doesn't fall back to the
        // stock Form icon.
        UiLayout.ApplyAppIcon(this);

        int margin = UiLayout.FormMargin;
        int formWidth = UiLayout.Px(560);
        int bodyHeight = UiLayout.Px(300);
        int buttonWidth = UiLayout.Px(120);

        var bodyBox = new TextBox
        {
            Name = TimeLimitForm.AutomationIds.Body,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Left = margin,
            Top = margin,
            Width = formWidth - margin * 2,
            Height = bodyHeight,
            Text = body,
            BackColor = SystemColors.Window,
            TabStop = false
        };

        var closeBtn = new Button
        {
            Name = TimeLimitForm.AutomationIds.CloseButton,
            Width = buttonWidth,
            Height = UiLayout.ControlHeight,
            Text = LocaleManager.Get("OkBtn"),
            DialogResult = DialogResult.OK
        };
        // The control positions are worked out against formWidth before ClientSize is set, so they
        // do not depend on the form's default size.
        closeBtn.Left = formWidth - margin - closeBtn.Width;
        closeBtn.Top = bodyBox.Bottom + margin;

        Controls.Add(bodyBox);
        Controls.Add(closeBtn);

        AcceptButton = closeBtn;
        CancelButton = closeBtn;

        int clientH = closeBtn.Bottom + margin;
        ClientSize = new Size(formWidth, clientH);
        // Anchors are set only after ClientSize is final; setting them earlier would tie the
        // controls to the default form size and move them when the form is resized to fit.
        bodyBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        closeBtn.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        // The computed size becomes the minimum, so the form can grow but never hide the button or
        // shrink the text box below its laid-out height.
        MinimumSize = Size;

        Shown += (_, _) =>
        {
            // Focus goes to the button so Enter or Escape closes the dialog at once.
            closeBtn.Focus();
            // Read-only multiline: keep the caret at the start.
            bodyBox.Select(0, 0);
        };
    }
}
