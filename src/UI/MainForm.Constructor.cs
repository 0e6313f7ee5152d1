using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    // Folders confirmed in this session to be system folders (mention-only, so explicit
    // + doesn't re-ask every search). Comparison is case-insensitive.
    private readonly HashSet<string> _confirmedSystemFolders = new(StringComparer.OrdinalIgnoreCase);

    private readonly System.Windows.Forms.Timer _adRotateTimer = new()
    {
        Interval = AdRotateIntervalMs
    };
    private int _adBannerHeight = AdBannerHeightMin;

    // Wall-clock cap for the current search.
    private readonly System.Windows.Forms.Timer _timeLimitTimer = new()
    {
        Interval = 60000
    };

    private readonly List<bool> _folderItemFavorite = new();

    // Index of the non-favorite "(Recent Searches)" header row inside _folderBox,
    // or -1 when the favorites section is empty (no header drawn then).
    private int _folderHistoryStartIndex = -1;

    // Whether the header band (query box + conditions) is in its full layout or
    // has been collapsed to a two-line summary (view state — never persisted).
    private bool _conditionsExpanded = true;
    private readonly System.Windows.Forms.Timer _flushTimer = new() { Interval = 50 };
    private float _dpiFontFactor = 1f;
    private readonly List<(DataGridView Grid, CellDetailPane Pane)> _cellDetails = [];
    private readonly ToolTip _favoriteTip = new();
    private readonly ToolTip _targetTip = new();

    // Columns stretch to fill the grid width; data loading never grows a
    // column so far that the horizontal scrollbar appears.
    private readonly Dictionary<DataGridView, FillNatural> _fillNatural = new();

    private static int HeaderRowH => UiLayout.GridRowHeight;
    private int _menuRow = -1;
    private int _menuCol = -1;
    private string _queryHistoryNoticeText = "";
    private string _queryTextBeforeSelect = "";

    private readonly bool[] _kind = [true, false, false, true, false];
    private readonly SearchWorker _worker = new();
    private readonly List<SearchResult> _results = [];
    private readonly List<TextSearchResult> _textResults = [];
    private readonly List<DocSearchResult> _docResults = [];
    private readonly List<NameSearchResult> _nameResults = [];
    private readonly List<AllRow> _allRows = [];
    private List<string> _lockedFiles = [];

    private List<SearchResult> _view = [];
    private List<TextSearchResult> _textView = [];
    private List<DocSearchResult> _docView = [];
    private List<NameSearchResult> _nameView = [];
    private List<AllRow> _allView = [];
    private List<ScannedFile> _scannedFiles = [];
    private List<ScannedFile> _scanView = [];

    private List<string> _retryTargets = [];
    private List<string> _retryLockedFiles = [];
    private readonly Dictionary<string, string> _skipReasons = new(StringComparer.OrdinalIgnoreCase);
    private List<GoogleFileFailure> _googleFailures = [];
    private readonly Dictionary<string, string> _googleFailureNotes = new(StringComparer.OrdinalIgnoreCase);
    private int _advancedTabIndex = -1;
    private readonly SortState _tableSort = new(11);

    private readonly SortState _textSort = new(8);

    private readonly SortState _docSort = new(8);

    private readonly SortState _nameSort = new(6);

    private readonly SortState _allSort = new(8);

    private readonly SortState _scanSort = new(7);

    private readonly Dictionary<string, int> _hitCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<SearchResult> _pending = new();
    private readonly ConcurrentQueue<TextSearchResult> _textPending = new();
    private readonly ConcurrentQueue<DocSearchResult> _docPending = new();
    private readonly ConcurrentQueue<NameSearchResult> _namePending = new();

    private readonly List<DocSearchResult> _imageResults = [];
    private List<DocSearchResult> _imageView = [];
    private readonly SortState _imageSort = new(6);
    private string _lastTabTextsKey = "";
    private readonly TextProgressBar _ocrProgressBar = new() { Visible = false, Anchor = AnchorStyles.Left | AnchorStyles.Top };
    private readonly HashSet<DataGridView> _columnOrderSavePending = [];

    // The "about the search modes" hover hint sits next to the mode selector.
    private readonly ToolTip _modeInfoTip = new();

    internal MainForm(AppSettings settings, LoadOutcome settingsLoadOutcome, string? startupPath = null)
    {
        _startupPath = startupPath;

        // Load persisted state and apply it before any UI work.
        _settings = settings;
        _settingsLoadOutcome = settingsLoadOutcome;
        // Apply runs before InitializeComponent, so the controls are created under the loaded
        // settings.
        _settings.Apply();
        _searchHistory = SearchHistory.Load();
        _searchHistory.Enabled = _settings.SaveSearchHistory;

        // Wire the shell-open policy's indirection once, before any button can fire:
        // a locally-authored extension (Settings ⋯) gates exactly like built-in .txt.
        ShellOpenPolicy.UserExtensionsProvider = () => _settings.CustomTextExtensions;

        // Route the "connect Google" prompts through this window (GoogleAuthPromptUi.cs).
        GoogleAuth.AuthPromptUi = new GoogleAuthPromptUi(this);
        InitializeComponent();
        RestoreWindowStateFromSettings();
        try
        {
            using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("Sylavo.Crimdio.ico");
            if (iconStream != null) Icon = new Icon(iconStream);
        }
        catch (Exception ex)
        {
            AppLog.Debug("MainForm.MainForm", ex);
        } // window icon: file keeps the default
        WireEvents();
        if (DpiCompat.Supported) HookDpiChanged();

        InitSimpleMode();
        // The value is read and discarded only to run the Excel-installed check once at startup.
        _ = ExcelNavigator.IsExcelInstalled;
        RefreshFolderHistory();
        if (_settings.FolderHistory.Count > 0)
            _folderBox.Text = _settings.FolderHistory[0];
        if (_startupPath != null) ActiveControl = _queryBox;

        SyncContextMenuAtStartup();
        ApplyFavoriteButtonLocale();
        RefreshQueryHistory();
        ApplyEdition();
        ApplyTheme();
        AdaptLayout();

        // If simple mode, apply after initial construction
        if (_simpleMode) { SetSimpleMode(true, false); }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        InitSearchRowGeometry();
        NotifySettingsRecoveryIfNeeded();
        ShowUiModeChoiceIfNeeded();
        // After a welcome, the sample search runs instead of focusing the query box.
        var welcomed = ShowWelcomeIfNeeded();
        ShowFirstRunGuideIfNeeded();
        if (welcomed)
        {
            TrySampleSearch();
            return;
        }
        if (_startupPath != null) _queryBox.Focus();
    }

    // User-dragged content columns, kept at their dragged width.
    private readonly Dictionary<DataGridView, DataGridViewColumn> _fillManual = new();

    private void RefreshCellDetail(DataGridView g)
    {
        var pane = _cellDetails.FirstOrDefault(x => ReferenceEquals(x.Grid, g)).Pane;
        if (pane is null) return;

        var col = TargetColumnFor(g, null);
        if (col is null) return;

        pane.SetHeaderText(Msg.BuildText("CellDetailHeader", col.HeaderText));
        // The header follows the current column even when the pane is collapsed; the text is
        // fetched only while it is expanded.
        if (!pane.Expanded) return;

        pane.ShowText(g.CurrentCell is { } cell
            ? TargetCellText(g, col, cell.RowIndex)
            : null);
    }

    private void AddCellTextMenuItems(ContextMenuStrip menu)
    {
        _cellTextItem = new ToolStripMenuItem(L("CellTextMenu"), ToolbarIcons.CopyPart());
        _cellTextItem.Click += CellTextMenu_Click;
        menu.Items.Insert(menu.Items.IndexOf(_copyItem) + 1, _cellTextItem);
    }

    private void ApplyCellTextMenuLocale()
    {
        if (_cellTextItem is not null)
            _cellTextItem.Text = L("CellTextMenu");
    }

    // Which column a grid's detail pane shows: CellDetailTarget picks it from
    // the grid's column names and the current (or given) column.
    private static DataGridViewColumn? TargetColumnFor(DataGridView g, int? currentColumnIndex)
    {
        var visibleNames = g.Columns.Cast<DataGridViewColumn>().Select(c => c.Name).ToList();
        var index = currentColumnIndex ?? g.CurrentCell?.ColumnIndex;
        var currentName = index is { } i && i >= 0 && i < g.Columns.Count
            ? g.Columns[i].Name
            : null;
        var candidate = CellDetailTarget.Resolve(visibleNames, currentName);
        // The resolver works on names, so the column is looked up again by the name it returns.
        return candidate is null ? null : g.Columns[candidate];
    }

    // The cell text comes from the grid's own value handler, the same one
    // CopySelectedRowsAsTsv uses, so it matches what is on screen.
    private string? TargetCellText(DataGridView g, DataGridViewColumn col, int row)
    {
        // A row outside the grid yields null rather than calling the handler with an invalid
        // index.
        if (row < 0 || row >= g.RowCount) return null;
        var e = new DataGridViewCellValueEventArgs(col.Index, row);
        CellValueNeededHandlerFor(g).Invoke(e);
        return e.Value?.ToString();
    }

    private void CellTextMenu_Click(object? sender, EventArgs e)
    {
        // The context menu position is checked first because the grid may have lost rows or
        // columns since the menu opened.
        if (_menuGrid is null || _menuRow < 0 || _menuCol < 0 || _menuCol >= _menuGrid.Columns.Count)
            return;

        var col = _menuGrid.Columns[_menuCol];

        using var d = new CellTextForm(col.HeaderText, TargetCellText(_menuGrid, col, _menuRow));
        d.ShowDialog(this);
    }
    private void CopySelectedRowsAsTsv(DataGridView g)
    {
        var rows = SelectedRowIndicesInDisplayOrder(g);
        if (rows.Count == 0) return;

        // At most 50000 rows are copied; the status line says so only after the clipboard write
        // succeeded.
        var truncated = rows.Count > Limits.TsvClipboardCopyMaxRows;
        if (truncated)
            rows = rows.GetRange(0, Limits.TsvClipboardCopyMaxRows);

        var tsv = TsvClipboardFormatter.Format(BuildTsvSourceRows(g, rows));

        try
        {
            // An empty string is not written, so the clipboard keeps its previous content.
            if (tsv.Length > 0) Clipboard.SetText(tsv);
        }
        catch (Exception ex)
        {
            // A clipboard held by another process is ordinary on Windows.
            AppLog.Warn("MainForm.CopySelectedRowsAsTsv", ex);
            return;
        }
        if (truncated)
            _statusLabel.Text = string.Format(L("StatusCopyTruncated"), Limits.TsvClipboardCopyMaxRows);
    }

    // Selected rows in row order, or the current cell's row when no row is selected.
    private static List<int> SelectedRowIndicesInDisplayOrder(DataGridView g)
    {
        if (g.SelectedRows.Count > 0)
            return g.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).Distinct().OrderBy(i => i).ToList();

        if (g.CurrentCell is not null)
            return [g.CurrentCell.RowIndex];

        return [];
    }

    // The visible columns in display order, read through the grid's own value handler.
    private List<List<string>> BuildTsvSourceRows(DataGridView g, IReadOnlyList<int> rowIndices)
    {
        // Hidden columns are left out and the rest follow the on-screen column order, not the
        // column index order.
        var cols = g.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();
        var handler = CellValueNeededHandlerFor(g);

        var rows = new List<List<string>>(rowIndices.Count);
        foreach (var r in rowIndices)
        {
            var values = new List<string>(cols.Count);
            foreach (var c in cols)
            {
                var e = new DataGridViewCellValueEventArgs(c.Index, r);
                handler(e);
                values.Add(e.Value?.ToString() ?? string.Empty);
            }
            rows.Add(values);
        }
        return rows;
    }

    // Route a grid back to whichever handler fills its cells, for the
    // callers that have a grid in hand rather than an event already
    // addressed to it.
    private Action<DataGridViewCellValueEventArgs> CellValueNeededHandlerFor(DataGridView g)
    {
        // The handlers are called with a null sender, so they must work from the event arguments
        // alone.
        if (g == _grid) return e => Grid_CellValueNeeded(null, e);
        if (g == _textGrid) return e => TextGrid_CellValueNeeded(null, e);
        if (g == _docGrid) return e => DocGrid_CellValueNeeded(null, e);
        if (g == _imageGrid) return e => ImageGrid_CellValueNeeded(null, e);
        if (g == _nameGrid) return e => NameGrid_CellValueNeeded(null, e);
        if (g == _scanGrid) return e => ScanGrid_CellValueNeeded(null, e);
        if (g == _allGrid) return e => AllGrid_CellValueNeeded(null, e);
        // An unknown grid gets a no-op handler, which leaves every value null and so every copied
        // cell empty.
        return _ => { };
    }
    private DataGridView[] ColumnFillGrids => [_grid, _textGrid, _docGrid, _imageGrid, _nameGrid, _allGrid, _scanGrid];

    private bool IsColumnFillGrid(DataGridView g) => !IsSimpleModeGrid(g) && Array.IndexOf(ColumnFillGrids, g) >= 0;

    // Each grid's own content column, which takes up the slack; without one
    // the last visible column is used instead.
    private string? FillContentColumnName(DataGridView g)
    {
        if (g == _grid) return "ValueFmt";
        if (g == _textGrid) return "TText";
        if (g == _docGrid) return "DText";
        if (g == _imageGrid) return "IText";
        if (g == _allGrid) return "AContent";
        if (g == _scanGrid) return "SNote";
        return null;
    }

    internal DataGridViewColumn? FillTargetColumn(DataGridView g)
    {
        var name = FillContentColumnName(g);
        if (name is not null && g.Columns[name] is { } c && c.Visible)
            return c;
        return g.Columns.GetLastColumn(DataGridViewElementStates.Visible, DataGridViewElementStates.None);
    }

    // Drawable width: the grid minus its own border, its row-header area and
    // a visible vertical scrollbar.
    private static int ColumnAreaWidth(DataGridView g)
    {
        var borderWidth = g.BorderStyle switch
        {
            BorderStyle.FixedSingle => 1,
            BorderStyle.Fixed3D => 2,
            _ => 0,
        };
        // One more pixel is held back so the total column width stays inside the client area and
        // the horizontal scrollbar does not appear.
        var w = g.ClientSize.Width - borderWidth * 2 - ColumnAreaSlackPx;
        if (g.RowHeadersVisible) w -= g.RowHeadersWidth;
        // The width only drops while the vertical scrollbar shows, which is why its visibility
        // change also triggers a refill.
        if (g is ResultGrid rg && rg.VerticalScrollVisible) w -= rg.VerticalScrollWidth;
        return w;
    }

    // Fill what the other columns leave unused with the content column,
    // never below its natural width. A content column the user resized
    // keeps its width; a previous slack column goes back to its natural one.
    private void FillColumnSlack(DataGridView g)
    {
        if (!IsColumnFillGrid(g) || g.Columns.Count == 0) return;
        var slack = FillTargetColumn(g);
        if (slack is null) return;
        // A grid that already has a Fill column lets WinForms do the stretching, so slack filling
        // would fight it.
        if (g.Columns.Cast<DataGridViewColumn>().Any(c => c.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill))
            return;
        // While the counter is above zero, AnyGrid_ColumnWidthChanged ignores width changes, so
        // the widths set here are not recorded as user drags and do not re-enter this method.
        _fillApplying++;
        try
        {
            // The slack column changed (reordered, hidden or a different target), so the old one
            // goes back to its natural width unless the user had dragged it.
            if (_fillNatural.TryGetValue(g, out var nat) && nat.Column != slack)
            {
                if (!_fillManual.TryGetValue(g, out var m0) || m0 != nat.Column)
                    nat.Column.Width = Math.Max(nat.Width, nat.Column.MinimumWidth);
                _fillNatural.Remove(g);
            }
            if (_fillManual.TryGetValue(g, out var m))
            {
                // A content column the user resized keeps its dragged width and is not stretched.
                if (m == slack) return;
                _fillManual.Remove(g);
            }
            if (!_fillNatural.TryGetValue(g, out nat))
                _fillNatural[g] = nat = new FillNatural(slack, slack.Width);
            var others = 0;
            foreach (DataGridViewColumn c in g.Columns)
                if (c.Visible && c != slack) others += c.Width;
            // Never below the natural width or the minimum: with a 900 px area, 500 px of other
            // columns and a 300 px natural width, the column becomes 400; with 700 px of others it
            // stays at 300 and the scrollbar may appear.
            var size = Math.Max(
                Math.Max(nat.Width, slack.MinimumWidth),
                ColumnAreaWidth(g) - others);
            if (slack.Width != size) slack.Width = size;
        }
        finally { _fillApplying--; }
    }


    private void BeginCodeColumnWidths(DataGridView g)
    {
        _fillApplying++;
        // The counter goes up before the early returns so the matching EndCodeColumnWidths
        // decrement always balances it; width changes made between the two are not treated as user
        // drags.
        if (!IsColumnFillGrid(g) || !_fillNatural.TryGetValue(g, out var nat)) { return; }
        if (_fillManual.TryGetValue(g, out var m) && m == nat.Column) { return; }
        // A Fill column sizes itself; no stored width is put back.
        if (nat.Column.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill) { return; }
        var size = Math.Max(nat.Width, nat.Column.MinimumWidth);
        if (nat.Column.Width != size) { nat.Column.Width = size; }
    }

    private void EndCodeColumnWidths(DataGridView g, bool keepManual = false)
    {
        // Decrementing first keeps the counter balanced even when this grid is not a fill grid and
        // the method returns early.
        _fillApplying--;
        if (!IsColumnFillGrid(g)) { return; }
        // With keepManual, a content column the user dragged keeps its width and its stored
        // natural width; otherwise both records are dropped and the current width becomes the new
        // natural width.
        if (keepManual && _fillManual.TryGetValue(g, out var m) && m == FillTargetColumn(g)) { return; }
        _fillManual.Remove(g);
        _fillNatural.Remove(g);
        if (FillTargetColumn(g) is { } slack) { _fillNatural[g] = new FillNatural(slack, slack.Width); }
        FillColumnSlack(g);
    }

    private void AnyGrid_ColumnWidthChanged(object? sender, DataGridViewColumnEventArgs e)
    {
        if (_fillApplying > 0 || sender is not DataGridView g || !IsColumnFillGrid(g)) return;
        // A drag on the content column is remembered as manual; a drag on any other column changes
        // the slack, so the content column is refilled.
        if (e.Column == FillTargetColumn(g)) _fillManual[g] = e.Column;
        else FillColumnSlack(g);
    }

    private void WireColumnFillEvents()
    {
        foreach (var g in ColumnFillGrids)
        {
            g.ColumnWidthChanged += AnyGrid_ColumnWidthChanged;
            g.Resize += (_, _) => FillColumnSlack(g);

            // Showing or hiding a column changes what is left to fill.
            g.ColumnStateChanged += (_, e) =>
            {
                if (e.StateChanged == DataGridViewElementStates.Visible && IsColumnFillGrid(g))
                    FillColumnSlack(g);
            };

            // A drag reorder may carry the column out of the slack slot,
            // and the apply pass moves several at once, so act after each.
            g.ColumnDisplayIndexChanged += (_, _) =>
            {
                // While a column order is being applied, several display indices change in a row,
                // so filling waits until that pass ends.
                if (!_applyingColumnOrder) FillColumnSlack(g);
            };
            if (g is ResultGrid rg)
                rg.VerticalScrollVisibleChanged += (_, _) => FillColumnSlack(g);
        }
    }

    private int SearchedFileCount => _scannedFiles.Count(f => !f.IsUnsupported);

    private bool FolderFullPath => _settings.FolderColumnMode == "Full";

    private int TotalCount => _results.Count + _textResults.Count + _docResults.Count + _imageResults.Count + _nameResults.Count;

    private static int ActionRowHeight => UiLayout.ControlHeight;

    private static int ActionButtonMinWidth => UiLayout.ButtonMinWidth;

    private static int ActionButtonPadding => UiLayout.Px(30);

    private static int ActionButtonVPadding => UiLayout.Px(12);

    private static int ConditionHeaderHeight => UiLayout.Px(36);

    private static int BrowseButtonHeight => UiLayout.ControlHeight;

    private static int SearchRowMargin => UiLayout.FormMargin;

    private static int SearchRowColGap => UiLayout.ControlGap;

    private static int FolderBoxMin => UiLayout.Px(160);

    private static int FavoriteButtonWidth => BrowseButtonHeight;

    private static int GroupRow1Top => UiLayout.Px(4);

    private static int GroupRow2Top => GroupRow1Top + UiLayout.CheckRowHeight;

    private static int ProgressToStatusGap => UiLayout.LabelGap;

    private static int HeaderRowPadding => UiLayout.Px(7);

    // Mono's WinForms has no per-monitor DPI (no DpiChanged and no OnDpiChanged to override), so the
    // handler is hooked only where the framework raises it.
    private void HookDpiChanged() => DpiChanged += OnDpiChanged;

    private void OnDpiChanged(object? sender, DpiChangedEventArgs e)
    {
        // A zero old DPI would divide by zero, and an unchanged DPI needs no relayout.
        if (e.DeviceDpiOld == e.DeviceDpiNew || e.DeviceDpiOld <= 0) return;
        // The factor multiplies across successive DPI changes: 96 to 144 gives 1.5, then 144 to
        // 192 gives 2.0 in total.
        _dpiFontFactor *= (float)e.DeviceDpiNew / e.DeviceDpiOld;
        // The layout scale is never below 1, so a display under 96 DPI keeps the 96 DPI sizes.
        UiLayout.DpiScale = Math.Max(1f, e.DeviceDpiNew / 96f);
        RelayoutForDpi();
    }

    private new int DeviceDpi => DpiCompat.DeviceDpi(this);
    private new int LogicalToDeviceUnits(int value) => DpiCompat.LogicalToDeviceUnits(this, value);

    private static AppSettings LoadSettingsWithOutcome(out LoadOutcome outcome) => AppSettings.Load(out outcome);
}
