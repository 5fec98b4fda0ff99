/*
 * Turns license claims into "payload.signature" keys and validates such keys. Signing serialises
 * the claims to UTF-8 JSON, Base64-encodes them, and joins them with a dot to a Base64 RSA-PSS
 * SHA-256 signature; the validator keeps the matching public key, an optional device id and a
 * clock.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MultiRecord.Services;

public interface ILicenseValidator
{
    LicenseResult Validate(string key);
}

// Keys are "payload.signature", as produced by LicenseSigner.
public sealed partial class SignedLicenseValidator : ILicenseValidator
{
    private readonly string publicKey;
    private readonly string? deviceId;
    private readonly Func<DateTimeOffset> clock;

    public SignedLicenseValidator(string publicKey, string? deviceId = null,
                                  Func<DateTimeOffset>? clock = null)
    {
        this.publicKey = publicKey;
        this.deviceId = deviceId;
        // With no clock given, each call reads the current UTC time.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }
}

public static class LicenseSigner
{
    // Test/admin helper: JSON-serialise the claims and sign with the private key.
    public static string Sign(LicenseClaims claims, RSA privateKey)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(claims);
        var payload = Convert.ToBase64String(json);
        // The signature covers the raw JSON bytes, not the Base64 text, so a verifier must decode
        // the payload before checking it.
        var sig = privateKey.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return payload + "." + Convert.ToBase64String(sig);
    }
}
