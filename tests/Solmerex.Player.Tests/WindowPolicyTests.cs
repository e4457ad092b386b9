/*
 * Covers window-side policies: recovery backoff and escalation, the reload choice, the navigation
 * allow list, once-per-object guards, the boot script text, the migration probe, profile
 * quarantine and USB reset requests. Most are pure calls with fixed inputs. The quarantine and USB
 * tests work on files under the temporary state root and consume one-shot markers, so the order of
 * their calls matters.
 */
namespace Solmerex.Player.Tests;

public class WindowPolicyTests
{
    /// <summary>
    /// Fixes NextDouble so the jitter in NextBackoffMs is predictable.
    /// </summary>
    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }

    [Fact]
    public void RecoveryEscalatesAfterThreeUnlessInMaintenanceAndBacksOffUpToTheCap()
    {
        var policy = new RecoveryPolicy();
        var mid = new FixedRandom(0.5);
        // At 0.5 the backoff is 1000 ms with no recoveries and 2000 after two. A maintenance
        // recovery returns false and the next ordinary one returns true. Ten more recoveries hold
        // it at the 30000 cap, where 1.0 gives 36000 and 0.0 gives 24000. Reset brings it back to
        // 1000.
        Assert.Equal(1_000, policy.NextBackoffMs(mid));
        Assert.False(policy.RecordRecovery(false));
        Assert.False(policy.RecordRecovery(false));
        Assert.Equal(2_000, policy.NextBackoffMs(mid));
        Assert.False(policy.RecordRecovery(maintenance: true));
        Assert.True(policy.RecordRecovery(false));
        for (int i = 0; i < 10; i++) policy.RecordRecovery(true);
        Assert.Equal(30_000, policy.NextBackoffMs(mid));
        Assert.Equal(36_000, policy.NextBackoffMs(new FixedRandom(1.0)));
        Assert.Equal(24_000, policy.NextBackoffMs(new FixedRandom(0.0)));
        policy.Reset();
        Assert.False(policy.RecordRecovery(false));
        Assert.Equal(1_000, policy.NextBackoffMs(mid));
    }

    [Fact]
    public void ReloadRelaunchesForAStagedUpdateRemapsANewSlotElseReloads()
    {
        // The four-argument Pending leaves AppliedAt unset, so it reads as staged and not applied.
        var staged = new ExeUpdater.Pending("x.msi", "", "2.0.0", "");
        Assert.True(ReloadPolicy.IsStagedNotApplied(staged));
        Assert.False(ReloadPolicy.IsStagedNotApplied(staged with { AppliedAt = "t" }));
        Assert.False(ReloadPolicy.IsStagedNotApplied(null));
        // Staged outside maintenance relaunches. In maintenance a changed slot (a to b) remaps and
        // an unchanged one reloads. With nothing staged it reloads.
        Assert.Equal(ReloadPolicy.Action.Relaunch, ReloadPolicy.Decide(true, "a", "a", maintenance: false));
        Assert.Equal(ReloadPolicy.Action.Remap, ReloadPolicy.Decide(true, "a", "b", maintenance: true));
        Assert.Equal(ReloadPolicy.Action.Reload, ReloadPolicy.Decide(true, "a", "a", maintenance: true));
        Assert.Equal(ReloadPolicy.Action.Reload, ReloadPolicy.Decide(false, "a", "a", false));
    }

    [Fact]
    public void NavGuardAllowsOnlyThePlayerTheApiAndTheFallbackFolder()
    {
        // Only https on the virtual host is allowed, with any query, plus the API origin including
        // its port. Files are allowed only under the fallback's folder, subfolders included. Other
        // hosts, other ports and text that is no URI are refused.
        const string api = "https://api.example.test:8443/v1";
        var fallback = new Uri(Path.Combine(TestSetup.StateRoot, "assets", "index.html")).AbsoluteUri;
        Assert.True(NavGuard.IsAllowed($"https://{NavGuard.VirtualHost}/index.html?x=1", api, null));
        Assert.False(NavGuard.IsAllowed($"http://{NavGuard.VirtualHost}/index.html", api, null));
        Assert.True(NavGuard.IsAllowed("https://api.example.test:8443/pair", api, null));
        Assert.False(NavGuard.IsAllowed("https://api.example.test/pair", api, null));
        Assert.True(NavGuard.IsAllowed(new Uri(Path.Combine(TestSetup.StateRoot, "assets", "dist", "a.html")).AbsoluteUri, api, fallback));
        Assert.False(NavGuard.IsAllowed(new Uri(Path.Combine(TestSetup.StateRoot, "other.html")).AbsoluteUri, api, fallback));
        Assert.False(NavGuard.IsAllowed("https://evil.test/", api, fallback));
        Assert.False(NavGuard.IsAllowed("not a uri", api, fallback));
        // Keeps scheme, host and non-default port, and drops path, query and fragment.
        Assert.Equal("https://api.example.test:8443", NavGuard.RedactToOrigin("https://api.example.test:8443/p?token=secret"));
        Assert.Equal("https://evil.test", NavGuard.RedactToOrigin("https://evil.test/a/b?c=d#e"));
    }

    [Fact]
    public void OncePerTargetRunsOncePerObject()
    {
        // Each object gets true only on its first call.
        var once = new OncePerTarget();
        object first = new(), second = new();
        Assert.True(once.ShouldRun(first));
        Assert.False(once.ShouldRun(first));
        Assert.True(once.ShouldRun(second));
    }

    [Fact]
    public void BootScriptEmbedsEveryValueAsJsonInTheTopFrameBeforeTheShim()
    {
        var script = BootScript.Build("http://127.0.0.1:1", "1.2.3", "tok\"en</script>", "dsn", "/*SHIM*/",
            "rel", "device'tok", "PAIR-1", "{\"freshInstall\":true}", "0.9.0", whiteLabel: true);
        Assert.Contains("if (window.top !== window.self) return;", script);
        Assert.Contains("window.__SOLMEREX_BRIDGE_TOKEN = \"tok\\u0022en\\u003C/script\\u003E\";", script);
        Assert.DoesNotContain("</script>", script);
        Assert.Contains("coreVersion: \"1.2.3\"", script);
        Assert.Contains("prePair: \"PAIR-1\"", script);
        Assert.Contains("whiteLabel: true", script);
        Assert.Contains("migration: {\"freshInstall\":true}", script);
        Assert.Contains("var cached = \"device\\u0027tok\";", script);
        Assert.Contains("localStorage.setItem('solmerex.player.token', cached)", script);
        Assert.True(script.IndexOf("localStorage.setItem") < script.IndexOf("/*SHIM*/"));
        Assert.Contains("migration: null", BootScript.Build("", "", "", "", "", "", "", "", "not json", "", false));
    }

    [Fact]
    public void MigrationProbeSaysWhichEarlierStateTheRootHolds()
    {
        // A missing root reads as a fresh install with every flag false. A slot folder under
        // bundles and a crash-state device-token file flip those two flags and freshInstall.
        var root = Path.Combine(TestSetup.StateRoot, "probe-" + Guid.NewGuid().ToString("N"));
        Assert.Equal("{\"cachedDeviceToken\":false,\"bundleSlot\":false,\"webViewProfile\":false,\"freshInstall\":true}",
            MigrationProbe.BootGlobalJson(root));
        Directory.CreateDirectory(Path.Combine(root, "bundles", "slot-B"));
        Directory.CreateDirectory(Path.Combine(root, "crash-state"));
        File.WriteAllText(Path.Combine(root, "crash-state", "device-token"), "t");
        Assert.Equal("{\"cachedDeviceToken\":true,\"bundleSlot\":true,\"webViewProfile\":false,\"freshInstall\":false}",
            MigrationProbe.BootGlobalJson(root));
    }

    [Fact]
    public void QuarantineWipesTheProfileOnce()
    {
        // An existing profile alone causes no wipe. The marker does, and ConsumeAndApply clears
        // it, so the second call returns false.
        var profile = Path.Combine(PlayerPaths.StateRoot, "webview-data");
        Directory.CreateDirectory(Path.Combine(profile, "EBWebView"));
        Assert.False(WebViewQuarantine.ConsumeAndApply());
        WebViewQuarantine.MarkForQuarantine();
        Assert.True(WebViewQuarantine.ConsumeAndApply());
        Assert.False(Directory.Exists(profile));
        Assert.False(WebViewQuarantine.ConsumeAndApply());
    }

    [Fact]
    public void UsbResetAppliesARequestOnceAndHandsOutItsPrePairOnce()
    {
        // A request clears the cached token, marks the profile for quarantine and keeps its
        // pre-pair code for one read. A second scan of the unchanged drive returns false and
        // leaves the new token alone.
        var drive = Path.Combine(TestSetup.StateRoot, "usb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(drive);
        Assert.False(UsbReset.ScanAndApply(new[] { drive }));
        File.WriteAllText(Path.Combine(drive, UsbReset.RequestFileName), $"{{\"prePair\":\"{drive.Length}-PAIR\"}}");
        CrashReporter.CacheDeviceToken("old-token");
        Assert.True(UsbReset.ScanAndApply(new[] { drive }));
        Assert.Null(CrashReporter.ReadCachedToken());
        Assert.True(WebViewQuarantine.ConsumeAndApply());
        Assert.Equal($"{drive.Length}-PAIR", UsbReset.ConsumePrePair());
        Assert.Null(UsbReset.ConsumePrePair());
        CrashReporter.CacheDeviceToken("new-token");
        Assert.False(UsbReset.ScanAndApply(new[] { drive }));
        Assert.Equal("new-token", CrashReporter.ReadCachedToken());
        CrashReporter.CacheDeviceToken(null);
        // One drive with a pre-pair code and one without still apply a reset, but no pre-pair code
        // is handed out.
        var second = Path.Combine(TestSetup.StateRoot, "usb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(second);
        File.WriteAllText(Path.Combine(drive, UsbReset.RequestFileName), "{\"prePair\":\"OLD-CODE\"}");
        File.WriteAllText(Path.Combine(second, UsbReset.RequestFileName), "{}");
        Assert.True(UsbReset.ScanAndApply(new[] { drive, second }));
        // Clears the quarantine marker the reset set, so it does not reach later tests.
        WebViewQuarantine.ConsumeAndApply();
        Assert.Null(UsbReset.ConsumePrePair());
    }
}
