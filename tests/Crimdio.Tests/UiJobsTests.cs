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

    // B5/F4: the width box ticked in Japanese is hidden in English, so it no longer applies there:
    // a half-width query finds the full-width text.
    [Fact]
    public void HiddenWidthBoxDoesNotApply() => UiThread.Run(() =>
    {
        File.WriteAllText(Path.Combine(_root, "wide.csv"), "ＡＢＣ,1\n");
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using var form = OpenMainForm(s => { s.Language = AppLanguage.Japanese; s.DistinguishWidth = true; });
            Field<ToolStripMenuItem[]>(form, "_langItems").Single(i => Equals(i.Tag, AppLanguage.English)).PerformClick();
            Field<BorderedComboBox>(form, "_queryBox").Text = "ABC";
            Field<Button>(form, "_searchBtn").PerformClick();
            var grid = Field<DataGridView>(form, "_grid");
            for (var deadline = DateTime.UtcNow.AddSeconds(30); grid.RowCount == 0 && DateTime.UtcNow < deadline; Thread.Sleep(20))
                Application.DoEvents();
            Assert.Equal(1, grid.RowCount);
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    });

    // C1/B5: after a search with no hit the conditions card is folded; the hint still names the
    // width box that is ticked and shown in Japanese.
    [Fact]
    public void NoHitHintNamesTheTickedWidthBox() => UiThread.Run(() =>
    {
        File.WriteAllText(Path.Combine(_root, "wide.csv"), "ＡＢＣ,1\n");
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using var form = OpenMainForm(s => { s.Language = AppLanguage.Japanese; s.DistinguishWidth = true; });
            Field<BorderedComboBox>(form, "_queryBox").Text = "nothing here";
            Field<Button>(form, "_searchBtn").PerformClick();
            HintPanel? hint = null;
            for (var deadline = DateTime.UtcNow.AddSeconds(30); hint == null && DateTime.UtcNow < deadline; Thread.Sleep(20))
            {
                Application.DoEvents();
                hint = Field<HintPanel?>(form, "_noHitHint");
            }
            Assert.Contains(LocaleManager.Get("HintWidthOn"), hint!.Body.Text);
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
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

    // D4: every result grid shows its saved column order, or ColumnOrder's default when none is saved.
    [Fact]
    public void ResultGridsShowTheSavedOrDefaultColumnOrder() => UiThread.Run(() =>
    {
        string[] doc = ["DText", "DFolder", "DFile", "DExt", "DCreated", "DModified", "DPage", "DLoc"];
        using var form = OpenMainForm(s => { s.ResultColumnOrder.Clear(); s.SetResultColumnOrder("doc", doc); });
        foreach (var (grid, key) in new[] { ("_grid", "table"), ("_textGrid", "text"), ("_docGrid", "doc"), ("_imageGrid", "image"), ("_nameGrid", "name"), ("_scanGrid", "scan"), ("_allGrid", "all") })
            Assert.Equal(key == "doc" ? doc : ColumnOrder.Default(key),
                Field<DataGridView>(form, grid).Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name));
    });

    // D3: every theme draws the sort arrow of a sorted column in a visible colour.
    [Fact]
    public void EveryThemeHasVisibleSortArrows() => UiThread.Run(() =>
    {
        Assert.All(ThemeManager.All, t => Assert.Equal(255, t.SortGlyph.A));
    });
}
