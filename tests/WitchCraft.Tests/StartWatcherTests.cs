/*
 * Tests for StartWatcher, run against a scripted fake of IStartPlumbing instead of real processes
 * and windows. Each test adds processes and windows to the fake, completes exit tasks by process
 * id, and checks the hide, show and front actions the fake records. The watcher runs alongside the
 * test, so the test waits on its tasks or polls with Until rather than stepping it directly. All
 * three tests build the watcher through Watch, which starts it with Run before returning.
 */
using TelveVan.Services;

namespace WitchCraft.Tests;

public class StartWatcherTests
{
    /// <summary>
    /// The launcher window has handle 10 and belongs to process 2, and the game window has handle
    /// 11 and belongs to process 3, matching the ids passed to StartChainTests.Fact below.
    /// </summary>
    private static readonly WindowFact LauncherWindow = new(10, 2, "#32770", true, true, true);
    private static readonly WindowFact GameWindow = new(11, 3, "GameWindow", true, true, false);

    [Fact]
    public async Task HidesTheOldLauncherRaisesTheGameAndEndsWithItsExitCode()
    {
        var plumbing = new ScriptedPlumbing();
        var firstExit = new TaskCompletionSource<int>();
        var watcher = Watch(plumbing, StartChainTests.Chain(), firstExit.Task);

        // The launcher starts as a child of process 1, and the test waits until its window is
        // hidden before finishing the first process, so the hide happens while that process is
        // still running.
        plumbing.Start(StartChainTests.Fact(2, 1, "Launcher.exe", 1), LauncherWindow);
        await Until(() => plumbing.Did("hide 10"));
        firstExit.SetResult(0);
        plumbing.Start(StartChainTests.Fact(3, 2, "AOgame.exe", 2), GameWindow);
        await watcher.GameRunning.WaitAsync(TimeSpan.FromSeconds(10));
        await Until(() => plumbing.Did("front 11"));
        // Ending the game with code 5 must end the watch with that code and show the hidden
        // launcher window again, while ShownAgain stays false.
        plumbing.Exit(3, 5);

        Assert.Equal(5, await watcher.Exited.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(await watcher.ShownAgain);
        Assert.True(plumbing.Did("show 10"));
    }

    [Fact]
    public async Task ShowsTheOldLauncherAgainWhenNoGameComes()
    {
        var plumbing = new ScriptedPlumbing();
        // The 300 ms Limit and 100 ms Grace keep the wait for a game short, so when no game
        // process appears the launcher window gets shown again well inside the 10 second wait.
        var chain = new StartChain(StartChainTests.Bin, StartChainTests.Fact(1, 99, "AOgame.exe", 0),
            DateTimeOffset.Now, _ => { })
        {
            Limit = TimeSpan.FromMilliseconds(300),
            Grace = TimeSpan.FromMilliseconds(100)
        };
        var watcher = Watch(plumbing, chain, Task.FromResult(0));

        plumbing.Start(StartChainTests.Fact(2, 1, "Launcher.exe", 1), LauncherWindow);

        Assert.True(await watcher.ShownAgain.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(plumbing.Did("hide 10"));
        Assert.True(plumbing.Did("show 10"));
        plumbing.Exit(2, 4);
        Assert.Equal(4, await watcher.Exited.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AWatchEndedWhileTheFirstProcessRunsAnswersWithThatProcesssOwnExit()
    {
        var firstExit = new TaskCompletionSource<int>();
        var watcher = Watch(new ScriptedPlumbing(), StartChainTests.Chain(), firstExit.Task);

        // Stopping before any process appears must give ShownAgain false, but Exited stays pending
        // until the first process's own exit supplies code 6.
        watcher.Stop();
        Assert.False(await watcher.ShownAgain.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(watcher.Exited.IsCompleted);
        firstExit.SetResult(6);

        Assert.Equal(6, await watcher.Exited.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private static StartWatcher Watch(ScriptedPlumbing plumbing, StartChain chain, Task<int> firstExit)
    {
        // The 20 ms span passed here is the only timing the watcher is given in these tests.
        var watcher = new StartWatcher(plumbing, chain, firstExit, _ => { }, TimeSpan.FromMilliseconds(20));
        watcher.Run();
        return watcher;
    }

    /// <summary>
    /// Polls every 10 ms and fails once the counter reaches 10,000, which counts 1,000 checks and
    /// not measured time.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(10);
        }
    }

    /// <summary>A process table and window list the test changes while the watch runs.</summary>
    private sealed class ScriptedPlumbing : IStartPlumbing
    {
        /// <summary>
        /// One lock guards all four collections, because the watcher reads them while the test
        /// thread changes them.
        /// </summary>
        private readonly object _sync = new();
        private readonly List<ProcessFact> _processes = [];
        private readonly Dictionary<nint, WindowFact> _windows = [];
        private readonly Dictionary<int, TaskCompletionSource<int>> _exits = [];
        private readonly List<string> _actions = [];

        public void Start(ProcessFact process, WindowFact window)
        {
            lock (_sync)
            {
                _processes.Add(process);
                _windows[window.Handle] = window;
            }
        }

        public void Exit(int id, int code) => ExitOf(id).SetResult(code);

        public bool Did(string action)
        {
            lock (_sync) return _actions.Contains(action);
        }

        /// <summary>
        /// Creates the completion source on first use, so Exit and WaitForExitAsync share one task
        /// whichever comes first, and a second Exit for the same id throws from SetResult.
        /// </summary>
        private TaskCompletionSource<int> ExitOf(int id)
        {
            lock (_sync)
            {
                if (!_exits.TryGetValue(id, out var exit))
                    _exits[id] = exit = new TaskCompletionSource<int>();
                return exit;
            }
        }

        /// <summary>
        /// Records the action as "name handle" for Did to match. When visible is given, the stored
        /// window is replaced with a copy whose Visible is changed, which throws if the handle was
        /// never started.
        /// </summary>
        private void Act(string action, nint window, bool? visible = null)
        {
            lock (_sync)
            {
                _actions.Add($"{action} {window}");
                if (visible is { } shown)
                    _windows[window] = _windows[window] with { Visible = shown };
            }
        }

        public IReadOnlyList<ProcessFact> Snapshot()
        {
            // Returns a copy, so the caller can iterate it after the lock is released.
            lock (_sync) return _processes.ToList();
        }

        public Task<int> WaitForExitAsync(ProcessFact process) => ExitOf(process.Id).Task;
        /// <summary>
        /// Hands back no subscription and never calls shown.
        /// </summary>
        public IDisposable? WatchShownWindows(Action<IntPtr> shown) => null;

        public IReadOnlyList<IntPtr> TopLevelWindowsOf(IReadOnlyCollection<int> processIds)
        {
            lock (_sync) return _windows.Values.Where(w => processIds.Contains(w.ProcessId)).Select(w => w.Handle).ToList();
        }

        public int ProcessOf(IntPtr window) => Describe(window)?.ProcessId ?? 0;

        public WindowFact? Describe(IntPtr window)
        {
            lock (_sync) return _windows.GetValueOrDefault(window);
        }

        public IntPtr ConsoleOf(int processId) => 0;
        public void Hide(IntPtr window) => Act("hide", window, false);
        public void Show(IntPtr window) => Act("show", window, true);
        public bool? ElevationOf(IntPtr window) => false;
        public string? PageOf(IntPtr window) => null;
        public void BringToFront(IntPtr window, IReadOnlyCollection<int> startProcesses) => Act("front", window);
        public void Close(IntPtr window) => Act("close", window);
    }
}
