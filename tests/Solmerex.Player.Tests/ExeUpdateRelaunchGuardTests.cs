/*
 * Checks two parts of ExeUpdateRelaunchGuard through its static members. RunWait polls an
 * installer-busy probe and starts the player only after the installer has gone and no player is
 * up. A pid marker keeps a registered watcher process from being counted as a kiosk until the
 * marker is too old. The Run helper feeds RunWait fake probes and collects the start flag, reports
 * and log lines for each scenario.
 */
namespace Solmerex.Player.Tests;

public class ExeUpdateRelaunchGuardTests
{
    /// <summary>
    /// playerUp is fixed for every poll. The fourth callback is a no-op. The fifth collects reports
    /// and the sixth collects log lines, so the test sees both.
    /// </summary>
    private static (bool Started, List<string> Log, List<string> Reports) Run(Func<bool> installer, bool playerUp)
    {
        bool started = false;
        var log = new List<string>();
        var reports = new List<string>();
        ExeUpdateRelaunchGuard.RunWait(installer, () => playerUp, () => started = true, _ => { },
            r => { reports.Add(r); return Task.CompletedTask; }, log.Add);
        return (started, log, reports);
    }

    [Fact]
    public void RelaunchesOnlyWhenTheInstallerIsGoneAndNoPlayerIsUp()
    {
        // The probe answers busy, busy, gone, gone. The reappears case below shows that a single
        // gone answer followed by busy is not enough to relaunch.
        var busy = new Queue<bool>(new[] { true, true, false, false });
        var relaunch = Run(() => busy.Dequeue(), playerUp: false);
        Assert.True(relaunch.Started);
        Assert.Equal(new[] { "windows-update-relaunch" }, relaunch.Reports);

        Assert.False(Run(() => false, playerUp: true).Started);

        var reappears = new Queue<bool>(new[] { false, true });
        var second = Run(() => reappears.Dequeue(), playerUp: false);
        Assert.False(second.Started);
        Assert.Contains("reappeared", second.Log.Single());

        // When the installer never goes away, the test expects exactly one log line, containing
        // "gave up", and no start.
        var stuck = Run(() => true, playerUp: false);
        Assert.False(stuck.Started);
        Assert.Contains("gave up", stuck.Log.Single());
    }

    [Fact]
    public void ThePidMarkerProtectsTheWatcherUntilItIsStale()
    {
        ExeUpdateRelaunchGuard.Register(4242);
        Assert.Equal(new[] { 4242 }, ExeUpdateRelaunchGuard.ProtectedPids());
        // With 4242 in the protected list, CountsAsKiosk answers false for that pid.
        Assert.False(ExeUpdateRelaunchGuard.CountsAsKiosk(4242, 1, true, ExeUpdateRelaunchGuard.ProtectedPids()));
        ExeUpdateRelaunchGuard.Unregister();
        Assert.Empty(ExeUpdateRelaunchGuard.ProtectedPids());

        // With the marker stamped at 1000 ms, pid 7 is protected up to 1000 + max inclusive and
        // not one millisecond later. It is also not protected when now (999) is before the stamp,
        // and pid 8 is not covered by a marker for 7.
        long max = (long)ExeUpdateRelaunchGuard.MaxProtectionAge.TotalMilliseconds;
        Assert.True(ExeUpdateRelaunchGuard.IsProtected(7, 7, 1000, 1000 + max));
        Assert.False(ExeUpdateRelaunchGuard.IsProtected(7, 7, 1000, 1001 + max));
        Assert.False(ExeUpdateRelaunchGuard.IsProtected(7, 7, 1000, 999));
        Assert.False(ExeUpdateRelaunchGuard.IsProtected(8, 7, 1000, 1000));
    }
}
