using MultiRecord.Models;

namespace MultiRecord.Services;

/// <summary>
/// Tamaño calculable desde la velocidad del canal y la duración. Es una referencia: el tamaño real varía.
/// </summary>
public static class QualityEstimate
{
    public static double Mbps(Quality quality, int width = 1920, int height = 1080)
        => int.Parse(VideoProfile.Bitrate(quality, width > 0 ? width : 1920,
            height > 0 ? height : 1080).TrimEnd('M'));

    public static string Describe(Quality quality, int width = 1920, int height = 1080)
    {
        var video = Mbps(quality, width, height);
        // Adds 0.16 Mb/s for audio; for example 8 Mb/s gives (8.16 × 3600 / 8) / 1000 ≈ 3.7 GB/h.
        return $"Referencia: {video:0} Mb/s · ≈ {(video + .16) * 3600 / 8 / 1000:0.0} GB/h. " +
               "El tamaño real varía.";
    }
}
