namespace Sylavo.Core;

/// <summary>
/// 数式インジェクション対策を、セルの値を出力する経路で共通の1か所にまとめる。
/// </summary>
public static class FormulaInjectionGuard {
    /// <summary>
    /// OWASP の CSV Injection / Formula Injection Defense Cheat Sheet に挙げられる先頭文字。
    /// <c>=</c> <c>+</c> <c>-</c> <c>@</c>に加えて、<c>\t</c>（タブ文字）と<c>\r</c>（キャリッジリターン）も
    /// 無効化対象に含める。
    /// </summary>
    public static readonly char[] Triggers = ['=', '+', '-', '@', '\t', '\r'];

    /// <summary>
    /// 値の先頭文字が<see cref="Triggers"/>のいずれかなら、先頭に&apos;を挿し込んで無効化した値を返す
    /// （そうでなければ入力をそのまま返す）。
    /// </summary>
    public static string Sanitize(string value) =>
        value.Length > 0 && Array.IndexOf(Triggers, value[0]) >= 0 ? "'" + value : value;
}
