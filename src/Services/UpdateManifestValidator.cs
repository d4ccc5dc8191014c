/*
 * Checks an update manifest before it is used and throws InvalidOperationException at the first
 * problem. It requires a version and a base URL that is HTTPS, a file URI or HTTP on a loopback
 * host. It replaces null file and delete lists with empty ones and checks each entry's relative
 * path, size and hash. One case-insensitive set of normalized paths makes sure no path appears
 * twice across game files, deletions and the launcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelveVan.Models;

namespace TelveVan.Services;

internal static class UpdateManifestValidator
{
    public static void Validate(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            throw new InvalidOperationException("Manifest version is empty.");
        }

        ValidateBaseUri(manifest.BaseUrl);
        // Null lists are replaced on the manifest object itself, so code that runs after
        // validation can iterate them without checks.
        manifest.Files ??= new();
        manifest.Deletes ??= new();
        // Paths are compared after Normalize and without regard to case, so "A/b.dll" and
        // "a\B.dll" collide.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            ValidateFile(file, "game file");
            if (!paths.Add(Normalize(file.Path)))
            {
                throw new InvalidOperationException("Manifest contains a duplicate path: " + file.Path);
            }
        }

        foreach (var deletedPath in manifest.Deletes)
        {
            ClientPath.ValidateRelativePath(deletedPath);
            if (!paths.Add(Normalize(deletedPath)))
            {
                throw new InvalidOperationException("Manifest path is both installed and deleted: " + deletedPath);
            }
        }

        if (manifest.Launcher is { } launcher)
        {
            ValidateFile(new UpdateFile { Path = launcher.Path, Size = launcher.Size, Sha256 = launcher.Sha256 },
                "launcher");
            if (string.IsNullOrWhiteSpace(launcher.Version))
            {
                throw new InvalidOperationException("Launcher version is empty.");
            }

            // A zero size passes ValidateFile, which rejects only negative sizes, but it is
            // refused here. Game files may be empty; the launcher may not.
            if (launcher.Size == 0)
            {
                throw new InvalidOperationException("Launcher size must be greater than zero.");
            }

            if (!paths.Add(Normalize(launcher.Path)))
            {
                throw new InvalidOperationException("Launcher path must not also appear in game files or deletions.");
            }
        }
    }

    public static Uri ValidateBaseUri(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("Manifest baseUrl must be an absolute URI.");
        }

        if (uri.Scheme == Uri.UriSchemeFile || uri.Scheme == Uri.UriSchemeHttps)
        {
            return uri;
        }

        // Plain HTTP is accepted only when Uri reports a loopback host. Any other scheme falls
        // through to the throw.
        if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
        {
            return uri;
        }

        throw new InvalidOperationException("Update URLs must use HTTPS. HTTP is allowed only for local testing.");
    }

    private static void ValidateFile(UpdateFile file, string kind)
    {
        ClientPath.ValidateRelativePath(file.Path);
        if (file.Size < 0)
        {
            throw new InvalidOperationException($"Manifest {kind} has a negative size: " + file.Path);
        }

        // The hash must be exactly 64 hexadecimal digits, upper or lower case.
        if (file.Sha256.Length != 64 || file.Sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException($"Manifest {kind} has an invalid SHA-256 hash: " + file.Path);
        }
    }

    /// <summary>
    /// For example, "dir\sub//a.txt" becomes "dir/sub/a.txt". Empty segments disappear, so leading
    /// and trailing slashes are dropped.
    /// </summary>
    internal static string Normalize(string path) =>
        string.Join('/', path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));
}
