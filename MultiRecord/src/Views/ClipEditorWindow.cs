/*
 * A WPF window that trims a video by opening a file, previewing it in a MediaElement driven by a
 * slider, reading start and end times from text boxes and exporting either one trim or a list of
 * ranges as separate files. With the matching license entitlements it also keeps an ordered clip
 * list, saves and reopens project files, and joins the clips into one video with optional mute and
 * speed. LoadAsync inspects a file and resets the window state, and ReadRange turns the text boxes
 * into a ClipRange. ExportAsync and ExportMontageAsync hand those ranges to MediaFiles or
 * EditorExport. A non-null cancellation source marks an export in progress, blocks re-entry and
 * keeps the window from closing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MultiRecord.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using static MultiRecord.Views.ToolUi;

namespace MultiRecord.Views;

public sealed class ClipEditorWindow : Window
{
    /// <summary>
    /// Fixed at construction from the Editor entitlement and used only to enable or label the mute,
    /// speed and join controls; the actual montage export re-checks entitlements.
    /// </summary>
    private readonly bool paidEditor;
    /// <summary>
    /// Refreshes the license on every call so actions see the current state rather than the
    /// constructor's snapshot; with no license service it falls back to the free entitlements.
    /// </summary>
    private LicenseEntitlements CurrentEntitlements() { license?.Refresh(); return license?.Entitlements ?? LicenseEntitlements.Free; }
    /// <summary>
    /// Must run after list and clips exist, because the paid branch attaches a SelectionChanged
    /// handler to the list; the mute, speed and join row is always added, only disabled when
    /// paidEditor is false.
    /// </summary>
    private void InitializeAdvanced(StackPanel panel)
    {
        if (paidClips)
        {
            var order = new WrapPanel();
            order.Children.Add(Button("Subir clip", (_, _) => MoveClip(-1)));
            order.Children.Add(Button("Bajar clip", (_, _) => MoveClip(1)));
            order.Children.Add(Button("Actualizar seleccionado", (_, _) =>
            {
                try
                {
                    // Replaces the selected entry with the range now in the text boxes; ReadRange
                    // throws on bad input, and that message goes to the status line.
                    if (list.SelectedIndex < 0) throw new InvalidOperationException("Selecciona un clip de la lista.");
                    clips[list.SelectedIndex] = ReadRange();
                }
                catch (Exception ex) { status.Text = ex.Message; }
            }));
            panel.Children.Add(order);
            // Copies the selected clip's bounds back into the boxes and seeks the preview to its
            // start, so the clip can be adjusted and written back with the update button.
            list.SelectionChanged += (_, _) =>
            {
                if (list.SelectedItem is ClipRange range)
                {
                    start.Text = Format(range.Start);
                    end.Text = Format(range.End);
                    player.Position = TimeSpan.FromSeconds(range.Start);
                }
            };
            var projects = new WrapPanel();
            projects.Children.Add(Button("Guardar proyecto", (_, _) => SaveProject()));
            projects.Children.Add(Button("Abrir proyecto", async (_, _) => await OpenProjectAsync()));
            panel.Children.Add(projects);
        }
        var mode = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        mute.IsEnabled = paidEditor;
        speed.IsEnabled = paidEditor;
        mode.Children.Add(mute);
        mode.Children.Add(Text("Velocidad del video unido  ", 14));
        mode.Children.Add(speed);
        var join = Button(paidEditor ? "Unir lista en un video" : "Unir y editar · requiere Pro", async (_, _) => await ExportMontageAsync()); join.IsEnabled = paidEditor;
        mode.Children.Add(join);
        panel.Children.Add(mode);
        if (!paidEditor) panel.Children.Add(Text("Pro añade unión de clips, silencio y velocidad. La extracción guarda los intervalos por separado, con su audio y velocidad originales.", 12));
    }
    private void MoveClip(int delta)
    {
        // delta is -1 for up and +1 for down; with three clips and index 2 selected, moving down
        // gives j = 3, equal to Count, so nothing changes.
        int i = list.SelectedIndex, j = i + delta;
        if (i < 0 || j < 0 || j >= clips.Count) return;
        clips.Move(i, j);
        // Reselecting the new index keeps the moved clip highlighted, so the button can be pressed
        // repeatedly.
        list.SelectedIndex = j;
    }
    private EditorProject Project()
    {
        if (input == null) throw new IOException("Abre primero un video.");
        // When the list is empty the project falls back to the single range in the text boxes.
        var ranges = clips.Count > 0 ? clips.ToArray() : new[] { ReadRange() };
        // Math.Max turns the -1 of an empty ComboBox selection into 0, so Speeds is never indexed
        // with -1.
        var project = new EditorProject(1, Path.GetFullPath(input), ranges.Select(c => new EditSegment(c.Start, c.End)).ToArray(), mute.IsChecked == true, Speeds[Math.Max(0, speed.SelectedIndex)]);
        project.Validate(info?.Duration);
        return project;
    }
    private void SaveProject()
    {
        try
        {
            EditorExport.RequireClips(CurrentEntitlements());
            var project = Project();
            var save = new SaveFileDialog { Filter = "Proyecto MultiRecord|*.mrproject", FileName = Path.GetFileNameWithoutExtension(input) + ".mrproject" };
            if (save.ShowDialog(this) == true)
            {
                project.Save(save.FileName);
                status.Text = "Proyecto guardado. Conserva también el video original: el proyecto guarda cortes y ajustes, no una copia del video.";
            }
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    private async Task OpenProjectAsync()
    {
        // Ignored during an export or while a video is loading, since both states disable the open
        // button or set cancellation.
        if (cancellation != null || !open.IsEnabled) return;
        try
        {
            var entitlements = CurrentEntitlements();
            EditorExport.RequireClips(entitlements);
            var dialog = new OpenFileDialog { Filter = "Proyecto MultiRecord|*.mrproject" };
            if (dialog.ShowDialog(this) != true) return;
            var project = EditorProject.Load(dialog.FileName);
            // Cuts alone need only the clips entitlement, but a project that mutes or changes
            // speed also needs the editor entitlement.
            if (project.Muted || project.Speed != 1) EditorExport.RequireEditor(entitlements);
            // If the source video has moved, the user is asked to locate it, and a copy of the
            // project is made with the new path.
            if (!File.Exists(project.SourcePath))
            {
                var find = new OpenFileDialog { Title = "Localiza el video original: " + Path.GetFileName(project.SourcePath), Filter = "Videos|*.mp4;*.mkv;*.mov;*.webm;*.avi|Todos|*.*" };
                if (find.ShowDialog(this) != true) return;
                project = project with { SourcePath = find.FileName };
            }
            // The chosen file is inspected and the segments validated against its real duration
            // before LoadAsync, so a mismatched project is rejected before the current video is
            // replaced.
            var info = await MediaFiles.InspectAsync(project.SourcePath);
            project.Validate(info.Duration);
            // LoadAsync clears the clip list, so the segments are added only after it succeeds; on
            // failure it has already written the status.
            if (!await LoadAsync(project.SourcePath)) return;
            foreach (var segment in project.Segments) clips.Add(new ClipRange(segment.Start, segment.End));
            mute.IsChecked = project.Muted;
            // IndexOf gives -1 for a speed not in the table, for example 3, and index 2 (1 ×) is
            // then used instead.
            speed.SelectedIndex = Array.IndexOf(Speeds, project.Speed);
            if (speed.SelectedIndex < 0) speed.SelectedIndex = 2;
            status.Text = $"Proyecto abierto: {clips.Count} clips. El original se conserva.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    private async Task ExportMontageAsync()
    {
        if (cancellation != null || !open.IsEnabled) return;
        try
        {
            var order = CurrentEntitlements();
            // The same refreshed entitlements are passed on to the export, so the check and the
            // export use one snapshot.
            EditorExport.RequireEditor(order); var project = Project();
            var picker = new SaveFileDialog { Filter = "Video MP4|*.mp4", FileName = Path.GetFileNameWithoutExtension(input) + "_editado.mp4", InitialDirectory = folder };
            if (picker.ShowDialog(this) != true) return;
            // An existing file is refused outright, even if the save dialog already asked about
            // overwriting.
            if (File.Exists(picker.FileName)) throw new IOException("Elige un nombre nuevo: el editor no sobrescribe videos existentes.");
            // Setting cancellation here marks the export as running for the open, export and
            // closing guards until the finally block clears it.
            cancellation = new CancellationTokenSource();
            export.IsEnabled = false; open.IsEnabled = false; player.Pause(); playing = false; progress.Value = 0; status.Text = "Uniendo clips y aplicando los ajustes…";
            await EditorExport.ExportMontageAsync(project, picker.FileName, order, new Progress<double>(p => progress.Value = p), cancellation.Token);
            // The output folder is remembered as the starting directory for the next export.
            folder = Path.GetDirectoryName(picker.FileName); status.Text = "Video editado guardado en " + picker.FileName; OpenFolder(folder);
        }
        catch (OperationCanceledException) { status.Text = "Exportación cancelada. El original y el proyecto se conservaron."; }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { cancellation?.Dispose(); cancellation = null; export.IsEnabled = true; open.IsEnabled = true; }
    }
    private readonly bool paidClips;
    private readonly LicenseService? license;
    private readonly CheckBox mute;
    private readonly ComboBox speed;
    /// <summary>
    /// Kept parallel to the ComboBox labels built in the constructor, so the same index means the
    /// same speed; index 2 is 1 ×.
    /// </summary>
    private static readonly double[] Speeds = [.5, .75, 1, 1.25, 1.5, 2];
    private readonly MediaElement player;
    private readonly Slider timeline;
    private readonly TextBox start;
    private readonly TextBox end;
    private readonly TextBlock status;
    private readonly TextBlock position;
    private readonly ListBox list;
    /// <summary>
    /// Bound as the list's ItemsSource, so Add, Remove, Move and indexed assignment show up in the
    /// ListBox directly.
    /// </summary>
    private readonly ObservableCollection<ClipRange> clips;
    private readonly ProgressBar progress;
    /// <summary>
    /// Polls the player every 200 ms to move the slider and the position text, because the code
    /// subscribes to no position event.
    /// </summary>
    private readonly DispatcherTimer timer;
    private readonly Button export;
    private readonly Button open;
    private string? input;
    private VideoInfo? info;
    /// <summary>
    /// updating marks timer-driven slider changes so they don't seek back; seeking is set while the
    /// slider is pressed so the timer doesn't fight a drag; playing tracks the toggle because the
    /// player runs in manual mode.
    /// </summary>
    private bool updating, seeking, playing;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Last output folder, starting with the value passed in and replaced after each successful
    /// export.
    /// </summary>
    private string folder;

    public ClipEditorWindow(string outputFolder, string? initial = null, LicenseService? license = null)
    {
        mute = new CheckBox { Content = "Silenciar video unido", Margin = new Thickness(0, 7, 14, 7) };
        speed = new ComboBox { ItemsSource = new[] { "0,5 ×", "0,75 ×", "1 ×", "1,25 ×", "1,5 ×", "2 ×" }, SelectedIndex = 2, Width = 120 };
        player = new MediaElement { Height = 220, LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
        timeline = new Slider { Minimum = 0, Margin = new Thickness(0, 12, 0, 6) };
        start = new TextBox { Text = "00:00:00.000", Width = 150 };
        end = new TextBox { Text = "00:00:00.000", Width = 150 };
        status = Text("Abre un video para recortarlo o extraer varios clips.");
        position = Text("00:00:00");
        list = new ListBox { Height = 140 };
        clips = [];
        progress = new ProgressBar { Maximum = 100, Height = 8, Margin = new Thickness(0, 10, 0, 10) };
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        Style = (Style)FindResource(typeof(Window));
        // Entitlements read once here decide the layout and title; later paid actions check the
        // license again before running.
        this.license = license; license?.Refresh(); var advanced = license?.Entitlements.Clips == true;
        paidClips = advanced; paidEditor = license?.Entitlements.Editor == true; this.folder = outputFolder; Title = advanced ? "Recortar y extraer clips" : "Recortar video";
        Width = 870; Height = 900; MinHeight = 650; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(Text(advanced ? "Tu mesa de edición" : "Recortar video", 24));
        panel.Children.Add(Text(advanced ? "Marca un inicio y un final. Añade intervalos y ordénalos en la lista. Puedes extraerlos como archivos separados o unirlos con Pro. El video original se conserva." : "Marca un inicio y un final para exportar un único recorte. Pro permite trabajar con varios intervalos. El video original se conserva.", 14));
        status.Text = advanced ? "Abre un video para comenzar tu lista de clips." : "Abre un video para recortar el inicio y el final.";

        open = Button("Abrir video", async (_, _) =>
        {
            // Opening another video is ignored while an export is running.
            if (cancellation != null) return;
            var dialog = new OpenFileDialog { Filter = "Videos|*.mp4;*.mkv;*.mov;*.webm;*.avi|Todos los archivos|*.*" };
            if (dialog.ShowDialog(this) == true) await LoadAsync(dialog.FileName);
        });
        panel.Children.Add(open);
        var preview = new Border { Child = player };
        preview.SetResourceReference(Border.BackgroundProperty, "PreviewBrush");
        panel.Children.Add(preview);
        panel.Children.Add(timeline);
        panel.Children.Add(position);

        var transport = new WrapPanel();
        transport.Children.Add(Button("Reproducir / pausar", (_, _) =>
        {
            // Does nothing until a video is loaded; playing flips after each call so the next
            // press does the opposite.
            if (input == null) return; if (playing) player.Pause(); else player.Play(); playing = !playing;
        }));
        transport.Children.Add(Button("Marcar inicio", (_, _) => start.Text = Format(player.Position.TotalSeconds)));
        transport.Children.Add(Button("Marcar final", (_, _) => end.Text = Format(player.Position.TotalSeconds)));
        panel.Children.Add(transport);

        var manual = new WrapPanel();
        manual.Children.Add(Text("Inicio  "));
        manual.Children.Add(start);
        manual.Children.Add(Text("  Final  "));
        manual.Children.Add(end);
        // Adds the current text-box range to the list; it is disabled in the free edition, which
        // exports only the single range.
        var add = Button(advanced ? "Añadir clip" : "Extracción múltiple · Pro", (_, _) => { try { clips.Add(ReadRange()); } catch (Exception ex) { status.Text = ex.Message; } });
        add.IsEnabled = advanced;
        add.ToolTip = advanced ? "Añade este intervalo a la lista" : "La extracción de varios clips requiere Pro";
        manual.Children.Add(add);
        panel.Children.Add(manual);
        list.ItemsSource = clips;
        list.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(list);
        var remove = Button("Quitar clip seleccionado", (_, _) => { if (list.SelectedItem is ClipRange range) clips.Remove(range); });
        remove.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(remove);
        InitializeAdvanced(panel);

        var actions = new WrapPanel();
        export = Button(advanced ? "Exportar recorte / lista de clips" : "Exportar recorte", async (_, _) => await ExportAsync());
        actions.Children.Add(export);
        actions.Children.Add(Button("Cancelar exportación", (_, _) => cancellation?.Cancel()));
        panel.Children.Add(actions);
        panel.Children.Add(progress);
        panel.Children.Add(status);

        // Pressing the slider stops timer updates, and releasing it seeks once to the chosen
        // value.
        timeline.PreviewMouseLeftButtonDown += (_, _) => seeking = true;
        timeline.PreviewMouseLeftButtonUp += (_, _) => { seeking = false; player.Position = TimeSpan.FromSeconds(timeline.Value); };
        // Seeks only for changes that came neither from the timer nor from a drag, such as
        // keyboard moves on the slider.
        timeline.ValueChanged += (_, _) => { if (!updating && !seeking && input != null) player.Position = TimeSpan.FromSeconds(timeline.Value); };
        timer.Tick += (_, _) =>
        {
            if (input == null) return;
            // The updating flag is raised only around this assignment, so ValueChanged can tell
            // the timer's write from a user change.
            if (!seeking) { updating = true; timeline.Value = player.Position.TotalSeconds; updating = false; }
            position.Text = Format(player.Position.TotalSeconds) + " / " + Format(info?.Duration ?? 0);
        };
        timer.Start();
        // LoadAsync calls Play to open the media in manual mode, and this pauses it as soon as it
        // opens, matching playing = false.
        player.MediaOpened += (_, _) => player.Pause();
        player.MediaEnded += (_, _) => { playing = false; player.Pause(); };
        // Preview failure is only reported; times can still be typed and exported because export
        // works from the file, not the player.
        player.MediaFailed += (_, e) => status.Text = "Windows no puede mostrar la vista previa de este formato. Puedes indicar los tiempos y exportar el recorte. " + e.ErrorException.Message;
        // Closing during an export cancels it and keeps the window open; once the export ends and
        // cancellation is cleared, the window can close.
        Closing += (_, e) => { if (cancellation != null) { e.Cancel = true; cancellation.Cancel(); status.Text = "Cancelando exportación…"; } };
        // Stops polling and releases the media once the window is gone.
        Closed += (_, _) => { timer.Stop(); player.Close(); };
        // A file given at construction is loaded after the window has loaded, so its dialogs and
        // status have a shown window.
        if (initial != null) Loaded += async (_, _) => await LoadAsync(initial);
    }

    /// <summary>
    /// Negative values are clamped to zero; 85.5 seconds formats as 00:01:25.500, the same shape
    /// ReadRange parses.
    /// </summary>
    private static string Format(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss\.fff");
    /// <summary>
    /// Disables both buttons while the file is inspected and re-enables them in every outcome;
    /// returns false with the error in the status line.
    /// </summary>
    private async Task<bool> LoadAsync(string path)
    {
        open.IsEnabled = false; export.IsEnabled = false;
        try
        {
            var loaded = await MediaFiles.InspectAsync(path);
            // A zero or negative duration is rejected, since it is used as the slider maximum and
            // the validation bound.
            if (loaded.Duration <= 0) throw new IOException("No se pudo determinar la duración. Recupera primero el archivo si está interrumpido.");
            // A new video clears the clip list and sets the range to the whole file, from 0 to its
            // duration.
            info = loaded; input = path; clips.Clear(); start.Text = Format(0); end.Text = Format(info.Duration); timeline.Maximum = info.Duration;
            // The previous media is closed before the new source is set.
            player.Close(); player.Source = new Uri(Path.GetFullPath(path)); player.Play(); playing = false;
            status.Text = $"{Path.GetFileName(path)} · {info.Width} × {info.Height} · {Format(info.Duration)}";
            return true;
        }
        catch (Exception ex) { status.Text = ex.Message; return false; }
        finally { open.IsEnabled = true; export.IsEnabled = true; }
    }

    private ClipRange ReadRange()
    {
        if (input == null || info == null) throw new IOException("Abre primero un video.");
        // Parsing uses the invariant culture, so 00:01:25.500 reads as 85.5 seconds whatever the
        // system's decimal separator is.
        if (!TimeSpan.TryParse(start.Text, System.Globalization.CultureInfo.InvariantCulture, out var from) || !TimeSpan.TryParse(end.Text, System.Globalization.CultureInfo.InvariantCulture, out var to))
            throw new ArgumentException("Escribe los tiempos como hh:mm:ss.fff, por ejemplo 00:01:25.500.");
        MediaFiles.ValidateRange(from.TotalSeconds, to.TotalSeconds, info.Duration);
        // The end is clamped to the duration, so the returned range never passes the end of the
        // file.
        return new(from.TotalSeconds, Math.Min(to.TotalSeconds, info.Duration));
    }

    private async Task ExportAsync()
    {
        if (cancellation != null) return;
        try
        {
            // Only when the clip list would be used: an expired clips entitlement blocks the list
            // export but still lets a single trim through.
            license?.Refresh(); if (paidClips && clips.Count > 0 && license != null && !license.Entitlements.Clips) throw new InvalidOperationException("La edición Pro venció. Puedes seguir exportando un recorte básico.");
            // The free edition, or an empty list, exports only the range in the text boxes.
            var ranges = paidClips && clips.Count > 0 ? clips.ToArray() : [ReadRange()];
            if (input == null) throw new IOException("Abre primero un video.");
            // The last folder is offered only if it still exists.
            var picker = new OpenFolderDialog { Title = paidClips ? "Guardar clips en…" : "Guardar recorte en…", InitialDirectory = Directory.Exists(folder) ? folder : null };
            if (picker.ShowDialog(this) != true) return;
            folder = picker.FolderName;
            cancellation = new CancellationTokenSource(); export.IsEnabled = false; open.IsEnabled = false; player.Pause(); playing = false;
            int exported = 0;
            try
            {
                foreach (var range in ranges)
                {
                    // Checked between clips, so cancelling during one clip's export stops before
                    // the next one starts.
                    cancellation.Token.ThrowIfCancellationRequested();
                    progress.Value = 0; status.Text = $"Exportando clip {exported + 1} de {ranges.Length}…";
                    // Paid exports name files with a two-digit counter, such as _clip_01 and
                    // _clip_02; the free trim uses _recorte; UniquePath picks the final path
                    // inside the chosen folder.
                    string destination = MediaFiles.UniquePath(folder, Path.GetFileNameWithoutExtension(input) + (paidClips ? $"_clip_{exported + 1:00}" : "_recorte"));
                    await MediaFiles.ExportClipAsync(input, destination, range.Start, range.End, new Progress<double>(p => progress.Value = p), cancellation.Token);
                    exported++;
                }
                status.Text = $"{exported} clip(s) guardados en {folder}. El original se conserva.";
                OpenFolder(folder);
            }
            catch (OperationCanceledException) { status.Text = $"Exportación cancelada. Se conservaron {exported} clip(s) ya completados."; }
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { cancellation?.Dispose(); cancellation = null; export.IsEnabled = true; open.IsEnabled = true; }
    }

}
