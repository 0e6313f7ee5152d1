// Stands in for the Microsoft Store billing API (Windows.Services.Store: StoreContext, the app and
// add-on licences and the purchase request), which exists only on Windows for a Store package.
// Nothing is sold here: every licence answers "not active" and a purchase answers "not purchased".

namespace Windows.Services.Store;

public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

public sealed class StoreLicense
{
    internal StoreLicense(string skuStoreId, bool isActive)
    {
        SkuStoreId = skuStoreId;
        IsActive = isActive;
    }

    public string SkuStoreId { get; }
    public bool IsActive { get; }
}

public sealed class StoreAppLicense
{
    internal StoreAppLicense() { }

    public bool IsActive => false;
    public bool IsTrial => false;
    public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; } = new Dictionary<string, StoreLicense>();
}

public sealed class StorePurchaseResult
{
    internal StorePurchaseResult(StorePurchaseStatus status) => Status = status;

    public StorePurchaseStatus Status { get; }
    public Exception? ExtendedError => null;
}

public sealed class StoreContext
{
    private static readonly StoreContext Default = new();

    private StoreContext() { }

    public static StoreContext GetDefault() => Default;

    public Task<StoreAppLicense> GetAppLicenseAsync() => Task.FromResult(new StoreAppLicense());

    public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId) =>
        Task.FromResult(new StorePurchaseResult(StorePurchaseStatus.NotPurchased));
}
