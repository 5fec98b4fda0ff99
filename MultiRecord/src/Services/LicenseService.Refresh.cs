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
    var results = ReadKeysOrNone().Select(validator.Validate).ToList();
    if (!string.IsNullOrEmpty(Account?.License)) results.Add(validator.Validate(Account.License));
    Licenses = results;
    Entitlements = LicenseEntitlements.From(results);
    Status = results.FirstOrDefault(r => r.Valid) ?? new LicenseResult(false, "Versión gratuita");
  }

  /// <summary>
  /// The stored keys, or none when the activation store cannot be read.
  /// </summary>
  private string[] ReadKeysOrNone()
  {
    try { return ReadKeys(); }
    catch (Exception exception) when (exception is IOException or CryptographicException
      or UnauthorizedAccessException or JsonException)
    {
      return Array.Empty<string>();
    }
  }
}
