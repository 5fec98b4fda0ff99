/*
 * Carries a validation outcome: a validity flag, a message, and optional claims.
 */
namespace MultiRecord.Services;

public record LicenseResult(bool Valid, string Message, LicenseClaims? Claims = null);
