/*
 * Maps a match found in stored shape text onto the text read from the open workbook. It yields
 * either a 0-based offset or a 1-based start and length for selection.
 */
using System;
using Sylavo.Core;

namespace Sylavo.UI
{
    /// <summary>
    /// 図形テキストの一致位置を、開いているブック側のテキストの文字範囲へ対応付ける。
    /// </summary>
    internal static class ExcelShapeCharacterJump
    {
        /// <summary>
        /// 一致文字列の 0 始まりの位置。元の桁で一致しなければ先頭から探し、無ければ -1。
        /// </summary>
        internal static int ResolveOffset(string comText, ShapeTextMatch match)
        {
            if (string.IsNullOrEmpty(comText) || !match.HasPosition)
                return -1;

            var text = match.MatchedText;
            var offset = match.Column - 1;
            // Example: ShapeText "abcabc" with Column 4 and Length 3 gives offset 3. If comText is
            // "zabc", 3+3 exceeds 4, so the ordinal search below returns 1.
            if (offset + text.Length <= comText.Length
                && string.CompareOrdinal(comText, offset, text, 0, text.Length) == 0)
                return offset;

            return comText.IndexOf(text, StringComparison.Ordinal);
        }

        /// <summary>
        /// 選択する文字範囲（1 始まりの開始と長さ）。位置が無ければ (1, 0)。
        /// </summary>
        internal static (int, int) PlanCharacterRange(string comText, ShapeTextMatch match)
        {
            var offset = ResolveOffset(comText, match);
            if (offset < 0)
                return (1, 0);

            // The 0-based offset becomes a 1-based start before clamping to the text length.
            return TextRangeClamp.Clamp(offset + 1, match.Length, comText.Length);
        }
    }
}
