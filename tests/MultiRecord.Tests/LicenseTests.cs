/*
 * Tests the signed licence keys and what they unlock, using keys that TestLicenses signs with its
 * own RSA pair and checks against a clock fixed at TestLicenses.Now. Each key is made by
 * LicenseSigner.Sign and then either read by a SignedLicenseValidator or passed through
 * TestLicenses.Validated into LicenseEntitlements.From. One test checks a good key, one checks the
 * ways a key can fail, and one checks how several validated licences combine into limits.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MultiRecord.Services;

namespace MultiRecord.Tests;

public class LicenseTests
{
    [Fact]
    public void Signed_key_is_valid_with_any_of_the_joined_public_keys_and_carries_its_claims()
    {
        // The stranger's key comes first in the joined text, so the test only passes if the
        // validator tries every key and not just the first one.
        using var other = RSA.Create(2048);
        // LicenseService.EmbeddedPublicKey joins both embedded keys with a newline.
        var validator = TestLicenses.Validator(other.ExportSubjectPublicKeyInfoPem() + "\n" + TestLicenses.PublicPem);
        var claims = TestLicenses.Claims(LicenseFeatures.MultiCapture) with { DeviceId = "DEV-1", MaxConcurrent = 4 };

        var result = validator.Validate(LicenseSigner.Sign(claims, TestLicenses.Key));

        Assert.True(result.Valid, result.Message);
        Assert.Equal("ana@example.com", result.Claims!.Customer);
        Assert.Equal(4, result.Claims.MaxConcurrent);
    }

    [Fact]
    public void Every_key_that_does_not_hold_is_refused_with_a_message()
    {
        var key = LicenseSigner.Sign(TestLicenses.Claims(), TestLicenses.Key);
        // A key is two base64 parts joined by a dot: the claims payload and its signature.
        var parts = key.Split('.');
        // The forged payload claims Pro but keeps the original signature, so only the signature
        // check can refuse it.
        var forged = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(TestLicenses.Claims(LicenseFeatures.Pro)));
        var signature = Convert.FromBase64String(parts[1]);
        // Flipping one byte of the signature must be enough to make the key fail.
        signature[10] ^= 0xFF;
        using var stranger = RSA.Create(2048);
        // The expiry case ends one second before the fixed clock, and the device case uses DEV-2
        // while the validator expects DEV-1.
        var refused = new Dictionary<string, LicenseResult>
        {
            ["payload changed"] = TestLicenses.Validator().Validate(forged + "." + parts[1]),
            ["signature changed"] = TestLicenses.Validator().Validate(parts[0] + "." + Convert.ToBase64String(signature)),
            ["signed by another key"] = TestLicenses.Validator().Validate(LicenseSigner.Sign(TestLicenses.Claims(), stranger)),
            ["expired"] = TestLicenses.Validated(TestLicenses.Claims() with { ExpiresUtc = TestLicenses.Now.AddSeconds(-1) }),
            ["another device"] = TestLicenses.Validated(TestLicenses.Claims() with { DeviceId = "DEV-2" }),
            ["another product"] = TestLicenses.Validated(TestLicenses.Claims() with { Product = "OtroProducto" }),
            ["no public key"] = TestLicenses.Validator("").Validate(key),
            ["not a key"] = TestLicenses.Validator().Validate("esto no es una licencia"),
            ["not base64"] = TestLicenses.Validator().Validate("***.***"),
        };
        // Each refusal must name its case, carry no claims and give a message that is not blank.
        foreach (var (name, result) in refused)
        {
            Assert.False(result.Valid, name);
            Assert.Null(result.Claims);
            Assert.False(string.IsNullOrWhiteSpace(result.Message), name);
        }
    }

    [Fact]
    public void Entitlements_take_the_most_generous_valid_licence_within_the_limits()
    {
        // Validates each claim set before combining them, so an expired licence counts for
        // nothing.
        static LicenseEntitlements From(params LicenseClaims[] claims) =>
            LicenseEntitlements.From(claims.Select(TestLicenses.Validated));
        var multi = TestLicenses.Claims(LicenseFeatures.MultiCapture);

        Assert.Equal(LicenseEntitlements.Free, LicenseEntitlements.From([]));
        // Of two multi-capture licences, the one with more slots wins: 4 rather than 3, and
        // neither flag is set.
        Assert.Equal(new LicenseEntitlements(4, false, false), From(multi with { MaxConcurrent = 4 }, multi with { MaxConcurrent = 3 }));
        // Ten requested slots are capped at 6, and zero falls back to 2.
        Assert.Equal(6, From(multi with { MaxConcurrent = 10 }).ConcurrentLimit);
        Assert.Equal(2, From(multi with { MaxConcurrent = 0 }).ConcurrentLimit);
        // Slots count only from multi-capture licences.
        Assert.Equal(2, From(TestLicenses.Claims(LicenseFeatures.Clips) with { MaxConcurrent = 5 }).ConcurrentLimit);
        // A pro licence gets 6 slots and both flags, whatever its MaxConcurrent of 3 says.
        Assert.Equal(new LicenseEntitlements(6, true, true), From(TestLicenses.Claims(LicenseFeatures.Pro) with { MaxConcurrent = 3 }));
        // Schema 1 is a legacy licence, which is pro.
        Assert.Equal(new LicenseEntitlements(6, true, true), From(TestLicenses.Claims() with { Schema = 1 }));
        // An editor licence sets both flags but keeps the base limit of 2.
        Assert.Equal(new LicenseEntitlements(2, true, true), From(TestLicenses.Claims(LicenseFeatures.Editor)));
        // An expired pro licence is not valid and grants nothing.
        Assert.Equal(LicenseEntitlements.Free,
            From(TestLicenses.Claims(LicenseFeatures.Pro) with { ExpiresUtc = TestLicenses.Now.AddDays(-1) }));
    }
}
