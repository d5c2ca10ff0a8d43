using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace QuameRo;

/// <summary>
/// One candidate SQL Server instance inspected during discovery: where it was found and
/// what the agent saw when it connected to it.
/// </summary>
public sealed class DatabaseProbe
{
    /// <summary>The server name as probed.</summary>
    public required string Server { get; init; }
    /// <summary>How this server appeared in the scan: "configured" or "registry".</summary>
    public required string Source { get; init; }
    /// <summary>"windows" or "sql_login" — the credential the agent would use against it.</summary>
    public required string Auth { get; init; }
    /// <summary>0 for the configured server, 1..n for registry instances in discovery order.</summary>
    public int Priority { get; init; }
    /// <summary>
    /// False with a null Error means the probe was skipped or never connected. Reachable=false
    /// alone does not separate those cases.
    /// </summary>
    public bool Reachable { get; set; }
    public string? SqlVersion { get; set; }
    /// <summary>A connection-level failure message; null means the scan completed.</summary>
    public string? Error { get; set; }
    /// <summary>A short failure category, e.g. "skipped" when the scan budget ran out.</summary>
    public string? ErrorKind { get; set; }
    /// <summary>
    /// The number of non-system databases on the instance. When Truncated is true, it can be larger
    /// than Recognized plus Unrecognized.
    /// </summary>
    public int DatabaseCount { get; set; }
    /// <summary>True when the instance hosted more databases than were scanned.</summary>
    public bool Truncated { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>
    /// Recognized databases with their company name, if one was read. A non-empty list is what
    /// makes an instance count as recognized in discovery.
    /// </summary>
    public List<(string Name, string? Company)> Recognized { get; } = new();
    /// <summary>Non-system databases that are not the Sepidar accounting engine.</summary>
    public List<string> Unrecognized { get; } = new();
    /// <summary>
    /// Per-database read failures. Any entry on a non-configured candidate makes a fallback not
    /// confident.
    /// </summary>
    public List<(string Database, string Error)> DatabaseErrors { get; } = new();

    public JsonObject ToJson() => new()
    {
        ["server"] = Server,
        ["source"] = Source,
        ["auth"] = Auth,
        ["priority"] = Priority,
        ["reachable"] = Reachable,
        ["sqlVersion"] = SqlVersion,
        ["error"] = Error,
        ["errorKind"] = ErrorKind,
        ["databaseCount"] = DatabaseCount,
        ["truncated"] = Truncated,
        ["elapsedMs"] = ElapsedMs,
        ["recognized"] = new JsonArray(Recognized.Select(r => (JsonNode)new JsonObject
        {
            // Company may be null; it is then written as a JSON null rather than left out.
            ["name"] = r.Name,
            ["company"] = r.Company,
        }).ToArray()),
        ["unrecognized"] = new JsonArray(Unrecognized.Select(n => (JsonNode)JsonValue.Create(n)!).ToArray()),
        ["databaseErrors"] = new JsonArray(DatabaseErrors.Select(d => (JsonNode)new JsonObject
        {
            ["database"] = d.Database,
            ["error"] = d.Error,
        }).ToArray()),
    };
}

/// <summary>
/// The endpoint the rest of the agent should use, plus the explanation. <see cref="DatabaseDiscovery.Resolve"/>
/// returns one of these without throwing, including when it changes nothing.
/// </summary>
public sealed record EndpointSelection(string Server, string Status, IReadOnlyList<string>? RestrictToDatabases);

/// <summary>
/// One discovery scan: every candidate instance, the decision made, and the report
/// shown to administrators.
/// </summary>
public sealed class DiscoveryReport
{
    /// <summary>The configured Data Source (or "." when nothing was named).</summary>
    public required string ConfiguredServer { get; init; }
    /// <summary>Where the configured server came from.</summary>
    public string? ConfiguredSource { get; init; }
    /// <summary>True when an admin set Data Source explicitly. Discovery never replaces it.</summary>
    public bool ExplicitEndpoint { get; init; }
    /// <summary>False for the quick check Resolve runs; true for a full scan.</summary>
    public bool FullScan { get; init; }
    /// <summary>
    /// ScannedAt is local time, and ToJson writes it with the "s" format, which has no offset.
    /// </summary>
    public DateTime ScannedAt { get; init; }
    /// <summary>How many OTHER instances have recognized databases.</summary>
    public int OtherInstancesWithRecognizedDatabases { get; set; }
    public bool BudgetExhausted { get; set; }
    public bool InstanceLimitReached { get; set; }
    public string? RegistryError { get; set; }
    public long ElapsedMs { get; set; }
    public string Identity { get; init; } = "";

    /// <summary>no_recognized_database when nothing the agent can adopt was found:
    ///   configured_recognized  — the configured server has recognized databases
    ///   fallback_selected      — configured server had none; exactly one other did
    ///   fallback_ambiguous     — configured server had none; several others did (no change made)
    ///   explicit_unreachable   — an admin named a server and it could not be reached
    ///   explicit_not_recognized — an admin named a server and it has no recognized database
    /// </summary>
    public string Status { get; set; } = DiscoveryStatus.NoRecognizedDatabase;
    /// <summary>
    /// It starts as the configured server. Only a fallback changes it, to the first other instance
    /// with recognized databases.
    /// </summary>
    public string SelectedServer { get; set; } = ".";
    public List<DatabaseProbe> Candidates { get; } = new();

    /// <summary>
    /// True when the running agent may follow this report's decision. A recognized
    /// configured server always counts; a fallback counts only when the scan completed
    /// within its limits and every other candidate was read without error.
    /// </summary>
    public bool HasConfidentSelection =>
        (Status == DiscoveryStatus.FallbackSelected
            && !BudgetExhausted && !InstanceLimitReached && RegistryError is null
            && Candidates.Skip(1).All(c => !c.Truncated && c.Error is null && c.DatabaseErrors.Count == 0))
        || Status == DiscoveryStatus.ConfiguredRecognized;
    /// <summary>The candidate named by <see cref="SelectedServer"/>, if the scan got that far.</summary>
    public DatabaseProbe? SelectedCandidate =>
        Candidates.FirstOrDefault(c => DatabaseDiscovery.SameServer(c.Server, SelectedServer));

    /// <summary>The SepidarDb for this report's chosen server plus the configured
    /// company/credentials.</summary>
    public SepidarDb CreateSelectedDb(AgentConfig cfg) => cfg.DbFor(SelectedServer);

    /// <summary>The admin-facing explanation of <see cref="Status"/>, in Persian.</summary>
    public string Message => Status switch
    {
        DiscoveryStatus.ConfiguredRecognized => "دیتابیس حسابداری روی نمونهٔ SQL تنظیم‌شده شناسایی شد.",
        DiscoveryStatus.FallbackSelected when HasConfidentSelection =>
            "نمونهٔ SQL تنظیم‌شده در دسترس نبود یا دیتابیس حسابداری شناخته‌شده نداشت؛ نمونهٔ محلی دیگری با دیتابیس شناخته‌شده انتخاب شد.",
        DiscoveryStatus.FallbackSelected => "یک نمونهٔ محتمل پیدا شد ولی جستجو کامل نشده است؛ اتصال خودکار انجام نشد. گزارش جستجو را بررسی کنید.",
        DiscoveryStatus.FallbackAmbiguous => "چند نمونهٔ SQL روی این سیستم دیتابیس حسابداری شناخته‌شده دارند؛ انتخاب خودکار انجام نشد و تایید لازم است.",
        DiscoveryStatus.ExplicitUnreachable => "نمونهٔ SQL که صریحاً تنظیم شده در دسترس نیست؛ نمونهٔ دیگری خودکار انتخاب نمی‌شود.",
        DiscoveryStatus.ExplicitNotRecognized => "نمونهٔ SQL که صریحاً تنظیم شده دیتابیس حسابداری شناخته‌شده ندارد؛ نمونهٔ دیگری خودکار انتخاب نمی‌شود.",
        DiscoveryStatus.Error => "خطای پیش‌بینی‌نشده در جستجوی دیتابیس حسابداری.",
        _ => "هیچ دیتابیس حسابداری شناخته‌شده‌ای روی نمونه‌های SQL این سیستم پیدا نشد. دیتابیس‌های دیگر فقط گزارش می‌شوند و خودکار انتخاب نمی‌شوند.",
    };

    public JsonObject ToJson() => new()
    {
        ["status"] = Status,
        ["message"] = Message,
        ["confidentSelection"] = HasConfidentSelection,
        ["configuredServer"] = ConfiguredServer,
        ["configuredSource"] = ConfiguredSource,
        ["explicitEndpoint"] = ExplicitEndpoint,
        ["selectedServer"] = SelectedServer,
        ["otherInstancesWithRecognizedDatabases"] = OtherInstancesWithRecognizedDatabases,
        ["fullScan"] = FullScan,
        ["identity"] = Identity,
        ["scannedAt"] = ScannedAt.ToString("s"),
        ["elapsedMs"] = ElapsedMs,
        ["budgetExhausted"] = BudgetExhausted,
        ["instanceLimitReached"] = InstanceLimitReached,
        ["registryError"] = RegistryError,
        ["limits"] = new JsonObject
        {
            ["maxInstances"] = DatabaseDiscovery.MaxInstances,
            ["maxDatabasesPerInstance"] = DatabaseDiscovery.MaxDatabasesPerInstance,
            ["connectTimeoutSeconds"] = DatabaseDiscovery.ProbeConnectTimeoutSeconds,
            ["budgetSeconds"] = (int)DatabaseDiscovery.ScanBudget.TotalSeconds,
        },
        ["candidates"] = new JsonArray(Candidates.Select(c => (JsonNode)c.ToJson()).ToArray()),
    };

    /// <summary>Plain text: Message, followed by one line per candidate with its
    /// error or recognized databases.</summary>
    public string ToText() => Message + "\n" + string.Join("\n", Candidates.Select(c =>
        $"{c.Server} [{c.Source}, {c.Auth}]: " +
        (c.Error is not null ? c.Error
         : c.Recognized.Count > 0 ? "شناسایی شد: " + string.Join("، ", c.Recognized.Select(r => r.Company is { Length: > 0 } co ? $"{r.Name} ({co})" : r.Name))
         : $"{c.DatabaseCount} دیتابیس، هیچ‌کدام شناخته‌شده نیست")));
}
