namespace Sylavo.Core.Ocr;

/// <summary>The OCR part of the settings: the switch, and the languages kept as codes "cjk" and "ko".</summary>
public static class OcrSettings
{
    public static bool IsEnabled(AppSettings settings) => settings.OcrEnabled;

    /// <summary>Unknown codes are ignored; nothing known gives None.</summary>
    public static OcrLanguage Parse(IEnumerable<string>? codes)
    {
        var languages = OcrLanguage.None;
        foreach (var code in codes ?? [])
        {
            if (code == "cjk") languages |= OcrLanguage.Cjk;
            else if (code == "ko") languages |= OcrLanguage.Korean;
        }
        return languages;
    }

    /// <summary>A Korean UI reads Korean; the others read with the CJK model, which also covers Latin text.</summary>
    public static OcrLanguage DefaultFor(AppLanguage uiLanguage)
        => uiLanguage == AppLanguage.Korean ? OcrLanguage.Korean : OcrLanguage.Cjk;

    /// <summary>The stored choice, or the UI language's default when none is stored.</summary>
    public static OcrLanguage Languages(AppSettings settings, AppLanguage uiLanguage)
    {
        var languages = Parse(settings.OcrLanguages);
        return languages == OcrLanguage.None ? DefaultFor(uiLanguage) : languages;
    }
}
