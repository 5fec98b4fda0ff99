/*
 * Tests SettingsStore, OutputNames and Localization on a fresh temporary folder or on the language
 * set for the process. The settings test saves a full AppSettings, reads it back through a new
 * store, and then reads a truncated file. The name test checks the placeholder rule, how unsafe
 * characters are cleaned, and how the counter skips names already taken. The localization test
 * changes shared language state, so it runs in its own collection and resets the language at the
 * end.
 */
using MultiRecord.Models;
using MultiRecord.Services;

namespace MultiRecord.Tests;

public class SettingsTests
{
    [Fact]
    public void Saved_settings_load_back_and_a_corrupt_file_gives_the_defaults_with_a_warning()
    {
        var folder = TestMedia.Folder();
        var store = new SettingsStore(folder);
        // An empty folder gives the default pattern and no warning.
        Assert.Equal("{fecha}_{hora}_{nombre}_{numero}", store.Load().FileNamePattern);
        Assert.Null(store.LoadWarning);

        var settings = new AppSettings
        {
            OutputFolder = "/videos", FileNamePattern = "{numero}-{nombre}-{fecha}-{hora}", Theme = ThemeMode.Dark,
            Language = AppLanguage.French, AutoStart = true,
            Sources = [new RecordingOptions { Source = new CaptureSource(CaptureKind.Region, "Zona", 0, "DISPLAY1", new PixelRect(10, 20, 640, 360)),
                Quality = Quality.Qhd60, Audio = AudioMode.Microphone, MicrophoneId = "mic-1", MicrophoneVolume = 1.5f }]
        };
        store.Save(settings);
        // A new store reads the file from disk rather than from the first store's memory.
        var loaded = new SettingsStore(folder).Load();
        Assert.Equal(("/videos", "{numero}-{nombre}-{fecha}-{hora}", ThemeMode.Dark, AppLanguage.French, true),
            (loaded.OutputFolder, loaded.FileNamePattern, loaded.Theme, loaded.Language, loaded.AutoStart));
        var source = Assert.Single(loaded.Sources);
        Assert.Equal(settings.Sources[0].Source, source.Source);
        Assert.Equal((Quality.Qhd60, AudioMode.Microphone, "mic-1", 1.5f), (source.Quality, source.Audio, source.MicrophoneId, source.MicrophoneVolume));

        // A settings file cut off in the middle of the JSON must not throw.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ \"OutputFolder\": ");
        var corrupt = new SettingsStore(folder);
        Assert.Equal(new AppSettings().FileNamePattern, corrupt.Load().FileNamePattern);
        Assert.Contains("configuración", corrupt.LoadWarning);
    }

    [Fact]
    public void Output_names_need_every_placeholder_replace_unsafe_characters_and_count_past_existing_files()
    {
        var folder = TestMedia.Folder();
        var date = new DateTime(2026, 12, 14, 9, 5, 7);
        // A pattern that lacks {hora} is refused.
        Assert.Throws<ArgumentException>(() => OutputNames.Create(folder, "{fecha}_{nombre}_{numero}", "A", 1, date));

        // The slash and the run of spaces each become one underscore, the trailing dot is dropped,
        // and the number 3 is padded to 03.
        Assert.Equal(Path.Combine(folder, "2026-12-14_09-05-07_mi_ventana_de_trabajo_03.mp4"),
            OutputNames.Create(folder, "{fecha}_{hora}_{nombre}_{numero}", "mi/ventana   de trabajo.", 3, date));

        var first = OutputNames.Create(folder, "{fecha}_{hora}_{nombre}_{numero}", "Clip", 1, date);
        File.WriteAllText(first, "");
        // A recording still in progress holds the name too.
        File.WriteAllText(first.Replace(".mp4", "_1.mp4") + ".partial.mp4", "");
        // The plain name exists and the _1 name is held by a partial recording, so the counter
        // moves on to _2.
        Assert.Equal(first.Replace(".mp4", "_2.mp4"), OutputNames.Create(folder, "{fecha}_{hora}_{nombre}_{numero}", "Clip", 1, date));
    }
}

/// <summary>
/// Language is process-wide state, so these tests are kept out of parallel runs with each other.
/// </summary>
[Collection("Localization")]
public class LocalizationTests
{
    [Fact]
    public void Texts_follow_the_language_and_fall_back_to_spanish_then_to_the_key()
    {
        try
        {
            Localization.SetLanguage(AppLanguage.English);
            Assert.Equal("Start", Localization.T("main.start"));
            // Formatting is invariant whatever the language.
            Assert.Equal("Disk: 12.3 GB free · Total reference: ≈ 4.0 GB/h", Localization.T("main.diskSummary", 12.34, 4.0));
            Localization.SetLanguage(AppLanguage.Portuguese);
            // Portuguese has no text for this key, so the Spanish text is used.
            Assert.Equal("Audio de esta pestaña", Localization.T("audio.tab"));
            // A key with no text in any language comes back as the key itself.
            Assert.Equal("main.unknown", Localization.T("main.unknown"));
            // An undefined language value falls back to Spanish.
            Localization.SetLanguage((AppLanguage)99);
            Assert.Equal(AppLanguage.Spanish, Localization.Current);
            Assert.Equal("Iniciar", Localization.T("main.start"));
        }
        finally { Localization.SetLanguage(AppLanguage.Spanish); }
    }
}
