using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Sylavo.Core.Ocr;

/// <summary>
/// Encrypted OCR-result cache rooted at `AppInfo.OcrCacheFolder`.
///
/// Key: SHA-256 of the original bytes combined with `EngineTag()` and the
/// model identity. Deliberately no file name, size or path, so the same
/// scan saved in another folder lands on the same entry. Changing a render
/// size, or any other constant in the tag, changes the key - which reuses
/// nothing produced by the old pipeline without having to delete anything.
///
/// It is not a security boundary, and it does not need to be: the value
/// stored is recognised text from the user's own files. DPAPI is the sole
/// protection - the same choice as `PeopleCache`. Tampering is rejected by
/// the unprotect, and a bad entry is discarded without surfacing any text.
///
/// Every failure path returns null/false and logs a type name only, so the
/// caller falls back to recognising for real.
/// </summary>
public sealed partial class OcrCache
{
    public const string FolderName = "ocr-cache";

    public OcrCache(string root, long maxBytes = Limits.OcrCacheMaxBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        if (!Path.IsPathFullyQualified(root))
        {
            throw new ArgumentException("root must be a fully qualified path", nameof(root));
        }
        // Normalised and trimmed so that IsInsideRoot can append exactly one separator to Root.
        var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Trim and Clear delete under this root, so a root that is not named ocr-cache is refused
        // outright rather than walked.
        if (!string.Equals(Path.GetFileName(trimmed), FolderName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"root folder name must be {FolderName}", nameof(root));
        }
        // Zero is allowed: Trim then evicts every completed entry.
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        Root = trimmed;
        MaxBytes = maxBytes;
    }

    /// <summary>
    /// AppInfo.OcrCacheFolder must end in "ocr-cache", or the constructor throws.
    /// </summary>
    public static OcrCache ForCurrentUser() => new(AppInfo.OcrCacheFolder);

    public string Root { get; }
    public long MaxBytes { get; }

    /// <summary>On-disk format version, which is what Magic carries.</summary>
    private const byte FormatVersion = 1;

    /// <summary>
    /// Algorithm version: orientation handling, render size, the scale
    /// thresholds and the detection post-processing. Bump whenever any of
    /// those change in a way the engine tag does not already carry.
    /// </summary>
    public const int EngineVersion = 1;

    /// <summary>
    /// Because FormatVersion is part of the magic, a bump makes old entries fail to unprotect and
    /// be discarded on their next read.
    /// </summary>
    private static readonly byte[] Magic = [(byte)'C', (byte)'R', (byte)'O', (byte)'C', FormatVersion, 0];

    /// <summary>Entropy for the DPAPI wrap.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Sylavo/OcrCache/v1");

    /// <summary>
    /// Model-id component: the file SHA-256 of the detector, the classifier
    /// and every recogniser the languages pull in, and nothing else.
    /// </summary>
    public static string ModelId(OcrLanguage languages)
    {
        if (languages == OcrLanguage.None)
        {
            // `None` means the CJK model, the same as `Warmup` and `RapidRecognizer`.
            languages = OcrLanguage.Cjk;
        }
        var sb = new StringBuilder();
        sb.Append("det=").Append(OcrModels.Det.Sha256).Append(";cls=").Append(OcrModels.Cls.Sha256);
        // Components are appended in a fixed order, so the same language set always produces the
        // same string.
        if (languages.HasFlag(OcrLanguage.Cjk))
        {
            sb.Append(";cjk=").Append(OcrModels.RecCjk.Sha256).Append('/').Append(OcrModels.DictCjk.Sha256);
        }
        if (languages.HasFlag(OcrLanguage.Korean))
        {
            sb.Append(";ko=").Append(OcrModels.RecKorean.Sha256).Append('/').Append(OcrModels.DictKorean.Sha256);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The engine component of the key: the constants that change what the
    /// same bytes recognise to - upscale threshold, working pixel cap,
    /// detection side cap, PDF render DPI and the minimum-scale retry.
    /// `EngineVersion` is the one number to bump by hand.
    /// </summary>
    internal static string EngineTag() => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"e{EngineVersion};up<1024;work<=16777216;det<=2560;pdf=200dpi;min=10x24");

    /// <summary>The cache key. Only here so callers and tests share one spelling.</summary>
    public static string KeyOf(string sourceHash, OcrLanguage languages)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceHash);
        // FormatVersion, the engine tag and the model identity all feed the hash, so changing any
        // of them moves every key at once.
        var material =
            $"crimdio-ocr-cache|f{FormatVersion}|{EngineTag()}|{ModelId(languages)}|{sourceHash}";
        // Lowercase hex, 64 characters: IsKey and the entry and temp regexes accept only
        // lowercase, so any other spelling would never be stored or found.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    private const string EntryExtension = ".ocr";
    private const string TempExtension = ".tmp";

    /// <summary>SHA-256 in bytes.</summary>
    private const int KeyBytes = 32;

    /// <summary>
    /// No result for a 100 MB input is anywhere near this. A file larger than
    /// this is corrupt or hostile, and is discarded before it is read.
    /// </summary>
    private const int MaxEntryFileBytes = 16 * 1024 * 1024;

    // Bounds the reader checks before each allocation.
    private const int MaxLines = 100_000;
    private const int MaxLineBytes = 1024 * 1024;

    /// <summary>
    /// Entries untouched for this long and still under <c>.tmp</c> were left
    /// by a crash between the writing and the commit - a finished entry can
    /// never carry that name.
    /// </summary>
    private static readonly TimeSpan StaleTempAge = TimeSpan.FromHours(1);

    /// <summary>
    /// The bucket directory names. Only files of these shapes are ever deleted,
    /// so nothing here can touch a user file even if another tool shares the root.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex BucketName();
    private static partial Regex BucketName() => BucketNameRegex;
    private static readonly Regex BucketNameRegex = new("^[0-9a-f]{2}$", RegexOptions.CultureInvariant);

    [GeneratedRegex("^[0-9a-f]{64}\\.ocr$", RegexOptions.CultureInvariant)]
    private static partial Regex EntryName();
    private static partial Regex EntryName() => EntryNameRegex;
    private static readonly Regex EntryNameRegex = new("^[0-9a-f]{64}\\.ocr$", RegexOptions.CultureInvariant);

    [GeneratedRegex("^[0-9a-f]{64}\\.[0-9a-f]{32}\\.tmp$", RegexOptions.CultureInvariant)]
    private static partial Regex TempName();
    private static partial Regex TempName() => TempNameRegex;
    private static readonly Regex TempNameRegex = new("^[0-9a-f]{64}\\.[0-9a-f]{32}\\.tmp$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Two trim calls over one cap would evict twice; one at a time is enough,
    /// so a second caller returns at once instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim TrimGate = new(1, 1);

    /// <summary>
    /// The entry payload (inside the DPAPI wrap): key bytes, line count, then
    /// per line the four coordinates and a length-prefixed UTF-8 string. The
    /// key is re-checked on read even though the path already carries it.
    /// </summary>
    internal static byte[] Serialize(string key, IReadOnlyList<OcrLine> lines)
    {
        using var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Convert.FromHexString(key));
            writer.Write(lines.Count);
            foreach (var line in lines)
            {
                // Field order must match the reads in Deserialize exactly.
                writer.Write(line.Left);
                writer.Write(line.Top);
                writer.Write(line.Right);
                writer.Write(line.Bottom);
                // A null Text is stored as empty and reads back as an empty string.
                var text = Encoding.UTF8.GetBytes(line.Text ?? string.Empty);
                writer.Write(text.Length);
                writer.Write(text);
            }
        }
        // The writer has been disposed by this point, so everything it wrote is flushed before the
        // copy.
        return body.ToArray();
    }

    /// <summary>
    /// The lines on success, <c>null</c> for anything malformed. Size bounds
    /// are checked before each allocation, the same shape as
    /// <c>PeopleCache.Deserialize</c>.
    /// </summary>
    internal static IReadOnlyList<OcrLine>? Deserialize(byte[] plain, string key)
    {
        try
        {
            Span<byte> span = plain;
            // The key prefix plus the 4-byte line count must both be present before anything is
            // read.
            if (span.Length < KeyBytes + 4
                || !span[..KeyBytes].SequenceEqual(Convert.FromHexString(key)))
            {
                return null;
            }
            var offset = KeyBytes;
            // Little-endian to match BinaryWriter, which always writes that order.
            var lineCount = BinaryPrimitives.ReadInt32LittleEndian(span[offset..]);
            offset += 4;
            if (lineCount < 0 || lineCount > MaxLines)
            {
                return null;
            }
            // Capacity is capped at 1024 so that a claimed count of up to MaxLines allocates
            // nothing until the bytes back it up.
            var lines = new List<OcrLine>(Math.Min(lineCount, 1024));
            for (var i = 0; i < lineCount; i++)
            {
                // 20 bytes is the four coordinates plus the text length prefix, at 4 bytes each.
                if (span.Length - offset < 20)
                {
                    return null;
                }
                var left = BinaryPrimitives.ReadInt32LittleEndian(span[offset..]);
                var top = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 4)..]);
                var right = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 8)..]);
                var bottom = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 12)..]);
                var textLength = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 16)..]);
                offset += 20;
                // The length is bounded and checked against the remaining bytes before the string
                // is decoded.
                if (textLength < 0 || textLength > MaxLineBytes || span.Length - offset < textLength)
                {
                    return null;
                }
                // Invalid UTF-8 becomes replacement characters here rather than an exception.
                var text = Encoding.UTF8.GetString(span.Slice(offset, textLength));
                offset += textLength;
                lines.Add(new OcrLine(text, left, top, right, bottom));
            }
            // Trailing bytes after the last line make the entry malformed, not merely longer.
            if (offset != span.Length)
            {
                return null;
            }
            return lines;
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            // Only the exception type is logged, never any of the payload.
            AppLog.Debug("OcrCache.Deserialize", e.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// With the key "ab" followed by 62 more characters, the path is Root/ab/ followed by the full
    /// key and ".ocr".
    /// </summary>
    internal string PathOf(string key)
    {
        // Two-character prefix so thousands of entries never share one flat
        // directory.
        return Path.Combine(Root, key[..2], key + EntryExtension);
    }

    /// <summary>The cached lines for <paramref name="key"/>, or null on any miss or failure.</summary>
    public IReadOnlyList<OcrLine>? TryGet(string key)
    {
        if (!IsKey(key))
        {
            return null;
        }
        var path = PathOf(key);
        byte[] wrapped;
        try
        {
            // A file deleted between this check and the open surfaces as an IOException and is
            // treated as a miss.
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }
            // Oversized files are deleted without being read at all.
            if (info.Length > MaxEntryFileBytes)
            {
                Discard(path, "too large");
                return null;
            }
            // Sharing with both writers and deleters lets a concurrent Put or Trim go ahead while
            // this read holds the file open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                wrapped = new byte[stream.Length];
                // A file that shrinks after the open throws EndOfStreamException, an IOException,
                // and counts as a miss.
                stream.ReadExactly(wrapped);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Debug("OcrCache.TryGet", e.GetType().Name);
            return null;
        }
        var plain = DpapiFile.Unprotect(Magic, wrapped, Entropy);
        if (plain is null)
        {
            Discard(path, "unprotect failed or version mismatch");
            return null;
        }
        var lines = Deserialize(plain, key);
        if (lines is null)
        {
            Discard(path, "corrupt");
            return null;
        }
        // Refreshed only after a full decode, so a bad entry never looks recently used.
        Touch(path);
        return lines;
    }

    /// <summary>Stores the lines under <paramref name="key"/>. False on any failure; the cache is optional.</summary>
    public bool Put(string key, IReadOnlyList<OcrLine> lines)
    {
        if (!IsKey(key))
        {
            return false;
        }
        var path = PathOf(key);
        try
        {
            // Protected before the bucket is created, so a failed protect leaves no empty
            // directory behind.
            var wrapped = DpapiFile.Protect(Magic, Serialize(key, lines), Entropy);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The name is the key, 32 hex characters from a GUID, and ".tmp", which is exactly the
            // TempName shape, so a crash leftover is found by Trim; the GUID keeps two Puts of one
            // key from sharing a temp file.
            var temp = Path.Combine(Path.GetDirectoryName(path)!,
                key + "." + Guid.NewGuid().ToString("N") + TempExtension);
            DpapiFile.WriteAtomic(path, temp, wrapped);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException or NotSupportedException)
        {
            AppLog.Warn("OcrCache.Put", e.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Marks a hit as recently used, throttled to
    /// <see cref="Limits.OcrCacheTouchInterval"/>. A failed stamp still returns
    /// the hit - LRU order is the only thing it would protect.
    /// </summary>
    private static void Touch(string path)
    {
        try
        {
            var now = DateTime.UtcNow;
            // Throttled so that frequent hits do not rewrite the timestamp each time; a timestamp
            // in the future is not stamped until the interval has passed.
            if (now - File.GetLastWriteTimeUtc(path) >= Limits.OcrCacheTouchInterval)
            {
                File.SetLastWriteTimeUtc(path, now);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Debug("OcrCache.Touch", e.GetType().Name);
        }
    }

    private static void Discard(string path, string reason)
    {
        // No text, hash or path content: only that an entry went bad.
        AppLog.Info("OcrCache", $"discarded a saved result ({reason})");
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Debug("OcrCache.Discard", e.GetType().Name);
        }
    }

    // ---- maintenance (the 設定 screen's row) -------------------------------

    /// <summary>Total size of the completed entries, for the Settings row.</summary>
    public long GetTotalBytes()
    {
        long total = 0;
        foreach (var entry in EnumerateOwnFiles())
        {
            // Temps are left out, so this figure can fall below the actual disk use.
            if (entry.IsTemp)
            {
                continue;
            }
            try
            {
                total += entry.Info.Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Debug("OcrCache.GetTotalBytes", e.GetType().Name);
            }
        }
        return total;
    }

    /// <summary>
    /// Evicts least-recently-used entries until the total is under
    /// <see cref="MaxBytes"/>, and deletes stale <c>.tmp</c> leftovers
    /// regardless of the total. Run on a worker thread.
    /// </summary>
    public int Trim()
    {
        // A return of 0 here means another trim is running, not that nothing was over the cap.
        if (!TrimGate.Wait(0))
        {
            return 0;
        }
        try
        {
            var now = DateTime.UtcNow;
            var removed = 0;
            var completed = new List<FileInfo>();
            long total = 0;
            foreach (var entry in EnumerateOwnFiles())
            {
                if (entry.IsTemp)
                {
                    // Stale temps go whatever the total is, and no temp counts toward the total.
                    if (now - entry.Info.LastWriteTimeUtc >= StaleTempAge && TryDelete(entry.Info))
                    {
                        removed++;
                    }
                    continue;
                }
                completed.Add(entry.Info);
                total += entry.Info.Length;
            }
            // Under the cap, only the stale temps removed above are reported.
            if (total <= MaxBytes)
            {
                return removed;
            }
            // Oldest timestamp first, path-ordinal ties. Writing many entries
            // in a burst can give many files one timestamp: the order is then
            // decided by name instead of by filesystem enumeration.
            // A hit refreshes the timestamp (Touch), so "oldest" means
            // "least recently used".
            var ordered = completed.OrderBy(e => e.LastWriteTimeUtc)
                .ThenBy(e => e.Name, StringComparer.Ordinal);
            foreach (var info in ordered)
            {
                if (total <= MaxBytes)
                {
                    break;
                }
                var length = info.Length;
                // A failed delete leaves the total unchanged, so the loop moves on to the next
                // entry and may finish still over the cap.
                if (TryDelete(info))
                {
                    total -= length;
                    removed++;
                }
            }
            AppLog.Info("OcrCache.Trim", $"removed {removed} file(s)");
            return removed;
        }
        finally
        {
            // Released in finally so that an exception during the walk cannot lock out every later
            // trim.
            TrimGate.Release();
        }
    }

    /// <summary>Removes every entry and bucket the cache created. For the Settings screen.</summary>
    public int Clear()
    {
        var removed = 0;
        var buckets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in EnumerateOwnFiles())
        {
            if (TryDelete(entry.Info))
            {
                removed++;
            }
            // The bucket is recorded even when the delete failed; the emptiness check below
            // decides whether it goes.
            if (entry.Info.DirectoryName is { } bucket)
            {
                buckets.Add(bucket);
            }
        }
        foreach (var bucket in buckets)
        {
            try
            {
                // Only empty ones: a bucket a racing Put has just written
                // into must not be yanked out from under it.
                if (Directory.Exists(bucket) && !Directory.EnumerateFileSystemEntries(bucket).Any())
                {
                    Directory.Delete(bucket, recursive: false);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Debug("OcrCache.Clear(dir)", e.GetType().Name);
            }
        }
        AppLog.Info("OcrCache.Clear", $"removed {removed} file(s)");
        return removed;
    }

    private static bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Debug("OcrCache.Delete", e.GetType().Name);
            return false;
        }
    }

    private readonly record struct EntryFile(FileInfo Info, bool IsTemp);

    /// <summary>
    /// Every file under the root whose shape this cache itself wrote: level-1
    /// buckets, complete entries and partial writes.
    ///
    /// Shape-gated rather than folder-gated, so nothing foreign that shares
    /// the root is ever touched.
    /// </summary>
    /// <remarks>
    /// Reparse points are skipped at every level, so a link inside the cache
    /// never leads the walk outside it.
    /// </remarks>
    private IEnumerable<EntryFile> EnumerateOwnFiles()
    {
        var root = new DirectoryInfo(Root);
        // A root that is itself a link yields nothing.
        if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            yield break;
        }
        DirectoryInfo[] children;
        try
        {
            // Only one level of directories is read; buckets are never descended past their files.
            children = root.GetDirectories();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Debug("OcrCache.Enumerate", e.GetType().Name);
            yield break;
        }
        foreach (var bucket in children)
        {
            if (!BucketName().IsMatch(bucket.Name) || bucket.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }
            FileInfo[] files;
            try
            {
                files = bucket.GetFiles();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Debug("OcrCache.Enumerate", e.GetType().Name);
                continue;
            }
            foreach (var file in files)
            {
                if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }
                // An entry must sit in the bucket named by its own first two characters; a
                // misplaced file is never counted, evicted or cleared.
                var isEntry = EntryName().IsMatch(file.Name)
                    && file.Name.StartsWith(bucket.Name, StringComparison.Ordinal);
                var isTemp = !isEntry
                    && TempName().IsMatch(file.Name)
                    && file.Name.StartsWith(bucket.Name, StringComparison.Ordinal);
                if (!isEntry && !isTemp)
                {
                    continue;
                }
                // A second check on the resolved path, after the name checks.
                if (!IsInsideRoot(file.FullName))
                {
                    continue;
                }
                yield return new EntryFile(file, isTemp);
            }
        }
    }

    /// <summary>True when <paramref name="fullPath"/> lies under <see cref="Root"/>.</summary>
    private bool IsInsideRoot(string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        // Appending the separator keeps a sibling such as "ocr-cache2" from passing the prefix
        // test; Root was trimmed of its trailing separator in the constructor, so the separator is
        // never doubled.
        return full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsKey(string key)
    {
        // Checked before PathOf builds a path: exactly 64 lowercase hex characters, so the key
        // cannot carry a separator or "..", and key[..2] always exists.
        return key.Length == KeyBytes * 2 && EntryName().IsMatch(key + EntryExtension);
    }
}
