/*
 * Drives a real LanEndpoint over loopback HTTP to check which requests reach the trigger and
 * recover handlers and which status each refusal gets. The Post helper signs the body with
 * LanTriggerPolicy and the fixed secret unless a signature is given. It can also add a nonce
 * header or switch the method. Each test starts the endpoint on a port from
 * LoopbackServer.FreePort and stops it in finally.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace Solmerex.Player.Tests;

public class LanEndpointTests
{
    /// <summary>
    /// Hex text that SecretBytes turns into the key Signature uses.
    /// </summary>
    private const string SecretHex = "00112233445566778899aabbccddeeff";
    private static readonly HttpClient Http = new();

    private static async Task<HttpStatusCode> Post(int port, string route, string body, string? signature = null,
        string? nonce = null, string method = "POST")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        using var req = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{route}");
        // A GET carries no body but is still signed over the empty byte array.
        if (method == "POST") req.Content = new ByteArrayContent(bytes);
        req.Headers.TryAddWithoutValidation(LanTriggerPolicy.SignatureHeader,
            signature ?? LanTriggerPolicy.Signature(LanTriggerPolicy.SecretBytes(SecretHex)!, bytes));
        if (nonce != null) req.Headers.TryAddWithoutValidation(LanTriggerPolicy.NonceHeader, nonce);
        using var res = await Http.SendAsync(req);
        return res.StatusCode;
    }

    [Fact]
    public async Task SignedTriggerAndRecoverReachTheirHandlers()
    {
        // RecoverGrace is shortened to 20 ms and maintenance always reads off. Handlers run apart
        // from the response, so the test awaits completion sources with a 5 s cap.
        var endpoint = new LanEndpoint { RecoverGrace = TimeSpan.FromMilliseconds(20), MaintenanceCheck = _ => false };
        var triggered = new TaskCompletionSource<string>();
        var recovered = new TaskCompletionSource();
        int port = LoopbackServer.FreePort();
        Assert.True(endpoint.Start(port, SecretHex, b => triggered.TrySetResult(b), () => recovered.TrySetResult()));
        try
        {
            Assert.Equal(HttpStatusCode.OK, await Post(port, "/trigger", "{\"kind\":\"trigger\",\"fetch\":1}"));
            // The trigger handler receives the raw body text unchanged.
            Assert.Equal("{\"kind\":\"trigger\",\"fetch\":1}", await triggered.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(HttpStatusCode.OK, await Post(port, "/recover", "{\"kind\":\"recover\"}"));
            await recovered.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { endpoint.Stop(); }
    }

    [Fact]
    public async Task RefusesWhatTheGateDoesNotAllow()
    {
        bool maintenance = false;
        int recovers = 0;
        var endpoint = new LanEndpoint { MaintenanceCheck = _ => maintenance };
        int port = LoopbackServer.FreePort();
        Assert.True(endpoint.Start(port, SecretHex, _ => { }, () => recovers++));
        try
        {
            // A signature that does not match the body gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, await Post(port, "/trigger", "{}", signature: new string('0', 64)));
            // A header nonce is accepted once and its repeat gets 409.
            Assert.Equal(HttpStatusCode.OK, await Post(port, "/trigger", "{}", nonce: "n-1"));
            Assert.Equal(HttpStatusCode.Conflict, await Post(port, "/trigger", "{}", nonce: "n-1"));
            // A nonce in the body is tracked as well: the same body nonce under a new header nonce
            // still gets 409.
            Assert.Equal(HttpStatusCode.OK, await Post(port, "/trigger", "{\"nonce\":\"b-1\"}", nonce: "h-1"));
            Assert.Equal(HttpStatusCode.Conflict, await Post(port, "/trigger", "{\"nonce\":\"b-1\"}", nonce: "h-2"));
            // A body "at" stamp 30 minutes old gets 400, as does a recover kind sent to /trigger.
            long old = DateTimeOffset.UtcNow.AddMinutes(-30).ToUnixTimeMilliseconds();
            Assert.Equal(HttpStatusCode.BadRequest, await Post(port, "/trigger", $"{{\"at\":{old}}}"));
            Assert.Equal(HttpStatusCode.BadRequest, await Post(port, "/trigger", "{\"kind\":\"recover\"}"));
            // GET gets 405 and a body one byte over MaxBodyBytes gets 413.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, await Post(port, "/trigger", "", method: "GET"));
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, await Post(port, "/trigger", new string(' ', LanTriggerPolicy.MaxBodyBytes + 1)));
            // In maintenance, /recover answers 503 and the handler never runs, so recovers stays
            // 0.
            maintenance = true;
            Assert.Equal(HttpStatusCode.ServiceUnavailable, await Post(port, "/recover", "{\"kind\":\"recover\"}"));
            Assert.Equal(0, recovers);
        }
        finally { endpoint.Stop(); }
    }

    [Fact]
    public void StartRefusesAPrivilegedPortAndAMissingSecret()
    {
        var endpoint = new LanEndpoint();
        // Port 80 is refused and LastError names it. A whitespace-only secret counts as none.
        // After both failures the endpoint is not running.
        Assert.False(endpoint.Start(80, SecretHex, _ => { }, () => { }));
        Assert.Contains("port 80", endpoint.LastError);
        Assert.False(endpoint.Start(LoopbackServer.FreePort(), "  ", _ => { }, () => { }));
        Assert.Contains("no secret", endpoint.LastError);
        Assert.False(endpoint.IsRunning);
    }
}
