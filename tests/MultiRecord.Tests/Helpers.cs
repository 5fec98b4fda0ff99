using System.Security.Cryptography;
using MultiRecord.Encoding;
using MultiRecord.Services;

namespace MultiRecord.Tests;

/// <summary>Licences signed with a key pair that the tests make themselves.</summary>
static class TestLicenses
{
    public static readonly RSA Key = RSA.Create(2048);
    public static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();
    public static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    public static SignedLicenseValidator Validator(string? publicKey = null, string? deviceId = "DEV-1") =>
        new(publicKey ?? PublicPem, deviceId, () => Now);

    public static LicenseClaims Claims(params string[] features) =>
        new("MultiRecord", "ana@example.com", Now.AddDays(30)) { Schema = 2, Features = features, LicenseId = Guid.NewGuid().ToString("N") };

    /// <summary>The validated result of a key signed for these claims, as LicenseService gets it.</summary>
    public static LicenseResult Validated(LicenseClaims claims) => Validator().Validate(LicenseSigner.Sign(claims, Key));
}

/// <summary>Media made by the tests with the ffmpeg that the build links beside the program.</summary>
static class TestMedia
{
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "multirecord-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static async Task<string> MakeAsync(string path, double seconds, bool audio = true, params string[] output)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=30:duration={seconds}" };
        if (audio) args.AddRange(["-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}"]);
        args.AddRange(output.Length > 0 ? output : ["-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac"]);
        args.Add(path);
        var (code, error) = await EncoderSelector.RunAsync(args, TimeSpan.FromSeconds(60));
        Assert.True(code == 0, error);
        return path;
    }
}
