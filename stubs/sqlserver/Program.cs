// Stand-in for SQL Server (a host this machine lacks): settings, the data folder made from seed.sql, the TCP listener.
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static string Env(string k, string d) => Environment.GetEnvironmentVariable(k) is { Length: > 0 } v ? v : d;
var port = int.Parse(Env("SQLSTUB_PORT", "1433"));
Stub.User = Env("SQLSTUB_USER", "sa");
Stub.Password = Env("SQLSTUB_PASSWORD", "Stub-Pass-1");
Stub.Data = Path.GetFullPath(Env("SQLSTUB_DATA", Path.Combine(AppContext.BaseDirectory, "data")));
Directory.CreateDirectory(Stub.Data);

// seed.sql holds one section per database ("-- database: NAME"); a database is made only when its file is missing.
var seed = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
foreach (Match m in Regex.Matches(seed, @"^-- database: (\w+)\s*$([\s\S]*?)(?=^-- database:|\z)", RegexOptions.Multiline))
{
    var file = Stub.File(m.Groups[1].Value);
    if (File.Exists(file)) continue;
    using var c = new SqliteConnection($"Data Source={file};Pooling=False");
    c.Open();
    try { new SqliteCommand($"BEGIN;{m.Groups[2].Value};PRAGMA user_version=1;COMMIT;", c).ExecuteNonQuery(); }
    catch { File.Delete(file); throw; } // no half-made database that the next start would keep
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port} (data {Stub.Data})");
for (var spid = 51; ; spid++)
{
    var client = await listener.AcceptTcpClientAsync();
    client.NoDelay = true;
    var id = spid;
    _ = Task.Run(() => new Tds(client.GetStream(), id).Run());
}

static class Stub
{
    public static string User = "", Password = "", Data = "";
    public static string File(string db) => Path.Combine(Data, db + ".db");

    // sys.databases order: the four system databases, then the user databases by name.
    public static List<string> Databases() =>
        ["master", "tempdb", "model", "msdb", .. Directory.GetFiles(Data, "*.db").Select(f => Path.GetFileNameWithoutExtension(f))
            .Where(n => n != "master").Order(StringComparer.OrdinalIgnoreCase)];

    // Database names compare case-insensitively, as under SQL Server's default collation; only the ones with a file can be opened.
    public static string? Find(string name) =>
        Databases().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(File(n)));
}
