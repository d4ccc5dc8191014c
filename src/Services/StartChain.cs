/*
 * Tracks one start of the game from its first process through the processes it hands off to. Each
 * process-list snapshot goes to Observe, which adds processes to the chain by parent, start time
 * and executable path. Exit reports go to Exited, and Tick applies the time limits; both end the
 * start or return the hidden launcher windows to show again. Window checks decide which
 * old-launcher dialogs to hide and which one is the firewall dialog. NextFirewallStep then asks
 * that dialog to close once and reports what happened after the close grace.
 */
namespace TelveVan.Services;

/// <summary>
/// Follows one AOgame start through the hand-off it performs: AOgame.exe (1)
/// starts an old Launcher.exe, and that old launcher starts the real game,
/// AOgame.exe (2). From the first AOgame.exe (1) on this knows which later
/// process belongs to the chain by where it came from (its parent and its
/// path) rather than by its name alone, follows it while it is alive and
/// after it exits, and reacts to what it observes.
/// </summary>
internal sealed class StartChain
{
    /// <summary>
    /// Defaults for the per-instance timings below: the wait after an exit before ending, the wait
    /// for a game after the hand-off, and the wait after asking the firewall dialog to close.
    /// </summary>
    internal static readonly TimeSpan HandOffGrace = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan GameLimit = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan FirewallCloseGrace = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Set only at construction; each falls back to the matching static default.
    /// </summary>
    internal TimeSpan Grace { get; init; } = HandOffGrace;
    internal TimeSpan Limit { get; init; } = GameLimit;
    internal TimeSpan CloseGrace { get; init; } = FirewallCloseGrace;

    private const string ConsoleClass = "ConsoleWindowClass";
    private const string DialogClass = "#32770";
    internal const string MainPage = "vfs://Launcher/res/launcher.htm";
    internal const string FirewallPage = "vfs://Launcher/res/Firewall.htm";
    private const string OwnPages = "vfs://Launcher/res/";

    /// <summary>
    /// Every process id in the chain, with its role and the process facts recorded when it joined;
    /// the facts stay as they were then.
    /// </summary>
    private readonly Dictionary<int, (ChainRole Role, ProcessFact Fact)> _members = new();
    private readonly HashSet<int> _exited = new();
    /// <summary>
    /// Hidden window handle mapped to the process that owns it, so Restore can skip windows of
    /// processes that have already exited.
    /// </summary>
    private readonly Dictionary<IntPtr, int> _hidden = new();
    private readonly string _gamePath;
    private readonly string _launcherPath;
    private readonly DateTimeOffset _play;
    private readonly Action<string> _log;
    private readonly int _firstGame;
    /// <summary>
    /// Verdict per dialog handle: Other rules a handle out for good, and Unread only keeps the
    /// "cannot be read" note from being logged twice.
    /// </summary>
    private readonly Dictionary<IntPtr, FirewallCheck> _dialogs = new();

    private int? _game;
    private DateTimeOffset? _oldLauncherSeen;
    /// <summary>
    /// An exit code and time waiting out Grace in Tick; any newly joined old launcher or game
    /// clears it.
    /// </summary>
    private (int Code, DateTimeOffset At)? _pendingEnd;
    private bool _gameWindowSeen;
    private bool _shownAgain;
    private int _firewallProcess;
    private DateTimeOffset? _closeAsked;
    private bool _firewallSettled;

    public StartChain(string binDirectory, ProcessFact firstGame, DateTimeOffset play, Action<string> log)
    {
        _gamePath = Path.Combine(binDirectory, "AOgame.exe");
        _launcherPath = Path.Combine(binDirectory, "Launcher.exe");
        _play = play;
        _log = log;
        _firstGame = firstGame.Id;
        // The first game process is a member from the start, so the processes it starts can be
        // matched to it by parent id.
        _members[firstGame.Id] = (ChainRole.FirstGame, firstGame);
        Log(play, $"AOgame (1) started, PID {firstGame.Id}");
    }

    public StartState State { get; private set; }
    public int? Result { get; private set; }
    public ChainRole? RoleOf(int processId) => _members.TryGetValue(processId, out var found) ? found.Role : null;

    /// <summary>
    /// Reads what the process list shows: every process a member of the chain
    /// has started joins it, by parent and by path, and taking the old
    /// launcher is the hand-off.
    /// </summary>
    public void Observe(IEnumerable<ProcessFact> snapshot, DateTimeOffset now)
    {
        // Joining is repeated until a full pass adds nothing, so a grandchild listed before its
        // parent still joins in the same call. For example, with the old launcher and the game
        // both new, a pass over [game, launcher] adds the launcher, and the second pass adds the
        // game.
        var outsiders = snapshot.Where(p => !_members.ContainsKey(p.Id)).ToList();
        var joined = true;
        while (joined)
        {
            joined = false;
            foreach (var candidate in outsiders.ToList())
            {
                var role = RoleFor(candidate);
                if (role == null) continue;
                _members[candidate.Id] = (role.Value, candidate);
                outsiders.Remove(candidate);
                joined = true;
                Joined(role.Value, candidate, now);
            }
        }
    }

    private ChainRole? RoleFor(ProcessFact candidate)
    {
        // A process that started before its recorded parent cannot be that parent's child, so an
        // unrelated process whose parent id happens to match is not taken in.
        if (!_members.TryGetValue(candidate.ParentId, out var parent)
                || candidate.StartedUtc < parent.Fact.StartedUtc)
            return null;
        // An old launcher can be started by the first game or by another old launcher, but never
        // by the game. A game executable joins only under an old launcher; one started directly by
        // the first game stays outside the chain.
        if (SamePath(candidate.Path, _launcherPath) && parent.Role != ChainRole.Game)
            return ChainRole.OldLauncher;
        if (SamePath(candidate.Path, _gamePath) && parent.Role == ChainRole.OldLauncher)
            return ChainRole.Game;
        return null;
    }

    private void Joined(ChainRole role, ProcessFact process, DateTimeOffset now)
    {
        if (role == ChainRole.OldLauncher)
        {
            Log(now, $"old launcher started, PID {process.Id}, parent {process.ParentId}");
            // Only the first old launcher's time is kept, so Limit counts from the first hand-off.
            _oldLauncherSeen ??= now;
            // A hand-off cancels an end that the first game's exit had scheduled.
            _pendingEnd = null;
            // Only the initial state advances here, so a start that has already ended stays ended.
            if (State == default) State = StartState.HandedOff;
        }
        else if (role == ChainRole.Game && _game == null)
        {
            _game = process.Id;
            Log(now, $"AOgame (2) started by the old launcher, PID {process.Id}, parent {process.ParentId}");
            _pendingEnd = null;
            if (State != StartState.Ended) State = StartState.GameStarted;
        }
    }

    /// <summary>
    /// Returns the handles of hidden windows to show again, and usually returns none. Exits of
    /// processes outside the chain, and repeated reports for the same process, are ignored.
    /// </summary>
    public IReadOnlyList<IntPtr> Exited(int processId, int code, DateTimeOffset now)
    {
        if (!_members.TryGetValue(processId, out var found) || !_exited.Add(processId))
            return Array.Empty<IntPtr>();
        switch (found.Role)
        {
            case ChainRole.FirstGame when _oldLauncherSeen != null:
                // What matters now is what the old launcher does.
                Log(now, $"AOgame (1) exited, code {code}: hand-off to the old launcher");
                return Array.Empty<IntPtr>();
            case ChainRole.FirstGame:
                // No old launcher yet: one may still follow, hence the wait
                // rather than ending at once.
                Log(now, $"AOgame (1) exited, code {code}");
                _pendingEnd = (code, now);
                return Array.Empty<IntPtr>();
            case ChainRole.OldLauncher:
                Log(now, $"old launcher exited, PID {processId}, code {code}");
                // The end is scheduled only when this was the last live old launcher and no game
                // has started.
                if (_game == null && !AliveOldLaunchers().Any() && State != StartState.Ended)
                    _pendingEnd = (code, now);
                return Array.Empty<IntPtr>();
            default:
                // Only the exit of the game itself means anything here.
                if (processId != _game || State == StartState.Ended)
                    return Array.Empty<IntPtr>();
                Log(now, $"AOgame (2) exited, code {code}");
                End(code);
                return Restore(now, "the game exited while the old launcher was hidden");
        }
    }

    /// <summary>
    /// Called repeatedly; returns windows to show again. For example, if the first game exits at
    /// +1.0 s and no old launcher appears, the call at +4.0 s or later ends the start with that
    /// exit code. If the hand-off happened at +2.0 s and no game starts, the call at +62.0 s or
    /// later shows the launcher windows again.
    /// </summary>
    public IReadOnlyList<IntPtr> Tick(DateTimeOffset now)
    {
        if (_pendingEnd is { } pending && now - pending.At >= Grace && _game == null
                && !AliveOldLaunchers().Any())
        {
            var why = _oldLauncherSeen == null
                ? $"no old launcher followed: the start ended, code {pending.Code}"
                : $"the old launcher ended without a game, code {pending.Code}";
            Log(now, why);
            End(pending.Code);
            return Array.Empty<IntPtr>();
        }
        // This applies only while the state is HandedOff; once the game has started, the time
        // limit no longer restores anything.
        if (State == StartState.HandedOff && _oldLauncherSeen is { } seen && now - seen >= Limit)
        {
            State = StartState.ShownAgain;
            return Restore(now, $"no game within {Limit.TotalSeconds:0} s of the hand-off");
        }
        return Array.Empty<IntPtr>();
    }

    /// <summary>
    /// The window was closed while the start was still hanging: the hidden
    /// old launcher windows come back.
    /// </summary>
    public IReadOnlyList<IntPtr> Abandon(DateTimeOffset now) =>
        _game != null || State == StartState.Ended
            ? Array.Empty<IntPtr>()
            : Restore(now, "WitchCraft closed before the game started");

    public bool GameWindowSeen => _gameWindowSeen;

    /// <summary>
    /// The members of the chain that are still alive and whose consoles may be
    /// hidden: every member but the old launchers.
    /// </summary>
    public IReadOnlyList<int> ConsoleOwners() =>
        _members.Where(m => m.Value.Role != ChainRole.OldLauncher && !_exited.Contains(m.Key))
                .Select(m => m.Key)
                .OrderBy(id => id)
                .ToList();

    /// <summary>
    /// Every member other than the first game is labelled (2) in the log.
    /// </summary>
    public void ConsoleHidden(int processId, IntPtr window, DateTimeOffset now) =>
        Log(now, $"console of AOgame ({(RoleOf(processId) == ChainRole.FirstGame ? 1 : 2)}) hidden, PID {processId}");

    public void ConsoleLeft(int processId, string className, DateTimeOffset now) =>
        Log(now, $"console of AOgame ({(RoleOf(processId) == ChainRole.FirstGame ? 1 : 2)}) left visible, PID {processId}: its window is '{className}', not a classic console");

    public int FirstGameId => _firstGame;
    public int? GameId => _game;
    public IReadOnlyCollection<int> Members => _members.Keys;
    public ProcessFact? Fact(int processId) => _members.TryGetValue(processId, out var found) ? found.Fact : null;
    /// <summary>Members whose exit was already delivered.</summary>
    public IReadOnlyCollection<int> ExitedMembers => _exited;

    public IntPtr? FirewallDialog { get; private set; }

    /// <summary>
    /// A visible top-level browser dialog of a live old launcher, as long as
    /// the start has not ended and its windows have not been shown again.
    /// </summary>
    public bool ShouldHide(WindowFact window) =>
        !_shownAgain && State != StartState.Ended
            && RoleOf(window.ProcessId) == ChainRole.OldLauncher
            && !_exited.Contains(window.ProcessId)
            && window.TopLevel && window.Visible && window.HasBrowser
            && window.ClassName == DialogClass;

    public void Hidden(WindowFact window, DateTimeOffset now)
    {
        // TryAdd keeps a window from being logged again when it is hidden more than once.
        if (_hidden.TryAdd(window.Handle, window.ProcessId))
            Log(now, $"old launcher window hidden, PID {window.ProcessId}");
    }

    /// <summary>
    /// Only the first such window counts; once GameWindowShown has run, this is always false.
    /// </summary>
    public bool IsGameWindow(WindowFact window) =>
        !_gameWindowSeen && RoleOf(window.ProcessId) == ChainRole.Game
            && window.TopLevel && window.Visible
            && window.ClassName != ConsoleClass;

    public void GameWindowShown(WindowFact window, DateTimeOffset now)
    {
        if (_gameWindowSeen) return;
        _gameWindowSeen = true;
        Log(now, $"game window shown, PID {window.ProcessId}, class '{window.ClassName}'");
    }

    /// <summary>
    /// A browser dialog of the old launcher started by AOgame (1), owned by
    /// another browser dialog of the same process, while no firewall dialog
    /// has been recognised yet and this one was not already ruled out.
    /// </summary>
    public bool IsFirewallCandidate(WindowFact window, WindowFact? owner) =>
        !_shownAgain && State != StartState.Ended
            && FirewallDialog == null
            && !(_dialogs.TryGetValue(window.Handle, out var seen) && seen == FirewallCheck.Other)
            && IsHandOffLauncher(window.ProcessId)
            && IsBrowserDialog(window) && window.Owner != 0
            && owner != null && owner.Handle == window.Owner
            && owner.Handle != window.Handle && owner.ProcessId == window.ProcessId
            && IsBrowserDialog(owner);

    /// <param name="elevated">Whether the window's own process is elevated:
    /// <c>null</c> when that cannot be read. Only a process known not to be
    /// elevated is ever taken as the firewall dialog.</param>
    public FirewallCheck CheckFirewallDialog(
        WindowFact window, WindowFact? owner, bool? elevated, string page, string ownerPage, DateTimeOffset now)
    {
        // This is checked first because, once a dialog is recognised, FirewallDialog is set and
        // the candidate test would reject that same dialog.
        if (FirewallDialog == window.Handle) return FirewallCheck.Firewall;
        if (!IsFirewallCandidate(window, owner)) return FirewallCheck.Other;
        (FirewallCheck Check, string Note) result = elevated switch
        {
            true => (FirewallCheck.Other, "its process is elevated"),
            null => (FirewallCheck.Other, "its process's elevation cannot be read"),
            false when Unread(page) => (FirewallCheck.Unread, "its page cannot be read yet"),
            false when !IsFirewallPage(page) =>
                (FirewallCheck.Other, OwnPageName(page) is { } name ? "page " + name : "another page"),
            false when Unread(ownerPage) =>
                (FirewallCheck.Unread, "its owner's page cannot be read yet"),
            false when !SamePage(ownerPage, MainPage) =>
                (FirewallCheck.Other, "its owner shows " + (OwnPageName(ownerPage) ?? "another page")),
            _ => (FirewallCheck.Firewall, ""),
        };
        switch (result.Check)
        {
            case FirewallCheck.Firewall:
                FirewallDialog = window.Handle;
                _firewallProcess = window.ProcessId;
                _dialogs.Remove(window.Handle);
                Log(now, $"old launcher firewall dialog recognised (Firewall.htm), PID {window.ProcessId}");
                break;
            case FirewallCheck.Other:
                // Overwrites any earlier Unread entry; after this the candidate test rejects the
                // handle without logging again.
                _dialogs[window.Handle] = FirewallCheck.Other;
                Log(now, $"second old launcher dialog, PID {window.ProcessId}: not the firewall dialog ({result.Note})");
                break;
            default:
                if (_dialogs.TryAdd(window.Handle, FirewallCheck.Unread))
                    Log(now, $"second old launcher dialog, PID {window.ProcessId}: {result.Note}");
                break;
        }
        return result.Check;
    }

    internal static bool IsFirewallPage(string page) => SamePage(page, FirewallPage);

    public bool OldLauncherSeen => _oldLauncherSeen != null;

    private bool IsHandOffLauncher(int processId) =>
        _members.TryGetValue(processId, out var found)
            && found.Role == ChainRole.OldLauncher
            && found.Fact.ParentId == _firstGame
            && !_exited.Contains(processId);

    /// <summary>
    /// A top-level window with a browser and the standard dialog class.
    /// </summary>
    private static bool IsBrowserDialog(WindowFact window) =>
        window.TopLevel && window.HasBrowser && window.ClassName == DialogClass;

    /// <summary>
    /// A page counts as unread when it is blank or about:blank, for example while it is still
    /// loading.
    /// </summary>
    private static bool Unread(string page) =>
        string.IsNullOrWhiteSpace(page) || SamePage(page, "about:blank");

    private static bool SamePage(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which app page this is, as the launcher resources are addressed:
    /// vfs://Launcher/res/...
    /// </summary>
    private static string? OwnPageName(string? page) =>
        page != null && page.StartsWith(OwnPages, StringComparison.OrdinalIgnoreCase)
            && page[OwnPages.Length..] is { Length: > 0 } name
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '.' || c == '_' || c == '-')
            ? name
            : null;

    private IEnumerable<int> AliveOldLaunchers() =>
        _members.Where(m => m.Value.Role == ChainRole.OldLauncher && !_exited.Contains(m.Key)).Select(m => m.Key);

    private IReadOnlyList<IntPtr> Restore(DateTimeOffset now, string why)
    {
        // Windows of processes that have already exited are left out. Setting _shownAgain stops
        // ShouldHide and the firewall checks for the rest of the start, even when there was
        // nothing to show.
        var restored = _hidden.Where(h => !_exited.Contains(h.Value)).Select(h => h.Key).ToList();
        _hidden.Clear();
        _shownAgain = true;
        if (restored.Count > 0) Log(now, $"{why}: old launcher window shown again");
        return restored;
    }

    private void End(int code)
    {
        Result = code;
        State = StartState.Ended;
        // Clearing the pending end keeps Tick from ending the start a second time.
        _pendingEnd = null;
    }

    private void Log(DateTimeOffset at, string message) =>
        _log(FormattableString.Invariant($"Start +{(at - _play).TotalSeconds:0.00} s: {message}"));

    /// <summary>
    /// The recognised firewall dialog is asked to close once, after checking
    /// that the window is still that dialog; after the close grace its state
    /// is logged and nothing more is done.
    /// </summary>
    public FirewallStep NextFirewallStep(DateTimeOffset now, Func<WindowFact?> describe)
    {
        // Called repeatedly. Close is returned at most once, and once settled the method always
        // returns None.
        if (FirewallDialog is not { } handle || _firewallSettled) return FirewallStep.None;
        // Once the windows have been shown again or the start has ended, the dialog is left as it
        // is.
        if (_shownAgain || State == StartState.Ended)
        {
            _firewallSettled = true;
            return FirewallStep.None;
        }
        if (_closeAsked is null)
        {
            // Re-checked now, against the window itself rather than the
            // description from when it was recognised.
            if (!IsRecognisedDialog(describe()))
            {
                _firewallSettled = true;
                Log(now, $"old launcher firewall dialog left alone, PID {_firewallProcess}: " +
                         "that window is gone or is not the dialog any more");
                return FirewallStep.None;
            }
            _closeAsked = now;
            Log(now, $"old launcher firewall dialog asked to close, PID {_firewallProcess}");
            return FirewallStep.Close;
        }
        var waited = now - _closeAsked.Value;
        // describe is called again only once the close grace has passed, for the single closing
        // log line.
        if (waited < CloseGrace) return FirewallStep.None;
        _firewallSettled = true;
        var gone = FormattableString.Invariant($"{waited.TotalSeconds:0} s after it was asked to close");
        Log(now, IsRecognisedDialog(describe())
            ? $"old launcher firewall dialog still open {gone}: left hidden, PID {_firewallProcess}"
            : $"old launcher firewall dialog gone {gone}, PID {_firewallProcess}");
        return FirewallStep.None;
    }

    /// <summary>
    /// The process id and the dialog shape must still match, so a handle now used by a different
    /// window is not taken for the dialog.
    /// </summary>
    private bool IsRecognisedDialog(WindowFact? window) =>
        window != null && window.Handle == FirewallDialog && window.ProcessId == _firewallProcess
            && IsBrowserDialog(window);

    /// <summary>
    /// Paths are compared without regard to case.
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
