using System.Drawing.Drawing2D;

namespace GEO_DASH.UI;

/// <summary>
/// Backgrounds and ground bands for levels, menus and thumbnails. There is no art: each id picks
/// a plain pattern drawn over the tint.
/// </summary>
public static class GdBackdrop
{
    /// <summary>offX/offY are already parallaxed pixel offsets; the pattern wraps with them.</summary>
    public static void DrawBackground(Graphics g, RectangleF r, int bgId, Color bg, double offX, double offY, float scale)
    {
        using (var br = new SolidBrush(Color.FromArgb(255, bg))) g.FillRectangle(br, r);
        float cell = 120f * scale;
        if (cell < 6 || r.Width <= 0 || r.Height <= 0) return;
        float ox = Wrap(offX, cell), oy = Wrap(offY, cell);
        var state = g.Save();
        g.SetClip(r, CombineMode.Intersect);
        using var pen = new Pen(Color.FromArgb(34, 255, 255, 255), Math.Max(1f, 3f * scale));
        using var fill = new SolidBrush(Color.FromArgb(22, 255, 255, 255));
        int kind = Math.Abs(bgId) % 4;
        for (float x = r.X - ox; x < r.Right; x += cell)
            for (float y = r.Y + oy - cell; y < r.Bottom; y += cell)
            {
                var c = new RectangleF(x + cell * 0.15f, y + cell * 0.15f, cell * 0.7f, cell * 0.7f);
                switch (kind)
                {
                    case 0: g.DrawRectangle(pen, c.X, c.Y, c.Width, c.Height); break;
                    case 1: g.FillEllipse(fill, c); break;
                    case 2: g.DrawLine(pen, x, y + cell, x + cell, y); break;
                    default: g.FillPolygon(fill, Render.Renderer.Diamond(c)); break;
                }
            }
        g.Restore(state);
    }

    /// <summary>The surface line sits on the top edge, or on the bottom edge for a roof.</summary>
    public static void DrawGround(Graphics g, RectangleF r, int groundId, Color ground, Color line, double scroll, float scale, bool roof)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        using (var br = new SolidBrush(Color.FromArgb(255, ground))) g.FillRectangle(br, r);
        float tile = 90f * scale;
        if (tile >= 6)
        {
            var state = g.Save();
            g.SetClip(r, CombineMode.Intersect);
            using var pen = new Pen(Color.FromArgb(60, 0, 0, 0), Math.Max(1f, 2f * scale));
            float edge = roof ? r.Bottom : r.Y, dir = roof ? -1 : 1;
            for (float x = r.X - Wrap(scroll, tile); x < r.Right; x += tile)
            {
                if (groundId % 2 == 0) g.DrawLine(pen, x, edge, x + tile * 0.5f, edge + dir * tile * 0.5f);
                else g.DrawRectangle(pen, x, roof ? edge - tile : edge, tile, tile);
            }
            g.Restore(state);
        }
        using var lp = new Pen(line, Math.Max(1.5f, 3f * scale));
        float ly = roof ? r.Bottom - lp.Width / 2 : r.Y + lp.Width / 2;
        g.DrawLine(lp, r.X, ly, r.Right, ly);
    }

    public static Color GroundOf(Color bg) => Color.FromArgb(255, bg.R * 11 / 20, bg.G * 11 / 20, bg.B * 11 / 20);

    static float Wrap(double v, float m) => (float)(((v % m) + m) % m);
}
