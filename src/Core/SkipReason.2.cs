using NPOI.POIFS.FileSystem;

namespace Sylavo.Core;

public static partial class SkipReason
{
    /// <summary>
    /// A password-protected OOXML file is a CFB container holding an "EncryptedPackage" stream.
    /// Files over <see cref="EncryptedProbeMaxBytes"/>, and anything that cannot be read as such, answer false.
    /// </summary>
    private static bool LooksLikeEncryptedOfficeFile(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return false;
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > EncryptedProbeMaxBytes) return false;
            var head = new byte[CfbSignature.Length];
            if (stream.Read(head, 0, head.Length) != head.Length || !head.SequenceEqual(CfbSignature)) return false;
            stream.Position = 0;
            return new POIFSFileSystem(stream).Root.HasEntry(EncryptedPackageEntry);
        }
        catch (Exception ex)
        {
            AppLog.Debug("SkipReason.LooksLikeEncryptedOfficeFile: " + filePath, ex);
            return false;
        }
    }
}
