/*
 * Holds three pieces of the tray program: a global hotkey listener, the small quick-add window
 * that the hotkey can open, and the console report behind "--status". HotkeySink owns a hidden
 * native window, registers one system-wide key combination against it, and runs a callback each
 * time Windows posts WM_HOTKEY. QuickAddForm sends one trimmed line to /api/chat, shows the
 * server's reply, runs the caller's afterSave callback, and closes itself 1.7 seconds later.
 * Diagnostics builds its own AppState and Server, blocks on each async call in turn, and its Run
 * result doubles as the process exit code.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Zalveno;

/// <summary>
/// Receives hotkey messages through a message-only handle, so it needs no visible form; the handle
/// must exist before RegisterHotKey can bind to it.
/// </summary>
internal sealed class HotkeySink : NativeWindow
{
    private const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private readonly Action _action;
    /// <summary>
    /// Set only after RegisterHotKey succeeds, so Dispose never unregisters a hotkey it does not
    /// hold.
    /// </summary>
    private bool _registered;

    private HotkeySink(Action action)
    {
        _action = action;
        // Creating the handle here gives TryAttach a window to register against.
        CreateHandle(new CreateParams());
    }

    // Null when the combination is already taken, so a clash leaves the app unharmed.
    public static HotkeySink? TryAttach(string spec, Action action)
    {
        try
        {
            var sink = new HotkeySink(action);
            var (mods, key) = Parse(spec);
            // The id 0xA1 must match the id used in Dispose, or the unregister call would miss the
            // binding.
            if (!RegisterHotKey(sink.Handle, 0xA1, mods, key))
            {
                // On a failed registration the handle is released at once, so the discarded sink
                // leaves no native window behind.
                sink.DestroyHandle();
                return null;
            }
            sink._registered = true;
            return sink;
        }
        catch
        {
            return null;
        }
    }

    // "ctrl+alt+l" -> modifiers and a virtual key code. Unknown keys fall to L, no modifiers to CTRL+ALT.
    public static (uint Mods, uint Key) Parse(string? spec)
    {
        uint mods = 0;
        // A null spec becomes the default "ctrl+alt+l", while an empty one yields no parts and
        // still ends up as CTRL+ALT+L. Splitting drops blank pieces, so "ctrl+" becomes just
        // "ctrl": it is treated as the key, matches nothing and falls to L.
        var parts = (spec ?? "ctrl+alt+l").ToLowerInvariant()
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only the last part names the key, and every earlier part is read as a modifier.
        var key = parts.Length > 0 ? parts[^1] : "l";
        foreach (var part in parts.Take(Math.Max(0, parts.Length - 1)))
        {
            switch (part)
            {
                // These are the standard MOD_CONTROL, MOD_ALT, MOD_SHIFT and MOD_WIN flags;
                // unrecognised modifier words are skipped without an error.
                case "ctrl" or "control": mods |= 0x0002; break;
                case "alt" or "menu": mods |= 0x0001; break;
                case "shift": mods |= 0x0004; break;
                case "win" or "meta": mods |= 0x0008; break;
            }
        }
        if (mods == 0) mods = 0x0002 | 0x0001;   // an unmodified single key would be swallowed app-wide

        // Maps function keys by arithmetic: "f5" gives 0x70 + 4 = 0x74, and anything outside F1 to
        // F24 falls through to the checks below.
        if (key.Length >= 2 && key[0] == 'f' && uint.TryParse(key.AsSpan(1), out var f) && f is >= 1 and <= 24)
            return (mods, 0x70u + (f - 1));       // VK_F1..F24
        if (key.Length == 1)
        {
            var c = char.ToUpperInvariant(key[0]);
            // For A–Z and 0–9 the virtual key code equals the uppercase ASCII code, so "shift+q"
            // gives modifiers 0x4 and key 0x51.
            if (char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)) return (mods, (uint)c);
        }
        return key switch
        {
            "space" => (mods, 0x20),  "enter" => (mods, 0x0D),   "escape" or "esc" => (mods, 0x1B),
            "tab" => (mods, 0x09),    "up" => (mods, 0x26),      "down" => (mods, 0x28),
            "left" => (mods, 0x25),   "right" => (mods, 0x27),
            "f1" => (mods, 0x70), "f2" => (mods, 0x71), "f3" => (mods, 0x72), "f4" => (mods, 0x73),
            "f5" => (mods, 0x74), "f6" => (mods, 0x75), "f7" => (mods, 0x76), "f8" => (mods, 0x77),
            "f9" => (mods, 0x78), "f10" => (mods, 0x79), "f11" => (mods, 0x7A), "f12" => (mods, 0x7B),
            _ => (mods, 0x4C)         // L
        };
    }

    protected override void WndProc(ref Message m)
    {
        // The hotkey message is consumed here and not passed to the base handler, and a throwing
        // callback is logged so it cannot take down the message loop.
        if (m.Msg == WM_HOTKEY)
        {
            try { _action(); } catch (Exception ex) { Crash.Note(ex); }
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Each step is wrapped on its own so that a failed unregister still lets the handle be
    /// destroyed.
    /// </summary>
    public void Dispose()
    {
        try { if (_registered) UnregisterHotKey(Handle, 0xA1); } catch { /* best effort */ }
        try { DestroyHandle(); } catch { /* best effort */ }
    }
}

// The hotkey box: one line, type and Enter. The text goes to /api/chat, which files it.
internal sealed class QuickAddForm : Form
{
    private readonly AppState _state;
    private readonly Action _afterSave;
    /// <summary>
    /// Holds the text across a failed save, so the user can press Enter again.
    /// </summary>
    private readonly InputBox _in = new(multiline: false, size: 13);
    private readonly System.Windows.Forms.Label _status = new();
    private readonly System.Windows.Forms.Timer _bye = new() { Interval = 1700 };
    /// <summary>
    /// Guards against a second Enter while a post is in flight and keeps Deactivate from closing
    /// the form mid-save.
    /// </summary>
    private bool _saving;

    public QuickAddForm(AppState state, Action afterSave)
    {
        _state = state;
        _afterSave = afterSave;
        Text = "zalveno - quick add";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(600, 108);
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        // Opens on the monitor that holds the mouse pointer, centred horizontally and a quarter of
        // the way down its working area.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(area.X + (area.Width - Width) / 2, area.Y + area.Height / 4);
        BackColor = Theme.Card;
        // KeyPreview makes the form see Enter and Escape before the text box does.
        KeyPreview = true;

        _in.BackColor = Theme.Card;
        _in.SetBounds(16, 16, 568, 48);
        _in.Box.PlaceholderText = "call mum tomorrow 6pm";
        Controls.Add(_in);

        _status.SetBounds(22, 72, 556, 24);
        _status.Font = Theme.Font(9.5f);
        _status.ForeColor = Theme.Dim;
        _status.BackColor = Theme.Card;
        _status.AutoEllipsis = true;
        _status.Text = "A reminder, a to-do or a note, in your own words. Enter saves, Esc closes.";
        Controls.Add(_status);

        // Clips the borderless window to an 18-pixel rounded rectangle, and the Paint handler
        // draws a border on that same radius.
        using (var round = Theme.Round(new RectangleF(0, 0, Width, Height), 18))
            Region = new Region(round);
        Paint += (_, e) => Theme.Box(e.Graphics, ClientRectangle, 18, Theme.Card, Theme.SoftLine);

        Shown += (_, _) => { Activate(); _in.Box.Focus(); };
        Deactivate += (_, _) =>
        {
            // A box that still holds text, such as after a failed save, stays open when focus
            // leaves it.
            if (!_saving && _in.Box.TextLength == 0) Close();   // clicked away with nothing typed
        };
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await Save(); }
        };
        _bye.Tick += (_, _) => { _bye.Stop(); Close(); };
        FormClosed += (_, _) => _bye.Dispose();
    }

    private async Task Save()
    {
        var text = _in.Box.Text.Trim();
        // Empty or whitespace-only input is ignored, as is a repeat call made during a save.
        if (text.Length == 0 || _saving) return;
        _saving = true;
        _status.ForeColor = Theme.Dim;
        _status.Text = "Saving…";
        using var server = new Server(_state, 20);
        // Sends the time zone and the offset in minutes along with the words, since relative times
        // such as "tomorrow 6pm" depend on them.
        var (code, raw) = await server.TryPost("/api/chat", new JsonObject
        {
            ["text"] = text,
            ["tz"] = IanaZone.Best(),
            ["tzOffset"] = When.OffsetMinutes
        });
        _saving = false;
        // The user may close the form with Escape while the post is pending, so nothing is touched
        // once it has been disposed.
        if (IsDisposed) return;

        JsonNode? first = null;
        // A body that is not JSON, or a missing or empty "results" array, leaves first null and is
        // treated as a failure.
        try { first = JsonNode.Parse(raw)?["results"]?.AsArray().FirstOrDefault(); } catch { /* handled below */ }

        if (code != 200 || first is null)
        {
            _status.ForeColor = Theme.Warn;
            // A code of 0 stands for no response at all; any other failure shows the server's own
            // reason through ServerError.Read.
            _status.Text = code == 0
                ? "No connection, so it was not saved. Your words are still here."
                : "Not saved: " + ServerError.Read(raw, code);
            return;
        }

        _status.ForeColor = Theme.Accent;
        var extra = 0;
        // Counts every filed item, so a reply with three results adds "And 2 more."
        try { extra = JsonNode.Parse(raw)?["results"]?.AsArray().Count ?? 1; } catch { /* one item */ }
        _status.Text = Read.Str(first, "reply") + (extra > 1 ? $"  And {extra - 1} more." : "");
        _in.Box.Clear();
        // Clears the box and runs the callback before the close timer starts, so the caller can
        // refresh while the confirmation stays visible.
        _afterSave();
        _bye.Start();
    }
}

// "--status": what is configured, what is mirrored, whether the server is reachable.
internal static class Diagnostics
{
    /// <summary>
    /// Blocks the calling thread until /api/health answers, and returns false on any exception or
    /// on a configuration that is not usable.
    /// </summary>
    public static bool ProbeServer(AppState state)
    {
        if (!state.Config.IsUsable) return false;
        try { using var s = new Server(state, 20); return s.GetJson("/api/health").GetAwaiter().GetResult().Code == 200; }
        catch { return false; }
    }

    public static int Run()
    {
        // Setting the encoding can throw when no console is attached, and the report goes on
        // without it.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { /* not a console */ }
        var state = new AppState();
        // ToString(3) keeps major.minor.build, for example "1.4.2".
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        Console.WriteLine("zalveno " + version + " --status");
        Console.WriteLine("  data dir      " + Paths.Root);
        Console.WriteLine("  config        " + (File.Exists(Paths.Config) ? "present" : "missing -- first run will ask"));
        Console.WriteLine("  server        " + state.Config.Server);
        Console.WriteLine("  user          " + (string.IsNullOrEmpty(state.Config.User) ? "(unset)" : state.Config.User));
        Console.WriteLine("  session       " + (string.IsNullOrEmpty(state.Cookie) ? "none" : "stored"));
        Console.WriteLine($"  mirror        {state.MirrorCount()} notes, cursor {state.Cursor}");
        if (state.Config.IsUsable)
        {
            using var server = new Server(state, 20);
            var health = server.GetJson("/api/health").GetAwaiter().GetResult();
            Console.WriteLine("  server health " + (health.Code == 200 ? "reachable" : "unreachable (" + health.Code + ")"));
            // A real sync runs here, so the mirror count printed after it can differ from the one
            // printed before.
            var sync = server.Sync().GetAwaiter().GetResult();
            Console.WriteLine("  sync          " + (sync.Ok
                ? $"ok, {sync.New} new of {sync.Fetched} notes, {sync.Reminders} reminders mirrored"
                : "failed: " + (string.IsNullOrWhiteSpace(sync.Error) ? "no reason given" : sync.Error)));
            Console.WriteLine($"  mirror now    {state.MirrorCount()} notes");
            var (total, open, timed) = state.MirrorReminders();
            Console.WriteLine($"  reminders     {open} open of {total} ({timed} with a time, {open - timed} waiting as tasks)");
            var alerts = server.Alerts().GetAwaiter().GetResult();
            Console.WriteLine("  due right now " + (alerts.Count == 0 ? "nothing" : alerts.Count + " (announced, then cleared from the server)"));
            foreach (var a in alerts.Take(5)) Console.WriteLine($"    - {a.Text}  [{a.When}]{(a.Priority == "high" ? " high" : "")}");
            var hour = 8;
            // Defaults to 8, and a stored value out of range is clamped, so 25 becomes 23.
            try { var b = state.Settings()["briefingHour"]; if (b is not null) hour = Math.Clamp(b.GetValue<int>(), 0, 23); } catch { /* default */ }
            var next = When.Today.AddHours(hour);
            var when = next <= When.Now ? "already past" : next.Date == When.Today ? "today" : "tomorrow";
            var briefDate = MorningBriefing.LastDate();
            // Compares the last recorded briefing date with today in the same yyyy-MM-dd form.
            var raisedToday = briefDate == When.Now.ToString("yyyy-MM-dd");
            Console.WriteLine($"  briefing      {hour:D2}:00, next {when}{(raisedToday ? ", raised today already" : "")}");
            if (!raisedToday && next <= When.Now)
            {
                Console.WriteLine("                not raised today yet; it fires on the next sync pass,");
                Console.WriteLine("                including while the cloud is throttled (from this copy)");
            }
            var usableModel = Brain.Probe(state.Config.AiUrl).GetAwaiter().GetResult();
            Console.WriteLine("  local model   " + (usableModel ? "answering at " + state.Config.AiUrl : "not answering -- " + state.Config.AiUrl));
            Console.WriteLine("  autostart     " + (AutoStart.Enabled() ? "on" : "off"));
            // Polls at least every 10 seconds; with 60 seconds, a rationed setup reports 1 min
            // while the window is open and 5 min while it is shut.
            var sec = Math.Max(10, state.Config.SyncSeconds);
            Console.WriteLine(state.Config.Rationed
                ? $"  polling       every {sec / 60.0:0.#} min while the window is open, every {sec * 5 / 60.0:0.#} min while it is shut (the cloud allows 1000 archive lookups a day)"
                : "  polling       told of changes as they happen; reminders ring from this PC's own copy");
            var me = server.GetJson("/api/me").GetAwaiter().GetResult();
            // Truncates the response body to 160 characters to keep the line short.
            Console.WriteLine($"  /api/me       {me.Code} {(me.Body.Length > 160 ? me.Body[..160] : me.Body)}");
            Console.WriteLine("  verdict       " + (health.Code == 200 && sync.Ok ? "working" : "check the lines above"));
            // Exit code 0 needs both a healthy server and a successful sync; an unconfigured setup
            // also returns 0 below.
            return health.Code == 200 && sync.Ok ? 0 : 1;
        }
        Console.WriteLine("  verdict       not configured yet -- run Zalveno.exe and sign in");
        return 0;
    }
}
