namespace Solmerex.Player.Windows;

/// <summary>
/// Where the player keeps the state that must outlive an update or a reinstall. The environment
/// variable SOLMEREX_STATE_ROOT moves it, so tests and tries never touch the machine's own folder.
/// </summary>
public static class PlayerPaths
{
    public const string StateRootVariable = "SOLMEREX_STATE_ROOT";

    /// <summary>%ProgramData%\Solmerex\Player unless SOLMEREX_STATE_ROOT names another folder.</summary>
    public static string StateRoot
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable(StateRootVariable);
            return string.IsNullOrWhiteSpace(overridden)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solmerex", "Player")
                : overridden;
        }
    }

    /// <summary>Crash reports, liveness stamps, the journal, the cached token and the maintenance file.</summary>
    public static string CrashStateDir => Path.Combine(StateRoot, "crash-state");

    /// <summary>The staged shell installer, its pending marker and the relaunch guard's files.</summary>
    public static string UpdateStateDir => Path.Combine(StateRoot, "update-state");
}
