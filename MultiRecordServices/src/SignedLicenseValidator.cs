using System.Security.Cryptography;
using System.Text.Json;

namespace MultiRecord.Services;

public sealed partial class SignedLicenseValidator
{
    public LicenseResult Validate(string key)
    {
        // The keys are created before the try so that the finally block disposes every imported
        // key on every return path, including an exception thrown by the checks.
        var keys = PublicKeys();
        try
        {
            // With no keys, Any would be false and the licence would be reported as badly signed,
            // so this case gets its own message first.
            if (keys.Count == 0) return new LicenseResult(false, "No hay una clave pública para verificar licencias.");
            // A key is "base64(payload).base64(signature)". Base64 never contains a dot, so
            // anything other than exactly one dot is malformed.
            var parts = key.Trim().Split('.');
            if (parts.Length != 2) return new LicenseResult(false, "La clave de licencia no tiene un formato válido.");
            byte[] json, signature;
            try { json = Convert.FromBase64String(parts[0]); signature = Convert.FromBase64String(parts[1]); }
            catch (FormatException) { return new LicenseResult(false, "La clave de licencia no tiene un formato válido."); }
            // Any one of the embedded keys may have signed the licence.
            if (!keys.Any(rsa => rsa.VerifyData(json, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)))
                return new LicenseResult(false, "La firma de la licencia no es válida.");
            // The JSON is parsed only after its signature holds, so unsigned bytes never reach the
            // deserializer.
            LicenseClaims? claims;
            try { claims = JsonSerializer.Deserialize<LicenseClaims>(json); }
            catch (JsonException) { claims = null; }
            // A payload of the JSON literal null deserializes to null and is refused here.
            if (claims == null) return new LicenseResult(false, "La licencia no contiene datos válidos.");
            if (claims.Product != "MultiRecord") return new LicenseResult(false, "La licencia no corresponde a MultiRecord.");
            // Expiry is inclusive: a licence that expires exactly at the clock's time is already
            // refused. A missing expiry never expires.
            if (claims.ExpiresUtc is { } expires && expires <= clock())
                return new LicenseResult(false, $"La licencia venció el {expires.UtcDateTime:yyyy-MM-dd}.");
            // An empty or missing DeviceId binds the licence to no device.
            if (!string.IsNullOrEmpty(claims.DeviceId) && claims.DeviceId != deviceId)
                return new LicenseResult(false, "La licencia pertenece a otro equipo.");
            return new LicenseResult(true, $"Licencia válida para {claims.Customer}.", claims);
        }
        finally
        {
            foreach (var rsa in keys) rsa.Dispose();
        }
    }

    // publicKey may join several PEM keys with newlines; a block that is not an RSA key is skipped.
    private List<RSA> PublicKeys()
    {
        var keys = new List<RSA>();
        var text = publicKey.AsSpan();
        while (PemEncoding.TryFind(text, out var fields))
        {
            var rsa = RSA.Create();
            try { rsa.ImportFromPem(text[fields.Location]); keys.Add(rsa); }
            catch (Exception e) when (e is CryptographicException or ArgumentException) { rsa.Dispose(); }
            // Moving past the block just found lets TryFind reach the next one. This happens even
            // when the import failed, so a bad block cannot stall the loop.
            text = text[fields.Location.End..];
        }
        return keys;
    }
}
