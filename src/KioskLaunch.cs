using System.Diagnostics;

namespace Solmerex.Player;

/// <summary>
/// How the kiosk exe is relaunched.
/// </summary>
internal static class KioskLaunch
{
    /// <summary>
    /// ShellExecute the full exe path, maximized.
    /// </summary>
    internal static ProcessStartInfo BuildShellLaunch(string exePath) => new(exePath)
    {
        UseShellExecute = true,
        WindowStyle = ProcessWindowStyle.Maximized,
    };
}
