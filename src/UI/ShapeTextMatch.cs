/*
 * Holds a 1-based column and length within shape text. MatchedText slices that range, or is empty
 * when it does not fit.
 */
namespace Sylavo.UI
{
    /// <summary>
    /// 図形テキスト内の一致位置（1 始まりの桁と長さ）。
    /// </summary>
    internal readonly record struct ShapeTextMatch(string ShapeText, int Column, int Length)
    {
        internal const int NoPosition = 0;

        /// <summary>
        /// Example: text "abc", Column 3, Length 1 passes; Length 2 fails because 2+2 exceeds 3.
        /// </summary>
        internal bool HasPosition =>
            !string.IsNullOrEmpty(ShapeText) && Column >= 1 && Length > 0
            && Column - 1 + Length <= ShapeText.Length;

        internal string MatchedText =>
            HasPosition ? ShapeText.Substring(Column - 1, Length) : string.Empty;
    }
}
