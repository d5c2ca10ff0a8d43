// Stand-in for SQL Server (a host this machine lacks): TDS 7.4 as the framework's SqlClient speaks it, without TLS.
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Reads TDS messages packet by packet, answers each by writing tokens into one shared buffer, and
/// sends that buffer back split into packets of the negotiated size. A login must succeed first: it
/// opens the Db session that later batches, sp_executesql calls and transaction requests run on.
/// Result columns are typed from their declared types or, failing that, from the returned values.
/// </summary>
sealed class Tds(Stream s, int spid)
{
    static readonly byte[] Coll = [9, 4, 0xD0, 0, 0x34], None = []; // SQL_Latin1_General_CP1_CI_AS: SqlClient needs it to send nvarchar
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly DateTime Epoch = new(1900, 1, 1);
    static readonly Encoding U16 = Encoding.Unicode;
    readonly BinaryWriter w = new(new MemoryStream());
    MemoryStream Buf => (MemoryStream)w.BaseStream;
    int size = 4096;
    long tx;
    Db? db;

    public void Run()
    {
        try
        {
            for (var h = new byte[8]; ;)
            {
                // A message is one or more packets; the last has status bit 1 (EOM).
                var m = new MemoryStream();
                var first = -1;
                do
                {
                    s.ReadExactly(h);
                    if (first < 0) first = h[1];
                    var body = new byte[(h[2] << 8 | h[3]) - 8];
                    s.ReadExactly(body);
                    m.Write(body);
                } while ((h[1] & 1) == 0);
                var b = m.ToArray();
                var at = b.Length > 4 ? BitConverter.ToInt32(b) : 0; // ALL_HEADERS length
                // RESETCONNECTION (a pooled connection reused): SQL Server drops an open transaction.
                if ((first & 8) != 0 && db?.InTx == true) db.Exec("ROLLBACK");
                try
                {
                    switch (h[0])
                    {
                        case 18: w.Write([0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 208, 0, 0, 2, 0, 0]); break; // encryption NOT_SUP
                        case 16: if (!Login(b)) { Send(); return; } break;
                        case 1: Exec(U16.GetString(b, at, b.Length - at), new(), false); break;
                        case 3: Rpc(b, at); break;
                        case 14: Tran(BitConverter.ToUInt16(b, at)); break;
                        case 6: Done(0xFD, 0x20, 0); break; // attention: all was answered already
                        default: return;
                    }
                }
                catch (SqlError e)
                {
                    // Each error is sent with severity 16, where SQL Server gives each error its
                    // own severity.
                    Error(e.Number, 16, e.Message);
                    Done(0xFD, 2, 0);
                }
                Send();
            }
        }
        catch (Exception e) { if (e is not (IOException or EndOfStreamException)) Console.Error.WriteLine(e); }
        finally { db?.Dispose(); s.Dispose(); } // closing the SQLite connection rolls back what was left open
    }

    void Send()
    {
        var d = Buf.ToArray();
        Buf.SetLength(0);
        byte id = 1;
        for (var o = 0; o < d.Length; o += size - 8)
        {
            var n = Math.Min(size - 8, d.Length - o);
            s.Write([4, (byte)(o + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, id++, 0]);
            s.Write(d, o, n);
        }
    }

    void BVar(string t) { w.Write((byte)t.Length); w.Write(U16.GetBytes(t)); }

    void Tok(int t, Action body)
    {
        w.Write((byte)t);
        var at = Buf.Position;
        w.Write((ushort)0);
        body();
        var end = Buf.Position;
        Buf.Position = at;
        w.Write((ushort)(end - at - 2));
        Buf.Position = end;
    }

    // ENVCHANGE: strings go as B_VARCHAR, byte arrays as B_VARBYTE.
    void Env(int type, object nv, object ov) => Tok(0xE3, () =>
    {
        w.Write((byte)type);
        foreach (var v in new[] { nv, ov })
            if (v is string t) BVar(t); else { w.Write((byte)((byte[])v).Length); w.Write((byte[])v); }
    });

    void Done(int tok, int status, long count, int cmd = 0xC1) { w.Write((byte)tok); w.Write((ushort)status); w.Write((ushort)cmd); w.Write(count); }

    void Error(int number, int cls, string msg) => Tok(0xAA, () =>
    {
        w.Write(number); w.Write((byte)1); w.Write((byte)cls);
        w.Write((ushort)msg.Length); w.Write(U16.GetBytes(msg));
        BVar("SQLSTUB"); BVar(""); w.Write(1);
    });

    bool Login(byte[] m)
    {
        int U(int o) => BitConverter.ToUInt16(m, o);
        string F(int o) => U16.GetString(m, U(o), U(o + 2) * 2);
        // The password comes with each byte's nibbles swapped and XORed with 0xA5.
        var pw = U16.GetString(m.AsSpan(U(44), U(46) * 2).ToArray().Select(x => (byte)((x ^ 0xA5) << 4 | (x ^ 0xA5) >> 4)).ToArray());
        string user = F(40), name = F(68) is { Length: > 0 } n ? n : "master";
        if (user != Stub.User || pw != Stub.Password) Error(18456, 14, $"Login failed for user '{user}'.");
        else if (Stub.Find(name) is not { } found) Error(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
        else
        {
            db = new Db(found);
            size = Math.Clamp(BitConverter.ToInt32(m, 8), 512, 32767);
            Env(1, found, "master");
            Env(7, Coll, None);
            Tok(0xAD, () => { w.Write([1, 0x74, 0, 0, 4]); BVar("Microsoft SQL Server"); w.Write([15, 0, 7, 208]); });
            Env(4, size.ToString(Inv), "4096");
            Done(0xFD, 0, 0, 0);
            return true;
        }
        Done(0xFD, 2, 0, 0);
        return false;
    }

    // RPC: only sp_executesql (ProcID 10, or by name): @stmt, @params (declarations, not needed), then the values by name.
    void Rpc(byte[] b, int at)
    {
        var r = new BinaryReader(new MemoryStream(b) { Position = at }, U16);
        int n = r.ReadUInt16();
        var proc = n == 0xFFFF ? r.ReadUInt16() == 10 ? "sp_executesql" : "?" : new string(r.ReadChars(n));
        r.ReadUInt16();
        var ps = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        while (r.BaseStream.Position < b.Length && r.PeekChar() is not (0x80 or 0xFF))
        {
            var name = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            ps[name.Length > 0 ? name : "#" + ps.Count] = Value(r);
        }
        if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Values.FirstOrDefault() is not string sql)
            throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
        Exec(sql, ps, true);
    }

    // One parameter (TYPE_INFO, value) as SQLite binds it: long, double, text (datetimes 'yyyy-MM-dd HH:mm:ss'), bytes or null.
    static object? Value(BinaryReader r)
    {
        int t = r.ReadByte(), n;
        byte[] B(int k) => r.ReadBytes(k);
        switch (t)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F: // INTN, BITN, FLTN, DATETIMN
                r.ReadByte();
                if ((n = r.ReadByte()) == 0) return null;
                var v = B(n);
                return t switch
                {
                    0x26 or 0x68 => n switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                    0x6D => n == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
                    _ => Epoch.AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) / 0.3)).ToString("yyyy-MM-dd HH:mm:ss", Inv),
                };
            case 0x6A or 0x6C: // DECIMALN, NUMERICN
                var scale = B(3)[2];
                if ((n = r.ReadByte()) == 0) return null;
                var d = B(n);
                var u = (decimal)new BigInteger(d.AsSpan(1), true) / (decimal)Math.Pow(10, scale);
                return Num(d[0] == 0 ? -u : u);
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // n/var/char, var/binary; max length 0xFFFF means PLP chunks
                var max = r.ReadUInt16();
                if (t is not (0xA5 or 0xAD)) B(5);
                byte[]? x = null;
                if (max < 0xFFFF) x = (n = r.ReadUInt16()) == 0xFFFF ? null : B(n);
                else if (r.ReadInt64() != -1) for (x = []; (n = r.ReadInt32()) > 0;) x = [.. x, .. B(n)];
                return Text(t, x);
            case 0x63: // ntext: a long @stmt
                B(9);
                return Text(t, (n = r.ReadInt32()) < 0 ? null : B(n));
        }
        // SQL Server accepts parameters of any TDS type; this reads only the types above, so date,
        // time and datetime2 values fail.
        throw new SqlError(8016, $"The stand-in does not read parameters of TDS type 0x{t:X2}.");
    }

    static object? Text(int t, byte[]? x) => x == null ? null : t is 0xE7 or 0xEF or 0x63 ? U16.GetString(x) : t is 0xA7 or 0xAF ? Encoding.Latin1.GetString(x) : x;
    static object Num(decimal d) => d == decimal.Truncate(d) ? (long)d : (double)d;

    void Exec(string sql, Dictionary<string, object?> ps, bool rpc)
    {
        int mid = rpc ? 0xFF : 0xFD; // DONEINPROC inside an RPC, DONE in a batch
        db!.Run(sql, ps, r =>
        {
            if (r.Names.Length == 0) Done(mid, r.Count < 0 ? 1 : 0x11, Math.Max(r.Count, 0), r.Cmd); // DONE_COUNT for INSERT/UPDATE/DELETE
            else { Rows(r); Done(mid, 0x11, r.Rows.Count); }
        });
        if (rpc) { w.Write((byte)0x79); w.Write(0); Done(0xFE, 0, 0, 0xE0); } // RETURNSTATUS 0, DONEPROC
        else Done(0xFD, 0, 0, 0);
    }

    static readonly Regex DateText = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$");

    // A column's declared type decides when every value fits it; else (computed columns) the values do:
    // all integers bigint, any real float, all datetime text datetime, else nvarchar.
    static (char K, int P, int S) Kind(string? decl, List<object> vals)
    {
        var (t, p, sc) = Db.Type(decl);
        (char K, int P, int S) k = t switch
        {
            "int" => ('i', 4, 0), "bigint" => ('i', 8, 0), "smallint" => ('i', 2, 0), "tinyint" => ('i', 1, 0), "bit" => ('b', 1, 0),
            "decimal" or "numeric" => ('d', p > 0 ? p : 18, sc), "money" => ('d', 19, 4), "float" or "real" => ('f', 8, 0),
            "datetime" or "datetime2" or "date" or "smalldatetime" => ('t', 8, 0),
            "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" => ('s', p is > 0 and <= 4000 ? p : -1, 0),
            _ => ('?', 0, 0),
        };
        if (k.K != '?' && vals.All(v => k.K switch
        {
            'i' => v is long l && (k.P == 8 || Math.Abs(l) < 1L << (8 * k.P - 1)),
            'b' => v is long,
            'd' or 'f' => v is long or double,
            't' => v is string x && DateTime.TryParse(x, Inv, DateTimeStyles.None, out _),
            's' => k.P < 0 || Str(v).Length <= k.P,
            _ => false,
        })) return k;
        // A computed column's type follows the returned values, so one query can give bigint for
        // one result and float for another; SQL Server types it from the expression.
        return vals.Count == 0 ? ('s', 4000, 0) : vals.All(v => v is long) ? ('i', 8, 0) : vals.All(v => v is long or double) ? ('f', 8, 0)
            : vals.All(v => v is string x && DateText.IsMatch(x)) ? ('t', 8, 0) : ('s', vals.Any(v => Str(v).Length > 4000) ? -1 : 4000, 0);
    }

    static string Str(object? v) => v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v, Inv) ?? "";

    // COLMETADATA and ROWs in the types Kind chose; nulls as zero lengths (0xFFFF / PLP null for nvarchar).
    void Rows(Res r)
    {
        var kinds = r.Names.Select((_, i) => Kind(r.Decl[i], r.Rows.Select(x => x[i]).OfType<object>().ToList())).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        foreach (var ((k, p, sc), i) in kinds.Select((k, i) => (k, i)))
        {
            w.Write(0);
            w.Write((ushort)1); // nullable
            // Decimals are always declared and written as 17 bytes, where SQL Server uses 5, 9, 13
            // or 17 by precision.
            w.Write(k switch { 'i' => [0x26, (byte)p], 'b' => [0x68, 1], 'd' => [0x6A, 17, (byte)Math.Max(p, sc), (byte)sc], 'f' => [0x6D, 8], 't' => [0x6F, 8], _ => [0xE7, .. BitConverter.GetBytes((ushort)(p < 0 ? 0xFFFF : p * 2)), .. Coll] });
            // SQL Server leaves only unaliased expressions unnamed; this judges by the characters
            // in the name.
            BVar(Regex.IsMatch(r.Names[i], @"^[\d'@-]|[()+*/|]") ? "" : r.Names[i]); // SQL Server names an expression without alias ""
        }
        foreach (var row in r.Rows)
        {
            w.Write((byte)0xD1);
            foreach (var ((k, p, sc), v) in kinds.Zip(row))
            {
                if (v == null && k != 's') w.Write((byte)0);
                else if (k == 'i') { w.Write((byte)p); w.Write(BitConverter.GetBytes((long)v!), 0, p); }
                else if (k == 'b') w.Write([1, (byte)((long)v! != 0 ? 1 : 0)]);
                else if (k == 'f') { w.Write((byte)8); w.Write(Convert.ToDouble(v, Inv)); }
                else if (k == 'd')
                {
                    var d = Math.Round(v is long x ? x : (decimal)(double)v!, sc);
                    var u = BigInteger.Parse(Math.Abs(d).ToString("F" + sc, Inv).Replace(".", ""), Inv).ToByteArray(true);
                    w.Write([17, (byte)(d < 0 ? 0 : 1), .. u, .. new byte[16 - u.Length]]);
                }
                else if (k == 't')
                {
                    var t = DateTime.Parse((string)v!, Inv);
                    w.Write((byte)8);
                    w.Write((t.Date - Epoch).Days);
                    w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else
                {
                    var t = v == null ? null : U16.GetBytes(Str(v));
                    if (p >= 0) { w.Write((ushort)(t?.Length ?? 0xFFFF)); w.Write(t ?? None); }
                    else if (t == null) w.Write(-1L);
                    else { w.Write((long)t.Length); if (t.Length > 0) { w.Write(t.Length); w.Write(t); } w.Write(0); } // PLP: one chunk, terminator
                }
            }
        }
    }

    // Transaction manager requests on this session's SQLite connection: begin (5), commit (7), rollback (8),
    // answered with ENVCHANGE 8/9/10 carrying an 8-byte descriptor.
    void Tran(int req)
    {
        if (req == 5) { db!.Exec("BEGIN IMMEDIATE"); Env(8, BitConverter.GetBytes(++tx), None); }
        else if (req is 7 or 8)
        {
            if (req == 7 || db!.InTx) db!.Exec(req == 7 ? "COMMIT" : "ROLLBACK");
            Env(req + 2, None, BitConverter.GetBytes(tx));
        }
        else throw new SqlError(50000, $"The stand-in does not do transaction request {req}.");
        Done(0xFD, 0, 0, 0);
    }
}
