using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuameRo;

/// <summary>
/// Finds which SQL Server instance on this machine holds the Sepidar accounting database.
/// Discovery is identity-based and merely excludes system catalogs.
/// </summary>
public static class DatabaseDiscovery
{
    /// <summary>More instances than this are not scanned; an admin chooses instead.</summary>
    public const int MaxInstances = 12;
    /// <summary>More user databases than this on one instance: scan the first 200.</summary>
    public const int MaxDatabasesPerInstance = 200;
    public const int ProbeConnectTimeoutSeconds = 5;
    /// <summary>Wall-clock ceiling for one scan; the startup caller is bounded by it.</summary>
    public static readonly TimeSpan ScanBudget = TimeSpan.FromSeconds(45);

    // Cache lifetimes, by the status the scan ended with.
    static readonly TimeSpan CacheConfiguredOk = TimeSpan.FromMinutes(10);
    static readonly TimeSpan CacheFallback = TimeSpan.FromMinutes(2);
    static readonly TimeSpan CacheExplicit = TimeSpan.FromMinutes(1);
    static readonly TimeSpan CacheNothing = TimeSpan.FromMinutes(5);

    static readonly object Gate = new();
    // Keyed by the configured server and the credentials that can change the answer.
    static (string Key, DateTime ExpiresUtc, EndpointSelection Result)? _cache;

    /// <summary>The most recent scan performed by this process, for diagnostics and the manager UI.</summary>
    public static DiscoveryReport? LastReport { get; private set; }

    /// <summary>Drop the cache. Called after any configuration change a caller can make.</summary>
    public static void Invalidate()
    {
        lock (Gate) _cache = null;
    }

    /// <summary>
    /// Where the agent should connect right now. Never throws; on any unexpected error it
    /// returns the configured server unchanged (status "discovery_error") so the agent
    /// keeps working exactly as it did before discovery existed.
    /// </summary>
    public static EndpointSelection Resolve(AgentConfig cfg)
    {
        var configured = ConfiguredServer(cfg);
        // The credential set is part of the key because some instances exist only for
        // SQL Server logins: the same machine can be UNREACHABLE before that server has
        // a login and fallback_selected after it does, and a cached fallback must not
        // hide that.
        var fingerprint = string.Join("|", Normalize(configured), cfg.SqlServerSource ?? "", cfg.SqlUser ?? "", Normalize(cfg.SqlCredentialServer ?? configured));
        lock (Gate)
        {
            // A hit is returned only when the key matches and has not expired. Any change to
            // server or credentials misses the cache, even before Invalidate is called.
            if (_cache is { } c && c.Key == fingerprint && DateTime.UtcNow < c.ExpiresUtc) return c.Result;
            try
            {
                // Resolve always runs the quick scan (full=false). The registry is only read when
                // the configured server has nothing recognized and was not set explicitly.
                var scan = Scan(cfg, full: false);
                // LastReport is written inside the lock, so it always describes the scan whose
                // result was just cached.
                LastReport = scan;
                // Only a confident fallback changes the server. Every other status keeps the
                // configured server, so an incomplete or ambiguous scan never moves the agent.
                var (selection, ttl) = scan.Status switch
                {
                    DiscoveryStatus.ConfiguredRecognized =>
                        (new EndpointSelection(configured, scan.Status, null), CacheConfiguredOk),
                    DiscoveryStatus.FallbackSelected when scan.HasConfidentSelection =>
                        (new EndpointSelection(scan.SelectedServer, scan.Status,
                            scan.SelectedCandidate?.Recognized.Select(x => x.Name).ToArray()), CacheFallback),
                    DiscoveryStatus.ExplicitUnreachable or DiscoveryStatus.ExplicitNotRecognized =>
                        (new EndpointSelection(configured, scan.Status, null), CacheExplicit),
                    // A fallback that this pass could not complete (budget, registry
                    // failure or an unreadable candidate) is never "confident" — connect
                    // to what was configured and let the next start look again.
                    _ =>
                        (new EndpointSelection(configured, scan.Status, null), CacheNothing),
                };
                // The TTL follows the status. An explicit or error result expires after 1 minute,
                // so fixing the setting takes effect quickly. A recognized configured server is
                // held for 10 minutes.
                _cache = (fingerprint, DateTime.UtcNow + ttl, selection);
                return selection;
            }
            catch
            {
                // This is also cached, for 1 minute. Repeated calls after a failure reuse the
                // configured server instead of rescanning on every call.
                var result = new EndpointSelection(configured, DiscoveryStatus.Error, null);
                _cache = (fingerprint, DateTime.UtcNow + CacheExplicit, result);
                return result;
            }
        }
    }

    /// <summary>
    /// Scan candidate instances. A recognized configured server needs only its probe, so
    /// the startup caller (full=false) touches nothing else in the common case. Callers
    /// pass full=true to enumerate what else is there.
    /// </summary>
    public static DiscoveryReport Scan(AgentConfig cfg, bool full)
    {
        var sw = Stopwatch.StartNew();
        var configured = ConfiguredServer(cfg);
        bool OverBudget() => sw.Elapsed > ScanBudget;

        var report = new DiscoveryReport
        {
            ConfiguredServer = configured,
            ConfiguredSource = cfg.SqlServerSource,
            ExplicitEndpoint = cfg.SqlServerExplicit,
            FullScan = full,
            ScannedAt = DateTime.Now,
            SelectedServer = configured,
            Identity = Environment.UserDomainName + "\\" + Environment.UserName,
        };

        // The configured server is always probed, even when full is false. It is the only probe in
        // the common case, and it is priority 0 in the Candidates list.
        var first = ProbeOne(cfg, configured, "configured", 0, OverBudget);
        report.Candidates.Add(first);

        // A server that is reachable but has no recognized database counts the same as an
        // unreachable one here. Only Recognized decides.
        bool configuredRecognized = first.Recognized.Count > 0;
        if (configuredRecognized) report.Status = DiscoveryStatus.ConfiguredRecognized;
        else if (report.ExplicitEndpoint) report.Status = first.Reachable ? DiscoveryStatus.ExplicitNotRecognized : DiscoveryStatus.ExplicitUnreachable;

        // Other instances are looked at for a full scan, or when the configured server
        // has nothing recognized and was not named explicitly by an admin.
        bool fallbackConfirmation = !configuredRecognized && !report.ExplicitEndpoint;
        // A full scan also lists registry instances when the server was set explicitly. The status
        // already set above stays unchanged, because fallbackConfirmation is false.
        bool wantRegistry = full || fallbackConfirmation;

        if (wantRegistry)
        {
            List<string> registry;
            // If reading the registry fails, the scan continues with the configured probe alone.
            // RegistryError then rules out a confident selection.
            try { registry = OrderedLocalInstances(); }
            catch (Exception e) { registry = []; report.RegistryError = Short(e); }
            // The configured server is probed first of all (above), so these start at 1
            // and uphold the documented MaxInstances total of 12.
            int priority = 1;
            foreach (var server in registry)
            {
                // This skips registry entries that are aliases of the configured server (for
                // example "." and the machine name), so no instance is probed twice.
                if (SameServer(server, configured)) continue;
                // The configured probe counts toward the total. At most 11 registry instances are
                // added before the limit flag is set.
                if (report.Candidates.Count >= MaxInstances) { report.InstanceLimitReached = true; break; }
                if (OverBudget())
                {
                    report.BudgetExhausted = true;
                    break;
                }
                // Once the budget is checked before a probe, that probe may still run up to its
                // own connect timeout past the 45 s limit.
                report.Candidates.Add(ProbeOne(cfg, server, "registry", priority++, OverBudget));
            }
        }

        // Skip(1) drops the configured server, which is always at index 0.
        var otherWithRecognized = report.Candidates.Skip(1).Where(c => c.Recognized.Count > 0).ToList();
        report.OtherInstancesWithRecognizedDatabases = otherWithRecognized.Count;

        // Fallback rule: only applied when the configured server produced nothing
        // recognized and was not named explicitly.
        if (fallbackConfirmation)
        {
            if (otherWithRecognized.Count == 0)
                report.Status = DiscoveryStatus.NoRecognizedDatabase;
            else
            {
                // Registry order is already the documented priority order
                // (default instance first, then instance name).
                report.SelectedServer = otherWithRecognized[0].Server;
                // With several matches, the server chosen is still the first in registry order. It
                // is recorded for the report only; Resolve does not follow an ambiguous status.
                report.Status = otherWithRecognized.Count == 1 ? DiscoveryStatus.FallbackSelected : DiscoveryStatus.FallbackAmbiguous;
            }
        }

        // The last probe may have run past the budget.
        if (OverBudget()) { report.BudgetExhausted = true; }
        report.ElapsedMs = sw.ElapsedMilliseconds;
        return report;
    }

    static DatabaseProbe ProbeOne(AgentConfig cfg, string server, string source, int priority, Func<bool> overBudget)
    {
        // The auth label is decided before the budget check, so skipped probes still show which
        // credential would have been used.
        var auth = cfg.HasCredentialsFor(server) ? "sql_login" : "windows";
        if (overBudget())
            return new DatabaseProbe
            {
                Server = server, Source = source, Auth = auth, Priority = priority,
                Error = "scan budget exhausted", ErrorKind = "skipped",
            };
        return cfg.DbFor(server).ProbeForDiscovery(source, auth, priority, MaxDatabasesPerInstance,
            ProbeConnectTimeoutSeconds, overBudget);
    }

    /// <summary>
    /// Registry instances in priority order: the unnamed instance first, then names, one
    /// entry per distinct normalized server. The whole order is enumerated before anything
    /// is probed.
    /// </summary>
    public static List<string> OrderedLocalInstances() => SepidarDb.LocalInstances()
        .GroupBy(Normalize)
        .Select(g => g.First())
        .OrderBy(s => Normalize(s) == "." ? 0 : 1)
        .ThenBy(Normalize, StringComparer.Ordinal)
        .ToList();

    /// <summary>The settings value; empty, whitespace or missing means the default instance.</summary>
    static string ConfiguredServer(AgentConfig cfg) =>
        string.IsNullOrWhiteSpace(cfg.SqlServer) ? "." : cfg.SqlServer.Trim();

    /// <summary>
    /// Canonical comparison key, uppercased: aliases that point at this machine
    /// (".", "(local)", 127.0.0.1, ::1, localhost, its machine name) collapse to ".",
    /// and an empty or MSSQLSERVER instance name collapses to none. "." and
    /// "HostName\\MSSQLSERVER" both normalize to the default instance.
    /// </summary>
    public static string Normalize(string? server)
    {
        var s = (server ?? "").Trim();
        // Empty or null input maps to the default instance, the same as ConfiguredServer does.
        if (s.Length == 0) return ".";
        int slash = s.IndexOf('\\');
        string host = slash < 0 ? s : s[..slash];
        string? instance = slash < 0 ? null : s[(slash + 1)..];

        // Only the part before the first backslash is treated as the host. A port or comma suffix
        // is not stripped, so "host,1433" does not match "host".
        if (host == "." || host == "(local)" || host == "127.0.0.1" || host == "::1" ||
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
            host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            host = ".";

        // An empty instance name and MSSQLSERVER both mean the unnamed default instance.
        bool defaultInstance = string.IsNullOrEmpty(instance)
                               || instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);

        // Uppercasing makes "Srv\\Sql" and "SRV\\SQL" compare equal. For example,
        // "localhost\\MSSQLSERVER" becomes ".".
        return (defaultInstance ? host : $"{host}\\{instance}").ToUpperInvariant();
    }

    public static bool SameServer(string? a, string? b) => Normalize(a) == Normalize(b);

    internal static string Short(Exception e)
    {
        var m = (e.InnerException?.Message ?? e.Message).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The message is cut to 300 characters, and line breaks are flattened so the text stays on
        // one report line.
        return m.Length <= 300 ? m : m[..300];
    }
}
