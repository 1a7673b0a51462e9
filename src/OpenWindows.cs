using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalveno;

// The apps open on the desk.
//
// Closing or bringing back an app needs a small layer that knows what the
// user has open. This is that layer. It lists the windows that are
// actually on screen, matches what the user named against them, and either
// asks them to close, brings them forward, or puts them away.
//
// It never ends a program. Closing a window asks the program to close itself,
// which a program is free to refuse, and one that is holding your work will
// usually ask first rather than lose it. That is the point: this must not be
// able to lose anyone's work.

internal static class OpenWindows
{
    private const uint WmClose = 0x0010;
    private const int SwMinimize = 6;
    private const int Restore = 9;

    // Terminals and runtimes whose window may be running work that closing
    // it would end.
    private static readonly HashSet<string> Terminals = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd", "powershell", "pwsh", "WindowsTerminal", "conhost", "OpenConsole",
        "wt", "node", "python", "llama-server", "strata", "wsl", "bash", "mintty",
    };

    // Programs whose window title is the wrong name for them, and the name
    // people actually mean.
    private static readonly Dictionary<string, string> AlsoKnown =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["msedge"] = "Microsoft Edge",
            ["chrome"] = "Google Chrome",
            ["Code"] = "Visual Studio Code",
            ["explorer"] = "File Explorer",
            ["WINWORD"] = "Word",
            ["EXCEL"] = "Excel",
            ["POWERPNT"] = "PowerPoint",
            ["OUTLOOK"] = "Outlook",
            ["Taskmgr"] = "Task Manager",
            ["obs64"] = "OBS Studio",
        };

    // What is open right now, one entry per app rather than per window, because
    // a multi-window app is one app.
    internal sealed record App(string Name, string Process, List<nint> Windows);

    private delegate bool Each(nint h, nint l);

    [DllImport("user32.dll")] private static extern bool EnumWindows(Each f, nint l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint h, uint cmd);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint h, int how);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);

    private static string Title(nint h)
    {
        var s = new StringBuilder(300);
        GetWindowText(h, s, 300);
        return s.ToString();
    }

    private static string Class(nint h)
    {
        var s = new StringBuilder(120);
        GetClassName(h, s, 120);
        return s.ToString();
    }

    // The windows a person could ask after, each under the app that owns it.
    internal static List<App> List()
    {
        var found = new List<App>();
        int me = Environment.ProcessId;

        EnumWindows((h, _) =>
        {
            try
            {
                // GetWindow with 4 asks for the owner. An owned window is a dialog or popup of
                // some other window, so only unowned top-level windows count as apps.
                if (!IsWindowVisible(h) || GetWindow(h, 4) != IntPtr.Zero) return true;
                // A tool window is somebody's palette or tooltip, not an app.
                if ((GetWindowLong(h, -20) & 0x80) != 0) return true;
                // On another desk, or cloaked away. It is not on this one.
                if (DwmGetWindowAttribute(h, 14, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                    return true;

                string title = Title(h);
                if (title.Length == 0) return true;
                string cls = Class(h);
                if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
                    return true;

                GetWindowThreadProcessId(h, out uint pid);
                if (pid == 0 || pid == me) return true;

                // This throws if the process has already exited. The catch below treats that
                // window as gone.
                using var p = Process.GetProcessById((int)pid);
                string exe = p.ProcessName;

                // The shell and the lock screen hold windows nobody opened.
                if (exe is "TextInputHost" or "ShellExperienceHost" or "SearchHost"
                    or "StartMenuExperienceHost" or "LockApp" or "Zalveno") return true;

                string name;
                if (exe == "ApplicationFrameHost")
                {
                    // UWP apps all run inside this host, so the process name
                    // says nothing. The title is what is left to go on.
                    name = title.Contains(" - ")
                        ? title[(title.LastIndexOf(" - ", StringComparison.Ordinal) + 3)..]
                        : title;
                }
                else if (AlsoKnown.TryGetValue(exe, out string? known))
                {
                    name = known;
                }
                else
                {
                    name = exe;
                    try
                    {
                        // Reading MainModule throws for elevated or protected processes, and the
                        // catch then keeps the process name.
                        string? describe = p.MainModule?.FileVersionInfo.FileDescription;
                        // Descriptions of 0 or 1 characters, or of 60 or more, are ignored as too
                        // poor or too long to say aloud.
                        if (describe is { Length: > 1 and < 60 }) name = describe.Trim();
                    }
                    catch { }
                }

                // Windows are grouped by the process and the shown name together. Two UWP apps
                // share one host process but differ in name, so they stay apart.
                var app = found.FirstOrDefault(a => a.Process == exe && a.Name == name);
                if (app is null) found.Add(new App(name, exe, new List<nint> { h }));
                else app.Windows.Add(h);
            }
            catch { }
            return true;
        }, IntPtr.Zero);

        return found;
    }

    // The names, for the deck's list of what is open.
    internal static List<string> Names()
    {
        try
        {
            // Distinct is needed because several apps can share one name, for example from two
            // processes. The list is capped at 25.
            return List().Select(a => a.Name).Distinct().Take(25).ToList();
        }
        catch { return new List<string>(); }
    }

    // "the notepad" -> Notepad. What a person means by an app is almost never
    // the exact name, so the match here is a loose one.
    private static string Flat(string s) =>
        Regex.Replace(s.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();

    internal static App? Pick(string asked, IEnumerable<App> apps)
    {
        // "the notepad app" becomes "notepad" once the leading article and the trailing kind word
        // are stripped, and then the name is flattened.
        string want = Flat(Regex.Replace(asked,
            @"^(?:the|my|that|this)\s+|\s+(?:app|application|program|window|tab|browser|game)$", "",
            RegexOptions.IgnoreCase));
        // A single letter would match too much, so it matches nothing.
        if (want.Length < 2) return null;

        App? best = null;
        double bestScore = 0;
        foreach (var a in apps)
        {
            foreach (string h in new[] { Flat(a.Name), Flat(a.Process) }.Distinct())
            {
                // Scores rank match strength. 10 is exact or equal without spaces, 7 is the first
                // word, 6 is a whole word inside, 5 is a prefix of 4 or more characters, and 3 is
                // a near spelling of 5 or more. Only a strictly higher score replaces the best, so
                // on a tie the first app listed wins.
                double score =
                    h == want || h.Replace(" ", "") == want.Replace(" ", "") ? 10 :
                    h.StartsWith(want + " ") ? 7 :
                    (" " + h + " ").Contains(" " + want + " ") ? 6 :
                    want.Length >= 4 && h.StartsWith(want) ? 5 :
                    want.Length >= 5 && PcControl.Nearly(want.Replace(" ", ""), h.Replace(" ", "")) ? 3 : 0;
                if (score > bestScore) { bestScore = score; best = a; }
            }
        }
        return best;
    }

    internal static (bool done, string said) Close(string asked)
    {
        var apps = List();
        var app = Pick(asked, apps);
        if (app is null) return (false, Cap(asked) + " is not open." + Now(apps));

        // A terminal may be running something, and closing it by mistake
        // ends the work.
        if (Terminals.Contains(app.Process))
            return (false, app.Name + " may be running something that closing it would end, "
                + "so I leave that one to you.");

        // WM_CLOSE, the same thing pressing the window's close button does.
        // A program that has something unsaved asks; the ones that do not go.
        foreach (var h in app.Windows) PostMessage(h, WmClose, IntPtr.Zero, IntPtr.Zero);

        // Waits up to 12 × 150 ms, about 1.8 s, for the windows to go. A window that is gone or
        // hidden counts as closed, so an app that hides to the tray reads as closed.
        for (int i = 0; i < 12 && app.Windows.Any(h => IsWindow(h) && IsWindowVisible(h)); i++)
            Thread.Sleep(150);

        bool gone = !app.Windows.Any(h => IsWindow(h) && IsWindowVisible(h));
        return (true, gone ? "Closed " + app.Name + "."
            : "Asked " + app.Name + " to close. It is still there, so it may be asking you something.");
    }

    internal static (bool done, string said) Show(string asked)
    {
        var apps = List();
        var app = Pick(asked, apps);
        if (app is null) return (false, Cap(asked) + " is not open." + Now(apps));

        // Windows always has at least one entry, since an App is only created with its first
        // window.
        nint h = app.Windows[0];
        // Only a minimized window is restored. Restoring a maximized one would un-maximize it.
        if (IsIconic(h)) ShowWindowAsync(h, Restore);
        SetForegroundWindow(h);
        return (true, "Here is " + app.Name + ".");
    }

    internal static (bool done, string said) Minimize(string asked)
    {
        var apps = List();
        var app = Pick(asked, apps);
        if (app is null) return (false, Cap(asked) + " is not open." + Now(apps));
        foreach (var h in app.Windows) ShowWindowAsync(h, SwMinimize);
        return (true, "Put " + app.Name + " away.");
    }

    internal static string Now(List<App> apps) =>
        apps.Count == 0 ? ""
            : " Open now: " + string.Join(", ", apps.Select(a => a.Name).Distinct().Take(12)) + ".";

    private static string Cap(string s) =>
        s.Length == 0 ? "That" : char.ToUpperInvariant(s[0]) + s[1..];
}
