using System.Globalization;
using System.Text.Json.Nodes;

namespace QuameRo.Tests;

/// <summary>SepidarDb against the SQL stand-in's sample company, through the connector as the program joins them.</summary>
public class SepidarDbTests
{
    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;
    /// <summary>
    /// Server, user and password each come from an environment variable with a built-in fallback;
    /// an explicit password overrides the variable, which the discovery test uses to force a failed
    /// login.
    /// </summary>
    static SepidarDb Db(string? password = null) =>
        new(Env("KSA_SQL_SERVER", "127.0.0.1,1433"), Env("KSA_SQL_USER", "sa"), password ?? Env("KSA_SQL_PASSWORD", "Stub-Pass-1"));

    /// <summary>
    /// Payload defaults to an empty object and commit to false, so a write command given no flag
    /// runs only as a preview.
    /// </summary>
    static JsonNode Run(string type, JsonObject? p = null, bool commit = false, string? db = null) =>
        AccountingConnectors.Create("auto", Db()).Execute(type, db ?? Stubs.Db, p ?? new JsonObject(), commit);

    /// <summary>
    /// Assert.Throws fails the test unless exactly an AgentError is thrown, then hands back its
    /// message.
    /// </summary>
    static string Refused(string type, JsonObject? p = null, bool commit = false, string? db = null) =>
        Assert.Throws<AgentError>(() => Run(type, p, commit, db)).Message;

    /// <summary>
    /// Parsing with the invariant culture keeps decimals readable while a test has switched the
    /// thread to another culture.
    /// </summary>
    static decimal D(JsonNode? n) => decimal.Parse(n!.ToString(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the first column of the first row, so the SQL must return at least one row.
    /// </summary>
    static decimal Scalar(string sql) => D(Run("query", new JsonObject { ["sql"] = sql })["rows"]![0]![0]);

    /// <summary>
    /// With no rows the items array is empty, which the empty-voucher refusal below relies on.
    /// </summary>
    static JsonObject Voucher(string date, params (string Account, decimal Debit, decimal Credit)[] rows) => new()
    {
        ["date"] = date, ["description"] = "سند آزمون",
        ["items"] = new JsonArray(rows.Select(r => (JsonNode)new JsonObject { ["account"] = r.Account, ["debit"] = r.Debit, ["credit"] = r.Credit }).ToArray()),
    };

    // The open year 1403 gets the tests' vouchers; the closed year 1402 keeps the seed's figures.
    [Fact]
    public void Reads_answer_the_sample_companys_figures()
    {
        // A name search returns matching accounts by code, the parent 11 included.
        Assert.Equal(["11", "1102", "1103"], Run("accounts", new JsonObject { ["q"] = "بانک" }).AsArray().Select(a => a!["code"]!.ToString()));
        Assert.Equal(["10001", "10002"], Run("dls", new JsonObject { ["account"] = "1201" }).AsArray().Select(a => a!["code"]!.ToString()));

        // The range mixes a Jalali start with a Gregorian end, so balance accepts both forms; the
        // balance is debit minus credit, 585000000 − 90000000 = 495000000.
        var balance = Run("balance", new JsonObject { ["account"] = "11", ["from"] = "1402/01/01", ["to"] = "2024-03-19" });
        Assert.Equal((585000000m, 90000000m, 495000000m), (D(balance["debit"]), D(balance["credit"]), D(balance["balance"])));
        Assert.Contains("پیدا نشد", Refused("balance", new JsonObject { ["account"] = "9999" }));

        // The year is picked by its title rather than its position in the summary.
        var year = Run("voucher_summary").AsArray().First(y => y!["title"]!.ToString() == "سال مالی ۱۴۰۲")!;
        Assert.Equal((6m, 940000000m, "1402/12/09"), (D(year["vouchers"]), D(year["debit"]), year["lastDateJalali"]!.ToString()));

        // Page 2 with two per page skips the first two vouchers and yields numbers 4 then 3, so
        // the list runs newest first, and more stays true while vouchers remain past this page.
        var page = Run("voucher_list", new JsonObject { ["fiscalYearId"] = 1, ["page"] = 2, ["pageSize"] = 2 });
        Assert.Equal(["4", "3"], page["vouchers"]!.AsArray().Select(v => v!["number"]!.ToString()));
        Assert.True((bool)page["more"]!);

        var voucher = Run("voucher_get", new JsonObject { ["number"] = 3, ["fiscalYearId"] = 1 });
        Assert.Equal(("فروش کالا به فروشگاه آفتاب", 145000000m, 4), (voucher["description"]!.ToString(), D(voucher["total"]), voucher["items"]!.AsArray().Count));
        Assert.Equal("10001", voucher["items"]![0]!["dl"]!.ToString());
    }

    [Fact]
    public void Query_reads_and_refuses_anything_else()
    {
        // maxRows 3 cuts the result at three rows and sets truncated.
        var r = Run("query", new JsonObject { ["sql"] = "SELECT Code FROM ACC.Account WHERE Type = 1 ORDER BY Code", ["maxRows"] = 3 });
        Assert.Equal(["1", "2", "3"], r["rows"]!.AsArray().Select(x => x![0]!.ToString()));
        Assert.True((bool)r["truncated"]!);
        // A bare DELETE, a SELECT followed by a DELETE in one batch, and SELECT INTO are each
        // refused, with a message that names SELECT.
        foreach (var sql in new[] { "DELETE FROM ACC.Voucher", "SELECT 1 DELETE FROM ACC.Voucher", "SELECT * INTO X FROM ACC.DL" })
            Assert.Contains("SELECT", Refused("query", new JsonObject { ["sql"] = sql }));
    }

    [Fact]
    public void Schema_capabilities_and_invoices_describe_the_company()
    {
        // Single fails unless exactly one table matches; its columns come back as "name type"
        // strings.
        var table = Run("schema", new JsonObject { ["tables"] = "ACC.Voucher" }).AsArray().Single()!;
        Assert.Contains("FiscalYearRef int", table["columns"]!.AsArray().Select(c => c!.ToString()));
        Assert.Equal("sql6", Run("capabilities")["profile"]!.ToString());

        // InvoiceDiagnostics is called on SepidarDb directly, not through the connector.
        var diagnostics = Db().InvoiceDiagnostics(Stubs.Db);
        Assert.Equal(("شرکت نمونه سپیدار", 2, 5), (diagnostics["company"]!.ToString(), diagnostics["saleTypes"]!.AsArray().Count, (int)diagnostics["items"]!));

        JsonObject Invoice(int item) => new()
        {
            ["date"] = "2024-05-01", ["currency"] = "IRR", ["customerId"] = 1, ["fiscalYearId"] = 2, ["saleTypeId"] = 1,
            ["items"] = new JsonArray(new JsonObject { ["itemId"] = item, ["stockId"] = 1, ["quantity"] = 2, ["fee"] = 1500000 }),
        };
        // The preview keeps the Gregorian date it validated, whatever calendar the thread's culture uses.
        var culture = CultureInfo.CurrentCulture;
        // ar-SA's default calendar is not Gregorian, so a date formatted with the current culture
        // would come out in another calendar.
        CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
        try
        {
            var preview = Run("invoice_prepare", Invoice(1));
            // Total is quantity times fee, 2 × 1500000 = 3000000.
            Assert.Equal((3000000m, "2024-05-01"), (D(preview["total"]), preview["date"]!.ToString()));
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // Item 9 gives a refusal whose message holds the word for goods.
        Assert.Contains("کالا", Refused("invoice_prepare", Invoice(9)));
    }

    [Fact]
    public void Committed_voucher_is_numbered_next_in_its_year_and_listed_first()
    {
        // The expected number is read from the database, since committed vouchers from earlier
        // runs keep raising it.
        var next = Scalar("SELECT MAX(Number) FROM ACC.Voucher WHERE FiscalYearRef = 2") + 1;
        // Commit is true, so this voucher stays in the database.
        var posted = Run("post_voucher", Voucher("1403/12/30", ("1101", 7000, 0), ("1102", 0, 7000)), commit: true);
        Assert.Equal((next, "سال مالی ۱۴۰۳", 7000m, true), (D(posted["number"]), posted["fiscalYear"]!.ToString(), D(posted["total"]), (bool)posted["committed"]!));
        // Asking for one recent voucher gives the newest, which must be the one just posted.
        var recent = Run("recent_vouchers", new JsonObject { ["count"] = 1 })[0]!;
        Assert.Equal((posted["id"]!.ToString(), "1403/12/30"), (recent["id"]!.ToString(), recent["dateJalali"]!.ToString()));
        // DeepClone is needed because a JsonNode can have only one parent, and the id already
        // belongs to the posted result.
        Assert.Equal(2, Run("voucher_get", new JsonObject { ["id"] = posted["id"]!.DeepClone() })["items"]!.AsArray().Count);
    }

    [Fact]
    public void Previews_run_the_writes_and_leave_nothing()
    {
        // The sum of every LastId moves whenever an id is handed out, so an unchanged sum shows
        // the previews allocated nothing that stayed.
        const string state = "SELECT SUM(LastId) FROM FMK.IDGeneration";
        decimal ids = Scalar(state), vouchers = Scalar("SELECT COUNT(*) FROM ACC.Voucher"), years = Scalar("SELECT COUNT(*) FROM FMK.FiscalYear");
        // A Gregorian date in the open year is numbered in fiscal year 2 like a Jalali one.
        var preview = Run("post_voucher", Voucher("2024-06-01", ("1101", 100, 0), ("1102", 0, 100)));
        Assert.Equal(Scalar("SELECT MAX(Number) FROM ACC.Voucher WHERE FiscalYearRef = 2") + 1, D(preview["number"]));

        // One row is reported affected, yet committed is false, and the title check at the end
        // shows the update was undone.
        var exec = Run("exec", new JsonObject { ["sql"] = "UPDATE ACC.DL SET Title = 'x' WHERE Code = '10004'" });
        Assert.Equal((1m, false), (D(exec["rowsAffected"]), (bool)exec["committed"]!));

        // The year after the last one, whatever earlier runs have committed.
        var last = DateTime.Parse(Run("voucher_summary").AsArray().Last()!["endDate"]!.ToString(), CultureInfo.InvariantCulture);
        // The day after the last year's end falls in the next Persian year, whatever years earlier
        // runs created.
        var year = new PersianCalendar().GetYear(last.AddDays(1));
        var created = Run("create_fiscal_year", new JsonObject { ["year"] = year });
        // The title writes the year in Persian digits, each ASCII digit shifted by the offset from
        // '0' to '۰', so 1404 becomes ۱۴۰۴.
        Assert.Equal("سال مالی " + string.Concat($"{year}".Select(c => (char)(c + '۰' - '0'))), created["title"]!.ToString());

        // After three previews the id counters, voucher count and year count are all as before.
        Assert.Equal((ids, vouchers, years), (Scalar(state), Scalar("SELECT COUNT(*) FROM ACC.Voucher"), Scalar("SELECT COUNT(*) FROM FMK.FiscalYear")));
        Assert.Equal("صنایع نوین", Run("dls", new JsonObject { ["q"] = "10004" })[0]!["title"]!.ToString());
    }

    [Fact]
    public void Bad_writes_are_refused_and_leave_nothing()
    {
        var vouchers = Scalar("SELECT COUNT(*) FROM ACC.Voucher");
        // Debits of 5000 against credits of 4000 are refused as unbalanced.
        Assert.Contains("تراز", Refused("post_voucher", Voucher("1403/05/01", ("1101", 5000, 0), ("1102", 0, 4000))));
        Assert.Contains("ردیف", Refused("post_voucher", Voucher("1403/05/01")));
        // An unknown account is refused even when committing, with its code in the message.
        Assert.Contains("9999", Refused("post_voucher", Voucher("1403/05/01", ("9999", 5000, 0), ("1102", 0, 5000)), commit: true));
        // Account 11 is refused for posting, though the search above lists it.
        Assert.Contains("معین", Refused("post_voucher", Voucher("1403/05/01", ("11", 5000, 0), ("1102", 0, 5000)), commit: true));
        // A date in 1390 is refused with a message about the fiscal year.
        Assert.Contains("سال مالی", Refused("post_voucher", Voucher("1390/05/01", ("1101", 5000, 0), ("1102", 0, 5000))));
        // Year 1402 already exists, so creating it is refused.
        Assert.Contains("از قبل", Refused("create_fiscal_year", new JsonObject { ["year"] = 1402 }, commit: true));
        // No refused call, committed or not, added a voucher.
        Assert.Equal(vouchers, Scalar("SELECT COUNT(*) FROM ACC.Voucher"));
    }

    [Fact]
    public void Another_database_keeps_reads_but_refuses_writes()
    {
        // A database other than Stubs.Db still answers read queries.
        Assert.Equal(3m, D(Run("query", new JsonObject { ["sql"] = "SELECT COUNT(*) FROM Employee" }, db: "Payroll")["rows"]![0]![0]));
        Assert.Contains("روش ثبت", Refused("post_voucher", Voucher("1403/05/01", ("1101", 5000, 0), ("1102", 0, 5000)), db: "Payroll"));
    }

    [Fact]
    public void Discovery_recognizes_sepidar_databases_only()
    {
        // Only the sample company's database is reported, with its company and software version.
        var found = Db().DiscoverDatabases()["databases"]!.AsArray();
        Assert.Equal(["SepidarDemo/شرکت نمونه سپیدار/3.0.5"], found.Select(d => $"{d!["name"]}/{d["company"]}/{d["softwareVersion"]}"));

        // The probe sorts databases into recognized ones with their company and unrecognized
        // names.
        var probe = Db().ProbeForDiscovery("configured", "sql_login", 0, 200, 5, () => false);
        Assert.True(probe.Reachable);
        Assert.Equal(["SepidarDemo/شرکت نمونه سپیدار"], probe.Recognized.Select(r => r.Name + "/" + r.Company));
        Assert.Contains("Payroll", probe.Unrecognized);

        // With a wrong password the probe reports the server unreachable and carries an error
        // instead of throwing.
        var wrong = Db("wrong-password").ProbeForDiscovery("registry", "sql_login", 1, 200, 5, () => false);
        Assert.False(wrong.Reachable);
        Assert.NotNull(wrong.Error);
    }
}
