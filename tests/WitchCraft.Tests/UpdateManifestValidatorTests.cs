/*
 * Tests for UpdateManifestValidator.Validate and ClientPath.ValidateRelativePath. Each rejection
 * starts from a manifest that passes validation, spoils one field, and expects an
 * InvalidOperationException whose message contains a given fragment. The acceptance case checks
 * several allowed base URLs and that a missing delete list is filled in as empty.
 */
using TelveVan.Models;
using TelveVan.Services;

namespace WitchCraft.Tests;

public class UpdateManifestValidatorTests
{
    /// <summary>
    /// 64 lowercase hex characters, the length of a SHA-256 hex digest. The launcher uses the same
    /// value in upper case, so case must not matter.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    private static UpdateManifest Valid() => new()
    {
        Version = "1.2",
        BaseUrl = "https://files.example/game/",
        Files = [new UpdateFile { Path = "bin/a.dll", Size = 3, Sha256 = Hash }],
        Deletes = ["old.txt"],
        Launcher = new LauncherUpdate { Path = "WitchCraft.exe", Size = 9, Sha256 = Hash.ToUpperInvariant(), Version = "1.0.1" }
    };

    public static TheoryData<Action<UpdateManifest>, string> Rejections => new()
    {
        { m => m.Version = " ", "version is empty" },
        { m => m.BaseUrl = "game/", "absolute URI" },
        { m => m.BaseUrl = "http://files.example/", "HTTPS" },
        { m => m.BaseUrl = "ftp://127.0.0.1/", "HTTPS" },
        { m => m.Files[0].Size = -1, "negative size" },
        { m => m.Files[0].Sha256 = Hash[1..] + "g", "invalid SHA-256" },
        { m => m.Files.Add(new UpdateFile { Path = "BIN\\\\A.dll", Sha256 = Hash }), "duplicate path" },
        { m => m.Deletes.Add("/bin/a.dll/"), "relative" },
        { m => m.Deletes.Add("Bin/A.DLL"), "both installed and deleted" },
        { m => m.Launcher!.Version = "", "Launcher version is empty" },
        { m => m.Launcher!.Size = 0, "greater than zero" },
        { m => m.Launcher!.Path = "old.txt", "must not also appear" },
    };

    [Theory]
    [MemberData(nameof(Rejections))]
    public void RejectsAnUnsafeManifest(Action<UpdateManifest> spoil, string message)
    {
        var manifest = Valid();
        spoil(manifest);

        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => UpdateManifestValidator.Validate(manifest)).Message);
    }

    [Theory]
    [InlineData("https://files.example/game/")]
    [InlineData("http://127.0.0.1:8080/")]
    [InlineData("file:///srv/game/")]
    public void AcceptsAValidManifestAndFillsMissingLists(string baseUrl)
    {
        var manifest = Valid();
        manifest.BaseUrl = baseUrl;
        // Stands for a manifest whose delete list was never set. Validation must replace it with
        // an empty list.
        manifest.Deletes = null!;

        UpdateManifestValidator.Validate(manifest);

        Assert.Empty(manifest.Deletes);
    }

    [Theory]
    [InlineData("", "empty")]
    [InlineData("  ", "empty")]
    [InlineData("/etc/passwd", "relative")]
    [InlineData("\\Windows\\x.dll", "relative")]
    [InlineData("C:\\x.dll", "relative")]
    [InlineData("C:x.dll", "relative")]
    [InlineData("bin/../../x.dll", "'.' or '..'")]
    [InlineData("./x.dll", "'.' or '..'")]
    [InlineData("bin\\", "does not name a file")]
    [InlineData("bin/a*.dll", "invalid character")]
    [InlineData("bin/a\u0001.dll", "invalid character")]
    public void ClientPathRejectsPathsThatLeaveTheFolderOrNameNoFile(string path, string message)
    {
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => ClientPath.ValidateRelativePath(path)).Message);
    }
}
