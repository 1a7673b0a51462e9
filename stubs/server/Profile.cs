// Stand-in for the Zalveno server's profile: the facts kept about the user, the money accounts and
// their entries, each change with its undo; the morning briefing's counts; and the archive's export
// and import as JSONL.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer;

static class Profile
{
    public static JsonNode Get(Call c)
    {
        var u = c.User!;
        var zone = c.Zone;
        lock (Store.Gate)
        {
            var now = Dates.Local(Store.Now, zone);
            long into = 0, outOf = 0;
            var accounts = new JsonArray();
            foreach (var a in u.Accounts)
            {
                var (balance, known, entries) = Run(a);
                foreach (var e in a.Entries.Where(e => Dates.Local(e.At, zone) is var at && at.Year == now.Year && at.Month == now.Month))
                {
                    if (e.Kind == "add") into += e.Cents;
                    else if (e.Kind == "spend") outOf += e.Cents;
                }
                accounts.Add(new JsonObject
                {
                    ["id"] = a.Id, ["name"] = a.Name, ["cur"] = a.Cur, ["balance"] = balance, ["known"] = known, ["entries"] = entries,
                });
            }
            return new JsonObject
            {
                ["accounts"] = accounts,
                ["month"] = new JsonObject { ["in"] = into, ["out"] = outOf },
                ["facts"] = new JsonArray(u.Facts.Select(f => (JsonNode?)f.Json()).ToArray()),
            };
        }
    }

    /// <summary>An account's balance, read off its entries in order: a set gives the balance, an add
    /// or a spend moves it. Known once a balance has been set.</summary>
    static (long Balance, bool Known, JsonArray Entries) Run(Account a)
    {
        long balance = 0;
        bool known = false;
        var list = new JsonArray();
        foreach (var e in a.Entries.OrderBy(e => e.At).ThenBy(e => e.Made))
        {
            if (e.Kind == "set") { balance = e.Cents; known = true; }
            else balance += e.Kind == "add" ? e.Cents : -e.Cents;
            list.Add(new JsonObject
            {
                ["id"] = e.Id, ["acct"] = e.Acct, ["at"] = e.At, ["made"] = e.Made, ["kind"] = e.Kind,
                ["cents"] = e.Cents, ["after"] = balance, ["why"] = e.Why,
            });
        }
        return (balance, known, list);
    }

    public static (int, JsonNode) Post(Call c)
    {
        var u = c.User!;
        var b = c.Body as JsonObject ?? new JsonObject();
        lock (Store.Gate)
        {
            (int, JsonNode) answer;
            if (b["add"] is JsonObject add) answer = AddFact(u, Read(add, "area"), Read(add, "text"));
            else if (b["update"] is JsonObject update)
            {
                var f = u.Facts.FirstOrDefault(x => x.Id == Read(update, "id"));
                if (f == null) return (404, Program.Error("that is no longer in your profile"));
                if (Read(update, "text") is { Length: > 0 } text && text != f.Text) { f.Was.Add(f.Text); f.Text = text; }
                if (Read(update, "area") is { Length: > 0 } area) f.Area = area;
                answer = (200, new JsonObject { ["fact"] = f.Json() });
            }
            else if (b.ContainsKey("remove"))
            {
                var f = u.Facts.FirstOrDefault(x => x.Id == Read(b, "remove"));
                if (f == null) return (404, Program.Error("that is no longer in your profile"));
                u.Facts.Remove(f);
                answer = (200, new JsonObject { ["was"] = f.Json() });
            }
            else if (b["put"] is JsonObject put)
            {
                // Puts back what was there: a fact as it was, or nothing where there was nothing.
                var id = Read(put, "id");
                u.Facts.RemoveAll(x => x.Id == id);
                if (put["was"] is JsonObject was)
                    u.Facts.Add(new Fact { Id = id, Area = Read(was, "area"), Text = Read(was, "text"), At = Json.Long(was["at"]),
                        Was = (was["was"] as JsonArray ?? new JsonArray()).Select(w => Read(w as JsonObject, "text")).ToList() });
                answer = (200, new JsonObject { ["ok"] = true });
            }
            else if (b.ContainsKey("toNote"))
            {
                var f = u.Facts.FirstOrDefault(x => x.Id == Read(b, "toNote"));
                if (f == null) return (404, Program.Error("that is no longer in your profile"));
                u.Facts.Remove(f);
                var note = Notes.New(u, f.Text, "profile");
                answer = (200, new JsonObject { ["note"] = note.Json() });
            }
            else if (b.ContainsKey("forgetAll"))
            {
                u.Forgotten = u.Facts.ToList();
                u.Facts.Clear();
                answer = (200, new JsonObject { ["forgotten"] = u.Forgotten.Count });
            }
            else if (b.ContainsKey("bringBack"))
            {
                u.Facts.AddRange(u.Forgotten.Where(f => u.Facts.All(x => x.Id != f.Id)));
                u.Forgotten.Clear();
                answer = (200, new JsonObject { ["facts"] = u.Facts.Count });
            }
            else return (400, Program.Error("nothing to do"));
            Store.Changed(u);
            return answer;
        }
    }

    /// <summary>Files a fact; one already there in the same words comes back marked as the same.</summary>
    public static (int, JsonNode) AddFact(User u, string area, string text)
    {
        if (text.Trim().Length == 0) return (400, Program.Error("say something to keep"));
        area = area.Length > 0 ? area : "About you";
        if (u.Facts.FirstOrDefault(f => f.Area == area && string.Equals(f.Text, text.Trim(), StringComparison.OrdinalIgnoreCase)) is { } same)
            return (200, new JsonObject { ["fact"] = new JsonObject { ["id"] = same.Id, ["area"] = same.Area }, ["same"] = true });
        var fact = new Fact { Id = Store.NewId("f"), Area = area, Text = text.Trim(), At = Store.Now };
        u.Facts.Add(fact);
        return (200, new JsonObject { ["fact"] = new JsonObject { ["id"] = fact.Id, ["area"] = fact.Area }, ["same"] = false, ["was"] = null });
    }

    public static (int, JsonNode) Money(Call c)
    {
        var u = c.User!;
        var b = c.Body as JsonObject ?? new JsonObject();
        lock (Store.Gate)
        {
            (int, JsonNode) answer;
            if (b["add"] is JsonObject add)
            {
                if (Cents(Read(add, "amount")) is not long cents) return (400, Program.Error("that amount is not a number"));
                var e = AddEntry(u, Read(add, "kind"), cents, Read(add, "why"), Read(add, "acct"));
                answer = (200, new JsonObject { ["key"] = e.Key });
            }
            else if (b["update"] is JsonObject update)
            {
                var (a, e) = Entry(u, Read(update, "key"));
                if (e == null) return (404, Program.Error("that entry is no longer there"));
                if (Read(update, "amount") is { Length: > 0 } amount)
                {
                    if (Cents(amount) is not long cents) return (400, Program.Error("that amount is not a number"));
                    e.Cents = cents;
                }
                if (update.ContainsKey("why")) e.Why = Read(update, "why");
                answer = (200, new JsonObject { ["key"] = e.Key });
            }
            else if (b.ContainsKey("remove"))
            {
                var (a, e) = Entry(u, Read(b, "remove"));
                if (e == null) return (200, new JsonObject { ["was"] = new JsonArray() });
                a!.Entries.Remove(e);
                answer = (200, new JsonObject { ["was"] = new JsonArray(JsonSerializer.SerializeToNode(e, Web)) });
            }
            else if (b["put"] is JsonObject put)
            {
                var e = put.Deserialize<Entry>(Web)!;
                var a = u.Accounts.FirstOrDefault(x => x.Id == e.Acct) ?? MainAccount(u);
                e.Acct = a.Id;
                a.Entries.RemoveAll(x => x.Id == e.Id);
                a.Entries.Add(e);
                answer = (200, new JsonObject { ["key"] = e.Key });
            }
            else return (400, Program.Error("nothing to do"));
            Store.Changed(u);
            return answer;
        }
    }

    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static Entry AddEntry(User u, string kind, long cents, string why, string acct)
    {
        var a = u.Accounts.FirstOrDefault(x => x.Id == acct) ?? MainAccount(u);
        var e = new Entry { Id = Store.NewId("e"), Acct = a.Id, At = Store.Now, Made = Store.Now, Kind = kind is "add" or "set" ? kind : "spend", Cents = Math.Abs(cents), Why = why };
        a.Entries.Add(e);
        return e;
    }

    static Account MainAccount(User u)
    {
        if (u.Accounts.Count == 0) u.Accounts.Add(new Account { Id = Store.NewId("a") });
        return u.Accounts[0];
    }

    static (Account?, Entry?) Entry(User u, string key)
    {
        foreach (var a in u.Accounts)
            if (a.Entries.FirstOrDefault(e => e.Key == key) is { } e) return (a, e);
        return (null, null);
    }

    /// <summary>"12", "12.50", "$1,200" in cents; null when it is not an amount.</summary>
    public static long? Cents(string amount)
    {
        var plain = new string(amount.Where(ch => char.IsDigit(ch) || ch is '.' or '-').ToArray());
        return decimal.TryParse(plain, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? (long)Math.Round(d * 100) : null;
    }

    static string Read(JsonObject? o, string key)
    {
        try { return o?[key]?.GetValue<string>() ?? ""; } catch { return o?[key]?.ToJsonString() ?? ""; }
    }

    /// <summary>The briefing's counts, from the reminders on the asker's own clock.</summary>
    public static JsonNode Briefing(Call c)
    {
        var u = c.User!;
        var zone = c.Zone;
        lock (Store.Gate)
        {
            var today = Dates.Local(Store.Now, zone).Date;
            int overdue = 0, dueToday = 0, tomorrow = 0, upcoming = 0, open = 0;
            foreach (var r in u.Reminders.Where(r => r.Deleted == null && !r.Done))
            {
                if (r.Due <= 0) { open++; continue; }
                var day = Dates.Local(r.Due, zone).Date;
                if (day < today) overdue++;
                else if (day == today) dueToday++;
                else if (day == today.AddDays(1)) tomorrow++;
                else upcoming++;
            }
            var money = new JsonArray();
            foreach (var a in u.Accounts)
                if (Run(a) is { Known: true } run)
                    money.Add(new JsonObject { ["name"] = a.Name.ToLowerInvariant(), ["text"] = a.Cur + (run.Balance / 100m).ToString("N2", CultureInfo.InvariantCulture) });
            return new JsonObject
            {
                ["counts"] = new JsonObject { ["overdue"] = overdue, ["dueToday"] = dueToday, ["tomorrow"] = tomorrow, ["upcoming"] = upcoming, ["openTasks"] = open },
                ["written"] = null,
                ["loops"] = new JsonArray(u.Notes.Where(n => n.Deleted == null && n.Text.StartsWith("later:", StringComparison.OrdinalIgnoreCase))
                    .Select(n => (JsonNode?)new JsonObject { ["text"] = n.Text[6..].Trim() }).ToArray()),
                ["money"] = money,
            };
        }
    }
}

/// <summary>The whole archive as JSONL, one record a line after a meta line, and read back in.</summary>
static class Archive
{
    public static string Export(Call c)
    {
        var u = c.User!;
        var lines = new StringBuilder();
        lock (Store.Gate)
        {
            lines.Append(new JsonObject { ["kind"] = "meta", ["user"] = u.Name, ["at"] = Store.Now, ["format"] = 1 }.ToJsonString()).Append('\n');
            foreach (var n in u.Notes.Where(n => n.Deleted == null)) lines.Append(Tagged(n.Json(), "note")).Append('\n');
            foreach (var r in u.Reminders.Where(r => r.Deleted == null)) lines.Append(Tagged(r.Json(), "reminder")).Append('\n');
            foreach (var f in u.Facts) lines.Append(Tagged(f.Json(), "fact")).Append('\n');
        }
        return lines.ToString();
    }

    static string Tagged(JsonObject o, string kind) { o["kind"] = kind; return o.ToJsonString(); }

    /// <summary>Adds what is not there yet, by id; a dry run only counts.</summary>
    public static JsonNode Import(Call c)
    {
        var u = c.User!;
        bool dry = c.Q("dry_run") == "1";
        var counts = new Dictionary<string, int[]> { ["notes"] = new int[3], ["reminders"] = new int[3], ["profile"] = new int[3] };
        lock (Store.Gate)
        {
            foreach (var line in Encoding.UTF8.GetString(c.Raw).Split('\n').Where(l => l.Trim().Length > 0))
            {
                JsonObject? o = null;
                try { o = JsonNode.Parse(line) as JsonObject; } catch { }
                string kind = o?["kind"]?.GetValue<string>() ?? "";
                if (kind == "meta") continue;
                string id = o?["id"]?.GetValue<string>() ?? "", text = o?["text"]?.GetValue<string>() ?? "";
                string section = kind switch { "note" => "notes", "reminder" => "reminders", "fact" => "profile", _ => "notes" };
                var tally = counts[section];
                if (o == null || id.Length == 0 || text.Length == 0 || kind is not ("note" or "reminder" or "fact")) { tally[2]++; continue; }
                bool there = kind switch
                {
                    "note" => u.Notes.Any(n => n.Id == id),
                    "reminder" => u.Reminders.Any(r => r.Id == id),
                    _ => u.Facts.Any(f => f.Id == id),
                };
                if (there) { tally[1]++; continue; }
                tally[0]++;
                if (dry) continue;
                if (kind == "note")
                    u.Notes.Add(new Note { Id = id, Text = text, Source = o["source"]?.GetValue<string>() ?? "", Ts = Json.Long(o["ts"]), Updated = Store.Now, Pinned = o["pinned"]?.GetValue<bool>() ?? false });
                else if (kind == "reminder")
                    u.Reminders.Add(new Reminder { Id = id, Text = text, Due = Json.Long(o["due"]), Recurs = o["recurs"]?.GetValue<string>() ?? "none", Priority = o["priority"]?.GetValue<string>() ?? "normal", Done = o["done"]?.GetValue<bool>() ?? false, When = o["when"]?.GetValue<string>() ?? "", Created = Json.Long(o["ts"]) });
                else
                    u.Facts.Add(new Fact { Id = id, Area = o["area"]?.GetValue<string>() ?? "Other", Text = text, At = Json.Long(o["at"]) });
            }
            if (!dry) Store.Changed(u);
        }
        var answer = new JsonObject { ["dryRun"] = dry };
        foreach (var (section, t) in counts) answer[section] = new JsonObject { ["add"] = t[0], ["duplicate"] = t[1], ["reject"] = t[2] };
        return answer;
    }
}
