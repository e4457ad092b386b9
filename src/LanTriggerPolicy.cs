using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// Pure policy for the local-network trigger: the port range, the shared-secret
/// request signature, route/body agreement, timestamp freshness and the nonce.
/// Everything here is side-effect free so the security gate is testable without
/// a socket.
/// <para>
/// HMAC-SHA256 over the raw request body: the secret never crosses the wire, so a
/// captured body cannot be forged; the nonce makes a captured body single-use for
/// the life of the process. It is NOT TLS — the body still travels in the clear.
/// </para>
/// </summary>
public static class LanTriggerPolicy
{
    /// <summary>
    /// The lowest port the kiosk will bind. Below this needs an elevated player.
    /// </summary>
    public const int MinPort = 1024;

    /// <summary>The TCP ceiling — anything above this is not a port.</summary>
    public const int MaxPort = 65535;

    /// <summary>Request header carrying hex(HMAC-SHA256(secret, body)).</summary>
    public const string SignatureHeader = "x-solmerex-signature";

    /// <summary>Optional request header carrying a caller nonce (replay guard).</summary>
    public const string NonceHeader = "x-solmerex-nonce";

    /// <summary>
    /// How far from now a body's <c>at</c> timestamp may be, either side.
    /// </summary>
    public const long MaxSkewMs = 5 * 60 * 1000L; // 5 minutes

    /// <summary>
    /// Largest body /trigger or /recover will read; anything larger is rejected
    /// before the signature is checked.
    /// </summary>
    public const int MaxBodyBytes = 16 * 1024;

    /// <summary>Window inside which a reused nonce is rejected outright.</summary>
    public const long NonceTtlMs = 10 * 60 * 1000L; // 10 minutes

    /// <summary>Nonce cache ceiling.</summary>
    public const int MaxNonces = 4096;

    /// <summary>True when the port is one the kiosk is willing to bind.</summary>
    public static bool IsAllowedPort(int port) => port >= MinPort && port <= MaxPort;

    /// <summary>
    /// The secret's bytes as the HMAC key. Even-length hex is taken as the bytes
    /// it names; anything else is UTF-8. Null when the secret is absent.
    /// </summary>
    public static byte[]? SecretBytes(string? secret)
    {
        string s = (secret ?? "").Trim();
        if (s.Length == 0) return null;
        // Even-length hex wins. "abcd" becomes the two bytes 0xAB 0xCD, while "abc" becomes three
        // UTF-8 bytes, so the sender must decode the secret the same way.
        if (s.Length % 2 == 0 && IsHex(s))
        {
            var raw = new byte[s.Length / 2];
            for (int i = 0; i < raw.Length; i++)
                raw[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return raw;
        }
        return System.Text.Encoding.UTF8.GetBytes(s);
    }

    private static bool IsHex(string s)
    {
        foreach (char ch in s)
            if (!Uri.IsHexDigit(ch)) return false;
        return true;
    }

    /// <summary>
    /// hex(HMAC-SHA256(secret, body)), lowercase.
    /// </summary>
    public static string Signature(byte[] secret, byte[] body)
    {
        using var hmac = new HMACSHA256(secret);
        // Lowercase hex; VerifySignature decodes the presented value, so either case is accepted
        // there.
        return Convert.ToHexString(hmac.ComputeHash(body)).ToLowerInvariant();
    }

    /// <summary>
    /// Constant-time check that <paramref name="presentedHex"/> is the signature
    /// of <paramref name="body"/> under <paramref name="secret"/>. The presented
    /// value is checked for shape first (64 hex chars) so the constant-time
    /// compare only runs over equal-length operands.
    /// </summary>
    public static bool VerifySignature(byte[] secret, byte[] body, string? presentedHex)
    {
        string p = (presentedHex ?? "").Trim();
        // 64 hex characters are 32 bytes, the HMAC-SHA256 output length.
        if (p.Length != 64 || !IsHex(p)) return false;

        byte[] presented;
        try { presented = Convert.FromHexString(p); }
        catch { return false; }

        using var hmac = new HMACSHA256(secret);
        byte[] expected = hmac.ComputeHash(body);
        // The time taken depends only on length, and both operands are 32 bytes here.
        return CryptographicOperations.FixedTimeEquals(expected, presented);
    }

    /// <summary>
    /// Does the body's own <c>kind</c> agree with the route it arrived on? An absent
    /// <c>kind</c> agrees.
    /// </summary>
    public static bool RouteAgrees(string route, JsonNode? body)
    {
        string? kind = null;
        // A kind that is not a string throws, reads as absent and so agrees with any route.
        try { kind = body?["kind"]?.GetValue<string>(); }
        catch { kind = null; }
        if (string.IsNullOrEmpty(kind)) return true;
        // The comparison is ordinal, so "Trigger" does not match "trigger".
        return string.Equals(kind, route, StringComparison.Ordinal);
    }

    /// <summary>
    /// False when the body carries an <c>at</c> UTC-ms timestamp further than
    /// <see cref="MaxSkewMs"/> from now. An absent, unreadable or non-finite
    /// <c>at</c> counts as fresh.
    /// </summary>
    public static bool IsFresh(JsonNode? body, long nowMs)
    {
        double at;
        try
        {
            var atNode = body?["at"];
            if (atNode is null) return true;
            // A string or other non-number "at" throws and counts as fresh.
            at = atNode.GetValue<double>();
        }
        catch { return true; }
        if (double.IsNaN(at) || double.IsInfinity(at)) return true;
        // For example, an "at" 300,000 ms behind or ahead of now is fresh, and 300,001 ms is
        // stale.
        return Math.Abs((double)nowMs - at) <= MaxSkewMs;
    }

    /// <summary>
    /// The nonce a body is known by: the body's own <c>nonce</c> field wins, since
    /// the signature covers it, else the header, which the signature does not cover.
    /// Null when the caller supplied neither.
    /// </summary>
    public static string? NonceOf(string? headerValue, JsonNode? body)
    {
        string h = (headerValue ?? "").Trim();
        try
        {
            // If the body carries a string nonce, the header is ignored. A non-string nonce falls
            // back to the header.
            string? n = body?["nonce"]?.GetValue<string>()?.Trim();
            if (!string.IsNullOrEmpty(n)) return n;
        }
        catch { }
        return h.Length > 0 ? h : null;
    }

    /// <summary>What happened to a request.</summary>
    public enum Verdict
    {
        /// <summary>Authenticated, fresh, unreplayed.</summary>
        Ok,
        /// <summary>The body's <c>kind</c> contradicts the route it arrived on.</summary>
        BadRoute,
        /// <summary>Signature absent or wrong.</summary>
        BadSignature,
        /// <summary><c>at</c> outside the skew window.</summary>
        Stale,
        /// <summary>A nonce already used inside the TTL.</summary>
        Replay,
        /// <summary>Body past <see cref="MaxBodyBytes"/>.</summary>
        TooLarge,
        /// <summary>Body is not valid JSON.</summary>
        Malformed,
    }
}

/// <summary>
/// Bounded memory of the nonces already accepted on this endpoint, so a captured
/// body cannot be played back. A dictionary under lock, since requests are handled
/// concurrently. Expired entries are swept on every accept, and the oldest entries
/// are dropped to stay under <see cref="LanTriggerPolicy.MaxNonces"/>.
/// </summary>
public sealed class NonceGuard
{
    private readonly Dictionary<string, long> _seen = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    /// <summary>Entries currently held.</summary>
    public int Count { get { lock (_lock) return _seen.Count; } }

    /// <summary>
    /// Records the nonce against <paramref name="nowMs"/> and returns true when it
    /// is new. A null or blank nonce is always accepted.
    /// </summary>
    public bool TryAccept(string? nonce, long nowMs)
    {
        // A blank nonce is not recorded, so requests without one are never refused as replays.
        if (string.IsNullOrWhiteSpace(nonce)) return true;

        lock (_lock)
        {
            Prune(nowMs);
            // An entry older than the TTL was already pruned above, so a hit here is a replay.
            if (_seen.TryGetValue(nonce, out long first) && nowMs - first < LanTriggerPolicy.NonceTtlMs)
                return false;
            _seen[nonce] = nowMs;
            return true;
        }
    }

    /// <summary>Drops everything — called when the endpoint restarts.</summary>
    public void Clear() { lock (_lock) _seen.Clear(); }

    /// <summary>Drops entries older than the TTL, then enough of the rest to stay under the ceiling.</summary>
    private void Prune(long nowMs)
    {
        if (_seen.Count == 0) return;

        List<string>? stale = null;
        foreach (var kv in _seen)
        {
            long age = nowMs - kv.Value;
            // A negative age means the wall clock moved back. Such entries are dropped rather than
            // kept as if they were fresh.
            if (age >= LanTriggerPolicy.NonceTtlMs || age < 0)
                (stale ??= new List<string>()).Add(kv.Key);
        }
        if (stale != null)
            foreach (string k in stale) _seen.Remove(k);

        // The ">=" leaves room for the entry about to be added, so the count never exceeds 4096.
        // Each eviction scans the whole map.
        while (_seen.Count >= LanTriggerPolicy.MaxNonces)
        {
            string? oldest = null;
            long oldestTs = long.MaxValue;
            foreach (var kv in _seen)
            {
                if (kv.Value < oldestTs) { oldestTs = kv.Value; oldest = kv.Key; }
            }
            if (oldest == null) return;
            _seen.Remove(oldest);
        }
    }
}
