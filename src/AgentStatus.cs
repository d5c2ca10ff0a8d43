/*
 * Holds the agent's connection state, SQL state and recent activity, and persists them as
 * status.json in the AgentConfig directory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuameRo;

public sealed class AgentStatus
{
    public bool Connected { get; set; }
    public DateTime? LastContact { get; set; }
    public string? LastError { get; set; }
    public bool SqlOk { get; set; }
    public string? SqlError { get; set; }
    public JsonArray? Databases { get; set; }
    public string? ServiceVersion { get; set; }
    public List<ActivityItem> Recent { get; set; } = new();
    public sealed class ActivityItem { public DateTime Time { get; set; } public string Type { get; set; } = ""; public bool Ok { get; set; } public string Summary { get; set; } = ""; }

    static string FilePath => Path.Combine(AgentConfig.Dir, "status.json");

    public static AgentStatus Load()
    {
        // A missing, unreadable or malformed file gives a fresh default status instead of an
        // exception.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<AgentStatus>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    // سرویس و رابط هر دو همین پرونده را باز می کنند؛ انتشار آن باید اتمی باشد تا
    // نمایش یک حالت ناقص را معنای ارتباط ناسالم تلقی نکند.
    static readonly object Gate = new();

    public void Save()
    {
        // The lock only serializes saves within one process; the temp-file-then-move step is what
        // replaces the file in one step for other readers.
        lock (Gate)
        {
            Directory.CreateDirectory(AgentConfig.Dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    public void Add(string type, bool ok, string summary)
    {
        // The newest entry goes first, and the list is cut to 30 after insertion, so adding a 31st
        // entry drops the oldest.
        Recent.Insert(0, new ActivityItem { Time = DateTime.Now, Type = type, Ok = ok, Summary = summary });
        if (Recent.Count > 30) Recent.RemoveRange(30, Recent.Count - 30);
    }
}
