using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace MultiRecord.Services;

public sealed partial class LicenseService
{
  /// <summary>
  /// Reloads the stored account and validates every licence again, so limits follow only the
  /// licences that are valid now.
  /// </summary>
  public void Refresh()
  {
    Account = accountStore.Load();
    string[] keys;
    try { keys = ReadKeys(); }
    catch (Exception exception) when (exception is IOException or CryptographicException
      or UnauthorizedAccessException or JsonException)
    {
      // An unreadable activation store counts as no activations, as in Activate.
      keys = Array.Empty<string>();
    }
    var results = keys.Select(validator.Validate).ToList();
    if (!string.IsNullOrEmpty(Account?.License)) results.Add(validator.Validate(Account.License));
    Licenses = results;
    Entitlements = LicenseEntitlements.From(results);
    Status = results.FirstOrDefault(r => r.Valid) ?? new LicenseResult(false, "Versión gratuita");
  }
}
