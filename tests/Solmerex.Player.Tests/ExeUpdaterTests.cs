/*
 * Exercises ExeUpdater's installer path: staging a download from a LoopbackServer, applying it,
 * discarding it when the signatures disagree, consuming the applied marker once the disk version
 * catches up, and judging an install that did not apply. Staging, applying and resolving share one
 * pending record on disk, so the constructor and Dispose clear it and each test starts with
 * nothing staged. Launching and signature reading are passed in as delegates, so no real process
 * starts.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Solmerex.Player.Tests;

public class ExeUpdaterTests : IDisposable
{
    /// <summary>
    /// A body of other text is refused further down even when its hash matches.
    /// </summary>
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ fake installer body");
    private readonly LoopbackServer _server = new();

    public ExeUpdaterTests()
    {
        ExeUpdater.ClearPending();
        ExeUpdater.ClearApplyResult();
        _server.ResponseBody = Installer;
    }

    public void Dispose()
    {
        ExeUpdater.ClearPending();
        _server.Dispose();
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form StageFromUrl is handed as the expected hash.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private Task<bool> Stage(string sha) => ExeUpdater.StageFromUrl(_server.BaseUrl + "/shell-2.0.0.exe", sha, "2.0.0");

    /// <summary>
    /// Reads the text of every report queued in the crash-state pending folder. An absent folder
    /// means none were queued.
    /// </summary>
    private static string[] PendingCrashReasons() =>
        Directory.Exists(Path.Combine(PlayerPaths.CrashStateDir, "pending"))
            ? Directory.GetFiles(Path.Combine(PlayerPaths.CrashStateDir, "pending")).Select(File.ReadAllText).ToArray()
            : Array.Empty<string>();

    [Fact]
    public async Task StagesOnlyAnInstallerWhoseHashMatches()
    {
        // Sixty-four hex characters that do not match the body: staging fails and leaves no
        // pending record.
        Assert.False(await Stage(new string('a', 64)));
        Assert.Null(ExeUpdater.ReadPending());
        _server.ResponseBody = Encoding.ASCII.GetBytes("not an installer");
        Assert.False(await Stage(Sha(_server.ResponseBody)));
        Assert.Null(ExeUpdater.ReadPending());
        _server.ResponseBody = Installer;
        Assert.True(await Stage(Sha(Installer)));
        var pending = ExeUpdater.ReadPending()!;
        Assert.Equal("2.0.0", pending.Version);
        Assert.Equal(Installer, File.ReadAllBytes(pending.Path));
    }

    [Fact]
    public async Task ApplyLaunchesTheStagedInstallerAndMarksItApplied()
    {
        Assert.True(await Stage(Sha(Installer)));
        ProcessStartInfo? launched = null;
        // The launcher records the ProcessStartInfo instead of starting it. Every path reads as
        // unsigned, a pairing the signature policy allows.
        Assert.True(ExeUpdater.ApplyPendingIfAny(psi => launched = psi, _ => new SignatureState(false, null)));
        var pending = ExeUpdater.ReadPending()!;
        Assert.Equal(pending.Path, launched!.FileName);
        // One apply counts one attempt, stamps AppliedAt and writes probation.json in the update
        // state folder.
        Assert.Equal(1, pending.Attempts);
        Assert.NotNull(pending.AppliedAt);
        Assert.True(File.Exists(Path.Combine(PlayerPaths.UpdateStateDir, "probation.json")));
    }

    [Fact]
    public async Task ARefusedSignatureDiscardsAndReports()
    {
        Assert.True(await Stage(Sha(Installer)));
        var path = ExeUpdater.ReadPending()!.Path;
        bool launched = false;
        // Only the staged installer reads as unsigned while every other path reads as signed. The
        // launch is refused, the file and record are deleted and an "authenticode-refused" report
        // is queued.
        Assert.False(ExeUpdater.ApplyPendingIfAny(_ => launched = true,
            p => p == path ? new SignatureState(false, null) : new SignatureState(true, "CN=Solmerex")));
        Assert.False(launched);
        Assert.Null(ExeUpdater.ReadPending());
        Assert.False(File.Exists(path));
        Assert.Contains(PendingCrashReasons(), r => r.Contains("authenticode-refused"));
    }

    [Fact]
    public async Task ResolveConsumesTheMarkerOnceTheDiskVersionCaughtUp()
    {
        Assert.True(await Stage(Sha(Installer)));
        ExeUpdater.MarkApplied(ExeUpdater.ReadPending()!);
        // The disk still reports 1.0.0, so the marker stays.
        ExeUpdater.ResolveAppliedMarker(() => "1.0.0", null, _ => { });
        Assert.NotNull(ExeUpdater.ReadPending());
        var versions = new Queue<string>(new[] { "1.0.0", "2.0.0.0" });
        ExeUpdater.ResolveAppliedMarker(() => versions.Dequeue(), null, _ => { });
        Assert.Null(ExeUpdater.ReadPending());
        Assert.True(ExeUpdater.VersionApplied("2.0.0.0", "2.0.0"));
    }

    [Fact]
    public void JudgeNotAppliedDiscardsOnRebootRequiredOrExhaustedAttempts()
    {
        // Exit code 3010 discards only when the result's version matches the pending one (2.0.0,
        // not 1.9.0), and code 1603 does not discard after one attempt. Reaching MaxApplyAttempts
        // with no result discards with the facts "installer-did-not-apply".
        var once = new ExeUpdater.Pending("x.msi", "", "2.0.0", "", Attempts: 1, AppliedAt: "t");
        Assert.True(ExeUpdater.JudgeNotApplied(once, new ExeUpdater.ApplyResult(3010, "t", "2.0.0")).DiscardAndReport);
        Assert.False(ExeUpdater.JudgeNotApplied(once, new ExeUpdater.ApplyResult(3010, "t", "1.9.0")).DiscardAndReport);
        Assert.False(ExeUpdater.JudgeNotApplied(once, new ExeUpdater.ApplyResult(1603, "t", "2.0.0")).DiscardAndReport);
        var twice = once with { Attempts = ExeUpdater.MaxApplyAttempts };
        var (discard, facts) = ExeUpdater.JudgeNotApplied(twice, null);
        Assert.True(discard);
        Assert.Equal("installer-did-not-apply", facts);
    }
}
