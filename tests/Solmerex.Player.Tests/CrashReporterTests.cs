using System.Text.Json.Nodes;

namespace Solmerex.Player.Tests;

public class CrashReporterTests
{
    private static readonly string PendingDir = Path.Combine(PlayerPaths.CrashStateDir, "pending");

    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts with no pending reports.
    /// </summary>
    public CrashReporterTests()
    {
        if (Directory.Exists(PendingDir)) Directory.Delete(PendingDir, true);
    }

    [Fact]
    public async Task AReportIsSentAndRemovedOrKeptWhenTheServerFails()
    {
        using var server = new LoopbackServer { Status = 503 };
        using var _ = server.AsApiBase();
        await CrashReporter.Report("first", new InvalidOperationException("boom"));
        // With a 503, the report stays on disk as exactly one pending file.
        var kept = Assert.Single(Directory.GetFiles(PendingDir));
        var report = JsonNode.Parse(File.ReadAllText(kept))!;
        Assert.Equal("first", (string)report["reason"]!);
        Assert.Equal("boom", (string)report["payload"]!["message"]!);
        Assert.Equal(typeof(InvalidOperationException).FullName, (string)report["payload"]!["type"]!);

        server.Status = 200;
        await CrashReporter.Report("second", null);
        Assert.Empty(Directory.GetFiles(PendingDir));
        var reasons = server.Requests.Where(r => r.Path == "/v1/player/crash-reports")
            .Select(r => (string)JsonNode.Parse(r.Text)!["reason"]!).ToList();
        // "first" appears twice because the kept report is resent ahead of the new one.
        Assert.Equal(new[] { "first", "first", "second" }, reasons);
    }
}
