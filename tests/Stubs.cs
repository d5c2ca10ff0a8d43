using System.Text;
using System.Text.Json.Nodes;

// Every test shares the machine-wide config, the service and the stand-ins: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuameRo.Tests;

/// <summary>The stand-ins the test command starts (see README): the portal's operator API and the program run as a user runs it.</summary>
static class Stubs
{
    public static string PortalUrl => Environment.GetEnvironmentVariable("PORTAL_URL") ?? "http://127.0.0.1:5080";
    public static string Db => "SepidarDemo";

    public static JsonNode? Operator(string method, string path, JsonObject? body = null)
    {
        using var http = new HttpClient { BaseAddress = new Uri(PortalUrl.TrimEnd('/') + "/") };
        var req = new HttpRequestMessage(new HttpMethod(method), "operator/" + path);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        var res = http.SendAsync(req).Result;
        var text = res.Content.ReadAsStringAsync().Result;
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    public static string NewCode() => Operator("POST", "codes", new JsonObject { ["accountName"] = "شرکت آزمون" })!["code"]!.ToString();

    /// <summary>Points the machine's config at the portal stand-in, unpaired.</summary>
    public static void FreshConfig()
    {
        var cfg = new AgentConfig { SiteUrl = PortalUrl };
        cfg.Save();
    }

    public static string Exe => typeof(Worker).Assembly.Location;

    /// <summary>Waits up to the given seconds for a condition that another process brings about.</summary>
    public static bool Eventually(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            try { if (condition()) return true; } catch { }
            Thread.Sleep(500);
        }
        return condition();
    }
}
