/*
 * Keeps ten fixed color themes, tracks the selected one in Current, and repaints Windows Forms
 * windows and menus with it. SetTheme only changes Current, so Apply or ApplyToolStrip must be
 * called afterwards to recolor existing controls. Apply walks the control tree and colors each
 * control with the first entry in ApplyRules that matches it; ToolStrips get a ThemeRenderer
 * backed by ThemeColorTable. Buttons, check boxes and radio buttons also get hover handlers, and
 * buttons share the _btnForeRestore dictionary so a hovered button's text color can be put back on
 * leave.
 */
using System.Drawing;
using System.Windows.Forms;
using Sylavo.UI;

namespace Sylavo.Core;

/// <summary>
/// 统一色盘管理器：集中管理 10 套配色，供全应用动态换肤。
/// 用法：ThemeManager.Apply(form) 递归着色整窗口；ApplyToolStrip(ts) 着色菜单/工具栏。
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Entry order matters: index 0 (Steel) is the initial Current and the fallback for any unknown
    /// key in Get. Keys are matched case-sensitively.
    /// </summary>
    private static readonly List<ColorTheme> _all = new()
    {
        new ColorTheme { Key = "Steel",         Title = "钢蓝",     Header = Hex("#1F3A5F"), HeaderText = Hex("#C9E3FF"), Window = Hex("#EEF3F8"), Surface = Hex("#FFFFFF"), AltRow = Hex("#F4F7FA"), Border = Hex("#C2CEDA"), Text = Hex("#1B2430"), Accent = Hex("#0F4C8A"), AccentText = Hex("#FFFFFF"), ButtonBack = Hex("#EDF1F5"), ButtonText = Hex("#1B2430"), MenuHover = Hex("#E3F0FF"), MirrorColor = Hex("#FFC46B"), Kind = ColorThemeKind.Professional },
        new ColorTheme { Key = "Sepia",         Title = "护眼棕",   Header = Hex("#5A3E1B"), HeaderText = Hex("#F2E2C2"), Window = Hex("#F5EEDF"), Surface = Hex("#FFFBF0"), AltRow = Hex("#EFE2CC"), Border = Hex("#C9B79A"), Text = Hex("#2E2416"), Accent = Hex("#7A4B1F"), AccentText = Hex("#FFFBF0"), ButtonBack = Hex("#EDE1CB"), ButtonText = Hex("#2E2416"), MenuHover = Hex("#F0E0C2"), MirrorColor = Hex("#FFD23F"), Kind = ColorThemeKind.Paper },
        new ColorTheme { Key = "Dark",          Title = "暗黑",     Header = Hex("#0F0F10"), HeaderText = Hex("#CFCFCF"), Window = Hex("#16181B"), Surface = Hex("#1E2025"), AltRow = Hex("#21242A"), Border = Hex("#2F333A"), Text = Hex("#E4E4E7"), Accent = Hex("#4FC3F7"), AccentText = Hex("#0B2430"), ButtonBack = Hex("#26292F"), ButtonText = Hex("#E4E4E7"), MenuHover = Hex("#26292F"), MirrorColor = Hex("#8A5A12"), Kind = ColorThemeKind.Professional },
        new ColorTheme { Key = "Light",         Title = "浅色",     Header = Hex("#F0F7F1"), HeaderText = Hex("#1F3B27"), Window = Hex("#FCFEFC"), Surface = Hex("#FFFFFF"), AltRow = Hex("#F6FAF7"), Border = Hex("#C4D4C8"), Text = Hex("#1F3B27"), Accent = Hex("#2E6B4A"), AccentText = Hex("#FFFFFF"), ButtonBack = Hex("#EAF2EE"), ButtonText = Hex("#1F3B27"), MenuHover = Hex("#DCEAE4"), MirrorColor = Hex("#FFC46B"), Kind = ColorThemeKind.Professional },
        new ColorTheme { Key = "HighContrast",  Title = "高对比",   Header = Hex("#000000"), HeaderText = Hex("#FFD400"), Window = Hex("#000000"), Surface = Hex("#0A1628"), AltRow = Hex("#101C30"), Border = Hex("#FFD400"), Text = Hex("#FFFFFF"), Accent = Hex("#FFD400"), AccentText = Hex("#000000"), ButtonBack = Hex("#101C30"), ButtonText = Hex("#FFD400"), MenuHover = Hex("#1A2E46"), MirrorColor = Hex("#FF4500"), Kind = ColorThemeKind.WorkTool },
        new ColorTheme { Key = "Nord",          Title = "北欧雪霁", Header = Hex("#ECEFF4"), HeaderText = Hex("#2E3440"), Window = Hex("#F6F8FA"), Surface = Hex("#FFFFFF"), AltRow = Hex("#E9EDF2"), Border = Hex("#CCD3DC"), Text = Hex("#2E3440"), Accent = Hex("#5E81AC"), AccentText = Hex("#FFFFFF"), ButtonBack = Hex("#E2E8EF"), ButtonText = Hex("#2E3440"), MenuHover = Hex("#D8DEE9"), MirrorColor = Hex("#8A5A12"), Kind = ColorThemeKind.Professional },
        new ColorTheme { Key = "Forest",        Title = "森林绿",   Header = Hex("#1F3A2E"), HeaderText = Hex("#C8E6D2"), Window = Hex("#EDF4F0"), Surface = Hex("#FFFFFF"), AltRow = Hex("#F5FAF6"), Border = Hex("#C2D6C8"), Text = Hex("#1B2E23"), Accent = Hex("#2E7D5A"), AccentText = Hex("#FFFFFF"), ButtonBack = Hex("#EAF2EE"), ButtonText = Hex("#1B2E23"), MenuHover = Hex("#DDEFE5"), MirrorColor = Hex("#FFC46B"), Kind = ColorThemeKind.Assistant },
        new ColorTheme { Key = "Lavender",      Title = "薰衣草",   Header = Hex("#E7E2F2"), HeaderText = Hex("#332A4A"), Window = Hex("#F5F3F8"), Surface = Hex("#FFFFFF"), AltRow = Hex("#EFEDF3"), Border = Hex("#D2C6E6"), Text = Hex("#332A4A"), Accent = Hex("#6B4A9A"), AccentText = Hex("#FFFFFF"), ButtonBack = Hex("#EFEDF3"), ButtonText = Hex("#332A4A"), MenuHover = Hex("#E3E9F4"), MirrorColor = Hex("#FFC46B"), Kind = ColorThemeKind.Retro },
        new ColorTheme { Key = "Steampunk",      Title = "蒸汽朋克", Header = Hex("#1A130B"), HeaderText = Hex("#D9A63A"), Window = Hex("#0F0A06"), Surface = Hex("#241A10"), AltRow = Hex("#2A2017"), Border = Hex("#8B5A2B"), Text = Hex("#E2C98A"), Accent = Hex("#D9A63A"), AccentText = Hex("#1A130B"), ButtonBack = Hex("#2A2017"), ButtonText = Hex("#E2C98A"), MenuHover = Hex("#3A2C1C"), MirrorColor = Hex("#8A5A12"), Kind = ColorThemeKind.WorkTool },
        new ColorTheme { Key = "GreenScreen",   Title = "绿幕",     Header = Hex("#00FF00"), HeaderText = Hex("#001A00"), Window = Hex("#003300"), Surface = Hex("#004400"), AltRow = Hex("#003E00"), Border = Hex("#00CC00"), Text = Hex("#00FF00"), Accent = Hex("#00FF00"), AccentText = Hex("#001A00"), ButtonBack = Hex("#004400"), ButtonText = Hex("#00FF00"), MenuHover = Hex("#005500"), MirrorColor = Hex("#FF4500"), Kind = ColorThemeKind.Assistant },
    };

    // 按钮前景色在悬停时被高亮覆盖，离开需还原：记录每个按钮的基础前景色（在 ButtonHoverEnter / SetButtonForeColor 中维护）
    private static readonly Dictionary<System.Windows.Forms.Button, Color> _btnForeRestore = new();

    /// <summary>
    /// Read-only view over the same list, so callers can enumerate themes but not add or remove
    /// them.
    /// </summary>
    public static IReadOnlyList<ColorTheme> All => _all;
    public static ColorTheme Current { get; private set; } = _all[0];

    /// <summary>
    /// string == is an ordinal, case-sensitive comparison, so "dark" or a null key matches nothing
    /// and returns Steel rather than throwing.
    /// </summary>
    public static ColorTheme Get(string key) => _all.FirstOrDefault(t => t.Key == key) ?? _all[0];

    /// <summary>
    /// 按主题取一组镜像色 (A, B, C)：已知主题按键取固定色，其余主题按 Surface 亮度选深色组或浅色组。
    /// </summary>
    public static (Color A, Color B, Color C) MirrorColors(ColorTheme t) => t.Key switch
    {
        "Sepia" => (Hex("#FFD23F"), t.Text, Hex("#9A6A00")),
        "HighContrast" => (Hex("#FF4500"), Hex("#000000"), Hex("#FF8C00")),
        "Dark" or "Nord" => (Hex("#8A5A12"), Hex("#FFFFFF"), Hex("#FFB347")),
        "Light" or "Forest" or "Lavender" => (Hex("#FFC46B"), t.Text, Hex("#D06A00")),
        _ => IsDark(t.Surface) ? (Hex("#8A5A12"), Hex("#FFFFFF"), Hex("#FFB347")) : (Hex("#FFC46B"), t.Text, Hex("#D06A00")),
    };

    /// <summary>
    /// Weighted luma with 0.299/0.587/0.114 weights; below the midpoint 128 counts as dark. Only
    /// themes without an explicit case in MirrorColors reach this. Steel's #FFFFFF gives 255 (light
    /// set), Steampunk's #241A10 gives about 27.9 and GreenScreen's #004400 about 39.9 (dark set).
    /// </summary>
    private static bool IsDark(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) < 128;

    /// <summary>
    /// ColorTranslator.FromHtml parses the "#RRGGBB" literals used throughout this class into
    /// opaque Colors.
    /// </summary>
    private static Color Hex(string h) => ColorTranslator.FromHtml(h);

    /// <summary>
    /// Controls already colored keep their old colors until Apply or ApplyToolStrip runs again. The
    /// hover handlers read Current live, so hover colors switch at once.
    /// </summary>
    public static void SetTheme(string key) => Current = Get(key);

    /// <summary>
    /// 着色菜单栏/工具栏：使用主题色表渲染，并递归着色各菜单项。
    /// </summary>
    public static void ApplyToolStrip(ToolStrip ts)
    {
        // Reads Current once so the whole strip is colored from a single theme, even if SetTheme
        // runs while items are being colored.
        var t = Current;
        // The renderer fills backgrounds from ThemeColorTable and overrides text color for
        // selected items. RoundedEdges = false draws the strip with square corners.
        ts.Renderer = new ThemeRenderer(t) { RoundedEdges = false };
        ts.BackColor = t.Header;
        ts.ForeColor = t.HeaderText;
        // Only top-level items are listed here; ApplyMenuItem descends into every drop-down level.
        foreach (ToolStripItem item in ts.Items) ApplyMenuItem(item, t);
    }

    public static void Apply(Form form)
    {
        // Same single snapshot of Current as in ApplyToolStrip; every nested rule receives this t.
        var t = Current;
        form.BackColor = t.Window;
        form.ForeColor = t.Text;
        ApplyToControls(form.Controls, t);
    }

    /// <summary>
    /// Order decides the result because ApplyToControls uses the first match. LinkLabel derives
    /// from Label and TableLayoutPanel derives from Panel, so each must come before its base rule.
    /// The three TextBox rules go from most specific Tag to the general case. Labels and Panels
    /// tagged "cell" match nothing, so ApplyToControls only invalidates them and descends into
    /// their children. Leaf rules do not descend; only the container rules call ApplyToControls
    /// themselves.
    /// </summary>
    private static readonly (Func<Control, bool> Match, Action<Control, ColorTheme>? Colorize)[] ApplyRules =
    {
        (c => c is MenuStrip,    (c, t) =>
        {
            var ts = (ToolStrip)c;
            ts.Renderer = new ThemeRenderer(t) { RoundedEdges = false };
            ts.BackColor = t.Header; ts.ForeColor = t.HeaderText;
            foreach (ToolStripItem item in ts.Items) ApplyMenuItem(item, t);
        }),
        (c => c is ToolStrip,    (c, t) =>
        {
            var ts = (ToolStrip)c;
            ts.Renderer = new ThemeRenderer(t) { RoundedEdges = false };
            ts.BackColor = t.Header; ts.ForeColor = t.HeaderText;
            foreach (ToolStripItem item in ts.Items) ApplyMenuItem(item, t);
        }),
        (c => c is DataGridView, (c, t) => ApplyGrid((DataGridView)c, t)),
        (c => c is TabControl,   (c, t) =>
        {
            // TabPages are colored and descended one by one. The TabControl's own Controls
            // collection is not passed to ApplyToControls.
            var tc = (TabControl)c; tc.BackColor = t.Window; tc.ForeColor = t.Text;
            foreach (TabPage p in tc.TabPages) { p.BackColor = t.Window; p.ForeColor = t.Text; ApplyToControls(p.Controls, t); }
            tc.Invalidate();
        }),
        (c => c is Button,       (c, t) =>
        {
            var b = (Button)c;
            // FlatStyle.Flat is needed for the FlatAppearance border and mouse-over colors below
            // to take effect.
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = t.Border;
            b.BackColor = t.ButtonBack; b.ForeColor = t.ButtonText;
            b.FlatAppearance.MouseOverBackColor = t.MenuHover;
            // Pressed color is MenuHover moved 35% toward Border. For Steel, (227,240,255) and
            // (194,206,218) give R 227−33×0.35=215.45→215, G 228.1→228, B 242.05→242, so
            // (215,228,242).
            b.FlatAppearance.MouseDownBackColor = Blend(t.MenuHover, t.Border, 0.35);
            // The hover handler swaps ForeColor to Text while the pointer is over the button,
            // because MenuHover is drawn behind it.
            ThemeManager.AttachButtonHover(b);
            // 挂载圆角绘制（幂等：先移除再挂载，避免重复）
            b.Paint -= Sylavo.UI.UiLayout.RoundedButtonPaint;
            b.Paint += Sylavo.UI.UiLayout.RoundedButtonPaint;
        }),
        (c => c is InputHost,    (c, t) =>
        {
            // The inner box loses its border and takes the host's Surface color, so the two read
            // as one field.
            var ih = (InputHost)c; ih.BackColor = t.Surface; ih.Inner.BorderStyle = BorderStyle.None;
            ih.Inner.BackColor = t.Surface; ih.Inner.ForeColor = t.Text; ih.Invalidate();
        }),
        (c => c is TextBox tx && tx.Tag as string == "cell", (c, t) => { var tx = (TextBox)c; tx.BorderStyle = BorderStyle.None; }),
        (c => c is TextBox tx && tx.Tag is string tag && (tag == "note" || tag == "plabel"), (c, t) =>
        {
            // "note" and "plabel" boxes lose their border and take the Window background instead
            // of Surface, so they match the area around them.
            var tx = (TextBox)c; tx.BorderStyle = BorderStyle.None; tx.BackColor = t.Window; tx.ForeColor = t.Text;
        }),
        (c => c is TextBox,      (c, t) => { var tx = (TextBox)c; tx.BorderStyle = BorderStyle.FixedSingle; tx.BackColor = t.Surface; tx.ForeColor = t.Text; }),
        (c => c is ComboBox,     (c, t) => { var cb = (ComboBox)c; cb.FlatStyle = FlatStyle.Flat; cb.BackColor = t.Surface; cb.ForeColor = t.Text; }),
        (c => c is ListBox,      (c, t) => { var lb = (ListBox)c; lb.BorderStyle = BorderStyle.FixedSingle; lb.BackColor = t.Surface; lb.ForeColor = t.Text; }),
        (c => c is RichTextBox,  (c, t) => { var r = (RichTextBox)c; r.BackColor = t.Surface; r.ForeColor = t.Text; }),
        (c => c is CheckBox,     (c, t) => { var cb = (CheckBox)c; cb.BackColor = Color.Transparent; cb.ForeColor = t.Text; ThemeManager.AttachHover(cb); }),
        (c => c is RadioButton,  (c, t) => { var rb = (RadioButton)c; rb.BackColor = Color.Transparent; rb.ForeColor = t.Text; ThemeManager.AttachHover(rb); }),
        (c => c is LinkLabel,    (c, t) => { var ll = (LinkLabel)c; ll.BackColor = Color.Transparent; ll.ForeColor = t.Text; ll.LinkColor = t.Accent; ll.ActiveLinkColor = t.Accent; ll.VisitedLinkColor = t.Accent; }),
        (c => c is Label lb2 && lb2.Tag as string != "cell", (c, t) => { var lb = (Label)c; lb.BackColor = Color.Transparent; lb.ForeColor = lb.Parent?.Tag as string == "cardHeader" ? t.HeaderText : t.Text; }),
        (c => c is GroupBox,     (c, t) => { var g = (GroupBox)c; g.BackColor = t.Window; g.ForeColor = t.Text; ApplyToControls(g.Controls, t); }),
        (c => c is TableLayoutPanel, (c, t) => ApplyToControls(((TableLayoutPanel)c).Controls, t)),
        (c => c is CardPanel,    (c, t) => { var p = (CardPanel)c; p.BackColor = t.Surface; p.ForeColor = t.Text; ApplyToControls(p.Controls, t); p.Invalidate(); }),
        // Panel 着色：Tag "cell" 的色块不参与；"cardBody" 用 Surface，"cardHeader" 用 Header/HeaderText，其余用 Window/Text
        (c => c is Panel pn && pn.Tag as string != "cell",
            (c, t) =>
            {
                var p = (Panel)c;
                p.BackColor = p.Tag as string == "cardBody" ? t.Surface : (p.Tag as string == "cardHeader" ? t.Header : t.Window);
                p.ForeColor = p.Tag as string == "cardHeader" ? t.HeaderText : t.Text;
                // Child controls are colored only after this panel's own colors are set.
                ApplyToControls(p.Controls, t);
            }),
    };

    /// <summary>递归着色：按 ApplyRules 中首个匹配的规则着色；无匹配时重绘该控件并递归其子控件。</summary>
    private static void ApplyToControls(Control.ControlCollection controls, ColorTheme t)
    {
        foreach (Control c in controls)
        {
            // When no rule matches, FirstOrDefault on the tuple array returns the default tuple,
            // whose Colorize is null. The null test below is how a non-match is detected.
            var rule = ApplyRules.FirstOrDefault(r => r.Match(c));
            // A matched rule fully owns the control. If that rule does not call ApplyToControls,
            // the control's children are left as they are.
            if (rule.Colorize != null) rule.Colorize(c, t);
            else { c.Invalidate(); if (c.HasChildren) ApplyToControls(c.Controls, t); }
        }
    }

    // —— 私有小工具 ——

    private static void ApplyGrid(DataGridView g, ColorTheme t)
    {
        // Without this, the system visual style paints the column and row headers and the header
        // cell styles below are ignored.
        g.EnableHeadersVisualStyles = false;
        g.BackgroundColor = t.Window; g.GridColor = t.Border;
        g.DefaultCellStyle.BackColor = t.Surface; g.DefaultCellStyle.ForeColor = t.Text;
        g.DefaultCellStyle.SelectionBackColor = t.Accent; g.DefaultCellStyle.SelectionForeColor = t.AccentText;
        g.AlternatingRowsDefaultCellStyle.BackColor = t.AltRow; g.AlternatingRowsDefaultCellStyle.ForeColor = t.Text;
        g.AlternatingRowsDefaultCellStyle.SelectionBackColor = t.Accent; g.AlternatingRowsDefaultCellStyle.SelectionForeColor = t.AccentText;
        g.ColumnHeadersDefaultCellStyle.BackColor = t.Header; g.ColumnHeadersDefaultCellStyle.ForeColor = t.HeaderText;
        // Header selection colors equal the normal header colors, so selecting cells never
        // highlights the headers.
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = t.Header; g.ColumnHeadersDefaultCellStyle.SelectionForeColor = t.HeaderText;
        g.RowHeadersDefaultCellStyle.BackColor = t.Header; g.RowHeadersDefaultCellStyle.ForeColor = t.HeaderText;
        g.RowHeadersDefaultCellStyle.SelectionBackColor = t.Header; g.RowHeadersDefaultCellStyle.SelectionForeColor = t.HeaderText;
    }

    /// <summary>
    /// A hovered or open menu item is filled with MenuHover, which pairs with Text as a hovered
    /// button does; other items keep HeaderText on Header.
    /// </summary>
    private sealed class ThemeRenderer(ColorTheme t) : ToolStripProfessionalRenderer(new ThemeColorTable(t))
    {
        /// <summary>
        /// Other items keep the ForeColor set by ApplyMenuItem (HeaderText), which the base
        /// renderer uses as the text color.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item.Selected || e.Item.Pressed) e.TextColor = t.Text;
            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// Color table for ProfessionalColorTable-based rendering. Each begin/middle/end gradient trio
    /// returns the same color, so every fill is flat.
    /// </summary>
    private sealed class ThemeColorTable : ProfessionalColorTable
    {
        private readonly ColorTheme _t;
        /// <summary>
        /// UseSystemColors = false keeps the base table from replacing these overrides with system
        /// color values.
        /// </summary>
        public ThemeColorTable(ColorTheme t) { _t = t; UseSystemColors = false; }
        public override Color MenuStripGradientBegin => _t.Header;
        public override Color MenuStripGradientEnd => _t.Header;
        public override Color ToolStripGradientBegin => _t.Header;
        public override Color ToolStripGradientMiddle => _t.Header;
        public override Color ToolStripGradientEnd => _t.Header;
        public override Color MenuItemSelected => _t.MenuHover;
        public override Color MenuItemSelectedGradientBegin => _t.MenuHover;
        public override Color MenuItemSelectedGradientEnd => _t.MenuHover;
        public override Color MenuItemPressedGradientBegin => _t.MenuHover;
        public override Color MenuItemPressedGradientEnd => _t.MenuHover;
        public override Color MenuItemBorder => _t.Border;
        public override Color MenuBorder => _t.Border;
        /// <summary>
        /// Drop-down menus use Surface for the image margin and background, while the bar itself
        /// uses Header.
        /// </summary>
        public override Color ImageMarginGradientBegin => _t.Surface;
        public override Color ImageMarginGradientMiddle => _t.Surface;
        public override Color ImageMarginGradientEnd => _t.Surface;
        public override Color ToolStripDropDownBackground => _t.Surface;
        public override Color SeparatorDark => _t.Border;
        public override Color SeparatorLight => _t.Border;
    }

    /// <summary>
    /// Depth-first recursion through ToolStripDropDownItem.DropDownItems, so nested submenus at any
    /// depth and separators all get Header/HeaderText.
    /// </summary>
    private static void ApplyMenuItem(ToolStripItem item, ColorTheme t)
    {
        item.BackColor = t.Header; item.ForeColor = t.HeaderText;
        if (item is ToolStripDropDownItem dd)
            foreach (ToolStripItem sub in dd.DropDownItems) ApplyMenuItem(sub, t);
    }

    // 勾选/单选 控件悬停提亮，离开恢复透明
    private static void AttachHover(Control c)
    {
        // Removing before adding keeps one handler per control when Apply is run more than once on
        // the same form.
        c.MouseEnter -= HoverEnter; c.MouseEnter += HoverEnter;
        c.MouseLeave -= HoverLeave; c.MouseLeave += HoverLeave;
    }
    /// <summary>
    /// Reads Current when the event fires, so the hover fill follows the latest SetTheme even on
    /// controls that were not re-applied.
    /// </summary>
    private static void HoverEnter(object? sender, EventArgs e)
    { var t = Current; if (sender is CheckBox cb) cb.BackColor = t.MenuHover; else if (sender is RadioButton rb) rb.BackColor = t.MenuHover; }
    /// <summary>
    /// Restores Transparent, which is the BackColor the CheckBox and RadioButton rules set. Any
    /// other background set on the control is lost on leave.
    /// </summary>
    private static void HoverLeave(object? sender, EventArgs e)
    { if (sender is CheckBox cb) cb.BackColor = Color.Transparent; else if (sender is RadioButton rb) rb.BackColor = Color.Transparent; }

    private static void AttachButtonHover(Button b)
    {
        // Same remove-then-add pattern as AttachHover, so re-theming never stacks button handlers.
        b.MouseEnter -= ButtonHoverEnter; b.MouseEnter += ButtonHoverEnter;
        b.MouseLeave -= ButtonHoverLeave; b.MouseLeave += ButtonHoverLeave;
    }
    /// <summary>
    /// Stores the color shown just before hovering, for example ButtonText from the rule, then
    /// shows Text. Each enter overwrites the stored entry for that button.
    /// </summary>
    private static void ButtonHoverEnter(object? sender, EventArgs e)
    { if (sender is not Button b) return; _btnForeRestore[b] = b.ForeColor; b.ForeColor = Current.Text; }
    /// <summary>
    /// A button that was never hovered has no entry, so leave leaves its ForeColor unchanged.
    /// </summary>
    private static void ButtonHoverLeave(object? sender, EventArgs e)
    { if (sender is Button b && _btnForeRestore.TryGetValue(b, out var c)) b.ForeColor = c; }

    // 外部改按钮前景色时调用：立刻施加，并同步更新悬停离开后要还原的基础色
    public static void SetButtonForeColor(Button b, Color color) { b.ForeColor = color; if (_btnForeRestore.ContainsKey(b)) _btnForeRestore[b] = color; }

    // 将两色按 t∈[0,1] 线性混合（t=0 为 a，t=1 为 b）
    public static Color Blend(Color a, Color b, double t)
        => Color.FromArgb(
            (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
}
