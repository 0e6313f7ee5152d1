using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using Sylavo.Core;
using Sylavo.Core.Ocr;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Crimdio.Tests;

public sealed class OcrTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "crimdio-ocr-" + Guid.NewGuid().ToString("N"));

    public OcrTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>40×30, clear background, one blue 10×10 square at (5, 5).</summary>
    private static byte[] DrawPng(ImageFormat? format = null, int width = 40, int height = 30)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
            g.FillRectangle(Brushes.Blue, 5, 5, 10, 10);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, format ?? ImageFormat.Png);
        return stream.ToArray();
    }

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>As the search queues it: stamped with the file's length and time.</summary>
    private static ImageRef Stamped(ImageRef imageRef)
    {
        var info = new FileInfo(imageRef.FilePath);
        return imageRef with { FileLengthAtScan = info.Length, FileWriteUtcAtScan = info.LastWriteTimeUtc };
    }

    private static OcrImageLoadResult Load(ImageRef imageRef)
    {
        using var session = new OcrImageSession();
        return session.Load(imageRef, CancellationToken.None);
    }

    private static byte[] PixelAt(OcrImage image, int x, int y)
        => image.Bgr.Skip((y * image.Width + x) * 3).Take(3).ToArray();

    // C13: an image file found by the search is decoded to BGR pixels of its own size, clear
    // pixels laid on white, and keyed for the cache by the SHA-256 of its bytes.
    [Fact]
    public void ImageFileLoadsAsPixelsOfItsOwnSize()
    {
        var png = DrawPng();
        var path = Write("shot.png", png);
        var imageRef = Stamped(OcrImageLoader.RefsOfImageFile(path, CancellationToken.None).Single());

        var image = Load(imageRef).Image;

        Assert.NotNull(image);
        Assert.Equal((40, 30), (image!.Width, image.Height));
        Assert.Equal(new byte[] { 255, 0, 0 }, PixelAt(image, 8, 8));
        Assert.Equal(new byte[] { 255, 255, 255 }, PixelAt(image, 30, 20));
        Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(png)).Replace("-", "").ToLowerInvariant(), image.SourceHash);
    }

    // C13: a picture inside an Office or ODF file is read from its zip entry.
    [Fact]
    public void ZipEntryPictureLoads()
    {
        var path = Path.Combine(_dir, "report.docx");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("word/media/image1.png").Open())
        {
            var png = DrawPng();
            entry.Write(png, 0, png.Length);
        }

        var image = Load(Stamped(new ImageRef(path, ImageRefKind.ZipEntry, EntryName: "word/media/image1.png"))).Image;

        Assert.Equal((40, 30), (image!.Width, image.Height));
    }

    // C7/C13: a picture on a PDF page that also has text is read by its number on the page.
    [Fact]
    public void PdfPagePictureLoads()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(595, 842);
        page.AddText("caption", 12, new PdfPoint(50, 700), builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica));
        page.AddPng(DrawPng(), new PdfRectangle(50, 500, 130, 560));
        var path = Write("scan.pdf", builder.Build());

        var image = Load(Stamped(new ImageRef(path, ImageRefKind.PdfPageImage, 0, 1))).Image;

        Assert.Equal((40, 30), (image!.Width, image.Height));
    }

    // Skia reads no TIFF: .tif/.tiff files are decoded by System.Drawing instead.
    [Fact]
    public void TiffLoads()
    {
        var path = Write("fax.tif", DrawPng(ImageFormat.Tiff));

        var image = Load(Stamped(new ImageRef(path, ImageRefKind.ImageFile))).Image;

        Assert.Equal((40, 30), (image!.Width, image.Height));
        Assert.Equal(new byte[] { 255, 0, 0 }, PixelAt(image, 8, 8));
    }

    // Past OcrImageMaxPixels the picture is refused from its header, before any decoding.
    [Fact]
    public void PictureWithTooManyPixelsIsSkippedAsTooLarge()
    {
        // A BMP header that claims 8000×8000 (64 M pixels) and carries no pixels.
        var bmp = new byte[54];
        "BM"u8.ToArray().CopyTo(bmp, 0);
        BitConverter.GetBytes(54).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(8000).CopyTo(bmp, 18);
        BitConverter.GetBytes(8000).CopyTo(bmp, 22);
        BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
        BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
        var path = Write("huge.bmp", bmp);

        var result = Load(Stamped(new ImageRef(path, ImageRefKind.ImageFile)));

        Assert.Null(result.Image);
        Assert.Equal("ScanSkipTooLarge", result.SkipReasonKey);
    }

    // A picture under 10×24 px holds no readable text: skipped, only logged (no reason key).
    [Fact]
    public void TinyPictureIsSkippedWithoutReason()
    {
        var path = Write("icon.png", DrawPng(width: 20, height: 8));

        var result = Load(Stamped(new ImageRef(path, ImageRefKind.ImageFile)));

        Assert.Null(result.Image);
        Assert.Null(result.SkipReasonKey);
    }

    [Fact]
    public void UnreadableBytesAreSkippedAsCorrupt()
    {
        var path = Write("broken.png", [1, 2, 3, 4, 5, 6, 7, 8, 9]);

        var result = Load(Stamped(new ImageRef(path, ImageRefKind.ImageFile)));

        Assert.Null(result.Image);
        Assert.Equal("ScanSkipCorrupt", result.SkipReasonKey);
    }

    // A file rewritten after the scan stamped it is not read: its entries and pages may differ now.
    [Fact]
    public void FileChangedSinceScanIsNotRead()
    {
        var path = Write("shot.png", DrawPng());
        var imageRef = Stamped(new ImageRef(path, ImageRefKind.ImageFile));
        File.WriteAllBytes(path, DrawPng(width: 60));

        Assert.Null(Load(imageRef).Image);
    }

    // F6: the stored codes are "cjk" and "ko"; with none stored, the UI language decides.
    [Fact]
    public void LanguagesComeFromTheStoredCodesElseFromTheUiLanguage()
    {
        Assert.Equal(OcrLanguage.Both, OcrSettings.Parse(["ko", "cjk", "fr"]));
        Assert.Equal(OcrLanguage.None, OcrSettings.Parse(null));

        var settings = new AppSettings();
        Assert.Equal(OcrLanguage.Korean, OcrSettings.Languages(settings, AppLanguage.Korean));
        Assert.Equal(OcrLanguage.Cjk, OcrSettings.Languages(settings, AppLanguage.Japanese));
        Assert.Equal(OcrLanguage.Cjk, OcrSettings.Languages(settings, AppLanguage.English));
        settings.OcrLanguages = ["ko"];
        Assert.Equal(OcrLanguage.Korean, OcrSettings.Languages(settings, AppLanguage.ChineseSimplified));
    }

    // C13: the model files in ocr/ and the native libraries this build lays beside the exe make
    // OCR available.
    [Fact]
    public void ModelFilesWithTheBuiltNativeLibrariesArePresent()
    {
        foreach (var model in OcrModels.All) Write(model.Name, [0]);

        Assert.True(OcrModels.FilesPresent(_dir));
    }

    // C13: without its model files the engine reports itself unavailable, so the search stops
    // the image stage once instead of failing every image.
    [Fact]
    public void EngineWithoutModelsIsUnavailable()
    {
        using var engine = new OcrEngine(OcrLanguage.Cjk, _dir);

        Assert.Throws<OcrUnavailableException>(engine.Load);
    }
}
