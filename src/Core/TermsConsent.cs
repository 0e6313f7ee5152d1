namespace Sylavo.Core;

/// <summary>
/// First-run consent to the OCR provider terms. Pure logic; saving the setting is the
/// caller's job.
/// </summary>
public static class TermsConsent
{
    /// <summary>The OCR provider terms version this build ships.</summary>
    public const string CurrentVersion = "20260813";

    /// <summary>The minimum terms version this build asks consent for.</summary>
    public const string RequiredVersion = "20260813";

    /// <summary>The value for "never accepted yet / declined".</summary>
    public const string NotAccepted = "";

    /// <summary>True only if <paramref name="acceptedVersion"/> is well-formed
    /// (<see cref="IsWellFormed"/>) and not older than <see cref="RequiredVersion"/>
    /// (ordinal comparison). A malformed or blank value is never treated as consent.</summary>
    public static bool IsAccepted(string acceptedVersion)
        => IsWellFormed(acceptedVersion)
           && string.CompareOrdinal(acceptedVersion, RequiredVersion) >= 0;

    /// <summary>True when the version starts with 8 decimal ASCII digits ("yyyyMMdd");
    /// anything after them is allowed. Not parsed as a date: only used to reject garbage
    /// so consent is asked for again.</summary>
    internal static bool IsWellFormed(string version)
    {
        // The length check comes first so the digit loop never indexes past the end.
        if (version is null || version.Length < 8)
            return false;
        // Only '0' to '9' count, so full-width and other Unicode digits fail. With 8 such digits
        // first, ordinal order matches date order: "20260901" is above "20260813".
        for (var i = 0; i < 8; i++)
            if (!char.IsAsciiDigit(version[i]))
                return false;
        // A suffix is not checked; it sorts after the bare date and FormatVersion keeps it:
        // "20260813b" shows as "2026-08-13b".
        return true;
    }

    /// <summary>True only when a "decline" press should persist the explicit
    /// <see cref="NotAccepted"/> marker: a settings file created fresh by this start-up
    /// already holds the default, so nothing needs writing there.</summary>
    internal static bool ShouldSaveDecline(bool settingsCreatedNew) => !settingsCreatedNew;

    /// <summary>Display-only reshaping of a "yyyyMMdd" version into "yyyy-MM-dd" plus any
    /// suffix. Returned unchanged for anything that is not well-formed.</summary>
    internal static string FormatVersion(string version)
        => IsWellFormed(version) ? $"{version[..4]}-{version.Substring(4, 2)}-{version.Substring(6, 2)}{version[8..]}" : version;
}
