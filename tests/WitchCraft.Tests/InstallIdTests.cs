/*
 * Tests InstallId storage and InstallIdHandler. A stored id is kept while valid and replaced when
 * it is not, and a relative directory still yields an id without creating that directory. The
 * header is added per redirect hop only for hosts allowed through DownloadHosts. Redirect handling
 * is seen through a fake inner handler that records each hop.
 */
using System.Net;
using TelveVan.Services;

namespace WitchCraft.Tests;

public class InstallIdTests
{
    [Fact]
    public void LoadKeepsAValidStoredIdAndReplacesAnInvalidOne()
    {
        var directory = Directory.CreateTempSubdirectory("witchcraft-id-").FullName;
        var file = Path.Combine(directory, "install-id");

        // The first load creates an id and writes it to the install-id file. A second load returns
        // the same value.
        var minted = InstallId.Load(directory);
        Assert.True(InstallId.IsValid(minted));
        Assert.Equal(minted, File.ReadAllText(file));
        Assert.Equal(minted, InstallId.Load(directory));

        // Stored content that fails IsValid, here the old id with a path prefix, is replaced by a
        // new one.
        File.WriteAllText(file, "../../" + minted);
        var replaced = InstallId.Load(directory);
        Assert.True(InstallId.IsValid(replaced));
        Assert.NotEqual(minted, replaced);

        // A relative directory still returns a valid id, and the assertion after it shows that no
        // such folder is created.
        Assert.True(InstallId.IsValid(InstallId.Load("relative")));
        Assert.False(Directory.Exists("relative"));
    }

    [Theory]
    [InlineData("https://files.example/a", "https://files.example/a=id")]
    [InlineData("https://other.example/a", "https://other.example/a=")]
    [InlineData("https://files.example/away", "https://files.example/away=id https://other.example/a=")]
    [InlineData("https://other.example/back", "https://other.example/back= https://files.example/a=id")]
    [InlineData("https://files.example/insecure", "https://files.example/insecure=id")]
    public async Task HeaderGoesOnlyToAllowedOriginsOnEveryHop(string url, string hops)
    {
        var hosts = new DownloadHosts();
        // Allowing a URL under /game/ also lets "/a" on the same host get the id, as the first
        // case shows, so the check is by origin rather than by path.
        hosts.Allow(new Uri("https://files.example/game/"));
        var recorder = new Recorder();
        // Recorder only answers the redirects. The recorded hops therefore show that
        // InstallIdHandler follows them itself and decides the header again on each hop.
        using var client = new HttpClient(new InstallIdHandler(() => "id", hosts) { InnerHandler = recorder });

        using var response = await client.GetAsync(url);

        Assert.Equal(hops, string.Join(' ', recorder.Hops));
        // A redirect from https to http is not followed: the 302 is returned and only the first
        // hop is recorded.
        Assert.Equal(url.EndsWith("insecure") ? HttpStatusCode.Found : HttpStatusCode.OK, response.StatusCode);
    }

    /// <summary>
    /// Records each request as its URL, then "=", then the id header or an empty string. It
    /// redirects "/away", "/back" and "/insecure" to fixed targets and answers every other path
    /// with 200.
    /// </summary>
    private sealed class Recorder : HttpMessageHandler
    {
        public List<string> Hops { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var header = request.Headers.TryGetValues(InstallId.HeaderName, out var values) ? values.Single() : "";
            Hops.Add($"{request.RequestUri}={header}");
            var location = request.RequestUri!.AbsolutePath switch
            {
                "/away" => "https://other.example/a",
                "/back" => "https://files.example/a",
                "/insecure" => "http://files.example/a",
                _ => null
            };
            var response = new HttpResponseMessage(location is null ? HttpStatusCode.OK : HttpStatusCode.Found);
            if (location is not null)
                response.Headers.Location = new Uri(location);
            return Task.FromResult(response);
        }
    }
}
