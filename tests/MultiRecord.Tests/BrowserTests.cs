using System.Net.WebSockets;
using System.Text.Json;
using MultiRecord.Audio;
using MultiRecord.Models;
using MultiRecord.Services;

namespace MultiRecord.Tests;

/// <summary>The bridge listens on its fixed port, so these tests run one at a time.</summary>
[Collection("BrowserBridge")]
public class BrowserTests
{
    [Fact]
    public async Task Connection_without_the_pairing_key_is_refused()
    {
        // A null Error shows the bridge is listening, so the failed connect below comes from the
        // key and not from a missing server.
        await using var bridge = new BrowserBridge(TestMedia.Folder());
        await bridge.StartAsync();
        Assert.Null(bridge.Error);
        using var socket = new ClientWebSocket();
        await Assert.ThrowsAsync<WebSocketException>(() =>
            socket.ConnectAsync(new Uri($"ws://localhost:{BrowserBridge.Port}/?key=otra"), CancellationToken.None));
    }

    [Fact]
    public async Task Paired_tab_is_listed_with_its_name_and_size_and_claimed_once()
    {
        var folder = TestMedia.Folder();
        // The first bridge is started and disposed so that the second one reads the key that the
        // first one saved.
        await using (var first = new BrowserBridge(folder)) await first.StartAsync();
        await using var bridge = new BrowserBridge(folder);
        await bridge.StartAsync();
        // Current follows the most recently started bridge.
        Assert.Same(bridge, BrowserBridge.Current);
        await using var tab = await FakeTab.ConnectAsync(bridge, "Demo", 320, 240);
        // The pairing key outlives a restart, so the code saved in the extension stays valid.
        Assert.Equal(File.ReadAllText(Path.Combine(folder, "browser-pairing.key")), bridge.PairingKey);

        var listed = Assert.Single(bridge.Tabs);
        Assert.Equal(("Demo", 320, 240), (listed.Name, listed.Width, listed.Height));
        // A tab can be claimed once only; a second claim and an unknown id both give null.
        Assert.Same(listed, bridge.Claim(listed.Id));
        Assert.Null(bridge.Claim(listed.Id));
        Assert.Null(bridge.Claim("otra"));
    }

    [Fact]
    public async Task Recorded_tab_is_converted_to_a_playable_mp4()
    {
        var folder = TestMedia.Folder();
        var webm = await TestMedia.MakeAsync(Path.Combine(TestMedia.Folder(), "tab.webm"), 2, true,
            "-c:v", "libvpx", "-deadline", "realtime", "-c:a", "libopus");
        // The WebM arrives as several 16 KiB binary messages, and the bridge acknowledges each
        // one.
        var chunks = File.ReadAllBytes(webm).Chunk(16 * 1024).ToArray();
        await using var bridge = new BrowserBridge(folder);
        await bridge.StartAsync();
        await using var tab = await FakeTab.ConnectAsync(bridge, "Video", 320, 240, chunks);
        var session = await PrepareAsync(folder, tab.Id);

        session.Start(MonotonicClock.Now);
        // Stopping only after every chunk is acknowledged makes sure the whole video reached the
        // bridge.
        await tab.AllAcknowledged.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await session.StopAsync();

        Assert.Null(session.Error);
        Assert.Equal(RecordingState.Stopped, session.State);
        var info = await MediaFiles.InspectAsync(session.OutputPath!);
        // The source lasts 2 s; the 1.5 s bound leaves slack for conversion.
        Assert.True(info.Duration > 1.5);
        // The output size comes from the recording settings, not from the 320×240 that the tab
        // announced.
        Assert.Equal((1280, 720, true), (info.Width, info.Height, info.HasAudio));
        // The intermediate WebM is removed once it has been converted.
        Assert.False(File.Exists(session.OutputPath + ".partial.webm"));
        Assert.Equal(["configure", "start", "stop", "release"], tab.Commands);
    }

    [Fact]
    public async Task Tab_that_sends_no_video_ends_failed()
    {
        var folder = TestMedia.Folder();
        await using var bridge = new BrowserBridge(folder);
        await bridge.StartAsync();
        // This tab holds no chunks, so it answers start but never sends video.
        await using var tab = await FakeTab.ConnectAsync(bridge, "Vacía", 320, 240);
        var session = await PrepareAsync(folder, tab.Id);

        session.Start(MonotonicClock.Now);
        // The delay gives the session time to wait for video before it is stopped.
        await Task.Delay(300);
        await session.StopAsync();

        Assert.Equal(RecordingState.Failed, session.State);
        Assert.Contains("no llegó a enviar video", session.Error);
    }

    static async Task<RecordingSession> PrepareAsync(string folder, string tabId)
    {
        var session = new RecordingSession(new RecordingOptions
        {
            Source = new CaptureSource(CaptureKind.BrowserTab, "Pestaña", TabId: tabId), Quality = Quality.Low, Audio = AudioMode.System
        });
        using var audio = new AudioService();
        await session.PrepareAsync(new AppSettings { OutputFolder = folder }, audio, 1, DateTime.Now);
        Assert.Null(session.Error);
        return session;
    }

    /// <summary>
    /// Plays the extension: says hello, answers every command by its requestId and, once told to
    /// start, sends its WebM chunks.
    /// </summary>
    sealed class FakeTab : IAsyncDisposable
    {
        readonly ClientWebSocket socket = new();
        readonly byte[][] chunks;
        /// <summary>
        /// Running continuations asynchronously keeps the awaiting test code off the receive loop
        /// when the loop completes these tasks.
        /// </summary>
        readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Task loop = Task.CompletedTask;
        int acknowledged;
        public List<string> Commands { get; } = [];
        public TaskCompletionSource AllAcknowledged { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Id { get; private set; } = "";

        FakeTab(byte[][] chunks) => this.chunks = chunks;

        public static async Task<FakeTab> ConnectAsync(BrowserBridge bridge, string name, int width, int height, byte[][]? chunks = null)
        {
            var tab = new FakeTab(chunks ?? []);
            await tab.socket.ConnectAsync(new Uri($"ws://localhost:{BrowserBridge.Port}/?key={bridge.PairingKey}"), CancellationToken.None);
            // Only the receive loop completes ready, so it must run before the hello is awaited.
            tab.loop = tab.RunAsync();
            await tab.SendAsync(new { type = "hello", name, width, height });
            await tab.ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The tab is found by its name, so names must differ among the tabs of one bridge.
            tab.Id = Assert.Single(bridge.Tabs, t => t.Name == name).Id;
            return tab;
        }

        async Task RunAsync()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    using var message = JsonDocument.Parse(buffer.AsMemory(0, result.Count));
                    var type = message.RootElement.GetProperty("type").GetString()!;
                    if (type == "ready") { ready.TrySetResult(); continue; }
                    // The count is compared after incrementing. With no chunks it never equals
                    // zero, so AllAcknowledged then never completes.
                    if (type == "ack") { if (++acknowledged == chunks.Length) AllAcknowledged.TrySetResult(); continue; }
                    Commands.Add(type);
                    // The reply echoes requestId so the bridge can match it to the command it
                    // sent.
                    await SendAsync(new { type = "result", requestId = message.RootElement.GetProperty("requestId").GetString() });
                    // The chunks go out in order, after the reply to start.
                    if (type == "start")
                        foreach (var chunk in chunks) await socket.SendAsync(chunk, WebSocketMessageType.Binary, true, CancellationToken.None);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
        }

        Task SendAsync(object message) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

        public async ValueTask DisposeAsync()
        {
            // Abort ends a pending receive at once; the loop is awaited before the socket is
            // disposed.
            socket.Abort();
            await loop;
            socket.Dispose();
        }
    }
}
