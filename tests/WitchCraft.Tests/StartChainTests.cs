/*
 * Drives StartChain with process and window facts at chosen times, without real processes. It
 * covers how a launcher started by AOgame.exe and the game it starts are recognized, and the grace
 * period after the first process exits. It also covers showing hidden windows again when no game
 * appears, recognizing the firewall dialog, and asking that dialog to close once.
 */
using TelveVan.Services;

namespace WitchCraft.Tests;

public class StartChainTests
{
    /// <summary>
    /// A fixed reference instant; every test time is given as seconds after it.
    /// </summary>
    internal static readonly DateTimeOffset T0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    internal static readonly string Bin = Path.Combine(Path.GetTempPath(), "client", "bin");
    private static readonly WindowFact Main = new(20, 2, "#32770", true, true, true);
    private static readonly WindowFact Dialog = new(21, 2, "#32770", true, true, true, Owner: 20);

    /// <summary>
    /// A process whose executable sits in Bin, started the given number of seconds after T0.
    /// </summary>
    internal static ProcessFact Fact(int id, int parent, string exe, double second) =>
        new(id, parent, Path.Combine(Bin, exe), T0.UtcDateTime.AddSeconds(second));

    /// <summary>
    /// The chain's first process is AOgame.exe with id 1 and parent 99, started at T0. Log lines go
    /// to the given list, or to a throwaway one.
    /// </summary>
    internal static StartChain Chain(List<string>? log = null) =>
        new(Bin, Fact(1, 99, "AOgame.exe", 0), T0, (log ?? []).Add);

    private static StartChain HandedOff()
    {
        // A Launcher.exe started by process 1 one second later, seen at two seconds, hands the
        // chain over to the old launcher.
        var chain = Chain();
        chain.Observe([Fact(2, 1, "Launcher.exe", 1)], T0.AddSeconds(2));
        return chain;
    }

    [Fact]
    public void HandOffJoinsByParentAndPath()
    {
        var chain = Chain();
        // The order is deliberately shuffled. Only Launcher.exe as a child of 1 started after it,
        // and AOgame.exe as a child of that launcher, get roles. AOgame.exe as a direct child of
        // 1, a launcher started before T0, and any other executable get none.
        chain.Observe(
        [
            Fact(3, 2, "AOgame.exe", 2), Fact(2, 1, "Launcher.exe", 1), Fact(4, 1, "AOgame.exe", 1),
            Fact(5, 1, "Launcher.exe", -1), Fact(6, 1, "Other.exe", 1)
        ], T0.AddSeconds(2));

        Assert.Equal(ChainRole.OldLauncher, chain.RoleOf(2));
        Assert.Equal(ChainRole.Game, chain.RoleOf(3));
        Assert.Null(chain.RoleOf(4));
        Assert.Null(chain.RoleOf(5));
        Assert.Null(chain.RoleOf(6));
        Assert.Equal(StartState.GameStarted, chain.State);
    }

    [Fact]
    public void FirstExitWithoutHandOffEndsAfterGrace()
    {
        var chain = Chain();
        // The first process exits with code 7 at one second and no launcher has taken over.
        chain.Exited(1, 7, T0.AddSeconds(1));

        // The state is still Started at 3.9 seconds and Ended at 4, so the grace is three seconds
        // after the exit. The exit code becomes the result.
        chain.Tick(T0.AddSeconds(3.9));
        Assert.Equal(StartState.Started, chain.State);
        chain.Tick(T0.AddSeconds(4));
        Assert.Equal(StartState.Ended, chain.State);
        Assert.Equal(7, chain.Result);
    }

    [Fact]
    public void NoGameWithinLimitShowsHiddenWindowsAgain()
    {
        var chain = HandedOff();
        Assert.True(chain.ShouldHide(Main));
        // A window of the old launcher is hidden at two seconds.
        chain.Hidden(Main, T0.AddSeconds(2));

        // Nothing is shown again at 61.9 seconds. At 62, sixty seconds after the hide, Tick
        // returns the hidden handle and the chain ends as ShownAgain. From then on, windows are no
        // longer hidden.
        Assert.Empty(chain.Tick(T0.AddSeconds(61.9)));
        Assert.Equal([Main.Handle], chain.Tick(T0.AddSeconds(62)));
        Assert.Equal(StartState.ShownAgain, chain.State);
        Assert.False(chain.ShouldHide(Main));
    }

    /// <summary>
    /// Only a dialog showing FirewallPage over an owner on MainPage in a process known to be
    /// non-elevated counts as the firewall dialog. An elevated or unknown process, another page, or
    /// another owner page gives Other, and "about:blank" counts as unread.
    /// </summary>
    [Theory]
    [InlineData(false, StartChain.FirewallPage, StartChain.MainPage, FirewallCheck.Firewall)]
    [InlineData(true, StartChain.FirewallPage, StartChain.MainPage, FirewallCheck.Other)]
    [InlineData(null, StartChain.FirewallPage, StartChain.MainPage, FirewallCheck.Other)]
    [InlineData(false, "about:blank", StartChain.MainPage, FirewallCheck.Unread)]
    [InlineData(false, "vfs://Launcher/res/news.htm", StartChain.MainPage, FirewallCheck.Other)]
    [InlineData(false, StartChain.FirewallPage, "vfs://Launcher/res/news.htm", FirewallCheck.Other)]
    internal void FirewallDialogIsOnlyFirewallPageOverMainPageOfNonElevatedProcess(
        bool? elevated, string page, string ownerPage, FirewallCheck expected)
    {
        var chain = HandedOff();

        Assert.Equal(expected, chain.CheckFirewallDialog(Dialog, Main, elevated, page, ownerPage, T0.AddSeconds(3)));
        // The dialog handle is stored only when it was recognized as the firewall dialog.
        Assert.Equal(expected == FirewallCheck.Firewall ? Dialog.Handle : null, chain.FirewallDialog);
    }

    [Fact]
    public void FirewallDialogIsAskedToCloseOnce()
    {
        var chain = HandedOff();
        chain.CheckFirewallDialog(Dialog, Main, false, StartChain.FirewallPage, StartChain.MainPage, T0.AddSeconds(3));

        // The first step asks the dialog to close. Later calls, even at 20 and 21 seconds with the
        // dialog still present, ask for nothing more.
        Assert.Equal(FirewallStep.Close, chain.NextFirewallStep(T0.AddSeconds(3), () => Dialog));
        Assert.Equal(FirewallStep.None, chain.NextFirewallStep(T0.AddSeconds(4), () => Dialog));
        Assert.Equal(FirewallStep.None, chain.NextFirewallStep(T0.AddSeconds(20), () => Dialog));
        Assert.Equal(FirewallStep.None, chain.NextFirewallStep(T0.AddSeconds(21), () => Dialog));
    }
}
