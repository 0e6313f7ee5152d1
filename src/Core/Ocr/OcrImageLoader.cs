/*
 * Turns queued image references into BGR pixels for recognition, or into a skip result carrying a
 * log reason and, for skips the user should see, a locale key. OcrImageSession.Load first rejects
 * files that changed since the scan. It then hands each ref to the loader for its kind, keeping
 * one zip, PdfPig document or PDF byte buffer open while consecutive refs share a path. Loaders
 * that read encoded bytes pass them to Decode, which sniffs the format, hashes the bytes for the
 * cache key, decodes, size-checks through Check and flattens alpha onto white. RenderPdfPage
 * instead rasterizes a whole page with PDFium.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SkiaSharp;
using UglyToad.PdfPig;

namespace Sylavo.Core.Ocr;

/// <summary>
/// Turns an ImageRef into decoded pixels: image files, pictures inside OOXML/ODF zips, pictures
/// inside PDF pages (PdfPig) and whole PDF pages rendered with PDFium.
/// <see cref="OcrImageSession"/> keeps a zip or PDF open across the refs of one file.
/// </summary>
internal static class OcrImageLoader
{
    /// <summary>An image file is one picture. The search stamps its length and time when it queues the ref.</summary>
    public static IEnumerable<ImageRef> RefsOfImageFile(string file, CancellationToken token)
    {
        // The iterator body runs lazily, so this check happens on the first MoveNext, not when the
        // method is called.
        token.ThrowIfCancellationRequested();
        yield return new ImageRef(file, ImageRefKind.ImageFile);
    }

    internal static OcrImageLoadResult LoadFile(ImageRef imageRef, CancellationToken token)
    {
        var info = new FileInfo(imageRef.FilePath);
        // The size check comes before ReadAllBytes, so an oversized file is never loaded into
        // memory.
        if (info.Length > Limits.OcrImageMaxBytes) return OcrImageLoadResult.Skip("too large", "ScanSkipTooLarge");
        token.ThrowIfCancellationRequested();
        return Decode(File.ReadAllBytes(imageRef.FilePath));
    }

    internal static OcrImageLoadResult LoadZipEntry(ZipArchive zip, ImageRef imageRef, CancellationToken token)
    {
        // A ref without an entry name is treated like a missing entry, and the skip is only
        // logged.
        var entry = imageRef.EntryName is null ? null : zip.GetEntry(imageRef.EntryName);
        if (entry is null) return OcrImageLoadResult.Skip("entry missing");
        if (entry.Length > Limits.OcrImageMaxBytes) return OcrImageLoadResult.Skip("too large", "ScanSkipTooLarge");
        token.ThrowIfCancellationRequested();
        using var stream = entry.Open();
        // The buffer is sized to the uncompressed length up front, so copying into it does not
        // have to grow it.
        using var buffer = new MemoryStream((int)entry.Length);
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        return Decode(bytes);
    }

    internal static OcrImageLoadResult LoadPdfImage(PdfDocument pdf, ImageRef imageRef, CancellationToken token)
    {
        // PageIndex is 0-based while PdfPig's GetPage is 1-based, hence the +1 below; ObjectIndex
        // picks the n-th picture in GetImages order, and an index past the end yields null.
        if (imageRef.PageIndex < 0 || imageRef.PageIndex >= pdf.NumberOfPages) return OcrImageLoadResult.Skip("page missing");
        var image = pdf.GetPage(imageRef.PageIndex + 1).GetImages().Skip(imageRef.ObjectIndex).FirstOrDefault();
        if (image is null) return OcrImageLoadResult.Skip("image missing");
        token.ThrowIfCancellationRequested();
        // PNG when PdfPig can rebuild the pixels (flate, raw); otherwise the stream itself, which
        // for the usual DCT (JPEG) pictures is a complete file.
        var bytes = image.TryGetPng(out var png) ? png : image.RawMemory.ToArray();
        return Decode(bytes);
    }

    /// <summary>A page with no visible text is rendered whole at OcrPdfPageDpi and read as one picture.</summary>
    internal static OcrImageLoadResult RenderPdfPage(byte[] pdfBytes, string pdfHash, ImageRef imageRef, CancellationToken token)
    {
        // Forces FPDF_InitLibrary to run exactly once, under the default thread-safe Lazy mode,
        // before any PDFium call.
        _ = PdfiumInit.Value;
        // PDFium reads the document from this address, so the array stays pinned until after
        // FPDF_CloseDocument; the outer finally frees it last.
        var pin = GCHandle.Alloc(pdfBytes, GCHandleType.Pinned);
        try
        {
            var doc = PdfiumNative.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)pdfBytes.Length, 0);
            // Error 4 is PDFium's password error, the same value PdfiumDocument names
            // FPDF_ERR_PASSWORD; any other failure is reported as a corrupt file.
            if (doc == 0) return OcrImageLoadResult.Skip("pdf open failed", PdfiumNative.FPDF_GetLastError() == 4 ? "ScanSkipEncrypted" : "ScanSkipCorrupt");
            try
            {
                if (PdfiumNative.FPDF_GetPageSizeByIndex(doc, imageRef.PageIndex, out var wPt, out var hPt) == 0)
                    return OcrImageLoadResult.Skip("page missing");
                // Points are 1/72 inch; with a hypothetical 200 dpi, a 595×842 pt page becomes
                // round(595×200/72)=1653 by round(842×200/72)=2339 pixels.
                var scale = Limits.OcrPdfPageDpi / 72.0;
                var width = Math.Max(1, (int)Math.Round(wPt * scale));
                var height = Math.Max(1, (int)Math.Round(hPt * scale));
                // The pixel limit is checked in long before the width×height×4 buffer is
                // allocated, so a huge page neither overflows int nor allocates.
                if ((long)width * height > Limits.OcrImageMaxPixels) return OcrImageLoadResult.Skip("page too large", "ScanSkipTooLarge");
                token.ThrowIfCancellationRequested();
                var page = PdfiumNative.FPDF_LoadPage(doc, imageRef.PageIndex);
                if (page == 0) return OcrImageLoadResult.Skip("page load failed", "ScanSkipCorrupt");
                var bgra = new byte[(long)width * height * 4];
                var pixels = GCHandle.Alloc(bgra, GCHandleType.Pinned);
                // PDFium draws straight into the pinned managed array, with a stride of exactly
                // width×4 and no row padding.
                var bitmap = PdfiumNative.FPDFBitmap_CreateEx(width, height, PdfiumNative.FPDFBitmap_BGRA, pixels.AddrOfPinnedObject(), width * 4);
                try
                {
                    // The bitmap is filled white first, so parts of the page with no background of
                    // their own come out white rather than zero.
                    PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, PdfiumNative.FPDF_ANNOT);
                }
                finally
                {
                    // Releases the bitmap, the pin and the page in every case; bgra keeps the
                    // rendered pixels after the pin is freed.
                    PdfiumNative.FPDFBitmap_Destroy(bitmap);
                    pixels.Free();
                    PdfiumNative.FPDF_ClosePage(page);
                }
                // The key is the PDF's hash plus ":p" and the page index, so each page caches
                // separately and never collides with a plain hex image hash.
                return OcrImageLoadResult.Loaded(new OcrImage(width, height, BgraToBgr(bgra, width * height), pdfHash + ":p" + imageRef.PageIndex));
            }
            finally { PdfiumNative.FPDF_CloseDocument(doc); }
        }
        finally { pin.Free(); }
    }

    private static readonly Lazy<bool> PdfiumInit = new(() => { PdfiumNative.FPDF_InitLibrary(); return true; });

    /// <summary>Decodes PNG, JPEG, BMP and GIF with Skia; TIFF, which Skia lacks, with System.Drawing.</summary>
    internal static OcrImageLoadResult Decode(byte[] bytes)
    {
        var format = FormatOf(bytes);
        if (format == OcrImageFormat.Unknown) return OcrImageLoadResult.Skip("unknown format", "ScanSkipCorrupt");
        // The hash is taken over the encoded bytes, so identical pictures in different files share
        // one cache entry.
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (format == OcrImageFormat.Tiff) return DecodeWithGdi(bytes, hash);
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null) return OcrImageLoadResult.Skip("decode failed", "ScanSkipCorrupt");
        // The size is read from the header and checked before the full bitmap is allocated.
        var (width, height) = (codec.Info.Width, codec.Info.Height);
        var size = Check(width, height);
        if (size is not null) return size;
        // Unpremultiplied color keeps straight RGB values, which the alpha blend in BgraToBgr
        // expects.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(info);
        var result = codec.GetPixels(info, bitmap.GetPixels());
        // An incomplete picture still holds what was decoded; the rest stays transparent (white below).
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            return OcrImageLoadResult.Skip("decode failed: " + result, "ScanSkipCorrupt");
        var bgra = new byte[(long)width * height * 4];
        Marshal.Copy(bitmap.GetPixels(), bgra, 0, bgra.Length);
        return OcrImageLoadResult.Loaded(new OcrImage(width, height, BgraToBgr(bgra, width * height), hash));
    }

    private static OcrImageLoadResult DecodeWithGdi(byte[] bytes, string hash)
    {
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // GDI+ needs its source stream for the bitmap's whole life; stream is declared first,
            // so it is disposed after source.
            using var source = new Bitmap(stream);
            var size = Check(source.Width, source.Height);
            if (size is not null) return size;
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            // Format32bppArgb lays out bytes as B, G, R, A in memory, the same order as the Skia
            // path.
            var locked = source.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var bgra = new byte[(long)rect.Width * rect.Height * 4];
                // Rows are copied one by one because Stride can include padding beyond width×4.
                for (var y = 0; y < rect.Height; y++)
                    Marshal.Copy(locked.Scan0 + y * locked.Stride, bgra, y * rect.Width * 4, rect.Width * 4);
                return OcrImageLoadResult.Loaded(new OcrImage(rect.Width, rect.Height, BgraToBgr(bgra, rect.Width * rect.Height), hash));
            }
            finally { source.UnlockBits(locked); }
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException) { return OcrImageLoadResult.Skip("decode failed", "ScanSkipCorrupt"); }
    }

    /// <summary>Too many pixels is a skip the user sees; a picture too small to hold text is only logged.</summary>
    private static OcrImageLoadResult? Check(int width, int height)
    {
        // Returns null when the size is usable; otherwise a skip that the decoders return as is.
        if (width <= 0 || height <= 0) return OcrImageLoadResult.Skip("decode failed", "ScanSkipCorrupt");
        if ((long)width * height > Limits.OcrImageMaxPixels) return OcrImageLoadResult.Skip("too many pixels", "ScanSkipTooLarge");
        // Either side falling short is enough: a 10000×8 strip fails the short-side minimum even
        // though its long side is large.
        if (Math.Min(width, height) < Limits.OcrImageMinShortSidePx || Math.Max(width, height) < Limits.OcrImageMinLongSidePx)
            return OcrImageLoadResult.Skip("too small");
        return null;
    }

    /// <summary>Transparent pixels are laid on white: dark text on a clear background stays readable.</summary>
    private static byte[] BgraToBgr(byte[] bgra, int pixelCount)
    {
        // Each channel is blended as (c·a + 255·(255−a) + 127)/255, where the +127 rounds; a=255
        // keeps c, a=0 gives 255, and c=0 with a=128 gives 127.
        var bgr = new byte[(long)pixelCount * 3];
        for (int i = 0, j = 0; i < pixelCount; i++, j += 3)
        {
            int a = bgra[i * 4 + 3];
            for (var c = 0; c < 3; c++)
                bgr[j + c] = (byte)((bgra[i * 4 + c] * a + 255 * (255 - a) + 127) / 255);
        }
        return bgr;
    }

    /// <summary>
    /// Identifies the format from its leading signature bytes; anything unrecognized is Unknown,
    /// which Decode skips as corrupt.
    /// </summary>
    internal static OcrImageFormat FormatOf(byte[] b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G') return OcrImageFormat.Png;
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return OcrImageFormat.Jpeg;
        if (b.Length >= 2 && b[0] == (byte)'B' && b[1] == (byte)'M') return OcrImageFormat.Bmp;
        if (b.Length >= 6 && b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F') return OcrImageFormat.Gif;
        if (b.Length >= 4 && ((b[0] == (byte)'I' && b[1] == (byte)'I' && b[2] == 42 && b[3] == 0) || (b[0] == (byte)'M' && b[1] == (byte)'M' && b[2] == 0 && b[3] == 42)))
            return OcrImageFormat.Tiff;
        return OcrImageFormat.Unknown;
    }
}

/// <summary>
/// Loads the refs of one search. Refs come sorted by file, so the last zip or PDF opened is kept
/// until a ref of another file arrives, and closed on Dispose.
/// </summary>
internal sealed class OcrImageSession : IDisposable
{
    /// <summary>
    /// State for the current file: its path, plus the zip, PdfPig document and raw PDF bytes with
    /// their hash, each opened only when a ref of that kind first needs it and all cleared by
    /// Close.
    /// </summary>
    private string? _path;
    private ZipArchive? _zip;
    private PdfDocument? _pdf;
    private byte[]? _pdfBytes;
    private string? _pdfHash;

    public OcrImageLoadResult Load(ImageRef imageRef, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Paths compare case-insensitively; a ref of another file closes everything held, while
        // refs of one PDF may keep both _pdf and _pdfBytes open.
        if (!string.Equals(_path, imageRef.FilePath, StringComparison.OrdinalIgnoreCase)) Close();
        _path = imageRef.FilePath;
        // Changed since the scan stamped it (a 0 stamp: it could not be read then): the entry
        // names, pages and picture numbers the scan saw may point elsewhere now.
        var info = new FileInfo(imageRef.FilePath);
        // Only refs with a positive length stamp are compared; both length and last-write time
        // must still match.
        if (imageRef.FileLengthAtScan > 0 && (info.Length != imageRef.FileLengthAtScan || info.LastWriteTimeUtc != imageRef.FileWriteUtcAtScan))
            return OcrImageLoadResult.Skip("changed since scan");
        switch (imageRef.Kind)
        {
            case ImageRefKind.ImageFile:
                return OcrImageLoader.LoadFile(imageRef, token);
            case ImageRefKind.ZipEntry:
                try
                {
                    // The archive is opened once per file; a damaged zip becomes a corrupt skip,
                    // while other I/O errors propagate.
                    _zip ??= ZipFile.OpenRead(imageRef.FilePath);
                }
                catch (InvalidDataException) { return OcrImageLoadResult.Skip("zip open failed", "ScanSkipCorrupt"); }
                return OcrImageLoader.LoadZipEntry(_zip, imageRef, token);
            case ImageRefKind.PdfPageImage:
                // Unlike the zip case there is no catch here, so PdfPig failures propagate to the
                // caller.
                _pdf ??= PdfDocument.Open(imageRef.FilePath);
                return OcrImageLoader.LoadPdfImage(_pdf, imageRef, token);
            case ImageRefKind.PdfPage:
                // The whole PDF is read and hashed once, then reused for every page of that file;
                // the size limit is checked before reading.
                if (_pdfBytes is null)
                {
                    if (new FileInfo(imageRef.FilePath).Length > Limits.OcrImageMaxBytes)
                        return OcrImageLoadResult.Skip("too large", "ScanSkipTooLarge");
                    _pdfBytes = File.ReadAllBytes(imageRef.FilePath);
                    _pdfHash = Convert.ToHexStringLower(SHA256.HashData(_pdfBytes));
                }
                // _pdfHash is set together with _pdfBytes, so it is never null here.
                return OcrImageLoader.RenderPdfPage(_pdfBytes, _pdfHash!, imageRef, token);
            default:
                return OcrImageLoadResult.Skip("no loader for " + imageRef.Kind);
        }
    }

    /// <summary>
    /// The raw PDF bytes are only dropped, since nothing else holds them open.
    /// </summary>
    private void Close()
    {
        _zip?.Dispose();
        _pdf?.Dispose();
        (_zip, _pdf, _pdfBytes, _pdfHash) = (null, null, null, null);
    }

    /// <summary>
    /// Dispose closes whatever the last file left open.
    /// </summary>
    public void Dispose() => Close();
}
