/*
 * Shows a clickable, focusable row with wrapped main text, an optional bold value at the right, an
 * optional small line beneath with left and right parts, and a hidden panel of action buttons.
 * Which rows are open lives in a set of ids shared with the caller, so a row built later with the
 * same id starts open. Toggling flips the id in that set and calls the relayout callback, which
 * must ask FitHeight again; FitHeight is where the panel's visibility and position are actually
 * set, and it also measures _textH for painting.
 */
using System.Runtime.InteropServices;

namespace Zalveno;

// The profile as a list of rows, not an editable card. The whole row is the target:
// a click, Enter or Space opens or closes its actions, and hover or focus shows
// which row will answer.
internal sealed class ProfRow : Control, IFit
{
    readonly string _sub, _right, _subRight, _id;
    readonly Color _rightInk;
    readonly FlowLayoutPanel _acts = new() { Visible = false, WrapContents = true, BackColor = Theme.Card, Margin = Padding.Empty };
    /// <summary>
    /// Shared set of open row ids; each row reads and flips only its own id.
    /// </summary>
    readonly HashSet<string> _opened;
    readonly Action _relayout;
    /// <summary>
    /// Hover or focus switches the border to Theme.SoftLine so the row that will answer is visible.
    /// </summary>
    bool _over;
    int _textH;

    public ProfRow(string id, string text, string sub, string right, string subRight,
        Color rightInk, HashSet<string> opened, Action relayout)
    {
        _id = id; _sub = sub; _right = right; _subRight = subRight;
        _rightInk = rightInk; _opened = opened; _relayout = relayout;
        Text = text;
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.ListItem;
        // Empty parts are skipped so no stray commas appear; text "Rent" and right "$900" with no
        // sub lines give "Rent, $900".
        AccessibleName = string.Join(", ", new[] { text, right, sub, subRight }
            .Where(s => s.Length > 0));
        Controls.Add(_acts);
    }

    /// <summary>
    /// Returns the row so actions can be chained; ink recolours just this button.
    /// </summary>
    public ProfRow Act(string label, Func<Task> run, Color? ink = null)
    {
        var b = new FlatBtn(label, BtnKind.Ghost, 9f) { Margin = new Padding(0, 0, 6, 4) };
        if (ink.HasValue) b.ForeColor = ink.Value;
        b.Click += async (_, _) => { try { await run(); } catch (Exception ex) { Crash.Note(ex); } };
        _acts.Controls.Add(b);
        return this;
    }

    bool Open => _opened.Contains(_id);
    /// <summary>
    /// Width kept for the bold right value, 12 pixels more than its measured text, or zero without
    /// one; the main text wraps in what remains.
    /// </summary>
    int RightWidth => _right.Length == 0 ? 0 :
        TextRenderer.MeasureText(_right, Theme.Font(11, true)).Width + 12;

    public int FitHeight(int width)
    {
        _textH = Theme.Measure(Text, Theme.Font(11), width - 36 - RightWidth).Height;
        // Adds 20 pixels for the sub line whenever either of its sides has text.
        var h = 12 + _textH + ((_sub.Length > 0 || _subRight.Length > 0) ? 20 : 0);
        // Visibility follows the shared set here, so a toggle only shows once the relayout calls
        // FitHeight again.
        _acts.Visible = Open;
        if (Open)
        {
            _acts.Width = width - 36;
            _acts.Height = _acts.GetPreferredSize(new Size(width - 36, 0)).Height;
            _acts.Location = new Point(18, h + 8);
            h += _acts.Height + 10;
        }
        return h + 12;
    }

    void Toggle()
    {
        // Remove returns false when the id was absent, and then it is added, so one call flips the
        // state.
        if (!_opened.Remove(_id)) _opened.Add(_id);
        // Toggle changes no size or visibility itself; the callback has to re-run FitHeight for
        // the panel to appear or vanish.
        _relayout();
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving can mean the pointer moved onto an action button inside the row, so hover stays
        // on while the cursor is still within the row's bounds.
        _over = ClientRectangle.Contains(PointToClient(Cursor.Position));
        Invalidate();
        base.OnMouseLeave(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>
    /// Enter and Space are claimed as input keys so they reach OnKeyDown instead of being taken by
    /// dialog key handling.
    /// </summary>
    protected override bool IsInputKey(Keys k) =>
        k == Keys.Enter || k == Keys.Space || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) Toggle();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        // Only a left-button release toggles, and it moves keyboard focus here first so the focus
        // border follows the mouse.
        Focus();
        Toggle();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Box(g, ClientRectangle, 14, Theme.Card, _over || Focused ? Theme.SoftLine : Theme.Line);
        TextRenderer.DrawText(g, Text, Theme.Font(11), new Rectangle(18, 12, Width - 36 - RightWidth, _textH + 2),
            Theme.Ink, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
        if (_right.Length > 0)
            TextRenderer.DrawText(g, _right, Theme.Font(11, true),
                new Rectangle(Width - 18 - RightWidth, 12, RightWidth, 24), _rightInk,
                TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        if (_sub.Length > 0)
            TextRenderer.DrawText(g, _sub, Theme.Font(9), new Rectangle(18, 14 + _textH, Width - 140, 18), Theme.Dim,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        if (_subRight.Length > 0)
            TextRenderer.DrawText(g, _subRight, Theme.Font(9), new Rectangle(Width - 138, 14 + _textH, 120, 18), Theme.Dim,
                TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
