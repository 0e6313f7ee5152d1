using System.Text;
using Sylavo.Core;
using Sylavo.UI;

namespace Crimdio.Tests;

public partial class CoreGapsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "crimdio-gaps-" + Guid.NewGuid().ToString("N"));

    public CoreGapsTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // H1: the Store stand-in sells nothing, so the app runs as the free edition.
    [Fact]
    public void EditionAnswersUnpaid()
    {
        Assert.False(EditionService.IsPro);
        Assert.False(EditionService.IsFeatureUnlocked);
        Assert.True(EditionService.ShowAds);
        Assert.False(EditionService.IsStorePackaged);
        // Not a Store package, so the Explorer context menu is offered.
        Assert.True(AppFeatures.ContextMenuAvailable);
    }

    // F3: the free edition keeps only the default Light theme; Pro unlocks the rest.
    [Fact]
    public void FreeEditionLocksAllThemesButLight()
    {
        Assert.True(EditionService.IsThemeAllowed("Light"));
        Assert.False(EditionService.IsThemeAllowed("Dark"));
        using (EditionService.OverrideProForTest(true))
        {
            Assert.True(EditionService.IsThemeAllowed("Dark"));
            Assert.False(EditionService.ShowAds);
        }
        Assert.False(EditionService.IsThemeAllowed("Dark"));
    }

    // A4: a path argument presets the scope; switches, blanks and missing paths do not.
    [Fact]
    public void StartupArgsAcceptAnExistingFolderOnly()
    {
        Assert.Equal(Path.GetFullPath(_dir), StartupArgs.Parse([_dir, "--ignored"]).StartupPath);
        Assert.Null(StartupArgs.Parse(["--contextmenu"]).StartupPath);
        Assert.Null(StartupArgs.Parse(["   "]).StartupPath);
        Assert.Null(StartupArgs.Parse([Path.Combine(_dir, "missing")]).StartupPath);
        Assert.Null(StartupArgs.Parse([]).StartupPath);
    }

    // C4: CSV rows with quotes, doubled quotes, line breaks inside quotes and mixed line ends.
    [Fact]
    public void CsvRowsFollowRfc4180Quoting()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("a,\"b,\"\"c\"\"\"\r\n\"x\ny\",z\rlast"));
        var rows = CsvParser.ReadRows(stream).ToList();
        Assert.Equal(3, rows.Count);
        Assert.Equal(new[] { "a", "b,\"c\"" }, rows[0]);
        Assert.Equal(new[] { "x\ny", "z" }, rows[1]);
        Assert.Equal(new[] { "last" }, rows[2]);
    }

    // C10: a zip-format failure on a password-protected Office file reads as encrypted, not corrupt.
    [Fact]
    public void EncryptedOfficeFileIsToldFromACorruptOne()
    {
        string encrypted = Path.Combine(_dir, "locked.xlsx");
        var cfb = new NPOI.POIFS.FileSystem.POIFSFileSystem();
        cfb.CreateDocument(new MemoryStream(new byte[64]), "EncryptedPackage");
        using (var stream = File.Create(encrypted)) cfb.WriteFileSystem(stream);
        string corrupt = Path.Combine(_dir, "broken.xlsx");
        File.WriteAllText(corrupt, "not a zip");

        Assert.Equal(SkipReason.Encrypted, SkipReason.Classify(encrypted, new InvalidDataException()));
        Assert.Equal(SkipReason.Corrupt, SkipReason.Classify(corrupt, new InvalidDataException()));
    }

    // E10: the Markdown preview keeps safe autolinks and turns others into plain text.
    [Fact]
    public void MarkdownPreviewTurnsUnsafeAutolinksIntoText()
    {
        string html = MarkdownPreviewBuilder.BuildHtml("see <ftp://host/x> and <https://ok.example/>",
            -1, -1, null, "#fff", "#000", "#ff0", "#000", "sans-serif");
        Assert.Contains("href=\"https://ok.example/\"", html);
        Assert.DoesNotContain("href=\"ftp:", html);
        Assert.Contains("ftp://host/x", html);
    }

    // A3: the accepted terms version is shown as a date.
    [Fact]
    public void TermsVersionIsShownAsADate()
    {
        Assert.Equal("2026-08-13", TermsConsent.FormatVersion("20260813"));
        Assert.Equal("bad", TermsConsent.FormatVersion("bad"));
    }

    // D7: only searchable kinds and the user's own extensions go to the shell; URLs only over http(s).
    [Fact]
    public void ShellOpenPolicyPassesKnownAndUserExtensionsOnly()
    {
        Assert.True(ShellOpenPolicy.IsAllowedFile("/data/a.XLSX"));
        Assert.False(ShellOpenPolicy.IsAllowedFile("/data/setup.exe"));
        Assert.False(ProcessLauncher.TryOpenFile("test", "/data/setup.exe", null));
        ShellOpenPolicy.UserExtensionsProvider = () => ["cfg"];
        try
        {
            Assert.True(ShellOpenPolicy.IsAllowedFile("/data/app.cfg"));
        }
        finally
        {
            ShellOpenPolicy.UserExtensionsProvider = null;
        }
        Assert.False(ProcessLauncher.TryOpenUrl("test", "file:///etc/passwd"));
    }

    // E6: arguments reach the launched program unchanged, spaces and quotes included.
    [Fact]
    public void LaunchedProgramGetsEachArgumentWhole()
    {
        string script = Path.Combine(_dir, "args.sh");
        string output = Path.Combine(_dir, "args.out");
        File.WriteAllText(script, "for a in \"$@\"; do printf '%s|' \"$a\"; done > \"$ARGS_OUT\"\n");
        Environment.SetEnvironmentVariable("ARGS_OUT", output);

        Assert.True(ProcessLauncher.TryLaunch("test", "/bin/sh", [script, "-g", "/a b/c.txt:3:4", "say \"hi\"", @"x\"]));
        for (int i = 0; i < 100 && !File.Exists(output); i++) Thread.Sleep(50);
        Thread.Sleep(100);
        Assert.Equal("-g|/a b/c.txt:3:4|say \"hi\"|x\\|", File.ReadAllText(output));
        Assert.False(ProcessLauncher.TryLaunch("test", Path.Combine(_dir, "none.exe"), ["a"]));
    }
}
