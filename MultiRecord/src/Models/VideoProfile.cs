/*
 * Maps a Quality value to a frame rate, an encoded frame size, a hardware-encoder bitrate and
 * localized text from Localization.T, which FfmpegEncoder and the selection labels use.
 */
using MultiRecord.Services;

namespace MultiRecord.Models;

public static class VideoProfile
{
    /// <summary>
    /// High, Qhd60 and Uhd60 give 60 fps; every other value, Original included, gives 30.
    /// </summary>
    public static int Fps(Quality quality) => quality is Quality.High or Quality.Qhd60 or Quality.Uhd60 ? 60 : 30;
    public static (int Width, int Height) Size(Quality quality, int width, int height)
    {
        // The range check runs before any mapping, so even fixed presets throw for a source larger
        // than 7680x4320.
        if (width < 2 || height < 2 || width > 7680 || height > 4320)
            throw new InvalidOperationException("La resolución seleccionada no es compatible (máximo 7680 × 4320).");
        // Original keeps the source size rounded down to even numbers, as yuv420p needs: 1365x767
        // becomes 1364x766.
        if (quality == Quality.Original) return (width / 2 * 2, height / 2 * 2);
        return quality switch
        {
            Quality.Low => (1280, 720),
            Quality.Medium or Quality.High => (1920, 1080),
            Quality.Qhd30 or Quality.Qhd60 => (2560, 1440),
            Quality.Uhd30 or Quality.Uhd60 => (3840, 2160),
            _ => throw new ArgumentOutOfRangeException(nameof(quality))
        };
    }
    public static string Label(Quality q) => q switch { Quality.Low => Localization.T("quality.low"), Quality.Medium => Localization.T("quality.medium"), Quality.High => Localization.T("quality.high"), Quality.Qhd30 => Localization.T("quality.qhd30"), Quality.Qhd60 => Localization.T("quality.qhd60"), Quality.Uhd30 => Localization.T("quality.uhd30"), Quality.Uhd60 => Localization.T("quality.uhd60"), _ => Localization.T("quality.original") };
    /// <summary>
    /// Low and Medium have no warning and return an empty string.
    /// </summary>
    public static string Warning(Quality q) => q switch { Quality.Qhd30 => Localization.T("quality.warning.qhd30"), Quality.Qhd60 => Localization.T("quality.warning.qhd60"), Quality.Uhd30 => Localization.T("quality.warning.uhd30"), Quality.Uhd60 => Localization.T("quality.warning.uhd60"), Quality.High => Localization.T("quality.warning.high"), Quality.Original => Localization.T("quality.warning.original"), _ => "" };
    public static string Bitrate(Quality q, int width, int height)
    {
        if (q == Quality.Low) return "3M";
        if (q == Quality.Medium) return "8M";
        if (q == Quality.High) return "12M";
        if (q == Quality.Qhd30) return "16M";
        if (q == Quality.Qhd60) return "24M";
        if (q == Quality.Uhd30) return "35M";
        if (q == Quality.Uhd60) return "50M";
        // Only Original reaches here. The area is compared with 1080p, never counting below 1,
        // then multiplied by 12 and clamped to 8–60. Example: 3440x1440 gives 2.389 × 12 = 28.67,
        // rounded up to "29M".
        double multiplier = Math.Max(1, (double)width * height / (1920.0 * 1080.0));
        return $"{Math.Clamp((int)Math.Ceiling(multiplier * 12), 8, 60)}M";
    }
    public static string AudioLabel(AudioMode a) => a switch { AudioMode.None => Localization.T("audio.none"), AudioMode.System => Localization.T("audio.system"), AudioMode.Microphone => Localization.T("audio.microphone"), _ => Localization.T("audio.both") };
}
