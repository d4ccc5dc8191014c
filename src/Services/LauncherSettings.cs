/*
 * The launcher's settings: WitchCraft.json beside the launcher, read with System.Text.Json. A
 * missing file or key keeps the default; the chosen language is written back with Save.
 */
using System.Text.Json;

namespace TelveVan.Services;

public sealed class LauncherSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "WitchCraft.json");

    /// <summary>The game client's folder; the game is bin/AOgame.exe in it.</summary>
    public string ClientDirectory { get; set; } = AppContext.BaseDirectory;

    /// <summary>Where the update manifest is published; without it nothing can be updated.</summary>
    public string? ManifestUrl { get; set; }

    public string GameArguments { get; set; } = "";

    /// <summary>The UI language the player picked; null until one is picked.</summary>
    public string? Language { get; set; }

    private string _path = DefaultPath;

    public static LauncherSettings Load(string path)
    {
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), Json) ?? new LauncherSettings()
            : new LauncherSettings();
        settings._path = path;
        return settings;
    }

    public void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));
}
