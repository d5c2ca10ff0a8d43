// Stands in for the web portal (a host this machine lacks): the agent API, pairing, updates, /login and the signed-in
// page with its part of the web view's messages, plus an operator API (stand-in only) to make codes, queue commands and
// read results. State is in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;

var b = WebApplication.CreateBuilder(args);
b.Logging.SetMinimumLevel(LogLevel.Warning);
var http = new Uri(Environment.GetEnvironmentVariable("PORTAL_HTTP") ?? "http://127.0.0.1:5080");
var cert = Environment.GetEnvironmentVariable("PORTAL_CERT");
b.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, http.Port);
    if (!string.IsNullOrEmpty(cert))
        k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert, Environment.GetEnvironmentVariable("PORTAL_CERT_PASSWORD") ?? ""));
});
var app = b.Build();

var codes = new ConcurrentDictionary<string, string>(); // code -> account name
var agents = new ConcurrentDictionary<string, Agent>(); // agent id -> agent
var results = new ConcurrentDictionary<string, JsonNode>();
Agent? last = null;
var updates = Environment.GetEnvironmentVariable("PORTAL_UPDATES") ?? Path.Combine(AppContext.BaseDirectory, "updates");
(string Version, string File, string? Sha)? offer = null;
var fromFolder = true; // until the operator sets or clears the offer, the build in PORTAL_UPDATES is offered

string Hex(int n) => Convert.ToHexString(RandomNumberGenerator.GetBytes(n)).ToLowerInvariant();
Agent? Auth(HttpContext c)
{
    var h = c.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") ? agents.Values.FirstOrDefault(a => !a.Revoked && a.Token == h[7..].Trim()) : null;
}
(string Version, string File, string? Sha)? Offer()
{
    if (!fromFolder) return offer;
    var exe = Path.Combine(updates, "QuameRo.exe");
    var ver = Path.Combine(updates, "version.txt");
    return File.Exists(exe) && File.Exists(ver) ? (File.ReadAllText(ver).Trim(), exe, null) : null;
}
JsonObject Ok() => new() { ["ok"] = true };

const string A = "/api/tool/v1/sepidar/agent/";
app.MapPost(A + "pair", (JsonObject body) =>
{
    var code = body["code"]?.ToString().Trim().ToUpperInvariant() ?? "";
    if (!codes.TryRemove(code, out var account))
        return Results.BadRequest(new JsonObject { ["error"] = "کد اتصال نامعتبر است یا قبلاً استفاده شده" });
    var a = new Agent("ag-" + Hex(4), account, Hex(24));
    agents[a.Id] = a;
    last = a;
    return Results.Json(new JsonObject { ["token"] = a.Token, ["agentId"] = a.Id, ["accountName"] = account });
});
app.MapPost(A + "unpair", (HttpContext c) =>
{
    if (Auth(c) is not { } a) return Results.Unauthorized();
    a.Revoked = true;
    return Results.Json(Ok());
});
app.MapPost(A + "hello", (HttpContext c, JsonObject body) =>
{
    if (Auth(c) is not { } a) return Results.Unauthorized();
    a.Hello = body;
    return Results.Json(Ok());
});
app.MapGet(A + "next", async (HttpContext c, int? wait) =>
{
    if (Auth(c) is not { } a) return Results.Unauthorized();
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted);
    cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(wait ?? 0, 0)));
    try
    {
        while (await a.Queue.Reader.WaitToReadAsync(cts.Token))
            if (a.Queue.Reader.TryRead(out var cmd)) return Results.Json(cmd);
    }
    catch (OperationCanceledException) { }
    return Results.NoContent();
});
app.MapPost(A + "result", (HttpContext c, JsonObject body) =>
{
    if (Auth(c) is null) return Results.Unauthorized();
    results[body["id"]?.ToString() ?? ""] = body;
    return Results.Json(Ok());
});
app.MapGet(A + "version", () => Offer() is { } o
    ? Results.Json(new JsonObject { ["version"] = o.Version, ["sha256"] = o.Sha ?? Hex256(o.File) })
    : Results.Json(new JsonObject()));
app.MapGet(A + "download", () => Offer() is { } o
    ? Results.File(Path.GetFullPath(o.File), "application/octet-stream") : Results.NotFound());
app.MapGet("/login", () => Results.Content("<!doctype html><title>Portal</title><p>Login</p>", "text/html"));

string NewCode(string account)
{
    var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-");
    codes[code] = account;
    return code;
}
const string SignedIn = "شرکت آزمایشی"; // the account the site's page is signed in to

// The signed-in page the agent's web view shows. POST / plays its script's part of the web messages: it answers
// the messages the page posts back, one JSON a line; pair-request gets a fresh pairing code for the signed-in account.
app.MapGet("/", () => Results.Content($"<!doctype html><title>کاریا</title><h1>کاریا</h1><p>وارد شده با حساب «{SignedIn}»</p>", "text/html; charset=utf-8"));
app.MapPost("/", (JsonObject message) => Results.Text(message["type"]?.ToString() == "pair-request"
    ? new JsonObject { ["type"] = "pair", ["code"] = NewCode(SignedIn) }.ToJsonString() + "\n" : "", "application/json"));

app.MapPost("/operator/codes", (JsonObject? body) =>
    Results.Json(new JsonObject { ["code"] = NewCode(body?["accountName"]?.ToString() ?? SignedIn) }));
app.MapPost("/operator/commands", (JsonObject body) =>
{
    var id = body["agentId"]?.ToString();
    if ((id is null ? last : agents.GetValueOrDefault(id)) is not { } a) return Results.NotFound();
    var cmd = new JsonObject
    {
        ["id"] = Hex(8), ["type"] = body["type"]?.DeepClone(), ["db"] = body["db"]?.DeepClone(),
        ["payload"] = body["payload"]?.DeepClone(), ["commit"] = body["commit"]?.DeepClone() ?? false,
    };
    a.Queue.Writer.TryWrite(cmd);
    return Results.Json(new JsonObject { ["id"] = cmd["id"]!.ToString() });
});
app.MapGet("/operator/results/{id}", (string id) =>
    results.TryGetValue(id, out var r) ? Results.Json(r) : Results.NotFound());
app.MapGet("/operator/agents", () => Results.Json(new JsonArray(agents.Values.Select(a => (JsonNode)new JsonObject
{
    ["agentId"] = a.Id, ["accountName"] = a.Account, ["revoked"] = a.Revoked, ["hello"] = a.Hello?.DeepClone(),
}).ToArray())));
app.MapPost("/operator/revoke/{agentId}", (string agentId) =>
{
    if (!agents.TryGetValue(agentId, out var a)) return Results.NotFound();
    a.Revoked = true;
    return Results.Json(Ok());
});
app.MapPost("/operator/update", (JsonObject body) =>
{
    offer = (body["version"]!.ToString(), body["file"]!.ToString(), body["sha256"]?.ToString());
    fromFolder = false;
    return Results.Json(Ok());
});
app.MapDelete("/operator/update", () =>
{
    offer = null;
    fromFolder = false;
    return Results.Json(Ok());
});

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"portal stand-in listening on {http}" + (string.IsNullOrEmpty(cert) ? "" : " and https://127.0.0.1:443 (portal.test)")));
app.Run();

static string Hex256(string file)
{
    using var f = File.OpenRead(file);
    return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
}

sealed class Agent(string id, string account, string token)
{
    public string Id => id;
    public string Account => account;
    public string Token => token;
    public bool Revoked;
    public JsonNode? Hello;
    public readonly Channel<JsonObject> Queue = Channel.CreateUnbounded<JsonObject>();
}
