using System.Diagnostics;

namespace Zalveno.Tests;

/// <summary>The check modes (jobs 17 to 27), each run as the built program with its flag.</summary>
public class CheckModeTests
{
    static string SignedInHome(out string cookie)
    {
        var (user, c) = Kit.Account();
        cookie = c;
        return Kit.SignedIn(Kit.NewHome(), user, c);
    }

    static void Xdo(string args) => Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!.WaitForExit();

    // Job 17: --status
    [Fact]
    public void StatusSaysTheServerWorks()
    {
        var (code, output) = Kit.Run("--status", SignedInHome(out _));
        Assert.Equal(0, code);
        Assert.Contains("server health reachable", output);
        Assert.Contains("verdict       working", output);
    }

    // The tray program started as Windows and the updater start it, with --tray: no window until it is opened.
    [Fact]
    public void TrayStartShowsNoWindow()
    {
        var home = SignedInHome(out _);
        Kit.Run("--tray", home, 60, p =>
        {
            // The first sync's nightly backup is logged once the program's message loop runs.
            Assert.True(Kit.Wait(() => File.Exists(Path.Combine(home, "backup.log")), 40));
            Assert.Empty(Kit.Windows("zalveno"));
            p.Kill();
        });
    }

    // Job 18: --briefing-check
    [Fact]
    public void BriefingCheckPassesEveryCheck()
    {
        var (code, output) = Kit.Run("--briefing-check", Kit.NewHome());
        Assert.Equal(0, code);
        Assert.Matches(@"\n\d+ passed, 0 failed", output);

        // This PC's copy of the reminders, held open elsewhere while the check runs, is left as it is.
        Directory.CreateDirectory(Paths.Root);
        File.WriteAllText(Paths.Reminders, "{\"id\":\"r1\",\"text\":\"mine\"}\n");
        using (new FileStream(Paths.Reminders, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(1, BriefingCheck.Run());
        Assert.Equal("{\"id\":\"r1\",\"text\":\"mine\"}\n", File.ReadAllText(Paths.Reminders));
    }

    // Job 19: --interval-check
    [Fact]
    public void IntervalCheckSeesThePollSlowDown()
    {
        var (code, output) = Kit.Run("--interval-check", Kit.NewHome());
        Assert.Equal(0, code);
        Assert.Contains("open window => 300s, shut window => 1500s, slows down when hidden, as intended", output);
    }

    // Job 20: --mic-check hears the WAV the stand-in microphone plays.
    [Fact]
    public void MicCheckHearsTheMicrophone()
    {
        var (code, output) = Kit.Run("--mic-check", Kit.NewHome(), 60, null, ("ZALVENO_MIC_WAV", Kit.Speech("testing one two three")));
        Assert.Equal(0, code);
        Assert.Contains("ok: Windows hands over: Stand-in microphone", output);
        Assert.Contains("the microphone works.", output);
    }

    // Job 21: --mic-probe
    [Fact]
    public void MicProbeStartsTheDevice()
    {
        var (code, output) = Kit.Run("--mic-probe", Kit.NewHome(), 60, null, ("ZALVENO_MIC_WAV", Kit.Speech("hello")));
        Assert.Equal(0, code);
        Assert.Contains("A: err ok  name [Stand-in microphone]", output);
        Assert.Matches(@"44100 Hz stereo-then-mono: STARTED 35280 bytes", output);
    }

    // Job 22: --wasapi-probe lists the stand-in microphone as the one capture endpoint, mixing in
    // the format of the WAV it hears, and opens it.
    [Fact]
    public void WasapiProbeListsAndOpensTheEndpoint()
    {
        var (code, output) = Kit.Run("--wasapi-probe", Kit.NewHome(), 60, null, ("ZALVENO_MIC_WAV", Kit.Speech("hello")));
        Assert.Equal(0, code);
        Assert.Contains("endpoints: 1\n  0: Stand-in microphone\n     state active, mix format 22050 Hz, 1 ch, 16-bit, tag 0x0001", output);
        Assert.Contains("default: Stand-in microphone\n  it opens: yes", output);
    }

    // Job 23: --pc-check lists another program's window and matches names asked for it.
    [Fact]
    public void PcCheckListsTheOpenApps()
    {
        Kit.Xclock(_ =>
        {
            var (code, output) = Kit.Run("--pc-check", Kit.NewHome());
            Assert.Equal(0, code);
            Assert.Matches(@"\n  xclock +xclock +1 window", output);
            Assert.Matches(@"\n  the xclock +-> xclock\n", output);
            Assert.Matches(@"\n  spotify +-> nothing\n", output);
        });
    }

    // Job 24: --where-check finds the town, the zone and the weather through the stub.
    [Fact]
    public void WhereCheckFindsTheTown()
    {
        var home = Kit.NewHome();
        var (code, output) = Kit.Run("--where-check", home);
        Assert.Equal(0, code);
        Assert.Contains("town     Reykjavík", output);
        Assert.Contains("zone     Atlantic/Reykjavik", output);
        Assert.Matches(@"weather  -?\d+°C, ", output);
        Assert.Contains("\"town\":\"Reykjav", File.ReadAllText(Path.Combine(home, "where.json")));
    }

    // Job 25: --edit-check opens the edit dialog, and ends when it is closed.
    [Fact]
    public void EditCheckOpensTheDialog()
    {
        var (code, _) = Kit.Run("--edit-check", Kit.NewHome(), 60, p =>
        {
            Assert.True(Kit.Wait(() => Kit.Windows("zalveno - edit a reminder").Length > 0, 40));
            Xdo("windowfocus --sync " + Kit.Windows("zalveno - edit a reminder")[0]);
            Xdo("key Escape");
        });
        Assert.Equal(0, code);
    }

    // Job 26: --edit-live edits the first open dated reminder in this PC's copy through the real dialog.
    [Fact]
    public void EditLiveSavesThroughTheDialog()
    {
        var home = SignedInHome(out var cookie);
        var id = Kit.Post(cookie, "/api/reminders", new JsonObject { ["text"] = "renew the passport", ["due"] = Kit.Now + 86_400_000 })!["created"]![0]!["id"]!.GetValue<string>();
        var row = Kit.Get(cookie, "/api/reminders?scope=open")!["items"]![0]!;
        File.WriteAllText(Path.Combine(home, "reminders.jsonl"), row.ToJsonString() + "\n");
        var (code, output) = Kit.Run("--edit-live", home, 80, p =>
        {
            Assert.True(Kit.Wait(() => Kit.Windows("LIVE TEST").Length > 0, 40));
            Xdo("windowfocus --sync " + Kit.Windows("LIVE TEST")[0]);
            Xdo("key ctrl+a");
            Xdo("type --delay 20 \"renew the passport today\"");
            // The dialog is pumped by hand, which takes no dialog keys under Mono: Save is clicked.
            Xdo($"mousemove --window {Kit.Windows("LIVE TEST")[0]} 454 278 click 1");
        });
        Assert.Equal(0, code);
        Assert.Contains("dialog closed by Save or Cancel", output);
        Assert.Equal("renew the passport today", Read.Str(Kit.Open(cookie, id), "text"));
    }

    // Job 27: --restore-check restores a backup the stub exported, and a second pass adds nothing.
    [Fact]
    public void RestoreCheckRestoresOnceOnly()
    {
        var (_, from) = Kit.Account();
        Kit.Post(from, "/api/notes", new JsonObject { ["text"] = "a note worth keeping" });
        Kit.Post(from, "/api/reminders", new JsonObject { ["text"] = "a reminder worth keeping" });
        var export = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N")[..6] + ".jsonl");
        using (var http = new HttpClient())
        using (var req = new HttpRequestMessage(HttpMethod.Get, Kit.Stub + "/api/export?format=jsonl"))
        {
            req.Headers.Add("cookie", from);
            File.WriteAllText(export, http.SendAsync(req).Result.Content.ReadAsStringAsync().Result);
        }
        var home = SignedInHome(out var cookie);
        var (code, output) = Kit.Run($"--restore-check \"{export}\"", home);
        Assert.Equal(0, code);
        Assert.Contains("dry run   would add 2, skip 0 already here, reject 0", output);
        Assert.Contains("twice     importing the same file again adds 0 and skips 2", output);
        Assert.Contains("RESULT: restore works and is idempotent", output);
        Assert.Contains("a note worth keeping", Kit.Get(cookie, "/api/search?q=worth")!.ToJsonString());

        // A file whose records the server rejects every one of restores nothing, and says so.
        File.WriteAllText(export, "{\"kind\":\"note\",\"text\":\"a note from an older copy\"}\n{\"kind\":\"reminder\",\"text\":\"a reminder from an older copy\"}\n");
        (code, output) = Kit.Run($"--restore-check \"{export}\"", home);
        Assert.Equal(1, code);
        Assert.Contains("RESULT: RESTORE FAILS - the server takes none of these 2 records (rejects 2).", output);
    }
}
