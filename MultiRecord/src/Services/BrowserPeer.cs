/*
 * Connects one browser tab, reached over a WebSocket, to a local recording file. ReceiveAsync is
 * the only reader. It waits up to 15 seconds for a hello that gives the tab's name and size. After
 * that it appends each binary message to the file PrepareAsync opened and acknowledges it, and it
 * hands each JSON reply to the CommandAsync call waiting on the same requestId. sendGate lets only
 * one send run at a time, and fileGate stops the receive loop, PrepareAsync and CloseFileAsync
 * from using the file field at the same time. However the loop ends, Fail marks the peer
 * disconnected and faults every pending command.
 */
using MultiRecord.Models;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;

namespace MultiRecord.Services;

public sealed class BrowserPeer
{
  readonly WebSocket socket;
  readonly string id = Guid.NewGuid().ToString("N");
  readonly SemaphoreSlim sendGate = new(1);
  readonly SemaphoreSlim fileGate = new(1);
  /// <summary>
  /// Pending commands keyed by requestId: CommandAsync adds entries, ReceiveAsync completes them,
  /// and Fail faults whatever is left.
  /// </summary>
  readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> responses = new();
  FileStream? file;
  /// <summary>
  /// Used as an int so Interlocked can switch it from 0 to 1; nothing in this class sets it back to
  /// 0.
  /// </summary>
  int claimed;

  public string Id => id;
  public string Name { get; private set; } = "Pestaña";
  public int Width { get; private set; }
  public int Height { get; private set; }
  public string? Failure { get; private set; }
  /// <summary>
  /// After Fail, the peer counts as disconnected even while the socket is still open.
  /// </summary>
  public bool Connected => socket.State == WebSocketState.Open && Failure == null;
  public bool Claimed => claimed != 0;
  public string DisplayName => $"{Name} · {Width} × {Height}";

  public BrowserPeer(WebSocket socket)
  {
    this.socket = socket;
  }

  public bool TryClaim()
  {
    // The compare-exchange lets only one caller win; every later call returns false.
    return Connected && Interlocked.CompareExchange(ref claimed, 1, 0) == 0;
  }

  public void Fail(string reason)
  {
    // Failure is set before the pending commands are faulted, so Connected is already false when
    // their awaiters resume.
    Failure = reason;
    foreach (var response in responses.Values)
    {
      response.TrySetException(new IOException(reason));
    }
  }

  public async Task ReceiveAsync(Action registered, CancellationToken token)
  {
    var buffer = new byte[64 * 1024];
    var ready = false;
    using var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
    // This deadline applies only until the hello arrives; after that, receives use the caller's
    // token alone.
    helloTimeout.CancelAfter(TimeSpan.FromSeconds(15));
    try
    {
      while (socket.State == WebSocketState.Open)
      {
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
          result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer),
            ready ? token : helloTimeout.Token);
          if (result.MessageType == WebSocketMessageType.Close) return;
          // The check runs before each chunk is stored, so a message is rejected as soon as its
          // running total would pass 32 MiB, even in the middle of the message.
          if (message.Length + result.Count > 32L * 1024 * 1024)
          {
            throw new IOException("El navegador envió un bloque demasiado grande.");
          }
          message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Binary)
        {
          // Holding fileGate stops CloseFileAsync from disposing the stream during a write.
          await fileGate.WaitAsync(token);
          try
          {
            if (file == null) throw new IOException("Se recibió video fuera de una grabación.");
            RecordingSession.CheckDisk(Path.GetDirectoryName(file.Name));
            await file.WriteAsync(message.ToArray(), token);
            // The chunk is flushed before the ack below, so the browser only gets an ack for data
            // that has left the stream's buffer.
            await file.FlushAsync(token);
          }
          finally
          {
            fileGate.Release();
          }
          await SendAsync(new { type = "ack" });
          continue;
        }
        // Invalid JSON or a missing "type" throws here, which ends the loop through the finally
        // block.
        using var document = JsonDocument.Parse(message.ToArray());
        var root = document.RootElement;
        var type = root.GetProperty("type").GetString();
        // Only the first hello is handled; a later one falls through to the requestId lookup.
        if (type == "hello" && !ready)
        {
          Name = root.GetProperty("name").GetString() ?? "Pestaña";
          if (Name.Length > 200) Name = Name[..200];
          Width = root.GetProperty("width").GetInt32();
          Height = root.GetProperty("height").GetInt32();
          // The result is discarded; if this throws, the loop ends before the peer is marked ready
          // or registered.
          VideoProfile.Size(Quality.Original, Width, Height);
          ready = true;
          registered();
          await SendAsync(new { type = "ready" });
          continue;
        }
        if (type == "error")
        {
          // The browser's text reaches the caller in this exception, but the finally block still
          // stores its own fixed reason as Failure.
          throw new IOException(root.GetProperty("message").GetString());
        }
        if (root.TryGetProperty("requestId", out var requestElement)
          && responses.TryRemove(requestElement.GetString()!, out var response))
        {
          // Clone is needed because the JsonDocument is disposed at the end of this iteration,
          // while the awaiting command still reads the element.
          response.TrySetResult(root.Clone());
        }
      }
    }
    finally
    {
      Fail("La pestaña se cerró o perdió la conexión. El archivo parcial se conserva para recuperarlo.");
    }
  }

  async Task SendAsync(object message)
  {
    // A WebSocket allows only one send in progress at a time, so replies, acks and commands wait
    // their turn here.
    await sendGate.WaitAsync();
    try
    {
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
      await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message),
        WebSocketMessageType.Text, true, timeout.Token);
    }
    finally
    {
      sendGate.Release();
    }
  }

  public async Task<JsonElement> CommandAsync(string type, object? options = null)
  {
    if (!Connected) throw new IOException(Failure ?? "El navegador no está conectado.");
    var requestId = Guid.NewGuid().ToString("N");
    // Continuations run asynchronously, so the receive loop's TrySetResult does not run the
    // caller's code inline.
    var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
    // The entry is registered before sending, so a very fast reply still finds its completion.
    responses[requestId] = completion;
    try
    {
      await SendAsync(new { type, requestId, options });
      // WaitAsync throws TimeoutException after 20 s, and the finally block removes the entry on
      // every outcome.
      return await completion.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
    finally
    {
      responses.TryRemove(requestId, out _);
    }
  }

  public async Task PrepareAsync(string path, Quality quality, AudioMode audio)
  {
    if (audio is AudioMode.Microphone or AudioMode.Both)
    {
      throw new IOException("Las pestañas admiten su propio audio o silencio. " +
        "Para micrófono, usa captura de ventana.");
    }
    var size = VideoProfile.Size(quality, Width, Height);
    await fileGate.WaitAsync();
    try
    {
      // CreateNew throws if the path exists, so an earlier recording is never overwritten.
      file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024, true);
    }
    finally
    {
      fileGate.Release();
    }
    // The configure command is sent only after the file exists, so chunks sent once the browser
    // applies it have somewhere to go.
    await CommandAsync("configure", new
    {
      width = size.Width,
      height = size.Height,
      fps = VideoProfile.Fps(quality),
      audio = audio != AudioMode.None,
      bitrateBps = int.Parse(VideoProfile.Bitrate(quality, size.Width, size.Height).TrimEnd('M')) * 1_000_000
    });
  }

  public async Task CloseFileAsync()
  {
    await fileGate.WaitAsync();
    try
    {
      if (file != null)
      {
        await file.DisposeAsync();
        // With file null, any later binary message throws and ends the receive loop.
        file = null;
      }
    }
    finally
    {
      fileGate.Release();
    }
  }

  public async Task ReleaseAsync()
  {
    // Release is best-effort: it is skipped when disconnected, and any error is ignored so the
    // file still gets closed.
    try { if (Connected) await CommandAsync("release"); }
    catch { }
    await CloseFileAsync();
    try { socket.Abort(); } catch (ObjectDisposedException) { }
  }
}
