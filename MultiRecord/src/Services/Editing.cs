/*
 * Describes a montage project: a source video, 1 to 100 time segments, a mute flag and one of six
 * playback speeds. Save and Load store the project as JSON, and both validate it. EditorExport
 * checks the Pro entitlement and inspects the source. It then builds a filter graph that splits
 * the source into one branch per segment, trims and retimes each branch, and joins them in order.
 * It passes that graph, the encoder settings and the expected output length to
 * MediaFiles.ConvertAsync.
 */
using MultiRecord.Models;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MultiRecord.Services;

public record EditSegment(double Start, double End);

public record EditorProject(
  int Version,
  string SourcePath,
  EditSegment[] Segments,
  bool Muted,
  double Speed)
{
    /// <summary>
    /// With no duration, segments are checked against double.MaxValue, so saving and loading do not
    /// need the video; the export passes the real duration.
    /// </summary>
    public void Validate(double? duration = null)
    {
        if (Version != 1) throw new IOException("El proyecto necesita otra versión del editor.");
        if (string.IsNullOrWhiteSpace(SourcePath) || Segments == null || Segments.Length is < 1 or > 100)
        {
            throw new IOException("El proyecto debe tener entre 1 y 100 clips y un video de origen.");
        }
        // This is an exact comparison of doubles, so a value such as 1.1 is rejected.
        if (!new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 }.Contains(Speed))
        {
            throw new IOException("Selecciona una velocidad disponible: 0,5; 0,75; 1; 1,25; 1,5 o 2.");
        }
        foreach (var segment in Segments)
        {
            MediaFiles.ValidateRange(segment.Start, segment.End, duration ?? double.MaxValue);
        }
    }

    public void Save(string path)
    {
        Validate();
        if (Path.GetFullPath(path).Equals(
            Path.GetFullPath(SourcePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("No puedes guardar un proyecto sobre el video original.");
        }
        // The JSON is written to a uniquely named file next to the target and then moved over it;
        // the finally block removes that file if writing or moving failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static EditorProject Load(string path)
    {
        // FileInfo.Length throws if the file does not exist, before any read is tried.
        if (new FileInfo(path).Length > 1024 * 1024)
        {
            throw new IOException("El archivo de proyecto es demasiado grande.");
        }
        var project = JsonSerializer.Deserialize<EditorProject>(File.ReadAllText(path))
          ?? throw new IOException("El proyecto está vacío.");
        project.Validate();
        return project;
    }
}

public static class EditorExport
{
  public static void RequireClips(LicenseEntitlements entitlements)
  {
    if (!entitlements.Clips)
    {
      throw new InvalidOperationException("La extracción de varios clips requiere MultiRecord Pro.");
    }
  }

  public static void RequireEditor(LicenseEntitlements entitlements)
  {
    if (!entitlements.Editor)
    {
      throw new InvalidOperationException("Unir clips, silenciar y cambiar la velocidad requiere MultiRecord Pro.");
    }
  }

  public static async Task ExportMontageAsync(
    EditorProject project, string output, LicenseEntitlements entitlements,
    IProgress<double> progress, CancellationToken token)
  {
    RequireEditor(entitlements);
    var info = await MediaFiles.InspectAsync(project.SourcePath, token);
    project.Validate(info.Duration);
    // This one flag decides whether every audio branch, mapping and codec argument below is added.
    var audio = info.HasAudio && !project.Muted;
    var filter = new List<string>();
    var count = project.Segments.Length;
    // Each segment needs its own copy of the stream; for example, three segments give
    // "[0:v:0]split=3[vs0][vs1][vs2]".
    filter.Add($"[0:v:0]split={count}{string.Concat(Enumerable.Range(0, count).Select(i => $"[vs{i}]"))}");
    if (audio)
    {
      filter.Add($"[0:a:0]asplit={count}{string.Concat(Enumerable.Range(0, count).Select(i => $"[as{i}]"))}");
    }
    for (var i = 0; i < count; i++)
    {
      var segment = project.Segments[i];
      // Dividing timestamps by the speed shortens the clip: a 10 s segment at speed 2 lasts 5 s.
      // The pad step rounds width and height up to even numbers, which yuv420p needs.
      filter.Add($"[vs{i}]trim=start={Invariant(segment.Start)}:end={Invariant(segment.End)},setpts=(PTS-STARTPTS)/{Invariant(project.Speed)},pad=ceil(iw/2)*2:ceil(ih/2)*2,setsar=1[v{i}]");
      if (audio)
      {
        filter.Add($"[as{i}]atrim=start={Invariant(segment.Start)}:end={Invariant(segment.End)},asetpts=PTS-STARTPTS,atempo={Invariant(project.Speed)}[a{i}]");
      }
    }
    // The concat inputs alternate video and audio per clip; with two clips and audio this gives
    // "[v0][a0][v1][a1]concat=n=2:v=1:a=1[outv][outa]".
    filter.Add(string.Concat(Enumerable.Range(0, count).Select(i => $"[v{i}]{(audio ? $"[a{i}]" : "")}"))
      + $"concat=n={count}:v=1:a={(audio ? 1 : 0)}[outv]" + (audio ? "[outa]" : ""));
    var args = new List<string>
    {
      "-filter_complex_threads", "1", "-filter_complex", string.Join(';', filter), "-map", "[outv]"
    };
    if (audio)
    {
      args.AddRange(new[] { "-map", "[outa]", "-c:a", "aac", "-b:a", "192k" });
    }
    else
    {
      args.Add("-an");
    }
    args.AddRange(new[] { "-c:v", "libx264", "-preset", "fast", "-crf", "18",
      "-threads", "2", "-pix_fmt", "yuv420p", "-fps_mode", "vfr" });
    await MediaFiles.ConvertAsync(project.SourcePath, output, args,
      project.Segments.Sum(s => s.End - s.Start) / project.Speed, progress, token);
  }

  /// <summary>
  /// Invariant culture always writes a decimal point, never a comma that would break the filter
  /// syntax, and trailing zeros are dropped: 1.25 gives "1.25" and 2.0 gives "2".
  /// </summary>
  internal static string Invariant(double value) =>
    value.ToString("0.######", CultureInfo.InvariantCulture);
}
