namespace Zalveno;

/// <summary>The name, as a mark: a green disc and the word beside it.</summary>
internal sealed class BrandMark : Control
{
    public BrandMark()
    {
        DoubleBuffered = true;
        Text = AccessibleName = "zalveno";
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawIcon(Theme.AppIcon, new Rectangle(0, (Height - 28) / 2, 28, 28));
        TextRenderer.DrawText(e.Graphics, Text, Theme.Font(17, true), new Rectangle(38, 0, Width - 38, Height), Theme.Ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
