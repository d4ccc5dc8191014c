/*
 * The update manifest as the update server publishes it in JSON: the game files to install under
 * baseUrl, the paths to delete, and optionally a new launcher. UpdateManifestValidator checks it
 * before anything is downloaded.
 */
namespace TelveVan.Models;

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public List<UpdateFile> Files { get; set; } = new();
    public List<string> Deletes { get; set; } = new();
    public LauncherUpdate? Launcher { get; set; }
}

public sealed class UpdateFile
{
    /// <summary>Relative to the client directory and to baseUrl.</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class LauncherUpdate
{
    /// <summary>Relative to the launcher's own folder and to baseUrl.</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Version { get; set; } = "";
}
