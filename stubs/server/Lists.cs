// Stand-in for the Zalveno server's notes and reminders: adding, changing, deleting into the trash and
// back, searching, and rolling a repeating reminder on when it is done.
using System.Text.Json.Nodes;

namespace StubServer;

static class Notes
{
    public static (int, JsonNode) Add(Call c)
    {
        var u = c.User!;
        var text = c.B("text").Trim();
        if (text.Length == 0) return (400, Program.Error("a note needs some words"));
        lock (Store.Gate)
        {
            var note = New(u, text, c.B("source") is { Length: > 0 } s ? s : "web");
            Store.Changed(u);
            return (201, new JsonObject { ["note"] = note.Json() });
        }
    }

    public static Note New(User u, string text, string source)
    {
        var note = new Note { Id = Store.NewId("n"), Text = text, Source = source, Ts = Store.Now, Updated = Store.Now };
        u.Notes.Add(note);
        return note;
    }

    static Note? Find(User u, string id) => u.Notes.FirstOrDefault(n => n.Id == id && n.Deleted == null);

    /// <summary>New words (the earlier ones are kept), or a pin.</summary>
    public static (int, JsonNode) Update(Call c)
    {
        var u = c.User!;
        lock (Store.Gate)
        {
            var note = Find(u, c.B("id"));
            if (note == null) return (404, Program.Error("that note is no longer there"));
            if (c.Body?["text"] is JsonValue t && t.GetValue<string>().Trim() is { Length: > 0 } text && text != note.Text)
            {
                note.Was.Add(note.Text);
                note.Text = text;
                note.EditedAt = DateTimeOffset.UtcNow.ToString("o");
            }
            if (c.Body?["pinned"] is JsonValue p && p.TryGetValue<bool>(out var pinned)) note.Pinned = pinned;
            note.Updated = Store.Now;
            Store.Changed(u);
            return (200, new JsonObject { ["note"] = note.Json() });
        }
    }

    public static (int, JsonNode) Delete(Call c)
    {
        var u = c.User!;
        lock (Store.Gate)
        {
            var note = Find(u, c.B("id"));
            if (note == null) return (404, Program.Error("that note is no longer there"));
            note.Deleted = Store.Now;
            Store.Changed(u);
            return (200, new JsonObject { ["ok"] = true });
        }
    }

    /// <summary>A note or a reminder back out of the trash.</summary>
    public static (int, JsonNode) Restore(Call c)
    {
        var u = c.User!;
        var id = c.B("id");
        lock (Store.Gate)
        {
            if (u.Notes.FirstOrDefault(n => n.Id == id && n.Deleted != null) is { } note) { note.Deleted = null; note.Updated = Store.Now; }
            else if (u.Reminders.FirstOrDefault(r => r.Id == id && r.Deleted != null) is { } reminder) reminder.Deleted = null;
            else return (404, Program.Error("that is not in the trash"));
            Store.Changed(u);
            return (200, new JsonObject { ["ok"] = true });
        }
    }

    /// <summary>Every word must appear, in any order and case. With no words, every note; with words,
    /// the open reminders too. Pinned first, then newest.</summary>
    public static JsonNode Search(Call c)
    {
        var u = c.User!;
        var words = c.Q("q").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int limit = int.TryParse(c.Q("limit"), out var l) ? l : 100;
        bool Fits(string text) => words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
        lock (Store.Gate)
        {
            var found = u.Notes.Where(n => n.Deleted == null && Fits(n.Text))
                .OrderByDescending(n => n.Pinned).ThenByDescending(n => n.Ts).Select(n => n.Json());
            if (words.Length > 0)
                found = found.Concat(u.Reminders.Where(r => r.Deleted == null && !r.Done && Fits(r.Text)).Select(r => r.Json()));
            return new JsonObject { ["results"] = new JsonArray(found.Take(limit).Select(n => (JsonNode?)n).ToArray()) };
        }
    }
}

static class Reminders
{
    public static JsonNode Open(Call c)
    {
        var u = c.User!;
        int limit = int.TryParse(c.Q("limit"), out var l) ? l : 100;
        lock (Store.Gate)
            return new JsonObject
            {
                ["items"] = new JsonArray(u.Reminders.Where(r => r.Deleted == null && (c.Q("scope") != "open" || !r.Done))
                    .OrderBy(r => r.Due <= 0).ThenBy(r => r.Due).Take(limit).Select(r => (JsonNode?)r.Json()).ToArray()),
            };
    }

    public static Reminder New(User u, string text, long due, string recurs, TimeZoneInfo zone)
    {
        var r = new Reminder { Id = Store.NewId("r"), Text = text, Due = due, Recurs = recurs is { Length: > 0 } ? recurs : "none", Created = Store.Now };
        r.When = due > 0 ? Dates.Say(Dates.Local(due, zone)) : "";
        u.Reminders.Add(r);
        return r;
    }

    public static (int, JsonNode) Add(Call c)
    {
        var u = c.User!;
        var text = c.B("text").Trim();
        if (text.Length == 0) return (400, Program.Error("a reminder needs some words"));
        lock (Store.Gate)
        {
            var r = New(u, text, Json.Long(c.Body?["due"]), c.B("recurs"), c.Zone);
            Store.Changed(u);
            return (201, new JsonObject { ["created"] = new JsonArray(new JsonObject { ["id"] = r.Id, ["kind"] = "reminder" }), ["reminder"] = r.Json() });
        }
    }

    static Reminder? Find(User u, string id) => u.Reminders.FirstOrDefault(r => r.Id == id && r.Deleted == null);

    /// <summary>Changes what is given: the words, the time (null clears it), the repeat, how important,
    /// done or not, or a snooze of some minutes from now.</summary>
    public static (int, JsonNode) Update(Call c)
    {
        var u = c.User!;
        var b = c.Body as JsonObject ?? new JsonObject();
        lock (Store.Gate)
        {
            var zone = c.Zone;
            var r = Find(u, c.B("id"));
            if (r == null) return (404, Program.Error("that reminder is no longer there"));
            if (c.B("text").Trim() is { Length: > 0 } text) r.Text = text;
            if (b.ContainsKey("due")) r.Due = Math.Max(0, Json.Long(b["due"]));
            if (c.B("recurs") is { Length: > 0 } recurs) r.Recurs = recurs;
            if (c.B("priority") is "high" or "normal") r.Priority = c.B("priority");
            if (b["done"] is JsonValue d && d.TryGetValue<bool>(out var done)) r.Done = done;
            if (Json.Long(b["snoozeMinutes"]) is > 0 and var minutes) { r.Due = Store.Now + minutes * 60_000; r.Done = false; }
            r.When = r.Due > 0 ? Dates.Say(Dates.Local(r.Due, zone)) : "";
            Store.Changed(u);
            return (200, new JsonObject { ["reminder"] = r.Json() });
        }
    }

    /// <summary>Done: a repeating reminder rolls on to its next time instead of finishing.</summary>
    public static (int, JsonNode) Finish(Call c)
    {
        var u = c.User!;
        lock (Store.Gate)
        {
            var zone = c.Zone;
            var r = Find(u, c.B("id"));
            if (r == null) return (404, Program.Error("that reminder is no longer there"));
            long was = r.Due;
            bool rolled = r.Recurs != "none" && r.Due > 0;
            if (rolled)
            {
                var now = Dates.Local(Store.Now, zone);
                r.Due = Dates.Ms(Dates.Next(Dates.Local(r.Due, zone), r.Recurs, now), zone);
                r.When = Dates.Say(Dates.Local(r.Due, zone));
            }
            else r.Done = true;
            Store.Changed(u);
            return (200, new JsonObject { ["rolled"] = rolled, ["was"] = was, ["reminder"] = r.Json() });
        }
    }

    public static (int, JsonNode) Delete(Call c)
    {
        var u = c.User!;
        var ids = (c.Body?["ids"] as JsonArray ?? new JsonArray()).Select(x => x?.GetValue<string>() ?? "").ToHashSet();
        lock (Store.Gate)
        {
            var gone = u.Reminders.Where(r => ids.Contains(r.Id) && r.Deleted == null).ToList();
            if (gone.Count == 0) return (404, Program.Error("those reminders are no longer there"));
            foreach (var r in gone) r.Deleted = Store.Now;
            Store.Changed(u);
            return (200, new JsonObject { ["deleted"] = gone.Count });
        }
    }
}

static class Json
{
    /// <summary>A number sent as a number or as its text; 0 where there is none.</summary>
    public static long Long(JsonNode? node)
    {
        if (node is not JsonValue v) return 0;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return v.TryGetValue<string>(out var s) && long.TryParse(s, out var n) ? n : 0;
    }
}
