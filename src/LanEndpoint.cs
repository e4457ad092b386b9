using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// The kiosk's optional local-network endpoint for two commands: trigger a fetch
/// and recover.
/// <para>
/// <c>/trigger</c> accepts trigger bodies only and <c>/recover</c> accepts recover
/// bodies only; a body whose <c>kind</c> contradicts its route is refused.
/// </para>
/// <para>
/// Refusals: stopped → 503; unknown route → 404; not POST → 405; body too large
/// → 413; bad signature → 401; malformed JSON, route mismatch or stale
/// <c>at</c> → 400; replayed nonce → 409; a recover during maintenance → 503.
/// </para>
/// <para>
/// Authentication is a shared secret: every request carries <c>x-solmerex-signature</c>
/// = HMACSHA256(secret, raw body), and an optional nonce that must not repeat: the
/// body's signed <c>nonce</c> field, else an <c>x-solmerex-nonce</c> header. This is
/// NOT TLS — the body still travels in the clear and the nonce cache is
/// process-lifetime — but a captured body cannot be forged without the secret.
/// </para>
/// </summary>
public sealed class LanEndpoint
{
    /// <summary>The one instance the player owns and never replaces.</summary>
    public static readonly LanEndpoint Shared = new();

    /// <summary>How long a request body may take to arrive.</summary>
    private static readonly TimeSpan BodyDeadline = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private byte[]? _secret;
    private string? _secretHex;
    private int _port;
    private Action<string>? _onTrigger;
    private Action? _onRecover;
    /// <summary>
    /// Replaced on each fresh start and cleared on stop. A request uses the guard it snapshotted,
    /// so nonces accepted before a restart are accepted again after it.
    /// </summary>
    private NonceGuard _nonces = new();

    /// <summary>
    /// Why <see cref="Start"/> last returned false (null after any true return).
    /// </summary>
    public string? LastError { get; private set; }

    public bool IsRunning { get { lock (_gate) return _listener != null; } }

    /// <summary>
    /// Reads 0 whenever nothing is listening.
    /// </summary>
    public int Port { get { lock (_gate) return _listener == null ? 0 : _port; } }

    /// <summary>The venue maintenance window, injectable for tests.</summary>
    internal Func<DateTimeOffset, bool> MaintenanceCheck { get; set; } = MaintenanceMode.IsActive;

    /// <summary>
    /// Delay between answering a recover and invoking the recover handler. The
    /// reply always goes out first.
    /// </summary>
    internal TimeSpan RecoverGrace { get; set; } = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Starts listening on every interface. Refuses (false, with
    /// <see cref="LastError"/>) on a disallowed port, a missing secret, or a
    /// failed bind.
    /// </summary>
    public bool Start(int port, string secretHex,
        Action<string> onTrigger, Action onRecover)
    {
        lock (_gate)
        {
            // Every refusal goes through Refuse, which stops a running endpoint, so a bad re-start
            // leaves nothing listening.
            if (!LanTriggerPolicy.IsAllowedPort(port))
                return Refuse(
                    $"port {port} refused: the LAN endpoint binds only " +
                    $"{LanTriggerPolicy.MinPort}-{LanTriggerPolicy.MaxPort} (a privileged " +
                    "port would need an elevated kiosk)");

            byte[]? secret = LanTriggerPolicy.SecretBytes(secretHex);
            if (secret == null)
                return Refuse(
                    "no secret supplied: an unauthenticated endpoint on the venue " +
                    "LAN is not an endpoint we will open");

            // Re-start with the same port and the same secret only rewires the
            // handlers. Anything else restarts — a changed secret must start
            // rejecting right now.
            if (_listener != null && _port == port
                && string.Equals(_secretHex, (secretHex ?? "").Trim(), StringComparison.Ordinal))
            {
                // Listener and nonce cache are kept, so nonces already used stay rejected.
                _onTrigger = onTrigger;
                _onRecover = onRecover;
                return true;
            }

            // The old listener must be stopped first so the new one can register the same prefix.
            StopLocked();

            var listener = new HttpListener();
            // "+" binds every host name on every interface.
            listener.Prefixes.Add($"http://+:{port}/");
            try { listener.Start(); }
            catch (Exception ex)
            {
                try { listener.Close(); } catch { /* already unusable */ }
                string why =
                    $"could not listen on http://+:{port}/ — {ex.GetType().Name}: {ex.Message}. " +
                    "A wildcard prefix needs a URL ACL unless the player is elevated: " +
                    $"netsh http add urlacl url=http://+:{port}/ user=\"NT AUTHORITY\\Authenticated Users\"";
                try { CrashReporter.Report("lan-endpoint-bind-failed", new Exception(why)); }
                catch { /* the bind outcome still stands */ }
                return Refuse(why);
            }

            _listener = listener;
            _port = port;
            _secret = secret;
            _secretHex = (secretHex ?? "").Trim();
            _onTrigger = onTrigger;
            _onRecover = onRecover;
            _nonces = new NonceGuard();
            _cts = new CancellationTokenSource();
            LastError = null;

            CancellationToken token = _cts.Token;
            // The loop is given this listener and token, so a later stop cancels only this loop.
            _ = Task.Run(() => AcceptLoopAsync(listener, token));
            Journal("started", new JsonObject { ["port"] = port });
            return true;
        }
    }

    /// <summary>
    /// Stops listening; requests handled after this see no secret and are refused.
    /// </summary>
    public bool Stop()
    {
        lock (_gate)
        {
            bool wasUp = _listener != null;
            StopLocked();
            if (wasUp) Journal("stopped");
            return _listener == null;
        }
    }

    /// <summary>Lock held.</summary>
    private void StopLocked()
    {
        // The token is cancelled before the listener stops, so the loop sees cancellation when its
        // pending accept fails.
        try { _cts?.Cancel(); } catch { /* already torn down */ }
        try { _listener?.Stop(); } catch { /* a listener that will not stop is closed below */ }
        try { _listener?.Close(); } catch { /* already closed */ }
        _listener = null;
        _cts = null;
        _secret = null;
        _secretHex = null;
        _port = 0;
        _nonces.Clear();
    }

    /// <summary>Lock held. A refused start is a stopped endpoint, not a partial one.</summary>
    private bool Refuse(string why)
    {
        StopLocked();
        LastError = why;
        Journal("refused", new JsonObject { ["why"] = why });
        return false;
    }

    private static void Journal(string what, JsonObject? data = null)
    {
        try { OutageJournal.Append("lan", what, data, null, "info"); }
        catch { /* journalling is best-effort */ }
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (HttpListenerException) { return; }
            catch
            {
                // One bad connection attempt must not end the loop; a stop does.
                if (ct.IsCancellationRequested) return;
                // The loop only ends on cancellation, disposal or a listener exception; any other
                // accept failure moves on to the next accept.
                continue;
            }
            // Handled off the loop: one slow client must not stall accepts.
            _ = Task.Run(() => HandleAsync(ctx), CancellationToken.None);
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            byte[]? secret;
            Action<string>? onTrigger;
            Action? onRecover;
            NonceGuard nonces;
            // One snapshot under the lock, so a request never mixes handlers or secret from two
            // different starts.
            lock (_gate)
            {
                secret = _secret;
                onTrigger = _onTrigger;
                onRecover = _onRecover;
                nonces = _nonces;
            }
            // A stop can land between accept and handling; the null secret here is how that shows.
            if (secret == null) { Respond(ctx, 503, "stopped"); return; }

            // The trailing slash is trimmed so "/trigger/" matches; "/" becomes empty and gets
            // 404. The match is case-sensitive.
            string path = (ctx.Request.Url?.AbsolutePath ?? "/").TrimEnd('/');
            string route = path switch
            {
                "/trigger" => "trigger",
                "/recover" => "recover",
                _ => "",
            };
            if (route.Length == 0) { Respond(ctx, 404, "no-such-route"); return; }
            if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            { Respond(ctx, 405, "post-only"); return; }

            // A body still arriving after 5 s throws out of the read and is answered 500 by the
            // outer catch.
            using var deadline = new CancellationTokenSource(BodyDeadline);
            byte[]? body = await ReadBodyAsync(ctx.Request, deadline.Token).ConfigureAwait(false);
            if (body == null) { Respond(ctx, 413, "too-large"); return; }

            string? presented = ctx.Request.Headers[LanTriggerPolicy.SignatureHeader];
            // The signature is checked before any JSON parsing, so unsigned bodies are never
            // parsed.
            if (!LanTriggerPolicy.VerifySignature(secret, body, presented))
            { Respond(ctx, 401, "bad-signature"); return; }

            string text = Encoding.UTF8.GetString(body);
            JsonNode? bodyNode;
            try { bodyNode = JsonNode.Parse(text); }
            catch { Respond(ctx, 400, "malformed-json"); return; }

            // The body's "kind" must agree with the route; an absent kind is
            // tolerated.
            if (!LanTriggerPolicy.RouteAgrees(route, bodyNode))
            { Respond(ctx, 400, "route-mismatch"); return; }

            // A body may carry "at" (UTC ms) to bound its own lifetime.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!LanTriggerPolicy.IsFresh(bodyNode, nowMs))
            { Respond(ctx, 400, "stale"); return; }

            string? nonce = LanTriggerPolicy.NonceOf(ctx.Request.Headers[LanTriggerPolicy.NonceHeader], bodyNode);
            // The nonce is checked last, so a request refused earlier never uses up its nonce.
            if (!nonces.TryAccept(nonce, nowMs))
            { Respond(ctx, 409, "replay"); return; }

            if (route == "recover")
            {
                // Refused during the venue maintenance window.
                if (SafeMaintenance())
                { Respond(ctx, 503, "maintenance"); return; }

                // The reply goes out before the handler, which runs after RecoverGrace (400 ms by
                // default) so the caller gets its answer first.
                Respond(ctx, 200, "ok");
                Journal("recover");
                // Invoke the handler after a short grace, off this request.
                Action? handler = onRecover;
                if (handler != null)
                {
                    TimeSpan grace = RecoverGrace;
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(grace).ConfigureAwait(false); handler(); }
                        catch { /* a failing handler must not surface */ }
                    });
                }
                return;
            }

            Respond(ctx, 200, "ok");
            Journal("trigger");
            // The trigger handler runs inline on this request task, after the reply, and receives
            // the raw body text.
            try { onTrigger?.Invoke(text); }
            catch
            {
                // The caller already has its answer; a failing handler must not surface.
            }
        }
        catch
        {
            try { Respond(ctx, 500, "error"); }
            catch { /* connection already gone */ }
        }
    }

    /// <summary>Venue maintenance is optional plumbing — a failed read counts as not in maintenance.</summary>
    private bool SafeMaintenance()
    {
        try { return MaintenanceCheck(DateTimeOffset.UtcNow); }
        catch { return false; }
    }

    private static async Task<byte[]?> ReadBodyAsync(HttpListenerRequest req, CancellationToken ct)
    {
        // ContentLength64 is -1 when the length is not declared, so the read loop enforces the
        // limit too.
        if (req.ContentLength64 > LanTriggerPolicy.MaxBodyBytes) return null; // null = too large (caller answers 413)

        using var ms = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            int read = await req.InputStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
            if (read <= 0) break;
            // For example, a body of exactly 16,384 bytes is read, and one more byte is refused.
            if (ms.Length + read > LanTriggerPolicy.MaxBodyBytes) return null; // null = too large (caller answers 413)
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    private static void Respond(HttpListenerContext ctx, int status, string reason)
    {
        try
        {
            // "ok" is true only for 2xx statuses.
            bool ok = status is >= 200 and < 300;
            string json = new JsonObject { ["ok"] = ok, ["reason"] = reason }.ToJsonString();
            byte[] buf = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
            ctx.Response.OutputStream.Flush();
        }
        catch
        {
            // The connection may already be gone; the action (or refusal) still stands.
        }
        finally
        {
            // Close runs even when the write failed, so the connection is always released.
            try { ctx.Response.Close(); } catch { /* already closed */ }
        }
    }
}
