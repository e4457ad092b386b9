namespace Solmerex.Player;

/// <summary>
/// Bounds the window's recoveries from WebView2 failures: a few retries with a growing wait, then
/// escalation to a relaunch. A successful navigation starts the count again; while maintenance is
/// active an engineer is at work, so it never escalates.
/// </summary>
internal sealed class RecoveryPolicy
{
    internal const int MaxRetries = 3;
    internal const int BaseBackoffMs = 1_000;
    internal const int MaxBackoffMs = 30_000;

    private int _recoveries;

    /// <summary>Counts one recovery; true once the retries are used up.</summary>
    internal bool RecordRecovery(bool maintenance)
    {
        int count = Interlocked.Increment(ref _recoveries);
        return !maintenance && count >= MaxRetries;
    }

    /// <summary>1 s doubling with each recorded recovery up to 30 s, with ±20 % jitter so a fleet
    /// that failed together does not retry together.</summary>
    internal int NextBackoffMs(Random? jitter)
    {
        int doublings = Math.Clamp(Volatile.Read(ref _recoveries) - 1, 0, 16);
        double backoff = Math.Min((double)BaseBackoffMs * (1 << doublings), MaxBackoffMs);
        return (int)(backoff * (0.8 + 0.4 * (jitter ?? Random.Shared).NextDouble()));
    }

    internal void Reset() => Interlocked.Exchange(ref _recoveries, 0);
}
