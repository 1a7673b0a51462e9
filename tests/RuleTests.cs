namespace Zalveno.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    // Job 2: the sync merges by id, drops notes the server's complete list no longer holds, keeps a
    // reminder made here that the server has not seen, past a line it cannot read, and drops a
    // synced one the server deleted.
    [Fact]
    public void SyncMergesAndRemoves()
    {
        var state = Kit.Fresh(out var cookie);
        var kept = Kit.Post(cookie, "/api/notes", new JsonObject { ["text"] = "on the server" })!["note"]!["id"]!.GetValue<string>();
        File.WriteAllText(Paths.Notes, "{\"id\":\"ngone\",\"text\":\"deleted elsewhere\"}\n{\"id\":\"" + kept + "\",\"text\":\"an older wording\"}\n");
        File.WriteAllText(Paths.Reminders, "{\"id\":7,\"text\":\"an odd line\"}\n{\"id\":\"rmine\",\"text\":\"made here\"}\n{\"id\":\"rgone\",\"text\":\"deleted elsewhere\",\"synced\":true}\n");
        using var server = new Server(state, 20);
        var outcome = server.Sync().Result;
        Assert.True(outcome.Ok);
        Assert.Equal(1, outcome.New);
        var notes = Mirror.Notes();
        Assert.Equal("on the server", Read.Str(Assert.Single(notes), "text"));
        Assert.Contains("ngone", File.ReadAllText(Path.Combine(Paths.Root, "notes-removed.jsonl")));
        Assert.Equal(new[] { "rmine" }, Mirror.Reminders().Select(r => Read.Str(r, "id")));
    }

    // Job 2: a stale session is renewed with the saved account; a refused password stops asking and
    // says to sign in again.
    [Fact]
    public void StaleSessionsSignBackInAndRefusalsStop()
    {
        var state = Kit.Fresh();
        state.Cookie = "token=stale";
        using (var server = new Server(state, 20))
            Assert.Equal(200, server.TryGet("/api/me").Result.Code);
        Assert.StartsWith("token=", File.ReadAllText(Paths.Session));
        Assert.NotEqual("token=stale", state.Cookie);

        state.Cookie = "token=stale";
        state.Config.Password = "wrong";
        using (var server = new Server(state, 20))
        {
            var outcome = server.Sync().Result;
            Assert.True(outcome.Rejected);
            Assert.Equal("the password on this PC was refused: sign in again", outcome.Error);
        }
        Assert.True(state.LoginRefused);
        Assert.False(state.SignedIn);
    }

    // Job 2: a cloud that has spent its daily allowance is said so, and the timer waits half an hour
    // before asking again.
    [Fact]
    public void SpentAllowanceIsSaidAndWaitedOut()
    {
        var state = Kit.Fresh();
        int asked = 0;
        var listener = Kit.Serve(request =>
        {
            if (request.Url!.AbsolutePath == "/api/sync") Interlocked.Increment(ref asked);
            return (503, "{\"error\":\"KV list() limit exceeded for the day\",\"code\":\"kv_list_limit\"}");
        }, out var at);
        try
        {
            state.Config.Server = at;
            Ui.Window(state, async window =>
            {
                var tray = state.Tray!;
                await Ui.Until(() => state.QuotedOut, "the allowance spent");
                Assert.Equal("the cloud has used up its daily allowance for looking up the archive", state.ServerError);
                await Task.Delay(3000);
                await tray.SyncAsync(false);
                int before = asked;
                await tray.SyncAsync(false);
                Assert.Equal(before, asked);
                Assert.Equal("the cloud's daily allowance for looking up the archive is spent; trying again every 30 minutes", state.ServerError);
                await tray.SyncAsync(true);
                Assert.True(asked > before);
            });
        }
        finally { listener.Stop(); }
    }

    // Job 6: with the cloud out of reach, the briefing is made from this PC's copy, and says so.
    [Fact]
    public void BriefingFallsBackToThisPcsCopy()
    {
        Kit.Fresh();
        File.WriteAllText(Paths.Reminders, $"{{\"id\":\"r1\",\"text\":\"late\",\"due\":{Kit.Now - 3 * 86_400_000L}}}\n{{\"id\":\"r2\",\"text\":\"someday\"}}\n");
        var said = MorningBriefing.MaybeRaise("http://127.0.0.1:9", "token=x", 0, _ => { }, force: true).Result;
        Assert.StartsWith("Good morning. You have 1 overdue, 1 open task - from this machine's copy, synced a minute ago", said);
        Assert.EndsWith("the cloud could not answer.", said);
        Assert.Null(MorningBriefing.MaybeRaise("http://127.0.0.1:9", "", 0, _ => { }, force: true).Result);
    }

    // Job 10: the user's clock: a wall time goes to milliseconds and back unchanged, and how a due
    // time reads agrees with the Today page's day groups.
    [Fact]
    public void TheClockRoundTripsAndReadsLikeTheGroups()
    {
        foreach (var local in new[] { When.Today.AddHours(18), When.Today.AddDays(1).AddMinutes(1), When.Today.AddDays(3).AddHours(7.5), new DateTime(2027, 7, 1, 12, 0, 0) })
            Assert.Equal(local, When.Local(When.Ms(local)));
        JsonNode Due(DateTime at) => new JsonObject { ["due"] = When.Ms(at) };
        var lateTonight = When.Today.AddHours(23).AddMinutes(59);
        var earlyTomorrow = When.Today.AddDays(1).AddMinutes(1);
        Assert.Equal((0, "today 23:59"), (TodayPanel.DaysFromToday(Due(lateTonight)), When.Due(When.Ms(lateTonight))));
        Assert.Equal((1, "tomorrow 00:01"), (TodayPanel.DaysFromToday(Due(earlyTomorrow)), When.Due(When.Ms(earlyTomorrow))));
        Assert.Equal(When.Today.AddDays(3).ToString("dddd") + " 07:30", When.Due(When.Ms(When.Today.AddDays(3).AddHours(7.5))));
        Assert.Equal("5 min ago", When.Ago(Kit.Now - 5 * 60_000 - 1000));
        Assert.Equal("", When.Ago(0));
    }

    // Job 16: a repeat key reads in the words people use; an unknown shape reads as the key.
    [Fact]
    public void RepeatKeysReadAsWords()
    {
        Assert.Equal("every other week", Repeats.Words("every:2:w"));
        Assert.Equal("every 2 hours", Repeats.Words("every:2:h"));
        Assert.Equal("every day", Repeats.Words("every:1:d"));
        Assert.Equal("every Sunday and Saturday", Repeats.Words("on:0,6"));
        Assert.Equal("every Monday, Wednesday and Friday", Repeats.Words("on:1,3,5"));
        Assert.Equal("on:9", Repeats.Words("on:9"));
        Assert.Equal("", Repeats.Words("none"));
    }

    // Jobs 10 and 11: the server's refusals are said in words.
    [Fact]
    public void ServerErrorsAreSaidInWords()
    {
        Assert.Equal("the cloud has used up its daily allowance for looking up your archive, so it cannot list it right now",
            ServerError.Read("{\"error\":\"KV list() limit exceeded\"}", 503));
        Assert.Equal("the server made an error and gave no reason", ServerError.Read("{\"error\":\"internal error\"}", 500));
        Assert.Equal("that reminder is no longer there", ServerError.Read("  ", 404));
        Assert.Equal("the server said 418", ServerError.Read("", 418));
        Assert.Equal(new string('x', 140) + "...", ServerError.Read(new string('x', 300), 502));
        Assert.True(ServerError.IsQuotaExhausted("the daily allowance is spent", 503));
        Assert.False(ServerError.IsQuotaExhausted("the daily allowance is spent", 200));
    }

    // Job 10: a repeating reminder that is done rolls on to its next time, and undo puts it back.
    [Fact]
    public void DoneRepeatingRemindersRollOn()
    {
        var state = Kit.Fresh(out var cookie);
        var due = When.Ms(When.Today.AddHours(7));
        var id = Kit.Reminder(state, cookie, "take the pills", due, "daily");
        Ui.Window(state, async window =>
        {
            var today = Kit.Page<TodayPanel>(window, "Today");
            await Ui.Until(() => Kit.All(today).OfType<RemRow>().Any(r => r.Text == "take the pills"), "the reminder");
            Kit.Click(Kit.One<RemRow>(today, r => r.Text == "take the pills"), 28, 25);
            var next = When.Ms(When.Today.AddDays(1).AddHours(7));
            await Ui.Until(() => Kit.Snack(window) == "Done. Next: " + When.Due(next), "the next time");
            Assert.Equal(next, Read.Long(Kit.Open(cookie, id), "due"));
            Assert.False(Read.Bool(Kit.Open(cookie, id), "done"));
            Kit.Undo(window);
            await Ui.Until(() => Read.Long(Kit.Open(cookie, id), "due") == due, "the time put back");
        });
    }

    // Job 10: a read-along answer that comes back after the box was cleared is dropped.
    [Fact]
    public void StaleReadAlongAnswersAreDropped()
    {
        var state = Kit.Fresh();
        Ui.Window(state, async window =>
        {
            var today = Kit.Page<TodayPanel>(window, "Today");
            var add = Kit.Box(today, "Add a reminder or to-do");
            var said = Kit.One<Label>(today, l => l.Height == 26);
            add.Text = "call mum tomorrow 6pm";
            await Ui.Until(() => said.Text.Contains("18:00"), "the read-along");
            add.Text = "ring the bank friday";
            var ask = typeof(TodayPanel).GetMethod("ReadAlong", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            var late = (Task)ask.Invoke(today, null)!;
            add.Text = "";
            await late;
            await Task.Delay(600);
            Assert.Equal("", said.Text);
        });
    }

    // Jobs 10 and 11: without the server, Today and Notes show this PC's copy, and say so.
    [Fact]
    public void OfflineThePagesShowThisPcsCopy()
    {
        var state = Kit.Fresh();
        File.WriteAllText(Paths.Reminders, $"{{\"id\":\"r1\",\"text\":\"buy milk today\",\"due\":{Kit.Now + 3_600_000}}}\n{{\"id\":\"r2\",\"text\":\"finished\",\"done\":true}}\n");
        File.WriteAllText(Paths.Notes, "{\"id\":\"n1\",\"text\":\"milk is in the fridge\",\"ts\":5}\n{\"id\":\"n2\",\"text\":\"the car\",\"ts\":6}\n");
        state.Config.Server = "http://127.0.0.1:9";
        Ui.Window(state, async window =>
        {
            var today = Kit.Page<TodayPanel>(window, "Today");
            await Ui.Until(() => Kit.Texts(today).Contains("No connection. This is this PC's own copy."), "the offline copy");
            Assert.Equal(new[] { "buy milk today" }, Kit.All(today).OfType<RemRow>().Select(r => r.Text));

            var notes = Kit.Page<NotesPanel>(window, "Notes");
            Kit.One<InputBox>(notes, b => !b.Box.Multiline).Box.Text = "MILK buy";
            await Ui.Until(() => Kit.Texts(notes).Split('\n').Any(t => t.StartsWith("offline: 1 from this PC's copy")), "the offline search");
            Assert.Equal("buy milk today", Kit.One<NoteCard>(notes).Text);
        });
    }

    // Job 4: the hotkey's words read as modifiers and a key, with spaces and case forgiven.
    [Fact]
    public void HotkeyWordsReadAsKeys()
    {
        Assert.Equal((0x0006u, 0x7Cu), HotkeySink.Parse(" Ctrl + Shift + F13 "));
        Assert.Equal((0x0003u, (uint)'K'), HotkeySink.Parse("k"));
        Assert.Equal((0x0009u, 0x20u), HotkeySink.Parse("alt+win+space"));
        Assert.Equal((0x0003u, 0x4Cu), HotkeySink.Parse("+"));
    }

    // Job 12: only words that ask this PC for something, about an app that is open, are done here.
    [Fact]
    public void ThisPcTakesOnlyWhatItCanDo()
    {
        Assert.Null(PcControl.Try("show me my notes"));
        Assert.Null(PcControl.Try("close the spotify app"));
        Assert.Equal((false, "That is not something this PC can do by itself."), PcControl.Run("what is the time"));
        Assert.True(PcControl.Nearly("spotfy", "spotify"));
        Assert.True(PcControl.Nearly("sptoify", "spotify"));
        Assert.False(PcControl.Nearly("notepad", "spotify"));
    }

    // Job 15: the microphone test shows the meter while it listens, and says it heard something.
    [Fact]
    public void MicrophoneTestShowsTheMeter()
    {
        var state = Kit.Fresh();
        Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", Kit.Speech("one two three four five six seven eight"));
        Ui.Window(state, async window =>
        {
            var settings = Kit.Page<SettingsPanel>(window, "Settings");
            Kit.Button(settings, "Test").PerformClick();
            await Ui.Until(() => Kit.Texts(settings).Contains("Say something:  ▮"), "the meter");
            await Ui.Until(() => Kit.Texts(settings).Contains("That one hears you."), "the verdict", 10);
        });
        Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", null);
    }
}
