/*
 * The operating-system seam of the start watch: process snapshots and exits, shown-window events,
 * window descriptions and the few window actions StartWatcher carries out. WindowsStartPlumbing
 * implements it with Win32; NoStartPlumbing answers everything unavailable off Windows.
 */
namespace TelveVan.Services;

internal interface IStartPlumbing
{
    IReadOnlyList<ProcessFact> Snapshot();

    /// <summary>Completes with the process's exit code; faults when it cannot be watched.</summary>
    Task<int> WaitForExitAsync(ProcessFact process);

    /// <summary>Hands every window that is shown to <paramref name="shown"/> until disposed; null when unavailable.</summary>
    IDisposable? WatchShownWindows(Action<IntPtr> shown);

    IReadOnlyList<IntPtr> TopLevelWindowsOf(IReadOnlyCollection<int> processIds);

    int ProcessOf(IntPtr window);

    /// <summary>Null when the handle is no window any more.</summary>
    WindowFact? Describe(IntPtr window);

    /// <summary>The console window of the process, or zero when it has none.</summary>
    IntPtr ConsoleOf(int processId);

    void Hide(IntPtr window);

    void Show(IntPtr window);

    /// <summary>Whether the window's process is elevated; null when that cannot be read.</summary>
    bool? ElevationOf(IntPtr window);

    /// <summary>The address of the page the window's browser shows; null when it cannot be read.</summary>
    string? PageOf(IntPtr window);

    /// <summary>Raises the window, but only while the launcher or one of the start's processes has the foreground.</summary>
    void BringToFront(IntPtr window, IReadOnlyCollection<int> startProcesses);

    void Close(IntPtr window);
}

/// <summary>What a process of the start chain is.</summary>
internal enum ChainRole
{
    FirstGame,
    OldLauncher,
    Game
}

/// <summary>How far a start has come; the default is the state before any hand-off.</summary>
internal enum StartState
{
    Started,
    HandedOff,
    GameStarted,
    ShownAgain,
    Ended
}

/// <summary>The verdict on a window checked for the old launcher's firewall dialog.</summary>
internal enum FirewallCheck
{
    Other,
    Unread,
    Firewall
}

/// <summary>What to do with the recognised firewall dialog now.</summary>
internal enum FirewallStep
{
    None,
    Close
}
