namespace Zalveno;

/// <summary>
/// A borderless text box inside a rounded box of its own. The text box is <see cref="Box"/>, where
/// the words, the placeholder and the keys are.
/// </summary>
internal sealed class InputBox : Control
{
    public readonly TextBox Box;

    public InputBox(bool multiline, float size)
    {
        Box = new TextBox
        {
            Multiline = multiline,
            AcceptsReturn = false,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Card,
            ForeColor = Theme.Ink,
            Font = Theme.Font(size),
        };
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        Cursor = Cursors.IBeam;
        SetStyle(ControlStyles.ResizeRedraw, true);
        // The frame itself never takes the keys: Tab goes straight to the words.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Controls.Add(Box);
        // The outline lights up while the words have the focus.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        Size = new Size(200, Box.PreferredHeight + 18);
    }

    /// <summary>A click on the frame puts the cursor in the words.</summary>
    protected override void OnMouseDown(MouseEventArgs e) { Box.Focus(); base.OnMouseDown(e); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // One line sits in the middle of the box; several fill it.
        int h = Box.Multiline ? Height - 16 : Box.PreferredHeight;
        Box.SetBounds(12, Box.Multiline ? 8 : Math.Max(2, (Height - h) / 2), Math.Max(10, Width - 24), Math.Max(10, h));
    }

    protected override void OnPaint(PaintEventArgs e) =>
        Theme.Box(e.Graphics, ClientRectangle, 12, Theme.Card, Box.Focused ? Theme.Accent : Theme.SoftLine);
}

/// <summary>A drop-down list painted in the theme.</summary>
internal static class DarkCombo
{
    public static void Dark(ComboBox box)
    {
        box.FlatStyle = FlatStyle.Flat;
        box.BackColor = Theme.Card;
        box.ForeColor = Theme.Ink;
        box.DrawMode = DrawMode.OwnerDrawFixed;
        box.DrawItem += (_, e) =>
        {
            if (e.Index < 0) return;
            bool chosen = (e.State & DrawItemState.Selected) != 0;
            using (var fill = new SolidBrush(chosen ? Theme.Soft : Theme.Card)) e.Graphics.FillRectangle(fill, e.Bounds);
            TextRenderer.DrawText(e.Graphics, box.Items[e.Index]?.ToString() ?? "", box.Font, e.Bounds,
                chosen ? Theme.Accent : Theme.Ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        };
    }
}
