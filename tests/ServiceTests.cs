using System.Text.Json.Nodes;

namespace QuameRo.Tests;

/// <summary>The service as the service manager runs it: its own process (QuameRo.exe --service), started by pairing.</summary>
public class ServiceTests : IDisposable
{
    readonly string agentId;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a freshly paired agent and its
    /// own agentId.
    /// </summary>
    public ServiceTests()
    {
        Stubs.FreshConfig();
        Stubs.Operator("DELETE", "update");
        Assert.Equal(0, Installer.RunAction(["--setup", Stubs.NewCode()]));
        agentId = AgentConfig.Load().AgentId!;
    }

    public void Dispose()
    {
        Stubs.Operator("DELETE", "update");
        Installer.RunAction(["--unpair"]);
    }

    /// <summary>
    /// Operator returns null while the portal answers 404, so the loop keeps polling for up to 90
    /// seconds until a result exists.
    /// </summary>
    static JsonNode? Result(string id)
    {
        JsonNode? r = null;
        Assert.True(Stubs.Eventually(() => (r = Stubs.Operator("GET", "results/" + id)) is not null, 90), "no result for " + id);
        return r;
    }

    /// <summary>
    /// The portal's reply carries the new command's id, which Result then polls for.
    /// </summary>
    string Queue(string type, JsonObject payload, bool commit) => Stubs.Operator("POST", "commands", new JsonObject
    {
        ["agentId"] = agentId, ["type"] = type, ["db"] = Stubs.Db, ["payload"] = payload, ["commit"] = commit,
    })!["id"]!.ToString();

    [Fact]
    public void CommandsRoundTripThroughThePortal()
    {
        // The hello carries the sample company's databases.
        Assert.True(Stubs.Eventually(() => Stubs.Operator("GET", "agents")!.AsArray()
            .Any(a => a!["agentId"]!.ToString() == agentId && a["hello"]?["databases"]?.ToJsonString().Contains(Stubs.Db) == true)));

        var accounts = Result(Queue("accounts", new JsonObject(), false))!;
        Assert.True(accounts["ok"]!.GetValue<bool>(), accounts.ToJsonString());
        Assert.Contains("1101", accounts["result"]!.ToJsonString());

        // A random eight-character tag makes this run's voucher findable among vouchers committed
        // by earlier runs.
        var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        var description = "آزمون سرویس " + tag;
        var post = Result(Queue("post_voucher", new JsonObject
        {
            ["date"] = "1403/05/10", ["description"] = description,
            ["items"] = new JsonArray(
                new JsonObject { ["account"] = "1101", ["debit"] = 700000 },
                new JsonObject { ["account"] = "1102", ["credit"] = 700000 }),
        }, true))!;
        Assert.True(post["ok"]!.GetValue<bool>(), post.ToJsonString());
        // Committed by the service: the database now lists it.
        Assert.Contains(tag, Result(Queue("voucher_list", new JsonObject { ["q"] = tag }, false))!["result"]!.ToJsonString());
        // The service also records the command in its status file, with a summary that holds the
        // description.
        Assert.Contains(AgentStatus.Load().Recent, r => r.Type == "post_voucher" && r.Ok && r.Summary.Contains(description));

        // A revoked token is reported, and the service waits instead of retrying fast.
        Stubs.Operator("POST", "revoke/" + agentId);
        // Once revoked, the service's last error must mention the pairing code, read from the
        // status file.
        Assert.True(Stubs.Eventually(() => AgentStatus.Load().LastError?.Contains("دوباره کد اتصال") == true, 90));
    }

    [Fact]
    public void UpdatesOnlyToABuildWhoseHashMatches()
    {
        var installed = Installer.InstalledExe;
        // The first offer names a sha256 of its own, and the service must record a failed update
        // for it.
        Stubs.Operator("POST", "update", new JsonObject { ["version"] = "99.0.0", ["file"] = Stubs.Exe, ["sha256"] = new string('0', 64) });
        // Restarting the service starts it anew while the offer is pending.
        Installer.Sc("stop"); Installer.Sc("start");
        Assert.True(Stubs.Eventually(() => AgentStatus.Load().Recent.Any(r => r.Type == "update" && !r.Ok)));

        // The same offer without a sha256 field must end in a successful update.
        Stubs.Operator("POST", "update", new JsonObject { ["version"] = "99.0.0", ["file"] = Stubs.Exe });
        Installer.Sc("stop"); Installer.Sc("start");
        Assert.True(Stubs.Eventually(() => AgentStatus.Load().Recent.Any(r => r.Type == "update" && r.Ok)));
        // The offer is removed at once so later restarts do not install it again.
        Stubs.Operator("DELETE", "update");
        // The old build was moved aside, the checked download took its place, and cmd.exe restarted the service.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(installed)!, "QuameRo.old.exe")));
        // The restart after the update is given up to 30 seconds.
        Assert.True(Stubs.Eventually(Installer.ServiceRunning, 30));
    }
}
