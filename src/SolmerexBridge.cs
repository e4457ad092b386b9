using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Solmerex.Player;

/// <summary>
/// The shell's half of the page's native bridge (the page's half is MainWindow.BridgeShim). A
/// message names a method and its arguments and carries the per-process token that only the top
/// frame was handed; anything else is dropped unanswered. Each method hands on to the class that
/// owns the work; the reply goes back to the document that asked (its sid).
/// </summary>
internal sealed partial class SolmerexBridge
{
    /// <summary>The shim waits 15 s for diagnostics; this bound makes the honest timeout answer win.</summary>
    private static readonly TimeSpan DiagnosticsBound = TimeSpan.FromSeconds(12);

    /// <summary>How long a deliberate exit waits for its beacon to reach the server.</summary>
    private static readonly TimeSpan BeaconBound = TimeSpan.FromSeconds(3);

    private readonly WebView2 _webView;
    private readonly byte[] _token;
    private readonly WindowsBundleManager _bundles;
    private readonly NeighborDiscovery _neighbors;
    private volatile bool _detached;

    internal Brand BuildBrand { get; set; } = Brand.Current;

    /// <summary>The page's reloadPlayer; runs on the UI thread.</summary>
    internal Action? OnReloadPlayer { get; set; }

    /// <summary>Called when the page's device token changed, so the boot script carries the new one.</summary>
    internal Func<Task>? OnDeviceTokenCached { get; set; }

    internal SolmerexBridge(WebView2 webView, string token, WindowsBundleManager bundles, NeighborDiscovery neighbors)
    {
        _webView = webView;
        _token = Encoding.UTF8.GetBytes(token);
        _bundles = bundles;
        _neighbors = neighbors;
        OutageJournalSources.NetworkChanged += OnNetworkChanged;
    }

    /// <summary>The control is being replaced: no more replies, no more pushes.</summary>
    internal void Detach()
    {
        _detached = true;
        OutageJournalSources.NetworkChanged -= OnNetworkChanged;
    }

    internal async Task HandleMessageAsync(string json)
    {
        JsonNode? id;
        string? sid;
        string method;
        JsonArray args;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject msg) return;
            var presented = Encoding.UTF8.GetBytes(Text(msg["token"]));
            if (!CryptographicOperations.FixedTimeEquals(presented, _token)) return;
            id = msg["id"]?.DeepClone();
            sid = Text(msg["sid"]);
            method = Text(msg["method"]);
            args = msg["args"] as JsonArray ?? new JsonArray();
        }
        catch
        {
            return;
        }
        JsonNode? result;
        try { result = await InvokeAsync(method, args); }
        catch { result = null; }
        Reply(id, sid, result);
    }

    private async Task<JsonNode?> InvokeAsync(string method, JsonArray args)
    {
        switch (method)
        {
            case "getPendingUpdates": return JsonSerializer.SerializeToNode(_bundles.GetPendingUpdates());
            case "getNeighbors": return _neighbors.Snapshot();
            case "collectDiagnostics": return await CollectDiagnosticsAsync();
            case "setMaintenanceUntil": return MaintenanceMode.TryArm(Number(args, 0), DateTimeOffset.UtcNow);
            case "lanEndpointStart":
                return LanEndpoint.Shared.Start((int)Number(args, 0), Text(Arg(args, 1)), OnLanTrigger, App.Relaunch);
            case "lanEndpointStop": return LanEndpoint.Shared.Stop();
            case "markBootHealthy": _bundles.MarkBootHealthy(); return true;
            case "noteRendered": KioskLiveness.MarkRendered(); return true;
            case "getOutageJournal": return OutageJournal.ReadSince((long)Number(args, 0));
            case "ackOutageJournal": OutageJournal.Ack((long)Number(args, 0)); return true;
            case "cacheToken": return await CacheTokenAsync(Text(Arg(args, 0)));
            case "installExe": return await ExeUpdater.StageFromUrl(Text(Arg(args, 0)), Text(Arg(args, 1)), Text(Arg(args, 2)));
            case "installBundle":
                return await Task.Run(() => _bundles.InstallBundle(Text(Arg(args, 0)), Text(Arg(args, 1)), Text(Arg(args, 2))));
            case "reloadPlayer": OnReloadPlayer?.Invoke(); return true;
            case "exitPlayer": return await ExitPlayerAsync();
            default: return await InvokeDeviceAsync(method, args);
        }
    }

    private static async Task<JsonNode?> CollectDiagnosticsAsync()
    {
        var work = Task.Run(() =>
        {
            var (total, available) = MachineFacts.Memory();
            return DiagnosticsBundle.Collect(new DiagnosticsInputs
            {
                EventLog = MachineFacts.RecentSystemEvents(DiagnosticsBundle.MaxEventLines),
                MachineTotalMemoryBytes = total,
                MachineAvailableMemoryBytes = available,
                WebView2Version = WebView2Version(),
                BootReason = OutageJournalSources.ReadBootReason(),
                LanRunning = LanEndpoint.Shared.IsRunning,
                LanPort = LanEndpoint.Shared.Port,
                LanLastError = LanEndpoint.Shared.LastError,
            });
        });
        if (await Task.WhenAny(work, Task.Delay(DiagnosticsBound)) != work)
            return "{\"error\":\"diagnostics-timeout\"}";
        return await work;
    }

    private async Task<JsonNode?> CacheTokenAsync(string token)
    {
        var previous = CrashReporter.ReadCachedToken() ?? "";
        CrashReporter.CacheDeviceToken(token);
        if (!string.Equals(previous, token, StringComparison.Ordinal) && OnDeviceTokenCached != null)
            await OnDeviceTokenCached();
        return true;
    }

    private static async Task<JsonNode?> ExitPlayerAsync()
    {
        await BeaconAsync("operator-exit");
        KioskCloseGuard.AllowClose();
        Application.Current?.Shutdown();
        return true;
    }

    /// <summary>Tells the server the screen goes dark on purpose, bounded so a dead network never
    /// holds the exit, and journals it.</summary>
    private static async Task BeaconAsync(string reason)
    {
        try { await Task.WhenAny(CrashReporter.Report(reason, null), Task.Delay(BeaconBound)); } catch { }
        try { OutageJournal.App(reason); } catch { }
    }

    private void OnLanTrigger(string body) =>
        RunScript($"window.__solmerexLanTrigger && window.__solmerexLanTrigger({JsonSerializer.Serialize(body)})");

    private void OnNetworkChanged(string kind) =>
        RunScript($"window.__solmerexNetworkChanged && window.__solmerexNetworkChanged({JsonSerializer.Serialize(kind)})");

    private void RunScript(string script)
    {
        if (_detached) return;
        _webView.Dispatcher.InvokeAsync(async () =>
        {
            try { if (!_detached && _webView.CoreWebView2 != null) await _webView.CoreWebView2.ExecuteScriptAsync(script); }
            catch { }
        });
    }

    private void Reply(JsonNode? id, string? sid, JsonNode? result)
    {
        if (_detached) return;
        var text = new JsonObject { ["id"] = id, ["sid"] = sid, ["result"] = result }.ToJsonString();
        _webView.Dispatcher.InvokeAsync(() =>
        {
            try { if (!_detached) _webView.CoreWebView2?.PostWebMessageAsString(text); }
            catch { }
        });
    }

    private static string? WebView2Version()
    {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { return null; }
    }

    private static JsonNode? Arg(JsonArray args, int index) => index < args.Count ? args[index] : null;

    private static string Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";

    private static double Number(JsonArray args, int index) =>
        Arg(args, index) is JsonValue v && v.TryGetValue(out double d) ? d : 0;

    /// <summary>JavaScript truthiness for the shim's flags, some of which it passes unconverted (1/0).</summary>
    private static bool Flag(JsonArray args, int index) =>
        Arg(args, index) is JsonValue v && (v.TryGetValue(out bool b) ? b : v.TryGetValue(out double d) && d != 0);
}
