using System;
using System.IO;

namespace Solmerex.Player;

/// <summary>
/// The remote "please pause the watchdog for up to N minutes" directive. It is kept as a local
/// file that the watchdog polls through <see cref="IsActive"/>.
/// </summary>
/// <remarks>
/// The file holds the expiry and the issue time as epoch milliseconds, separated by a space. Only
/// the expiry says how long maintenance mode lasts. The issue time bounds it to at most
/// <see cref="Cap"/> after the directive was issued. A missing or unreadable file, or an
/// unparseable expiry, reads as "no directive".
/// </remarks>
public static partial class MaintenanceMode
{
    public const int MaxMinutes = 240;

    /// <summary>
    /// Safety cap. The effective expiry is never more than this long after the issue time written
    /// in the file. This guards against a manual edit of the file or a bad value from the caller.
    /// </summary>
    public static readonly TimeSpan Cap = TimeSpan.FromMinutes(MaxMinutes);

    /// <summary>
    /// 1s rate limit on <see cref="IsActive"/>'s file read. Only the resolved expiry is cached.
    /// </summary>
    private const long CacheMs = 1000;

    /// <summary>
    /// Epoch milliseconds of the last millisecond of year 9999, the largest instant DateTimeOffset
    /// can hold. Larger values are rejected instead of thrown.
    /// </summary>
    private const double MaxEpochMs = 253402300799999d;

    private static string DefaultFile => Path.Combine(PlayerPaths.CrashStateDir, "maintenance-until");

    public static bool TryArm(double epochMs, DateTimeOffset now)
        => TryArm(epochMs, now, DefaultFile);

    public static DateTimeOffset? ActiveUntil(DateTimeOffset now)
        => ActiveUntil(now, DefaultFile);

    internal static DateTimeOffset? ActiveUntil(DateTimeOffset now, string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            var parts = File.ReadAllText(file).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !long.TryParse(parts[0].Trim(), out var expiryMs)) return null;
            var expiry = FromEpochMs(expiryMs);
            if (expiry is null) return null;
            // A missing or invalid issued token falls back to `now - Cap`, which caps the
            // effective expiry at `now`.
            DateTimeOffset issued;
            if (parts.Length <= 1 || !long.TryParse(parts[1].Trim(), out var issuedMs)
                || FromEpochMs(issuedMs) is not { } issuedAt)
                issued = now - Cap;
            else
                issued = issuedAt;
            // Worked example: issued at 10:00 with an expiry of 16:00 gives 14:00, because the cap
            // is four hours after issue. An expiry of 12:00 stays 12:00.
            var effective = expiry.Value > issued + Cap ? issued + Cap : expiry.Value;
            // An effective expiry at or before now means no directive, so callers see only null or
            // a future instant.
            return effective > now ? effective : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool IsActive(DateTimeOffset now)
    {
        var tick = Environment.TickCount64;
        // Re-read when nothing is cached yet (`_cacheTick == long.MinValue`), when the cache is
        // older than `CacheMs`, or when the tick went backwards.
        if (_cacheTick is long.MinValue || tick - _cacheTick > CacheMs || tick < _cacheTick)
        {
            _cacheUntil = ActiveUntil(now);
            _cacheTick = tick;
        }
        // A null cache, or an expiry already reached, reads as inactive.
        return _cacheUntil is { } until && until > now;
    }

    private static long _cacheTick = long.MinValue;
    private static DateTimeOffset? _cacheUntil;

    internal static void Invalidate() => _cacheTick = long.MinValue;

    private static bool Clear(string file)
    {
        try
        {
            // A directory at the file path cannot be deleted as a file, so this reports failure
            // without touching it.
            if (Directory.Exists(file)) return false;
            if (File.Exists(file)) File.Delete(file);
            Invalidate();
            // This succeeds only if the file is really gone afterwards. The cache is dropped
            // either way, so the next IsActive rereads.
            return !File.Exists(file);
        }
        catch
        {
            Invalidate();
            return false;
        }
    }

    /// <summary>
    /// `double` comparisons against `double.NaN` are always `false`, so NaN is rejected
    /// explicitly. Values above the largest representable `DateTimeOffset` are rejected before
    /// conversion.
    /// </summary>
    private static DateTimeOffset? FromEpochMs(double ms)
    {
        // Zero and negative values are rejected, so the epoch instant itself is never a valid
        // time.
        if (double.IsNaN(ms) || ms <= 0) return null;
        if (ms > MaxEpochMs) return null;
        try { return DateTimeOffset.FromUnixTimeMilliseconds((long)ms); }
        catch { return null; }
    }
}
