/*
 * Shows a fixed-size dialog with a heading, one column per feature block holding a drawn picture,
 * a name and a description, and a footer with a try button and a close button. Every size is
 * derived from the font height and from measured text, and the client size is then set from the
 * same sums, so the blocks and the window stay in step. The try button sets TrySampleRequested and
 * closes with OK, while the close button, Enter and Esc close with Cancel. The pictures are
 * bitmaps drawn by the nested WelcomeArt at the picture box size, and Dispose releases them.
 */
using Sylavo.Core;
namespace Sylavo.UI;

/// <summary>
/// First-run overview window: icon/name/description blocks (cross-file search, jump to the match,
/// and outside Simple mode collect into a table) and a "Try it" button that sets
/// <see cref="TrySampleRequested"/>.
/// </summary>
public class WelcomeForm : Form
{
    /// <summary>
    /// Passing true drops the table block and swaps in the simple heading, so the window becomes
    /// two columns wide.
    /// </summary>
    public WelcomeForm(bool simple = false)
    {
        Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Regular);
        Text = L("WelcomeMenu");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        UiLayout.ApplySubWindowStyle(this);

        // Size blocks from font metrics instead of fixed pixels so the layout isn't DPI-sensitive.
        int gap = Math.Max(14, Font.Height);
        int margin = UiLayout.FormMargin;
        int colGap = gap;
        // With a font height of 16, gap is 16, so a column is 176 wide, the image is 144 by 96 and
        // lineGap is 8; fonts under 14 high still get a gap of 14.
        int colW = gap * 11;            // per-block column width
        int imgW = gap * 9;
        int imgH = gap * 6;
        int lineGap = gap / 2;

        var titleFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeSubtitle, FontStyle.Bold);
        var nameFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold);

        var blocks = new (Func<Size, Bitmap> Art, string NameKey, string DescKey)[]
        {
            (WelcomeArt.CrossFileSearch, "WelcomeSearchName", "WelcomeSearchDesc"),
            (WelcomeArt.JumpToMatch, "WelcomeJumpName", "WelcomeJumpDesc"),
        };
        // The collection expression builds a new three-element array, and the block count then
        // drives the width and the layout loops.
        if (!simple) blocks = [.. blocks, (WelcomeArt.CollectToTable, "WelcomeTableName", "WelcomeTableDesc")];

        // Three blocks with colW 176 and colGap 16 give 2·margin + 528 + 32; two blocks give
        // 2·margin + 352 + 16.
        int clientW = margin * 2 + colW * blocks.Length + colGap * (blocks.Length - 1);

        string heading = L(simple ? "WelcomeHeadingSimple" : "WelcomeHeading");
        // Measured at the inner width with word wrap and no height bound, so a long heading gets
        // as many lines as it needs.
        int headingH = TextRenderer.MeasureText(heading, titleFont,
            new Size(clientW - margin * 2, int.MaxValue),
            TextFormatFlags.WordBreak).Height;
        var heroLabel = new Label
        {
            Left = margin, Top = margin, Width = clientW - margin * 2, Height = headingH,
            AutoSize = false, Font = titleFont, TextAlign = ContentAlignment.MiddleCenter,
            Text = heading,
        };

        // Measure the tallest name and description once and reuse them, so every column's
        // image, name and description start at the same Y.
        int nameH = 0, descH = 0;
        // Measured at column width with the same fonts the labels use, so a wrapped name or
        // description gets its full height.
        foreach (var (_, nameKey, descKey) in blocks)
        {
            nameH = Math.Max(nameH, TextRenderer.MeasureText(L(nameKey), nameFont,
                new Size(colW, int.MaxValue), TextFormatFlags.WordBreak).Height);
            descH = Math.Max(descH, TextRenderer.MeasureText(L(descKey), Font,
                new Size(colW, int.MaxValue), TextFormatFlags.WordBreak).Height);
        }

        // All columns start one gap below the heading.
        int colTop = heroLabel.Bottom + gap;
        var cells = new List<Control>();
        for (int i = 0; i < blocks.Length; i++)
        {
            var (drawArt, nameKey, descKey) = blocks[i];
            // Block i starts after i columns and i gaps; with margin m, colW 176 and colGap 16,
            // the second block starts at m + 192.
            int x = margin + (colW + colGap) * i;
            // Centred in its column: with colW 176 and imgW 144 the image is inset by 16. Normal
            // size mode draws the bitmap unscaled, and it fits because it is drawn at exactly this
            // size.
            var img = new PictureBox
            {
                Left = x + (colW - imgW) / 2, Top = colTop,
                Width = imgW, Height = imgH,
                SizeMode = PictureBoxSizeMode.Normal,
                BackColor = Color.Transparent,
                Image = drawArt(new Size(imgW, imgH)),
            };
            var name = new Label
            {
                Left = x, Top = img.Bottom + lineGap,
                Width = colW, Height = nameH,
                AutoSize = false, Font = nameFont, TextAlign = ContentAlignment.MiddleCenter,
                Text = L(nameKey),
            };
            // Sits half a lineGap below the name, closer than the name sits to the image.
            var desc = new Label
            {
                Left = x, Top = name.Bottom + lineGap / 2,
                Width = colW, Height = descH,
                AutoSize = false, TextAlign = ContentAlignment.TopCenter,
                Text = L(descKey),
            };
            cells.AddRange([img, name, desc]);
        }

        // Repeats the column stacking: image, lineGap, name, half a lineGap, description. Because
        // every column uses the shared nameH and descH, this is the bottom of all of them, and it
        // must change with any Top or Height above.
        int contentB = colTop + imgH + lineGap + nameH + lineGap / 2 + descH;

        var tryButton = new Button { Height = UiLayout.ControlHeight, Text = L("MenuTrySample") };
        var closeButton = new Button { Height = UiLayout.ControlHeight, Text = L("OptClose"), DialogResult = DialogResult.Cancel };
        // Widths are fitted here because the positioning below reads each button's Width.
        UiLayout.FitButton(tryButton, Font, UiLayout.ButtonMinWidth, 24);
        UiLayout.FitButton(closeButton, Font, UiLayout.ButtonMinWidth, 24);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = UiLayout.FooterHeight };
        // Draws a rule across the top edge of the footer in the theme border colour, looked up on
        // each paint.
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(ThemeManager.Current.Border);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };
        // Centres the buttons vertically in the footer.
        int buttonY = (UiLayout.FooterHeight - UiLayout.ControlHeight) / 2;
        // The close button is right-aligned to the same margin as the content, and the try button
        // sits one ControlGap to its left.
        closeButton.Left = clientW - margin - closeButton.Width;
        closeButton.Top = buttonY;
        tryButton.Left = closeButton.Left - UiLayout.ControlGap - tryButton.Width;
        tryButton.Top = buttonY;
        footer.Controls.AddRange([tryButton, closeButton]);

        // The flag is set before Close, so a caller can read it once the dialog returns, alongside
        // the OK result.
        tryButton.Click += (_, _) =>
        {
            TrySampleRequested = true;
            DialogResult = DialogResult.OK;
            Close();
        };

        // The height is the content bottom, a bottom margin and the footer, which docks to the
        // bottom of that space.
        ClientSize = new Size(clientW, contentB + margin + UiLayout.FooterHeight);
        // Enter and Esc both go to the close button, whose result is Cancel, so only the try
        // button produces OK.
        AcceptButton = closeButton;
        CancelButton = closeButton;

        Controls.Add(heroLabel);
        Controls.AddRange(cells.ToArray());
        Controls.Add(footer);

        // These colour settings come after the theme pass, so they are the values left on the
        // picture boxes and the try button.
        ThemeManager.Apply(this);
        foreach (var pb in Controls.OfType<PictureBox>())
            pb.BackColor = Color.Transparent;
        var theme = ThemeManager.Current;
        tryButton.BackColor = theme.Accent;
        tryButton.ForeColor = theme.AccentText;
        tryButton.FlatAppearance.BorderColor = theme.Accent;
        // Repaints the footer so its top rule shows in the current theme colour.
        footer.Invalidate();
    }

    private static string L(string key) => LocaleManager.Get(key);

    /// <summary>
    /// Stays false unless the try button was clicked.
    /// </summary>
    public bool TrySampleRequested { get; private set; }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only direct children are scanned, which covers the pictures because they are added
            // straight to the form; each bitmap was made for this form, so it is freed and
            // detached here.
            foreach (var pb in Controls.OfType<PictureBox>())
            {
                pb.Image?.Dispose();
                pb.Image = null;
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Draws the small illustrations of the welcome blocks on a transparent background.
    /// </summary>
    private static class WelcomeArt
    {
        private static readonly Color Ink = Color.FromArgb(70, 80, 95);          // outlines
        private static readonly Color Paper = Color.White;                        // document body
        private static readonly Color LineGray = Color.FromArgb(205, 212, 222);
        private static readonly Color Green = Color.FromArgb(96, 172, 96);        // header band
        private static readonly Color Blue = Color.FromArgb(80, 124, 224);        // header band, magnifier, arrow
        private static readonly Color Gray = Color.FromArgb(150, 160, 175);       // header band
        private static readonly Color Amber = Color.FromArgb(240, 190, 86);       // hit highlight

        /// <summary>New transparent canvas, graphics left for the caller to dispose with the image.</summary>
        private static Bitmap New(Size size, out Graphics g)
        {
            // Each side is at least 1 pixel, since a Bitmap cannot be created with a zero
            // dimension.
            var bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            // The Graphics goes out to the caller, and each drawing method wraps it in a using so
            // it is released before the bitmap is returned.
            g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            return bmp;
        }

        /// <summary>White body, header band in <paramref name="header"/>, outline and <paramref name="lines"/> gray text bars.</summary>
        private static void Sheet(Graphics g, RectangleF r, Color header, int lines)
        {
            using var paper = new SolidBrush(Paper);
            using var band = new SolidBrush(header);
            using var block = new SolidBrush(LineGray);
            // The outline width scales with the sheet at one fortieth of its width, and is never
            // thinner than 1.
            using var pen = new Pen(Ink, Math.Max(1f, r.Width / 40f));
            g.FillRectangle(paper, r);
            g.FillRectangle(band, r.X, r.Y, r.Width, r.Height * 0.18f);
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            // Bars are 7% of the height tall on a 14.5% pitch starting at 30%, below the 18%
            // header band; three bars start at 30%, 44.5% and 59%, so the last one ends at 66%.
            float h = r.Height * 0.07f, step = r.Height * 0.145f;
            float contentY = r.Y + r.Height * 0.30f;
            for (int i = 0; i < lines; i++)
            {
                // Even bars are 68% of the width and odd bars 52%, all indented 12%, which gives a
                // ragged text look.
                float len = r.Width * (i % 2 == 0 ? 0.68f : 0.52f);
                g.FillRectangle(block, r.X + r.Width * 0.12f, contentY + step * i, len, h);
            }
        }

        /// <summary>3 overlapping files (gray/blue/green bands) at left, magnifier at lower right.</summary>
        public static Bitmap CrossFileSearch(Size size)
        {
            var bmp = New(size, out var g);
            using var _ = g;
            float w = size.Width, ht = size.Height;
            float fw = w * 0.34f, fh = ht * 0.62f;
            // Drawn back to front, so the green sheet ends on top; each sheet is shifted 14% left
            // and 9% down from the one behind it.
            Sheet(g, new RectangleF(w * 0.30f, ht * 0.06f, fw, fh), Gray, 3);
            Sheet(g, new RectangleF(w * 0.16f, ht * 0.15f, fw, fh), Blue, 3);
            Sheet(g, new RectangleF(w * 0.02f, ht * 0.24f, fw, fh), Green, 3);
            // The lens size follows the height only; at 96 high it is about 44 across, placed to
            // the right of the sheets.
            float lensD = ht * 0.46f;
            var lens = new RectangleF(w * 0.56f, ht * 0.40f, lensD, lensD);
            using var glass = new SolidBrush(Color.FromArgb(70, Color.White));
            using var ring = new Pen(Blue, Math.Max(2f, ht * 0.055f));
            using var handle = new Pen(Blue, Math.Max(2f, ht * 0.075f))
                { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.FillEllipse(glass, lens);
            g.DrawEllipse(ring, lens);
            // The handle starts just inside the ring's lower right and runs to near the image's
            // bottom-right corner.
            g.DrawLine(handle, lens.Right - lensD * 0.14f, lens.Bottom - lensD * 0.14f, w * 0.97f, ht * 0.95f);
            return bmp;
        }

        /// <summary>4x4 sheet with a green header row and an amber hit cell, and an arrow pointing at the hit.</summary>
        public static Bitmap JumpToMatch(Size size)
        {
            var bmp = New(size, out var g);
            using var _ = g;
            float w = size.Width, ht = size.Height;
            var sheet = new RectangleF(w * 0.06f, ht * 0.16f, w * 0.62f, ht * 0.66f);
            // Four columns and four rows, with row 0 as the header band.
            float cw = sheet.Width / 4f, rh = sheet.Height / 4f;
            using var paper = new SolidBrush(Paper);
            using var headerBand = new SolidBrush(Green);
            using var grid = new Pen(LineGray, Math.Max(1f, ht / 90f));
            using var border = new Pen(Ink, Math.Max(1f, ht / 55f));
            using var hit = new SolidBrush(Amber);
            using var content = new SolidBrush(LineGray);
            g.FillRectangle(paper, sheet);
            g.FillRectangle(headerBand, sheet.X, sheet.Y, sheet.Width, rh);
            // The hit is the third column of the third row, at zero-based index 2 in both.
            g.FillRectangle(hit, sheet.X + cw * 2f, sheet.Y + rh * 2f, cw, rh);
            for (int c = 1; c < 4; c++)
                g.DrawLine(grid, sheet.X + cw * c, sheet.Y, sheet.X + cw * c, sheet.Bottom);
            for (int r = 1; r < 4; r++)
                g.DrawLine(grid, sheet.X, sheet.Y + rh * r, sheet.Right, sheet.Y + rh * r);
            g.DrawRectangle(border, sheet.X, sheet.Y, sheet.Width, sheet.Height);
            // Grey content bars fill every body cell except the hit cell, which keeps only its
            // amber fill.
            for (int r = 1; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    if (r != 2 || c != 2)
                        g.FillRectangle(content, sheet.X + cw * c + cw * 0.18f, sheet.Y + rh * r + rh * 0.42f,
                            cw * 0.64f, rh * 0.16f);
            using var extent = new Pen(Blue, Math.Max(2f, ht * 0.07f))
                { EndCap = System.Drawing.Drawing2D.LineCap.Flat };
            using var extentHead = new SolidBrush(Blue);
            // The tip lands inside the hit cell, 70% of the way across and down it, and the tail
            // starts near the image's lower right corner.
            var tip = new PointF(sheet.X + cw * 2.7f, sheet.Y + rh * 2.7f);
            var bulb = new PointF(w * 0.93f, ht * 0.90f);
            // The unit direction from tail to tip, and its perpendicular, which spreads the two
            // base corners of the head.
            float dx = tip.X - bulb.X, dy = tip.Y - bulb.Y, len = (float)Math.Sqrt(dx * dx + dy * dy);
            float ux = dx / len, uy = dy / len, px = -uy, py = ux;
            float headLen = ht * 0.16f, headWidth = ht * 0.085f;
            var headBase = new PointF(tip.X - ux * headLen, tip.Y - uy * headLen);
            // The shaft stops 80% of a head length before the tip, so it ends under the filled
            // head and not past the point.
            g.DrawLine(extent, bulb.X, bulb.Y, tip.X - ux * headLen * 0.8f, tip.Y - uy * headLen * 0.8f);
            g.FillPolygon(extentHead, [tip,
                new PointF(headBase.X + px * headWidth, headBase.Y + py * headWidth),
                new PointF(headBase.X - px * headWidth, headBase.Y - py * headWidth)]);
            return bmp;
        }

        /// <summary>Three coloured bands with arrows feeding the rows of a table with an amber header on the right.</summary>
        public static Bitmap CollectToTable(Size size)
        {
            var bmp = New(size, out var g);
            using var _ = g;
            float w = size.Width, ht = size.Height;
            var bandColors = new[] { Green, Blue, Gray };
            float listW = w * 0.26f, listH = ht * 0.13f;
            using (var sep = new Pen(Ink, Math.Max(1f, ht / 70f)))
                for (int i = 0; i < bandColors.Length; i++)
                {
                    // Three bands on a 26% pitch, starting at 16%, 42% and 68% of the height.
                    var rect = new RectangleF(w * 0.03f, ht * (0.16f + 0.26f * i), listW, listH);
                    using var brush = new SolidBrush(bandColors[i]);
                    g.FillRectangle(brush, rect);
                    g.DrawRectangle(sep, rect.X, rect.Y, rect.Width, rect.Height);
                }
            var table = new RectangleF(w * 0.52f, ht * 0.14f, w * 0.44f, ht * 0.72f);
            float rh = table.Height / 4f;
            using (var arrow = new Pen(Ink, Math.Max(2f, ht * 0.045f))
                { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor })
                for (int i = 0; i < bandColors.Length; i++)
                    g.DrawLine(arrow, w * 0.32f, ht * (0.225f + 0.26f * i),
                        w * 0.49f, table.Y + rh * (i + 1.49f));
            using var paper = new SolidBrush(Paper);
            using var headerBand = new SolidBrush(Amber);
            using var border = new Pen(Ink, Math.Max(1f, ht / 55f));
            using var grid = new Pen(LineGray, Math.Max(1f, ht / 90f));
            g.FillRectangle(paper, table);
            g.FillRectangle(headerBand, table.X, table.Y, table.Width, rh);
            for (int i = 0; i < bandColors.Length; i++)
            {
                using var band = new SolidBrush(bandColors[i]);
                // Body rows 1 to 3 get bars in the same colours and order as the bands, so each
                // arrow leads to a matching row.
                g.FillRectangle(band, table.X + table.Width * 0.08f, table.Y + rh * (i + 1) + rh * 0.28f,
                    table.Width * 0.72f, rh * 0.42f);
            }
            for (int r = 1; r < 4; r++)
                g.DrawLine(grid, table.X, table.Y + rh * r, table.Right, table.Y + rh * r);
            g.DrawRectangle(border, table.X, table.Y, table.Width, table.Height);
            return bmp;
        }
    }
}
