/*
 * Keeps the licensing state for the current Windows user. It draws on two stores: license.dat,
 * which holds the activation keys encrypted with DPAPI for this user, and an AccountSessionStore
 * in the same directory. Activate validates a key, merges it into the stored list and replaces the
 * file atomically. ApplyAccount checks the session and any license it carries before saving it.
 * Refresh is called by the constructor, by Describe and after every change to stored data, and
 * Changed is raised only after an account is applied. The device ID is a hash tied to both the
 * machine and the user.
 */
using Microsoft.Win32;
using MultiRecord.Licensing;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace MultiRecord.Services;

public sealed partial class LicenseService
{
  public const int FreeLimit = 2;
  public const int PaidLimit = 6;
  private readonly ILicenseValidator validator;
  private readonly string path;
  private readonly AccountSessionStore accountStore;
  public AccountSession? Account { get; private set; }
  public event Action? Changed;
  /// <summary>
  /// The limit follows the entitlements, not the FreeLimit and PaidLimit constants.
  /// </summary>
  public int Limit => Entitlements.ConcurrentLimit;
  public LicenseResult Status { get; private set; } = new(false, "Versión gratuita");
  public IReadOnlyList<LicenseResult> Licenses { get; private set; } = Array.Empty<LicenseResult>();
  public LicenseEntitlements Entitlements { get; private set; } = LicenseEntitlements.Free;
  public string DeviceId { get; } = GetDeviceId();

  public LicenseService(ILicenseValidator validator, string directory)
  {
    this.validator = validator;
    path = Path.Combine(directory, "license.dat");
    accountStore = new AccountSessionStore(directory);
    Refresh();
  }

  public void ApplyAccount(AccountSession session)
  {
    if (string.IsNullOrWhiteSpace(session.Subject) || string.IsNullOrWhiteSpace(session.Email))
    {
      throw new InvalidOperationException("La cuenta no está verificada.");
    }

    // A session without a license is saved without calling the validator.
    if (!string.IsNullOrEmpty(session.License))
    {
      var result = validator.Validate(session.License);
      // The license must be valid and its Customer claim must equal the session email, ignoring
      // case; missing claims fail the comparison.
      if (!result.Valid || !string.Equals(result.Claims?.Customer, session.Email,
        StringComparison.OrdinalIgnoreCase))
      {
        throw new InvalidOperationException("La licencia recibida no corresponde a esta cuenta o equipo. " + result.Message);
      }
    }
    accountStore.Save(session);
    Refresh();
    Changed?.Invoke();
  }

  public static string EmbeddedPublicKey()
  {
    var keys = new List<string>();
    foreach (var resource in new[]
    {
      "MultiRecord.license-public.pem",
      "MultiRecord.license-account-public.pem"
    })
    {
      using var stream = typeof(LicenseService).Assembly.GetManifestResourceStream(resource);
      // A missing resource is skipped; the keys that are found are joined with newlines.
      if (stream == null) continue;
      using var reader = new StreamReader(stream);
      keys.Add(reader.ReadToEnd());
    }
    return string.Join("\n", keys);
  }

  public static string GetDeviceId()
  {
    try
    {
      var machineGuid = Registry.GetValue(
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
        "MachineGuid", null) as string;
      using var identity = WindowsIdentity.GetCurrent();
      var user = identity.User?.Value;
      if (string.IsNullOrWhiteSpace(machineGuid) || string.IsNullOrWhiteSpace(user)) return "";
      // Hashing the machine GUID together with the user SID gives an ID that stays the same for
      // one user on one machine but differs between Windows accounts. The result is "MRD-"
      // followed by 64 uppercase hex digits.
      return "MRD-" + Convert.ToHexString(SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes($"MultiRecord/device/v1|{machineGuid}|{user}")));
    }
    catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
    {
      return "";
    }
  }

  public bool CanAdd(int count)
  {
    // The count passed in is the number already running: with a limit of 2, adding is allowed at 0
    // or 1 and refused at 2.
    return count < Limit;
  }

  private string[] ReadKeys()
  {
    if (!File.Exists(path)) return Array.Empty<string>();
    if (new FileInfo(path).Length > 1024 * 1024)
    {
      throw new IOException("El archivo de activación es demasiado grande.");
    }
    // CurrentUser scope means only the same Windows user can decrypt this data; for anyone else
    // Unprotect throws.
    var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), null,
      DataProtectionScope.CurrentUser);
    var content = System.Text.Encoding.UTF8.GetString(decrypted);
    // Content that is not a JSON array is treated as a single bare key.
    if (!content.StartsWith('['))
    {
      return new[] { content };
    }
    return JsonSerializer.Deserialize<string[]>(content) ?? Array.Empty<string>();
  }

  public LicenseResult Activate(string key)
  {
    var result = validator.Validate(key);
    // An invalid key is returned without touching the store.
    if (!result.Valid) return result;
    // A corrupted activation store must not prevent replacing it with a valid key.
    var current = ReadKeysOrNone();
    // The merge drops the same key, drops any stored key that no longer validates, and drops keys
    // that share the new key's LicenseId. The new key goes last: stored A(id1), B(id2) plus new
    // C(id1) gives B, C.
    var updated = current.Where(k => k != key.Trim())
      .Where(k =>
      {
        var other = validator.Validate(k);
        return other.Valid
          && (string.IsNullOrEmpty(result.Claims?.LicenseId)
            || other.Claims?.LicenseId != result.Claims.LicenseId);
      })
      .Append(key.Trim()).ToArray();
    // The cap is checked after merging, and the file is left unchanged when the result is too
    // large.
    if (updated.Length > 32)
    {
      return new LicenseResult(false, "Ya hay demasiadas licencias activas en este perfil.");
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    var output = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(updated),
        null, DataProtectionScope.CurrentUser);
      File.WriteAllBytes(output, encrypted);
      // Moving a fully written file over the target means a failed write never leaves a partly
      // written license.dat.
      File.Move(output, path, true);
    }
    finally
    {
      if (File.Exists(output)) File.Delete(output);
    }
    Refresh();
    return result;
  }

  public void RemoveLocalActivation()
  {
    // Only the local key file is deleted; the account session store is left as it is.
    if (File.Exists(path)) File.Delete(path);
    Refresh();
  }

  public string Describe()
  {
    // Refresh runs first so the text reflects the stored data, and the Editor entitlement alone
    // decides which text is returned.
    Refresh();
    return Entitlements.Editor
      ? "MultiRecord Pro · Hasta 6 grabaciones simultáneas · Editor completo"
      : "MultiRecord Gratis · Hasta 2 grabaciones simultáneas · Recorte básico";
  }
}
