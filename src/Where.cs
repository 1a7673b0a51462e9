using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Where this PC is, when the user lets it say: the town, its time zone and the weather, kept in
/// where.json in the data folder. Only the newest place is kept, never a history, and the position
/// goes out rounded to about a kilometre.
/// </summary>
internal static class Where
{
    public enum State { Found, Denied, Unavailable }

    /// <summary>Whether the user lets this PC's place be used.</summary>
    public static bool Share { get; private set; }

    /// <summary>What the last look came to.</summary>
    public static State Now { get; private set; } = State.Unavailable;

    /// <summary>The place's time zone as an IANA name, or "" when none is known.</summary>
    public static string Zone { get; private set; } = "";

    private static string _town = "", _weather = "";
    private static long _at;
    private static string? _device;

    private static string Kept => Path.Combine(Paths.Root, "where.json");
    private static string DeviceFile => Path.Combine(Paths.Root, "device.txt");

    /// <summary>This PC's own id, made once and kept in device.txt.</summary>
    public static string Device
    {
        get
        {
            if (_device is { Length: > 0 }) return _device;
            try { _device = File.Exists(DeviceFile) ? File.ReadAllText(DeviceFile).Trim() : ""; } catch { _device = ""; }
            if (_device.Length == 0)
            {
                _device = "pc" + Guid.NewGuid().ToString("N")[..12];
                try { Disk.Write(DeviceFile, _device); } catch { }
            }
            return _device;
        }
    }

    /// <summary>Reads the kept place at start.</summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(Kept)) return;
            var j = JsonNode.Parse(File.ReadAllText(Kept));
            Share = Read.Bool(j, "share");
            Now = Enum.TryParse<State>(Read.Str(j, "state"), out var s) ? s : State.Unavailable;
            Zone = Read.Str(j, "zone");
            _town = Read.Str(j, "town");
            _weather = Read.Str(j, "weather");
            _at = Read.Long(j, "at");
        }
        catch { }
    }

    private static void Save()
    {
        try
        {
            Disk.Write(Kept, new JsonObject
            {
                ["share"] = Share, ["state"] = Now.ToString(), ["zone"] = Zone,
                ["town"] = _town, ["weather"] = _weather, ["at"] = _at,
            }.ToJsonString());
        }
        catch { }
    }

    /// <summary>One sentence on what is known: the town, the weather and how old that is, or why
    /// there is nothing.</summary>
    public static string Words()
    {
        if (Now == State.Found)
            return (_town.Length > 0 ? "Near " + _town + "." : "Found, but no town has that spot.")
                + (_weather.Length > 0 ? " " + _weather + "." : "")
                + (_at > 0 ? " Looked " + When.Ago(_at) + "." : "");
        if (!Share) return "This PC does not use its location.";
        return Now == State.Denied
            ? "Windows does not let this PC's apps know where it is."
            : "This PC could not tell where it is just now.";
    }

    /// <summary>Looks again, while the user lets it.</summary>
    public static async Task Check(AppState state)
    {
        if (Share) await Look();
    }

    /// <summary>Lets the place be used, and looks at once; or stops, and forgets the place.</summary>
    public static async Task SetShare(AppState state, bool on)
    {
        Share = on;
        if (!on) Forget();
        Save();
        if (on) await Check(state);
    }

    /// <summary>Looks again now and then while the tray runs, as long as the user lets it.</summary>
    public static async Task Watch(AppState state, CancellationToken token)
    {
        try
        {
            var wait = TimeSpan.FromSeconds(8);
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(wait, token);
                wait = TimeSpan.FromMinutes(30);
                if (!Share) continue;
                await Look();
                state.RaiseMoved();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Crash.Note(e); }
    }

    /// <summary>Forgets the place and this PC's id; their files have already gone with the account's data.</summary>
    public static void Reset()
    {
        Share = false;
        Forget();
        _device = null;
    }

    private static void Forget()
    {
        Now = State.Unavailable;
        Zone = _town = _weather = "";
        _at = 0;
    }

    public static void OpenWindowsSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>`--where-check`: looks once and says what it found.</summary>
    public static int CheckAndSay()
    {
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
        Console.WriteLine("where-check");
        bool found = Look().GetAwaiter().GetResult();
        Console.WriteLine("  state    " + Now);
        Console.WriteLine("  town     " + (_town.Length > 0 ? _town : "(none)"));
        Console.WriteLine("  zone     " + (Zone.Length > 0 ? Zone : "(none)"));
        Console.WriteLine("  weather  " + (_weather.Length > 0 ? _weather : "(none)"));
        Console.WriteLine("  says     " + Words());
        return found && _town.Length > 0 ? 0 : 1;
    }

    /// <summary>The two outside services, which a relocated data folder may point elsewhere, as
    /// Geo does with the place itself.</summary>
    private static string Service(string variable, string address) =>
        !Paths.IsDefault && Environment.GetEnvironmentVariable(variable) is { Length: > 0 } other ? other.TrimEnd('/') : address;

    /// <summary>Looks through Geo, then asks OpenStreetMap for the town and Open-Meteo for the zone
    /// and the weather. Keeps what it found; true when there was a place.</summary>
    private static async Task<bool> Look()
    {
        var spot = await Task.Run(() => Geo.Look(TimeSpan.FromSeconds(12)));
        Now = spot.State;
        if (spot.State != State.Found) { Save(); return false; }
        // Two decimals is about a kilometre: near enough for a town and its weather, and no nearer.
        string lat = Math.Round(spot.Lat, 2).ToString(CultureInfo.InvariantCulture);
        string lon = Math.Round(spot.Lon, 2).ToString(CultureInfo.InvariantCulture);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("user-agent", "zalveno/" + Updater.Mine);
        string town = "", weather = "", zone = Zone;
        try
        {
            var a = JsonNode.Parse(await http.GetStringAsync(
                Service("ZALVENO_GEOCODER", "https://nominatim.openstreetmap.org") + $"/reverse?format=jsonv2&zoom=10&lat={lat}&lon={lon}"))?["address"];
            town = new[] { "city", "town", "village", "municipality", "county" }.Select(k => Read.Str(a, k)).FirstOrDefault(t => t.Length > 0) ?? "";
        }
        catch { }
        try
        {
            var j = JsonNode.Parse(await http.GetStringAsync(
                Service("ZALVENO_WEATHER", "https://api.open-meteo.com") + $"/v1/forecast?latitude={lat}&longitude={lon}&current=temperature_2m,weather_code&timezone=auto"));
            if (Read.Str(j, "timezone") is { Length: > 0 } z) zone = z;
            var now = j?["current"];
            if (now?["temperature_2m"] is JsonValue t && t.TryGetValue<double>(out var degrees))
                weather = $"{degrees.ToString("0", CultureInfo.InvariantCulture)}°C, {Sky(Read.Long(now, "weather_code", -1))}";
        }
        catch { }
        (_town, _weather, Zone, _at) = (town, weather, zone, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Save();
        return true;
    }

    /// <summary>The WMO weather code in a word or two.</summary>
    private static string Sky(long code) => code switch
    {
        0 => "clear",
        1 or 2 => "partly cloudy",
        3 => "overcast",
        45 or 48 => "fog",
        >= 51 and <= 57 => "drizzle",
        >= 61 and <= 67 => "rain",
        >= 71 and <= 77 => "snow",
        >= 80 and <= 82 => "showers",
        >= 85 and <= 86 => "snow showers",
        >= 95 => "thunder",
        _ => "weather unknown",
    };
}
