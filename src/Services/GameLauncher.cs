/*
 * Starts the game client from the client's bin folder, hands the started process to a watcher, and
 * logs each step to a file inside the client directory. Launch builds the start info, logs the
 * arguments as a count only, and starts the process through the injected start delegate. It then
 * passes the process either to an injected watch delegate or to Watch, which wires a StartChain
 * and a StartWatcher over Plumbing and an exit-code task. The returned StartedGame carries that
 * exit task plus the watcher's GameRunning and ShownAgain tasks.
 */
using System.Diagnostics;

namespace TelveVan.Services;

public sealed class GameLauncher
{
    /// <summary>
    /// Injected so the start and watch steps can be replaced; the public constructor uses
    /// Process.Start and no watch override.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process?> _start;
    private readonly Func<Process, StartedGame>? _watch;

    // Internal so the sequence can be proven through the contract rather than through its private
    // implementation (the same seam Watch crosses).
    internal IStartPlumbing Plumbing { get; }

    public GameLauncher()
        : this(Process.Start)
    {
    }

    internal GameLauncher(
        Func<ProcessStartInfo, Process?> start,
        Func<Process, StartedGame>? watch = null,
        IStartPlumbing? plumbing = null)
    {
        _start = start;
        _watch = watch;
        // Without an injected plumbing, the choice depends on whether the launcher is running on
        // Windows.
        Plumbing = plumbing ?? StartPlumbing.ForThisSystem(OperatingSystem.IsWindows());
    }

    public StartedGame? Launch(string clientDirectory, string arguments)
    {
        var binDirectory = Path.Combine(clientDirectory, "bin");
        var gameExecutable = Path.Combine(binDirectory, "AOgame.exe");
        // Throws before anything is logged or started.
        if (!File.Exists(gameExecutable))
            throw new FileNotFoundException("AOgame.exe was not found.", gameExecutable);

        var startInfo = new ProcessStartInfo
        {
            FileName = gameExecutable,
            Arguments = arguments,
            WorkingDirectory = binDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Normal
        };

        LogLaunch(
            clientDirectory,
            $"Starting: {startInfo.FileName} {DescribeArguments(arguments)} (cwd: {startInfo.WorkingDirectory})");
        // Captured just before the start call, so the recorded time is never later than the
        // process's creation. It goes into the ProcessFact, while play goes to the StartChain.
        var beforeStart = DateTime.UtcNow;
        var play = DateTimeOffset.Now;
        var process = _start(startInfo);
        LogLaunch(
            clientDirectory,
            process is null ? "Process.Start returned null" : $"Started PID {process.Id}");
        // When a watch override is set, it receives the process even if the start delegate
        // returned null.
        if (_watch is not null)
            return _watch(process!);
        // A null process yields a null result, and no watcher is created.
        return process is null ? null : Watch(clientDirectory, binDirectory, process, beforeStart, play);
    }

    private StartedGame Watch(
        string clientDirectory,
        string binDirectory,
        Process process,
        DateTime beforeStart,
        DateTimeOffset play)
    {
        var log = (string line) => LogLaunch(clientDirectory, line);
        // The chain's directory and the expected executable path are both full paths, built from
        // the same bin folder Launch used.
        var chain = new StartChain(
            Path.GetFullPath(binDirectory),
            new ProcessFact(
                process.Id,
                Environment.ProcessId,
                Path.Combine(Path.GetFullPath(binDirectory), "AOgame.exe"),
                beforeStart),
            play,
            log);
        // The exit-code task starts here, before Run, so it observes the process from the moment
        // watching begins.
        var watcher = new StartWatcher(Plumbing, chain, WaitForExitCodeAsync(process), log, StartWatcher.DefaultPoll);
        watcher.Run();
        return new StartedGame(watcher.Exited)
        {
            GameRunning = watcher.GameRunning,
            ShownAgain = watcher.ShownAgain
        };
    }

    private static async Task<int> WaitForExitCodeAsync(Process process)
    {
        // The Process is disposed only after its exit code has been read.
        using (process)
        {
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }

    // File paths and the server session token in the game's arguments must never be copied into
    // the launcher log. Counts are enough.
    internal static string DescribeArguments(string arguments)
    {
        // Splits on single spaces only. Example: `-a "b c"` yields 3 pieces (`-a`, `"b`, `c"`) and
        // is logged as "(3 argument(s), redacted)".
        var count = string.IsNullOrWhiteSpace(arguments)
            ? 0
            : arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        return count == 0 ? "(no arguments)" : $"({count} argument(s), redacted)";
    }

    // Diagnostic logging must never block, slow down, or fail launching the game.
    private static void LogLaunch(string clientDirectory, string message)
    {
        // Every exception from creating the folder or appending to the file is swallowed here.
        try
        {
            var logDirectory = Path.Combine(clientDirectory, "Personal", "Logs");
            Directory.CreateDirectory(logDirectory);
            File.AppendAllText(
                Path.Combine(logDirectory, "WitchCraftLauncher.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}

public sealed record StartedGame(Task<int> Exited)
{
    public Task GameRunning { get; init; } = Task.CompletedTask;
    public Task<bool> ShownAgain { get; init; } = Task.FromResult(false);
}
