using System.Text;
using System.Text.Json.Nodes;

namespace Solmerex.Player.Tests;

public class DiagnosticsBundleTests
{
    private static DiagnosticsPaths TempPaths(out string root)
    {
        // Each call gets its own directory, so tests never see each other's journal or crash
        // files.
        root = Path.Combine(TestSetup.StateRoot, "diag-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "crash-state", "pending"));
        var config = Path.Combine(root, "config.json");
        // Secret-looking keys sit at the top level and nested, so redaction must walk the whole
        // tree; apiBase must survive.
        File.WriteAllText(config, "{\"apiBase\":\"http://127.0.0.1:1\",\"nested\":{\"refreshToken\":\"abc\",\"apiKey\":\"k\"},\"sentryDsn\":\"d\"}");
        return new DiagnosticsPaths { StateRoot = root, BaseDir = root, ConfigPath = config };
    }

    [Fact]
    public void BuildReportsEachSectionAndRedactsSecrets()
    {
        var paths = TempPaths(out var root);
        // A pending crash report on disk must appear as a row in exitReasons.crashRows.
        File.WriteAllText(Path.Combine(root, "crash-state", "pending", "20260101T000000000-a.json"),
            "{\"reason\":\"webview2-browser-exit\",\"playerVersion\":\"1.0.0\",\"payload\":{\"capturedAt\":\"2026-01-01T00:00:00Z\"}}");
        var inputs = new DiagnosticsInputs
        {
            EventLog = new[] { new DiagnosticsInputs.EventEntry("2026-01-01T00:00:00Z", "Error", 41, "Kernel-Power", "rebooted") },
            MachineTotalMemoryBytes = 8L << 30,
            LanRunning = true,
            LanPort = 8787,
        };
        var bundle = JsonNode.Parse(DiagnosticsBundle.Build(inputs, paths, DateTimeOffset.UtcNow))!;
        foreach (var section in new[] { "threads", "meminfo", "webview2", "storage", "exitReasons", "journal", "prefs" })
            Assert.NotNull(bundle[section]);
        Assert.Equal(41, (int)bundle["eventLog"]![0]!["id"]!);
        Assert.Equal("webview2-browser-exit", (string)bundle["exitReasons"]!["crashRows"]![0]!["reason"]!);
        var config = bundle["prefs"]!["config"]!;
        Assert.Equal("[redacted]", (string)config["nested"]!["refreshToken"]!);
        Assert.Equal("[redacted]", (string)config["nested"]!["apiKey"]!);
        Assert.Equal("[redacted]", (string)config["sentryDsn"]!);
        Assert.Equal("http://127.0.0.1:1", (string)config["apiBase"]!);
        // No available-memory figure is given, so the bundle must list it as omitted rather than
        // fill it in.
        Assert.Contains("meminfo.machineAvailableBytes", bundle["omitted"]!.AsArray().Select(n => (string)n!));
        Assert.Equal(8787, (int)bundle["prefs"]!["lanEndpoint"]!["port"]!);
    }

    [Fact]
    public void BuildStaysUnderTheCapByDroppingOldJournalLines()
    {
        var paths = TempPaths(out var root);
        // Each line carries about 10 KB, so MaxJournalLines of them exceed MaxBytes and force
        // truncation.
        var big = new string('x', 10_000);
        var lines = Enumerable.Range(0, DiagnosticsBundle.MaxJournalLines)
            .Select(i => new JsonObject { ["t"] = i, ["msg"] = big }.ToJsonString());
        File.WriteAllLines(Path.Combine(root, "crash-state", "outage-journal.ndjson"), lines);
        var json = DiagnosticsBundle.Build(new DiagnosticsInputs(), paths, DateTimeOffset.UtcNow);
        Assert.True(Encoding.UTF8.GetByteCount(json) <= DiagnosticsBundle.MaxBytes);
        var bundle = JsonNode.Parse(json)!;
        Assert.True((int)bundle["truncated"]!["journal.recent"]! > 0);
        // The journal's line count is still reported in full after recent entries are dropped.
        Assert.Equal(DiagnosticsBundle.MaxJournalLines, (int)bundle["journal"]!["lines"]!);
    }
}
