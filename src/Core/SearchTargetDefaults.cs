/*
 * Resets parts of AppSettings by creating a throwaway AppSettings and copying its initial values
 * into the given object.
 */
using System.Collections.Generic;
using System.Linq;

namespace Sylavo.Core;

/// <summary>
/// 検索対象・起動アプリの設定を既定値に戻す処理。既定値は新しい <see cref="AppSettings"/> の
/// フィールドイニシャライザから取り、複製して設定へ流し込む。
/// </summary>
public static class SearchTargetDefaults
{
    /// <summary>検索対象設定を初期値(<see cref="AppSettings.DisabledSearchTargets"/>・<see cref="AppSettings.CustomTextExtensions"/>)に戻す。</summary>
    public static void ResetSearchTargets(AppSettings settings)
    {
        var defaults = new AppSettings();
        // ToList gives the settings object its own copies, so later edits to settings never touch
        // the defaults instance's collections.
        settings.DisabledSearchTargets = defaults.DisabledSearchTargets.ToList();
        settings.CustomTextExtensions = defaults.CustomTextExtensions.ToList();
    }

    /// <summary>起動アプリ設定を初期値(<see cref="AppSettings.LaunchApps"/>)に戻す。</summary>
    public static void ResetLaunchApps(AppSettings settings)
    {
        var defaults = new AppSettings();
        // This copy constructor uses the default key comparer, not whatever comparer the source
        // dictionary was created with.
        settings.LaunchApps = new Dictionary<string, string>(defaults.LaunchApps);
    }
}
