using System.Text.Json.Nodes;

namespace QuameRo.Tests;

public class InstallerTests
{
    /// <summary>Runs an action as RunElevated's child does and reads the result it leaves; the exit code must agree with ok.</summary>
    static JsonObject Act(params string[] args)
    {
        var file = Path.GetTempFileName();
        // The caller's arguments get "--result" and the temp file appended, so the action writes
        // its JSON outcome there rather than only returning an exit code.
        int code = Installer.RunAction([.. args, "--result", file]);
        var r = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        // A result with ok true must come with exit code 0, and any other result with 1, so
        // callers that only see the exit code learn the same outcome.
        Assert.Equal(Ok(r) ? 0 : 1, code);
        return r;
    }

    static bool Ok(JsonNode? n) => n!["ok"]!.GetValue<bool>();

    static string Pid() => File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SC_STUB_DIR") ?? "/var/lib/sc-stub", "VelverenSepidarAgent.pid"));

    /// <summary>
    /// First throws when no agent has this id, so a test fails here rather than reading a null
    /// agent.
    /// </summary>
    static JsonNode? Agent(string? id) => Stubs.Operator("GET", "agents")!.AsArray().First(a => a!["agentId"]!.ToString() == id);

    [Fact]
    public void Setup_pairs_installs_and_starts_a_service_that_says_hello()
    {
        Stubs.FreshConfig();
        try
        {
            var r = Act("--setup", Stubs.NewCode());
            Assert.True(Ok(r), r["message"]?.ToString());
            var cfg = AgentConfig.Load();
            Assert.NotNull(cfg.Token);
            Assert.Equal("شرکت آزمون", cfg.AccountName);
            Assert.True(File.Exists(Installer.InstalledExe));
            Assert.True(Installer.ServiceRunning());
            // protocolVersion is in the worker's own hello, not in the self-test's.
            Assert.True(Stubs.Eventually(() => Agent(cfg.AgentId)!["hello"]?["protocolVersion"] is not null));
        }
        finally { Act("--unpair"); }
    }

    [Fact]
    public void Setup_with_a_wrong_or_empty_code_changes_nothing()
    {
        Stubs.FreshConfig();
        var file = Path.Combine(AgentConfig.Dir, "config.json");
        var before = File.ReadAllText(file);
        Assert.False(Ok(Act("--setup", "WRONG-CODE")));
        Assert.False(Ok(Act("--setup")));
        Assert.Equal(before, File.ReadAllText(file));
        // The service query still reports 1060, the same text the unpair test expects once the
        // service is removed.
        Assert.Contains("1060", Installer.Sc("query"));
    }

    [Fact]
    public void SelfTest_checks_every_step_and_brings_back_a_stopped_service()
    {
        Stubs.FreshConfig();
        // Unpaired: no pairing, no service, a token the portal cannot accept; the database is there.
        var steps = Act("--selftest")["steps"]!.AsArray();
        // Ok reads each step's own ok flag, so the four flags follow the step order the self-test
        // reports.
        Assert.Equal([false, false, false, true], steps.Select(Ok));
        try
        {
            Act("--setup", Stubs.NewCode());
            Installer.Sc("stop");
            var r = Act("--selftest");
            Assert.All(r["steps"]!.AsArray(), s => Assert.True(Ok(s), s!["name"] + ": " + s["detail"]));
            Assert.True(Ok(r));
            Assert.True(Installer.ServiceRunning());
        }
        finally { Act("--unpair"); }
    }

    [Fact]
    public void Unpair_forgets_the_pairing_tells_the_portal_and_removes_the_service()
    {
        Stubs.FreshConfig();
        Act("--setup", Stubs.NewCode());
        var id = AgentConfig.Load().AgentId;
        Assert.True(Ok(Act("--unpair")));
        var cfg = AgentConfig.Load();
        Assert.Null(cfg.TokenEnc);
        Assert.Null(cfg.AgentId);
        Assert.True(Agent(id)!["revoked"]!.GetValue<bool>());
        Assert.Contains("1060", Installer.Sc("query"));
    }

    [Fact]
    public void InstallUpdate_replaces_the_installed_copy_and_restarts_the_service()
    {
        Stubs.FreshConfig();
        try
        {
            Act("--setup", Stubs.NewCode());
            var pid = Pid();
            // The installed copy is backdated first, so matching timestamps afterwards can only
            // come from the update copying the build over it.
            File.SetLastWriteTimeUtc(Installer.InstalledExe, new DateTime(2000, 1, 1));
            Assert.True(Ok(Act("--install-update")));
            Assert.Equal(File.GetLastWriteTimeUtc(Stubs.Exe), File.GetLastWriteTimeUtc(Installer.InstalledExe));
            // A different pid shows the service was restarted, not just left running.
            Assert.NotEqual(pid, Pid());
            Assert.True(Installer.ServiceRunning());
        }
        finally { Act("--unpair"); }
    }
}
