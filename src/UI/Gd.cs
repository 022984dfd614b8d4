/*
 * Static GDI+ helpers that paint the game's neon UI. They provide palette colors, font factories,
 * a rounded-rectangle path builder, and painters for outlined text, glossy plates, 3D buttons,
 * glass panels, the scrolling backdrop, vector icons, stars, coins and difficulty faces. Round is
 * the shape under Plate, ButtonPlate, Glass and several icons. ButtonPlate draws a drop plate and
 * then hands off to Plate, and Lighten derives the hover, press and gloss shades. Painters dispose
 * their own pens, brushes and paths, but the caller owns any Font or GraphicsPath returned. Icon
 * and DrawFace switch the caller's Graphics to anti-aliasing without switching it back, while
 * Outlined restores the previous mode.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using GEO_DASH.Core;

namespace GEO_DASH.UI;

/// <summary>Shared palette + drawing helpers for the premium neon UI.</summary>
public static class Gd
{
    public static readonly Color Deep = Color.FromArgb(14, 12, 34);
    public static readonly Color Deep2 = Color.FromArgb(30, 18, 66);
    public static readonly Color BgBlue = Color.FromArgb(40, 125, 255);
    public static readonly Color GroundBlue = Color.FromArgb(0, 102, 255);
    public static readonly Color Neon = Color.FromArgb(0, 230, 255);
    public static readonly Color Magenta = Color.FromArgb(255, 60, 190);
    public static readonly Color Lime = Color.FromArgb(130, 255, 120);
    public static readonly Color Gold = Color.FromArgb(255, 205, 60);
    public static readonly Color Red = Color.FromArgb(255, 80, 90);
    /// <summary>
    /// Ink is the dark stroke color behind every outline here: outlined text, plate and glass
    /// borders, star, coin and face rims.
    /// </summary>
    public static readonly Color Ink = Color.FromArgb(10, 8, 24);
    public static readonly Color Paper = Color.FromArgb(240, 244, 255);

    /// <summary>
    /// Each call builds a new Font sized in points, which the caller must dispose.
    /// </summary>
    public static Font Title(float size) => new("Segoe UI Black", size, FontStyle.Bold, GraphicsUnit.Point);
    public static Font Bold(float size) => new("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Point);
    public static Font Reg(float size) => new("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, drawn clockwise from the top-left
    /// corner. The caller disposes the returned path.
    /// </summary>
    public static GraphicsPath Round(RectangleF r, float rad)
    {
        var p = new GraphicsPath();
        // The radius is capped at half the shorter side so opposite arcs meet instead of
        // overlapping. For example, a 100x20 rect with rad 14 gets rad 10, which gives fully round
        // pill ends.
        rad = Math.Min(rad, Math.Min(r.Width, r.Height) / 2f);
        // At this size an arc would be degenerate, so a plain rectangle is used. This branch also
        // covers zero or negative sizes and radii.
        if (rad <= 0.5f) { p.AddRectangle(r); return p; }
        // Each arc's bounding square is 2*rad wide. Start angles 180, 270, 0 and 90 give the
        // top-left, top-right, bottom-right and bottom-left corners, and GraphicsPath joins
        // consecutive arcs with straight edges.
        p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
        p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
        p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
        p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>Text with a thick dark outline + solid fill (game-style).</summary>
    public static void Outlined(Graphics g, string text, Font f, RectangleF r, Color fill,
        StringAlignment h = StringAlignment.Center, StringAlignment v = StringAlignment.Center, float thick = 3.2f)
    {
        // Null or empty text draws nothing.
        if (string.IsNullOrEmpty(text)) return;
        using var sf = new StringFormat { Alignment = h, LineAlignment = v, Trimming = StringTrimming.EllipsisCharacter };
        using var path = new GraphicsPath();
        // AddString works in the path's units (pixels under the default page unit), so the point
        // size is converted with dpi/72. For example, 12pt at 96 dpi gives 16px.
        float size = f.SizeInPoints * g.DpiY / 72f;
        path.AddString(text, f.FontFamily, (int)f.Style, size, r, sf);
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The stroke goes down before the fill, so the fill covers the inner half of the pen. Only
        // about thick/2 of dark rim shows outside the glyphs, and round joins keep sharp glyph
        // corners from spiking.
        using (var pen = new Pen(Ink, thick) { LineJoin = LineJoin.Round })
            g.DrawPath(pen, path);
        using (var br = new SolidBrush(fill)) g.FillPath(br, path);
        // Puts back the caller's smoothing mode that was changed above.
        g.SmoothingMode = mode;
    }

    /// <summary>Glossy colored plate (gradient + top highlight + bottom shadow).</summary>
    public static void Plate(Graphics g, RectangleF r, Color a, Color b, float rad = 14f, float border = 3f)
    {
        // Tiny rects are skipped entirely. This also keeps the gradient brushes below from being
        // built over a zero-height area, which GDI+ rejects.
        if (r.Width <= 2 || r.Height <= 2) return;
        using var path = Round(r, rad);
        // The gradient rect is padded one pixel above and below so edge pixels do not pick up the
        // wrapped start color where GDI+ tiles the gradient.
        using (var br = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), a, b, LinearGradientMode.Vertical))
            g.FillPath(br, path);
        // Saving state, clipping to the rounded path, and restoring afterwards keeps the bottom
        // shadow inside the rounded corners and returns the caller's clip unchanged.
        var st = g.Save();
        g.SetClip(path);
        // The shadow covers the bottom 26% of the height, fading from transparent to black at
        // alpha 90.
        var shadow = new RectangleF(r.X, r.Bottom - r.Height * 0.26f, r.Width, r.Height * 0.26f);
        using (var br = new LinearGradientBrush(new RectangleF(shadow.X, shadow.Y - 1, shadow.Width, shadow.Height + 2),
            Color.FromArgb(0, 0, 0, 0), Color.FromArgb(90, 0, 0, 0), LinearGradientMode.Vertical))
            g.FillRectangle(br, shadow);
        g.Restore(st);
        // The gloss band is inset by the border on the left and right, sits 0.8 border below the
        // top and is 40% of the height tall. For example, a 200x50 plate with border 3 gets a
        // 194x20 band.
        var sh = new RectangleF(r.X + border, r.Y + border * 0.8f, r.Width - border * 2, r.Height * 0.4f);
        // If the inset band becomes too small, the gloss is skipped.
        if (sh.Width > 2 && sh.Height > 2)
        {
            // The gloss radius is 75% of the outer radius, at least 2.
            using var sp = Round(sh, Math.Max(2, rad * 0.75f));
            using var br = new LinearGradientBrush(new RectangleF(sh.X, sh.Y - 1, sh.Width, sh.Height + 2),
                Color.FromArgb(70, 255, 255, 255), Color.FromArgb(12, 255, 255, 255), LinearGradientMode.Vertical);
            g.FillPath(br, sp);
        }
        // The border is stroked last so it sits over the fill, shadow and gloss. The pen is
        // centered on the path, so half of it extends outside r.
        using (var pen = new Pen(Ink, border) { LineJoin = LineJoin.Round })
            g.DrawPath(pen, path);
    }

    /// <summary>3D button: a dark plate offset downward unless pressed; colors shift on hover and press.</summary>
    public static void ButtonPlate(Graphics g, RectangleF r, Color c1, Color c2, float rad, bool pressed, bool hover)
    {
        if (r.Width <= 2 || r.Height <= 2) return;
        if (!pressed)
        {
            // The drop plate is shifted down by the larger of 3px or 7% of the height. For
            // example, a height of 60 gives 4.2 and a height of 30 gives 3.
            var off = Math.Max(3f, r.Height * 0.07f);
            using var step = Round(new RectangleF(r.X, r.Y + off, r.Width, r.Height), rad);
            using var bs = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
            g.FillPath(bs, step);
        }
        // Pressed darkens both stops by 22%. Otherwise the top stop is lightened by 20% on hover
        // and 8% at rest, and the bottom stop is left as c2.
        Color a = pressed ? Lighten(c1, -0.22) : Lighten(c1, hover ? 0.2 : 0.08);
        Color b = pressed ? Lighten(c2, -0.22) : c2;
        // When pressed, no drop plate is drawn beneath the face, so only the face itself is
        // painted. Plate then adds the gradient, shadow, gloss and a 3.4px border.
        Plate(g, r, a, b, rad, 3.4f);
    }

    /// <summary>Frosted glass panel with soft inner light.</summary>
    public static void Glass(Graphics g, RectangleF r, float rad = 16f)
    {
        if (r.Width <= 2 || r.Height <= 2) return;
        using var p = Round(r, rad);
        // A semi-transparent violet gradient at alpha 205 to 215 lets whatever is underneath show
        // through faintly.
        using (var br = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2),
            Color.FromArgb(205, 36, 26, 74), Color.FromArgb(215, 18, 13, 44), LinearGradientMode.Vertical))
            g.FillPath(br, p);
        // The inner rim is inset 3px with its radius reduced by 3, so it stays concentric with the
        // outer curve.
        using (var pen = new Pen(Color.FromArgb(70, 255, 255, 255), 2f))
        using (var inner = Round(new RectangleF(r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6), Math.Max(2, rad - 3)))
            g.DrawPath(pen, inner);
        // The dark outer border is drawn last so it covers the edge of the fill.
        using (var pen = new Pen(Ink, 3.2f) { LineJoin = LineJoin.Round })
            g.DrawPath(pen, p);
    }

    /// <summary>Game backdrop: scrolling background plus ground strip, shared across levels, menus, shop, leaderboard.</summary>
    public static void Background(Graphics g, Rectangle r, double t, Color c1, Color c2)
        => Background(g, r, t, 1, 1, c1, c2);

    /// <summary>
    /// t drives all motion: the background offset grows at 42 per unit of t and the ground at 170,
    /// roughly four times faster.
    /// </summary>
    public static void Background(Graphics g, Rectangle r, double t, int bgId, int groundId, Color bg, Color ground)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        // Scale is measured against a 620px height and clamped to the range 0.65 to 1.9. For
        // example, 930px gives 1.5, and 310px gives 0.5, which is clamped up to 0.65.
        float scale = Math.Clamp(r.Height / 620f, 0.65f, 1.9f);
        // The sixth argument swings smoothly between -10 and 10 with a period of 8π in t.
        GdBackdrop.DrawBackground(g, r, bgId, bg, t * 42, Math.Sin(t * 0.25) * 10, scale);
        // The ground strip is 15.5% of the height with a 56px floor. For example, 620px gives 96.1
        // and 300px gives 56.
        float h = Math.Max(r.Height * 0.155f, 56f);
        GdBackdrop.DrawGround(g, new RectangleF(r.X, r.Bottom - h, r.Width, h), groundId, ground, Color.White, t * 170, scale, false);
    }

    /// <summary>
    /// Every glyph is placed relative to the rect's center and scaled by its shorter side s, so
    /// icons stay square and centered in non-square rects. GdIcon.None returns before anything is
    /// changed.
    /// </summary>
    public static void Icon(Graphics g, GdIcon ic, RectangleF r, Color col)
    {
        if (ic == GdIcon.None) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(col);
        // Strokes are 11% of the rect width, at least 2px, with rounded caps and joins so thin
        // lines end softly.
        using var pen = new Pen(col, Math.Max(2f, r.Width * 0.11f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, s = Math.Min(r.Width, r.Height);
        switch (ic)
        {
            case GdIcon.Play:
                g.FillPolygon(brush, new[] { new PointF(cx - s * 0.26f, cy - s * 0.34f), new PointF(cx + s * 0.34f, cy), new PointF(cx - s * 0.26f, cy + s * 0.34f) });
                break;
            case GdIcon.Edit:
                g.DrawLine(pen, cx - s * 0.28f, cy + s * 0.28f, cx + s * 0.22f, cy - s * 0.22f);
                g.FillPolygon(brush, new[] { new PointF(cx - s * 0.34f, cy + s * 0.34f), new PointF(cx - s * 0.3f, cy + s * 0.12f), new PointF(cx - s * 0.12f, cy + s * 0.3f) });
                break;
            case GdIcon.Online:
                g.DrawEllipse(pen, cx - s * 0.3f, cy - s * 0.3f, s * 0.6f, s * 0.6f);
                g.DrawLine(pen, cx - s * 0.3f, cy, cx + s * 0.3f, cy);
                // A full 0-to-360 sweep of a narrow ellipse draws the globe's meridian.
                g.DrawArc(pen, cx - s * 0.15f, cy - s * 0.3f, s * 0.3f, s * 0.6f, 0, 360);
                break;
            case GdIcon.Profile:
                g.FillEllipse(brush, cx - s * 0.18f, cy - s * 0.32f, s * 0.36f, s * 0.36f);
                // A pie from 180 with a sweep of 180 is the upper half of the ellipse, which forms
                // the shoulders under the head.
                g.FillPie(brush, cx - s * 0.32f, cy, s * 0.64f, s * 0.6f, 180, 180);
                break;
            case GdIcon.Friends:
                g.FillEllipse(brush, cx - s * 0.34f, cy - s * 0.28f, s * 0.3f, s * 0.3f);
                g.FillEllipse(brush, cx + s * 0.06f, cy - s * 0.28f, s * 0.3f, s * 0.3f);
                g.FillPie(brush, cx - s * 0.44f, cy + s * 0.02f, s * 0.5f, s * 0.46f, 180, 180);
                g.FillPie(brush, cx - s * 0.04f, cy + s * 0.02f, s * 0.5f, s * 0.46f, 180, 180);
                break;
            case GdIcon.Settings:
                // Eight spokes every 45 degrees run from radius 0.18s to 0.34s, with a ring drawn
                // over their inner ends.
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    g.DrawLine(pen, (float)(cx + Math.Cos(a) * s * 0.18f), (float)(cy + Math.Sin(a) * s * 0.18f),
                        (float)(cx + Math.Cos(a) * s * 0.34f), (float)(cy + Math.Sin(a) * s * 0.34f));
                }
                g.DrawEllipse(pen, cx - s * 0.16f, cy - s * 0.16f, s * 0.32f, s * 0.32f);
                break;
            case GdIcon.Admin:
                g.FillPolygon(brush, new[] { new PointF(cx, cy - s * 0.34f), new PointF(cx + s * 0.32f, cy - s * 0.12f), new PointF(cx + s * 0.22f, cy + s * 0.32f), new PointF(cx - s * 0.22f, cy + s * 0.32f), new PointF(cx - s * 0.32f, cy - s * 0.12f) });
                break;
            case GdIcon.Music:
                g.FillEllipse(brush, cx - s * 0.3f, cy + s * 0.08f, s * 0.22f, s * 0.2f);
                g.FillEllipse(brush, cx + s * 0.06f, cy - s * 0.02f, s * 0.22f, s * 0.2f);
                g.DrawLine(pen, cx - s * 0.09f, cy + s * 0.16f, cx - s * 0.09f, cy - s * 0.28f);
                g.DrawLine(pen, cx + s * 0.27f, cy + s * 0.06f, cx + s * 0.27f, cy - s * 0.34f);
                g.DrawLine(pen, cx - s * 0.09f, cy - s * 0.28f, cx + s * 0.27f, cy - s * 0.34f);
                break;
            // Save and Download share the same down-arrow-over-bar glyph.
            case GdIcon.Save:
            case GdIcon.Download:
                g.DrawLine(pen, cx, cy - s * 0.3f, cx, cy + s * 0.16f);
                g.DrawLines(pen, new[] { new PointF(cx - s * 0.18f, cy - s * 0.02f), new PointF(cx, cy + s * 0.18f), new PointF(cx + s * 0.18f, cy - s * 0.02f) });
                g.DrawLine(pen, cx - s * 0.3f, cy + s * 0.32f, cx + s * 0.3f, cy + s * 0.32f);
                break;
            case GdIcon.Upload:
                g.DrawLine(pen, cx, cy + s * 0.3f, cx, cy - s * 0.16f);
                g.DrawLines(pen, new[] { new PointF(cx - s * 0.18f, cy + s * 0.02f), new PointF(cx, cy - s * 0.18f), new PointF(cx + s * 0.18f, cy + s * 0.02f) });
                break;
            case GdIcon.Back:
                g.DrawLines(pen, new[] { new PointF(cx + s * 0.16f, cy - s * 0.26f), new PointF(cx - s * 0.16f, cy), new PointF(cx + s * 0.16f, cy + s * 0.26f) });
                break;
            case GdIcon.Coin:
                // Coin and Star ignore col. The coin is drawn as not collected (grey) and the star
                // in Gold.
                DrawCoin(g, new RectangleF(cx - s * 0.34f, cy - s * 0.34f, s * 0.68f, s * 0.68f), false);
                break;
            case GdIcon.Star:
                DrawStar(g, new RectangleF(cx - s * 0.36f, cy - s * 0.36f, s * 0.72f, s * 0.72f), Gold);
                break;
            case GdIcon.Lock:
                // The upper-half arc forms the padlock shackle above the filled body.
                g.DrawArc(pen, cx - s * 0.18f, cy - s * 0.34f, s * 0.36f, s * 0.36f, 180, 180);
                using (var pr = Round(new RectangleF(cx - s * 0.26f, cy - s * 0.06f, s * 0.52f, s * 0.4f), s * 0.08f))
                    g.FillPath(brush, pr);
                break;
            case GdIcon.Daily:
            // Daily and Weekly share a calendar outline, and Weekly adds a vertical divider.
            case GdIcon.Weekly:
                using (var pr = Round(new RectangleF(cx - s * 0.3f, cy - s * 0.28f, s * 0.6f, s * 0.58f), s * 0.07f))
                    g.DrawPath(pen, pr);
                g.DrawLine(pen, cx - s * 0.3f, cy - s * 0.1f, cx + s * 0.3f, cy - s * 0.1f);
                if (ic == GdIcon.Weekly) g.DrawLine(pen, cx, cy - s * 0.1f, cx, cy + s * 0.3f);
                break;
            case GdIcon.Search:
                g.DrawEllipse(pen, cx - s * 0.3f, cy - s * 0.3f, s * 0.44f, s * 0.44f);
                g.DrawLine(pen, cx + s * 0.12f, cy + s * 0.12f, cx + s * 0.32f, cy + s * 0.32f);
                break;
            case GdIcon.Plus:
                g.DrawLine(pen, cx - s * 0.26f, cy, cx + s * 0.26f, cy);
                g.DrawLine(pen, cx, cy - s * 0.26f, cx, cy + s * 0.26f);
                break;
            case GdIcon.Trash:
                g.DrawRectangle(pen, cx - s * 0.2f, cy - s * 0.18f, s * 0.4f, s * 0.46f);
                g.DrawLine(pen, cx - s * 0.3f, cy - s * 0.24f, cx + s * 0.3f, cy - s * 0.24f);
                break;
            case GdIcon.Copy:
                g.DrawRectangle(pen, cx - s * 0.28f, cy - s * 0.3f, s * 0.38f, s * 0.44f);
                g.DrawRectangle(pen, cx - s * 0.1f, cy - s * 0.14f, s * 0.38f, s * 0.44f);
                break;
            case GdIcon.Refresh:
                // The arc starts at 30 degrees and sweeps 280, leaving a gap at upper right where
                // the arrowhead triangle is filled.
                g.DrawArc(pen, cx - s * 0.28f, cy - s * 0.28f, s * 0.56f, s * 0.56f, 30, 280);
                g.FillPolygon(brush, new[] { new PointF(cx + s * 0.3f, cy - s * 0.3f), new PointF(cx + s * 0.08f, cy - s * 0.2f), new PointF(cx + s * 0.32f, cy - s * 0.02f) });
                break;
            case GdIcon.Info:
                g.DrawEllipse(pen, cx - s * 0.3f, cy - s * 0.3f, s * 0.6f, s * 0.6f);
                g.DrawLine(pen, cx, cy - s * 0.04f, cx, cy + s * 0.18f);
                g.FillEllipse(brush, cx - s * 0.04f, cy - s * 0.2f, s * 0.08f, s * 0.08f);
                break;
            case GdIcon.Check:
                g.DrawLines(pen, new[] { new PointF(cx - s * 0.26f, cy), new PointF(cx - s * 0.06f, cy + s * 0.22f), new PointF(cx + s * 0.28f, cy - s * 0.24f) });
                break;
            case GdIcon.Cross:
                g.DrawLine(pen, cx - s * 0.22f, cy - s * 0.22f, cx + s * 0.22f, cy + s * 0.22f);
                g.DrawLine(pen, cx + s * 0.22f, cy - s * 0.22f, cx - s * 0.22f, cy + s * 0.22f);
                break;
        }
    }

    public static void DrawStar(Graphics g, RectangleF r, Color col)
    {
        // The star has ten vertices alternating between the outer radius (even i) and 0.46 of it.
        // They start at the top (-90 degrees) and step 36 degrees. For example, rad 20 gives an
        // inner radius of 9.2.
        var pts = new PointF[10];
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, rad = Math.Min(r.Width, r.Height) / 2f;
        for (int i = 0; i < 10; i++)
        {
            double a = -Math.PI / 2 + i * Math.PI / 5;
            double ro = (i % 2 == 0) ? rad : rad * 0.46;
            pts[i] = new PointF((float)(cx + Math.Cos(a) * ro), (float)(cy + Math.Sin(a) * ro));
        }
        using var br = new SolidBrush(col);
        g.FillPolygon(br, pts);
        // The outline is 14% of the radius, at least 1.4px, drawn after the fill so it sits on
        // top.
        using var pen = new Pen(Ink, Math.Max(1.4f, rad * 0.14f)) { LineJoin = LineJoin.Round };
        g.DrawPolygon(pen, pts);
    }

    public static void DrawCoin(Graphics g, RectangleF r, bool got)
    {
        // An uncollected coin is grey. The gradient runs from a 40% lightened top to the base
        // color at the bottom.
        Color c = got ? Gold : Color.FromArgb(90, 90, 110);
        using (var br = new LinearGradientBrush(r, Lighten(c, 0.4), c, LinearGradientMode.Vertical))
            g.FillEllipse(br, r);
        using (var pen = new Pen(Ink, Math.Max(1.4f, r.Width * 0.12f))) g.DrawEllipse(pen, r);
        // A translucent white arc from 150 to 270 degrees runs along the left side up to the top,
        // giving the coin a shine.
        using (var pen = new Pen(Color.FromArgb(200, 255, 255, 255), Math.Max(1f, r.Width * 0.08f)))
            g.DrawArc(pen, r.X + r.Width * 0.22f, r.Y + r.Height * 0.2f, r.Width * 0.56f, r.Height * 0.6f, 150, 120);
    }

    /// <summary>Cute neon face for difficulty (smiley / demon).</summary>
    public static void DrawFace(Graphics g, RectangleF r, Difficulty d)
    {
        // Switches the caller's Graphics to anti-aliasing without restoring it afterwards.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color c = Difficulties.Tint(d);
        using (var br = new LinearGradientBrush(r, Lighten(c, 0.35), c, LinearGradientMode.Vertical))
            g.FillEllipse(br, r);
        using (var pen = new Pen(Ink, Math.Max(2f, r.Width * 0.09f))) g.DrawEllipse(pen, r);
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, s = r.Width;
        using var eye = new SolidBrush(Ink);
        using var mouth = new Pen(Ink, Math.Max(2f, s * 0.07f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The demon branch adds two dark horn triangles, slanted triangular eyes and a wide
        // lower-half arc for the mouth.
        bool demon = Difficulties.IsDemon(d);
        float eyeY = cy - s * 0.08f;
        if (demon)
        {
            // horns + slanted eyes
            g.FillPolygon(eye, new[] { new PointF(r.X + s * 0.12f, r.Y + s * 0.18f), new PointF(r.X + s * 0.3f, r.Y + s * 0.02f), new PointF(r.X + s * 0.34f, r.Y + s * 0.22f) });
            g.FillPolygon(eye, new[] { new PointF(r.Right - s * 0.12f, r.Y + s * 0.18f), new PointF(r.Right - s * 0.3f, r.Y + s * 0.02f), new PointF(r.Right - s * 0.34f, r.Y + s * 0.22f) });
            g.FillPolygon(eye, new[] { new PointF(cx - s * 0.26f, eyeY - s * 0.04f), new PointF(cx - s * 0.06f, eyeY + s * 0.04f), new PointF(cx - s * 0.26f, eyeY + s * 0.1f) });
            g.FillPolygon(eye, new[] { new PointF(cx + s * 0.26f, eyeY - s * 0.04f), new PointF(cx + s * 0.06f, eyeY + s * 0.04f), new PointF(cx + s * 0.26f, eyeY + s * 0.1f) });
            g.DrawArc(mouth, cx - s * 0.2f, cy + s * 0.14f, s * 0.4f, s * 0.22f, 0, 180);
        }
        else
        {
            g.FillEllipse(eye, cx - s * 0.22f, eyeY - s * 0.05f, s * 0.11f, s * 0.13f);
            g.FillEllipse(eye, cx + s * 0.11f, eyeY - s * 0.05f, s * 0.11f, s * 0.13f);
            // These checks rely on the declaration order of Difficulty. Values up to Easy get a
            // smile, values up to Insane a flat line, and anything later a frown (the upper-half
            // arc).
            if (d <= Difficulty.Easy) g.DrawArc(mouth, cx - s * 0.2f, cy, s * 0.4f, s * 0.26f, 0, 180);
            else if (d <= Difficulty.Insane) g.DrawLine(mouth, cx - s * 0.18f, cy + s * 0.18f, cx + s * 0.18f, cy + s * 0.18f);
            else g.DrawArc(mouth, cx - s * 0.2f, cy + s * 0.12f, s * 0.4f, s * 0.26f, 180, 180);
        }
    }

    public static Color Lighten(Color c, double k)
    {
        // A positive k moves each channel toward 255 by fraction k of the remaining gap, and a
        // negative k moves it toward 0 by |k| of its value. For example, R=200 with k=0.2 gives
        // 211, and with k=-0.22 gives 156. The clamp bounds any k outside -1 to 1.
        int f(int v) => Math.Clamp((int)(v + (k > 0 ? (255 - v) * k : v * k)), 0, 255);
        // Alpha is kept unchanged, so translucent colors stay equally translucent.
        return Color.FromArgb(c.A, f(c.R), f(c.G), f(c.B));
    }
}
