using System.Reflection;
using System.Security.Cryptography;

namespace Zalveno.Tests;

/// <summary>The tray program's jobs (1 to 9 in jobs.md).</summary>
public class TrayTests
{
    // Job 1: the sign-in window checks the account, seals the password and sets another user's copy aside.
    [Fact]
    public void SignInChecksSealsAndSetsAnotherUsersCopyAside()
    {
        var state = Kit.Fresh();
        File.WriteAllText(Paths.Notes, "{\"id\":\"n1\",\"text\":\"the first user's note\"}\n");
        var (other, _) = Kit.Account();
        Ui.Run(async () =>
        {
            using var form = new LoginForm(state);
            form.Show();
            Kit.Box(form, "Username").Text = other;
            Kit.Box(form, "Password").Text = "not it";
            Kit.Button(form, "Sign in").PerformClick();
            await Ui.Until(() => Kit.Texts(form).Contains("401: that password is not the one for " + other), "the refusal");
            Kit.Box(form, "Password").Text = "pw";
            Kit.Button(form, "Sign in").PerformClick();
            await Ui.Until(() => form.DialogResult == DialogResult.OK, "the sign-in");
        });
        Assert.Equal(other, state.Config.User);
        var config = File.ReadAllText(Paths.Config);
        Assert.Contains("passwordEnc", config);
        Assert.DoesNotContain("\"pw\"", config);
        Assert.Equal("pw", new AppState().Config.Password);
        Assert.StartsWith("token=", File.ReadAllText(Paths.Session));
        var kept = Directory.GetDirectories(Paths.Root, "kept-*").Single();
        Assert.Contains("the first user's note", File.ReadAllText(Path.Combine(kept, "notes.jsonl")));
        Assert.False(File.Exists(Paths.Notes));
    }

    // Job 1: a first start, with nothing saved, opens the sign-in window.
    [Fact]
    public void FirstStartAsksToSignIn()
    {
        bool asked = false;
        Kit.Run("", Kit.NewHome(), 60, p =>
        {
            asked = Kit.Wait(() => Kit.Windows("zalveno - sign in").Length > 0, 40);
            p.Kill();
        });
        Assert.True(asked);
    }

    // Job 2: the tray's long poll mirrors a change made elsewhere, and the tray says how it went.
    [Fact]
    public void TrayMirrorsWhatChangesElsewhere()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Window(state, async window =>
        {
            Kit.Post(cookie, "/api/notes", new JsonObject { ["text"] = "the boiler's serial is 4417" });
            Kit.Post(cookie, "/api/notes", new JsonObject { ["text"] = "bought a kettle", ["source"] = "phone" });
            await Ui.Until(() => File.Exists(Paths.Notes) && File.ReadAllText(Paths.Notes).Contains("bought a kettle"), "the notes mirrored", 40);
            var line = Kit.Field<ToolStripItem>(state.Tray!, "_statusLine");
            await Ui.Until(() => line.Text.StartsWith("synced · 2 mirrored"), "the status line");
            Assert.StartsWith("zalveno\nsynced", Kit.Field<NotifyIcon>(state.Tray!, "_icon").Text);
            Assert.Contains("2 notes, 0 open here", Kit.Texts(window));
        }, 120);
    }

    // Job 3: the tray menu opens the window and the notes search, syncs, starts with Windows, offers
    // an update and quits.
    [Fact]
    public void TrayMenuDoesWhatItsItemsSay()
    {
        var state = Kit.Fresh();
        var build = Path.Combine(Kit.StubData, "app", "Zalveno.exe");
        Ui.Window(state, async window =>
        {
            var tray = state.Tray!;
            window.Hide();
            var menu = Kit.Field<ContextMenuStrip>(tray, "_menu");
            ToolStripMenuItem Item(string text) => menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));

            Item("Open zalveno").PerformClick();
            await Ui.Until(() => window.Visible, "the window");
            Item("Search notes").PerformClick();
            await Ui.Until(() => Kit.One<NotesPanel>(window).Visible, "the notes page");

            bool was = Item("Start with Windows").Checked;
            Item("Start with Windows").PerformClick();
            Assert.Equal(!was, AutoStart.Enabled());
            Item("Start with Windows").PerformClick();
            Assert.Equal(was, AutoStart.Enabled());

            var sync = Kit.Field<ToolStripItem>(tray, "_syncItem");
            state.LastSync = "never";
            sync.PerformClick();
            await Ui.Until(() => state.LastSync != "never" && !Kit.Field<bool>(tray, "_busy"), "a sync");
            Assert.Equal("Sync now", sync.Text);
            Assert.True(sync.Enabled);

            Directory.CreateDirectory(Path.GetDirectoryName(build)!);
            File.Copy(typeof(FactAttribute).Assembly.Location, build, true);
            typeof(TrayContext).GetMethod("OfferUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, [await Updater.Look(state)]);
            Assert.True(Item("Update to 2.9.3").Available);

            Item("Quit").PerformClick();
            Assert.False(state.KeepRunning);
        });
        File.Delete(build);
        Updater.Look(state).Wait();
    }

    // Job 4: quick add, from the tray menu, sends one line to /api/chat, shows the reply, closes, and
    // this PC's copy gets what it filed.
    [Fact]
    public void QuickAddFilesTheLineAndSaysWhatItDid()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Window(state, async window =>
        {
            Kit.Field<ContextMenuStrip>(state.Tray!, "_menu").Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("Quick add")).PerformClick();
            var form = Application.OpenForms.OfType<QuickAddForm>().Single();
            Kit.One<InputBox>(form).Box.Text = "call mum tomorrow 6pm";
            Kit.Key(form, Keys.Enter);
            var status = Kit.One<Label>(form);
            await Ui.Until(() => status.Text.StartsWith("Reminder: call mum, "), "the reply");
            Assert.EndsWith("18:00.", status.Text);
            await Ui.Until(() => form.IsDisposed, "the box closing", 5);
            await Ui.Until(() => Mirror.Reminders().Any(r => Read.Str(r, "text") == "call mum"), "this PC's copy");
        });
        var filed = Kit.Get(cookie, "/api/reminders?scope=open")!["items"]![0];
        Assert.Equal("call mum", Read.Str(filed, "text"));
        Assert.Equal(When.Ms(When.Today.AddDays(1).AddHours(18)), Read.Long(filed, "due"));
    }

    // Job 5: reminders that come due ring as cards from the tray's clock; Done, Tomorrow and dismiss
    // act on them.
    [Fact]
    public void DueRemindersRingAndTheirButtonsAct()
    {
        var state = Kit.Fresh(out var cookie);
        var plants = Kit.Reminder(state, cookie, "water the plants", Kit.Now - 60_000);
        var bank = Kit.Reminder(state, cookie, "call the bank", Kit.Now - 40_000);
        var vet = Kit.Reminder(state, cookie, "ring the vet", Kit.Now - 20_000);
        Ui.Window(state, async window =>
        {
            ReminderPopup? Card(string text) => Application.OpenForms.OfType<ReminderPopup>().FirstOrDefault(p => p.AccessibleName == "Reminder: " + text);
            await Ui.Until(() => Card("water the plants") != null && Card("call the bank") != null && Card("ring the vet") != null, "three cards", 15);
            Kit.Button(Card("water the plants")!, "Done").PerformClick();
            Kit.Button(Card("call the bank")!, "Tomorrow").PerformClick();
            Kit.One<Button>(Card("ring the vet")!, b => b.AccessibleName == "Dismiss").PerformClick();
            await Ui.Until(() => Card("water the plants") == null && Card("call the bank") == null && Card("ring the vet") == null, "the cards closing");
        });
        Assert.True(Read.Bool(Kit.Open(cookie, plants), "done"));
        Assert.Equal(When.Ms(When.Today.AddDays(1).AddHours(9)), Read.Long(Kit.Open(cookie, bank), "due"));
        Assert.False(Read.Bool(Kit.Open(cookie, vet), "done"));
        Assert.Contains(vet + ":", File.ReadAllText(Path.Combine(Paths.Root, "rung.txt")));
    }

    // Job 6: the morning briefing is asked of the cloud once a day after its hour.
    [Fact]
    public void MorningBriefingIsRaisedOnceADay()
    {
        var state = Kit.Fresh(out var cookie);
        Kit.Reminder(state, cookie, "dentist", When.Ms(When.Today.AddHours(23).AddMinutes(59)));
        string? shown = null;
        var said = MorningBriefing.MaybeRaise(state.Config.Server, state.Cookie, 0, text => shown = text).Result;
        Assert.Equal("Good morning. 1 due today.", said);
        Assert.Equal(said, shown);
        Assert.Equal(When.Now.ToString("yyyy-MM-dd"), MorningBriefing.LastDate());
        // Past the ten minutes between tries, only the day already briefed holds it back.
        typeof(MorningBriefing).GetField("_lastTry", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
        Assert.Null(MorningBriefing.MaybeRaise(state.Config.Server, state.Cookie, 0, _ => { }, force: false).Result);
    }

    // Job 7: the tray's sync takes the nightly backup of the archive into backups/, and Settings'
    // "Back up now" takes one by hand.
    [Fact]
    public void BackupsAreTakenNightlyAndByHand()
    {
        var state = Kit.Fresh(out var cookie);
        Kit.Post(cookie, "/api/notes", new JsonObject { ["text"] = "keep this safe" });
        typeof(Archive).GetField("_lastAttempt", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
        Ui.Window(state, async window =>
        {
            await Ui.Until(() => Directory.Exists(Paths.Backups) && Directory.GetFiles(Paths.Backups, "zalveno-*.jsonl").Any(), "the nightly backup");
            await Ui.Until(() => File.Exists(Path.Combine(Paths.Root, "backup.log")), "the backup's log line");
            Assert.Equal("automatic backup written", Archive.LastOutcome);
            var file = Directory.GetFiles(Paths.Backups, "zalveno-*.jsonl").Single();
            var lines = File.ReadAllLines(file);
            Assert.Contains("\"kind\":\"meta\"", lines[0]);
            Assert.Contains(lines, l => l.Contains("keep this safe"));
            File.Delete(file);

            var settings = Kit.Page<SettingsPanel>(window, "Settings");
            Kit.Button(settings, "Back up now").PerformClick();
            await Ui.Until(() => Kit.Texts(settings).Contains("saved zalveno-") || Kit.Texts(settings).Contains(", taken by you"), "the backup line");
        });
        Assert.Single(Directory.GetFiles(Paths.Backups, "zalveno-*.jsonl"));
    }

    // Job 8: a newer build on the server is offered with its real size and fingerprint; under Mono
    // the running file is mono's, so this copy refuses to swap itself (see the README).
    [Fact]
    public void NewerBuildIsOfferedAndCheckedBeforeAnySwap()
    {
        var state = Kit.Fresh();
        var build = Path.Combine(Kit.StubData, "app", "Zalveno.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(build)!);
        File.Copy(typeof(FactAttribute).Assembly.Location, build, true);
        try
        {
            var offer = Updater.Look(state).Result!;
            Assert.Equal(new Version(2, 9, 3), offer.Version);
            Assert.Equal(new FileInfo(build).Length, offer.Size);
            using var sha = SHA256.Create();
            Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(build))).Replace("-", ""), offer.Sha256, ignoreCase: true);
            Assert.Equal("this copy cannot replace itself", Updater.Install(state, offer).Result);
        }
        finally { File.Delete(build); }
        Assert.Null(Updater.Look(state).Result);
    }

    // Job 9: what a second start's knock does: the running window comes back, restored, in front, on
    // the page it was on. The knock itself crosses processes, which Mono's named events do not (see
    // the README); here it comes from another thread, as Program.Main's knock thread sends it.
    [Fact]
    public void KnockBringsTheRunningWindowBack()
    {
        var state = Kit.Fresh();
        Ui.Window(state, async window =>
        {
            Kit.Page<SettingsPanel>(window, "Settings");
            window.WindowState = FormWindowState.Minimized;
            window.Hide();
            await Task.Run(() => window.BeginInvoke(() => window.Surface()));
            await Ui.Until(() => window.Visible && window.WindowState == FormWindowState.Normal, "the window back");
            Assert.True(Kit.One<SettingsPanel>(window).Visible);
        });
    }

    // Jobs 3 and 11: the window's keys open the notes search and a new note, and closing the window
    // only hides it, saying so once.
    [Fact]
    public void WindowKeysAndClosing()
    {
        var state = Kit.Fresh();
        Ui.Window(state, async window =>
        {
            Kit.Key(window, Keys.Control | Keys.N);
            Assert.True(Kit.One<NotesPanel>(window).Visible);
            Assert.True(Kit.One<InputBox>(Kit.One<NotesPanel>(window), b => b.Box.Multiline).Parent!.Visible);
            window.Close();
            await Ui.Until(() => !window.Visible, "the window hidden");
            Assert.False(window.IsDisposed);
            Assert.True(File.Exists(Path.Combine(Paths.Root, "told-tray.txt")));
        });
    }
}
