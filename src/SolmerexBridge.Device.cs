using System.Text.Json.Nodes;

namespace Solmerex.Player;

internal sealed partial class SolmerexBridge
{
    /// <summary>The device and hardware methods; a method no part knows replies null.</summary>
    private Task<JsonNode?> InvokeDeviceAsync(string method, JsonArray args) => Task.FromResult<JsonNode?>(null);
}
