using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zalveno;

/// <summary>
/// The window's one life-sign, bottom left. Each row is a coloured dot and a line of text, stacked
/// up from the bottom edge.
/// </summary>
internal sealed class StatusLine : Control
{
    private (string text, Color color)[] _rows = new[] { ("Connecting…", Theme.Dim) };

    public StatusLine() {
        DoubleBuffered = true;
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.StatusBar;
    }

    /// <summary>
    /// The rows replace the previous ones entirely; an empty call leaves nothing drawn and an empty
    /// accessible name.
    /// </summary>
    public void Set(params (string text, Color color)[] rows) {
        _rows = rows;
        // Screen readers get the same words as the dots, joined with commas, since the colours
        // alone carry nothing to them.
        AccessibleName = string.Join(", ", rows.Select(r => r.text));
        Text = AccessibleName;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Rows are stacked so the last one sits on the bottom edge, each 25 pixels tall; three
        // rows on a 100-pixel control start at y 25. More rows than fit start above the top and
        // are clipped.
        int row = Height - _rows.Length * 25;
        foreach (var (text, color) in _rows) {
            using (var brush = new SolidBrush(color))
                e.Graphics.FillEllipse(brush, 10, row + 6, 8, 8);
            TextRenderer.DrawText(e.Graphics, text, Theme.Font(9.5f), new Rectangle(28, row, Width - 30, 22),
                Theme.Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            row += 25;
        }
    }
}

/// <summary>
/// One destination in the window's own list. A little pill behind the chosen one, and the same soft
/// fill on hover, so it reads as a list you can move down rather than buttons you have to aim at.
/// </summary>
internal sealed class SidebarButton : Control
{
    public readonly string Key;
    private bool _chosen, _over;

    public SidebarButton(string text, string key) {
        Key = key;
        Text = text;
        DoubleBuffered = true;
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        TabStop = true;
        // Selectable lets the control take focus from Tab; ResizeRedraw repaints the pill when the
        // width changes.
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.PageTab;
        AccessibleName = text;
    }
    /// <summary>Change which one is chosen and repaint it.</summary>
    public void Choose(bool on) { _chosen = on; Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// A focused SidebarButton would not see Return: WinForms reserves it as navigation before
    /// KeyDown ever runs. Say so here.
    /// </summary>
    protected override bool IsInputKey(Keys k) =>
        k == Keys.Return || k == Keys.Space || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e) {
        // Return and Space act like a click so the list can be used without a mouse.
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        // Chosen wins over hover for the fill; the outline only shows with keyboard focus, so a
        // focused row with no other state still gets a visible box.
        if (_chosen || _over) {
            Theme.Box(e.Graphics, ClientRectangle, 11,
                _chosen ? Theme.Soft : Theme.Hover, Focused ? Theme.SoftLine : null);
        } else if (Focused) {
            Theme.Box(e.Graphics, ClientRectangle, 11, Theme.Card, Theme.SoftLine);
        }
        TextRenderer.DrawText(e.Graphics, Text, Theme.Font(11, _chosen), new Rectangle(16, 0, Width - 20, Height),
            _chosen ? Theme.Accent : Theme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
