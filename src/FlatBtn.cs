namespace Zalveno;

/// <summary>
/// A flat button painted in the theme. It is a Button underneath, so Click, DialogResult, the
/// accept and cancel keys and the keyboard all work as a Button's do.
/// </summary>
internal sealed class FlatBtn : Button
{
    private readonly BtnKind _kind;
    private bool _over;

    public FlatBtn(string text, BtnKind kind, float size = 10f)
    {
        _kind = kind;
        Text = text;
        Font = Theme.Font(size, kind == BtnKind.Primary);
        ForeColor = kind == BtnKind.Danger ? Theme.Bad : Theme.Ink;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        // Sized to its words until someone gives it bounds, so a row of them flows on its own.
        var words = TextRenderer.MeasureText(text, Font);
        Size = new Size(words.Width + 26, words.Height + 14);
    }

    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        // Primary is filled with the accent; Ghost is outlined; Plain is only words; Danger is
        // outlined in red.
        Color? fill = _kind switch
        {
            BtnKind.Primary => Enabled ? (_over ? ControlPaint.Light(Theme.Accent, 0.2f) : Theme.Accent) : Theme.SoftLine,
            BtnKind.Plain => _over ? Theme.Hover : null,
            _ => _over ? Theme.Hover : Theme.Card,
        };
        Color? line = _kind switch
        {
            BtnKind.Ghost => Focused ? Theme.Accent : Theme.SoftLine,
            BtnKind.Danger => Theme.Bad,
            _ => Focused && _kind == BtnKind.Plain ? Theme.SoftLine : null,
        };
        if (fill is { } f) Theme.Box(g, ClientRectangle, 10, f, line);
        var ink = !Enabled ? Theme.Dim : _kind == BtnKind.Primary ? Theme.AccentInk : ForeColor;
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
