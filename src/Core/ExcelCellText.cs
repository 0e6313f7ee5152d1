/*
 * Keeps the leading MaxChars characters of a string; a string already within the limit is returned
 * as the same instance.
 */
using System.Buffers;
using System.Text.Json;
using NPOI.OpenXmlFormats.Dml.Chart;
using NPOI.POIFS.FileSystem;
using NPOI.POIFS.Properties;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using static System.Math;

namespace Sylavo.Core;

/// <summary>
/// Excel の 1 セルに入る文字数の上限（32,767 文字）で文字列を切り詰める。
/// </summary>
internal static class ExcelCellText
{
    internal const int MaxChars = 32_767;

    /// <summary>
    /// Length counts UTF-16 code units, so a surrogate pair at the cut is split; a 40,000-char
    /// string keeps its first 32,767.
    /// </summary>
    internal static string Clip(string s) => s.Length <= MaxChars ? s : s[..MaxChars];

}
