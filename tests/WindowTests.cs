namespace Zalveno.Tests;

/// <summary>The window's jobs (10 to 16 in jobs.md), each page built for real and used as a user does.</summary>
public class WindowTests
{
    sealed class Snacks : List<(string Text, Func<Task>? Undo)>
    {
        public void Add(string text, Func<Task>? undo) => Add((text, undo));
        public bool Said(string text) => this.Any(s => s.Text == text);
        public Func<Task> Undo(string text) => this.Last(s => s.Text == text).Undo!;
    }

    // Job 10: Today reads a new reminder back as it is typed, adds it, and its row acts on it.
    [Fact]
    public void TodayAddsWithAReadAlongAndTheRowActs()
    {
        var state = Kit.Fresh(out var cookie);
        Kit.Post(cookie, "/api/money", new JsonObject { ["add"] = new JsonObject { ["kind"] = "set", ["amount"] = "60" } });
        var snacks = new Snacks();
        Ui.Run(async () =>
        {
            var today = new TodayPanel(state, snacks.Add);
            using var form = Kit.Host(today);
            await today.Reload();
            var add = Kit.Box(form, "Add a reminder or to-do");
            add.Text = "call mum tomorrow 6pm";
            await Ui.Until(() => Kit.Texts(form).Contains(", 18:00"), "the read-along");
            Kit.Key(add, Keys.Enter);
            await Ui.Until(() => snacks.Said("Added: call mum, tomorrow 18:00"), "the add");
            RemRow Row() => Kit.One<RemRow>(form, r => r.Text == "call mum");
            Assert.Contains(Kit.All(form).OfType<GroupHead>(), g => g.Text == "Tomorrow, 1");
            Assert.Contains("1 tomorrow   ·   $60 balance", Kit.Texts(form));

            Kit.Click(Row(), 28, 25);
            await Ui.Until(() => snacks.Said("Done"), "done");
            var id = Read.Str(Kit.Get(cookie, "/api/reminders?scope=all")!["items"]![0], "id");
            Assert.True(Read.Bool(Kit.Open(cookie, id), "done"));
            await snacks.Undo("Done")();
            Assert.False(Read.Bool(Kit.Open(cookie, id), "done"));

            Kit.Click(Row(), 300, 20);
            Kit.Button(Row(), "+1 hour").PerformClick();
            await Ui.Until(() => snacks.Said("In an hour"), "the snooze");
            Assert.InRange(Read.Long(Kit.Open(cookie, id), "due") - Kit.Now, 58 * 60_000, 61 * 60_000);

            Kit.Button(Row(), "Delete").PerformClick();
            await Ui.Until(() => snacks.Said("Reminder deleted"), "the delete");
            Assert.Null(Kit.Open(cookie, id));
            await snacks.Undo("Reminder deleted")();
            Assert.NotNull(Kit.Open(cookie, id));
        });
    }

    // Job 11: notes are written, saved for later, searched, pinned, edited and deleted with undo.
    [Fact]
    public void NotesAreWrittenSearchedPinnedEditedAndDeleted()
    {
        var state = Kit.Fresh(out var cookie);
        var snacks = new Snacks();
        string? asked = null;
        Ui.Run(async () =>
        {
            var notes = new NotesPanel(state, text => asked = text, snacks.Add);
            using var form = Kit.Host(notes);
            await notes.Reload();
            var draft = Kit.One<InputBox>(form, b => b.Box.Multiline).Box;
            Kit.Button(form, "New note").PerformClick();
            draft.Text = "pick up the dry cleaning";
            Kit.Button(form, "Save").PerformClick();
            await Ui.Until(() => snacks.Said("Saved"), "the save");
            Kit.Button(form, "New note").PerformClick();
            draft.Text = "book a table for friday";
            Kit.Button(form, "Save for later").PerformClick();
            await Ui.Until(() => snacks.Count(s => s.Text == "Saved") == 2, "the second save");
            Assert.Contains("2 notes", Kit.Texts(form));

            var search = Kit.One<InputBox>(form, b => !b.Box.Multiline).Box;
            search.Text = "cleaning";
            await Ui.Until(() => Kit.Texts(form).Contains("1 result"), "the search");
            NoteCard Card() => Kit.One<NoteCard>(form);
            Kit.Click(Card(), 300, 10);
            Kit.Button(Card(), "Pin").PerformClick();
            await Ui.Until(() => snacks.Said("Pinned to the top"), "the pin");
            Kit.Button(Card(), "Ask Zalveno").PerformClick();
            Assert.Equal("pick up the dry cleaning", asked);
            Kit.Button(Card(), "Edit").PerformClick();
            Kit.One<TextBox>(Card(), b => b.Multiline).Text = "pick up the dry cleaning on monday";
            Kit.Button(Card(), "Save").PerformClick();
            await Ui.Until(() => snacks.Said("Saved. The earlier wording is kept."), "the edit");
            var note = Kit.Get(cookie, "/api/search?q=cleaning")!["results"]![0];
            Assert.Equal("pick up the dry cleaning on monday", Read.Str(note, "text"));
            Assert.True(Read.Bool(note, "pinned"));

            Kit.Button(Card(), "Delete").PerformClick();
            await Ui.Until(() => snacks.Said("Note deleted"), "the delete");
            Assert.Empty(Kit.Get(cookie, "/api/search?q=cleaning")!["results"]!.AsArray());
            await snacks.Undo("Note deleted")();
            Assert.Single(Kit.Get(cookie, "/api/search?q=cleaning")!["results"]!.AsArray());

            search.Text = "";
            await Ui.Until(() => Kit.Texts(form).Contains("2 notes"), "every note again");
            Kit.One<ComboBox>(form).SelectedIndex = 3;
            Assert.Equal("book a table for friday", Kit.One<NoteCard>(form).Text);
        });
    }

    // Job 12: the chat sends, streams the answer, files a reminder with its offers, and undoes it.
    [Fact]
    public void ChatFilesAReminderAndUndoesIt()
    {
        var state = Kit.Fresh(out var cookie);
        Kit.Post(cookie, "/api/notes", new JsonObject { ["text"] = "the wifi password is hunter2" });
        Ui.Run(async () =>
        {
            var chat = new ChatPanel(state);
            using var form = Kit.Host(chat);
            await chat.LoadFromServer();
            var box = Kit.One<InputBox>(form).Box;
            box.Text = "remind me to call mum tomorrow at 6pm";
            Kit.Key(box, Keys.Enter);
            Bubble? Act() => Kit.All(form).OfType<Bubble>().FirstOrDefault(b => b.Speaker == Bubble.Who.Act);
            await Ui.Until(() => Act()?.ButtonLabels.Any() == true, "the reminder filed");
            Assert.StartsWith("I'll remind you: call mum, ", Act()!.Body);
            Assert.Equal(new[] { "Change", "Undo" }, Act()!.ButtonLabels);
            var id = Read.Str(Kit.Get(cookie, "/api/reminders?scope=open")!["items"]![0], "id");
            await Act()!.FirstButton();
            Assert.Equal("Undone.", Act()!.Body);
            Assert.Null(Kit.Open(cookie, id));

            box.Text = "what is the wifi password";
            Kit.Key(box, Keys.Enter);
            await Ui.Until(() => Kit.Texts(form).Contains("Looked through your notes: 1 match."), "the notes answer");
            Assert.Contains("• the wifi password is hunter2", Kit.All(form).OfType<Bubble>().Last().Body);
            Assert.NotEmpty(chat.Chat);
        });
    }

    // Job 13: the chat list finds, opens, archives and deletes chats, with undo.
    [Fact]
    public void ChatListFindsOpensArchivesAndDeletes()
    {
        var state = Kit.Fresh(out var cookie);
        var snacks = new Snacks();
        Ui.Run(async () =>
        {
            foreach (var (chat, words) in new[] { ("cfirst", "the boiler is making a noise"), ("csecond", "plan the garden") })
            {
                using var s = new Server(state, 20);
                await s.PostStream("/api/room", new JsonObject { ["text"] = words, ["chat"] = chat, ["turn"] = "t" + chat }.ToJsonString(), (_, _) => Task.CompletedTask);
            }
            var list = new ChatList(state, snacks.Add);
            using var form = Kit.Host(list, 260);
            string? opened = null;
            list.Opened = id => opened = id;
            await list.Reload();
            Assert.Equal(new[] { "plan the garden", "the boiler is making a noise" }, Kit.All(form).OfType<ChatRow>().Select(r => r.Text));

            Kit.Box(form, "Search chats").Text = "boiler";
            await Ui.Until(() => Kit.All(form).OfType<ChatRow>().Count() == 1, "the search");
            Kit.Key(Kit.One<ChatRow>(form), Keys.Return);
            Assert.Equal("cfirst", opened);
            Kit.Box(form, "Search chats").Text = "";
            await Ui.Until(() => Kit.All(form).OfType<ChatRow>().Count() == 2, "every chat");

            ToolStripItem Menu(string chat, string item)
            {
                var row = Kit.One<ChatRow>(form, r => r.Id == chat);
                var menu = Kit.Field<Func<ContextMenuStrip>>(row, "_menu")();
                return menu.Items.Cast<ToolStripItem>().First(i => i.Text == item);
            }
            Menu("csecond", "Archive").PerformClick();
            await Ui.Until(() => snacks.Said("Archived"), "the archive");
            Assert.Contains("Archived (1)", Kit.Texts(form));
            await snacks.Undo("Archived")();
            Assert.DoesNotContain("Archived (1)", Kit.Texts(form));

            Menu("cfirst", "Delete").PerformClick();
            await Ui.Until(() => snacks.Said("Chat deleted"), "the delete");
            Assert.DoesNotContain("cfirst", Kit.Get(cookie, "/api/chats")!.ToJsonString());
            await snacks.Undo("Chat deleted")();
            Assert.Contains("cfirst", Kit.Get(cookie, "/api/chats")!.ToJsonString());
        });
    }

    // Job 14: the profile keeps money (set, spend, history change and delete with undo) and facts
    // (add, edit, delete, forget everything and bring it back), and says where you are.
    [Fact]
    public void ProfileKeepsMoneyAndFacts()
    {
        var state = Kit.Fresh(out var cookie);
        var snacks = new Snacks();
        Ui.Run(async () =>
        {
            await Where.SetShare(state, true);
            var profile = new ProfilePanel(state, _ => { }, (t, u) => snacks.Add(t, u));
            using var form = Kit.Host(profile);
            await profile.Reload(true);
            Assert.Contains("Near Reykjavík.", Kit.Texts(form));

            async Task Dialog(string button, params string[] values)
            {
                Ui.OnDialog<AskForm>(ask =>
                {
                    var boxes = Kit.All(ask).OfType<InputBox>().ToList();
                    for (int i = 0; i < values.Length; i++) boxes[i].Box.Text = values[i];
                    Kit.Button(ask, Kit.All(ask).OfType<FlatBtn>().First(b => b.Text != "Cancel").Text).PerformClick();
                });
                Kit.Button(form, button).PerformClick();
                await Ui.Until(() => !Application.OpenForms.OfType<AskForm>().Any(), button + " saved");
            }
            await Dialog("Set my balance", "60");
            await Ui.Until(() => Kit.Texts(form).Contains("Money: $60. "), "the balance");
            await Dialog("Spend", "12.50", "lunch");
            await Ui.Until(() => Kit.Texts(form).Contains("Money: $47.50. "), "the spend");
            ProfRow Lunch() => Kit.One<ProfRow>(form, r => r.Text == "Lunch");
            Kit.Click(Lunch(), 100, 10);
            Kit.Button(Lunch(), "Delete").PerformClick();
            await Ui.Until(() => snacks.Said("Taken out of the balance"), "the entry taken out");
            await Ui.Until(() => Kit.Texts(form).Contains("Money: $60. "), "the balance back");
            await snacks.Undo("Taken out of the balance")();
            await Ui.Until(() => Kit.Texts(form).Contains("Money: $47.50. "), "the entry put back");

            var add = Kit.Box(form, "Add to your profile");
            add.Text = "allergic to peanuts";
            var area = Kit.One<ComboBox>(form, c => c.AccessibleName == "Area");
            area.SelectedIndex = 3;
            Kit.One<FlatBtn>(form, b => b.Text == "Add" && b.Parent == area.Parent).PerformClick();
            await Ui.Until(() => snacks.Said("Added to your profile: Health"), "the fact");
            ProfRow Fact() => Kit.One<ProfRow>(form, r => r.Text.Contains("peanuts"));
            Kit.Click(Fact(), 100, 10);
            Ui.OnDialog<AskForm>(ask => { Kit.All(ask).OfType<InputBox>().First().Box.Text = "allergic to peanuts and cashews"; Kit.Button(ask, "Save").PerformClick(); });
            Kit.Button(Fact(), "Edit").PerformClick();
            await Ui.Until(() => Kit.All(form).OfType<ProfRow>().Any(r => r.AccessibleName.Contains("before: allergic to peanuts")), "the edit");

            Ui.OnDialog<Form>(box => Kit.Button(box, "OK").PerformClick(), box => box.Text == "zalveno");
            Kit.Button(form, "Forget everything about me").PerformClick();
            await Ui.Until(() => snacks.Said("Forgotten"), "forgetting");
            Assert.Empty(Kit.Get(cookie, "/api/profile")!["facts"]!.AsArray());
            await snacks.Undo("Forgotten")();
            Assert.Single(Kit.Get(cookie, "/api/profile")!["facts"]!.AsArray());
            await Where.SetShare(state, false);
        });
    }

    // Job 14: a history entry's amount is changed, a fact is forgotten and put back, and one is moved to the notes.
    [Fact]
    public void ProfileChangesForgetsAndMovesToNotes()
    {
        var state = Kit.Fresh(out var cookie);
        Kit.Post(cookie, "/api/money", new JsonObject { ["add"] = new JsonObject { ["kind"] = "set", ["amount"] = "100" } });
        Kit.Post(cookie, "/api/money", new JsonObject { ["add"] = new JsonObject { ["kind"] = "spend", ["amount"] = "20", ["why"] = "books" } });
        Kit.Post(cookie, "/api/profile", new JsonObject { ["add"] = new JsonObject { ["area"] = "Likes", ["text"] = "Likes jazz" } });
        Kit.Post(cookie, "/api/profile", new JsonObject { ["add"] = new JsonObject { ["area"] = "Work", ["text"] = "Works on Fridays from home" } });
        var snacks = new Snacks();
        Ui.Run(async () =>
        {
            var profile = new ProfilePanel(state, _ => { }, (t, u) => snacks.Add(t, u));
            using var form = Kit.Host(profile);
            await profile.Reload(true);
            ProfRow Row(string text) => Kit.One<ProfRow>(form, r => r.Text == text);

            Kit.Click(Row("Books"), 100, 10);
            Ui.OnDialog<AskForm>(ask => { Kit.All(ask).OfType<InputBox>().First().Box.Text = "25"; Kit.Button(ask, "Save").PerformClick(); });
            Kit.Button(Row("Books"), "Change").PerformClick();
            await Ui.Until(() => Kit.Texts(form).Contains("Money: $75. "), "the changed amount");

            Kit.Click(Row("Likes jazz"), 100, 10);
            Kit.Button(Row("Likes jazz"), "Delete").PerformClick();
            await Ui.Until(() => snacks.Said("Forgotten"), "the fact forgotten");
            Assert.DoesNotContain("jazz", Kit.Get(cookie, "/api/profile")!.ToJsonString());
            await snacks.Undo("Forgotten")();
            Assert.Contains("jazz", Kit.Get(cookie, "/api/profile")!.ToJsonString());

            Kit.Click(Row("Works on Fridays from home"), 100, 10);
            Kit.Button(Row("Works on Fridays from home"), "Move").PerformClick();
            Kit.OpenMenu().Items.Cast<ToolStripItem>().First(i => i.Text == "Notes").PerformClick();
            await Ui.Until(() => snacks.Said("Moved to Notes"), "the move");
        });
        Assert.Equal("Works on Fridays from home", Read.Str(Kit.Get(cookie, "/api/search?q=fridays")!["results"]![0], "text"));
    }

    // Job 13: a chat is renamed through its menu.
    [Fact]
    public void AChatIsRenamed()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Run(async () =>
        {
            using (var s = new Server(state, 20))
                await s.PostStream("/api/room", new JsonObject { ["text"] = "holiday plans", ["chat"] = "choliday", ["turn"] = "t1" }.ToJsonString(), (_, _) => Task.CompletedTask);
            var list = new ChatList(state, (_, _) => { });
            using var form = Kit.Host(list, 260);
            await list.Reload();
            var menu = Kit.Field<Func<ContextMenuStrip>>(Kit.One<ChatRow>(form), "_menu")();
            Ui.OnDialog<AskForm>(ask => { Kit.All(ask).OfType<InputBox>().First().Box.Text = "Summer in Lisbon"; Kit.Button(ask, "Save").PerformClick(); });
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Rename…").PerformClick();
            await Ui.Until(() => Kit.One<ChatRow>(form).Text == "Summer in Lisbon", "the new name");
        });
        Assert.Contains("Summer in Lisbon", Kit.Get(cookie, "/api/chats")!.ToJsonString());
    }

    // Job 15: Settings saves the persona and the briefing hour, shows this computer's status, and
    // restores a backup from a file after saying what it would add.
    [Fact]
    public void SettingsSaveAndRestore()
    {
        var state = Kit.Fresh(out var cookie);
        var backup = Kit.NewHome() + ".jsonl";
        File.WriteAllText(backup, "{\"kind\":\"meta\"}\n{\"kind\":\"note\",\"id\":\"nrestored1\",\"text\":\"from an old backup\",\"ts\":1}\n");
        Ui.Run(async () =>
        {
            var settings = new SettingsPanel(state);
            using var form = Kit.Host(settings, 900, 900);
            settings.ReloadNow();
            await Ui.Until(() => Kit.Texts(form).Contains("The model on this PC is running"), "this computer's status");
            Assert.Contains("Your Zalveno is at " + Kit.Stub, Kit.Texts(form));
            Assert.Contains("Stand-in microphone", Kit.One<ComboBox>(form, c => c.AccessibleName == "Microphone").Items.Cast<string>());

            Kit.Click(Kit.One<ToggleRow>(form, r => r.KeyValue == "plain"), 10, 10);
            Kit.Box(form, "What it calls you").Text = "Sam";
            Kit.All(form).OfType<FlatBtn>().First(b => b.Text == "Save" && b.Parent == Kit.Box(form, "What it calls you").Parent!.Parent).PerformClick();
            await Ui.Until(() => Kit.Texts(form).Contains("saved for every device"), "the persona");
            Kit.One<ComboBox>(form, c => c.AccessibleName == "Morning briefing hour").SelectedIndex = 2;
            Kit.All(form).OfType<FlatBtn>().First(b => b.Text == "Save" && b.Parent == Kit.One<ComboBox>(form, c => c.AccessibleName == "Morning briefing hour").Parent).PerformClick();
            await Ui.Until(() => Kit.Texts(form).Contains("will speak "), "the hour");
            var saved = Kit.Get(cookie, "/api/settings")!["settings"]!;
            Assert.Equal(7, saved["briefingHour"]!.GetValue<int>());
            Assert.Equal("plain", Read.Str(saved["persona"], "style"));
            Assert.Equal("Sam", Read.Str(saved["persona"], "callMe"));

            Ui.OnDialog<Form>(dialog =>
            {
                Kit.All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = backup;
                Kit.All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
            }, dialog => dialog.Text == "Choose a zalveno backup file");
            string asked = "";
            Ui.OnDialog<Form>(box =>
            {
                asked = Kit.Field<string>(box, "msgbox_text");
                Kit.Button(box, "Yes").PerformClick();
            }, box => box.Text == "zalveno");
            Kit.Button(form, "Restore from a file").PerformClick();
            await Ui.Until(() => Kit.Texts(form).Contains("restored 1"), "the restore");
            Assert.Contains("This would add 1 records.", asked);
        });
        Assert.Equal("from an old backup", Read.Str(Kit.Get(cookie, "/api/search?q=backup")!["results"]![0], "text"));
    }

    // Job 16: the edit dialog reads a new time through /api/parse and saves the words, the time, the
    // repeat and the importance.
    [Fact]
    public void EditingAReminderSavesWhatTheDialogShows()
    {
        var state = Kit.Fresh(out var cookie);
        var id = Kit.Reminder(state, cookie, "pay rent", When.Ms(When.Today.AddDays(2).AddHours(9)));
        bool told = false;
        Ui.Run(async () =>
        {
            var row = Kit.Open(cookie, id)!;
            using var form = new EditReminderForm(state, JsonNode.Parse(row.ToJsonString())!, () => told = true);
            form.Show();
            var boxes = Kit.All(form).OfType<TextBox>().ToList();
            boxes[0].Text = "pay the rent";
            boxes[1].Text = "friday at 6";
            await Ui.Until(() => Kit.Texts(form).Contains("it will be due "), "the preview");
            Assert.Contains(", 18:00", Kit.Texts(form));
            var combos = Kit.All(form).OfType<ComboBox>().ToList();
            combos[0].SelectedIndex = Repeats.Common.ToList().FindIndex(k => k.Key == "weekly");
            combos[1].SelectedIndex = 1;
            Kit.Button(form, "Save").PerformClick();
            await Ui.Until(() => told, "the save");
        });
        var saved = Kit.Open(cookie, id)!;
        Assert.Equal("pay the rent", Read.Str(saved, "text"));
        Assert.Equal("weekly", Read.Str(saved, "recurs"));
        Assert.Equal("high", Read.Str(saved, "priority"));
        var due = When.Local(Read.Long(saved, "due"));
        Assert.Equal((DayOfWeek.Friday, 18), (due.DayOfWeek, due.Hour));
    }
}
