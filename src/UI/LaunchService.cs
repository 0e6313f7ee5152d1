/*
 * Decides how each file group id is opened: native Office, a named exe, LibreOffice, a built-in
 * viewer, or nothing. Resolve checks a usable exe saved in settings.LaunchApps first, then the
 * first entry of Recommended, then the system association for the group's first extension. Choices
 * and Current build the options shown to the user from the same sources, and Apply writes the pick
 * back into that dictionary. Every install check goes through the replaceable Env probe and is
 * re-run on each call. TryOpenNonNative acts itself only on Exe and None decisions and leaves
 * every other mode to the caller.
 */
using System.Diagnostics;
using Sylavo.Core;
using Microsoft.Win32;

namespace Sylavo.UI;

/// <summary>平台统一起动服务：Office（原生 / 其它 exe）、LibreOffice、文本编辑器、PDF、关联，及根据 id 决定的起动解析。</summary>
public static class LaunchService
{
    // ────── Office：原生 Interop / 其它 exe / LibreOffice ──────

    /// <summary>各项安装检测；检测逻辑可被替换以便测试。</summary>
    internal static Probe Env { get; set; } = new();

    /// <summary>
    /// Each member is a delegate whose default is the real detector, so a test can swap a single
    /// check. Exe finders return null when nothing is found, but OfficeExe returns an empty string.
    /// </summary>
    internal sealed class Probe
    {
        /// <summary>
        /// Office counts as installed when its ProgID maps to a COM type, whether or not an exe
        /// path can be found.
        /// </summary>
        public Func<bool> Excel { get; set; } =
            () => OfficeProgId.TypeFor("Excel.Application") != null;
        public Func<bool> Word { get; set; } =
            () => OfficeProgId.TypeFor("Word.Application") != null;
        public Func<bool> PowerPoint { get; set; } =
            () => OfficeProgId.TypeFor("PowerPoint.Application") != null;
        public Func<string, string, string> OfficeExe { get; set; } = DetectOfficeExe;
        public Func<string> LibreOffice { get; set; } = DetectLibreOffice;
        public Func<string, bool> IsLibreOffice { get; set; } = DetectIsLibreOffice;
        public Func<string> NotepadPP { get; set; } = DetectNotepadPP;
        public Func<string> Sublime { get; set; } = DetectSublime;
        public Func<string> Sakura { get; set; } = DetectSakura;
        public Func<string> Acrobat { get; set; } = DetectAcrobat;
        public Func<string> AcrobatReader { get; set; } = DetectAcrobatReader;
        public Func<string> Edge { get; set; } = DetectEdge;
        public Func<string> Chrome { get; set; } = DetectChrome;
        public Func<string, string> AssocExe { get; set; } = ExternalOpener.ResolveDefaultExe;
        public Func<string, string> AssocName { get; set; } = ExternalOpener.ResolveDefaultAppName;
    }

    public static bool ExcelInstalled => Env.Excel();
    public static bool WordInstalled => Env.Word();
    public static bool PowerPointInstalled => Env.PowerPoint();

    /// <summary>优先 App Paths 注册表；缺失时经 ProgID 的 CLSID → LocalServer32 反查 exe。</summary>
    private static string DetectOfficeExe(string exeName, string progId)
    {
        // App Paths wins; AppPath yields null both when the key is missing and when its value
        // fails validation.
        string p = AppPath(exeName);
        if (p != null) return p;
        try
        {
            using RegistryKey pk = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID");
            // The ProgID's CLSID default value leads to a LocalServer32 command line that may be
            // quoted and carry switches.
            if (pk?.GetValue(null) is string clsid)
            {
                using RegistryKey ck = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\LocalServer32");
                if (ck?.GetValue(null) is string cmd)
                {
                    cmd = cmd.Trim();
                    // Example: `"C:\X\EXCEL.EXE" /automation` finds ".exe" at ext, slices through
                    // ext + 4 to `"C:\X\EXCEL.EXE`, and TrimStart drops the opening quote. A match
                    // at index 0 is rejected.
                    int ext = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (ext > 0) return ExternalOpener.ValidateExePath(cmd[..(ext + 4)].TrimStart('"'));
                }
            }
        }
        catch (Exception ex) { AppLog.Debug("LaunchService.DetectOfficeExe: " + exeName, ex); }
        // The empty result, unlike null, still lets Recommended add the Office entry, which the
        // later filter keeps only when it ranks first.
        return "";
    }

    private static string DetectLibreOffice()
    {
        string p = AppPath("soffice.exe");
        if (p != null && IsLibreOfficeExe(p)) return p;
        // Covers both Program Files folders and two Unix install paths; every candidate must also
        // pass the LibreOffice identity check.
        foreach (string cand in new[] { Path.Combine(Pf, "LibreOffice\\program\\soffice.exe"), Path.Combine(PfX86, "LibreOffice\\program\\soffice.exe"), "/usr/bin/soffice", "/usr/lib/libreoffice/program/soffice" })
            if (File.Exists(cand) && IsLibreOfficeExe(cand)) return cand;
        return null;
    }

    internal static string LibreOffice() => Env.LibreOffice();

    public static bool LibreOfficeInstalled => LibreOffice() != null;

    private static bool IsLibreOfficeExe(string exePath) => Env.IsLibreOffice(exePath);

    /// <summary>
    /// The file name must be soffice.exe, or bare soffice on Unix. After that, version text naming
    /// LibreOffice or The Document Foundation passes. A file whose product, description and company
    /// are all blank also passes, and so does any file whose version info throws.
    /// </summary>
    internal static bool DetectIsLibreOffice(string exePath)
    {
        // Outside Windows the launcher has no extension.
        string name = Path.GetFileName(exePath);
        if (!string.Equals(name, "soffice.exe", StringComparison.OrdinalIgnoreCase)
            && !(Environment.OSVersion.Platform == PlatformID.Unix && name == "soffice")) return false;
        try
        {
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(exePath);
            string desc = string.Join("|", v.ProductName, v.FileDescription, v.CompanyName);
            if (desc.Contains("LibreOffice", StringComparison.OrdinalIgnoreCase)
                || desc.Contains("Document Foundation", StringComparison.OrdinalIgnoreCase)) return true;
            return string.IsNullOrWhiteSpace(v.ProductName)
                && string.IsNullOrWhiteSpace(v.FileDescription)
                && string.IsNullOrWhiteSpace(v.CompanyName);
        }
        catch (Exception ex) { AppLog.Debug("LaunchService.DetectIsLibreOffice: " + exePath, ex); return true; }
    }

    /// <summary>可用 LibreOffice 打开的 Office 组。</summary>
    private static bool SupportsLibreOfficeJump(string groupId) => groupId is "g1" or "g7" or "g2" or "g8" or "g3" or "g9" or "g10";

    /// <summary>Office 组用 LibreOffice 打开时应使用的可执行文件；按起动决策解析。</summary>
    public static string LibreOfficeExeFor(string groupId, AppSettings s)
    {
        Decision d = Resolve(groupId, s);
        // Any other decision, including Native Office or a plain exe, yields null.
        return d.Mode == Mode.LibreOffice ? d.ExePath : null;
    }

    private static string AppPath(string exeName)
    {
        // HKLM is tried before HKCU. A value that validates to an empty string, or a registry
        // error, moves on to the next root.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName);
                if (k?.GetValue(null) is string p)
                {
                    string v = ExternalOpener.ValidateExePath(p);
                    if (v.Length > 0) return v;
                }
            }
            catch (Exception ex) { AppLog.Debug("LaunchService.AppPath: " + exeName, ex); }
        }
        return null;
    }

    /// <summary>
    /// Registry first, then the fixed candidates in the order given. The first existing file wins,
    /// and null means none was found.
    /// </summary>
    private static string FindApp(string exeName, params string[] commonPaths)
    {
        string p = AppPath(exeName);
        if (p != null) return p;
        foreach (string cand in commonPaths)
            if (File.Exists(cand)) return cand;
        return null;
    }

    private static string DetectSakura() =>
        FindApp("sakura.exe", Path.Combine(Pf, "sakura\\sakura.exe"), Path.Combine(PfX86, "sakura\\sakura.exe"));

    private static string DetectNotepadPP() =>
        FindApp("notepad++.exe", Path.Combine(Pf, "Notepad++\\notepad++.exe"), Path.Combine(PfX86, "Notepad++\\notepad++.exe"));

    /// <summary>
    /// sublime_text.exe is searched only when no subl.exe was found.
    /// </summary>
    private static string DetectSublime() =>
        FindApp("subl.exe", Path.Combine(Pf, "Sublime Text\\subl.exe"), Path.Combine(Pf, "Sublime Text 3\\subl.exe"))
        ?? FindApp("sublime_text.exe", Path.Combine(Pf, "Sublime Text\\sublime_text.exe"), Path.Combine(Pf, "Sublime Text 3\\sublime_text.exe"));

    private static string DetectAcrobat() =>
        FindApp("Acrobat.exe", AcrobatInstallerExe() ?? "",
            Path.Combine(Pf, "Adobe\\Acrobat DC\\Acrobat\\Acrobat.exe"),
            Path.Combine(PfX86, "Adobe\\Acrobat DC\\Acrobat\\Acrobat.exe"));

    private static string DetectAcrobatReader() =>
        FindApp("AcroRd32.exe", Path.Combine(PfX86, "Adobe\\Acrobat Reader DC\\Reader\\AcroRd32.exe"),
            Path.Combine(Pf, "Adobe\\Acrobat Reader DC\\Reader\\AcroRd32.exe"));

    private static string DetectEdge() =>
        FindApp("msedge.exe", Path.Combine(PfX86, "Microsoft\\Edge\\Application\\msedge.exe"),
            Path.Combine(Pf, "Microsoft\\Edge\\Application\\msedge.exe"));

    private static string DetectChrome() =>
        FindApp("chrome.exe", Path.Combine(Pf, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(PfX86, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(LocalAppData, "Google\\Chrome\\Application\\chrome.exe"));

    /// <summary>
    /// Reads the Acrobat.exe named value under the DC installer key and accepts it only if
    /// validation leaves a non-empty path.
    /// </summary>
    private static string AcrobatInstallerExe()
    {
        try
        {
            using RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Adobe\Adobe Acrobat\DC\Installer");
            if (k?.GetValue("Acrobat.exe") is string p)
            {
                string v = ExternalOpener.ValidateExePath(p);
                if (v.Length > 0) return v;
            }
        }
        catch (Exception ex) { AppLog.Debug("LaunchService.AcrobatInstallerExe", ex); }
        return null;
    }

    // ────── 起动决策：依 settings.LaunchApps[id] 解析打开方式 ──────

    /// <summary>起动决策：选定的原生 Office / 其它 exe / LibreOffice，或纯内部编辑器 / 无。</summary>
    public enum Mode
    {
        /// <summary>原生打开（Office Interop / 系统默认文本）。</summary>
        Native,
        /// <summary>用指定 exe 打开。</summary>
        Exe,
        /// <summary>无可用的起动方式。</summary>
        None,
        /// <summary>内置查看（PDF / Markdown）。</summary>
        Internal,
        /// <summary>用 LibreOffice 打开 Office 文件。</summary>
        LibreOffice,
    }

    /// <summary>
    /// ExePath defaults to an empty string, so Native, Internal and None decisions carry no path.
    /// </summary>
    public readonly record struct Decision(Mode Mode, string ExePath = "");

    public enum ChoiceKind
    {
        Recommended,
        Association,
        Custom,
    }

    /// <summary>
    /// Rank only means something for Recommended entries: it feeds the label and tells Apply to
    /// clear the setting. Association and Custom entries use 0.
    /// </summary>
    public sealed record LaunchChoice(ChoiceKind Kind, int Rank, string Name, string ExePath, Decision Decision)
    {
        public string Label => Kind == ChoiceKind.Recommended
            ? $"{L("LaunchAuto")}{Rank}：{Name}"
            : Kind == ChoiceKind.Association
                ? L("LaunchAssoc") + "：" + Name
                : L("LaunchCustom") + "：" + Name;

        /// <summary>
        /// Any string conversion of a choice yields its localized label.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>按组 id 解析起动方式：优先 settings.LaunchApps 里登记且实存的 exe，其后推荐首项，再否则文件关联。</summary>
    public static Decision Resolve(string groupId, AppSettings s)
    {
        // A saved exe counts only if it is non-blank, allowed by ExePathRules and present on disk.
        // Otherwise it is ignored here but stays in settings.
        if (s.LaunchApps.TryGetValue(groupId, out string custom) && !string.IsNullOrWhiteSpace(custom)
            && ExePathRules.IsAllowed(custom) && File.Exists(custom))
            return DecisionForExe(groupId, custom);

        // The first recommended entry survives filtering even without a path, so this is non-null
        // whenever the group has any recommendation.
        LaunchChoice fallback = Recommended(groupId).FirstOrDefault();
        if (fallback != null) return fallback.Decision;

        // Reached only when Recommended is empty, e.g. for an unknown id or for g2 with neither
        // Word nor LibreOffice detected.
        LaunchChoice assoc = Association(groupId);
        if (assoc != null) return assoc.Decision;
        return new Decision(Mode.None, "");
    }

    private static Decision DecisionForExe(string groupId, string exePath)
    {
        // Example: `D:\Office\EXCEL.EXE` chosen for g7 lowercases to excel.exe and becomes Native,
        // so the caller's Interop path runs instead of a plain exe launch.
        string fileName = Path.GetFileName(exePath).ToLowerInvariant();
        if (groupId is "g1" or "g7" or "g10" && fileName == "excel.exe") return new Decision(Mode.Native);
        if (groupId is "g2" or "g8" && fileName == "winword.exe") return new Decision(Mode.Native);
        if (groupId is "g3" or "g9" && fileName == "powerpnt.exe") return new Decision(Mode.Native);
        // A LibreOffice exe picked for a group outside the supported set, such as g5, is launched
        // as a plain exe.
        if (IsLibreOfficeExe(exePath) && SupportsLibreOfficeJump(groupId))
            return new Decision(Mode.LibreOffice, exePath);
        return new Decision(Mode.Exe, exePath);
    }

    /// <summary>都未设置时的默认推荐队列。</summary>
    public static IReadOnlyList<LaunchChoice> Recommended(string groupId)
    {
        var list = new List<LaunchChoice>();
        // g1, g10, g2 and g3 list Office before LibreOffice; g7, g8 and g9 list LibreOffice first.
        // g4 and g6 start with the internal viewer, and g5 ends with the system default text
        // editor.
        switch (groupId)
        {
            case "g1":
            case "g10":
                OfficeOptions(ExcelInstalled, "excel.exe", "Excel.Application", "Excel");
                LibreOfficeOption();
                break;
            case "g2":
                OfficeOptions(WordInstalled, "winword.exe", "Word.Application", "Word");
                LibreOfficeOption();
                break;
            case "g3":
                OfficeOptions(PowerPointInstalled, "powerpnt.exe", "PowerPoint.Application", "PowerPoint");
                LibreOfficeOption();
                break;
            case "g7":
                LibreOfficeOption();
                OfficeOptions(ExcelInstalled, "excel.exe", "Excel.Application", "Excel");
                break;
            case "g8":
                LibreOfficeOption();
                OfficeOptions(WordInstalled, "winword.exe", "Word.Application", "Word");
                break;
            case "g9":
                LibreOfficeOption();
                OfficeOptions(PowerPointInstalled, "powerpnt.exe", "PowerPoint.Application", "PowerPoint");
                break;
            case "g4":
                Add(L("LaunchInternalPdf"), "", new Decision(Mode.Internal));
                AddExe(Env.Acrobat(), "Adobe Acrobat");
                AddExe(Env.AcrobatReader(), "Adobe Acrobat Reader");
                AddExe(Env.Edge(), "Microsoft Edge");
                AddExe(Env.Chrome(), "Google Chrome");
                break;
            case "g5":
                AddExe(Env.NotepadPP(), "Notepad++");
                AddExe(Env.Sublime(), "Sublime Text");
                AddExe(Env.Sakura(), "Sakura Editor");
                Add(L("LaunchDefaultText"), "", new Decision(Mode.Native));
                break;
            case "g6":
                Add(L("LaunchDefaultMarkdown"), "", new Decision(Mode.Internal));
                break;
        }
        // Where sees original positions and Select sees filtered ones. Example for g5 with only
        // Sakura found: the list is [Sakura, default text], the pathless default text at index 1
        // is dropped, and Sakura becomes rank 1. So default text survives only when no editor is
        // detected.
        return list
            .Where((c, i) => i == 0 || c.ExePath.Length > 0)
            .Select((c, i) => c with { Rank = i + 1 })
            .ToList();

        // The rank given here is provisional; the renumbering above overwrites it.
        void Add(string name, string exe, Decision d) => list.Add(new LaunchChoice(ChoiceKind.Recommended, list.Count + 1, name, exe, d));

        void AddExe(string exe, string name)
        {
            if (exe != null) Add(name, exe, new Decision(Mode.Exe, exe));
        }

        void OfficeOptions(bool installed, string exeName, string progId, string displayName)
        {
            // OfficeExe may return an empty string; that entry then survives only if it comes
            // first.
            if (installed) Add(displayName, Env.OfficeExe(exeName, progId), new Decision(Mode.Native));
        }

        void LibreOfficeOption()
        {
            string lo = LibreOffice();
            if (lo != null) Add("LibreOffice", lo, DecisionForExe(groupId, lo));
        }
    }

    /// <summary>按文件扩展已注册的默认应用。</summary>
    public static LaunchChoice Association(string groupId)
    {
        // Only the group's first extension is used for the association lookup.
        LaunchGroups.Group g = LaunchGroups.Groups.FirstOrDefault(x => x.Id == groupId);
        if (g == null || g.Extensions.Count == 0) return null;
        string ext = g.Extensions[0];
        string exePath = Env.AssocExe(ext);
        if (string.IsNullOrEmpty(exePath)) return null;
        string name = Env.AssocName(ext);
        // Falls back to the exe file name without extension when no display name is registered.
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(exePath);
        return new LaunchChoice(ChoiceKind.Association, 0, name, exePath, DecisionForExe(groupId, exePath));
    }

    private static bool SamePath(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>这个组可选的打开方式：推荐队列 + 文件关联 + 用户已选自定义。</summary>
    public static IReadOnlyList<LaunchChoice> Choices(string groupId, AppSettings s)
    {
        var list = new List<LaunchChoice>(Recommended(groupId));
        LaunchChoice assoc = Association(groupId);
        // Added only if no listed entry has the same exe path, compared ignoring case; entries
        // with empty paths never count as a match.
        if (assoc != null && !list.Any(c => c.ExePath.Length > 0 && SamePath(c.ExePath, assoc.ExePath)))
            list.Add(assoc);
        // Unlike Resolve, this does not check that the file exists, so a saved exe that has gone
        // missing still shows up as a custom choice.
        if (s.LaunchApps.TryGetValue(groupId, out string custom) && !string.IsNullOrWhiteSpace(custom)
            && ExePathRules.IsAllowed(custom) && !list.Any(c => c.ExePath.Length > 0 && SamePath(c.ExePath, custom)))
            list.Add(new LaunchChoice(ChoiceKind.Custom, 0, custom, custom, DecisionForExe(groupId, custom)));
        return list;
    }

    /// <summary>当前生效：用户选的自定义优先，否则队列第一项。</summary>
    public static LaunchChoice Current(string groupId, AppSettings s)
    {
        IReadOnlyList<LaunchChoice> list = Choices(groupId, s);
        // When a usable custom path is saved, the entry with that path is returned, falling back
        // to the last entry in the list. Like Choices, this skips the existence check that Resolve
        // applies.
        if (s.LaunchApps.TryGetValue(groupId, out string custom) && !string.IsNullOrWhiteSpace(custom) && ExePathRules.IsAllowed(custom))
            return list.FirstOrDefault(c => c.ExePath.Length > 0 && SamePath(c.ExePath, custom)) ?? list.LastOrDefault();
        return list.FirstOrDefault();
    }

    /// <summary>记住用户的选择：回到推荐队列首项就清除自定义，否则保存 exe 路径。</summary>
    public static void Apply(string groupId, LaunchChoice choice, AppSettings s)
    {
        // Returning to rank 1 removes the key, so later resolution follows whatever the
        // recommendation queue yields then. Every other choice stores its exe path.
        if (choice.Kind == ChoiceKind.Recommended && choice.Rank == 1) s.LaunchApps.Remove(groupId);
        else s.LaunchApps[groupId] = choice.ExePath;
    }

    /// <summary>解析结果为 Exe 时对文件执行并返回 true；Mode.None 时提示 Msg.Info 并返回 true；其余返回 false（让调用方走原生路径）。</summary>
    public static bool TryOpenNonNative(string groupId, string filePath, int line, int col, int page, AppSettings s, IWin32Window owner)
    {
        // Native, Internal and LibreOffice decisions return false so the caller runs its own path.
        Decision d = Resolve(groupId, s);
        switch (d.Mode)
        {
            case Mode.Exe:
                ExternalOpener.OpenWithExe(d.ExePath, filePath, line, col, page);
                return true;
            case Mode.None:
                // Returning true after the message tells the caller the open request is handled
                // and nothing else should run.
                Msg.Info(owner, "MsgNoAppAssoc");
                return true;
        }
        return false;
    }

    /// <summary>按组 id 解析当前起动方式的显示文字。</summary>
    internal static string SettingsDisplayText(string groupId, AppSettings s)
        => DisplayName(groupId, s);

    private static string L(string key) => LocaleManager.Get(key);

    /// <summary>按组 id 解析当前起动方式的显示文字，供设置面板用。</summary>
    public static string DisplayName(string groupId, AppSettings s) => Current(groupId, s)?.Label ?? L("LaunchNotSet");

    /// <summary>
    /// Static initializers run in textual order, so Env is built before these are set. That is fine
    /// because Probe only stores delegates, which read these folders later when they are invoked.
    /// </summary>
    private static readonly string Pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    private static readonly string PfX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
