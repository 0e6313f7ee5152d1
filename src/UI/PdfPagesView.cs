/*
 * Shows a PDF document as a vertical column of pages that scroll together, drawn at the screen's
 * DPI. Only pages that overlap the visible area are drawn, each from a bitmap rendered at its
 * exact display size and kept in a small least-recently-used cache. Highlights, marks and frames
 * are stored in page coordinates, meaning pixels from the page's top-left at display size, and are
 * drawn over the bitmaps. Hovering shows a popup for a PDF comment, or a tooltip for a link.
 * SetDocument resets all per-document state and lays out _pageRects, which every paint, hit test
 * and Focus method indexes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// PDFを1ページ1Bitmapで縦にスクロール表示するビュー。描画は表示矩形内のページだけ。
/// </summary>
internal sealed class PdfPagesView : ScrollableControl
{
    /// <summary>
    /// Every size in the view is scaled from this value rather than from the base property it
    /// hides.
    /// </summary>
    private new int DeviceDpi => DpiCompat.DeviceDpi(this);
    private new int LogicalToDeviceUnits(int value) => DpiCompat.LogicalToDeviceUnits(this, value);

    /// <summary>
    /// This is in logical units and is converted with LogicalToDeviceUnits at each use, so the
    /// spacing follows the DPI.
    /// </summary>
    const int PageGapLogical = 12;

    /// <summary>1ページのビットマップの画素数の上限（超えたら倍率を下げる）。</summary>
    const long MaxPagePixels = 24_000_000;

    /// <summary>
    /// This is the most page bitmaps kept at once; beyond this, the least recently used bitmap is
    /// disposed.
    /// </summary>
    const int RenderCacheSize = 8;

    /// <summary>
    /// PDF page sizes are in points, so the scale is DeviceDpi / 72; for example, 96 dpi gives
    /// about 1.333 px per point.
    /// </summary>
    const double PointsPerInch = 72.0;

    PdfiumDocument? _doc;
    LineMatcher? _matcher;
    /// <summary>
    /// This is the tooltip text now showing, or null; it is compared on each mouse move so the
    /// tooltip is only re-shown when the text changes.
    /// </summary>
    string? _tipText;

    // ホバーしたPDF内のコメントを、返信とあわせて見せるポップアップ。
    PdfCommentPopup? _popup;

    (int Page, int Index)? _popupKey;

    // 固定したポップアップ。マウスが離れても閉じない。
    bool _popupPinned;

    // （ページ番号, 枠で囲む範囲。ページ座標）
    (int Page, Rectangle Box)? _frame;

    // （ページ番号, 塗って示す範囲。ページ座標）
    (int Page, List<Rectangle> Boxes)? _marks;

    // （ページ番号, 行の枠。ページ座標）
    (int Page, Rectangle Box)? _lineFrame;

    static string L(string k) => LocaleManager.Get(k);

    /// <summary>
    /// Raised only when the page computed by UpdateCurrentPage differs from the previous one.
    /// </summary>
    public event EventHandler? CurrentPageChanged;

    public int CurrentPage => _currentPage;
    public int PageCount => _doc?.PageCount ?? 0;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color HighlightColor { get; set; } = Color.FromArgb(110, 255, 210, 0);
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PageBorderColor { get; set; } = Color.Gray;

    /// <summary>枠（_frame）の色。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color FrameColor { get; set; } = Color.OrangeRed;

    /// <summary>行の枠（_lineFrame）の色。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color LineFrameColor { get; set; } = Color.FromArgb(255, 214, 160, 0);

    /// <summary>
    /// There is one rectangle per page in scroll coordinates, sorted by Y; LayoutPages sets Y and
    /// size, and CenterPages sets X.
    /// </summary>
    Rectangle[] _pageRects = Array.Empty<Rectangle>();
    /// <summary>
    /// _cache and _cacheOrder together form the LRU cache: the front of the list is the most
    /// recently used page, and both must always hold the same indices.
    /// </summary>
    readonly Dictionary<int, Bitmap> _cache = new();
    readonly LinkedList<int> _cacheOrder = new();
    /// <summary>
    /// Per-page highlight rectangles are cached here and cleared only when a document is set.
    /// </summary>
    readonly Dictionary<int, List<Rectangle>> _highlights = new();
    readonly ToolTip _tip = new() { ShowAlways = true, InitialDelay = 300 };
    // ページごとのコメント（ページ座標）。文書を開いている間は捨てない。
    readonly Dictionary<int, IReadOnlyList<PdfiumDocument.Comment>> _comments = new();

    int _currentPage = -1;

    /// <summary>
    /// With double buffering and UserPaint, OnPaint draws everything; Selectable and TabStop let
    /// the view take keyboard focus; AutoScroll provides scrollbars sized from AutoScrollMinSize.
    /// </summary>
    public PdfPagesView()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.Selectable
               | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw, true);
        AutoScroll = true;
        TabStop = true;
    }

    protected override void Dispose(bool disposing)
    {
        // The cached page bitmaps are released here as well as the tooltip and popup.
        if (disposing) { ClearCache(); _tip.Dispose(); _popup?.Dispose(); }
        base.Dispose(disposing);
    }

    public void SetDocument(PdfiumDocument? doc, LineMatcher? matcher)
    {
        // Caches and overlays built from the old document are dropped before the swap, because
        // page indices and sizes refer to that document.
        ClearCache();
        _highlights.Clear();
        _comments.Clear();
        _frame = null;
        _marks = null;
        _lineFrame = null;
        HidePopup();
        _doc = doc;
        _matcher = matcher;
        // Resetting to -1 makes UpdateCurrentPage raise CurrentPageChanged for the new document
        // whenever it has pages.
        _currentPage = -1;
        LayoutPages();
        AutoScrollPosition = new Point(0, 0);
        Invalidate();
        UpdateCurrentPage();
    }

    void ClearCache()
    {
        foreach (var b in _cache.Values) b.Dispose();
        _cache.Clear();
        _cacheOrder.Clear();
    }

    /// <summary>表示倍率。用紙の物理的な大きさと画面のdpiが合うように
    /// 拡大し、用紙が24 MPxを超えて出すぎないよう押し戻す。</summary>
    double ScaleFor(int index)
    {
        // Example: an A4 page of 595x842 pt at 96 dpi is about 793x1123 px, roughly 0.9 MPx, which
        // is under the cap.
        double scale = DeviceDpi / PointsPerInch;
        var (w, h) = _doc!.PageSize(index);
        double px = w * scale * h * scale;
        // Multiplying by sqrt(cap / px) brings the area back to the cap; for example, 96 MPx gives
        // a factor of 0.5 on each side.
        if (px > MaxPagePixels) scale *= Math.Sqrt(MaxPagePixels / px);
        return scale;
    }

    void LayoutPages()
    {
        // With no document, the layout empties and the scrollable area shrinks to nothing.
        if (_doc == null) { _pageRects = Array.Empty<Rectangle>(); AutoScrollMinSize = Size.Empty; return; }
        int gap = LogicalToDeviceUnits(PageGapLogical);
        int count = _doc.PageCount;
        _pageRects = new Rectangle[count];
        // Example with a gap of 12 and two pages 100 px tall: the pages sit at y=12 and y=124, and
        // y ends at 236, which includes the bottom gap.
        int y = gap, maxW = 0;
        for (int i = 0; i < count; i++)
        {
            var (w, h) = _doc.PageSize(i);
            double scale = ScaleFor(i);
            // At least 1 px, so a degenerate page still gets a valid bitmap size.
            int pw = Math.Max(1, (int)Math.Round(w * scale));
            int ph = Math.Max(1, (int)Math.Round(h * scale));
            _pageRects[i] = new Rectangle(gap, y, pw, ph);
            y += ph + gap;
            maxW = Math.Max(maxW, pw);
        }
        // The content is as wide as the widest page plus a gap on each side; X positions are set
        // separately by CenterPages.
        AutoScrollMinSize = new Size(maxW + gap * 2, y);
        CenterPages();
    }

    /// <summary>横幅が余ったらページを左右中央に置く。</summary>
    void CenterPages()
    {
        if (_pageRects.Length == 0) return;
        int gap = LogicalToDeviceUnits(PageGapLogical);
        for (int i = 0; i < _pageRects.Length; i++)
        {
            var r = _pageRects[i];
            // Example: with a client width of 1000 and a page of 800, x is 100; a page wider than
            // the client stays at x = gap.
            int x = Math.Max(gap, (ClientSize.Width - r.Width) / 2);
            _pageRects[i] = new Rectangle(x, r.Y, r.Width, r.Height);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Only X depends on the client width, so page heights and bitmaps stay valid on resize.
        CenterPages();
        Invalidate();
        UpdateCurrentPage();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        // The popup is placed in screen coordinates when shown, so it would be left behind by
        // scrolling.
        HidePopup();
        Invalidate();
        UpdateCurrentPage();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        HidePopup();
        Invalidate();
        UpdateCurrentPage();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // A click closes only a pinned popup and its frame; an unpinned popup is handled by
        // hovering.
        if (_popupPinned) { HidePopup(); _frame = null; Invalidate(); }
    }

    /// <summary>
    /// Returning true for these keys sends them to OnKeyDown instead of letting them move focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Up or Keys.Down or Keys.Left or Keys.Right
                              or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown
        || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // AutoScrollPosition is the negated scroll offset, so it is negated here to work in
        // positive offsets, which SetScroll expects.
        var pos = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y);
        int step = LogicalToDeviceUnits(40);
        switch (e.KeyCode)
        {
            case Keys.Up: pos.Y -= step; break;
            case Keys.Down: pos.Y += step; break;
            case Keys.Left: pos.X -= step; break;
            case Keys.Right: pos.X += step; break;
            case Keys.PageUp: pos.Y -= ClientSize.Height; break;
            case Keys.PageDown: pos.Y += ClientSize.Height; break;
            case Keys.Home when e.Control: pos.Y = 0; break;
            // This is a value far past the content end, used to go to the bottom.
            case Keys.End when e.Control: pos.Y = int.MaxValue / 2; break;
            // Other keys leave the event unhandled and do not scroll.
            default: return;
        }
        HidePopup();
        SetScroll(pos);
        e.Handled = true;
    }

    void SetScroll(Point pos)
    {
        // Negative offsets are clamped to 0 before assigning.
        AutoScrollPosition = new Point(Math.Max(0, pos.X), Math.Max(0, pos.Y));
        Invalidate();
        UpdateCurrentPage();
    }

    /// <summary>ページへ移動する。focus指定時は、そのページ内の領域（ページ座標）が
    /// 見えるように少し上寄りに合わせる。</summary>
    public void GoToPage(int index, Rectangle? focus = null)
    {
        // Out-of-range indices, including any index when there is no document, are ignored.
        if (index < 0 || index >= _pageRects.Length) return;
        var r = _pageRects[index];
        // Without a focus area, the page top is shown with one gap above it.
        int top = r.Y - LogicalToDeviceUnits(PageGapLogical);
        int x = -AutoScrollPosition.X;
        if (focus is { } f)
        {
            // The focus area's top is placed one third of the way down; for example, page Y 2000,
            // f.Y 300 and a client height of 900 give top = 2000.
            top = r.Y + f.Y - ClientSize.Height / 3;
            // 横にはみ出る時だけ横へも寄せる（縦長表示で横スクロールを強制しない）
            if (f.Right + r.X > x + ClientSize.Width || f.X + r.X < x)
                x = r.X + f.X - ClientSize.Width / 3;
        }
        SetScroll(new Point(x, top));
    }

    /// <summary>index 番目のページにある最初のハイライト矩形（ページ座標）。</summary>
    public Rectangle? FirstHighlight(int index)
    {
        var hs = HighlightsOf(index);
        return hs.Count > 0 ? hs[0] : null;
    }

    void UpdateCurrentPage()
    {
        if (_pageRects.Length == 0) return;
        // The current page is the last one whose top is at or above a line one third down the
        // view; for example, with pages at Y 12 and 1147, a scroll of 900 and a height of 900, the
        // mark is 1200, so the page is 1.
        int mark = -AutoScrollPosition.Y + ClientSize.Height / 3;
        int current = 0;
        for (int i = 0; i < _pageRects.Length; i++)
        {
            if (_pageRects[i].Y > mark) break;
            current = i;
        }
        if (current != _currentPage)
        {
            _currentPage = current;
            CurrentPageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_doc == null) return;

        // 表示中の範囲（スクロール座標）
        var scroll = AutoScrollPosition;
        // This is the visible area in scroll coordinates, the same space as _pageRects.
        var visible = new Rectangle(-scroll.X, -scroll.Y, ClientSize.Width, ClientSize.Height);

        using var pen = new Pen(PageBorderColor);
        using var marker = new SolidBrush(HighlightColor);
        for (int i = 0; i < _pageRects.Length; i++)
        {
            var pr = _pageRects[i]; // スクロール座標上の位置
            if (pr.Bottom < visible.Top) continue; // visibleのtopより上
            // _pageRects is sorted by Y, so the first page below the view ends the loop.
            if (pr.Top > visible.Bottom) break; // 下にいるので、ここからレンダリングできるページは無い
            var screen = new Rectangle(pr.X + scroll.X, pr.Y + scroll.Y, pr.Width, pr.Height);

            // The bitmap is rendered at exactly pr.Size, so DrawImageUnscaled maps it 1:1; if
            // rendering fails, the page is filled white instead.
            var bmp = PageBitmap(i, pr.Size);
            if (bmp != null) g.DrawImageUnscaled(bmp, screen.Location);
            else g.FillRectangle(Brushes.White, screen);

            // Overlays are in page coordinates and are shifted by the page's screen position; they
            // are drawn after the bitmap so they cover it.
            foreach (var hl in HighlightsOf(i))
                g.FillRectangle(marker, screen.X + hl.X, screen.Y + hl.Y, hl.Width, hl.Height);

            if (_marks is { } m && m.Page == i)
                foreach (var box in m.Boxes)
                    g.FillRectangle(marker, screen.X + box.X, screen.Y + box.Y, box.Width, box.Height);
            // The border is drawn one pixel outside the page area.
            g.DrawRectangle(pen, screen.X - 1, screen.Y - 1, screen.Width + 1, screen.Height + 1);

            // 枠（_frame）と行の枠（_lineFrame）。どちらもページ座標。
            if (_frame is { } fr && fr.Page == i)
                using (var p = new Pen(FrameColor, LogicalToDeviceUnits(2)))
                {
                    var box = fr.Box;
                    box.Offset(screen.Location);
                    // Inflating puts the outline outside the framed area rather than over its
                    // edge.
                    box.Inflate(LogicalToDeviceUnits(3), LogicalToDeviceUnits(3));
                    g.DrawRectangle(p, box);
                }
            if (_lineFrame is { } lf && lf.Page == i)
            {
                var box = lf.Box;
                box.Offset(screen.Location);
                // The line is first filled with the highlight brush, then outlined slightly
                // outside the fill.
                g.FillRectangle(marker, box);
                using var p = new Pen(LineFrameColor, LogicalToDeviceUnits(2));
                box.Inflate(LogicalToDeviceUnits(2), LogicalToDeviceUnits(2));
                g.DrawRectangle(p, box);
            }
        }
    }

    /// <summary>
    /// ページを表示サイズのまま描いたビットマップ。最近使ったページぶんを持っておく。
    /// </summary>
    Bitmap? PageBitmap(int index, Size size)
    {
        // A cache hit moves the page to the front of the order list, making it the most recently
        // used.
        if (_cache.TryGetValue(index, out var cached))
        {
            _cacheOrder.Remove(index);
            _cacheOrder.AddFirst(index);
            return cached;
        }
        Bitmap? bmp = null;
        try
        {
            // Locking the 32bpp ARGB buffer lets Render write pixels directly with the bitmap's
            // stride; UnlockBits runs in finally even if Render throws.
            bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(Point.Empty, size),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try { _doc!.Render(index, size.Width, size.Height, data.Scan0, data.Stride); }
            finally { bmp.UnlockBits(data); }
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException)
        {
            // 描けないページは白紙で出す
            AppLog.Warn($"PdfPagesView.PageBitmap: page {index + 1}", ex);
            // A failed page is not cached, so it is tried again on the next paint.
            bmp?.Dispose();
            return null;
        }
        // The new bitmap goes to the front, then the oldest entries are evicted and disposed until
        // at most RenderCacheSize remain.
        _cache[index] = bmp;
        _cacheOrder.AddFirst(index);
        while (_cacheOrder.Count > RenderCacheSize)
        {
            int last = _cacheOrder.Last!.Value;
            _cacheOrder.RemoveLast();
            if (_cache.Remove(last, out var b)) b.Dispose();
        }
        return bmp;
    }

    /// <summary>index番目のページの行画像をハイライトする矩形（ページ座標）。</summary>
    List<Rectangle> HighlightsOf(int index)
    {
        // Without a matcher or document, a fresh empty list is returned and nothing is cached.
        if (_matcher == null || _doc == null) return new List<Rectangle>();
        if (_highlights.TryGetValue(index, out var cached)) return cached;
        var rects = new List<Rectangle>();
        var r = _pageRects[index];
        // Text boxes are requested at the page's display size, so the resulting rectangles are in
        // page pixels.
        var page = _doc.GetPageText(index, r.Width, r.Height);
        // Each match is a run of characters given as start and count, and is turned into one
        // rectangle per text line.
        foreach (var (start, count) in PdfTextHighlight.Find(page.Text, _matcher))
        {
            Rectangle? cur = null;
            // The loop stops at Boxes.Count so a match running past the box list cannot index out
            // of range.
            for (int j = start; j < start + count && j < page.Boxes.Count; j++)
            {
                var bx = page.Boxes[j];
                // Empty boxes are skipped without ending the current run.
                if (bx.IsEmpty) continue;
                // Left and top are truncated and right and bottom rounded up, so the rectangle
                // fully covers the glyph box.
                var rc = Rectangle.FromLTRB((int)bx.X, (int)bx.Y,
                    (int)Math.Ceiling(bx.X + bx.Width), (int)Math.Ceiling(bx.Y + bx.Height));
                // A box whose top is within half the current height is treated as the same line;
                // for example, with c at Y 100 and height 20, a box at Y 108 merges and one at Y
                // 125 starts a new rectangle.
                if (cur is { } c && Math.Abs(c.Y - rc.Y) <= c.Height / 2)
                    cur = Rectangle.Union(c, rc);
                else
                {
                    if (cur is { } done) rects.Add(done);
                    cur = rc;
                }
            }
            // The last open rectangle of the match is added here.
            if (cur is { } last) rects.Add(last);
        }
        _highlights[index] = rects;
        return rects;
    }

    // ---- ホバー（コメント・リンク先）----

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        string? tip = null;
        if (_doc != null)
        {
            // PDF内のコメントの上ではポップアップを出す
            if (CommentAt(e.Location) is (var cp, var c))
            {
                // Over a comment, any link tooltip is hidden and no link lookup is done.
                if (_tipText != null) { _tipText = null; _tip.Hide(this); }
                // The popup is re-shown only when the hovered comment changes, not on every move.
                if (_popupKey != (cp, c.Index))
                    ShowPopup(cp, c, pinned: false);
                return;
            }
        }
        // マウスがコメントから離れるとポップアップを閉じる。固定中は閉じない。
        if (_popupKey != null && !_popupPinned) HidePopup();
        if (_doc != null)
        {
            // The client point is converted to scroll coordinates to compare with _pageRects.
            var p = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
            for (int i = 0; i < _pageRects.Length; i++)
            {
                var r = _pageRects[i];
                // Because pages are sorted, a point above this page's top lies in a gap, so the
                // search ends.
                if (p.Y < r.Top) break;
                if (r.Contains(p))
                {
                    // The link is looked up at the page's display size with a page-local point.
                    var target = _doc.LinkAt(i, r.Width, r.Height, p.X - r.X, p.Y - r.Y);
                    if (target == null) break; // ページ内だがリンクではない
                    // Internal links show a 1-based page number.
                    tip = target.Uri ?? string.Format(L("PdfViewerLinkToPage"), target.PageIndex + 1);
                    break;
                }
            }
        }
        if (tip == _tipText) return;
        _tipText = tip;
        if (tip == null) { _tip.Hide(this); return; }
        // The tooltip is offset below and to the right of the pointer.
        _tip.Show(tip, this, e.X + LogicalToDeviceUnits(PageGapLogical), e.Y + LogicalToDeviceUnits(16));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _tipText = null;
        _tip.Hide(this);
        // A pinned popup stays open when the mouse leaves the view.
        if (!_popupPinned) HidePopup();
    }

    /// <summary>
    /// This uses the same rounding as HighlightsOf: truncate left and top, round up right and
    /// bottom.
    /// </summary>
    static Rectangle ToRect(PdfiumDocument.Box b) => Rectangle.FromLTRB(
        (int)b.X, (int)b.Y, (int)Math.Ceiling(b.X + b.Width), (int)Math.Ceiling(b.Y + b.Height));

    /// <summary>
    /// 指定範囲が見える位置へ出して、そこに印を付ける。
    /// </summary>
    public void FocusAreas(int index, IReadOnlyList<PdfiumDocument.Box> areas)
    {
        if (index < 0 || index >= _pageRects.Length) return;
        // Empty areas are dropped; if none remain, _marks is cleared and GoToPage shows the page
        // top.
        var boxes = areas.Where(a => !a.IsEmpty).Select(ToRect).ToList();
        _marks = boxes.Count > 0 ? (index, boxes) : null;
        GoToPage(index, boxes.Count > 0 ? boxes[0] : null);
        Invalidate();
    }

    /// <summary>
    /// 画像の範囲を枠で囲み、行を塗って枠を付け、見える位置までスクロールする。
    /// </summary>
    public void FocusImage(int index, PdfiumDocument.Box? image, PdfiumDocument.Box? line)
    {
        if (index < 0 || index >= _pageRects.Length) return;
        // If both boxes are missing or empty, nothing changes.
        if (image is not { IsEmpty: false } && line is not { IsEmpty: false }) return;
        Rectangle? ir = image is { IsEmpty: false } i ? ToRect(i) : null;
        Rectangle? lr = line is { IsEmpty: false } l ? ToRect(l) : null;
        _frame = ir is { } a ? (index, a) : null;
        _lineFrame = lr is { } b ? (index, b) : null;
        // Marks are cleared so that only this image's frame and line stay highlighted.
        _marks = null;

        // 画像の枠が余白ごと画面に入るならその枠を、入らなければ行を見せる。
        int margin = LogicalToDeviceUnits(PageGapLogical) * 2;
        // The image is used if it fits with margin on every side; otherwise the line, or the image
        // when there is no line, which the guard above guarantees is present.
        var target = ir is { } fit && Fits(fit, margin)
            ? fit
            : lr ?? ir!.Value;

        HidePopup();
        SetScroll(ScrollToShow(index, target, margin));
        Invalidate();
    }

    bool Fits(Rectangle r, int margin) => r.Height + margin * 2 <= ClientSize.Height
        && r.Width + margin * 2 <= ClientSize.Width;

    Point ScrollToShow(int index, Rectangle rect, int margin)
    {
        var page = _pageRects[index];
        int vh = ClientSize.Height, vw = ClientSize.Width;
        // 入る大きさなら上下中央寄り（上から1/3まで）に置く。入らない時は上端に余白だけ空ける。
        int gapTop = rect.Height + margin * 2 <= vh
            ? Math.Min((vh - rect.Height) / 2, vh / 3)
            : margin;
        int top = page.Y + rect.Y - gapTop;
        int left = -AutoScrollPosition.X;
        int rl = page.X + rect.X, rr = page.X + rect.Right;
        // Horizontal scroll changes only when the rectangle leaves the visible width; it is then
        // centered if it fits, or else its left edge is placed at margin.
        if (rl < left || rr > left + vw)
            left = rect.Width + margin * 2 <= vw
                ? rl - (vw - rect.Width) / 2
                : rl - margin;
        // The result is a positive scroll offset; SetScroll clamps negative values.
        return new Point(left, top);
    }

    /// <summary>ページの表示サイズ（画面の画素数）。</summary>
    public Size PageSizePx(int index) => index >= 0 && index < _pageRects.Length
        ? _pageRects[index].Size : Size.Empty;

    // ---- ポップアップ ----

    /// <summary>ページ内のコメントをページ座標で引き出す。</summary>
    IReadOnlyList<PdfiumDocument.Comment> CommentsOf(int index)
    {
        if (_doc == null) return Array.Empty<PdfiumDocument.Comment>();
        // Comments are fetched once per page at display size and kept until the next SetDocument.
        if (_comments.TryGetValue(index, out var cached)) return cached;
        var r = _pageRects[index];
        var all = _doc.GetComments(index, r.Width, r.Height);
        _comments[index] = all;
        return all;
    }

    /// <summary>
    /// 画面上の点にあるPDF内のコメントを、ページ番号と合わせて返す。
    /// 重なっていれば返信でないものを優先する。
    /// </summary>
    (int Page, PdfiumDocument.Comment Comment)? CommentAt(Point client)
    {
        // The client point is converted to scroll coordinates to compare with _pageRects.
        var p = new Point(client.X - AutoScrollPosition.X, client.Y - AutoScrollPosition.Y);
        for (int i = 0; i < _pageRects.Length; i++)
        {
            var r = _pageRects[i];
            if (p.Y < r.Top) break;
            if (r.Contains(p))
            {
                var pt = new PointF(p.X - r.X, p.Y - r.Y);
                PdfiumDocument.Comment? found = null;
                foreach (var c in CommentsOf(i))
                {
                    // Hidden comments and comments whose area does not contain the page-local
                    // point are skipped.
                    if (!c.Visible || !new RectangleF(c.Area.X, c.Area.Y, c.Area.Width, c.Area.Height).Contains(pt)) continue;
                    // 返信でないコメントを優先する
                    if (found == null || found.ParentIndex >= 0 && c.ParentIndex < 0)
                        found = c;
                }
                // Only the page containing the point is searched; if no comment is there, the
                // result is null.
                return found == null ? null : (i, found);
            }
        }
        return null;
    }

    void ShowPopup(int page, PdfiumDocument.Comment c, bool pinned)
    {
        var thread = PdfiumDocument.Thread(CommentsOf(page), c);
        // The popup is anchored to the thread's first visible comment, falling back to c.
        var top = thread.Select(t => t.Comment).FirstOrDefault(x => x.Visible) ?? c;
        // The popup is created on first use and reused afterward.
        _popup ??= new PdfCommentPopup();
        _popup.SetThread(thread, _matcher);

        // スレッドの中で見えている最初のコメントの位置の近くに出す
        var r = _pageRects[page];
        // The comment's page area is moved into client coordinates with the page offset and the
        // current scroll, with a minimum size of 1x1.
        var target = new Rectangle(
            (int)top.Area.X + r.X + AutoScrollPosition.X, (int)top.Area.Y + r.Y + AutoScrollPosition.Y,
            Math.Max(1, (int)top.Area.Width), Math.Max(1, (int)top.Area.Height));
        var form = FindForm();
        // Without a form, nothing is shown and _popupKey stays unset, so the next mouse move tries
        // again.
        if (form == null) return;
        _popup.ShowNear(form, RectangleToScreen(target));
        // The key records c itself, so hovering c again is recognized as the same popup.
        _popupKey = (page, c.Index);
        _popupPinned = pinned;
    }

    void HidePopup()
    {
        // Hiding also clears the key and the pinned state, so the next hover can show a popup
        // again.
        if (_popup is { Visible: true }) _popup.Hide();
        _popupKey = null;
        _popupPinned = false;
    }

    /// <summary>
    /// 本文（byAuthor なら筆者名）で選んだPDF内のコメントへ移り、枠と印を付けて
    /// ポップアップを固定で出す。見つからなければページへ移るだけ。
    /// </summary>
    public void FocusComment(int index, string text, bool byAuthor)
    {
        if (_doc == null || index < 0 || index >= _pageRects.Length) return;
        var all = CommentsOf(index);
        var key = text.Trim();
        // Matching by author compares trimmed names exactly; matching by text tries an exact
        // Contents match first, then the first Contents containing a non-empty key.
        var c = byAuthor
            // 筆者名は前後の空白を除いて完全一致で選ぶ（LibreOffice は末尾に空白を付ける）
            ? all.FirstOrDefault(x => x.Author.Trim() == key)
            : all.FirstOrDefault(x => x.Contents == key)
              ?? all.FirstOrDefault(x => key.Length > 0 && x.Contents.Contains(key, StringComparison.Ordinal));
        if (c == null) { GoToPage(index); return; }

        var thread = PdfiumDocument.Thread(all, c);
        var top = thread.Select(t => t.Comment).FirstOrDefault(x => x.Visible) ?? c;
        var r = Rectangle.Round(new RectangleF(top.Area.X, top.Area.Y, top.Area.Width, top.Area.Height));
        _frame = (index, r);
        // The marks come from c or, if c has none, from the first comment in its thread that has
        // marks; with none, _marks is cleared.
        var marks = c.Marks.Count > 0 ? c.Marks : thread.Select(t => t.Comment).FirstOrDefault(x => x.Marks.Count > 0)?.Marks;
        marks ??= Array.Empty<PdfiumDocument.Box>();
        _marks = marks.Count > 0 ? (index, marks.Select(ToRect).ToList()) : null;
        // Scrolling happens before ShowPopup, because the popup position is computed from the
        // current scroll.
        GoToPage(index, r);
        Invalidate();
        ShowPopup(index, c, pinned: true);
    }
}
