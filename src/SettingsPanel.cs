/*
 * Builds a scrolling settings page of six cards (persona, briefing hour and start-up, microphone,
 * location, backup, and this computer) and wires every button to a handler in the constructor.
 * ReloadNow is the refresh path: it refills the microphone list unless a test is running, repaints
 * the update and location lines, then RefreshFromServer queries the health and settings endpoints
 * and repaints the model, sync and backup lines. The chosen persona lives in _style and is shown
 * through PaintStyles. The hour list maps index 0 to 7 onto hours 5 to 12. Saves report on the
 * bottom _saved strip; backup and restore report on _backupLine.
 */
namespace Zalveno;

using System.Diagnostics;
using System.Text.Json.Nodes;

/// <summary>Settings page: the assistant's persona, the morning briefing,
/// the microphone, location, backups and this computer's status.</summary>
sealed class SettingsPanel : UserControl {
    readonly AppState _state;
    readonly Stack _scroll = new(14) { Dock = DockStyle.Fill };
    /// <summary>
    /// RefreshFromServer rewrites the first four labels on each refresh; _saved is the status strip
    /// at the bottom of the page, shared by the persona save, hour save, briefing test and Open the
    /// website.
    /// </summary>
    readonly Label _serverLine, _modelLine, _mirrorLine, _backupLine, _briefHint, _saved;
    readonly ComboBox _hour;
    readonly ComboBox _mic;
    readonly Label _micLine;
    readonly Label _whereLine;
    readonly FlatBtn _whereFix;
    readonly Label _verLine;
    readonly FlatBtn _update;
    /// <summary>
    /// Drives MicTick every 110 ms, and only while a microphone test is running, so the level meter
    /// redraws about nine times a second.
    /// </summary>
    readonly System.Windows.Forms.Timer _micTimer = new() { Interval = 110 };
    /// <summary>
    /// Device list from Recorder.Devices; combo index i maps to _mics[i - 1] because index 0 is the
    /// "Whatever Windows uses" entry.
    /// </summary>
    List<(string Name, string Nice)> _mics = [];
    /// <summary>
    /// Deadline set by HearMic five seconds after the test starts; MicTick ends the test once it
    /// passes.
    /// </summary>
    DateTime _micUntil;
    readonly InputBox _callMe = new(false, 11f);
    readonly List<ToggleRow> _styles = [];
    /// <summary>
    /// Starts as "jarvis" to match the row first shown as on; a row's Picked handler or the
    /// server's persona replaces it.
    /// </summary>
    string _style = "jarvis";

    public SettingsPanel(AppState state) {
        _state = state;
        BackColor = Theme.Bg;
        Controls.Add(_scroll);

        var card = new SettingCard("Assistant");
        var y = 18;
        foreach (var (word, key, why) in new[] {
            ("Plain", "plain",  "warm, short, ordinary"),
            ("JARVIS", "jarvis", "composed, dry, British"),
        }) {
            var row = new ToggleRow(word, key, why);
            // Picking a row only changes _style and the highlight; nothing is sent until Save is
            // pressed.
            row.Picked += () => {
                _style = key;
                PaintStyles();
            };
            // As with every Put call here, true is passed for the control that sits furthest right
            // in its group, so only the JARVIS row gets it.
            card.Put(row, y, 220, 46, key == "jarvis");
            _styles.Add(row);
            // 232 is the row width of 220 plus a gap of 12, which puts the second row at x 250,
            // the same x as the Save button below it.
            y += 232;
        }

        card.Words("What it calls you", 18);
        card.Y -= 6;
        _callMe.Box.PlaceholderText = "a name, or nothing";
        _callMe.Box.AccessibleName = "What it calls you";
        card.Put(_callMe, 18, 220, 40, false);
        var save = card.Put(new FlatBtn("Save", BtnKind.Primary), 250, 80, 40, true);
        card.Words("Saved on your account, so your phone and this PC agree.");

        var when = new SettingCard("Mornings and reminders");
        when.Put(new Label {
            Text = "Morning briefing at", ForeColor = Theme.Ink, Font = Theme.Font(),
            TextAlign = ContentAlignment.MiddleLeft,
        }, 18, 140, 32, false);
        _hour = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Card, ForeColor = Theme.Ink,
            FlatStyle = FlatStyle.Flat, Font = Theme.Font(), AccessibleName = "Morning briefing hour",
        };
        // Eight entries, hour 5 at index 0 up to noon at index 7; HourFromSelection and
        // ApplyHourFromSettings both rely on index = hour - 5.
        for (var h = 5; h <= 12; h++) {
            _hour.Items.Add(h == 12 ? "12 noon" : $"{h}:00 AM");
        }
        // Math.Clamp(8, 5, 12) - 5 = 3, so "8:00 AM" is shown until the server's saved hour
        // arrives.
        _hour.SelectedIndex = Math.Clamp(8, 5, 12) - 5;
        DarkCombo.Dark(_hour);
        when.Put(_hour, 164, 104, 30);
        var applyHour = when.Put(new FlatBtn("Save", BtnKind.Ghost), 278, 72, 32);
        var testhour = when.Put(new FlatBtn("Show me now", BtnKind.Ghost), 358, 122, 32, true);
        _briefHint = when.Words("One notice a morning, even with no connection.");

        var auto = new CheckBox {
            Text = "Start with Windows", ForeColor = Theme.Ink, Font = Theme.Font(),
            Checked = AutoStart.Enabled(), AutoCheck = false,
        };
        // With AutoCheck off, a click does not flip the box itself; the box shows whatever
        // AutoStart.Toggle returns.
        auto.Click += (_, _) => auto.Checked = AutoStart.Toggle();
        when.Put(auto, 18, 300, 26, true);
        when.Words($"Quick add from anywhere: {Pretty(_state.Config.Hotkey)}.   Search: Ctrl K.   New note: Ctrl N.");

        var mics = new SettingCard("Microphone");
        _mic = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Card, ForeColor = Theme.Ink,
            FlatStyle = FlatStyle.Flat, Font = Theme.Font(), AccessibleName = "Microphone",
        };
        DarkCombo.Dark(_mic);
        mics.Put(_mic, 18, 430, 30);
        var hear = mics.Put(new FlatBtn("Test", BtnKind.Ghost), 460, 80, 32, true);
        _micLine = mics.Words("Used by Talk in the chat.", 22);

        _mic.SelectionChangeCommitted += (_, _) => {
            // Index 0 stores an empty name; any other index is shifted down by one to find the
            // device in _mics.
            Recorder.Chosen = _mic.SelectedIndex <= 0 ? "" : _mics[_mic.SelectedIndex - 1].Name;
            VoiceConfig.Save(_state);
            _micLine.Text = "Saved for this PC.";
            _micLine.ForeColor = Theme.Accent;
        };
        hear.Click += (_, _) => HearMic();
        _micTimer.Tick += (_, _) => MicTick();

        var where = new SettingCard("Location");
        _whereLine = where.Words("", 40);
        var share = new CheckBox {
            Text = "Use this PC's location for the weather, the time zone and “near me”",
            ForeColor = Theme.Ink, Font = Theme.Font(),
            Checked = Where.Share, AutoCheck = false,
        };
        // The handler flips Checked itself because AutoCheck is off, and disables the box so a
        // second click cannot start another SetShare while one is awaited.
        share.Click += async (_, _) => {
            share.Enabled = false;
            share.Checked = !share.Checked;
            await Where.SetShare(_state, share.Checked);
            share.Enabled = true;
            PaintWhere();
            // Raised after repainting, both here and after Look again, so anything listening on
            // _state learns the location setting or reading changed.
            _state.RaiseMoved();
        };
        where.Put(share, 18, 520, 26, true);
        _whereFix = where.Put(new FlatBtn("Open Windows settings", BtnKind.Ghost), 18, 190, 36);
        _whereFix.Click += (_, _) => Where.OpenWindowsSettings();
        var relook = where.Put(new FlatBtn("Look again", BtnKind.Ghost), 218, 110, 36, true);
        relook.Click += async (_, _) => {
            relook.Enabled = false;
            _whereLine.Text = "Looking…";
            await Where.Check(_state);
            relook.Enabled = true;
            PaintWhere();
            _state.RaiseMoved();
        };
        where.Words("Only the newest place is kept, never a history. The town's name and the weather come from OpenStreetMap and Open-Meteo, which this PC asks with the position rounded to about a kilometre.", 38);

        var back = new SettingCard("Backup");
        var now = back.Put(new FlatBtn("Back up now", BtnKind.Primary), 18, 130, 36);
        var pick = back.Put(new FlatBtn("Restore from a file", BtnKind.Ghost), 158, 164, 36, true);
        _backupLine = back.Words("", 56);

        var this_ = new SettingCard("This computer");
        _serverLine = this_.Words("", 20, Theme.Ink);
        _modelLine = this_.Words("", 38);
        _mirrorLine = this_.Words("", 78);
        var web = this_.Put(new FlatBtn("Open the website", BtnKind.Ghost), 18, 150, 36);
        var relogin = this_.Put(new FlatBtn("Sign in again", BtnKind.Ghost), 178, 124, 36, true);
        _verLine = this_.Put(new Label {
            Text = $"Zalveno {Updater.Mine}",
            ForeColor = Theme.Dim, Font = Theme.Font(9.5f),
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, AutoEllipsis = true,
        }, 18, 330, 34);
        _update = this_.Put(new FlatBtn("Check for updates", BtnKind.Ghost), 360, 170, 34, true);
        _update.Click += async (_, _) => await UpdateNow();

        _saved = new Label {
            Dock = DockStyle.Bottom, Height = 26, ForeColor = Theme.Accent, BackColor = Theme.Bg,
            Font = Theme.Font(9.5f), AutoEllipsis = true,
        };
        Controls.Add(_saved);

        // The cards go into _scroll in this order; _saved sits on the panel itself, outside the
        // scrolled stack.
        _scroll.Controls.AddRange([card, when, mics, where, back, this_]);

        // Only an OK result resets _state.Cursor and _state.Rev and calls Changed, then re-queries
        // the server so the page reflects the new sign-in.
        relogin.Click += (_, _) => {
            using var form = new LoginForm(_state);
            if (form.ShowDialog(FindForm()) == DialogResult.OK) {
                _state.Cursor = 0;
                _state.Rev = "";
                _state.Changed();
                RefreshFromServer();
            }
        };
        save.Click += async (_, _) => await SaveToServer();
        web.Click += (_, _) => OpenSite();
        now.Click += async (_, _) => await BackUpNow();
        pick.Click += async (_, _) => await RestoreFromFile();
        applyHour.Click += async (_, _) => await SaveHour();
        testhour.Click += async (_, _) => await TestBriefingNow();
    }

    void PaintUpdate() {
        if (!_update.Enabled) return;  // a check is in flight — leave its words alone
        // A non-null Updater.Ready turns the button into "Update to <version>" and adds the
        // version to the line in the accent colour.
        var ready = Updater.Ready;
        _update.Text = ready == null ? "Check for updates" : $"Update to {ready.Version}";
        _verLine.Text = $"Zalveno {Updater.Mine}" + (ready == null ? "" : $"   {ready.Version} is ready");
        _verLine.ForeColor = ready == null ? Theme.Dim : Theme.Accent;
    }

    /// <summary>
    /// Two modes share one button: with nothing ready it checks through Updater.Look, otherwise it
    /// installs through _state.Tray.Update with progress. The button stays disabled meanwhile,
    /// which also stops PaintUpdate from overwriting the progress text.
    /// </summary>
    async Task UpdateNow() {
        _update.Enabled = false;
        try {
            if (Updater.Ready == null) {
                _verLine.Text = "Looking…";
                var offer = await Updater.Look(_state);
                // Re-enabled before PaintUpdate, because PaintUpdate returns early while the
                // button is disabled.
                _update.Enabled = true;
                PaintUpdate();
                // When nothing is offered, this overwrites the plain version text PaintUpdate just
                // wrote.
                if (offer == null)
                    _verLine.Text = $"Zalveno {Updater.Mine}   the newest there is";
                return;
            }
            _verLine.ForeColor = Theme.Accent;
            // Progress callbacks are posted with BeginInvoke and can run after Update returns; the
            // flag stops a late "Fetching" text from replacing the final message.
            var fetching = true;
            // Without a tray there is nothing to install through, so a fixed message takes the
            // failure path. A null result leaves the button disabled and the text as it is.
            var problem = _state.Tray == null
                ? "not from here"
                : await _state.Tray.Update(percent => {
                    try {
                        BeginInvoke(() => {
                            if (fetching) _verLine.Text = $"Fetching {percent}%";
                        });
                    } catch {
                        // The panel may already be gone.
                    }
                });
            fetching = false;
            if (problem != null) {
                _update.Enabled = true;
                PaintUpdate();
                _verLine.Text = problem;
                _verLine.ForeColor = Theme.Warn;
            }
        } catch (Exception ex) {
            Crash.Note(ex);
            _update.Enabled = true;
            _verLine.Text = "That did not work. Download it from the website instead.";
            _verLine.ForeColor = Theme.Warn;
        }
    }

    void FillMics() {
        _mics = Recorder.Devices();
        _mic.Items.Clear();
        _mic.Items.Add("Whatever Windows uses");
        foreach (var m in _mics) _mic.Items.Add(m.Nice);
        // FindIndex gives -1 when Recorder.Chosen is empty or no longer plugged in, so at + 1 = 0
        // selects "Whatever Windows uses".
        var at = _mics.FindIndex(m => m.Name == Recorder.Chosen);
        _mic.SelectedIndex = at + 1;
    }

    void HearMic() {
        // A second press during a test ends it early instead of starting another.
        if (_micTimer.Enabled) {
            EndMic();
            return;
        }
        // Recorder.Start returns error text, or null when recording began.
        var failed = Recorder.Start();
        if (failed != null) {
            _micLine.Text = failed;
            _micLine.ForeColor = Theme.Warn;
            return;
        }
        _micUntil = DateTime.Now.AddSeconds(5);
        _micTimer.Start();
    }

    void MicTick() {
        if (DateTime.Now > _micUntil || Recorder.Fault_ != null) {
            EndMic();
            return;
        }
        // Converts level to decibels and maps -54..0 dB onto 0..16 bars. Level 1.0 gives (0 + 54)
        // / 54 * 16 = 16 bars; level 0.01 gives -40 dB, (14 / 54) * 16 ≈ 4.1, truncated to 4;
        // silence is floored at 0.0005 (about -66 dB) and clamps to 0.
        var bars = (int)Math.Clamp((20 * Math.Log10(Math.Max(0.0005, Recorder.Level)) + 54) / 54 * 16, 0, 16);
        _micLine.Text = $"Say something:  {new string('▮', bars)}{new string('▯', 16 - bars)}   {Recorder.Device}";
        _micLine.ForeColor = Theme.Accent;
    }

    void EndMic() {
        _micTimer.Stop();
        Recorder.Stop();
        // Judged on the peak over the whole test, not the last level; 0.004 is about -48 dB.
        var heard = Recorder.Peak >= 0.004f;
        _micLine.Text = heard ? "That one hears you." : "Only silence. Is it muted on the microphone or mixer itself? Or try another one.";
        _micLine.ForeColor = heard ? Theme.Accent : Theme.Warn;
    }

    static string Pretty(string hotkey) =>
        string.Join(" ", hotkey.Split('+').Select(p => p.Length == 0 ? p
            : char.ToUpperInvariant(p[0]) + p[1..]));

    /// <summary>Refills the microphone list, the update line and the location
    /// line, then asks the server again.</summary>
    public void ReloadNow() {
        // Refilling during a test would clear and reset the selection under the running meter, so
        // it waits for the next reload.
        if (!_micTimer.Enabled) FillMics();
        PaintUpdate();
        PaintWhere();
        RefreshFromServer();
    }

    void PaintWhere() {
        // Denied adds a pointer to the Windows setting; otherwise a known time zone adds the local
        // time, with underscores shown as spaces, so "America/New_York" reads "America/New York".
        _whereLine.Text = Where.Words() + (Where.Now == Where.State.Denied
                              ? " Turn on “Let desktop apps access your location” there."
                              : Where.Zone.Length > 0
                                  ? $" It is {When.Now:h:mm tt} ({Where.Zone.Replace('_', ' ')})."
                                  : "");
        _whereLine.ForeColor = Where.Now == Where.State.Found ? Theme.Accent
            : Where.Now == Where.State.Denied ? Theme.Warn : Theme.Dim;
        // The Windows settings button stays usable in every state except Found.
        _whereFix.Enabled = Where.Now != Where.State.Found;
    }

    /// <summary>
    /// Runs three checks in order on one Server instance: health and model, saved settings, then
    /// local sync and backup status, with each check repainting its own label.
    /// </summary>
    async void RefreshFromServer() {
        _serverLine.Text = "Your Zalveno is at " + ShortServer();
        using var server = new Server(_state, 20);
        var (healthCode, health) = await server.TryGet("/api/health");
        var label = "";
        var on = false;
        try {
            // Parsed in a try because a failed request may return a body that is not JSON; on
            // failure the model counts as off with no label.
            var n = JsonNode.Parse(health);
            on = n?["ai"]?["on"]?.GetValue<bool>() ?? false;
            label = n?["ai"]?["label"]?.GetValue<string>() ?? "";
        } catch {
            // An unreadable answer leaves the model unknown.
        }

        // Unreachable wins over no model; only when the site reports a model is the local one
        // probed at Config.AiUrl.
        if (healthCode != 200) {
            _modelLine.Text = "site unreachable\nreminders are still readable from the local copy";
            _modelLine.ForeColor = Theme.Bad;
        } else if (!on) {
            _modelLine.Text = "no model is set up on the site\nnotes, reminders and search still work";
            _modelLine.ForeColor = Theme.Warn;
        } else {
            var runs = await Brain.Probe(_state.Config.AiUrl);
            _modelLine.Text = runs ? "The model on this PC is running\n" + label
                                   : "the site has " + label + " set up\nnothing is answering on this PC's model - notes and reminders still work";
            _modelLine.ForeColor = runs ? Theme.Accent : Theme.Warn;
        }

        var (code, body) = await server.TryGet("/api/settings");
        // Any other status leaves the hour and persona as they were.
        if (code == 200) {
            try {
                var node = JsonNode.Parse(body)?["settings"] as JsonObject;
                var persona = node?["persona"];
                if (node != null) ApplyHourFromSettings(node);
                if (persona != null) {
                    // An unknown style keeps the current _style, while a missing or blank callMe
                    // clears the name box.
                    _style = PersonaStyle(persona) ?? _style;
                    _callMe.Box.Text = PersonaCallMe(persona) ?? "";
                }
            } catch {
                // An unreadable copy leaves the page as it is.
            }
        }
        // Runs whether or not the fetch worked, so the rows always match _style.
        PaintStyles();

        var kept = _state.MirrorSummary();
        string mirrorNote;
        Color mirrorColour;
        // Checked in priority order: quota spent, then sign-in refused, then offline, then normal.
        if (_state.QuotedOut) {
            mirrorNote = "sync is paused: the cloud's daily allowance for reading the archive is spent\n" +
                         "it retries on its own every half hour, and Sync now still works";
            mirrorColour = Theme.Warn;
        } else if (!_state.SignedIn) {
            mirrorNote = "the cloud refuses this sign-in\nuse Sync now, or sign in again";
            mirrorColour = Theme.Bad;
        } else if (!_state.Online) {
            mirrorNote = "the site is not answering from this machine";
            mirrorColour = Theme.Bad;
        } else {
            mirrorNote = "syncing normally";
            mirrorColour = Theme.Dim;
        }
        _mirrorLine.Text = $"Copy kept on this PC: {kept}\n{mirrorNote}";
        _mirrorLine.ForeColor = mirrorColour;

        var latest = Paths.LatestBackup();
        // Returns before the outcome text, because there is no backup to describe.
        if (latest == null) {
            _backupLine.Text = "no backup on this machine yet\npress Back up now - the cloud holds the only other copy";
            _backupLine.ForeColor = Theme.Warn;
            return;
        }
        // Say whether the newest backup was taken automatically or by hand.
        var how = Archive.LastOutcome;
        // Matched by case-insensitive prefix on Archive.LastOutcome; any other wording adds
        // nothing.
        var auto = how.StartsWith("automatic backup written", StringComparison.OrdinalIgnoreCase) ? ", taken automatically"
                 : how.StartsWith("last taken", StringComparison.OrdinalIgnoreCase) ? ", taken by you" : "";
        _backupLine.Text = $"last backup {latest.Value.When}{auto}\n{latest.Value.File}\nkept on this machine, newest {14}";
        _backupLine.ForeColor = Theme.Dim;
    }

    async Task BackUpNow() {
        _backupLine.Text = "copying…";
        _backupLine.ForeColor = Theme.Dim;
        // Archive.Pull returns error text, or null once the backup file is written.
        var failed = await Archive.Pull(_state.Config.Server, _state.Cookie);
        if (failed != null) {
            _backupLine.Text = "could not save it: " + failed;
            _backupLine.ForeColor = Theme.Bad;
            return;
        }
        var latest = Paths.LatestBackup();
        // Only files matching zalveno-*.jsonl are counted. If the folder is missing, the count is 0.
        var count = Directory.Exists(Paths.Backups) ? new DirectoryInfo(Paths.Backups).GetFiles("zalveno-*.jsonl").Length : 0;
        _backupLine.Text = latest == null
            ? "saved, but I cannot find it again"
            : $"saved {latest.Value.File}\n{count} kept on this machine";
        _backupLine.ForeColor = Theme.Accent;
    }

    /// <summary>
    /// Pick a file, read it, reject empty or oversized text, ask the server for a dry run, confirm
    /// the counts with the user, then import for real and report the server's counts.
    /// </summary>
    async Task RestoreFromFile() {
        using var dialog = new OpenFileDialog {
            Title = "Choose a zalveno backup file",
            Filter = "zalveno archive (*.jsonl)|*.jsonl|Any file (*.*)|*.*",
            InitialDirectory = Directory.Exists(Paths.Backups) ? Paths.Backups : Paths.Root,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;

        string text;
        try {
            text = await File.ReadAllTextAsync(dialog.FileName);
        } catch (Exception ex) {
            _backupLine.Text = "could not read that file: " + ex.Message;
            _backupLine.ForeColor = Theme.Bad;
            return;
        }
        if (string.IsNullOrWhiteSpace(text)) {
            _backupLine.Text = "that file is empty";
            _backupLine.ForeColor = Theme.Bad;
            return;
        }
        // 8 << 20 is 8,388,608, compared against the character count of the text rather than its
        // size in bytes.
        if (text.Length > 8 << 20) {
            _backupLine.Text = "that file is larger than 8 MB";
            _backupLine.ForeColor = Theme.Bad;
            return;
        }

        _backupLine.Text = "checking what it would add…";
        _backupLine.ForeColor = Theme.Dim;
        using var server = new Server(_state, 20);
        // The dry run supplies the counts shown in the confirmation before anything is imported.
        var (code, check) = await server.PostText("/api/import?dry_run=1", text, "text/plain");
        var diff = ParseImport(check);
        // A null covers an unparseable body and a body carrying "error"; the status code only
        // picks which message is shown.
        if (diff == null) {
            _backupLine.Text = code == 200 ? "could not read the answer" : $"the server refused that file ({code})";
            _backupLine.ForeColor = Theme.Bad;
            return;
        }
        var (add, already, reject) = ImportCounts(diff);
        // Stops even if the file has rejects, since there would be nothing to add.
        if (add == 0) {
            _backupLine.Text = "nothing new in that file - it is all already here";
            _backupLine.ForeColor = Theme.Warn;
            return;
        }

        var answer = MessageBox.Show(
            $"{Path.GetFileName(dialog.FileName)}\n\nThis would add {add} records" +
            (already > 0 ? $", skip {already} already present" : "") +
            (reject > 0 ? $", and reject {reject}" : "") + ".\n\nNothing is deleted. Restore?",
            "zalveno", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) {
            _backupLine.Text = "not restored";
            _backupLine.ForeColor = Theme.Dim;
            return;
        }

        // The same text goes to the same Server instance without dry_run; the reported counts come
        // from this second answer.
        var (wrote, result) = await server.PostText("/api/import", text, "text/plain");
        var done = ParseImport(result);
        if (done == null) {
            _backupLine.Text = $"restore failed ({wrote})";
            _backupLine.ForeColor = Theme.Bad;
            return;
        }
        var (a, d, r) = ImportCounts(done);
        _backupLine.Text = $"restored {a}" + (d > 0 ? $", skipped {d} already here" : "") + (r > 0 ? $", rejected {r}" : "");
        // Any reject turns the result line to the warning colour.
        _backupLine.ForeColor = r > 0 ? Theme.Warn : Theme.Accent;
    }

    /// <summary>
    /// Returns null for unparseable text, for a null body, for a literal JSON null and for any
    /// object with an "error" field.
    /// </summary>
    static JsonNode ParseImport(string body) {
        try {
            var j = JsonNode.Parse(body);
            return j != null && j["error"] != null ? null : j;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Sums one field across notes, reminders and profile; notes add 3 plus reminders add 2, with
    /// no profile, gives Add 5. Each section has its own try, so a non-integer value counts as 0
    /// without losing the other sections.
    /// </summary>
    internal static (int Add, int Already, int Reject) ImportCounts(JsonNode j) {
        int Sum(string field) {
            var total = 0;
            try {
                total += j?["notes"]?[field]?.GetValue<int>() ?? 0;
            } catch {
            }
            try {
                total += j?["reminders"]?[field]?.GetValue<int>() ?? 0;
            } catch {
            }
            try {
                total += j?["profile"]?[field]?.GetValue<int>() ?? 0;
            } catch {
            }
            return total;
        }
        return (Sum("add"), Sum("duplicate"), Sum("reject"));
    }

    /// <summary>
    /// Wraps the given object as {"settings": ...} for the settings endpoint.
    /// </summary>
    async Task<(int Code, string Body)> PostSettings(JsonObject settings) {
        using var server = new Server(_state, 20);
        return await server.TryPost("/api/settings", new JsonObject { ["settings"] = settings });
    }

    /// <summary>
    /// A missing selection falls back to 8, the same default ApplyHourFromSettings uses.
    /// </summary>
    int HourFromSelection() => _hour.SelectedIndex < 0 ? 8 : 5 + _hour.SelectedIndex;

    async Task SaveHour() {
        var hour = HourFromSelection();
        var (code, _) = await PostSettings(new JsonObject { ["briefingHour"] = hour });
        if (code != 200) {
            _saved.Text = "not saved";
            _saved.ForeColor = Theme.Bad;
            return;
        }
        // The settings cache is cleared only after the server accepted the hour.
        _state.InvalidateSettingsCache();
        var next = When.Today.AddHours(hour);
        // Shows the next time the hour comes round: at 9:30 with hour 8, today's 8:00 has passed,
        // so tomorrow 08:00 is shown.
        if (When.Now >= next) next = next.AddDays(1);
        _saved.Text = $"will speak {next:ddd HH:mm}";
        _saved.ForeColor = Theme.Accent;
    }

    async Task TestBriefingNow() {
        _saved.Text = "asking the archive...";
        _saved.ForeColor = Theme.Dim;
        var hour = HourFromSelection();
        // The callback ignores its argument; only the returned text is used.
        var briefing = await MorningBriefing.MaybeRaise(
            _state.Config.Server, _state.Cookie, hour, _ => { }, true);
        if (!string.IsNullOrWhiteSpace(briefing)) {
            _saved.Text = "this is what it says";
            _saved.ForeColor = Theme.Accent;
            MessageBox.Show(this, briefing, "this is what your morning briefing says",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // With no text, the reason is picked in the same priority as the sync line: quota, then
        // sign-in, then a genuinely empty day.
        var why = _state.QuotedOut
            ? "the cloud's daily allowance for reading the archive is spent, so there is nothing to summarise yet - it resumes on its own"
            : !_state.SignedIn
                ? "the cloud will not answer this sign-in, so it cannot build the briefing"
                : "there is nothing due, nothing overdue and no loose ends - on a truly empty day the briefing stays quiet on purpose";
        _saved.Text = "nothing to say";
        _saved.ForeColor = Theme.Warn;
        MessageBox.Show(this, why, "the briefing had nothing to say", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void ApplyHourFromSettings(JsonObject settings) {
        var hour = 8;
        try {
            // A missing value keeps 8, and a non-integer value throws into the catch.
            hour = settings["briefingHour"]?.GetValue<int>() ?? hour;
        } catch {
            // Corrupt value: keep the safe default.
        }
        // Out-of-range hours are pulled in: 3 becomes index 0 (5:00 AM), 20 becomes index 7
        // (noon).
        var index = Math.Clamp(hour, 5, 12) - 5;
        if (index >= 0 && index < _hour.Items.Count) {
            _hour.SelectedIndex = index;
        }
    }

    async Task SaveToServer() {
        _saved.Text = "saving…";
        _saved.ForeColor = Theme.Dim;
        var name = _callMe.Box.Text.Trim();
        // Cut to 24 characters before filtering, so "  Dr. Ann-Marie!  " trims to "Dr. Ann-Marie!"
        // and filters to "Dr Ann-Marie", possibly shorter than 24.
        if (name.Length > 24) name = name[..24];
        name = new string(name.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '\'' or '-').ToArray());

        var settings = new JsonObject {
            ["settings"] = new JsonObject {
                ["persona"] = new JsonObject {
                    ["style"] = _style == "plain" ? "plain" : "jarvis",
                    ["callMe"] = name,
                    ["at"] = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                },
            },
        };

        using var server = new Server(_state, 20);
        // Posts the full {"settings": {"persona": ...}} object directly rather than going through
        // PostSettings.
        var (code, body) = await server.TryPost("/api/settings", settings);
        if (code == 200) {
            _saved.Text = "saved for every device";
            _saved.ForeColor = Theme.Accent;
            _state.InvalidateSettingsCache();
            return;
        }
        // The plain "not saved" is set first so it stays if the error body cannot be parsed;
        // otherwise the server's error text, or the status code, is appended.
        _saved.ForeColor = Theme.Bad;
        _saved.Text = "not saved";
        try {
            _saved.Text = "not saved: " + (JsonNode.Parse(body)?["error"]?.GetValue<string>() ?? code.ToString());
        } catch {
            // Keep the plain "not saved".
        }
    }

    /// <summary>Reads the persona either as a JSON object or as a string
    /// that holds one.</summary>
    static JsonObject AsObject(JsonNode node) {
        // A blank string, text that is not a JSON object, or a non-string value that throws in
        // GetValue all give null.
        if (node is JsonObject obj) {
            return obj;
        }
        try {
            var text = node?.GetValue<string>();
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
        } catch {
            return null;
        }
    }

    /// <summary>null, not "plain", for anything that is not one of the two
    /// styles this page shows.</summary>
    static string PersonaStyle(JsonNode p) {
        var style = AsObject(p)?["style"]?.GetValue<string>();
        return style is "plain" or "jarvis" ? style : null;
    }

    static string PersonaCallMe(JsonNode p) {
        var name = AsObject(p)?["callMe"]?.GetValue<string>();
        // Blank is turned into null so RefreshFromServer clears the name box instead of showing
        // spaces.
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    void PaintStyles() {
        // Case-insensitive, so a row is on when its key equals _style in any letter case.
        foreach (var r in _styles) r.SetOn(string.Equals(r.KeyValue, _style, StringComparison.OrdinalIgnoreCase));
    }

    string ShortServer() {
        var server = _state.Config.Server;
        // Addresses over 40 characters are cut to 40 and end in an ellipsis.
        return server.Length <= 40 ? server : server[..40] + "…";
    }

    void OpenSite() {
        try {
            // Shell execute hands the server address to the system's default handler; any failure
            // shows "could not open it".
            Process.Start(new ProcessStartInfo(_state.Config.Server) { UseShellExecute = true });
            _saved.Text = "opened";
            _saved.ForeColor = Theme.Dim;
        } catch (Exception) {
            _saved.Text = "could not open it";
            _saved.ForeColor = Theme.Bad;
        }
    }
}
