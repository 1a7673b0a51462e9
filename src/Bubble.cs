namespace Zalveno;

/// <summary>A chat bubble that lays out, hit-tests and paints itself in a row on the shared canvas. <see cref="FitHeight"/> places
/// its text boxes and buttons for a given width and returns the height it needs.</summary>
internal sealed class Bubble : Control, IFit
{
    public enum Who { Me, Zalveno, Act, Line }

    /// <summary>The whole of one message, in order: prose, then code, then a rule or table, with no fenced block standing alone from it.</summary>
    private record Piece(string Text, bool Code, string Lang)
    {
        public Size Size;

        /// <summary>Where this code block's <c>Copy</c> link was last painted, so that it can be hit-tested.</summary>
        public Rectangle Copy;

        public Words Box;
    }

    private Who _who;
    private string _text;
    private bool _bad;
    private bool _quiet;
    private List<Piece> _pieces = [];
    private readonly List<(string, Func<Task>)> _btns = [];
    private readonly List<Rectangle> _hits = [];          // computed each FitHeight, so that Hit needs no layout of its own
    private Size _body;
    private int _over = -1;
    private bool _busy;
    private (string Text, Color Ink)? _note;
    private int _noteH;
    private const int Head = 26, Pad = 16;

    /// <summary>One selectable box per piece, created as needed and reused.</summary>
    private readonly List<Words> _boxes = [];

    /// <summary>A message is one box per piece, each of them selectable on its own. A line has no boxes; it is painted.</summary>
    private void Fill()
    {
        // A line is painted by OnPaint, so boxes left from an earlier speaker are hidden instead
        // of removed.
        if (_who == Who.Line) { foreach (var b in _boxes) b.Visible = false; return; }
        // Boxes are only ever added and never removed. When a piece count shrinks, the spare boxes
        // are hidden by the loop below.
        while (_boxes.Count < _pieces.Count) { var b = new Words(); _boxes.Add(b); Controls.Add(b); }

        var fill = _who == Who.Me ? Theme.Accent
            : _who == Who.Act && !_quiet && !_bad ? Theme.Soft : Theme.Card;
        var ink = _who == Who.Me ? Theme.AccentInk : _bad ? Theme.Bad : _quiet ? Theme.Dim : Theme.Ink;

        for (int i = 0; i < _boxes.Count; i++)
        {
            var b = _boxes[i];
            var p = i < _pieces.Count ? _pieces[i] : null;
            // An empty piece, such as the one Cut returns for empty input, keeps its box hidden.
            b.Visible = p is not null && p.Text.Length > 0;
            if (p is null) continue;

            p.Box = b;
            b.Font = p.Code ? Theme.Mono() : Face;
            b.BackColor = p.Code ? Color.FromArgb(4, 8, 6) : fill;
            b.ForeColor = ink;

            // The box shows line breaks only as CR LF. The converted text is also what b.Text is
            // compared against, so an unchanged piece skips the reassignment.
            var t = p.Text.Replace("\n", "\r\n");
            if (b.Text == t) continue;

            var at = b.SelectionStart; var len = b.SelectionLength;
            // Appending only when something is selected keeps the selection, because assigning
            // Text would clear it. With nothing selected a full assignment loses nothing. ReadOnly
            // is lifted only for the append, and the selection is restored afterwards.
            if (len > 0 && t.StartsWith(b.Text))          // streaming grows at the end - append, and keep the selection
            {
                b.ReadOnly = false; b.AppendText(t[b.Text.Length..]); b.ReadOnly = true; b.Select(at, len);
            }
            else b.Text = t;
        }
    }

    /// <summary>The text as it was given.</summary>
    public string Body => _text;
    public bool IsBad => _bad;
    public Who Speaker => _who;

    /// <summary>The Undo button if the message has one, otherwise the last button offered, or null when there are none.</summary>
    public Func<Task> FirstButton => _btns.FirstOrDefault(b => b.Item1 == "Undo").Item2 ?? (_btns.Count > 0 ? _btns[^1].Item2 : null);

    /// <summary>What the buttons say, in the order they are offered.</summary>
    public IEnumerable<string> ButtonLabels => _btns.Select(b => b.Item1);

    /// <summary>
    /// Text and AccessibleName both carry the speaker prefix, so a screen reader says who is
    /// speaking. A line has no prefix.
    /// </summary>
    private void Named() => Text =
        AccessibleName = _who switch { Who.Me => "You: ", Who.Zalveno or Who.Act => "Zalveno: ", _ => "" } + _text;

    /// <summary>Puts the text on the clipboard. One helper rather than four copies of the same try/catch.</summary>
    private static void Put(string text)
    {
        try { System.Windows.Forms.Clipboard.SetText(text); }
        catch { /* another program may hold the clipboard */ }
    }

    public Bubble(Who who, string text, bool bad = false)
    {
        (_who, _text, _bad) = (who, text, bad);
        _pieces = Cut(text);
        DoubleBuffered = true; BackColor = Theme.Bg;

        SetStyle(ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.StaticText;
        Named();

        if (who != Who.Line)
        {
            var m = new System.Windows.Forms.ContextMenuStrip();
            m.Items.Add("Copy").Click += (_, _) => Put(_text);     // a drag that selects is no help to a keyboard user
            ContextMenuStrip = m;
        }
    }

    /// <summary>
    /// This re-cuts the text, but layout waits for the next FitHeight, because Invalidate only
    /// repaints.
    /// </summary>
    public void Set(string text, bool bad = false) { _text = text; _bad = bad; _pieces = Cut(text); Named(); Invalidate(); }

    /// <summary>Re-points the same bubble at another speaker and text, rather than adding a second one.</summary>
    public void Become(Who who, string text, bool bad = false) { _who = who; Set(text, bad); }
    public void Button(string label, Func<Task> run) { _btns.Add((label, run)); Invalidate(); }

    /// <summary>Drops the buttons; given a text, shows it in place as a quiet note.</summary>
    public void Settle(string text = null) { _btns.Clear(); _quiet = text is not null; Set(text ?? _text); }

    /// <summary>A line under the message, in the colour given: what became of it.</summary>
    public void Note(string text, Color colour) { _note = (text, colour); (Parent as Stack)?.Relayout(); Invalidate(); }

    // ----- text → pieces, with a copy button on every code block -----

    /// <summary>Splits once and for all: the fence a string is written in is not "code" but a separator, between bits that get styled and bits that do not.</summary>
    private static List<Piece> Cut(string s)
    {
        var r = new List<Piece>();
        var rest = s.Replace("\r", "");
        while (rest.Length > 0)
        {
            // The opening fence must start its line, and it needs a newline after it. The first
            // word after the backticks becomes the language label, and anything after that word is
            // ignored.
            var m = System.Text.RegularExpressions.Regex.Match(rest, @"(?m)^[ \t]*```[ \t]*([\w+#.-]*)[^\n`]*\n");
            if (!m.Success) { r.Add(new Piece(Plain(rest), false, "")); break; }
            // Whitespace between two blocks does not become a piece of its own.
            if (m.Index > 0 && rest[..m.Index].Trim().Length > 0)
                r.Add(new Piece(Plain(rest[..m.Index]), false, ""));
            rest = rest[(m.Index + m.Length)..];
            // If there is no closing fence, the rest of the text is code, which lets a block still
            // being streamed show as code.
            var end = System.Text.RegularExpressions.Regex.Match(rest, @"(?m)^[ \t]*```[ \t]*$");
            var code = end.Success ? rest[..end.Index] : rest;
            // A block with no language word gets the label "code".
            r.Add(new Piece(Level(code.TrimEnd('\n')), true, m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : "code"));
            rest = end.Success ? rest[(end.Index + end.Length)..].TrimStart('\n') : "";
        }
        // Empty input still yields one piece, so layout and Fill always have something to work
        // with.
        if (r.Count == 0) r.Add(new Piece("", false, ""));
        return r;
    }

    /// <summary>Takes off the margin every line of a block carries - nested under <c>- </c> or a heading it comes out a fixed number
    /// of spaces in, and that margin is where a monospaced line stops fitting. The shortest line's indent is the one cut, so code
    /// that is genuinely indented keeps its indentation.</summary>
    private static string Level(string code)
    {
        var lines = code.Split('\n');
        var body = lines.Where(l => l.Trim().Length > 0).ToArray();
        if (body.Length == 0) return code;
        // Only spaces count as indent, and blank lines are left out. For example, lines indented
        // 4, 6 and 4 lose 4 each and come out as 0, 2 and 0.
        int cut = body.Min(l => l.Length - l.TrimStart(' ').Length);
        // A blank line shorter than the cut is trimmed rather than sliced, which would throw.
        return cut == 0 ? code : string.Join('\n', lines.Select(l => l.Length < cut ? l.TrimStart(' ') : l[cut..]));
    }

    /// <summary>Model Markdown cut to what lays out flat. Bold, italics, code spans and links lose their markers and keep their
    /// words; a list keeps its bullets and checkboxes; a table keeps its rows; a quote is indented, and rules and heading marks are dropped.</summary>
    private static string Plain(string s)
    {
        // Bold is unwrapped first. Otherwise the single-star italic pattern would match inside the
        // doubled stars.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\*\*([^*\n]+)\*\*", "$1");
        // A star counts only when space, an opening bracket or the line start comes before it, and
        // space or punctuation comes after. This leaves a star in an expression such as 2*3*4
        // alone.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<=^|[\s(])\*([^*\s][^*\n]*)\*(?=[\s).,!?:;]|$)", "$1", System.Text.RegularExpressions.RegexOptions.Multiline);
        s = System.Text.RegularExpressions.Regex.Replace(s, @"`([^`\n]+)`", "$1");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\[([^\]\n]+)\]\((https?://[^\s)]+)\)", "$1 ($2)");
        // Before the list bullet, which would take the [ ] with it.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^([ \t]*)[-*+][ \t]+\[[ ]\][ \t]+", "$1  ☐  ");
        // The checkbox patterns run before the plain bullet on line 167. That rule would otherwise
        // consume the dash and leave a raw [x].
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^([ \t]*)[-*+][ \t]+\[[xX]\][ \t]+", "$1  ☑  ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^([ \t]*)[-*+][ \t]+", "$1  •  ");
        // The separator row of a table is removed whole, along with its newline, before the rows
        // themselves are joined.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^[ \t]*\|?[ \t]*:?-{2,}:?[ \t]*(?:\|[ \t]*:?-{2,}:?[ \t]*)+\|?[ \t]*\n?", "");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^[ \t]*\|(.+)\|[ \t]*$",
            m => string.Join("   ·   ", m.Groups[1].Value.Split('|').Select(x => x.Trim())));
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^[ \t]*>[ \t]?", "  ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^[ \t]*(?:[-*_][ \t]*){3,}$", "");      // a horizontal rule
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?m)^#{1,6}[ \t]+", "");
        // Runs of blank lines left by removed rules and separators collapse to a single blank
        // line.
        return System.Text.RegularExpressions.Regex.Replace(s, @"\n{3,}", "\n\n").Trim('\n').TrimEnd();
    }

    private System.Drawing.Font Face => _who == Who.Line ? Theme.Font(9) : Theme.Font();

    public int FitHeight(int width)
    {
        // Your own messages take up to 78% of the width and the others 90%. The width never goes
        // below 80. At a width of 500, yours give 358 and the others 418.
        int maxW = Math.Max(80, _who == Who.Line ? width - 60 : (int)(width * (_who == Who.Me ? 0.78 : 0.9)) - 32);
        int inner = 0, h = 0;
        Fill();
        foreach (var pc in _pieces)
        {
            pc.Size = pc.Code ? Theme.Measure(pc.Text, Theme.Mono(), maxW - 24) : Theme.Measure(pc.Text, Face, maxW);
            var b = pc.Box;
            if (b is not null && _who != Who.Line && pc.Text.Length > 0)
            {
                b.Width = Math.Min(pc.Size.Width + 8, pc.Code ? maxW - 22 : maxW + 6);
                // The height comes from the box's own line count rather than from the measured
                // text, so the painted frame matches the box's real wrapping.
                pc.Size = new Size(pc.Size.Width, b.Lines_ * (pc.Code ? Theme.Mono() : Face).Height);
            }
            // A code block is at least 190 wide, which leaves room for the language label and the
            // Copy link. It adds the header, plus 14 below the code.
            if (pc.Code) { inner = Math.Max(inner, Math.Max(pc.Size.Width + 24, 190)); h += Head + pc.Size.Height + 14; }
            else { inner = Math.Max(inner, pc.Size.Width); h += pc.Size.Height; }
            h += 8;
        }
        // Removes the gap added after the last piece. This assumes there is at least one piece,
        // which Cut guarantees.
        h -= 8;
        if (_note is { } note)
        {
            var said = Theme.Measure(note.Text, Theme.Font(9), maxW);
            _noteH = said.Height;
            inner = Math.Max(inner, said.Width);
            h += 8 + _noteH;
        }

        _hits.Clear();
        int x = 0, row = 0;
        foreach (var btn in _btns)
        {
            int w = System.Windows.Forms.TextRenderer.MeasureText(btn.Item1, Theme.Font(9)).Width + 22;
            // A button that would overrun the width starts a new row, unless it is the first on
            // its row. The width is then capped, so one long label still fits.
            if (x > 0 && x + w > maxW) { x = 0; row += Head + 6; }
            w = Math.Min(w, maxW);
            _hits.Add(new Rectangle(Pad + x, row, w, Head));
            x += w + 8;
            inner = Math.Max(inner, Math.Min(maxW, x - 8));
        }

        _body = new Size(Math.Min(maxW, inner), h);
        var height = h + (_who == Who.Line ? 6 : 22);
        if (_btns.Count > 0) height += row + Head + 10;
        // Buttons hit-test in client space while they paint there too, so anything above them must move them with it.
        for (int i = 0; i < _hits.Count; i++) _hits[i] = _hits[i] with { Y = h + 11 + 8 + _hits[i].Y };

        // Places the text boxes where OnPaint leaves room for them.
        int left = _who != Who.Me ? 0 : width - (_body.Width + 32) - 2;
        int y = 11;
        foreach (var pc in _pieces)
        {
            var b = pc.Box;
            if (b is not null && _who != Who.Line)
                b.SetBounds(left + Pad + (pc.Code ? 12 : 0), y + (pc.Code ? Head : 0), b.Width, pc.Size.Height + 2);
            // The steps here must stay the same as in OnPaint and in the height sum above. If they
            // differ, the boxes drift off their painted frames.
            y += pc.Code ? Head + pc.Size.Height + 14 + 8 : pc.Size.Height + 8;
        }
        return height;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (_who == Who.Line)
        {
            System.Windows.Forms.TextRenderer.DrawText(g, _text, Face, ClientRectangle, Theme.Dim,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPrefix
                | System.Windows.Forms.TextFormatFlags.TextBoxControl | System.Windows.Forms.TextFormatFlags.NoPadding);
            return;
        }

        int bw = _body.Width + 32;
        int left = _who == Who.Me ? Width - bw - 2 : 0;
        var rc = new Rectangle(left, 0, bw, Height);
        Theme.Box(g, rc, 17, _who == Who.Me ? Theme.Accent : _who == Who.Act && !_quiet && !_bad ? Theme.Soft : Theme.Card,
            _who != Who.Me ? (_bad ? Color.FromArgb(90, 42, 40) : _who == Who.Act && !_quiet ? Theme.SoftLine : Theme.Line) : null);

        int y = Pad - 5;
        foreach (var pc in _pieces)
        {
            if (!pc.Code) { /* the own Box draws it */ y += pc.Size.Height + 8; continue; }
            var cr = new Rectangle(rc.X + Pad, y, _body.Width, Head + pc.Size.Height + 14);
            Theme.Box(g, cr, 10, Color.FromArgb(4, 8, 6), Theme.Line);
            System.Windows.Forms.TextRenderer.DrawText(g, pc.Lang, Theme.Font(8.5f), new Point(cr.X + 12, cr.Y + 6), Theme.Dim,
                System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.SingleLine
                | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis);
            // A tap target of its own, so copying a block needs no selection.
            pc.Copy = new Rectangle(cr.Right - 60, cr.Y + 2, 56, 22);
            System.Windows.Forms.TextRenderer.DrawText(g, "Copy", Theme.Font(8.5f), pc.Copy, Theme.Accent,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            y += cr.Height + 8;
        }

        if (_note is { } note)
            System.Windows.Forms.TextRenderer.DrawText(g, note.Text, Theme.Font(9), new Rectangle(rc.X + Pad, 11 + _body.Height - _noteH, _body.Width, _noteH + 2), note.Ink,
                System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.TextBoxControl
                | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoPadding);

        for (int i = 0; i < _hits.Count && i < _btns.Count; i++)
        {
            var h = Hit(i);
            Theme.Box(g, h, 13, i == _over && !_busy ? Theme.Hover : _who == Who.Act ? Color.FromArgb(9, 42, 25) : Theme.Card, i == _over ? Theme.Accent : Theme.SoftLine);
            System.Windows.Forms.TextRenderer.DrawText(g, _btns[i].Item1, Theme.Font(9), h, _busy ? Theme.Dim : i == _over ? Theme.Accent : Theme.Ink,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter
                | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Your own messages never expose buttons to the mouse, even though rectangles are laid out for
    /// them.
    /// </summary>
    private Rectangle Hit(int i) => _who != Who.Me ? _hits[i] : Rectangle.Empty;
    private int At(Point p) { for (int i = 0; i < _hits.Count; i++) if (Hit(i).Contains(p)) return i; return -1; }
    private Piece CopyAt(Point p) => _pieces.FirstOrDefault(pc => pc.Code && pc.Copy.Contains(p));

    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
    {
        int i = At(e.Location);
        Cursor = i >= 0 || CopyAt(e.Location) is not null ? Cursors.Hand : Cursors.Default;
        if (i != _over) { _over = i; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { if (_over >= 0) { _over = -1; Invalidate(); } base.OnMouseLeave(e); }

    protected override async void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // While a button's task runs, every click is ignored, so one action cannot start twice.
        if (e.Button != System.Windows.Forms.MouseButtons.Left || _busy) return;
        if (CopyAt(e.Location) is { } pc) { Put(pc.Text); return; }
        int i = At(e.Location); if (i < 0) return;
        _busy = true; Invalidate();
        // A failing action is noted instead of escaping the async void handler, where it would
        // bring down the UI thread.
        try { await _btns[i].Item2(); }
        catch (Exception ex) { Crash.Note(ex); }
        finally { _busy = false; if (!IsDisposed) Invalidate(); }
    }
}
