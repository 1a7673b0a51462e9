namespace Zalveno;

/// <summary>
/// One choice among a few, as a card: a word and a line on why, outlined in the accent while it
/// is the one chosen.
/// </summary>
internal sealed class ToggleRow : Control
{
    private readonly string _word, _why;
    private bool _on, _over;

    /// <summary>Raised when the card is clicked or chosen from the keyboard.</summary>
    public event Action? Picked;

    /// <summary>The key this card stands for.</summary>
    public string KeyValue { get; }

    public ToggleRow(string word, string key, string why)
    {
        _word = word; _why = why; KeyValue = key;
        Text = AccessibleName = word + ", " + why;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        TabStop = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.RadioButton;
    }

    public void SetOn(bool on) { _on = on; Invalidate(); }

    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override bool IsInputKey(Keys k) => k is Keys.Return or Keys.Space || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode is Keys.Return or Keys.Space) Picked?.Invoke(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button == MouseButtons.Left) { Focus(); Picked?.Invoke(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Card);
        Theme.Box(e.Graphics, ClientRectangle, 12, _on ? Theme.Soft : _over ? Theme.Hover : Theme.Card,
            _on ? Theme.Accent : Focused ? Theme.SoftLine : Theme.Line);
        const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(e.Graphics, _word, Theme.Font(10.5f, true), new Rectangle(14, 5, Width - 24, 20),
            _on ? Theme.Accent : Theme.Ink, line);
        TextRenderer.DrawText(e.Graphics, _why, Theme.Font(9), new Rectangle(14, 24, Width - 24, 18), Theme.Dim, line);
    }
}
