/*
 * Tests the outage journal through its NDJSON file in the crash-state folder: append, read since a
 * time, ack, network-change dedupe, the stale report and the flush to a LoopbackServer. The
 * constructor deletes the file so each test starts with an empty journal.
 */
using System.Text.Json.Nodes;

namespace Solmerex.Player.Tests;

public class OutageJournalTests
{
    private static readonly string JournalFile = Path.Combine(PlayerPaths.CrashStateDir, "outage-journal.ndjson");

    public OutageJournalTests()
    {
        if (File.Exists(JournalFile)) File.Delete(JournalFile);
    }

    /// <summary>
    /// ReadSince returns JSON array text; since 0 takes every entry.
    /// </summary>
    private static JsonArray Lines(long since = 0) => JsonNode.Parse(OutageJournal.ReadSince(since))!.AsArray();

    [Fact]
    public void AppendReadSinceAndAck()
    {
        OutageJournal.Append("power", "suspend", null, 1_000);
        OutageJournal.Append("power", "resume", new JsonObject { ["mode"] = "Resume" }, 2_000);
        Assert.Equal(new[] { "suspend", "resume" }, Lines().Select(l => (string)l!["msg"]!));
        // Reading since 1000 leaves out the entry stamped exactly 1000. Ack(1000) removes it too
        // and keeps the 2000 one.
        Assert.Equal("Resume", (string)Lines(1_000).Single()!["data"]!["mode"]!);
        OutageJournal.Ack(1_000);
        Assert.Equal("resume", (string)Lines().Single()!["msg"]!);
    }

    [Fact]
    public void NetRecordsAKindChangeButNotAQuickRepeat()
    {
        // A repeat of the same kind right after is not recorded. offline is logged at warn.
        OutageJournal.Net("offline", new JsonObject());
        OutageJournal.Net("online", new JsonObject());
        OutageJournal.Net("online", new JsonObject());
        Assert.Equal(new[] { "offline", "online" }, Lines().Select(l => (string)l!["msg"]!));
        Assert.Equal("warn", (string)Lines()[0]!["lvl"]!);
    }

    [Fact]
    public void StaleReportCoversTheWholeJournalOnlyOnceItIsOldEnough()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // An entry twice StaleUploadMs old yields a report, and a fresh entry at now stops it.
        // With judgeBeforeMs set to now the report returns, still carrying both entries, the third
        // argument as rebootCount, and upTo at or past now.
        OutageJournal.Append("net", "offline", null, now - 2 * OutageJournalPolicy.StaleUploadMs);
        Assert.NotNull(OutageJournal.StaleReport(10, 5, 3, "1.0.0"));
        OutageJournal.Append("boot", "os boot", null, now);
        Assert.Null(OutageJournal.StaleReport(10, 5, 3, "1.0.0"));
        var (body, upTo) = OutageJournal.StaleReport(10, 5, 3, "1.0.0", judgeBeforeMs: now)!.Value;
        Assert.Equal(2, body["entries"]!.AsArray().Count);
        Assert.Equal(3, (int)body["identity"]!["rebootCount"]!);
        Assert.True(upTo >= now);
    }

    [Fact]
    public async Task FlushStalePostsWithTheCachedTokenAndAcksOnlyAfterSuccess()
    {
        // The first flush gets 500 and the entry stays. The second gets 200 and empties the
        // journal, so the ack follows only a successful post.
        using var server = new LoopbackServer { Status = 500 };
        using var _ = server.AsApiBase();
        // The cached token is sent as "Bearer device-tok", and finally clears it for other tests.
        CrashReporter.CacheDeviceToken("device-tok");
        try
        {
            OutageJournal.Append("net", "offline", null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 2 * OutageJournalPolicy.StaleUploadMs);
            await OutageJournalSources.FlushStaleAsync(() => 2, () => "1.0.0");
            Assert.Single(Lines());
            server.Status = 200;
            await OutageJournalSources.FlushStaleAsync(() => 2, () => "1.0.0");
            Assert.Empty(Lines());
            Assert.Equal(2, server.Requests.Count);
            var sent = server.Requests.Last();
            Assert.Equal("/v1/player/outage-journal", sent.Path);
            Assert.Equal("Bearer device-tok", sent.Authorization);
            Assert.False(string.IsNullOrEmpty(sent.RequestId));
            Assert.Equal("offline", (string)JsonNode.Parse(sent.Text)!["entries"]![0]!["msg"]!);
        }
        finally { CrashReporter.CacheDeviceToken(null); }
    }
}
