using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRo;

/// <summary>The actions the window runs elevated; the service is reached through sc.exe.</summary>
static class Installer
{
    const string Service = "VelverenSepidarAgent", Api = "api/tool/v1/sepidar/agent/";

    // Mono's Program Files folder is "": /opt keeps the path absolute.
    public static string InstalledExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) is { Length: > 0 } pf ? pf : "/opt", "QuameRo", "QuameRo.exe");

    public static bool ServiceRunning() => Sc("query").Contains("RUNNING");

    public static int RunAction(string[] args)
    {
        JsonObject r;
        try
        {
            r = args[0] switch
            {
                "--setup" => Setup(args.Length > 1 && args[1] != "--result" ? args[1].Trim() : ""),
                "--selftest" => SelfTest(),
                "--unpair" => Unpair(),
                _ => Deploy("نسخهٔ " + Worker.Version + " نصب شد و سرویس دوباره راه افتاد"),
            };
        }
        catch (Exception e) { r = Result(false, e is AgentError ? e.Message : "کار انجام نشد: " + Why(e)); }
        var json = r.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // RunElevated's caller cannot see this console: it reads the file.
        int i = Array.IndexOf(args, "--result");
        if (i > 0 && i + 1 < args.Length) File.WriteAllText(args[i + 1], json);
        Program.AttachConsole(-1);
        Console.WriteLine(json);
        return Ok(r) ? 0 : 1;
    }

    public static JsonObject RunElevated(params string[] args)
    {
        var file = Path.GetTempFileName();
        try
        {
            // Not Environment.ProcessPath: in tests that is the test host.
            using var p = Process.Start(new ProcessStartInfo(typeof(Installer).Assembly.Location,
                string.Join(" ", args.Concat(["--result", file]).Select(a => "\"" + a + "\""))) { UseShellExecute = true, Verb = "runas" })!;
            p.WaitForExit();
            return JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        }
        catch (Win32Exception) { return Result(false, "اجازهٔ مدیر سیستم داده نشد؛ کاری انجام نشد"); }
        catch { return Result(false, "کار نیمه‌تمام ماند و نتیجه‌ای برنگشت"); }
        finally { File.Delete(file); }
    }

    static JsonObject Setup(string code)
    {
        if (code.Length == 0) return Result(false, "کد اتصال وارد نشده است");
        var cfg = AgentConfig.Load();
        (int Code, JsonNode? Body) res;
        try { res = Post(cfg, "pair", new() { ["code"] = code, ["machine"] = Environment.MachineName, ["agentVersion"] = Worker.Version }); }
        catch (Exception e) { return Result(false, "به کاریا دسترسی نیست: " + Why(e)); }
        if (res is not (200, { } body) || body["token"] is null)
            return Result(false, res.Body?["error"]?.ToString() ?? "کاریا کد را نپذیرفت: " + res.Code);
        cfg.Token = body["token"]!.ToString();
        cfg.AgentId = body["agentId"]?.ToString();
        cfg.AccountName = body["accountName"]?.ToString();
        cfg.Save();
        return Deploy($"این سیستم به حساب «{cfg.AccountName}» در کاریا وصل شد");
    }

    /// <summary>Puts this build at InstalledExe and (re)starts the service, created if missing, on the new token or build.</summary>
    static JsonObject Deploy(string message)
    {
        // A running assembly overwritten in place can crash: the service stops first.
        Stop();
        var from = Path.GetDirectoryName(typeof(Installer).Assembly.Location)!;
        var to = Path.GetDirectoryName(InstalledExe)!;
        if (!string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(f, dest, true);
            }
        if (Sc("query").Contains("1060")) Must(Sc("create", $"binPath= \"\\\"{InstalledExe}\\\" --service\" start= auto"));
        Must(Sc("start"));
        return Result(true, message);
    }

    static JsonObject SelfTest()
    {
        var steps = new JsonArray();
        void Step(string name, bool ok, string detail) => steps.Add(new JsonObject { ["name"] = name, ["ok"] = ok, ["detail"] = detail });
        var cfg = AgentConfig.Load();
        bool paired = cfg.Token is not null;
        Step("تنظیمات و اتصال", paired, paired ? $"حساب «{cfg.AccountName}»، شناسهٔ {cfg.AgentId}" : "این سیستم هنوز به کاریا وصل نشده است");

        var q = Sc("query");
        bool installed = !q.Contains("1060"), running = q.Contains("RUNNING"), started = false;
        // ConnectionForm promises that the test brings a stopped service back.
        if (paired && installed && !running) { Sc("start"); running = started = ServiceRunning(); }
        Step("سرویس", running, !installed ? "سرویس نصب نیست؛ دوباره با کد اتصال وصل شوید"
            : started ? "متوقف بود و دوباره راه افتاد" : running ? "در حال اجراست" : "اجرا نمی‌شود");

        try
        {
            var code = Post(cfg, "hello", new() { ["agentVersion"] = Worker.Version, ["machine"] = Environment.MachineName, ["selfTest"] = true }).Code;
            Step("کاریا", paired && code == 200, code == 200 ? "در دسترس است و این نصب را می‌شناسد"
                : code == 401 ? "در دسترس است ولی این نصب را نمی‌شناسد؛ دوباره کد اتصال بگیرید" : "پاسخ ناموفق: " + code);
        }
        catch (Exception e) { Step("کاریا", false, "در دسترس نیست: " + Why(e)); }

        try
        {
            var dbs = cfg.ConfiguredDb().Info()["databases"] as JsonArray;
            if (dbs is not { Count: > 0 }) throw new AgentError("دیتابیس حسابداری پیدا نشد");
            Step("نرم‌افزار حسابداری", true, string.Join("، ", dbs.Select(d => $"{d!["company"] ?? d["name"]}")));
        }
        catch (Exception e)
        {
            var report = DatabaseDiscovery.Scan(cfg, true);
            // Only a confident fallback is kept; anything else is left for an admin to decide.
            bool found = report.Status == DiscoveryStatus.FallbackSelected && report.HasConfidentSelection;
            if (found) { cfg.SetDiscoveredServer(report.SelectedServer); cfg.Save(); }
            Step("نرم‌افزار حسابداری", found, DatabaseDiscovery.Short(e) + "\n" + report.ToText());
        }

        var failed = steps.Where(s => !Ok(s)).Select(s => s!["name"]).ToList();
        var r = Result(failed.Count == 0, failed.Count == 0 ? "همه چیز درست کار می‌کند" : "ایراد در: " + string.Join("، ", failed));
        r["steps"] = steps;
        return r;
    }

    static JsonObject Unpair()
    {
        var cfg = AgentConfig.Load();
        var note = "";
        // A portal that does not hear of it must not keep this machine paired.
        if (cfg.Token is not null)
            try { note = Post(cfg, "unpair", new()).Code == 200 ? "" : " (کاریا نپذیرفت)"; }
            catch (Exception e) { note = " (کاریا خبردار نشد: " + Why(e) + ")"; }
        Stop();
        Sc("delete");
        cfg.Token = cfg.AgentId = cfg.AccountName = null;
        cfg.Save();
        return Result(true, "اتصال این سیستم به کاریا قطع شد" + note);
    }

    /// <summary>On Windows sc stop returns before the service has stopped: wait up to 15 s.</summary>
    static void Stop()
    {
        Sc("stop");
        for (int i = 0; i < 30 && Sc("query") is var q && (q.Contains("RUNNING") || q.Contains("PENDING")); i++) Thread.Sleep(500);
    }

    internal static string Sc(string verb, string rest = "")
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", $"{verb} {Service} {rest}") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    static (int Code, JsonNode? Body) Post(AgentConfig cfg, string path, JsonObject body)
    {
        using var http = Worker.Http(cfg);
        var res = http.PostAsJsonAsync(Api + path, body).Result;
        JsonNode? reply = null;
        // A refusal that is not JSON (a proxy's page) still gives its status code.
        try { reply = JsonNode.Parse(res.Content.ReadAsStringAsync().Result); } catch { }
        return ((int)res.StatusCode, reply);
    }

    static string Why(Exception e) => e.GetBaseException().Message;

    static void Must(string sc)
    {
        if (sc.Contains("FAILED")) throw new AgentError("سرویس راه نیفتاد: " + sc.Trim());
    }

    static bool Ok(JsonNode? r) => r!["ok"]!.GetValue<bool>();

    static JsonObject Result(bool ok, string message) => new() { ["ok"] = ok, ["message"] = message };
}
