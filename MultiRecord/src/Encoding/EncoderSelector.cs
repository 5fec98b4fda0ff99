/*
 * Probes and runs the bundled ffmpeg.exe to turn raw BGRA frames and optional float PCM audio into
 * a fragmented MP4. SelectAsync tries three hardware H.264 encoders and then libx264 on a short
 * synthetic clip, and caches the first that exits with code 0 for each size and frame rate.
 * FfmpegEncoder starts one ffmpeg process that reads two named pipes unique to that encoder.
 * WriteAsync queues buffers in bounded channels, and background writers copy them into the pipes.
 * CompleteAsync closes the channels, waits for ffmpeg to exit, checks the partial file and renames
 * it to OutputPath, while DisposeAsync tears everything down whether or not completion ran.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Channels;
using MultiRecord.Models;

namespace MultiRecord.Encoding;

public static class EncoderSelector
{
    /// <summary>
    /// Resolved next to the application base directory; SelectAsync refuses to probe when the file
    /// is not there.
    /// </summary>
    public static string Executable => Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
    /// <summary>
    /// The one-slot gate serialises probes, so concurrent callers with the same key wait and then
    /// read the cache instead of launching duplicate ffmpeg runs; the plain Dictionary is only
    /// touched while the gate is held.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1); private static readonly Dictionary<string, string> cache = [];
    public static async Task<string> SelectAsync(int width, int height, int fps)
    {
        if (!File.Exists(Executable)) throw new InvalidOperationException("No se pudo iniciar el codificador. Falta ffmpeg.exe; reinstala MultiRecord.");
        // Example: 1920, 1080, 30 gives the key "1920x1080:30"; only successes are cached, so a
        // key where every codec failed is probed again on the next call.
        string key = $"{width}x{height}:{fps}"; await gate.WaitAsync();
        try
        {
            if (cache.TryGetValue(key, out string? value)) return value;
            // Order decides preference: the three hardware encoders first, libx264 in software
            // last, and the first one that succeeds wins.
            foreach (string codec in new[] { "h264_nvenc", "h264_qsv", "h264_amf", "libx264" })
            {
                (int code, _) = await RunAsync(["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", $"color=size={width}x{height}:rate={fps}", "-frames:v", "2", "-an", "-c:v", codec, "-pix_fmt", "yuv420p", "-f", "null", "-"], TimeSpan.FromSeconds(12));
                // The probe encodes two frames of a lavfi colour source at the real size and rate
                // into the null muxer, so nothing is written to disk. Any non-zero code, including
                // the -1 RunAsync returns on its 12 s timeout, moves on to the next codec.
                if (code == 0) { cache[key] = codec; return codec; }
            }
            // Reached only when all four attempts fail.
            throw new InvalidOperationException("No se pudo iniciar el codificador H.264. La resolución o los recursos del equipo no son suficientes.");
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// ArgumentList passes each argument separately, so paths with spaces need no manual quoting.
    /// Both output streams are redirected, so every caller here drains them.
    /// </summary>
    public static ProcessStartInfo StartInfo(IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(Executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return info;
    }
    /// <summary>
    /// Starts reading stderr and stdout before waiting, so a chatty process cannot fill a pipe and
    /// block its own exit. On timeout it kills the whole process tree, waits for it to end and
    /// returns -1 with a fixed message instead of the captured stderr.
    /// </summary>
    public static async Task<(int Code, string Error)> RunAsync(IEnumerable<string> args, TimeSpan timeout)
    {
        using Process process = new() { StartInfo = StartInfo(args) };
        process.Start();
        Task<string> error = process.StandardError.ReadToEndAsync(), output = process.StandardOutput.ReadToEndAsync();
        using var cts = new CancellationTokenSource(timeout);
        try { await process.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); await process.WaitForExitAsync(); return (-1, "El codificador excedió el tiempo de espera."); }
        // Stdout is awaited only so the read finishes; its text is discarded and only stderr is
        // returned.
        await output; return (process.ExitCode, await error);
    }
}

public sealed class FfmpegEncoder : IAsyncDisposable
{
    /// <summary>
    /// Server ends of the pipes; ffmpeg opens them as clients through the \\.\pipe\ paths in its
    /// arguments.
    /// </summary>
    private readonly NamedPipeServerStream videoPipe, audioPipe; private readonly Process process;
    /// <summary>
    /// The video channel holds at most four buffers, so a slow encoder pushes back on WriteAsync
    /// instead of letting frames pile up in memory. The audio channel holds 64 (about 2 s at
    /// 30 fps, under 1 MB), because ffmpeg reads no audio until the video encoder has put out its
    /// first packet, which libx264 holds back for about 20 frames.
    /// </summary>
    private readonly Task videoWriter, audioWriter, stderr, stdout; private readonly bool hasAudio; private readonly Channel<byte[]> video = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4) { SingleReader = true, SingleWriter = true });
    private readonly Channel<byte[]> audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64) { SingleReader = true, SingleWriter = true });
    // A writer must be able to unwind instead of waiting forever on
    // pipe.WaitForConnectionAsync or channel reads; cancelling this source is
    // the single escape hatch.
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Only the last 12000 characters of stderr are kept; the reader task and ErrorText share it,
    /// so both lock it.
    /// </summary>
    private readonly System.Text.StringBuilder errors = new();
    /// <summary>
    /// Set before any work, so a second CompleteAsync returns at once, even when the first one
    /// threw.
    /// </summary>
    private bool completed;
    public string OutputPath { get; }
    /// <summary>
    /// ffmpeg writes here, and the file becomes OutputPath only after a successful finish. For
    /// example, "a.mp4" gives "a.mp4.partial.mp4", and OutputNames.Create checks this name too.
    /// </summary>
    public string PartialPath => OutputPath + ".partial.mp4";
    public string Codec { get; }

    public FfmpegEncoder(string path, int width, int height, Quality quality, bool hasAudio, string codec)
    {
        // A random GUID in "N" form makes both pipe names unique per encoder, so several
        // recordings can run at once.
        OutputPath = path; Codec = codec; this.hasAudio = hasAudio; string id = Guid.NewGuid().ToString("N");
        // One instance each, outbound only and limited to the current user; the output buffer is 1
        // MiB for video and 64 KiB for audio. The audio pipe is created even without audio, but
        // then nothing connects to it.
        videoPipe = new NamedPipeServerStream("MultiRecord-video-" + id, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,0, 1 << 20);
        audioPipe = new NamedPipeServerStream("MultiRecord-audio-" + id, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,0, 1 << 16);
        // width and height are the raw capture size fed to ffmpeg; the encoded size comes from the
        // quality preset.
        int fps = VideoProfile.Fps(quality); var (encodedWidth, encodedHeight) = VideoProfile.Size(quality, width, height);
        // Input 0 is raw BGRA at capture size. -n makes ffmpeg refuse to overwrite an existing
        // file, and probesize 32 with analyzeduration 0 lets it start without buffering input to
        // probe it.
        var args = new List<string> {
        "-hide_banner", "-loglevel", "warning", "-nostdin", "-n",
        "-thread_queue_size", "8", "-f", "rawvideo", "-pixel_format", "bgra", "-video_size", $"{width}x{height}", "-framerate", fps.ToString(), "-probesize", "32", "-analyzeduration", "0", "-i", @"\\.\pipe\MultiRecord-video-" + id
        };
        // Input 1, so each pcm buffer must be interleaved 32-bit float stereo at 48 kHz.
        if (hasAudio) args.AddRange(["-thread_queue_size", "8", "-f", "f32le", "-ar", "48000", "-ac", "2", "-probesize", "32", "-analyzeduration", "0", "-i", @"\\.\pipe\MultiRecord-audio-" + id]);
        // Fits the frame inside the encoded size, keeping aspect and even dimensions, then pads it
        // centred. Example: 1920x1200 into 1920x1080 scales to 1728x1080 and pads 96 pixels on
        // each side.
        args.AddRange(["-map", "0:v:0", "-vf", $"scale={encodedWidth}:{encodedHeight}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={encodedWidth}:{encodedHeight}:(ow-iw)/2:(oh-ih)/2,format=yuv420p", "-c:v", codec]);
        // libx264 uses constant quality (CRF 25 for Low, 22 otherwise) on two threads; hardware
        // encoders get a target bitrate instead.
        if (codec == "libx264") args.AddRange(["-preset", "veryfast", "-crf", quality == Quality.Low ? "25" : "22", "-threads", "2"]);
        else args.AddRange(["-b:v", VideoProfile.Bitrate(quality, encodedWidth, encodedHeight)]);
        // A keyframe every two seconds: at 30 fps, -g is 60.
        args.AddRange(["-g", (fps * 2).ToString()]);
        if (hasAudio) args.AddRange(["-map", "1:a:0", "-c:a", "aac", "-b:a", "160k", "-ar", "48000"]);
        // Fragmented MP4 with an empty moov header, so the output does not depend on a trailer
        // written at exit.
        args.AddRange(["-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-f", "mp4", PartialPath]);
        process = new Process { StartInfo = EncoderSelector.StartInfo(args) };
        // If the start fails, the pipes, the process object and the token source are disposed
        // here, because a throwing constructor leaves no object for DisposeAsync.
        try { process.Start(); }
        catch { videoPipe.Dispose(); audioPipe.Dispose(); process.Dispose(); lifetime.Dispose(); throw; }
        // Drain both output streams continuously so ffmpeg never stalls on a
        // full stderr/stdout pipe; stderr is the diagnostic tail reported when
        // the encoder exits non-zero.
        stderr = Task.Run(async () => { string? line; while ((line = await process.StandardError.ReadLineAsync()) != null) lock (errors) { errors.AppendLine(line); if (errors.Length > 12000) errors.Remove(0, errors.Length - 12000); } });
        stdout = process.StandardOutput.ReadToEndAsync();
        // Both writers start at once and wait for ffmpeg to connect; without audio, the audio
        // writer is an already completed task.
        videoWriter = WritePipe(videoPipe, video.Reader); audioWriter = hasAudio ? WritePipe(audioPipe, audio.Reader) : Task.CompletedTask;
    }

    /// <summary>
    /// The 20 s limit applies only to the connection. Writing then uses the lifetime token alone
    /// and copies buffers in order until the channel is completed and empty, which closes the pipe
    /// and gives ffmpeg end of input.
    /// </summary>
    private async Task WritePipe(NamedPipeServerStream pipe, ChannelReader<byte[]> reader)
    {
        // Every exit path disposes the pipe.
        try
        {
            using CancellationTokenSource connection = new(TimeSpan.FromSeconds(20)), linked = CancellationTokenSource.CreateLinkedTokenSource(connection.Token, lifetime.Token);
            await pipe.WaitForConnectionAsync(linked.Token);
            await foreach (byte[] bytes in reader.ReadAllAsync(lifetime.Token)) await pipe.WriteAsync(bytes, lifetime.Token);
        }
        finally { await pipe.DisposeAsync(); }
    }
    /// <summary>
    /// Checks the process and writer state before queuing. The video frame is queued first, and a
    /// null pcm skips audio for that frame.
    /// </summary>
    public async Task WriteAsync(byte[] pixels, byte[]? pcm, CancellationToken token)
    {
        if (process.HasExited) throw new InvalidOperationException("El codificador se detuvo: " + ErrorText());
        if (videoWriter.IsFaulted || audioWriter.IsFaulted) throw new IOException("No se pudo enviar video o audio al codificador.");
        // WriteAsync on a bounded channel waits for capacity; a linked timeout turns a
        // full/stalled encoder into a fatal condition instead of pinning the pacer.
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 4 s limit covers the video and the audio write together.
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        // If the caller's own token cancels, OperationCanceledException passes through unchanged;
        // only the internal timeout becomes the resource error.
        try
        {
            await video.Writer.WriteAsync(pixels, timeout.Token);
            if (hasAudio && pcm != null) await audio.Writer.WriteAsync(pcm, timeout.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new InvalidOperationException("La computadora no tiene recursos suficientes para esta calidad. Reduce la calidad o las grabaciones simultáneas."); }
    }
    public string ErrorText() { lock (errors) return errors.ToString(); }
    /// <summary>
    /// Order matters: completing the channels lets the writers drain and close the pipes, which
    /// lets ffmpeg finish the file and exit. Only then are the exit code, the file size and the
    /// rename checked. On any failure the writers are cancelled, the process tree is killed and the
    /// partial file stays on disk.
    /// </summary>
    public async Task CompleteAsync()
    {
        if (completed) return;
        completed = true;
        video.Writer.TryComplete(); audio.Writer.TryComplete();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        try
        {
            // The same 20 s token bounds both the writer wait and the exit wait.
            await Task.WhenAll(videoWriter, audioWriter).WaitAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token); await Task.WhenAll(stderr, stdout);
            if (process.ExitCode != 0) throw new InvalidOperationException("No se pudo finalizar el codificador: " + ErrorText());
            // An output under 1024 bytes counts as no video.
            if (!File.Exists(PartialPath) || new FileInfo(PartialPath).Length < 1024) throw new IOException("El codificador no generó un video válido.");
            // File.Move without overwrite throws if OutputPath already exists, and that lands in
            // the catch below.
            File.Move(PartialPath, OutputPath);
        }
        catch { lifetime.Cancel(); if (!process.HasExited) process.Kill(true); throw; }
    }
    /// <summary>
    /// Works after CompleteAsync or in its place. It leaves any partial file where it is.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Idempotent teardown: cancel the writers first so any in-flight
        // WaitForConnectionAsync/WriteAsync unwinds before the pipes are disposed.
        lifetime.Cancel(); video.Writer.TryComplete(); audio.Writer.TryComplete();
        // Kill(true) ends the whole process tree, and the wait ensures it has exited before the
        // pipes are disposed.
        if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); }
        // Writer and reader failures, such as the cancellation just requested, are expected here
        // and ignored.
        try { await Task.WhenAll(videoWriter, audioWriter, stderr, stdout); } catch { }
        videoPipe.Dispose(); audioPipe.Dispose(); process.Dispose(); lifetime.Dispose();
    }
}
