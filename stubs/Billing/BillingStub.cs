// Stand-in for the billing provider's checkout API (Lemon Squeezy, POST {VALVORIA_LS_API_URL}/v1/checkouts), hosted by
// the tests on 127.0.0.1. It records every request it receives and answers with a checkout built from that request
// (store, variant, buyer data); a checkout is "unpaid" unless the test itself marks it paid (Pay).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvoria.Stubs.Billing;

public sealed class BillingStub : IDisposable
{
    readonly HttpListener _listener = new();
    readonly ConcurrentDictionary<string, bool> _paid = new();
    public string Url { get; }
    public ConcurrentQueue<(string Method, string Path, string? Authorization, string Body)> Requests { get; } = new();

    public BillingStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Marks a checkout paid; only the test's own call does this.</summary>
    public void Pay(string checkoutId) => _paid[checkoutId] = true;

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            string path = ctx.Request.Url!.AbsolutePath, auth = ctx.Request.Headers["Authorization"] ?? "";
            Requests.Enqueue((ctx.Request.HttpMethod, path, auth, body));
            var (status, json) = Answer(ctx.Request.HttpMethod, path, auth, body);
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/vnd.api+json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    (int, string) Answer(string method, string path, string auth, string body)
    {
        // The buyer's checkout page: its payment state.
        if (method == "GET" && path.StartsWith("/checkout/"))
            return _paid.TryGetValue(path["/checkout/".Length..], out var paid) ? (200, $"{{\"status\":\"{(paid ? "paid" : "unpaid")}\"}}") : (404, "{}");
        // Any non-empty Bearer token passes here. The real checkout API also checks that the key
        // itself is valid and refuses unknown keys.
        if (!auth.StartsWith("Bearer ") || auth.Length <= 7) return (401, "{\"errors\":[{\"detail\":\"Unauthenticated.\"}]}");
        if (method != "POST" || path != "/v1/checkouts") return (404, "{\"errors\":[{\"detail\":\"Not found.\"}]}");
        JsonNode? data;
        try { data = JsonNode.Parse(body)?["data"]; } catch (JsonException) { return (422, "{\"errors\":[{\"detail\":\"Invalid JSON.\"}]}"); }
        string? store = data?["relationships"]?["store"]?["data"]?["id"]?.ToString();
        string? variant = data?["relationships"]?["variant"]?["data"]?["id"]?.ToString();
        if (string.IsNullOrEmpty(store) || string.IsNullOrEmpty(variant)) return (422, "{\"errors\":[{\"detail\":\"store and variant are required.\"}]}");
        var id = Guid.NewGuid().ToString("N");
        _paid[id] = false;
        var checkoutData = data?["attributes"]?["checkout_data"]?.DeepClone();
        var answer = new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "checkouts", ["id"] = id,
                ["attributes"] = new JsonObject
                {
                    ["store_id"] = store, ["variant_id"] = variant, ["status"] = "unpaid", ["checkout_data"] = checkoutData,
                    ["url"] = $"{Url}/checkout/{id}?store={Uri.EscapeDataString(store)}&variant={Uri.EscapeDataString(variant)}",
                },
            },
        };
        return (201, answer.ToJsonString());
    }

    public void Dispose() => _listener.Close();
}
