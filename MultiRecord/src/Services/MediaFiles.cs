/*
 * Runs external ffprobe and encoder processes to inspect, trim and re-encode MP4 files, and finds
 * interrupted recordings. ExportClipAsync and RecoverAsync both probe the input with InspectAsync
 * and then hand an H.264/AAC argument list to ConvertAsync. ConvertAsync encodes into a temporary
 * file, probes that result, and only then renames it to the requested output. FindInterrupted
 * filters partial recordings using a JSON marker file stored beside each one.
 */
using MultiRecord.Encoding;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MultiRecord.Services;

public static class MediaFiles
{
    /// <summary>
    /// Reads the format duration, the size of the first video stream, and whether any stream is
    /// audio. Throws IOException if the process fails to start, exits with a nonzero code, or finds
    /// no video stream.
    /// </summary>
    public static async Task<VideoInfo> InspectAsync(string path, CancellationToken token = default)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ffprobe.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each argument separately, so a path containing spaces needs no
        // quoting.
        foreach (var a in new[] { "-v", "error", "-show_format", "-show_streams", "-of", "json", path })
            info.ArgumentList.Add(a);
        using var process = Process.Start(info) ?? throw new IOException("No se pudo analizar el video.");
        // Both pipes are drained concurrently before waiting, so a full output buffer cannot stall
        // the child process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The caller's token is combined with a 30-second cap. On either cancellation the catch
        // kills the process tree, waits for it to exit and rethrows.
        cancel.CancelAfter(TimeSpan.FromSeconds(30));
        try { await process.WaitForExitAsync(cancel.Token); }
        catch { if (!process.HasExited) process.Kill(true); await process.WaitForExitAsync(); throw; }
        if (process.ExitCode != 0) throw new IOException("No se puede leer el video. " + await error);
        using var document = JsonDocument.Parse(await output);
        var streams = document.RootElement.GetProperty("streams").EnumerateArray();
        // When no stream matches, the default JsonElement has ValueKind Undefined, which the next
        // line checks.
        var video = streams.FirstOrDefault(s => s.GetProperty("codec_type").GetString() == "video");
        if (video.ValueKind == JsonValueKind.Undefined) throw new IOException("El archivo no contiene video recuperable.");
        double duration = 0;
        // A missing or unparseable duration leaves 0. Invariant culture reads "12.345" correctly
        // regardless of the system locale.
        if (document.RootElement.GetProperty("format").TryGetProperty("duration", out var d))
            double.TryParse(d.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out duration);
        return new VideoInfo(duration,
            video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32(),
            document.RootElement.GetProperty("streams").EnumerateArray()
                .Any(s => s.GetProperty("codec_type").GetString() == "audio"));
    }

    /// <summary>
    /// Example: if clip.mp4 and clip_1.mp4 already exist, this returns clip_2.mp4. Existence is
    /// only checked at call time.
    /// </summary>
    public static string UniquePath(string folder, string stem)
    {
        var target = Path.Combine(folder, stem + ".mp4");
        var suffix = 1;
        while (File.Exists(target)) { target = Path.Combine(folder, $"{stem}_{suffix}.mp4"); suffix++; }
        return target;
    }

    public static void ValidateRange(double start, double end, double duration)
    {
        // The range may end up to 0.05 s past the probed duration to absorb rounding. With
        // duration 10.0, an end of 10.04 passes and 10.06 throws. NaN, infinity, a negative start
        // and empty or reversed ranges are rejected.
        if (!double.IsFinite(start) || !double.IsFinite(end) ||
            start < 0 || end <= start || end > duration + .05)
            throw new ArgumentException("El inicio debe ser menor que el final y ambos deben estar dentro del video.");
    }

    public static async Task ExportClipAsync(string input, string output,
                                             double start, double end,
                                             IProgress<double>? progress, CancellationToken token)
    {
        var info = await InspectAsync(input, token);
        ValidateRange(start, end, info.Duration);
        // Times are written with up to six decimals, so 1.5 becomes "1.5". The "?" on the audio
        // map lets files without audio encode. The pad filter rounds odd sizes up to even ones for
        // yuv420p, so 1279x721 becomes 1280x722. Progress is scaled to the clip length.
        await ConvertAsync(input, output, new[]
        {
            "-ss", start.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), "-t", (end - start).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
            "-map", "0:v:0", "-map", "0:a:0?", "-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2",
            "-c:v", "libx264", "-preset", "fast", "-crf", "18", "-threads", "2", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-b:a", "192k"
        }, end - start, progress, token);
    }

    public static async Task RecoverAsync(string input, string output,
                                          IProgress<double>? progress, CancellationToken token)
    {
        // Opening with FileShare.None throws if another process still holds the file, so recovery
        // never starts on a file in use.
        using (new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.None)) { }
        var info = await InspectAsync(input, token);
        // Same settings as a clip export, but with the veryfast preset and no trimming.
        var encoding = new[]
        {
            "-map", "0:v:0", "-map", "0:a:0?", "-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-threads", "2",
            "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k"
        };
        await ConvertAsync(input, output, encoding, info.Duration, progress, token);
    }

    public static async Task ConvertAsync(string input, string output,
                                          IEnumerable<string> encoding,
                                          double duration,
                                          IProgress<double>? progress, CancellationToken token)
    {
        // Full paths are compared case-insensitively, as Windows file names are.
        if (Path.GetFullPath(input).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Elige un archivo distinto al original.");
        if (File.Exists(output)) throw new IOException("Ese archivo ya existe. Elige otro nombre.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(output))!;
        RecordingSession.CheckDisk(folder);

        // The output name only appears after encoding and verification succeed. The finally block
        // removes this temporary file on failure or cancellation.
        var temporary = output + "." + Guid.NewGuid().ToString("N") + ".exporting.mp4";
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "warning", "-nostdin", "-n",
            "-i", input
        };
        args.AddRange(encoding);
        args.AddRange(new[]
        {
            "-movflags", "+faststart",
            "-progress", "pipe:1", "-nostats", temporary
        });
        using var process = new Process { StartInfo = EncoderSelector.StartInfo(args) };
        try
        {
            process.Start();
            // Only the stderr tail is kept, for the error message.
            var errors = ReadTailAsync(process.StandardError);
            var read = Task.Run(async () =>
            {
                // out_time_us is in microseconds: 30,000,000 against a 60 s duration reports 50.
                // Progress is capped at 99 so that 100 is only reported after the move. Nothing is
                // reported when duration is 0.
                while (await process.StandardOutput.ReadLineAsync() is { } line)
                    if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                        long.TryParse(line[12..], out var us) && duration > 0)
                        progress?.Report(Math.Min(99, us / 1_000_000.0 / duration * 100));
            });
            try { await process.WaitForExitAsync(token); }
            catch
            {
                if (!process.HasExited) process.Kill(true);
                await process.WaitForExitAsync();
                // Both readers are drained before rethrowing, so neither is left running against
                // the disposed process.
                await Task.WhenAll(read, errors);
                throw;
            }
            await read;
            if (process.ExitCode != 0)
                throw new IOException("No se pudo completar el video. " + await errors);
            // A duration of 0 here can also mean ffprobe reported none.
            var produced = await InspectAsync(temporary, token);
            if (produced.Duration <= 0)
                throw new IOException("El resultado no contiene video reproducible.");
            // If output appeared in the meantime, Move throws and the finally block deletes the
            // temporary file.
            File.Move(temporary, output, overwrite: false);
            progress?.Report(100);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Only the last 8000 characters are kept, trimmed from the front, so the result may begin
    /// mid-line.
    /// </summary>
    private static async Task<string> ReadTailAsync(StreamReader reader)
    {
        var tail = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line)
        {
            tail.AppendLine(line);
            if (tail.Length > 8000) tail.Remove(0, tail.Length - 8000);
        }
        return tail.ToString();
    }

    /// <summary>
    /// Candidatos a video interrumpido cuya recuperación no se ha completado todavía.
    /// Un archivo con una recuperación exitosa no vuelve a ofrecerse.
    /// </summary>
    public static string[] FindInterrupted(string folder)
    {
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        // Newest files by last write time come first.
        return Directory.EnumerateFiles(folder)
            .Where(p => (p.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase)
                     || p.EndsWith(".partial.webm", StringComparison.OrdinalIgnoreCase))
                     && !AlreadyRecovered(p))
            .OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
    }

    /// <summary>
    /// A partial file counts as recovered only while its size still equals the recorded Length and
    /// the Output file exists, so a file that has grown is offered again. Any read or parse error
    /// returns false.
    /// </summary>
    private static bool AlreadyRecovered(string path)
    {
        var marker = path + ".recovered.json";
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(marker));
            var recorded = d.RootElement.GetProperty("Length").GetInt64();
            var output = d.RootElement.GetProperty("Output").GetString();
            return recorded == new FileInfo(path).Length && File.Exists(output);
        }
        catch { return false; }
    }
}
