using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Your notes, with a search box: type any words and the notes that
/// match come back. The search is the server's; when it cannot be
/// reached, the copy kept on this PC is searched instead.
/// </summary>
/// <remarks>
/// The composer is one tall box and a few buttons, nothing else competing
/// with it, because writing is what people came here to do.
/// </remarks>
internal sealed class NotesPanel : UserControl
{
    private readonly AppState _state;
    private readonly Action<string> _ask;
    private readonly Action<string, Func<Task>?> _snack;
    private readonly InputBox _q = new(false, 11);
    private readonly FlatBtn _new = new("New note", BtnKind.Primary, 10.5f);
    private readonly Label _tally = new();
    private readonly ComboBox _show = new();

    private readonly Panel _composer = new()
    {
        Dock = DockStyle.Top, Height = 0, BackColor = Theme.Bg, Visible = false,
    };

    private readonly InputBox _draft = new(true, 11);
    private readonly Stack _list = new(10) { Dock = DockStyle.Fill };
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 260 };
    private List<NoteRow> _rows = new();
    private string _drawn = "";
    private bool _force;
    private int _seq;

    /// <summary>Notes whose full kept wording the user has chosen to read. Held open, so a refresh does not fold one away.</summary>
    public readonly HashSet<string> Opened = new();

    public NotesPanel(AppState state, Action<string> ask, Action<string, Func<Task>?> snack)
    {
        _state = state;
        _ask = ask;
        _snack = snack;
        BackColor = Theme.Bg;

        var bar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Bg };
        _q.Box.PlaceholderText = "Search or add a note…";
        bar.Controls.Add(_q);
        bar.Controls.Add(_new);
        bar.Resize += (_, _) =>
        {
            _q.SetBounds(0, 2, bar.ClientSize.Width - 122, 42);
            _new.SetBounds(bar.ClientSize.Width - 112, 2, 112, 42);
        };

        var sub = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Theme.Bg };
        _show.DropDownStyle = ComboBoxStyle.DropDownList;
        DarkCombo.Dark(_show);
        _show.FlatStyle = FlatStyle.Flat; _show.BackColor = Theme.Card;
        _show.ForeColor = Theme.Ink; _show.Font = Theme.Font(9.5f);
        _show.Items.AddRange(new object[] { "Newest first", "Oldest first", "Pinned only", "Later only" });
        _show.SelectedIndex = 0;
        _show.SetBounds(0, 2, 130, 26);
        _show.SelectedIndexChanged += (_, _) => Redraw();
        sub.Controls.Add(_show);
        _tally.ForeColor = Theme.Dim; _tally.BackColor = Theme.Bg;
        _tally.Font = Theme.Font(9);
        _tally.TextAlign = ContentAlignment.MiddleLeft;
        _tally.AutoEllipsis = true;
        sub.Controls.Add(_tally);
        sub.Resize += (_, _) => _tally.SetBounds(140, 2, Math.Max(20, sub.ClientSize.Width - 148), 26);

        var save = new FlatBtn("Save", BtnKind.Primary, 10);
        var later = new FlatBtn("Save for later", BtnKind.Ghost, 10);
        var cancel = new FlatBtn("Cancel", BtnKind.Ghost, 10);
        _composer.Controls.AddRange(new Control[] { _draft, save, later, cancel });
        _composer.Resize += (_, _) =>
        {
            _draft.SetBounds(0, 2, _composer.ClientSize.Width, 96);
            save.SetBounds(0, 106, 84, 34);
            later.SetBounds(92, 106, 128, 34);
            cancel.SetBounds(228, 106, 88, 34);
        };
        save.Click += async (_, _) => await SaveNew("");
        later.Click += async (_, _) => await SaveNew("later: ");
        cancel.Click += (_, _) => Composer(false);
        _draft.Box.KeyDown += async (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await SaveNew("");
            }
            if (e.KeyCode == Keys.Escape) Composer(false);
        };
        _new.Click += (_, _) => Composer(!_composer.Visible);

        // Restarting the timer on every keystroke means a lookup runs only once typing pauses for
        // 260 ms.
        _q.Box.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
        _q.Box.KeyDown += (_, e) =>
        {
            // Enter searches at once and stops the timer so the same lookup does not run twice.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _debounce.Stop(); _ = Reload(); }
            if (e.KeyCode == Keys.Escape) _q.Box.Clear();
        };
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = Reload(); };

        // Docked controls are laid out in reverse of the order added, so the list is added first
        // to fill whatever the top bars leave.
        Controls.Add(_list);
        Controls.Add(_composer);
        Controls.Add(sub);
        Controls.Add(bar);
    }

    /// <summary>Put the cursor in the search box, ready to look for something.</summary>
    public void FocusSearch()
    {
        _q.Box.Focus();
        _q.Box.SelectAll();
    }

    /// <summary>Open or close the writing box under the buttons.</summary>
    public void Composer(bool open)
    {
        _composer.Visible = open;
        // The composer is hidden by zero height as well as by Visible, so the docked list below
        // takes back the room.
        _composer.Height = open ? 152 : 0;
        if (open)
        {
            // Whatever was being looked for is very likely what the note is about.
            if (_draft.Box.TextLength == 0) _draft.Box.Text = _q.Box.Text.Trim();
            _draft.Box.Focus();
            _draft.Box.SelectionStart = _draft.Box.TextLength;
        }
        else _draft.Box.Clear();
    }

    private async Task SaveNew(string prefix)
    {
        // Line endings are stored as plain newlines, the same as edits.
        var text = _draft.Box.Text.Trim().Replace("\r\n", "\n");
        if (text.Length == 0) return;
        using var link = new Server(_state);
        var (code, body) = await link.TryPost("/api/notes",
            new JsonObject { ["text"] = prefix + text, ["source"] = "pc" });
        // Both 200 and 201 count as created.
        if (code is not (200 or 201))
        {
            _snack("Not saved: " + ServerError.Read(body, code), null);
            return;
        }
        // The search box is cleared after closing the composer, since Composer copies the search
        // text into an empty draft.
        Composer(false);
        _q.Box.Clear();
        await Reload();
        _snack("Saved", null);
        _state.Changed();
    }

    /// <summary>
    /// Look up the box and show it. Out of date answers are dropped,
    /// and if the server is unreachable the saved copy is shown clearly
    /// labelled as one.
    /// </summary>
    public async Task Reload()
    {
        // Each lookup takes a ticket; a reply that arrives after a newer lookup started is thrown
        // away, so fast typing never shows an older search over a newer one.
        var my = ++_seq;
        var q = _q.Box.Text.Trim();
        using var link = new Server(_state);
        var (code, body) = await link.TryGet("/api/search?q=" + Uri.EscapeDataString(q) + "&limit=300");
        // The panel may have been closed while the request was out, so nothing is touched once it
        // is disposed.
        if (my != _seq || IsDisposed) return;

        // While a card is being edited a refresh would rebuild the list and lose the unsaved text,
        // so it is skipped unless an update asked for it through _force.
        if (_list.Controls.OfType<NoteCard>().Any(c => c.Editing) && !_force) return;
        // _force covers one refresh only.
        _force = false;

        if (code == 200)
        {
            // An identical reply leaves the list as it is, which keeps scroll position and open
            // cards steady while typing.
            if (body == _drawn) return;
            var rows = new List<NoteRow>();
            // A reply that cannot be read leaves whatever rows were read before the failure, and
            // an empty list if none were, rather than breaking the panel.
            try
            {
                var list = JsonNode.Parse(body)?["results"]?.AsArray() ?? new JsonArray();
                foreach (var n in list) if (n is not null) rows.Add(NoteRow.From(n));
            }
            catch { }
            // _drawn is the last reply shown; clearing it elsewhere forces the next good reply to
            // be drawn even if unchanged.
            _drawn = body;
            _rows = rows;
            _tally.Text = q.Length > 0 ? $"{rows.Count} result{(rows.Count == 1 ? "" : "s")}" : $"{rows.Count} note{(rows.Count == 1 ? "" : "s")}";
            _tally.ForeColor = Theme.Dim;
        }
        else
        {
            // No server: show what this PC has already copied, and say so.
            _drawn = "";
            _rows = FromMirror(q);
            // Code 0 means no answer at all; any other code is the server refusing, and its own
            // message is shown.
            _tally.Text = $"{(code == 0 ? "offline" : ServerError.Read(body, code))}: {_rows.Count} from this PC's copy" + Age();
            _tally.ForeColor = Theme.Warn;
        }
        Redraw();
    }

    /// <summary>Apply the chosen order or filter and fill the list.</summary>
    public void Redraw()
    {
        // The server's order is kept for "Newest first"; only the other choices reorder or filter.
        var rows = _rows.AsEnumerable();
        var q = _q.Box.Text.Trim();
        switch (_show.SelectedIndex)
        {
            case 1: rows = rows.OrderBy(x => x.Ts); break;
            case 2: rows = rows.Where(x => x.Pinned); break;
            // Later notes are only recognisable by the prefix written at save time, so this must
            // match the one SaveNew adds.
            case 3: rows = rows.Where(x => x.Text.StartsWith("later:", StringComparison.OrdinalIgnoreCase)); break;
        }
        // At most 120 cards are built, out of up to 300 fetched, to keep redraws quick.
        var shown = rows.Take(120).ToList();

        if (shown.Count == 0)
        {
            _list.Reset(new Control[]
            {
                new Say(q.Length > 0
                    ? $"Nothing found for “{q}”. Press New note to save it."
                    : _show.SelectedIndex > 1 ? "Nothing here yet." : "No notes yet. Press New note to write the first one.")
            });
            return;
        }
        _list.Reset(shown.Select(n => (Control)new NoteCard(n, this, _list.Relayout)), snap: true);
    }

    /// <summary>Hand a line on to be asked.</summary>
    public void Ask(string text) => _ask(text);

    /// <summary>Put some text on the clipboard.</summary>
    public void Copy(string text)
    {
        try { Clipboard.SetText(text); _snack("Copied", null); } catch { }
    }

    /// <summary>Open a saved reminder in its editor, and refresh the list once it has been changed.</summary>
    public void ChangeReminder(NoteRow n)
    {
        if (n.Raw is null) return;
        using var dlg = new EditReminderForm(_state, n.Raw, () =>
        {
            // Clearing _drawn makes the refresh redraw even if the server's reply text happens to
            // match.
            _drawn = "";
            _ = Reload();
            _state.Changed();
        });
        dlg.ShowDialog(FindForm());
    }

    /// <summary>Raise a note above the rest, or put it back.</summary>
    public async Task Pin(NoteRow n)
    {
        await Update(n, new JsonObject { ["pinned"] = !n.Pinned }, n.Pinned ? "Unpinned" : "Pinned to the top");
    }

    /// <summary>Replace a note's wording. Its earlier words are kept.</summary>
    public async Task SaveEdit(NoteRow n, string text)
    {
        await Update(n, new JsonObject { ["text"] = text.Replace("\r\n", "\n") },
            "Saved. The earlier wording is kept.");
    }

    private async Task Update(NoteRow n, JsonObject patch, string said)
    {
        // The time goes with the id on update and delete, so the server is given both.
        patch["id"] = n.Id;
        patch["at"] = n.Ts;
        using var link = new Server(_state);
        var (code, body) = await link.TryPost("/api/notes/update", patch);
        if (code != 200) { _snack(ServerError.Read(body, code), null); return; }
        _drawn = "";
        // The edit card that started this save may still be in editing state; _force lets this
        // refresh through anyway.
        _force = true;
        await Reload();
        _snack(said, null);
        _state.Changed();
    }

    /// <summary>Delete a note or reminder, with an Undo that restores it.</summary>
    public async Task Delete(NoteRow n)
    {
        using var link = new Server(_state);
        // Reminders and notes are deleted by different routes; reminders go as a list of ids.
        var (code, body) = n.Kind == "reminder"
            ? await link.TryPost("/api/reminders/delete", new JsonObject { ["ids"] = new JsonArray(n.Id) })
            : await link.TryPost("/api/notes/delete", new JsonObject { ["id"] = n.Id, ["at"] = n.Ts });
        if (code != 200) { _snack(ServerError.Read(body, code), null); return; }
        // The row is taken out locally at once, without waiting for another search.
        _rows.Remove(n);
        _drawn = "";
        Redraw();
        _state.Changed();

        var ofKind = n.Kind == "reminder" ? "Reminder deleted" : "Note deleted";
        // Undo restores by id alone, then refreshes from the server.
        _snack(ofKind, async () =>
        {
            using var undo = new Server(_state);
            await undo.TryPost("/api/trash/restore", new JsonObject { ["id"] = n.Id });
            await Reload();
            _state.Changed();
        });
    }

    /// <summary>Match words against the copy on disk when there is no server to ask.</summary>
    private static List<NoteRow> FromMirror(string phrase)
    {
        var all = new List<NoteRow>();
        foreach (var m in Mirror.Notes()) all.Add(NoteRow.From(m));
        if (phrase.Length > 0)
        {
            foreach (var r in Mirror.Reminders())
            {
                if (Mirror.Done(r)) continue;
                var row = NoteRow.From(r);
                row.Kind = "reminder";
                // A reminder is sorted by when it is due, not when it was written.
                row.Ts = row.Due;
                all.Add(row);
            }
            // Every word must appear somewhere in the text, in any order and case: "milk buy"
            // matches "Buy milk today".
            var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            all = all.Where(r => words.All(w => r.Text.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        }
        // Pinned notes come first, newest first within each group.
        return all.OrderByDescending(r => r.Pinned).ThenByDescending(r => r.Ts).ToList();
    }

    private static string Age()
    {
        try
        {
            // The age of the offline copy is taken from the reminders file's last write; any
            // failure just drops the age.
            return File.Exists(Paths.Reminders)
                ? ", from " + When.Ago(new DateTimeOffset(File.GetLastWriteTimeUtc(Paths.Reminders)).ToUnixTimeMilliseconds())
                : "";
        }
        catch { return ""; }
    }
}
