/*
 * Keeps a random per-install id on disk and sends it as a request header, but only to allowed
 * download origins. InstallId loads or mints the id once per process. DownloadHosts holds a shared
 * allowlist of scheme, host and port origins. InstallIdHandler sits in an HttpClient pipeline,
 * checks each request and each redirect it follows against that allowlist, and asks its installId
 * delegate for the value. An origin must be passed to Allow before requests to it go out;
 * otherwise they are sent without the header.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TelveVan.Services;

/// <summary>
/// The per-install identifier the launcher sends with game file downloads via the
/// <c>X-WitchCraft-Install-Id</c> request header: <see cref="InstallIdHandler"/> carries it on every
/// <see cref="DownloadHosts"/> origin.
/// <para>
/// The id is stored at <c>%LocalAppData%\WitchCraft\install-id</c> as 32 lower-case hex digits: a valid
/// stored id is adopted, otherwise the launcher mints and persists its own.
/// </para>
/// </summary>
internal static class InstallId
{
    internal const string HeaderName = "X-WitchCraft-Install-Id";

    private const string FileName = "install-id";

    /// <summary>
    /// Lower-case only, so an upper-case hex id is rejected. Using \z instead of $ means a trailing
    /// newline cannot pass the match; Load trims the stored text before checking.
    /// </summary>
    private static readonly Regex Format = new(@"^[0-9a-f]{32}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Lazy's default thread-safe mode runs Load only once, even when several threads read Current
    /// first at the same time.
    /// </summary>
    private static readonly Lazy<string> CurrentId = new(() => Load(DefaultDirectory));

    internal static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WitchCraft");

    /// <summary>
    /// The id stamped on the game's downloads for this launcher run: loaded (or minted) once, then
    /// fixed — mutating it mid-download would let two concurrent downloads carry different ids.
    /// </summary>
    internal static string Current => CurrentId.Value;

    internal static bool IsValid(string? value) => value is not null && Format.IsMatch(value);

    /// <summary>
    /// The shared value, minting and persisting one if nothing valid is there. Every failure path
    /// still returns an id, and only an id <see cref="IsValid"/> accepts ever leaves this method:
    /// this header identifies an install, and a traversal string must never be able to become one.
    /// </summary>
    internal static string Load(string directory)
    {
        // For a relative directory, a fresh id is returned unstored, so nothing is read or written
        // relative to the working directory.
        if (!Path.IsPathFullyQualified(directory))
            return NewId();

        try
        {
            var existing = File.ReadAllText(Path.Combine(directory, FileName)).Trim();
            if (IsValid(existing))
                return existing;
        }
        catch (Exception)
        {
            // Any read failure — missing, locked, denied — falls through to minting.
        }

        // If persisting fails, this id lasts only for the current run, and the next run mints a
        // different one.
        var id = NewId();
        try
        {
            // Temp file then rename, so a crash cannot leave a truncated id behind.
            var path = Path.Combine(directory, FileName);
            Directory.CreateDirectory(directory);
            var temp = path + ".tmp";
            File.WriteAllText(temp, id);
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception)
        {
            // Best-effort: the launcher still works without a stored id.
        }

        return id;
    }

    /// <summary>
    /// 16 random bytes become 32 hex digits. ToHexString emits upper case, so the result is lowered
    /// to satisfy Format.
    /// </summary>
    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}

/// <summary>
/// The host allowlist for <see cref="InstallIdHandler"/>: only origins explicitly allowed earn the
/// header, so the id never leaves for unrelated launcher traffic. Per-process and thread-safe.
/// </summary>
internal sealed class DownloadHosts
{
    private readonly HashSet<string> _origins = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public static DownloadHosts Shared { get; } = new();

    public void Allow(Uri uri)
    {
        // Relative and non-HTTP URIs are ignored without error.
        if (IsHttp(uri))
        {
            lock (_sync)
                _origins.Add(uri.GetLeftPart(UriPartial.Authority));
        }
    }

    public bool Contains(Uri uri)
    {
        if (!IsHttp(uri))
            return false;

        lock (_sync)
            return _origins.Contains(uri.GetLeftPart(UriPartial.Authority));
    }

    private static bool IsHttp(Uri uri) =>
        uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}

/// <summary>
/// Stamps the install id on requests bound for allowed <see cref="DownloadHosts"/> origins and
/// RE-DECIDES on every redirect hop it follows itself, so each hop passes back through the allowlist
/// and the scheme check instead of carrying a stale decision baked into the request.
/// </summary>
internal sealed class InstallIdHandler(Func<string> installId, DownloadHosts hosts) : DelegatingHandler
{
    internal const int MaxRedirects = 50;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Counts only the hops this handler follows itself.
        var redirects = 0;
        while (true)
        {
            // Removing the header first means a value set by the caller or by an earlier hop never
            // reaches a host that is not on the allowlist.
            request.Headers.Remove(InstallId.HeaderName);
            if (request.RequestUri is { } requested && hosts.Contains(requested))
                request.Headers.TryAddWithoutValidation(InstallId.HeaderName, installId());

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Once MaxRedirects hops have been followed, the redirect response itself is returned
            // to the caller.
            var followed = redirects < MaxRedirects ? RedirectTarget(request, response) : null;
            if (followed is null)
                return response;

            // The intermediate response is disposed, and the same request object is resent with
            // the new URI.
            response.Dispose();
            request.RequestUri = followed;
            redirects++;
        }
    }

    // HttpClientHandler's own redirect policy applied one hop up: method-preserving GET/HEAD redirects
    // resolved against the request URI, and never a transition to plain HTTP. The (re)loop above
    // re-evaluates the allowlist on whatever this returns.
    private static Uri? RedirectTarget(HttpRequestMessage request, HttpResponseMessage response)
    {
        var redirect = response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found
            or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
        var location = response.Headers.Location;
        var from = request.RequestUri;
        if (!redirect || location is null || from is null
            || request.Method != HttpMethod.Get && request.Method != HttpMethod.Head)
            return null;

        // A relative Location is resolved against the URI of the hop that received it.
        var to = location.IsAbsoluteUri ? location : new Uri(from, location);
        if (to.Scheme != Uri.UriSchemeHttps && to.Scheme != Uri.UriSchemeHttp)
            return null;

        return from.Scheme == Uri.UriSchemeHttps && to.Scheme == Uri.UriSchemeHttp ? null : to;
    }
}
