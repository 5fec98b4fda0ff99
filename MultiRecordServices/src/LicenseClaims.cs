using System.Collections.Generic;

namespace MultiRecord.Services;

// Known feature names (v2). A v1 (legacy) license is a Pro/unlimited license.
public static class LicenseFeatures
{
    public const string MultiCapture = "multi-capture"; // >2 capture slots, incl. same source twice
    public const string Clips        = "clips";         // clip triggers, clip browser, per-clip push
    public const string Editor       = "editor";        // (future) video editor
    public const string Pro          = "pro";           // everything, current and future
    public static readonly string[] All = { Pro, MultiCapture, Clips, Editor };
}

// Everything a license unlocks, in one place.
public record LicenseClaims(string Product, string Customer, DateTimeOffset? ExpiresUtc)
{
    public int Schema { get; init; } = 1;                          // 1 = legacy (unlimited, all)
    public string LicenseId { get; init; } = "";
    public DateTimeOffset? IssuedUtc { get; init; }
    public string? DeviceId { get; init; }
    public string[]? Features { get; init; }
    public int MaxConcurrent { get; init; } = 6;
    public int MajorVersion { get; init; } = 0;
    public string Kind { get; init; } = "standard";                // "standard" | "trial"
}

// The exe's hard-capped runtime limits for this session, derived only from the
// validated license — never from anything the user can edit.
public record LicenseEntitlements(int ConcurrentLimit, bool Clips, bool Editor)
{
    public static LicenseEntitlements Free { get; } = new(2, false, false);

    /// <summary>
    /// Several licenses combine; each entitlement takes the most generous value any valid license
    /// grants, and invalid results or results without claims are ignored.
    /// </summary>
    public static LicenseEntitlements From(IEnumerable<LicenseResult> results)
    {
        var claims = results.Where(r => r.Valid && r.Claims != null).Select(r => r.Claims!).ToArray();
        // Schema 1, or a "pro" feature, means pro, which forces 6 slots and turns on clips and the
        // editor.
        bool pro = claims.Any(c => c.Schema == 1 || (c.Features?.Contains(LicenseFeatures.Pro) == true));
        // Only licenses with multi-capture count toward slots; with none the limit stays 2.
        // Example: MaxConcurrent values 4 and 3 give 4.
        int concurrent = Math.Max(2, claims.Where(c => Has(c, LicenseFeatures.MultiCapture))
                                           .Select(c => c.MaxConcurrent).DefaultIfEmpty(2).Max());
        bool editor = pro || claims.Any(c => Has(c, LicenseFeatures.Editor));
        // Editor implies clips, so an editor-only license also unlocks clips.
        bool clips = pro || editor || claims.Any(c => Has(c, LicenseFeatures.Clips));
        // Whatever MaxConcurrent says, the result stays between 2 and 6, so a claim of 10 gives 6
        // and a claim of 0 gives 2.
        return new LicenseEntitlements(Math.Clamp(pro ? 6 : concurrent, 2, 6), clips, editor);
    }

    // A legacy license grants every feature except the editor.
    internal static bool Has(LicenseClaims c, string feature)
    {
        // This check never grants the editor, yet From still grants it to schema 1 through the pro
        // path.
        if (c.Schema == 1) return feature != LicenseFeatures.Editor;
        return c.Features?.Contains(feature) == true;
    }
}
