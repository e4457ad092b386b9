using System.Runtime.CompilerServices;

namespace Solmerex.Player;

/// <summary>
/// Runs a one-time step once per target object (a CoreWebView2). Targets are held weakly, so a
/// rebuilt control's dead core is not kept alive by having been seen.
/// </summary>
internal sealed class OncePerTarget
{
    private readonly ConditionalWeakTable<object, object> _seen = new();

    /// <summary>True the first time for a given target, false afterwards.</summary>
    internal bool ShouldRun(object target) => _seen.TryAdd(target, target);
}
