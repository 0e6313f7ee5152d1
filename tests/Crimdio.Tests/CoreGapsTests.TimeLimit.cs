using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.X509;
using Sylavo.Core;

namespace Crimdio.Tests;

// A2: the time-limit gate. Compiled once TimeLimitService is in the build (it waits on AppSettings).
public partial class CoreGapsTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    private static byte[] TimeLimitFile(string payload, string signature) =>
        Encoding.UTF8.GetBytes($"{{\"payload\":\"{payload}\",\"signature\":\"{signature}\"}}");

    private static string Base64(byte[] bytes) => Convert.ToBase64String(bytes);

    private static readonly byte[] TrialPayload = TimeLimitService.BuildPayload(
        new TimeLimitService.Payload(TimeLimitKind.Trial, Now.AddDays(-1), Now.AddDays(1), 7));

    // A well-formed DER signature (r = 1, s = 2) that no payload verifies against.
    private static readonly byte[] ForgedSignature = new DerSequence(new DerInteger(1), new DerInteger(2)).GetEncoded();

    /// <summary>
    /// A P-256 public key taken from the first x that lies on the curve: its private key is
    /// known to nobody, so nothing can be signed for it.
    /// </summary>
    private static string UnownedPublicKey()
    {
        X9ECParameters p256 = ECNamedCurveTable.GetByName("P-256");
        ECPoint? point = null;
        for (byte x = 1; point is null; x++)
        {
            var encoded = new byte[33];
            encoded[0] = 2;
            encoded[32] = x;
            try { point = p256.Curve.DecodePoint(encoded); }
            catch (ArgumentException) { }
        }
        var key = new ECPublicKeyParameters("EC", point, SecObjectIdentifiers.SecP256r1);
        return Base64(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).GetDerEncoded());
    }

    // The build is the limited kind without a key, so no file next to the exe lets a start pass.
    [Fact]
    public void BuildGateRefusesEveryFile()
    {
        Assert.True(TimeLimitService.IsActive);
        Assert.Equal(TimeLimitKind.Trial, TimeLimitService.Kind);
        Assert.Equal(TimeLimitStatus.FileMissing, TimeLimitService.CheckAtStartup(new AppSettings()));
        var file = TimeLimitFile(Base64(TrialPayload), Base64(ForgedSignature));
        Assert.Equal(TimeLimitStatus.BadSignature,
            TimeLimitService.Evaluate(file, BuildInfo.TimeLimitPublicKey, TimeLimitService.Kind, Now, null, out var payload));
        Assert.Null(payload);
    }

    [Fact]
    public void MissingAndMalformedFilesAreRefused()
    {
        string key = UnownedPublicKey();
        Assert.Equal(TimeLimitStatus.FileMissing, TimeLimitService.Evaluate(null, key, TimeLimitKind.Trial, Now, null, out _));
        foreach (string text in new[] { "", "not json", "[]", "{\"payload\":\"eA==\"}", "{\"payload\":\"@@\",\"signature\":\"eA==\"}" })
            Assert.Equal(TimeLimitStatus.Malformed,
                TimeLimitService.Evaluate(Encoding.UTF8.GetBytes(text), key, TimeLimitKind.Trial, Now, null, out _));
        Assert.Equal(TimeLimitStatus.Malformed,
            TimeLimitService.Evaluate(new byte[TimeLimitService.MaxFileBytes + 1], key, TimeLimitKind.Trial, Now, null, out _));
    }

    [Fact]
    public void BadlySignedFilesAreRefused()
    {
        string key = UnownedPublicKey();
        Assert.Equal(TimeLimitStatus.BadSignature, TimeLimitService.Evaluate(
            TimeLimitFile(Base64(TrialPayload), Base64(ForgedSignature)), key, TimeLimitKind.Trial, Now, null, out _));
        // A signature that is not DER at all is refused the same way, not thrown.
        Assert.Equal(TimeLimitStatus.BadSignature, TimeLimitService.Evaluate(
            TimeLimitFile(Base64(TrialPayload), Base64([1, 2, 3])), key, TimeLimitKind.Trial, Now, null, out _));
    }
}
