// STAND-IN for the MultiRecord account service and its Google sign-in, which cannot be had here.
// A small console program on HttpListener: dotnet run --project stubs/AccountServer -- http://localhost:5080/
// then start MultiRecord with MULTIRECORD_ACCOUNT_URL=http://localhost:5080/
//   /signin   redirects at once to the redirect address with a one-time code (no Google);
//   /session  turns that code into an account for the local user, with no licence;
//   /refresh  returns that account, still with no licence, and refuses every licence text.
// Like any stand-in for a licence server it never issues or accepts a licence.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace MultiRecord.Stubs;

public static class AccountServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Uso: AccountServer http://localhost:PUERTO/");
            Environment.ExitCode = 2;
            return;
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine("Servidor de cuentas de prueba en " + args[0] + " (Ctrl+C para salir).");
        await RunAsync(args[0], stop.Token);
    }

    public static async Task RunAsync(string prefix, CancellationToken token)
    {
        var codes = new ConcurrentDictionary<string, byte>();
        var sessions = new ConcurrentDictionary<string, byte>();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        using var registration = token.Register(listener.Stop);
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (token.IsCancellationRequested) { return; }
            try { await HandleAsync(context, codes, sessions); }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                await ReplyAsync(context, 400, new { error = "Solicitud no válida." });
            }
        }
    }

    private static async Task HandleAsync(HttpListenerContext context, ConcurrentDictionary<string, byte> codes,
                                          ConcurrentDictionary<string, byte> sessions)
    {
        var request = context.Request;
        switch (request.Url!.AbsolutePath.TrimEnd('/'))
        {
            case "/signin":
                var redirect = request.QueryString["redirect"];
                if (string.IsNullOrEmpty(redirect)) { await ReplyAsync(context, 400, new { error = "Falta la dirección de retorno." }); return; }
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                codes[code] = 0;
                context.Response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code);
                context.Response.Close();
                return;
            case "/session":
                var exchange = await ReadAsync(request);
                if (!codes.TryRemove(exchange.GetProperty("code").GetString() ?? "", out _))
                {
                    await ReplyAsync(context, 400, new { error = "El código de acceso no es válido o ya se usó." });
                    return;
                }
                var sessionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                sessions[sessionToken] = 0;
                await ReplyAsync(context, 200, Account(sessionToken));
                return;
            case "/refresh":
                var refresh = await ReadAsync(request);
                var current = refresh.GetProperty("token").GetString() ?? "";
                if (!sessions.ContainsKey(current))
                {
                    await ReplyAsync(context, 401, new { error = "La sesión no es válida. Inicia sesión de nuevo." });
                    return;
                }
                if (refresh.TryGetProperty("license", out var license) && !string.IsNullOrWhiteSpace(license.GetString()))
                {
                    await ReplyAsync(context, 400, new { error = "El servidor de cuentas de prueba no emite ni acepta licencias." });
                    return;
                }
                await ReplyAsync(context, 200, Account(current));
                return;
            default:
                await ReplyAsync(context, 404, new { error = "No encontrado." });
                return;
        }
    }

    // The local user's account; it never holds a licence.
    private static object Account(string token) => new
    {
        subject = "local-" + Environment.UserName,
        email = Environment.UserName + "@localhost",
        license = (string?)null,
        token
    };

    private static async Task<JsonElement> ReadAsync(HttpListenerRequest request)
    {
        using var document = await JsonDocument.ParseAsync(request.InputStream);
        return document.RootElement.Clone();
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body, Json));
        context.Response.Close();
    }
}
