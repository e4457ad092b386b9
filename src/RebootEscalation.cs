namespace Solmerex.Player;

/// <summary>The external watchdog's reboot history (crash-state/reboot-history) counts over this window.</summary>
public static class RebootEscalation
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(24);
}
