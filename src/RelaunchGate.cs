namespace Solmerex.Player;

/// <summary>The external watchdog's relaunch history (crash-state/relaunch-history) counts over this window.</summary>
public static class RelaunchGate
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);
}
