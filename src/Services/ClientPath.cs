/*
 * Rules for the relative paths an update manifest names: each must stay inside the folder it is
 * resolved against and name a file. Forward and back slashes both separate segments.
 */
namespace TelveVan.Services;

internal static class ClientPath
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>Characters no file name may hold on Windows, where the client runs.</summary>
    private static readonly char[] InvalidCharacters =
        ['"', '<', '>', '|', ':', '*', '?', .. Enumerable.Range(0, 32).Select(code => (char)code)];

    public static void ValidateRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Manifest path is empty.");
        }

        if (path.IndexOfAny(Separators) == 0 || path.Length > 1 && path[1] == ':')
        {
            throw new InvalidOperationException("Manifest path must be relative: " + path);
        }

        var segments = path.Split(Separators);
        if (segments[^1].Length == 0)
        {
            throw new InvalidOperationException("Manifest path does not name a file: " + path);
        }

        foreach (var segment in segments)
        {
            if (segment is "." or "..")
            {
                throw new InvalidOperationException("Manifest path must not contain '.' or '..': " + path);
            }

            if (segment.IndexOfAny(InvalidCharacters) >= 0)
            {
                throw new InvalidOperationException("Manifest path contains an invalid character: " + path);
            }
        }
    }

    /// <summary>The full path of a validated relative path under <paramref name="root"/>.</summary>
    public static string Resolve(string root, string path)
    {
        ValidateRelativePath(path);
        return Path.GetFullPath(Path.Combine([root, .. UpdateManifestValidator.Normalize(path).Split('/')]));
    }
}
