using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Zalveno;

static class Program
{
    static Mutex? _singleInstance;
    static EventWaitHandle? _knock;

    [STAThread]
    static int Main(string[] args)
    {
        // This runs before Paths.Ensure and before any check mode, so it sees the raw arguments
        // first.
        Updater.Arrive(args);
        Paths.Ensure();
        Where.Load();
        if (args.Contains("--status"))
            return Diagnostics.Run();
        if (args.Contains("--briefing-check"))
            return BriefingCheck.Run();
        if (args.Contains("--interval-check"))
        {
            Console.WriteLine(TrayContext.IntervalCheck());
            return 0;
        }
        if (args.Contains("--mic-check"))
            return MicCheck.Run();
        if (args.Contains("--pc-check"))
            return PcControl.Check();
        if (args.Contains("--where-check"))
            return Where.CheckAndSay();
        if (args.Contains("--edit-check"))
            return EditCheck.Run();
        if (args.Contains("--restore-check"))
            return ImportCheck.Run(args);
        if (args.Contains("--edit-live"))
            return EditLiveCheck.Run();
        if (args.Contains("--mic-probe"))
            return MicProbe.Run();
        if (args.Contains("--wasapi-probe"))
            return WasapiProbe.Run();
        // One instance per data folder, so a second install or a side-by-side copy keeps
        // its own tray — §70. A relocated folder gets a suffix from its path; the default
        // install keeps the original names.
        string tag = "";
        if (!Paths.IsDefault)
        {
            // A 31-multiplier hash over the lowercased full path; uint arithmetic wraps silently,
            // so long paths still give a stable decimal suffix, and two spellings of one folder
            // differing only in case share one instance.
            uint hash = 17;
            foreach (char ch in Paths.Root.ToLowerInvariant())
                hash = hash * 31 + ch;
            tag = "-" + hash.ToString();
        }
        // The Local\ prefix scopes both names to this sign-in session, so another user on the same
        // machine runs a tray of their own.
        _singleInstance = new Mutex(true, @"Local\zalveno-tray" + tag, out bool first);
        _knock = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\zalveno-show" + tag);
        if (!first)
        {
            // The event is auto-reset, so each knock wakes the waiting thread exactly once.
            _knock.Set(); // a second launch surfaces the one already running (§66)
            return 0;
        }

        ApplicationConfiguration.Initialize();
        try { Application.SetColorMode(SystemColorMode.Dark); } catch { }
        Application.ThreadException += (_, e) => Crash.Note(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash.Note(e.ExceptionObject as Exception);
        // SetObserved keeps an unobserved task fault from being escalated after it has been
        // logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { Crash.Note(e.Exception); e.SetObserved(); };

        var state = new AppState();
        VoiceConfig.Load(state); // ~/.zalveno/voice.json overrides env vars — §68
        // Without usable credentials the login form is shown; cancelling it exits with code 1
        // unless the form saved usable credentials anyway.
        if (args.Contains("--login") || !state.Config.IsUsable)
        {
            using var login = new LoginForm(state);
            if (login.ShowDialog() != DialogResult.OK && !state.Config.IsUsable) return 1;
        }

        using var context = new TrayContext(state);
        state.MainWindow = new MainWindow(state, triggeredByUser => context.SyncAsync(triggeredByUser));
        TrayContext.Window = state.MainWindow; // lets the brain act on the list directly — §67
        context.Attach(state.MainWindow);

        bool startHidden = args.Contains("--tray");
        // Reading Handle forces the window handle to exist, which BeginInvoke in the knock thread
        // also needs before it can post.
        _ = state.MainWindow.Handle; // create the handle now — managed Bounds are wrong until then (§25)
        if (!startHidden) state.MainWindow.Visible = true;
        // Application.Run shows the tray's MainForm, so a start in the tray runs without one.
        if (startHidden) context.MainForm = null;

        // Second launches knock here. A Visible assignment during a tray-only boot did not
        // reliably show the window, so the knock always goes through the full path: release
        // TopMost, Show, Activate, send it forward, then re-pin it (§66). Monitors change
        // size, so reading the bounds cannot be done off the UI thread (§25).
        var window = (MainWindow)state.MainWindow;
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Blocks this background thread until a second launch sets the event; any
                    // exception ends the loop and later knocks are ignored.
                    _knock!.WaitOne();
                    // BeginInvoke posts to the UI thread without waiting, so this thread goes
                    // straight back to waiting for the next knock.
                    window.BeginInvoke(() => window.Surface());
                }
                catch { break; }
            }
        }) { IsBackground = true }.Start();

        Application.Run(context);
        return 0;
    }
}

/// <summary>Where notes live. Laéry's data folder, per user.</summary>
static class Paths
{
    // ZALVENO_HOME relocates the data folder for a development copy or a second install — pointing two
    // Laérys at one home tears at the same session and mirror (§70). An unusable value falls back
    // to the default rather than failing to start.
    public static readonly string Root = EnvHome()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalveno");

    /// <summary>True when this Laéry runs in the shared default home rather than a relocated one.</summary>
    public static bool IsDefault => EnvHome() == null;

    /// <summary>
    /// Evaluated again on every IsDefault call, so the directory is created and the variable reread
    /// each time; an empty, blank or unusable value counts as the default home.
    /// </summary>
    static string? EnvHome()
    {
        string? home = Environment.GetEnvironmentVariable("ZALVENO_HOME");
        if (string.IsNullOrWhiteSpace(home)) return null;
        try
        {
            home = home.Trim();
            Directory.CreateDirectory(home);
            // Trimming the trailing separator gives "C:\x" and "C:\x\" one Root and therefore one
            // instance tag.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(home));
        }
        catch { return null; }
    }
    public static string Config => Path.Combine(Root, "config.json");
    public static string Session => Path.Combine(Root, "session.txt");   // the `token` cookie, if logged in
    public static string Notes => Path.Combine(Root, "notes.jsonl");     // mirror of Laéry's notes
    public static string Reminders => Path.Combine(Root, "reminders.jsonl");
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string State => Path.Combine(Root, "state.json");      // sync cursor
    public static string Voice => Path.Combine(Root, "voice.json");      // voice & brain settings — §68

    /// <summary>Rotating archives made before each overwriting sync — §64.</summary>
    public static string Backups => Path.Combine(Root, "backups");

    public static void EnsureBackups() { try { Directory.CreateDirectory(Backups); } catch { } }

    /// <summary>The newest archive's file name and roughly how long ago it was written, or null.</summary>
    public static (string File, string When)? LatestBackup()
    {
        try
        {
            if (!Directory.Exists(Backups)) return null;
            // Only files named zalveno-*.jsonl count, so anything else in the backups folder is
            // never shown or trimmed.
            var newest = new DirectoryInfo(Backups).GetFiles("zalveno-*.jsonl")
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (newest == null) return null;
            var age = DateTime.Now - newest.LastWriteTime;
            string ago = age.TotalMinutes < 2 ? "just now"
                : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago"
                : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago"
                : newest.LastWriteTime.ToString("dd MMM HH:mm");
            return (newest.Name, ago);
        }
        catch { return null; }
    }

    /// <summary>Keeps the newest <paramref name="keep"/> archives. Returns how many were removed.</summary>
    public static int TrimBackups(int keep = 14)
    {
        try
        {
            if (!Directory.Exists(Backups)) return 0;
            var old = new DirectoryInfo(Backups).GetFiles("zalveno-*.jsonl")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(keep).ToArray();
            foreach (var f in old) { try { f.Delete(); } catch { } }
            return old.Length;
        }
        catch { return 0; }
    }

    public static void Ensure() => Directory.CreateDirectory(Root);

    /// <summary>Moves the synced mirror and its bookkeeping into a dated folder inside the store — §63.</summary>
    public static void SetAside(string user)
    {
        try
        {
            // Whatever the caller passes must not shape the directory name.
            string safe = new string(user.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            string dest = Path.Combine(Root, "kept-" + (safe.Length > 0 ? safe : "before") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(dest);
            string[] files = { Notes, Reminders, Settings, State, Session,
                               Path.Combine(Root, "notes-removed.jsonl"), Path.Combine(Root, "briefed.txt"),
                               Path.Combine(Root, "where.json"), Path.Combine(Root, "device.txt"),
                               Path.Combine(Root, "profile.json") };
            // overwrite: true matters only if two set-asides land in the same second and folder;
            // files that are missing are skipped.
            foreach (var f in files)
                if (File.Exists(f)) File.Move(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: true);
            // Directory.Move throws if dest already holds a backups folder; the catch then logs
            // it, and Where.Reset is skipped.
            if (Directory.Exists(Backups)) Directory.Move(Backups, Path.Combine(dest, "backups"));
            // The remembered places are this account's, so they go with the data they came from (§84).
            Where.Reset();
        }
        catch (Exception e) { Crash.Note(e); }
    }
}

/// <summary>Login details, kept next to the session.</summary>
sealed class Config
{
    public string Server { get; set; } = "https://notes.example";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string AiUrl { get; set; } = "http://127.0.0.1:8081/v1/chat/completions";
    public string AiModel { get; set; } = "qwen27b-ultimate";
    public int SyncSeconds { get; set; } = 300;
    public string Hotkey { get; set; } = "ctrl+alt+l";

    public bool IsUsable => !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(User) && !string.IsNullOrWhiteSpace(Password);

    /// <summary>True for the editions served from Cloudflare, which ration Opus per day (§71).</summary>
    public bool Rationed => Server.Contains(".workers.dev", StringComparison.OrdinalIgnoreCase);

    public static Config Load()
    {
        try
        {
            if (!File.Exists(Paths.Config)) return new();
            var j = JsonNode.Parse(File.ReadAllText(Paths.Config));
            if (j == null) return new();
            var c = new Config
            {
                Server = j["server"]?.GetValue<string>() ?? "https://notes.example",
                User = j["user"]?.GetValue<string>() ?? "",
                // Sealed with Windows DPAPI — the file holds nothing readable any more (§85).
                Password = Secret.Open(j["passwordEnc"]?.GetValue<string>()) ?? j["password"]?.GetValue<string>() ?? "",
                AiUrl = j["aiUrl"]?.GetValue<string>() ?? "http://127.0.0.1:8081/v1/chat/completions",
                AiModel = j["aiModel"]?.GetValue<string>() ?? "qwen27b-ultimate",
                SyncSeconds = (j["syncSeconds"]?.GetValue<int>() is > 5 and <= 3600) ? j["syncSeconds"]!.GetValue<int>() : 300,
                Hotkey = j["hotkey"]?.GetValue<string>() ?? "ctrl+alt+l",
            };
            // Earlier builds polled once a minute; five is what the cheap sync was built for.
            if (c.SyncSeconds == 60) c.SyncSeconds = 300;
            // A file still holding a readable password is rewritten in the sealed form on the
            // next read (§85).
            if (j["password"] != null) { try { c.Save(); } catch { } }
            return c;
        }
        catch { return new(); }
    }

    public void Save()
    {
        var j = new JsonObject
        {
            ["server"] = Server.TrimEnd('/'),
            ["user"] = User,
            ["passwordEnc"] = Secret.Seal(Password),
            ["aiUrl"] = AiUrl,
            ["aiModel"] = AiModel,
            ["syncSeconds"] = SyncSeconds,
            ["hotkey"] = Hotkey,
        };
        Disk.Write(Paths.Config, j.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Sealing stored secrets with Windows DPAPI, bound to this user account (§85).</summary>
static class Secret
{
    static readonly byte[] Salt = System.Text.Encoding.UTF8.GetBytes("zalveno-config-1");

    public static string Seal(string plain)
    {
        // An empty password is stored as "", and Open maps "" back to null.
        if (string.IsNullOrEmpty(plain)) return "";
        return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plain), Salt, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    /// <summary>The plaintext, or null when nothing is sealed (callers fall back to a legacy value).</summary>
    public static string? Open(string? sealedText)
    {
        if (string.IsNullOrEmpty(sealedText)) return null;
        // The same entropy bytes must be passed to Protect and Unprotect, so changing Salt makes
        // every stored password unreadable.
        try { return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(sealedText), Salt, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
        catch { return ""; } // unsealable (other user/machine) — treat as empty, never as the ciphertext
    }
}

/// <summary>Writes under the zalveno folder without letting a reader or an indexer turn one
/// antivirus scan into a lost write (§83). Retries a sharing conflict briefly.</summary>
static class Disk
{
    public static void Write(string path, string text)
    {
        string tmp = path + ".tmp";
        // The temp file sits next to the target so the move stays on one volume and replaces the
        // file in one step; a reader sees either the old text or the new, never a half-written
        // file.
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        // Up to six retries wait 20, 40, 60, 80, 100 and 120 ms, about 420 ms in all; the seventh
        // failure is not caught and reaches the caller, leaving the .tmp file behind.
        for (int attempt = 0; ; attempt++)
        {
            try { File.Move(tmp, path, overwrite: true); break; }
            catch (IOException) when (attempt < 6) { Thread.Sleep(20 * (attempt + 1)); }
            catch (UnauthorizedAccessException) when (attempt < 6) { Thread.Sleep(20 * (attempt + 1)); }
        }
    }
}

/// <summary>Survives one bad frame: log it where nobody looks, keep the tray alive.</summary>
static class Crash
{
    public static void Note(Exception? e)
    {
        try
        {
            string path = Path.Combine(Paths.Root, "errors.log");
            // Past 512 KiB the log is rotated to errors.log.old, so at most about two logs' worth
            // is kept.
            if (File.Exists(path) && new FileInfo(path).Length > 524_288)
                File.Move(path, path + ".old", overwrite: true);
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {e}\n\n");
        }
        catch { }
    }
}

sealed class AppState
{
    public Config Config = Config.Load();
    public string Cookie = File.Exists(Paths.Session) ? File.ReadAllText(Paths.Session).Trim() : "";
    /// <summary>
    /// The session file is read a second time here; a file holding only whitespace gives an empty
    /// Cookie and SignedIn false.
    /// </summary>
    public bool SignedIn = !string.IsNullOrWhiteSpace(File.Exists(Paths.Session) ? File.ReadAllText(Paths.Session) : "");
    public long Cursor = LoadCursor();
    public string LastSync = "never";
    // Voice reports whether it can actually work, so Norm can say so instead of answering
    // as if he were listening (§38). VoiceProblem names the fix when it cannot.
    public bool VoiceOut;
    public string? VoiceProblem;
    // The brain behind Laéry — owner, effort and side-by-side lag, shown where the
    // grouchy-Norm notification used to be (§42, §58).
    public string BrainLabel = "brain: unchecked";
    public bool Online;
    public bool QuotedOut;
    public bool SessionRejected; // user-bound card: the account, cookie or quota is the problem (§57)
    public DateTime QuotedOutOn = DateTime.MinValue;
    public DateTime QuotaProbedAt = DateTime.MinValue; // daily probe sentinel for Opus — §71
    public int ServerCount;
    public string? ServerError;
    public bool BrainUp;
    private Form? _window;

    /// <summary>The login window is up, so the session watcher stops pestering — §71.</summary>
    public bool LoginRefused;

    internal TrayContext? Tray;

    /// <summary>The home window, a WinForms form after the migration (§53).</summary>
    public Form? MainWindow
    {
        get => _window;
        // Setting the window also points the tray's MainForm at it when a tray is already
        // attached; an attach made later has to set it itself.
        set { _window = value; if (Tray is { } t) t.MainForm = value; }
    }
    /// <summary>The one process ends together: Norm is not a thing to quit separately.</summary>
    public void Shutdown()
    {
        KeepRunning = false;
        MainWindow?.Close();
    }
    public bool KeepRunning = true;
    public string Rev = "";

    // The form raises this after a window move; the state speaks to the tray so
    // the living icon can follow the window without the form knowing about it.
    /// <summary>Invoked on the tray's thread. See <see cref="RaiseMoved"/> for why.</summary>
    public event Action? Moved;

    /// <summary>Raised only from the tray's message loop.</summary>
    /// <remarks>
    /// The sync caller arrives on a thread-pool thread, where a NotifyIcon update posts
    /// a message nothing is waiting for — the tooltip never moved (§59). Raising from
    /// the loop itself keeps every subscriber where the original handler ran.
    /// </remarks>
    public void RaiseMoved()
    {
        try { Moved?.Invoke(); }
        catch { /* a handler must never take the pump down */ }
    }

    public void Changed()
    {
        // State moved, so the icon should reflect it without waiting for the next poll.
        Tray?.SyncAsync();
    }

    // settings.json is rewritten by the sync loop and read by the form and the reschedule
    // probe several times a second; reparsing a file that never changes is the kind of idle
    // work EnergyQoS is meant to remove. The sync writes the file through this process too,
    // so re-reading on a miss keeps this view honest.
    JsonObject? _settingsCache;

    public void InvalidateSettingsCache() => _settingsCache = null;

    public JsonObject Settings()
    {
        if (_settingsCache is not null) return _settingsCache;
        // A root that is not an object, such as an array, parses to null here and is replaced by
        // an empty object; the result stays cached until InvalidateSettingsCache.
        try { _settingsCache = File.Exists(Paths.Settings) ? JsonNode.Parse(File.ReadAllText(Paths.Settings)) as JsonObject ?? new() : new JsonObject(); }
        catch { _settingsCache = new JsonObject(); }
        return _settingsCache;
    }

    static long LoadCursor()
    {
        try
        {
            if (!File.Exists(Paths.State)) return 0;
            return LongOf(JsonNode.Parse(File.ReadAllText(Paths.State))?["since"], 0);
        }
        catch { return 0; }
    }

    /// <summary>Notes in the local mirror.</summary>
    public int MirrorCount()
    {
        try { return File.Exists(Paths.Notes) ? File.ReadLines(Paths.Notes).Count(l => l.Trim().Length > 0) : 0; }
        catch { return 0; }
    }

    /// <summary>One line about what this machine has stored.</summary>
    public string MirrorSummary()
    {
        try
        {
            if (!File.Exists(Paths.Reminders))
                return "nothing copied yet - sign in and sync once";
            var (live, open, timed) = MirrorReminders();
            var age = DateTime.Now - File.GetLastWriteTime(Paths.Reminders);
            string when = age.TotalMinutes < 2 ? "just now"
                : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago"
                : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago"
                : File.GetLastWriteTime(Paths.Reminders).ToString("dd MMM, HH:mm");
            var notes = File.Exists(Paths.Notes) ? File.ReadLines(Paths.Notes).Count(l => l.Trim().Length > 0) : 0;
            return $"{open} open, {timed} with a time, {notes} notes\nlast synced {when}";
        }
        catch (Exception e) { return "the local copy could not be read: " + e.Message; }
    }

    /// <summary>Counts what Norm has already stored, so the window agrees with the number in the tray.</summary>
    public (int live, int open, int timed) MirrorReminders()
    {
        // A torn last line mid-sync must not zero the count or throw on the UI thread — the
        // store is read leniently everywhere else (§31, §51).
        try
        {
            if (!File.Exists(Paths.Reminders)) return (0, 0, 0);
            int live = 0, open = 0, timed = 0;
            foreach (var line in File.ReadLines(Paths.Reminders))
            {
                if (line.Trim().Length == 0) continue;
                JsonNode? r = null;
                // A line that fails to parse is skipped rather than ending the count, so a torn
                // last line loses one entry only.
                try { r = JsonNode.Parse(line); } catch { }
                if (r is null) continue;
                live++;
                // Done reminders count as live but not open; a "done" that is not a boolean throws
                // and zeroes the whole count through the outer catch.
                if (r["done"]?.GetValue<bool>() == true) continue;
                open++;
                if (Json.Long(r["due"]) > 0) timed++;
            }
            return (live, open, timed);
        }
        catch { return (0, 0, 0); }
    }

    public void SaveCursor(long since)
    {
        try
        {
            // Written directly rather than through Disk.Write; Cursor changes only if the write
            // succeeds, so memory never runs ahead of the file.
            File.WriteAllText(Paths.State,
                new JsonObject { ["since"] = since, ["updatedAt"] = DateTimeOffset.UtcNow.ToString("o") }.ToJsonString());
            Cursor = since;
        }
        catch { /* the next run will simply resync from the older point */ }
    }

    /// <summary>Reads a JSON number whatever form the host handed back — §81.</summary>
    public static long LongOf(JsonNode? node, long fallback = 0)
    {
        if (node is not JsonValue v) return fallback;
        if (v.TryGetValue<long>(out long l)) return l;
        // A double is truncated toward zero, so 12.9 gives 12; NaN and infinity fall through to
        // the fallback.
        if (v.TryGetValue<double>(out double d) && !double.IsNaN(d) && !double.IsInfinity(d))
            return (long)d;
        // Numeric strings such as "42" are accepted; "42.5" is not and reaches the JsonElement
        // path.
        if (v.TryGetValue<string>(out var s) && long.TryParse(s, out var n)) return n;
        try
        {
            var el = v.GetValue<System.Text.Json.JsonElement>();
            // GetInt64 throws for fractional or out-of-range numbers, and the catch turns that
            // into the fallback.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number) return el.GetInt64();
            if (el.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(el.GetString(), out var m)) return m;
        }
        catch { }
        return fallback;
    }
}

static class Json
{
    public static long Long(JsonNode? node, long fallback = 0) => AppState.LongOf(node, fallback);
}
