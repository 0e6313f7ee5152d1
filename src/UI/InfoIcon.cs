namespace Sylavo.UI;

/// <summary>A round "i" help icon.</summary>
internal sealed class InfoIcon : Label
{
    private static readonly Color InfoBlue = Color.FromArgb(33, 150, 243);

    public InfoIcon()
    {
        AutoSize = false;
        Width = 18;
        Height = 18;
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;   // the parent's bg shows through the empty area
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The shorter side sets the size so the ring stays round if the control is not square.
        int d = Math.Min(Width, Height);
        // The ring drawn with a comparatively THICK pen (v1.0.14): a ~1px ring read as weak
        // next to the bold "i". Scaled with the control so HighDpi keeps the ring/"i" proportion.
        float th = Math.Max(1.4f, d * 0.09f);   // Ring weight (v1.0.16): a little slimmer.
        float inset = th;
        // Inset by the pen width so the stroke, centred on the path, stays inside the control; the
        // extra 1 keeps the right and bottom edge from clipping.
        var ring = new RectangleF(inset, inset, d - inset * 2 - 1, d - inset * 2 - 1);
        using (var pen = new Pen(InfoBlue, th)) g.DrawEllipse(pen, ring);
        // Pixel units tie the glyph to the ring size rather than to the DPI point scale.
        using var font = new Font(Font.FontFamily, d * 0.52f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, "i", font, new Rectangle(0, 0, Width, Height), InfoBlue,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
