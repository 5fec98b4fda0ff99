/*
 * Captures system playback and microphones through WASAPI, converts each stream to 48 kHz
 * interleaved stereo floats, and files the samples in a five-second ring per track, indexed by
 * absolute frame time. AudioService hands out AudioLease objects and counts how many leases use
 * each track, keyed by source, so concurrent recordings of the same source share one capture.
 * Capture callbacks write into a track's timeline on the device thread, while a lease's Read mixes
 * the requested time window from both timelines under each timeline's lock. Disposing a lease
 * releases its tracks, and the last release stops and disposes the device.
 */
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MultiRecord.Models;

namespace MultiRecord.Audio;

/// <summary>Dispositivo de captura de audio activo, con su id y su nombre visible.</summary>
public record MicrophoneDevice(string Id, string Name);

/// <summary>Muestras capturadas por reloj global y mezcladas por su posición real.</summary>
public sealed class AudioTimeline
{
    public const int Rate = 48_000;
    /// <summary>
    /// Five seconds of frames; older audio is overwritten, so Mix can reach back only that far
    /// behind the newest written frame.
    /// </summary>
    private const int Capacity = Rate * 5;
    private readonly float[] samples = new float[Capacity * 2];
    /// <summary>
    /// Absolute frame number held by each slot, starting at long.MinValue so a never-written slot
    /// matches no real frame.
    /// </summary>
    private readonly long[] tags = Enumerable.Repeat(long.MinValue, Capacity).ToArray();
    private readonly object gate = new();
    /// <summary>
    /// Exclusive end frame of the latest audio written, used by Mix to reject frames older than the
    /// ring can still hold.
    /// </summary>
    private long newestEnd = long.MinValue;

    /// <summary>
    /// count is a number of floats, so count / 2 stereo frames are stored from the frame nearest
    /// start seconds; start 10.0 gives frame 480000, which lands in slot 480000 % 240000 = 0.
    /// </summary>
    public void Write(float[] data, int count, double start)
    {
        var firstFrame = (long)Math.Round(start * Rate);
        lock (gate)
        {
            newestEnd = Math.Max(newestEnd, firstFrame + count / 2);
            for (var i = 0; i < count / 2; i++)
            {
                var frame = firstFrame + i;
                var slot = (int)(frame % Capacity);
                // Negative frames give a negative remainder, so audio timed before zero is
                // dropped.
                if (slot < 0) continue;
                samples[slot * 2] = data[i * 2];
                samples[slot * 2 + 1] = data[i * 2 + 1];
                tags[slot] = frame;
            }
        }
    }

    /// <summary>
    /// Adds gain times each stored frame into target; where no matching frame exists target keeps
    /// what it held, which is silence for a fresh array.
    /// </summary>
    public void Mix(float[] target, double start, float gain)
    {
        var firstFrame = (long)Math.Round(start * Rate);
        lock (gate)
        {
            for (var i = 0; i < target.Length / 2; i++)
            {
                var frame = firstFrame + i;
                var slot = (int)(frame % Capacity);
                // A slot counts only if its tag equals the requested frame, which rejects
                // unwritten slots and slots since reused by a frame 240000 later.
                if (slot < 0 || frame < newestEnd - Capacity || tags[slot] != frame) continue;
                target[i * 2] += samples[slot * 2] * gain;
                target[i * 2 + 1] += samples[slot * 2 + 1] * gain;
            }
        }
    }
}

/// <summary>Captura de escritorio completo o de un micrófono específico con WASAPI.</summary>
public sealed class WasapiTrack : IDisposable
{
    private readonly WasapiCapture capture;
    private readonly MMDevice? device;
    private readonly object gate = new();
    private readonly BufferedWaveProvider buffer;
    private readonly ISampleProvider converted;
    private double? nextTime;
    private bool disposed;
    public float Peak { get; private set; }
    public string? Failure { get; private set; }
    public long CapturedSamples { get; private set; }
    public AudioTimeline Timeline { get; } = new AudioTimeline();

    /// <summary>
    /// loopback records what the default render endpoint plays; otherwise the given microphone id
    /// or the default capture endpoint is used.
    /// </summary>
    public WasapiTrack(bool loopback, string? microphoneId = null)
    {
        using var enumerator = new MMDeviceEnumerator();
        device = loopback
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : microphoneId is null
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
                : enumerator.GetDevice(microphoneId);
        // Microphones use event-driven capture with a 20 ms buffer.
        capture = loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device, true, 20);
        // ReadFully false makes Read return only data that has arrived instead of padding with
        // silence; with DiscardOnBufferOverflow false, an overfull two-second buffer makes
        // AddSamples throw, which OnData reports through Failure.
        buffer = new BufferedWaveProvider(capture.WaveFormat)
        { ReadFully = false, BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = false };
        ISampleProvider provider = buffer.ToSampleProvider();
        // Every source ends up with two channels: mono is duplicated, and more than two channels
        // go through StereoDownmix.
        if (provider.WaveFormat.Channels == 1) provider = new MonoToStereoSampleProvider(provider);
        else if (provider.WaveFormat.Channels != 2) provider = new StereoDownmix(provider);
        // Resampling happens only when the device rate differs from 48000.
        converted = provider.WaveFormat.SampleRate == AudioTimeline.Rate
            ? provider
            : new WdlResamplingSampleProvider(provider, AudioTimeline.Rate);
        capture.DataAvailable += OnData;
        // A stop error is recorded only when Dispose did not cause the stop, since Dispose sets
        // disposed first.
        capture.RecordingStopped += (_, e) =>
        {
            if (!disposed && e.Exception is not null)
                Failure = "El dispositivo de audio dejó de estar disponible: " + e.Exception.Message;
        };
        // A start refused by the device, such as denied access or a busy microphone, releases the
        // capture and the device here, since the caller never gets the track to dispose.
        try { capture.StartRecording(); }
        catch { capture.Dispose(); device?.Dispose(); throw; }
    }

    /// <summary>
    /// Runs on the capture thread for each device packet: pushes raw bytes through the conversion
    /// chain, stamps the result with a time and writes it to the timeline.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        lock (gate)
        {
            if (disposed) return;
            try
            {
                buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                // Input frames scaled by 48000 over the device rate; 7056 bytes with BlockAlign 8
                // at 44100 Hz is 882 frames, giving 960.
                var outputFrames = (int)Math.Round((double)e.BytesRecorded / capture.WaveFormat.BlockAlign *
                                                   AudioTimeline.Rate / capture.WaveFormat.SampleRate);
                var output = new float[outputFrames * 2 + 16];
                var read = converted.Read(output, 0, outputFrames * 2);
                if (read == 0) return;
                var duration = read / 2 / (double)AudioTimeline.Rate;
                // The packet is taken to end now, so its first sample is placed duration seconds
                // earlier.
                var arrival = MonotonicClock.Now - duration;
                // A predicted continuation within 100 ms of this estimate is kept so consecutive
                // packets abut without gaps or overlaps from callback jitter; larger drift
                // resynchronizes to the clock.
                var firstSample = nextTime is { } expected && Math.Abs(expected - arrival) < .1
                    ? expected : arrival;
                Timeline.Write(output, read, firstSample);
                nextTime = firstSample + duration;
                Peak = output.Take(read).Select(Math.Abs).DefaultIfEmpty().Max();
                // Counts floats, two per stereo frame.
                CapturedSamples += read;
            }
            catch (Exception ex) { Failure = "No se pudo procesar el audio: " + ex.Message; }
        }
    }

    /// <summary>
    /// disposed is set under the lock so a callback already inside OnData finishes first and later
    /// ones return early; the teardown then runs outside the lock.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        capture.DataAvailable -= OnData;
        capture.StopRecording();
        capture.Dispose();
        device?.Dispose();
    }

    /// <summary>
    /// Channels 0 and 1 stay left and right, and each extra channel is added to both at 0.35 before
    /// clamping; with six channels left is c0 + 0.35 × (c2 + c3 + c4 + c5).
    /// </summary>
    private sealed class StereoDownmix(ISampleProvider source) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        public int Read(float[] target, int offset, int count)
        {
            var channels = source.WaveFormat.Channels;
            // count is in output floats, so count / 2 frames of source input are requested.
            var input = new float[count / 2 * channels];
            var framesRead = source.Read(input, 0, input.Length) / channels;
            for (var frame = 0; frame < framesRead; frame++)
            {
                var left = input[frame * channels];
                var right = input[frame * channels + 1];
                for (var channel = 2; channel < channels; channel++)
                {
                    left += input[frame * channels + channel] * .35f;
                    right += input[frame * channels + channel] * .35f;
                }
                target[offset + frame * 2] = Math.Clamp(left, -1, 1);
                target[offset + frame * 2 + 1] = Math.Clamp(right, -1, 1);
            }
            // Returns floats written, two per whole frame read.
            return framesRead * 2;
        }
    }
}

/// <summary>Permite compartir captura del escritorio y micrófono entre grabaciones concurrentes.</summary>
public sealed class AudioService : IDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// Open tracks keyed "system" or "mic:" plus id or "default", each with the number of leases
    /// using it.
    /// </summary>
    private readonly Dictionary<string, (WasapiTrack Track, int Users)> tracks = new();
    /// <summary>
    /// Lists active capture endpoints, disposing each device object after reading its id and name.
    /// </summary>
    public static List<MicrophoneDevice> Microphones()
    {
        using var enumerator = new MMDeviceEnumerator();
        var result = new List<MicrophoneDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (device) result.Add(new(device.ID, device.FriendlyName));
        return result;
    }

    /// <summary>
    /// AudioMode.None opens no tracks, giving a lease whose Read returns silence.
    /// </summary>
    public AudioLease Acquire(RecordingOptions options)
    {
        lock (gate)
        {
            var keys = new List<string>();
            try
            {
                if (options.Audio is AudioMode.System or AudioMode.Both) keys.Add(Add("system", true, null));
                if (options.Audio is AudioMode.Microphone or AudioMode.Both)
                    keys.Add(Add("mic:" + (options.MicrophoneId ?? "default"), false, options.MicrophoneId));
                return new(this, keys,
                    keys.Where(k => k == "system").Select(k => tracks[k].Track).FirstOrDefault(),
                    keys.Where(k => k != "system").Select(k => tracks[k].Track).FirstOrDefault());
            }
            catch (Exception ex)
            {
                // Only keys added before the failure are released, because a throwing Add never
                // returns its key; the device error becomes the inner exception.
                Release(keys);
                throw new InvalidOperationException("El micrófono o dispositivo de audio no está disponible. Revisa los permisos y la selección de audio.", ex);
            }
        }
    }
    private string Add(string key, bool loopback, string? id)
    {
        if (tracks.TryGetValue(key, out var active)) tracks[key] = (active.Track, active.Users + 1);
        else tracks[key] = (new WasapiTrack(loopback, id), 1);
        return key;
    }
    internal void Release(List<string> keys)
    {
        // Monitor locks are reentrant, so the call from Acquire's catch does not block; the last
        // user disposes the track and removes its key, others just decrement.
        lock (gate) foreach (var key in keys)
            if (tracks.TryGetValue(key, out var active))
            {
                if (active.Users == 1) { active.Track.Dispose(); tracks.Remove(key); }
                else tracks[key] = (active.Track, active.Users - 1);
            }
    }
    /// <summary>
    /// Disposes every track whatever its user count; later lease releases then find no keys.
    /// </summary>
    public void Dispose() { lock (gate) { foreach (var item in tracks.Values) item.Track.Dispose(); tracks.Clear(); } }
}

public sealed class AudioLease : IDisposable
{
    private readonly AudioService service;
    private readonly List<string> keys;
    private readonly WasapiTrack? system;
    private readonly WasapiTrack? microphone;
    /// <summary>
    /// The system track's failure is reported first when both failed.
    /// </summary>
    public string? Failure => system?.Failure ?? microphone?.Failure;
    public float Peak => Math.Max(system?.Peak ?? 0, microphone?.Peak ?? 0);
    public AudioLease(AudioService service, List<string> keys, WasapiTrack? system, WasapiTrack? microphone)
    { this.service = service; this.keys = keys; this.system = system; this.microphone = microphone; }
    /// <summary>
    /// Mixes frames stereo frames from timestamp seconds, clamps each sample to [-1, 1] and returns
    /// the raw 32-bit floats, 8 bytes per frame.
    /// </summary>
    public byte[] Read(double timestamp, int frames, float micVolume, bool muted)
    {
        var samples = new float[frames * 2];
        system?.Timeline.Mix(samples, timestamp, 1f);
        if (!muted) microphone?.Timeline.Mix(samples, timestamp, micVolume);
        for (var i = 0; i < samples.Length; i++) samples[i] = Math.Clamp(samples[i], -1f, 1f);
        var result = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, result, 0, result.Length); return result;
    }
    /// <summary>
    /// Clearing keys makes a second Dispose release nothing, so no count is decremented twice.
    /// </summary>
    public void Dispose() { service.Release(keys); keys.Clear(); }
}
