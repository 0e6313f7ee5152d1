/*
 * Encrypts bytes with DPAPI for the current user with caller-given entropy and puts a magic prefix
 * in front, so protected data can be told apart; Unprotect checks and strips that prefix before
 * decrypting. WriteAtomic writes through a temporary file that is then moved over the target.
 */
using System.Security.Cryptography;

namespace Sylavo.Core;

/// <summary>
/// 先頭に magic を付けたうえで CurrentUser スコープ＋AdditionalEntropy の DPAPI により
/// バイト列を暗号化・復号し、ファイルへ原子的に書き込む補助。
/// </summary>
internal static class DpapiFile
{
    /// <summary>
    /// The result is the magic bytes followed by the ciphertext; exceptions from ProtectedData are
    /// not caught here.
    /// </summary>
    public static byte[]? Protect(ReadOnlySpan<byte> magic, byte[] plain, byte[] entropy)
    {
        var enc = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        var outp = new byte[magic.Length + enc.Length];
        magic.CopyTo(outp);
        enc.CopyTo(outp, magic.Length);
        return outp;
    }

    /// <summary>
    /// 復号。magic が一致しない・データが短い・復号に失敗した場合は null を返す。
    /// </summary>
    public static byte[]? Unprotect(ReadOnlySpan<byte> magic, byte[] raw, byte[] entropy)
    {
        // Data exactly as long as magic holds no ciphertext, so it is rejected along with a wrong
        // prefix.
        if (raw.Length <= magic.Length || !raw.AsSpan(0, magic.Length).SequenceEqual(magic))
        {
            return null;
        }
        try
        {
            // Only the bytes after the prefix are decrypted, and the same entropy as in Protect is
            // needed or decryption fails.
            return ProtectedData.Unprotect(raw[magic.Length..], entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException ex)
        {
            AppLog.Debug("DpapiFile.Unprotect", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// ファイルへの原子書き込み。CreateNew で一時ファイルを作って置き換え、失敗時は一時ファイルを掃除して例外を再送出する。
    /// </summary>
    public static void WriteAtomic(string path, string tempPath, byte[] bytes)
    {
        try
        {
            // CreateNew throws if tempPath already exists; that failure reaches the catch below,
            // which deletes the temp file and rethrows.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
            }
            // The stream is closed by the using block before the move, so the target is replaced
            // only once every byte is written.
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception)
        {
            try
            {
                // Cleanup errors are only logged so that the original exception, not the cleanup
                // one, is rethrown.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLog.Debug("DpapiFile.WriteAtomic(tmp cleanup)", ex.GetType().Name);
            }
            throw;
        }
    }
}
