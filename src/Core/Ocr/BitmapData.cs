/*
 * OCR enums for image source, image format and combinable language flags, where Both equals Cjk |
 * Korean.
 */
namespace Sylavo.Core.Ocr;

public enum ImageRefKind { ImageFile, ZipEntry, PdfPage, PdfPageImage, XlsxRenderedSheet }

public enum OcrImageFormat { Unknown, Png, Jpeg, Bmp, Gif, Tiff }

[Flags] public enum OcrLanguage { None = 0, Cjk = 1, Korean = 2, Both = 3 }
