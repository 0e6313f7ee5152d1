using System.Reflection;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.UI;

namespace Crimdio.Tests;

public class UiJobsTests : IDisposable
{
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crimdio-ui-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppInfo.DataDirOverrideEnv, null);
        Directory.Delete(_root, true);
    }

    private static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static T Field<T>(MainForm form, string name)
        => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    private static void Raise(Control c, string method, EventArgs e)
        => c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!.Invoke(c, [e]);

    // Opens the main window behind the gates, as Program.Main does after them (the settings file is
    // shared by the whole test run, so the layout is set each time).
    private MainForm OpenMainForm(Action<AppSettings> saved)
    {
        Environment.SetEnvironmentVariable(AppInfo.DataDirOverrideEnv, Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        AppSettings.Load().Update(s => { s.WelcomeShown = true; s.UiMode = AppSettings.UiModeAdvanced; saved(s); });
        var settings = AppSettings.Load(out var outcome);
        settings.Apply();
        var form = new MainForm(settings, outcome, _root);
        bool shown = false;
        form.Shown += (_, _) => shown = true;
        form.Show();
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !shown && DateTime.UtcNow < deadline; Thread.Sleep(10))
            Application.DoEvents();
        Application.DoEvents();
        return form;
    }

    // B8: in simple mode Browse and Search keep the row height they have in the advanced layout, so
    // their captions still fit (Mono's combo box is shorter than that row).
    [Fact]
    public void SimpleModeButtonsKeepTheRowHeight() => UiThread.Run(() =>
    {
        using var form = OpenMainForm(s => s.FirstRunGuideDone = true);
        var browse = Field<Button>(form, "_browseBtn");
        var search = Field<Button>(form, "_searchBtn");
        int rowH = search.Height;

        Field<ToolStripButton>(form, "_modeBtn").PerformClick();
        Application.DoEvents();

        Assert.True(browse.Visible && search.Visible);
        Assert.Equal(rowH, browse.Height);
        Assert.Equal(rowH, search.Height);
        Field<ToolStripButton>(form, "_modeBtn").PerformClick();
    });

    // A6: Skip closes the first-run guide for good; the link's own mouse-up after the click must
    // not touch the disposed balloon.
    [Fact]
    public void GuideSkipClosesTheGuide() => UiThread.Run(() =>
    {
        using var form = OpenMainForm(s => s.FirstRunGuideDone = false);
        var guide = Field<GuideBalloon>(form, "_guide");
        var skip = guide.SkipLink;
        var at = new MouseEventArgs(MouseButtons.Left, 1, 2, skip.Height / 2, 0);
        Raise(skip, "OnMouseDown", at);
        Raise(skip, "OnClick", EventArgs.Empty);
        Raise(skip, "OnMouseUp", at);
        Application.DoEvents();

        Assert.Null(Field<GuideBalloon?>(form, "_guide"));
        Assert.True(AppSettings.Load().FirstRunGuideDone);
    });

    // D5/D6/D7: a right click on a result cell asks for the cell menu (copy, open, cell text).
    [Fact]
    public void RightClickOnAResultCellAsksForTheCellMenu() => UiThread.Run(() =>
    {
        using var grid = new ResultGrid { VirtualMode = true, ColumnCount = 2, RowCount = 3 };
        int asked = 0;
        grid.CellContextMenuStripNeeded += (_, e) => { asked++; Assert.Equal((1, 2), (e.ColumnIndex, e.RowIndex)); };
        Raise(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(1, 2, 0, 0, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)));
        Raise(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(1, 2, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        Assert.Equal(Type.GetType("Mono.Runtime") != null ? 1 : 0, asked);
    });

    // D3: every theme draws the sort arrow of a sorted column in a visible colour.
    [Fact]
    public void EveryThemeHasVisibleSortArrows() => UiThread.Run(() =>
    {
        Assert.All(ThemeManager.All, t => Assert.Equal(255, t.SortGlyph.A));
    });

    // B9/B10/C1: a Yes/No question (reset targets, reset launch apps, system folder) closes on its
    // buttons and returns the answer.
    [Fact]
    public void YesNoQuestionClosesOnItsButtons() => UiThread.Run(() =>
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        DateTime? clickedAt = null;
        bool stuck = false;
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.OfType<LocalizedMessageBox>().FirstOrDefault();
            if (box == null) return;
            if (clickedAt == null)
            {
                clickedAt = DateTime.UtcNow;
                box.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.Yes).PerformClick();
            }
            else if (DateTime.UtcNow - clickedAt > TimeSpan.FromSeconds(2))
            {
                stuck = true;
                timer.Stop();
                box.Dispose();
            }
        };
        timer.Start();
        var answer = LocalizedMessageBox.Show(null, "Reset?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button2);
        timer.Stop();

        Assert.False(stuck);
        Assert.Equal(DialogResult.Yes, answer);
    });
}
