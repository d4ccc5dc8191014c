/*
 * Tests GameUpdater against files served by an HttpListener or read from disk. It covers fetching
 * missing files, deletions, rejecting "..", repairing by hash, keeping the old file when a hash is
 * wrong, swapping the launcher by version, and file URLs. The first test goes through
 * MainWindowViewModel and its status text. That test also checks that the install id header goes
 * only to the origin that serves the files.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelveVan.Models;
using TelveVan.Services;

namespace WitchCraft.Tests;

public class GameUpdaterTests
{
    private static readonly byte[] Fresh = "fresh build"u8.ToArray();

    /// <summary>
    /// Builds a manifest file entry with the size in bytes and the upper-case hex SHA-256 that
    /// Convert.ToHexString produces.
    /// </summary>
    private static object Entry(string path, byte[] content) =>
        new { path, size = content.Length, sha256 = Convert.ToHexString(SHA256.HashData(content)) };

    /// <summary>
    /// The version is always "1.1". Absent deletions or launcher entries serialize as JSON null.
    /// </summary>
    private static string Manifest(string baseUrl, object[] files, string[]? deletes = null, object? launcher = null) =>
        JsonSerializer.Serialize(new { version = "1.1", baseUrl, files, deletes, launcher });

    /// <summary>
    /// Writes each given relative path and its text into a fresh temporary client folder.
    /// </summary>
    private static string Client(params (string Path, string Content)[] files)
    {
        var client = GameLauncherTests.NewClient(null);
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(client, path))!);
            File.WriteAllText(Path.Combine(client, path), content);
        }
        return client;
    }

    [Fact]
    public async Task CheckForUpdatesFetchesMissingFilesRemovesDeletionsAndSendsTheIdOnlyToTheFileOrigin()
    {
        using var server = new Server();
        server.Files["/game/bin/a.dll"] = Fresh;
        // The manifest is served from the first port and the files from the second. The request
        // log can therefore show the id header going only to the origin named as baseUrl.
        server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(
            Manifest(server.Second + "game", [Entry("bin/a.dll", Fresh)], ["old.txt"]));
        var client = Client(("old.txt", "old"));
        // Settings are loaded from a fresh temporary path, so the test never touches a real
        // settings file.
        var settings = LauncherSettings.Load(MainWindowViewModelTests.SettingsPath());
        (settings.ClientDirectory, settings.ManifestUrl) = (client, server.First + "manifest.json");
        var model = new TelveVan.ViewModels.MainWindowViewModel(settings);

        await model.CheckUpdateCommand.ExecuteAsync(null);

        Assert.Equal("1 file(s) updated", model.StatusLine);
        // Progress<T> posts its reports asynchronously, so the last report can arrive after the
        // command has returned.
        await StartWatcherTests.Until(() => model.Progress == 100);
        Assert.Equal(Fresh, File.ReadAllBytes(Path.Combine(client, "bin", "a.dll")));
        Assert.False(File.Exists(Path.Combine(client, "old.txt")));
        // The manifest request carries no id, while the file request on the file origin carries
        // InstallId.Current.
        Assert.Equal([$"{server.First}manifest.json=", $"{server.Second}game/bin/a.dll={InstallId.Current}"], server.Requests);

        // A deletion entry of "../x" must fail the whole update. The message ends up in DetailLine
        // through RunAsync.
        server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(Manifest(server.Second, [], ["../x"]));
        await model.CheckUpdateCommand.ExecuteAsync(null);
        Assert.Equal("The update failed", model.StatusLine);
        Assert.Contains("'.' or '..'", model.DetailLine);
    }

    [Fact]
    public async Task RepairRefetchesAFileOfTheRightSizeWithWrongContent()
    {
        using var server = new Server();
        server.Files["/bin/a.dll"] = Fresh;
        server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(Manifest(server.First, [Entry("bin/a.dll", Fresh)]));
        // "stale build" and "fresh build" are both 11 bytes long. The normal check sees nothing to
        // do and returns 0, while repair compares hashes and fetches the file again.
        var client = Client(("bin/a.dll", "stale build"));
        var updater = new GameUpdater();
        var manifest = await updater.LoadManifestAsync(server.First + "manifest.json", default);

        Assert.Equal(0, await updater.UpdateGameAsync(manifest, client, repair: false, null, default));
        Assert.Equal(1, await updater.UpdateGameAsync(manifest, client, repair: true, null, default));
        Assert.Equal(Fresh, File.ReadAllBytes(Path.Combine(client, "bin", "a.dll")));
    }

    [Fact]
    public async Task ADownloadWithAWrongHashFailsAndKeepsTheOldFile()
    {
        using var server = new Server();
        server.Files["/bin/a.dll"] = "tampered build"u8.ToArray();
        server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(Manifest(server.First, [Entry("bin/a.dll", "expected build"u8.ToArray())]));
        var client = Client(("bin/a.dll", "old"));
        var updater = new GameUpdater();
        var manifest = await updater.LoadManifestAsync(server.First + "manifest.json", default);

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => updater.UpdateGameAsync(manifest, client, false, null, default));

        // The exception names the manifest path of the bad file.
        Assert.Contains("bin/a.dll", failure.Message);
        // Only a.dll remains in bin, so the rejected download leaves no other file behind, and the
        // old content is unchanged.
        Assert.Equal(["a.dll"], Directory.GetFiles(Path.Combine(client, "bin")).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(client, "bin", "a.dll")));
    }

    [Fact]
    public async Task LauncherUpdateSwapsTheFileOnlyWhenTheVersionDiffers()
    {
        using var server = new Server();
        server.Files["/WitchCraft.exe"] = Fresh;
        server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(Manifest(server.First, [],
            launcher: new { path = "WitchCraft.exe", size = Fresh.Length, sha256 = Convert.ToHexString(SHA256.HashData(Fresh)), version = "2.0" }));
        var folder = Client(("WitchCraft.exe", "running build"));
        var updater = new GameUpdater();
        var manifest = await updater.LoadManifestAsync(server.First + "manifest.json", default);

        // The manifest's launcher version "2.0" equals the running one, so nothing is replaced.
        // "1.0.0" differs, so the file is swapped.
        Assert.False(await updater.UpdateLauncherAsync(manifest, folder, "2.0", null, default));
        Assert.True(await updater.UpdateLauncherAsync(manifest, folder, "1.0.0", null, default));

        Assert.Equal(Fresh, File.ReadAllBytes(Path.Combine(folder, "WitchCraft.exe")));
        // The file that was running is kept beside the new one with an ".old" suffix.
        Assert.Equal("running build", File.ReadAllText(Path.Combine(folder, "WitchCraft.exe.old")));
    }

    [Fact]
    public async Task AFileBaseUrlIsReadFromDisk()
    {
        var published = Client(("files/bin/a b.dll", "fresh build"));
        var manifestPath = Path.Combine(published, "manifest.json");
        // The base URL is a file URI. AbsoluteUri percent-encodes the space, and the updater still
        // writes "a b.dll" into the client folder.
        File.WriteAllText(manifestPath, Manifest(new Uri(Path.Combine(published, "files")).AbsoluteUri, [Entry("bin/a b.dll", Fresh)]));
        var client = Client();
        var updater = new GameUpdater();

        var manifest = await updater.LoadManifestAsync(new Uri(manifestPath).AbsoluteUri, default);

        Assert.Equal(1, await updater.UpdateGameAsync(manifest, client, false, null, default));
        Assert.Equal(Fresh, File.ReadAllBytes(Path.Combine(client, "bin", "a b.dll")));
    }

    /// <summary>Serves Files on two loopback ports and records each request with its install-id header.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Server()
        {
            // Both prefixes go on one listener. The two ports make First and Second separate
            // origins on the same host.
            _listener.Prefixes.Add(First = $"http://127.0.0.1:{FreePort()}/");
            _listener.Prefixes.Add(Second = $"http://127.0.0.1:{FreePort()}/");
            _listener.Start();
            // The serve loop runs in the background until Dispose closes the listener.
            _ = Task.Run(ServeAsync);
        }

        public string First { get; }
        public string Second { get; }
        public ConcurrentDictionary<string, byte[]> Files { get; } = new();
        public ConcurrentQueue<string> Requests { get; } = new();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Each request is recorded as its full URL, then "=", then the install id header
                // value, which is empty when the header is absent.
                Requests.Enqueue($"{context.Request.Url}={context.Request.Headers[InstallId.HeaderName]}");
                // Lookup is by path only, so the same file answers on both ports. An unknown path
                // gets a 404.
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped so the
            // listener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }
}
