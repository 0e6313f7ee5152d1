using System.Reflection;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;
using Sylavo.UI;

namespace Crimdio.Tests;

// E: opening a hit — the launch choice, the built-in Markdown viewer and the confirm box on the way.
public sealed class OpenHitTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "crimdio-open-" + Guid.NewGuid().ToString("N"));

    public OpenHitTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void LibreOfficePickedForTheExcelGroupTakesItsHits() => UiThread.Run(() =>
    {
        // Unix programs have no .exe: LibreOffice's soffice picked under Search targets ▸ Open with.
        string soffice = Path.Combine(_dir, "soffice");
        File.WriteAllText(soffice, "");
        var settings = new AppSettings();
        settings.LaunchApps["g1"] = soffice;

        Assert.Equal(soffice, LaunchService.LibreOfficeExeFor("g1", settings));
    });

    [Fact]
    public void OtherUnixProgramsWithoutExeStayRefused() => UiThread.Run(() =>
    {
        Assert.False(ExePathRules.IsAllowed(Path.Combine(_dir, "code")));
        Assert.False(ExePathRules.IsAllowed("soffice"));
    });

    // E10: the Markdown viewer opens on the hit and marks it in the source pane.
    [Fact]
    public void MarkdownHitIsMarkedInTheSourcePane() => UiThread.Run(() =>
    {
        string md = Path.Combine(_dir, "notes.md");
        File.WriteAllText(md, "# Title\n\nSome text with zebracorn inside.\n");
        using var viewer = new MarkdownViewerForm(new AppSettings());

        viewer.LoadHit(new TextSearchResult(md, 3, 16, 9, "Some text with zebracorn inside."));

        var source = (RichTextBox)typeof(MarkdownViewerForm).GetField("_sourceBox", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(viewer)!;
        // The back colour marks it where it is painted; elsewhere (Mono) the match stays selected.
        if (RichTextCompat.PaintsSelectionBackColor)
        {
            source.Select(source.SelectionStart, 9);
            Assert.Equal(ThemeManager.Current.Accent, source.SelectionBackColor);
        }
        else
            Assert.Equal("zebracorn", source.SelectedText);
    });

    [Fact]
    public void YesNoBoxClosesByItsButtonsButNotByTheCloseBox() => UiThread.Run(() =>
    {
        using var box = new LocalizedMessageBox("Use it?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        var onClosing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Refused(DialogResult result)
        {
            // Mono reports a button's close as UserClosing too, with the button's result set.
            box.DialogResult = result;
            var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            onClosing.Invoke(box, new object[] { e });
            return e.Cancel;
        }

        Assert.False(Refused(DialogResult.Yes));
        Assert.False(Refused(DialogResult.No));
        Assert.True(Refused(DialogResult.Cancel));
    });
}
