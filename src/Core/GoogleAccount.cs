/*
 * Turns a Google account address into a stable, length-capped key for naming per-account files,
 * with Legacy ("user") as the fallback when no key can be made. ForEmail normalizes the address,
 * Base64URL-encodes its UTF-8 bytes and adds the "acct-" prefix. FromKey reverses this and accepts
 * a key only if decoding, re-normalizing and re-encoding reproduce it exactly, so a valid key maps
 * back to one address. Both paths share NormalizeEmail and the MaxEncodedLength cap.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Sylavo.Core;

/// <summary>
/// Google連携を「どのアカウントに対しての連携か」へ紐づける、専用の値型。
/// メールアドレスをそのままファイル名などに使う前に、文字として安全で長さの上限もある値へ変換する。
/// アドレスから鍵を作れない時は
/// <see cref="Legacy"/>（従来の<c>user</c>の鍵を使い続ける、単一アカウント相当の状態）。
///
/// この型はOSに依存しないため、Linux側のテストから直接確かめられる。
/// </summary>
public sealed record GoogleAccount {
    /// <summary>アカウント情報が分からない・切り分けられない時の鍵。</summary>
    public const string LegacyKey = "user";

    /// <summary>紐づけ済みアカウントの鍵の接頭辞。続く部分はBase64URLなので英数字と<c>-</c><c>_</c>だけで成る。</summary>
    const string AccountKeyPrefix = "acct-";

    /// <summary>受け付けるメールアドレスの長さの上限。これを超えた入力は保持しない。</summary>
    public const int MaxEmailLength = 254;

    /// <summary>
    /// Base64URLにした部分（<c>acct-</c>を除く）の最大長。<see cref="ForEmail"/>と<see cref="FromKey"/>の
    /// 両方がここを見るため、復元する入口でもこの上限を超えた鍵は受け付けない。
    /// </summary>
    internal const int MaxEncodedLength = 180;

    // 厳密な形式検証はせず、鍵として使う前に、空白と明らかな非値だけを落とすのに留める。
    static readonly Regex EmailPattern = new(@"\A[^@\s]+@[^@\s]+\.[^@\s]+\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// 従来の単一アカウント相当の、アドレスを持たない状態。
    /// <c>null</c>を入れたりnullチェックをばらまいたりせず、常に存在する値として持たせている。
    /// </summary>
    public static GoogleAccount Legacy { get; } = new(LegacyKey, email: null);

    /// <summary>
    /// ファイルを分けるための鍵。Legacyなら<c>user</c>、それ以外は<c>acct-</c>にBase64URLのアドレスを続けた形。
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// 正規化済み（小文字化・前後の空白除去済み）のアドレス。Legacyでは null。
    /// </summary>
    public string? Email { get; }

    /// <summary>
    /// Legacy（アドレスを持たない）かどうか。
    /// </summary>
    public bool IsLegacy => Email == null;

    /// <summary>
    /// 保留中の認証情報の保存先に使う鍵。Legacyの場合は<c><see cref="LegacyKey"/>-pending</c>になる。
    /// </summary>
    public string PendingKey => Key + "-pending";

    /// <summary>
    /// ログに出す識別子。Legacyでは<c>user</c>をそのまま使う。それ以外は鍵の
    /// SHA-256の先頭8桁を返し、ログからアドレス（個人情報）を外しつつ、
    /// アカウント同士だけは区別できる形にする。
    /// </summary>
    public string LogId => IsLegacy
        ? LegacyKey
        : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Key))).Substring(0, 8).ToLowerInvariant();

    /// <summary>
    /// The constructor is private, so instances come only from Legacy, ForEmail or FromKey. Record
    /// equality compares Key and Email, so two accounts built from the same address are equal.
    /// </summary>
    GoogleAccount(string key, string? email) { Key = key; Email = email; }

    /// <summary>
    /// アドレスからアカウントを作る。鍵にできないアドレスの場合は<see cref="Legacy"/>を返す。
    /// </summary>
    public static GoogleAccount ForEmail(string? email) {
        string? normalized = NormalizeEmail(email);
        // Empty, over-long or malformed input falls back to Legacy rather than throwing.
        if (normalized == null) return Legacy;

        // UTF-8にすると日本語のアドレスは1文字が複数バイトになるため、エンコード後の長さで見る
        string encoded = Base64UrlEncode(normalized);
        // Unpadded Base64 gives 4 characters per 3 bytes, so 180 characters hold at most 135 UTF-8
        // bytes. For example, a 150-byte address encodes to 200 characters and is refused here
        // even though it is under MaxEmailLength.
        if (encoded.Length > MaxEncodedLength) {
            AppLog.Warn("GoogleAccount.ForEmail", "アドレスが長すぎてアカウント別の鍵にできないため、アカウント不明として扱います。");
            return Legacy;
        }
        return new GoogleAccount(AccountKeyPrefix + encoded, normalized);
    }

    /// <summary>保存した鍵から、同じ値（同等性）のアカウントを復元する。復元できない鍵は null。</summary>
    public static GoogleAccount? FromKey(string? key) {
        // This is checked before the prefix test because "user" has no "acct-" prefix.
        if (key == LegacyKey) return Legacy;
        if (key == null || !key.StartsWith(AccountKeyPrefix, StringComparison.Ordinal)) return null;
        string encoded = key[AccountKeyPrefix.Length..];
        // ForEmailと同じ上限で測る。ここで上限を見ないと、ForEmailが受け付けない長さの鍵を
        // ここで素通りで復元できてしまう。
        if (encoded.Length == 0 || encoded.Length > MaxEncodedLength) return null;

        // A failed decode returns null, and NormalizeEmail also returns null for null input, so
        // both failures reach the same check.
        string? email = NormalizeEmail(Base64UrlDecode(encoded));
        // ForEmailで作ったのと同じ形の鍵であることを確かめる。
        if (email == null || Base64UrlEncode(email) != encoded) return null;
        // At this point re-encoding has reproduced the key, so Key equals what ForEmail would
        // build for this address. An encoded uppercase address fails that round trip because
        // normalizing lowercases it.
        return new GoogleAccount(key, email);
    }

    /// <summary>
    /// アドレスを正規化する。
    /// <para>前後の空白を切り捨て、小文字化しておく。空・長すぎる・形式に合わないものは null。</para>
    /// </summary>
    public static string? NormalizeEmail(string? email) {
        if (string.IsNullOrWhiteSpace(email)) return null;
        string trimmed = email.Trim().ToLowerInvariant();
        // The length limit counts UTF-16 characters after trimming. The pattern only requires
        // exactly one @, a dot after it, and no whitespace.
        if (trimmed.Length > MaxEmailLength || !EmailPattern.IsMatch(trimmed)) return null;
        return trimmed;
    }

    /// <summary>
    /// UTF-8のバイト列をBase64URL（パディングなし）にする。
    /// </summary>
    internal static string Base64UrlEncode(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Base64URL（パディングなし）を元の文字列に戻す。
    /// 長さが合わない・Base64として不正・UTF-8として不正なものは null を返す。
    /// </summary>
    internal static string? Base64UrlDecode(string encoded) {
        // Whole bytes never give a remainder of 1, because 1, 2 or 3 bytes encode to 2, 3 or 4
        // characters.
        if (encoded.Length % 4 == 1) return null;
        string padded = encoded.Replace('-', '+').Replace('_', '/');
        // This pads to a multiple of 4. For example, length 6 gets (4 - 2) % 4 = 2 '=' characters,
        // and length 8 gets none.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        try {
            // Strict decoding throws on invalid byte sequences instead of inserting replacement
            // characters, so bad bytes cannot turn into a look-alike address.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(Convert.FromBase64String(padded));
        } catch (FormatException) {
            // FromBase64String throws FormatException for characters outside the alphabet, such as
            // a '.' in the key.
            return null;
        } catch (ArgumentException) {
            // DecoderFallbackException, which invalid UTF-8 raises here, derives from
            // ArgumentException and is caught by this handler.
            return null;
        }
    }

    /// <summary>アドレスを出さず、ログ用の識別子だけを含めた文字列を返す。</summary>
    public override string ToString() => "GoogleAccount(" + LogId + ")";
}
