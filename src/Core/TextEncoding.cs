using System.Text;

namespace Sylavo.Core;

/// <summary>
/// Project-wide text-file decoding policy: a UTF-8 or UTF-16 BOM decides first; otherwise
/// strict UTF-8, falling back to CP932 (Shift_JIS) when the bytes are not valid UTF-8.
/// </summary>
public static class TextEncoding
{
    /// <summary>Registers the code-page provider so CP932 is available.</summary>
    static TextEncoding()
    {
        // A failure is logged rather than thrown, so this type still works; Cp932 then falls back
        // to UTF-8.
        // Mono has CP932 built in, and the provider asks Windows for the system code page there,
        // which breaks every later GetEncoding(0) (zip writers use it), so it is Windows-only.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        catch (Exception ex) { AppLog.Warn(nameof(TextEncoding) + "." + nameof(Encoding.RegisterProvider), ex); }
    }

    /// <summary>Decodes a byte buffer: BOM first, then strict UTF-8, then CP932. The buffer
    /// must be complete — never pass a split multi-byte sequence.</summary>
    public static string Decode(byte[] b)
    {
        // Explicit BOMs take priority over everything.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return new UTF8Encoding(false).GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);    // UTF-16 LE
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2); // UTF-16 BE
        try
        {
            // throwOnInvalid makes bad bytes throw instead of becoming U+FFFD, and that exception
            // is what selects CP932.
            return new UTF8Encoding(false, true).GetString(b);
        }
        catch (DecoderFallbackException)
        {
            // If the code-page provider is missing, this is lenient UTF-8 and invalid bytes come
            // out as replacement characters.
            return Cp932().GetString(b);
        }
    }

    /// <summary>Reads a stream fully and decodes it as UTF-8/CP932 text.</summary>
    public static string ReadAllText(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        // ToArray copies the whole stream into memory.
        return Decode(ms.ToArray());
    }

    /// <summary>
    /// Streams a file line by line, applying the same policy as <see cref="Decode"/>. The
    /// encoding is decided once for the whole file by <see cref="DetectEncoding"/>, then the
    /// lines are read from the stream without loading it all into memory.
    /// </summary>
    public static IEnumerable<string> ReadLines(Stream stream)
    {
        // This is an iterator, so detection runs on the first MoveNext, not at the call. Detection
        // reads the whole stream once more before the lines are read.
        var encoding = DetectEncoding(stream, out int bomLen);
        // Detection leaves the stream at its end; rewinding past the BOM needs a seekable stream.
        // The reader is told not to sniff BOMs again.
        stream.Position = bomLen;
        // One StreamReader over the whole file — not one per line. leaveOpen lets the
        // caller keep using (or disposing) the stream.
        using var r = new StreamReader(stream, encoding, false, DetectChunkSize, leaveOpen: true);
        string? line;
        while ((line = r.ReadLine()) != null)
            yield return line;
    }

    /// <summary>Which encoding <see cref="TextEncoding"/> decodes a file with. Plain UTF-8
    /// with or without a BOM, and an empty file, are <see cref="Utf8"/>.</summary>
    public enum Charset { Utf8, Cp932, Utf16LE, Utf16BE }

    /// <summary>Determines which encoding this app's own open/scan path would decode
    /// this file with. Determinate from the BOM when present; otherwise the file is checked
    /// with a strict UTF-8 decoder. An empty or BOM-only file is reported as
    /// <see cref="Charset.Utf8"/>.</summary>
    public static Charset DetectCharset(string filePath)
    {
        // Other processes may keep writing to or deleting the file while it is sniffed.
        using var s = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        var enc = DetectEncoding(s, out _);
        if (enc.CodePage == Encoding.Unicode.CodePage) return Charset.Utf16LE;
        if (enc.CodePage == Encoding.BigEndianUnicode.CodePage) return Charset.Utf16BE;
        // 932 comes only from Cp932(); when the provider is missing that returns UTF-8, which
        // reports as Utf8.
        return enc.CodePage == 932 ? Charset.Cp932 : Charset.Utf8;
    }

    const int DetectChunkSize = 64 * 1024;

    /// <summary>Sniffs the encoding: BOM first; otherwise the stream is fed through a strict
    /// UTF-8 decoder in <see cref="DetectChunkSize"/> chunks (the decoder carries partial
    /// multi-byte tails across chunks). An empty or BOM-only file sniffs as UTF-8; CP932 is
    /// chosen only after the strict decoder reports an invalid sequence.</summary>
    static Encoding DetectEncoding(Stream stream, out int bomLength)
    {
        var head = new byte[3];
        stream.Position = 0;
        // Fewer than 3 bytes may come back, and headRead guards every BOM test.
        int headRead = stream.Read(head, 0, 3);
        if (headRead >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
        { bomLength = 3; return new UTF8Encoding(false); }
        if (headRead >= 2 && head[0] == 0xFF && head[1] == 0xFE)
        { bomLength = 2; return Encoding.Unicode; }
        if (headRead >= 2 && head[0] == 0xFE && head[1] == 0xFF)
        { bomLength = 2; return Encoding.BigEndianUnicode; }
        bomLength = 0;
        // Rewind so the first bytes, which were not a BOM, are checked by the decoder too.
        stream.Position = 0;
        var strictUtf8 = new UTF8Encoding(false, true);
        var decoder = strictUtf8.GetDecoder();
        var buf = new byte[DetectChunkSize];
        // The decoded characters are thrown away; only whether decoding throws matters.
        var chars = new char[strictUtf8.GetMaxCharCount(DetectChunkSize)];
        try
        {
            int read;
            while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                decoder.GetChars(buf, 0, read, chars, 0);
            // The flush makes a multi-byte sequence cut off at end of file throw, which selects
            // CP932.
            decoder.GetChars(buf, 0, 0, chars, 0, flush: true);
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException)
        {
            return Cp932();
        }
    }

    /// <summary>Shift_JIS for older sources. CodePagesEncodingProvider is registered in
    /// the static constructor; if that failed, fall back to UTF-8 rather than aborting.</summary>
    static Encoding Cp932()
    {
        try { return Encoding.GetEncoding(932); }
        catch (Exception ex) { AppLog.Debug(nameof(TextEncoding) + "." + nameof(Cp932), ex); return Encoding.UTF8; }
    }
}
