using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Zalveno;

// The Profile mode. Everything the app knows about the person, shown in the
// same warm cards the timeline uses, with the same three-dot menu on each
// line, plus a box along the top to add something by hand.
//
// Everything read here comes from the backend, with the last good reading
// kept on disk for when it cannot be reached.
sealed class ProfilePanel : UserControl
{
    // The writable areas, in the order a person would file them away.
    public static readonly string[] Areas =
        ["About you", "People", "Goals", "Health", "Work", "Likes", "Important info", "How to act", "Other"];

    readonly AppState _state;
    readonly System.Action<string, System.Func<System.Threading.Tasks.Task>> _snack;
    readonly System.Action<string> _ask;
    readonly Stack _list = new Stack(8) { Dock = DockStyle.Fill };
    readonly System.Collections.Generic.HashSet<string> _opened = [];
    readonly InputBox _add = new(false, 11.0f);
    readonly ComboBox _area = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = Theme.Font(10),
        AccessibleName = "Area",
    };
    readonly FlatBtn _go = new("Add", BtnKind.Primary, 10);
    readonly Label _title = new();
    bool _all;
    int _seq;
    string _drawn = "";

    public ProfilePanel(AppState state, System.Action<string> ask,
        System.Action<string, System.Func<System.Threading.Tasks.Task>> snack)
    {
        _state = state;
        _ask = ask;
        _snack = snack;
        BackColor = Theme.Bg;
        _title.Dock = DockStyle.Top;
        _title.Height = 40;
        _title.Font = Theme.Font(15, true);
        _title.ForeColor = Theme.Ink;
        _title.BackColor = Theme.Bg;
        _title.Text = "Profile";
        var bar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Bg };
        _add.Box.PlaceholderText = "Tell it something about you";
        _add.Box.AccessibleName = "Add to your profile";
        _add.Box.MaxLength = 200;
        _area.Items.AddRange(Areas.Cast<object>().ToArray());
        _area.SelectedIndex = 0;
        DarkCombo.Dark(_area);
        bar.Controls.AddRange([_add, _area, _go]);
        bar.Resize += (_, _) =>
        {
            var w = bar.ClientSize.Width;
            // The input box never shrinks below 120 pixels; the combo box and button keep fixed
            // slots at the right edge.
            _add.SetBounds(0, 0, Math.Max(120, w - 240), 42);
            _area.SetBounds(w - 232, 7, 138, 30);
            _go.SetBounds(w - 86, 2, 84, 38);
        };
        _go.Click += async (_, _) => await AddFact();
        _add.Box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key press stops Enter from also reaching the text box.
            e.SuppressKeyPress = true;
            await AddFact();
        };
        Controls.Add(_list);
        Controls.Add(bar);
        Controls.Add(_title);
    }

    // The last good reading, on disk, so it survives a restart.
    static string CachePath => Path.Combine(Paths.Root, "profile.json");

    // `force` redraws even when nothing has moved on the backend, so a menu
    // pick shows straight away instead of a tick later.
    public async Task Reload(bool force = false)
    {
        // Every reload takes a ticket, and each one checks after its own await
        // that nothing newer has been asked for meanwhile. Without that, a
        // slower reply arrives last and the screen goes back to showing
        // something a second earlier than what was just tapped.
        int my = ++_seq;
        using var s = new Server(_state, 20);
        var (status, text) = await s.TryGet("/api/profile?device=" + Where.Device);
        // A newer reload or a closed panel makes this reply stale; drawing it would overwrite
        // fresher state or touch disposed controls.
        if (my != _seq || IsDisposed) return;
        // Only ever cache a real answer. Caching the 502 writes "App error 502"
        // over the last good view and every reopen after that draws the error,
        // which is how a working page ends up blank for someone who never did
        // anything wrong.
        string? offline = null;
        if (status == 200)
            try { Disk.Write(CachePath, text); } catch { }
        else
        {
            // Status 0 means the server was never reached; anything else is explained in the
            // server's own words.
            offline = (status == 0 ? "No connection" : ServerError.Read(text, status)) + ".";
            try { text = System.IO.File.Exists(CachePath) ? System.IO.File.ReadAllText(CachePath) : ""; }
            catch { text = ""; }
            if (text.Length == 0)
            {
                // A fresh install, or one that has never been online: nothing
                // to show, which is true, and honest about it.
                _drawn = "";
                _list.Reset([new Say(offline, Theme.Warn)], false);
                return;
            }
            // And say, under it, that what is shown is the last reading.
            offline += " This is how it was when this PC last looked.";
        }
        // The signature includes the location words, the clock to the minute and the show-all
        // flag, so a tick redraws when the "ago" times or the local time would read differently,
        // even if the backend text has not changed. With the same text and nothing else moved, the
        // redraw is skipped unless forced.
        var sig = text + offline + Where.Words() + When.Now.ToString("HHmm") + _all;
        if (!force && sig == _drawn) return;
        _drawn = sig;
        JsonNode? j = null;
        try { j = JsonNode.Parse(text); } catch { }
        if (j is not null) Draw(j, offline);
    }

    void Draw(JsonNode j, string? offline)
    {
        var cards = new List<Control>();
        if (offline is not null) cards.Add(new Say(offline, Theme.Warn));

        // The balance. One account shows one total and reads as plain language;
        // two or more add a row each, which is the only time a row is useful.
        var accts = j["accounts"] as JsonArray ?? [];
        // Null array slots are dropped here so later reads never see a null account.
        var rows = accts.Where(a => a is not null).Select(a => a!).ToList();
        var money = rows.Where(Known).ToList();
        // Currency comes from the first account; with no accounts at all it shows "$".
        var cur = rows.Count > 0 ? Read.Str(rows[0], "cur") : "$";
        // Only accounts with a known balance count towards the total.
        var total = money.Sum(a => Read.Long(a, "balance"));
        var month = j["month"];
        var mi = Read.Long(month, "in");
        var mo = Read.Long(month, "out");
        var note = money.Count == 0
            ? (rows.Count > 0
                ? "I know what you spent, but not what you have. Set your balance and I will keep it right."
                : "Nothing yet. Say “my balance is $60” in the chat, or set it here.")
            : (mi > 0 || mo > 0)
                ? $"This month: +{Cash.Show(mi, cur)} in, {Cash.Show(mo, cur)} out"
                : "Nothing in or out this month";
        var card = new MoneyCard(
            money.Count > 0 ? Cash.Show(total, cur) : "", note, total < 0,
            rows.Count > 1
                ? rows.Select(a => (Read.Str(a, "name"),
                    Known(a) ? Cash.Show(Read.Long(a, "balance"), Read.Str(a, "cur")) : "–")).ToList()
                : []);
        var names = rows.Select(a => Read.Str(a, "name")).ToArray();
        var ids = rows.Select(a => Read.Str(a, "id")).ToArray();
        card.Act("Add", () => Entry("add", names, ids), money.Count > 0);
        card.Act("Spend", () => Entry("spend", names, ids), false);
        card.Act(money.Count > 0 ? "Set the balance" : "Set my balance",
            () => Entry("set", names, ids), money.Count == 0);
        cards.Add(card);

        // What went through the card, newest first, in the same group
        // style the timeline uses. Each one can be put right and each one can
        // be taken out, so a wrong guess is never something to put up with.
        var moves = accts.Where(a => a is not null).Select(a => a!)
            .SelectMany(a => (a["entries"] as JsonArray ?? []).Where(e => e is not null)
                .Select(e => (a, e!)))
            .OrderByDescending(x => Read.Long(x.Item2, "at"))
            .ThenByDescending(x => Read.Long(x.Item2, "made")).ToList();
        if (moves.Count > 0)
        {
            // The toggle appears only when there are more than five entries; below that everything
            // already fits.
            cards.Add(moves.Count > 5
                ? new GroupHead("History", moves.Count, Theme.Dim,
                    _all ? "Show less" : "Show all",
                    async () => { _all = !_all; await Reload(true); })
                : new GroupHead("History", moves.Count, Theme.Dim));
        }
        // Collapsed shows five; expanded stops at 200.
        foreach (var (a, e) in moves.Take(_all ? 200 : 5))
        {
            var kind = Read.Str(e, "kind");
            var was = Read.Str(e, "why");
            var word = was is { Length: > 0 } ? was
                : kind == "set" ? "balance set"
                : kind == "add" ? "came in" : "went out";
            var c = Read.Str(a, "cur");
            var line = When.Ago(Read.Long(e, "at"))
                + (rows.Count > 1 ? "   " + Read.Str(a, "name") : "");
            // The entry is addressed by account, time and id. The time is zero-padded to 14
            // digits, so 1234 becomes "00000000001234" and every key has the same fixed shape.
            var key = $"m/{Read.Str(e, "acct")}/{Read.Long(e, "at"):D14}/{Read.Str(e, "id")}";
            var sign = kind == "set" ? "= " : kind == "add" ? "+" : "-";
            // The word is never empty, because every fallback above has text, so indexing its
            // first character is safe here.
            var row = new ProfRow(Read.Str(e, "id"), char.ToUpperInvariant(word[0]) + word[1..], line,
                sign + Cash.Show(Read.Long(e, "cents"), c),
                Cash.Show(Read.Long(e, "after"), c),
                kind == "add" ? Theme.Accent : Theme.Ink, _opened, _list.Relayout);
            // Copied into locals per entry, so each row's Change closure keeps its own amount and
            // reason.
            long pick = Read.Long(e, "cents"); string was2 = Read.Str(e, "why");
            row.Act("Change", async () => await Ask(
                "Change this entry",
                new[] { ("Amount", ((decimal)pick / 100).ToString("0.##",
                    System.Globalization.CultureInfo.InvariantCulture)), ("What for", was2) },
                null, "Save", async (v, _) =>
                    await Tell("/api/money", new JsonObject
                    { ["update"] = new JsonObject { ["key"] = key, ["amount"] = v[0], ["why"] = v[1] } }),
                "Saved"));
            row.Act("Delete", async () => await DeleteEntry(key), Theme.Bad);
            cards.Add(row);
        }

        // What it knows about you, grouped by area, newest of each first.
        var facts = j["facts"] as JsonArray ?? [];
        var list = facts.Where(f => f is not null).Select(f => f!).ToList();
        if (list.Count == 0)
            cards.Add(new Say("Nothing about you yet. Tell the chat something like "
                + "“my sister's name is Ana” or “I'm allergic to peanuts” and it lands here."));
        foreach (var area in Areas)
        {
            var under = list.Where(f => Read.Str(f, "area") == area)
                .OrderByDescending(f => Read.Long(f, "at")).ToList();
            if (under.Count == 0) continue;
            cards.Add(new GroupHead(area, under.Count, Theme.Dim));
            foreach (var f in under)
            {
                var id = Read.Str(f, "id");
                var text = Read.Str(f, "text");
                // The opinion it had before, so the edit shows what it is
                // replacing rather than a blank where you left it.
                var was = f["was"] is JsonArray prior && prior.Count > 0
                    ? "before: " + Read.Str(prior[^1], "text") : "";
                var row = new ProfRow(id, text, was, "", "", Theme.Ink, _opened, _list.Relayout);
                row.Act("Edit", () => Ask("Change what it knows", [("Words", text)], null, "Save",
                    async (v, _) => await Tell("/api/profile",
                        new JsonObject { ["update"] = new JsonObject { ["id"] = id, ["text"] = v[0] } }),
                    "Saved"));
                row.Act("Move", () =>
                {
                    MoveMenu(_state, id, area, to =>
                    {
                        // MoveMenu reports a failure as the message prefixed with "!" and a
                        // success as the area's name. The prefix is stripped here, so "!No
                        // connection…" shows as the message itself.
                        _snack(to.StartsWith("!") ? to[1..] : "Moved to " + to, null);
                        _ = Reload(true);
                        _state.Changed();
                    });
                    return Task.CompletedTask;
                });
                row.Act("Ask Zalveno", () => { _ask("You know this about me: “" + text + "”"); return Task.CompletedTask; });
                row.Act("Delete", () => DeleteFact(id), Theme.Bad);
                cards.Add(row);
            }
        }

        // Where it is looking. Honest about what it actually has, in words,
        // with the one thing worth doing next.
        var loc = new SettingCard("Where you are");
        // The words are dimmed unless a location was actually found.
        loc.Words(Where.Words(), 40, Where.Now == Where.State.Found ? Theme.Ink : Theme.Dim);
        if (Where.Zone.Length > 0)
            loc.Words($"It is {When.Now:h:mm tt} there ({Where.Zone.Replace('_', ' ')}).", 20);
        if (Where.Now == Where.State.Denied)
        {
            // The switch only matters if the app itself may use it. Say that,
            // and take the person straight there.
            loc.Words("In Windows: Privacy & security, Location, then turn on "
                + "“Let desktop apps access your location”.", 38);
            loc.Put(new FlatBtn("Open Windows settings", BtnKind.Primary, 10),
                18, 190, 36).Click += (_, _) => Where.OpenWindowsSettings();
            loc.Put(new FlatBtn("Look again", BtnKind.Ghost, 10),
                218, 110, 36, true).Click += Look;
        }
        else
            loc.Put(new FlatBtn(Where.Share ? "Look again" : "Use this PC's location",
                BtnKind.Ghost, 10), 18, Where.Share ? 110 : 190, 36, true).Click += Sets;
        async void Look(object? _, System.EventArgs __)
        {
            await Where.Check(_state);
            await Reload(true);
        }
        async void Sets(object? _, System.EventArgs __)
        {
            if (Where.Share) await Where.Check(_state);
            else await Where.SetShare(_state, true);
            await Reload(true);
        }
        cards.Add(loc);

        // The one blunt tool, behind a modal check.
        if (list.Count > 0)
        {
            cards.Add(new Panel
            {
                Height = 44, BackColor = Theme.Bg,
                Controls =
                {
                    new FlatBtn("Forget everything about me", BtnKind.Plain, 9.5f)
                    {
                        ForeColor = Theme.Bad, Location = new(0, 6),
                    },
                },
            });
            ((FlatBtn)((Panel)cards[^1]).Controls[0]).Click += async (_, _) => await ForgetAll(list.Count);
        }
        _list.Reset(cards, true);
    }

    internal static bool Known(JsonNode a)
    {
        // A missing, null or non-boolean "known" means the balance is not known.
        try { return a["known"]?.GetValue<bool>() ?? false; }
        catch { return false; }
    }

    // One answer for every "tell it something" action here: the body goes to
    // the backend, and a refusal comes back as the server's own words rather
    // than a code.
    async Task<string?> Tell(string path, JsonObject body)
    {
        using var s = new Server(_state, 20);
        var (status, text) = await s.TryPost(path, body);
        return status == 200 ? null
            : status == 0 ? "no connection"
            : ServerError.Read(text, status);
    }

    async Task Ask(string title, (string label, string now)[] fields,
        string[]? choices, string ok,
        System.Func<string[], int, Task<string?>> save, string said)
    {
        using var f = new AskForm(title, fields, choices, ok, save);
        if (f.ShowDialog(FindForm()) != DialogResult.OK) return;
        if (said.Length > 0) _snack(said, null);
        await Reload(true);
        _state.Changed();
    }

    Task Entry(string kind, string[] names, string[] ids) => Ask(
        kind == "add" ? "Money that came in" : kind == "spend" ? "Money that went out" : "Set the balance",
        kind == "set"
            ? [("What you have now", "")]
            : [("Amount", ""), ("What for, if you like", "")],
        names, kind == "set" ? "Set" : kind == "add" ? "Add" : "Take off",
        async (v, which) =>
        {
            var add = new JsonObject { ["kind"] = kind, ["amount"] = v[0],
                ["why"] = v.Length > 1 ? v[1] : "" };
            // The account is named only when there is a choice; "which" is the index picked among
            // the names, which line up with ids.
            if (ids.Length > 1) add["acct"] = ids[which];
            return await Tell("/api/money", new JsonObject { ["add"] = add });
        }, "Saved");

    // Taken out is the one thing on this screen that cannot be put back from
    // here any other way, so the tool that does it offers it straight away.
    async Task DeleteEntry(string key)
    {
        using var s = new Server(_state, 20);
        var (st, body) = await s.TryPost("/api/money", new JsonObject { ["remove"] = key });
        JsonNode? was = null;
        try { was = JsonNode.Parse(body)?["was"]?[0]; } catch { }
        // A 200 with no "was" means the backend found nothing to remove, so there is nothing to
        // offer back.
        if (st != 200 || was is null)
            _snack(st == 200 ? "That was already gone."
                : st == 0 ? "No connection, so nothing was changed."
                : ServerError.Read(body, st), null);
        else
        {
            // The removed entry is kept as a string and parsed again when undo runs. A JsonNode
            // can belong to only one parent, so the undo body gets a fresh copy rather than a node
            // still attached to the reply.
            var keep = was.ToJsonString();
            _snack("Taken out of the balance", () => Back("/api/money",
                new JsonObject { ["put"] = JsonNode.Parse(keep) }));
        }
        await Reload(true);
        _state.Changed();
    }

    async Task DeleteFact(string id)
    {
        using var s = new Server(_state, 20);
        var (st, body) = await s.TryPost("/api/profile", new JsonObject { ["remove"] = id });
        JsonNode? was = null;
        try { was = JsonNode.Parse(body)?["was"]; } catch { }
        if (st != 200 || was is null)
            _snack(st == 0 ? "No connection, so nothing was changed." : ServerError.Read(body, st), null);
        else
        {
            // Same as for money entries: the string is parsed afresh so the node put in the undo
            // body has no other parent.
            var keep = was.ToJsonString();
            _snack("Forgotten", () => Back("/api/profile",
                new JsonObject { ["put"] = new JsonObject { ["id"] = id, ["was"] = JsonNode.Parse(keep) } }));
        }
        await Reload(true);
        _state.Changed();
    }

    async Task Back(string path, JsonObject body)
    {
        var failed = await Tell(path, body);
        // Failure text comes back lower-case, such as "no connection", and is shown as "No
        // connection."
        _snack(failed is null ? "Put back" : char.ToUpperInvariant(failed[0]) + failed[1..] + ".", null);
        await Reload(true);
        _state.Changed();
    }

    async Task ForgetAll(int n)
    {
        var f = FindForm();
        if (MessageBox.Show(f,
                $"Forget everything about you?\n\nAll {n} fact{(n == 1 ? "" : "s")} in your profile go. "
                + "Your money, notes and reminders stay. For thirty days it can be taken back, and after that it cannot.",
                "zalveno", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        var failed = await Tell("/api/profile", new JsonObject { ["forgetAll"] = true });
        if (failed is not null)
            _snack(char.ToUpperInvariant(failed[0]) + failed[1..] + ".", null);
        else
            _snack("Forgotten", () => Back("/api/profile", new JsonObject { ["bringBack"] = true }));
        await Reload(true);
        _state.Changed();
    }

    // Files what was typed in the top box under the chosen area.
    async Task AddFact()
    {
        var text = _add.Box.Text.Trim();
        // Checking Enabled also stops the Enter key from starting a second save while one is in
        // flight.
        if (text.Length == 0 || !_go.Enabled) return;
        // Double-clicking would otherwise fire two saves before anything
        // comes back.
        _go.Enabled = false;
        try
        {
            using var s = new Server(_state, 20);
            var (st, body) = await s.TryPost("/api/profile", new JsonObject
            {
                ["add"] = new JsonObject { ["area"] = Areas[Math.Max(0, _area.SelectedIndex)], ["text"] = text },
            });
            // On failure the box is not cleared, so the words stay for another try. The finally
            // block still re-enables the button.
            if (st != 200) { _snack(st == 0 ? "No connection. Your words are still here." : ServerError.Read(body, st), null); return; }
            _add.Box.Clear();
            var done = JsonNode.Parse(body);
            var fact = done?["fact"];
            // Something it already knew comes back marked as the same.
            var same = false; try { same = done?["same"]?.GetValue<bool>() ?? false; } catch { }
            var id = Read.Str(fact, "id");
            // The undo puts back what was there before; a duplicate has
            // nothing to undo.
            var was = done?["was"]?.ToJsonString();
            _snack(same ? "That is there already" : "Added to your profile: " + Read.Str(fact, "area"),
                same ? null : () => Back("/api/profile",
                    new JsonObject { ["put"] = new JsonObject { ["id"] = id, ["was"] = was is null ? null : JsonNode.Parse(was) } }));
            await Reload(true);
            _state.Changed();
        }
        catch (System.Exception ex)
        {
            Crash.Note(ex);
            _snack("That could not be added.", null);
        }
        finally { _go.Enabled = true; }
    }

    // The menu of places a fact can be moved to, shown at the pointer.
    public static void MoveMenu(AppState state, string id, string now, System.Action<string> done)
    {
        var menu = new ContextMenuStrip();
        // The current area is left out and Notes is always offered last.
        foreach (var to in Areas.Where(a => a != now).Append("Notes"))
            menu.Items.Add(to).Click += async (_, _) =>
            {
                using var s = new Server(state, 20);
                var (st, body) = await s.TryPost("/api/profile",
                    to == "Notes"
                        ? new JsonObject { ["toNote"] = id }
                        : new JsonObject { ["update"] = new JsonObject { ["id"] = id, ["area"] = to } });
                // Success passes the destination name; failure passes "!" plus the reason. The
                // caller tells the two apart by that first character.
                done(st == 200 ? to : "!" + (st == 0 ? "No connection, so it was not moved." : ServerError.Read(body, st)));
            };
        menu.Closed += (_, _) =>
        {
            // Disposal is posted to the message loop rather than done inside the menu's own Closed
            // event, so the menu is not torn down while it is still raising events.
            try { menu.BeginInvoke(menu.Dispose); } catch { }
        };
        menu.Show(Cursor.Position);
    }
}
