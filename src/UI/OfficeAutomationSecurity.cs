using System;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Office で文書を COM オートメーションして開く直前の AutomationSecurity 設定を
/// 1 か所にまとめる。
///
/// 値の定義: msoAutomationSecurityLow（マクロすべて有効）= 1 ／
/// msoAutomationSecurityByUI（UI の設定に従う）= 2 ／
/// msoAutomationSecurityForceDisable（マクロすべて無効）= 3。
/// 2 を使い、反映できない場合は Open しない。
/// </summary>
internal static class OfficeAutomationSecurity
{
    public const int MsoAutomationSecurityLow = 1;
    public const int MsoAutomationSecurityByUI = 2;
    public const int MsoAutomationSecurityForceDisable = 3;

    /// <summary>
    /// AutomationSecurity を By UI=2 に設定する。設定・読み戻しができない場合や、
    /// 読み戻した値が Low のままの場合は例外とする。
    /// </summary>
    public static void ApplyByUI(object app, string context)
    {
        try
        {
            // PowerPoint / Word の Application.AutomationSecurity を late-bind で設定。
            dynamic d = app;
            d.AutomationSecurity = MsoAutomationSecurityByUI;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"{context}/AutomationSecurity", ex);
            // Every failure is rethrown as InvalidOperationException, so callers catch one type
            // and skip opening the document.
            throw new InvalidOperationException("AutomationSecurity を設定できないため COM で文書を開かない", ex);
        }

        int current;
        try
        {
            dynamic d = app;
            // Reads the value back, because a set that raises no error may still leave the value
            // unchanged.
            current = (int)d.AutomationSecurity;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"{context}/AutomationSecurity(read)", ex);
            throw new InvalidOperationException("AutomationSecurity を確認できないため COM で文書を開かない", ex);
        }

        // 設定直後の読み取りで低（マクロ全有効）のままなら開かない。
        if (current == MsoAutomationSecurityLow)
        {
            AppLog.Warn($"{context}/AutomationSecurity",
                "設定後も Low（全マクロ有効）のまま＝COM で文書を開かない");
            throw new InvalidOperationException("AutomationSecurity が Low のままのため COM で文書を開かない");
        }
    }
}
