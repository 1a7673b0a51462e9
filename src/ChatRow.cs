using System.Windows.Forms;

namespace Zalveno;

/// <summary>
/// One conversation in the picker's list.
///
/// A hand-drawn control, painted to match the ink-on-card rows of the app, with a menu opened by
/// right-click, by the dots at its right end or from the keyboard.
/// </summary>
internal sealed class ChatRow : Control, IFit
{
    /// <summary>
    /// _on paints the row with the Soft fill and Accent text. _dim switches the text to Theme.Dim.
    /// </summary>
    private readonly bool _on, _dim;
    /// <summary>
    /// An empty _found gives a single-line row. Otherwise a second, smaller line is drawn and the
    /// row is 46 px tall.
    /// </summary>
    private readonly string _found;
    /// <summary>
    /// The menu is fetched from this delegate each time it is shown, not built once.
    /// </summary>
    private readonly Func<ContextMenuStrip> _menu;
    private readonly Action _open;
    private bool _over;
    private bool _dots;
    public readonly string Id;

    public ChatRow(string id, string title, string found, bool on, bool dim, Action open, Func<ContextMenuStrip> menu)
    {
        Id = id; _on = on; _dim = dim; _found = found; _open = open; _menu = menu;
        Text = title;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        // ResizeRedraw is needed because the dots and the text widths depend on Width. Selectable
        // lets the row take keyboard focus.
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;   // focusable, and therefore reachable by narrator
        AccessibleRole = System.Windows.Forms.AccessibleRole.ListItem;
        AccessibleName = "Chat: " + title;
    }

    /// <summary>The conversation preview makes a found row taller than a plain one</summary>
    public int FitHeight(int width) => _found.Length > 0 ? 46 : 32;

    /// <summary>
    /// A 26x24 hit area 2 px in from the right edge, centred vertically. With width 300 and height
    /// 32 it covers x 272–298, y 4–28.
    /// </summary>
    private Rectangle Dots => new(Width - 28, (Height - 24) / 2, 26, 24);

    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving the row also clears the dots hover, so the dots do not stay highlighted on return.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _over = _dots = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var d = Dots.Contains(e.Location);
        // Repaints only when the pointer crosses the dots' edge, not on every move.
        if (d != _dots) { _dots = d; Invalidate(); }
        base.OnMouseMove(e);
    }
    // Keyboard focus repaints the row with its outline
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Without this, Return and Space are treated as dialog keys and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k is Keys.Return or Keys.Space || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The Apps key and Shift+F10 are the keyboard ways to open a context menu. It opens just
        // below the row's left side.
        if (e.KeyCode is Keys.Return or Keys.Space) _open();
        else if (e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift))
            _menu()!.Show(this, new Point(12, Height));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Right) _menu()!.Show(this, e.Location);
        else if (e.Button == MouseButtons.Left)
        {
            // A click on the dots opens the menu under them. A click anywhere else opens the
            // conversation.
            if (Dots.Contains(e.Location)) _menu()!.Show(this, new Point(Width - 28, Height));
            else _open();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_on || _over || Focused) Theme.Box(e.Graphics, ClientRectangle, 9,
            _on ? Theme.Soft : Theme.Hover,
            Focused ? Theme.SoftLine : null);
        var fg = _on ? Theme.Accent : _dim ? Theme.Dim : Theme.Ink;
        // While hovered or focused, the title loses 40 px of width to leave room for the dots. A
        // found row puts the title in a 20 px band at the top.
        TextRenderer.DrawText(e.Graphics, Text, Theme.Font(10f), new Rectangle(10, _found.Length > 0 ? 5 : 0, Width - (_over || Focused ? 40 : 18), _found.Length > 0 ? 20 : Height), fg,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        if (_found.Length > 0)
            TextRenderer.DrawText(e.Graphics, _found, Theme.Font(8.5f), new Rectangle(10, 25, Width - 18, 18), Theme.Dim,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        // The dots are drawn only on hover or focus, matching where they can be clicked.
        if (!_over && !Focused) return;
        using var bd = new SolidBrush(_dots ? Theme.Accent : Theme.Dim);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Three 3.4 px dots, 6 px apart, starting 5 px into the hit area.
        for (int i = 0; i < 3; i++) e.Graphics.FillEllipse(bd, Dots.X + 5 + i * 6, Dots.Y + 11, 3.4f, 3.4f);
    }
}

/// <summary>
/// A clickable sentence, painted to look like the chat links that are already in the app.
///
/// It paints its own text in Theme.Dim, and in Theme.Accent while the mouse is over it.
/// </summary>
internal sealed class ChatLink : Control, IFit
{
    private readonly Action _go;
    private bool _over;
    public ChatLink(string text, Action go)
    {
        _go = go;
        Text = AccessibleName = text;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        AccessibleRole = System.Windows.Forms.AccessibleRole.Link;
    }
    /// <summary>
    /// A fixed height whatever the width, since the text is drawn on a single line.
    /// </summary>
    public int FitHeight(int width) => 30;
    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only a left-button release runs the action. Other buttons do nothing.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button == MouseButtons.Left) _go(); }
    protected override void OnPaint(PaintEventArgs e) => TextRenderer.DrawText(e.Graphics, Text, Theme.Font(9.5f),
        new Rectangle(10, 0, Width - 12, Height), _over ? Theme.Accent : Theme.Dim,
        TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
}
