/*
 * Tests GameLauncher on a throwaway client folder. A missing AOgame.exe must throw before any log
 * folder is created or any start is attempted. A shell script standing in as the game must report
 * its exit code, and the log must keep only the argument count.
 */
using TelveVan.Services;

namespace WitchCraft.Tests;

public class GameLauncherTests
{
    /// <summary>
    /// Creates an empty temporary client folder. When a text is given, it is also written to
    /// bin/AOgame.exe and marked executable, so a shell script can run as the game.
    /// </summary>
    internal static string NewClient(string? game)
    {
        var client = Directory.CreateTempSubdirectory("witchcraft-client-").FullName;
        if (game is null)
            return client;
        var path = Path.Combine(client, "bin", "AOgame.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, game);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return client;
    }

    [Fact]
    public void MissingGameThrowsBeforeAnythingIsLoggedOrStarted()
    {
        var client = NewClient(null);
        var started = false;
        // The start delegate only records that it was called, so the assertion below proves that
        // no start was attempted.
        var launcher = new GameLauncher(_ => { started = true; return null; }, plumbing: NoStartPlumbing.Instance);

        var missing = Assert.Throws<FileNotFoundException>(() => launcher.Launch(client, "-a"));

        Assert.Equal(Path.Combine(client, "bin", "AOgame.exe"), missing.FileName);
        Assert.False(started);
        Assert.False(Directory.Exists(Path.Combine(client, "Personal")));
    }

    [Fact]
    public async Task StartedGameReportsItsExitCodeAndTheLogKeepsOnlyTheArgumentCount()
    {
        var client = NewClient("#!/bin/sh\nexit $#\n");

        var game = new GameLauncher().Launch(client, "-server 10.1.2.3 -token s3cret");

        Assert.Equal(4, await game!.Exited.WaitAsync(TimeSpan.FromSeconds(20)));
        // The log may name how many arguments there were but must not contain their values.
        var log = File.ReadAllText(Path.Combine(client, "Personal", "Logs", "WitchCraftLauncher.log"));
        Assert.Contains("(4 argument(s), redacted)", log);
        Assert.DoesNotContain("s3cret", log);
    }
}
