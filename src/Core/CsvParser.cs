/*
 * Reads CSV text into rows of string fields. ReadRows decodes the whole stream into one string
 * through TextEncoding. ParseRows then walks that string one character at a time, tracking whether
 * it is inside quotes, and yields each row when a line break outside quotes ends it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sylavo.Core;

/// <summary>
/// RFC4180 準拠レベルの CSV 文字列解析。
/// クォートの扱い・CRLF を処理する。
/// </summary>
public static class CsvParser
{
    /// <summary>ストリームを行単位で CSV パースし、各行のセル列挙を返す（遅延）</summary>
    public static IEnumerable<List<string>> ReadRows(Stream stream)
    {
        // The stream is read in full as soon as ReadRows is called; only the parsing is deferred.
        var text = TextEncoding.ReadAllText(stream);
        return ParseRows(text);
    }

    /// <summary>
    /// CSV テキストを行単位でパースする（遅延）。行末は CRLF / LF / CR のいずれも行区切りとして認識する。
    /// クォート内の "" は " 1 字、フィールド先頭以外の " はそのまま文字として扱う。
    /// </summary>
    public static IEnumerable<List<string>> ParseRows(string text)
    {
        // A new list is made after each yield, so rows already handed out are never changed
        // afterwards.
        var row = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var rowStarted = false;
        var i = 0;
        var n = text.Length;
        while (i < n)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < n && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i += 2;
                    }
                    else
                    {
                        // After a closing quote, any characters before the next comma join the
                        // same field. For example, "ab"c, gives abc.
                        inQuotes = false;
                        i++;
                    }
                }
                else
                {
                    field.Append(c);
                    i++;
                }
                continue;
            }

            switch (c)
            {
                case '"':
                    // A quote opens a quoted field only at the start of a field, so a"b is kept as
                    // the three characters a"b.
                    if (field.Length == 0) inQuotes = true;
                    else field.Append(c);
                    rowStarted = true;
                    i++;
                    break;
                case ',':
                    row.Add(field.ToString());
                    field.Clear();
                    rowStarted = true;
                    i++;
                    break;
                case '\n':
                // Line breaks inside quotes never reach this branch, so they stay part of the
                // field.
                case '\r':
                    i++;
                    // CRLF is consumed as a single break. An empty line yields a row with one
                    // empty field: "a\n\nb" gives [a], [""], [b].
                    if (c == '\r' && i < n && text[i] == '\n') i++;
                    row.Add(field.ToString());
                    field.Clear();
                    yield return row;
                    row = new List<string>();
                    rowStarted = false;
                    break;
                default:
                    field.Append(c);
                    rowStarted = true;
                    i++;
                    break;
            }
        }
        // This emits a last row that has no line break after it. A trailing break does not add an
        // empty row, because the flags were reset. An unclosed quote keeps its text as the final
        // field.
        if (rowStarted || field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            yield return row;
        }
    }
}
