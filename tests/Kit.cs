using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalveno.Tests;

/// <summary>What every test stands on: a fresh data folder, the stub server tests/run started, one
/// thread with a message loop for the windows, and the program itself as a process.</summary>
static class Kit
{
    public static readonly string Stub = Environment.GetEnvironmentVariable("ZALVENO_STUB") ?? "http://127.0.0.1:5171";
    public static readonly string StubData = Environment.GetEnvironmentVariable("ZALVENO_STUB_DATA") ?? "";
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zalveno.exe");
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Points ZALVENO_HOME at a fresh folder before anything touches Paths.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "zalveno-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("ZALVENO_HOME", home);
        Environment.SetEnvironmentVariable("ZALVENO_WHERE", "64.15,-21.94,25");
        Environment.SetEnvironmentVariable("ZALVENO_GEOCODER", Stub);
        Environment.SetEnvironmentVariable("ZALVENO_WEATHER", Stub);
    }

    /// <summary>A new account on the stub, signed in: its name and its cookie.</summary>
    public static (string User, string Cookie) Account()
    {
        var user = "u" + Guid.NewGuid().ToString("N")[..10];
        var resp = Http.PostAsync(Stub + "/api/login", Json(new JsonObject { ["user"] = user, ["pass"] = "pw" })).Result.EnsureSuccessStatusCode();
        return (user, resp.Headers.GetValues("Set-Cookie").First().Split(';')[0]);
    }

    /// <summary>This process's data folder emptied, and signed in as a new account.</summary>
    public static AppState Fresh() => Fresh(out _);

    public static AppState Fresh(out string cookie)
    {
        if (Directory.Exists(Paths.Root)) Directory.Delete(Paths.Root, true);
        var (user, c) = Account();
        SignedIn(Paths.Root, user, c);
        cookie = c;
        MorningBriefingReset();
        return new AppState();
    }

    /// <summary>A data folder holding the account's sign-in, as the sign-in window leaves it.</summary>
    public static string SignedIn(string home, string user, string cookie)
    {
        Directory.CreateDirectory(home);
        File.WriteAllText(Path.Combine(home, "config.json"), new JsonObject
        {
            ["server"] = Stub, ["user"] = user, ["password"] = "pw", ["aiUrl"] = Stub + "/v1/chat/completions",
        }.ToJsonString());
        File.WriteAllText(Path.Combine(home, "session.txt"), cookie);
        return home;
    }

    static void MorningBriefingReset() =>
        typeof(MorningBriefing).GetField("_lastTry", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);

    static StringContent Json(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>Asks the stub directly, as another device of the same account would.</summary>
    public static JsonNode? Post(string cookie, string path, JsonNode body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Stub + path) { Content = Json(body) };
        req.Headers.Add("cookie", cookie);
        var text = Http.SendAsync(req).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        return JsonNode.Parse(text);
    }

    public static JsonNode? Get(string cookie, string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Stub + path);
        req.Headers.Add("cookie", cookie);
        return JsonNode.Parse(Http.SendAsync(req).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>A server of the test's own on a loopback port, at the address given out: every request
    /// gets the status and text the answer makes of it, until the listener is stopped.</summary>
    public static HttpListener Serve(Func<HttpListenerRequest, (int Status, string Text)> answer, out string at)
    {
        var listener = new HttpListener();
        at = $"http://127.0.0.1:{5300 + new Random().Next(600)}";
        listener.Prefixes.Add(at + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var (status, text) = answer(ctx.Request);
                var body = Encoding.UTF8.GetBytes(text);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>A reminder on the stub, and this PC's copy synced to it.</summary>
    public static string Reminder(AppState state, string cookie, string text, long due, string recurs = "none")
    {
        var id = Post(cookie, "/api/reminders", new JsonObject { ["text"] = text, ["due"] = due, ["recurs"] = recurs })!["created"]![0]!["id"]!.GetValue<string>();
        using var s = new Server(state, 20);
        Assert.True(s.Sync().Result.Ok);
        return id;
    }

    public static JsonNode? Open(string cookie, string id) =>
        Get(cookie, "/api/reminders?scope=all&limit=500")!["items"]!.AsArray().FirstOrDefault(r => Read.Str(r, "id") == id);

    /// <summary>The program run the way a user runs it, with a flag: its exit code and what it printed.
    /// Mono 6.8 can take up to a minute more to shut down, waiting on a parked thread-pool worker, and
    /// now and then aborts while shutting down, after the program's own work ("* Assertion at
    /// mono-threads.c"): the wait allows for the first, and a run ended by the second is run again.</summary>
    public static (int Code, string Output) Run(string args, string home, int seconds = 60, Action<Process>? meanwhile = null, params (string, string)[] env)
    {
        var start = new ProcessStartInfo("mono", $"\"{Exe}\" {args}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.EnvironmentVariables["ZALVENO_HOME"] = home;
        foreach (var (k, v) in env) start.EnvironmentVariables[k] = v;
        for (int run = 1; ; run++)
        {
            using var p = Process.Start(start)!;
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            try { meanwhile?.Invoke(p); }
            catch { p.Kill(); throw; }
            if (!p.WaitForExit((seconds + 60) * 1000)) { p.Kill(); throw new TimeoutException(args + " did not end: " + output.Result); }
            var said = output.Result + errors.Result;
            if (run == 1 && p.ExitCode == 134 && said.Contains("* Assertion at mono-threads.c")) continue;
            return (p.ExitCode, said);
        }
    }

    public static string NewHome() => Path.Combine(Path.GetTempPath(), "zalveno-run-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>The X windows on screen whose title holds the words, through xdotool.</summary>
    public static string[] Windows(string title)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", $"search --onlyvisible --name \"{title}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var ids = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return ids.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Words spoken into a WAV file by espeak-ng, for the stand-in microphone to play.</summary>
    public static string Speech(string words)
    {
        var wav = Path.Combine(Path.GetTempPath(), "speech-" + Guid.NewGuid().ToString("N")[..6] + ".wav");
        Process.Start(new ProcessStartInfo("espeak-ng", $"-s 130 -w \"{wav}\" \"{words}\"") { UseShellExecute = false })!.WaitForExit();
        return wav;
    }

    /// <summary>Another program's window on the desk, xclock, while the body runs.</summary>
    public static void Xclock(Action<Process> body)
    {
        using var clock = Process.Start(new ProcessStartInfo("xclock") { UseShellExecute = false })!;
        try
        {
            Assert.True(Wait(() => Windows("xclock").Length > 0, 15));
            body(clock);
        }
        finally { if (!clock.HasExited) clock.Kill(); }
    }

    public static bool Wait(Func<bool> done, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until) { if (done()) return true; Thread.Sleep(100); }
        return done();
    }

    // ---- reaching into the real controls, as a user's mouse and keys would ----

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T One<T>(Control root, Func<T, bool>? which = null) where T : Control =>
        All(root).OfType<T>().First(c => which?.Invoke(c) ?? true);

    public static Button Button(Control root, string text) => One<Button>(root, b => b.Text == text);

    public static TextBox Box(Control root, string name) => One<TextBox>(root, b => b.AccessibleName == name);

    public static string Texts(Control root) => string.Join("\n", All(root).Select(c => c.Text));

    /// <summary>Sends a key to a control the way the keyboard does, through its key handlers.</summary>
    public static KeyEventArgs Key(Control c, Keys key)
    {
        var e = new KeyEventArgs(key);
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [e]);
        return e;
    }

    public static void Click(Control c, int x, int y) =>
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    /// <summary>The shortcut menu on screen, found through the list Mono's ToolStripManager keeps.</summary>
    public static ContextMenuStrip OpenMenu() =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.GetValue(o);

    /// <summary>Chooses a page in the window's sidebar, as a click there does, and gives it.</summary>
    public static T Page<T>(MainWindow window, string name) where T : Control
    {
        Key(One<SidebarButton>(window, b => b.Text == name), Keys.Return);
        return One<T>(window);
    }

    /// <summary>What the window's snack bar says, while it shows.</summary>
    public static string Snack(MainWindow window)
    {
        var bar = Button(window, "Undo").Parent!;
        return bar.Visible ? bar.Controls.OfType<Label>().Single().Text : "";
    }

    /// <summary>Presses Undo on the window's snack bar.</summary>
    public static void Undo(MainWindow window) => Button(window, "Undo").PerformClick();
}

/// <summary>The one thread with a message loop the windows live on; a test's body runs there.</summary>
static class Ui
{
    static readonly Control Pump;

    static Ui()
    {
        using var ready = new ManualResetEventSlim();
        Control? pump = null;
        var thread = new Thread(() =>
        {
            pump = new Control();
            _ = pump.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "ui" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Pump = pump!;
    }

    /// <summary>Dialog answers still waiting for their dialog.</summary>
    static readonly List<System.Windows.Forms.Timer> Answering = [];

    /// <summary>Runs the body on the window thread and waits for it; answers it left waiting stop.</summary>
    public static void Run(Func<Task> body, int seconds = 90)
    {
        var done = new TaskCompletionSource<bool>();
        Pump.BeginInvoke(new Action(async () =>
        {
            Exception? failed = null;
            try { await body(); }
            catch (Exception e) { failed = e; }
            foreach (var timer in Answering) timer.Dispose();
            Answering.Clear();
            if (failed == null) done.SetResult(true);
            else done.SetException(failed);
        }));
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("the window thread did not finish");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Runs the body with the program's window, built and joined as Program.Main does it:
    /// the tray, the main window syncing through the tray, attached to it, made and shown. After the
    /// body the tray is ended and what it still had running is waited out, so that nothing of it
    /// writes into the next test's data folder, and every window left open is closed.</summary>
    public static void Window(AppState state, Func<MainWindow, Task> body, int seconds = 90) => Run(async () =>
    {
        var context = new TrayContext(state);
        state.MainWindow = new MainWindow(state, triggeredByUser => context.SyncAsync(triggeredByUser));
        TrayContext.Window = state.MainWindow;
        context.Attach(state.MainWindow);
        _ = state.MainWindow.Handle;
        state.MainWindow.Visible = true;
        try { await body((MainWindow)state.MainWindow); }
        finally { await End(context, state); }
    }, seconds);

    static async Task End(TrayContext tray, AppState state)
    {
        // As when the process ends: what a page still finishes asks no tray for a sync.
        state.KeepRunning = false;
        state.Tray = null;
        tray.Dispose();
        TrayContext.Window = null;
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        // A long poll still open brings a sync only when the account moved since the tray last looked.
        async Task<bool> Moved()
        {
            using var server = new Server(state, 10);
            var (code, body) = await server.TryGet("/api/rev");
            return code == 200 && Read.Str(JsonNode.Parse(body), "rev") != state.Rev;
        }
        for (var until = DateTime.UtcNow.AddSeconds(40); ; await Task.Delay(100))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("waited for the tray to end");
            if (Kit.Field<int>(tray, "_looking") == 1 && await Moved()) continue;
            if (!Kit.Field<bool>(tray, "_busy")) break;
        }
    }

    /// <summary>Waits on the window thread, letting it work, until the condition holds.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("waited for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>Answers the next dialog of this kind when it opens, from inside its own loop.</summary>
    public static void OnDialog<T>(Action<T> answer, Func<T, bool>? which = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Modal && (which?.Invoke(f) ?? true)) is not { } form) return;
            timer.Dispose();
            Answering.Remove(timer);
            answer(form);
        };
        Answering.Add(timer);
        timer.Start();
    }
}
