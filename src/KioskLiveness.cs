using Solmerex.Player.Windows;

namespace Solmerex.Player;

/// <summary>
/// Tick-clock stamps of the kiosk's liveness: one written by the alive heartbeat,
/// one written while frames are being rendered.
/// </summary>
public static class KioskLiveness
{
    private const string FileName = "kiosk-alive";

    /// <summary>How stale the alive timestamp may get before the kiosk counts as stale.</summary>
    public const long StaleMs = 300_000L;

    private static string DefaultDir => PlayerPaths.CrashStateDir;

    public static void MarkAlive(string? dir = null)
    {
        try
        {
            string where = dir ?? DefaultDir;
            Directory.CreateDirectory(where);
            File.WriteAllText(Path.Combine(where, FileName), Environment.TickCount64.ToString());
        }
        catch
        {
            // Best-effort by design.
        }
    }

    /// <summary>Raw stamp so the watchdog can tell "never marked" apart from "stale".
    /// Null = mark file absent or unreadable.</summary>
    public static long? LastStamp(string? dir = null)
    {
        try
        {
            string path = Path.Combine(dir ?? DefaultDir, FileName);
            // The content is trimmed, and non-numeric content reads as null, the same as a missing
            // file.
            return File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(), out long t)
                ? t : (long?)null;
        }
        catch
        {
            return null;
        }
    }

    private const string RenderFileName = "kiosk-rendered";

    /// <summary>
    /// How stale the rendered timestamp may get before the kiosk counts as render-stale.
    /// </summary>
    public const long RenderStaleMs = 120_000L;

    /// <summary>
    /// Records that frames are still being composed. Empty before the first paint:
    /// a kiosk that never rendered has no frame to be stale.
    /// </summary>
    public static void MarkRendered(string? dir = null)
    {
        try
        {
            string where = dir ?? DefaultDir;
            Directory.CreateDirectory(where);
            File.WriteAllText(Path.Combine(where, RenderFileName), Environment.TickCount64.ToString());
        }
        catch
        {
            // Best-effort by design.
        }
    }

    /// <summary>
    /// Raw render timestamp, paired with <see cref="LastStamp"/>: null before the
    /// first frame or when unreadable.
    /// </summary>
    public static long? LastRenderStamp(string? dir = null)
    {
        try
        {
            string path = Path.Combine(dir ?? DefaultDir, RenderFileName);
            return File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(), out long t)
                ? t : (long?)null;
        }
        catch
        {
            return null;
        }
    }

    // ---- monotonic deltas that refuse to believe backwards time ------------------
    //
    // Environment.TickCount64 resets at boot, so an age is only meaningful against a
    // stamp written on the same boot. A negative delta therefore reads as stale,
    // never as fresh.

    /// <summary>Pure and side-effect-free so the time-travel cases are exercisable in tests.</summary>
    public static bool StaleByDelta(long now, long last, long window)
    {
        // For example, now 1,000,000 and last 600,000 give an age of 400,000, which is over
        // StaleMs (300,000) and so stale. A stamp above now gives a negative age and is also
        // stale.
        long ageMs = now - last;
        // Negative = the clock ran backwards or the stamp is from another boot.
        return ageMs < 0 || ageMs > window;
    }

    public static bool IsStale(string? dir = null)
    {
        long? stamp = LastStamp(dir);
        // A missing stamp is not stale, so a kiosk that never marked itself is not reported. A
        // stamp from an earlier boot that is below the current uptime reads as an ordinary age.
        return stamp is not null && StaleByDelta(Environment.TickCount64, stamp.Value, StaleMs);
    }

    /// <summary>
    /// A null mark is "not stale": before the first frame there is nothing to be stale.
    /// </summary>
    public static bool IsRenderStale(string? dir = null)
    {
        long? stamp = LastRenderStamp(dir);
        // The render window is 120 s, tighter than the 300 s alive window.
        return stamp is not null && StaleByDelta(Environment.TickCount64, stamp.Value, RenderStaleMs);
    }
}
