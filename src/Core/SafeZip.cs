/*
 * Opens a zip archive for reading and rejects it before any entry is extracted if the entry count,
 * the running total of declared uncompressed sizes, or a large entry's compression ratio exceeds
 * its limit.
 */
using System.IO.Compression;

namespace Sylavo.Core;

/// <summary>
/// Office/ODF パッケージ（zip）を開く窓口。エントリ数・解凍後サイズ・圧縮率の上限を開く時点で確かめ、
/// 超えたものは <see cref="LimitExceededException"/> で止める（zip 爆弾対策）。
/// </summary>
public static class SafeZip
{
    /// <summary>上限超過。<see cref="ReasonKey"/> はスキップ理由のローカライズ キー。</summary>
    public sealed class LimitExceededException(string message) : Exception(message)
    {
        public string ReasonKey => SkipReason.TooLarge;
    }

    /// <summary>読み取り専用で開き、中央ディレクトリの申告値を上限と照らす。</summary>
    public static ZipArchive Open(Stream stream)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        try
        {
            if (zip.Entries.Count > Limits.ZipMaxEntries)
                throw new LimitExceededException($"zip entries {zip.Entries.Count} > {Limits.ZipMaxEntries}");
            long total = 0;
            foreach (var e in zip.Entries)
            {
                // The running total fails at the first entry that pushes it past the limit; a
                // compressed length of 0 is treated as 1 in the ratio test.
                total += e.Length;
                if (total > Limits.ZipMaxTotalUncompressedBytes)
                    throw new LimitExceededException($"zip uncompressed total > {Limits.ZipMaxTotalUncompressedBytes}");
                // Small entries may compress very well without harm, so only large ones are checked.
                if (e.Length >= Limits.ZipRatioCheckMinBytes
                    && e.Length > Math.Max(e.CompressedLength, 1) * Limits.ZipMaxCompressionRatio)
                    throw new LimitExceededException($"zip entry {e.FullName} ratio > {Limits.ZipMaxCompressionRatio}");
            }
            return zip;
        }
        catch
        {
            // On any failure the archive is disposed and the exception rethrown; on success the
            // caller owns the archive and must dispose it.
            zip.Dispose();
            throw;
        }
    }
}
