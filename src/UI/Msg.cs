/*
 * Shows localized message boxes: the Warn, Info and Error variants each pick a heading key and an
 * icon, build the body with BuildText and pass both to LocalizedMessageBox.Show. ErrorLocalized
 * skips BuildText and shows an already-built body under the error heading. BuildText looks the
 * text up by key and formats it only when arguments are given. UnexpectedErrorKey switches between
 * two message keys depending on whether error-level logging is on.
 */
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// メッセージボックスをすべて LocalizedMessageBox 表示にするファサード。
///
/// 見出しは locale.properties のキー（MsgError / MsgConfirm）から引く。
///
/// 引数付きの文言は <see cref="BuildText"/> でテキストを組み立てる。
/// </summary>
internal static class Msg
{
    /// <summary>
    /// Heading used by Warn and Info when the caller gives no heading key.
    /// </summary>
    private const string DefaultHeadingKey = "MsgConfirm";
    /// <summary>
    /// Heading shared by Error and ErrorLocalized.
    /// </summary>
    private const string ErrorHeadingKey = "MsgError";

    /// <summary>
    /// 予期せぬエラー文言キーを返す。
    /// エラーログが有効（<see cref="AppLog.IsEnabled(AppLog.Level)"/>）な時だけ、ログ出力の併記がある文言にする。
    /// </summary>
    public static string UnexpectedErrorKey => UnexpectedErrorKeyFor(AppLog.IsEnabled(AppLog.Level.Error));

    /// <summary>
    /// <see cref="UnexpectedErrorKey"/> の判定本体。AppLog 状態を直接読む
    /// プロパティから切り離し、分岐だけを検証できるようにする。
    /// </summary>
    internal static string UnexpectedErrorKeyFor(bool logEnabled) =>
        logEnabled ? "MsgUnexpectedError" : "MsgUnexpectedErrorNoLog";

    public static void Warn(IWin32Window owner, string textKey, params object[] args) =>
        Show(owner, textKey, DefaultHeadingKey, MessageBoxIcon.Warning, args);

    public static void WarnWithHeading(IWin32Window owner, string textKey, string headingKey, params object[] args) =>
        Show(owner, textKey, headingKey, MessageBoxIcon.Warning, args);

    public static void Info(IWin32Window owner, string textKey, params object[] args) =>
        Show(owner, textKey, DefaultHeadingKey, MessageBoxIcon.Information, args);

    public static void InfoWithHeading(IWin32Window owner, string textKey, string headingKey, params object[] args) =>
        Show(owner, textKey, headingKey, MessageBoxIcon.Information, args);

    public static void Error(IWin32Window owner, string textKey, params object[] args) =>
        Show(owner, textKey, ErrorHeadingKey, MessageBoxIcon.Error, args);

    /// <summary>
    /// エラー表示（見出し「エラー」）だが本文は組み済みのローカライズ文字列を渡す経路。
    /// 本文は String.Format を通さずそのまま表示する。
    /// </summary>
    public static void ErrorLocalized(IWin32Window owner, string localizedText)
    {
        LocalizedMessageBox.Show(owner, localizedText, LocaleManager.Get(ErrorHeadingKey), MessageBoxIcon.Error);
    }

    /// <summary>
    /// 引数付き文言キーから本文テキストだけを組み立てる（MessageBox 表示は行わない）。
    /// プレースホルダが足りない等で <see cref="string.Format(string, object[])"/> が失敗した場合は
    /// プレースホルダ込みの生テキストを返す（fail safe・ログは <see cref="AppLog.Error"/> に残す）。
    /// </summary>
    internal static string BuildText(string textKey, params object[] args)
    {
        var text = LocaleManager.Get(textKey);
        // Without arguments the looked-up text is returned unformatted, so braces in it are shown
        // literally and cannot throw.
        if (args.Length == 0) return text;
        try
        {
            // Example: the text "{0} of {1}" with the single argument "a" refers to index 1, which
            // is past the end of args, so string.Format throws FormatException.
            return string.Format(text, args);
        }
        catch (FormatException ex)
        {
            // The key and the exception message are logged, then the raw text with its
            // placeholders is returned, so the box is still shown.
            AppLog.Error("Msg.BuildText", $"{textKey}: {ex.Message}");
            return text;
        }
    }

    // --- 内部 ---

    private static void Show(IWin32Window owner, string textKey, string headingKey, MessageBoxIcon icon, object[] args)
    {
        // Formatting failures are handled inside BuildText, so Show always reaches the display
        // call with some text.
        var text = BuildText(textKey, args);
        LocalizedMessageBox.Show(owner, text, LocaleManager.Get(headingKey), icon);
    }
}
