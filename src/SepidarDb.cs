using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuameRo;

/// <summary>The Sepidar databases on one SQL Server; each command runs in one transaction on a connection to its database.</summary>
public sealed class SepidarDb
{
    readonly string server, conn;

    public SepidarDb(string server, string? user, string? password)
    {
        this.server = server;
        var b = new SqlConnectionStringBuilder { DataSource = server };
        if (user is null) b.IntegratedSecurity = true;
        else { b.UserID = user; b.Password = password ?? ""; }
        conn = b.ConnectionString;
    }

    // The tables and columns the writes use (sepidar.md), in Insert's order; "sql6" needs all of them.
    static readonly Dictionary<string, string[]> Sql6 = ("FMK.IDGeneration:TableName,LastId;FMK.FiscalYear:FiscalYearId,Title,StartDate,EndDate,Status;" +
        "ACC.Voucher:VoucherId,FiscalYearRef,Number,Date,Description,Type,State,CreationDate;" +
        "ACC.VoucherItem:VoucherItemId,VoucherRef,RowNumber,AccountSLRef,DLRef,Debit,Credit,Description;" +
        "ACC.Account:AccountId,ParentAccountRef,Code,Title,Type;ACC.DL:DLId,Code,Title,Type,IsActive").Split(';').ToDictionary(x => x.Split(':')[0], x => x.Split(':')[1].Split(','));

    public JsonObject Info() => DiscoverDatabases();

    public JsonObject DiscoverDatabases()
    {
        var (version, names) = Catalog(15);
        var list = new JsonArray();
        foreach (var name in names)
        {
            // An unreadable database is left out; discovery's probe reports it.
            string?[]? id;
            try { id = Identify(name, 15); } catch (SqlException) { continue; }
            if (id is not null) list.Add(new JsonObject { ["name"] = name, ["company"] = id[0], ["softwareVersion"] = id[1] });
        }
        return new JsonObject { ["server"] = server, ["sqlVersion"] = version, ["databases"] = list };
    }

    public DatabaseProbe ProbeForDiscovery(string source, string auth, int priority, int maxDatabases, int connectTimeoutSeconds, Func<bool> overBudget)
    {
        var sw = Stopwatch.StartNew();
        var p = new DatabaseProbe { Server = server, Source = source, Auth = auth, Priority = priority };
        try
        {
            var (version, names) = Catalog(connectTimeoutSeconds);
            (p.Reachable, p.SqlVersion, p.DatabaseCount, p.Truncated) = (true, version, names.Count, names.Count > maxDatabases);
            foreach (var name in names.Take(maxDatabases))
            {
                // Unread databases make the probe truncated: no fallback is then confident.
                if (overBudget()) { p.Truncated = true; break; }
                try
                {
                    if (Identify(name, connectTimeoutSeconds) is { } id) p.Recognized.Add((name, id[0]));
                    else p.Unrecognized.Add(name);
                }
                catch (Exception e) { p.DatabaseErrors.Add((name, DatabaseDiscovery.Short(e))); }
            }
        }
        catch (Exception e) { (p.Error, p.ErrorKind) = (DatabaseDiscovery.Short(e), e is SqlException { Number: 18456 } ? "login_failed" : "unreachable"); }
        p.ElapsedMs = sw.ElapsedMilliseconds;
        return p;
    }

    public static IEnumerable<string> LocalInstances() => new[] { RegistryView.Registry64, RegistryView.Registry32 }
        .SelectMany(v => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v).OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL")?.GetValueNames() ?? [])
        .Select(n => n.ToUpperInvariant() == "MSSQLSERVER" ? "." : @".\" + n).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // The server's version line and its user databases.
    (string, List<string>) Catalog(int timeout) => Use("master", t => (
        One(t, "SELECT @@VERSION")?.ToString()?.Split('\n')[0].Trim() ?? "",
        Rows(t, "SELECT name FROM sys.databases ORDER BY name").Select(r => r[0]!.ToString())
            .Where(n => !new[] { "MASTER", "TEMPDB", "MODEL", "MSDB" }.Contains(n.ToUpperInvariant())).ToList()), timeout: timeout);

    // [company, version] of a Sepidar database, null for another database.
    string?[]? Identify(string db, int timeout) => Use(db, t =>
    {
        var tables = Rows(t, "SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES").Select(r => $"{r[0]}.{r[1]}".ToUpperInvariant()).ToList();
        if (!tables.Contains("FMK.FISCALYEAR") || !tables.Contains("ACC.VOUCHER")) return null;
        string?[] id = [null, null];
        if (tables.Contains("FMK.CONFIGURATION"))
            foreach (var r in Rows(t, "SELECT Name, Value FROM FMK.Configuration WHERE Name = @c OR Name = @v", "@c", "CompanyName", "@v", "Version"))
                id[r[0]!.ToString() == "CompanyName" ? 0 : 1] = r[1]?.ToString();
        return id;
    }, timeout: timeout);

    public string DetectProfile(string db) => Use(db, t =>
    {
        var cols = Rows(t, "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS").Select(r => $"{r[0]}.{r[1]}:{r[2]}".ToUpperInvariant()).ToList();
        return Sql6.All(tc => tc.Value.All(c => cols.Contains($"{tc.Key}:{c}".ToUpperInvariant()))) ? "sql6" : "unknown";
    });

    public JsonNode Capabilities(string db)
    {
        var profile = DetectProfile(db);
        // AutoConnector lets the other commands run on the known layout only.
        var commands = "schema query capabilities" + (profile == "sql6" ? " accounts dls balance recent_vouchers voucher_summary voucher_list voucher_get invoice_prepare post_voucher exec create_fiscal_year" : "");
        return new JsonObject { ["profile"] = profile, ["commands"] = new JsonArray(commands.Split(' ').Select(c => (JsonNode)c).ToArray()) };
    }

    public JsonNode Accounts(string db, string? q) => Use(db, t => Table(t, "SELECT TOP (@top) AccountId id, Code code, Title title, Type type, " +
        "ParentAccountRef parentId FROM ACC.Account WHERE Code LIKE @q OR Title LIKE @q ORDER BY Code", "@top", 500, "@q", Like(q)));

    // With an account: the DLs its voucher rows have used.
    public JsonNode DLs(string db, string? q, string? account) => Use(db, t => Table(t, "SELECT TOP (@top) d.DLId id, d.Code code, d.Title title, " +
        "d.Type type, d.IsActive active FROM ACC.DL d " + (string.IsNullOrWhiteSpace(account) ? "" : "JOIN ACC.VoucherItem i ON i.DLRef = d.DLId AND i.AccountSLRef = @a ") +
        "WHERE d.Code LIKE @q OR d.Title LIKE @q GROUP BY d.DLId, d.Code, d.Title, d.Type, d.IsActive ORDER BY d.Code",
        "@top", 500, "@q", Like(q), "@a", string.IsNullOrWhiteSpace(account) ? 0 : Account(t, account!)[0]));

    public JsonNode Balance(string db, string account, string? dl, string? from, string? to) => Use(db, t =>
    {
        var a = Account(t, account);
        List<object?> args = ["@a", a[0]];
        // A group or general account sums the subsidiaries under it (the tree has three levels).
        var sql = "SELECT ISNULL(SUM(i.Debit), 0), ISNULL(SUM(i.Credit), 0), COUNT(*) FROM ACC.VoucherItem i JOIN ACC.Voucher v ON v.VoucherId = i.VoucherRef " +
            "JOIN ACC.Account s ON s.AccountId = i.AccountSLRef LEFT JOIN ACC.Account g ON g.AccountId = s.ParentAccountRef " +
            "LEFT JOIN ACC.Account r ON r.AccountId = g.ParentAccountRef WHERE (s.AccountId = @a OR g.AccountId = @a OR r.AccountId = @a)";
        if (!string.IsNullOrWhiteSpace(dl)) { sql += " AND i.DLRef = @dl"; args.AddRange(["@dl", Dl(t, dl!)]); }
        var r = Rows(t, sql + Range(from, to, args), [.. args])[0];
        decimal debit = Convert.ToDecimal(r[0]), credit = Convert.ToDecimal(r[1]);
        return new JsonObject
        {
            ["account"] = account, ["title"] = $"{a[1]}", ["debit"] = Num(debit), ["credit"] = Num(credit), ["balance"] = Num(debit - credit), ["rows"] = Convert.ToInt32(r[2]),
        };
    });

    public JsonNode RecentVouchers(string db, int count) => VoucherList(db, new JsonObject { ["pageSize"] = count })["vouchers"]!.DeepClone();

    public JsonNode VoucherList(string db, JsonObject p) => Use(db, t =>
    {
        List<object?> args = [];
        var where = Range(p["from"]?.ToString(), p["to"]?.ToString(), args);
        if (p["fiscalYearId"] is { } fy) { where += " AND v.FiscalYearRef = @fy"; args.AddRange(["@fy", Int(fy)]); }
        if (p["q"]?.ToString() is { Length: > 0 } q) { where += " AND v.Description LIKE @q"; args.AddRange(["@q", Like(q)]); }
        int page = Math.Max(1, p["page"] is { } pg ? Int(pg) : 1), size = Math.Max(1, Math.Min(p["pageSize"] is { } ps ? Int(ps) : 50, 500));
        // Paged by TOP and skipping; one row past the page tells whether another follows.
        var rows = Vouchers(t, where, args, page * size + 1);
        for (int i = 0; i < (page - 1) * size && rows.Count > 0; i++) rows.RemoveAt(0);
        bool more = rows.Count > size;
        if (more) rows.RemoveAt(size);
        return new JsonObject { ["page"] = page, ["pageSize"] = size, ["more"] = more, ["vouchers"] = rows };
    });

    public JsonNode VoucherGet(string db, JsonObject p) => Use(db, t =>
    {
        var v = (p["id"] is { } id ? Vouchers(t, " AND v.VoucherId = @id", ["@id", Int(id)], 1)
            : p["number"] is { } n && p["fiscalYearId"] is { } fy ? Vouchers(t, " AND v.Number = @n AND v.FiscalYearRef = @fy", ["@n", Int(n), "@fy", Int(fy)], 1)
            : throw new AgentError("شناسهٔ سند، یا شماره و سال مالی آن لازم است")).FirstOrDefault()?.DeepClone().AsObject() ?? throw new AgentError("سند پیدا نشد");
        v["items"] = Table(t, "SELECT i.RowNumber rowNumber, a.Code account, a.Title accountTitle, d.Code dl, d.Title dlTitle, i.Debit debit, " +
            "i.Credit credit, i.Description description FROM ACC.VoucherItem i JOIN ACC.Account a ON a.AccountId = i.AccountSLRef " +
            "LEFT JOIN ACC.DL d ON d.DLId = i.DLRef WHERE i.VoucherRef = @v ORDER BY i.RowNumber", "@v", (int)v["id"]!);
        return v;
    });

    // Voucher headers with their totals, newest first.
    static JsonArray Vouchers(SqlTransaction t, string where, List<object?> args, int top) => Table(t, "SELECT TOP (@top) v.VoucherId id, v.Number number, " +
        "v.Date date, v.Description description, v.FiscalYearRef fiscalYearId, f.Title fiscalYear, v.Type type, v.State state, ISNULL(SUM(i.Debit), 0) total " +
        "FROM ACC.Voucher v JOIN FMK.FiscalYear f ON f.FiscalYearId = v.FiscalYearRef LEFT JOIN ACC.VoucherItem i ON i.VoucherRef = v.VoucherId" +
        (where.Length > 0 ? " WHERE" + where.Substring(4) : "") + " GROUP BY v.VoucherId, v.Number, v.Date, v.Description, v.FiscalYearRef, f.Title, " +
        "v.Type, v.State ORDER BY v.Date DESC, v.VoucherId DESC", [.. args, "@top", top]);

    public JsonNode VoucherSummary(string db) => Use(db, t =>
    {
        var years = Table(t, "SELECT f.FiscalYearId id, f.Title title, f.StartDate startDate, f.EndDate endDate, COUNT(v.VoucherId) vouchers, " +
            "MIN(v.Date) firstDate, MAX(v.Date) lastDate FROM FMK.FiscalYear f LEFT JOIN ACC.Voucher v ON v.FiscalYearRef = f.FiscalYearId " +
            "GROUP BY f.FiscalYearId, f.Title, f.StartDate, f.EndDate ORDER BY f.StartDate");
        // Totals take a second query: joining the rows above would multiply the count.
        var sums = Rows(t, "SELECT v.FiscalYearRef, SUM(i.Debit), SUM(i.Credit) FROM ACC.Voucher v JOIN ACC.VoucherItem i ON i.VoucherRef = v.VoucherId GROUP BY v.FiscalYearRef");
        foreach (var y in years)
        {
            var s = sums.FirstOrDefault(r => Convert.ToInt32(r[0]) == (int)y!["id"]!) ?? [null, 0, 0];
            y!["debit"] = Num(Convert.ToDecimal(s[1]));
            y["credit"] = Num(Convert.ToDecimal(s[2]));
        }
        return years;
    });

    // Tables are named with or without their schema; none named: every table (of the schema, when given).
    public JsonNode Schema(string db, string? tables, string? schema) => Use(db, t =>
    {
        var want = $"{tables}".ToUpperInvariant().Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        return new JsonArray(Rows(t, "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS " +
            "ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION").GroupBy(r => $"{r[0]}.{r[1]}")
            .Where(g => (schema is not { Length: > 0 } || g.Key.StartsWith(schema.Trim() + ".", StringComparison.OrdinalIgnoreCase))
                && (want.Length == 0 || want.Contains(g.Key.ToUpperInvariant()) || want.Contains(g.Key.Split('.')[1].ToUpperInvariant())))
            .Select(g => (JsonNode)new JsonObject { ["table"] = g.Key, ["columns"] = new JsonArray(g.Select(r => (JsonNode)$"{r[2]} {r[3]}{(r[4] is "YES" ? " null" : "")}").ToArray()) })
            .ToArray());
    });

    static readonly Regex Writes = new(@"\b(insert|update|delete|merge|drop|alter|create|truncate|exec\w*|into|grant|revoke|deny|backup|restore|dbcc|shutdown|kill|waitfor|open\w+|bulk)\b", RegexOptions.IgnoreCase);

    public JsonNode Query(string db, string sql, int maxRows)
    {
        var s = sql.Trim().TrimEnd(';');
        // One plain SELECT only; the transaction it runs in is rolled back besides.
        if (!Regex.IsMatch(s, @"^select\b", RegexOptions.IgnoreCase) || s.Contains(';') || Writes.IsMatch(s))
            throw new AgentError("فقط یک دستور SELECT خواندنی مجاز است");
        return Use(db, t => { using var r = Cmd(t, s, []).ExecuteReader(); return Grid(r, maxRows); });
    }

    public JsonNode Exec(string db, string sql, int maxRows, bool commit)
    {
        if (string.IsNullOrWhiteSpace(sql)) throw new AgentError("دستور SQL خالی است");
        return Use(db, t =>
        {
            using var r = Cmd(t, sql, []).ExecuteReader();
            var result = r.FieldCount > 0 ? Grid(r, maxRows) : new JsonObject();
            while (r.NextResult()) { }
            r.Close();
            result["rowsAffected"] = Math.Max(0, r.RecordsAffected);
            result["committed"] = commit;
            return result;
        }, commit);
    }

    public JsonNode InvoiceDiagnostics(string db)
    {
        var profile = DetectProfile(db);
        var company = Identify(db, 15)?[0];
        return Use(db, t =>
        {
            var r = new JsonObject
            {
                ["company"] = company, ["profile"] = profile, ["canPrepare"] = profile == "sql6",
                ["fiscalYears"] = Table(t, "SELECT FiscalYearId id, Title title, StartDate startDate, EndDate endDate FROM FMK.FiscalYear ORDER BY StartDate"),
                ["saleTypes"] = Table(t, "SELECT SaleTypeId id, Title title FROM SLS.SaleType ORDER BY SaleTypeId"),
            };
            foreach (var k in "customers:GNR.Party items:INV.Item stocks:INV.Stock".Split(' '))
                r[k.Split(':')[0]] = Convert.ToInt32(One(t, "SELECT COUNT(*) FROM " + k.Split(':')[1]));
            r["recentInvoices"] = Table(t, "SELECT TOP (@top) i.InvoiceId id, i.Number number, i.Date date, p.Name customerName, p.LastName customerLastName, " +
                "i.Price price FROM SLS.Invoice i LEFT JOIN GNR.Party p ON p.PartyId = i.CustomerPartyRef ORDER BY i.Date DESC, i.InvoiceId DESC", "@top", 5);
            return r;
        });
    }

    public JsonNode PrepareInvoice(string db, JsonObject p)
    {
        var d = InvoiceDraft.Parse(p);
        return Use(db, t =>
        {
            void Need(string what, string table, int id, string and = "")
            {
                if (Convert.ToInt32(One(t, $"SELECT COUNT(*) FROM {table} WHERE {table.Split('.')[1]}Id = @id{and}", "@id", id, "@d", d.Date)) == 0)
                    throw new AgentError($"{what} با شناسهٔ {id} پیدا نشد");
            }
            Need("مشتری", "GNR.Party", d.CustomerId);
            Need("نوع فروش", "SLS.SaleType", d.SaleTypeId);
            Need("سال مالیِ دربرگیرندهٔ تاریخ فاکتور", "FMK.FiscalYear", d.FiscalYearId, " AND StartDate <= @d AND EndDate >= @d");
            foreach (var l in d.Lines)
            {
                Need("کالا", "INV.Item", l.ItemId);
                if (l.StockId is { } s) Need("انبار", "INV.Stock", s);
            }
            return d.Preview();
        });
    }

    public JsonNode PostVoucher(string db, JsonObject p, bool commit)
    {
        var date = Jalali.Parse(p["date"]?.ToString() ?? throw new AgentError("تاریخ سند لازم است")).Date;
        var description = p["description"]?.ToString() ?? "";
        if (p["items"] is not JsonArray { Count: > 0 } items) throw new AgentError("سند باید دست کم یک ردیف داشته باشد");
        var rows = items.Select((n, i) =>
        {
            decimal Amount(string k) => n![k] is not { } v ? 0
                : decimal.TryParse(v.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) && m >= 0 ? m : -1;
            decimal debit = Amount("debit"), credit = Amount("credit");
            if (debit < 0 || credit < 0 || debit > 0 == credit > 0) throw new AgentError($"ردیف {i + 1} باید فقط بدهکار یا فقط بستانکار مثبت داشته باشد");
            return (Account: $"{n!["account"]}", Dl: $"{n["dl"]}", Debit: debit, Credit: credit, Description: n["description"]?.ToString() ?? description);
        }).ToList();
        decimal total = rows.Sum(r => r.Debit), credits = rows.Sum(r => r.Credit);
        if (total != credits) throw new AgentError($"سند تراز نیست: جمع بدهکار {total:N0} و جمع بستانکار {credits:N0} ریال است");

        return Use(db, t =>
        {
            var fy = Rows(t, "SELECT FiscalYearId, Title FROM FMK.FiscalYear WHERE StartDate <= @d AND EndDate >= @d", "@d", date).FirstOrDefault()
                ?? throw new AgentError("برای تاریخ " + Jalali.ToJalali(date) + " سال مالی تعریف نشده است");
            int number = Convert.ToInt32(One(t, "SELECT ISNULL(MAX(Number), 0) FROM ACC.Voucher WHERE FiscalYearRef = @f", "@f", fy[0])) + 1;
            int id = NextIds(t, "ACC.Voucher", 1), itemId = NextIds(t, "ACC.VoucherItem", rows.Count);
            // Type 1 general, State 1 temporary (unchecked): as Sepidar enters a voucher.
            Insert(t, "ACC.Voucher", id, fy[0], number, date, description, 1, 1, DateTime.Now);
            for (int i = 0; i < rows.Count; i++)
            {
                // An error here rolls the whole voucher back.
                var a = Account(t, rows[i].Account);
                if (Convert.ToInt32(a[2]) != 3) throw new AgentError($"حساب {rows[i].Account} معین نیست؛ سند فقط روی حساب معین ثبت می‌شود");
                Insert(t, "ACC.VoucherItem", itemId + i, id, i + 1, a[0], rows[i].Dl.Trim() == "" ? null : Dl(t, rows[i].Dl), rows[i].Debit, rows[i].Credit, rows[i].Description);
            }
            return new JsonObject
            {
                ["id"] = id, ["number"] = number, ["fiscalYear"] = $"{fy[1]}", ["date"] = Jalali.ToJalali(date),
                ["description"] = description, ["total"] = Num(total), ["committed"] = commit,
            };
        }, commit);
    }

    public JsonNode CreateFiscalYear(string db, int year, bool commit)
    {
        if (year is < 1300 or > 1600) throw new AgentError("سال مالی باید سال شمسی چهاررقمی باشد");
        var (from, to) = Jalali.YearBounds(year);
        // Persian digits, as Sepidar titles its years.
        var title = "سال مالی " + string.Concat($"{year}".Select(c => (char)(c + '۰' - '0')));
        return Use(db, t =>
        {
            if (Convert.ToInt32(One(t, "SELECT COUNT(*) FROM FMK.FiscalYear WHERE StartDate <= @to AND EndDate >= @from", "@to", to, "@from", from)) > 0)
                throw new AgentError(title + " یا سالی هم‌پوشان با آن از قبل تعریف شده است");
            int id = NextIds(t, "FMK.FiscalYear", 1);
            // Status 1: an open year that vouchers can be entered in.
            Insert(t, "FMK.FiscalYear", id, title, from, to, 1);
            return new JsonObject { ["id"] = id, ["title"] = title, ["startDate"] = Jalali.ToJalali(from), ["endDate"] = Jalali.ToJalali(to), ["committed"] = commit };
        }, commit);
    }

    // f in one transaction on a connection to db: committed only when asked, else rolled back.
    T Use<T>(string db, Func<SqlTransaction, T> f, bool commit = false, int timeout = 15)
    {
        using var c = new SqlConnection(new SqlConnectionStringBuilder(conn) { InitialCatalog = db, ConnectTimeout = timeout }.ConnectionString);
        c.Open();
        using var t = c.BeginTransaction();
        var result = f(t);
        if (commit) t.Commit(); else t.Rollback();
        return result;
    }

    static SqlCommand Cmd(SqlTransaction t, string sql, object?[] args)
    {
        var k = new SqlCommand(sql, t.Connection, t);
        for (int i = 0; i < args.Length; i += 2) k.Parameters.AddWithValue((string)args[i]!, args[i + 1] ?? DBNull.Value);
        return k;
    }

    static void Insert(SqlTransaction t, string table, params object?[] values) =>
        One(t, $"INSERT INTO {table} ({string.Join(", ", Sql6[table])}) VALUES (@{string.Join(", @", Sql6[table])})", Sql6[table].Zip(values, (c, v) => new[] { "@" + c, v }).SelectMany(x => x).ToArray());

    static object? One(SqlTransaction t, string sql, params object?[] args)
    {
        using var k = Cmd(t, sql, args);
        return k.ExecuteScalar() is { } v and not DBNull ? v : null;
    }

    static List<object?[]> Rows(SqlTransaction t, string sql, params object?[] args)
    {
        using var r = Cmd(t, sql, args).ExecuteReader();
        var rows = new List<object?[]>();
        while (r.Read()) rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray());
        return rows;
    }

    // Rows as objects named by the column aliases; dates also in Jalali.
    static JsonArray Table(SqlTransaction t, string sql, params object?[] args)
    {
        var list = new JsonArray();
        using var r = Cmd(t, sql, args).ExecuteReader();
        while (r.Read())
        {
            var o = new JsonObject();
            for (int i = 0; i < r.FieldCount; i++)
            {
                string name = r.GetName(i);
                o[name] = Val(r.GetValue(i));
                // MIN/MAX of a date may come back as text; the alias says it is a date.
                if (!r.IsDBNull(i) && name.EndsWith("date", StringComparison.OrdinalIgnoreCase))
                {
                    var d = Convert.ToDateTime(r.GetValue(i), CultureInfo.InvariantCulture);
                    (o[name], o[name + "Jalali"]) = (Val(d.Date), Jalali.ToJalali(d));
                }
            }
            list.Add(o);
        }
        return list;
    }

    static JsonObject Grid(SqlDataReader r, int max)
    {
        var rows = new JsonArray();
        bool truncated = false;
        while (r.Read() && !(truncated = rows.Count == (max > 0 ? max : 500)))
            rows.Add(new JsonArray(Enumerable.Range(0, r.FieldCount).Select(i => Val(r.GetValue(i))).ToArray()));
        return new JsonObject
        {
            ["columns"] = new JsonArray(Enumerable.Range(0, r.FieldCount).Select(i => (JsonNode)r.GetName(i)).ToArray()),
            ["rows"] = rows, ["truncated"] = truncated,
        };
    }

    static JsonNode? Val(object v) => v switch
    {
        DBNull => null, decimal m => Num(m), bool b => b, int i => i, long l => l, double f => f,
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };

    // decimal(19,4) keeps four places; dividing by 1.000… drops the trailing zeros.
    static JsonNode Num(decimal m) => m / 1.000000000000000000000000000000000m;

    static string Like(string? q) => "%" + q?.Trim() + "%";

    static int Int(JsonNode n) => int.TryParse(n.ToString(), out var v) ? v : throw new AgentError("عدد صحیح نامعتبر: " + n);

    // Bounds on v.Date, the last day included.
    static string Range(string? from, string? to, List<object?> args)
    {
        var sql = "";
        if (!string.IsNullOrWhiteSpace(from)) { sql += " AND v.Date >= @from"; args.AddRange(["@from", Jalali.Parse(from!)]); }
        if (!string.IsNullOrWhiteSpace(to)) { sql += " AND v.Date < @to"; args.AddRange(["@to", Jalali.Parse(to!).AddDays(1)]); }
        return sql;
    }

    // [id, title, type] of the account with this code.
    static object?[] Account(SqlTransaction t, string code) =>
        Rows(t, "SELECT AccountId, Title, Type FROM ACC.Account WHERE Code = @c", "@c", code.Trim()).FirstOrDefault()
        ?? throw new AgentError($"حساب با کد «{code}» پیدا نشد");

    static object Dl(SqlTransaction t, string code) =>
        One(t, "SELECT DLId FROM ACC.DL WHERE Code = @c", "@c", code.Trim()) ?? throw new AgentError($"تفصیلی با کد «{code}» پیدا نشد");

    // The first of n new ids from FMK.IDGeneration; updating before reading locks the counter until the transaction ends.
    static int NextIds(SqlTransaction t, string table, int n)
    {
        One(t, "UPDATE FMK.IDGeneration SET LastId = LastId + @n WHERE TableName = @t", "@n", n, "@t", table);
        return Convert.ToInt32(One(t, "SELECT LastId FROM FMK.IDGeneration WHERE TableName = @t", "@t", table)
            ?? throw new AgentError("شمارندهٔ شناسهٔ " + table + " در FMK.IDGeneration نیست")) - n + 1;
    }
}
