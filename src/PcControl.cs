using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Zalveno;

/// <summary>
/// What this PC does itself when asked in the chat: open an app, or close, show or put away one
/// that is open. Closing, showing and putting away go through <see cref="OpenWindows"/>, which
/// never ends a program.
/// </summary>
internal static class PcControl
{
    private static readonly Regex Ask = new(
        @"^\s*(?:please\s+)?(open|launch|start|close|quit|exit|show|switch to|bring up|minimi[sz]e|hide|put away)\s+(.+?)\s*(?:please)?[.!]*\s*$",
        RegexOptions.IgnoreCase);

    /// <summary>What the words ask of this PC, if they ask something of it: the verb and the app.</summary>
    private static (string? Verb, string App) Wish(string text)
    {
        var m = Ask.Match(text ?? "");
        if (!m.Success) return (null, "");
        string verb = m.Groups[1].Value.ToLowerInvariant() switch
        {
            "open" or "launch" or "start" => "open",
            "close" or "quit" or "exit" => "close",
            "show" or "switch to" or "bring up" => "show",
            _ => "minimise",
        };
        return (verb, m.Groups[2].Value.Trim());
    }

    /// <summary>
    /// Done here, before anything goes to the server, when the words ask this PC for something it
    /// can do: returns what to say. Anything else, or an app it cannot find, is left to the chat
    /// (null).
    /// </summary>
    public static string? Try(string text)
    {
        var (verb, app) = Wish(text);
        if (verb is null) return null;
        if (verb != "open" && OpenWindows.Pick(app, OpenWindows.List()) is null) return null;
        var (ok, say) = Act(verb, app);
        return ok ? say : null;
    }

    /// <summary>The server's "pc" event: the same, always answered.</summary>
    public static (bool Ok, string Say) Run(string wish)
    {
        var (verb, app) = Wish(wish);
        return verb is null ? (false, "That is not something this PC can do by itself.") : Act(verb, app);
    }

    private static (bool Ok, string Say) Act(string verb, string app)
    {
        switch (verb)
        {
            case "close": return OpenWindows.Close(app);
            case "show": return OpenWindows.Show(app);
            case "minimise": return OpenWindows.Minimize(app);
        }
        // An app that is already open is brought forward rather than started twice.
        if (OpenWindows.Pick(app, OpenWindows.List()) is not null) return OpenWindows.Show(app);
        string name = Regex.Replace(app, @"^(?:the|my)\s+|\s+(?:app|application|program)$", "", RegexOptions.IgnoreCase).Trim();
        try
        {
            using var started = Process.Start(new ProcessStartInfo(name) { UseShellExecute = true });
            return (true, "Opening " + name + ".");
        }
        catch { return (false, "I could not find " + name + " on this PC."); }
    }

    /// <summary>
    /// A near spelling: at most one letter wrong, missing, extra or swapped, two in a long name.
    /// </summary>
    public static bool Nearly(string a, string b)
    {
        a = a.ToLowerInvariant(); b = b.ToLowerInvariant();
        int allowed = Math.Max(a.Length, b.Length) >= 9 ? 2 : 1;
        if (Math.Abs(a.Length - b.Length) > allowed) return false;
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
            {
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length] <= allowed;
    }

    /// <summary>`--pc-check`: the apps that are open, and how a few names asked for match them.</summary>
    public static int Check()
    {
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
        var apps = OpenWindows.List();
        Console.WriteLine("open apps: " + apps.Count);
        foreach (var a in apps)
            Console.WriteLine($"  {a.Name,-40} {a.Process,-24} {a.Windows.Count} window{(a.Windows.Count == 1 ? "" : "s")}");
        // Each app's own name, the same name with a letter dropped, and two that should not match.
        var asked = apps.Take(3).SelectMany(a => new[] { "the " + a.Name, a.Name.Length > 5 ? a.Name.Remove(a.Name.Length / 2, 1) : a.Name })
            .Concat(new[] { "spotify", "x" }).ToList();
        Console.WriteLine("\nasked for:");
        foreach (var q in asked)
            Console.WriteLine($"  {q,-40} -> {OpenWindows.Pick(q, apps)?.Name ?? "nothing"}");
        return 0;
    }
}
