/*
 * Serves tests that need an HTTP peer. It binds HttpListener on a probed free loopback port and
 * answers every request in a background loop with the current Status and ResponseBody, recording
 * each one. AsApiBase can point the player's config at it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Solmerex.Player.Tests;

/// <summary>An HTTP server on 127.0.0.1 and a free port that records what it receives and answers
/// with <see cref="Status"/>.</summary>
internal sealed class LoopbackServer : IDisposable
{
    internal sealed record Request(string Method, string Path, string? Authorization, string? RequestId, byte[] Body)
    {
        internal string Text => Encoding.UTF8.GetString(Body);
    }

    private readonly HttpListener _listener = new();
    /// <summary>
    /// The serving loop appends to this list under a lock on the list itself.
    /// </summary>
    internal readonly List<Request> Requests = new();
    internal int Status { get; set; } = 200;
    internal byte[] ResponseBody { get; set; } = Array.Empty<byte>();
    internal string BaseUrl { get; }

    internal LoopbackServer()
    {
        // HttpListener prefixes must end in "/", while BaseUrl is kept without one so tests can
        // append paths.
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The serving loop runs on the thread pool unawaited and ends when the listener stops.
        _ = Task.Run(ServeAsync);
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port. The probe is stopped so the port can be
        // bound by the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped or closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var body = new MemoryStream();
            // The whole body is read before answering, so Body holds what the client sent.
            await ctx.Request.InputStream.CopyToAsync(body);
            lock (Requests)
                Requests.Add(new Request(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath,
                    ctx.Request.Headers["Authorization"], ctx.Request.Headers["x-solmerex-request-id"], body.ToArray()));
            // Status and ResponseBody are read per request, so a test can switch them between
            // calls, as the outage flush test does from 500 to 200.
            ctx.Response.StatusCode = Status;
            await ctx.Response.OutputStream.WriteAsync(ResponseBody);
            ctx.Response.Close();
        }
    }

    /// <summary>Points the player's config (apiBase) at this server until disposed.</summary>
    internal IDisposable AsApiBase()
    {
        // Keeps the previous path for the returned Restore, and writes a config file with a unique
        // name per call.
        var previous = CrashReporter.ConfigPath;
        var config = Path.Combine(TestSetup.StateRoot, "config-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(config, $"{{\"apiBase\":\"{BaseUrl}\"}}");
        CrashReporter.ConfigPath = config;
        return new Restore(() => CrashReporter.ConfigPath = previous);
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public void Dispose()
    {
        // Stop or close errors are swallowed so disposal never throws.
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
