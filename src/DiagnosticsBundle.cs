/*
 * Builds a JSON diagnostics report for the running player from injected inputs and from files
 * under the state root and the install directory. Build creates a root object and fills it one
 * section at a time. Each section helper gets the shared omitted array and adds a dotted name to
 * it when its source is missing or fails; that array is attached only if it is non-empty. Config
 * and state files pass through Redact and paths pass through RedactPath. The finished tree then
 * goes through Cap, which trims optional arrays until the UTF-8 size fits MaxBytes, or else
 * returns a small error object.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// Read-only device diagnostics bundle.
///
/// Collection is passive and never throws. The serialized report is capped at 512 KiB by
/// dropping entries from optional arrays and adding a `truncated` key. The thread section
/// reports OS scheduling state, wait reason and CPU time for every thread of the process;
/// only the calling thread's managed stack is recorded.
///
/// Every I/O source that is not read here is injected as plain collected data.
public static class DiagnosticsBundle
{
    /// <summary>
    /// 524,288 bytes, measured on the UTF-8 encoding of the serialized JSON, not on its character
    /// count.
    /// </summary>
    public const int MaxBytes = 512 * 1024;
    /// <summary>
    /// Only the first entries of the event log are kept, in the order the caller supplies them.
    /// </summary>
    public const int MaxEventLines = 200;
    /// <summary>
    /// The journal keeps its last lines instead, counted after blank lines are removed.
    /// </summary>
    public const int MaxJournalLines = 120;
    /// <summary>
    /// At most this many pending crash files are parsed into rows.
    /// </summary>
    public const int MaxCrashRows = 25;
    /// <summary>
    /// DirSizeBytes stops after this many files and reports its total as partial.
    /// </summary>
    private const int MaxWalkFiles = 20_000;

    // Case-insensitive exact key names plus suffix rules, compared after removing
    // underscores and dashes.
    private static readonly string[] SecretKeysExact =
    {
        "token", "secret", "secrethex", "password", "passwd", "pass", "key",
        "apikey", "api_key", "dsn", "auth", "authorization", "bearer",
        "credential", "credentials", "signature", "sig", "mac", "cookie",
        "sessionid", "privatekey", "pin",
    };
    /// <summary>
    /// Any key whose normalized form ends with one of these is secret, so "sortKey" becomes
    /// "sortkey", ends in "key" and is redacted.
    /// </summary>
    private static readonly string[] SecretKeySuffixes =
    {
        "token", "secret", "password", "apikey", "key", "dsn",
        "signature", "credential", "hmac",
    };

    /// Serialize the bundle. Never throws: a source that fails or is missing marks itself
    /// omitted and becomes JSON null.
    public static string Build(DiagnosticsInputs inputs, DiagnosticsPaths paths,
        DateTimeOffset now)
    {
        // Shared by every section helper, so the order of its entries follows the order of the
        // calls below.
        var omitted = new JsonArray();
        // appVersion falls back to "0.1.0" when the assembly version is null or reading it throws.
        // osVersion and machine become JSON null through Safe.
        var root = new JsonObject
        {
            ["platform"] = "windows",
            ["at"] = now.UtcDateTime.ToString("o"),
            ["appVersion"] = Safe(() =>
                typeof(DiagnosticsBundle).Assembly.GetName().Version?.ToString()) ?? "0.1.0",
            ["osVersion"] = Safe(() => Environment.OSVersion.VersionString),
            ["machine"] = Safe(() => Environment.MachineName),
        };
        // A null event log and an empty one are both recorded as omitted.
        if (inputs.EventLog != null && inputs.EventLog.Count > 0)
        {
            var events = new JsonArray();
            foreach (var e in inputs.EventLog.Take(MaxEventLines))
            {
                // Source is cut to 120 characters and the message to 1200, counted in UTF-16
                // units.
                events.Add(new JsonObject
                {
                    ["at"] = e.At, ["level"] = e.Level, ["id"] = e.Id,
                    ["source"] = Truncate(e.Source, 120),
                    ["msg"] = Truncate(e.Message, 1200),
                });
            }
            root["eventLog"] = events;
        }
        else
        {
            omitted.Add("eventLog");
        }
        // The key names set here are the paths that Cap looks up later, so renaming a section key
        // also breaks trimming.
        root["threads"] = Threads(omitted);
        root["meminfo"] = MemInfo(inputs, omitted);
        root["webview2"] = WebView2(inputs, paths, omitted);
        root["storage"] = Storage(paths, omitted);
        root["exitReasons"] = ExitReasons(inputs, paths, now, omitted);
        root["journal"] = Journal(paths, omitted);
        root["prefs"] = Prefs(inputs, paths, now, omitted);
        // Null when no maintenance window is active or reading it fails; this is never recorded in
        // omitted.
        root["maintenanceUntil"] = MaintenanceIso(paths, now);
        if (omitted.Count > 0) root["omitted"] = omitted;
        // The result may be an error object instead of the full report when trimming cannot bring
        // it under MaxBytes.
        return Cap(root);
    }

    /// Collect from the live process. Never throws.
    public static string Collect(DiagnosticsInputs inputs)
    {
        // An exception from Build or RealPaths becomes a minimal object with the message cut to
        // 400 characters.
        try { return Build(inputs, RealPaths(), DateTimeOffset.UtcNow); }
        catch (Exception e)
        {
            return new JsonObject
            {
                ["platform"] = "windows",
                ["at"] = DateTimeOffset.UtcNow.UtcDateTime.ToString("o"),
                ["error"] = "diagnostics-failed",
                ["message"] = Truncate(e.Message, 400),
            }.ToJsonString();
        }
    }

    internal static DiagnosticsPaths RealPaths()
    {
        // The base directory serves as the install directory and as the root of the config file,
        // which is read from assets\config.json beneath it.
        var inst = AppContext.BaseDirectory;
        return new DiagnosticsPaths
        {
            StateRoot = PlayerPaths.StateRoot,
            BaseDir = inst,
            ConfigPath = Path.Combine(inst, "assets", "config.json"),
        };
    }

    /// Process thread view. A thread's OS scheduling state, wait reason, CPU time and
    /// priority are readable for every process thread; another thread's managed call
    /// stack is not without a debugger. Only the calling thread's stack is recorded.
    private static JsonObject Threads(JsonArray omitted)
    {
        // The current stack is capped at 8000 characters and becomes null if reading it throws.
        var root = new JsonObject
        {
            ["note"] = "Windows cannot read another managed thread's stack without a " +
                "debugger attached. The calling thread's stack is exact; every other " +
                "thread is reported as OS state, wait reason and CPU time, which is what " +
                "can be measured without one.",
            ["current"] = Truncate(Safe(() => Environment.StackTrace), 8000),
        };
        try
        {
            // The Process object is disposed by using; the thread collection is a snapshot taken
            // at this call.
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            var threads = proc.Threads;
            // count is the collection size and can exceed the list length, because a thread that
            // throws while being read is skipped.
            root["count"] = threads.Count;
            var list = new JsonArray();
            foreach (System.Diagnostics.ProcessThread t in threads)
            {
                try
                {
                    var item = new JsonObject
                    {
                        ["id"] = t.Id,
                        ["state"] = t.ThreadState.ToString(),
                    };
                    // waitReason is filled only in the Wait state and is an explicit null
                    // otherwise. A thread that exits between reads throws, and that case also
                    // yields null.
                    try { item["waitReason"] = t.ThreadState == System.Diagnostics.ThreadState.Wait ? t.WaitReason.ToString() : null; }
                    catch { item["waitReason"] = null; }
                    // Unlike waitReason, userMs and priority are left out entirely when reading
                    // them throws.
                    try { item["userMs"] = (long)t.UserProcessorTime.TotalMilliseconds; } catch { }
                    try { item["priority"] = t.CurrentPriority; } catch { }
                    // Deliberately NO per-thread managed stack: see the doc comment.
                    list.Add(item);
                }
                catch { }
            }
            root["threads"] = list;
        }
        catch { omitted.Add("threads.threads"); }
        return root;
    }

    private static JsonObject MemInfo(DiagnosticsInputs inputs, JsonArray omitted)
    {
        var root = new JsonObject();
        try
        {
            // One omitted entry covers both values. If the working set is read and the private
            // size then throws, the working set stays in the report.
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            root["processWorkingSetBytes"] = proc.WorkingSet64;
            root["processPrivateBytes"] = proc.PrivateMemorySize64;
        }
        catch { omitted.Add("meminfo.process"); }
        try
        {
            // GetTotalMemory(false) reads the heap counter — it never forces a collection.
            root["gcHeapBytes"] = GC.GetTotalMemory(false);
            // GC failures are skipped silently with no omitted entry, and the available-memory key
            // is written only when it is positive.
            var gcInfo = GC.GetGCMemoryInfo();
            if (gcInfo.TotalAvailableMemoryBytes > 0)
                root["gcTotalAvailableBytes"] = gcInfo.TotalAvailableMemoryBytes;
        }
        catch { }
        // Machine memory figures come only from the inputs; a null value adds an omitted entry.
        if (inputs.MachineTotalMemoryBytes is { } total) root["machineTotalBytes"] = total;
        else omitted.Add("meminfo.machineTotalBytes");
        if (inputs.MachineAvailableMemoryBytes is { } available) root["machineAvailableBytes"] = available;
        else omitted.Add("meminfo.machineAvailableBytes");
        return root;
    }

    private static JsonObject WebView2(DiagnosticsInputs inputs, DiagnosticsPaths paths, JsonArray omitted)
    {
        var root = new JsonObject();
        // A null version and an empty one are both recorded as omitted.
        if (!string.IsNullOrEmpty(inputs.WebView2Version)) root["version"] = inputs.WebView2Version;
        else omitted.Add("webview2.version");
        // With a null StateRoot this is just the relative path "webview-data".
        var userData = Path.Combine(paths.StateRoot ?? "", "webview-data");
        // A null size means missing or unreadable and adds an omitted entry; the partial flag
        // appears only when the walk hit MaxWalkFiles.
        var (size, complete) = DirSizeBytes(userData);
        if (size is { } bytes)
        {
            root["userDataFolderBytes"] = bytes;
            if (!complete) root["userDataFolderBytesPartial"] = true;
            root["userDataFolderPath"] = RedactPath(userData);
        }
        else omitted.Add("webview2.userDataFolder");
        return root;
    }

    private static JsonObject Storage(DiagnosticsPaths paths, JsonArray omitted)
    {
        var root = new JsonObject();
        try
        {
            // The drive comes from BaseDir, falling back to StateRoot when BaseDir is empty.
            // "C:\Apps\x" gives "C:\", while a relative or null path gives no root and adds an
            // omitted entry.
            var driveRoot = Path.GetPathRoot(string.IsNullOrEmpty(paths.BaseDir) ? paths.StateRoot : paths.BaseDir);
            if (!string.IsNullOrEmpty(driveRoot))
            {
                var drive = new System.IO.DriveInfo(driveRoot);
                root["drive"] = RedactPath(driveRoot);
                root["totalBytes"] = drive.TotalSize;
                // AvailableFreeSpace is the space available to the current user, which respects
                // disk quotas, rather than the raw free space.
                root["freeBytes"] = drive.AvailableFreeSpace;
            }
            else omitted.Add("storage.drive");
        }
        catch { omitted.Add("storage.drive"); }
        // Directory sizes through the same bounded walk; a partial flag marks an estimate.
        var (stateBytes, stateComplete) = DirSizeBytes(paths.StateRoot);
        // Unlike the WebView2 section, a missing state root here just leaves the key out, with no
        // omitted entry.
        if (stateBytes is { } sb)
        {
            root["stateRootBytes"] = sb;
            if (!stateComplete) root["stateRootBytesPartial"] = true;
        }
        // bundles sits inside the state root, so its bytes are also counted in stateRootBytes.
        var (bundlesBytes, bundlesComplete) = DirSizeBytes(Path.Combine(paths.StateRoot ?? "", "bundles"));
        if (bundlesBytes is { } bb)
        {
            root["bundlesBytes"] = bb;
            if (!bundlesComplete) root["bundlesBytesPartial"] = true;
        }
        return root;
    }

    private static JsonObject ExitReasons(DiagnosticsInputs inputs, DiagnosticsPaths paths,
        DateTimeOffset now, JsonArray omitted)
    {
        // bootReason is always present as a key and is null when not supplied, with an omitted
        // entry added as well.
        var root = new JsonObject { ["bootReason"] = inputs.BootReason };
        if (inputs.BootReason == null) omitted.Add("exitReasons.bootReason");
        var crashState = Path.Combine(paths.StateRoot ?? "", "crash-state");
        // Each history is counted against the window defined by another type; a missing file
        // counts 0.
        root["relaunches"] = HistoryCount(Path.Combine(crashState, "relaunch-history"), now, RelaunchGate.Window);
        root["reboots"] = HistoryCount(Path.Combine(crashState, "reboot-history"), now, RebootEscalation.Window);
        root["hangKills"] = HistoryCount(Path.Combine(crashState, "hang-kill-history"), now, WatchdogCheck.HangEscalationWindow);
        var rows = new JsonArray();
        try
        {
            var pendingDir = Path.Combine(crashState, "pending");
            if (Directory.Exists(pendingDir))
            {
                // Paths are sorted in descending string order, so the rows parsed are the ones
                // with the highest file names.
                var files = Directory.EnumerateFiles(pendingDir, "*.json").OrderByDescending(f => f).ToList();
                // This counts every .json file in the directory, not only the rows parsed below.
                root["pendingCrashReports"] = Directory.EnumerateFiles(pendingDir, "*.json").Count();
                foreach (var file in files.Take(MaxCrashRows))
                {
                    try
                    {
                        // A file that is not valid JSON, or whose fields are not strings, makes
                        // GetValue throw, and that whole row is skipped.
                        var doc = JsonNode.Parse(File.ReadAllText(file));
                        rows.Add(new JsonObject
                        {
                            ["reason"] = Truncate(doc?["reason"]?.GetValue<string>(), 200),
                            ["at"] = Truncate(doc?["payload"]?["capturedAt"]?.GetValue<string>(), 40),
                            ["playerVersion"] = Truncate(doc?["playerVersion"]?.GetValue<string>(), 40),
                        });
                    }
                    catch { }
                }
            }
            else root["pendingCrashReports"] = 0;
        }
        catch { omitted.Add("exitReasons.crashRows"); }
        // crashRows is always set, even when listing fails, and keeps any rows parsed before the
        // failure.
        root["crashRows"] = rows;
        return root;
    }

    private static JsonObject Journal(DiagnosticsPaths paths, JsonArray omitted)
    {
        var root = new JsonObject();
        try
        {
            var file = Path.Combine(paths.StateRoot ?? "", "crash-state", "outage-journal.ndjson");
            if (!File.Exists(file))
            {
                // A missing journal is reported as zeros and an empty list, not as omitted.
                root["lines"] = 0; root["bytes"] = 0; root["recent"] = new JsonArray();
                return root;
            }
            // Blank lines are excluded from the line count, while bytes is the raw file length
            // including them.
            var all = File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            root["lines"] = all.Count;
            root["bytes"] = new System.IO.FileInfo(file).Length;
            var recent = new JsonArray();
            // With 500 lines the first 380 are skipped; with 50 lines none are. Lines that do not
            // parse are dropped, so recent can hold fewer entries.
            foreach (var line in all.Skip(Math.Max(0, all.Count - MaxJournalLines)))
            {
                try
                {
                    var node = JsonNode.Parse(line);
                    if (node != null) recent.Add(node);
                }
                catch { }
            }
            root["recent"] = recent;
        }
        catch { omitted.Add("journal"); }
        return root;
    }

    /// Local configuration and state files, secret-scrubbed.
    private static JsonObject Prefs(DiagnosticsInputs inputs, DiagnosticsPaths paths,
        DateTimeOffset now, JsonArray omitted)
    {
        // Used only after ??, so the name is recorded only when the file read returned null.
        JsonNode? MissingValue(string name)
        {
            omitted.Add(name);
            return null;
        }
        var stateRoot = paths.StateRoot ?? "";
        var installDir = paths.BaseDir ?? "";
        return new JsonObject
        {
            ["config"] = ReadRedactedJson(paths.ConfigPath) ?? MissingValue("prefs.config"),
            ["bundleState"] = ReadRedactedJson(Path.Combine(stateRoot, "bundles", "state.json"))
                ?? MissingValue("prefs.bundleState"),
            ["pendingShellUpdate"] = ReadRedactedJson(Path.Combine(stateRoot, "update-state", "pending-update.json")),
            ["devToolsFlagFile"] = File.Exists(Path.Combine(stateRoot, "devtools-enabled"))
                || File.Exists(Path.Combine(installDir, "devtools-enabled")),
            ["stateRoot"] = RedactPath(paths.StateRoot),
            ["installDir"] = RedactPath(paths.BaseDir),
            // Only whether the LAN endpoint is running, its port and its last error.
            ["lanEndpoint"] = new JsonObject
            {
                ["running"] = inputs.LanRunning,
                ["port"] = inputs.LanPort,
                ["lastError"] = Truncate(inputs.LanLastError, 600),
            },
        };
    }

    private static string? MaintenanceIso(DiagnosticsPaths paths, DateTimeOffset now)
    {
        try
        {
            var file = Path.Combine(paths.StateRoot ?? "", "crash-state", "maintenance-until");
            // A null result from ActiveUntil serializes as JSON null, and any exception is also
            // turned into null.
            return MaintenanceMode.ActiveUntil(now, file)?.UtcDateTime.ToString("o");
        }
        catch { return null; }
    }

    /// True when the key's name says "secret-bearing value".
    internal static bool IsSecretKey(string key)
    {
        // " API-Key " normalizes to "apikey", which matches an exact entry.
        var norm = key.Trim().ToLowerInvariant().Replace("_", "").Replace("-", "");
        foreach (var exact in SecretKeysExact)
            if (norm == exact.Replace("_", "")) return true;
        foreach (var suffix in SecretKeySuffixes)
            if (norm.EndsWith(suffix, StringComparison.Ordinal)) return true;
        return false;
    }

    /// Recursively replace the values of secret-named keys. JSON-node deep clone, so the
    /// source model is never touched — only the report is scrubbed.
    internal static JsonNode? Redact(JsonNode? node, int depth = 0)
    {
        // Nodes deeper than 12 levels are replaced by null, so very deep structures lose their
        // lower levels in the report.
        if (node == null || depth > 12) return null;
        switch (node)
        {
            case JsonObject obj:
            {
                var copy = new JsonObject();
                foreach (var kv in obj)
                    copy[kv.Key] = IsSecretKey(kv.Key) ? (kv.Value != null ? JsonValue.Create("[redacted]") : null)
                        : Redact(kv.Value, depth + 1);
                return copy;
            }
            case JsonArray arr:
            {
                var copy = new JsonArray();
                foreach (var item in arr) copy.Add(Redact(item, depth + 1));
                return copy;
            }
            default:
                // A leaf value is copied by serializing and parsing it again, giving a new node
                // that is not attached to the source's parent; a System.Text.Json node can only
                // have one parent.
                try { return JsonNode.Parse(node.ToJsonString()); }
                catch { return null; }
        }
    }

    /// Strip a Windows user name out of any path the report carries.
    internal static string? RedactPath(string? path)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(path)) return path;
        var s = path.Replace('/', '\\');
        var marker = "\\Users\\";
        var idx = s.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // Without a Users segment the original string is returned with its own slashes, not the
        // normalized copy.
        if (idx < 0) return path;
        var after = idx + marker.Length;
        var next = s.IndexOf('\\', after);
        // "C:/Users/name/AppData" becomes "C:\Users\[user]\AppData". Only the first Users segment
        // is changed.
        if (next >= 0) return s[..after] + "[user]" + s[next..];
        // This handles a path that ends at the user folder, such as "C:\Users\name".
        return s[..after] + "[user]";
    }

    private static JsonNode? ReadRedactedJson(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            // Files longer than 262,144 characters are treated as missing.
            if (text.Length > 256 * 1024) return null;
            return Redact(JsonNode.Parse(text));
        }
        catch { return null; }
    }

    /// Count timestamps (epoch millis, one per line) inside the window. Missing or
    /// corrupt history is 0.
    private static int HistoryCount(string file, DateTimeOffset now, TimeSpan window)
    {
        try
        {
            if (!File.Exists(file)) return 0;
            int count = 0;
            foreach (var line in File.ReadAllLines(file))
            {
                // Non-numeric lines are skipped without failing the count.
                if (long.TryParse(line.Trim(), out long ms))
                {
                    var at = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                    // With a one-hour window and now at 12:00, a timestamp at 11:30 counts and one
                    // at 10:30 does not.
                    if (now - at <= window && at <= now + window) count++;
                }
            }
            return count;
        }
        catch { return 0; }
    }

    /// Recursive size under a directory, bounded: (null,_) = unreadable, (n,false) = a
    /// PARTIAL estimate at the walk cap, (n,true) = complete.
    internal static (long?, bool) DirSizeBytes(string? dir)
    {
        // A null or empty directory is reported as unreadable.
        if (string.IsNullOrEmpty(dir)) return (null, false);
        try
        {
            if (!Directory.Exists(dir)) return (null, false);
            long total = 0;
            int walked = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", System.IO.SearchOption.AllDirectories))
            {
                // The 20,001st file ends the walk, so the total covers the first 20,000 files.
                if (++walked > MaxWalkFiles) return (total, false);
                // A file that vanishes or cannot be read is skipped, and the result can still be
                // marked complete.
                try { total += new System.IO.FileInfo(f).Length; } catch { }
            }
            return (total, true);
        }
        catch { return (null, false); }
    }

    /// Cap the serialized report at MaxBytes by dropping entries from the optional arrays
    /// in a fixed order, adding a `truncated` key.
    private static string Cap(JsonObject root)
    {
        string Ser() => root.ToJsonString();
        // Most reports fit and return here without being changed.
        if (Encoding.UTF8.GetByteCount(Ser()) <= MaxBytes) return Ser();
        // The getters read root again at each call, so they see the tree as it is at that moment.
        JsonArray? JournalRecent() => (root["journal"] as JsonObject)?["recent"] as JsonArray;
        // The arrays are trimmed in this order: journal recent first, then the event log, threads
        // and crash rows.
        var optional = new[]
        {
            ("journal.recent", (Func<JsonArray?>)JournalRecent),
            ("eventLog", () => root["eventLog"] as JsonArray),
            ("threads.threads", () => (root["threads"] as JsonObject)?["threads"] as JsonArray),
            ("exitReasons.crashRows", () => (root["exitReasons"] as JsonObject)?["crashRows"] as JsonArray),
        };
        var truncated = new JsonObject();
        foreach (var (path, getter) in optional)
        {
            var arr = getter();
            // Absent or empty arrays are skipped.
            if (arr == null || arr.Count == 0) continue;
            int dropped = 0;
            while (arr.Count > 0 && Encoding.UTF8.GetByteCount(Ser()) > MaxBytes)
            {
                // A quarter is removed per round, and at least one entry: 120 entries lose 30,
                // then 22, then 17. Each round serializes the whole tree again.
                int chunk = Math.Max(1, arr.Count / 4);
                // Entries are removed from the front. For the journal those are the oldest of the
                // kept lines; for the event log, the first ones supplied.
                for (int i = 0; i < chunk && arr.Count > 0; i++) { arr.RemoveAt(0); dropped++; }
            }
            // truncated maps each array path to how many entries were dropped from it.
            if (dropped > 0) truncated[path] = dropped;
            // Trimming stops at the first array after which the report fits.
            if (Encoding.UTF8.GetByteCount(Ser()) <= MaxBytes) break;
        }
        if (truncated.Count > 0)
        {
            // Adding this key adds bytes after the last check, which is why the size is measured
            // again below.
            root["truncated"] = truncated;
        }
        // If large sections that are not arrays still exceed the cap, an error object carrying the
        // final size is returned instead.
        if (Encoding.UTF8.GetByteCount(Ser()) <= MaxBytes) return Ser();
        return new JsonObject
        {
            ["platform"] = "windows",
            ["at"] = root["at"]?.ToJsonString().Trim('"'),
            ["error"] = "diagnostics-too-large",
            ["bytes"] = Encoding.UTF8.GetByteCount(Ser()),
        }.ToJsonString();
    }

    /// <summary>
    /// The cut counts UTF-16 code units, and null passes through.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s == null ? null : (s.Length <= max ? s : s[..max]);

    private static string? Safe(Func<string?> f)
    {
        // Any exception from the delegate becomes null.
        try { return f(); } catch { return null; }
    }
}
