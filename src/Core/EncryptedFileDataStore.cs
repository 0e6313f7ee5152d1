/*
 * Implements the Google API IDataStore by keeping each key and type pair in its own file under
 * FolderPath, named from the type's full name and the key. Values are serialized to JSON,
 * encrypted with DPAPI for the current user with a fixed entropy, prefixed with Magic, written to
 * a .tmp file and moved over the target. ReadJson tells encrypted files from plain ones by that
 * prefix; a plain file holding a JSON object is re-saved encrypted and its text still returned.
 * Read, decrypt and deserialize failures give default instead of throwing, and LogName hides
 * account ids in log messages.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace Sylavo.Core;

/// <summary>
/// 保存内容をファイル単位で CurrentUser スコープの DPAPI により暗号化する IDataStore 実装。
/// 先頭 magic で暗号化済みかを判定し、平文の旧形式ファイルは読み込み時に暗号化して保存し直す。
/// </summary>
public sealed class EncryptedFileDataStore : IDataStore
{
    /// <summary>
    /// Byte order mark that may lead a plain UTF-8 file; it is trimmed before the JSON check.
    /// </summary>
    private const char Bom = '\uFEFF';

    /// <summary>
    /// Files must start with exactly these bytes to count as encrypted; a file with any other
    /// prefix is read as plain text and then rejected by the JSON object check.
    /// </summary>
    private static readonly byte[] Magic = [0x43, 0x52, 0x44, 0x50, 0x01, 0x00]; // "CRDP" + 版
    /// <summary>
    /// The same entropy is used to encrypt and decrypt, so changing it makes existing files fail in
    /// Decrypt, which then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Sylavo/GoogleToken/v1");

    /// <summary>保存フォルダ。</summary>
    public string FolderPath { get; }

    public EncryptedFileDataStore(string folderPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(folderPath);
        FolderPath = folderPath;
        // The folder is created up front so later writes into it do not fail on a missing
        // directory.
        Directory.CreateDirectory(folderPath);
    }

    /// <inheritdoc />
    public Task StoreAsync<T>(string key, T value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var json = NewtonsoftJsonSerializer.Instance.Serialize(value);
        WriteEncrypted(FilePath<T>(key), json);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<T?> GetAsync<T>(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = FilePath<T>(key);
        var json = ReadJson(path);
        if (json is null)
        {
            // A missing, empty, unreadable or undecryptable file reads as default rather than an
            // exception.
            return Task.FromResult<T?>(default);
        }
        try
        {
            // Deserialization errors are logged and turned into default as well.
            return Task.FromResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(json));
        }
        catch (Exception ex)
        {
            AppLog.Warn("EncryptedFileDataStore.GetAsync: " + LogName(path), ex);
            return Task.FromResult<T?>(default);
        }
    }

    /// <inheritdoc />
    public Task DeleteAsync<T>(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = FilePath<T>(key);
        // Deleting a key that has no file does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ClearAsync()
    {
        if (Directory.Exists(FolderPath))
        {
            // Every top-level file in the folder is deleted, including leftover .tmp files;
            // subfolders are not touched.
            foreach (var file in Directory.GetFiles(FolderPath))
            {
                File.Delete(file);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 型名とキーから保存ファイル名を組み立てる。
    /// </summary>
    public static string GenerateStoredKey(string key, Type t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // For key "user" and type System.String the name is "System.String-user"; the key is used
        // as given, without changing any characters.
        return t.FullName + "-" + key;
    }

    /// <summary>
    /// ファイルを読み JSON 文字列を返す。無い・空・復号できない・JSON オブジェクトでない場合は null。
    /// 平文の旧形式は暗号化して保存し直したうえで内容を返す。
    /// </summary>
    public static string? ReadJson(string filePath)
    {
        byte[] raw;
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            raw = File.ReadAllBytes(filePath);
        }
        catch (Exception ex)
        {
            AppLog.Warn("EncryptedFileDataStore.ReadJson(open): " + LogName(filePath), ex);
            return null;
        }
        // An empty file yields null and is not rewritten.
        if (raw.Length == 0)
        {
            return null;
        }
        if (IsEncrypted(raw))
        {
            return Decrypt(raw, filePath);
        }
        // Plain path: the bytes are decoded as UTF-8 with a leading BOM removed.
        var text = Encoding.UTF8.GetString(raw).TrimStart(Bom);
        if (!IsJsonObject(text))
        {
            AppLog.Warn("EncryptedFileDataStore.ReadJson: " + LogName(filePath), "トークンファイルを解釈できませんでした（破損の可能性）。再認可が必要です。");
            return null;
        }
        try
        {
            // If re-saving fails it is only logged, and the plain text is still returned.
            WriteEncrypted(filePath, text);
            AppLog.Info("EncryptedFileDataStore.ReadJson: " + LogName(filePath), "旧形式（平文）のトークンを暗号化して保存し直しました。");
        }
        catch (Exception ex)
        {
            AppLog.Warn("EncryptedFileDataStore.ReadJson(migrate): " + LogName(filePath), ex);
        }
        return text;
    }

    /// <summary>
    /// ログ用のファイル名。"-acct-" に続くアカウント部分を SHA-256 の先頭 8 桁に置き換えて匿名化する。
    /// </summary>
    public static string LogName(string filePath)
    {
        var name = Path.GetFileName(filePath);
        var i = name.IndexOf("-acct-", StringComparison.Ordinal);
        if (i < 0)
        {
            return name;
        }
        // The account part starts right after "-acct-".
        var start = i + "-acct-".Length;
        var end = start;
        // The scan stops at the first character that is not an ASCII letter, digit, '-' or '_',
        // such as the '.' of an extension.
        while (end < name.Length && (char.IsAsciiLetterOrDigit(name[end]) || name[end] is '-' or '_'))
        {
            end++;
        }
        if (name[(i + 1)..end].EndsWith("-pending", StringComparison.Ordinal))
        {
            // A trailing "-pending" is left visible and kept out of the hashed part.
            end -= "-pending".Length;
        }
        // The hashed id includes the leading "acct-", e.g. "X-acct-u123-pending.json" hashes
        // "acct-u123" and becomes "X-acct#" plus 8 lowercase hex digits plus "-pending.json".
        var id = name[(i + 1)..end];
        var tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..8].ToLowerInvariant();
        return name[..(i + 1)] + "acct#" + tag + name[end..];
    }

    private string FilePath<T>(string key) => Path.Combine(FolderPath, GenerateStoredKey(key, typeof(T)));

    /// <summary>
    /// At least one byte must follow the prefix for a file to count as encrypted.
    /// </summary>
    private static bool IsEncrypted(byte[] raw) =>
        raw.Length > Magic.Length && raw.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    private static string? Decrypt(byte[] raw, string filePath)
    {
        try
        {
            // Only CryptographicException is caught; the decrypted bytes are decoded as UTF-8
            // without a JSON check.
            var plain = ProtectedData.Unprotect(raw[Magic.Length..], Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException ex)
        {
            AppLog.Warn("EncryptedFileDataStore.Decrypt: " + LogName(filePath), ex);
            return null;
        }
    }

    private static void WriteEncrypted(string path, string json)
    {
        var dir = Path.GetDirectoryName(path);
        // ReadJson can pass any path, so the directory is created here too.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        var plain = Encoding.UTF8.GetBytes(json);
        var enc = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        var outp = new byte[Magic.Length + enc.Length];
        Magic.CopyTo(outp);
        enc.CopyTo(outp, Magic.Length);
        var tmp = path + ".tmp";
        try
        {
            // A leftover .tmp is removed first; if that fails it is only logged, and WriteAllBytes
            // then overwrites it or throws.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("EncryptedFileDataStore.WriteEncrypted(tmp cleanup)", ex);
        }
        File.WriteAllBytes(tmp, outp);
        // The target is replaced only after the whole ciphertext is on disk, so a failed write
        // leaves the previous file in place.
        File.Move(tmp, path, overwrite: true);
    }

    private static bool IsJsonObject(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Arrays, strings, numbers and literals are rejected, e.g. "[1]" gives false, as does
            // text that does not parse.
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
