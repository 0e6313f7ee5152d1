// Stands in for the ad service that fills the free edition's banner. No ads are served here:
// the slots are the app's own upsell text and a blank placeholder image (stubs/Ads/AdBlank.png).

namespace Sylavo.UI;

/// <summary>One banner slot: a locale key for its text, an embedded image and a site path to open on click; each may be absent.</summary>
internal sealed record AdSlot(string? TextKey, string? ImageResourceName, string? LinkPath);

internal static class AdSlots
{
    public static readonly AdSlot[] All =
    [
        new AdSlot("AdUpsellText", null, null),
        new AdSlot(null, "Sylavo.Ads.AdBlank.png", ""),
    ];

    /// <summary>The slot after <paramref name="index"/>, back to the first after the last.</summary>
    public static int NextIndex(int index) => (index + 1) % All.Length;
}
