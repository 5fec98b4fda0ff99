/*
 * Runs the media services against real files made by ffmpeg in a new temporary folder for each
 * test. RecoveryTests cuts a fragmented recording short, then recovers it and marks it as handled.
 * EditorTests trims, builds montages and saves projects, and checks the results by reading
 * durations and audio back with MediaFiles.InspectAsync. Each test depends on the files its
 * earlier steps wrote.
 */
using System.Text.Json;
using MultiRecord.Services;

namespace MultiRecord.Tests;

public class RecoveryTests
{
    [Fact]
    public async Task Interrupted_file_is_found_recovered_and_hidden_by_its_marker_until_it_changes()
    {
        var folder = TestMedia.Folder();
        // Fragmented like FfmpegEncoder's output, then cut short inside its last fragment as by a crash.
        var partial = await TestMedia.MakeAsync(Path.Combine(folder, "clip.mp4.partial.mp4"), 3, true,
            "-c:v", "libx264", "-g", "15", "-pix_fmt", "yuv420p", "-c:a", "aac", "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-f", "mp4");
        using (var stream = new FileStream(partial, FileMode.Open)) stream.SetLength(stream.Length - 5000);
        // The .partial.mp4 ending is what marks the file as interrupted.
        Assert.Equal([partial], MediaFiles.FindInterrupted(folder));

        var output = MediaFiles.UniquePath(folder, "clip_recuperado");
        await MediaFiles.RecoverAsync(partial, output, null, CancellationToken.None);
        // A positive duration shows the recovered file can be played back.
        Assert.True((await MediaFiles.InspectAsync(output)).Duration > 0);

        // The marker as RecoveryWindow writes it.
        File.WriteAllText(partial + ".recovered.json", JsonSerializer.Serialize(new { Output = output, Length = new FileInfo(partial).Length }));
        // The marker stores the partial file's length, so it hides that file only while the length
        // stays the same.
        Assert.Empty(MediaFiles.FindInterrupted(folder));
        File.AppendAllText(partial, "more");
        // Appending four bytes changes the length, and the file is found again.
        Assert.Equal([partial], MediaFiles.FindInterrupted(folder));
    }
}

public class EditorTests
{
    [Fact]
    public async Task Trim_exports_only_the_range_and_refuses_one_outside_the_video()
    {
        var folder = TestMedia.Folder();
        var source = await TestMedia.MakeAsync(Path.Combine(folder, "source.mp4"), 4);
        var trim = Path.Combine(folder, "source_recorte.mp4");

        await MediaFiles.ExportClipAsync(source, trim, 1, 2.5, null, CancellationToken.None);
        var info = await MediaFiles.InspectAsync(trim);
        // The range from 1 to 2.5 s should give 1.5 s, with 0.2 s of slack either way.
        Assert.InRange(info.Duration, 1.3, 1.7);
        Assert.True(info.HasAudio);

        // The source lasts 4 s, so a range ending at 5 is refused.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            MediaFiles.ExportClipAsync(source, Path.Combine(folder, "b.mp4"), 3, 5, null, CancellationToken.None));
        // The trim output already exists from the first export, so it is not overwritten.
        await Assert.ThrowsAsync<IOException>(() =>
            MediaFiles.ExportClipAsync(source, trim, 0, 1, null, CancellationToken.None));
    }

    [Fact]
    public async Task Montage_joins_clips_with_speed_and_mute_under_an_editor_licence_only()
    {
        var folder = TestMedia.Folder();
        var source = await TestMedia.MakeAsync(Path.Combine(folder, "source.mp4"), 4);
        // Two segments of 1 s and 1.5 s, muted, at double speed.
        var project = new EditorProject(1, source, [new EditSegment(0, 1), new EditSegment(2, 3.5)], true, 2);
        var output = Path.Combine(folder, "source_editado.mp4");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            EditorExport.ExportMontageAsync(project, output, LicenseEntitlements.Free, new Progress<double>(), CancellationToken.None));
        // A refused export must leave no output file behind.
        Assert.False(File.Exists(output));

        var editor = LicenseEntitlements.From([TestLicenses.Validated(TestLicenses.Claims(LicenseFeatures.Editor))]);
        await EditorExport.ExportMontageAsync(project, output, editor, new Progress<double>(), CancellationToken.None);
        var info = await MediaFiles.InspectAsync(output);
        // 2.5 s of clips at double speed.
        Assert.InRange(info.Duration, 1.1, 1.4);
        // The project is muted, so the output has no audio stream at all.
        Assert.False(info.HasAudio);
    }

    [Fact]
    public void Project_is_saved_and_opened_again_and_an_invalid_one_is_refused()
    {
        var folder = TestMedia.Folder();
        var source = Path.Combine(folder, "source.mp4");
        var path = Path.Combine(folder, "edit.mrproject");
        // Only the project path is written here; no source file is created.
        new EditorProject(1, source, [new EditSegment(0.5, 1.25), new EditSegment(2, 3)], true, 1.5).Save(path);

        var opened = EditorProject.Load(path);
        Assert.Equal((1, source, true, 1.5), (opened.Version, opened.SourcePath, opened.Muted, opened.Speed));
        Assert.Equal([new EditSegment(0.5, 1.25), new EditSegment(2, 3)], opened.Segments);

        // Saving the project over its own source path is refused with IOException.
        Assert.Throws<IOException>(() => opened.Save(source));
        // Only the speed contains the text "1.5", so this edits just the speed to 3 in the saved
        // file.
        File.WriteAllText(path, File.ReadAllText(path).Replace("1.5", "3"));
        Assert.Throws<IOException>(() => EditorProject.Load(path));
        // The file is written directly by the serializer, and a segment that ends before it starts
        // fails with ArgumentException rather than IOException.
        File.WriteAllText(path, JsonSerializer.Serialize(opened with { Segments = [new EditSegment(2, 1)] }));
        Assert.Throws<ArgumentException>(() => EditorProject.Load(path));
    }
}
