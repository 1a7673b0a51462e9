// Stand-in for the Zalveno server, which this repository does not hold: a small working replacement
// on HttpListener, bound to 127.0.0.1 on the port it is given, keeping its data in the folder it is
// given. It answers the calls listed in ../shared/api.md, written from the program's own callers.
//   dotnet StubServer.dll <port> <data folder>
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StubServer;

/// <summary>One request: who asks, what, and the zone they write in.</summary>
sealed class Call
{
    public required HttpListenerContext Ctx;
    public required string Path;
    public required NameValueCollection Query;
    public User? User;
    public byte[] Raw = [];
    public JsonNode? Body;

    public string Q(string key) => Query[key] ?? "";
    public string B(string key) { try { return Body?[key]?.GetValue<string>() ?? ""; } catch { return Body?[key]?.ToJsonString() ?? ""; } }
    public TimeZoneInfo Zone => Dates.Zone(
        B("tz") is { Length: > 0 } tz ? tz : Q("tz") is { Length: > 0 } q ? q : Ctx.Request.Headers["x-zalveno-tz"],
        Body?["tzOffset"]?.ToJsonString() ?? Query["tzOffset"], User);
}

static class Program
{
    public static int Port;
    public static string Data = "";

    static async Task Main(string[] args)
    {
        Port = int.Parse(args[0]);
        Data = Path.GetFullPath(args.Length > 1 ? args[1] : "stub-data");
        Store.Open(Data);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        Console.WriteLine($"stub server on http://127.0.0.1:{Port}/ keeping its data in {Data}");
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            _ = Task.Run(() => Handle(ctx));
        }
    }

    static async Task Handle(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            var call = new Call { Ctx = ctx, Path = req.Url!.AbsolutePath, Query = req.QueryString };
            using (var ms = new MemoryStream()) { await req.InputStream.CopyToAsync(ms); call.Raw = ms.ToArray(); }
            if (call.Raw.Length > 0 && (req.ContentType ?? "").Contains("json"))
                try { call.Body = JsonNode.Parse(call.Raw); } catch { await Json(ctx, 400, Error("that is not JSON")); return; }
            string route = req.HttpMethod + " " + call.Path;
            // Open to anyone: signing in, the health line, the website, the download and the two
            // outside services the place is looked up with.
            switch (route)
            {
                case "POST /api/login": await Login(call); return;
                case "GET /api/health": await Json(ctx, 200, new JsonObject { ["ok"] = true, ["ai"] = new JsonObject { ["on"] = true, ["label"] = "the stand-in model on this PC" } }); return;
                case "GET /app": await Text(ctx, 200, "text/html", "<!doctype html><title>zalveno</title><h1>zalveno</h1><p>Your notes and reminders live here. This is the stand-in server.</p>"); return;
                case "GET /app/download/Zalveno.exe": await Download(ctx); return;
                case "GET /reverse": await Json(ctx, 200, Places.Reverse(call)); return;
                case "GET /v1/forecast": await Json(ctx, 200, Places.Forecast(call)); return;
            }
            var token = (req.Headers["cookie"] ?? "").Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("token="))?[6..];
            lock (Store.Gate)
                call.User = token != null && Store.Db.Sessions.TryGetValue(token, out var name) ? Store.Db.Users.GetValueOrDefault(name) : null;
            if (call.User == null) { await Json(ctx, 401, Error("sign in first")); return; }
            await Route(route, call);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            try { await Json(ctx, 500, Error("internal error")); } catch { }
        }
    }

    static async Task Route(string route, Call c)
    {
        var u = c.User!;
        var ctx = c.Ctx;
        JsonNode? answer;
        int status = 200;
        switch (route)
        {
            case "GET /api/me":
                lock (Store.Gate) answer = new JsonObject { ["user"] = u.Name, ["created"] = u.Created, ["notes"] = u.Notes.Count(n => n.Deleted == null), ["reminders"] = u.Reminders.Count(r => r.Deleted == null) };
                break;
            case "GET /api/rev":
                await WaitRev(c);
                return;
            case "GET /api/sync": answer = Sync(c); break;
            case "GET /api/alerts": answer = Alerts(c); break;
            case "GET /api/parse": answer = Parse(c); break;
            case "POST /api/notes": (status, answer) = Notes.Add(c); break;
            case "POST /api/notes/update": (status, answer) = Notes.Update(c); break;
            case "POST /api/notes/delete": (status, answer) = Notes.Delete(c); break;
            case "POST /api/trash/restore": (status, answer) = Notes.Restore(c); break;
            case "GET /api/search": answer = Notes.Search(c); break;
            case "GET /api/reminders": answer = Reminders.Open(c); break;
            case "POST /api/reminders": (status, answer) = Reminders.Add(c); break;
            case "POST /api/reminders/update": (status, answer) = Reminders.Update(c); break;
            case "POST /api/reminders/done": (status, answer) = Reminders.Finish(c); break;
            case "POST /api/reminders/delete": (status, answer) = Reminders.Delete(c); break;
            case "GET /api/profile": answer = Profile.Get(c); break;
            case "POST /api/profile": (status, answer) = Profile.Post(c); break;
            case "POST /api/money": (status, answer) = Profile.Money(c); break;
            case "GET /api/settings": lock (Store.Gate) answer = new JsonObject { ["settings"] = u.Settings.DeepClone() }; break;
            case "POST /api/settings": answer = Settings(c); break;
            case "POST /api/import": answer = Archive.Import(c); break;
            case "GET /api/export": await Text(ctx, 200, "application/x-ndjson", Archive.Export(c)); return;
            case "GET /api/briefing": answer = Profile.Briefing(c); break;
            case "GET /api/app": answer = Offer(); break;
            case "POST /api/chat": answer = Room.QuickAdd(c); break;
            case "POST /api/room": await Room.Talk(c); return;
            case "POST /api/room/warm": answer = new JsonObject { ["ok"] = true }; break;
            case "POST /api/room/stop": answer = Room.Stop(c); break;
            case "POST /api/room/fetched": answer = Room.Fetched(c); break;
            case "POST /api/room/pc": answer = Room.Kept(c); break;
            case "GET /api/thread": answer = Room.Thread(c); break;
            case "GET /api/chats": answer = Room.Chats(c); break;
            case "POST /api/chats": (status, answer) = Room.ChangeChat(c); break;
            case "POST /api/undo": (status, answer) = Room.Undo(c); break;
            case "POST /api/voice/transcribe": (status, answer) = await Voice.Transcribe(c); break;
            case "POST /api/voice/speak": await Voice.Speak(c); return;
            default: status = 404; answer = Error("no such call: " + route); break;
        }
        await Json(ctx, status, answer);
    }

    public static JsonObject Error(string why) => new() { ["error"] = why };

    public static async Task Json(HttpListenerContext ctx, int status, JsonNode? body) =>
        await Text(ctx, status, "application/json", body?.ToJsonString() ?? "{}");

    public static async Task Text(HttpListenerContext ctx, int status, string type, string text) =>
        await Bytes(ctx, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));

    public static async Task Bytes(HttpListenerContext ctx, int status, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>Makes the account on first use; after that the password must match.</summary>
    static async Task Login(Call c)
    {
        string user = c.B("user").Trim(), pass = c.B("pass");
        if (user.Length == 0 || pass.Length == 0) { await Json(c.Ctx, 400, Error("a name and a password, please")); return; }
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        bool created = false;
        lock (Store.Gate)
        {
            if (!Store.Db.Users.TryGetValue(user, out var u))
            {
                var salt = Store.NewId("s");
                Store.Db.Users[user] = u = new User { Name = user, Salt = salt, Hash = Store.Hash(salt, pass), Created = Store.Now, AlertedAt = Store.Now };
                created = true;
            }
            else if (u.Hash != Store.Hash(u.Salt, pass)) token = "";
            if (token.Length > 0) { Store.Db.Sessions[token] = user; Store.Save(); }
        }
        if (token.Length == 0) { await Json(c.Ctx, 401, Error("that password is not the one for " + user)); return; }
        c.Ctx.Response.Headers.Add("Set-Cookie", $"token={token}; Path=/; HttpOnly");
        await Json(c.Ctx, 200, new JsonObject { ["ok"] = true, ["created"] = created });
    }

    /// <summary>Answers at once when the counter has moved past what the caller saw, else holds the
    /// request until it moves or the wait runs out.</summary>
    static async Task WaitRev(Call c)
    {
        var u = c.User!;
        int wait = Math.Clamp(int.TryParse(c.Q("wait"), out var w) ? w : 0, 0, 60);
        var next = Rev.Next(u.Name);
        if (u.Rev.ToString() == c.Q("since") && wait > 0) await Task.WhenAny(next, Task.Delay(wait * 1000));
        await Json(c.Ctx, 200, new JsonObject { ["rev"] = u.Rev.ToString() });
    }

    static JsonNode Sync(Call c)
    {
        var u = c.User!;
        long since = long.TryParse(c.Q("since"), out var s) ? s : 0;
        lock (Store.Gate)
        {
            var live = u.Notes.Where(n => n.Deleted == null).ToList();
            return new JsonObject
            {
                ["notes"] = new JsonArray(live.Where(n => n.Updated >= since).Select(n => (JsonNode?)n.Json()).ToArray()),
                ["noteIds"] = new JsonArray(live.Select(n => (JsonNode?)n.Id).ToArray()),
                ["noteIdsComplete"] = true,
                ["reminders"] = new JsonArray(u.Reminders.Where(r => r.Deleted == null).Select(r => (JsonNode?)r.Json()).ToArray()),
                ["remindersComplete"] = true,
                ["settings"] = u.Settings.DeepClone(),
                ["serverNow"] = Store.Now,
            };
        }
    }

    /// <summary>The reminders that came due since the last time anyone asked; asking clears them.</summary>
    static JsonNode Alerts(Call c)
    {
        var u = c.User!;
        lock (Store.Gate)
        {
            long now = Store.Now;
            var due = u.Reminders.Where(r => r.Deleted == null && !r.Done && r.Due > u.AlertedAt && r.Due <= now).OrderBy(r => r.Due).ToList();
            u.AlertedAt = now;
            Store.Save();
            return new JsonObject
            {
                ["due"] = new JsonArray(due.Select(r => (JsonNode?)new JsonObject { ["text"] = r.Text, ["when"] = r.When, ["priority"] = r.Priority, ["due"] = r.Due }).ToArray()),
            };
        }
    }

    static JsonNode Parse(Call c)
    {
        var zone = c.Zone;
        var read = Dates.Parse(c.Q("text"), TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
        if (!read.Found)
            return new JsonObject { ["found"] = false, ["due"] = 0, ["name"] = read.Name, ["recurs"] = read.Recurs, ["repeats"] = Dates.Words(read.Recurs), ["assumed"] = new JsonArray() };
        return new JsonObject
        {
            ["found"] = true, ["due"] = Dates.Ms(read.Local, zone), ["when"] = Dates.Say(read.Local), ["local"] = Dates.Say(read.Local),
            ["assumed"] = read.Assumed ? new JsonArray("time") : new JsonArray(), ["recurs"] = read.Recurs,
            ["repeats"] = Dates.Words(read.Recurs), ["name"] = read.Name,
        };
    }

    static JsonNode Settings(Call c)
    {
        var u = c.User!;
        lock (Store.Gate)
        {
            if (c.Body?["settings"] is JsonObject given)
                foreach (var (key, value) in given) u.Settings[key] = value?.DeepClone();
            Store.Changed(u);
            return new JsonObject { ["settings"] = u.Settings.DeepClone() };
        }
    }

    static string Build => Path.Combine(Data, "app", "Zalveno.exe");

    /// <summary>A newer build is offered only when one has been placed in the data folder, with its
    /// real size and fingerprint.</summary>
    static JsonNode Offer()
    {
        if (!File.Exists(Build)) return new JsonObject();
        var bytes = File.ReadAllBytes(Build);
        string version;
        try { version = System.Reflection.AssemblyName.GetAssemblyName(Build).Version?.ToString(3) ?? ""; }
        catch { version = ""; }
        return new JsonObject { ["version"] = version, ["size"] = bytes.Length, ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
    }

    static async Task Download(HttpListenerContext ctx)
    {
        if (!File.Exists(Build)) { await Json(ctx, 404, Error("no build here")); return; }
        await Bytes(ctx, 200, "application/octet-stream", File.ReadAllBytes(Build));
    }
}

/// <summary>The two outside services Where asks: a town for a position, from a small table, and the
/// weather there, which is a plain stand-in worked out from the latitude and the season.</summary>
static class Places
{
    static readonly (string Town, string Country, double Lat, double Lon, string Zone)[] Towns =
    [
        ("Reykjavík", "Iceland", 64.15, -21.94, "Atlantic/Reykjavik"),
        ("London", "United Kingdom", 51.51, -0.13, "Europe/London"),
        ("Paris", "France", 48.86, 2.35, "Europe/Paris"),
        ("Berlin", "Germany", 52.52, 13.40, "Europe/Berlin"),
        ("Lisbon", "Portugal", 38.72, -9.14, "Europe/Lisbon"),
        ("Athens", "Greece", 37.98, 23.73, "Europe/Athens"),
        ("Cairo", "Egypt", 30.04, 31.24, "Africa/Cairo"),
        ("Nairobi", "Kenya", -1.29, 36.82, "Africa/Nairobi"),
        ("Mumbai", "India", 19.08, 72.88, "Asia/Kolkata"),
        ("Tokyo", "Japan", 35.68, 139.69, "Asia/Tokyo"),
        ("Sydney", "Australia", -33.87, 151.21, "Australia/Sydney"),
        ("New York", "United States", 40.71, -74.01, "America/New_York"),
        ("Chicago", "United States", 41.88, -87.63, "America/Chicago"),
        ("Los Angeles", "United States", 34.05, -118.24, "America/Los_Angeles"),
        ("São Paulo", "Brazil", -23.55, -46.63, "America/Sao_Paulo"),
    ];

    static (string Town, string Country, double Lat, double Lon, string Zone) Nearest(Call c, string latKey, string lonKey)
    {
        double lat = double.Parse(c.Q(latKey), CultureInfo.InvariantCulture), lon = double.Parse(c.Q(lonKey), CultureInfo.InvariantCulture);
        return Towns.MinBy(t => Distance(lat, lon, t.Lat, t.Lon));
    }

    static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        double r(double d) => d * Math.PI / 180;
        double a = Math.Pow(Math.Sin(r(lat2 - lat1) / 2), 2) + Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * Math.Pow(Math.Sin(r(lon2 - lon1) / 2), 2);
        return 2 * 6371 * Math.Asin(Math.Sqrt(a));
    }

    public static JsonNode Reverse(Call c)
    {
        var t = Nearest(c, "lat", "lon");
        return new JsonObject { ["display_name"] = $"{t.Town}, {t.Country}", ["address"] = new JsonObject { ["city"] = t.Town, ["country"] = t.Country } };
    }

    public static JsonNode Forecast(Call c)
    {
        var t = Nearest(c, "latitude", "longitude");
        double lat = double.Parse(c.Q("latitude"), CultureInfo.InvariantCulture);
        // Colder away from the equator, and colder in the hemisphere's winter.
        int month = DateTime.UtcNow.Month;
        double winter = Math.Cos((month - 1) * Math.PI / 6) * (lat >= 0 ? 1 : -1);
        double degrees = Math.Round(30 - Math.Abs(lat) * 0.4 - winter * Math.Abs(lat) * 0.12);
        int code = degrees <= 0 ? 71 : Math.Abs(lat) > 45 ? 3 : 1;
        return new JsonObject
        {
            ["latitude"] = lat, ["timezone"] = t.Zone,
            ["current"] = new JsonObject { ["time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm"), ["temperature_2m"] = degrees, ["weather_code"] = code },
        };
    }
}
