using System;
using System.Collections.Generic;

namespace Sylavo.UI;

internal static class ExcelDefinedNameJump
{
    private const string BuiltinPrefix = "_xlnm.";

    private static readonly DefinedNameScope[] SheetThenWorkbook = [DefinedNameScope.Sheet, DefinedNameScope.Workbook];
    private static readonly DefinedNameScope[] WorkbookOnly = [DefinedNameScope.Workbook];

    /// <summary>
    /// With no sheet name only workbook scope applies. Otherwise the sheet-scoped name is tried
    /// before the workbook one.
    /// </summary>
    internal static IReadOnlyList<DefinedNameScope> LookupOrder(string? sheetName) =>
        string.IsNullOrEmpty(sheetName) ? WorkbookOnly : SheetThenWorkbook;

    // `_xlnm.Print_Area` and kin are builtin bookkeeping, not authored names. Blank text cannot name anything.
    internal static bool CanLookUpName(string? definedName) =>
        !string.IsNullOrWhiteSpace(definedName) && !definedName!.StartsWith(BuiltinPrefix, StringComparison.Ordinal);

    internal static bool IsRangeReference(string? refersTo)
    {
        if (string.IsNullOrWhiteSpace(refersTo))
            return false;
        string text = refersTo!.Trim();
        if (text.StartsWith('='))
            text = text[1..];
        if (text.Contains("#REF!", StringComparison.Ordinal))
            return false; // a deleted range can never be selected; the nav cell is the only honest landing
        // Text inside a quoted sheet name may legally hold '!', so the reference's own '!' is the
        // first one outside them. A '[' before it marks an external workbook — unselectable here.
        int bang = -1;
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // A doubled quote inside a sheet name toggles twice, so the quoted state stays right.
            if (ch == '\'') { quoted = !quoted; continue; }
            // A function allocates no storage and is not selectable; a row or column (`A:A`) still lands.
            // A '(' inside a quoted sheet name is only part of the name.
            if (ch == '(' && !quoted)
                return false;
            if (ch == '!' && !quoted && bang < 0)
                bang = i;
        }
        // A '!' at the start leaves no sheet part, and one at the end, as in "Sheet1!", leaves no
        // address.
        if (bang <= 0 || bang == text.Length - 1)
            return false;
        return !text[..bang].Contains('[');
    }

    internal static DefinedNameJumpStep Plan(string? definedName, string? navCell) =>
        CanLookUpName(definedName) ? DefinedNameJumpStep.SelectNamedRange : Fallback(navCell);

    internal static DefinedNameJumpStep PlanForReference(string? refersTo, string? navCell) =>
        IsRangeReference(refersTo) ? DefinedNameJumpStep.SelectNamedRange : Fallback(navCell);

    /// <summary>
    /// Without a nav cell the jump can only activate the sheet.
    /// </summary>
    internal static DefinedNameJumpStep Fallback(string? navCell) =>
        string.IsNullOrEmpty(navCell) ? DefinedNameJumpStep.ActivateSheetOnly : DefinedNameJumpStep.SelectNavCell;
}
