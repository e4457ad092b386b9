namespace Solmerex.Player;

/// <summary>
/// What the page's reloadPlayer does: a staged shell update is applied by a relaunch (start-up
/// runs its installer) unless an engineer holds maintenance; a newly promoted bundle folder needs
/// the virtual host remapped; otherwise a plain reload.
/// </summary>
internal static class ReloadPolicy
{
    internal enum Action { Reload, Remap, Relaunch }

    /// <summary>A shell update is staged and its installer has not been launched yet.</summary>
    internal static bool IsStagedNotApplied(ExeUpdater.Pending? pending) =>
        pending != null && string.IsNullOrEmpty(pending.AppliedAt);

    internal static Action Decide(bool stagedNotApplied, string? mappedDir, string? activeDir, bool maintenance)
    {
        if (stagedNotApplied && !maintenance) return Action.Relaunch;
        if (!string.IsNullOrEmpty(activeDir)
            && !string.Equals(mappedDir, activeDir, StringComparison.OrdinalIgnoreCase)) return Action.Remap;
        return Action.Reload;
    }
}
