/*
 * Maps a connector id to an IAccountingConnector and checks each request by type before handing it
 * to Worker.Execute on the instance's SepidarDb. Only "auto", "sql6", an empty id or a null id
 * yields an AutoConnector; any other id throws AgentError. Reads always run with commit turned
 * off. Writes also need the target database to be in the optional allow-list and to be detected
 * with the sql6 profile.
 */
using System.Text.Json.Nodes;

namespace QuameRo;

public static class AccountingConnectors
{
    // Compatibility for tests and tools that inspect one database directly.
    public static IAccountingConnector Create(string id, SepidarDb database)
        => Create(id, database, null);

    public static IAccountingConnector Create(string id, SepidarDb database, IReadOnlyList<string>? restrictToDatabases, Func<JsonObject>? discovery = null)
    {
        // Null becomes "auto", and the id is trimmed and lower-cased, so " SQL6 " matches sql6.
        return (id ?? "auto").Trim().ToLowerInvariant() switch
        {
            "" or "auto" or "sql6" => new AutoConnector(database, restrictToDatabases, discovery),
            _ => throw new AgentError("رابط نرم افزار انتخاب شده هنوز نصب یا تایید نشده است؛ از اتصال یک نرم افزار دیگر استفاده نمی شود"),
        };
    }
}

sealed class AutoConnector : IAccountingConnector
{
    readonly SepidarDb db;
    readonly IReadOnlyList<string>? restrictTo;
    readonly Func<JsonObject>? discovery;

    public AutoConnector(SepidarDb database, IReadOnlyList<string>? restrictTo, Func<JsonObject>? discovery)
    {
        db = database;
        this.restrictTo = restrictTo;
        this.discovery = discovery;
    }

    public string Id => "auto";

    public JsonObject Info()
    {
        var result = db.DiscoverDatabases();
        result["connectorId"] = Id;
        result["displayName"] = "اتصال کاریا";
        return result;
    }

    /// <summary>
    /// The checks run in order. Info, ping and discovery need no target database. Every other type
    /// needs a non-blank db, and when restrictTo is set, db must match one of its names, ignoring
    /// case.
    /// </summary>
    public JsonNode Execute(string type, string db, JsonObject payload, bool commit)
    {
        if (type == "info") return Info();
        if (type == "ping") return Worker.Execute(this.db, type, db, payload, commit);
        if (type == "discovery")
        {
            if (commit) throw new AgentError("گزارش جستجوی دیتابیس فقط خواندنی است");
            return discovery?.Invoke() ?? throw new AgentError("گزارش جستجوی دیتابیس در این حالت اجرا در دسترس نیست");
        }
        if (string.IsNullOrWhiteSpace(db)) throw new AgentError("دیتابیس هدف مشخص نیست");
        if (restrictTo is not null && !restrictTo.Contains(db, StringComparer.OrdinalIgnoreCase))
            throw new AgentError("این دیتابیس روی نمونهٔ SQL که خودکار انتخاب شده شناسایی نشده است");

        if (type is "schema" or "query" or "capabilities")
        {
            if (commit) throw new AgentError("عملیات خواندن اجازه ثبت ندارد");
            return Worker.Execute(this.db, type, db, payload, false);
        }

        // Any type other than schema, query or capabilities is treated as a write, and it reaches
        // Worker only when the database's profile is sql6.
        if (this.db.DetectProfile(db) != "sql6")
            throw new AgentError("ساختار دیتابیس شناسایی شد؛ خواندن و بررسی ساختار در دسترس است اما روش ثبت این نرم افزار هنوز تایید نشده است");
        return Worker.Execute(this.db, type, db, payload, commit);
    }
}
