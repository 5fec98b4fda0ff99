/*
 * Persists AppSettings as indented JSON in settings.json, under a per-user local application data
 * folder unless the constructor is given a directory. Load falls back to defaults on I/O, access
 * or parse errors rather than throwing, while Save writes a temporary file and moves it over the
 * old one.
 */
using System.IO;
using MultiRecord.Models;

namespace MultiRecord.Services;

public sealed class SettingsStore
{
    public string DirectoryPath { get; }
    public string? LoadWarning { get; private set; }
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SettingsStore(string? directory = null) =>
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MultiRecord");

    /// <summary>
    /// No settings.json gives the defaults; one that cannot be read or parsed gives the defaults and
    /// a LoadWarning.
    /// </summary>
    public AppSettings Load()
    {
        LoadWarning = null;
        var path = Path.Combine(DirectoryPath, "settings.json");
        // A missing file is treated as normal and sets no warning.
        if (!File.Exists(path)) return new AppSettings();
        try
        {
            // A JSON literal null deserializes to null and is routed into the same fallback as a
            // parse error.
            return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions)
                ?? throw new System.Text.Json.JsonException();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            LoadWarning = "No se pudo leer la configuración guardada. Se usan los valores predeterminados.";
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        var path = Path.Combine(DirectoryPath, "settings.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(settings, JsonOptions));
        // The overwriting move replaces settings.json in one step, so a failure while writing
        // damages only the .tmp file.
        File.Move(temporary, path, true);
    }
}
