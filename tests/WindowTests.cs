/*
 * Drives the program's main window page by page as a user would, then checks each outcome twice:
 * on screen, and on the server through the cookie that Kit.Fresh hands out. Most tests seed the
 * server with Kit.Post or Kit.Reminder before Ui.Window opens the window. Pages update
 * asynchronously, so each step waits with Ui.Until on a snack message, visible text or a server
 * read rather than asserting at once. Each destructive action is followed by Kit.Undo, and the
 * undo is confirmed by reading the server back. Dialogs are answered by handlers registered with
 * Ui.OnDialog before the click that opens them.
 */
namespace Zalveno.Tests;

/// <summary>The window's jobs (10 to 16 in jobs.md), each page reached in the program's own window
/// and used as a user does.</summary>
public class WindowTests
{
    // Job 10: Today reads a new reminder back as it is typed, adds it, and its row acts on it.
    [Fact]
    public void TodayAddsWithAReadAlongAndTheRowActs()
    {
        var state = Kit.Fresh(out var cookie);
        // Seeds a balance of 60 so that the balances line awaited further down can read "$60
        // balance" next to the new reminder.
        Kit.Post(cookie, "/api/money", new JsonObject { ["add"] = new JsonObject { ["kind"] = "set", ["amount"] = "60" } });
        Ui.Window(state, async window =>
        {
            var today = Kit.Page<TodayPanel>(window, "Today");
            var add = Kit.Box(today, "Add a reminder or to-do");
            add.Text = "call mum tomorrow 6pm";
            // The read-along shows the parsed time while the text is still being typed, before
            // anything is sent: "6pm" reads back as 18:00.
            await Ui.Until(() => Kit.Texts(today).Contains(", 18:00"), "the read-along");
            Kit.Key(add, Keys.Enter);
            await Ui.Until(() => Kit.Snack(window) == "Added: call mum, tomorrow 18:00", "the add");
            // Row() looks the row up again on every call. After the undo, the test waits for the
            // row to come back before using it, so a reference taken earlier is not reused.
            RemRow Row() => Kit.One<RemRow>(today, r => r.Text == "call mum");
            // The group head pairs the day with its count: one reminder tomorrow gives "Tomorrow,
            // 1".
            await Ui.Until(() => Kit.All(today).OfType<GroupHead>().Any(g => g.Text == "Tomorrow, 1"), "the row under tomorrow");
            await Ui.Until(() => Kit.Texts(today).Contains("1 tomorrow   ·   $60 balance"), "the balances line");

            // A click near the row's left edge, at 28,25, marks the reminder done. Both the "Done"
            // snack and the server's done flag below confirm it.
            Kit.Click(Row(), 28, 25);
            await Ui.Until(() => Kit.Snack(window) == "Done", "done");
            // Only one reminder exists, so items[0] is it. Scope "all" still returns it after it
            // is marked done.
            var id = Read.Str(Kit.Get(cookie, "/api/reminders?scope=all")!["items"]![0], "id");
            Assert.True(Read.Bool(Kit.Open(cookie, id), "done"));
            Kit.Undo(window);
            await Ui.Until(() => !Read.Bool(Kit.Open(cookie, id), "done"), "the done undone");

            await Ui.Until(() => Kit.All(today).OfType<RemRow>().Any(r => r.Text == "call mum"), "the row back");
            // A click further right, at 300,20, brings up the row's buttons. The "+1 hour" and
            // "Delete" clicks below need them.
            Kit.Click(Row(), 300, 20);
            Kit.Button(Row(), "+1 hour").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "In an hour", "the snooze");
            // Kit.Now is read after the snooze, so due minus now falls a little under 60 minutes.
            // The range of 58 to 61 minutes absorbs that lag in both directions.
            Assert.InRange(Read.Long(Kit.Open(cookie, id), "due") - Kit.Now, 58 * 60_000, 61 * 60_000);

            Kit.Button(Row(), "Delete").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Reminder deleted", "the delete");
            // Once the reminder is deleted, Kit.Open returns null for its id. Undo is then
            // confirmed by it returning a record again.
            Assert.Null(Kit.Open(cookie, id));
            Kit.Undo(window);
            await Ui.Until(() => Kit.Open(cookie, id) != null, "the delete undone");
        });
    }

    // Job 11: notes are written, saved for later, searched, pinned, edited, deleted with undo, and
    // asked about in the chat.
    [Fact]
    public void NotesAreWrittenSearchedPinnedEditedAndDeleted()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Window(state, async window =>
        {
            var notes = Kit.Page<NotesPanel>(window, "Notes");
            // The Notes page holds two input boxes. The multi-line one is the draft, and the
            // single-line one, found at the search step, is the search box.
            var draft = Kit.One<InputBox>(notes, b => b.Box.Multiline).Box;
            Kit.Button(notes, "New note").PerformClick();
            draft.Text = "pick up the dry cleaning";
            Kit.Button(notes, "Save").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Saved", "the save");
            Kit.Button(notes, "New note").PerformClick();
            draft.Text = "book a table for friday";
            // "Save for later" also adds a note, so the page then counts two notes.
            Kit.Button(notes, "Save for later").PerformClick();
            await Ui.Until(() => Kit.Texts(notes).Contains("2 notes"), "the second save");

            var search = Kit.One<InputBox>(notes, b => !b.Box.Multiline).Box;
            search.Text = "cleaning";
            await Ui.Until(() => Kit.Texts(notes).Contains("1 result"), "the search");
            NoteCard Card() => Kit.One<NoteCard>(notes);
            // A click at 300,10 on the card brings up its Pin, Edit and Delete buttons.
            Kit.Click(Card(), 300, 10);
            Kit.Button(Card(), "Pin").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Pinned to the top", "the pin");
            Kit.Button(Card(), "Edit").PerformClick();
            Kit.One<TextBox>(Card(), b => b.Multiline).Text = "pick up the dry cleaning on monday";
            Kit.Button(Card(), "Save").PerformClick();
            // Saving an edit keeps the earlier wording, and the snack says so.
            await Ui.Until(() => Kit.Snack(window) == "Saved. The earlier wording is kept.", "the edit");
            // The server search confirms that the edit and the pin both reached the server, not
            // just the card.
            var note = Kit.Get(cookie, "/api/search?q=cleaning")!["results"]![0];
            Assert.Equal("pick up the dry cleaning on monday", Read.Str(note, "text"));
            Assert.True(Read.Bool(note, "pinned"));

            Kit.Button(Card(), "Delete").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Note deleted", "the delete");
            // The delete empties the search results. Undo brings the count back to exactly one.
            Assert.Empty(Kit.Get(cookie, "/api/search?q=cleaning")!["results"]!.AsArray());
            Kit.Undo(window);
            await Ui.Until(() => Kit.Get(cookie, "/api/search?q=cleaning")!["results"]!.AsArray().Count == 1, "the delete undone");

            search.Text = "";
            await Ui.Until(() => Kit.Texts(notes).Contains("2 notes"), "every note again");
            // After switching the combo to its fourth entry, the card Card() finds is the note
            // that was saved for later.
            Kit.One<ComboBox>(notes).SelectedIndex = 3;
            Assert.Equal("book a table for friday", Card().Text);

            Kit.One<ComboBox>(notes).SelectedIndex = 0;
            // Back on the combo's first entry, the cleaning note is found by its text rather than
            // by position.
            NoteCard Cleaning() => Kit.One<NoteCard>(notes, c => c.Text.StartsWith("pick up"));
            Kit.Button(Cleaning(), "Ask Zalveno").PerformClick();
            var chat = Kit.One<ChatPanel>(window);
            Assert.True(chat.Visible);
            // "Ask Zalveno" switches to the chat page and prefills its input with the note in
            // curly quotes, ending in CRLF, ready for a question to be typed after it.
            Assert.Equal("About this note: “pick up the dry cleaning on monday”\r\n", Kit.One<InputBox>(chat).Box.Text);
        });
    }

    // Job 12: the chat sends, streams the answer, files a reminder with its offers, and undoes it.
    [Fact]
    public void ChatFilesAReminderAndUndoesIt()
    {
        var state = Kit.Fresh(out var cookie);
        // Seeds one note so that the later question about the wifi finds exactly one match.
        Kit.Post(cookie, "/api/notes", new JsonObject { ["text"] = "the wifi password is hunter2" });
        Ui.Window(state, async window =>
        {
            var chat = Kit.Page<ChatPanel>(window, "Chat");
            // The chat is loaded from the server and awaited before anything is typed into it.
            await chat.LoadFromServer();
            var box = Kit.One<InputBox>(chat).Box;
            box.Text = "remind me to call mum tomorrow at 6pm";
            Kit.Key(box, Keys.Enter);
            // Act() finds the first bubble spoken as an action, the one that reports what was
            // filed.
            Bubble? Act() => Kit.All(chat).OfType<Bubble>().FirstOrDefault(b => b.Speaker == Bubble.Who.Act);
            // The bubble's buttons appear only once the reminder is filed, so their presence is
            // the signal to go on.
            await Ui.Until(() => Act()?.ButtonLabels.Any() == true, "the reminder filed");
            Assert.StartsWith("I'll remind you: call mum, ", Act()!.Body);
            Assert.Equal(new[] { "Change", "Undo" }, Act()!.ButtonLabels);
            // The filed reminder's id is read before the undo, so that its absence from the server
            // can be checked afterwards.
            var id = Read.Str(Kit.Get(cookie, "/api/reminders?scope=open")!["items"]![0], "id");
            await Act()!.FirstButton();
            Assert.Equal("Undone.", Act()!.Body);
            Assert.Null(Kit.Open(cookie, id));

            box.Text = "what is the wifi password";
            Kit.Key(box, Keys.Enter);
            // The answer states how many notes matched before listing them; the last bubble then
            // carries the match as a bullet.
            await Ui.Until(() => Kit.Texts(chat).Contains("Looked through your notes: 1 match."), "the notes answer");
            Assert.Contains("• the wifi password is hunter2", Kit.All(chat).OfType<Bubble>().Last().Body);
            // The open chat's row in the list is marked through the row's private _on flag.
            await Ui.Until(() => Kit.All(window).OfType<ChatRow>().Any(r => r.Id == chat.Chat && Kit.Field<bool>(r, "_on")), "the chat marked in the list");
        });
    }

    // Job 13: the chat list finds and opens chats in the chat page, archives and deletes them, with undo.
    [Fact]
    public void ChatListFindsOpensArchivesAndDeletes()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Window(state, async window =>
        {
            foreach (var (chat, words) in new[] { ("cfirst", "the boiler is making a noise"), ("csecond", "plan the garden") })
            {
                // Each chat is created by posting a turn to /api/room with its own chat id and
                // turn id. The streamed reply's chunks are ignored.
                using var s = new Server(state, 20);
                await s.PostStream("/api/room", new JsonObject { ["text"] = words, ["chat"] = chat, ["turn"] = "t" + chat }.ToJsonString(), (_, _) => Task.CompletedTask);
            }
            var list = Kit.Page<ChatList>(window, "Chat");
            await Ui.Until(() => Kit.All(list).OfType<ChatRow>().Count() == 2, "the chats");
            // The rows come back in the reverse of the order the chats were posted, so csecond is
            // listed first.
            Assert.Equal(new[] { "plan the garden", "the boiler is making a noise" }, Kit.All(list).OfType<ChatRow>().Select(r => r.Text));

            Kit.Box(list, "Search chats").Text = "boiler";
            await Ui.Until(() => Kit.All(list).OfType<ChatRow>().Count() == 1, "the search");
            // Return on the single search hit opens that chat in the chat page.
            Kit.Key(Kit.One<ChatRow>(list), Keys.Return);
            var talk = Kit.One<ChatPanel>(window);
            await Ui.Until(() => talk.Chat == "cfirst" && Kit.All(talk).OfType<Bubble>().Any(b => b.Body == "the boiler is making a noise"), "the chat opened");
            // Clearing the search box brings both chats back to the list.
            Kit.Box(list, "Search chats").Text = "";
            await Ui.Until(() => Kit.All(list).OfType<ChatRow>().Count() == 2, "every chat");

            // Menu calls the row's private _menu factory to build its context menu, then picks the
            // item whose text matches exactly.
            ToolStripItem Menu(string chat, string item)
            {
                var row = Kit.One<ChatRow>(list, r => r.Id == chat);
                var menu = Kit.Field<Func<ContextMenuStrip>>(row, "_menu")();
                return menu.Items.Cast<ToolStripItem>().First(i => i.Text == item);
            }
            Menu("csecond", "Archive").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Archived", "the archive");
            // An archived chat moves under a header that counts the archived chats.
            Assert.Contains("Archived (1)", Kit.Texts(list));
            Kit.Undo(window);
            await Ui.Until(() => !Kit.Texts(list).Contains("Archived (1)"), "the archive undone");

            Menu("cfirst", "Delete").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Chat deleted", "the delete");
            // The delete is checked on the server's chat list, not just on screen.
            Assert.DoesNotContain("cfirst", Kit.Get(cookie, "/api/chats")!.ToJsonString());
            Kit.Undo(window);
            await Ui.Until(() => Kit.Get(cookie, "/api/chats")!.ToJsonString().Contains("cfirst"), "the delete undone");
        });
    }

    // Job 14: the profile keeps money (set, spend, history delete with undo) and facts (add, edit,
    // ask in the chat, forget everything and bring it back), and says where you are.
    [Fact]
    public void ProfileKeepsMoneyAndFacts()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Window(state, async window =>
        {
            // Location sharing is switched on before the Profile page opens, so the page shows
            // where the PC is.
            await Where.SetShare(state, true);
            var profile = Kit.Page<ProfilePanel>(window, "Profile");
            await Ui.Until(() => Kit.Texts(profile).Contains("Near Reykjavík."), "where you are");

            // Dialog registers a handler that fills the form's InputBoxes in order with the given
            // values and presses the first FlatBtn not labelled Cancel. It then clicks the page's
            // button and waits until no AskForm is left open.
            async Task Dialog(string button, params string[] values)
            {
                Ui.OnDialog<AskForm>(ask =>
                {
                    var boxes = Kit.All(ask).OfType<InputBox>().ToList();
                    for (int i = 0; i < values.Length; i++) boxes[i].Box.Text = values[i];
                    Kit.Button(ask, Kit.All(ask).OfType<FlatBtn>().First(b => b.Text != "Cancel").Text).PerformClick();
                });
                Kit.Button(profile, button).PerformClick();
                await Ui.Until(() => !Application.OpenForms.OfType<AskForm>().Any(), button + " saved");
            }
            await Dialog("Set my balance", "60");
            await Ui.Until(() => Kit.Texts(profile).Contains("Money: $60. "), "the balance");
            // Spending 12.50 from the balance of 60 leaves 47.50.
            await Dialog("Spend", "12.50", "lunch");
            await Ui.Until(() => Kit.Texts(profile).Contains("Money: $47.50. "), "the spend");
            ProfRow Lunch() => Kit.One<ProfRow>(profile, r => r.Text == "Lunch");
            Kit.Click(Lunch(), 100, 10);
            // Deleting the lunch entry takes it out of the history, so the balance returns to 60.
            // Undo puts it back at 47.50.
            Kit.Button(Lunch(), "Delete").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Taken out of the balance", "the entry taken out");
            await Ui.Until(() => Kit.Texts(profile).Contains("Money: $60. "), "the balance back");
            Kit.Undo(window);
            await Ui.Until(() => Kit.Texts(profile).Contains("Money: $47.50. "), "the entry put back");

            var add = Kit.Box(profile, "Add to your profile");
            add.Text = "allergic to peanuts";
            var area = Kit.One<ComboBox>(profile, c => c.AccessibleName == "Area");
            // The fourth area is filed as Health, as the snack below confirms.
            area.SelectedIndex = 3;
            Kit.One<FlatBtn>(profile, b => b.Text == "Add" && b.Parent == area.Parent).PerformClick();
            // The snack comes before the page is drawn again with the fact.
            await Ui.Until(() => Kit.Snack(window) == "Added to your profile: Health" && Kit.All(profile).OfType<ProfRow>().Any(r => r.Text.Contains("peanuts")), "the fact");
            ProfRow Fact() => Kit.One<ProfRow>(profile, r => r.Text.Contains("peanuts"));
            Kit.Click(Fact(), 100, 10);
            Ui.OnDialog<AskForm>(ask => { Kit.All(ask).OfType<InputBox>().First().Box.Text = "allergic to peanuts and cashews"; Kit.Button(ask, "Save").PerformClick(); });
            Kit.Button(Fact(), "Edit").PerformClick();
            // After an edit, the row's accessible name keeps the earlier wording after "before:".
            await Ui.Until(() => Kit.All(profile).OfType<ProfRow>().Any(r => r.AccessibleName.Contains("before: allergic to peanuts")), "the edit");

            // The confirmation box, recognised by its title, is answered OK.
            Ui.OnDialog<Form>(box => Kit.Button(box, "OK").PerformClick(), box => box.Text == "zalveno");
            Kit.Button(profile, "Forget everything about me").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Forgotten", "forgetting");
            Assert.Empty(Kit.Get(cookie, "/api/profile")!["facts"]!.AsArray());
            Kit.Undo(window);
            // Only one fact was added, so undoing "forget everything" restores exactly one.
            await Ui.Until(() => Kit.Get(cookie, "/api/profile")!["facts"]!.AsArray().Count == 1, "the facts back");

            // With sharing off, the page is opened again so that it redraws without a place.
            await Where.SetShare(state, false);
            Kit.Page<ProfilePanel>(window, "Profile");
            await Ui.Until(() => Kit.Texts(profile).Contains("This PC does not use its location."), "the place forgotten");
            Kit.Button(Fact(), "Ask Zalveno").PerformClick();
            var chat = Kit.One<ChatPanel>(window);
            Assert.True(chat.Visible);
            Assert.Equal("You know this about me: “allergic to peanuts and cashews”\r\n", Kit.One<InputBox>(chat).Box.Text);
        });
    }

    // Job 14: a history entry's amount is changed, a fact is forgotten and put back, and one is
    // moved to the notes, where the Notes page shows it.
    [Fact]
    public void ProfileChangesForgetsAndMovesToNotes()
    {
        var state = Kit.Fresh(out var cookie);
        // A set of 100 followed by a spend of 20 on books leaves 80. Changing the books entry to
        // 25 gives 100 − 25 = 75.
        Kit.Post(cookie, "/api/money", new JsonObject { ["add"] = new JsonObject { ["kind"] = "set", ["amount"] = "100" } });
        Kit.Post(cookie, "/api/money", new JsonObject { ["add"] = new JsonObject { ["kind"] = "spend", ["amount"] = "20", ["why"] = "books" } });
        Kit.Post(cookie, "/api/profile", new JsonObject { ["add"] = new JsonObject { ["area"] = "Likes", ["text"] = "Likes jazz" } });
        Kit.Post(cookie, "/api/profile", new JsonObject { ["add"] = new JsonObject { ["area"] = "Work", ["text"] = "Works on Fridays from home" } });
        Ui.Window(state, async window =>
        {
            var profile = Kit.Page<ProfilePanel>(window, "Profile");
            ProfRow Row(string text) => Kit.One<ProfRow>(profile, r => r.Text == text);
            await Ui.Until(() => Kit.All(profile).OfType<ProfRow>().Any(r => r.Text == "Books"), "the profile");

            Kit.Click(Row("Books"), 100, 10);
            // The handler is in place before Change opens the amount dialog. It types 25 and
            // saves.
            Ui.OnDialog<AskForm>(ask => { Kit.All(ask).OfType<InputBox>().First().Box.Text = "25"; Kit.Button(ask, "Save").PerformClick(); });
            Kit.Button(Row("Books"), "Change").PerformClick();
            await Ui.Until(() => Kit.Texts(profile).Contains("Money: $75. "), "the changed amount");

            Kit.Click(Row("Likes jazz"), 100, 10);
            Kit.Button(Row("Likes jazz"), "Delete").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Forgotten", "the fact forgotten");
            Assert.DoesNotContain("jazz", Kit.Get(cookie, "/api/profile")!.ToJsonString());
            Kit.Undo(window);
            await Ui.Until(() => Kit.Get(cookie, "/api/profile")!.ToJsonString().Contains("jazz"), "the fact put back");

            Kit.Click(Row("Works on Fridays from home"), 100, 10);
            Kit.Button(Row("Works on Fridays from home"), "Move").PerformClick();
            // Move opens a menu of destinations, and Kit.OpenMenu returns it so that "Notes" can
            // be chosen.
            Kit.OpenMenu().Items.Cast<ToolStripItem>().First(i => i.Text == "Notes").PerformClick();
            await Ui.Until(() => Kit.Snack(window) == "Moved to Notes", "the move");
            var notes = Kit.Page<NotesPanel>(window, "Notes");
            await Ui.Until(() => Kit.All(notes).OfType<NoteCard>().Any(c => c.Text == "Works on Fridays from home"), "the note");
        });
    }

    // Job 13: a chat is renamed through its menu.
    [Fact]
    public void AChatIsRenamed()
    {
        var state = Kit.Fresh(out var cookie);
        Ui.Window(state, async window =>
        {
            using (var s = new Server(state, 20))
                await s.PostStream("/api/room", new JsonObject { ["text"] = "holiday plans", ["chat"] = "choliday", ["turn"] = "t1" }.ToJsonString(), (_, _) => Task.CompletedTask);
            var list = Kit.Page<ChatList>(window, "Chat");
            await Ui.Until(() => Kit.All(list).OfType<ChatRow>().Any(), "the chat");
            // The only row's menu is built through its private _menu factory, as in the chat list
            // test.
            var menu = Kit.Field<Func<ContextMenuStrip>>(Kit.One<ChatRow>(list), "_menu")();
            Ui.OnDialog<AskForm>(ask => { Kit.All(ask).OfType<InputBox>().First().Box.Text = "Summer in Lisbon"; Kit.Button(ask, "Save").PerformClick(); });
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Rename…").PerformClick();
            await Ui.Until(() => Kit.One<ChatRow>(list).Text == "Summer in Lisbon", "the new name");
        });
        // Once the window is closed, the new name is confirmed on the server.
        Assert.Contains("Summer in Lisbon", Kit.Get(cookie, "/api/chats")!.ToJsonString());
    }

    // Job 15: Settings saves the persona and the briefing hour, shows this computer's status, and
    // restores a backup from a file after saying what it would add.
    [Fact]
    public void SettingsSaveAndRestore()
    {
        var state = Kit.Fresh(out var cookie);
        // The backup file holds a meta line and one note record. That single record is why the
        // restore reports one.
        var backup = Kit.NewHome() + ".jsonl";
        File.WriteAllText(backup, "{\"kind\":\"meta\"}\n{\"kind\":\"note\",\"id\":\"nrestored1\",\"text\":\"from an old backup\",\"ts\":1}\n");
        Ui.Window(state, async window =>
        {
            var settings = Kit.Page<SettingsPanel>(window, "Settings");
            await Ui.Until(() => Kit.Texts(settings).Contains("The model on this PC is running"), "this computer's status");
            Assert.Contains("Your Zalveno is at " + Kit.Stub, Kit.Texts(settings));
            Assert.Contains("Stand-in microphone", Kit.One<ComboBox>(settings, c => c.AccessibleName == "Microphone").Items.Cast<string>());

            // A click on the toggle keyed "plain" picks the persona style saved below.
            Kit.Click(Kit.One<ToggleRow>(settings, r => r.KeyValue == "plain"), 10, 10);
            Kit.Box(settings, "What it calls you").Text = "Sam";
            // The page has more than one Save button. This one is the button sharing a parent with
            // the name box's parent.
            Kit.All(settings).OfType<FlatBtn>().First(b => b.Text == "Save" && b.Parent == Kit.Box(settings, "What it calls you").Parent!.Parent).PerformClick();
            await Ui.Until(() => Kit.Texts(settings).Contains("saved for every device"), "the persona");
            // The hour combo's third entry is saved as briefingHour 7.
            Kit.One<ComboBox>(settings, c => c.AccessibleName == "Morning briefing hour").SelectedIndex = 2;
            Kit.All(settings).OfType<FlatBtn>().First(b => b.Text == "Save" && b.Parent == Kit.One<ComboBox>(settings, c => c.AccessibleName == "Morning briefing hour").Parent).PerformClick();
            await Ui.Until(() => Kit.Texts(settings).Contains("will speak "), "the hour");
            var saved = Kit.Get(cookie, "/api/settings")!["settings"]!;
            Assert.Equal(7, saved["briefingHour"]!.GetValue<int>());
            Assert.Equal("plain", Read.Str(saved["persona"], "style"));
            Assert.Equal("Sam", Read.Str(saved["persona"], "callMe"));

            // The file dialog, recognised by its title, gets the backup path typed into its
            // editable combo, then Open is pressed. Ampersands are stripped from the button text
            // before comparing.
            Ui.OnDialog<Form>(dialog =>
            {
                Kit.All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = backup;
                Kit.All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
            }, dialog => dialog.Text == "Choose a zalveno backup file");
            string asked = "";
            // The confirmation box's message is read from its private field before Yes is pressed,
            // so the count it offered can be checked.
            Ui.OnDialog<Form>(box =>
            {
                asked = Kit.Field<string>(box, "msgbox_text");
                Kit.Button(box, "Yes").PerformClick();
            }, box => box.Text == "zalveno");
            Kit.Button(settings, "Restore from a file").PerformClick();
            await Ui.Until(() => Kit.Texts(settings).Contains("restored 1"), "the restore");
            Assert.Contains("This would add 1 records.", asked);
        });
        // After the window closes, the restored note is found on the server by a word from its
        // text.
        Assert.Equal("from an old backup", Read.Str(Kit.Get(cookie, "/api/search?q=backup")!["results"]![0], "text"));
    }

    // Job 16: Today's Change opens the edit dialog, which reads a new time through /api/parse and
    // saves the words, the time, the repeat and the importance.
    [Fact]
    public void EditingAReminderSavesWhatTheDialogShows()
    {
        var state = Kit.Fresh(out var cookie);
        // The reminder starts two days ahead at 9:00, so the new "friday at 6" is a real change.
        var id = Kit.Reminder(state, cookie, "pay rent", When.Ms(When.Today.AddDays(2).AddHours(9)));
        Ui.Window(state, async window =>
        {
            var today = Kit.Page<TodayPanel>(window, "Today");
            await Ui.Until(() => Kit.All(today).OfType<RemRow>().Any(r => r.Text == "pay rent"), "the reminder");
            var row = Kit.One<RemRow>(today, r => r.Text == "pay rent");
            string preview = "";
            Exception? failed = null;
            // The handler is async, so its failures would be lost. They are caught into failed and
            // the form is closed so the click does not wait forever. They are rethrown after the
            // click.
            Ui.OnDialog<EditReminderForm>(async form =>
            {
                try
                {
                    var boxes = Kit.All(form).OfType<TextBox>().ToList();
                    boxes[0].Text = "pay the rent";
                    // "friday at 6" is previewed through /api/parse, which reads it as 18:00.
                    boxes[1].Text = "friday at 6";
                    await Ui.Until(() => Kit.Texts(form).Contains("it will be due "), "the preview");
                    preview = Kit.Texts(form);
                    var combos = Kit.All(form).OfType<ComboBox>().ToList();
                    // The repeat combo is set to the index of the "weekly" key in Repeats.Common,
                    // so the choice does not depend on a fixed position.
                    combos[0].SelectedIndex = Repeats.Common.ToList().FindIndex(k => k.Key == "weekly");
                    // The importance combo's second entry is saved as "high".
                    combos[1].SelectedIndex = 1;
                    Kit.Button(form, "Save").PerformClick();
                }
                catch (Exception e) { failed = e; form.Close(); }
            });
            Kit.Click(row, 300, 20);
            Kit.Button(row, "Change").PerformClick();
            if (failed != null) throw failed;
            Assert.Contains(", 18:00", preview);
            await Ui.Until(() => Kit.All(today).OfType<RemRow>().Any(r => r.Text == "pay the rent"), "the row read again");
        });
        var saved = Kit.Open(cookie, id)!;
        Assert.Equal("pay the rent", Read.Str(saved, "text"));
        Assert.Equal("weekly", Read.Str(saved, "recurs"));
        Assert.Equal("high", Read.Str(saved, "priority"));
        // When.Local turns the saved milliseconds into local time, so the check is on the local
        // day and hour: Friday at 18.
        var due = When.Local(Read.Long(saved, "due"));
        Assert.Equal((DayOfWeek.Friday, 18), (due.DayOfWeek, due.Hour));
    }
}
