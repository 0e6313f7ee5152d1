using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// UI fonts: the point sizes follow the user's text-size choice (<see cref="Scale"/>), and fonts
/// are shared per family, size and style, so callers never dispose them.
/// </summary>
internal static class UiFont
{
    /// <summary>The text-size choice in Options. The key saved in settings is the member name.</summary>
    public enum Scale
    {
        Small,
        Standard,
        Large,
    }

    private const float BaseStandard = 9f;
    private const float BaseNote = 8f;
    private const float BaseSubtitle = 12f;
    private const float BaseAppTitle = 16f;

    private static readonly Dictionary<(string Family, float Size, FontStyle Style), Font> _cache = new();

    public static Scale CurrentScale { get; private set; } = Scale.Standard;

    public static float CurrentScaleFactor => ScaleFactorOf(CurrentScale);

    public static float SizeStandard => BaseStandard * CurrentScaleFactor;
    public static float SizeNote => BaseNote * CurrentScaleFactor;
    public static float SizeSubtitle => BaseSubtitle * CurrentScaleFactor;
    public static float SizeAppTitle => BaseAppTitle * CurrentScaleFactor;

    public static float ScaleFactorOf(Scale scale) => scale switch
    {
        Scale.Small => 0.9f,
        Scale.Large => 1.25f,
        _ => 1f,
    };

    public static string KeyOf(Scale scale) => scale.ToString();

    /// <summary>An unknown or empty key reads as Standard.</summary>
    public static Scale ScaleFromKey(string? key) =>
        Enum.TryParse(key, ignoreCase: true, out Scale scale) && Enum.IsDefined(typeof(Scale), scale)
            ? scale
            : Scale.Standard;

    /// <summary>Windows built after this call read the new sizes; windows already built keep theirs.</summary>
    public static void ApplyScale(Scale scale) => CurrentScale = scale;

    /// <summary>The standard UI font in the given family.</summary>
    public static Font Get(string family) => Get(family, SizeStandard);

    public static Font Get(string family, float size, FontStyle style = FontStyle.Regular)
    {
        // Sizes are rounded to a tenth of a point so near-equal DPI products share one font.
        var key = (family, (float)Math.Round(size, 1), style);
        lock (_cache)
        {
            if (!_cache.TryGetValue(key, out var font))
            {
                font = new Font(family, key.Item2, style, GraphicsUnit.Point);
                _cache[key] = font;
            }
            return font;
        }
    }
}
