using System.Windows.Forms;
using Microsoft.Win32;
using Sylavo.Core;
using Sylavo.UI;

namespace Crimdio.Tests;

public class SettingsUiTests : IDisposable
{
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crimdio-settingsui-" + Guid.NewGuid().ToString("N"))).FullName;

    public SettingsUiTests() => Environment.SetEnvironmentVariable(AppInfo.DataDirOverrideEnv, _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppInfo.DataDirOverrideEnv, null);
        Directory.Delete(_root, true);
    }

    private static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    // F1: choosing another text size rebuilds the Options window; its Close button stays inside the footer.
    [Fact]
    public void OptionsCloseButtonStaysInViewAfterTextSizeChange() => UiThread.Run(() =>
    {
        var settings = AppSettings.Load();
        using var form = new OptionsForm(settings, SearchHistory.Load(), () => { }, _ => { });
        form.Show();
        try
        {
            All(form).OfType<RadioButton>().Single(r => r.Text == LocaleManager.Get("OptFontSizeLarge")).Checked = true;
            var close = All(form).OfType<Button>().Single(b => b.Text == LocaleManager.Get("OptClose"));
            Assert.True(close.Parent!.ClientRectangle.Contains(close.Bounds), $"{close.Bounds} outside {close.Parent.ClientRectangle}");
            Assert.Equal(UiFont.KeyOf(UiFont.Scale.Large), settings.FontSizeKey);
        }
        finally
        {
            settings.Update(s => s.FontSizeKey = UiFont.KeyOf(UiFont.Scale.Standard));
            UiFont.ApplyScale(UiFont.Scale.Standard);
        }
    });

    // F6: clearing the OCR cache lays the cards out again; scrolled down, they stay where they were.
    [Fact]
    public void OcrClearCacheWhileScrolledKeepsTheCardsInPlace() => UiThread.Run(() =>
    {
        using var ocr = AppFeatures.OverrideOcrForTest(true);
        using var form = new OptionsForm(AppSettings.Load(), SearchHistory.Load(), () => { }, _ => { });
        form.Show();
        var body = All(form).OfType<Panel>().First(p => p.AutoScroll);
        body.AutoScrollPosition = new System.Drawing.Point(0, body.AutoScrollMinSize.Height);
        var before = body.Controls.Cast<Control>().Select(c => c.Top).ToList();
        form.ClearOcrCache();
        Assert.Equal(before, body.Controls.Cast<Control>().Select(c => c.Top));
    });

    // F2: ticking the context-menu box registers Crimdio.exe itself (not the Mono runtime) for
    // files and folders ("%1") and for a folder's background ("%V").
    [Fact]
    public void ContextMenuBoxRegistersTheProgramsExe() => UiThread.Run(() =>
    {
        using var form = new OptionsForm(AppSettings.Load(), SearchHistory.Load(), () => { }, _ => { });
        form.Show();
        All(form).OfType<CheckBox>().Single(c => c.Text == LocaleManager.Get("OptContextMenuEnabled")).Checked = true;
        try
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Crimdio.exe");
            foreach (var (keyPath, background) in ContextMenuRegistrar.VerbKeyPaths)
            {
                using var command = Registry.CurrentUser.OpenSubKey(keyPath + @"\command")!;
                Assert.Equal($"\"{exe}\" \"{(background ? "%V" : "%1")}\"", command.GetValue(""));
            }
        }
        finally { ContextMenuRegistrar.Unregister(); }
    });

    // F3/H1: a theme the free edition locks never takes effect, even when its row gets checked.
    [Fact]
    public void LockedThemeRowDoesNotApplyTheTheme() => UiThread.Run(() =>
    {
        var settings = AppSettings.Load();
        settings.ThemeKey = "Light";
        ThemeManager.SetTheme("Light");
        using var form = new ThemeForm(settings, () => { });
        form.Show();
        var locked = All(form).OfType<RadioButton>().First(r => !EditionService.IsThemeAllowed((string)r.Tag!));
        locked.Checked = true;
        Assert.Equal("Light", ThemeManager.Current.Key);
        Assert.False(locked.Checked);
        Assert.Equal("Light", settings.ThemeKey);
    });

    // F3: a theme the edition allows, picked in the theme window, recolours the main window; the
    // toolbar's items take the header text colour on the header, so a dark header stays readable.
    [Fact]
    public void PickedThemeDrawsTheToolbarInHeaderText() => UiThread.Run(() =>
    {
        using var pro = EditionService.OverrideProForTest(true);
        AppSettings.Load().Update(s => { s.WelcomeShown = true; s.UiMode = "advanced"; });
        var settings = AppSettings.Load(out var outcome);
        settings.Apply();
        using var form = new MainForm(settings, outcome, null);
        form.Show();
        var applyTheme = typeof(MainForm).GetMethod("ApplyTheme", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        using var dlg = new ThemeForm(settings, () => applyTheme.Invoke(form, null));
        dlg.Show();
        try
        {
            All(dlg).OfType<RadioButton>().Single(r => (string)r.Tag! == "Steel").Checked = true;

            var steel = ThemeManager.Current;
            Assert.Equal("Steel", steel.Key);
            var toolbar = All(form).OfType<ToolStrip>().First();
            Assert.All(toolbar.Items.OfType<ToolStripDropDownButton>(), b => Assert.Equal(steel.HeaderText, b.ForeColor));
        }
        finally
        {
            ThemeManager.SetTheme("Light");
            settings.Update(s => s.ThemeKey = "Light");
            form.Close();
        }
    });

    // A7: the settings-recovery notice shows its whole text, wrapped, above the button.
    [Fact]
    public void MessageBoxWrapsLongTextAboveItsButton() => UiThread.Run(() =>
    {
        string text = LocaleManager.Get("MsgSettingsRecovered") + " " + LocaleManager.Get("MsgSettingsRecovered");
        using var box = new LocalizedMessageBox(text, "", MessageBoxIcon.Warning);
        var label = box.Controls.OfType<Label>().Single();
        var ok = box.Controls.OfType<Button>().Single();
        Assert.True(label.Height >= label.Font.Height * 2, $"label {label.Size}");
        Assert.True(label.Bottom <= ok.Top);
    });

    // B8/G8: in simple mode the browse and search buttons keep the row height, so their captions
    // show, and the mode-comparison icon beside the mode switch keeps its size in the toolbar.
    [Fact]
    public void SimpleModeKeepsButtonRowAndModeInfoIcon() => UiThread.Run(() =>
    {
        AppSettings.Load().Update(s => { s.WelcomeShown = true; s.UiMode = "advanced"; });
        var settings = AppSettings.Load(out var outcome);
        settings.Apply();
        using var form = new MainForm(settings, outcome, null);
        form.Show();
        var search = All(form).OfType<Button>().First(b => b.Text == LocaleManager.Get("SearchBtn"));
        var browse = All(form).OfType<Button>().First(b => b.Text == LocaleManager.Get("BrowseBtn"));
        int rowHeight = search.Height;
        var toolbar = All(form).OfType<ToolStrip>().First();
        toolbar.Items.OfType<ToolStripButton>().Single(b => b.Text == LocaleManager.Get("UiModeToSimple")).PerformClick();
        try
        {
            Assert.Equal(rowHeight, search.Height);
            Assert.Equal(rowHeight, browse.Height);
            var icon = toolbar.Controls.OfType<InfoIcon>().Single();
            Assert.True(icon.Width > 0 && icon.Visible);
            Assert.Equal("simple", settings.UiMode);
        }
        finally
        {
            // The settings path is fixed per process: later tests start in advanced mode again.
            settings.Update(s => s.UiMode = "advanced");
            // Closing (not only disposing) stops the window's timers and static event hooks.
            form.Close();
        }
    });
}
