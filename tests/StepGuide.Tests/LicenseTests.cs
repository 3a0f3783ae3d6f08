/*
 * Tests DesktopLicense.Verify against a fresh RSA key, where a token is base64 JSON claims plus an
 * RSA-SHA256 PKCS#1 signature over that payload. The device, version and order channel must match,
 * and the payload must be unaltered and canonical. A trial may span at most three days.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OpenSteps.App;

namespace StepGuide.Tests;

public class LicenseTests
{
    const string Device = "device-1";
    /// <summary>
    /// One day in milliseconds, 86,400,000, matching the millisecond timestamps in the claims.
    /// </summary>
    const long Day = 24L * 60 * 60 * 1000;
    readonly RSA _key = RSA.Create(2048);
    string PublicKey => _key.ExportSubjectPublicKeyInfoPem();

    SignedToken Sign(string payload) =>
        new(payload, Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

    /// <summary>
    /// The signature covers the base64 text itself, not the JSON it encodes.
    /// </summary>
    SignedToken Sign(LicenseClaims claims) => Sign(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(claims)));

    static LicenseClaims Licence(string device = Device, string version = "0.1.0", string order = "AJ0123456789abcdef01234567") =>
        new("license", "stepguide", version, device, 1_700_000_000_000, 0, order);

    [Fact]
    public void A_signed_licence_passes_only_for_this_device_and_version()
    {
        Assert.Equal(Licence(), DesktopLicense.Verify(Sign(Licence()), PublicKey, Device));
        Assert.Null(DesktopLicense.Verify(Sign(Licence(device: "device-2")), PublicKey, Device));
        Assert.Null(DesktopLicense.Verify(Sign(Licence(version: "0.2.0")), PublicKey, Device));
    }

    [Fact]
    public void Altered_or_non_canonical_tokens_fail()
    {
        var good = Sign(Licence());
        // Only the last order character differs, so the old signature no longer matches this
        // payload.
        var otherPayload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Licence(order: "AJ0123456789abcdef01234568")));
        Assert.Null(DesktopLicense.Verify(good with { payload = otherPayload }, PublicKey, Device));
        var signature = Convert.FromBase64String(good.signature);
        // Flipping a single bit of the signature is enough to fail.
        signature[0] ^= 1;
        Assert.Null(DesktopLicense.Verify(good with { signature = Convert.ToBase64String(signature) }, PublicKey, Device));
        // Signed as written, but decoding ignores the trailing space, so it does not re-encode to the same text.
        Assert.Null(DesktopLicense.Verify(Sign(good.payload + " "), PublicKey, Device));
    }

    [Fact]
    public void An_international_order_passes_only_with_the_international_flag()
    {
        // This order has an extra S after AJ, and without the international flag Verify rejects
        // it.
        var token = Sign(Licence(order: "AJS0123456789abcdef01234567"));
        Assert.Null(DesktopLicense.Verify(token, PublicKey, Device));
        Assert.NotNull(DesktopLicense.Verify(token, PublicKey, Device, international: true));
    }

    [Fact]
    public void A_trial_lasts_three_days_at_most()
    {
        static LicenseClaims Trial(long length) => new("trial", "stepguide", "0.1.0", Device, 1_700_000_000_000, 1_700_000_000_000 + length);
        // 3 * Day puts the end 259,200,000 ms after the start, and one millisecond more is
        // rejected.
        Assert.NotNull(DesktopLicense.Verify(Sign(Trial(3 * Day)), PublicKey, Device));
        Assert.Null(DesktopLicense.Verify(Sign(Trial(3 * Day + 1)), PublicKey, Device));
    }
}
