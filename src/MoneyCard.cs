/*
 * Paints a self-sized card with a title, an optional large figure, a wrapped caption and one name
 * and amount row per account, with a flow panel of action buttons placed beneath. FitHeight must
 * run at the current width before painting, since it measures the caption into _smallH, which
 * OnPaint reuses, and places the action panel below the painted content. Buttons added through Act
 * run their task and pass any exception to Crash.Note.
 */
namespace Zalveno;

// One card that says what the money is doing: the big number, a line under it,
// one row per account, and the card's actions below.
sealed class MoneyCard : Control, IFit
{
    readonly string _big, _small;
    readonly bool _below;
    readonly List<(string Name, string Money)> _each;
    readonly FlowLayoutPanel _acts = new() { WrapContents = true, BackColor = Theme.Card, Margin = Padding.Empty };
    /// <summary>
    /// Caption height from FitHeight; until FitHeight has run it is zero, so the painted caption
    /// box is only 2 pixels tall.
    /// </summary>
    int _smallH;

    public MoneyCard(string big, string small, bool below, List<(string, string)> each)
    {
        _big = big; _small = small; _below = below; _each = each;
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        SetStyle(ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.StaticText;
        // The card is painted rather than built from labels, so screen readers get this one
        // string; an empty big figure drops out, leaving "Money: " and the caption.
        Text = AccessibleName = "Money: " + (big.Length > 0 ? big + ". " : "") + small;
        Controls.Add(_acts);
    }

    /// <summary>
    /// first picks the primary style; buttons flow in call order and wrap within the panel width
    /// set by FitHeight.
    /// </summary>
    public void Act(string label, Func<Task> run, bool first = false)
    {
        var b = new FlatBtn(label, first ? BtnKind.Primary : BtnKind.Ghost, 10) { Margin = new Padding(0, 0, 8, 4) };
        b.Click += async (_, _) => { try { await run(); } catch (Exception ex) { Crash.Note(ex); } };
        _acts.Controls.Add(b);
    }

    public int FitHeight(int width)
    {
        _smallH = Theme.Measure(_small, Theme.Font(9.5f), width - 36).Height;
        // Mirrors OnPaint's layout: 42 for the title, 46 for a big figure, the caption, a 10 gap,
        // 26 per row; a figure, 40-pixel caption and 2 rows give 42+46+40+10+52 = 190.
        var h = 42 + (_big.Length > 0 ? 46 : 0) + _smallH + 10 + _each.Count * 26;
        _acts.Width = width - 36;
        // Asking the preferred size at fixed width with height 0 gives the height the wrapped
        // buttons need.
        _acts.Height = _acts.GetPreferredSize(new Size(width - 36, 0)).Height;
        _acts.Location = new Point(18, h + 4);
        return h + _acts.Height + 16;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Box(g, ClientRectangle, 16, Theme.Card, Theme.Line);
        TextRenderer.DrawText(g, "Money", Theme.Font(11.5f, true), new Point(18, 14), Theme.Dim,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        var y = 42;
        if (_big.Length > 0)
        {
            // The box starts one pixel left and four up so the 24-point figure fits its 46-pixel
            // band; EndEllipsis trims it when wider than the card.
            TextRenderer.DrawText(g, _big, Theme.Font(24, true),
                new Rectangle(17, y - 4, Width - 36, 48), _below ? Theme.Bad : Theme.Ink,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            y += 46;
        }
        TextRenderer.DrawText(g, _small, Theme.Font(9.5f), new Rectangle(18, y, Width - 36, _smallH + 2), Theme.Dim,
            TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
        y += _smallH + 10;
        foreach (var (name, money) in _each)
        {
            // Names get Width - 198, leaving room for the 160-pixel right-aligned amount column
            // ending 18 pixels from the edge.
            TextRenderer.DrawText(g, name, Theme.Font(10.5f), new Rectangle(18, y, Width - 198, 22), Theme.Ink,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, money, Theme.Font(10.5f, true),
                new Rectangle(Width - 178, y, 160, 22), Theme.Ink,
                TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            y += 26;
        }
    }
}
