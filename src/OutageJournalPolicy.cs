/*
 * Holds the pure rules behind the outage journal: how a line is encoded and its time read back,
 * which lines are kept, selected or trimmed, when the journal is stale enough to upload, and how
 * the upload body is built. TimeOf is the shared step, and every selector treats a line without a
 * readable time as newer than any cutoff. Small helpers alongside convert uptimes, choose a
 * display adapter name, and label the latest boot-related system event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

public static class OutageJournalPolicy
{
    /// <summary>
    /// Bound counts each line's characters plus one for its separator against MaxBytes.
    /// </summary>
    public const int MaxLines = 300;
    public const int MaxBytes = 96_000;
    /// <summary>
    /// Repeats of the same network kind are recorded at most once a minute.
    /// </summary>
    public const long SameKindMinGapMs = 60_000;
    /// <summary>
    /// The newest judged line must be ten minutes old before the journal is uploaded.
    /// </summary>
    public const long StaleUploadMs = 600_000;

    // A change of kind is always recorded; a repeat of the same kind only after the minimum gap.
    public static bool ShouldRecordNet(string? prevKind, string nextKind, long? elapsedSinceLastMs)
    {
        if (prevKind != nextKind)
        {
            return true;
        }

        if (elapsedSinceLastMs.HasValue)
        {
            return elapsedSinceLastMs.Value >= SameKindMinGapMs;
        }

        // Without a previous time, a repeat is recorded.
        return true;
    }

    public static string EncodeLine(long t, long m, string lvl, string tag, string msg, JsonObject? data)
    {
        // t is wall-clock unix ms and m the monotonic tick; tag is cut to 16 characters and msg to
        // 200.
        var line = new JsonObject
        {
            ["t"] = t,
            ["m"] = m,
            ["lvl"] = lvl,
            ["tag"] = tag.Length > 16 ? tag.Substring(0, 16) : tag,
            ["msg"] = msg.Length > 200 ? msg.Substring(0, 200) : msg,
        };
        if (data != null)
        {
            line["data"] = data;
        }

        line["src"] = "shell";
        return line.ToJsonString();
    }

    // Unix ms of a journal line, or null when the line cannot be parsed or has no time.
    public static long? TimeOf(string line)
    {
        try
        {
            var t = JsonNode.Parse(line)?["t"];
            // A t that is not a number makes GetValue throw, which ends in null like a parse
            // failure.
            return t != null ? t.GetValue<long>() : (long?)null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Untimed lines map to long.MaxValue and are always selected; the bound is exclusive, so a
    /// line timed exactly at sinceMs is left out.
    /// </summary>
    public static List<string> SelectSince(IEnumerable<string> lines, long sinceMs)
        => lines.Where(l => (TimeOf(l) ?? long.MaxValue) > sinceMs).ToList();

    /// <summary>
    /// Same test as SelectSince: lines strictly after the cursor survive, and untimed lines are
    /// never trimmed.
    /// </summary>
    public static List<string> TrimAcked(IEnumerable<string> lines, long upToMs)
        => lines.Where(l => (TimeOf(l) ?? long.MaxValue) > upToMs).ToList();

    // Keeps the newest lines within both the line and the byte limit.
    public static List<string> Bound(IReadOnlyList<string> lines)
    {
        // Example: 350 lines keep the newest 300; if those still exceed the size limit, the oldest
        // are dropped one at a time.
        var kept = lines.Count > MaxLines
            ? lines.Skip(lines.Count - MaxLines).ToList()
            : lines.ToList();
        var bytes = kept.Sum(l => l.Length + 1);
        // At least one line is always kept, even if that line alone is over the limit.
        while (bytes > MaxBytes && kept.Count > 1)
        {
            bytes -= kept[0].Length + 1;
            kept.RemoveAt(0);
        }

        return kept;
    }

    /// <summary>
    /// Strictly before the cutoff; untimed lines are excluded here, unlike in the other two
    /// selectors.
    /// </summary>
    public static List<string> SelectBefore(IEnumerable<string> lines, long beforeMs)
        => lines.Where(l => (TimeOf(l) ?? long.MaxValue) < beforeMs).ToList();

    public static bool StaleForUpload(IEnumerable<string> lines, long nowMs)
    {
        long? newest = null;
        foreach (var line in lines)
        {
            var t = TimeOf(line);
            if (t.HasValue && (!newest.HasValue || t.Value > newest.Value))
            {
                newest = t;
            }
        }

        // Example: newest at 1,000,000 and now 1,600,000 gives 600,000, exactly the limit, so the
        // journal is stale; with no timed line it is never stale.
        return newest.HasValue && nowMs - newest.Value >= StaleUploadMs;
    }

    public static string ClientIdFor(IEnumerable<string> lines)
    {
        // Hashes all lines joined by newlines, so the same journal content always gives the same
        // id; the first 32 hex digits, 16 bytes of the SHA-256, follow the prefix.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        var hex = new StringBuilder();
        foreach (var b in hash)
        {
            hex.Append(b.ToString("x2"));
        }

        return "wnoj." + hex.ToString().Substring(0, 32);
    }

    public static JsonObject BootReportBody(
        IReadOnlyList<string> lines,
        long nowMs,
        long tickMs,
        int osUptimeSec,
        int? appUptimeSec,
        int rebootCount,
        string playerVersion)
    {
        var entries = new JsonArray();
        long? oldest = null;
        foreach (var line in lines)
        {
            try
            {
                // Unparsable lines are left out of entries but still count toward clientId, which
                // hashes the raw lines.
                var node = JsonNode.Parse(line);
                if (node != null)
                {
                    entries.Add(node);
                }
            }
            catch
            {
            }

            var t = TimeOf(line);
            if (t.HasValue && (!oldest.HasValue || t.Value < oldest.Value))
            {
                oldest = t;
            }
        }

        var identity = new JsonObject
        {
            ["uptimeSec"] = osUptimeSec,
            ["uptimeKind"] = IdentityFacts.UptimeKind,
            ["appUptimeSec"] = appUptimeSec,
            ["rebootCount"] = rebootCount,
        };

        var body = new JsonObject
        {
            ["clientId"] = ClientIdFor(lines),
            ["trigger"] = "boot",
            ["lastOkAt"] = null,
        };
        // firstFailAt is the oldest timed line, with m set to 0; with no timed line it is null.
        body["firstFailAt"] = oldest.HasValue
            ? new JsonObject { ["t"] = oldest.Value, ["m"] = 0 }
            : null;
        // reconnectAt pairs the report time with the current tick.
        body["reconnectAt"] = new JsonObject { ["t"] = nowMs, ["m"] = tickMs };
        body["bootSessionId"] = "";
        body["playerVersion"] = playerVersion;
        body["platform"] = "windows";
        body["identity"] = identity;
        body["identityAtLastOk"] = null;
        body["connection"] = null;
        body["entries"] = entries;
        body["deviceNowMs"] = nowMs;
        return body;
    }
}

public static class IdentityFacts
{
    public const string UptimeKind = "os";

    /// <summary>
    /// Converts ms to whole seconds and clamps negatives to 0; e.g. 3,601,500 gives 3601.
    /// </summary>
    public static int OsUptimeSec(long tickCount64) => (int)Math.Max(0L, tickCount64 / 1000L);

    /// <summary>
    /// Truncates to whole seconds and clamps negative spans to 0.
    /// </summary>
    public static int AppUptimeSec(TimeSpan processElapsed) => (int)Math.Max(0d, processElapsed.TotalSeconds);
}

public static class GpuFacts
{
    private static readonly string[] Software =
    {
        "basic display",
        "basic render",
        "remote desktop",
        "remote display",
        "rdpdd",
        "rdpudd",
        "standard vga",
        "software adapter",
    };

    /// <summary>
    /// Case-insensitive substring match against the list; blank names never count as software.
    /// </summary>
    public static bool IsSoftware(string name)
        => !string.IsNullOrWhiteSpace(name)
           && Array.Exists(Software, s => name.ToLowerInvariant().Contains(s));

    // A real adapter wins; a software one is only the fallback.
    public static string? Pick(IEnumerable<string> candidates)
    {
        string? fallback = null;
        foreach (var candidate in candidates)
        {
            // Names are trimmed, and null or blank candidates are skipped entirely.
            var name = candidate?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // The first real adapter in input order is returned at once, so a later one never
            // replaces it.
            if (!IsSoftware(name))
            {
                return name;
            }

            fallback ??= name;
        }

        return fallback;
    }
}

public static class BootReasonPolicy
{
    /// <summary>
    /// Walks events newest first and returns at the first recognised ID, so an older event never
    /// overrides a newer one; unrecognised IDs are skipped.
    /// </summary>
    public static string? Classify(IEnumerable<SystemEvent> eventsNewestFirst)
    {
        foreach (var ev in eventsNewestFirst)
        {
            switch (ev.Id)
            {
                case 41:
                    return "kernel-power-41";
                case 42:
                    return "kernel-power-42-sleep";
                case 6008:
                    return "eventlog-6008";
                case 1074:
                    // Counts as a restart when the text contains "restart" in any case; missing
                    // text gives shutdown.
                    return (ev.Text ?? "").IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "user32-1074-restart"
                        : "user32-1074-shutdown";
                case 6006:
                    return "clean";
            }
        }

        return null;
    }

    /// <summary>
    /// One System-log event as read by ReadBootReason; At is nullable because an event record's
    /// creation time may be absent.
    /// </summary>
    public readonly record struct SystemEvent(int Id, string Provider, string? Text, DateTime? At);
}
