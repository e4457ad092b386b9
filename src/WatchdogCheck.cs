namespace Solmerex.Player;

/// <summary>The external watchdog's hang kills (crash-state/hang-kill-history) count over this window.</summary>
public static class WatchdogCheck
{
    public static readonly TimeSpan HangEscalationWindow = TimeSpan.FromHours(1);
}
