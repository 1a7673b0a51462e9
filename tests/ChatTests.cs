namespace Zalveno.Tests;

/// <summary>The chat's branches (job 12): what this PC does itself, pages fetched for the server,
/// talking, attached files, stopping, going on, and the offers under an answer.</summary>
public class ChatTests
{
    static TextBox Box(Control form) => Kit.One<InputBox>(form).Box;

    static void Say(Control form, string text)
    {
        Box(form).Text = text;
        Kit.Key(Box(form), Keys.Enter);
    }

    static Bubble Last(Control form) => Kit.All(form).OfType<Bubble>().Last();

    static Task Press(Bubble bubble, string label) =>
        Kit.Field<List<(string, Func<Task>)>>(bubble, "_btns").Last(b => b.Item1 == label).Item2();

    static async Task<(ChatPanel, Form)> Open(AppState state)
    {
        var chat = new ChatPanel(state);
        var form = Kit.Host(chat);
        await chat.LoadFromServer();
        return (chat, form);
    }

    // Job 12: an app that is open is closed here; one that is not goes to the server, which asks this PC back.
    [Fact]
    public void ThisPcClosesItsOwnAppsAndAnswersTheServer()
    {
        var state = Kit.Fresh(out var cookie);
        using var clock = Kit.Xclock();
        string chatId = "";
        Ui.Run(async () =>
        {
            var (chat, form) = await Open(state);
            using (form)
            {
                Say(form, "close xclock");
                await Ui.Until(() => Last(form).Body == "Closed xclock.", "the app closed");
                Assert.True(clock.HasExited);
                Say(form, "close spotify");
                await Ui.Until(() => Last(form).Body.StartsWith("Spotify is not open."), "this PC's answer through the server");
                chatId = chat.Chat;
            }
        });
        Assert.True(Kit.Wait(() => Kit.Get(cookie, "/api/thread?chat=" + chatId)!.ToJsonString().Contains("Closed xclock.")));
    }

    // Job 12: a page the chat names is fetched by this PC, its words quoted and its address linked.
    [Fact]
    public void APageIsFetchedByThisPcAndQuoted()
    {
        var state = Kit.Fresh();
        Ui.Run(async () =>
        {
            var (_, form) = await Open(state);
            using (form)
            {
                Say(form, $"what does {Kit.Stub}/app say");
                await Ui.Until(() => Last(form).ButtonLabels.Contains("127.0.0.1"), "the link", 30);
                Assert.EndsWith(" Your notes and reminders live here. This is the stand-in server.”", Last(form).Body);
                Assert.DoesNotContain("<", Last(form).Body);
            }
        });
    }

    // Job 12: talking: silence is said to be silence, and spoken words come back as text in the box.
    [Fact]
    public void TalkingPutsTheWordsInTheBox()
    {
        var state = Kit.Fresh();
        Ui.Run(async () =>
        {
            var (_, form) = await Open(state);
            using (form)
            {
                var talk = Kit.Button(form, "Talk");
                Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", null);
                talk.PerformClick();
                await Task.Delay(1500);
                talk.PerformClick();
                await Ui.Until(() => Kit.Texts(form).Contains("“Stand-in microphone” gave only silence."), "the silence noticed");

                Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", Kit.Speech("buy milk tomorrow"));
                talk.PerformClick();
                await Task.Delay(2500);
                talk.PerformClick();
                await Ui.Until(() => Kit.Texts(form).Contains("Fix it if I misheard, then press Enter."), "the words", 30);
                Assert.NotEmpty(Box(form).Text.Trim());
                Environment.SetEnvironmentVariable("ZALVENO_MIC_WAV", null);
            }
        });
    }

    // Job 12: a dropped file goes with the next message, the answer is made from its words, and it is read aloud.
    [Fact]
    public void ADroppedFileGoesWithTheMessage()
    {
        var state = Kit.Fresh();
        var file = Path.Combine(Path.GetTempPath(), "shopping.txt");
        File.WriteAllText(file, "eggs flour sugar butter");
        Ui.Run(async () =>
        {
            var (chat, form) = await Open(state);
            using (form)
            {
                Kit.One<CheckBox>(form, c => c.Text == "Read replies aloud").Checked = true;
                typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(chat, [new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]);
                Assert.Contains("With: shopping.txt", Kit.Texts(form));
                Say(form, "");
                await Ui.Until(() => Last(form).Body.StartsWith("shopping.txt has 4 words."), "the answer from the file");
                Assert.Contains(Kit.All(form).OfType<Bubble>(), b => b.Speaker == Bubble.Who.Me && b.Body == "[shopping.txt]");
                await Ui.Until(() => typeof(ChatPanel).GetField("_player", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null) != null, "the reply read aloud");
            }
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
        Ui.Run(async () =>
        {
            var (_, form) = await Open(state);
            using (form)
            {
                Say(form, "what about the garden");
                await Ui.Until(() => Last(form).Body.StartsWith("From your notes:"), "the answer streaming");
                Kit.Button(form, "Stop").PerformClick();
                await Ui.Until(() => Kit.All(form).OfType<Button>().Any(b => b.Text == "Send"), "the stop");
                Assert.DoesNotContain("garden 3", Last(form).Body);

                Say(form, "what about the garden");
                await Ui.Until(() => Last(form).ButtonLabels.Contains("Go on"), "the offer to go on: " + Last(form).Body + string.Join(",", Last(form).ButtonLabels), 30);
                Assert.Contains("garden 3", Last(form).Body);
                await Press(Last(form), "Go on");
                await Ui.Until(() => Last(form).Body.Contains("garden 1"), "the rest");
            }
        });
    }

    // Job 12: the offers under an answer: options send their words, Change opens the reminder, a
    // kept fact moves, and money offers to show it.
    [Fact]
    public void OffersUnderAnAnswerAct()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Run(async () =>
        {
            using var window = new MainWindow(state, _ => Task.CompletedTask);
            window.Show();
            window.Open("chat");
            var chat = Kit.One<ChatPanel>(window);
            await chat.LoadFromServer();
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
        });
        Assert.Single(Kit.Get(cookie, "/api/reminders?scope=open")!["items"]!.AsArray());
    }
}
