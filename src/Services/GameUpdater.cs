/*
 * Brings the client folder and the launcher up to the update manifest. LoadManifestAsync reads and
 * validates the manifest and allows its base URL's origin to carry the install id. UpdateGameAsync
 * downloads every missing or resized game file (and, for a repair, every file whose SHA-256
 * differs) and removes the listed deletions. UpdateLauncherAsync swaps in the manifest's launcher
 * when its version differs. Every download is hashed while it is written to a side file, which
 * replaces its target only when size and SHA-256 match the manifest.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using TelveVan.Models;

namespace TelveVan.Services;

internal sealed class GameUpdater
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    /// <summary>
    /// Automatic redirects are off below the install-id handler: it follows them itself and decides
    /// the header again on every hop.
    /// </summary>
    public GameUpdater()
        : this(new HttpClientHandler { AllowAutoRedirect = false })
    {
    }

    internal GameUpdater(HttpMessageHandler transport) =>
        _http = new HttpClient(new InstallIdHandler(() => InstallId.Current, DownloadHosts.Shared)
        {
            InnerHandler = transport
        });

    public async Task<UpdateManifest> LoadManifestAsync(string manifestUrl, CancellationToken cancellationToken)
    {
        var source = UpdateManifestValidator.ValidateBaseUri(manifestUrl);
        var json = source.IsFile
            ? await File.ReadAllTextAsync(source.LocalPath, cancellationToken)
            : await _http.GetStringAsync(source, cancellationToken);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, Json)
                       ?? throw new InvalidOperationException("The update manifest is empty.");
        UpdateManifestValidator.Validate(manifest);
        // Only the origin the game files come from is given the install id.
        DownloadHosts.Shared.Allow(new Uri(manifest.BaseUrl));
        return manifest;
    }

    /// <summary>Returns how many game files were downloaded.</summary>
    public async Task<int> UpdateGameAsync(UpdateManifest manifest, string clientDirectory, bool repair,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        var stale = new List<(UpdateFile File, string Target)>();
        foreach (var file in manifest.Files)
        {
            var target = ClientPath.Resolve(clientDirectory, file.Path);
            var present = new FileInfo(target);
            if (!present.Exists || present.Length != file.Size
                || repair && !await HashMatchesAsync(target, file.Sha256, cancellationToken))
                stale.Add((file, target));
        }

        var transfer = new Transfer(stale.Sum(entry => entry.File.Size), progress);
        foreach (var (file, target) in stale)
        {
            var downloaded = await DownloadAsync(manifest, file.Path, file.Size, file.Sha256, target, transfer,
                cancellationToken);
            File.Move(downloaded, target, overwrite: true);
        }

        foreach (var deleted in manifest.Deletes)
        {
            var path = ClientPath.Resolve(clientDirectory, deleted);
            if (File.Exists(path))
                File.Delete(path);
        }

        return stale.Count;
    }

    /// <summary>
    /// Returns whether a new launcher was put in place; the running one moves aside to ".old" and a
    /// restart uses the new one.
    /// </summary>
    public async Task<bool> UpdateLauncherAsync(UpdateManifest manifest, string launcherDirectory, string version,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        if (manifest.Launcher is not { } launcher || launcher.Version == version)
            return false;

        var target = ClientPath.Resolve(launcherDirectory, launcher.Path);
        var downloaded = await DownloadAsync(manifest, launcher.Path, launcher.Size, launcher.Sha256, target,
            new Transfer(launcher.Size, progress), cancellationToken);
        if (File.Exists(target))
            File.Move(target, target + ".old", overwrite: true);
        File.Move(downloaded, target);
        return true;
    }

    /// <summary>Downloads one file beside its target and returns that side file once it matches the manifest.</summary>
    private async Task<string> DownloadAsync(UpdateManifest manifest, string path, long size, string sha256,
        string target, Transfer transfer, CancellationToken cancellationToken)
    {
        var uri = SourceOf(new Uri(manifest.BaseUrl), path);
        var side = target + ".download";
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        using var response = uri.IsFile
            ? null
            : await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response?.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written = 0;
        await using (var source = response is null
                         ? File.OpenRead(uri.LocalPath)
                         : await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = File.Create(side))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                written += read;
                transfer.Add(path, read, written);
            }
        }

        if (written != size || !SameHash(hash.GetHashAndReset(), sha256))
        {
            File.Delete(side);
            throw new InvalidOperationException("The downloaded file does not match the manifest: " + path);
        }

        return side;
    }

    private static async Task<bool> HashMatchesAsync(string path, string sha256, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return SameHash(await SHA256.HashDataAsync(stream, cancellationToken), sha256);
    }

    private static bool SameHash(byte[] hash, string sha256) =>
        Convert.ToHexString(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The file's address under the base URL, its segments escaped; a base without a trailing
    /// slash keeps its last segment.
    /// </summary>
    private static Uri SourceOf(Uri baseUri, string path)
    {
        var root = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
        return new Uri(root, string.Join('/',
            UpdateManifestValidator.Normalize(path).Split('/').Select(Uri.EscapeDataString)));
    }

    /// <summary>Counts the bytes of one run and reports them with speed and time left.</summary>
    private sealed class Transfer(long total, IProgress<UpdateProgress>? progress)
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _completed;

        public void Add(string file, int bytes, long fileBytes)
        {
            _completed += bytes;
            var speed = _completed / Math.Max(_clock.Elapsed.TotalSeconds, 0.001);
            progress?.Report(new UpdateProgress(file, _completed, total, fileBytes, speed,
                TimeSpan.FromSeconds(Math.Max(total - _completed, 0) / speed)));
        }
    }
}
