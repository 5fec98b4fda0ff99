using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace MultiRecord.Licensing;

/// <summary>
/// The signed-in account as the account service returns it. Token is the credential the service
/// asks for when the account is refreshed; License is the key it holds for the account, if any.
/// </summary>
public sealed record AccountSession(string Subject, string Email, string? License, string Token);

/// <summary>
/// Keeps the account like license.dat: encrypted with DPAPI for the current Windows user and
/// written through a temporary file, so an interrupted write never leaves half an account.
/// </summary>
public sealed class AccountSessionStore
{
    private readonly string path;

    public AccountSessionStore(string directory) => path = Path.Combine(directory, "account.dat");

    public void Save(AccountSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session),
                null, DataProtectionScope.CurrentUser));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Null when no account is stored or the stored one cannot be read.
    /// </summary>
    public AccountSession? Load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<AccountSession>(ProtectedData.Unprotect(File.ReadAllBytes(path),
                null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is IOException or CryptographicException
            or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
