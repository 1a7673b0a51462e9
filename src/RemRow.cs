using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>One reminder as a row you can act on: tick it done, or open it for
/// a row of snooze and edit choices.</summary>
internal sealed class RemRow : Control, IFit
{
    private readonly string _text, _sub;
    private readonly Func<Task> _done;
    private readonly bool _late, _high;
    private readonly FlowLayoutPanel _acts;
    private readonly Action _relayout;
    private bool _open, _over, _tickOver, _going;
    private int _textH;
    private readonly TodayPanel _owner;
    private readonly string _id;

    public RemRow(JsonNode n, bool late, TodayPanel owner, Action relayout)
    {
        _acts = new FlowLayoutPanel
        {
            Visible = false,
            WrapContents = true,
            BackColor = Theme.Card,
            Margin = Padding.Empty,
        };

        _relayout = relayout;
        _late = late;
        _owner = owner;
        _id = Read.Str(n, "id");
        // A row stays open or shut as the user last left it, keyed by id, so a rebuild keeps that
        // state; with no stored choice an overdue row starts open.
        _open = owner.Opened.TryGetValue(_id, out bool remembered) ? remembered : late;
        _text = Read.Str(n, "text");
        _high = Read.Str(n, "priority") == "high";
        long due = Read.Long(n, "due");
        string recurs = Read.Str(n, "recurs");
        // Empty parts are dropped so the separator only appears between two real parts; with no
        // due (0 or less) and no repeat the sub line is empty and takes no height.
        _sub = string.Join("    ", new[] { due > 0 ? When.Due(due) : "", Repeats.Words(recurs) }
            .Where(s => s.Length > 0));

        DoubleBuffered = true;
        BackColor = Theme.Bg;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.ListItem;
        Text = _text;
        AccessibleName = _text + (_sub.Length > 0 ? ", " + _sub : "");

        _done = async () =>
        {
            // Set before awaiting so the row paints ticked and dimmed at once, and further clicks,
            // on the tick or on Done, and Space presses are ignored while the owner finishes it.
            if (_going) return;
            _going = true; Invalidate();
            await owner.Finish(n);
        };

        void Action(string label, Func<Task> run, Color? ink = null)
        {
            FlatBtn button = new(label, BtnKind.Ghost, 9f) { Margin = new Padding(0, 0, 6, 4) };
            if (ink is { } c) button.ForeColor = c;
            button.Click += async (_, _) => await run();
            _acts.Controls.Add(button);
        }
        Action("Done", _done, Theme.Accent);
        Action("+10 min", () => owner.Snooze(n, new JsonObject { ["snoozeMinutes"] = 10 }, "In 10 minutes"));
        Action("+1 hour", () => owner.Snooze(n, new JsonObject { ["snoozeMinutes"] = 60 }, "In an hour"));
        // The "Tonight" choice is offered only before 18:00, since it always targets 19:00 today
        // and would otherwise land in the past or within the hour.
        if (When.Now.Hour < 18)
            Action("Tonight", () => owner.Snooze(n, new JsonObject { ["due"] = When.Ms(When.Today.AddHours(19)) }, "Tonight at 7"));
        Action("Tomorrow", () => owner.Snooze(n, new JsonObject { ["due"] = When.Ms(When.Today.AddDays(1).AddHours(9)) }, "Tomorrow at 9"));
        Action("Change", () => { owner.Change(n); return Task.CompletedTask; });
        Action("Delete", () => owner.Delete(n), Theme.Bad);
        Controls.Add(_acts);
    }

    /// <summary>
    /// The text column starts at x 54 and the action panel sits at x 54, both just right of this
    /// tick.
    /// </summary>
    private Rectangle Tick => new(16, 13, 24, 24);                 // centre is (28,25)

    public int FitHeight(int width)
    {
        // 74 is the left text start of 54 plus a 20 px right margin; OnPaint draws into the same
        // width, so wrapping matches the measured height.
        _textH = Theme.Measure(_text, Theme.Font(11f), width - 74).Height;
        // 14 top padding plus the text, and 20 more when a sub line or the important tag is drawn
        // below it.
        int row = 14 + _textH + (_sub.Length > 0 || _high ? 20 : 0);
        // Visibility follows _open here rather than in Toggle, so the panel is shown only once it
        // has been sized.
        _acts.Visible = _open;
        if (_open)
        {
            _acts.Width = width - 70;
            // A real height, not MinimumSize: a MinimumSize of 0 is what WinForms
            // clamps up to its ~23 px floor, and because the floor is smaller than
            // the buttons the panel painted them clipped.
            _acts.Height = _acts.GetPreferredSize(new Size(width - 70, 0)).Height;
            _acts.Location = new Point(54, row + 6);
            row += _acts.Height + 8;
        }
        return row + 13;
    }

    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    // Leaving moves mouse capture from us to one of the action buttons, which
    // fires our Leave while the pointer is still over the row. Unhover only when
    // the pointer is really gone.
    protected override void OnMouseLeave(EventArgs e)
    {
        // Returns true while the pointer is still inside, keeping the hover outline.
        _over = ClientRectangle.Contains(PointToClient(Cursor.Position));
        _tickOver = false; Invalidate(); base.OnMouseLeave(e);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool over = Rectangle.Inflate(Tick, 8, 8).Contains(e.Location);
        if (over != _tickOver) { _tickOver = over; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    // Space and Enter belong to a focused row.
    protected override bool IsInputKey(Keys k) =>
        k is Keys.Space or Keys.Enter || base.IsInputKey(k);

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space completes the reminder, the same as clicking the tick; Enter opens or closes the
        // actions.
        if (e.KeyCode == Keys.Space) { if (!_going) await _done(); }
        else if (e.KeyCode == Keys.Enter) Toggle();
    }

    protected override async void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || _going) return;
        // The tick's hit area is 8 px wider on each side than the drawn circle, matching the hover
        // test, so a near miss still counts.
        if (Rectangle.Inflate(Tick, 8, 8).Contains(e.Location)) { await _done(); return; }
        Focus();                                                // keys then stay with
        Toggle();                                               // the row just opened
    }

    private void Toggle()
    {
        _open = !_open;
        // Stored on the owner so the open state survives the row being rebuilt.
        _owner.Opened[_id] = _open;
        // The row's height changes when it opens, so the owner must lay rows out again.
        _relayout();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Theme.Box(e.Graphics, ClientRectangle, 14f, Theme.Card,
            _over || Focused ? Theme.SoftLine : Theme.Line);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (Pen tickPen = new(_tickOver || _going ? Theme.Accent : Theme.SoftLine, 2f))
            g.DrawEllipse(tickPen, Tick);

        if (_tickOver || _going)
        {
            using Pen mark = new(Theme.Accent, 2.4f);
            Rectangle t = Tick;
            g.DrawLines(mark, new[] { new Point(t.X + 6, t.Y + 12), new Point(t.X + 10, t.Y + 17), new Point(t.X + 18, t.Y + 8) });
        }

        // Text. The + 2 is a guard: on a second line ClearType drew descenders
        // ("g", "y") against the clip edge until the line was given room.
        TextRenderer.DrawText(g, _text, Theme.Font(11f),
            new Rectangle(54, 14, Width - 74, _textH + 2),
            _going ? Theme.Dim : Theme.Ink,
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // The important tag rides after the time.
        const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        int x = 54;
        if (_sub.Length > 0)
        {
            TextRenderer.DrawText(g, _sub, Theme.Font(9f), new Point(x, 17 + _textH),
                _late ? Theme.Warn : Theme.Dim, line);
            // The next item starts 14 px after the measured sub line so the tag sits on the same
            // line after it.
            x += TextRenderer.MeasureText(g, _sub, Theme.Font(9f), Size, line).Width + 14;
        }
        if (_high)
        {
            TextRenderer.DrawText(g, "important", Theme.Font(9f), new Point(x, 17 + _textH),
                Theme.Bad, line);
        }
    }
}
