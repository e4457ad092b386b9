/*
 * Keeps a small newline-delimited JSON journal of network, power, display, clock, app and boot
 * events on disk, and uploads it once it has gone quiet. OutageJournal does each read-modify-write
 * of the file while trying to hold a named mutex, and leaves line format, bounds and selection to
 * OutageJournalPolicy. OutageJournalSources subscribes to OS notifications once. It then, on a
 * background task, records the boot and tries one stale-journal upload. A successful upload calls
 * Ack with the report's cursor, removing the lines it covered; a failed one leaves them for a
 * later flush.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Solmerex.Player;

public static class OutageJournal
{
    /// <summary>
    /// The journal sits in the crash-state directory, one JSON object per line, with lines joined
    /// by a single newline.
    /// </summary>
    private static readonly string FilePath = Path.Combine(PlayerPaths.CrashStateDir, "outage-journal.ndjson");
    /// <summary>
    /// The mutex is named, so any process opening the same name contends for the same lock; it is
    /// created unowned.
    /// </summary>
    private static readonly Mutex Guard = new(false, "SolmerexOutageJournal");

    /// <summary>
    /// Kind and tick of the last network line actually written, used by Net to throttle repeats; a
    /// tick of 0 means nothing has been recorded in this process yet.
    /// </summary>
    private static string? _lastNetKind;
    private static long _lastNetAtTick;

    // Runs the block under the journal mutex; if the mutex cannot be taken in time, runs it anyway.
    private static T WithLock<T>(Func<T> block)
    {
        bool acquired;
        try
        {
            // Waits at most two seconds, so a stuck holder can delay a write but cannot block it
            // forever.
            acquired = Guard.WaitOne(TimeSpan.FromSeconds(2));
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still granted to this thread, so it has to be released
            // afterwards like a normal acquire.
            acquired = true;
        }
        catch
        {
            acquired = false;
        }

        try
        {
            return block();
        }
        finally
        {
            // Release only when acquired, because releasing a mutex this thread does not own
            // throws.
            if (acquired)
            {
                try
                {
                    Guard.ReleaseMutex();
                }
                catch
                {
                }
            }
        }
    }

    private static List<string> ReadLines()
    {
        try
        {
            // Blank lines are dropped, so a doubled or trailing newline never becomes an empty
            // entry.
            return File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList()
                : new List<string>();
        }
        catch
        {
            // An unreadable journal is not an empty one: rethrown so the callers' own catch skips
            // the rewrite that would replace every pending line.
            throw;
        }
    }

    private static void WriteLines(IReadOnlyList<string> lines)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Failures here are swallowed, and the caller is not told whether the rewrite
            // happened.
            AtomicFile.WriteAllText(FilePath, string.Join("\n", lines));
        }
        catch
        {
        }
    }

    public static void Append(string tag, string msg, JsonObject? data = null, long? atMs = null, string lvl = "info")
    {
        try
        {
            // Callers may backdate a line, as Boot does; otherwise the current wall clock is used.
            var at = atMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Encoding happens before taking the lock, so the critical section is only read,
            // append, bound and write.
            var line = OutageJournalPolicy.EncodeLine(at, Environment.TickCount64, lvl, tag, msg, data);
            WithLock(() =>
            {
                // Every append rewrites the whole file, and Bound drops the oldest lines once the
                // file passes 300 lines or the size limit.
                WriteLines(OutageJournalPolicy.Bound(ReadLines().Append(line).ToList()));
                return 0;
            });
        }
        catch
        {
        }
    }

    public static void Net(string kind, JsonObject snapshot)
    {
        var now = Environment.TickCount64;
        // With no earlier record the elapsed time is null, which ShouldRecordNet treats as always
        // recordable.
        long? elapsed = _lastNetAtTick <= 0 ? (long?)null : now - _lastNetAtTick;
        // Example: online at tick 10,000 and then online again at 40,000 gives 30,000 elapsed,
        // below the 60,000 ms gap, so the repeat is skipped; offline at 40,000 would be recorded
        // at once.
        if (!OutageJournalPolicy.ShouldRecordNet(_lastNetKind, kind, elapsed))
        {
            return;
        }

        // State is updated only when a line is written, so skipped repeats do not restart the gap.
        _lastNetKind = kind;
        _lastNetAtTick = now;
        Append("net", kind, snapshot, null, kind == "offline" ? "warn" : "info");
    }

    public static void Power(string msg, JsonObject? data = null) => Append("power", msg, data, null, "warn");

    public static void Display(string msg, JsonObject? data = null) => Append("display", msg, data, null, "info");

    public static void Clock(string msg, JsonObject? data = null) => Append("clock", msg, data, null, "warn");

    public static void App(string reason, long? atMs = null) => Append("app", reason, null, atMs, "warn");

    // Records the OS boot at its wall-clock time and returns that time in unix ms.
    public static long Boot(string? bootReason, int rebootCount)
    {
        var tick = Environment.TickCount64;
        var data = new JsonObject
        {
            ["bootReason"] = bootReason,
            ["rebootCount"] = rebootCount,
            ["elapsedAtBootMs"] = 0,
        };
        // The tick count is ms since the OS started, so wall clock minus tick dates the boot; e.g.
        // now 1,700,000,000,000 with tick 3,600,000 places the boot one hour earlier.
        var bootAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - tick;
        // The line is backdated to the boot time, which lets StaleReport leave it out when judging
        // lines from before this boot.
        Append("boot", "os boot", data, bootAtMs, "info");
        return bootAtMs;
    }

    public static string ReadSince(long sinceMs)
    {
        try
        {
            // Only the read happens under the lock; parsing runs after the mutex is released.
            var lines = WithLock<List<string>>(ReadLines);
            var result = new JsonArray();
            // Lines without a readable time count as newest and are always returned; lines that
            // then fail to parse are skipped.
            foreach (var line in OutageJournalPolicy.SelectSince(lines, sinceMs))
            {
                try
                {
                    var node = JsonNode.Parse(line);
                    if (node != null)
                    {
                        result.Add(node);
                    }
                }
                catch
                {
                }
            }

            return result.ToJsonString();
        }
        catch
        {
            // Any failure yields an empty JSON array rather than an error.
            return "[]";
        }
    }

    public static void Ack(long upToMs)
    {
        try
        {
            WithLock(() =>
            {
                // Lines timed at or before the cursor are removed; lines without a readable time
                // are kept.
                WriteLines(OutageJournalPolicy.TrimAcked(ReadLines(), upToMs));
                return 0;
            });
        }
        catch
        {
        }
    }

    // The report body and the cursor up to which its upload may be acknowledged.
    public static (JsonObject, long)? StaleReport(
        int osUptimeSec,
        int? appUptimeSec,
        int rebootCount,
        string playerVersion,
        long? judgeBeforeMs = null)
    {
        try
        {
            var lines = WithLock<List<string>>(ReadLines);
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // With judgeBeforeMs set, only lines strictly older than it decide staleness, so this
            // boot's own line, timed exactly at the cutoff, cannot make the journal look fresh;
            // the report still carries every line.
            var judged = judgeBeforeMs.HasValue
                ? OutageJournalPolicy.SelectBefore(lines, judgeBeforeMs.Value)
                : lines;
            // An empty journal, or one whose newest judged line is under ten minutes old, produces
            // no report.
            if (lines.Count == 0 || !OutageJournalPolicy.StaleForUpload(judged, nowMs))
            {
                return null;
            }

            var body = OutageJournalPolicy.BootReportBody(
                lines, nowMs, Environment.TickCount64, osUptimeSec, appUptimeSec, rebootCount, playerVersion);
            // The cursor is the current time, or a later line time if a line is stamped in the
            // future, so a later Ack removes at least every timed line the report contained.
            var upTo = nowMs;
            foreach (var line in lines)
            {
                var t = OutageJournalPolicy.TimeOf(line);
                if (t.HasValue && t.Value > upTo)
                {
                    upTo = t.Value;
                }
            }

            return (body, upTo);
        }
        catch
        {
            return null;
        }
    }
}

public static class OutageJournalSources
{
    /// <summary>
    /// One client is shared by all uploads, and each request gives up after 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Makes Start a one-time setup, so the handlers are not subscribed twice.
    /// </summary>
    private static bool _started;

    /// <summary>
    /// Raised with the same kind string passed to the journal, whether or not that line was
    /// throttled.
    /// </summary>
    public static event Action<string>? NetworkChanged;

    public static void Start(Func<int> rebootCount, Func<string> playerVersion)
    {
        if (_started)
        {
            return;
        }

        _started = true;

        try
        {
            // Both kinds of change go through OnNetwork; an address change carries no availability
            // flag, so the current state is read instead.
            NetworkChange.NetworkAvailabilityChanged += (_, e) => OnNetwork(e.IsAvailable);
            NetworkChange.NetworkAddressChanged += (_, _) => OnNetwork(NetworkInterface.GetIsNetworkAvailable());
        }
        catch
        {
        }

        try
        {
            // Suspend and Resume get their own messages, and every other power mode is logged as a
            // status change with the mode name in data.
            SystemEvents.PowerModeChanged += (_, e) => OutageJournal.Power(
                e.Mode == PowerModes.Suspend ? "suspend" : e.Mode == PowerModes.Resume ? "resume" : "power status",
                new JsonObject { ["mode"] = e.Mode.ToString() });
            SystemEvents.SessionSwitch += (_, e) => OutageJournal.Power(
                "session",
                new JsonObject { ["session"] = e.Reason.ToString() });
            SystemEvents.TimeChanged += (_, _) => OutageJournal.Clock(
                "step",
                new JsonObject { ["source"] = "SystemEvents.TimeChanged" });
            SystemEvents.DisplaySettingsChanged += (_, _) => OutageJournal.Display(
                "settings",
                new JsonObject { ["source"] = "DisplaySettingsChanged" });
        }
        catch
        {
        }

        // Boot recording and the upload run off the caller's thread, since the event-log query and
        // the HTTP post can take seconds.
        Task.Run(() =>
        {
            long bootAtMs = 0;
            try
            {
                // A failing reboot counter falls back to 0 rather than losing the boot line.
                bootAtMs = OutageJournal.Boot(ReadBootReason(), SafeCall(rebootCount, 0));
            }
            catch
            {
            }

            try
            {
                // The boot time becomes the staleness cutoff; if Boot failed and left 0, null is
                // passed and every line is judged.
                FlushStaleAsync(rebootCount, playerVersion, bootAtMs <= 0 ? (long?)null : bootAtMs)
                    .GetAwaiter().GetResult();
            }
            catch
            {
            }
        });
    }

    private static T SafeCall<T>(Func<T> f, T fallback)
    {
        try
        {
            return f();
        }
        catch
        {
            return fallback;
        }
    }

    private static void OnNetwork(bool available)
    {
        try
        {
            var validated = NetworkFacts.TryValidated();
            // Only a validation result of false marks the network unvalidated; any other result,
            // with availability, counts as online.
            var kind = available
                ? (validated == false ? "online-unvalidated" : "online")
                : "offline";
            OutageJournal.Net(kind, NetworkFacts.Snapshot(validated));
            NetworkChanged?.Invoke(kind);
        }
        catch
        {
        }
    }

    public static string? ReadBootReason()
    {
        try
        {
            // Looks back 30 days, newest first, and reads at most 20 matching System-log events.
            var since = DateTime.UtcNow.AddDays(-30).ToString("o");
            var query = new EventLogQuery(
                "System",
                PathType.LogName,
                "*[System[(EventID=41 or EventID=42 or EventID=1074 or EventID=6006 or EventID=6008) and TimeCreated[@SystemTime>='" + since + "']]]")
            {
                ReverseDirection = true,
            };
            using var reader = new EventLogReader(query);
            var events = new List<BootReasonPolicy.SystemEvent>();
            for (var i = 0; i < 20; i++)
            {
                using var record = reader.ReadEvent();
                if (record == null)
                {
                    break;
                }

                string? text = null;
                try
                {
                    // Formatting a message can throw for some records; the event is still kept,
                    // with null text.
                    text = record.FormatDescription();
                }
                catch
                {
                }

                events.Add(new BootReasonPolicy.SystemEvent(record.Id, record.ProviderName ?? "", text, record.TimeCreated));
            }

            // Classify returns the label of the newest event whose ID it recognises, or null.
            return BootReasonPolicy.Classify(events);
        }
        catch
        {
            // Any query failure gives a null reason, which Boot stores as it is.
            return null;
        }
    }

    public static async Task FlushStaleAsync(Func<int> rebootCount, Func<string> playerVersion, long? judgeBeforeMs = null)
    {
        try
        {
            // Without a cached token and an API base there is nowhere to send, so the journal is
            // left untouched.
            var token = CrashReporter.ReadCachedTokenForJournal();
            var apiBase = CrashReporter.ReadApiBaseForJournal();
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(apiBase))
            {
                return;
            }

            // Uptimes come from the OS tick count and the process start time; a null result means
            // there is nothing stale to send.
            var report = OutageJournal.StaleReport(
                IdentityFacts.OsUptimeSec(Environment.TickCount64),
                IdentityFacts.AppUptimeSec(DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime()),
                SafeCall(rebootCount, 0),
                SafeCall(playerVersion, ""),
                judgeBeforeMs);
            if (!report.HasValue)
            {
                return;
            }

            var (body, upTo) = report.Value;
            using var req = new HttpRequestMessage(HttpMethod.Post, apiBase.TrimEnd('/') + "/v1/player/outage-journal")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("x-solmerex-request-id", CrashReporter.NextRequestId());
            using var response = await Http.SendAsync(req).ConfigureAwait(false);
            // Only a success status acknowledges; on failure or an exception the lines stay for
            // the next flush, and unchanged content hashes to the same clientId.
            if (response.IsSuccessStatusCode)
            {
                OutageJournal.Ack(upTo);
            }
        }
        catch
        {
        }
    }
}
