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
