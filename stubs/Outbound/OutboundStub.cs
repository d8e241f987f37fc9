// Stand-in for the vendor servers the appliance calls out to, hosted by the tests on 127.0.0.1: the update feed
// (VALVORIA_UPDATE_FEED_URL; a GET serves the feed file the test gives it, 404 while none is given), the feedback relay
// (VALVORIA_FEEDBACK_URL) and the telemetry ingest (VALVORIA_TELEMETRY_URL). Every POST is recorded with its path,
// x-usage-key header and body, and answered 202.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Valvoria.Stubs.Outbound;

public sealed class OutboundStub : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; }
    /// <summary>The file a GET serves (the update feed).</summary>
    public string? FeedFile { get; set; }
    public ConcurrentQueue<(string Path, string? UsageKey, string Body)> Received { get; } = new();

    public OutboundStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var res = ctx.Response;
            if (ctx.Request.HttpMethod == "GET")
            {
                var feed = FeedFile;
                res.StatusCode = feed != null && File.Exists(feed) ? 200 : 404;
                res.ContentType = "application/json";
                if (res.StatusCode == 200) await res.OutputStream.WriteAsync(await File.ReadAllBytesAsync(feed!));
            }
            else
            {
                string body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                Received.Enqueue((ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["x-usage-key"], body));
                res.StatusCode = 202;
            }
            res.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
