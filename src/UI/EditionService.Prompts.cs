using Sylavo.Core;
using Windows.Services.Store;

namespace Sylavo.UI;

// 無料版で Pro 機能に触れたときの案内と、Store での購入。
internal static partial class EditionService
{
    /// <summary>Tells the user that <paramref name="featureText"/> needs the Pro edition.</summary>
    public static void RequirePro(IWin32Window owner, string featureText) =>
        Msg.Info(owner, "MsgProRequired", featureText);

    /// <summary>
    /// Asks the Store to sell the add-on. A bought (or already owned) add-on unlocks Pro at once;
    /// a cancelled purchase changes nothing.
    /// </summary>
    public static async Task PurchaseUnlockAsync(IWin32Window owner)
    {
        if (IsPro) return;
        StorePurchaseResult result;
        try
        {
            result = await StoreContext.GetDefault().RequestPurchaseAsync(AppInfo.StoreAddonId);
        }
        catch (Exception ex)
        {
            AppLog.Warn("EditionService.PurchaseUnlockAsync", ex);
            Msg.Error(owner, "MsgPurchaseFailed");
            return;
        }
        switch (result.Status)
        {
            case StorePurchaseStatus.Succeeded:
            case StorePurchaseStatus.AlreadyPurchased:
                SetPurchased();
                Msg.Info(owner, "MsgPurchaseThanks");
                break;
            case StorePurchaseStatus.NotPurchased:
                break;
            default:
                AppLog.Warn("EditionService.PurchaseUnlockAsync", result.Status + " " + result.ExtendedError?.Message);
                Msg.Error(owner, "MsgPurchaseFailed");
                break;
        }
    }
}
