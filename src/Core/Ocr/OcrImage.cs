namespace Sylavo.Core.Ocr;

/// <summary>
/// A decoded picture ready for recognition: 8-bit BGR pixels, row by row, no padding.
/// Width and Height are the source image's own pixels, the space OcrLine boxes are given in.
/// </summary>
public sealed class OcrImage
{
    public OcrImage(int width, int height, byte[] bgr, string? sourceHash)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (bgr.Length != (long)width * height * 3) throw new ArgumentException("pixel buffer size", nameof(bgr));
        Width = width;
        Height = height;
        Bgr = bgr;
        SourceHash = sourceHash;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgr { get; }

    /// <summary>SHA-256 (lowercase hex) of the bytes the picture came from; the OCR cache key. Null: not cacheable.</summary>
    public string? SourceHash { get; }
}

/// <summary>What loading one ImageRef gave: the image, or why it was skipped.</summary>
public sealed record OcrImageLoadResult(OcrImage? Image, string LogReason, string? SkipReasonKey)
{
    public static OcrImageLoadResult Loaded(OcrImage image) => new(image, "", null);

    /// <summary>With no key the skip is only logged; with one the file shows up in the skipped list.</summary>
    public static OcrImageLoadResult Skip(string logReason, string? skipReasonKey = null) => new(null, logReason, skipReasonKey);
}
