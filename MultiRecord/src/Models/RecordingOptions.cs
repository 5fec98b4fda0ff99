/*
 * Holds per-source recording options and application-wide settings with their defaults. The
 * defaults are a window source with an empty name, Medium quality, Both audio and microphone
 * volume 1. Output goes to a MultiRecord folder under the user's Videos, with the pattern that
 * OutputNames.Create requires.
 */
using System.IO;

namespace MultiRecord.Models;

public sealed class RecordingOptions
{
    public CaptureSource Source { get; set; } = new(CaptureKind.Window, "", 0, null, null);
    public Quality Quality { get; set; } = Quality.Medium;
    public AudioMode Audio { get; set; } = AudioMode.Both;
    public string? MicrophoneId { get; set; }
    public float MicrophoneVolume { get; set; } = 1;
}
public sealed class AppSettings
{
    public string OutputFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "MultiRecord");
    public string FileNamePattern { get; set; } = "{fecha}_{hora}_{nombre}_{numero}";
    public bool Tray { get; set; } = true;
    public bool ShowPreviews { get; set; } = true;
    public bool AutoStart { get; set; }
    public bool OpenFolderAfterStop { get; set; }
    public string Hotkey { get; set; } = "Ctrl+Shift+F9";
    public ThemeMode Theme { get; set; }
    public AppLanguage Language { get; set; }
    public List<RecordingOptions> Sources { get; set; } = [];
}
