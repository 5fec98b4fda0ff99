using System.IO;
using MultiRecord.Models;

namespace MultiRecord.Services;

public sealed class SettingsStore
{
    public string DirectoryPath { get; }
    public string? LoadWarning { get; private set; }

    /// <summary>
    /// Defaults to a MultiRecord folder under the user's local application data.
    /// </summary>
    public SettingsStore(string? directory = null) =>
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MultiRecord");

    /// <summary>
    /// Writes to a temporary file and then replaces the target, so an interrupted write never
    /// leaves a truncated settings.json.
    /// </summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        var path = Path.Combine(DirectoryPath, "settings.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }
}
