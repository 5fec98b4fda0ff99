using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using MultiRecord.Licensing;

namespace MultiRecord.Services;

/// <summary>
/// Client of the MultiRecord account service. Sign-in is completed in the default browser, which
/// the service sends back to a one-time listener on this computer with a code for the account.
/// </summary>
public sealed class AccountLicenseClient
{
    private const string DefaultServiceUrl = "https://accounts.example/multirecord/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// MULTIRECORD_ACCOUNT_URL points the client at another service, such as stubs/AccountServer.
    /// </summary>
    public static string ServiceUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("MULTIRECORD_ACCOUNT_URL");
            url = string.IsNullOrWhiteSpace(url) ? DefaultServiceUrl : url.Trim();
            return url.EndsWith('/') ? url : url + "/";
        }
    }

    public async Task<AccountSession> SignInAsync(string deviceId, CancellationToken token)
    {
        var redirect = $"http://localhost:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        Process.Start(new ProcessStartInfo(ServiceUrl + "signin?device=" + Uri.EscapeDataString(deviceId)
            + "&redirect=" + Uri.EscapeDataString(redirect)) { UseShellExecute = true });
        string? code = null;
        // Stopping the listener is the only way to end a pending GetContextAsync.
        using (token.Register(listener.Stop))
        {
            while (code is null)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                // Other requests, such as the browser asking for an icon, are answered and ignored.
                code = context.Request.QueryString["code"];
                var page = System.Text.Encoding.UTF8.GetBytes(code is null ? ""
                    : "<!doctype html><meta charset=\"utf-8\"><title>MultiRecord</title><p>Acceso completado. Ya puedes volver a MultiRecord.</p>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.StatusCode = code is null ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(page, CancellationToken.None);
                context.Response.Close();
            }
        }
        return await PostAsync("session", new { code, device = deviceId }, token);
    }

    /// <summary>
    /// Asks for the account's current state. A licence text asks the service to link that licence
    /// to the account; null only asks for the licence it already holds.
    /// </summary>
    public Task<AccountSession> RefreshAsync(AccountSession? account, string deviceId, string? license = null,
                                             CancellationToken token = default)
    {
        if (account is null) throw new InvalidOperationException("Inicia sesión con tu cuenta primero.");
        return PostAsync("refresh", new { subject = account.Subject, token = account.Token, device = deviceId, license }, token);
    }

    private static async Task<AccountSession> PostAsync(string path, object body, CancellationToken token)
    {
        using var response = await Http.PostAsJsonAsync(ServiceUrl + path, body, Json, token);
        var text = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            // The service explains a refusal in {"error": "..."}; its message is what the user sees.
            string? message = null;
            try { message = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString(); }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { }
            throw new InvalidOperationException(message ?? $"El servicio de cuentas respondió {(int)response.StatusCode}.");
        }
        return JsonSerializer.Deserialize<AccountSession>(text, Json)
            ?? throw new IOException("El servicio de cuentas no devolvió una cuenta.");
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }
}
