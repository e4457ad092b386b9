using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// The script WebView2 runs on every document before the page's own. In the top frame only it
/// hands the shim the bridge token, publishes the shell's boot values as window.__SOLMEREX_BOOT,
/// puts the cached device token back into localStorage when a profile wipe lost it, and then runs
/// the shim. Every value is embedded JSON-encoded, so no value can end the script early.
/// </summary>
internal static class BootScript
{
    internal const string TokenKey = "solmerex.player.token";

    internal static string Build(string apiBase, string coreVersion, string bridgeToken, string sentryDsn,
        string bridgeShim, string sentryRelease, string cachedDeviceToken, string prePair,
        string migrationJson, string shellVersion, bool whiteLabel)
    {
        static string J(string? s) => JsonSerializer.Serialize(s ?? "");
        string migration;
        try { migration = JsonNode.Parse(migrationJson)?.ToJsonString() ?? "null"; }
        catch { migration = "null"; }
        return $$"""
(function(){
  if (window.top !== window.self) return;
  window.__SOLMEREX_BRIDGE_TOKEN = {{J(bridgeToken)}};
  window.__SOLMEREX_BOOT = Object.freeze({
    platform: 'windows',
    apiBase: {{J(apiBase)}},
    coreVersion: {{J(coreVersion)}},
    shellVersion: {{J(shellVersion)}},
    sentryDsn: {{J(sentryDsn)}},
    sentryRelease: {{J(sentryRelease)}},
    prePair: {{J(prePair)}},
    whiteLabel: {{(whiteLabel ? "true" : "false")}},
    migration: {{migration}}
  });
  try {
    var cached = {{J(cachedDeviceToken)}};
    if (cached && !window.localStorage.getItem('{{TokenKey}}')) window.localStorage.setItem('{{TokenKey}}', cached);
  } catch (_) { }
{{bridgeShim}}
})();
""";
    }
}
