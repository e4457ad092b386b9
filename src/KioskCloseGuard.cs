namespace Solmerex.Player;

/// <summary>
/// Swallows window-close messages aimed at the kiosk unless a close has been
/// explicitly allowed or a maintenance window is active.
/// </summary>
internal static class KioskCloseGuard
{
    /// <summary>Set once a close is allowed. Volatile: written and read from
    /// different threads.</summary>
    static volatile bool _closeAllowed;

    internal static bool CloseAllowed => _closeAllowed;

    /// <summary>
    /// The flag is one-way: nothing resets it, so every later close passes.
    /// </summary>
    internal static void AllowClose() => _closeAllowed = true;

    // Stable Win32 values.
    internal const int WM_CLOSE = 0x0010;
    internal const int WM_SYSCOMMAND = 0x0112;
    internal const int SC_CLOSE = 0xF060;
    /// <summary>
    /// For example, wParam 0xF063 &amp; 0xFFF0 = 0xF060, so SC_CLOSE variants that set the low bits
    /// are still caught.
    /// </summary>
    private const int SC_MASK = 0xFFF0; // low 4 bits are the system's own codes

    internal static bool IsCloseMessage(int msg, nint wParam) =>
        msg == WM_CLOSE
        || (msg == WM_SYSCOMMAND && (wParam & SC_MASK) == SC_CLOSE);

    /// <summary>Close messages are swallowed unless a close is allowed or maintenance is active.</summary>
    internal static bool ShouldSwallow(int msg, nint wParam, bool closeAllowed,
        bool maintenance = false) =>
        !(closeAllowed || maintenance) && IsCloseMessage(msg, wParam);
}
