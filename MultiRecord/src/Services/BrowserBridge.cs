using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace MultiRecord.Services;

/// <summary>
/// Accepts the browser extension's WebSocket connections on this computer and lists each
/// authorised tab. The extension connects to ws://localhost:Port/?key=PAIRING_KEY; the key is made
/// once and kept beside the settings, so the code saved in the extension stays valid.
/// </summary>
public sealed class BrowserBridge : IAsyncDisposable
{
    /// <summary>The extension's fixed address on this computer.</summary>
    public const int Port = 47810;
    public static BrowserBridge? Current { get; private set; }

    private readonly string directory;
    private readonly object gate = new();
    private readonly List<BrowserPeer> tabs = new();
    private readonly List<Task> connections = new();
    private readonly CancellationTokenSource stopping = new();
    private HttpListener? listener;
    private Task? accepting;

    public string? PairingKey { get; private set; }
    public string? Error { get; private set; }
    public IReadOnlyList<BrowserPeer> Tabs { get { lock (gate) return tabs.ToArray(); } }

    public BrowserBridge(string directory) => this.directory = directory;

    public Task StartAsync()
    {
        Current = this;
        try
        {
            PairingKey = LoadPairingKey();
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{Port}/");
            listener.Start();
            accepting = AcceptAsync(listener);
        }
        catch (Exception exception) when (exception is HttpListenerException or IOException or UnauthorizedAccessException)
        {
            Error = $"No se pudo abrir la conexión con el navegador en el puerto {Port}: {exception.Message}";
        }
        return Task.CompletedTask;
    }

    private string LoadPairingKey()
    {
        var path = Path.Combine(directory, "browser-pairing.key");
        if (File.Exists(path))
        {
            var saved = File.ReadAllText(path).Trim();
            if (saved.Length > 0) return saved;
        }
        Directory.CreateDirectory(directory);
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        File.WriteAllText(path, key);
        return key;
    }

    private async Task AcceptAsync(HttpListener server)
    {
        while (!stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await server.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            lock (gate) { connections.RemoveAll(c => c.IsCompleted); connections.Add(ServeAsync(context)); }
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        // Only the paired extension may connect: a request without the key is refused.
        if (!context.Request.IsWebSocketRequest || context.Request.QueryString["key"] != PairingKey)
        {
            context.Response.StatusCode = 403;
            context.Response.Close();
            return;
        }
        BrowserPeer? peer = null;
        try
        {
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            peer = new BrowserPeer(socket);
            // The tab is listed once its hello arrives, and stays listed while its connection lasts.
            await peer.ReceiveAsync(() => { lock (gate) tabs.Add(peer); }, stopping.Token);
        }
        catch (Exception)
        {
            // A tab that fails, goes away or drops during the handshake ends here, so DisposeAsync
            // never sees a faulted connection; ReceiveAsync has already marked a peer failed.
        }
        finally
        {
            if (peer is not null) lock (gate) tabs.Remove(peer);
        }
    }

    /// <summary>The listed tab with that id if it can be claimed for a recording, else null.</summary>
    public BrowserPeer? Claim(string? tabId)
    {
        var peer = Tabs.FirstOrDefault(t => t.Id == tabId);
        return peer is not null && peer.TryClaim() ? peer : null;
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        listener?.Close();
        Task[] pending;
        lock (gate) pending = connections.Append(accepting ?? Task.CompletedTask).ToArray();
        await Task.WhenAll(pending);
        if (Current == this) Current = null;
    }
}
