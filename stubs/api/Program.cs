// Stand-in for the player API, the server that commands the screens. It listens on loopback
// (src/assets/config.json's apiBase points here), prints the posts the shell makes (crash
// reports, the outage journal) and answers 200.
using System.Net;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
string[] accepted = { "/v1/player/crash-reports", "/v1/player/outage-journal" };
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"player API stand-in listening on {prefix}");
while (true)
{
    var ctx = await listener.GetContextAsync();
    using var reader = new StreamReader(ctx.Request.InputStream);
    var body = await reader.ReadToEndAsync();
    var path = ctx.Request.Url?.AbsolutePath ?? "/";
    bool ok = ctx.Request.HttpMethod == "POST" && accepted.Contains(path);
    Console.WriteLine($"{DateTimeOffset.UtcNow:o} {ctx.Request.HttpMethod} {path} " +
        $"bearer={ctx.Request.Headers["Authorization"] != null} request-id={ctx.Request.Headers["x-solmerex-request-id"]}");
    if (body.Length > 0) Console.WriteLine(body);
    ctx.Response.StatusCode = ok ? 200 : 404;
    ctx.Response.Close();
}
