using Sylavo.Core;

namespace Crimdio.Tests;

public class CoreJobTests
{
    // D6: Ctrl+C copies the selected rows as TSV that a spreadsheet reads back safely.
    [Fact]
    public void CopiedRowsAreTsvWithQuotingAndFormulaGuard()
    {
        var tsv = TsvClipboardFormatter.Format(new[]
        {
            new[] { "a", "b\tc" },
            new[] { "=SUM(A1)", "say \"hi\"" },
        });
        Assert.Equal("a\t\"b\tc\"\r\n'=SUM(A1)\t\"say \"\"hi\"\"\"\r\n", tsv);
    }

    // B3: the ★ button toggles a folder, quotes and blanks are ignored, and 15 is the cap.
    [Fact]
    public void FavoriteFoldersToggleAndStopAtTheCap()
    {
        var favorites = new List<string>();
        Assert.Equal(FavoriteToggleResult.Added, FolderFavorites.Toggle(favorites, " \"/data/a\" "));
        Assert.Equal(FavoriteToggleResult.Removed, FolderFavorites.Toggle(favorites, "/data/a"));
        Assert.Equal(FavoriteToggleResult.Rejected, FolderFavorites.Toggle(favorites, "  "));
        for (int i = 0; i < 15; i++) FolderFavorites.Toggle(favorites, "/f" + i);
        Assert.Equal(FavoriteToggleResult.LimitReached, FolderFavorites.Toggle(favorites, "/f15"));
        Assert.Equal(FavoriteToggleResult.Removed, FolderFavorites.Toggle(favorites, "/f3"));
    }
}

public class FolderSearchTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crimdio-folder-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string relative, string text)
    {
        string path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // C4: a text file's hits come with their line and column; the case option is honoured.
    [Fact]
    public void TextSearchGivesLineAndColumn()
    {
        string path = Write("notes.txt", "first line\nThe Budget and the budget\n");
        var hits = new List<Sylavo.Core.Models.TextSearchResult>();
        TextSearcher.SearchFile(path, "budget", false, true, false, false, hits.Add);
        var hit = Assert.Single(hits);
        Assert.Equal((2, 20), (hit.LineNumber, hit.Column));
    }

    // A regex that keeps running past its time budget is reported as a skipped file, not hung on.
    [Fact]
    public void RegexPastItsBudgetIsReportedAsSkipped()
    {
        string path = Write("slow.txt", new string('a', 40) + "!\n");
        var skips = new List<string>();
        TextSearcher.SearchFileCore(path, "(a+)+$", false, false, false, true, _ => { }, null,
            (_, reason) => skips.Add(reason), default, false, null, new RegexTimeoutBudget(1));
        Assert.Equal(new[] { "ScanSkipRegexTimeout" }, skips);
    }

    // C5: the name search looks at files and folders below the folder, and only there when asked.
    [Fact]
    public void NameSearchFindsFilesAndFoldersByName()
    {
        Write("budget-2026.xlsx", "");
        Write("sub/old budget/readme.txt", "");
        var hits = new List<Sylavo.Core.Models.NameSearchResult>();
        Assert.True(NameSearcher.Search(_dir, true, "budget", false, false, false, false, false, hits.Add));
        Assert.Equal(new[] { ("budget-2026.xlsx", false, 1), ("old budget", true, 5) },
            hits.Select(h => (Path.GetFileName(h.FilePath), h.IsDirectory, h.Column)).OrderBy(h => h.Item1));

        hits.Clear();
        NameSearcher.Search(_dir, false, "budget", false, false, false, false, false, hits.Add);
        Assert.Equal("budget-2026.xlsx", Path.GetFileName(Assert.Single(hits).FilePath));
    }

    // B2/C0: the files a search will read, by kind, with recursion, a switched-off extension and
    // the legacy formats listed as skipped.
    [Fact]
    public void ScanTargetsFollowKindsRecursionAndDisabledExtensions()
    {
        Write("a.xlsx", ""); Write("b.docx", ""); Write("c.txt", ""); Write("d.md", ""); Write("old.doc", "");
        Write("sub/e.csv", "");
        var result = ScanTargetCollector.Collect(new ScanTargetOptions
        {
            Folder = _dir,
            Recursive = true,
            SearchKinds = ["table", "doc", "text"],
            DisabledTargets = [SearchTargets.Key("text", ".md")],
        });
        Assert.Equal(new[] { "a.xlsx", "e.csv" }, result.ExcelFiles.Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(new[] { "b.docx" }, result.DocFiles.Select(Path.GetFileName));
        // A CSV is a table and a text file both.
        Assert.Equal(new[] { "c.txt", "e.csv" }, result.TextFiles.Select(Path.GetFileName).OrderBy(n => n));
        Assert.True(result.ScannedFiles.Single(f => f.FileName == "old.doc").IsUnsupported);

        var top = ScanTargetCollector.Collect(new ScanTargetOptions { Folder = _dir, SearchKinds = ["table"] });
        Assert.Equal(new[] { "a.xlsx" }, top.ExcelFiles.Select(Path.GetFileName));
    }
}
