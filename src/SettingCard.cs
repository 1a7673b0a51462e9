/*
 * Stacks child controls down a titled card using the running Y cursor, which starts at 46 below
 * the title. Put places each control at Y and moves Y down by its height plus 10 unless newRow is
 * false. FitHeight returns Y plus 8, so it is only right once every control is placed.
 */
namespace Zalveno;

/// <summary>A titled card whose controls are stacked down it row by row.</summary>
internal sealed class SettingCard : Panel, IFit
{
    private readonly string _title;
    public int Y = 46;

    public SettingCard(string title)
    {
        _title = title;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public int FitHeight(int width) => Y + 8;

    public T Put<T>(T c, int x, int w, int h, bool newRow = true) where T : Control
    {
        c.SetBounds(x, Y, w, h);
        if (c is not FlatBtn) c.BackColor = Theme.Card;
        Controls.Add(c);
        // With newRow false the next control shares this row, such as a button beside a field.
        if (newRow) Y += h + 10;
        return c;
    }

    public Label Words(string text, int h = 20, Color? color = null)
    {
        Label label = new()
        {
            Text = text,
            ForeColor = color ?? Theme.Dim,
            Font = Theme.Font(9.5f, false),
            AutoSize = false,
            UseMnemonic = false,
        };
        Put(label, 18, 560, h);
        label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Put set a width of 560; this widens the label to the card's inner width, at least 200.
        label.Width = Math.Max(200, Width - 36);
        return label;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using (SolidBrush bg = new(Theme.Bg))
            e.Graphics.FillRectangle(bg, ClientRectangle);
        Theme.Box(e.Graphics, ClientRectangle, 16f, Theme.Card, Theme.Line);
        TextRenderer.DrawText(e.Graphics, _title, Theme.Font(11.5f, true), new Point(18, 14), Theme.Ink,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}
