using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// The left column — a new chat, the search, and the chats from the machine.
/// </summary>
sealed class ChatList : Panel {
    readonly AppState _state;
    readonly Action<string, Func<Task>?> _snack;
    readonly Stack _list = new(1) { BackColor = Theme.Card };
    readonly FlatBtn _new = new("+  New chat", BtnKind.Ghost, 10f);
    readonly InputBox _find = new(false, 10f);
    readonly System.Windows.Forms.Timer _wait = new() { Interval = 260 };
    /// <summary>The chats as the machine gave them for the current search.</summary>
    List<JsonNode> _chats = new();
    bool _more;                   // "Show more" / "Show less" on the chats in day order
    bool _archived;               // the archived chats are shown at all
    int _seq;                     // a slower search can land after a quicker one
    public Action<string>? Opened;
    public Action? Fresh;
    public Action? Put;            // leave whatever chat is on screen
    public string Current = "";    // the chat on screen
    string _drawn = "";

    public ChatList(AppState state, Action<string, Func<Task>?> snack) {
        _state = state;
        _snack = snack;
        BackColor = Theme.Card;
        _find.BackColor = Theme.Card;
        _find.Box.PlaceholderText = "Search chats";
        _find.Box.AccessibleName = "Search chats";
        _new.BackColor = Theme.Card;
        Controls.AddRange(new Control[] { _new, _find, _list });
        _new.Click += (_, _) => Fresh?.Invoke();
        // Each keystroke restarts the timer, so the search runs 260 ms after the last key.
        _find.Box.TextChanged += (_, _) => { _wait.Stop(); _wait.Start(); };   // wait for a pause
        _find.Box.KeyDown += (_, e) => {                                        // Escape clears
            if (e.KeyCode != Keys.Escape) return;
            e.SuppressKeyPress = true;
            _find.Box.Clear();
        };
        _wait.Tick += async (_, _) => { _wait.Stop(); await Reload(); };
        // _list spans past the right edge so its vertical scrollbar sits off-screen
        // rather than being overlaid on the chat rows.
        Resize += (_, _) => {
            _new.SetBounds(0, 0, Width, 36);
            _find.SetBounds(0, 44, Width, 38);
            _list.SetBounds(0, 88, Width + 6, Math.Max(40, Height - 88));
        };
    }

    /// <summary>The chats from the machine, honouring the search box.</summary>
    public async Task Reload() {
        // Each reload takes a fresh number, and only the newest may replace _chats. An older
        // answer that arrives late is dropped.
        int my = ++_seq;
        string q = _find.Box.Text.Trim();
        using var server = new Server(_state, 20);
        var (code, body) = await server.TryGet("/api/chats" + (q.Length > 0 ? "?q=" + Uri.EscapeDataString(q) : ""));
        if (my != _seq || IsDisposed || code != 200) return;   // someone typed again, or this list is gone
        // Null entries are skipped. A body that fails to parse keeps the previous list, and
        // nothing is redrawn.
        try { _chats = JsonNode.Parse(body)?["chats"] is JsonArray ja ? ja.Where(x => x != null).Select(x => x!).ToList() : new(); }
        catch { return; }
        Draw();
    }
    public void Draw() {
        string find = _find.Box.Text.Trim();
        // The key covers everything a row shows, plus the open chat, the search and both toggles.
        // If it matches the last drawing, the rebuild is skipped.
        string key = Current + "|" + find + _more + _archived + string.Join(";", _chats.Select(x => Read.Str(x, "id") + Read.Str(x, "title") + Is(x, "archived") + Read.Str(x, "found")));
        if (key == _drawn) return;
        _drawn = key;
        var here = _chats.Where(x => !Is(x, "archived")).ToList();
        var done = _chats.Where(x => Is(x, "archived")).ToList();
        var rows = new List<Control>();
        // With no search and "Show more" off, only the first 12 unarchived chats appear. For
        // example, 30 chats give 12 rows and a "Show more" link.
        foreach (var x in (find.Length > 0 || _more ? here : here.Take(12)))
            rows.Add(Row(x, false));
        if (find.Length == 0 && here.Count > 12)
            rows.Add(new ChatLink(_more ? "Show less" : "Show more", () => { _more = !_more; Draw(); }));
        if (done.Count > 0 && find.Length == 0)
            rows.Add(new ChatLink((_archived ? "Hide archived" : "Archived") + $" ({done.Count})", () => { _archived = !_archived; Draw(); }));
        // A search lists archived matches too, whether or not the Archived toggle is on.
        if (find.Length > 0 || _archived)
            foreach (var x in done) rows.Add(Row(x, true));
        if (rows.Count == 0)
            rows.Add(new ChatLink(find.Length > 0 ? "No chat speaks of that" : "Your chats will be here", () => { }));
        _list.Reset(rows, true);
    }

    static bool Is(JsonNode x, string key) { try { return x[key]?.GetValue<bool>() == true; } catch { return false; } }

    ChatRow Row(JsonNode x, bool dim) {
        string id = Read.Str(x, "id"), title = Read.Str(x, "title");
        return new ChatRow(id, title, Read.Str(x, "found"), id == Current, dim, () => Opened?.Invoke(id), () => {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Rename…").Click += (_, _) => Rename(id, title);
            menu.Items.Add(dim ? "Unarchive" : "Archive").Click += async (_, _) => await Do(dim ? "unarchive" : "archive", id, dim ? "Back in the list" : "Archived", dim ? "archive" : "unarchive");
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Delete").Click += async (_, _) => await Do("remove", id, "Chat deleted", "restore");
            // A popup doesn't dispose what it showed.
            menu.Closed += (_, _) => { try { menu.BeginInvoke(menu.Dispose); } catch { } };
            return menu;
        });
    }

    void Rename(string id, string title) {
        using var ask = new AskForm("Rename this chat", new[] { ("Name", title) }, null, "Save",
            async (v, _) => await Tell(new JsonObject { ["rename"] = new JsonObject { ["id"] = id, ["title"] = v[0] } }));
        // The list is reloaded only when the dialog closed with Save.
        if (ask.ShowDialog(FindForm()) == DialogResult.OK) _ = Reload();
    }

    /// <summary>One request to the machine: null when it succeeded, else why it failed.</summary>
    async Task<string?> Tell(JsonObject body) {
        using var server = new Server(_state, 20);
        var (code, text) = await server.TryPost("/api/chats", body);
        // Code 0 means no answer came back. Any other failing code is turned into a message from
        // the body.
        return code == 200 ? null : code == 0 ? "no connection" : ServerError.Read(text, code);
    }

    /// <summary>One change to a chat — archive, unarchive, delete — and the
    /// list redrawn, with a way to undo it.</summary>
    async Task Do(string what, string id, string said, string back) {
        string? why = await Tell(new JsonObject { [what] = id });
        // The reason is capitalised and ends with a full stop, so it must have at least one
        // character.
        void Failed(string reason) => _snack(char.ToUpperInvariant(reason[0]) + reason[1..] + ".", null);
        if (why != null) { Failed(why); return; }
        // Unarchiving leaves the open chat on screen. Archiving or deleting it leaves it.
        if (id == Current && what != "unarchive") Put?.Invoke();           // a chat can't be open once gone or shelved
        await Reload();
        // The undo sends the opposite action: archive and unarchive swap, and remove is undone by
        // restore.
        _snack(said, async () => {
            // An undo that did not go through says why, as the change itself does.
            if (await Tell(new JsonObject { [back] = id }) is { } undoWhy) { Failed(undoWhy); return; }
            await Reload();
        });
    }

    protected override void Dispose(bool disposing) { if (disposing) _wait.Dispose(); base.Dispose(disposing); }
}
