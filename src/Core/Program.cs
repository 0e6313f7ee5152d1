using System.Runtime.InteropServices;

namespace Sylavo.Core;

/// <summary>
/// PDFium 네이티브 함수와 상수/구조체 정의.
/// </summary>
internal static class PdfiumNative
{
    /// <summary>
    /// Every import below names this file; the resolver registered in EnsureResolver matches on
    /// this exact string, so renaming it here without matching the resolver sends loading back to
    /// default probing.
    /// </summary>
    private const string Dll = "pdfium.dll";

    // FPDF_ANNOT: 주석도 함께 렌더링하도록 지정하는 플래그다.
    public const int FPDF_ANNOT = 0x01;

    // FPDF_LCD_TEXT
    public const int FPDF_LCD_TEXT = 0x02;

    // FPDFBitmap_BGRA: 32비트 BGRA 비트맵 포맷.
    public const int FPDFBitmap_BGRA = 4;

    // PDFium 링크 목적지 조회에 필요한 상수.
    public const uint PDFACTION_GOTO = 1u;
    public const uint PDFACTION_URI = 3u;

    // FPDF_FORMFILLINFO 버전과 크기.
    public const int FormFillInfoVersion = 1;
    /// <summary>
    /// Size in bytes of the unmanaged block handed to FPDFDOC_InitFormFillEnvironment; it must be
    /// at least as large as the structure for the declared version, or the engine reads past the
    /// block.
    /// </summary>
    public const int FormFillInfoBytes = 512;

    #region Initialize & document lifecycle

    // DllImport 리졸버를 한 번만 등록한다.
    private static bool _resolverSet;
    private static readonly object ResolverGate = new();

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDF_InitLibrary();

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDF_GetLastError();

    /// <summary>
    /// The buffer must stay pinned and unchanged until FPDF_CloseDocument, because the engine reads
    /// from it lazily rather than copying it; a zero result means failure and FPDF_GetLastError
    /// gives the reason.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDF_LoadMemDocument64(nint dataBuf, nuint size, nint password);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDF_CloseDocument(nint document);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDF_GetPageCount(nint document);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDF_GetPageSizeByIndex(nint document, int pageIndex, out double width, out double height);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDF_LoadPage(nint document, int pageIndex);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDF_ClosePage(nint page);
    #endregion

    #region Bitmap & render

    /// <summary>
    /// Passing a zero firstScan makes the engine own the pixel memory; a caller-supplied buffer
    /// must outlive the bitmap and match the stride.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

    /// <summary>
    /// The start, size and rotate values must equal those used for rendering, otherwise converted
    /// points land on the wrong spot of the page.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDF_DeviceToPage(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
    #endregion

    #region Form environment

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo); [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);

    /// <summary>
    /// Must be called after FPDF_LoadPage and paired with FORM_OnBeforeClosePage before
    /// FPDF_ClosePage, so the form layer never holds a closed page.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FORM_OnAfterLoadPage(nint page, nint form); [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FORM_OnBeforeClosePage(nint page, nint form);

    /// <summary>
    /// Drawn after FPDF_RenderPageBitmap on the same bitmap with the same geometry so form widgets
    /// overlay the page content.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    #endregion

    #region Text extraction

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDFText_ClosePage(nint textPage);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFText_CountChars(nint textPage);

    /// <summary>
    /// The result buffer holds UTF-16 units and needs room for count plus one for the terminator;
    /// the return value includes that terminator.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFText_GetText(nint textPage, int startIndex, int count, [Out] ushort[] result);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);
    #endregion

    #region Metadata, bookmarks & annotations

    /// <summary>
    /// The byte-buffer getters return the needed length in bytes, so call once with a null buffer
    /// and zero length to size it, then again to fill it.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDF_GetMetaText(nint document, [MarshalAs(UnmanagedType.LPStr)] string tag, [Out] byte[] buffer, uint bufLen);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFBookmark_GetFirstChild(nint document, nint bookmark);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFBookmark_GetNextSibling(nint document, nint bookmark);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDFBookmark_GetTitle(nint bookmark, [Out] byte[] buffer, uint bufLen);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFBookmark_GetDest(nint document, nint bookmark);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFBookmark_GetAction(nint bookmark);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDFAction_GetType(nint action);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFAction_GetDest(nint document, nint action);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDFAction_GetURIPath(nint document, nint action, [Out] byte[] buffer, uint bufLen);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFDest_GetDestPageIndex(nint document, nint dest);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFPage_GetAnnotCount(nint page);
    /// <summary>
    /// Each handle returned here must be released with FPDFPage_CloseAnnot.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFPage_GetAnnotIndex(nint page, nint annot);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern void FPDFPage_CloseAnnot(nint annot);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFAnnot_GetSubtype(nint annot);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFAnnot_GetFlags(nint annot);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFAnnot_GetRect(nint annot, out FsRectF rect);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDFAnnot_GetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, [Out] byte[] buffer, uint bufLen);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFAnnot_GetLinkedAnnot(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nuint FPDFAnnot_CountAttachmentPoints(nint annot);

    /// <summary>
    /// quadIndex must be below FPDFAnnot_CountAttachmentPoints for the same annotation.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFAnnot_GetAttachmentPoints(nint annot, nuint quadIndex, out FsQuadPointsF quad);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFAnnot_GetLink(nint annot);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDFAnnot_GetFormFieldName(nint form, nint annot, [Out] byte[] buffer, uint bufLen);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDFAnnot_GetFormFieldAlternateName(nint form, nint annot, [Out] byte[] buffer, uint bufLen);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern uint FPDFAnnot_GetFormFieldValue(nint form, nint annot, [Out] byte[] buffer, uint bufLen);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFLink_GetLinkAtPoint(nint page, double x, double y);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFLink_GetDest(nint document, nint link);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFLink_GetAction(nint link);
    #endregion

    #region Page objects & images

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFPage_CountObjects(nint page);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFPage_GetObject(nint page, int index);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFPageObj_GetType(nint pageObject);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFFormObj_CountObjects(nint formObject);

    /// <summary>
    /// Takes an unsigned index while FPDFPage_GetObject takes int; callers walking nested form
    /// objects convert from the count.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFFormObj_GetObject(nint formObject, uint index);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFImageObj_GetImagePixelSize(nint imageObject, out uint width, out uint height);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFPageObj_GetMatrix(nint pageObject, out FsMatrix matrix); [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFPageObj_SetMatrix(nint pageObject, ref FsMatrix matrix);

    /// <summary>
    /// The returned bitmap belongs to the caller and must be freed with FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFImageObj_GetRenderedBitmap(nint document, nint page, nint imageObject);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFBitmap_GetFormat(nint bitmap); [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFBitmap_GetWidth(nint bitmap);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFBitmap_GetHeight(nint bitmap);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFPageObj_GetClipPath(nint pageObject);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFClipPath_CountPaths(nint clipPath);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFClipPath_CountPathSegments(nint clipPath, int pathIndex);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern nint FPDFClipPath_GetPathSegment(nint clipPath, int pathIndex, int segmentIndex);

    [DllImport(Dll), DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
    #endregion

    #region Types

    public const int FPDF_ANNOT_LINK = 2;
    public const int FPDF_ANNOT_POPUP = 16;
    public const int FPDF_ANNOT_WIDGET = 20;
    /// <summary>
    /// Annotation flag bits are tested with a bitwise AND against FPDFAnnot_GetFlags; the 1
    /// &lt;&lt; n shifts follow the bit positions of the PDF annotation flags.
    /// </summary>
    public const int FPDF_ANNOT_FLAG_HIDDEN = 1 << 1;
    public const int FPDF_ANNOT_FLAG_NOVIEW = 1 << 5;
    public const int FPDF_ANNOT_FREETEXT = 3;
    public const int FPDF_PAGEOBJ_IMAGE = 3;
    public const int FPDF_PAGEOBJ_FORM = 5;

    /// <summary>
    /// Field order matches the native affine matrix layout a, b, c, d, e, f; reordering breaks the
    /// sequential marshalling.
    /// </summary>
    public struct FsMatrix
    {
        public float A;
        public float B;
        public float C;
        public float D;
        public float E;
        public float F;
    }

    public struct FsQuadPointsF
    {
        public float X1;
        public float Y1;
        public float X2;
        public float Y2;
        public float X3;
        public float Y3;
        public float X4;
        public float Y4;
    }

    /// <summary>
    /// Field order must stay left, top, right, bottom to match the native rectangle layout.
    /// </summary>
    public struct FsRectF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    /// <summary>서로 다른 네이티브 아키텍처를 가진 호스트에서 실행해도 PDFium을 찾을 수 있도록 명시 경로를 우선 로드한다.</summary>
    public static void EnsureResolver()
    {
        lock (ResolverGate)
        {
            if (_resolverSet)
            {
                return;
            }

            // net48 has no resolver hook; there the exe's own folder, which LibraryPath tries too, is probed by default.
#if NET
            NativeLibrary.SetDllImportResolver(typeof(PdfiumNative).Assembly, (name, _, _) =>
                name == Dll && LibraryPath() is { } path ? NativeLibrary.Load(path) : nint.Zero);
#endif
            _resolverSet = true;
        }
    }

    internal static string? LibraryPath()
    {
        // Architectures not listed, such as Arm32, fall back to the x64 folder.
        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "win-x86",
            Architecture.Arm64 => "win-arm64",
            _ => "win-x64"
        };
        var appBase = AppContext.BaseDirectory;
        var candidates = new List<string>();
        // Directories the host already probes for native libraries are tried first, then the app
        // folder, then the runtimes folder for this architecture; the first existing file wins.
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string probed)
        {
            candidates.AddRange(probed.SplitTrimmed(Path.PathSeparator));
        }

        candidates.Add(appBase);
        candidates.Add(Path.Combine(appBase, "runtimes", architecture, "native"));
        foreach (var directory in candidates)
        {
            // Relative entries are skipped so a path never depends on the current directory.
            if (Path.IsPathFullyQualified(directory))
            {
                var path = Path.Combine(directory, Dll);
                if (File.Exists(path))
                {
                    return path;
                }
            }
        }

        return null;
    }
    #endregion
}
