using System.Runtime.InteropServices;
using System.Text;
using Sylavo.Core.Ocr;
using static Sylavo.Core.PdfiumNative;

namespace Sylavo.Core;

/// <summary>
/// An open PDF for the built-in viewer, over <see cref="PdfiumNative"/>: page sizes, rendering,
/// text with character boxes, links, comments, form fields, images, properties and bookmarks.
/// Areas come back in the pixels of a page drawn at the size the caller passes.
/// PDFium is not thread-safe, so every call goes through one lock.
/// </summary>
internal sealed class PdfiumDocument : IDisposable
{
    /// <summary>The file is read whole and kept pinned while open, so very large files are refused.</summary>
    public const long MaxFileBytes = 512L * 1024 * 1024;

    private const uint FPDF_ERR_PASSWORD = 4;
    private const int FPDF_ANNOT_TEXT = 1;

    private static readonly object Gate = new();
    private static bool _libraryReady;

    public enum OpenError { TooLarge, Password, Damaged }

    public sealed class OpenException(OpenError error) : Exception($"PDF open failed: {error}")
    {
        public OpenError Error { get; } = error;
    }

    /// <summary>A rectangle in page pixels; empty when the engine gave no area.</summary>
    public readonly record struct Box(float X, float Y, float Width, float Height)
    {
        public bool IsEmpty => Width <= 0 || Height <= 0;
    }

    /// <summary>The page's text; Boxes[i] is the area of Text[i].</summary>
    public sealed record PageText(string Text, IReadOnlyList<Box> Boxes);

    /// <summary>Where a link goes: a URI, or a page of this document (-1 when unknown).</summary>
    public sealed record LinkTarget(string? Uri, int PageIndex);

    /// <summary>A comment annotation. ParentIndex is the annotation it replies to, -1 for none.</summary>
    public sealed record Comment(int Index, int ParentIndex, string Author, string Contents, bool Visible, Box Area, IReadOnlyList<Box> Marks);

    public sealed record Bookmark(string Title, int PageIndex, IReadOnlyList<Bookmark> Children);

    private readonly byte[] _data;
    private GCHandle _pin;
    private nint _doc;
    private nint _formInfo;
    private nint _form;

    private PdfiumDocument(byte[] data)
    {
        _data = data;
        _pin = GCHandle.Alloc(_data, GCHandleType.Pinned);
    }

    public static PdfiumDocument Open(string path)
    {
        if (new FileInfo(path).Length > MaxFileBytes) throw new OpenException(OpenError.TooLarge);
        var result = new PdfiumDocument(File.ReadAllBytes(path));
        lock (Gate)
        {
            if (!_libraryReady)
            {
                EnsureResolver();
                FPDF_InitLibrary();
                _libraryReady = true;
            }
            result._doc = FPDF_LoadMemDocument64(result._pin.AddrOfPinnedObject(), (nuint)result._data.Length, 0);
            if (result._doc == 0)
            {
                uint error = FPDF_GetLastError();
                result.Dispose();
                throw new OpenException(error == FPDF_ERR_PASSWORD ? OpenError.Password : OpenError.Damaged);
            }
            // The form layer draws field values and gives field names; the block only has to
            // carry the version, the rest stays zero.
            result._formInfo = Marshal.AllocHGlobal(FormFillInfoBytes);
            Marshal.Copy(new byte[FormFillInfoBytes], 0, result._formInfo, FormFillInfoBytes);
            Marshal.WriteInt32(result._formInfo, FormFillInfoVersion);
            result._form = FPDFDOC_InitFormFillEnvironment(result._doc, result._formInfo);
        }
        return result;
    }

    public int PageCount
    {
        get { lock (Gate) return _doc == 0 ? 0 : FPDF_GetPageCount(_doc); }
    }

    /// <summary>Page size in points (1/72 inch).</summary>
    public (double Width, double Height) PageSize(int index)
    {
        lock (Gate)
        {
            return FPDF_GetPageSizeByIndex(_doc, index, out double w, out double h) != 0 ? (w, h) : (0, 0);
        }
    }

    /// <summary>Draws the page, form fields included, into a 32-bit BGRA buffer of width × height.</summary>
    public void Render(int index, int width, int height, nint scan0, int stride)
        => WithPage(index, page =>
        {
            nint bitmap = FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRA, scan0, stride);
            if (bitmap == 0) throw new ExternalException("FPDFBitmap_CreateEx failed");
            try
            {
                FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, FPDF_ANNOT | FPDF_LCD_TEXT);
                if (_form != 0) FPDF_FFLDraw(_form, bitmap, page, 0, 0, width, height, 0, FPDF_ANNOT);
            }
            finally { FPDFBitmap_Destroy(bitmap); }
            return 0;
        });

    public PageText GetPageText(int index, int width, int height)
        => WithPage(index, page =>
        {
            nint textPage = FPDFText_LoadPage(page);
            if (textPage == 0) return new PageText("", Array.Empty<Box>());
            try
            {
                int count = FPDFText_CountChars(textPage);
                if (count <= 0) return new PageText("", Array.Empty<Box>());
                var buffer = new ushort[count + 1];
                FPDFText_GetText(textPage, 0, count, buffer);
                var chars = new char[count];
                for (int i = 0; i < count; i++) chars[i] = (char)buffer[i];
                var boxes = new Box[count];
                for (int i = 0; i < count; i++)
                {
                    if (FPDFText_GetCharBox(textPage, i, out double l, out double r, out double b, out double t) != 0)
                        boxes[i] = ToBox(page, width, height, l, t, r, b);
                }
                return new PageText(new string(chars), boxes);
            }
            finally { FPDFText_ClosePage(textPage); }
        });

    /// <summary>The link under a point of the drawn page, or null.</summary>
    public LinkTarget? LinkAt(int index, int width, int height, int x, int y)
        => WithPage(index, page =>
        {
            FPDF_DeviceToPage(page, 0, 0, width, height, 0, x, y, out double px, out double py);
            nint link = FPDFLink_GetLinkAtPoint(page, px, py);
            if (link == 0) return null;
            nint dest = FPDFLink_GetDest(_doc, link);
            return dest != 0
                ? new LinkTarget(null, FPDFDest_GetDestPageIndex(_doc, dest))
                : TargetOfAction(FPDFLink_GetAction(link));
        });

    public IReadOnlyList<Comment> GetComments(int index, int width, int height)
        => WithPage(index, page =>
        {
            var list = new List<Comment>();
            int count = FPDFPage_GetAnnotCount(page);
            for (int i = 0; i < count; i++)
            {
                nint annot = FPDFPage_GetAnnot(page, i);
                if (annot == 0) continue;
                try
                {
                    int subtype = FPDFAnnot_GetSubtype(annot);
                    if (subtype is FPDF_ANNOT_LINK or FPDF_ANNOT_POPUP or FPDF_ANNOT_WIDGET) continue;
                    string contents = AnnotString(annot, "Contents");
                    // Markup without words (a bare highlight) is still a comment when it has an author.
                    string author = AnnotString(annot, "T");
                    if (contents.Length == 0 && author.Length == 0 && subtype != FPDF_ANNOT_TEXT) continue;
                    int parent = -1;
                    nint linked = FPDFAnnot_GetLinkedAnnot(annot, "IRT");
                    if (linked != 0)
                    {
                        parent = FPDFPage_GetAnnotIndex(page, linked);
                        FPDFPage_CloseAnnot(linked);
                    }
                    int flags = FPDFAnnot_GetFlags(annot);
                    bool visible = (flags & (FPDF_ANNOT_FLAG_HIDDEN | FPDF_ANNOT_FLAG_NOVIEW)) == 0;
                    Box area = FPDFAnnot_GetRect(annot, out FsRectF rect) != 0
                        ? ToBox(page, width, height, rect.Left, rect.Top, rect.Right, rect.Bottom) : default;
                    var marks = new List<Box>();
                    nuint quads = FPDFAnnot_CountAttachmentPoints(annot);
                    for (nuint q = 0; q < quads; q++)
                    {
                        if (FPDFAnnot_GetAttachmentPoints(annot, q, out FsQuadPointsF p) == 0) continue;
                        marks.Add(ToBox(page, width, height,
                            Math.Min(Math.Min(p.X1, p.X2), Math.Min(p.X3, p.X4)), Math.Max(Math.Max(p.Y1, p.Y2), Math.Max(p.Y3, p.Y4)),
                            Math.Max(Math.Max(p.X1, p.X2), Math.Max(p.X3, p.X4)), Math.Min(Math.Min(p.Y1, p.Y2), Math.Min(p.Y3, p.Y4))));
                    }
                    list.Add(new Comment(i, parent, author, contents, visible, area, marks));
                }
                finally { FPDFPage_CloseAnnot(annot); }
            }
            return (IReadOnlyList<Comment>)list;
        });

    /// <summary>
    /// The whole thread a comment belongs to: its root first, then the replies depth-first in
    /// annotation order, each with its depth (root 0).
    /// </summary>
    public static IReadOnlyList<(Comment Comment, int Depth)> Thread(IReadOnlyList<Comment> all, Comment comment)
    {
        var byIndex = all.GroupBy(c => c.Index).ToDictionary(g => g.Key, g => g.First());
        var root = comment;
        var seen = new HashSet<int> { root.Index };
        while (root.ParentIndex >= 0 && byIndex.TryGetValue(root.ParentIndex, out var parent) && seen.Add(parent.Index))
            root = parent;
        var result = new List<(Comment, int)>();
        var added = new HashSet<int>();
        void Add(Comment c, int depth)
        {
            if (!added.Add(c.Index)) return;
            result.Add((c, depth));
            foreach (var reply in all.Where(r => r.ParentIndex == c.Index))
                Add(reply, depth + 1);
        }
        Add(root, 0);
        return result;
    }

    /// <summary>Areas of the page's links whose address is the searched text.</summary>
    public IReadOnlyList<Box> GetLinkAreas(int index, int width, int height, string? text)
        => AnnotAreas(index, width, height, FPDF_ANNOT_LINK, (page, annot) =>
        {
            nint link = FPDFAnnot_GetLink(annot);
            if (link == 0) return [];
            return [TargetOfAction(FPDFLink_GetAction(link))?.Uri ?? ""];
        }, text);

    /// <summary>Areas of the page's form fields whose name, alternate name or value is the searched text.</summary>
    public IReadOnlyList<Box> GetFormFieldAreas(int index, int width, int height, string? text)
        => AnnotAreas(index, width, height, FPDF_ANNOT_WIDGET, (_, annot) =>
            _form == 0 ? [] :
            [
                ReadUtf16((b, n) => FPDFAnnot_GetFormFieldName(_form, annot, b!, n)),
                ReadUtf16((b, n) => FPDFAnnot_GetFormFieldAlternateName(_form, annot, b!, n)),
                ReadUtf16((b, n) => FPDFAnnot_GetFormFieldValue(_form, annot, b!, n)),
            ], text);

    /// <summary>Where the page's n-th image (0-based, in drawing order) is shown.</summary>
    public Box? GetImageArea(int index, int imageIndex, int width, int height)
        => WithPage(index, page =>
            FindImage(page, imageIndex) is { } image
                ? MapImageRect(page, width, height, image.Matrix, 0, 0, 1, 1)
                : (Box?)null);

    /// <summary>Where an OCR line, in the pixels of the n-th image, is shown on the page.</summary>
    public Box? GetOcrLineArea(int index, int imageIndex, OcrLine line, int width, int height)
        => WithPage(index, page =>
        {
            if (FindImage(page, imageIndex) is not { } image) return (Box?)null;
            if (FPDFImageObj_GetImagePixelSize(image.Object, out uint pw, out uint ph) == 0 || pw == 0 || ph == 0) return null;
            // Image space runs from (0,0) bottom-left to (1,1) top-right; pixel rows run top-down.
            return MapImageRect(page, width, height, image.Matrix,
                line.Left / (double)pw, 1 - line.Bottom / (double)ph, line.Right / (double)pw, 1 - line.Top / (double)ph);
        });

    /// <summary>The document information entries that are set, as (locale key of the label, value).</summary>
    public IReadOnlyList<(string LabelKey, string Text)> GetProperties()
    {
        lock (Gate)
        {
            var list = new List<(string, string)>();
            foreach (var (tag, key) in new[] { ("Title", "PropTitle"), ("Subject", "PropSubject"), ("Author", "PropAuthor"), ("Keywords", "PropKeywords") })
            {
                string value = ReadUtf16((b, n) => FPDF_GetMetaText(_doc, tag, b!, n)).Trim();
                if (value.Length > 0) list.Add((key, value));
            }
            return list;
        }
    }

    public IReadOnlyList<Bookmark> GetBookmarks()
    {
        lock (Gate)
        {
            var seen = new HashSet<nint>();
            IReadOnlyList<Bookmark> Level(nint parent, int depth)
            {
                var list = new List<Bookmark>();
                // A damaged outline may loop back on itself; each item is read once.
                for (nint item = FPDFBookmark_GetFirstChild(_doc, parent); item != 0 && depth < 64 && seen.Add(item);
                     item = FPDFBookmark_GetNextSibling(_doc, item))
                {
                    string title = ReadUtf16((b, n) => FPDFBookmark_GetTitle(item, b!, n));
                    nint dest = FPDFBookmark_GetDest(_doc, item);
                    int page = dest != 0
                        ? FPDFDest_GetDestPageIndex(_doc, dest)
                        : TargetOfAction(FPDFBookmark_GetAction(item))?.PageIndex ?? -1;
                    list.Add(new Bookmark(title, page, Level(item, depth + 1)));
                }
                return list;
            }
            return Level(0, 0);
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_form != 0) { FPDFDOC_ExitFormFillEnvironment(_form); _form = 0; }
            if (_doc != 0) { FPDF_CloseDocument(_doc); _doc = 0; }
            if (_formInfo != 0) { Marshal.FreeHGlobal(_formInfo); _formInfo = 0; }
        }
        if (_pin.IsAllocated) _pin.Free();
    }

    private T WithPage<T>(int index, Func<nint, T> work)
    {
        lock (Gate)
        {
            nint page = FPDF_LoadPage(_doc, index);
            if (page == 0) throw new ArgumentException($"PDF page {index + 1} could not be loaded");
            if (_form != 0) FORM_OnAfterLoadPage(page, _form);
            try { return work(page); }
            finally
            {
                if (_form != 0) FORM_OnBeforeClosePage(page, _form);
                FPDF_ClosePage(page);
            }
        }
    }

    private IReadOnlyList<Box> AnnotAreas(int index, int width, int height, int subtype,
        Func<nint, nint, string[]> textsOf, string? text)
        => WithPage(index, page =>
        {
            string wanted = (text ?? "").Trim();
            var boxes = new List<Box>();
            int count = FPDFPage_GetAnnotCount(page);
            for (int i = 0; i < count; i++)
            {
                nint annot = FPDFPage_GetAnnot(page, i);
                if (annot == 0) continue;
                try
                {
                    if (FPDFAnnot_GetSubtype(annot) != subtype) continue;
                    if (!textsOf(page, annot).Any(t => t.Length > 0 && wanted.Length > 0
                            && (t == wanted || t.Contains(wanted) || wanted.Contains(t)))) continue;
                    if (FPDFAnnot_GetRect(annot, out FsRectF rect) != 0)
                        boxes.Add(ToBox(page, width, height, rect.Left, rect.Top, rect.Right, rect.Bottom));
                }
                finally { FPDFPage_CloseAnnot(annot); }
            }
            return (IReadOnlyList<Box>)boxes;
        });

    private LinkTarget? TargetOfAction(nint action)
    {
        if (action == 0) return null;
        switch (FPDFAction_GetType(action))
        {
            case PDFACTION_URI:
                uint size = FPDFAction_GetURIPath(_doc, action, null!, 0);
                if (size == 0) return null;
                var bytes = new byte[size];
                FPDFAction_GetURIPath(_doc, action, bytes, size);
                return new LinkTarget(Encoding.ASCII.GetString(bytes).TrimEnd('\0'), -1);
            case PDFACTION_GOTO:
                nint dest = FPDFAction_GetDest(_doc, action);
                return new LinkTarget(null, dest == 0 ? -1 : FPDFDest_GetDestPageIndex(_doc, dest));
            default:
                return null;
        }
    }

    /// <summary>The n-th image object in drawing order, form XObjects searched in place, with its full matrix.</summary>
    private static (nint Object, FsMatrix Matrix)? FindImage(nint page, int imageIndex)
    {
        int seen = 0;
        (nint, FsMatrix)? Search(Func<int> count, Func<int, nint> get, FsMatrix? outer)
        {
            for (int i = 0, n = count(); i < n; i++)
            {
                nint obj = get(i);
                if (obj == 0 || FPDFPageObj_GetMatrix(obj, out FsMatrix m) == 0) continue;
                var full = outer is { } o ? Multiply(m, o) : m;
                int type = FPDFPageObj_GetType(obj);
                if (type == FPDF_PAGEOBJ_IMAGE && seen++ == imageIndex) return (obj, full);
                if (type == FPDF_PAGEOBJ_FORM
                    && Search(() => FPDFFormObj_CountObjects(obj), j => FPDFFormObj_GetObject(obj, (uint)j), full) is { } found)
                    return found;
            }
            return null;
        }
        return imageIndex < 0 ? null : Search(() => FPDFPage_CountObjects(page), i => FPDFPage_GetObject(page, i), null);
    }

    /// <summary>Applies m first, then outer (PDF row-vector convention).</summary>
    private static FsMatrix Multiply(FsMatrix m, FsMatrix outer) => new()
    {
        A = m.A * outer.A + m.B * outer.C,
        B = m.A * outer.B + m.B * outer.D,
        C = m.C * outer.A + m.D * outer.C,
        D = m.C * outer.B + m.D * outer.D,
        E = m.E * outer.A + m.F * outer.C + outer.E,
        F = m.E * outer.B + m.F * outer.D + outer.F,
    };

    /// <summary>Maps a rectangle of image space (u, v in 0..1) through the image matrix to page pixels.</summary>
    private static Box MapImageRect(nint page, int width, int height, FsMatrix m, double u0, double v0, double u1, double v1)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (u, v) in new[] { (u0, v0), (u1, v0), (u0, v1), (u1, v1) })
        {
            FPDF_PageToDevice(page, 0, 0, width, height, 0, m.A * u + m.C * v + m.E, m.B * u + m.D * v + m.F, out int dx, out int dy);
            minX = Math.Min(minX, dx); maxX = Math.Max(maxX, dx);
            minY = Math.Min(minY, dy); maxY = Math.Max(maxY, dy);
        }
        return new Box((float)minX, (float)minY, (float)(maxX - minX), (float)(maxY - minY));
    }

    /// <summary>A rectangle in page points (left, top, right, bottom) as page pixels.</summary>
    private static Box ToBox(nint page, int width, int height, double left, double top, double right, double bottom)
    {
        FPDF_PageToDevice(page, 0, 0, width, height, 0, left, top, out int x1, out int y1);
        FPDF_PageToDevice(page, 0, 0, width, height, 0, right, bottom, out int x2, out int y2);
        return new Box(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    private static string AnnotString(nint annot, string key)
        => ReadUtf16((b, n) => FPDFAnnot_GetStringValue(annot, key, b!, n));

    /// <summary>Calls a PDFium getter that fills UTF-16LE text: once for the size, once to fill.</summary>
    private static string ReadUtf16(Func<byte[]?, uint, uint> getter)
    {
        uint size = getter(null, 0);
        if (size <= 2) return "";
        var bytes = new byte[size];
        getter(bytes, size);
        return Encoding.Unicode.GetString(bytes, 0, (int)size - 2);
    }
}
