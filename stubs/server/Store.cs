// Stand-in for the Zalveno server's storage: every account's notes, reminders, profile, money,
// settings and chats, kept in one JSON file in the folder the stub is given, so a restart keeps them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer;

sealed class Db
{
    public Dictionary<string, User> Users { get; set; } = new();
    public Dictionary<string, string> Sessions { get; set; } = new();
}

sealed class User
{
    public string Name { get; set; } = "";
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
    public long Created { get; set; }
    public long Rev { get; set; } = 1;
    public long AlertedAt { get; set; }
    public string Zone { get; set; } = "";
    public int? Offset { get; set; }
    public List<Note> Notes { get; set; } = new();
    public List<Reminder> Reminders { get; set; } = new();
    public List<Fact> Facts { get; set; } = new();
    public List<Fact> Forgotten { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public JsonObject Settings { get; set; } = new();
    public List<Chat> Chats { get; set; } = new();
}

sealed class Note
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Source { get; set; } = "";
    public long Ts { get; set; }
    public long Updated { get; set; }
    public string? EditedAt { get; set; }
    public bool Pinned { get; set; }
    public List<string> Was { get; set; } = new();
    public long? Deleted { get; set; }

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["text"] = Text, ["kind"] = "note", ["source"] = Source, ["ts"] = Ts,
        ["pinned"] = Pinned, ["editedAt"] = EditedAt,
    };
}

sealed class Reminder
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public long Due { get; set; }
    public string Recurs { get; set; } = "none";
    public string Priority { get; set; } = "normal";
    public bool Done { get; set; }
    public string When { get; set; } = "";
    public long Created { get; set; }
    public long? Deleted { get; set; }

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["text"] = Text, ["kind"] = "reminder", ["due"] = Due > 0 ? Due : null, ["recurs"] = Recurs,
        ["priority"] = Priority, ["done"] = Done, ["when"] = When, ["ts"] = Created,
    };
}

sealed class Fact
{
    public string Id { get; set; } = "";
    public string Area { get; set; } = "";
    public string Text { get; set; } = "";
    public long At { get; set; }
    public List<string> Was { get; set; } = new();

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["area"] = Area, ["text"] = Text, ["at"] = At,
        ["was"] = new JsonArray(Was.Select(w => (JsonNode?)new JsonObject { ["text"] = w }).ToArray()),
    };
}

sealed class Account
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Balance";
    public string Cur { get; set; } = "$";
    public List<Entry> Entries { get; set; } = new();
}

sealed class Entry
{
    public string Id { get; set; } = "";
    public string Acct { get; set; } = "";
    public long At { get; set; }
    public long Made { get; set; }
    public string Kind { get; set; } = "";
    public long Cents { get; set; }
    public string Why { get; set; } = "";

    public string Key => $"m/{Acct}/{At:D14}/{Id}";
}

sealed class Chat
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Archived { get; set; }
    public bool Removed { get; set; }
    public long Updated { get; set; }
    public List<Message> Messages { get; set; } = new();
}

sealed class Message
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public long At { get; set; }
    public JsonObject? Act { get; set; }
    public List<string> Links { get; set; } = new();
}

/// <summary>The one file, read at start and written after every change.</summary>
static class Store
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    static string _path = "";
    public static Db Db = new();
    public static readonly object Gate = new();

    public static void Open(string folder)
    {
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "store.json");
        if (File.Exists(_path)) Db = JsonSerializer.Deserialize<Db>(File.ReadAllText(_path), Options) ?? new Db();
    }

    /// <summary>Writes the file, and wakes whoever waits on this account's changes.</summary>
    public static void Changed(User user)
    {
        user.Rev++;
        Save();
        Rev.Wake(user.Name);
    }

    public static void Save()
    {
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Db, Options));
        File.Move(tmp, _path, true);
    }

    public static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    public static string Hash(string salt, string pass) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + "\n" + pass)));

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>The change counter's long poll: a wait per account, woken by the next change.</summary>
static class Rev
{
    static readonly Dictionary<string, TaskCompletionSource> Waits = new();

    public static Task Next(string user)
    {
        lock (Waits)
        {
            if (!Waits.TryGetValue(user, out var tcs)) Waits[user] = tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return tcs.Task;
        }
    }

    public static void Wake(string user)
    {
        lock (Waits)
        {
            if (Waits.Remove(user, out var tcs)) tcs.TrySetResult();
        }
    }
}
