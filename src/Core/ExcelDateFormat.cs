/*
 * Turns a spreadsheet number-format code and a date serial into display text. TryFormat cuts the
 * code to its first section with FirstSection. Tokenize then splits that section into typed
 * tokens, decides whether each m is a minute or a month, and takes a name culture from any [$...]
 * tag. TryFormat rounds the serial to the finest fraction of a second the tokens ask for and
 * appends each token's rendering in order. The Japanese calendar is built only when an era token
 * is present, and weekday names always come from ja-JP.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Sylavo.Core;

/// <summary>
/// 表示形式コード（yyyy/m/d など）に従って日付シリアル値を文字列にする。
/// 時刻のみの表示形式（h:mm など）も扱える。
/// </summary>
public static class ExcelDateFormat
{
    /// <summary>
    /// 表示形式コードが日付書式かどうかを判定する。
    /// 時刻のみの書式（h:mm など）も真と判定する。
    /// </summary>
    public static bool IsDateFormatCode(string code)
    {
        // A null or empty code is never a date format.
        if (string.IsNullOrEmpty(code))
        {
            return false;
        }
        // Quoted text, bracketed tags and the character after a backslash are skipped, so only
        // bare letters count, and the first d, h, s, y or m in any case decides true. For example
        // "[h]:mm" is true through its bare m, while "0.00" and "General" are false.
        for (var i = 0; i < code.Length; i++)
        {
            var ch = code[i];
            if (ch == '"')
            {
                // Steps past the opening quote and stops on the closing one; the loop's own
                // increment then moves past it.
                i++;
                while (i < code.Length && code[i] != '"')
                {
                    i++;
                }
            }
            else if (ch == '[')
            {
                // Stops on the ']' so the loop increment moves past it; an unclosed bracket
                // consumes the rest of the code.
                while (i < code.Length && code[i] != ']')
                {
                    i++;
                }
            }
            else if (ch == '\\')
            {
                // Skips the escaped character so that a letter after a backslash is not counted.
                i++;
            }
            else if (char.ToLowerInvariant(ch) is 'd' or 'h' or 's' or 'y' or 'm')
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 表示形式コードに従って <paramref name="serial"/> を文字列にする。
    /// 時刻のみの表示形式（h:mm など）も扱える。
    /// </summary>
    public static bool TryFormat(double serial, string code, CultureInfo culture, out string result)
    {
        result = string.Empty;
        // Empty codes and serials below 0 or at or above 2958466 are refused before any work is
        // done.
        if (string.IsNullOrEmpty(code) || serial < 0 || serial >= 2958466)
        {
            return false;
        }
        // Only the part before the first separating ';' is used, so later sections never apply.
        var section = FirstSection(code);
        if (section.Trim().Equals("General", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!Tokenize(section, culture, out var tokens, out var nameCulture))
        {
            return false;
        }
        // A code made only of literal text, such as a single quoted string, is not treated as a
        // date format.
        if (!tokens.Any(t => t.Kind != Kind.Literal))
        {
            return false;
        }

        var hasAmPm = tokens.Any(t => t.Kind == Kind.AmPm);
        var hasEra = tokens.Any(t => t.Kind == Kind.Era);
        // The number of fraction digits is the longest ".0" run after seconds, or 0 when there is
        // none.
        var fractionSeconds = tokens.Where(t => t.Kind == Kind.Fraction).Select(t => t.Len).DefaultIfEmpty(0).Max();
        DateTime date;
        try
        {
            // Converts the serial to seconds and rounds it to the shown precision before building
            // the date, so carries reach the larger fields. Serial 0.99999999 is 86399.99914 s,
            // which with no fraction rounds to 86400 s and shows as 0:00:00 of the next day, not
            // 23:59:59.
            var step = fractionSeconds == 0 ? 1d : Math.Pow(10, -fractionSeconds);
            var rounded = Math.Round(serial * 86400 / step) * step;
            // Adds ticks to the serial-zero base, so serial 1.5 gives 1899-12-31 12:00. A result
            // past DateTime's range throws ArgumentOutOfRangeException, which the catch below
            // receives as an ArgumentException.
            date = DateTime.FromOADate(0).AddTicks((long)Math.Round(rounded * TimeSpan.TicksPerSecond));
        }
        catch (ArgumentException)
        {
            return false;
        }

        var jaCulture = CultureInfo.GetCultureInfo("ja-JP");
        JapaneseCalendar? jaCalendar = null;
        DateTimeFormatInfo? eraFormat = null;
        // The calendar and an era-aware copy of the ja-JP formats exist only when a g token is
        // present; the Era case relies on both being non-null then.
        if (hasEra)
        {
            jaCalendar = new JapaneseCalendar();
            eraFormat = (DateTimeFormatInfo)jaCulture.DateTimeFormat.Clone();
            eraFormat.Calendar = jaCalendar;
        }

        var sb = new StringBuilder();
        foreach (var token in tokens)
        {
            switch (token.Kind)
            {
                case Kind.Literal:
                    sb.Append(token.Text);
                    break;
                case Kind.Year:
                    // Any y run longer than two gives the full year; y or yy give two digits, so
                    // 2024 shows as 24.
                    sb.Append(token.Len > 2 ? date.Year.ToString(CultureInfo.InvariantCulture) : (date.Year % 100).ToString("00", CultureInfo.InvariantCulture));
                    break;
                case Kind.EraYear:
                    // e は元号年（元年は1）。和暦を使わないときは西暦年で表示する
                    sb.Append(jaCalendar != null ? jaCalendar.GetYear(date).ToString(CultureInfo.InvariantCulture) : date.Year.ToString(CultureInfo.InvariantCulture));
                    break;
                case Kind.Era:
                    var era = jaCalendar!.GetEra(date);
                    var eraName = eraFormat!.GetEraName(era);
                    // A single g gives the Latin initial from EraInitial (令和 becomes R) and falls
                    // back to the name's first character; gg gives the first character of the
                    // name; ggg or longer gives the whole name.
                    sb.Append(token.Len switch
                    {
                        1 => EraInitial.TryGetValue(eraName, out var initial) ? initial : eraName[..1],
                        2 => eraName[..1],
                        _ => eraName
                    });
                    break;
                case Kind.Month:
                    // m and mm are numeric; mmm and mmmm use nameCulture's abbreviated and full
                    // names; five or more give only the first letter of the full name.
                    sb.Append(token.Len switch
                    {
                        1 => date.Month.ToString(CultureInfo.InvariantCulture),
                        2 => date.Month.ToString("00", CultureInfo.InvariantCulture),
                        3 => nameCulture.DateTimeFormat.GetAbbreviatedMonthName(date.Month),
                        4 => nameCulture.DateTimeFormat.GetMonthName(date.Month),
                        _ => nameCulture.DateTimeFormat.GetMonthName(date.Month)[..1]
                    });
                    break;
                case Kind.Minute:
                    // Minute tokens come only from m or mm recast by Tokenize, so Len is 1 or 2
                    // here.
                    sb.Append(token.Len == 1 ? date.Minute.ToString(CultureInfo.InvariantCulture) : date.Minute.ToString("00", CultureInfo.InvariantCulture));
                    break;
                case Kind.Day:
                    // d and dd give the day of the month; ddd gives the abbreviated weekday name
                    // from nameCulture, and four or more give the full name.
                    sb.Append(token.Len switch
                    {
                        1 => date.Day.ToString(CultureInfo.InvariantCulture),
                        2 => date.Day.ToString("00", CultureInfo.InvariantCulture),
                        3 => nameCulture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek),
                        _ => nameCulture.DateTimeFormat.GetDayName(date.DayOfWeek)
                    });
                    break;
                case Kind.Weekday:
                    // aaa gives the abbreviated ja-JP weekday name and aaaa or longer the full
                    // one, whatever nameCulture is.
                    sb.Append(token.Len <= 3 ? jaCulture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek) : jaCulture.DateTimeFormat.GetDayName(date.DayOfWeek));
                    break;
                case Kind.Hour:
                    // With an AM/PM token the hour becomes a 12-hour value: 0 shows as 12, 13 as
                    // 1, and 12 stays 12.
                    var hour = hasAmPm ? date.Hour % 12 == 0 ? 12 : date.Hour % 12 : date.Hour;
                    sb.Append(token.Len == 1 ? hour.ToString(CultureInfo.InvariantCulture) : hour.ToString("00", CultureInfo.InvariantCulture));
                    break;
                case Kind.Second:
                    sb.Append(token.Len == 1 ? date.Second.ToString(CultureInfo.InvariantCulture) : date.Second.ToString("00", CultureInfo.InvariantCulture));
                    break;
                case Kind.Fraction:
                    // Takes the milliseconds of the already rounded time as three digits, cuts
                    // them to the token width and pads with zeros past three. With .00, rounding
                    // to 0.01 s leaves 460 ms, which prints .46; with .0000 it prints .4600.
                    var msec = (date.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMillisecond).ToString("000", CultureInfo.InvariantCulture);
                    sb.Append('.').Append(msec[..Math.Min(token.Len, 3)].PadRight(token.Len, '0'));
                    break;
                case Kind.AmPm:
                    // Splits the token's own text at '/' and shows the left part before noon and
                    // the right part from noon on, keeping the case written in the code, so am/pm
                    // gives am or pm.
                    sb.Append(date.Hour < 12 ? token.Text.Split('/')[0] : token.Text.Split('/')[1]);
                    break;
            }
        }
        result = sb.ToString();
        return true;
    }

    /// <summary>
    /// 表示形式コードの正の数用の部分（最初の ; まで）を返す。
    /// 文字列内や角括弧内の ;、バックスラッシュの直後の文字は区切りとしない。
    /// </summary>
    private static string FirstSection(string code)
    {
        // Quote and bracket state keep a ';' inside "..." or [...] from ending the section; a
        // quote inside brackets does not toggle, and a bracket inside quotes does not open. For
        // yyyy/m/d;@ the result is yyyy/m/d.
        var inQuote = false;
        var inBracket = false;
        for (var i = 0; i < code.Length; i++)
        {
            var ch = code[i];
            if (ch == '"' && !inBracket)
            {
                inQuote = !inQuote;
            }
            else if (ch == '[' && !inQuote)
            {
                inBracket = true;
            }
            else if (ch == ']' && !inQuote)
            {
                inBracket = false;
            }
            else if (ch == '\\' && !inQuote)
            {
                // A backslash outside quotes skips the next character, so an escaped ';' is not a
                // separator.
                i++;
            }
            else if (ch == ';' && !inQuote && !inBracket)
            {
                return code[..i];
            }
        }
        // With no separator, the whole code is the first section.
        return code;
    }

    /// <summary>
    /// 日付・時刻部のトークンに分割する。時の直後・秒の直前の m/mm は分とし、
    /// g がないときの e は西暦4桁にする。月名・曜日名を解決するカルチャ
    /// （[$-xxx] で指定）も返す。
    /// </summary>
    private static bool Tokenize(string s, CultureInfo culture, out List<Token> tokens, out CultureInfo nameCulture)
    {
        tokens = new List<Token>();
        // Starts from the caller's culture; only a resolvable [$...-hex] tag replaces it, and a
        // later tag overrides an earlier one.
        nameCulture = culture;
        var i = 0;
        while (i < s.Length)
        {
            var ch = s[i];
            if (ch == '"')
            {
                var end = s.IndexOf('"', i + 1);
                if (end < 0)
                {
                    // An unclosed quote makes the whole code fail.
                    return false;
                }
                tokens.Add(new Token(Kind.Literal, s[(i + 1)..end], 0));
                i = end + 1;
                continue;
            }
            if (ch == '\\')
            {
                // A trailing backslash with nothing after it adds nothing.
                if (i + 1 < s.Length)
                {
                    tokens.Add(new Token(Kind.Literal, s[i + 1].ToString(), 0));
                }
                i += 2;
                continue;
            }
            if (ch == '_')
            {
                // _x reserves the width of x: it is shown as one space and the next character is
                // skipped.
                tokens.Add(new Token(Kind.Literal, " ", 0));
                i += 2;
                continue;
            }
            if (ch == '*')
            {
                // *x repeats x to fill the cell; here both characters are dropped.
                i += 2;
                continue;
            }
            if (ch == '[')
            {
                var end = s.IndexOf(']', i + 1);
                if (end < 0)
                {
                    return false;
                }
                var tag = s[(i + 1)..end];
                i = end + 1;
                // In [$sym-hex], sym is emitted as literal text, and the low 16 bits of hex pick
                // the name culture; a tag with no dash adds nothing.
                if (tag.Length > 0 && tag[0] == '$')
                {
                    var dash = tag.IndexOf('-');
                    if (dash > 1)
                    {
                        tokens.Add(new Token(Kind.Literal, tag.Substring(1, dash - 1), 0));
                    }
                    var hex = dash >= 0 ? tag[(dash + 1)..] : string.Empty;
                    if (hex.Length > 0)
                    {
                        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var lcid))
                        {
                            return false;
                        }
                        if ((lcid & 0xFFFF) >= 0xF000)
                        {
                            // 特殊 ID（システム既定等）は解決しない
                            return false;
                        }
                        try
                        {
                            nameCulture = CultureInfo.GetCultureInfo(lcid & 0xFFFF);
                        }
                        catch (CultureNotFoundException)
                        {
                            // 解決できない LCID は既定のカルチャのまま
                        }
                    }
                }
                else
                {
                    // Other tags, such as colors or conditions, are ignored. Tags made only of h,
                    // m and s, such as [h] or [mm], are elapsed-time codes and are refused.
                    var d = tag.ToLowerInvariant();
                    if (d.Length > 0 && d.All(h => h is 'h' or 's' or 'm'))
                    {
                        return false;
                    }
                }
                continue;
            }
            var lower = char.ToLowerInvariant(ch);
            // AM/PM and A/P are matched ignoring case before letter runs, so their a is not read
            // as a weekday.
            if (lower == 'a' && (Match(s, i, "AM/PM") || Match(s, i, "A/P")))
            {
                var len = Match(s, i, "AM/PM") ? 5 : 3;
                tokens.Add(new Token(Kind.AmPm, s.Substring(i, len), len));
                i += len;
                continue;
            }
            // A run of one repeated letter in any case becomes one token whose Len is the run
            // length; yyyy/mm gives Year 4, a literal '/', and Month 2.
            if ("ymdhsega".Contains(lower))
            {
                var j = i;
                while (j < s.Length && char.ToLowerInvariant(s[j]) == lower)
                {
                    j++;
                }
                var len = j - i;
                var kind = lower switch
                {
                    'y' => Kind.Year,
                    'm' => Kind.Month,
                    'd' => Kind.Day,
                    'h' => Kind.Hour,
                    's' => Kind.Second,
                    'e' => Kind.EraYear,
                    'g' => Kind.Era,
                    _ => Kind.Weekday,
                };
                if (kind == Kind.Weekday && len < 3)
                {
                    // 曜日は aaa 以上。それより短いものは文字として扱う
                    tokens.Add(new Token(Kind.Literal, s.Substring(i, len), 0));
                    i = j;
                    continue;
                }
                tokens.Add(new Token(kind, s.Substring(i, len), len));
                i = j;
                continue;
            }
            // A '.' followed by zeros directly after a Second token is a fraction, and Len counts
            // only the zeros, so ss.000 gives 3; anywhere else '.' is literal.
            if (ch == '.' && i + 1 < s.Length && s[i + 1] == '0' && tokens.Count > 0 && tokens[^1].Kind == Kind.Second)
            {
                var j = i + 1;
                while (j < s.Length && s[j] == '0')
                {
                    j++;
                }
                tokens.Add(new Token(Kind.Fraction, s[i..j], j - i - 1));
                i = j;
                continue;
            }
            // Any other character is kept as a one-character literal.
            tokens.Add(new Token(Kind.Literal, ch.ToString(), 0));
            i++;
        }

        // An m or mm whose nearest non-literal neighbour before it is an hour, or after it is a
        // second, means minutes. In h:mm and mm:ss it becomes Minute; in yyyy/m/d it stays Month.
        // mmm and longer are always months.
        for (var k = 0; k < tokens.Count; k++)
        {
            if (tokens[k].Kind != Kind.Month || tokens[k].Len > 2)
            {
                continue;
            }
            var prev = Neighbor(tokens, k, -1);
            var next = Neighbor(tokens, k, 1);
            if (prev is { Kind: Kind.Hour } || next is { Kind: Kind.Second })
            {
                tokens[k] = tokens[k] with { Kind = Kind.Minute };
            }
        }
        // Without any g, every e becomes a four-digit Year token, so e alone shows the Western
        // year.
        if (!tokens.Any(t => t.Kind == Kind.Era))
        {
            for (var k = 0; k < tokens.Count; k++)
            {
                if (tokens[k].Kind == Kind.EraYear)
                {
                    tokens[k] = tokens[k] with { Kind = Kind.Year, Len = 4 };
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Walks from index by step, skipping literals, and returns the first non-literal token, or
    /// null when it runs off either end.
    /// </summary>
    private static Token? Neighbor(List<Token> tokens, int index, int step)
    {
        for (var j = index + step; j >= 0 && j < tokens.Count; j += step)
        {
            if (tokens[j].Kind != Kind.Literal)
            {
                return tokens[j];
            }
        }
        return null;
    }

    /// <summary>
    /// Maps a full era name to the initial used by a single g; eras not listed fall back to their
    /// first character.
    /// </summary>
    private static readonly Dictionary<string, string> EraInitial = new(StringComparer.Ordinal)
    {
        ["令和"] = "R",
        ["平成"] = "H",
        ["昭和"] = "S",
        ["大正"] = "T",
        ["明治"] = "M",
    };

    /// <summary>
    /// True when word appears at position i ignoring case; the length check keeps the comparison
    /// inside s.
    /// </summary>
    private static bool Match(string s, int i, string word)
    {
        return i + word.Length <= s.Length && string.Compare(s, i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0;
    }

    private enum Kind
    {
        Literal, Year, Month, Minute, Day, Hour, Second, Fraction, AmPm, Era, EraYear, Weekday,
    }

    /// <summary>
    /// Text keeps the source characters (without quotes for quoted literals, with the dot for
    /// fractions); Len is the run length, the zero count for fractions, and 0 for literals.
    /// </summary>
    private readonly record struct Token(Kind Kind, string Text, int Len);
}
