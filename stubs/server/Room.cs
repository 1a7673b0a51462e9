// Stand-in for the Zalveno server's chat. No served package runs a language model here, so this is
// a plain stand-in that takes the program's own paths: words with a time file a reminder, words that
// say to note something file a note, money and facts about the user are kept, an app to open or
// close goes to the PC, a web address is fetched by the PC, and anything else is answered from the
// user's notes. Also the quick add, the chat list, undo, and the voice, handed on to Debian's
// pocketsphinx and espeak-ng.
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StubServer;

static class Room
{
    static readonly Dictionary<string, TaskCompletionSource<JsonNode?>> Waiting = new();
    static readonly HashSet<string> Stopped = new();
    static readonly Dictionary<string, List<string>> More = new();
    static readonly Regex Pc = new(@"^\s*(?:please\s+)?(open|launch|start|close|quit|exit|show|switch to|bring up|minimi[sz]e|hide|put away)\s+(?!me\b)(.+)$", RegexOptions.IgnoreCase);
    static readonly Regex Url = new(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase);
    static readonly Regex NoteIt = new(@"^\s*(?:please\s+)?(?:note(?: that| down)?|jot down|write down|save)\s*[:,-]?\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex ToDo = new(@"^\s*(?:to-?do|todo|task|add to my list)\s*[:,-]?\s+(.+)$", RegexOptions.IgnoreCase);
    static readonly Regex SetMoney = new(@"\bbalance is\s+\$?([\d.,]+)", RegexOptions.IgnoreCase);
    static readonly Regex Spend = new(@"\b(?:spent|paid)\s+\$?([\d.,]+)(?:\s+(?:on|for)\s+(.+))?", RegexOptions.IgnoreCase);
    static readonly Regex Earn = new(@"\b(?:got paid|received|earned|got)\s+\$?([\d.,]+)(?:\s+(?:from|for)\s+(.+))?", RegexOptions.IgnoreCase);
    static readonly Regex AboutMe = new(@"^\s*(?:remember that\s+)?((?:my\s+.+\s+is\s+.+)|(?:i am|i'm|i like|i love|i hate)\s+.+)$", RegexOptions.IgnoreCase);

    /// <summary>The quick add: one line, filed as a reminder when it has a time, a to-do when it asks
    /// for one, else a note.</summary>
    public static JsonNode QuickAdd(Call c)
    {
        var u = c.User!;
        var text = c.B("text").Trim();
        var zone = c.Zone;
        string reply;
        lock (Store.Gate)
        {
            var read = Dates.Parse(text, Dates.Local(Store.Now, zone));
            if (ToDo.Match(text) is { Success: true } todo) { Reminders.New(u, todo.Groups[1].Value.Trim(), 0, "none", zone); reply = "On your list: " + todo.Groups[1].Value.Trim() + "."; }
            else if (read.Found && read.Name.Length > 0)
            {
                var r = Reminders.New(u, read.Name, Dates.Ms(read.Local, zone), read.Recurs, zone);
                reply = $"Reminder: {r.Text}, {r.When}" + (read.Recurs != "none" ? ", " + Dates.Words(read.Recurs) : "") + ".";
            }
            else { Notes.New(u, text, "quick"); reply = "Noted: " + text; }
            Store.Changed(u);
        }
        return new JsonObject { ["results"] = new JsonArray(new JsonObject { ["reply"] = reply }) };
    }

    /// <summary>One turn of the chat, answered as Server-Sent Events.</summary>
    public static async Task Talk(Call c)
    {
        var u = c.User!;
        string text = c.B("text").Trim(), turn = c.B("turn"), chatId = c.B("chat");
        var files = (c.Body?["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        int pictures = (c.Body?["images"] as JsonArray)?.Count ?? 0;
        var zone = c.Zone;
        var res = c.Ctx.Response;
        res.StatusCode = 200;
        res.ContentType = "text/event-stream";
        res.SendChunked = true;
        // The stream ends with its connection: a reader that stops early leaves nothing on it for the next request.
        res.KeepAlive = false;
        async Task Emit(string evt, JsonNode data)
        {
            await res.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"event: {evt}\ndata: {data.ToJsonString()}\n\n"));
            await res.OutputStream.FlushAsync();
        }
        var said = new StringBuilder();
        JsonObject? act = null;
        var links = new List<string>();
        bool stopped = false;
        // The words of an answer go out a few at a time, and a stop ends them where they are.
        async Task Say(string words)
        {
            foreach (var piece in Regex.Split(words, @"(?<=\s)"))
            {
                lock (Stopped) stopped = Stopped.Contains(turn);
                if (stopped) return;
                said.Append(piece);
                await Emit("delta", new JsonObject { ["t"] = piece });
                await Task.Delay(35);
            }
        }
        Chat chat;
        try
        {
            if (text.Length == 0 && files.Count == 0 && pictures == 0) { await Emit("error", new JsonObject { ["message"] = "Say something first." }); return; }
            bool fresh;
            lock (Store.Gate)
            {
                chat = u.Chats.FirstOrDefault(x => x.Id == chatId && !x.Removed)!;
                fresh = chat == null;
                if (fresh) u.Chats.Add(chat = new Chat { Id = chatId.Length > 0 ? chatId : Store.NewId("c"), Title = Title(text.Length > 0 ? text : "Files") });
                chat!.Messages.Add(new Message { Role = "user", Content = text + (files.Count + pictures > 0 ? $" [{files.Count + pictures} attached]" : ""), At = Store.Now });
                chat.Updated = Store.Now;
                Store.Changed(u);
            }
            if (fresh) await Emit("chat", new JsonObject { ["id"] = chat.Id });

            if (files.Count > 0 || pictures > 0)
            {
                foreach (var f in files)
                {
                    var body = f["text"]?.GetValue<string>() ?? "";
                    int count = body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
                    await Say($"{f["name"]?.GetValue<string>()} has {count} words. It begins: “{Cut(body.Trim(), 160)}”\n");
                }
                if (pictures > 0) await Say($"I got {pictures} photo{(pictures == 1 ? "" : "s")}, but this stand-in cannot see pictures.");
            }
            else if (text.Equals("go on", StringComparison.OrdinalIgnoreCase))
            {
                List<string>? rest;
                lock (More) More.Remove(chat.Id, out rest);
                await Say(rest is { Count: > 0 } ? Listed(chat.Id, rest) : "That was all of it.");
                if (More.ContainsKey(chat.Id)) await Emit("more", new JsonObject());
            }
            else if (Pc.Match(text) is { Success: true })
            {
                await Emit("status", new JsonObject { ["text"] = "Asking this PC…" });
                var back = await Ask(turn, id => Emit("pc", new JsonObject { ["text"] = text, ["id"] = id }), 25);
                await Say(back?["text"]?.GetValue<string>() is { Length: > 0 } done ? done : "This PC did not answer.");
            }
            else if (Url.Match(text) is { Success: true } url)
            {
                await Emit("status", new JsonObject { ["text"] = "Fetching the page…" });
                var back = await Ask(turn, id => Emit("fetch", new JsonObject { ["id"] = id, ["url"] = url.Value }), 40);
                int status = (int)Json.Long(back?["status"]);
                var page = back?["text"]?.GetValue<string>() ?? "";
                if (status == 200)
                {
                    links.Add(url.Value);
                    await Emit("links", new JsonObject { ["items"] = new JsonArray(new JsonObject { ["url"] = url.Value }) });
                    await Say($"From {new Uri(url.Value).Host}: “{Cut(Regex.Replace(page, @"\s+", " ").Trim(), 300)}”");
                }
                else await Say(back == null ? "This PC did not fetch the page." : $"That page could not be fetched ({status}). {Cut(page, 120)}");
            }
            else act = Act(u, text, zone);

            if (act != null) await Emit("action", act);
            else if (said.Length == 0 && !stopped)
            {
                // Anything else is answered from the notes.
                var found = Matching(u, text);
                await Emit("sources", new JsonObject { ["results"] = new JsonArray(found.Select(n => (JsonNode?)n.Id).ToArray()), ["items"] = new JsonArray() });
                if (found.Count == 0) await Say("Nothing in your notes speaks of that yet.");
                else await Say("From your notes:\n" + Listed(chat.Id, found.Select(n => n.Text).ToList()));
                if (More.ContainsKey(chat.Id) && !stopped) await Emit("more", new JsonObject());
            }
            if (stopped) await Emit("stopped", new JsonObject());
        }
        catch (Exception e) when (e is IOException or System.Net.HttpListenerException or ObjectDisposedException)
        {
            // The reader went away: what was said is not something they received.
            stopped = true;
            lock (Store.Gate) chat = u.Chats.FirstOrDefault(x => x.Id == chatId)!;
        }
        finally
        {
            lock (Stopped) Stopped.Remove(turn);
            try { res.Close(); } catch { }
        }
        if (chat == null) return;
        lock (Store.Gate)
        {
            // A stopped answer stays in the thread as context, with nothing to show for it.
            chat.Messages.Add(new Message
            {
                Role = "assistant", Content = act?["reply"]?.GetValue<string>() ?? (stopped ? "" : said.ToString().Trim()),
                At = Store.Now, Act = act, Links = links,
            });
            chat.Updated = Store.Now;
            Store.Changed(u);
        }
    }

    /// <summary>What the words ask to be kept: a note, money, a fact, or a reminder; an action with its
    /// undo, or a question with options. Null when they ask for none of these.</summary>
    static JsonObject? Act(User u, string text, TimeZoneInfo zone)
    {
        lock (Store.Gate)
        {
            JsonObject? act = null;
            if (NoteIt.Match(text) is { Success: true } note)
            {
                var n = Notes.New(u, note.Groups[1].Value.Trim(), "chat");
                act = new JsonObject { ["action"] = "note", ["reply"] = "Noted: " + n.Text, ["created"] = new JsonObject { ["id"] = n.Id, ["kind"] = "note" }, ["undo"] = new JsonObject { ["kind"] = "note", ["id"] = n.Id } };
            }
            else if (SetMoney.Match(text) is { Success: true } set) act = Money(u, "set", set.Groups[1].Value, "", "Your balance is now ");
            else if (Spend.Match(text) is { Success: true } spend) act = Money(u, "spend", spend.Groups[1].Value, spend.Groups[2].Value.Trim(), "Taken off: ");
            else if (Earn.Match(text) is { Success: true } earn) act = Money(u, "add", earn.Groups[1].Value, earn.Groups[2].Value.Trim(), "Added: ");
            else if (Dates.Parse(text, Dates.Local(Store.Now, zone)) is { Found: true } read && read.Name.Length > 0)
            {
                var r = Reminders.New(u, read.Name, Dates.Ms(read.Local, zone), read.Recurs, zone);
                act = new JsonObject
                {
                    ["action"] = "reminder", ["reply"] = $"I'll remind you: {r.Text}, {r.When}" + (r.Recurs != "none" ? ", " + Dates.Words(r.Recurs) : "") + ".",
                    ["created"] = new JsonObject { ["id"] = r.Id, ["kind"] = "reminder" }, ["undo"] = new JsonObject { ["kind"] = "reminder", ["id"] = r.Id },
                };
            }
            else if (AboutMe.Match(text) is { Success: true } me)
            {
                var words = me.Groups[1].Value.Trim().TrimEnd('.');
                var area = Regex.IsMatch(words, @"\b(sister|brother|mum|mom|dad|father|mother|wife|husband|partner|friend|son|daughter|boss)\b", RegexOptions.IgnoreCase) ? "People"
                    : Regex.IsMatch(words, @"\b(allergic|diet|doctor|medicine)\b", RegexOptions.IgnoreCase) ? "Health"
                    : Regex.IsMatch(words, @"^i (like|love|hate)\b", RegexOptions.IgnoreCase) ? "Likes"
                    : Regex.IsMatch(words, @"\b(work|job|office)\b", RegexOptions.IgnoreCase) ? "Work" : "About you";
                var (_, added) = Profile.AddFact(u, area, char.ToUpperInvariant(words[0]) + words[1..]);
                var id = added["fact"]?["id"]?.GetValue<string>() ?? "";
                act = new JsonObject
                {
                    ["action"] = "fact", ["reply"] = (added["same"]?.GetValue<bool>() == true ? "I knew that already: " : "I'll keep that in mind: ") + words + ".",
                    ["fact"] = new JsonObject { ["id"] = id, ["area"] = area }, ["undo"] = new JsonObject { ["kind"] = "fact", ["id"] = id },
                };
            }
            else if (Regex.IsMatch(text, @"^\s*remind me\b", RegexOptions.IgnoreCase))
            {
                // A reminder with no time: ask when, with a few times to choose from.
                var what = Regex.Replace(text, @"^\s*remind me( to)?\s*", "", RegexOptions.IgnoreCase).Trim();
                act = new JsonObject
                {
                    ["action"] = "ask", ["reply"] = "When should I remind you" + (what.Length > 0 ? " to " + what : "") + "?",
                    ["options"] = new JsonArray(
                        new JsonObject { ["label"] = "Tonight", ["say"] = $"remind me to {what} tonight" },
                        new JsonObject { ["label"] = "Tomorrow morning", ["say"] = $"remind me to {what} tomorrow 9am" },
                        new JsonObject { ["label"] = "Next week", ["say"] = $"remind me to {what} next week" }),
                };
            }
            if (act != null) Store.Changed(u);
            return act;
        }
    }

    static JsonObject? Money(User u, string kind, string amount, string why, string said)
    {
        if (Profile.Cents(amount) is not long cents) return null;
        var e = Profile.AddEntry(u, kind, cents, why, "");
        var show = "$" + (cents / 100m).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        return new JsonObject { ["action"] = "money", ["reply"] = said + show + (why.Length > 0 ? " for " + why : "") + ".", ["undo"] = new JsonObject { ["kind"] = "money", ["key"] = e.Key } };
    }

    /// <summary>Notes that share a word of four letters or more with the question, best first.</summary>
    static List<Note> Matching(User u, string text)
    {
        var words = Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\d]{4,}").Select(m => m.Value).Distinct().ToList();
        lock (Store.Gate)
            return u.Notes.Where(n => n.Deleted == null)
                .Select(n => (Note: n, Hits: words.Count(w => n.Text.Contains(w, StringComparison.OrdinalIgnoreCase))))
                .Where(x => x.Hits > 0).OrderByDescending(x => x.Hits).ThenByDescending(x => x.Note.Ts).Select(x => x.Note).ToList();
    }

    /// <summary>Three at a time; the rest wait for "go on".</summary>
    static string Listed(string chat, List<string> all)
    {
        lock (More) { if (all.Count > 3) More[chat] = all.Skip(3).ToList(); }
        return string.Join("\n", all.Take(3).Select(t => "• " + Cut(t, 200)));
    }

    /// <summary>Hands a question to the PC through an event and waits for its answer at /api/room/fetched.</summary>
    static async Task<JsonNode?> Ask(string turn, Func<string, Task> send, int seconds)
    {
        var id = Store.NewId("q");
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Waiting) Waiting[id] = tcs;
        try
        {
            await send(id);
            var done = await Task.WhenAny(tcs.Task, Task.Delay(seconds * 1000));
            return done == tcs.Task ? tcs.Task.Result : null;
        }
        finally { lock (Waiting) Waiting.Remove(id); }
    }

    public static JsonNode Fetched(Call c)
    {
        TaskCompletionSource<JsonNode?>? tcs;
        lock (Waiting) Waiting.TryGetValue(c.B("id"), out tcs);
        tcs?.TrySetResult(c.Body?.DeepClone());
        return new JsonObject { ["ok"] = tcs != null };
    }

    public static JsonNode Stop(Call c)
    {
        lock (Stopped) Stopped.Add(c.B("turn"));
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>What this PC did by itself, kept in the thread so the conversation remembers it.</summary>
    public static JsonNode Kept(Call c)
    {
        var u = c.User!;
        lock (Store.Gate)
        {
            var chat = u.Chats.FirstOrDefault(x => x.Id == c.B("chat"));
            if (chat == null) u.Chats.Add(chat = new Chat { Id = c.B("chat").Length > 0 ? c.B("chat") : Store.NewId("c"), Title = Title(c.B("say")) });
            chat.Messages.Add(new Message { Role = "user", Content = c.B("say"), At = Store.Now });
            chat.Messages.Add(new Message { Role = "assistant", Content = c.B("reply"), At = Store.Now, Act = new JsonObject { ["action"] = "pc", ["reply"] = c.B("reply") } });
            chat.Updated = Store.Now;
            Store.Changed(u);
        }
        return new JsonObject { ["ok"] = true };
    }

    public static JsonNode Thread(Call c)
    {
        var u = c.User!;
        int limit = int.TryParse(c.Q("limit"), out var l) ? l : 100;
        lock (Store.Gate)
        {
            var chat = c.Q("chat") is { Length: > 0 } id ? u.Chats.FirstOrDefault(x => x.Id == id && !x.Removed)
                : u.Chats.Where(x => !x.Removed && !x.Archived).MaxBy(x => x.Updated);
            return new JsonObject
            {
                ["chat"] = chat?.Id ?? c.Q("chat"),
                ["messages"] = new JsonArray((chat?.Messages ?? new List<Message>()).TakeLast(limit).Select(m => (JsonNode?)new JsonObject
                {
                    ["role"] = m.Role, ["content"] = m.Content, ["at"] = m.At, ["act"] = m.Act?.DeepClone(),
                    ["links"] = new JsonArray(m.Links.Select(x => (JsonNode?)new JsonObject { ["url"] = x }).ToArray()),
                }).ToArray()),
            };
        }
    }

    /// <summary>The chats, newest first; with a search, those whose title or words speak of it.</summary>
    public static JsonNode Chats(Call c)
    {
        var u = c.User!;
        var q = c.Q("q").Trim();
        lock (Store.Gate)
        {
            var list = new JsonArray();
            foreach (var chat in u.Chats.Where(x => !x.Removed).OrderByDescending(x => x.Updated))
            {
                string found = "";
                if (q.Length > 0 && !chat.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    var hit = chat.Messages.FirstOrDefault(m => m.Content.Contains(q, StringComparison.OrdinalIgnoreCase));
                    if (hit == null) continue;
                    found = Cut(hit.Content, 80);
                }
                list.Add(new JsonObject { ["id"] = chat.Id, ["title"] = chat.Title, ["archived"] = chat.Archived, ["found"] = found });
            }
            return new JsonObject { ["chats"] = list };
        }
    }

    public static (int, JsonNode) ChangeChat(Call c)
    {
        var u = c.User!;
        var b = c.Body as JsonObject ?? new JsonObject();
        lock (Store.Gate)
        {
            string id = b["rename"] is JsonObject r ? r["id"]?.GetValue<string>() ?? "" : b.Select(p => p.Value?.GetValue<string>() ?? "").FirstOrDefault() ?? "";
            var chat = u.Chats.FirstOrDefault(x => x.Id == id);
            if (chat == null || (chat.Removed && !b.ContainsKey("restore"))) return (404, Program.Error("that chat is gone"));
            if (b["rename"] is JsonObject rename && rename["title"]?.GetValue<string>()?.Trim() is { Length: > 0 } title) chat.Title = title;
            if (b.ContainsKey("archive")) chat.Archived = true;
            if (b.ContainsKey("unarchive")) chat.Archived = false;
            if (b.ContainsKey("remove")) chat.Removed = true;
            if (b.ContainsKey("restore")) chat.Removed = false;
            Store.Changed(u);
        }
        return (200, Chats(c));
    }

    /// <summary>Takes back what the chat did; 404 when it is already gone.</summary>
    public static (int, JsonNode) Undo(Call c)
    {
        var u = c.User!;
        var undo = c.Body?["undo"] as JsonObject;
        string kind = undo?["kind"]?.GetValue<string>() ?? "", id = undo?["id"]?.GetValue<string>() ?? "", key = undo?["key"]?.GetValue<string>() ?? "";
        lock (Store.Gate)
        {
            bool done = false;
            switch (kind)
            {
                case "note" when u.Notes.FirstOrDefault(n => n.Id == id && n.Deleted == null) is { } n: n.Deleted = Store.Now; done = true; break;
                case "reminder" when u.Reminders.FirstOrDefault(r => r.Id == id && r.Deleted == null) is { } r: r.Deleted = Store.Now; done = true; break;
                case "fact": done = u.Facts.RemoveAll(f => f.Id == id) > 0; break;
                case "money": done = u.Accounts.Sum(a => a.Entries.RemoveAll(e => e.Key == key)) > 0; break;
            }
            if (!done) return (404, Program.Error("that is already gone"));
            Store.Changed(u);
            return (200, new JsonObject { ["ok"] = true });
        }
    }

    static string Title(string text) => Cut(Regex.Replace(text, @"\s+", " ").Trim(), 40);

    static string Cut(string text, int most) => text.Length <= most ? text : text[..most].TrimEnd() + "…";
}

/// <summary>The voice, handed on to Debian's packages: pocketsphinx hears, espeak-ng speaks.</summary>
static class Voice
{
    public static async Task<(int, JsonNode)> Transcribe(Call c)
    {
        var wav = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(wav, c.Raw);
            var (ok, output) = await Run("pocketsphinx_continuous", "-infile", wav, "-logfn", "/dev/null");
            if (!ok) return (503, Program.Error("the voice server is off"));
            return (200, new JsonObject { ["text"] = string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) });
        }
        finally { File.Delete(wav); }
    }

    public static async Task Speak(Call c)
    {
        var wav = Path.GetTempFileName();
        try
        {
            var (ok, _) = await Run("espeak-ng", "-w", wav, c.B("text"));
            if (!ok) { await Program.Json(c.Ctx, 503, Program.Error("the voice server is off")); return; }
            await Program.Bytes(c.Ctx, 200, "audio/wav", await File.ReadAllBytesAsync(wav));
        }
        finally { File.Delete(wav); }
    }

    static async Task<(bool, string)> Run(string program, params string[] args)
    {
        try
        {
            var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) start.ArgumentList.Add(a);
            using var p = Process.Start(start)!;
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode == 0, await output);
        }
        catch { return (false, ""); }
    }
}
