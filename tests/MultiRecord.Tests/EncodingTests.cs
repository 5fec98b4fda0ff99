using MultiRecord.Audio;
using MultiRecord.Encoding;
using MultiRecord.Models;
using MultiRecord.Services;

namespace MultiRecord.Tests;

public class EncodingTests
{
    [Fact]
    public async Task Encoder_choice_falls_back_to_libx264_without_hardware()
    {
        Assert.Equal("libx264", await EncoderSelector.SelectAsync(640, 360, 30));
    }

    [Fact]
    public void Quality_gives_size_frame_rate_bitrate_and_estimate()
    {
        Assert.Equal((1364, 766), VideoProfile.Size(Quality.Original, 1365, 767));
        Assert.Equal((2560, 1440), VideoProfile.Size(Quality.Qhd30, 800, 600));
        Assert.Throws<InvalidOperationException>(() => VideoProfile.Size(Quality.Low, 7681, 1000));
        Assert.Throws<InvalidOperationException>(() => VideoProfile.Size(Quality.Low, 1, 100));
        Assert.Equal((60, 30), (VideoProfile.Fps(Quality.Uhd60), VideoProfile.Fps(Quality.Uhd30)));
        // Original scales the bitrate with the area, between 8M and 60M.
        Assert.Equal(("24M", "12M", "60M"), (VideoProfile.Bitrate(Quality.Original, 2560, 1600),
            VideoProfile.Bitrate(Quality.Original, 640, 480), VideoProfile.Bitrate(Quality.Original, 7680, 4320)));
        Assert.Equal(12, QualityEstimate.Mbps(Quality.Original, 0, 0));
        Assert.Equal("Referencia: 8 Mb/s · ≈ 3.7 GB/h. El tamaño real varía.", QualityEstimate.Describe(Quality.Medium));
    }

    [Fact]
    public void Audio_timeline_mixes_by_time_and_gives_silence_for_missing_or_stale_frames()
    {
        var timeline = new AudioTimeline();
        timeline.Write(Enumerable.Repeat(.5f, 960).ToArray(), 960, 10);
        // Read 5 ms (240 frames) before the block: those frames were never captured.
        var mixed = new float[960];
        timeline.Mix(mixed, 10 - 240.0 / AudioTimeline.Rate, 2);
        Assert.All(mixed[..480], s => Assert.Equal(0, s));
        Assert.All(mixed[480..], s => Assert.Equal(1, s));

        // Once newer audio is more than five seconds ahead, the old block is stale though its slots
        // were not reused.
        timeline.Write(new float[2], 2, 15.5);
        var stale = new float[960];
        timeline.Mix(stale, 10, 1);
        Assert.All(stale, s => Assert.Equal(0, s));
    }
}
