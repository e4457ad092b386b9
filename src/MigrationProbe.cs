using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// Tells the page which durable state an earlier player left in the state root, so it can tell a
/// fresh install from an upgrade (and an upgrade that lost its WebView2 profile from one that kept it).
/// </summary>
internal static class MigrationProbe
{
    /// <summary>One JSON object; a null state root is PlayerPaths.StateRoot.</summary>
    internal static string BootGlobalJson(string? stateRoot)
    {
        var root = stateRoot ?? PlayerPaths.StateRoot;
        bool token = Exists(() => File.Exists(Path.Combine(root, "crash-state", "device-token")));
        bool slot = Exists(() => Directory.Exists(Path.Combine(root, "bundles", "slot-A"))
            || Directory.Exists(Path.Combine(root, "bundles", "slot-B")));
        // The profile folder itself is created at every start before this runs; its Local Storage
        // only exists once a page of an earlier run stored something.
        bool profile = Exists(() => Directory.Exists(Path.Combine(root, "webview-data", "EBWebView", "Default", "Local Storage")));
        return new JsonObject
        {
            ["cachedDeviceToken"] = token,
            ["bundleSlot"] = slot,
            ["webViewProfile"] = profile,
            ["freshInstall"] = !(token || slot || profile),
        }.ToJsonString();
    }

    private static bool Exists(Func<bool> probe)
    {
        try { return probe(); } catch { return false; }
    }
}
