/*
 * Routes double-clicks on the table, document, text and name result grids to the right way of
 * opening each hit. Each opener tries its routes in a fixed order, stopping at the first that
 * applies: the folder column, a web URL, a configured non-native launcher, LibreOffice, the
 * Excel/Word/PowerPoint navigators, the built-in Markdown or PDF viewer, and finally the default
 * external opener. Jump results from the navigators flow back through NotifyExcelJump,
 * NotifyAfterJump and NotifyAppSetting, which pick at most one message. The Markdown and PDF
 * viewers are kept in fields and reused between hits. The file also handles toggling the search
 * kinds, the browse dialog and the Enter and history keys in the query box.
 */
using System.Linq;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    // ============================
    // ザ UI/MainForm.cs *[分割ファイル]*
    // 結果グリッドを開く（種類別・フォルダクリック・ダブルクリックジャンプ）
    // ============================
    #region "ザ UI/MainForm.cs *[分割ファイル]*"

    /// <summary>表類の行を開く。「フォルダ」欄ならフォルダ、それ以外はセルへジャンプ。</summary>
    private void OpenTableHit(SearchResult r, bool folderColumn)
    {
        // The folder column is checked first, so a click there always goes to OpenFolder, even for
        // rows that have a web URL or a missing file.
        if (folderColumn)
        {
            OpenFolder(r.FilePath);
            return;
        }
        // A web URL wins over the local path. For a hidden sheet no jump is attempted; the form
        // reactivates itself and shows MsgHiddenSheetNoJump with the Google Sheets app name.
        if (!string.IsNullOrEmpty(r.WebUrl))
        {
            ProcessLauncher.TryOpenUrl(nameof(MainForm) + ".Grid_CellDoubleClick/OpenWebUrl", r.WebUrl);
            if (r.HiddenSheet)
            {
                Activate();
                Msg.Info(this, "MsgHiddenSheetNoJump", r.SheetName, LocaleManager.Get("AppNameGoogleSheets"));
            }
            return;
        }
        // Rows whose file is empty or no longer exists are ignored silently, and every branch
        // below relies on the file existing.
        if (string.IsNullOrEmpty(r.FilePath) || !File.Exists(r.FilePath))
            return;
        // Zero line, column and page mean a non-native launcher opens the book with no position; a
        // true result means it handled the hit.
        var group = LaunchGroups.TableGroupFor(r.FilePath);
        if (LaunchService.TryOpenNonNative(group, r.FilePath, 0, 0, 0, _settings, this))
            return;
        // A non-null LibreOffice executable for this group sends the jump to LibreOfficeTableJump,
        // and none of the Excel paths below run.
        var loExe = LaunchService.LibreOfficeExeFor(group, _settings);
        if (loExe != null)
        {
            LibreOfficeTableJump(r, loExe);
            return;
        }
        // With no sheet name there is nothing to jump to; ExcelSheetlessJump.OpensBook decides per
        // kind whether the book is opened anyway or nothing happens.
        if (string.IsNullOrEmpty(r.SheetName))
        {
            if (ExcelSheetlessJump.OpensBook(r.Kind))
                ExcelNavigator.OpenFile(r.FilePath);
            return;
        }
        // Sheet-name hits jump to the sheet only. Without Excel installed the file is opened
        // plainly.
        if (r.Kind == HitKind.SheetName)
        {
            if (!ExcelNavigator.IsExcelInstalled)
                ExcelNavigator.OpenFile(r.FilePath);
            else
                NotifyExcelJump(ExcelNavigator.OpenAtSheet(r.FilePath, r.SheetName, _settings.MaximizeExcelOnOpen), r.SheetName);
            return;
        }
        // Shape-like kinds share one path: Shape, Chart, Slicer and ImageText.
        if (r.Kind is HitKind.Shape or HitKind.Chart or HitKind.Slicer or HitKind.ImageText)
        {
            var imageText = r.Kind == HitKind.ImageText;
            if (!ExcelNavigator.IsExcelInstalled)
            {
                // Example: SheetName "Sheet1" with NavCell "B3" formats MsgShapeNearCell (or
                // MsgImageNearCell) with both values; an empty NavCell falls back to
                // MsgShapeOnSheet with only the sheet.
                var hint = r.NavCell.Length > 0 ? string.Format(L(imageText ? "MsgImageNearCell" : "MsgShapeNearCell"), r.SheetName, r.NavCell) : string.Format(L("MsgShapeOnSheet"), r.SheetName);
                Msg.Info(this, imageText ? "MsgNoExcelImage" : "MsgNoExcelShape", hint);
                ExcelNavigator.OpenFile(r.FilePath);
                return;
            }
            // The extension is lowercased so ".XLS" and ".xls" take the same branch.
            var ext = Path.GetExtension(r.FilePath).ToLowerInvariant();
            // Hidden shapes in .xls/.ods are opened with an empty shape name at the anchor cell.
            // On Jumped, the opened-message key depends on whether an anchor cell is known; any
            // other result goes through NotifyExcelJump.
            if ((ext == ".xls" || ext == ".ods") && r.HiddenShape)
            {
                var hr = ExcelNavigator.OpenAtShape(r.FilePath, r.SheetName, "", r.NavCell, _settings.MaximizeExcelOnOpen);
                if (hr == ExcelJumpResult.Jumped)
                    NotifyAfterJump(AppSettingRequest.None, "MsgHiddenShapeNotSelectable", "", "Excel", r.NavCell.Length > 0 ? "HiddenShapeOpenedAnchor" : "HiddenShapeOpenedSheet");
                else
                    NotifyExcelJump(hr, r.SheetName);
                return;
            }
            // Visible shapes in .xls/.ods get an info message first (xls, ods image or ods shape),
            // then open at the anchor with an empty shape name. In other formats, charts pass
            // element, series and point indexes, and other shapes pass the shape name and a
            // (value, column, length) match; both pass the hit so hidden-target notices can
            // follow.
            if (ext == ".xls" || ext == ".ods")
            {
                Msg.Info(this, ext == ".xls" ? "MsgXlsShapeAnchor" : imageText ? "MsgOdsImageAnchor" : "MsgOdsShapeAnchor");
                NotifyExcelJump(ExcelNavigator.OpenAtShape(r.FilePath, r.SheetName, "", r.NavCell, _settings.MaximizeExcelOnOpen), r.SheetName);
            }
            else if (r.Kind == HitKind.Chart)
                NotifyExcelJump(ExcelNavigator.OpenAtChartElement(r.FilePath, r.SheetName, r.ShapeName, r.NavCell, r.ChartElement, r.ChartSeriesIndex, r.ChartPointIndex, r.CellValue, _settings.MaximizeExcelOnOpen), r.SheetName, hit: r);
            else
                NotifyExcelJump(ExcelNavigator.OpenAtShape(r.FilePath, r.SheetName, r.ShapeName, r.NavCell, _settings.MaximizeExcelOnOpen, new(r.CellValue, r.MatchColumn, r.MatchLength)), r.SheetName, hit: r);
            return;
        }
        // A comment hit without NavCell does nothing at all, not even opening the file.
        if (r.Kind == HitKind.Comment)
        {
            if (r.NavCell.Length == 0)
                return;
            if (!ExcelNavigator.IsExcelInstalled)
            {
                Msg.Info(this, "MsgNoExcelCell", r.SheetName, r.NavCell);
                ExcelNavigator.OpenFile(r.FilePath);
                return;
            }
            // OpenAtComment returns both a jump result and an app-setting request, and the request
            // is forwarded so NotifyAppSetting can explain any Excel display setting the comment
            // needs.
            var outcome = ExcelNavigator.OpenAtComment(r.FilePath, r.SheetName, r.NavCell, _settings.MaximizeExcelOnOpen);
            NotifyExcelJump(outcome.Result, r.SheetName, outcome.Request, r);
            return;
        }
        // For defined names without Excel, the cell message appears only when a NavCell is known;
        // the file is opened either way.
        if (r.Kind == HitKind.DefinedName)
        {
            if (!ExcelNavigator.IsExcelInstalled)
            {
                if (r.NavCell.Length > 0)
                    Msg.Info(this, "MsgNoExcelCell", r.SheetName, r.NavCell);
                ExcelNavigator.OpenFile(r.FilePath);
                return;
            }
            NotifyExcelJump(ExcelNavigator.OpenAtDefinedName(r.FilePath, r.SheetName, r.DefinedName, r.NavCell, _settings.MaximizeExcelOnOpen), r.SheetName);
            return;
        }
        // Header/footer hits open the sheet in page layout view, the Excel view that shows headers
        // and footers.
        if (r.Kind == HitKind.HeaderFooter)
        {
            if (!ExcelNavigator.IsExcelInstalled)
            {
                ExcelNavigator.OpenFile(r.FilePath);
                return;
            }
            NotifyExcelJump(ExcelNavigator.OpenSheetInPageLayout(r.FilePath, r.SheetName, _settings.MaximizeExcelOnOpen), r.SheetName);
            return;
        }
        // Pivot hits pass the pivot name, element, field name and matched value so the navigator
        // can locate the part inside the pivot.
        if (r.Kind == HitKind.Pivot)
        {
            if (!ExcelNavigator.IsExcelInstalled)
            {
                if (r.NavCell.Length > 0)
                    Msg.Info(this, "MsgNoExcelCell", r.SheetName, r.NavCell);
                ExcelNavigator.OpenFile(r.FilePath);
                return;
            }
            NotifyExcelJump(ExcelNavigator.OpenAtPivot(r.FilePath, r.SheetName, r.PivotName, r.PivotElement, r.PivotFieldName, r.CellValue, r.NavCell, _settings.MaximizeExcelOnOpen), r.SheetName);
            return;
        }
        // Table hits pass the table name and matched value alongside the cell.
        if (r.Kind == HitKind.Table)
        {
            if (!ExcelNavigator.IsExcelInstalled)
            {
                if (r.NavCell.Length > 0)
                    Msg.Info(this, "MsgNoExcelCell", r.SheetName, r.NavCell);
                ExcelNavigator.OpenFile(r.FilePath);
                return;
            }
            NotifyExcelJump(ExcelNavigator.OpenAtTable(r.FilePath, r.SheetName, r.TableName, r.CellValue, r.NavCell, _settings.MaximizeExcelOnOpen), r.SheetName);
            return;
        }
        // Remaining kinds become a plain cell jump. Positionless kinds never fall back to
        // CellAddress. Example: AutoShape with empty NavCell leaves target empty and just opens
        // the file; another kind with empty NavCell and CellAddress "C5" jumps to C5; with both
        // empty, nothing happens.
        var positionless = r.Kind == HitKind.AutoShape || r.Kind is HitKind.Equation or HitKind.AutoNumber or HitKind.HeadingNo or HitKind.DateField or HitKind.TocDepth;
        var target = r.NavCell.Length > 0 ? r.NavCell : positionless ? string.Empty : r.CellAddress;
        if (target.Length == 0)
        {
            if (positionless)
                ExcelNavigator.OpenFile(r.FilePath);
            return;
        }
        // Without Excel, the message names the target cell so the user can find it by hand, then
        // the file is opened.
        if (!ExcelNavigator.IsExcelInstalled)
        {
            Msg.Info(this, "MsgNoExcelCell", r.SheetName, target);
            ExcelNavigator.OpenFile(r.FilePath);
            return;
        }
        // The hit is passed so NotifyExcelJump can show a hidden-cell notice after a successful
        // jump.
        NotifyExcelJump(ExcelNavigator.OpenAtCell(r.FilePath, r.SheetName, target, _settings.MaximizeExcelOnOpen), r.SheetName, hit: r);
    }

    /// <summary>
    /// Excelジャンプの結果を伝える。隠しシート・フォールバック・ビジー・開いたがジャンプできなかった場合はそれぞれ通知し、
    /// それ以外はヒットがあれば隠し対象の通知、無ければアプリ設定の案内を出す。
    /// </summary>
    private void NotifyExcelJump(ExcelJumpResult result, string sheetName, AppSettingRequest request = AppSettingRequest.None, SearchResult? hit = null)
    {
        // Four results end notification here, each with its own message. Any other result, such as
        // a successful jump, falls through to the hidden-target or app-setting logic.
        switch (result)
        {
            case ExcelJumpResult.HiddenSheet:
                // Activate brings this form forward before the message box appears.
                Activate();
                Msg.Info(this, "MsgHiddenSheetNoJump", sheetName, "Excel");
                return;
            case ExcelJumpResult.Fallback:
                ShowJumpFallback("Excel");
                return;
            case ExcelJumpResult.Busy:
                ShowOfficeBusy("Excel");
                return;
            case ExcelJumpResult.OpenedNoJump:
                // OpenedNoJump only updates the status label; no dialog is shown.
                _statusLabel.Text = Msg.BuildText("StatusJumpOpenedNoJump", "Excel");
                return;
        }
        // Without a hit, only the app-setting request can produce a message. With a hit,
        // NotifyAfterJump chooses between that and a hidden-target notice keyed by
        // HiddenTargetNotice.KeyFor.
        if (hit == null)
        {
            NotifyAppSetting(request);
            return;
        }
        NotifyAfterJump(request, HiddenTargetNotice.KeyFor(hit), HiddenCellOf(hit), "Excel", "HiddenShapeOpenedDoc");
    }

    /// <summary>ジャンプ先を表示するためにアプリ側の設定が要る場合、その案内を出す。</summary>
    private void NotifyAppSetting(AppSettingRequest request)
    {
        // Each request maps to one message key. None and any unlisted value map to null, so they
        // show nothing.
        var key = request switch
        {
            AppSettingRequest.WordHiddenText => "MsgAppSettingWordHidden",
            AppSettingRequest.WordRevisions => "MsgAppSettingWordRevisions",
            AppSettingRequest.ExcelComment => "MsgAppSettingExcelComment",
            AppSettingRequest.PptNotes => "MsgAppSettingPptNotes",
            AppSettingRequest.PptNormal => "MsgAppSettingPptNormal",
            AppSettingRequest.LibreOfficeNote => "MsgAppSettingLoNote",
            AppSettingRequest.LibreOfficeHiddenText => "MsgAppSettingLoHidden",
            _ => null,
        };
        if (key == null)
            return;
        Activate();
        Msg.InfoWithHeading(this, key, "MsgAppSettingTitle");
    }

    /// <summary>ジャンプ後の通知。設定の案内が要るときはそちらを、そうでなければ隠しセル・隠し図形などの通知を出す。</summary>
    private void NotifyAfterJump(AppSettingRequest request, string? hiddenKey, string cell, string appName, string openedKey = "HiddenShapeOpenedDoc")
    {
        // Setting guidance takes precedence: any request other than None is shown instead of the
        // hidden-target notice. When both are absent, NotifyAppSetting(None) shows nothing.
        if (request != AppSettingRequest.None || hiddenKey == null)
        {
            NotifyAppSetting(request);
            return;
        }
        Activate();
        // Three message shapes. A hidden cell gets the cell, the app name and the localized name
        // of that app's cell bar. A hidden shape gets the app name and the localized openedKey.
        // Anything else gets only the app name.
        if (hiddenKey == "MsgHiddenCellSelected")
            Msg.Info(this, hiddenKey, cell, appName, LocaleManager.Get(HiddenTargetNotice.CellBarKeyFor(appName)));
        else if (hiddenKey == "MsgHiddenShapeNotSelectable")
            Msg.Info(this, hiddenKey, appName, LocaleManager.Get(openedKey));
        else
            Msg.Info(this, hiddenKey, appName);
    }

    /// <summary>隠し対象の通知に出すセル。ジャンプ先セルが無ければセル番地の先頭部分を使う。</summary>
    private static string HiddenCellOf(SearchResult r) =>
        r.NavCell.Length > 0 ? r.NavCell : CellLabelSplit.Split(r.CellAddress).Item1;
    #endregion

    // ============================
    // ザ UI/MainForm.cs *[分割ファイル]*
    // 結果グリッドを開く（種類別・フォルダクリック・ダブルクリックジャンプ）の続き
    // ============================
    #region "ザ UI/MainForm.cs *[分割ファイル]*"

    /// <summary>名前の行を開く。フォルダ欄はフォルダ、それ以外はファイルを選択表示する。</summary>
    private void NameGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks give row index -1, and an index past the current view count is ignored, so
        // only real rows reach OpenNameEntry.
        if (e.RowIndex < 0 || e.RowIndex >= _nameView.Count)
            return;
        OpenNameEntry(_nameView[e.RowIndex], IsFolderColumn(_nameGrid, e.ColumnIndex));
    }

    /// <summary>
    /// 名前の行を開くときの動き。ディレクトリ行をフォルダ欄以外で開いたときはそのフォルダを開き、
    /// それ以外はエクスプローラで項目を選択した状態で開く。
    /// </summary>
    internal static NameOpenAction DecideNameOpen(bool isDirectory, bool isFolderColumn)
        => isDirectory && !isFolderColumn ? NameOpenAction.OpenFolder : NameOpenAction.SelectInExplorer;

    /// <summary>
    /// Opens a name-search row. Example: a directory row double-clicked outside the folder column
    /// opens that directory. A file row, or any row in the folder column, opens Explorer with the
    /// item selected. Each ProcessLauncher call gets a label built from the class and method names.
    /// </summary>
    private void OpenNameEntry(NameSearchResult r, bool folderColumn)
    {
        // Rows with no path are ignored.
        if (string.IsNullOrEmpty(r.FilePath))
            return;
        if (DecideNameOpen(r.IsDirectory, folderColumn) == NameOpenAction.OpenFolder)
        {
            // Existence is checked again at open time, and a vanished folder is skipped without a
            // message.
            if (Directory.Exists(r.FilePath))
                ProcessLauncher.TryOpenFolder(nameof(MainForm) + "." + nameof(OpenNameEntry) + "/Folder", r.FilePath);
            return;
        }
        // Both files and directories are accepted here, because a directory clicked in the folder
        // column also reaches this call.
        if (File.Exists(r.FilePath) || Directory.Exists(r.FilePath))
            ProcessLauncher.TryOpenFolderSelecting(nameof(MainForm) + "." + nameof(OpenNameEntry) + "/Select", r.FilePath);
    }

    /// <summary>文字列の行を、設定の起動方法に従って開く。</summary>
    private void TextGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Same row guard as the other grids.
        if (e.RowIndex < 0 || e.RowIndex >= _textView.Count)
            return;
        OpenTextHit(_textView[e.RowIndex], IsFolderColumn(_textGrid, e.ColumnIndex));
    }

    /// <summary>
    /// Opens a text hit. After the folder column and existence checks, a non-native launcher gets
    /// the line and column. The g6 group goes to the built-in Markdown viewer, and everything else
    /// goes to ExternalOpener.OpenTextAt at that line and column.
    /// </summary>
    private void OpenTextHit(TextSearchResult r, bool folderColumn)
    {
        if (folderColumn)
        {
            OpenFolder(r.FilePath);
            return;
        }
        if (string.IsNullOrEmpty(r.FilePath) || !File.Exists(r.FilePath))
            return;
        var group = LaunchGroups.TextGroupFor(r.FilePath);
        if (LaunchService.TryOpenNonNative(group, r.FilePath, r.LineNumber, r.Column, 0, _settings, this))
            return;
        // g6 reaches the Markdown viewer only when no non-native launcher took the file.
        if (group == "g6")
        {
            ShowMarkdownViewer(r);
            return;
        }
        ExternalOpener.OpenTextAt(r.FilePath, r.LineNumber, r.Column);
    }
    #endregion

    // ============================
    // ザ UI/MainForm.cs *[分割ファイル]*
    // 結果グリッドを開く Markdown・PDFビューア起動
    // ============================
    #region "ザ UI/MainForm.cs *[分割ファイル]*"

    /// <summary>
    /// Markdownビューアへ送る。開いていたら同じ窓を使い、最小化されていれば戻して前面へ出す。
    /// </summary>
    private void ShowMarkdownViewer(TextSearchResult r)
    {
        // One viewer instance is kept in _mdViewer and recreated only when it is null or disposed,
        // as a modeless form is after the user closes it.
        if (_mdViewer == null || _mdViewer.IsDisposed)
        {
            _mdViewer = new MarkdownViewerForm(_settings);
            // The hit is loaded before the window is shown for the first time.
            _mdViewer.LoadHit(r);
            _mdViewer.Show();
        }
        else
        {
            _mdViewer.LoadHit(r);
            // A minimized viewer is restored to Normal before activation so the new hit is
            // visible.
            if (_mdViewer.WindowState == FormWindowState.Minimized) _mdViewer.WindowState = FormWindowState.Normal;
            _mdViewer.Activate();
        }
        // Both paths end with a deferred activation as well.
        BringViewerToFront(_mdViewer);
    }

    /// <summary>ビューアを前面へ出す。メッセージ処理の後に、まだ表示されていれば改めてアクティブにする。</summary>
    private void BringViewerToFront(Form viewer)
    {
        // BeginInvoke queues the activation to run after the current message, such as the
        // double-click, finishes. The disposed and visible check covers a viewer that closed
        // before the queued call ran.
        BeginInvoke(() =>
        {
            if (!viewer.IsDisposed && viewer.Visible)
                viewer.Activate();
        });
    }

    /// <summary>
    /// PDFの結果を内蔵ビューアへ送る。ページ番号・一致語・表示対象を渡し、前面へ出す。
    /// </summary>
    private void ShowPdfViewer(DocSearchResult r)
    {
        // Order decides the target: a property part wins over every content kind. ImageText
        // becomes Image only when ImageNo is above 0 or ImageLine is set; for example, ImageNo 0
        // with a null ImageLine shows as Page.
        var target = r.Part == DocPartKind.Property ? PdfViewerForm.Target.Properties
            : r.ContentKind == SearchContentKind.PdfBookmarks ? PdfViewerForm.Target.Bookmark
            : r.ContentKind == SearchContentKind.Comments ? PdfViewerForm.Target.Comment
            : r.ContentKind == SearchContentKind.CommentAuthor ? PdfViewerForm.Target.CommentAuthor
            : r.ContentKind == SearchContentKind.LinkUrls ? PdfViewerForm.Target.Link
            : r.ContentKind == SearchContentKind.FormControls ? PdfViewerForm.Target.FormField
            : r.ContentKind == SearchContentKind.ImageText && (r.ImageNo > 0 || r.ImageLine != null) ? PdfViewerForm.Target.Image
            : PdfViewerForm.Target.Page;
        // r.Order serves as the page number, matching the page OpenDocHit passes for .pdf. The
        // matched line text and the last search options are passed along with it.
        var request = new PdfViewerForm.Request(r.FilePath, r.Order, target, r.LineText, _lastSearchOptions, r.ImageNo, r.ImageLine);
        // Same reuse pattern as the Markdown viewer: create when missing or disposed, otherwise
        // reload, restore and activate.
        if (_pdfViewer == null || _pdfViewer.IsDisposed)
        {
            _pdfViewer = new PdfViewerForm();
            _pdfViewer.LoadRequest(request);
            _pdfViewer.Show();
        }
        else
        {
            _pdfViewer.LoadRequest(request);
            if (_pdfViewer.WindowState == FormWindowState.Minimized) _pdfViewer.WindowState = FormWindowState.Normal;
            _pdfViewer.Activate();
        }
        BringViewerToFront(_pdfViewer);
    }

    /// <summary>Googleドキュメントを開くと先頭から表示されることを告げるか（非表示設定でなく、拡張子がgdocのとき）。</summary>
    internal static bool ShouldShowGDocOpensAtTopNotice(string extension, bool hidden) =>
        !hidden && string.Equals(extension?.TrimStart('.'), "gdoc", StringComparison.OrdinalIgnoreCase);
    #endregion

    // ============================
    // ザ UI/MainForm.cs *[分割ファイル]*
    // 結果グリッドを開く書類の種類ダブルクリックジャンプ
    // ============================
    #region "ザ UI/MainForm.cs *[分割ファイル]*"

    /// <summary>書類系の行を開く。「フォルダ」欄ならフォルダ、それ以外は該当箇所へジャンプ。</summary>
    private void DocGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Same row guard as the other grids.
        if (e.RowIndex < 0 || e.RowIndex >= _docView.Count)
            return;
        OpenDocHit(_docView[e.RowIndex], IsFolderColumn(_docGrid, e.ColumnIndex));
    }

    /// <summary>
    /// Opens a document hit. Routes are tried in order: folder column, web URL, existence, group
    /// lookup, non-native launcher, internal PDF viewer, LibreOffice, then PowerPoint or Word
    /// navigators, then an external PDF or default opener.
    /// </summary>
    private void OpenDocHit(DocSearchResult r, bool folderColumn)
    {
        if (folderColumn)
        {
            OpenFolder(r.FilePath);
            return;
        }
        // The top-of-document notice appears only for gdoc and only while not hidden. ".GDOC" and
        // "gdoc" both match, and a null extension does not. When ShowWithCheck returns true, the
        // setting is updated so the notice stays hidden from then on.
        if (!string.IsNullOrEmpty(r.WebUrl))
        {
            if (ShouldShowGDocOpensAtTopNotice(r.Extension, _settings.HideGDocOpensAtTopNotice)
                && LocalizedMessageBox.ShowWithCheck(this, L("MsgGDocOpensAtTop"), L("MsgConfirm"), MessageBoxIcon.Information, L("DontShowAgain")))
                _settings.Update(s => s.HideGDocOpensAtTopNotice = true);
            ProcessLauncher.TryOpenUrl(nameof(MainForm) + "." + nameof(DocGrid_CellDoubleClick) + "/OpenWebUrl", r.WebUrl);
            return;
        }
        // Missing files are ignored silently, as in the other openers.
        if (string.IsNullOrEmpty(r.FilePath) || !File.Exists(r.FilePath))
            return;
        // The lowercased extension drives both the group lookup and the per-format checks below.
        var docExt = Path.GetExtension(r.FilePath).ToLowerInvariant();
        // MatchSpot bundles the match position for the navigators and LibreOffice. The paragraph
        // order is passed only when the anchor unit is Paragraph (otherwise 0), and the SmartArt
        // part index only for SmartArt (otherwise -1).
        var spot = new MatchSpot(r.LineText, r.Column, r.MatchLength,
            r.TableRow, r.TableColumn, r.MathIndex, r.MathOffset,
            r.AnchorUnit == DocAnchorUnit.Paragraph ? r.Order : 0,
            r.IsSmartArt ? r.PartIndex : -1,
            r.ChartElement, r.ChartSeriesIndex, r.ChartPointIndex, r.IsParagraphSideText,
            r.BookmarkName, r.RevisionKind, r.IsHidden, r.IsRuby, r.RubySpans, r.IsAltText, r.AltShapeName);
        var group = LaunchGroups.DocGroupFor(docExt);
        // Extensions without a launch group go straight to the default opener.
        if (group == null)
        {
            ExternalOpener.OpenFile(r.FilePath);
            return;
        }
        // Only .pdf passes a page, taken from r.Order; other formats pass 0.
        var page = docExt == ".pdf" ? r.Order : 0;
        if (LaunchService.TryOpenNonNative(group, r.FilePath, 0, 0, page, _settings, this))
            return;
        // g4 in Internal mode uses the built-in PDF viewer, but only after any non-native launcher
        // has declined.
        if (group == "g4" && LaunchService.Resolve(group, _settings).Mode == LaunchService.Mode.Internal)
        {
            ShowPdfViewer(r);
            return;
        }
        // LibreOffice is preferred over the Office navigators whenever an executable is configured
        // for the group.
        var loExe = LaunchService.LibreOfficeExeFor(group, _settings);
        if (loExe != null)
        {
            LibreOfficeDocJump(r, spot, group, loExe);
            return;
        }
        // Property hits have no position in Office, so the file is just opened.
        if (r.Part == DocPartKind.Property)
        {
            ExternalOpener.OpenFile(r.FilePath);
            return;
        }
        // For g3/g9 with PowerPoint installed, the first matching case wins: an .odp form control
        // goes to the slide only, then chart, link, image text outside a hidden shape, slide-only
        // kinds, notes, and finally a shape on the slide.
        if (group is "g3" or "g9" && PowerPointNavigator.IsPowerPointInstalled)
        {
            var odpFormControl = r.IsFormControl && docExt == ".odp";
            var slideOnly = r.IsComment || r.ContentKind is SearchContentKind.CommentAuthor or SearchContentKind.SectionNames or SearchContentKind.ImageText;
            var outcome = odpFormControl ? PowerPointNavigator.OpenAtSlideOnly(r.FilePath, r.Order)
                : r.IsChart ? PowerPointNavigator.OpenAtSlideChart(r.FilePath, r.Order, r.PartIndex)
                : r.IsLinkUrl ? PowerPointNavigator.OpenAtSlideLink(r.FilePath, r.Order, r.LineText, r.Part == DocPartKind.Notes)
                : r.ContentKind == SearchContentKind.ImageText && !r.InHiddenShape ? PowerPointNavigator.OpenAtSlideImage(r.FilePath, r.Order, r.AltShapeName, r.ImageShapeId, r.ImageNo)
                : slideOnly ? PowerPointNavigator.OpenAtSlideOnly(r.FilePath, r.Order)
                : r.Part == DocPartKind.Notes ? PowerPointNavigator.OpenAtNotes(r.FilePath, r.Order, spot)
                : PowerPointNavigator.OpenAtSlideShape(r.FilePath, r.Order, spot);
            // After a successful open, an .odp comment adds a message but continues, an .odp form
            // control shows its own message and stops, and every other hit goes to NotifyAfterJump
            // with no cell.
            if (outcome.Opened)
            {
                if (r.IsComment && docExt == ".odp")
                    Msg.Info(this, "MsgOdpCommentNotShown");
                if (odpFormControl)
                {
                    Activate();
                    Msg.Info(this, "MsgOdpFormControlNotLoaded");
                    return;
                }
                NotifyAfterJump(outcome.Request, HiddenTargetNotice.KeyFor(r), "", "PowerPoint");
                return;
            }
            // A busy PowerPoint gets its own message. Otherwise the fallback message is shown and
            // control falls through to the final OpenFile, since neither later group test matches
            // g3 or g9.
            if (outcome.IsBusy)
            {
                ShowOfficeBusy("PowerPoint");
                return;
            }
            ShowJumpFallback("PowerPoint");
        }
        // Word is used only for .docx, .docm and .odt in g2/g8. Other extensions in these groups
        // skip to the default opener.
        if (group is "g2" or "g8" && docExt is ".docx" or ".docm" or ".odt" && WordNavigator.IsWordInstalled)
        {
            var odtFormControl = r.IsFormControl && docExt == ".odt";
            // The first matching case wins. Form controls in .odt and image text inside a hidden
            // shape both fall back to a paragraph jump.
            var outcome = odtFormControl ? WordNavigator.OpenAtParagraph(r.FilePath, spot)
                : r.ContentKind == SearchContentKind.ImageText
                    ? r.InHiddenShape ? WordNavigator.OpenAtParagraph(r.FilePath, spot) : WordNavigator.OpenAtImage(r.FilePath, spot, r.Part, r.AltShapeName, r.ImageShapeId, r.ImageNo)
                : r.IsChart ? WordNavigator.OpenAtChart(r.FilePath, r.PartIndex)
                : r.Part != DocPartKind.Body ? WordNavigator.OpenAtPart(r.FilePath, r.Part, r.PartIndex, spot)
                : r.IsComment ? WordNavigator.OpenAtComment(r.FilePath, r.CommentIndex, r.LineText)
                : r.IsLinkUrl ? WordNavigator.OpenAtLink(r.FilePath, spot)
                : r.IsAltText ? WordNavigator.OpenAtAltTextShape(r.FilePath, spot)
                : r.IsShape ? WordNavigator.OpenAtShape(r.FilePath, spot)
                : WordNavigator.OpenAtText(r.FilePath, spot);
            if (outcome.Opened)
            {
                if (odtFormControl)
                {
                    Activate();
                    Msg.Info(this, "MsgOdtFormControlNotLoaded");
                    return;
                }
                NotifyAfterJump(outcome.Request, HiddenTargetNotice.KeyFor(r), "", "Word");
                return;
            }
            if (outcome.IsBusy)
            {
                ShowOfficeBusy("Word");
                return;
            }
            // As with PowerPoint, the fallback message is followed by the final OpenFile call.
            ShowJumpFallback("Word");
        }
        // g4 reaches this point only when not in Internal mode and no LibreOffice is set, and the
        // external PDF opener gets r.Order as the page.
        if (group == "g4")
        {
            ExternalOpener.OpenPdfAt(r.FilePath, r.Order);
            return;
        }
        // Everything not handled above opens with the default application.
        ExternalOpener.OpenFile(r.FilePath);
    }
    #endregion

    // ============================
    // ザ UI/MainForm.cs *[分割ファイル]*
    // 検索種類の切替・参照ダイアログ・検索語のキー操作
    // ============================
    #region "ザ UI/MainForm.cs *[分割ファイル]*"

    /// <summary>選ばれている検索種類の名前一覧。</summary>
    private List<string> SelectedKinds()
    {
        // Indexes 0 to 3 map to table, doc, text and name in that fixed order.
        var kinds = new List<string>(4);
        if (_kind[0])
            kinds.Add("table");
        if (_kind[1])
            kinds.Add("doc");
        if (_kind[2])
            kinds.Add("text");
        if (_kind[3])
            kinds.Add("name");
        return kinds;
    }

    /// <summary>
    /// 検索種類を切り替える。機能が解放されていなければ一度に1種類だけ選べ、初めて別の種類へ切り替えたときに案内を出す。
    /// 選択中の種類を外すのは、使える種類が他にも選ばれているときだけ。
    /// </summary>
    private void ToggleKind(int k)
    {
        // In a locked edition, selecting a kind clears all others. The upsell shows once per form
        // instance, and only when another kind was already on. Example: with table on, clicking
        // doc leaves only doc on and shows the upsell the first time. Deselecting needs more than
        // one selected kind that KindAvailable accepts, so the last usable kind stays on.
        var locked = !EditionService.IsFeatureUnlocked;
        if (!_kind[k])
        {
            if (locked)
            {
                var hadAny = _kind.Any(on => on);
                Array.Fill(_kind, false);
                _kind[k] = true;
                if (hadAny && !_kindUpsellShown)
                {
                    _kindUpsellShown = true;
                    EditionService.RequirePro(this, L("FeatureAllSearch"));
                }
            }
            else
                _kind[k] = true;
        }
        else if (Enumerable.Range(0, _kind.Length).Count(i => _kind[i] && KindAvailable(i)) > 1)
            _kind[k] = false;
        // Tabs, buttons and the folder preview refresh after every toggle, even when nothing
        // changed.
        _resultTabs.Invalidate();
        UpdateActionButtons();
        StartFolderPreview();
    }

    /// <summary>検索対象のファイルかフォルダを選ぶ。</summary>
    private void BrowseBtn_Click(object? sender, EventArgs e)
    {
        // Image extensions are offered only while OCR search is active, and custom text extensions
        // only when unlocked. Duplicates are removed case-insensitively before each entry becomes
        // a "*.ext" pattern, joined with ';'.
        var ocr = OcrSearchActive();
        var extensions = SearchTargets.AllExtensions.Where(x => ocr || !SearchTargets.IsImageExtension(x)).ToList();
        if (EditionService.IsFeatureUnlocked)
            extensions.AddRange(_settings.CustomTextExtensions);
        var patterns = string.Join(";", extensions.Distinct(StringComparer.OrdinalIgnoreCase).Select(x => "*" + x));
        // CheckFileExists and ValidateNames are off and a hint name is prefilled, so the dialog
        // can return a path that is not an existing file. That is how a folder is picked: the
        // folder part of the path is used below.
        using var dialog = new OpenFileDialog
        {
            Title = L("BrowseDlgDesc"),
            Filter = $"{L("BrowseFileSupported")} ({patterns})|{patterns}|{L("BrowseFileAll")} (*.*)|*.*",
            CheckFileExists = false,
            CheckPathExists = true,
            ValidateNames = false,
            FileName = L("BrowseFolderHint"),
        };
        // Surrounding spaces and quotes are stripped from the box text before it seeds the
        // starting directory.
        var current = _folderBox.Text.Trim().Trim('"');
        if (File.Exists(current))
            dialog.InitialDirectory = Path.GetDirectoryName(current);
        else if (Directory.Exists(current))
            dialog.InitialDirectory = current;
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var picked = dialog.FileName;
        // An existing file becomes the search target itself.
        if (File.Exists(picked))
        {
            _folderBox.Text = picked;
            StartFolderPreview();
            return;
        }
        // Otherwise the picked path is used if it is a directory, or else its parent. For example,
        // a folder plus the untouched hint name yields that folder.
        var folder = Directory.Exists(picked) ? picked : Path.GetDirectoryName(picked);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            _folderBox.Text = folder;
            StartFolderPreview();
        }
    }

    /// <summary>検索語欄のキー操作。履歴を移動するキーでは入力中の文字を控え、Enterで検索を始める。</summary>
    private void QueryBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // CaptureQueryText runs for the history-moving keys before the combo box acts on them.
        if (e.KeyCode is Keys.PageUp or Keys.PageDown or Keys.Up or Keys.Down)
            CaptureQueryText();
        if (e.KeyCode != Keys.Enter)
            return;
        // Enter is marked handled and suppressed so the combo box does not also process it.
        e.SuppressKeyPress = true;
        e.Handled = true;
        // An open dropdown is closed before searching.
        if (_queryBox.DroppedDown)
            _queryBox.DroppedDown = false;
        // Enter follows the same gate as the button: no search while one is running or while the
        // button is disabled.
        if (_isSearching || !_searchBtn.Enabled)
            return;
        SearchBtn_Click(_searchBtn, EventArgs.Empty);
    }

    /// <summary>
    /// The async search handler is run through AsyncHandler.Run with this form passed as its owner.
    /// </summary>
    private void SearchBtn_Click(object? sender, EventArgs e) => AsyncHandler.Run(SearchBtnClickAsync, this);
    #endregion
}
