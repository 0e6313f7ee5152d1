using System.Drawing.Drawing2D;

namespace Sylavo.UI;

/// <summary>
/// Small toolbar and menu icons drawn by code at the current DPI (16 logical px), in fixed
/// mid-tone colours that read on light and dark themes alike.
/// </summary>
internal static class ToolbarIcons
{
    private static readonly Color Ink = Color.FromArgb(96, 110, 128);
    private static readonly Color Blue = Color.FromArgb(33, 150, 243);
    private static readonly Color FolderYellow = Color.FromArgb(232, 168, 56);
    private static readonly Color Paper = Color.FromArgb(250, 250, 250);

    /// <summary>Runs <paramref name="draw"/> on a transparent square bitmap; its argument is the side in px.</summary>
    private static Bitmap Draw(Action<Graphics, float> draw)
    {
        // All shapes are drawn as fractions of this side, so they scale with DPI. At 100% the side
        // is 16 px.
        int size = UiLayout.Px(16);
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        draw(g, size);
        // The caller owns the returned bitmap and must dispose it; only the Graphics is disposed
        // here.
        return bmp;
    }

    public static Image Gear() => Draw((g, s) =>
    {
        float c = s / 2f;
        using var brush = new SolidBrush(Ink);
        // Eight teeth around a ring, with a hole in the middle.
        for (int i = 0; i < 8; i++)
        {
            // Each tooth is drawn in its own frame, rotated about the centre. Restore drops the
            // rotation, so the angles do not add up; 8 × 45° makes a full turn.
            var state = g.Save();
            g.TranslateTransform(c, c);
            g.RotateTransform(i * 45f);
            g.FillRectangle(brush, -s * 0.09f, -s * 0.47f, s * 0.18f, s * 0.2f);
            g.Restore(state);
        }
        // The ring has radius 0.24s and pen width 0.16s, so it covers 0.16s to 0.32s from the
        // centre. The teeth reach in to 0.27s and join it, and the inner 0.16s stays transparent
        // as the hole.
        using var ring = new Pen(Ink, s * 0.16f);
        float r = s * 0.24f;
        g.DrawEllipse(ring, c - r, c - r, r * 2, r * 2);
    });

    public static Image Folder() => Draw((g, s) =>
    {
        using var brush = new SolidBrush(FolderYellow);
        using var tab = new SolidBrush(ControlPaint.Dark(FolderYellow, 0.05f));
        // The tab is drawn first and a shade darker. The body, starting at 0.3s, covers the lower
        // part of the tab, which runs from 0.2s to 0.36s.
        g.FillRectangle(tab, s * 0.08f, s * 0.2f, s * 0.38f, s * 0.16f);
        g.FillRectangle(brush, s * 0.06f, s * 0.3f, s * 0.88f, s * 0.56f);
    });

    public static Image Palette() => Draw((g, s) =>
    {
        using var body = new SolidBrush(Color.FromArgb(214, 170, 110));
        g.FillEllipse(body, s * 0.06f, s * 0.1f, s * 0.88f, s * 0.8f);
        Color[] dots = { Color.FromArgb(229, 57, 53), Color.FromArgb(67, 160, 71), Blue, Color.FromArgb(253, 216, 53) };
        float[][] at = { new[] { 0.28f, 0.3f }, new[] { 0.5f, 0.22f }, new[] { 0.7f, 0.34f }, new[] { 0.68f, 0.58f } };
        float d = s * 0.16f;
        for (int i = 0; i < dots.Length; i++)
        {
            using var b = new SolidBrush(dots[i]);
            g.FillEllipse(b, s * at[i][0] - d / 2, s * at[i][1] - d / 2, d, d);
        }
        // The thumb hole.
        using var hole = new SolidBrush(Paper);
        g.FillEllipse(hole, s * 0.26f, s * 0.56f, s * 0.18f, s * 0.18f);
    });

    public static Image Globe() => Draw((g, s) =>
    {
        // The pen never drops below 1 px. At 16 px, s / 14 is about 1.14 px.
        using var pen = new Pen(Blue, Math.Max(1f, s / 14f));
        float m = s * 0.08f, w = s - m * 2;
        g.DrawEllipse(pen, m, m, w, w);
        // This narrow ellipse is 0.36s wide, starting at 0.32s, so it is centred at 0.5s like the
        // outer circle.
        g.DrawEllipse(pen, s * 0.32f, m, s * 0.36f, w);
        g.DrawLine(pen, m, s / 2f, s - m, s / 2f);
        g.DrawLine(pen, s / 2f, m, s / 2f, s - m);
    });

    public static Image Help() => Draw((g, s) =>
    {
        using var brush = new SolidBrush(Blue);
        g.FillEllipse(brush, s * 0.04f, s * 0.04f, s * 0.92f, s * 0.92f);
        // The size is in pixels, 62% of the side, which is about 9.9 px at 16 px.
        using var font = new Font(FontFamily.GenericSansSerif, s * 0.62f, FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, "?", font, new Rectangle(0, 0, (int)s, (int)s), Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    });

    /// <summary>Two overlapping sheets.</summary>
    public static Image Copy() => Draw((g, s) =>
    {
        DrawSheet(g, new RectangleF(s * 0.1f, s * 0.06f, s * 0.58f, s * 0.68f), s);
        DrawSheet(g, new RectangleF(s * 0.32f, s * 0.26f, s * 0.58f, s * 0.68f), s);
    });

    /// <summary>A sheet with an arrow leaving it.</summary>
    public static Image OpenFile() => Draw((g, s) =>
    {
        DrawSheet(g, new RectangleF(s * 0.1f, s * 0.06f, s * 0.62f, s * 0.86f), s);
        using var pen = new Pen(Blue, Math.Max(1.5f, s / 9f)) { EndCap = LineCap.Round, StartCap = LineCap.Round };
        // The shaft runs from inside the sheet to the top-right corner. The next two lines draw
        // the arrowhead along the edges from that corner.
        g.DrawLine(pen, s * 0.46f, s * 0.6f, s * 0.88f, s * 0.18f);
        g.DrawLine(pen, s * 0.88f, s * 0.18f, s * 0.88f, s * 0.42f);
        g.DrawLine(pen, s * 0.88f, s * 0.18f, s * 0.64f, s * 0.18f);
    });

    /// <summary>A sheet with a marked line: copying part of a cell's text.</summary>
    public static Image CopyPart() => Draw((g, s) =>
    {
        DrawSheet(g, new RectangleF(s * 0.14f, s * 0.06f, s * 0.72f, s * 0.88f), s);
        using var mark = new SolidBrush(Color.FromArgb(160, Blue));
        g.FillRectangle(mark, s * 0.26f, s * 0.44f, s * 0.48f, s * 0.14f);
    });

    private static void DrawSheet(Graphics g, RectangleF r, float s)
    {
        using var fill = new SolidBrush(Paper);
        using var pen = new Pen(Ink, Math.Max(1f, s / 16f));
        g.FillRectangle(fill, r);
        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        // Text lines on the sheet.
        for (float y = r.Top + r.Height * 0.3f; y < r.Bottom - r.Height * 0.15f; y += r.Height * 0.22f)
            g.DrawLine(pen, r.Left + r.Width * 0.2f, y, r.Right - r.Width * 0.2f, y);
    }
}
