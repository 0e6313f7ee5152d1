/*
 * Probes a file for the OLE2 compound-file container holding an EncryptedPackage stream, the form
 * password-protected OOXML files take, and answers false on any error.
 */
using NPOI.POIFS.FileSystem;

namespace Sylavo.Core;

public static partial class SkipReason
{
    /// <summary>
    /// パスワード付きの Office ファイルに見えるか。OOXML の暗号化ファイルは CFB（OLE2）の入れ物に
    /// EncryptedPackage を持つ。読めない・大きすぎるときは false。
    /// </summary>
    internal static bool LooksLikeEncryptedOfficeFile(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return false;
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length > EncryptedProbeMaxBytes) return false;
            var head = new byte[CfbSignature.Length];
            // Checking the signature first rejects zip-based and other files after a few bytes; a
            // short read also counts as no match.
            if (stream.Read(head, 0, head.Length) != head.Length || !head.SequenceEqual(CfbSignature)) return false;
            // The parser is handed the stream rewound to its start.
            stream.Position = 0;
            var fs = new POIFSFileSystem(stream);
            return fs.Root.HasEntry(EncryptedPackageEntry);
        }
        catch (Exception ex)
        {
            AppLog.Debug("SkipReason.LooksLikeEncryptedOfficeFile: " + filePath, ex);
            return false;
        }
    }
}
