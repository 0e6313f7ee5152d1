using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Sylavo.Core;
using Sylavo.Core.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using static System.FormattableString;

namespace Sylavo.UI;

/// <summary>
/// Markdown viewer/editor: preview and source modes, splittable side by side, the side layout
/// swappable
/// </summary>
public partial class MarkdownViewerForm : Form
{
    // Window width the split layout prefers, when the screen is wide enough — narrow windows
    // keep their current width.
    private const int SplitPreferredLogicalWidth = 1200;

    // Stride of the follow timer that keeps the two panes aligned in split mode.
    private const int ScrollFollowIntervalMs = 150;

    // Pane splitter thickness in logical px (scaled via UiLayout.Px).
    private const int SplitterLogicalWidth = 6;

    // Minimum width of a split pane, in logical px (scaled via UiLayout.Px).
    private const int PaneMinLogicalWidth = 160;

    // Source pane scroll position in visual lines (rich-text lines may wrap).
    private const int EM_GETFIRSTVISIBLELINE = 206;
    /// <summary>
    /// Scroll-by-lines message: lParam is the signed count of visual lines to move, so a negative
    /// delta scrolls up.
    /// </summary>
    private const int EM_LINESCROLL = 182;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    private static string L(string k) => LocaleManager.Get(k);

    private readonly AppSettings _settings;


    private string _sourceText = "";

    /// <summary>file path → previewed table col-width memo: a reopen seeds its first
    /// render with the columns the file was last displayed with</summary>
    private readonly Dictionary<string, IReadOnlyList<MarkdownTableWidths.Table>> _colWidths =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Share of the body width given to the left pane; kept within 0.1 to 0.9 by the splitter drag
    /// and mirrored to 1 - ratio on a side swap.
    /// </summary>
    private double _splitRatio = 0.5;

    // Follow-loop baselines (-1 = none): pane positions seen on the previous timer tick. A
    // pane only pulls the other when ITS position changed, so a manual scroll is never
    // overridden.
    private int _lastSourceTop = -1;
    private double _lastPreviewY = -1;

    private readonly TabControl _tabs;
    private readonly TabPage _sourceTab;
    private readonly TabPage _previewTab;
    private readonly RichTextBox _sourceBox;
    private readonly WebView2 _webView;
    private readonly Label _pathLabel;
    private readonly Label _statusLabel;
    private readonly Panel _body;
    private readonly Panel _previewHost;
    private readonly Panel _sourceHost;
    private readonly Label _previewHeader;
    private readonly Label _sourceHeader;
    private readonly Panel _splitter;
    private readonly Button _modeBtn;
    private readonly Button _swapBtn;
    private readonly Button _openBtn;
    private readonly Panel _bar;
    private readonly System.Windows.Forms.Timer _followTimer;

    private TextSearchResult? _hit;
    private bool _webReady;
    private string? _renderedPath;
    /// <summary>
    /// Render generation: each full render bumps it, and a render whose awaited capture returns
    /// under an older value drops out before navigating.
    /// </summary>
    private int _renderSeq;
    private bool _webFailed;
    private bool _previewDegraded;
    private bool _split;
    private bool _previewLeft;
    private bool _draggingSplitter;

    // Last applied side-button visibility — LayoutBar() drops the side button from the
    // cluster by role (the tab modes have no side button), not just hides it.
    private bool _swapShown;

    // Last applied pane visibility — LayoutBody() hides the non-current pane in tab modes so
    // its visible RichTextBox/WebView2 caret never drifts with its own input focus.
    private bool _previewShown;
    private bool _sourceShown;


    /// <summary>
    /// Re-entrancy guard for the follow timer: a tick that lands while the previous async pass
    /// still awaits the page is skipped rather than queued.
    /// </summary>
    private bool _following;

    // Custom source caret (the RichTextBox's own caret is hidden on blur);
    // _sourceCaretIndex < 0 ⇒ none. Colors: ThemeManager.MirrorColors.
    private const int SourceCaretLogicalWidth = 3;
    private Panel? _sourceCaret;
    private int _sourceCaretIndex = -1;

    // Painted mirror range in SOURCE text chars (_srcMirrorStart < 0 ⇒ none) plus a guard
    // flag: any selection change on a side clears that side's whole mirror — except the
    // mutual step, which paints origin + destination inside one guarded cycle, and the
    // source-side clear that runs right after the preview already adopted its range.
    private int _srcMirrorStart = -1;
    private int _srcMirrorLength;
    private bool _mirrorPainting;
    /// <summary>
    /// Set by any non-mirror selection change in the source pane; the next mirror step consumes it
    /// and tries to mirror that selection into the preview.
    /// </summary>
    private bool _sourceSelDirty;
    /// <summary>
    /// Last preview selection payload seen (raw script result); a poll only acts when the payload
    /// differs, and null means no baseline yet, so the first read never repaints the source.
    /// </summary>
    private string? _lastPreviewSelSig;

    // Largest source slice searched when locating a rendered selection against the raw text
    // (a hostile huge document still resolves instantly).
    private const int MirrorSearchWindowChars = 20000;

    // Heading outline: left pane of preview / source tabs.
    private const int OutlineLogicalWidth = 260;
    private const int OutlineExpandAllMaxNodes = 300;
    private const int OutlineTrackIntervalMs = 300;
    private Panel _outlineHost;
    private Label _outlineHeader;
    private TreeView _outlineTree;
    private Splitter _outlineSplitter;
    private IReadOnlyList<MarkdownOutline.Heading> _headings = Array.Empty<MarkdownOutline.Heading>();
    private TreeNode[] _outlineNodes = Array.Empty<TreeNode>();

    // 300ms tracking tick: never overlaps itself, skips while the form is hidden.
    private System.Windows.Forms.Timer _outlineTimer;
    private bool _outlineSelecting;
    private bool _outlineTracking;

    // Scroll-hold pin: after a manual jump, stub headings that cannot
    // scroll to their own top get pulled past by the tracker; hold tracking until the
    // pane visibly moves away from the jump position (real user scroll, viewport change).
    private bool _outlineHold;
    /// <summary>
    /// int.MinValue means the hold has not yet recorded the top line reached after the jump; the
    /// first tracking tick stores it.
    /// </summary>
    private int _outlineHoldTop = int.MinValue;

    public MarkdownViewerForm(AppSettings settings)
    {
        _settings = settings;
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard);
        StartPosition = FormStartPosition.WindowsDefaultLocation;
        ClientSize = new Size(UiLayout.Px(760), UiLayout.Px(660));
        MinimumSize = new Size(UiLayout.Px(480), UiLayout.Px(360));
        ShowInTaskbar = true;
        UiLayout.ApplyAppIcon(this);
        KeyPreview = true;
        // KeyPreview lets Escape close the window even while the RichTextBox or tree has focus.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
                Close();
        };

        _pathLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = UiLayout.ControlHeight,
            AutoSize = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(UiLayout.FormMargin, 0, UiLayout.FormMargin, 0)
        };
        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = UiLayout.ControlHeight,
            Visible = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(UiLayout.FormMargin, 0, UiLayout.FormMargin, 0)
        };

        _sourceBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            HideSelection = false, // highlight stays visible when the Source tab is not active
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both,
            BorderStyle = BorderStyle.None,
            DetectUrls = false
        };

        _webView = new WebView2 { Dock = DockStyle.Fill };

        _previewHeader = PaneHeader(L("MdViewerTabPreview"));
        _sourceHeader = PaneHeader(L("MdViewerTabSource"));

        _previewHost = new Panel();
        _previewHost.Controls.Add(_webView);
        _previewHost.Controls.Add(_previewHeader);
        // The WebView is added before the header, so BringToFront is needed for the Fill control
        // to take only the space the top-docked header leaves.
        _webView.BringToFront();

        _sourceHost = new Panel();
        _sourceHost.Controls.Add(_sourceBox);
        _sourceHost.Controls.Add(_sourceHeader);
        _sourceBox.BringToFront();

        _splitter = new Panel { Cursor = Cursors.VSplit, Visible = false };
        _splitter.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                _draggingSplitter = true;
        };
        _splitter.MouseUp += (_, _) => _draggingSplitter = false;
        _splitter.MouseMove += (_, e) =>
        {
            // Mouse moves without a left-button press are ignored, and a zero-width body would
            // divide by zero.
            if (!_draggingSplitter || _body is null || _body.ClientSize.Width <= 0)
                return;
            // e.X is relative to the splitter, so adding its Left gives the cursor position in
            // body coordinates.
            var x = _splitter.Left + e.X;
            // Example: x = 300 on a 1000 px body gives 0.3; x = 20 gives 0.02, clamped up to 0.1.
            _splitRatio = Math.Clamp((double)x / _body.ClientSize.Width, 0.1, 0.9);
            LayoutBody();
        };

        _body = new Panel { Dock = DockStyle.Fill };
        _body.Controls.AddRange(new Control[] { _previewHost, _sourceHost, _splitter });
        _body.Resize += (_, _) => LayoutBody();

        _previewTab = new TabPage(L("MdViewerTabPreview"));
        _sourceTab = new TabPage(L("MdViewerTabSource"));
        _tabs = new TabControl { Dock = DockStyle.Top };
        _tabs.TabPages.Add(_previewTab);
        _tabs.TabPages.Add(_sourceTab);
        // Strip height fits the tab font's extra ascent/leading so labels are never
        // clipped — measured once the handle exists.
        _tabs.Height = UiLayout.ControlHeight;
        // GetTabRect is only meaningful once the handle exists, so the height is fitted then.
        _tabs.HandleCreated += (_, _) => FitTabStripHeight();
        _tabs.SelectedIndexChanged += Tabs_SelectedIndexChanged;

        _openBtn = new Button { Height = UiLayout.ControlHeight, Text = L("MdViewerOpenEditor"), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // FitButton is run again on the mode button in ApplyMode because its text changes with the
        // mode.
        UiLayout.FitButton(_openBtn, Font, UiLayout.ButtonMinWidth, 24);
        _openBtn.Click += (_, _) => OpenInTextEditor();

        _modeBtn = new Button { Height = UiLayout.ControlHeight, Anchor = AnchorStyles.Top | AnchorStyles.Right, Name = "MdViewerModeBtn" };
        _modeBtn.Click += (_, _) => SetSplit(!_split, save: true);
        _swapBtn = new Button { Height = UiLayout.ControlHeight, Text = L("MdViewerSwapSides"), Anchor = AnchorStyles.Top | AnchorStyles.Right, Name = "MdViewerSwapBtn" };
        UiLayout.FitButton(_swapBtn, Font, UiLayout.ButtonMinWidth, 24);
        _swapBtn.Click += (_, _) => SwapSides();

        _bar = new Panel { Dock = DockStyle.Top, Height = UiLayout.ControlHeight + UiLayout.ControlGap * 2, Padding = new Padding(UiLayout.ControlGap) };
        _bar.Controls.AddRange(new Control[] { _openBtn, _modeBtn, _swapBtn });
        _bar.Resize += (_, _) => LayoutBar();

        // Docking is order sensitive: the tab control (whose handle sizes the split panes)
        // is laid out before the bar, so the bar measures against the same strip it sits at.
        Controls.Add(_body);
        Controls.Add(_bar);
        Controls.Add(_tabs);
        Controls.Add(_statusLabel);
        Controls.Add(_pathLabel);
        // The Fill body must be last in the docking order, so it is brought to the front after the
        // top and bottom strips.
        _body.BringToFront(); // fill space once the docked strips have claimed theirs

        InitOutline();

        _followTimer = new System.Windows.Forms.Timer { Interval = ScrollFollowIntervalMs };
        _followTimer.Tick += FollowTimer_Tick;

        ThemeManager.Apply(this);
        var colors = ThemeManager.Current;
        _webView.DefaultBackgroundColor = colors.Surface;
        _sourceBox.BackColor = colors.Surface;
        _sourceBox.ForeColor = colors.Text;
        _splitter.BackColor = colors.Border;
        ApplyOutlineTheme();
        _previewLeft = settings.MdViewerPreviewLeft;
        // Called with save false so restoring the stored mode does not write settings back; the
        // handle does not exist yet, so WidenForSplit is skipped here.
        SetSplit(settings.MdViewerSplit, save: false);
        // Runs after SetSplit, so the overlay caret panel is created once the source box is
        // configured.
        InitMirror();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _followTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private Label PaneHeader(string text) => new()
    {
        Dock = DockStyle.Top,
        Height = UiLayout.ControlHeight,
        AutoSize = false,
        Text = text,
        Visible = false, // shown only in split mode
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(UiLayout.ControlGap, 0, 0, 0),
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold)
    };

    /// <summary>
    /// Grows the tab strip so its labels fit the active UI font's larger ascent/leading
    /// without clipping — the strip takes the font-driven item rect
    /// </summary>
    private void FitTabStripHeight()
    {
        if (_tabs.TabCount == 0)
            return;
        var rect = _tabs.GetTabRect(0);
        // A zero-height rect means the strip has no measured items yet; the fixed default height
        // is kept.
        if (rect.Height > 0)
            _tabs.Height = rect.Bottom + UiLayout.Px(2);
    }

    /// <summary>
    /// The preview pane cannot be shown once WebView2 failed or the source is too large to
    /// render — split mode then degrades to the source pane alone.
    /// </summary>
    private bool PreviewAvailable => !_webFailed && !_previewDegraded;

    /// <summary>Switches between preview/source tab mode and preview and source side by side</summary>
    /// <param name="split">true = side by side</param>
    /// <param name="save">Whether to store the state as the last used mode</param>
    private void SetSplit(bool split, bool save)
    {
        _split = split;
        if (save)
            _settings.Update(s => s.MdViewerSplit = split);
        // Widening needs a handle to find the screen; before that the window keeps its initial
        // size.
        if (split && IsHandleCreated)
            WidenForSplit();
        ApplyMode();
        // Aligns the preview to the source top line at once instead of waiting for the next follow
        // tick.
        if (_split && PreviewAvailable && _webReady)
            AsyncHandler.Run(SyncPreviewToSourceAsync, this);
    }

    /// <summary>
    /// Interchanges preview and source within split mode, persists the left side as
    /// MdViewerPreviewLeft and mirrors the divider position
    /// </summary>
    private void SwapSides()
    {
        _previewLeft = !_previewLeft;
        // Mirroring the ratio keeps the divider under the same pane content: 0.3 becomes 0.7 after
        // the swap.
        _splitRatio = 1.0 - _splitRatio;
        _settings.Update(s => s.MdViewerPreviewLeft = _previewLeft);
        LayoutBody();
    }

    /// <summary>Widens a too narrow window to the preferred split width; width preference is kept</summary>
    private void WidenForSplit()
    {
        var work = Screen.FromControl(this).WorkingArea;
        // On a screen narrower than the preferred width, the window is widened only to the working
        // area width.
        var preferred = Math.Min(UiLayout.Px(SplitPreferredLogicalWidth), work.Width);
        // Maximized or minimized windows and windows already wide enough are left alone.
        if (WindowState != FormWindowState.Normal || Width >= preferred)
            return;
        Width = preferred;
        if (Right > work.Right)
            Left = Math.Max(work.Left, work.Right - Width);
    }

    /// <summary>
    /// Tab mode: visibility of tabs and pane headers (both panes are loaded, only one shown).
    /// Split mode: mode button switches back to the tabs, the other side is the current tab itself.
    /// </summary>
    private void ApplyMode()
    {
        // The requested mode stays stored in _split while the preview is unavailable, so the
        // layout can return to side by side once a file fits again.
        var split = _split && PreviewAvailable;
        _tabs.Visible = !split;
        _previewHeader.Visible = split;
        _sourceHeader.Visible = split;
        _splitter.Visible = split;
        // The side-layout toggle only makes sense with both panes shown.
        _swapBtn.Visible = _swapShown = split;
        // The mode button text still reflects the requested mode even while it is disabled.
        _modeBtn.Enabled = PreviewAvailable;
        _modeBtn.Text = L(_split ? "MdViewerTabMode" : "MdViewerSplitMode");
        UiLayout.FitButton(_modeBtn, Font, UiLayout.ButtonMinWidth, 24);
        // The follow timer only runs once the WebView is ready; before that there is no page to
        // read or drive.
        _followTimer.Enabled = split && _webReady;
        // Forces the next follow tick to take fresh baselines instead of treating the layout
        // change as a user scroll.
        _lastSourceTop = -1; // re-baseline: a mode switch re-aligns the panes itself

        LayoutBar();
        LayoutBody();
    }

    // Bar layout: right aligned, buttons placed leftwards one after another
    private void LayoutBar()
    {
        // Walks from the right edge leftwards; each button's Left becomes the next boundary minus
        // the gap.
        var left = _bar.ClientSize.Width - UiLayout.FormMargin;
        foreach (var btn in new[] { _openBtn, _modeBtn, _swapBtn })
        {
            // The side button drops out of the cluster in tab mode (its slot collapses).
            if (btn == _swapBtn && !_swapShown)
                continue;
            btn.Top = UiLayout.ControlGap;
            btn.Left = left - btn.Width;
            left = btn.Left - UiLayout.ControlGap;
        }
    }

    // Split layout: preview left, source right, dragging the splitter handle resizes the panes.
    // Tab modes keep exactly one pane visible (the off-tab one fills the area too but is
    // hidden), so no off-screen WebView2 / RichTextBox caret can drift across the divider
    // while its host still has focus from before the switch.
    private void LayoutBody()
    {
        if (_body is null)
            return;
        var area = _body.ClientRectangle;
        if (!(_split && PreviewAvailable))
        {
            // Without a preview the source pane is shown even if the preview tab was last
            // selected.
            var previewCurrent = PreviewAvailable && _tabs.SelectedTab != _sourceTab;
            _previewHost.Visible = _previewShown = previewCurrent;
            _sourceHost.Visible = _sourceShown = !previewCurrent;
            (previewCurrent ? _previewHost : _sourceHost).Bounds = area;
            return;
        }
        int splitterWidth = UiLayout.Px(SplitterLogicalWidth);
        // On a narrow body the minimum pane width shrinks to half the space left after the
        // splitter, so both panes can still meet it.
        int minWidth = Math.Min(UiLayout.Px(PaneMinLogicalWidth), Math.Max(0, (area.Width - splitterWidth) / 2));
        // Example: area 1000, splitter 6, ratio 0.5 gives 500 - 3 = 497 for the left pane, between
        // the 160 minimum and 1000 - 6 - 160 = 834.
        int width = Math.Clamp((int)Math.Round(area.Width * _splitRatio) - splitterWidth / 2,
            minWidth, Math.Max(minWidth, area.Width - splitterWidth - minWidth));
        var left = new Rectangle(area.Left, area.Top, width, area.Height);
        // The right pane takes the rest; Math.Max keeps the width non-negative when the body is
        // narrower than the panes.
        var right = new Rectangle(left.Right + splitterWidth, area.Top, Math.Max(0, area.Width - width - splitterWidth), area.Height);
        _splitter.Bounds = new Rectangle(left.Right, area.Top, splitterWidth, area.Height);
        _previewHost.Bounds = _previewLeft ? left : right;
        _sourceHost.Bounds = _previewLeft ? right : left;
        _previewHost.Visible = _previewShown = true;
        _sourceHost.Visible = _sourceShown = true;
    }

    /// <summary>True while the side-by-side layout is shown (after a possible preview degradation)</summary>
    internal bool IsSplitForTest => _split && PreviewAvailable;

    /// <summary>Current text of the mode button</summary>
    internal string ModeButtonTextForTest => _modeBtn.Text;

    /// <summary>Whether the side-layout toggle is currently shown</summary>
    internal bool SwapButtonVisibleForTest => _swapShown;

    /// <summary>Whether the mode button is currently usable</summary>
    internal bool ModeButtonEnabledForTest => _modeBtn.Enabled;

    /// <summary>Current pane bounds: preview host, source host</summary>
    internal (Rectangle Preview, Rectangle Source, bool PreviewShown, bool SourceShown) PanesForTest()
        => (_previewHost.Bounds, _sourceHost.Bounds, _previewShown, _sourceShown);

    /// <summary>Toggles between preview/source tab mode and side-by-side (saves the mode)</summary>
    internal void ClickModeForTest() => SetSplit(!_split, save: true);

    /// <summary>Swaps the two sides of the split layout (persists MdViewerPreviewLeft)</summary>
    internal void ClickSwapForTest() => SwapSides();

    /// <summary>Forces the preview degraded exactly like a render or size failure does</summary>
    internal void DegradeForTest(string message) => DegradePreview(message);

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        AsyncHandler.Run(OnShownAsync, this);
    }

    private async Task OnShownAsync()
    {
        try
        {
            // WebView2 user data goes under the app data folder rather than next to the
            // executable.
            var userData = Path.Combine(AppInfo.DataFolder, "webview2");

            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await _webView.EnsureCoreWebView2Async(env);
            var settings = _webView.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;

            // External links only: allowed links go to the default browser; data:/about: URIs are the WebView2 internals of the HTML string itself.
            _webView.CoreWebView2.NavigationStarting += (_, a) =>
            {
                if (a.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                    a.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return;
                a.Cancel = true;
                if (MarkdownPreviewBuilder.IsAllowedLinkUrl(a.Uri))
                    ExternalOpener.OpenUrl(a.Uri);
            };
            _webView.CoreWebView2.NewWindowRequested += (_, a) =>
            {
                // Handled suppresses the popup window; only allowed URLs reach the external
                // opener.
                a.Handled = true;
                if (MarkdownPreviewBuilder.IsAllowedLinkUrl(a.Uri))
                    ExternalOpener.OpenUrl(a.Uri);
            };

            // Set before ApplyMode so the follow timer can start in split mode.
            _webReady = true;
            // OnShown waits on the async setup while the form is already visible: if a file
            // opened meanwhile kept the preview degraded, realign the toolbar/tab state here.
            ApplyMode();
            await RenderPreviewAsync();
        }
        catch (Exception)
        {
            // Any failure during setup marks the runtime as unusable, and later loads stay
            // degraded; LoadHit returns early while this flag is set.
            _webFailed = true;
            DegradePreview(L("MdViewerNoRuntime"));
        }
    }

    /// <summary>Loads a markdown hit from search results into the viewer</summary>
    public void LoadHit(TextSearchResult hit)
    {
        _hit = hit;
        Text = Path.GetFileName(hit.FilePath);
        _pathLabel.Text = hit.FilePath;

        try
        {
            byte[] bytes = File.ReadAllBytes(hit.FilePath);
            // Read as bytes and decoded by TextEncoding rather than File.ReadAllText, so the
            // encoding choice stays with that helper.
            _sourceText = TextEncoding.Decode(bytes);
        }
        catch (Exception ex)
        {
            AppLog.Warn("MarkdownViewerForm.LoadSource", ex);
            // On a read failure the message text is shown in place of the content and also feeds
            // the outline and the preview.
            _sourceText = L("MsgSourceReadFailed");
        }
        _sourceBox.Text = _sourceText;
        // The outline is rebuilt from the new text before mirror reset and hit highlight, so it
        // never lists headings from the previous file.
        FillOutline();

        // Anything a previous file painted is meaningless for the new source text.
        ResetMirror();
        HighlightSource(hit);

        // Oversized source: no preview — the viewer opens as a source text pane alone.
        if (_sourceText.Length > Limits.MarkdownPreviewMaxChars)
        {
            DegradePreview(L("MdViewerTooLarge"));
            return;
        }

        // A previous degradation (oversized source) lifts automatically once a file fits.
        if (_webFailed)
            return;
        _statusLabel.Visible = false;
        _previewDegraded = false;
        // The preview tab was removed by an earlier degradation and is put back at index 0.
        if (!_tabs.TabPages.Contains(_previewTab))
            _tabs.TabPages.Insert(0, _previewTab);

        _tabs.SelectedTab = _previewTab;
        // ApplyMode re-lays the panes, because lifting degradation can make split mode possible
        // again.
        ApplyMode();

        if (_webReady)
            AsyncHandler.Run(RenderPreviewAsync, this);
    }

    /// <summary>Marks the hit line and column in the source pane and scrolls it into view</summary>
    private void HighlightSource(TextSearchResult hit)
    {
        var start = PaintHitSource(hit);
        if (start < 0)
            return;
        // Where the back colour is not painted (Mono), the match stays selected instead.
        if (RichTextCompat.PaintsSelectionBackColor)
            _sourceBox.Select(start, 0);
        _sourceBox.ScrollToCaret();
    }

    /// <summary>
    /// Marks the hit line's matched word (accent colors) and returns its char index — shared
    /// between the initial load and the mirror-end restore; the selection it leaves is the
    /// caller's business (LoadHit scrolls, the mirror-end work re-paints origin + caret).
    /// </summary>
    private int PaintHitSource(TextSearchResult hit)
    {
        var lines = _sourceBox.Lines;
        // Hit lines are 1-based; line 0 or a line past the end paints nothing and returns -1.
        var index = hit.LineNumber - 1;
        if (index < 0 || index >= lines.Length)
            return -1;

        var start = _sourceBox.GetFirstCharIndexFromLine(index);
        if (start < 0)
            return -1;

        var lineText = lines[index];
        // Hit columns are 1-based; the column is clamped into the line, so col may equal the line
        // length and give an empty match.
        var col = Math.Clamp(hit.Column - 1, 0, Math.Max(0, lineText.Length));
        // Example: a 10-char line, col 7, MatchLength 8 is clamped to 3 chars.
        var length = Math.Clamp(hit.MatchLength, 0, lineText.Length - col);

        var colors = ThemeManager.Current;
        if (length > 0)
        {
            _sourceBox.Select(start + col, length);
            _sourceBox.SelectionBackColor = colors.Accent;
            _sourceBox.SelectionColor = colors.AccentText;
        }

        return start + col;
    }

    /// <summary>
    /// Asks the rendered page for its table col-widths and memoizes them under the file
    /// path for the next render of the same viewer
    /// </summary>
    private async Task CaptureColWidthsAsync()
    {
        if (_renderedPath is null || _webView.CoreWebView2 is null)
            return;
        string json;
        try
        {
            // Returns "null" when the page defines no width getter; a disposed or closed WebView
            // throws and the capture is skipped.
            json = await _webView.ExecuteScriptAsync("window.__getColWidths ? window.__getColWidths() : null");
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            AppLog.Warn("MarkdownViewerForm.CaptureColWidths", ex);
            return;
        }
        // Stored under the path that was rendered, not the current hit, since the page still shows
        // the previous file.
        StoreColWidths(_renderedPath, json);
    }

    /// <summary>Parses the widths JSON and memoizes it per file path (shared by the capture
    /// path and its null/junk-tolerance boundary test)</summary>
    private void StoreColWidths(string path, string? json)
    {
        var widths = MarkdownTableWidths.Parse(json);
        // An unparsable or empty payload leaves any earlier memo for that path in place.
        if (widths is not null)
            _colWidths[path] = widths;
    }

    /// <summary>Test seam: parses col-widths JSON (real capture payload shape, or null/junk)
    /// into the memo exactly like the rendered capture does</summary>
    internal void StoreColWidthsForTest(string path, string? json) => StoreColWidths(path, json);

    /// <summary>Test seam: memoized table widths for a path (null when never captured)</summary>
    internal IReadOnlyList<MarkdownTableWidths.Table>? ColWidthsForTest(string path)
        => _colWidths.GetValueOrDefault(path);


    // Full render (load, shown) — captures the current widths first so a reopen of
    // the same path seeds them
    private async Task RenderPreviewAsync()
    {
        if (_hit is null || !_webReady || _webFailed)
            return;

        // A newer render may start while the capture round-trip is in flight — the result
        // re-checks its own generation before navigating
        var seq = ++_renderSeq;
        // Captured before navigating away, since the new page replaces the tables being measured.
        await CaptureColWidthsAsync();
        // Another render, or a runtime failure, may have happened during the awaited capture.
        if (seq != _renderSeq || _hit is null || _webFailed)
            return;

        try
        {
            var colors = ThemeManager.Current;
            var matched = MarkdownPreviewBuilder.ExtractMatchedText(_hit.LineContent, _hit.Column, _hit.MatchLength);
            var html = MarkdownPreviewBuilder.BuildHtml(
                _sourceText,
                _hit.LineNumber,
                _hit.Column,
                matched,
                Hex(colors.Surface),
                Hex(colors.Text),
                Hex(colors.Accent),
                Hex(colors.AccentText),
                LocaleManager.UiFontFamily,
                _colWidths.GetValueOrDefault(_hit.FilePath));
            // _renderedPath is only updated after the page is handed over, so a failed navigation
            // keeps the old path for capture.
            _webView.NavigateToString(html);
            _renderedPath = _hit.FilePath;
        }
        catch (Exception)
        {
            DegradePreview(L("MdViewerNoRuntime"));
        }
    }

    /// <summary>Line (0-based) shown at the top of the source pane</summary>
    private int GetSourceTopLine0()
        => SendMessage(_sourceBox.Handle, EM_GETFIRSTVISIBLELINE, 0, 0);

    /// <summary>Scrolls the source pane a whole number of visual lines from its top</summary>
    private void SetSourceTopLine0(int line0)
    {
        // Line scrolling is relative, so the delta from the current top line is sent; negative
        // targets clamp to line 0.
        var delta = Math.Max(0, line0) - GetSourceTopLine0();
        if (delta != 0)
            SendMessage(_sourceBox.Handle, EM_LINESCROLL, 0, delta);
    }

    /// <summary>
    /// Tab switch: switching tabs opens the counterpart of the visible spot (the preview
    /// syncs to the source top line, the source scrolls to the preview's top line), then the
    /// selection mirror is carried across.
    /// </summary>
    private void Tabs_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Done synchronously so the tab change shows the right host at once, before the async
        // scroll sync.
        LayoutBody(); // preview <-> source tabs swap which host is shown
        AsyncHandler.Run(TabsSelectedIndexChangedAsync, this);
    }

    private async Task TabsSelectedIndexChangedAsync()
    {
        if (!_webReady || _webFailed)
            return;

        try
        {
            if (_tabs.SelectedTab == _previewTab)
            {
                // The page script takes 1-based lines; the native message gives a 0-based top
                // line.
                var line1 = GetSourceTopLine0() + 1;
                await _webView.ExecuteScriptAsync(Invariant($"window.__syncToLine && window.__syncToLine({line1})"));
            }
            else if (_tabs.SelectedTab == _sourceTab)
            {
                var raw = await _webView.ExecuteScriptAsync("window.__getTopLine ? window.__getTopLine() : 0");
                // A 0 or unparsable reply means the page has no mapping, so the source pane keeps
                // its position.
                if (int.TryParse(raw, out var line1) && line1 >= 1)
                    SetSourceTopLine0(line1 - 1);
            }

            // The source pane may hold a mirrored preview selection after the mode switch.
            await MirrorOnTabSwitchAsync();
        }
        catch (Exception ex)
        {
            // Script calls can throw while the page is navigating or closing; the sync is dropped
            // for this switch.
            AppLog.Debug("MarkdownViewerForm.TabsSelectedIndexChangedAsync", ex);
        }
    }

    /// <summary>
    /// Degrades to the source pane alone when the preview cannot work (no WebView2 runtime or an
    /// oversized source): hides the preview tab and the broken preview controls, keeps the
    /// source text visible with a one line notice.
    /// </summary>
    private void DegradePreview(string message)
    {
        _statusLabel.Text = message;
        _statusLabel.Visible = true;

        // Removing the tab, not just hiding it, keeps the user from selecting an unusable preview.
        if (_tabs.TabPages.Contains(_previewTab))
            _tabs.TabPages.Remove(_previewTab);
        _tabs.SelectedTab = _sourceTab;

        _previewDegraded = true;

        ApplyMode();
    }

    /// <summary>Follows both ways while the split view is shown</summary>
    private void FollowTimer_Tick(object? sender, EventArgs e)
    {
        if (_following)
            return;
        AsyncHandler.Run(FollowOnceAsync, this);
    }

    private async Task FollowOnceAsync()
    {
        // Rechecked per tick because a degrade or mode switch can happen while the timer is still
        // enabled.
        if (!_split || !PreviewAvailable || !_webReady || _webView.CoreWebView2 is null)
            return;

        _following = true;
        try
        {
            // A confirmed mutual-selection mirror owns the alignment around the range
            // — skip the generic follow this tick.
            if (await MirrorStepAsync())
            {
                // Baselines are refreshed after a mirror step so its own scrolling is not taken
                // for a user scroll on the next tick.
                _lastSourceTop = GetSourceTopLine0();
                _lastPreviewY = await ReadPreviewScrollYAsync();
                return;
            }

            // Positions signal which pane the user moved — only a changed position pulls the
            // other.
            var src = GetSourceTopLine0();
            var preview = await ReadPreviewScrollYAsync();
            // An unreadable preview position skips the tick and leaves the baselines as they were.
            if (preview < 0)
                return;

            // First tick after a reset only records positions; no pane is pulled.
            if (_lastSourceTop < 0)
            {
                _lastSourceTop = src;
                _lastPreviewY = preview;
                return;
            }

            // Source movement wins when both panes changed in the same tick.
            if (src != _lastSourceTop)
            {
                await SyncPreviewToSourceAsync(); // source pane scrolled: the preview catches up
            }
            else if (Math.Abs(preview - _lastPreviewY) >= 1)
            {
                // preview scrolled: the source follows at a whole-line granularity
                var raw = await _webView.ExecuteScriptAsync("window.__getTopLine ? window.__getTopLine() : 0");
                if (int.TryParse(raw, out var line1) && line1 >= 1)
                    SetSourceTopLine0(line1 - 1);
            }
            else
            {
                return; // neither pane moved
            }
            // Both positions are re-read after the sync, so the pulled pane's new place becomes
            // the baseline and does not bounce back next tick.
            _lastSourceTop = GetSourceTopLine0();
            _lastPreviewY = await ReadPreviewScrollYAsync();
        }
        catch (Exception ex)
        {
            AppLog.Debug("MarkdownViewerForm.FollowOnceAsync", ex);
        }
        finally
        {
            _following = false;
        }
    }

    /// <summary>Current preview vertical scroll position in CSS pixels (-1 when unreadable)</summary>
    private async Task<double> ReadPreviewScrollYAsync()
    {
        var raw = await _webView.ExecuteScriptAsync("window.scrollY");
        // Parsed with the invariant culture because the script returns a JavaScript number with a
        // dot decimal separator.
        return double.TryParse(raw, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var y) ? y : -1;
    }

    /// <summary>Realigns the preview to the source pane's current top line (split mode only)</summary>
    private async Task SyncPreviewToSourceAsync()
    {
        if (!_webReady || _webView.CoreWebView2 is null)
            return;
        var line1 = GetSourceTopLine0() + 1;
        await _webView.ExecuteScriptAsync(Invariant($"window.__syncToLine && window.__syncToLine({line1})"));
    }

    /// <summary>Opens the shown file placing the caret at the hit</summary>
    private void OpenInTextEditor()
    {
        if (_hit is null)
            return;
        // A non-native editor target honors the caret; otherwise the default text opener is used.
        if (LaunchService.TryOpenNonNative(
                "g5", _hit.FilePath, _hit.LineNumber, _hit.Column, 0, _settings, this))
            return;
        ExternalOpener.OpenTextAt(_hit.FilePath, _hit.LineNumber, _hit.Column);
    }

    /// <summary>
    /// Color as #RRGGBB for the page style; alpha is dropped.
    /// </summary>
    private static string Hex(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    // ---- mutual selection mirror ----

    /// <summary>
    /// Wires the selection mirror: the overlay caret Panel (a readonly RichTextBox's own
    /// caret is hidden on blur) and the clear triggers. Any user selection change marks
    /// the source selection dirty; a mouse or key release clears a painted source mirror
    /// whole while keeping the user's own selection.
    /// </summary>
    private void InitMirror()
    {
        _sourceCaret = new Panel { Width = UiLayout.Px(SourceCaretLogicalWidth), Visible = false, Enabled = false };
        _sourceBox.Controls.Add(_sourceCaret);

        // Any user selection change voids a source-side mirror (no-op scans otherwise)
        _sourceBox.SelectionChanged += (_, _) =>
        {
            if (!_mirrorPainting)
                _sourceSelDirty = true;
        };
        _sourceBox.VScroll += (_, _) => PlaceSourceCaret();
        _sourceBox.HScroll += (_, _) => PlaceSourceCaret();
        _sourceBox.Resize += (_, _) => PlaceSourceCaret();
        // A click or key in the source pane ends any painted mirror or overlay caret; the user's
        // own selection and scroll stay.
        _sourceBox.MouseUp += (_, _) => { if (_srcMirrorStart >= 0 || _sourceCaretIndex >= 0) ClearSourceMirror(keepUserSelection: true); };
        _sourceBox.KeyUp += (_, _) => { if (_srcMirrorStart >= 0 || _sourceCaretIndex >= 0) ClearSourceMirror(keepUserSelection: true); };
    }

    /// <summary>Forgets any mirror state on a fresh source text (LoadHit)</summary>
    private void ResetMirror()
    {
        _srcMirrorStart = -1;
        _srcMirrorLength = 0;
        _sourceCaretIndex = -1;
        if (_sourceCaret is not null)
            _sourceCaret.Visible = false;
        _lastPreviewSelSig = null;
        _sourceSelDirty = false;
    }

    /// <summary>Current editor colors for the ThemeManager.MirrorColors roles</summary>
    private (System.Drawing.Color Selection, System.Drawing.Color SelectionText, System.Drawing.Color Caret)
        MirrorPalette => ThemeManager.MirrorColors(ThemeManager.Current);

    /// <summary>#RRGGBB without alpha — WebView2 CSS takes 6-digit hex</summary>
    private static string Hex6(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>One 150ms stride: confirmed source→preview clear, then preview selection poll</summary>
    private async Task<bool> MirrorStepAsync()
    {
        bool changed = false;

        // 1) Source selection changed → check if the preview shows an identical range
        //    (only then was the visible source selection our own mirror of it)
        if (_sourceSelDirty)
        {
            // Cleared before the await so a change during the round trip sets it again and is
            // handled on the next step.
            _sourceSelDirty = false;
            changed |= await MirrorSourceToPreviewAsync();
        }

        // 2) Preview selection → mirror it back in the source pane
        var sig = await ReadPreviewSelectionAsync();
        if (sig is not null && sig != _lastPreviewSelSig)
        {
            // The first read only sets the baseline, so a selection already in the page is not
            // pulled into the source.
            var first = _lastPreviewSelSig is null;
            _lastPreviewSelSig = sig;
            if (!first)
            {
                // The literal "null" reply means no preview selection; the page mirror is only
                // cleared when there is a real one.
                if (sig != "null")
                    await _webView.ExecuteScriptAsync("window.__clearMirror && window.__clearMirror()");
                // A "null" payload still goes to MirrorPreviewToSource, which clears the source
                // mirror for a non-object payload.
                changed |= MirrorPreviewToSource(sig);
            }
        }
        return changed;
    }

    /// <summary>
    /// Tab mode only: paints the leaving pane's preserved selection into the destination
    /// right after the tab switch, continuing the caret/mirror seamlessly across. Split mode
    /// keeps the tick-based mirror untouched — both panes stay visible there, so an instant
    /// handoff would tear notably more than the 150ms tick always has.
    /// </summary>
    private async Task MirrorOnTabSwitchAsync()
    {
        // Split mode leaves the handoff to the timer's mirror step.
        if (_split)
            return;

        if (_tabs.SelectedTab == _previewTab)
        {
            // To the preview: a leftover preview selection keeps its own markers — adopt
            // the source selection right away through the normal confirmed path
            await MirrorSourceToPreviewAsync();
        }
        else if (_tabs.SelectedTab == _sourceTab)
        {
            var sig = await ReadPreviewSelectionAsync();
            // The baseline is updated even when nothing is mirrored, so the next poll does not
            // replay this selection.
            _lastPreviewSelSig = sig;
            if (sig is not null && sig != "null")
            {
                await _webView.ExecuteScriptAsync("window.__clearMirror && window.__clearMirror()");
                MirrorPreviewToSource(sig);
            }
        }
    }

    /// <summary>
    /// Confirms a source selection as mirrorable and paints it in the preview (a collapsed
    /// selection clears the preview mirror). Returns whether the highlight actually moved.
    /// </summary>
    private async Task<bool> MirrorSourceToPreviewAsync()
    {
        if (!PreviewAvailable || !_webReady || _webView.CoreWebView2 is null)
            return false;

        var selStart = _sourceBox.SelectionStart;
        var selLen = _sourceBox.SelectionLength;
        // A collapsed source selection clears the preview mirror; it is not a change the follow
        // loop needs to skip for.
        if (selLen <= 0)
        {
            await _webView.ExecuteScriptAsync("window.__clearMirror && window.__clearMirror()");
            return false;
        }

        var text = _sourceBox.Text;
        // Page lines are 1-based; GetLineFromCharIndex is 0-based.
        var line1 = _sourceBox.GetLineFromCharIndex(selStart) + 1;

        // Rendered markdown block at the selection's line — anchors the whole search
        var blockJson = await _webView.ExecuteScriptAsync(Invariant($"window.__blockInfo ? window.__blockInfo({line1}) : null"));
        var block = ParseBlockInfo(blockJson);
        if (block is null)
            return false;
        // The block may start below the selection head (its own line was selectable text):
        // clamp the anchor so the selected part itself is never cut off, and keep only the
        // source text between anchor and selection as the block prefix.
        var blockChar = _sourceBox.GetFirstCharIndexFromLine(Math.Max(0, block.Value.line - 1));
        // If the block line cannot be found or begins after the selection start, the selection's
        // own line becomes the anchor, so the prefix length is never negative.
        if (blockChar < 0 || blockChar > selStart)
            blockChar = _sourceBox.GetFirstCharIndexFromLine(line1 - 1);
        var selection = MarkdownSelectionMap.NormalizeSource(text.Substring(selStart, selLen)).Text;
        // The prefix is measured in normalized text, the same space as the rendered block text, so
        // Locate can match offsets.
        var prefix = MarkdownSelectionMap.NormalizeSource(text.Substring(blockChar, selStart - blockChar)).Text.Length;
        var located = MarkdownSelectionMap.Locate(
            MarkdownSelectionMap.NormalizeRendered(block.Value.text), selection, prefix);
        if (located is null)
            return false;

        var pal = MirrorPalette;
        var script = BuildMirrorScript(block.Value.line, located.Start, located.Length, pal);
        await _webView.ExecuteScriptAsync(script);
        // Storing the page's reply as the baseline stops the next poll from mirroring this paint
        // back into the source.
        var confirmed = await ReadPreviewSelectionAsync(); // adopt our own paint (no round trip)
        _lastPreviewSelSig = confirmed;
        return true;
    }

    /// <summary>Pure script builder for __mirrorSelect — the color contract is unit-covered</summary>
    internal static string BuildMirrorScript(int line, int start, int length,
        (System.Drawing.Color Selection, System.Drawing.Color SelectionText, System.Drawing.Color Caret) colors)
        => Invariant($"window.__mirrorSelect && window.__mirrorSelect({line}, {start}, {length}, '{Hex6(colors.Selection)}', '{Hex6(colors.SelectionText)}', '{Hex6(colors.Caret)}')");

    /// <summary>Pure parser for the window.__blockInfo payload (or "null")</summary>
    private static (int line, string text)? ParseBlockInfo(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // A missing "text" value becomes an empty string; a missing property or wrong type
            // gives null through the catch.
            return (line: root.GetProperty("line").GetInt32(), text: root.GetProperty("text").GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // malformed JS payload is expected noise; callers treat absence as "no mapping"
            return null;
        }
    }

    /// <summary>Reads the preview's confirmed plain-selection info (null while unreadable)</summary>
    private async Task<string?> ReadPreviewSelectionAsync()
    {
        if (!PreviewAvailable || !_webReady || _webView.CoreWebView2 is null)
            return null;
        try
        {
            // The raw script result is returned unparsed and compared as a string signature;
            // "null" means no selection.
            return await _webView.ExecuteScriptAsync("window.__getSelectionInfo ? window.__getSelectionInfo() : null");
        }
        catch (InvalidOperationException ex)
        {
            AppLog.Debug("MarkdownViewerForm.ReadPreviewSelectionAsync", ex);
            return null;
        }
    }

    /// <summary>Maps a confirmed preview selection back onto the source text and paints it (or a caret for collapsed ranges)</summary>
    private bool MirrorPreviewToSource(string selJson)
    {
        int line;
        string prefix, text;
        try
        {
            using var doc = JsonDocument.Parse(selJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                // A non-object payload, such as "null" for a cleared preview selection, removes
                // the source mirror.
                ClearSourceMirror(keepUserSelection: false);
                return false;
            }
            line = root.GetProperty("line").GetInt32();
            prefix = root.GetProperty("prefix").GetString() ?? "";
            text = root.GetProperty("text").GetString() ?? "";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            AppLog.Debug("MarkdownViewerForm.MirrorPreviewToSource", ex);
            return false;
        }

        var src = _sourceBox.Text;
        // The page line is clamped into the source, so a stale line number still anchors somewhere
        // valid.
        var lineIx = Math.Clamp(line - 1, 0, Math.Max(0, _sourceBox.Lines.Length - 1));
        var winStart = Math.Max(0, _sourceBox.GetFirstCharIndexFromLine(lineIx));
        // Search is limited to 20000 chars from the anchor line, so a match past that window stays
        // unresolved.
        var winLen = Math.Min(src.Length - winStart, MirrorSearchWindowChars);
        if (winLen <= 0)
            return false;

        var window = MarkdownSelectionMap.NormalizeSource(src.Substring(winStart, winLen));
        var wantedSel = MarkdownSelectionMap.NormalizeRendered(text).Text;
        var wantedPrefix = MarkdownSelectionMap.NormalizeRendered(prefix).Text.Length;
        var located = MarkdownSelectionMap.Locate(window, wantedSel, wantedPrefix);
        if (located is null)
            return false; // anchor unresolvable → source pane untouched, preview keeps its own mirror

        // The window offset is added back, because Locate returns positions relative to the
        // window.
        PaintSourceMirror(winStart + located.Start, located.Length);
        return true;
    }

    /// <summary>
    /// Clears any mirrored source highlight (back to the plain surface/text colors, with the
    /// hit highlight repainted), and optionally restores the user's own selection and the
    /// visible top line afterwards.
    /// </summary>
    private void ClearSourceMirror(bool keepUserSelection)
    {
        _sourceCaretIndex = -1;
        if (_sourceCaret is not null)
            _sourceCaret.Visible = false;
        // The overlay caret is always hidden, but painted colors exist only when a mirror range
        // was recorded.
        if (_srcMirrorStart < 0)
            return;

        var userStart = _sourceBox.SelectionStart;
        var userLen = _sourceBox.SelectionLength;
        var top = GetSourceTopLine0();

        // Guard so the internal Select calls do not set the dirty flag and trigger a mirror back
        // to the preview.
        _mirrorPainting = true;
        try
        {
            var colors = ThemeManager.Current;
            // The stored range is clamped against the current text length before repainting.
            var mStart = Math.Min(_srcMirrorStart, _sourceBox.TextLength);
            var mLen = Math.Min(_srcMirrorLength, _sourceBox.TextLength - mStart);
            if (mLen > 0)
            {
                _sourceBox.Select(mStart, mLen);
                _sourceBox.SelectionBackColor = colors.Surface;
                _sourceBox.SelectionColor = colors.Text;
            }
            // The painted hit highlight sits underneath the cleared source mirror — restore it
            if (_hit is not null)
                PaintHitSource(_hit);
            if (keepUserSelection)
                _sourceBox.Select(userStart, userLen);
        }
        finally
        {
            _mirrorPainting = false;
        }
        _srcMirrorStart = -1;
        _srcMirrorLength = 0;

        if (keepUserSelection)
            SetSourceTopLine0(top);
    }

    /// <summary>Paints the mirrored source selection (or places the caret), then keeps the match visible, around a third below the pane's top</summary>
    private void PaintSourceMirror(int start, int length)
    {
        // Clearing first restores colors outside the new range and resets the caret index before a
        // new one is set.
        ClearSourceMirror(keepUserSelection: false); // one mirror at a time, original colors restored first

        // Top line before painting — the scroll position is re-applied below
        var topAtEntry = GetSourceTopLine0();

        _mirrorPainting = true;
        try
        {
            if (length > 0)
            {
                var (selection, selectionText, _) = MirrorPalette;
                _sourceBox.Select(start, length);
                _sourceBox.SelectionBackColor = selection;
                _sourceBox.SelectionColor = selectionText;
                _srcMirrorStart = start;
                _srcMirrorLength = length;
            }
            else
            {
                // A zero-length mirror is shown by the overlay caret, because the box's own caret
                // is hidden once it loses focus.
                _sourceCaretIndex = start;
            }
            // Collapse the native selection onto the painted spot
            _sourceBox.Select(start, 0);
        }
        finally
        {
            _mirrorPainting = false;
        }

        // Readable position, not pinned to the edge: kept as is when the match is already
        // visible, otherwise placed around a third from the top of the pane
        var line = _sourceBox.GetLineFromCharIndex(start);
        // Visible line count is estimated from font height, so wrapped lines or mixed fonts can
        // make it approximate.
        int visible = Math.Max(1, _sourceBox.ClientSize.Height / Math.Max(1, _sourceBox.Font.Height));
        // Example: a 30-line pane with match line 200 off screen gives top 200 - 10 = 190.
        SetSourceTopLine0(line >= topAtEntry && line < topAtEntry + visible
            ? topAtEntry
            : Math.Max(0, line - visible / 3));
        PlaceSourceCaret();
    }

    /// <summary>Overlay caret x/y only — hit highlight owns the colors, so it coexists</summary>
    private void PlaceSourceCaret()
    {
        if (_sourceCaret is null)
            return;
        if (_sourceCaretIndex < 0 || _sourceBox.TextLength == 0)
        {
            _sourceCaret.Visible = false;
            return;
        }

        var clamped = Math.Min(_sourceCaretIndex, _sourceBox.TextLength);
        Point pos;
        // GetPositionFromCharIndex gives no position past the last char, so the end-of-text caret
        // is measured after it.
        if (clamped < _sourceBox.TextLength)
        {
            pos = _sourceBox.GetPositionFromCharIndex(clamped);
        }
        else
        {
            // Past the last char (EOF or a trimmed preview caret): right after it
            var last = _sourceBox.GetPositionFromCharIndex(clamped - 1);
            var before = _sourceBox.Text;
            var lastChar = before.Substring(before.Length - 1);
            var lastWidth = TextRenderer.MeasureText(lastChar, _sourceBox.Font).Width;
            pos = new Point(last.X + lastWidth, last.Y);
        }
        var lineHeight = _sourceBox.Font.Height;
        _sourceCaret.BackColor = MirrorPalette.Caret;
        _sourceCaret.Bounds = new Rectangle(pos.X - _sourceCaret.Width / 2, pos.Y, _sourceCaret.Width, lineHeight);
        // Hidden when the caret's line is scrolled outside the client area.
        _sourceCaret.Visible = pos.Y + lineHeight > 0 && pos.Y < _sourceBox.ClientSize.Height;
        // Panel is a child of the RichTextBox and must stay above its content.
        _sourceCaret.BringToFront();
    }

    /// <summary>Test seam: current source mirror range (start, length chars; length 0 + caret for a collapsed mirror)</summary>
    internal (int start, int length) SourceMirrorForTest => (_srcMirrorStart, _srcMirrorLength);

    internal int SourceCaretIndexForTest => _sourceCaretIndex;

    /// <summary>Test seam: runs the preview → source mirror for a synthetic selection JSON</summary>
    internal bool MirrorPreviewToSourceForTest(string json) => MirrorPreviewToSource(json);

}
