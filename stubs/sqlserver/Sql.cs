// Stand-in for SQL Server (a host this machine lacks): the one place where T-SQL is rewritten to SQLite and run.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

// One statement's outcome: columns and rows, and for INSERT/UPDATE/DELETE the rows changed (else -1) and TDS's command code.
record Res(string[] Names, string?[] Decl, List<object?[]> Rows, long Count, int Cmd);

class SqlError(int number, string message) : Exception(message) { public int Number = number; }

sealed class Db : IDisposable
{
    readonly string name;
    readonly SqliteConnection c;
    readonly sqlite3 h;

    public Db(string db)
    {
        name = db;
        c = new SqliteConnection($"Data Source={Stub.File(db)};Mode=ReadWrite;Pooling=False"); // not pooled: closing must roll back
        c.Open();
        h = c.Handle!;
        // A locked database makes a statement fail after 10 seconds here, while SQL Server by
        // default waits for a lock without limit.
        raw.sqlite3_busy_timeout(h, 10000);
    }

    // "decimal(19,4)" is ("decimal", 19, 4), "nvarchar(max)" ("nvarchar", -1, 0); no size is 0.
    public static (string T, int P, int S) Type(string? d)
    {
        var m = Regex.Match(d ?? "", @"^\s*(\w*)\W*(\d+|max)?\W*(\d*)", RegexOptions.IgnoreCase);
        int.TryParse(m.Groups[3].Value, out var s);
        return (m.Groups[1].Value.ToLowerInvariant(), m.Groups[2].Value == "" ? 0 : int.TryParse(m.Groups[2].Value, out var p) ? p : -1, s);
    }

    public bool InTx => raw.sqlite3_get_autocommit(h) == 0;
    public void Dispose() => c.Dispose();
    public void Exec(string sql, Dictionary<string, object?>? ps = null) => Raw(sql, ps ?? [], _ => { });

    public void Run(string tsql, Dictionary<string, object?> ps, Action<Res> each)
    {
        var sql = Rewrite(tsql, out var info);
        if (info) Refresh();
        Raw(sql, ps, each);
    }

    // A table's schema is the comment after its name in its CREATE text ("CREATE TABLE Voucher/*ACC*/(...)"); none: dbo.
    List<(string Schema, string Name)> Tables()
    {
        var r = new List<(string, string)>();
        Raw("SELECT name, sql FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name", [], x => r.AddRange(
            x.Rows.Select(w => (Regex.Match((string)w[1]!, @"^[^(]*/\*(\w+)\*/") is { Success: true } m ? m.Groups[1].Value : "dbo", (string)w[0]!))));
        return r;
    }

    static readonly Regex Lits = new(@"\bN'(?:[^']|'')*'|'(?:[^']|'')*'|--[^\n]*|/\*[\s\S]*?\*/");
    /// <summary>
    /// A three-part name such as db.dbo.T is not mapped: its first pair is looked up as schema and
    /// table, and no match may start after a dot. SQL Server resolves such names.
    /// </summary>
    static readonly Regex Names = new(@"(?<![\w.\]@\u0001])(?:\[(\w+)\]|(\w+))\.(?:\[(\w+)\]|(\w+))");
    /// <summary>
    /// Only a SELECT's TOP becomes LIMIT, while SQL Server also takes TOP in INSERT, UPDATE and
    /// DELETE.
    /// </summary>
    static readonly Regex Top = new(@"\(|\)|;|\bSELECT\s+(DISTINCT\s+)?TOP\s*(\((?:[^()]|\([^()]*\))*\)|[@\w]+)", RegexOptions.IgnoreCase);

    string Rewrite(string sql, out bool info)
    {
        // String literals and comments are set aside first, so that nothing below touches their text.
        var lits = new List<string>();
        string L(string t) { lits.Add(t); return $"\u0001{lits.Count - 1}\u0002"; }
        var s = Lits.Replace(sql, m => m.Value[0] is '-' or '/' ? " " : L(m.Value.TrimStart('N', 'n')));
        // LEN becomes LENGTH, which also counts the trailing spaces that SQL Server's LEN drops.
        // GETDATE() becomes text of the local time to the second, fixed at rewrite, where SQL
        // Server gives a datetime with milliseconds. @@VERSION is a fixed string.
        foreach (var (p, to) in new[]
        {
            (@"\bISNULL\s*\(", "IFNULL("), (@"\bLEN\s*\(", "LENGTH("), (@"\bWITH\s*\(\s*NOLOCK\s*\)", ""),
            (@"\bGETDATE\s*\(\s*\)", L($"'{DateTime.Now:yyyy-MM-dd HH:mm:ss}'")),
            ("@@VERSION", L($"'Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (stand-in on SQLite {raw.sqlite3_libversion().utf8_to_string()})'")),
            (@"\bDB_NAME\s*\(\s*\)", L($"'{name}'")),
            (@"\bAS\s+(datetime2?|date|smalldatetime)\s*(\(\s*\d+\s*\))?\s*\)", "AS TEXT)"), // SQLite would make a number of it: dates stay text
        }) s = Regex.Replace(s, p, to, RegexOptions.IgnoreCase);

        // schema.Table and [schema].[Table] to the SQLite table; INFORMATION_SCHEMA.X and sys.X to temp tables made from the schema.
        var map = Tables().ToDictionary(t => t.Schema + "." + t.Name, t => t.Name, StringComparer.OrdinalIgnoreCase);
        var inf = false;
        s = Names.Replace(s, m =>
        {
            string a = m.Groups[1].Value + m.Groups[2].Value, b = m.Groups[3].Value + m.Groups[4].Value;
            if (map.TryGetValue(a + "." + b, out var t)) return $"[{t}]";
            if (!Regex.IsMatch(a, "^(INFORMATION_SCHEMA|sys)$", RegexOptions.IgnoreCase)) return m.Value;
            inf = true;
            return $"temp.[{a}_{b}]";
        });
        info = inf;

        // TOP (n) of a SELECT becomes LIMIT n where that SELECT ends: its closing parenthesis, ';' or the end.
        var o = new StringBuilder();
        var limits = new Dictionary<int, string>();
        int depth = 0, at = 0;
        void Close(int pos)
        {
            o.Append(s, at, pos - at);
            at = pos;
            if (limits.Remove(depth, out var n)) o.Append($" LIMIT {n} ");
        }
        foreach (Match m in Top.Matches(s))
            if (m.Value == "(") depth++;
            else if (m.Value == ")") { Close(m.Index); depth--; }
            else if (m.Value == ";") Close(m.Index);
            else
            {
                o.Append(s, at, m.Index - at).Append("SELECT " + m.Groups[1].Value);
                at = m.Index + m.Length;
                limits[depth] = m.Groups[2].Value;
            }
        Close(s.Length);
        return Regex.Replace(o.ToString(), "\u0001(\\d+)\u0002", m => lits[int.Parse(m.Groups[1].Value)]);
    }

    // Runs SQLite text statement by statement, binding @name parameters by name.
    void Raw(string sql, Dictionary<string, object?> ps, Action<Res> each)
    {
        for (var tail = sql; tail.Trim().Length > 0;)
        {
            if (raw.sqlite3_prepare_v2(h, tail, out var st, out tail) != 0) throw Error();
            if (st == null || st.IsInvalid) continue;
            using (st)
            {
                for (var i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
                {
                    var n = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                    _ = !ps.TryGetValue(n, out var v) ? throw new SqlError(137, $"Must declare the scalar variable \"{n}\".") : v switch
                    {
                        long l => raw.sqlite3_bind_int64(st, i, l),
                        double d => raw.sqlite3_bind_double(st, i, d),
                        string t => raw.sqlite3_bind_text(st, i, t),
                        byte[] b => raw.sqlite3_bind_blob(st, i, b),
                        _ => raw.sqlite3_bind_null(st, i),
                    };
                }
                var cols = Enumerable.Range(0, raw.sqlite3_column_count(st)).ToArray();
                var rows = new List<object?[]>();
                int rc;
                while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
                    rows.Add(cols.Select(i => raw.sqlite3_column_type(st, i) switch
                    {
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i),
                        raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
                        raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
                        _ => (object?)null,
                    }).ToArray());
                if (rc != raw.SQLITE_DONE) throw Error();
                var cmd = Array.IndexOf(["INSERT", "DELETE", "UPDATE"], Regex.Match(raw.sqlite3_sql(st).utf8_to_string(), @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant());
                each(new Res(cols.Select(i => raw.sqlite3_column_name(st, i).utf8_to_string()).ToArray(),
                    cols.Select(i => raw.sqlite3_column_decltype(st, i).utf8_to_string()).ToArray(), rows, cmd < 0 ? -1 : raw.sqlite3_changes(h), 0xC3 + cmd));
            }
        }
    }

    // SQL Server's numbers for the errors a caller may tell apart; the message stays SQLite's.
    SqlError Error()
    {
        var m = raw.sqlite3_errmsg(h).utf8_to_string();
        // Any other failure gets 50000, which SQL Server keeps for ad hoc RAISERROR messages.
        return new SqlError(Regex.IsMatch(m, "no such table|unknown database") ? 208 : m.Contains("no such column") ? 207 : m.Contains("syntax error") ? 102
            : m.Contains("UNIQUE") ? 2627 : m.Contains("NOT NULL") ? 515 : 50000, m);
    }

    void Insert(string table, params object?[] v) =>
        Exec($"INSERT INTO temp.[{table}] VALUES ({string.Join(",", v.Select((_, i) => "@" + i))})", v.Select((x, i) => ("@" + i, x)).ToDictionary());

    // INFORMATION_SCHEMA.TABLES/COLUMNS and sys.databases, made afresh from SQLite's schema whenever a statement names them.
    void Refresh()
    {
        // Only these three views exist, with fewer columns than SQL Server's. Any other
        // INFORMATION_SCHEMA or sys name fails with 208.
        Exec("""
            DROP TABLE IF EXISTS temp.INFORMATION_SCHEMA_TABLES; DROP TABLE IF EXISTS temp.INFORMATION_SCHEMA_COLUMNS; DROP TABLE IF EXISTS temp.sys_databases;
            CREATE TEMP TABLE INFORMATION_SCHEMA_TABLES(TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128), TABLE_TYPE varchar(10));
            CREATE TEMP TABLE INFORMATION_SCHEMA_COLUMNS(TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128), COLUMN_NAME nvarchar(128),
              ORDINAL_POSITION int, DATA_TYPE nvarchar(128), IS_NULLABLE varchar(3), CHARACTER_MAXIMUM_LENGTH int, NUMERIC_PRECISION tinyint, NUMERIC_SCALE int);
            CREATE TEMP TABLE sys_databases(name nvarchar(128), database_id int);
            """);
        var dbs = Stub.Databases();
        // User databases get ids in name order, while SQL Server numbers them as they are created.
        for (var i = 0; i < dbs.Count; i++) Insert("sys_databases", dbs[i], i + 1L);
        foreach (var (schema, table) in Tables())
        {
            Insert("INFORMATION_SCHEMA_TABLES", name, schema, table, "BASE TABLE");
            Raw("SELECT name, type, \"notnull\" OR pk, cid + 1 FROM pragma_table_info(@t)", new() { ["@t"] = table }, r => r.Rows.ForEach(w =>
            {
                var (t, p, sc) = Type((string)w[1]!);
                long? n = t switch { "int" => 10, "bigint" => 19, "smallint" => 5, "tinyint" => 3, "float" => 53, "decimal" or "numeric" => p > 0 ? p : 18, _ => null };
                Insert("INFORMATION_SCHEMA_COLUMNS", name, schema, table, w[0], w[3], t, (long)w[2]! != 0 ? "NO" : "YES",
                    t.Contains("char") || t.Contains("text") ? p > 0 ? p : -1 : null, n, n == null || t == "float" ? null : sc);
            }));
        }
    }
}
