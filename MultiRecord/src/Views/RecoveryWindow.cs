/*
 * Lists interrupted recordings that a media helper finds in a folder and recovers the selected
 * ones one at a time into new files, leaving the originals in place. The cancellation field
 * doubles as the "recovery running" flag. While it is non-null, choosing a folder, refreshing,
 * starting another recovery and closing the window are all blocked or turned into a cancel
 * request. RecoverAsync reports per-file progress through the progress bar and totals through the
 * status text, then refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MultiRecord.Views;

public sealed class RecoveryWindow : Window
{
    /// <summary>
    /// Starts as the output folder and is replaced whenever the user picks another folder.
    /// </summary>
    private string folder;
    private readonly ListBox files;
    private readonly TextBlock status;
    private readonly ProgressBar progress;
    /// <summary>
    /// Non-null exactly while RecoverAsync is running; its finally block disposes it and sets it
    /// back to null.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private readonly Button recover;

    public RecoveryWindow(string outputFolder)
    {
        Style = (Style)FindResource(typeof(Window));
        folder = outputFolder;
        Title = "Recuperar grabaciones";
        Width = 780;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Extended selection allows several files to be recovered in one run. DisplayMemberPath
        // shows only FileInfo.Name.
        files = new ListBox { MinHeight = 140, MaxHeight = 290, SelectionMode = SelectionMode.Extended, DisplayMemberPath = "Name" };
        status = ToolUi.Text("");
        progress = new ProgressBar { Height = 8, Maximum = 100, Margin = new Thickness(0, 10, 0, 10) };
        var stack = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(ToolUi.Text("Recuperar grabaciones interrumpidas", 24));
        stack.Children.Add(ToolUi.Text("Selecciona los archivos encontrados. Se guardará una copia MP4 recuperada sin modificar el original. Solo se puede recuperar la parte que llegó a escribirse en el disco.", 14));
        var actions = new WrapPanel();
        actions.Children.Add(ToolUi.Button("Elegir carpeta", (_, _) =>
        {
            if (cancellation is not null) return;
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = folder };
            if (dialog.ShowDialog(this) == true) { folder = dialog.FolderName; Refresh(); }
        }));
        actions.Children.Add(ToolUi.Button("Actualizar", (_, _) => { if (cancellation is null) Refresh(); }));
        stack.Children.Add(actions);
        stack.Children.Add(files);
        recover = ToolUi.Button("Recuperar selección", async (_, _) => await RecoverAsync());
        stack.Children.Add(recover);
        stack.Children.Add(progress);
        stack.Children.Add(status);
        // Does nothing when no recovery is running, because cancellation is null then.
        stack.Children.Add(ToolUi.Button("Cancelar recuperación", (_, _) => cancellation?.Cancel()));
        stack.Children.Add(ToolUi.Button("Abrir carpeta", (_, _) =>
        {
            try { ToolUi.OpenFolder(folder); } catch (Exception exc) { status.Text = exc.Message; }
        }));
        // Closing during a recovery is refused and turned into a cancel request. The user has to
        // close again after RecoverAsync finishes and clears cancellation.
        Closing += (_, args) =>
        {
            if (cancellation is not null)
            {
                args.Cancel = true;
                cancellation.Cancel();
                status.Text = "Cancelando…";
            }
        };
        Refresh();
    }

    /// <summary>
    /// Wraps each path found in the current folder in a FileInfo for the list. Errors from the
    /// search are shown as status text instead of being thrown.
    /// </summary>
    private void Refresh()
    {
        try
        {
            files.ItemsSource = Services.MediaFiles.FindInterrupted(folder).Select(p => new FileInfo(p));
            status.Text = files.Items.Count == 0 ? "No hay grabaciones pendientes de recuperar en esta carpeta." : $"{files.Items.Count} archivo(s) en {folder}";
            // Preselects the first file so a single recovery needs no extra click.
            if (files.Items.Count > 0) files.SelectedIndex = 0;
        }
        catch (Exception exc) { status.Text = exc.Message; }
    }

    private async Task RecoverAsync()
    {
        if (cancellation is not null) return;
        // Copies the selection to full paths first, because Refresh at the end replaces the list
        // items.
        var selected = files.SelectedItems.Cast<FileInfo>().Select(f => f.FullName).ToArray();
        if (selected.Length == 0) { status.Text = "Selecciona al menos un archivo."; return; }
        cancellation = new CancellationTokenSource();
        recover.IsEnabled = false;
        var successes = 0;
        var errors = new List<string>();
        try
        {
            foreach (var input in selected)
            {
                // Checked between files, so a cancel also stops the loop before the next file
                // starts.
                cancellation.Token.ThrowIfCancellationRequested();
                status.Text = $"Recuperando {Path.GetFileName(input)}";
                progress.Value = 0;
                // Cancellation is rethrown so the outer handler ends the whole run. Any other
                // error is recorded for that file, and the loop moves on to the next one.
                try
                {
                    // Example: "clip.partial.mp4" becomes "clip", and "clip_recuperado" is passed
                    // with the folder to UniquePath to get the output path.
                    var original = Path.GetFileName(input).Replace(".partial.mp4", "").Replace(".partial.webm", "");
                    var output = Services.MediaFiles.UniquePath(folder, Path.GetFileNameWithoutExtension(original) + "_recuperado");
                    await Services.MediaFiles.RecoverAsync(input, output, new Progress<double>(v => progress.Value = v), cancellation.Token);
                    // Writes a JSON sidecar next to the input with the output path and the input
                    // size. This happens only after RecoverAsync completed without throwing.
                    File.WriteAllText(input + ".recovered.json", System.Text.Json.JsonSerializer.Serialize(new { Output = output, Length = new FileInfo(input).Length }));
                    successes++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exc) { errors.Add(Path.GetFileName(input) + ": " + exc.Message); }
            }
            // Reloads the folder listing before the summary, because Refresh would otherwise
            // overwrite the status text.
            Refresh();
            status.Text = $"Recuperados: {successes}. " + (errors.Count == 0 ? "Los originales se conservaron." : string.Join("\n", errors));
        }
        catch (OperationCanceledException) { status.Text = $"Recuperación cancelada. Archivos completados: {successes}. Los originales se conservaron."; }
        finally
        {
            // Runs on success, error and cancel alike, re-enabling the window's folder, refresh,
            // recover and close actions.
            cancellation.Dispose();
            cancellation = null;
            recover.IsEnabled = true;
        }
    }
}
