using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameRo;

public sealed class AgentConfig
{
    public string SiteUrl { get; set; } = "https://portal.example";
    public string SqlServer { get; set; } = ".";
    public string ConnectorId { get; set; } = "auto";
    // اطلاعات ورود به SQL (رمز با DPAPI محافظت می شود، مثل توکن اشتراک)
    public string? SqlUser { get; set; }
    public string? SqlPasswordEnc { get; set; }
    // حساب ورود به چه سروری ساخته شده است.
    public string? SqlCredentialServer { get; set; }
    public string? TokenEnc { get; set; }

    // SqlServerSource: "user" (دست کاربر) | "discovered" (نتیجه جستجوی خودکار) | null.
    // فقط «user» دیگر جستجو را بی اثر می کند؛ مقدار خودکار همیشه دوباره تحقیق می شود.
    public string? SqlServerSource { get; set; }
    // شناسه همان «اتصال سرور» در پنل است.
    public string? AgentId { get; set; }
    public string? AccountName { get; set; }

    /// <summary>
    /// A saved AgentId also counts as explicit, even when the source is "discovered".
    /// </summary>
    [JsonIgnore]
    public bool SqlServerExplicit => SqlServerSource == "user" || !string.IsNullOrWhiteSpace(AgentId);

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuameRo");
    static string FilePath => Path.Combine(Dir, "config.json");

    public static AgentConfig Load()
    {
        var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelverenSepidar", "config.json");
        // Falls back to the legacy path when the new file is absent. A legacy file is only read,
        // never rewritten here.
        var path = File.Exists(FilePath) ? FilePath : legacyPath;
        if (!File.Exists(path)) return new AgentConfig();
        var json = File.ReadAllText(path);
        var config = JsonSerializer.Deserialize<AgentConfig>(json) ?? new AgentConfig();
        // Token and SqlPassword are JsonIgnore, so plaintext keys are not loaded. Re-saving
        // rewrites the file without them; the values are dropped rather than protected.
        if (path == FilePath && HasPlaintextSecrets(json))
        {
            // A failed rewrite still returns the loaded config.
            try { config.Save(); } catch { }
        }
        return config;
    }

    /// <summary>
    /// Unparseable JSON counts as having no plaintext secrets.
    /// </summary>
    static bool HasPlaintextSecrets(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                (document.RootElement.TryGetProperty("Token", out _) || document.RootElement.TryGetProperty("SqlPassword", out _));
        }
        catch { return false; }
    }

    // آدرس سرور SQL به ترتیب: متغیر محیطی (صراحتاً تعیین شده کاربر) > نتیجهٔ شناسایی خودکار > "."
    public IAccountingConnector Connector()
    {
        // The environment override bypasses discovery, the restriction list and saved credentials.
        var envDb = EnvDb();
        if (envDb is not null) return AccountingConnectors.Create(ConnectorId, envDb);
        var selected = DatabaseDiscovery.Resolve(this);
        return AccountingConnectors.Create(ConnectorId, DbFor(selected.Server), selected.RestrictToDatabases, () => DatabaseDiscovery.Scan(this, true).ToJson());
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // Writing to a temporary file and then moving it means readers see either the old file or
        // the complete new one.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
        // Cached discovery results may depend on these settings, so they are dropped after every
        // save.
        DatabaseDiscovery.Invalidate();
    }

    [JsonIgnore]
    public string? Token
    {
        get => Unprotect(TokenEnc);
        set => TokenEnc = Protect(value);
    }

    [JsonIgnore]
    public string? SqlPassword
    {
        get => Unprotect(SqlPasswordEnc);
        set => SqlPasswordEnc = Protect(value);
    }

    // نمونهٔ SQL واقعی: تعیین دستی کاربر اولویت دارد؛ در غیر این صورت ثبت/پایش عملیات از همین
    // نمونه برای همهٔ دیتابیس ها استفاده می کند و یک دیتابیس نامربوط آن را مسدود نمی سازد.
    public SepidarDb Db() => EnvDb() ?? DbFor(DatabaseDiscovery.Resolve(this).Server);

    // آدرس پیکربندی شده (برای نمایش و تست اتصال، بدون اجرای شناسایی خودکار)
    public SepidarDb ConfiguredDb()
        => EnvDb() ?? DbFor(string.IsNullOrWhiteSpace(SqlServer) ? "." : SqlServer);

    /// <summary>
    /// Only a non-empty KSA_SQL_SERVER enables the override; user and password may each be null.
    /// </summary>
    static SepidarDb? EnvDb()
        => Environment.GetEnvironmentVariable("KSA_SQL_SERVER") is { Length: > 0 } srv
            ? new SepidarDb(srv, Environment.GetEnvironmentVariable("KSA_SQL_USER"), Environment.GetEnvironmentVariable("KSA_SQL_PASSWORD"))
            : null;

    public bool HasCredentialsFor(string server)
        => !string.IsNullOrEmpty(SqlUser) && DatabaseDiscovery.SameServer(server, SqlCredentialServer ?? SqlServer);

    // Connections discovered on other servers are deliberately windows-auth only; reusing
    // a login saved for another server makes failed probes slow and can lock accounts.
    // Saved credentials apply to every database on the server they were saved for.
    public SepidarDb DbFor(string server)
        => HasCredentialsFor(server)
            ? new SepidarDb(server, SqlUser, SqlPassword)
            : new SepidarDb(server, null, null);

    public void SetUserServer(string server)
    {
        // Pinning before SqlServer changes keeps an existing login tied to the server it was
        // entered for.
        PinCredentials();
        SqlServer = server.Trim();
        SqlServerSource = "user";
        DatabaseDiscovery.Invalidate();
    }

    public void SetDiscoveredServer(string server)
    {
        PinCredentials();
        SqlServer = server.Trim();
        SqlServerSource = "discovered";
        DatabaseDiscovery.Invalidate();
    }

    public void SetSqlLogin(string server, string? user, string? password)
    {
        // An empty user clears the password and credential server too, so the three never
        // disagree.
        SqlUser = string.IsNullOrEmpty(user) ? null : user;
        SqlPassword = SqlUser is null ? null : password;
        SqlCredentialServer = SqlUser is null ? null : server.Trim();
        DatabaseDiscovery.Invalidate();
    }

    // Before switching the configured SQL server, remember where the old login
    // actually works — otherwise switching endpoints orphans the credentials.
    void PinCredentials()
    {
        // An existing pin is kept, so repeated switches never move credentials to a new server.
        if (!string.IsNullOrEmpty(SqlUser) && SqlCredentialServer is null)
            SqlCredentialServer = SqlServer;
    }

    static string? Protect(string? s)
    {
        if (s is null) return null;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // LocalMachine scope lets any account on this machine decrypt, so the service and the
        // desktop window can share secrets. The protected blob is unreadable on another machine.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.LocalMachine));
    }

    static string? Unprotect(string? s)
    {
        if (s is null) return null;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.LocalMachine));
    }
}
