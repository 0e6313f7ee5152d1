using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI
{
    public partial class MainForm : Form
    {
        // Column layout (must match BuildAllGrid order).
        internal const int AllColFolder = 0;
        internal const int AllColFile = 1;
        internal const int AllColExt = 2;
        internal const int AllColCreated = 3;
        internal const int AllColModified = 4;
        internal const int AllColPlace = 5;
        internal const int AllColCategory = 6;
        internal const int AllColContent = 7;

        // Kind codes for the "all" tab backing rows.
        private const int AllKindTable = 0;
        private const int AllKindDoc = 1;
        private const int AllKindText = 2;
        private const int AllKindName = 3;

        internal static readonly string[] AllExportHeaderKeys =
        {
            "ColFolder", "ColFile", "ColCreated", "ColModified",
            "ColPlace", "ColCategory", "ColContent",
        };

        // Upper bound for the logical detail-pane height (px before DPI).
        private const int CellDetailMaxLogicalHeight = 2000;

        // Set while a deferred cell-detail refresh is queued.
        private bool _cellDetailRefreshPending;

        // "Copy full text" menu item of the shared row context menu.
        private ToolStripMenuItem? _cellTextItem;

        // Non-zero while code writes column widths/visibility, so the
        // user-resize handlers do not mistake it for a hand-set size.
        private int _fillApplying;
        private const int ColumnAreaSlackPx = 1;

        private Label _folderLabel = null!;
        private bool _favoriteOn;
        private Label _queryLabel = null!;

        internal const int InitialWidth = 1180;
        internal const int InitialHeight = 725;

        private bool _applyingEdition;

        private Button _upgradeBtn = null!;
        private int _adSlotIndex;
        private const int AdBannerHeightMin = 72;
        private const int AdBannerHeightMax = 160;
        private const int AdBannerTextMargin = 4;
        private const int AdRotateIntervalMs = 120_000;
        private const int AdImageSize = 56;
        // Bundled sample data folder name: a fixed relative token, neither
        // user-derived nor built from any query or path.
        internal const string SampleFolderName = "samples";

        private readonly AppSettings _settings;
        private readonly string _startupPath;
        private readonly LoadOutcome _settingsLoadOutcome;
        private readonly SearchHistory _searchHistory;
        private bool _queryHistoryNoticeOnly;
        private bool _restoringQueryText;
        private bool _windowBoundsRestored;
        private ContextMenuStrip? _cellMenu;
        private ToolStripMenuItem? _copyItem;
        private ToolStripMenuItem? _openFileItem;
        private ToolStripMenuItem? _openFolderItem;
        private DataGridView? _menuGrid;

        // True once a search has run to completion.
        private bool _searchCompleted;

        // True while a search worker round runs.
        private bool _isSearching;

        // True once a cancel request has been accepted but before the worker function returns.
        private bool _searchCancelled;

        // Options of the most recent search.
        private SearchOptions? _lastSearchOptions;

        // True while an automatic retry search runs.
        private bool _isRetrySearch;

        private bool _workerDone;

        // Logical height of the gap between hit groups (a group = its file's summary
        // row + its detail rows).
        private const int GroupRowGap = 1;

        private MarkdownViewerForm? _mdViewer;
        private PdfViewerForm? _pdfViewer;

        // True while the OLE warmup filter is registered.
        private bool _oleFilterRegistered;
        // Result-grid column indexes (table/scan layout; documents are image-only).
        internal const int ColFileName = 0;
        internal const int ColExt = 1;
        internal const int ColFolder = 2;
        internal const int ColSheet = 3;
        internal const int ColCell = 4;
        internal const int ColCategory = 5;
        internal const int ColType = 6;
        internal const int ColValueFmt = 7;
        internal const int ColValueRaw = 8;
        internal const int ColCreated = 9;
        internal const int ColModified = 10;

        // Re-evaluates the time-limit header buttons and groups once a minute
        // while a deadline is active.
        private const int TimeLimitRefreshIntervalMs = 60_000;

        // Page count of the first-use guide balloon.
        private const int GuideStepCount = 3;
        private const int GuidePadding = 12;
        private const int GuideTargetGap = 8;
        private const int GuideRowGap = 10;
        private const int GuideMaxWidth = 380;
        private const int GuideMinWidth = 240;
        private const int GuideButtonMinHeight = 26;
        private const int GuideButtonMinWidth = 72;
        private const int GuideButtonTextPadding = 20;
        private const int GuideButtonVPadding = 8;
        private const int GuideButtonGap = 8;
        private const int GuideCornerRadius = 8;
        private const int GuideBorderWidth = 2;

        // The balloon of the walkthrough currently on screen, or null.
        private GuideBalloon? _guide;

        // 1-based current page of the walkthrough.
        private int _guideStep;

        private TabPage _imageTab = null!;
        private DataGridView _imageGrid = null!;

        internal const int ImageColFolder = 0;
        internal const int ImageColFile = 1;
        internal const int ImageColExt = 2;
        internal const int ImageColCreated = 3;
        internal const int ImageColModified = 4;
        internal const int ImageColText = 5;

        // Kind value for the OCR result tab (0-based).
        internal const int ImageKindIndex = 4;

        // The result tabs must end up at least this tall (container layout).
        private const int ResultTabsMinHeight = 200;

        // Window minimum size — keeps the four action buttons reachable.
        private const int MinWindowWidth = 480;
        private const int MinWindowHeight = 360;
        private const int AutoScrollBottomMargin = 10;

        private const double NoticeTextFade = 0.45;
        private const int FavoriteGlyphMargin = 5;
        private const int FavoriteItemGlyphPad = 3;

        internal const int DateColumnWidthDate = 90;
        internal const int DateColumnWidthDateTime = 140;

        private const int HintMargin = 16;
        private const int HintPadding = 12;
        private const int HintRowGap = 8;
        private const int HintMaxWidth = 620;
        private const int HintMinWidth = 240;
        private const int HintCornerRadius = 8;
        private const int HintBorderWidth = 1;
        private const int HintCloseSize = 20;
        private const int HintCloseGap = 8;
        private const string HintBullet = "・";

        // The "no hits / format" hint balloon, or null when hidden. Recreated per show.
        private HintPanel? _noHitHint;

        private int _searchProgressDone;
        private int _searchProgressTotal;
        private int _ocrProgressDone;
        private int _ocrProgressTotal;
        private const int OcrProgressMinWidthLogical = 120;    // don't let the (?/?) label crowd the status text
        private OcrSearchOutcome _lastOcrOutcome;

        // Hover-preview CancellationTokenSource: new hover cancels the previous one.
        private CancellationTokenSource? _previewCts;
        // Bumped on retarget; decoded result carrying a stale gen is discarded.
        private int _previewGeneration;

        // Running file count from the worker's Preview progress channel,
        // rendered instead of the percent while a preview scan runs.
        private int? _previewFileCount;

        // True while ApplyColumnOrder reorders columns: the
        // ColumnDisplayIndexChanged events fired by that code must not be
        // stored back as the user's layout.
        private bool _applyingColumnOrder;
        private const int DocColPage = 3;

        // DPI-logical inset of the diagonal slash from the cell corners.
        private const int EmptyCellSlashInset = 3;

        // Blend factor (0 = cell background, 1 = line color) for the slash stroke.
        private const double EmptyCellSlashBlend = 0.4;

        // Rows appended per ContinueInvoke while streaming find-mode hits.
        private const int FlushBatchLimit = 2000;
        // True while the restricted mode is applied.
        private bool _simpleMode;

        // Restricted-mode host on the options card.
        private Panel _simpleHost = null!;
        // "Include subfolders" override for the restricted mode's folder choice.
        private CheckBox _simpleRecursiveChk = null!;
        private ToolStripButton _modeBtn = null!;
        private InfoIcon _modeInfoIcon = null!;

        // Number of leading data rows sampled to fit columns to their content.
        private const int SimpleFitSampleRows = 200;
        private const int SimpleColumnMinWidth = 80;
        private const int SimpleColumnMaxWidth = 320;
        private const int SimpleContentMinWidth = 200;

        private static string AllFilePath(AllRow a) => a.Item switch
        {
            SearchResult r => r.FilePath,
            DocSearchResult d => d.FilePath,
            TextSearchResult t => t.FilePath,
            NameSearchResult n => n.FilePath,
            _ => string.Empty,
        };

        private static string AllFileName(AllRow a) => a.Item switch
        {
            SearchResult r => r.FileName,
            DocSearchResult d => d.FileName,
            TextSearchResult t => t.FileName,
            NameSearchResult n => n.Name, // folder name for directory rows
            _ => string.Empty,
        };

        private static string AllExtension(AllRow a) => a.Item switch
        {
            SearchResult r => r.Extension,
            DocSearchResult d => d.Extension,
            TextSearchResult t => t.Extension,
            NameSearchResult n => n.Extension,
            _ => string.Empty,
        };

        // Localized 全シート cell texts (AllTabComposer carries the rules;
        // this supplies the locale words).
        private static AllTabWords AllWords => AllTabWords.FromLocale();

        private static string AllPlace(AllRow a) => a.Item switch
        {
            SearchResult r => AllTabComposer
                .TablePlace(AllWords, r.SheetDisplay, r.CellColumn),
            DocSearchResult d => AllTabComposer.DocPlace(d.AnchorDisplay),
            TextSearchResult t => AllTabComposer
                .TextPlace(AllWords, t.LineNumber, t.Column),
            _ => string.Empty,
        };

        private static string AllCategory(AllRow a) => a.Item switch
        {
            SearchResult r => AllTabComposer.TableCategory(
                AllWords, r.CategoryColumn, TypeLabel(r.ValueType)),
            DocSearchResult d => AllTabComposer.DocCategory(d.CategoryDisplay),
            NameSearchResult n => AllTabComposer.NameCategory(
                n.IsDirectory, L("AllKindFolderName"), L("AllKindFileName")),
            _ => AllTabComposer.TextCategory(),
        };

        private static string AllContent(AllRow a) => a.Item switch
        {
            SearchResult r => AllTabComposer.TableContent(
                AllWords,
                r.HasFormatted ? r.FormattedValue : null,
                r.CellValue),
            DocSearchResult d => AllTabComposer.PlainContent(d.LineText),
            TextSearchResult t => AllTabComposer.PlainContent(t.LineContent),
            NameSearchResult => string.Empty, // no content column
            _ => string.Empty,
        };

        private void AllGrid_CellValueNeeded(object? sender,
            DataGridViewCellValueEventArgs e)
        {
            // Virtual mode can ask for rows that are no longer in the view after a clear or
            // re-sort shrinks it, so out-of-range requests leave the cell empty instead of
            // throwing.
            if (e.RowIndex < 0 || e.RowIndex >= _allView.Count)
            {
                return;
            }

            AllRow row = _allView[e.RowIndex];
            // Columns are matched by the AllCol* constants, so a column added to AllColumns
            // without a case here shows up blank.
            e.Value = e.ColumnIndex switch
            {
                AllColFolder => FolderText(AllFilePath(row)),
                AllColFile => AllFileName(row),
                AllColExt => AllExtension(row),
                AllColCreated => CreatedText(AllFilePath(row)),
                AllColModified => ModifiedText(AllFilePath(row)),
                AllColPlace => AllPlace(row),
                AllColCategory => AllCategory(row),
                AllColContent => AllContent(row),
                _ => null,
            };
        }

        private void AddAllRow(int kind, object item)
        {
            // Every hit goes into _allRows in arrival order, and _allView is only the order the
            // user sees. Export reads _allRows, while the spreadsheet button reads _allView.
            var row = new AllRow(kind, item);
            _allRows.Add(row);
            // When sort keys are active, each streamed row is placed at its sorted position so the
            // view stays ordered without a full re-sort. With no keys, rows keep their arrival
            // order.
            if (_allSort.Count > 0)
            {
                SortedInsert.Insert(_allView, row, CompareAllByOrder);
            }
            else
            {
                _allView.Add(row);
            }
        }

        // Re-sorts the 全シート view after a manual-sort change.
        private void ApplyAllManualSort()
        {
            // Clearing all keys copies _allRows so the arrival order comes back. Order() is a
            // stable sort, so rows that compare equal on every key also stay in arrival order.
            _allView = _allSort.Count == 0
                ? new List<AllRow>(_allRows)
                : _allRows.Order(Comparer<AllRow>.Create(
                    CompareAllByOrder)).ToList();
            // In virtual mode the grid only learns how many rows there are through RowCount.
            // Invalidate then repaints cells that kept their index but now hold a different row.
            _allGrid.RowCount = _allView.Count;
            _allGrid.Invalidate();
        }

        /// <summary>
        /// Keys are compared in the order of _allSort.Order, and the first key that differs
        /// decides. For example, with keys Ext ascending then Modified descending, two ".xlsx" rows
        /// are ordered newest first.
        /// </summary>
        private int CompareAllByOrder(AllRow a, AllRow b)
        {
            foreach (int idx in _allSort.Order)
            {
                int c = KeyCompareAll(idx, a, b);
                if (_allSort.IsDescending(idx))
                {
                    // Negating the result flips the direction of just this key. Keys later in the
                    // list keep their own direction.
                    c = -c;
                }

                if (c != 0)
                {
                    return c;
                }
            }

            return 0;
        }

        /// <summary>
        /// Folder, file and extension compare case-insensitively. Place, category and content
        /// compare ordinally on their displayed text, so a line number such as "10" sorts before
        /// "9". An unknown index returns 0 and has no effect on the order.
        /// </summary>
        private static int KeyCompareAll(int idx, AllRow a, AllRow b) => idx switch
        {
            AllColFolder => string.Compare(
                FolderSortKey(AllFilePath(a)), FolderSortKey(AllFilePath(b)),
                StringComparison.OrdinalIgnoreCase),
            AllColFile => string.Compare(
                AllFileName(a), AllFileName(b),
                StringComparison.OrdinalIgnoreCase),
            AllColExt => string.Compare(
                AllExtension(a), AllExtension(b),
                StringComparison.OrdinalIgnoreCase),
            AllColCreated => CompareTimestamp(AllFilePath(a), AllFilePath(b), created: true),
            AllColModified => CompareTimestamp(AllFilePath(a), AllFilePath(b), created: false),
            AllColPlace => string.CompareOrdinal(AllPlace(a), AllPlace(b)),
            AllColCategory => string.CompareOrdinal(AllCategory(a), AllCategory(b)),
            AllColContent => string.CompareOrdinal(AllContent(a), AllContent(b)),
            _ => 0,
        };

        private void AllGrid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            int col = e.ColumnIndex;
            // A negative index means the header row corner. Non-left clicks are handled elsewhere
            // and stop here.
            if (col < 0 || HandleNonLeftHeaderClick(_allGrid, e))
            {
                return;
            }

            Rectangle button = SortButtonLocalRect(_allGrid, col);
            // A click on the sort glyph opens the sort menu. A click left of it opens the
            // display-mode menu, but only on columns that have modes, and a click to its right
            // does nothing.
            if (e.X >= button.X && e.X <= button.Right)
            {
                OpenSortMenu(_allGrid, _allSort, col, ApplyAllManualSort);
            }
            else if (IsModeColumn(_allGrid, col) && e.X < button.X)
            {
                OpenModeMenu(_allGrid, col);
            }
        }

        private void AllGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _allView.Count)
            {
                return;
            }

            // A double-click on the folder column is passed on separately so each hit type can
            // open the folder rather than the file.
            OpenAllRow(_allView[e.RowIndex], IsFolderColumn(_allGrid, e.ColumnIndex));
        }

        // Double-click navigation, fanned out to the hit types' existing
        // navigation.
        private void OpenAllRow(AllRow a, bool folderColumn)
        {
            switch (a.Item)
            {
                case SearchResult r:
                    OpenTableHit(r, folderColumn);
                    break;
                case DocSearchResult d:
                    OpenDocHit(d, folderColumn);
                    break;
                case TextSearchResult t:
                    OpenTextHit(t, folderColumn);
                    break;
                case NameSearchResult n:
                    // Name hits ignore the clicked column and always pass true.
                    OpenNameEntry(n, true);
                    break;
            }
        }

        /// <summary>
        /// The positions of the extension, place, category and content columns are passed as
        /// AllColExt, AllColPlace, AllColCategory and AllColContent.
        /// </summary>
        private bool IsAllSlashCell(int col, int row) =>
            row >= 0 && row < _allView.Count
            && AllTabComposer.IsSlashCell(
                _allView[row].Kind,
                (_allView[row].Item as NameSearchResult)?.IsDirectory == true,
                col,
                AllColExt,
                AllColPlace,
                AllColCategory,
                AllColContent);

        // One LEAF string per 全シート column (dates rendered in the chosen
        // format — export writes this text for every column).
        private System.Collections.Generic.IEnumerable<string[]> BuildAllExportRows(
            ResultColumnModes.Options modes)
        {
            // Export takes _allRows in arrival order, not the sorted view. Each row holds seven
            // strings in the same order as AllExportHeaderKeys, and there is no extension column.
            return _allRows.Select(a =>
            {
                string p = AllFilePath(a);
                return new[]
                {
                    modes.Folder(p), AllFileName(a),
                    modes.Created(p), modes.Modified(p),
                    AllPlace(a), AllCategory(a), AllContent(a),
                };
            });
        }

        // 全シート → .xlsx of the current view, opened in the user's
        // spreadsheet app.
        private async Task AllTableBtnClickAsync()
        {
            // An empty view makes no file. Returning here, before the try block, also leaves the
            // button and cursor as they were.
            if (_allView.Count == 0)
            {
                return;
            }

            ResultColumnModes.Options modes = CurrentColumnModes();

            _tableBtn.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                // This is a quick cell-count guard: the data rows plus a header row, times 7
                // columns, must stay within 300,000 cells. For example, 42,857 hits give 300,006
                // cells and are refused. The multiplication uses long so it cannot overflow.
                if ((_allView.Count + 1) * 7L > Limits.HitRowTableMaxCells)
                {
                    Msg.Info(this, "MsgTableTooLarge");
                    return; // finally re-enables the button
                }

                // Snapshot per-cell strings on the UI thread; the heavy
                // measure + write then run on a worker.
                List<HitRowTableWriter.AllHitRow> rows = _allView.Select(a =>
                    new HitRowTableWriter.AllHitRow(
                        AllFilePath(a), AllFileName(a), AllPlace(a),
                        AllCategory(a), AllContent(a)))
                    .ToList();
                bool tooLarge = false;
                string? path = await Task.Run(() =>
                {
                    // The second value from MeasureAll is checked against a limit of 3,000,000.
                    // When it is over, the worker sets tooLarge and returns null. This has to be
                    // checked before path, because null also means there were no hit rows.
                    if (HitRowTableWriter.MeasureAll(rows, modes)
                        .Item2 > Limits.HitRowTableMaxChars)
                    {
                        tooLarge = true;
                        return null;
                    }

                    return HitRowTableWriter.WriteAllXlsx(rows, modes);
                });
                if (tooLarge)
                {
                    Msg.Info(this, "MsgTableTooLarge");
                    return;
                }
                if (path == null)
                {
                    Msg.Info(this, "MsgNoHitRows");
                    return;
                }

                OpenWithShell(path);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainForm.AllTableBtnClick", ex);
                // Any failure, from the guard, the worker or opening the file, is logged and shown
                // as one localized message instead of reaching the UI loop.
                Msg.ErrorLocalized(this, L("MsgTableFailed"));
            }
            finally
            {
                Cursor = Cursors.Default;
                _tableBtn.Enabled = true;
                this.UpdateActionButtons();
                // This is posted with BeginInvoke so it runs after the focus and default-button
                // changes made when the button is enabled again.
                BeginInvoke(new Action(() => ClearDefaultButtonRing(_tableBtn)));
            }
        }

        private void BuildCellDetailPanes()
        {
            foreach ((TabPage tab, DataGridView grid) in new (TabPage, DataGridView)[]
            {
                (_tableTab, _grid),
                (_docTab, _docGrid),
                (_textTab, _textGrid),
                (_imageTab, _imageGrid),
                (_allTab, _allGrid),
            })
            {
                // The saved height is clamped to 72..CellDetailMaxLogicalHeight, so a damaged or
                // extreme setting cannot hide the pane or push the grid out of view.
                var detail = new CellDetailPane(false)
                {
                    ExpandedLogicalHeight = Math.Clamp(
                        _settings.CellDetailHeight, 72, CellDetailMaxLogicalHeight),
                    Expanded = _settings.CellDetailExpanded,
                };
                tab.Controls.Add(detail.Splitter); // added first → docked above `detail`
                tab.Controls.Add(detail);
                detail.ExpandedChanged += CellDetail_ExpandedChanged;
                detail.ExpandedHeightChanged += CellDetail_HeightChanged;
                DataGridView sourceGrid = grid;
                // Each lambda captures this loop's own sourceGrid, so every grid refreshes its own
                // pane.
                sourceGrid.CurrentCellChanged += (_, _) =>
                {
                    RefreshCellDetail(sourceGrid);
                };

                // Refresh on every repaint, deferred by one queued cycle: the
                // repaint that follows WM_DPI_CHANGED can lay out against the
                // pre-change desktop.
                sourceGrid.Invalidated += (_, _) => ScheduleCellDetailRefresh();
                _cellDetails.Add((sourceGrid, detail));
            }

            ApplyCellDetailLocale();
        }

        private void CellDetail_ExpandedChanged(object? sender, EventArgs e)
        {
            if (sender is not CellDetailPane source)
            {
                return;
            }

            // Expanding or collapsing one pane applies to every tab, so the panes always agree.
            // Only expanding triggers a refresh, because collapsed panes show nothing.
            foreach ((_, CellDetailPane pane) in _cellDetails)
            {
                pane.Expanded = source.Expanded;
            }

            if (source.Expanded)
            {
                RefreshAllCellDetails();
            }
        }

        private void CellDetail_HeightChanged(object? sender, EventArgs e)
        {
            if (sender is not CellDetailPane source)
            {
                return;
            }

            // Keep all grids' detail sizes in lockstep (including across tab switches).
            foreach ((_, CellDetailPane pane) in _cellDetails)
            {
                // The sender is skipped so its own height is not written back into itself while it
                // is being resized.
                if (!ReferenceEquals(pane, source))
                {
                    pane.ExpandedLogicalHeight = source.ExpandedLogicalHeight;
                }
            }
        }

        private void SaveCellDetailState(AppSettings s)
        {
            if (_cellDetails.Count == 0)
            {
                return;
            }

            // The panes are kept in lockstep, so the first one stands for all of them. With no
            // panes built yet, the saved settings are left unchanged.
            CellDetailPane pane = _cellDetails[0].Pane;
            s.CellDetailExpanded = pane.Expanded;
            s.CellDetailHeight = pane.ExpandedLogicalHeight;
        }

        private void ApplyCellDetailLocale()
        {
            RefreshAllCellDetails();
        }

        private void ScheduleCellDetailRefresh()
        {
            // Only one refresh is queued at a time, so a burst of Invalidated events causes a
            // single refresh. It is also skipped before the handle exists, because BeginInvoke
            // would throw, and while the panes are collapsed.
            if (_cellDetailRefreshPending
                || !IsHandleCreated
                || _cellDetails.Count == 0
                || !_cellDetails[0].Pane.Expanded)
            {
                return;
            }

            _cellDetailRefreshPending = true;
            BeginInvoke(new Action(() =>
            {
                // The flag is cleared before refreshing, so a repaint caused by the refresh can
                // queue one more pass instead of being dropped.
                _cellDetailRefreshPending = false;
                RefreshAllCellDetails();
            }));
        }

        private void RefreshAllCellDetails()
        {
            foreach ((DataGridView grid, _) in _cellDetails)
            {
                RefreshCellDetail(grid);
            }
        }
    }
}
