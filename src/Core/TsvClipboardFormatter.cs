/*
 * Turns rows of strings into tab-separated text for the clipboard, with tabs between cells and
 * CRLF after every row, the last included. Each cell is sanitized by FormulaInjectionGuard and
 * then quoted when needed.
 */
using System.Text;

namespace Sylavo.Core;

public static class TsvClipboardFormatter
{
    public static string Format(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        // Rows are written as they are, with no padding, so rows of different lengths stay ragged.
        foreach (IReadOnlyList<string> row in rows)
        {
            for (int c = 0; c < row.Count; c++)
            {
                if (c > 0) sb.Append('\t');
                sb.Append(EscapeCell(row[c]));
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    internal static string EscapeCell(string value)
    {
        value = FormulaInjectionGuard.Sanitize(value);
        // For example, a"b becomes "a""b", and a cell holding a tab or line break is wrapped in
        // quotes.
        if (value.IndexOfAny(QuoteTriggers) >= 0)
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    private static readonly char[] QuoteTriggers = { '\t', '\n', '\r', '\"' };
}
