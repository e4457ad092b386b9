using System;
using System.Runtime.InteropServices;

namespace Solmerex.Player;

/// <summary>
/// Native input-idle signal. It reads the time of the last user input from the Win32 input
/// queue.
/// </summary>
/// <remarks>
/// `GetLastInputInfo` answers "how long ago did the operator touch anything", whatever the input
/// device was. It is read directly through `DllImport`.
/// </remarks>
internal static class NativeInput
{
    /// <summary>
    /// Time elapsed since the last input event (mouse, keyboard or touch). Returns `null` if the
    /// Win32 call fails or faults.
    /// </summary>
    public static TimeSpan? LastInputAge()
    {
        try
        {
            // cbSize has to be set to the struct size before the call, or the call fails.
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return null;
            // Both values are 32-bit tick counts, so the unsigned subtraction stays correct across
            // the 32-bit wraparound.
            var ms = (uint)Environment.TickCount64 - info.dwTime;
            return TimeSpan.FromMilliseconds(ms);
        }
        catch { return null; }
    }

    /// <summary>
    /// Sequential layout keeps the field order of the Win32 struct, with cbSize first and dwTime
    /// second.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
}
