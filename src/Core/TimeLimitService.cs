/*
 * Decides whether a build limited to a tester or trial kind may still run, using a signed JSON
 * file placed beside the executable. CheckAtStartup reads that file (capped at MaxFileBytes),
 * reads the last launch time from settings and passes both to Evaluate. Evaluate checks the outer
 * JSON, verifies an ECDSA signature over the decoded payload bytes with the public key from
 * BuildInfo, and only then parses the payload and checks kind, expiry and clock rollback. On Ok,
 * CheckAtStartup stores ExpiresAt and DistributionNumber, which Remaining reads, and records the
 * launch time. BuildPayload and BuildFile produce the format that Evaluate reads.
 */
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Sylavo.Core;

public static class TimeLimitService
{
    /// <summary>
    /// A larger file is never read: CheckAtStartup passes an empty array instead, and Evaluate
    /// reports that as Malformed.
    /// </summary>
    public const int MaxFileBytes = 4096;

    public static readonly string FileName = "Crimdio.timelimit.json";

    // ECDSA (P-256) over SHA-256, the signature DER-encoded.
    private const string SignatureAlgorithm = "SHA-256withECDSA";

    public static TimeSpan DefaultDuration(TimeLimitKind kind) => kind switch
    {
        TimeLimitKind.Tester => TimeSpan.FromDays(14),
        TimeLimitKind.Trial => TimeSpan.FromDays(2),
        _ => TimeSpan.Zero,
    };

    /// <summary>
    /// Number is 0 when the payload has no numeric "number" field.
    /// </summary>
    public sealed record Payload(TimeLimitKind Kind, DateTimeOffset Issued, DateTimeOffset Expires, int Number);

    private static readonly string BuildKind = BuildInfo.TimeLimitKind;

    /// <summary>
    /// A build value that Enum.TryParse rejects gives None, so IsActive is false and CheckAtStartup
    /// returns NotLimited without looking for the file.
    /// </summary>
    public static TimeLimitKind Kind =>
        Enum.TryParse(BuildKind, ignoreCase: true, out TimeLimitKind k) ? k : TimeLimitKind.None;

    public static bool IsActive => Kind != TimeLimitKind.None;

    /// <summary>
    /// Stays null until CheckAtStartup gets Ok, so Remaining gives zero before that.
    /// </summary>
    public static DateTimeOffset? ExpiresAt { get; private set; }

    public static int DistributionNumber { get; private set; }

    public static TimeLimitStatus CheckAtStartup(AppSettings settings)
    {
        if (!IsActive) return TimeLimitStatus.NotLimited;

        string path = Path.Combine(AppContext.BaseDirectory, FileName);
        // Null means the file does not exist (FileMissing), while an empty array means it was too
        // large or could not be read (Malformed).
        byte[]? content = null;
        if (File.Exists(path))
        {
            try
            {
                var info = new FileInfo(path);
                content = info.Length <= MaxFileBytes ? File.ReadAllBytes(path) : Array.Empty<byte>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("TimeLimit.Read", ex);
                content = Array.Empty<byte>();
            }
        }

        // A missing or unparsable stored value gives null, which skips the rollback check in
        // Evaluate.
        DateTimeOffset? lastLaunch =
            DateTimeOffset.TryParse(settings.TimeLimitLastLaunch, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var p)
            ? p : null;

        // The same instant is used for the check and then stored as the last launch, so the next
        // start compares against it.
        DateTimeOffset now = DateTimeOffset.Now;
        TimeLimitStatus status = Evaluate(content, BuildInfo.TimeLimitPublicKey, Kind, now, lastLaunch, out Payload? payload);
        if (status == TimeLimitStatus.Ok && payload is not null)
        {
            ExpiresAt = payload.Expires;
            DistributionNumber = payload.Number;
            // Written only on Ok, in the round-trip "o" format that the RoundtripKind parse above
            // reads back.
            settings.Update(s => s.TimeLimitLastLaunch = now.ToString("o"));
        }
        else
        {
            AppLog.Warn("TimeLimit.Check", status.ToString());
        }
        return status;
    }

    /// <summary>
    /// Takes the file bytes, key, kind and clock as parameters rather than reading them itself, and
    /// returns the first failure in a fixed order: kind, size, envelope, signature, payload, kind
    /// match, expiry, rollback.
    /// </summary>
    public static TimeLimitStatus Evaluate(
        byte[]? fileContent, string publicKeyBase64, TimeLimitKind expectedKind,
        DateTimeOffset now, DateTimeOffset? lastLaunch, out Payload? payload)
    {
        payload = null;
        if (expectedKind == TimeLimitKind.None) return TimeLimitStatus.NotLimited;
        if (fileContent == null) return TimeLimitStatus.FileMissing;
        if (fileContent.Length == 0 || fileContent.Length > MaxFileBytes) return TimeLimitStatus.Malformed;

        byte[] payloadBytes, signature;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(fileContent, new JsonDocumentOptions { MaxDepth = 4 });
            JsonElement root = doc.RootElement;
            // The envelope must be an object with string "payload" and "signature" fields. Any
            // other fields are ignored.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("payload", out JsonElement p) || p.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("signature", out JsonElement s) || s.ValueKind != JsonValueKind.String)
                return TimeLimitStatus.Malformed;

            // Invalid Base64 throws FormatException, which is caught below as Malformed.
            payloadBytes = Convert.FromBase64String(p.GetString()!);
            signature = Convert.FromBase64String(s.GetString()!);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return TimeLimitStatus.Malformed;
        }

        try
        {
            // net48 has no SubjectPublicKeyInfo import and Mono's ECDsa throws, so BouncyCastle
            // reads the key and checks the DER (RFC 3279) ECDSA signature over SHA-256.
            if (PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyBase64)) is not ECPublicKeyParameters key)
                return TimeLimitStatus.BadSignature;
            ISigner verifier = SignerUtilities.GetSigner(SignatureAlgorithm);
            // False selects verification with the public key.
            verifier.Init(false, key);
            // The signature covers the exact decoded payload bytes, so any re-encoding of the
            // payload JSON after signing makes verification fail.
            verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            if (!verifier.VerifySignature(signature))
                return TimeLimitStatus.BadSignature;
        }
        catch (Exception)
        {
            // Any failure to read the key or the signature refuses the file.
            return TimeLimitStatus.BadSignature;
        }

        // The payload is parsed only after its signature has been verified.
        Payload? parsed = ParsePayload(payloadBytes);
        if (parsed == null) return TimeLimitStatus.Malformed;
        // A validly signed file issued for a different kind is reported as BadSignature.
        if (parsed.Kind != expectedKind) return TimeLimitStatus.BadSignature;

        // From here on the payload is returned even for Expired or ClockRolledBack, but
        // CheckAtStartup uses it only on Ok.
        payload = parsed;
        // Checked before rollback, so an expired file reports Expired even if the clock went back.
        // For example, expires 10:00 and now 10:00 gives Expired because the test is >=.
        if (now >= parsed.Expires) return TimeLimitStatus.Expired;
        // For example, a last launch at 12:00 and now 11:00 gives ClockRolledBack.
        if (lastLaunch is { } last && now < last) return TimeLimitStatus.ClockRolledBack;
        return TimeLimitStatus.Ok;
    }

    public static TimeSpan Remaining(DateTimeOffset now)
    {
        return ExpiresAt is { } e && e > now ? e - now : TimeSpan.Zero;
    }

    public static (int days, int hours) SplitRemaining(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero) return (0, 0);
        // Whole days plus the hour part, with minutes dropped: 2 days 5 h 30 min gives TotalDays
        // 2.23, so the result is (2, 5).
        return ((int)remaining.TotalDays, remaining.Hours);
    }

    internal static Payload? ParsePayload(byte[] payloadBytes)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(payloadBytes, new JsonDocumentOptions { MaxDepth = 4 });
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // "kind" must be a string naming a non-None enum value, matched case-insensitively.
            if (!root.TryGetProperty("kind", out JsonElement k) || k.ValueKind != JsonValueKind.String
                || !Enum.TryParse(k.GetString(), ignoreCase: true, out TimeLimitKind kind) || kind == TimeLimitKind.None)
                return null;
            if (!root.TryGetProperty("issued", out JsonElement i) || !i.TryGetDateTimeOffset(out DateTimeOffset issued))
                return null;
            if (!root.TryGetProperty("expires", out JsonElement e) || !e.TryGetDateTimeOffset(out DateTimeOffset expires))
                return null;
            // A missing or non-number field gives 0, but a fractional or out-of-range number makes
            // GetInt32 throw FormatException, so the whole payload becomes null.
            int number = root.TryGetProperty("number", out JsonElement n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0;
            return new Payload(kind, issued, expires, number);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the kind by its enum name and both dates in "o" format, which ParsePayload reads
    /// back.
    /// </summary>
    internal static byte[] BuildPayload(Payload p) =>
        Encoding.UTF8.GetBytes($"{{\"kind\":\"{p.Kind}\",\"issued\":\"{p.Issued:o}\",\"expires\":\"{p.Expires:o}\",\"number\":{p.Number}}}");

    /// <summary>
    /// Base64 text contains no quote characters, so interpolating it gives the two-string envelope
    /// that Evaluate expects.
    /// </summary>
    internal static byte[] BuildFile(Payload p, ECPrivateKeyParameters privateKey)
    {
        byte[] payloadBytes = BuildPayload(p);
        // This must use the same hash and DER signature format as the verifier in Evaluate.
        ISigner signer = SignerUtilities.GetSigner(SignatureAlgorithm);
        signer.Init(true, privateKey);
        signer.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        byte[] sig = signer.GenerateSignature();
        return Encoding.UTF8.GetBytes($"{{\"payload\":\"{Convert.ToBase64String(payloadBytes)}\",\"signature\":\"{Convert.ToBase64String(sig)}\"}}");
    }
}
