namespace Zalveno;

/// <summary>
/// The scrolling list every page is made of. Its rows stand top to bottom, a gap apart, each as
/// wide as the list and as tall as it says it needs at that width (see <see cref="IFit"/>); a row
/// that does not say keeps its own height.
/// </summary>
internal sealed class Stack : Panel
{
    private readonly int _gap;
    private int _content;
    private bool _laying;

    public Stack(int gap)
    {
        _gap = gap;
        AutoScroll = true;
        DoubleBuffered = true;
        BackColor = Theme.Bg;
    }

    /// <summary>Puts these rows in place of the ones there, which are thrown away. With snap the list
    /// starts again at its top; without it, it stays where the reader was.</summary>
    public void Reset(IEnumerable<Control> rows, bool snap = true)
    {
        var keep = rows.ToList();
        int at = -AutoScrollPosition.Y;
        SuspendLayout();
        var old = Controls.Cast<Control>().ToList();
        Controls.Clear();
        foreach (var c in old) if (!keep.Contains(c)) c.Dispose();
        // Laid out once, below, rather than once for every row added.
        _laying = true;
        try { Controls.AddRange(keep.ToArray()); }
        finally { _laying = false; }
        ResumeLayout(false);
        Relayout();
        AutoScrollPosition = new Point(0, snap ? 0 : at);
    }

    /// <summary>One more row at the end; adding it lays the list out.</summary>
    public void Append(Control row) => Controls.Add(row);

    /// <summary>Places every row again, for when one has changed its height.</summary>
    public void Relayout()
    {
        if (_laying || IsDisposed) return;
        _laying = true;
        try
        {
            SuspendLayout();
            int width = Math.Max(40, Width);
            _content = Place(width);
            // Rows that do not all fit leave room for the scroll bar, so the list never scrolls sideways.
            if (_content > Height)
                _content = Place(Math.Max(40, width - SystemInformation.VerticalScrollBarWidth));
            AutoScrollMinSize = new Size(0, _content);
            ResumeLayout(false);
            foreach (Control c in Controls) c.Invalidate();
        }
        finally { _laying = false; }
    }

    /// <summary>Stacks the rows at this width; returns how tall they stand.</summary>
    private int Place(int width)
    {
        int y = 0, top = AutoScrollPosition.Y;
        foreach (Control c in Controls)
        {
            int h = c is IFit fit ? fit.FitHeight(width) : c.Height;
            c.SetBounds(0, top + y, width, h);
            y += h + _gap;
        }
        return Math.Max(0, y - _gap);
    }

    /// <summary>Shows the end of the list.</summary>
    public void ToBottom() => AutoScrollPosition = new Point(0, Math.Max(0, _content - ClientSize.Height));

    /// <summary>True while the end of the list is in sight, or nearly.</summary>
    public bool NearBottom => -AutoScrollPosition.Y + ClientSize.Height >= _content - 60;

    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
    protected override void OnControlAdded(ControlEventArgs e) { base.OnControlAdded(e); if (!_laying) Relayout(); }
}

/// <summary>A plain sentence as a row of a list.</summary>
internal sealed class Say : Control, IFit
{
    private readonly Color _ink;

    public Say(string text) : this(text, Theme.Dim) { }

    public Say(string text, Color colour)
    {
        _ink = colour;
        Text = AccessibleName = text;
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        AccessibleRole = AccessibleRole.StaticText;
    }

    public int FitHeight(int width) => Theme.Measure(Text, Theme.Font(10.5f), width - 8).Height + 16;

    protected override void OnPaint(PaintEventArgs e) =>
        TextRenderer.DrawText(e.Graphics, Text, Theme.Font(10.5f), new Rectangle(4, 8, Width - 8, Height - 8), _ink,
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
}

/// <summary>
/// A group's heading: its name and how many are under it, and in the second form a link at the
/// right that runs an action on the whole group.
/// </summary>
internal sealed class GroupHead : Control, IFit
{
    private readonly string _title;
    private readonly int _count;
    private readonly Color _ink;
    private readonly string _action;
    private readonly Func<Task>? _run;
    private bool _over, _busy;

    public GroupHead(string title, int count, Color colour) : this(title, count, colour, "", null) { }

    public GroupHead(string title, int count, Color colour, string action, Func<Task>? run)
    {
        _title = title; _count = count; _ink = colour; _action = action; _run = run;
        Text = AccessibleName = $"{title}, {count}";
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        AccessibleRole = AccessibleRole.Grouping;
    }

    public int FitHeight(int width) => 34;

    /// <summary>Where the link is painted, so a click can be matched to it.</summary>
    private Rectangle Link
    {
        get
        {
            if (_run is null) return Rectangle.Empty;
            int w = TextRenderer.MeasureText(_action, Theme.Font(9.5f)).Width;
            return new Rectangle(Width - w - 8, 8, w + 4, 24);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool over = Link.Contains(e.Location);
        Cursor = over ? Cursors.Hand : Cursors.Default;
        if (over != _over) { _over = over; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }

    protected override async void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // One run at a time: a second click while the first is working does nothing.
        if (e.Button != MouseButtons.Left || _run is null || _busy || !Link.Contains(e.Location)) return;
        _busy = true;
        try { await _run(); }
        catch (Exception ex) { Crash.Note(ex); }
        finally { _busy = false; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.Bottom;
        var title = TextRenderer.MeasureText(e.Graphics, _title, Theme.Font(10, true), Size, line);
        TextRenderer.DrawText(e.Graphics, _title, Theme.Font(10, true), new Rectangle(4, 0, title.Width, Height - 6), _ink, line);
        TextRenderer.DrawText(e.Graphics, _count.ToString(), Theme.Font(9), new Rectangle(title.Width + 12, 0, 60, Height - 7), Theme.Dim, line);
        if (_run is not null)
            TextRenderer.DrawText(e.Graphics, _action, Theme.Font(9.5f), Link, _over ? Theme.Ink : Theme.Accent, line | TextFormatFlags.Right);
    }
}
