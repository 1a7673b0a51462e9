/*
 * Shows the home list of open reminders, grouped by when they fall due, above an add box that
 * previews the server's reading of the typed text. Reload asks the server for open reminders and
 * the profile's accounts at the same time, falls back to Mirror's local copy when the reminder
 * request fails, sorts items into groups and rebuilds the Stack. Adding, finishing, snoozing,
 * deleting and moving to tomorrow each post to the server, show a snack that may carry an undo
 * action, then force a Reload and call _state.Changed(). The counters _seq and _askSeq let late
 * replies be dropped when a newer request has started.
 */
using System.Text.Json.Nodes;
namespace Zalveno;

/// "Today" is the home screen. The list is the truth, so this is a plain
/// lookup that needs no AI, only the /api endpoints the site uses.
internal sealed class TodayPanel : UserControl
{
    private readonly AppState _state;
    /// <summary>
    /// Takes the snack message and an optional undo action; null is passed where nothing can be
    /// undone.
    /// </summary>
    private readonly Action<string, Func<Task>?> _snack;
    private readonly Label _date = new() { Dock = DockStyle.Top, Height = 36, Font = Theme.Font(15, true), ForeColor = Theme.Ink, BackColor = Theme.Bg };
    private readonly Label _line = new() { Dock = DockStyle.Top, Height = 30, Font = Theme.Font(10), ForeColor = Theme.Dim, BackColor = Theme.Bg, AutoEllipsis = true };
    private readonly Stack _list = new(8) { Dock = DockStyle.Fill };
    private readonly InputBox _add = new(false, 11f) { Dock = DockStyle.Top, Height = 42 };
    private readonly Label _said = new() { Dock = DockStyle.Top, Height = 26, Font = Theme.Font(9), ForeColor = Theme.Dim, BackColor = Theme.Bg, AutoEllipsis = true, UseMnemonic = false, Padding = new Padding(4, 3, 0, 0) };
    private readonly System.Windows.Forms.Timer _ask = new() { Interval = 260 };
    /// <summary>
    /// Bumped by every Reload; a reply is drawn only if no later Reload has started meanwhile.
    /// </summary>
    private int _seq;
    /// <summary>
    /// Signature of the last drawn data; resetting it to empty makes the next successful load
    /// redraw.
    /// </summary>
    private string _drawn = "";
    /// <summary>
    /// Bumped by each preview request and whenever the box is emptied, so an earlier preview that
    /// arrives late is ignored.
    /// </summary>
    private int _askSeq;
    /// <summary>
    /// Blocks a second Enter from posting the same text while an add is still in flight.
    /// </summary>
    private bool _adding;
    public readonly Dictionary<string, bool> Opened = new();

    public TodayPanel(AppState state, Action<string, Func<Task>?> snack)
    {
        _state = state; _snack = snack; BackColor = Theme.Bg;
        _add.Box.PlaceholderText = "Add: call the bank tomorrow 10am";
        _add.Box.AccessibleName = "Add a reminder or to-do";
        _said.UseMnemonic = false;
        // 260 ms after the last key, once, so typing stays light. An older
        // answer that comes back late is dropped.
        _add.Box.TextChanged += (_, _) => { _ask.Stop(); if (_add.Box.TextLength == 0) { _askSeq++; _said.Text = ""; } else _ask.Start(); };
        // Stopping first makes the timer fire once per pause rather than repeating.
        _ask.Tick += async (_, _) => { _ask.Stop(); await ReadAlong(); };
        _add.Box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await AddNow(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _add.Box.Clear(); }
        };
        // Docked controls added later are laid out first, so top to bottom this gives date,
        // summary line, add box, preview, with the list filling what is left.
        Controls.Add(_list);
        Controls.Add(_said);
        Controls.Add(_add);
        Controls.Add(_line);
        Controls.Add(_date);
    }

    // What Zalveno thinks as you type, in the site's own words. Only what the
    // parse reports as known, and a phrase with no date is a to-do.
    private static string Said(JsonNode j)
    {
        // A due of zero or less means the parse found no date.
        if (Read.Long(j, "due") <= 0) return "a to-do with no date";
        string r = Read.Str(j, "repeats");
        // For example local "Tue 10:00" with repeats "weekly" gives "Tue 10:00, weekly"; with no
        // repeats the comma part is left off.
        return Read.Str(j, "local") + (r.Length > 0 ? ", " + r : "");
    }

    private async Task ReadAlong()
    {
        string text = _add.Box.Text.Trim();
        // Taken before the empty check, so clearing the box still invalidates any older reply.
        int my = ++_askSeq;
        if (text.Length == 0) return;
        using var server = new Server(_state, timeoutSeconds: 20);
        // Text is cut to 200 characters before escaping, the same cap AddNow uses.
        var (status, body) = await server.TryGet("/api/parse?text=" + Uri.EscapeDataString(text.Length > 200 ? text[..200] : text));
        if (my != _askSeq || IsDisposed || status != 200) return;
        // If the reply cannot be read, the previous preview stays as it was.
        try { _said.Text = Said(JsonNode.Parse(body)!); _said.ForeColor = Theme.Dim; } catch { }
    }

    private async Task AddNow()
    {
        string text = _add.Box.Text.Trim();
        if (text.Length == 0 || _adding) return;
        _adding = true;
        try
        {
            using var server = new Server(_state, timeoutSeconds: 20);
            // The text is parsed again here rather than reusing the preview, which may not have
            // arrived or may be for older text.
            var (pStatus, pBody) = await server.TryGet("/api/parse?text=" + Uri.EscapeDataString(text.Length > 200 ? text[..200] : text));
            // Status 0 is treated as no connection; the box is not cleared, so the user can retry.
            if (pStatus != 200) { _said.Text = pStatus == 0 ? "No connection. Your words are still here." : ServerError.Read(pBody, pStatus); _said.ForeColor = Theme.Warn; return; }
            JsonNode? parsed = JsonNode.Parse(pBody);
            long due = Read.Long(parsed, "due");
            // Falls back to the raw text when the parse gives no name.
            string name = Read.Str(parsed, "name") is { Length: > 0 } n ? n : text;
            var body = new JsonObject { ["text"] = name };
            // Only dated items get due and recurs, with recurs defaulting to "none"; an undated
            // phrase becomes a to-do.
            if (due > 0) { body["due"] = due; body["recurs"] = Read.Str(parsed, "recurs") is { Length: > 0 } r ? r : "none"; }
            var (status, resp) = await server.TryPost("/api/reminders", body);
            if (status != 201 && status != 200)
            { _said.Text = status == 0 ? "No connection. Your words are still here." : ServerError.Read(resp, status); _said.ForeColor = Theme.Warn; return; }
            // The first entry of "created" supplies the id that the undo action deletes.
            string id = Read.Str(JsonNode.Parse(resp)?["created"]?[0], "id");
            _add.Box.Clear();
            _snack($"Added: {name}" + (due > 0 ? $", {When.Due(due)}" : ""), () => Tell("/api/reminders/delete",
                new JsonObject { ["ids"] = new JsonArray(id) }, "Taken back"));
            await Reload(force: true);
            _state.Changed();
        }
        catch (Exception ex) { Crash.Note(ex); _said.Text = "That could not be added."; _said.ForeColor = Theme.Warn; }
        finally { _adding = false; }
    }

    private async Task AllToTomorrow(List<JsonNode> rows)
    {
        // Only rows the server accepted are recorded, with their old due, so undo restores exactly
        // those.
        var was = new List<(string, long)>();
        using (var server = new Server(_state, timeoutSeconds: 20))
        {
            foreach (var n in rows)
            {
                long due = Read.Long(n, "due");
                var (status, _) = await server.TryPost("/api/reminders/update", new JsonObject { ["id"] = Read.Str(n, "id"),
                    ["due"] = When.Ms(When.Today.AddDays(1) + When.Local(due).TimeOfDay) });
                if (status == 200) was.Add((Read.Str(n, "id"), due));
            }
            // When nothing moved, the snack offers no undo.
            _snack(was.Count == 0 ? "No connection, so nothing was moved." : $"{was.Count} moved to tomorrow",
                was.Count == 0 ? null : async () =>
                {
                    using var s2 = new Server(_state, timeoutSeconds: 20);
                    foreach (var (id, due) in was)
                        await s2.TryPost("/api/reminders/update", new JsonObject { ["id"] = id, ["due"] = due });
                    await Reload(force: true);
                    _state.Changed();
                });
            await Reload(force: true);
            _state.Changed();
        }
    }


    public async Task Reload(bool force = false)
    {
        int my = ++_seq;
        _date.Text = When.Now.ToString("dddd, d MMMM");
        using var server = new Server(_state, timeoutSeconds: 20);
        // The profile request is started before the reminders are awaited, so both run at once.
        var accountsAsk = server.TryGet("/api/profile?device=" + Where.Device);
        var (status, body) = await server.TryGet("/api/reminders?scope=open&limit=500");
        var (accountsStatus, accountsBody) = await accountsAsk;
        // A newer Reload or a closed panel makes this result stale.
        if (my != _seq || IsDisposed) return;
        string money = "";
        try
        {
            // Only accounts marked known are shown; one named "Balance" is written as lowercase
            // "balance" after the amount.
            if (accountsStatus == 200)
                money = string.Join("   ·   ", (JsonNode.Parse(accountsBody)?["accounts"] as JsonArray ?? new JsonArray())
                    .Where(a => a != null && Read.Bool(a, "known"))
                    .Select(a => Cash.Show(Read.Long(a, "balance"), Read.Str(a, "cur")) + " " + (Read.Str(a, "name") == "Balance" ? "balance" : Read.Str(a, "name"))));
        }
        catch { }
        string? gone = null;
        List<JsonNode> items;
        if (status == 200)
        {
            // The minute is part of the signature, so unchanged data still redraws each new minute
            // and items move between groups as time passes; force skips the comparison.
            string sig = body + money + When.Now.ToString("HHmm");
            if (!force && sig == _drawn) return;
            _drawn = sig;
            items = new List<JsonNode>();
            // Each item is re-parsed from its own JSON so the list holds standalone nodes with no
            // parent array.
            try { foreach (var n in JsonNode.Parse(body)?["items"]?.AsArray() ?? new JsonArray()) if (n != null) items.Add(JsonNode.Parse(n.ToJsonString())!); }
            catch { }
        }
        else
        {
            // Cleared so the first good reply after an outage is always drawn.
            _drawn = "";
            // Offline view uses the local copy, leaving out finished items.
            items = Mirror.Reminders().Where(n => !Mirror.Done(n)).ToList();
            gone = (status == 0 ? "No connection" : ServerError.Read(body, status)) + ". This is this PC's own copy.";
        }

        // Everything open with a date, soonest first. The clock decides what
        // is due, so a reminder that has just come due moves up on reload.
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var open = items.Where(n => Read.Long(n, "due") > 0).OrderBy(n => Read.Long(n, "due")).ToList();
        bool past(JsonNode n) => Read.Long(n, "due") <= now;
        // Dated today but not yet reached, so it belongs in "Today" rather than "Due".
        bool late(JsonNode n) => !past(n) && DaysFromToday(n) == 0;
        // The flag marks the overdue group. At 14:00, a reminder due 09:00 today goes to Due,
        // 18:00 today to Today, a day offset of 1 to Tomorrow, 2 to 6 to This week, 7 or more to
        // Later; past items never reach the later groups because their offset is zero or less.
        var groups = new[]
        {
            ("Due", open.Where(past).ToList(), true),
            ("Today", open.Where(late).ToList(), false),
            ("Tomorrow", open.Where(n => DaysFromToday(n) == 1).ToList(), false),
            ("This week", open.Where(n => { int d = DaysFromToday(n); return d > 1 && d < 7; }).ToList(), false),
            ("Later", open.Where(n => DaysFromToday(n) >= 7).ToList(), false),
            ("To do, no date", items.Where(n => Read.Long(n, "due") <= 0).OrderByDescending(n => Read.Str(n, "priority") == "high").ToList(), false),
        };

        var lineBits = new List<string>();
        if (groups[0].Item2.Count > 0) lineBits.Add($"{groups[0].Item2.Count} due");
        // With 2 due, none later today and 1 tomorrow, the line reads "2 due · nothing else today
        // · 1 tomorrow".
        lineBits.Add(groups[1].Item2.Count > 0 ? $"{groups[1].Item2.Count} later today"
                   : groups[0].Item2.Count > 0 ? "nothing else today" : "nothing due today");
        if (groups[2].Item2.Count > 0) lineBits.Add($"{groups[2].Item2.Count} tomorrow");
        if (groups[5].Item2.Count > 0) lineBits.Add($"{groups[5].Item2.Count} to-do{(groups[5].Item2.Count == 1 ? "" : "s")}");
        if (money.Length > 0) lineBits.Add(money);
        // When offline, the warning replaces the whole summary, money included.
        _line.Text = gone ?? string.Join("   ·   ", lineBits);
        _line.ForeColor = gone == null ? Theme.Dim : Theme.Warn;

        var rows = new List<Control>();
        foreach (var (name, rows1, lateGroup) in groups)
        {
            if (rows1.Count == 0) continue;
            // The bulk "All to tomorrow" action appears only on the overdue group and only when it
            // has more than one row.
            rows.Add(lateGroup && rows1.Count > 1
                ? new GroupHead(name, rows1.Count, Theme.Warn, "All to tomorrow", () => AllToTomorrow(rows1))
                : new GroupHead(name, rows1.Count, lateGroup ? Theme.Warn : Theme.Dim));
            rows.AddRange(rows1.Select(n => new RemRow(n, lateGroup, this, _list.Relayout)));
        }
        if (rows.Count == 0) rows.Add(new Say("Nothing waiting. Tell the chat something like “call mum tomorrow 6pm” and it lands here."));
        _list.Reset(rows, true);
    }

    /// Sends one change to the server. A change the server will not take
    /// is reported, not pretended at.
    private async Task<bool> Tell(string path, JsonObject body, string said, Func<Task>? undo = null)
    {
        // On failure the snack gets no undo and the list reloads to show the server's real state,
        // but _state.Changed() is not called; it returns whether the change was saved.
        using var server = new Server(_state, timeoutSeconds: 20);
        var (status, resp) = await server.TryPost(path, body);
        if (status != 200)
        {
            _snack(status == 0 ? "No connection, so that was not saved." : ServerError.Read(resp, status), null);
            await Reload(force: true);
            return false;
        }
        _snack(said, undo);
        await Reload(force: true);
        _state.Changed();
        return true;
    }

    public async Task Finish(JsonNode n)
    {
        string id = Read.Str(n, "id");
        using var server = new Server(_state, timeoutSeconds: 20);
        var (status, body) = await server.TryPost("/api/reminders/done", new JsonObject { ["id"] = id });
        if (status != 200) { _snack(status == 0 ? "No connection, so that was not saved." : ServerError.Read(body, status), null); await Reload(force: true); return; }
        JsonNode? j = null;
        try { j = JsonNode.Parse(body); } catch { }
        // A missing or non-boolean "rolled" counts as false.
        bool rolled = false; try { rolled = j?["rolled"]?.GetValue<bool>() ?? false; } catch { }
        long was = Read.Long(j, "was");
        long next = Read.Long(j?["reminder"], "due");
        _snack(rolled && next > 0 ? "Done. Next: " + When.Due(next) : "Done", async () =>
        {
            using var s2 = new Server(_state, timeoutSeconds: 20);
            // A repeating reminder that rolled forward is undone by restoring its previous due;
            // otherwise it is simply marked not done.
            await s2.TryPost("/api/reminders/update", !rolled ? new JsonObject { ["id"] = id, ["done"] = false }
                                                              : new JsonObject { ["id"] = id, ["due"] = was });
            await Reload(force: true);
            _state.Changed();
        });
        await Reload(force: true);
        _state.Changed();
    }

    public async Task Snooze(JsonNode n, JsonObject how, string said)
    {
        string id = Read.Str(n, "id");
        // Captured before the update so undo can restore it; a reminder with no date gets null
        // back.
        long was = Read.Long(n, "due");
        how["id"] = id;
        await Tell("/api/reminders/update", how, said,
            () => Tell("/api/reminders/update", new JsonObject { ["id"] = id, ["due"] = was > 0 ? was : null }, "Put back"));
    }

    public async Task Delete(JsonNode n)
    {
        string id = Read.Str(n, "id");
        // Undo restores the item from the trash rather than recreating it.
        await Tell("/api/reminders/delete", new JsonObject { ["ids"] = new JsonArray(id) }, "Reminder deleted",
            () => Tell("/api/trash/restore", new JsonObject { ["id"] = id }, "Put back"));
    }

    public void Change(JsonNode n)
    {
        // Modal; the save callback starts a Reload without awaiting it.
        using var f = new EditReminderForm(_state, n, () => { _ = Reload(force: true); _state.Changed(); });
        f.ShowDialog(FindForm());
    }

    /// <summary>
    /// Counts calendar days, not hours: a reminder due at 00:30 tomorrow gives 1 even if it is less
    /// than an hour away, and past dates give negative numbers.
    /// </summary>
    internal static int DaysFromToday(JsonNode n) => (When.Local(Read.Long(n, "due")).Date - When.Today).Days;
}
