/*
 * Supplies the IStartPlumbing used off Windows, where every query answers empty, zero or null and
 * every action does nothing. StartPlumbing.ForThisSystem chooses between it and
 * WindowsStartPlumbing. Nullable checks are turned off so members can return null.
 */
#nullable disable

namespace TelveVan.Services;

// Off Windows there is nothing to observe: everything answers unavailable, and WaitForExitAsync
// hands back a task that never completes.
internal sealed class NoStartPlumbing : IStartPlumbing
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoStartPlumbing Instance = new();

    public IReadOnlyList<ProcessFact> Snapshot() => [];

    public Task<int> WaitForExitAsync(ProcessFact process) => new TaskCompletionSource<int>().Task;

    public IDisposable WatchShownWindows(Action<IntPtr> shown) => null;

    public IReadOnlyList<IntPtr> TopLevelWindowsOf(IReadOnlyCollection<int> processIds) => [];

    public int ProcessOf(IntPtr window) => 0;

    public WindowFact Describe(IntPtr window) => null;

    public IntPtr ConsoleOf(int processId) => 0;

    public void Hide(IntPtr window)
    {
    }

    public void Show(IntPtr window)
    {
    }

    public bool? ElevationOf(IntPtr window) => null;

    public string PageOf(IntPtr window) => null;

    public void BringToFront(IntPtr window, IReadOnlyCollection<int> startProcesses)
    {
    }

    public void Close(IntPtr window)
    {
    }
}

internal static class StartPlumbing
{
    /// <summary>
    /// GameLauncher passes OperatingSystem.IsWindows() here when no plumbing is injected.
    /// </summary>
    public static IStartPlumbing ForThisSystem(bool isWindows) =>
        isWindows ? new WindowsStartPlumbing() : NoStartPlumbing.Instance;
}
