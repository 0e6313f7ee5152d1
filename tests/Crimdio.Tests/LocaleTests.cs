using System.Text.RegularExpressions;
using Sylavo.Core;

namespace Crimdio.Tests;

public class LocaleTests
{
    // F4: the five embedded tables load; each language reads its own table, and an unknown
    // key comes back as itself.
    [Fact]
    public void TablesLoadForEveryLanguage()
    {
        Assert.Equal(5, LocaleManager.AllStrings.Count);
        Assert.Equal("検索", LocaleManager.Get("SearchBtn", AppLanguage.Japanese));
        Assert.Equal("Search", LocaleManager.Get("SearchBtn", AppLanguage.English));
        Assert.Equal("NoSuchKey", LocaleManager.Get("NoSuchKey", AppLanguage.English));
    }

    // Every key the code looks up by literal (L, LocaleManager.Get, Msg.*, ColumnDef headers)
    // is in every language's table.
    [Fact]
    public void EveryLiteralKeyInTheCodeIsInEveryTable()
    {
        var keys = LiteralKeys(SourceFolder());
        Assert.True(keys.Count > 300, "too few keys found: " + keys.Count);
        foreach (var lang in LocaleManager.AllStrings.Keys)
        {
            var table = LocaleManager.AllStrings[lang];
            var missing = keys.Where(k => !table.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
            Assert.True(missing.Count == 0, lang + " lacks: " + string.Join(", ", missing));
        }
    }

    // Every table holds ja's keys with the same {n} placeholders, so the string.Format at the
    // call site works in every language.
    [Fact]
    public void TablesAgreeWithJaOnKeysAndPlaceholders()
    {
        var ja = LocaleManager.AllStrings[AppLanguage.Japanese];
        foreach (var table in LocaleManager.AllStrings.Values)
        {
            Assert.Equal(ja.Keys.OrderBy(k => k, StringComparer.Ordinal), table.Keys.OrderBy(k => k, StringComparer.Ordinal));
            var differ = ja.Keys.Where(k => Placeholders(ja[k]) != Placeholders(table[k])).ToList();
            Assert.True(differ.Count == 0, "placeholders differ: " + string.Join(", ", differ));
        }
    }

    // The "and N more" and occurrence-count texts are parsed back out of hit labels in every
    // language, so cell lists built in any UI language split into cell and place.
    [Fact]
    public void CellListsWithMoreAndCountSplitInEveryLanguage()
    {
        foreach (var lang in LocaleManager.AllStrings.Keys)
        {
            string more = string.Format(LocaleManager.Get("CellRangeMore", lang), 3);
            string count = string.Format(LocaleManager.Get("LocOccurrences", lang), 2);
            Assert.Equal(("A1, B2, " + more, "Chart"), CellLabelSplit.Split("A1, B2, " + more + "(Chart)"));
            Assert.Equal(("C3", count), CellLabelSplit.Split("C3" + count));
        }
    }

    private static readonly Regex LookupCall = new(
        @"(?<![\w.])(?:(?:Core\.)?LocaleManager\.Get|L|Msg\.(?:Warn|Info|Error|WarnWithHeading|InfoWithHeading|BuildText))\s*\(");
    // A key literal is a whole argument or a branch of a ?: inside it.
    private static readonly Regex KeyLiteral = new(@"(?:^|[?:])\s*""([^""\\]*)""\s*(?=$|:)");
    private static readonly Regex ColumnHeader = new(@"new ColumnDef\(\s*""[^""]*""\s*,\s*""([^""]+)""");

    private static HashSet<string> LiteralKeys(string src)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            if (file.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)) continue;
            string text = File.ReadAllText(file);
            foreach (Match call in LookupCall.Matches(text))
            {
                var args = Arguments(text, call.Index + call.Length - 1);
                string name = call.Value;
                int[] keyArgs = name.Contains("BuildText") || !name.StartsWith("Msg.") ? [0]
                    : name.Contains("Heading") ? [1, 2] : [1];
                foreach (int i in keyArgs.Where(i => i < args.Count))
                    foreach (Match m in KeyLiteral.Matches(args[i].Trim()))
                        if (m.Groups[1].Value.Length > 0) keys.Add(m.Groups[1].Value);
            }
            foreach (Match m in ColumnHeader.Matches(text)) keys.Add(m.Groups[1].Value);
        }
        return keys;
    }

    // Top-level arguments of the call whose '(' is at open; strings and nested brackets are skipped.
    private static List<string> Arguments(string text, int open)
    {
        var args = new List<string>();
        var current = new System.Text.StringBuilder();
        int depth = 0;
        bool inString = false;
        for (int i = open; i < text.Length; i++)
        {
            char c = text[i];
            if (inString)
            {
                current.Append(c);
                if (c == '\\' && i + 1 < text.Length) current.Append(text[++i]);
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') inString = true;
            else if (c is '(' or '[' or '{') { if (depth++ == 0) continue; }
            else if (c is ')' or ']' or '}') { if (--depth == 0) { args.Add(current.ToString()); return args; } }
            else if (c == ',' && depth == 1) { args.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        return args;
    }

    private static string Placeholders(string s) =>
        string.Join(",", Regex.Matches(s, @"\{(\d+)\}").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(v => v));

    private static string SourceFolder()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "Crimdio.csproj"))) dir = dir.Parent;
        Assert.NotNull(dir);
        return Path.Combine(dir!.FullName, "src");
    }
}
