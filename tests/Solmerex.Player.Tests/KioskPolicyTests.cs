/*
 * Covers kiosk policies that decide from plain inputs: liveness stamp files, which window messages
 * the close guard swallows, when focus yields to a person, whether signatures allow a launch, and
 * the dev tools flag file. Apart from the liveness and flag-file checks, each case is a direct
 * call with its inputs as arguments.
 */
namespace Solmerex.Player.Tests;

public class KioskPolicyTests
{
    [Fact]
    public void LivenessStampsAreFreshAfterAMarkAndStaleByDeltaDistrustsBackwardsTime()
    {
        // A new folder per run holds no stamp. With none, LastStamp is null and IsRenderStale
        // reads false rather than stale.
        var dir = Path.Combine(TestSetup.StateRoot, "live-" + Guid.NewGuid().ToString("N"));
        Assert.Null(KioskLiveness.LastStamp(dir));
        Assert.False(KioskLiveness.IsRenderStale(dir));
        KioskLiveness.MarkAlive(dir);
        KioskLiveness.MarkRendered(dir);
        Assert.False(KioskLiveness.IsStale(dir));
        Assert.False(KioskLiveness.IsRenderStale(dir));
        // A now earlier than last counts as stale, so a clock that moved backwards does not keep
        // the kiosk looking alive. 4000 ms since the stamp exceeds a 1000 ms window, while 500 ms
        // does not.
        Assert.True(KioskLiveness.StaleByDelta(now: 100, last: 200, window: 1_000));
        Assert.True(KioskLiveness.StaleByDelta(now: 5_000, last: 1_000, window: 1_000));
        Assert.False(KioskLiveness.StaleByDelta(now: 1_500, last: 1_000, window: 1_000));
    }

    [Fact]
    public void CloseGuardSwallowsCloseUnlessAllowedOrInMaintenance()
    {
        // WM_CLOSE and SC_CLOSE with low bits set (| 0x2) are both swallowed, but 0xF020 passes.
        // Allowing close or being in maintenance lets WM_CLOSE through.
        Assert.True(KioskCloseGuard.ShouldSwallow(KioskCloseGuard.WM_CLOSE, 0, closeAllowed: false));
        Assert.True(KioskCloseGuard.ShouldSwallow(KioskCloseGuard.WM_SYSCOMMAND, KioskCloseGuard.SC_CLOSE | 0x2, false));
        Assert.False(KioskCloseGuard.ShouldSwallow(KioskCloseGuard.WM_SYSCOMMAND, 0xF020, false));
        Assert.False(KioskCloseGuard.ShouldSwallow(KioskCloseGuard.WM_CLOSE, 0, closeAllowed: true));
        Assert.False(KioskCloseGuard.ShouldSwallow(KioskCloseGuard.WM_CLOSE, 0, false, maintenance: true));
    }

    [Fact]
    public void FocusYieldsToAHumanAndReassertsWhenIdleOrTooLong()
    {
        // OnDeactivated yields for a short span (2 s) and reasserts for null or a long one (30 s).
        // WhileYielding reasserts once the first span passes the second (61 s against 1 min), and
        // also at MaxYield even after 1 s.
        Assert.Equal(FocusYieldPolicy.Action.Reassert, FocusYieldPolicy.OnDeactivated(null));
        Assert.Equal(FocusYieldPolicy.Action.Yield, FocusYieldPolicy.OnDeactivated(TimeSpan.FromSeconds(2)));
        Assert.Equal(FocusYieldPolicy.Action.Reassert, FocusYieldPolicy.OnDeactivated(TimeSpan.FromSeconds(30)));
        Assert.Equal(FocusYieldPolicy.Action.Yield, FocusYieldPolicy.WhileYielding(TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1)));
        Assert.Equal(FocusYieldPolicy.Action.Reassert, FocusYieldPolicy.WhileYielding(TimeSpan.FromSeconds(61), TimeSpan.FromMinutes(1)));
        Assert.Equal(FocusYieldPolicy.Action.Reassert, FocusYieldPolicy.WhileYielding(TimeSpan.FromSeconds(1), FocusYieldPolicy.MaxYield));
    }

    [Fact]
    public void SignaturePolicyHoldsASignedShellToItsOwnSigner()
    {
        var unsigned = new SignatureState(false, null);
        var ours = new SignatureState(true, "CN=Solmerex");
        // Unsigned with unsigned may launch, and signed with the same signer may launch. A signed
        // first state refuses an unsigned second state or a different subject.
        Assert.True(ExeSignaturePolicy.ShouldLaunch(unsigned, unsigned));
        Assert.True(ExeSignaturePolicy.ShouldLaunch(ours, ours));
        Assert.False(ExeSignaturePolicy.ShouldLaunch(ours, unsigned));
        Assert.False(ExeSignaturePolicy.ShouldLaunch(ours, new SignatureState(true, "CN=Someone Else")));
        // The test assembly itself does not verify.
        Assert.False(AuthenticodeVerifier.VerifyFile(typeof(KioskPolicyTests).Assembly.Location).Verified);
    }

    [Fact]
    public void DevToolsFlagFileInTheStateRootTurnsDevToolsOn()
    {
        // The flag is an empty file in the state root. finally deletes it so later tests see dev
        // tools off.
        var flag = Path.Combine(PlayerPaths.StateRoot, FieldDiagnostics.FlagFileName);
        Assert.False(FieldDiagnostics.DevToolsRequested);
        File.WriteAllText(flag, "");
        try { Assert.True(FieldDiagnostics.DevToolsRequested); }
        finally { File.Delete(flag); }
    }
}
