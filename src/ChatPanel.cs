using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// One conversation: its message log, the input row, attachments, the microphone and replies read
/// aloud. Only one answer streams at a time, and _cts is non-null exactly while it does.
/// </summary>
internal sealed class ChatPanel : UserControl
{
    private readonly Stack _log = new(10) { Dock = DockStyle.Fill };
    private readonly InputBox _in = new(true, 11f);
    private readonly FlatBtn _send = new("Send", BtnKind.Primary, 10.5f);
    private readonly FlatBtn _talk = new("Talk", BtnKind.Ghost, 10f);
    private readonly FlatBtn _attach = new("Attach", BtnKind.Plain, 9.5f);
    private readonly List<(string Name, string? Picture, string? Text)> _files = [];
    private DateTime _warmed = DateTime.MinValue;
    private readonly AppState _state;
    private readonly CheckBox _speak = new();
    private readonly Label _hint = new();
    private readonly System.Windows.Forms.Timer _meter = new() { Interval = 110 };
    private string _threadSeen = "";
    private readonly List<string> _said = [];
    private readonly HashSet<string> _undone = [];
    private string _turn = "";
    private CancellationTokenSource? _cts;
    private string _chat = "";
    private bool _loaded, _micLive;

    public event Action<string>? ChatMoved;

    /// <summary>The id of the chat this pane is showing.</summary>
    public string Chat => _chat;

    /// <summary>A new conversation thread. Its id is "c" and sixteen hex digits: long enough that
    /// two can never collide, and still one short fragment when it has to travel in a button.</summary>
    private static string NewId() => "c" + Guid.NewGuid().ToString("N")[..16];

    /// <summary>Puts a character where the text cursor is and makes the box the keyboard.</summary>
    public void TypeIn(char c)
    {
        _in.Box.Focus();
        _in.Box.SelectionStart = _in.Box.TextLength;
        _in.Box.SelectedText = c.ToString();
    }

    /// <summary>Leaves the open conversation the way Send does, and waits for it to be left.</summary>
    private async Task LeaveAnswer()
    {
        // Playback stops even when nothing is streaming.
        StopPlaying();
        if (_cts == null) return;
        _cts.Cancel();
        // Send's finally clears _cts, so this polls for that. It waits 80 times 25 ms, at most two
        // seconds, and if the answer has not let go by then the caller goes on anyway.
        for (int waited = 0; waited < 80 && _cts != null; waited++) await Task.Delay(25);
    }

    /// <summary>An older conversation named by its link, or by the list.</summary>
    public async Task OpenChat(string id)
    {
        // The same chat is not reloaded.
        if (id == _chat) { FocusInput(); return; }
        await LeaveAnswer();
        _chat = id;
        _threadSeen = "";
        _log.Reset([new Say("Opening…")], false);
        ChatMoved?.Invoke(id);
        await LoadFromServer();
        FocusInput();
    }

    public async Task Fresh()
    {
        // Asking for a new conversation while the one already shown is blank is a second click by
        // mistake. The window has nothing of yours in it, so there is nothing to lose here.
        if (_chat.Length > 0 && !_log.Controls.OfType<Bubble>().Any())
        {
            FocusInput();
            return;
        }
        await LeaveAnswer();
        _chat = NewId();
        _threadSeen = "";
        await LoadFromServer();
        ChatMoved?.Invoke(_chat);
        FocusInput();
    }

    public ChatPanel(AppState state)
    {
        _state = state;
        BackColor = Theme.Bg;
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 118, BackColor = Theme.Bg };
        _in.Location = new Point(0, 8);
        _in.Box.PlaceholderText = "Message Zalveno";
        _in.Box.AcceptsReturn = true;
        bottom.Controls.Add(_in); bottom.Controls.Add(_send); bottom.Controls.Add(_talk);
        _speak.Text = "Read replies aloud"; _speak.AutoSize = true; _speak.ForeColor = Theme.Dim;
        _speak.BackColor = Theme.Bg; _speak.Font = Theme.Font(9.5f);
        _speak.Checked = _state.VoiceOut;
        // Unchecking stops what is being read straight away, and the choice is saved every time it
        // changes.
        _speak.CheckedChanged += (_, _) => { _state.VoiceOut = _speak.Checked; VoiceConfig.Save(_state); if (!_speak.Checked) StopPlaying(); };
        bottom.Controls.Add(_speak);
        var fresh = new FlatBtn("New chat", BtnKind.Plain, 9.5f) { ForeColor = Theme.Dim };
        fresh.Click += async (_, _) => await NewChat();
        bottom.Controls.Add(fresh);
        _attach.ForeColor = Theme.Dim;
        _attach.AccessibleName = "Attach a photo or a file";
        _attach.Click += (_, _) =>
        {
            // With files attached, this button clears them instead of opening the dialog;
            // PaintFiles renames it to match.
            if (_files.Count > 0) { _files.Clear(); PaintFiles(); return; }
            using var dlg = new OpenFileDialog { Multiselect = true, Title = "Attach a photo or a file",
                Filter = "Photos and text|*.jpg;*.jpeg;*.png;*.webp;*.gif;*.bmp;*.txt;*.md;*.csv;*.json;*.xml;*.yaml;*.yml;*.log;*.html;*.css;*.js;*.ts;*.py;*.cs;*.java;*.c;*.cpp;*.h;*.go;*.rs;*.php;*.rb;*.sh;*.ps1;*.sql;*.ini;*.docx|Everything|*.*" };
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK) foreach (var f in dlg.FileNames) AddFile(f);
        };
        bottom.Controls.Add(_attach);
        _hint.ForeColor = Theme.Dim; _hint.BackColor = Theme.Bg; _hint.Font = Theme.Font(9f);
        _hint.AutoEllipsis = true; _hint.TextAlign = ContentAlignment.MiddleLeft;
        _hint.Text = Idle;
        bottom.Controls.Add(_hint);
        bottom.Resize += (_, _) =>
        {
            var w = bottom.ClientSize.Width;
            // Three actions on one line were cut off on the narrowest window. They take a line
            // each underneath the box, which has the width, and the notes take what stays.
            _in.SetBounds(0, 8, Math.Max(120, w - 204), 62);
            // At w = 600 the box spans 0–396, Talk 408–492 and Send 502–600. Below 324 wide the
            // box keeps its 120.
            _talk.SetBounds(w - 192, 8, 84, 62);
            _send.SetBounds(w - 98, 8, 98, 62);
            _speak.Location = new Point(2, 84);
            fresh.SetBounds(w - 98, 78, 98, 30);
            _attach.SetBounds(w - 186, 78, 86, 30);
            _hint.SetBounds(_speak.Right + 14, 80, Math.Max(40, w - _speak.Right - 214), 26);
        };
        // While an answer streams, this button is Stop.
        _send.Click += async (_, _) => { if (_cts != null) StopAnswer(); else await Send(); };
        _talk.Click += async (_, _) => await ToggleTalk();
        _meter.Tick += (_, _) => Meter();
        _in.Box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                // Enter alone sends; Shift+Enter falls through to AcceptsReturn and adds a line.
                e.SuppressKeyPress = true; e.Handled = true;
                await Send();
            }
            else if (e.KeyCode == Keys.Up && _in.Box.TextLength == 0 && _said.Count > 0)
            {
                _in.Box.Text = _said[^1]; _in.Box.SelectionStart = _in.Box.TextLength;
                e.Handled = true;                         // the last thing you said, back, ready to edit
            }
            else if (e.KeyCode == Keys.Escape && _cts != null) StopAnswer();
        };
        _in.Box.TextChanged += (_, _) => Warm();

        // Drop a photo or a file into the window; paste one with Control+V.
        AllowDrop = true;
        DragEnter += (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) foreach (var p in paths) AddFile(p); };
        _in.Box.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                try
                {
                    if (Clipboard.ContainsImage())
                    {
                        using var img = Clipboard.GetImage();
                        // The key press is suppressed so the box does not paste as well. Clipboard
                        // text with no picture or files goes through as a normal paste.
                        if (img != null) { AddImage("pasted picture", img); e.SuppressKeyPress = true; return; }
                    }
                    if (Clipboard.ContainsFileDropList())
                    {
                        foreach (var path in Clipboard.GetFileDropList()) if (path != null) AddFile(path);
                        e.SuppressKeyPress = true;
                    }
                }
                catch { /* the clipboard is sometimes busy with another program */ }
            }
        };

        Controls.Add(_log);
        Controls.Add(bottom);
    }

    private static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

    /// <summary>Reads a file and makes it something the model can be asked about. A photo becomes a
    /// small image; a document's own words are carried instead, so what comes back is a summary of
    /// the file rather than of its path.</summary>
    private void AddFile(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        try
        {
            var info = new System.IO.FileInfo(path);
            if (!info.Exists) return;
            // The 20 MB limit applies to the file as it is on disk, before anything is read.
            if (info.Length > 20 * 1024 * 1024) { Note(name + " is larger than 20 MB.", Theme.Warn); return; }

            var ext = info.Extension;
            // .webp is in Pictures but is not decoded here; it goes through the text checks below
            // like any other file.
            if (Pictures.Contains(ext) && !ext.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            {
                using var img = Image.FromFile(path);
                AddImage(name, img);
                return;
            }
            // The limit is checked before reading and counts only text files already attached.
            if (_files.Count(f => f.Text != null) >= 3) { Note("Three files at a time.", Theme.Warn); return; }

            string text;
            if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // Not available yet: the server cannot read one. Say so plainly rather than send
                // along a file that reads as nonsense and produces a confident answer about it.
                Note("PDFs cannot be read yet. Paste the words, or a picture of the page.", Theme.Warn);
                return;
            }
            if (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                // A Word file is a zip of XML, with one element per run rather than per page, so the
                // document's own paragraphs have to be put back together before anyone can read it.
                using var zip = System.IO.Compression.ZipFile.OpenRead(path);
                var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException();
                // This checks the uncompressed size the zip records, before the XML is loaded.
                if (entry.Length > 20 * 1024 * 1024) throw new InvalidDataException();
                using var stream = entry.Open();
                var xml = System.Xml.Linq.XDocument.Load(stream);
                var w = System.Xml.Linq.XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                // Each w:p paragraph becomes one line. Inside it, w:t gives its text, w:tab a tab
                // and w:br a line break; every other element adds nothing.
                text = string.Join("\n", xml.Descendants(w + "p").Select(p => string.Concat(p.Descendants().Select(e =>
                    e.Name == w + "t" ? e.Value : e.Name == w + "tab" ? "\t" : e.Name == w + "br" ? "\n" : "")))); 
            }
            else
            {
                var raw = System.IO.File.ReadAllBytes(path);
                // A zero byte in the first 4000 bytes marks the file as binary. Anything else is
                // decoded as UTF-8 as it stands.
                if (raw.Take(4000).Contains((byte)0)) { Note("I cannot read " + name + ". Pictures, text, code, CSV and Word files work.", Theme.Warn); return; }
                text = System.Text.Encoding.UTF8.GetString(raw);
            }
            // The cut is at 16,000 characters of decoded text, not bytes.
            if (text.Length > 16000) Note(name + " is long: the first 16,000 letters are used.", Theme.Warn);
            _files.Add((name, null, text.Length > 16000 ? text[..16000] : text));
            PaintFiles();
        }
        catch { Note(name + " could not be read.", Theme.Warn); }
    }

    private void AddImage(string name, Image img)
    {
        // Pictures are counted apart from text files, four of one and three of the other. A pasted
        // picture also comes through here.
        if (_files.Count(f => f.Picture != null) >= 4) { Note("Four photos at a time.", Theme.Warn); return; }
        // A phone photo is easily 15 MB and would never fit in a request. Shrink to about
        // 1280 px and recompress before it is sent; that is all the model wants anyway.
        var scale = Math.Min(1.0, 1280.0 / Math.Max(img.Width, img.Height));
        // Max(1, …) keeps a very thin picture from reaching zero pixels, as 5000×2 would at
        // 1280×0.
        using var small = new Bitmap(Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale)));
        // JPEG has no transparency, so clearing to white first decides what the transparent parts
        // of a PNG or GIF become.
        using (var g = Graphics.FromImage(small)) { g.Clear(Color.White); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(img, 0, 0, small.Width, small.Height); }
        using var ms = new MemoryStream();
        var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var enc = new System.Drawing.Imaging.EncoderParameters(1);
        enc.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
        small.Save(ms, jpeg, enc);
        _files.Add((name, "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray()), null));
        PaintFiles();
    }

    private void PaintFiles()
    {
        _attach.Text = _files.Count == 0 ? "Attach" : "Clear";
        _attach.ForeColor = _files.Count == 0 ? Theme.Dim : Theme.Accent;
        if (_files.Count > 0) Note("With: " + string.Join(", ", _files.Select(f => f.Name)), Theme.Accent);
        else Note(Idle);
    }

    /// <summary>Tells the server a message is being written, at most once every four minutes, so
    /// that it is ready by the time the message is sent.</summary>
    private void Warm()
    {
        // With nothing typed, or under four minutes since the last one, no request is made. The
        // time is stored before the request goes out, so a failed one is not retried for four
        // minutes either.
        if (_in.Box.TextLength == 0 || (DateTime.UtcNow - _warmed).TotalMinutes < 4) return;
        _warmed = DateTime.UtcNow;
        var body = new JsonObject { ["chat"] = _chat, ["tz"] = IanaZone.Best(), ["tzOffset"] = When.OffsetMinutes,
            ["persona"] = LocalSettings.Persona(_state), ["fetch"] = "mine" };
        _ = Task.Run(async () => { using var s = new Server(_state, 20); await s.TryPost("/api/room/warm", body); });
    }

    private const string Idle = "Ask anything. “What's the weather?”, “open Spotify”, “buy milk friday”.";

    private void Meter()
    {
        // dBFS, from -54 to 0, on ten bars.
        var db = 20 * Math.Log10(Math.Max(0.0005, Recorder.Level));
        // The level is floored at 0.0005, about -66 dB, so Log10 never sees zero. A level of 1.0
        // is 0 dB and ten bars; 0.1 is -20 dB, giving 34/54 × 10 = 6.3 and six bars; anything at
        // or below -54 dB gives none.
        var bars = (int)Math.Clamp((db + 54) / 54 * 10, 0, 10);
        Note(new string('▮', bars) + new string('▯', 10 - bars) + "  " + Recorder.Device, Theme.Accent);
        // Mid-sentence, with nothing to hear through, say so instead of letting the sentence be lost.
        if (Recorder.Fault_ != null && _micLive) _ = ToggleTalk();
    }

    public void FocusInput() => _in.Box.Focus();

    /// <summary>Puts a fixed amount of text in the box, on a line of its own, and leaves the cursor
    /// at the end.</summary>
    public void Begin(string text) { _in.Box.Text = text + "\r\n"; _in.Box.Focus(); _in.Box.SelectionStart = _in.Box.TextLength; }

    /// <summary>Names a note to the box, so the question that follows is about it and not a fresh
    /// subject.</summary>
    public void AskAbout(string text)
    {
        _in.Box.Text = "About this note: “" + (text.Length > 300 ? text[..300] : text) + "”\r\n";
        _in.Box.Focus();
        _in.Box.SelectionStart = _in.Box.TextLength;
    }

    /// <summary>Fills in what is not already on screen. Called on load, and whenever the window is
    /// shown again: a second opening is the same as the first.</summary>
    public async Task LoadFromServer()
    {
        // While an answer streams, the log holds bubbles the server may not have yet, so no
        // rebuild starts.
        if (_cts != null) return;
        using var server = new Server(_state, 20);
        // Whichever chat is being asked for, not whichever one a second opening of the window
        // happens to be about. A request that comes back for a chat nobody is looking at any
        // more is thrown away.
        var want = _chat;
        var (status, body) = await server.TryGet("/api/thread?limit=150" + (want.Length > 0 ? "&chat=" + want : ""));
        // The chat may have changed while the request was out, through OpenChat or Fresh. A reply
        // for the old id is dropped so it never paints over the new one.
        if (want != _chat) return;
        // Nothing asked about yet: the server names the conversation of the last reply.
        if (status == 200 && want.Length == 0)
            try { _chat = Read.Str(JsonNode.Parse(body), "chat"); ChatMoved?.Invoke(_chat); } catch { }
        if (status != 200 || _cts != null)            // gone, or Ask is mid-sentence
        {
            if (!_loaded && status != 200)
            { _loaded = true; _log.Reset([new Say(status == 0 ? "Zalveno cannot be reached right now. Today and Notes still work from this PC's copy." : "The conversation could not be loaded.")], false); _loaded = false; }
            return;
        }

        // No point rebuilding, and collapsing, a chat that has not changed since the last
        // look at it. On a phone connection the reload is the whole wait, and it is not only
        // slow: rebuilding retakes any card the person has opened.
        if (body == _threadSeen) return;
        // This is remembered before parsing, so a body that fails to parse is not tried again
        // until it changes. OpenChat and Fresh clear it, so a switched chat always gets one full
        // look.
        _threadSeen = body;
        JsonArray? messages = null;
        try { messages = JsonNode.Parse(body)?["messages"]?.AsArray(); } catch { }
        if (messages == null) return;
        _loaded = true;

        // Only rebuild when the server holds a different chat from the one on
        // screen; a second opening of the window should not flash and scroll.
        var shown = _log.Controls.OfType<Bubble>().Where(b => b.Speaker != Bubble.Who.Line)
            .Select(b => (Me: b.Speaker == Bubble.Who.Me, Body: b.Body)).ToList();
        var theirs = messages
            .Select(m => (Me: Read.Str(m, "role") == "user",
                          Body: (m?["act"]?["undo"] is JsonObject u && _undone.Contains(u.ToJsonString())) ? "Undone." : Read.Str(m, "content")))
            .Where(x => x.Body.Length > 0).ToList();
        // Undone actions are compared as the text "Undone.", the same text Settle is given for
        // them, and day lines are left out of both sides. An empty list from the server never
        // counts as a match.
        if (theirs.Count > 0 && shown.SequenceEqual(theirs)) return;

        var rebuilt = new List<Control>();
        DateTime? seen = null;
        foreach (var m in messages)
        {
            var content = Read.Str(m, "content");
            // A reply the person cancelled is still in the conversation behind it, as context
            // for the ones after; it is not something they received, so it is not put between
            // the words that were.
            if (content.Length == 0) continue;
            // Which day a message belongs to is worked out while it is being put on the screen,
            // and each new day starts its own line.
            var at = Read.Long(m, "at", 0);
            // A message without a time gets no day line and does not change the current day.
            if (at > 0)
            {
                var local = When.Local(at).Date;
                if (seen == null || local != seen.Value)
                {
                    seen = When.Local(at).Date;
                    rebuilt.Add(new Bubble(Bubble.Who.Line, seen == When.Today ? "Today"
                        : seen == When.Today.AddDays(-1) ? "Yesterday" : seen.Value.ToString("dddd d MMMM"), false));
                }
            }
            var act = m?["act"] as JsonObject;
            var b = new Bubble(Read.Str(m, "role") == "user" ? Bubble.Who.Me : act != null ? Bubble.Who.Act : Bubble.Who.Zalveno, content, act != null && Read.Str(act, "action") == "error");
            if (act != null) Offer(b, act);
            // There are at most four link buttons, for http and https only.
            foreach (var l in (m?["links"] as JsonArray ?? new JsonArray()).Take(4))
                if (Uri.TryCreate(Read.Str(l, "url"), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
                { var link = u; b.Button(link.Host.Replace("www.", ""), () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); return Task.CompletedTask; }); }

            rebuilt.Add(b);
        }
        // Add later swaps this lone greeting for the first real bubble.
        if (rebuilt.Count == 0) rebuilt.Add(new Say("What's on your mind?\n\nSay it or type it. I remember it, remind you, and answer from your notes."));
        _log.Reset(rebuilt, false);
        _log.ToBottom();
    }

    private Task NewChat() => Fresh();

    private void Note(string text, Color? color = null) { _hint.Text = text; _hint.ForeColor = color ?? Theme.Dim; }

    private void Add(Bubble b)
    {
        // Said first, before anyone has typed: thread it onto that line. Otherwise there are two
        // of them, and closing the window leaves the blank one there.
        if (_log.Controls.Count == 1 && _log.Controls[0] is Say) _log.Reset([b], false);
        else _log.Append(b);
        _log.ToBottom();
    }

    private void StopAnswer()
    {
        if (_cts == null) return;
        // This is read before cancelling and carried into the task, because by the time the task
        // runs a new Send may already have replaced _turn.
        var turn = _turn;
        _cts.Cancel();
        // Tell the server as well, so that an unattended reply is stopped rather than
        // carried on being made somewhere that no whole answer will ever be shown to.
        _ = Task.Run(async () => { using var s = new Server(_state, 20); await s.TryPost("/api/room/stop", new JsonObject { ["turn"] = turn }); });
    }

    /// <summary>Offers a choice under a question the message asked, or leaves a mistake alone.</summary>
    private void Offer(Bubble bubble, JsonNode entry)
    {
        var options = entry["options"] as JsonArray;
        if (options is { Count: > 0 })
        {
            foreach (var o in options)
            {
                var say = Read.Str(o, "say");
                if (say.Length == 0) continue;
                // A press is ignored while an answer is streaming, and the button stays live until
                // it is pressed while idle.
                bubble.Button(Read.Str(o, "label"), async () => { if (_cts == null) { bubble.Settle(); await Send(say); } });
            }
            return;
        }
        // Already undone: say so instead of offering anything.
        if (entry["undo"] is JsonObject gone && _undone.Contains(gone.ToJsonString())) { bubble.Settle("Undone."); return; }
        // A reminder that was touched or created can be changed; a note cannot.
        var created = entry["created"] as JsonObject;
        // A touched reminder's id wins. Failing that, a created item's id is used unless it is a
        // note, and an empty id means no Change button.
        var id = Read.Str(entry["touched"], "id") is { Length: > 0 } t ? t
               : created is { } c && Read.Str(c, "kind") != "note" ? Read.Str(c, "id") : "";
        if (id.Length > 0) bubble.Button("Change", () => Change(id));
        if (entry["undo"] is JsonObject back)
        {
            // The undo object is parsed into a copy so the button keeps a node of its own.
            var copy = (JsonObject)JsonNode.Parse(back.ToJsonString())!;
            bubble.Button("Undo", async () => await Undo(copy, bubble));
        }
        // A fact that was saved can be moved to another area.
        if (entry["undo"] is JsonObject note && Read.Str(entry["fact"], "id") is { Length: > 0 } fid)
        {
            var area = Read.Str(entry["fact"], "area");
            // A destination starting with "!" is a warning shown without the mark, not an area
            // name.
            Action<string> moved = to => { if (!_log.IsDisposed) bubble.Note(to.StartsWith("!") ? to[1..] : "Moved to " + to + ".", to.StartsWith("!") ? Theme.Warn : Theme.Accent); _state.Changed(); };
            bubble.Button("Move", () => { ProfilePanel.MoveMenu(_state, fid, area, moved); return Task.CompletedTask; });
        }
        if (Read.Str(entry, "action") == "money") bubble.Button("See it", () => { (FindForm() as MainWindow)?.Open("profile"); return Task.CompletedTask; });
    }

    /// <summary>Opens the reminder's edit window with the reminder as it stands now.</summary>
    private async Task Change(string id)
    {
        using var server = new Server(_state, 20);
        var (status, body) = await server.TryGet("/api/reminders?scope=open&limit=500");
        JsonNode? found = null;
        try { found = JsonNode.Parse(body)?["items"]?.AsArray().FirstOrDefault(x => Read.Str(x, "id") == id); } catch { }
        if (found == null) { Note(status == 0 ? "No connection." : "That one is finished or deleted.", Theme.Warn); return; }
        using var form = new EditReminderForm(_state, JsonNode.Parse(found.ToJsonString())!, () => _state.Changed());
        form.ShowDialog(FindForm());
    }

    private async Task Send(string? instead = null)
    {
        var text = (instead ?? _in.Box.Text).Trim();
        if (text.Length == 0 && _files.Count == 0) return;
        // This is checked before the box is cleared, so whatever was typed during an answer stays
        // in the box.
        if (_cts != null) return;
        if (instead == null) _in.Box.Clear();
        if (text.Length > 0) _said.Add(text);
        // The attachments are copied before clearing, so they go with this message only.
        var sent = _files.ToList();                       // and the files, gone with the message
        _files.Clear(); PaintFiles();

        Add(new Bubble(Bubble.Who.Me, sent.Count == 0 ? text : (text.Length > 0 ? text + "\n" : "") + "[" + string.Join(", ", sent.Select(f => f.Name)) + "]"));
        if (_chat.Length == 0)
        {
            _chat = NewId();
            ChatMoved?.Invoke(_chat);
        }

        // Something this PC can do on its own is done here, and the conversation is told afterwards.
        var offline = sent.Count == 0 ? await Task.Run(() => PcControl.Try(text)) : null;
        if (offline != null)
        {
            Add(new Bubble(Bubble.Who.Act, offline));
            Kept(_chat, text, text, offline);
            if (_speak.Checked) await Speak(offline);
            return;
        }

        var reply = new Bubble(Bubble.Who.Zalveno, "…");
        Add(reply);

        _cts = new CancellationTokenSource();
        // The id is "w" and twenty hex digits. It goes with the request, and StopAnswer sends it
        // back to name this answer.
        _turn = "w" + Guid.NewGuid().ToString("N")[..20];
        _send.Text = "Stop";
        Note("Thinking…");
        StopPlaying();                                     // a new question takes over the voice

        var body = new JsonObject { ["text"] = text, ["tz"] = IanaZone.Best(), ["tzOffset"] = When.OffsetMinutes,
            ["persona"] = LocalSettings.Persona(_state), ["turn"] = _turn, ["chat"] = _chat, ["device"] = Where.Device, ["fetch"] = "mine", ["pc"] = 2,
            ["open"] = new JsonArray(OpenWindows.Names().Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()) };
        if (sent.Any(f => f.Picture != null))
            body["images"] = new JsonArray(sent.Where(f => f.Picture != null).Select(f => (JsonNode?)JsonValue.Create(f.Picture)).ToArray());
        if (sent.Any(f => f.Text != null))
            body["files"] = new JsonArray(sent.Where(f => f.Text != null).Select(f => (JsonNode?)new JsonObject { ["name"] = f.Name, ["text"] = f.Text }).ToArray());

        // Sending counts as warming, so typing straight afterwards sends no warm request for four
        // minutes.
        _warmed = DateTime.UtcNow;
        var answer = new System.Text.StringBuilder();
        Bubble? said = null;                              // the bubble the words are in right now
        var spoken = new System.Text.StringBuilder();
        bool acted = false, more = false, stopped = false;
        var links = new List<Uri>();
        var lastDraw = DateTime.MinValue;
        string? note = null;

        // Words appear as they come. The chat is taken back to its end only when the reader is
        // already at it, and it is not redrawn for every word.
        void Redraw(bool force = false)
        {
            // Words cause at most one relayout every 60 ms; a forced redraw skips the limit.
            if (!force && (DateTime.Now - lastDraw).TotalMilliseconds < 60) return;
            lastDraw = DateTime.Now;
            var atEnd = _log.NearBottom;
            _log.Relayout();
            if (atEnd) _log.ToBottom();
        }

        async Task On(string evt, JsonNode? data)
        {
            switch (evt)
            {
                case "delta":
                    // Words that come after an action go in an answer bubble of their own, under it.
                    if (acted && said != reply) { reply = new Bubble(Bubble.Who.Zalveno, ""); Add(reply); }
                    answer.Append(Read.Str(data, "t"));
                    said = reply;
                    reply.Set(answer.ToString());
                    Redraw();
                    break;
                case "action":
                    var summary = Read.Str(data, "reply");
                    var bad = Read.Str(data, "action") == "error";
                    // Text that came before the action is fixed in its own bubble and the action
                    // gets a new one. With nothing said yet, the "…" placeholder turns into the
                    // action instead.
                    if (answer.Length > 0 || acted)
                    {
                        if (!acted) reply.Set(answer.ToString().Trim());
                        reply = new Bubble(Bubble.Who.Act, summary, bad);
                        Add(reply);
                    }
                    else reply.Become(Bubble.Who.Act, summary, bad);
                    // The words so far move to what will be read aloud and answer starts empty, so
                    // the next bubble holds only what comes after the action.
                    if (answer.Length > 0) { spoken.Append(answer).Append(' '); answer.Clear(); }
                    acted = true;
                    var receipt = false;
                    try { receipt = data?["receipt"]?.GetValue<bool>() ?? false; } catch { }
                    // A receipt's summary is shown but kept out of the speech.
                    if (!receipt) spoken.Append(summary).Append(' ');   // not read aloud verbatim
                    if (data != null) Offer(reply, data);
                    Redraw(true);
                    break;
                case "more":
                    more = true;
                    break;
                case "status":
                    Note(Read.Str(data, "text"), Theme.Accent);
                    if (answer.Length == 0 && !acted) reply.Set(Read.Str(data, "text"));
                    Redraw(true);
                    break;
                case "fetch":
                    // The server sends a web question over, and this PC fetches it and posts the result back.
                    var ask = JsonNode.Parse(data?.ToJsonString() ?? "{}");
                    var ct = _cts?.Token ?? default;
                    _ = Task.Run(async () =>
                    {
                        var result = await Lookup.Fetch(ask, ct);
                        using var back = new Server(_state, 30);
                        await back.TryPost("/api/room/fetched", result);
                    });
                    break;
                case "links":                              // pages this PC pulled on request
                    foreach (var l in data?["items"]?.AsArray() ?? new JsonArray())
                        if (Uri.TryCreate(Read.Str(l, "url"), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) && links.Count < 4) links.Add(u);
                    break;
                case "retract":                            // the server takes back part of what was said
                    // keep is clamped to what is there. A keep of 500 on a 120-letter answer keeps
                    // all 120, and a negative keep empties it, so the bubble shows "…" again.
                    answer.Length = (int)Math.Clamp(Read.Long(data, "keep", 0), 0, answer.Length);
                    reply.Set(answer.Length > 0 ? answer.ToString() : "…");
                    Redraw(true);
                    break;
                case "chat":
                    ChatMoved?.Invoke(_chat);
                    break;
                case "pc":                                 // this PC does it and reports back
                    var wish = Read.Str(data, "text");
                    var wishId = Read.Str(data, "id");
                    _ = Task.Run(async () =>
                    {
                        // This runs off the UI thread. The result goes back under the id the
                        // server gave, with 200 when it worked and 404 when it did not.
                        var d = PcControl.Run(wish);
                        using var back = new Server(_state, 30);
                        await back.TryPost("/api/room/fetched", new JsonObject { ["id"] = wishId, ["status"] = d.Ok ? 200 : 404, ["text"] = d.Say });
                    });
                    break;
                case "persona":
                    _state.InvalidateSettingsCache();
                    break;
                case "stopped":
                    stopped = true;
                    break;
                case "sources":
                    var count = (data?["results"]?.AsArray()?.Count ?? 0) + (data?["items"]?.AsArray()?.Count ?? 0);
                    note = count > 0 ? $"Looked through your notes: {count} match{(count == 1 ? "" : "es")}." : "Looked through your notes and found nothing.";
                    break;
                case "error":
                    reply.Set(Read.Str(data, "message") is { Length: > 0 } m ? m : "Something went wrong.", bad: true);
                    Redraw(true);
                    break;
            }
        }

        try
        {
            using var server = new Server(_state, 20);
            await server.PostStream("/api/room", body.ToJsonString(), On, _cts.Token);
            // An error event has already marked the reply bad and set its message, so only a reply
            // that is neither stopped, acted nor bad is called empty.
            if (stopped && answer.Length == 0 && !acted) reply.Settle("Stopped.");
            else if (answer.Length == 0 && !acted && !reply.IsBad) reply.Set("I got an empty answer back. Try asking it another way.", bad: true);
            else if (!acted && answer.Length > 0) reply.Set(answer.ToString().Trim());

            // Where the page was pulled from, below the answer.
            if (said != null)
                foreach (var l in links.DistinctBy(u => u.Host))
                { var link = l; said.Button(link.Host.Replace("www.", ""), () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); return Task.CompletedTask; }); }

            // This is only offered on a plain answer, because once an action has run, reply is an
            // action bubble.
            if (more && !acted)
            {
                // The answer was cut short: offer to carry on.
                var cut = reply;
                cut.Button("Go on", async () => { cut.Settle(); await Send("go on"); });
            }

            spoken.Append(answer);
        }
        catch (OperationCanceledException)
        {
            if (!acted)
            {
                if (answer.Length > 0) reply.Set(answer.ToString().Trim());
                else reply.Settle("Stopped.");
            }
        }
        catch (Exception)
        {
            if (!acted) reply.Set(answer.Length > 0 ? answer + "\n\nThe connection dropped." : "I cannot reach Zalveno right now. Check the connection and try again.", bad: true);
            // The typed words go back in the box only when nothing at all came back, they were
            // typed rather than given by a button, and the box is still empty. That way nothing
            // typed since is overwritten.
            if (!acted && answer.Length == 0 && instead == null && _in.Box.TextLength == 0) { _in.Box.Text = text; _in.Box.SelectionStart = text.Length; }
        }
        finally
        {
            // Clearing _cts is the signal LeaveAnswer waits for, and it frees Send, the option
            // buttons and LoadFromServer again.
            _cts?.Dispose();
            _cts = null;
            _send.Text = "Send"; Note(note ?? Idle);
            Redraw(true);
            _log.ToBottom();
            _in.Box.Focus();
        }

        // This is also reached after a stop or an error, since those are caught above. The
        // local-action path returns earlier and never gets here.
        _state.Changed();
        // Code blocks are left out of what is read aloud.
        if (_speak.Checked && spoken.Length > 0)
            await Speak(System.Text.RegularExpressions.Regex.Replace(spoken.ToString(), "```[\\s\\S]*?(```|$)", " "));
    }

    /// <summary>Fire-and-forget record of a locally acted message into the chat
    /// transcript, so conversation memory stays intact.</summary>
    private void Kept(string chat, string say, string pc, string reply) => _ = Task.Run(async () =>
    {
        using var s = new Server(_state, 20);
        // The chat is passed in, so the record goes to the chat the message was sent in even if
        // another is open by then.
        var (st, _) = await s.TryPost("/api/room/pc", new JsonObject { ["chat"] = chat, ["say"] = say, ["pc"] = pc, ["reply"] = reply });
        if (st == 200) _state.RaiseMoved();   // so Home refreshes if you're not on the chat
    });

    /// <summary>Pulls a change back out, and says so, or explains why it could not be pulled back.</summary>
    private async Task Undo(JsonObject undo, Bubble bubble)
    {
        using var server = new Server(_state, 20);
        var (status, body) = await server.TryPost("/api/undo", new JsonObject { ["undo"] = JsonNode.Parse(undo.ToJsonString()) });
        // 404 is "already gone", the same as being undone: either way the change no longer stands.
        if (status == 200 || status == 404)
        {
            // This is stored as exact JSON text, which LoadFromServer and Offer compare against.
            _undone.Add(undo.ToJsonString());
            if (!bubble.IsDisposed) bubble.Settle("Undone.");
            Note("Undone.", Theme.Accent);
        }
        else Note(status == 0 ? "No connection, so that was not undone." : ServerError.Read(body, status), Theme.Warn);
        _log.Relayout();
        _state.Changed();
    }

    // ----- talking -----------------------------------------------

    /// <summary>Starts listening, or stops and turns what was said into text in the box.</summary>
    private async Task ToggleTalk()
    {
        if (!_micLive)
        {
            var problem = Recorder.Start();
            // Start gives a reason back when it cannot start. The flag then stays off and nothing
            // is recorded.
            if (problem != null) { _state.VoiceProblem = problem; Note(problem, Theme.Warn); return; }
            _micLive = true; _talk.Text = "Stop"; _talk.ForeColor = Theme.Accent;
            _meter.Start();
            Meter();
            return;
        }
        _micLive = false; _meter.Stop(); _talk.Text = "Talk"; _talk.ForeColor = Theme.Ink;
        var wav = Recorder.Stop();
        var secs = Recorder.Seconds(wav);
        // The recorder's own reason, when it has one: "nothing recorded" explains neither the
        // microphone lost mid-way nor a device the system refused to start.
        if (Recorder.Fault_ is { } reason && secs < 0.6) { Note(reason, Theme.Warn); return; }
        // A recording of at least 0.6 s whose loudest sample is under 0.004 is taken as a muted or
        // wrong device, not a short one.
        if (wav != null && secs >= 0.6 && Recorder.Peak < 0.004f)
        {
            Note("“" + Recorder.Device + "” gave only silence. Unmute it, or choose another under Settings, Microphone.", Theme.Warn);
            return;
        }
        if (wav == null || secs < 0.6)
        {
            // A length of 0 means nothing came back. Anything under 0.6 s is shown to one decimal,
            // as in "Only 0.3 seconds".
            Note(secs == 0 ? "The microphone gave nothing back." : $"Only {secs:0.#} seconds. Try again and speak for a moment.", Theme.Warn);
            return;
        }

        Note("Working out what you said…");
        // The button stays off until the text is back, so a second press cannot start a new
        // recording during transcription.
        _talk.Enabled = false;
        try
        {
            using var server = new Server(_state, 20);
            var (status, body) = await server.PostBytes("/api/voice/transcribe", wav, "audio/wav");
            string text = "";
            try { text = JsonNode.Parse(body)?["text"]?.GetValue<string>() ?? ""; } catch { }
            if (status != 200)
            {
                Note("Could not turn that into words: " + (status == 503 ? "the voice server is off" : ServerError.Read(body, status)), Theme.Warn);
                return;
            }
            if (string.IsNullOrWhiteSpace(text)) { Note("I heard that but could not make out words. Is the microphone muted?", Theme.Warn); return; }
            _in.Box.Text = text.Trim();
            _in.Box.SelectionStart = _in.Box.TextLength;
            Note("Fix it if I misheard, then press Enter.");
            _in.Box.Focus();
        }
        catch { Note("The voice could not be reached.", Theme.Warn); }
        finally { _talk.Enabled = true; }
    }

    private async Task Speak(string text)
    {
        // Markdown punctuation read aloud as stars and full stops is unintelligible.
        var clean = System.Text.RegularExpressions.Regex.Replace(text, "[*_`#>]+", " ");
        clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s+", " ").Trim();
        if (clean.Length == 0) return;
        // Only the first 600 characters, after cleaning, go to the voice.
        if (clean.Length > 600) clean = clean[..600];
        try
        {
            using var server = new Server(_state, 20);
            var (status, audio, detail) = await server.GetBytes("/api/voice/speak", new JsonObject { ["text"] = clean, ["voice"] = "male" }.ToJsonString());
            // A 401 gets one sign-in and one retry; nothing else is retried.
            if (status == 401 && await server.SignBackIn()) (status, audio, detail) = await server.GetBytes("/api/voice/speak", new JsonObject { ["text"] = clean, ["voice"] = "male" }.ToJsonString());
            if (audio is { Length: > 0 }) { Play(audio); return; }
            Note("The voice is off, so that was not read aloud.", Theme.Warn);
        }
        catch { Note("The voice could not be reached.", Theme.Warn); }
    }

    // One player, so a new reply cuts off the one before.
    private static System.Media.SoundPlayer? _player;

    private static void Play(byte[] wav)
    {
        // The player is static and shared by every panel. The old one is stopped before it is
        // replaced.
        try { _player?.Stop(); _player = new System.Media.SoundPlayer(new MemoryStream(wav)); _player.Play(); }
        catch { /* a reply not read aloud is not worth an error */ }
    }

    private static void StopPlaying() { try { _player?.Stop(); } catch { } }
}
