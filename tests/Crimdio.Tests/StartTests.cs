using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.UI;

namespace Crimdio.Tests;

public class StartTests : IDisposable
{
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crimdio-start-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppInfo.DataDirOverrideEnv, null);
        Directory.Delete(_root, true);
    }

    private static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    // A1/A4 then B4/C1/D1: behind the gates, as Program.Main opens the window: it starts on the path
    // given on the command line, and a search typed there fills the results.
    [Fact]
    public void MainWindowStartsOnTheGivenFolderAndSearchesIt() => UiThread.Run(() =>
    {
        Environment.SetEnvironmentVariable(AppInfo.DataDirOverrideEnv, Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        string folder = Directory.CreateDirectory(Path.Combine(_root, "docs")).FullName;
        File.WriteAllText(Path.Combine(folder, "costs.csv"), "item,amount\nbudget total,42\n");
        // A saved default settings file (the run shares one): not a first run, so no first-run
        // dialogs or guide open over the window.
        new AppSettings().Update(s => { s.WelcomeShown = true; s.FirstRunGuideDone = true; });

        // As under Application.Run: the search's continuations come back through the UI queue.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            var settings = AppSettings.Load(out var outcome);
            settings.Apply();
            using var form = new MainForm(settings, outcome, StartupArgs.Parse([folder]).StartupPath);
            bool shown = false;
            form.Shown += (_, _) => shown = true;
            form.Show();
            for (var until = DateTime.UtcNow.AddSeconds(10); !shown && DateTime.UtcNow < until; Thread.Sleep(10))
                Application.DoEvents();

            var boxes = All(form).OfType<BorderedComboBox>().ToList();
            Assert.Contains(boxes, b => b.Text == folder);
            boxes.Single(b => b.Text != folder && b.Visible).Text = "budget";
            var search = All(form).OfType<Button>().First(b => b.Text == LocaleManager.Get("SearchBtn"));
            for (var until = DateTime.UtcNow.AddSeconds(10); !search.CanSelect && DateTime.UtcNow < until; Thread.Sleep(10))
                Application.DoEvents();
            search.PerformClick();

            // The hit shows in a result grid (the scan tab lists the file too, without the text).
            static IEnumerable<string> Texts(DataGridView g) => Enumerable.Range(0, g.RowCount)
                .SelectMany(r => Enumerable.Range(0, g.ColumnCount).Select(c => g[c, r].FormattedValue?.ToString() ?? ""));
            var deadline = DateTime.UtcNow.AddSeconds(30);
            DataGridView? hits = null;
            while (hits == null && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
                hits = All(form).OfType<DataGridView>().FirstOrDefault(g => Texts(g).Any(t => t.Contains("budget total")));
            }
            Assert.NotNull(hits);
            Assert.Contains("costs.csv", Texts(hits!));
            form.Close();
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    });
}
