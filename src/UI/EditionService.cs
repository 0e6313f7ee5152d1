using System.Runtime.InteropServices;
using Sylavo.Core;
using Windows.Services.Store;

namespace Sylavo.UI;

/// <summary>
/// 製品エディション（無料版 / Pro）。Pro は Microsoft Store のアドオン（<see cref="AppInfo.StoreAddonId"/>）の購入で解放される。
/// 無料版: 検索の種類は一度に1つ、テーマは既定の Light だけ、広告帯を出す。
/// </summary>
internal static partial class EditionService
{
    /// <summary>The theme every edition may use; ApplyEdition falls back to it.</summary>
    private const string FreeThemeKey = "Light";

    private static bool? _pro;
    private static bool? _proOverride;
    private static readonly Lazy<bool> StorePackaged = new(HasPackageIdentity);

    /// <summary>Raised after the edition changes, for example after a purchase.</summary>
    public static event Action? EditionChanged;

    /// <summary>
    /// The add-on licence is asked for once and kept for the process; a test override wins.
    /// </summary>
    public static bool IsPro => _proOverride ?? (_pro ??= QueryAddOnLicense());

    /// <summary>Pro features (all kinds at once, every theme, custom extensions) are unlocked.</summary>
    public static bool IsFeatureUnlocked => IsPro;

    /// <summary>The free edition shows the ad banner.</summary>
    public static bool ShowAds => !IsFeatureUnlocked;

    /// <summary>
    /// The edition only changes through a Store purchase, so it is shown where the app runs as a
    /// Store package.
    /// </summary>
    public static bool ShowEditionInfo => IsStorePackaged;

    public static bool IsStorePackaged => StorePackaged.Value;

    public static bool IsThemeAllowed(string key) => IsFeatureUnlocked || key == FreeThemeKey;

    // テスト用に一時的に Pro を上書きし、Dispose で元の値へ戻す。
    internal static IDisposable OverrideProForTest(bool pro)
    {
        bool? saved = _proOverride;
        _proOverride = pro;
        return new Restore(() => _proOverride = saved);
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    private static bool QueryAddOnLicense()
    {
        try
        {
            StoreAppLicense license = Task.Run(() => StoreContext.GetDefault().GetAppLicenseAsync()).GetAwaiter().GetResult();
            return license.AddOnLicenses.TryGetValue(AppInfo.StoreAddonId, out StoreLicense? addOn) && addOn.IsActive;
        }
        catch (Exception ex)
        {
            // A licence that cannot be read counts as the free edition.
            AppLog.Warn("EditionService.QueryAddOnLicense", ex);
            return false;
        }
    }

    /// <summary>Marks the add-on as bought and tells the open windows.</summary>
    private static void SetPurchased()
    {
        _pro = true;
        EditionChanged?.Invoke();
    }

    // パッケージ ID を持つ（Store からインストールされた）プロセスか。
    private static bool HasPackageIdentity()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        try
        {
            uint length = 0;
            // Without a package the call answers APPMODEL_ERROR_NO_PACKAGE; with one it asks for a buffer.
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Windows 7 and older have no package identity at all.
            return false;
        }
    }

    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);
}
