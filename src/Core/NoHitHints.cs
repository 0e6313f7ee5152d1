namespace Sylavo.Core;

/// <summary>
/// Why a zero-result search may have missed, as an ordered list of hint keys. The fallback is always
/// non-empty so the message area never lands on a blank line. Pure function, no UI, so the priority
/// order and the cap stay testable.
/// </summary>
public static class NoHitHints
{
    public const int MaxHints = 5;
    public const string GenericKey = "HintGeneric";

    /// <summary>Shown when nothing was scanned at all.</summary>
    public const string NoFilesScannedKey = "HintNoFilesScanned";

    /// <summary>The key used for the SomeKindOff hint instead of <c>HintKindOff</c> when the image
    /// tab is shown.</summary>
    public const string KindOffOcrKey = "HintKindOff_Ocr";

    /// <summary>The snapshot of option states the hints are selected from. The application fills this from its panels.</summary>
    public readonly record struct State(
        bool NoFilesScanned = false,
        bool UseRegex = false,
        bool ExactMatch = false,
        bool SomeKindOff = false,
        bool RecursiveOff = false,
        bool SomeFormatOff = false,
        bool CaseSensitive = false,
        bool DistinguishWidth = false,
        bool SomeCellTargetOff = false,

        // When set, SomeKindOff picks HintKindOff_Ocr instead of HintKindOff.
        bool ImageTabShown = false);

    /// <summary>Pick the hints that plausibly explain a miss, in priority order, capped at five.</summary>
    public static IReadOnlyList<string> Select(State state)
    {
        // Whether the current state makes a hint plausible, and its key. Order is display priority.
        (bool Applies, string Key)[] conditions =
        [
            (state.NoFilesScanned, NoFilesScannedKey),
            (state.UseRegex, "HintRegexOn"),
            (state.ExactMatch, "HintExactMatchOn"),
            (state.SomeKindOff, state.ImageTabShown ? KindOffOcrKey : "HintKindOff"),
            (state.RecursiveOff, "HintRecursiveOff"),
            (state.SomeFormatOff, "HintFormatOff"),
            (state.CaseSensitive, "HintCaseSensitiveOn"),
            (state.DistinguishWidth, "HintWidthOn"),
            (state.SomeCellTargetOff, "HintCellTargetOff"),
        ];

        var hints = new List<string>(MaxHints);
        foreach ((bool applies, string key) in conditions)
        {
            if (!applies) continue;
            hints.Add(key);
            // Stopping at the cap drops lower-priority hints even when they apply.
            if (hints.Count == MaxHints) return hints;
        }

        // The generic key appears only when no other hint applied, so it is never mixed in with
        // specific hints.
        if (hints.Count == 0) hints.Add(GenericKey); // never an empty message area
        return hints;
    }
}
