/*
 * Shows a small non-modal explanation window while Google sign-in runs in the browser: localized
 * body text in a read-only, scrollable box, with a Cancel button under it. The Cancel button, Esc
 * (through CancelButton) and a user-initiated close such as Alt+F4 all go through RequestCancel.
 * RequestCancel disables the button before it invokes the supplied callback, so the callback runs
 * at most once. When the owning code closes the window it must call CloseByOwner, which sets a
 * flag first so the FormClosing handler does not report the close as a cancellation.
 */
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>Google 認証のブラウザ表示中にアプリ内で出す説明ウィンドウ。</summary>
internal sealed class GoogleAuthPromptForm : Form
{
    public static class AutomationIds
    {
        public const string Form = nameof(GoogleAuthPromptForm);
        public const string Body = "GoogleAuthPromptBody";
        public const string CancelButton = "GoogleAuthPromptCancelButton";
    }

    private const int ClientWidthPx = 520;
    private const int BodyHeightPx = 200;
    private const int CancelButtonMinWidthPx = 120;

    private readonly Action _onCancel;
    private readonly Button _cancelBtn;
    private bool _closingByOwner;

    internal static string BuildTitle() => LocaleManager.Get("GoogleAuthPromptTitle");

    internal static string BuildText(string? accountEmail = null)
    {
        var text = LocaleManager.Get("GoogleAuthPromptBody");
        if (!string.IsNullOrWhiteSpace(accountEmail))
        {
            var mismatch = string.Format(
                LocaleManager.Get("GoogleAuthPromptAccountLine"),
                accountEmail);
            // The account line goes above the standard body, separated by a blank line; a null,
            // empty or whitespace-only email leaves the body unchanged.
            text = mismatch + "\n\n" + text;
        }

        // CRLF is first collapsed to LF so existing CRLF pairs are not doubled, then every LF
        // becomes the platform newline, which a multiline TextBox needs to break lines.
        return text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }

    public GoogleAuthPromptForm(Action onCancel, string? accountEmail = null)
    {
        _onCancel = onCancel;
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);
        Text = BuildTitle();
        Name = nameof(GoogleAuthPromptForm);
        FormBorderStyle = FormBorderStyle.Sizable;
        ControlBox = false; // ×なし
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.Manual;
        UiLayout.ApplySubWindowStyle(this);

        var m = UiLayout.FormMargin;
        var clientWidth = UiLayout.Px(ClientWidthPx);

        // 複数行・編集不可・スクロール可。
        var bodyBox = new TextBox
        {
            Name = AutomationIds.Body,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Left = m,
            Top = m,
            Width = clientWidth - m * 2,
            Height = UiLayout.Px(BodyHeightPx),
            Text = BuildText(accountEmail),
            TabStop = false
        };
        _cancelBtn = new Button
        {
            Name = AutomationIds.CancelButton,
            Text = LocaleManager.Get("CancelBtn"),
            AutoSize = false
        };
        UiLayout.FitButton(_cancelBtn, Font, UiLayout.Px(CancelButtonMinWidthPx), 24);
        _cancelBtn.Height = UiLayout.ControlHeight;
        // Right-aligns the button with the body box: for a client width of 520 and a margin of 12,
        // a 120-wide button starts at 388.
        _cancelBtn.Left = clientWidth - m - _cancelBtn.Width;
        _cancelBtn.Top = bodyBox.Bottom + m;
        _cancelBtn.Click += (_, _) => RequestCancel();

        Controls.Add(bodyBox);
        Controls.Add(_cancelBtn);
        CancelButton = _cancelBtn;
        // The client area ends one margin below the button, so the form height follows from the
        // body height plus the button row.
        ClientSize = new System.Drawing.Size(clientWidth, _cancelBtn.Bottom + m);
        bodyBox.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
        _cancelBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // Taken after ClientSize is set, so the user can enlarge the window, with the anchored
        // body and button following, but cannot shrink it below the initial layout.
        MinimumSize = Size;
        ThemeManager.Apply(this);

        Shown += (_, _) =>
        {
            bodyBox.Select(0, 0); // 開いた直後は先頭にキャレット
        };
        FormClosing += (_, e) =>
        {
            // オーナーが閉じるときは取り消さない。
            // 利用者の Alt+F4 などは CloseReason.UserClosing で検出してキャンセル扱いにする。
            if (!_closingByOwner && e.CloseReason == CloseReason.UserClosing)
            {
                RequestCancel();
            }
        };
    }

    internal void CloseByOwner()
    {
        // The FormClosing handler checks this flag, so it must be set before Close is called or
        // the owner's close could be treated as a user cancel.
        _closingByOwner = true;
        Close();
    }

    private void RequestCancel()
    {
        // A disabled button means cancel was already requested; this keeps a button click followed
        // by a closing event from invoking the callback twice.
        if (!_cancelBtn.Enabled)
        {
            return;
        }

        _cancelBtn.Enabled = false;
        AppLog.Info(nameof(GoogleAuthPromptForm), "説明画面でキャンセルが押されました（Google ファイルを除いて検索を続行）。");
        _onCancel();
    }
}
