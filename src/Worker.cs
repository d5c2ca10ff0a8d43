/*
 * Runs a hosted background loop that long-polls the server for commands, runs each through the
 * configured connector and posts back a reply. Every ten minutes the loop sends a hello with
 * connector info and the agent's capabilities. It then checks for a newer build, downloads it and
 * checks its hash, swaps the executable and restarts the service through sc. The AgentStatus
 * loaded at construction is shared state: each poll outcome, command and update changes it and
 * then calls Save. Without a token the loop never starts. A 401 rereads the config after two
 * minutes, and other failures back off from two seconds, doubling up to sixty.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuameRo;

public sealed class Worker : BackgroundService
{
    private readonly ILogger<Worker> _log;
    /// <summary>
    /// Loaded once and changed in place; every change is written out by an explicit Save call.
    /// </summary>
    private readonly AgentStatus _status;

    public Worker(ILogger<Worker> log)
    {
        _log = log;
        _status = AgentStatus.Load();
    }

    /// <summary>
    /// Takes the informational version without any '+' metadata, so 1.4.2+abc becomes 1.4.2;
    /// otherwise it uses the first three parts of the assembly version, else 0.0.0. CheckUpdate
    /// parses this with System.Version, so a suffix such as -beta makes that parse fail and the
    /// check returns early.
    /// </summary>
    public static string Version =>
        typeof(Worker).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(Worker).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        _status.ServiceVersion = Version;
        var cfg = AgentConfig.Load();
        if (cfg.Token is null)
        {
            _status.Connected = false;
            _status.LastError = "هنوز با کاریا جفت نشده است";
            _status.Save();
            _log.LogError("agent is not paired");
            return;
        }

        using var http = Http(cfg);
        var delay = TimeSpan.FromSeconds(2);
        // MinValue forces a hello and an update check on the first pass.
        var nextHello = DateTime.MinValue;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Hello runs before CheckUpdate; if Hello throws, nextHello is not advanced, so
                // both run again on the next pass after the backoff.
                if (DateTime.Now >= nextHello)
                {
                    await Hello(http, cfg, stop);
                    nextHello = DateTime.Now.AddMinutes(10);
                    await CheckUpdate(http, stop);
                }

                // The wait value of 25 stays below the 45-second client timeout set in Http, so a
                // held poll returns before the client gives up.
                using var res = await http.GetAsync("api/tool/v1/sepidar/agent/next?wait=25", stop);
                // A rejected token waits two minutes and then rereads the config, so a newly
                // paired token is picked up without a restart; the header is cleared if no token
                // remains.
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Mark(false, "کاریا این نصب را نمی\u200Cشناسد یا اتصالش باطل شده؛ دوباره کد اتصال بگیرید");
                    await Task.Delay(TimeSpan.FromMinutes(2), stop);
                    cfg = AgentConfig.Load();
                    http.DefaultRequestHeaders.Authorization =
                        cfg.Token is null ? null : new AuthenticationHeaderValue("Bearer", cfg.Token);
                    continue;
                }
                // No command is waiting: poll again at once and reset the backoff.
                if (res.StatusCode == HttpStatusCode.NoContent)
                {
                    Mark(true, null);
                    delay = TimeSpan.FromSeconds(2);
                    continue;
                }

                // Any other non-success status throws into the backoff handler below.
                res.EnsureSuccessStatusCode();
                Mark(true, null);
                var cmd = await res.Content.ReadFromJsonAsync<JsonObject>(stop);
                // A null body is ignored; a command is handled fully, including its reply post,
                // before the next poll.
                if (cmd is not null) await Handle(http, cfg, cmd, stop);
                delay = TimeSpan.FromSeconds(2);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                Mark(false, "اتصال به کاریا برقرار نیست: " + e.Message);
                _log.LogWarning("poll failed: {msg}; retry in {s}s", e.Message, delay.TotalSeconds);
                await Task.Delay(delay, stop);
                // Consecutive failures wait 2, 4, 8, 16, 32, then 60 seconds each; the delay
                // resets to 2 after a 204 or a handled command.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 60));
            }
        }

        _status.Connected = false;
        _status.Save();
    }

    /// <summary>
    /// LastContact moves only on success, so it keeps the time of the last good contact while an
    /// error is shown.
    /// </summary>
    private void Mark(bool connected, string? error)
    {
        _status.Connected = connected;
        if (connected) _status.LastContact = DateTime.Now;
        _status.LastError = error;
        _status.Save();
    }

    /// <summary>
    /// A connector failure does not stop the hello: the server still gets the SQL error plus
    /// version, machine and capabilities, and Databases keeps its previous value.
    /// </summary>
    private async Task Hello(HttpClient http, AgentConfig cfg, CancellationToken stop)
    {
        JsonObject info;
        try
        {
            info = cfg.Connector().Info();
            _status.SqlOk = true;
            _status.SqlError = null;
            // DeepClone is needed because a JsonNode can have only one parent, and info keeps its
            // own array for the post below.
            _status.Databases = info["databases"]?.DeepClone() as JsonArray;
        }
        catch (Exception e)
        {
            _status.SqlOk = false;
            _status.SqlError = e.Message;
            info = new JsonObject { ["sqlError"] = e.Message };
        }

        info["agentVersion"] = Version;
        info["machine"] = Environment.MachineName;
        info["protocolVersion"] = 2;
        // Each advertised name is a case of Execute; other cases there, such as ping or balance,
        // are handled but not listed.
        info["capabilities"] = new JsonArray("schema", "query", "exec", "post_voucher", "create_fiscal_year",
                                             "capabilities", "invoice_prepare");
        _status.Save();
        (await http.PostAsJsonAsync("api/tool/v1/sepidar/agent/hello", info, stop)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Failures other than cancellation are only logged, so polling continues; cancellation
    /// propagates to ExecuteAsync.
    /// </summary>
    private async Task CheckUpdate(HttpClient http, CancellationToken stop)
    {
        try
        {
            var info = await http.GetFromJsonAsync<JsonObject>("api/tool/v1/sepidar/agent/version", stop);
            var latest = info?["version"]?.ToString();
            var sha = info?["sha256"]?.ToString()?.ToLowerInvariant();
            // Updates only when version and sha256 are both present, both versions parse, and the
            // server's version is strictly newer; Version compares numerically, so 1.2.10 beats
            // 1.2.9.
            if (latest is null || sha is null
                || !System.Version.TryParse(latest, out var latestVersion)
                || !System.Version.TryParse(Version, out var currentVersion)
                || latestVersion <= currentVersion)
                return;

            var exe = Environment.ProcessPath!;
            var dir = Path.GetDirectoryName(exe)!;
            var tmp = Path.Combine(dir, "QuameRo.new.exe");
            _log.LogInformation("update {from} -> {to}", Version, latest);

            // ResponseHeadersRead streams the body to disk instead of buffering it all in memory.
            using (var res = await http.GetAsync("api/tool/v1/sepidar/agent/download",
                                                 HttpCompletionOption.ResponseHeadersRead, stop))
            {
                res.EnsureSuccessStatusCode();
                using var fs = File.Create(tmp);
                await res.Content.CopyToAsync(fs, stop);
            }

            string got;
            // Hashes the file as written, after the write stream above is disposed, and compares
            // it in lowercase hex with the lowercased server value.
            using (var fs = File.OpenRead(tmp))
                got = Convert.ToHexString(await SHA256.HashDataAsync(fs, stop)).ToLowerInvariant();

            // A mismatch deletes the download and records a failed update, leaving the running
            // executable untouched.
            if (got != sha)
            {
                File.Delete(tmp);
                _status.Add("update", false, "فایل به\u200Cروزرسانی سالم نرسید");
                _status.Save();
                return;
            }

            // A running Windows executable can be renamed but not overwritten, so the current one
            // is moved aside first.
            var old = Path.Combine(dir, "QuameRo.old.exe");
            if (File.Exists(old))
            {
                // If the old backup is still locked, the error is ignored and the current exe gets
                // a name with a tick-count suffix instead.
                try { File.Delete(old); } catch { }
            }
            File.Move(exe, File.Exists(old) ? old + DateTime.Now.Ticks : old);
            File.Move(tmp, exe);
            _status.Add("update", true, "به نسخهٔ " + latest + " به\u200Cروز شد");
            _status.Save();
            // Runs in a separate cmd process so the sc stop can end this one; the 3-second wait
            // lets this method save and return, and the 6-second wait gives the stop time to
            // finish before sc start.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 3 /nobreak >nul & sc stop VelverenSepidarAgent & timeout /t 6 /nobreak >nul & sc start VelverenSepidarAgent")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogWarning("update check failed: {msg}", e.Message);
        }
    }

    /// <summary>
    /// Builds one reply per command, carrying its id, ok and either result or error, and posts it
    /// with up to five attempts.
    /// </summary>
    private async Task Handle(HttpClient http, AgentConfig cfg, JsonObject cmd, CancellationToken stop)
    {
        var id = cmd["id"]?.ToString();
        var type = cmd["type"]?.ToString() ?? "";
        var db = cmd["db"]?.ToString();
        var payload = cmd["payload"] as JsonObject ?? new JsonObject();
        // A missing commit means false.
        var commit = cmd["commit"]?.GetValue<bool>() ?? false;
        var reply = new JsonObject { ["id"] = id };
        try
        {
            var result = cfg.Connector().Execute(type, db, payload, commit);
            reply["ok"] = true;
            reply["result"] = result;
            // History records the two write types and any committed command; other successes are
            // only logged.
            if (type is "post_voucher" or "create_fiscal_year" || commit)
                _status.Add(type, true, Summary(type, result, commit));
            _log.LogInformation("{type} {id} ok (commit={commit})", type, id, commit);
        }
        catch (Exception e)
        {
            reply["ok"] = false;
            // AgentError messages pass through as they stand; other exceptions are prefixed with
            // their type name, e.g. "SqlException: ...".
            reply["error"] = e is AgentError ? e.Message : e.GetType().Name + ": " + e.Message;
            _status.Add(type, false, reply["error"]!.ToString());
            _log.LogWarning("{type} {id} failed: {msg}", type, id, e.Message);
        }
        _status.Save();

        // Failed posts wait 2, 4, 6, 8 and then 10 seconds; after the fifth failure the reply is
        // dropped and polling resumes.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                (await http.PostAsJsonAsync("api/tool/v1/sepidar/agent/result", reply, stop)).EnsureSuccessStatusCode();
                break;
            }
            catch (Exception e) when (!stop.IsCancellationRequested)
            {
                _log.LogWarning("result post failed: {msg}", e.Message);
                await Task.Delay(2000 * (i + 1), stop);
            }
        }
    }

    /// <summary>
    /// Maps a command type to a SepidarDb call. Every case except ping and info needs a non-blank
    /// database through Need, and missing required fields throw AgentError. recent_vouchers
    /// defaults to 10 rows, and query and exec default maxRows to 500 and 200 when it is absent or
    /// unparsable. invoice_prepare refuses commit outright.
    /// </summary>
    public static JsonNode Execute(SepidarDb s, string type, string? db, JsonObject p, bool commit) => type switch
    {
        "ping" => new JsonObject { ["pong"] = true, ["agentVersion"] = Version, ["time"] = DateTime.Now.ToString("s") },
        "info" => s.Info(),
        "accounts" => s.Accounts(Need(db), p["q"]?.ToString()),
        "dls" => s.DLs(Need(db), p["q"]?.ToString(), p["account"]?.ToString()),
        "balance" => s.Balance(Need(db), p["account"]?.ToString() ?? throw new AgentError("حساب لازم است"),
                               p["dl"]?.ToString(), p["from"]?.ToString(), p["to"]?.ToString()),
        "recent_vouchers" => s.RecentVouchers(Need(db), p["count"]?.GetValue<int>() ?? 10),
        "voucher_summary" => s.VoucherSummary(Need(db)),
        "voucher_list" => s.VoucherList(Need(db), p),
        "voucher_get" => s.VoucherGet(Need(db), p),
        "query" => s.Query(Need(db), p["sql"]?.ToString() ?? "",
                           int.TryParse(p["maxRows"]?.ToString(), out var queryRows) ? queryRows : 500),
        "schema" => s.Schema(Need(db), p["tables"]?.ToString(), p["schema"]?.ToString()),
        "capabilities" => s.Capabilities(Need(db)),
        "invoice_prepare" => commit
            ? throw new AgentError("آماده سازی فاکتور فقط خواندنی است؛ عملیات ثبت هنوز تایید نشده است")
            : s.PrepareInvoice(Need(db), p),
        "post_voucher" => s.PostVoucher(Need(db), p, commit),
        "exec" => s.Exec(Need(db), p["sql"]?.ToString() ?? "",
                         int.TryParse(p["maxRows"]?.ToString(), out var execRows) ? execRows : 200, commit),
        "create_fiscal_year" => s.CreateFiscalYear(Need(db),
                                    (p["year"] ?? throw new AgentError("سال لازم است")).GetValue<int>(), commit),
        _ => throw new AgentError("دستور ناشناخته: " + type),
    };

    /// <summary>
    /// Builds the history text; any type without a case here uses just its name, and a missing
    /// result field interpolates as empty.
    /// </summary>
    private static string Summary(string type, JsonNode r, bool commit) => type switch
    {
        "post_voucher" => commit
            ? $"سند شمارهٔ {r["number"]} ({r["fiscalYear"]}) ثبت شد — {r["description"]} — {Money(r["total"])} ریال"
            : $"پیش\u200Cنمایش سند — {r["description"]} — {Money(r["total"])} ریال",
        "create_fiscal_year" => commit
            ? $"{r["title"]} ساخته شد"
            : $"پیش\u200Cنمایش ساخت {r["title"]}",
        "exec" => commit
            ? $"تغییر در نرم\u200Cافزار حسابداری ثبت شد ({r["rowsAffected"]} ردیف)"
            : "پیش\u200Cنمایش تغییر در نرم\u200Cافزار حسابداری",
        _ => type,
    };

    /// <summary>
    /// Formats a numeric total with group separators and no decimals in the current culture, e.g.
    /// 1234567 becomes 1,234,567; non-numeric values pass through unchanged and null becomes empty.
    /// </summary>
    private static string Money(JsonNode? n) =>
        decimal.TryParse(n?.ToString(), out var amount) ? amount.ToString("N0") : n?.ToString() ?? "";

    /// <summary>
    /// Rejects null, empty or whitespace database names before any database call.
    /// </summary>
    private static string Need(string? db) =>
        !string.IsNullOrWhiteSpace(db) ? db : throw new AgentError("دیتابیس حسابداری مشخص نیست");

    /// <summary>
    /// The trailing slash on BaseAddress makes relative paths like api/tool/... resolve under the
    /// site path instead of replacing its last segment; the client disposes the SmartDns handler
    /// along with itself.
    /// </summary>
    public static HttpClient Http(AgentConfig cfg)
    {
        var http = new HttpClient(SmartDns.Handler())
        {
            BaseAddress = new Uri(cfg.SiteUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(45),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuameRo/" + Version);
        if (cfg.Token is not null)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cfg.Token);
        return http;
    }
}
