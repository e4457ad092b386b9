using Solmerex.Player.Windows;

namespace Solmerex.Player;

/// <summary>
/// The devtools-access flag's shared reader: the flag file is looked for in the
/// durable state root, with a fallback to the app's base directory.
/// </summary>
internal static class FieldDiagnostics
{
    internal const string FlagFileName = "devtools-enabled";

    /// <summary>Any of: at the durable root, or in the app's base directory. Values
    /// inside the file do not matter.</summary>
    internal static bool DevToolsRequested =>
        Exists(PlayerPaths.StateRoot) || Exists(AppContext.BaseDirectory);

    private static bool Exists(string dir)
    {
        // An invalid path or access error reads as absent, so the flag can switch devtools on but
        // can never throw.
        try { return File.Exists(Path.Combine(dir, FlagFileName)); }
        catch { return false; }
    }
}
