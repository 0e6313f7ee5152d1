/*
 * Shows one PDF in a form: pages are rendered by a PdfPagesView, and a side pane holds the
 * document properties and the bookmark tree, with search matches highlighted in all three.
 * LoadRequest drives the flow. It builds the LineMatcher from the search options, opens the file
 * or reuses the one already open, fills the side panes, and then defers ShowPage until the form
 * has been laid out, so the requested page and target can be framed. The fields _doc, _docPath and
 * _matcher are shared by every method, and UpdatePageBox keeps the toolbar in step with the
 * current page. Closing the form disposes the document through CloseDocument.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Sylavo.Core;
using Sylavo.Core.Ocr;

namespace Sylavo.UI;

/// <summary>検索結果の PDF を開くビューワ（試験機能）。</summary>
public sealed class PdfViewerForm : Form
{
    /// <summary>論理 px（DPI に関係しない既定値）で表す定数。</summary>
    private const int SideLogicalWidth = 260;
    /// <summary>
    /// Like the side width, these are passed through UiLayout.Px before use, so they scale with the
    /// display DPI.
    /// </summary>
    private const int InitialLogicalWidth = 1100;
    private const int InitialLogicalHeight = 850;
    private const int MinLogicalWidth = 600;
    private const int MinLogicalHeight = 400;

    /// <summary>しおりを全部ツリー表示にする上限ノード数。</summary>
    private const int ExpandAllMaxNodes = 300;

    /// <summary>開く文書とフォーカス対象。</summary>
    public sealed record Request(string FilePath, int Page, Target FocusOn,
        string? LineText, SearchOptions? Options, int ImageNo = 0, OcrLine? ImageLine = null);

    /// <summary>フォーカスの意味。</summary>
    public enum Target { Page, Properties, Bookmark, Comment, CommentAuthor, Link, FormField, Image }

    /// <summary>
    /// The path label's text also serves as the file path for OpenWithAssociation, even when the
    /// file failed to open.
    /// </summary>
    private readonly Label _pathLabel;
    private readonly Label _statusLabel;
    private readonly Button _prevBtn;
    private readonly Button _nextBtn;
    private readonly Button _openBtn;
    private readonly TextBox _pageBox;
    private readonly Label _pageCountLabel;
    private readonly SplitContainer _split;
    private readonly TabControl _sideTabs;
    private readonly TabPage _propsTab;
    private readonly TabPage _bookmarksTab;
    private readonly RichTextBox _propsBox;
    private readonly TreeView _bookmarkTree;
    private readonly PdfPagesView _pages;

    /// <summary>
    /// _doc and _docPath are set together on a successful open and cleared together in
    /// CloseDocument; OpenDocument compares _docPath with the new path to skip reopening the same
    /// file.
    /// </summary>
    private PdfiumDocument? _doc;
    private string? _docPath;
    /// <summary>
    /// Null when the request has no query, which turns off highlighting in the properties, the
    /// bookmarks and the page view.
    /// </summary>
    private LineMatcher? _matcher;

    /// <summary>現在の表示言語の文言を返す。</summary>
    private static string L(string k) => LocaleManager.Get(k);

    public PdfViewerForm()
    {
        _pages = new PdfPagesView { Dock = DockStyle.Fill };
        // フォントを大きくする時も文字同士が被らないよう、ファイルパスやページ番号を置く
        // 帯はコントロールの高さに合わせる。

        // スタンドアロン Form は既定では親がなくて DPI を知らず、PerMonitorV2 の HighDpiMode の
        // 効きが不確実に見えるため DPI 変動時にフォントが伸びることがあった。Font を先に設定して
        // AutoScaleDimensions(96,96) を基準 DPI とすれば、コンストラクタ後から新 DPI へ AutoScale でき、
        // コード上の px 寸法（600×400 など）は 100% を基準に DPI で伸びる。
        Font = UiFont.Get(LocaleManager.UiFontFamily); // 基準 Font は 96 DPI で構築
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(UiLayout.Px(InitialLogicalWidth), UiLayout.Px(InitialLogicalHeight));
        MinimumSize = new Size(UiLayout.Px(MinLogicalWidth), UiLayout.Px(MinLogicalHeight));
        ShowInTaskbar = true;
        UiLayout.ApplyAppIcon(this);
        KeyPreview = true;
        // KeyPreview lets the form see Escape before the focused child control does, so Escape
        // closes the viewer from any control.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        _pathLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = UiLayout.ControlHeight,
            AutoSize = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(UiLayout.FormMargin, 0, UiLayout.FormMargin, 0)
        };
        // Hidden until OpenDocument fails; it then shows the reason in place of the document.
        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = UiLayout.ControlHeight,
            Visible = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(UiLayout.FormMargin, 0, UiLayout.FormMargin, 0)
        };

        _prevBtn = new Button { Height = UiLayout.ControlHeight, Text = L("PdfViewerPrev") };
        UiLayout.FitButton(_prevBtn, Font, UiLayout.Px(60), 24);
        // GoTo clamps the index, so Previous on the first page stays there; UpdatePageBox also
        // disables the button in that case.
        _prevBtn.Click += (_, _) => GoTo(_pages.CurrentPage - 1);
        _pageBox = new TextBox { Width = UiLayout.Px(56), TextAlign = HorizontalAlignment.Center };
        _pageBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // The user types a 1-based number. NumberStyles.None rejects signs, spaces and
            // separators, and GoTo clamps the result: "0" becomes index -1 and then page 1, and
            // "999" in a 10-page document goes to index 9. Unparsable text is reset to the current
            // page.
            if (int.TryParse(_pageBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int p))
                GoTo(p - 1);
            else
                UpdatePageBox();
            // Consumes the Enter key press so that it goes no further than this handler.
            e.SuppressKeyPress = true;
        };
        _pageCountLabel = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        _nextBtn = new Button { Height = UiLayout.ControlHeight, Text = L("PdfViewerNext") };
        UiLayout.FitButton(_nextBtn, Font, UiLayout.Px(60), 24);
        _nextBtn.Click += (_, _) => GoTo(_pages.CurrentPage + 1);
        _openBtn = new Button
        {
            Height = UiLayout.ControlHeight,
            Text = L("PdfViewerOpenAssoc"),
            Anchor = AnchorStyles.Right | AnchorStyles.Top
        };
        UiLayout.FitButton(_openBtn, Font, UiLayout.ButtonMinWidth, 24);
        _openBtn.Click += (_, _) => OpenWithAssociation();

        // ボタン・ラベル類は Location で配置しているため、帯のリサイズのたびに並べ直す。
        // 帯の高さはコントロールの高さに合わせて確保する。
        Panel bar = new()
        {
            Dock = DockStyle.Top,
            Height = UiLayout.ControlHeight + UiLayout.ControlGap * 2,
            Padding = new Padding(UiLayout.ControlGap)
        };
        // LayoutBar positions these controls by Location, so the Resize handler reruns it whenever
        // the bar's width changes.
        bar.Controls.AddRange([_prevBtn, _pageBox, _pageCountLabel, _nextBtn, _openBtn]);
        bar.Resize += (_, _) => LayoutBar(bar);

        // プロパティ本文は読み取り専用のリッチテキストに流す。
        _propsBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            DetectUrls = false,
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            HideSelection = true
        };
        // OwnerDrawText hands text drawing to BookmarkTree_DrawNode, which paints the matches and
        // leaves other rows to the default renderer.
        _bookmarkTree = new TreeView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            HideSelection = false,
            DrawMode = TreeViewDrawMode.OwnerDrawText,
            ShowLines = true,
            FullRowSelect = false
        };
        // しおりの行も一致箇所を強調して描く
        _bookmarkTree.DrawNode += BookmarkTree_DrawNode;
        _bookmarkTree.AfterSelect += (_, e) =>
        {
            // Action Unknown marks a programmatic selection, such as FillBookmarks selecting the
            // focus node, so that case does not move the page. The placeholder node's Tag of -1 is
            // also skipped.
            if (e.Action != TreeViewAction.Unknown && e.Node?.Tag is int p && p >= 0) GoTo(p);
        };
        // 選択済みのノードをもう一度クリックしても AfterSelect は発火しないため、
        // そのクリックでもページへ移動できるよう MouseClick にも対応する。
        _bookmarkTree.NodeMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // Acts only on a left click on the already selected node, and only inside its label
            // bounds, so clicks on the expand glyph or on blank row space do nothing.
            if (e.Node is not { } node || !ReferenceEquals(node, _bookmarkTree.SelectedNode)) return;
            if (node.Tag is not int p || p < 0 || !node.Bounds.Contains(e.Location)) return;
            GoTo(p);
        };
        _propsTab = new TabPage(L("PdfViewerTabProps"));
        _propsTab.Controls.Add(_propsBox);
        _bookmarksTab = new TabPage(L("PdfViewerTabBookmarks"));
        _bookmarksTab.Controls.Add(_bookmarkTree);
        _sideTabs = new TabControl { Dock = DockStyle.Fill };
        _sideTabs.TabPages.AddRange([_propsTab, _bookmarksTab]);

        // スクロール等で変わったページをツールバーへ反映する。
        _pages.CurrentPageChanged += (_, _) => UpdatePageBox();

        // With Panel1 fixed, resizing the form widens or narrows only the page view and leaves the
        // side pane's width unchanged.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1
        };
        _split.Panel1.Controls.Add(_sideTabs);
        _split.Panel2.Controls.Add(_pages);

        Controls.Add(_split);
        Controls.Add(_statusLabel);
        Controls.Add(bar);
        Controls.Add(_pathLabel);
        // Bringing the Fill control to the front makes it docked last, so it takes only the space
        // left by the top bars and the bottom status label.
        _split.BringToFront();

        ThemeManager.Apply(this);
        ColorTheme theme = ThemeManager.Current;
        _propsBox.BackColor = theme.Surface;
        _propsBox.ForeColor = theme.Text;
        _bookmarkTree.BackColor = theme.Surface;
        _bookmarkTree.ForeColor = theme.Text;
        // The view's background shows through as the gaps between pages and around them, so it
        // uses the border colour.
        _pages.BackColor = theme.Border; // ページ間と外周の余白
        _pages.PageBorderColor = theme.Border;

        // The side width is applied at Load, after construction, instead of in the constructor.
        Load += (_, _) => _split.SplitterDistance = UiLayout.Px(SideLogicalWidth);
        FormClosed += (_, _) => CloseDocument();
        // With no document yet, this leaves the page box empty and disables both navigation
        // buttons.
        UpdatePageBox();
    }

    /// <summary>帯のボタン・ラベル類を左から並べ直す。</summary>
    private void LayoutBar(Panel bar)
    {
        int gap = UiLayout.ControlGap;
        int x = bar.Padding.Left;
        int y = bar.Padding.Top;
        _prevBtn.Location = new Point(x, y);
        x = _prevBtn.Right + gap;
        // Centres controls that are shorter than the button row vertically. For example, with
        // ControlHeight 28 and a 23 px text box, the box sits 2 px below y.
        _pageBox.Location = new Point(x, y + (UiLayout.ControlHeight - _pageBox.Height) / 2);
        // Only half a gap follows here, so the total-pages label reads as part of the page box.
        x = _pageBox.Right + gap / 2;
        _pageCountLabel.Location = new Point(x, y + (UiLayout.ControlHeight - _pageCountLabel.Height) / 2);
        x = _pageCountLabel.Right + gap;
        _nextBtn.Location = new Point(x, y);
        // 開くボタンは帯の右端に寄せる
        _openBtn.Location = new Point(bar.ClientSize.Width - bar.Padding.Right - _openBtn.Width, y);
    }

    /// <summary>開くファイルとフォーカス要求を受け取る。</summary>
    public void LoadRequest(Request req)
    {
        // 検索条件からコアと同じマッチャを作る（本文・プロパティ・しおりの強調に使う）。
        _matcher = req.Options is { Query.Length: > 0 } o
            ? LineMatcher.Create(o.Query, o.ExactMatch, o.CaseSensitive,
                ignoreWidth: !o.DistinguishWidth, useRegex: o.UseRegex, unifyKana: o.UnifyKana)
            : null;

        // The path and title are set before opening, so they still show when the open fails.
        _pathLabel.Text = req.FilePath;
        Text = string.Format(L("PdfViewerTitle"), Path.GetFileName(req.FilePath));
        // On failure OpenDocument has already cleared the panes and shown the status, so there is
        // nothing left to do.
        if (!OpenDocument(req.FilePath)) return;
        _pages.SetDocument(_doc!, _matcher);
        FillProperties();
        // A title is passed only for a bookmark target; otherwise no node is preselected.
        FillBookmarks(req.FocusOn == Target.Bookmark ? req.LineText : null);
        _sideTabs.SelectedTab = req.FocusOn switch
        {
            Target.Properties => _propsTab,
            Target.Bookmark => _bookmarksTab,
            _ => _sideTabs.SelectedTab // それ以外は現在のタブのまま
        };
        UpdatePageBox();

        // レイアウト完了後へ送る。こうしないと初回表示でページが画面外に残っていた。
        // BeginInvoke は先にキューしたレイアウト処理より後に実行される。
        // ハンドル作成前は初回表示（Shown）で処理する。
        int index = req.Page - 1;
        if (IsHandleCreated)
        {
            BeginInvoke(() => ShowPage(index, req));
        }
        else
        {
            EventHandler? onShown = null;
            // The handler removes itself when it runs, so the deferred ShowPage runs just once for
            // this request.
            onShown = (_, _) => { Shown -= onShown; ShowPage(index, req); };
            Shown += onShown;
        }
    }

    /// <summary>対象ページへ移動し、確認対象を囲んで表示する。</summary>
    /// <remarks>
    /// 注釈本文・コメント著者はその注釈を、リンク・フォーム欄はその範囲を、OCR ヒットは画像と行を囲む。
    /// それ以外は最初のハイライトへスクロールする。
    /// </remarks>
    private void ShowPage(int index, Request req)
    {
        // The document may be null after a failed open, and an out-of-range page from the request
        // is dropped silently.
        if (_doc is null || index < 0 || index >= _doc.PageCount)
            return;
        // Area queries take the page size in view pixels, so the boxes they return line up with
        // the rendered page.
        Size size = _pages.PageSizePx(index);
        if (req.FocusOn is Target.Comment or Target.CommentAuthor)
        {
            _pages.FocusComment(index, req.LineText, req.FocusOn == Target.CommentAuthor);
        }
        else if (req.FocusOn == Target.Link)
        {
            _pages.FocusAreas(index, _doc.GetLinkAreas(index, size.Width, size.Height, req.LineText));
        }
        else if (req.FocusOn == Target.FormField)
        {
            _pages.FocusAreas(index, _doc.GetFormFieldAreas(index, size.Width, size.Height, req.LineText));
        }
        else if (req.FocusOn == Target.Image && FocusOcrHit(index, req, size))
        {
            // OCR ヒットは画像と該当 OCR 行を囲んだ。
        }
        else
        {
            // 通常表示は最初のハイライトへスクロールする。
            _pages.GoToPage(index, _pages.FirstHighlight(index));
        }
    }

    /// <summary>OCR ヒットを画像と OCR 行で囲む。両方に意味がなければ false。</summary>
    private bool FocusOcrHit(int index, Request req, Size size)
    {
        // ImageNo is 1-based with 0 meaning no image, so it is turned into a 0-based index here.
        PdfiumDocument.Box? image = req.ImageNo > 0 ? _doc!.GetImageArea(index, req.ImageNo - 1, size.Width, size.Height) : null;
        PdfiumDocument.Box? line = req.ImageLine is { } l
            ? _doc!.GetOcrLineArea(index, req.ImageNo - 1, l, size.Width, size.Height)
            : null;
        // Empty boxes count as absent. If the image box is found but the line box is empty, only
        // the image is framed; if both are empty, the caller falls back.
        if (image is { IsEmpty: true }) image = null;
        if (line is { IsEmpty: true }) line = null;
        if (image is null && line is null) return false;
        _pages.FocusImage(index, image, line);
        return true;
    }

    /// <summary>指定パスの PDF を開き直す（変更時だけ）。読めたら true。</summary>
    private bool OpenDocument(string path)
    {
        // The path comparison ignores case, so the same file requested with a different casing
        // reuses the open document and only hides any old status text.
        if (_doc is not null && string.Equals(_docPath, path, StringComparison.OrdinalIgnoreCase))
        {
            _statusLabel.Visible = false;
            return true;
        }
        // The previous document is closed before the open is tried, so a failed open leaves no
        // document behind.
        CloseDocument();
        string? problem = null;
        try
        {
            _doc = PdfiumDocument.Open(path);
            // _docPath is set only after Open succeeds, so a failure never pairs a path with a
            // stale document.
            _docPath = path;
        }
        catch (PdfiumDocument.OpenException ex)
        {
            // サイズ上限超過・パスワードは具体的な説明を出す。エラー種別とパスを記録する。
            problem = ex.Error switch
            {
                PdfiumDocument.OpenError.TooLarge => L("PdfViewerErrTooLarge"),
                PdfiumDocument.OpenError.Password => L("PdfViewerErrPassword"),
                _ => L("PdfViewerErrDamaged")
            };
            // Only these named exception kinds are caught here; any other exception leaves
            // OpenDocument uncaught.
            AppLog.Info("PdfViewerForm.OpenDocument", $"{ex.Error}: {path}");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // ネイティブライブラリが読めない場合は記録して案内を出す。
            problem = L("PdfViewerErrEngine");
            AppLog.Error("PdfViewerForm.OpenDocument: PDFium を読み込めない", ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 読めない・アクセスできないファイルは破損扱いで案内する。
            problem = L("PdfViewerErrDamaged");
            AppLog.Warn("PdfViewerForm.OpenDocument: " + path, ex);
        }
        if (problem is null)
        {
            _statusLabel.Visible = false;
            return true;
        }
        _statusLabel.Text = problem;
        _statusLabel.Visible = true;
        // Clears every pane so nothing from the previous document stays visible next to the error
        // message.
        _pages.SetDocument(null, null);
        _propsBox.Clear();
        _bookmarkTree.Nodes.Clear();
        UpdatePageBox();
        return false;
    }

    private void CloseDocument()
    {
        // The view is detached first so it no longer refers to the document that is about to be
        // disposed.
        _pages.SetDocument(null, null);
        _doc?.Dispose();
        _doc = null;
        _docPath = null;
    }

    /// <summary>ページへ移動する（番号は 0 始まり）。範囲外は最寄りへ丸める。</summary>
    private void GoTo(int index)
    {
        if (_doc is null || _doc.PageCount == 0) return;
        // Out-of-range indexes snap to the nearest end: -1 goes to page 0, and 12 in a 10-page
        // document goes to index 9.
        _pages.GoToPage(Math.Clamp(index, 0, _doc.PageCount - 1));
        UpdatePageBox();
    }

    private void UpdatePageBox()
    {
        int total = _doc?.PageCount ?? 0;
        // Turns the view's 0-based page into the 1-based number shown. A negative CurrentPage
        // counts as page 1. For example, 10 pages with CurrentPage 9 gives 10, which disables
        // Next.
        int cur = total == 0 ? 0 : Math.Max(0, _pages.CurrentPage) + 1;
        _pageBox.Text = total == 0 ? "" : cur.ToString(CultureInfo.InvariantCulture);
        _pageCountLabel.Text = string.Format(L("PdfViewerPageOf"), total);
        _prevBtn.Enabled = total > 0 && cur > 1;
        _nextBtn.Enabled = total > 0 && cur < total;
        _pageBox.Enabled = total > 0;
        // The count label sizes itself to its text, so the bar is laid out again to keep the Next
        // button from overlapping it.
        if (_pageCountLabel.Parent is Panel bar) LayoutBar(bar);
    }

    /// <summary>現在ページで関連付けアプリを開く。</summary>
    private void OpenWithAssociation()
    {
        if (string.IsNullOrEmpty(_pathLabel.Text) || !File.Exists(_pathLabel.Text)) return;
        // Sends a 1-based page number, or 0 when no document is open.
        int page = _doc is null ? 0 : Math.Max(0, _pages.CurrentPage) + 1;
        ExternalOpener.OpenPdfAt(_pathLabel.Text, page);
    }

    /// <summary>
    /// 文書のプロパティを太字の見出しと本文で表示し、本文の一致箇所を強調する。
    /// </summary>
    private void FillProperties()
    {
        _propsBox.Clear();
        IReadOnlyList<(string LabelKey, string Text)> sections = _doc!.GetProperties();
        if (sections.Count == 0)
        {
            _propsBox.Text = L("PdfViewerNoProps");
            return;
        }
        StringBuilder text = new();
        // 各本文の開始位置を覚えておき、一致箇所の強調に使う。
        List<(int TextStart, string Text)> hitTargets = new();
        foreach ((string key, string value) in sections)
        {
            // Each section becomes a heading line, then its value, with a blank line between
            // sections.
            if (text.Length > 0) text.Append('\n');
            text.Append(L(key)).Append('\n');
            // Records where the value starts in the final text. For example, a first heading of
            // five characters plus its newline puts the value at offset 6.
            hitTargets.Add((text.Length, value));
            text.Append(value).Append('\n');
        }
        _propsBox.Text = text.ToString();
        // Not disposed here: Mono's RichTextBox keeps this Font itself and measures with it later.
        Font sectionFont = new(_propsBox.Font, FontStyle.Bold);

        // 見出し行だけを太字にする
        ColorTheme theme = ThemeManager.Current;
        int from = 0;
        foreach ((string key, string _) in sections)
        {
            // Each search starts after the previous heading, so repeated heading text is matched
            // in section order; a heading that cannot be found is left unformatted.
            int hit = _propsBox.Text.IndexOf(L(key), from, StringComparison.Ordinal);
            if (hit < 0) continue;
            _propsBox.Select(hit, L(key).Length);
            _propsBox.SelectionFont = sectionFont;
            from = hit + L(key).Length;
        }

        if (_matcher is not null)
        {
            foreach ((int textStart, string value) in hitTargets)
            {
                foreach ((int hit, int len) in PdfTextHighlight.Find(value, _matcher))
                {
                    // Match offsets are relative to the value, so the recorded start offset is
                    // added to place them in the box.
                    _propsBox.Select(textStart + hit, len);
                    _propsBox.SelectionBackColor = theme.Accent;
                    _propsBox.SelectionColor = theme.AccentText;
                }
            }
        }
        // Collapsing the selection to the start leaves the caret at the top with nothing selected.
        _propsBox.Select(0, 0);
    }

    /// <summary>
    /// しおり（ブックマーク）を木で表示し、要求された見出しがあれば選択する
    /// （しおりが無ければ案内を出す）。
    /// </summary>
    private void FillBookmarks(string? focusTitle)
    {
        // BeginUpdate defers repainting while the tree is rebuilt; the finally block makes sure
        // EndUpdate runs even if reading the bookmarks throws.
        _bookmarkTree.BeginUpdate();
        try
        {
            _bookmarkTree.Nodes.Clear();
            IReadOnlyList<PdfiumDocument.Bookmark> items = _doc!.GetBookmarks();
            int total = 0;
            TreeNode? focus = null;
            List<TreeNode> matched = [];
            // Walks the tree depth first, mirroring the bookmark hierarchy. It counts every node,
            // collects the nodes whose titles match the query, and keeps the first node whose
            // title equals focusTitle exactly.
            void AddLevel(TreeNodeCollection into, IReadOnlyList<PdfiumDocument.Bookmark> level)
            {
                foreach (PdfiumDocument.Bookmark bookmark in level)
                {
                    TreeNode node = new(bookmark.Title) { Tag = bookmark.PageIndex };
                    into.Add(node);
                    total++;
                    if (_matcher is not null && PdfTextHighlight.Find(bookmark.Title, _matcher).Count > 0)
                        matched.Add(node);
                    if (focus is null && focusTitle is not null && bookmark.Title == focusTitle)
                        focus = node;
                    AddLevel(node.Nodes, bookmark.Children);
                }
            }
            AddLevel(_bookmarkTree.Nodes, items);
            if (total == 0)
            {
                // The placeholder's Tag is -1, which both click handlers treat as having no page.
                _bookmarkTree.Nodes.Add(new TreeNode(L("PdfViewerNoBookmarks")) { Tag = -1 });
            }
            else
            {
                // 上限以下なら ExpandAll で全部開く。超える時は一致のあるノードだけ見せる。
                if (total <= PdfViewerForm.ExpandAllMaxNodes) _bookmarkTree.ExpandAll();
                else
                {
                    foreach (TreeNode node in matched) node.EnsureVisible();
                }
                if (focus is not null)
                {
                    // This programmatic selection raises AfterSelect with Action Unknown, so it
                    // highlights the node without moving the page.
                    _bookmarkTree.SelectedNode = focus;
                    focus.EnsureVisible(); // 要求された見出しを見せる
                }
                else if (_bookmarkTree.Nodes.Count > 0)
                {
                    // 対象が無ければ先頭を見せる
                    _bookmarkTree.Nodes[0].EnsureVisible();
                }
            }
        }
        finally
        {
            _bookmarkTree.EndUpdate();
        }
    }

    /// <summary>
    /// しおりの行の一致箇所を強調色で描く。一致が無い行は既定の描画に任せる。
    /// </summary>
    private void BookmarkTree_DrawNode(object? sender, DrawTreeNodeEventArgs e)
    {
        // Rows without a node or without visible bounds are left to the default drawing.
        if (e.Node is null || e.Bounds.IsEmpty)
        {
            e.DrawDefault = true;
            return;
        }
        List<(int Start, int Length)> hits = _matcher is null
            ? []
            : PdfTextHighlight.Find(e.Node.Text, _matcher);
        if (hits.Count == 0)
        {
            e.DrawDefault = true;
            return;
        }

        ColorTheme theme = ThemeManager.Current;
        bool selected = e.State.HasFlag(TreeNodeStates.Selected);
        Font font = e.Node.NodeFont ?? _bookmarkTree.Font;
        // Selected rows use the system highlight colours so that they match rows drawn by the
        // default renderer.
        Color back = selected ? SystemColors.Highlight : _bookmarkTree.BackColor;
        Color fore = selected ? SystemColors.HighlightText : _bookmarkTree.ForeColor;
        using (SolidBrush bg = new(back)) e.Graphics.FillRectangle(bg, e.Bounds);

        string text = e.Node.Text;
        // Each segment is measured with NoPadding so the widths add up exactly, and x moves along
        // the row one segment at a time.
        int x = e.Bounds.X + 1;
        int pos = 0;
        void Part(int end, bool hit)
        {
            if (end <= pos) return;
            string part = text[pos..end];
            int width = TextRenderer.MeasureText(e.Graphics, part, font,
                new Size(int.MaxValue, e.Bounds.Height),
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter).Width;
            Rectangle partBounds = new(x, e.Bounds.Y, width, e.Bounds.Height);
            if (hit)
                using (SolidBrush hb = new(theme.Accent)) e.Graphics.FillRectangle(hb, partBounds);
            TextRenderer.DrawText(e.Graphics, part, font, partBounds, hit ? theme.AccentText : fore,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            x += width;
            pos = end;
        }
        // Hits are drawn in start order. For "Chapter 2 Chapter" with hits (0,7) and (10,7), the
        // first "Chapter" is drawn highlighted, " 2 " plain, and the second "Chapter" highlighted.
        // A hit that starts before pos is skipped.
        foreach ((int start, int len) in hits.OrderBy(sp => sp.Start))
        {
            if (start < pos) continue; // 重なった範囲は飛ばす
            Part(start, false);
            // The end is clamped to the text length so an overlong hit cannot slice past the end
            // of the string.
            Part(Math.Min(text.Length, start + len), true);
        }
        Part(text.Length, false);
    }
}
