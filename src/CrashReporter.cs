using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// Tells the server why the player went down or did something drastic. Each report is written to
/// crash-state/pending first, so one that cannot be sent now (no network, no pairing yet) goes up
/// with the next report; the file is removed only after the server took it. Also keeps the disk
/// mirror of the page's device token, which outlives a WebView2 profile wipe.
/// </summary>
public static class CrashReporter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>One send pass at a time, so two reports never post the same file twice.</summary>
    private static readonly SemaphoreSlim SendGate = new(1, 1);

    /// <summary>assets/config.json beside the exe, the file MainWindow.ReadConfig reads; a seam for tests.</summary>
    internal static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "assets", "config.json");

    private static string PendingDir => Path.Combine(PlayerPaths.CrashStateDir, "pending");

    private static string TokenFile => Path.Combine(PlayerPaths.CrashStateDir, "device-token");

    /// <summary>Records the report, then sends every pending one. Never throws; the task ends when
    /// the send pass is done.</summary>
    public static Task Report(string reason, Exception? ex)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            var report = new JsonObject
            {
                ["reason"] = reason,
                ["playerVersion"] = typeof(CrashReporter).Assembly.GetName().Version?.ToString() ?? "0.1.0",
                ["payload"] = new JsonObject
                {
                    ["capturedAt"] = now.UtcDateTime.ToString("o"),
                    ["message"] = ex?.Message,
                    ["type"] = ex?.GetType().FullName,
                    ["stack"] = ex?.StackTrace,
                },
            };
            Directory.CreateDirectory(PendingDir);
            // The name sorts by time, which is how the diagnostics bundle picks the newest rows.
            var name = $"{now.UtcDateTime:yyyyMMdd'T'HHmmssfff}-{Guid.NewGuid():N}.json";
            AtomicFile.WriteAllText(Path.Combine(PendingDir, name), report.ToJsonString());
            return SendPendingAsync();
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    private static async Task SendPendingAsync()
    {
        try
        {
            var apiBase = ReadApiBaseForJournal();
            if (string.IsNullOrEmpty(apiBase)) return;
            await SendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var token = ReadCachedToken();
                foreach (var file in Directory.EnumerateFiles(PendingDir, "*.json").OrderBy(f => f).ToList())
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, apiBase.TrimEnd('/') + "/v1/player/crash-reports")
                    {
                        Content = new StringContent(File.ReadAllText(file), Encoding.UTF8, "application/json"),
                    };
                    if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.TryAddWithoutValidation("x-solmerex-request-id", NextRequestId());
                    using var res = await Http.SendAsync(req).ConfigureAwait(false);
                    // A refusal or an unreachable server keeps the file, and the rest, for the next report.
                    if (!res.IsSuccessStatusCode) return;
                    File.Delete(file);
                }
            }
            finally { SendGate.Release(); }
        }
        catch
        {
        }
    }

    public static string? ReadCachedToken()
    {
        try
        {
            if (!File.Exists(TokenFile)) return null;
            var token = File.ReadAllText(TokenFile).Trim();
            return token.Length == 0 ? null : token;
        }
        catch { return null; }
    }

    /// <summary>Mirrors the page's device token to disk; null or empty (an unpair) removes it.</summary>
    public static void CacheDeviceToken(string? token)
    {
        try
        {
            if (string.IsNullOrEmpty(token))
            {
                if (File.Exists(TokenFile)) File.Delete(TokenFile);
                return;
            }
            Directory.CreateDirectory(PlayerPaths.CrashStateDir);
            AtomicFile.WriteAllText(TokenFile, token);
        }
        catch
        {
        }
    }

    public static string? ReadCachedTokenForJournal() => ReadCachedToken();

    /// <summary>apiBase from assets/config.json; null when the file or the key is missing.</summary>
    public static string? ReadApiBaseForJournal()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath));
            var apiBase = doc.RootElement.TryGetProperty("apiBase", out var v) ? v.GetString() : null;
            return string.IsNullOrWhiteSpace(apiBase) ? null : apiBase;
        }
        catch { return null; }
    }

    public static string NextRequestId() => Guid.NewGuid().ToString("N");
}
