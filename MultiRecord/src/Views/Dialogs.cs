/*
 * Defines a start and end clip range, plus three dialogs: a full-screen region picker, a plain
 * message dialog and a settings editor. RegionSelector covers one monitor with a translucent
 * overlay. A mouse drag there is read as native cursor positions, clamped to that monitor and
 * rounded to even sizes, and the result becomes Selection. SettingsDialog fills its controls from
 * the settings object it receives. It writes values back into that object only after Save has
 * checked the folder, the file-name pattern and a real test write. If any check throws, the
 * message appears inside the dialog instead.
 */
using Microsoft.Win32;
using MultiRecord.Capture;
using MultiRecord.Models;
using MultiRecord.Services;
using System;
using System.IO;
using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Shapes;

namespace MultiRecord.Views;

public sealed record ClipRange(double Start, double End)
{
    /// <summary>
    /// Backslashes escape the colons and dot in the custom TimeSpan format; e.g. Start 61.5, End
    /// 64.25 gives "00:01:01.500 → 00:01:04.250 · 2.75 s", the duration trimmed to at most three
    /// decimals.
    /// </summary>
    public override string ToString() => $"{TimeSpan.FromSeconds(Start):hh\\:mm\\:ss\\.fff} → {TimeSpan.FromSeconds(End):hh\\:mm\\:ss\\.fff}  ·  {End - Start:0.###} s";
}

public sealed class RegionSelector : Window
{
    private readonly Canvas canvas = new();
    private readonly Rectangle border = new() { Stroke = Brushes.White, StrokeThickness = 3,
        Fill = new SolidColorBrush(Color.FromArgb(35, 255, 255, 255)) };
    private readonly TextBlock info = new() { Text = Localization.T("region.drag"), Foreground = Brushes.White, Margin = new(12), FontSize = 16 };
    private readonly Button confirm = new() { Content = Localization.T("region.confirm"), IsEnabled = false };
    /// <summary>
    /// Screen bounds in the same coordinate space as GetCursorPos, used both to place the overlay
    /// and to clamp the selection.
    /// </summary>
    private readonly System.Drawing.Rectangle bounds;
    /// <summary>
    /// Screen-space cursor position recorded on mouse-down; each update measures from it to the
    /// current cursor.
    /// </summary>
    private NativeMethods.PointNative start;
    private bool dragging;
    /// <summary>
    /// Null until a drag yields at least 16 × 16 pixels; read it after ShowDialog returns true.
    /// </summary>
    public PixelRect? Selection { get; private set; }

    public RegionSelector(System.Windows.Forms.Screen screen)
    {
        bounds = screen.Bounds;
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = new SolidColorBrush(Color.FromArgb(95, 0, 0, 0)); Topmost = true;
        ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Grid root = new(); Content = root; root.Children.Add(canvas); canvas.Children.Add(border);
        StackPanel toolbar = new()
        {   // A horizontal toolbar centred near the top of the screen
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Color.FromRgb(25, 25, 25)),
            Margin = new(0, 20, 0, 0)
        };
        Button cancel = new() { Content = Localization.T("region.cancel") };
        toolbar.Children.Add(info); toolbar.Children.Add(confirm); toolbar.Children.Add(cancel);
        root.Children.Add(toolbar);
        confirm.Click += (_, _) => DialogResult = true;
        cancel.Click += (_, _) => DialogResult = false;
        // Places the window over the monitor's exact bounds once its handle exists. The Win32 call
        // works in screen units rather than WPF's device-independent Left/Top/Width/Height.
        SourceInitialized += (_, _) => NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle, new IntPtr(-1),
            bounds.X, bounds.Y, bounds.Width, bounds.Height, 64u);
        // A transparent brush, unlike a null background, makes the empty canvas hit-testable so it
        // receives mouse presses anywhere on it.
        canvas.Background = Brushes.Transparent;
        canvas.MouseLeftButtonDown += Down; canvas.MouseMove += Move; canvas.MouseLeftButtonUp += Up;
        KeyDown += (_, e) =>
        {   // Enter confirms the same way the confirm button does
            // Escape always cancels, and Enter is ignored while no valid selection exists.
            if (e.Key == Key.Escape) DialogResult = false;
            if (e.Key == Key.Enter && Selection is not null) DialogResult = true;
        };
    }

    /// <summary>
    /// Capturing the mouse keeps Move and Up arriving even if the pointer leaves the canvas. The
    /// immediate update shrinks the rectangle to zero, clearing any earlier Selection and disabling
    /// confirm.
    /// </summary>
    private void Down(object sender, MouseButtonEventArgs e) { NativeMethods.GetCursorPos(out start); dragging = true; canvas.CaptureMouse(); UpdateSelection(); }
    private void Move(object sender, MouseEventArgs e) { if (dragging) UpdateSelection(); }
    /// <summary>
    /// A release without a matching press on this canvas is ignored.
    /// </summary>
    private void Up(object sender, MouseButtonEventArgs e) { if (!dragging) return; UpdateSelection(); dragging = false; canvas.ReleaseMouseCapture(); }
    /// <summary>
    /// Min and Max put the corners in order, so dragging in any direction works; clamping keeps the
    /// rectangle on this monitor.
    /// </summary>
    private void UpdateSelection()
    {
        NativeMethods.GetCursorPos(out NativeMethods.PointNative end);
        int x = Math.Clamp(Math.Min(start.X, end.X), bounds.Left, bounds.Right);
        int y = Math.Clamp(Math.Min(start.Y, end.Y), bounds.Top, bounds.Bottom);
        int right = Math.Clamp(Math.Max(start.X, end.X), bounds.Left, bounds.Right);
        int bottom = Math.Clamp(Math.Max(start.Y, end.Y), bounds.Top, bounds.Bottom);
        // Integer halving rounds each side down to an even size. For example, a start of (300,200)
        // and an end of (100,411) give x 100, y 200, width 200, and height 211/2*2 = 210.
        int width = (right - x) / 2 * 2; int height = (bottom - y) / 2 * 2;
        // If either side is under 16 pixels, the selection is dropped and confirm stays disabled.
        Selection = width >= 16 && height >= 16 ? new(x, y, width, height) : null;
        confirm.IsEnabled = Selection is not null;
        // Converts screen pixels to the window's own units for drawing. For example, a
        // 3840-pixel-wide monitor with ActualWidth 2560 gives sx ≈ 0.667, so a point 300 px in is
        // drawn at 200.
        double sx = ActualWidth / bounds.Width; double sy = ActualHeight / bounds.Height;
        Canvas.SetLeft(border, (x - bounds.X) * sx); Canvas.SetTop(border, (y - bounds.Y) * sy);
        border.Width = width * sx; border.Height = height * sy;
        info.Text = $"{width} × {height} px · {Localization.T("region.redraw")}";
    }
}

/// <summary>
/// Shows a title, a wrapped message and two buttons. The action button returns true, while the
/// Escape-bound close button ends without a true result. Body is protected so subclasses can append
/// more controls.
/// </summary>
public class SimpleDialog : Window
{
    protected readonly StackPanel Body = new() { Margin = new(24) };
    public SimpleDialog(string title, string message, string action)
    {
        // Implicit styles keyed by Window do not apply to derived classes, so the app's Window
        // style is looked up and assigned explicitly; this throws if the resource is absent.
        Style = (Style)FindResource(typeof(Window)); Title = title; Width = 520; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize; Content = Body;
        Body.Children.Add(new TextBlock { Text = title, FontSize = 23, Margin = new(0, 0, 0, 15) });
        Body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 22) });
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button close = new() { Content = Localization.T("dialog.close"), IsCancel = true };
        Button primary = new() { Content = action }; primary.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(close); buttons.Children.Add(primary); Body.Children.Add(buttons);
    }
}

public sealed class SettingsDialog : Window
{
    // The theme combo offers exactly these, in this order
    private static readonly ThemeMode[] ThemeOptions = { ThemeMode.Light, ThemeMode.Dark, ThemeMode.System };
    /// <summary>
    /// Rebuilt on each access so labels follow the current language, and their order must match
    /// ThemeOptions index for index.
    /// </summary>
    private static string[] ThemeLabels => [Localization.T("settings.light"), Localization.T("settings.dark"),
        Localization.T("settings.system")];

    public SettingsDialog(AppSettings settings)
    {
        Style = (Style)FindResource(typeof(Window)); Title = Localization.T("settings.title");
        Width = 650; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        StackPanel panel = new() { Margin = new(26) }; ScrollViewer scroll = new() { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.heading"), FontSize = 26, Margin = new(0, 0, 0, 22) });
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.folder") });
        TextBox folder = new() { Text = settings.OutputFolder }; panel.Children.Add(folder);
        Button choose = new() { Content = Localization.T("settings.chooseFolder"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 18) };
        choose.Click += (_, _) =>
        {   // The WPF folder picker
            // Starts in the typed folder when it exists, otherwise in the user's Videos folder;
            // cancelling the picker leaves the text box unchanged.
            OpenFolderDialog dialog = new() { Title = Localization.T("settings.folderDialog"),
                InitialDirectory = Directory.Exists(folder.Text) ? folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) };
            if (dialog.ShowDialog(this) == true) folder.Text = dialog.FolderName;
        };
        panel.Children.Add(choose);
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.pattern") });
        TextBox pattern = new() { Text = settings.FileNamePattern }; panel.Children.Add(pattern);
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.patternHelp"), Margin = new(0, 0, 0, 12) });
        CheckBox auto = Check(Localization.T("settings.autoStart"), settings.AutoStart); panel.Children.Add(auto);
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.savedWindows"), TextWrapping = TextWrapping.Wrap,
            FontSize = 12, Margin = new(22, 0, 0, 10) });
        CheckBox tray = Check(Localization.T("settings.tray"), settings.Tray);
        panel.Children.Add(tray); CheckBox open = Check(Localization.T("settings.openFolder"), settings.OpenFolderAfterStop); panel.Children.Add(open);
        CheckBox previews = Check(Localization.T("settings.previews"), settings.ShowPreviews);
        panel.Children.Add(previews);
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.theme"), Margin = new(0, 18, 0, 0) });
        // A stored theme missing from ThemeOptions gives IndexOf -1, which leaves the combo empty.
        ComboBox theme = new() { ItemsSource = ThemeLabels, SelectedIndex = Array.IndexOf(ThemeOptions, settings.Theme) };
        panel.Children.Add(theme);
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.hotkey"), Margin = new(0, 18, 0, 0) });
        // SelectedItem matches by string equality, so a stored hotkey not in this list shows no
        // selection.
        ComboBox shortcut = new() { ItemsSource = new[] { "Ctrl+Shift+F9", "Ctrl+Shift+F8" }, SelectedItem = settings.Hotkey };
        panel.Children.Add(shortcut);
        panel.Children.Add(new TextBlock { Text = Localization.T("settings.quickStop"),
            Margin = new(0, 0, 0, 16) });
        // Receives the friendly message when Save fails; stays empty otherwise.
        TextBlock error = new() { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(error);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 20, 0, 0) };
        Button cancel = new() { Content = Localization.T("settings.cancel"), IsCancel = true };
        Button save = new() { Content = Localization.T("settings.save") };
        save.Click += (_, _) =>
        {
            // All checks run before any setting is assigned, so a failure at any step leaves the
            // settings object exactly as it was and keeps the dialog open.
            try
            {
                // GetFullPath throws on empty or malformed text; CreateDirectory does nothing if
                // the folder already exists.
                string path = System.IO.Path.GetFullPath(folder.Text); Directory.CreateDirectory(path);
                // Check the pattern can actually name files before trusting it
                OutputNames.Create(path, pattern.Text, "Ventana", 1, DateTime.Now);
                // Ask Windows whether things can really be written there; policy and
                // quota both outrank ACLs, and people would rather hear it now.
                using (new FileStream(System.IO.Path.Combine(path, ".multirecord-check-" + Guid.NewGuid().ToString("N")),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                // Reached only after the folder resolved, the pattern produced a name and a test
                // file was actually created.
                settings.OutputFolder = path; settings.FileNamePattern = pattern.Text;
                settings.AutoStart = auto.IsChecked == true; settings.Tray = tray.IsChecked == true;
                settings.OpenFolderAfterStop = open.IsChecked == true;
                settings.ShowPreviews = previews.IsChecked == true;
                // Math.Max maps an empty selection (-1) to the first option, Light.
                settings.Theme = ThemeOptions[Math.Max(0, theme.SelectedIndex)];
                // With no selection the hotkey falls back to the first listed shortcut.
                settings.Hotkey = shortcut.SelectedItem as string ?? "Ctrl+Shift+F9";
                DialogResult = true;
            }
            catch (Exception exception) { error.Text = RecordingSession.FriendlyError(exception); }
        };
        buttons.Children.Add(cancel); buttons.Children.Add(save); panel.Children.Add(buttons);
    }

    /// <summary>
    /// Builds a checkbox with the given label and initial checked state.
    /// </summary>
    private static CheckBox Check(string label, bool value) => new() { Content = label, IsChecked = value };
}
