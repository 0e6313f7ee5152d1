/*
 * Returns true only for comment, shape, chart and external-link hits, the kinds that open the
 * workbook when no sheet is known.
 */
using Sylavo.Core.Models;

namespace Sylavo.UI
{
    /// <summary>
    /// シート無しのヒットでブックを開く種類かどうか。
    /// </summary>
    internal static class ExcelSheetlessJump
    {
        public static bool OpensBook(HitKind kind)
        {
            return kind is HitKind.Comment or HitKind.Shape or HitKind.Chart
                or HitKind.ExternalLink;
        }
    }
}
