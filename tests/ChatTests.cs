namespace Zalveno.Tests;

/// <summary>The chat's branches (job 12): what this PC does itself, pages fetched for the server,
/// talking, attached files, stopping, going on, and the offers under an answer.</summary>
public class ChatTests
{
    static TextBox Box(Control chat) => Kit.One<InputBox>(chat).Box;

    static void Say(Control chat, string text)
    {
        Box(chat).Text = text;
        Kit.Key(Box(chat), Keys.Enter);
    }

    static Bubble Last(Control chat) => Kit.All(chat).OfType<Bubble>().Last();

    static Task Press(Bubble bubble, string label) =>
        Kit.Field<List<(string, Func<Task>)>>(bubble, "_btns").Last(b => b.Item1 == label).Item2();

    /// <summary>The window's chat page, loaded.</summary>
    static async Task<ChatPanel> Open(MainWindow window)
    {
        var chat = Kit.Page<ChatPanel>(window, "Chat");
        await chat.LoadFromServer();
        return chat;
    }

    // Job 12: an app that is open is closed here; one that is not goes to the server, which asks this PC back.
    [Fact]
    public void ThisPcClosesItsOwnAppsAndAnswersTheServer()
    {
        var state = Kit.Fresh(out var cookie);
        string chatId = "";
        Kit.Xclock(clock => Ui.Window(state, async window =>
        {
            var chat = await Open(window);
            Say(chat, "close xclock");
            await Ui.Until(() => Last(chat).Body == "Closed xclock.", "the app closed");
            Assert.True(clock.HasExited);
            Say(chat, "close spotify");
            await Ui.Until(() => Last(chat).Body.StartsWith("Spotify is not open."), "this PC's answer through the server");
            chatId = chat.Chat;
        }));
        Assert.True(Kit.Wait(() => Kit.Get(cookie, "/api/thread?chat=" + chatId)!.ToJsonString().Contains("Closed xclock.")));
    }

    // Job 12: a page the chat names is fetched by this PC, its words quoted and its address linked.
    [Fact]
    public void APageIsFetchedByThisPcAndQuoted()
    {
        var state = Kit.Fresh();
        Ui.Window(state, async window =>
        {
            var chat = await Open(window);
            Say(chat, $"what does {Kit.Stub}/app say");
            await Ui.Until(() => Last(chat).ButtonLabels.Contains("127.0.0.1"), "the link", 30);
            Assert.EndsWith(" Your notes and reminders live here. This is the stand-in server.”", Last(chat).Body);
            Assert.DoesNotContain("<", Last(chat).Body);
        });
    }

    // Job 12: talking: silence is said to be silence, and spoken words come back in the box as the
    // server's transcriber heard them.
    [Fact]
    public void TalkingPutsTheWordsInTheBox()
    {
        var state = Kit.Fresh();
        var speech = Kit.Speech("buy milk tomorrow");
        Ui.Window(state, async window =>
        {
            var chat = await Open(window);
            var talk = Kit.Button(chat, "Talk");
            Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", null);
            talk.PerformClick();
            await Task.Delay(1500);
            talk.PerformClick();
            await Ui.Until(() => Kit.Texts(chat).Contains("“Stand-in microphone” gave only silence."), "the silence noticed");

            // What the transcriber makes of the speech as this PC's microphone records it.
            Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", speech);
            Recorder.Start();
            await Task.Delay(2500);
            using var server = new Server(state, 20);
            var (_, heard) = await server.PostBytes("/api/voice/transcribe", Recorder.Stop()!, "audio/wav");

            talk.PerformClick();
            await Task.Delay(2500);
            talk.PerformClick();
            await Ui.Until(() => Kit.Texts(chat).Contains("Fix it if I misheard, then press Enter."), "the words", 30);
            Assert.Equal(Read.Str(JsonNode.Parse(heard), "text").Trim(), Box(chat).Text);
            Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", null);
        });
    }

    // Job 12: a dropped file goes with the next message, the answer is made from its words, and it is
    // read aloud: its speech lands in the stand-in sound card's file (stubs/asound.conf).
    [Fact]
    public void ADroppedFileGoesWithTheMessage()
    {
        var state = Kit.Fresh();
        var file = Path.Combine(Path.GetTempPath(), "shopping.txt");
        File.WriteAllText(file, "eggs flour sugar butter");
        var played = Environment.GetEnvironmentVariable("ZALVENO_SPEAKER_WAV")!;
        File.Delete(played);
        Ui.Window(state, async window =>
        {
            var chat = await Open(window);
            Kit.One<CheckBox>(chat, c => c.Text == "Read replies aloud").Checked = true;
            typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(chat, [new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]);
            Assert.Contains("With: shopping.txt", Kit.Texts(chat));
            Say(chat, "");
            await Ui.Until(() => Last(chat).Body.StartsWith("shopping.txt has 4 words."), "the answer from the file");
            Assert.Contains(Kit.All(chat).OfType<Bubble>(), b => b.Speaker == Bubble.Who.Me && b.Body == "[shopping.txt]");
            // A second of speech, as 16-bit samples after the WAV's header.
            await Ui.Until(() => File.Exists(played) && new FileInfo(played).Length > 44 + 2 * 22050, "the reply read aloud", 30);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(played), 0, 4));
        });
        state.VoiceOut = false;
        VoiceConfig.Save(state);
    }

    // Job 12: a long answer stops when asked, and an answer cut short offers to go on.
    [Fact]
    public void AnswersStopAndGoOn()
    {
        var state = Kit.Fresh(out var cookie);
        for (int i = 1; i <= 5; i++)
            Kit.Post(cookie, "/api/notes", new JsonObject { ["text"] = $"garden {i}: " + string.Concat(Enumerable.Repeat("the roses want pruning and the beds want weeding ", 4)) });
        Ui.Window(state, async window =>
        {
            var chat = await Open(window);
            Say(chat, "what about the garden");
            await Ui.Until(() => Last(chat).Body.StartsWith("From your notes:"), "the answer streaming");
            Kit.Button(chat, "Stop").PerformClick();
            await Ui.Until(() => Kit.All(chat).OfType<Button>().Any(b => b.Text == "Send"), "the stop");
            Assert.DoesNotContain("garden 3", Last(chat).Body);

            // A new chat, so that the window reading the chat again does not redraw it over a
            // stopped answer the server keeps empty (and the offer under the next one with it).
            Kit.Button(chat, "New chat").PerformClick();
            await Ui.Until(() => !Kit.All(chat).OfType<Bubble>().Any(), "a new chat");
            Say(chat, "what about the garden");
            await Ui.Until(() => Last(chat).ButtonLabels.Contains("Go on"), "the offer to go on", 30);
            Assert.Contains("garden 3", Last(chat).Body);
            await Press(Last(chat), "Go on");
            await Ui.Until(() => Last(chat).Body.Contains("garden 1"), "the rest");
        });
    }

    // Job 12: the offers under an answer: options send their words, Change opens the reminder, a
    // kept fact moves, and money offers to show it.
    [Fact]
    public void OffersUnderAnAnswerAct()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Window(state, async window =>
        {
            var chat = await Open(window);
            Say(chat, "remind me to water the plants");
            await Ui.Until(() => Last(chat).ButtonLabels.Contains("Tomorrow morning"), "the options");
            await Press(Last(chat), "Tomorrow morning");
            await Ui.Until(() => Last(chat).Body.StartsWith("I'll remind you: water the plants, "), "the option taken");
            Assert.EndsWith("09:00.", Last(chat).Body);

            bool changed = false;
            Ui.OnDialog<EditReminderForm>(f => { changed = true; f.Close(); });
            await Press(Last(chat), "Change");
            Assert.True(changed);

            Say(chat, "my sister is called Ana");
            await Ui.Until(() => Last(chat).ButtonLabels.Contains("Move"), "the fact kept");
            var fact = Last(chat);
            await Press(fact, "Move");
            Kit.OpenMenu().Items.Cast<ToolStripItem>().First(i => i.Text == "Other").PerformClick();
            await Ui.Until(() => Kit.Field<(string, Color)?>(fact, "_note")?.Item1 == "Moved to Other.", "the move said");
            Assert.Equal("Other", Read.Str(Kit.Get(cookie, "/api/profile")!["facts"]![0], "area"));

            Say(chat, "my balance is $60");
            await Ui.Until(() => Last(chat).ButtonLabels.Contains("See it"), "the money offer");
            await Press(Last(chat), "See it");
            Assert.True(Kit.One<ProfilePanel>(window).Visible);

            // Words the server streams after an action go under it, in an answer of their own.
            var listener = Kit.Serve(request => request.Url!.AbsolutePath != "/api/room" ? (404, "")
                : (200, "event: action\ndata: {\"action\":\"note\",\"reply\":\"Noted: the gate code is 4512\"}\n\n"
                    + "event: delta\ndata: {\"t\":\"And the bins go out \"}\n\nevent: delta\ndata: {\"t\":\"on Tuesday.\"}\n\n"), out var at);
            var stub = state.Config.Server;
            state.Config.Server = at;
            try
            {
                Kit.Page<ChatPanel>(window, "Chat");
                Say(chat, "note the gate code is 4512, and when do the bins go out");
                await Ui.Until(() => Last(chat).Body == "And the bins go out on Tuesday.", "the words after the action");
                var bubbles = Kit.All(chat).OfType<Bubble>().ToList();
                Assert.Equal((Bubble.Who.Act, "Noted: the gate code is 4512"), (bubbles[^2].Speaker, bubbles[^2].Body));
            }
            finally { state.Config.Server = stub; listener.Stop(); }
        });
        Assert.Single(Kit.Get(cookie, "/api/reminders?scope=open")!["items"]!.AsArray());
    }
}
