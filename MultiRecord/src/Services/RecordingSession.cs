/*
 * Drives one recording from preparation to a saved file and exposes its progress as bindable,
 * localized labels. PrepareAsync checks the output folder and free space, picks the output path
 * and sets up either a claimed browser tab or a frame capture with an audio lease and an ffmpeg
 * encoder, leaving State at Starting. Start then launches a background worker, RunBrowserAsync or
 * RunAsync, that loops until the stop token is cancelled. Pausing, stopping and the workers share
 * the volatile paused flag, the stop token source and browserControl. Each worker ends in a
 * finally that moves to Stopping, finishes the file, calls CleanupAsync and lands in Stopped or
 * Failed depending on Error. Workers change State and ElapsedSeconds without raising
 * PropertyChanged, so bound views see those changes only when Refresh, Notify or StopAsync raises
 * it.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MultiRecord.Capture;
using MultiRecord.Audio;
using MultiRecord.Encoding;
using MultiRecord.Models;

namespace MultiRecord.Services;

public sealed class RecordingSession : INotifyPropertyChanged
{
    /// <summary>
    /// Allows one browser command at a time, so a pause or resume from TogglePauseAsync cannot
    /// interleave with the final stop sent by RunBrowserAsync.
    /// </summary>
    readonly SemaphoreSlim browserControl = new(1);
    GraphicsCapture? capture;
    AudioLease? audio;
    FfmpegEncoder? encoder;
    CancellationTokenSource? stop;
    Task? worker;
    /// <summary>
    /// Written by TogglePause and polled by the worker loops on another thread; volatile so each
    /// poll reads the current value.
    /// </summary>
    volatile bool paused;
    /// <summary>
    /// Non-null only for a browser-tab session between PrepareAsync and release; Start and
    /// TogglePauseAsync use its presence to pick the browser path.
    /// </summary>
    BrowserPeer? browser;
    /// <summary>
    /// -1 means no conversion is running; RunBrowserAsync sets it from 0 upward while converting
    /// the tab's .webm, and Notice shows it only during Stopping.
    /// </summary>
    double processingProgress = -1;
    public RecordingOptions Options { get; }
    public RecordingState State { get; private set; } = RecordingState.Ready;
    public string? Error { get; private set; }
    public string? OutputPath { get; private set; }
    public string EncoderName { get; private set; } = "";
    public double ElapsedSeconds { get; private set; }
    public bool MicrophoneMuted { get; set; }
    /// <summary>
    /// Starts from the options but can be changed mid-recording; RunAsync reads it for every audio
    /// slice, as it does MicrophoneMuted.
    /// </summary>
    public float MicrophoneVolume { get; set; }
    public ImageSource? Preview { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public RecordingSession(RecordingOptions options)
    {
        Options = options;
        MicrophoneVolume = options.MicrophoneVolume;
    }

    /// <summary>
    /// A null property name tells bindings that every property changed, so one call refreshes all
    /// the derived labels at once.
    /// </summary>
    public void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    /// <summary>
    /// Copies the capture's latest BGRA frame (stride four bytes per pixel) into a bitmap and
    /// scales it to at most 480 pixels wide; a 1920-wide frame gets factor 0.25, while one 480 wide
    /// or less keeps factor 1. Freezing makes both bitmaps usable from other threads.
    /// </summary>
    public void Refresh(bool previews)
    {
        var latest = capture?.Latest;
        if (previews && latest is not null)
        {
            var image = BitmapSource.Create(latest.Width, latest.Height, 96, 96, PixelFormats.Bgra32, null, latest.Pixels, latest.Width * 4);
            image.Freeze();
            var small = new TransformedBitmap(image, new ScaleTransform(Math.Min(1, 480.0 / latest.Width), Math.Min(1, 480.0 / latest.Width)));
            small.Freeze();
            Preview = small;
        }
        // With previews on but no frame yet, the previous preview is kept; only turning previews
        // off drops it.
        if (!previews) Preview = null;
        Notify();
    }

    public string Name => Options.Source.Name;
    public string KindLabel => Options.Source.Kind switch { CaptureKind.Window => Localization.T("session.window"), CaptureKind.Region => Localization.T("session.region"), _ => Localization.T("session.tab") };
    public string PreviewHint => Options.Source.Kind == CaptureKind.BrowserTab ? Localization.T("session.tabPreview") : Localization.T("session.preview");
    public string StorageLabel => QualityEstimate.Describe(Options.Quality, Width, Height);
    public string EncoderLabel => string.IsNullOrEmpty(EncoderName) ? Localization.T("session.encoderStarting") : Localization.T("session.encoder", EncoderName);
    /// <summary>
    /// For example "1280 × 720  ·  " followed by the quality label; the size part is omitted until
    /// Width is known.
    /// </summary>
    public string Details => (Width > 0 ? $"{Width} × {Height}  ·  " : "") + VideoProfile.Label(Options.Quality);
    public string AudioLabel => (Options.Source.Kind == CaptureKind.BrowserTab
        ? (Options.Audio == AudioMode.None ? Localization.T("audio.none") : Localization.T("audio.tab"))
        : VideoProfile.AudioLabel(Options.Audio)) + (MicrophoneMuted ? " · " + Localization.T("session.micMuted") : "");
    public string StatusLabel => State switch { RecordingState.Ready => Localization.T("session.ready"), RecordingState.Starting => Localization.T("session.preparing"), RecordingState.Recording => Localization.T("session.recording"), RecordingState.Paused => Localization.T("session.paused"), RecordingState.Stopping => Localization.T("session.saving"), RecordingState.Stopped => Localization.T("session.saved"), _ => Localization.T("session.error") };
    public string TimeLabel => TimeSpan.FromSeconds(ElapsedSeconds).ToString(@"hh\:mm\:ss");
    public string PauseLabel => State == RecordingState.Paused ? Localization.T("main.resume") : Localization.T("main.pause");
    public string MuteLabel => MicrophoneMuted ? Localization.T("session.unmute") : Localization.T("session.mute");
    public string StartLabel => Localization.T("main.start");
    public string StopLabel => Localization.T("main.stop");
    public string EditTooltip => Localization.T("main.editTooltip");
    public string RemoveTooltip => Localization.T("main.removeTooltip");
    public string VolumeLabel => Localization.T("main.micVolume");
    /// <summary>
    /// Failed and Stopped sessions may start again, while these four states count as active and
    /// block PrepareAsync and a new start.
    /// </summary>
    public bool IsActive => State is RecordingState.Starting or RecordingState.Recording or RecordingState.Paused or RecordingState.Stopping;
    public bool CanPause => State is RecordingState.Recording or RecordingState.Paused;
    public bool CanStart => State is RecordingState.Ready or RecordingState.Stopped or RecordingState.Failed;
    public bool HasVideo => !IsActive && OutputPath is not null && File.Exists(OutputPath);
    public bool HasMicrophone => Options.Audio is AudioMode.Microphone or AudioMode.Both;
    /// <summary>
    /// Peak is scaled by 100, so a peak of 0.5 reads 50; without an audio lease it reads 0.
    /// </summary>
    public double AudioLevel => (audio?.Peak ?? 0) * 100;
    /// <summary>
    /// Priority: an error first, then conversion progress while stopping, then the saved path once
    /// stopped, and otherwise the quality warning.
    /// </summary>
    public string Notice => Error ??
        (processingProgress >= 0 && State == RecordingState.Stopping
            ? Localization.T("session.convert", processingProgress)
            : State == RecordingState.Stopped
                ? OutputPath ?? ""
                : VideoProfile.Warning(Options.Quality));

    public async Task PrepareAsync(AppSettings settings, AudioService audioService, int number, DateTime date)
    {
        // Ignored while active, so a second call cannot build a second capture over a running one.
        if (IsActive) return;
        State = RecordingState.Starting; Error = null; ElapsedSeconds = 0; paused = false; processingProgress = -1; Notify();
        try
        {
            Directory.CreateDirectory(settings.OutputFolder);
            // CreateNew on a random GUID name can never overwrite an existing file; an unwritable
            // folder throws here, before any capture resource is acquired.
            using (new FileStream(Path.Combine(settings.OutputFolder, ".multirecord-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                // Comprueba que la carpeta es escribible. El archivo temporal se
                // elimina al terminar el bloque.
            }
            CheckDisk(settings.OutputFolder);
            OutputPath = OutputNames.Create(settings.OutputFolder, settings.FileNamePattern, Name, number, date);
            // Cleared so a stop before Start takes StopAsync's no-worker branch instead of
            // awaiting the previous run's finished task.
            worker = null;
            if (Options.Source.Kind == CaptureKind.BrowserTab)
            {
                // A missing bridge or a failed claim becomes an IOException, which the catch below
                // turns into the Failed state.
                browser = BrowserBridge.Current?.Claim(Options.Source.TabId)
                    ?? throw new IOException("La conexión con el navegador no está disponible.");
                (Width, Height) = VideoProfile.Size(Options.Quality, browser.Width, browser.Height);
                // The browser writes into a .partial.webm beside the final path; RunBrowserAsync
                // converts it to the final file after stopping.
                await browser.PrepareAsync(OutputPath + ".partial.webm", Options.Quality, Options.Audio);
                EncoderName = "Navegador → H.264 al finalizar";
                // Tab sessions return here with no capture, encoder or audio lease; only the stop
                // source is created.
                stop = new();
                return;
            }
            capture = new GraphicsCapture(Options.Source, VideoProfile.Fps(Options.Quality));
            capture.Start();
            // Polls every 30 ms for up to five seconds until a first frame or a capture failure
            // appears.
            var deadline = MonotonicClock.Now + 5;
            while (capture.Latest is null && capture.Failure is null && MonotonicClock.Now < deadline) await Task.Delay(30);
            if (capture.Latest is null) throw new InvalidOperationException(capture.Failure ?? "No se pudo capturar la ventana. Restáurala si está minimizada y comprueba que no contiene video protegido.");
            (Width, Height) = VideoProfile.Size(Options.Quality, capture.Width, capture.Height);
            EncoderName = await EncoderSelector.SelectAsync(Width, Height, VideoProfile.Fps(Options.Quality));
            audio = audioService.Acquire(Options);
            encoder = new FfmpegEncoder(OutputPath, capture.Width, capture.Height, Options.Quality, Options.Audio != AudioMode.None, EncoderName);
            stop = new();
        }
        catch (Exception ex)
        {
            // Cleanup releases whatever was already acquired, so a failed preparation leaves no
            // capture, audio lease or browser claim behind.
            Error = FriendlyError(ex); State = RecordingState.Failed; await CleanupAsync(); Notify();
        }
    }

    /// <summary>
    /// epoch is the monotonic time, in seconds, that both workers measure from; the call does
    /// nothing unless a successful PrepareAsync left the session in Starting.
    /// </summary>
    public void Start(double epoch)
    {
        if (State == RecordingState.Starting && browser is not null)
        {
            State = RecordingState.Recording; Notify();
            worker = Task.Run(() => RunBrowserAsync(epoch));
            return;
        }
        if (State != RecordingState.Starting || capture is null || encoder is null) return;
        State = RecordingState.Recording; Notify();
        worker = Task.Run(() => RunAsync(epoch));
    }

    async Task RunBrowserAsync(double epoch)
    {
        var partial = OutputPath + ".partial.webm";
        try
        {
            var wait = epoch - MonotonicClock.Now;
            // A stop during this wait cancels the delay and goes straight to the finally below;
            // the return in the cancellation catch still runs that block.
            if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait), stop!.Token);
            await browser!.CommandAsync("start");
            var previous = MonotonicClock.Now;
            while (!stop!.IsCancellationRequested)
            {
                await Task.Delay(100, stop.Token);
                var now = MonotonicClock.Now;
                // Time advances in 100 ms ticks measured on the clock, and ticks taken while
                // paused are not counted.
                if (!paused) ElapsedSeconds += now - previous;
                previous = now;
                // A lost browser connection or low disk space leaves the loop through the general
                // catch, which records the error.
                if (!browser.Connected) throw new IOException(browser.Failure);
                CheckDisk(Path.GetDirectoryName(OutputPath));
            }
        }
        catch (OperationCanceledException) when (stop!.IsCancellationRequested) { return; }
        catch (Exception ex) { Error = FriendlyError(ex); }
        finally
        {
            State = RecordingState.Stopping;
            try
            {
                // The worker already set Stopping, and holding the lock keeps this stop command
                // from racing a pause or resume in progress.
                await browserControl.WaitAsync();
                try { if (browser!.Connected) await browser.CommandAsync("stop"); }
                finally { browserControl.Release(); }
                await browser.CloseFileAsync();
                await browser.ReleaseAsync(); browser = null;
                // If the partial file does not exist, reading Length throws and the catch below
                // reports it like any other failure.
                var size = new FileInfo(partial).Length;
                if (size <= 0)
                {
                    // An empty file after an earlier error keeps that error alone; without one,
                    // the empty file itself becomes the failure.
                    if (Error is null) throw new IOException("La pestaña no llegó a enviar video. Vuelve a autorizarla.");
                }
                else
                {
                    // libx264 exige dimensiones pares: se escala al tamaño
                    // calculado y se rellena hasta un resultado par.
                    var filter = $"scale={Width}:{Height}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={Width}:{Height}:(ow-iw)/2:(oh-ih)/2,format=yuv420p";
                    // Setting progress to 0 switches Notice to the conversion message. The filter
                    // fits the frame inside Width×Height and pads it centred: a 1000×800 source
                    // into 1280×720 scales to 900×720, then gets 190 pixels of padding on each
                    // side.
                    processingProgress = 0;
                    // Maps the first video stream and the first audio stream only if one exists
                    // (the trailing ?), re-encodes to H.264 at the profile frame rate and to AAC
                    // at 160k, and passes ElapsedSeconds and a progress callback.
                    await MediaFiles.ConvertAsync(partial, OutputPath!, [
                        "-map", "0:v:0", "-map", "0:a:0?", "-vf", filter, "-r", VideoProfile.Fps(Options.Quality).ToString(),
                        "-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-threads", "2",
                        "-c:a", "aac", "-b:a", "160k"
                    ], ElapsedSeconds, new Progress<double>(p => processingProgress = p), CancellationToken.None);
                    // The partial file is deleted only after a successful conversion, so a failed
                    // one stays on disk for recovery.
                    File.Delete(partial);
                }
            }
            catch (Exception ex) { Error = (Error is null ? "" : Error + "\n") + FriendlyError(ex) + " Usa Recuperar para revisar el archivo parcial."; }
            // Cleanup runs even when finishing failed; Error alone decides between Stopped and
            // Failed.
            await CleanupAsync(); State = Error is null ? RecordingState.Stopped : RecordingState.Failed;
        }
    }

    /// <summary>
    /// Paces frames against the monotonic clock and feeds each frame, with the audio slice for the
    /// same instant, to the encoder until the stop token is cancelled.
    /// </summary>
    async Task RunAsync(double epoch)
    {
        long frames = 0;
        double pausedTime = 0;
        double lastCheck = 0;
        var fps = VideoProfile.Fps(Options.Quality);
        try
        {
            while (!stop!.IsCancellationRequested)
            {
                // While paused, waits in 15 ms steps and adds the pause length to pausedTime so
                // later frame targets shift by the same amount.
                if (paused)
                {
                    var started = MonotonicClock.Now;
                    while (paused && !stop.IsCancellationRequested) await Task.Delay(15, stop.Token);
                    pausedTime += MonotonicClock.Now - started;
                }
                // Frame n is due at epoch + pausedTime + n/fps; with epoch 100, 2 s paused, 30 fps
                // and frame 60, target is 104.
                var target = epoch + pausedTime + frames / (double)fps;
                // Sleeps until 0.1 s past the target, so each frame is requested after its instant
                // has passed.
                var delay = target + .1 - MonotonicClock.Now;
                if (delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay), stop.Token);
                // A pause that began during the sleep skips writing; the next pass measures that
                // pause.
                if (paused) continue;
                // Falling more than 3 s behind schedule ends the recording with a message to lower
                // the quality.
                if (MonotonicClock.Now - target > 3) throw new InvalidOperationException("La computadora no tiene recursos suficientes. Reduce la calidad de grabación.");
                // Availability and disk checks run at most about once per second of recording
                // time, not on every frame.
                if (target - lastCheck > 1) { capture!.CheckAvailable(); CheckDisk(Path.GetDirectoryName(OutputPath)); lastCheck = target; }
                if (capture!.Failure is not null) throw new InvalidOperationException(capture.Failure);
                if (audio?.Failure is not null) throw new InvalidOperationException(audio.Failure);
                var frame = capture.FrameAt(target) ?? throw new InvalidOperationException("No se pudo capturar la ventana.");
                // Requests Rate / fps samples, one frame's worth of audio, with the current
                // microphone volume and mute applied.
                var samples = Options.Audio == AudioMode.None ? null : audio!.Read(target, AudioTimeline.Rate / fps, MicrophoneVolume, MicrophoneMuted);
                await encoder!.WriteAsync(frame.Pixels, samples, stop.Token);
                // Elapsed time comes from frames written rather than wall time, so paused spans
                // are excluded.
                ElapsedSeconds = ++frames / (double)fps;
            }
        }
        catch (OperationCanceledException) when (stop!.IsCancellationRequested) { return; }
        catch (Exception ex) { Error = FriendlyError(ex); }
        finally
        {
            // CompleteAsync finishes the file; if it throws, its message is appended so an earlier
            // loop error is not lost.
            State = RecordingState.Stopping;
            try { if (encoder is not null) await encoder.CompleteAsync(); }
            catch (Exception ex) { Error = (Error is null ? "" : Error + "\n") + FriendlyError(ex) + " Si existe un archivo .partial.mp4, consérvalo para recuperarlo."; }
            await CleanupAsync(); State = Error is null ? RecordingState.Stopped : RecordingState.Failed;
        }
    }

    public void TogglePause()
    {
        // Only flips between Recording and Paused; browser sessions go through TogglePauseAsync,
        // which sends the matching command first.
        if (!CanPause) return;
        paused = !paused;
        State = paused ? RecordingState.Paused : RecordingState.Recording;
        Notify();
    }

    /// <summary>
    /// A failed pause or resume command stores the error and cancels the stop token, so the worker
    /// winds down and ends Failed.
    /// </summary>
    public async Task TogglePauseAsync()
    {
        if (browser is null) { TogglePause(); return; }
        await browserControl.WaitAsync();
        try
        {
            // Checked again after taking the lock, since the worker may have moved to Stopping
            // while this call waited.
            if (!CanPause) return;
            await browser.CommandAsync(paused ? "resume" : "pause");
            TogglePause();
        }
        catch (Exception ex)
        {
            Error = FriendlyError(ex);
            stop?.Cancel();
        }
        finally { browserControl.Release(); }
    }

    /// <summary>
    /// When a worker exists it performs the final cleanup and state change; a session prepared but
    /// never started is cleaned up here and marked Stopped.
    /// </summary>
    public async Task StopAsync()
    {
        if (!IsActive) return;
        State = RecordingState.Stopping; Notify(); stop?.Cancel();
        if (worker is not null) await worker; else { await CleanupAsync(); State = RecordingState.Stopped; }
        Notify();
    }

    /// <summary>
    /// Releases each resource and nulls its field, so repeated calls from PrepareAsync's catch, a
    /// worker's finally or StopAsync do nothing further.
    /// </summary>
    async Task CleanupAsync()
    {
        if (browser is not null) await browser.ReleaseAsync();
        browser = null;
        capture?.Dispose(); capture = null;
        audio?.Dispose(); audio = null;
        if (encoder is not null) await encoder.DisposeAsync(); encoder = null;
        stop?.Dispose(); stop = null;
    }

    /// <summary>Impide que un disco al 100% deje videos corruptos.</summary>
    public static void CheckDisk(string folder)
    {
        // Checks the drive holding the folder; a path with no root skips the check, and a drive
        // that is not ready passes. The limit is 250 MiB, 262,144,000 bytes.
        var root = Path.GetPathRoot(Path.GetFullPath(folder));
        if (root is null) return;
        var info = new DriveInfo(root);
        if (info.IsReady && info.AvailableFreeSpace < 250L * 1024 * 1024)
            throw new IOException("No hay suficiente espacio en disco. Se requieren al menos 250 MB libres.");
    }

    /// <summary>Traduce las excepciones nativas en causas prácticas.</summary>
    public static string FriendlyError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "No tienes permiso para guardar en esta carpeta. Elige otra carpeta de destino.",
        OutOfMemoryException => "La computadora no tiene memoria suficiente. Reduce la calidad o el número de grabaciones.",
        _ => ex.Message
    };
}
