/*
 * Renders one frame of the game world onto a GDI+ Graphics in a fixed back-to-front order:
 * parallax background, optional full-screen gradient, ground and roof bands, level objects,
 * players, and screen effects. Each later stage paints over the earlier ones, so reordering the
 * calls in Draw changes what covers what. Level objects are paired by index with runtime states in
 * w.St, which move, scale, rotate, fade, recolor or disable them. The static ShowHitboxes and
 * ShowTriggers flags are shared by every caller and read on each draw. Color tables and geometry
 * helpers such as Blend, Inflate, Diamond and Ordered are public for reuse.
 */
using GEO_DASH.Core;
using GEO_DASH.Net;
using GEO_DASH.UI;

namespace GEO_DASH.Render;

using Dr = System.Drawing;
using Drd = System.Drawing.Drawing2D;

/// <summary>
/// Dibuja el mundo del juego (fondo, suelo y techo, objetos, jugadores y efectos de pantalla)
/// sobre un System.Drawing.Graphics. Expone ShowHitboxes / ShowTriggers.
/// </summary>
public static class Renderer
{
    /// <summary>
    /// Global debug toggle. When set, deadly objects get a red hitbox outline and solid ones a lime
    /// outline, and each drawn player gets an orange outline of its inner box.
    /// </summary>
    public static bool ShowHitboxes;
    /// <summary>
    /// Global toggle that makes catalog-invisible objects and trigger boxes appear during play, not
    /// only in the editor.
    /// </summary>
    public static bool ShowTriggers;

    /// <summary>
    /// The editor flag keeps disabled, invisible and nearly transparent objects on screen, and it
    /// adds the group labels. The view transform v supplies every world-to-screen conversion used
    /// here.
    /// </summary>
    public static void Draw(Dr.Graphics g, GameWorld w, ViewTransform v, bool editor)
    {
        // Antialiasing smooths the vector shapes. Nearest-neighbour interpolation keeps scaled
        // images pixel-sharp, and high-speed compositing keeps the per-frame cost down.
        g.SmoothingMode = Drd.SmoothingMode.AntiAlias;
        g.InterpolationMode = Drd.InterpolationMode.NearestNeighbor;
        g.CompositingQuality = Drd.CompositingQuality.HighSpeed;
        var bg = w.Colors.Eff(ColorSystem.ChBg);
        DrawBackground(g, v, bg, w.Cam.CamX, w.Cam.CamY, w.Level.Settings);
        if (w.Fx.GradientOn)
        {
            // Math.Max(1, ...) keeps a minimized window from producing a zero-size rectangle,
            // which the gradient brush constructor rejects.
            var rect = new Dr.Rectangle(0, 0, Math.Max(1, v.Client.Width), Math.Max(1, v.Client.Height));
            // The brush rectangle extends one pixel above and below the filled area. GDI+
            // gradients tile at their edges, so without this the first and last rows could pick up
            // the opposite color.
            using var lb = new Drd.LinearGradientBrush(new Dr.Rectangle(rect.X, rect.Y - 1, rect.Width, rect.Height + 2), w.Fx.GradTop, w.Fx.GradBottom, Drd.LinearGradientMode.Vertical);
            g.FillRectangle(lb, rect);
        }
        DrawGroundAndRoof(g, w, v);
        // Objects are culled only against the horizontal bounds of this rectangle. The 90-unit
        // horizontal margin keeps objects that are partly off-screen, or drawn larger than their
        // box, from popping in or out at the edges.
        var vis = v.VisibleWorld();
        vis.Inflate(90, 240);
        // Objects are drawn in list order, so later objects cover earlier ones. The index i links
        // each object to its runtime state w.St[i].
        for (int i = 0; i < w.Level.Objects.Count; i++)
        {
            // When St is shorter than the object list, the object is drawn with no state: offset
            // 0, scale 1, alpha 1, no rotation or pulse.
            var st = i < w.St.Length ? w.St[i] : null;
            // Objects disabled by a trigger are hidden during play but still shown in the editor.
            if (st != null && !st.Enabled && !editor) continue;
            var o = w.Level.Objects[i];
            var def = ObjectCatalog.Get(o.TypeId);
            double dx = st?.Dx ?? 0, dy = st?.Dy ?? 0;
            double sx = o.ScaleX * (st?.SX ?? 1);
            double sy = o.ScaleY * (st?.SY ?? 1);
            // The world rectangle is the base position plus the state offset, and its size is the
            // catalog size times the object scale times the state scale. For example, def.W 30
            // with ScaleX 2 and SX 0.5 gives a width of 30. A negative scale gives a negative
            // width, which DrawObject handles.
            var r = new Dr.RectangleF((float)(o.X + dx), (float)(o.Y + dy), (float)(def.W * sx), (float)(def.H * sy));
            if (r.Right < vis.Left || r.Left > vis.Right) continue;
            // Catalog-invisible types are skipped in play unless ShowTriggers is on.
            if (def.Invisible && !editor && !ShowTriggers) continue;
            // Effective alpha is the state alpha multiplied by the object opacity, for example 0.5
            // × 0.4 = 0.2. Values at or below 0.01 are skipped in play, but the editor still draws
            // them, so faded objects stay selectable.
            double a = (st?.Alpha ?? 1) * o.Opacity;
            if (a <= 0.01 && !editor) continue;
            var col = ObjColor(w, o, st);
            DrawObject(g, v, o, def, r, st, col, a, editor);
        }
        // Players are drawn after all objects, so they always sit on top. The second player
        // appears only in dual mode, and each player uses its own color channel.
        if (!w.P1.Hidden) DrawPlayer(g, v, w.P1, w.Colors.Eff(ColorSystem.ChP1), w);
        if (w.DualMode && !w.P2.Hidden) DrawPlayer(g, v, w.P2, w.Colors.Eff(ColorSystem.ChP2), w);
        // Effects come last, so particles, the shockwave, the vignette and the flash overlay
        // everything else.
        DrawFx(g, w, v);
    }

    /// <summary>
    /// A pulse color set on the state replaces the channel color entirely. Otherwise the object
    /// uses the effective color of its base channel.
    /// </summary>
    private static Dr.Color ObjColor(GameWorld w, LevelObject o, ObjState st)
    {
        if (st is { PulseColor: not null }) return st.PulseColor.Value;
        return w.Colors.Eff(o.BaseColorChannel);
    }

    // ---------------- Fondo (parallax delegado a GdBackdrop) ----------------

    private static void DrawBackground(Dr.Graphics g, ViewTransform v, Dr.Color bg, double camX, double camY, LevelSettings st)
    {
        // Math.Max(1, ...) keeps the rectangle non-empty when the client area has zero size.
        var rect = new Dr.Rectangle(0, 0, Math.Max(1, v.Client.Width), Math.Max(1, v.Client.Height));
        // The backdrop zoom is 0.95 × the view scale, clamped to 0.35–3. For example, scale 1
        // gives 0.95, and scale 0.2 gives 0.19, which is raised to 0.35.
        float zoom = Math.Clamp(v.Scale * 0.95f, 0.35f, 3f);
        // The parallax offsets are the camera position in screen pixels times 0.26 horizontally
        // and 0.16 vertically, so the backdrop scrolls at roughly a quarter of the camera speed.
        // Background id 1 is used when there are no settings.
        GdBackdrop.DrawBackground(g, rect, st?.BgId ?? 1, bg, camX * v.Scale * 0.26, camY * v.Scale * 0.16, zoom);
    }

    /// <summary>
    /// The ground is drawn as a band from the screen position of GroundY down to the bottom edge,
    /// and the roof as a band from the top edge down to RoofY. Both scroll at full camera speed,
    /// unlike the background, and share the same zoom clamp as DrawBackground.
    /// </summary>
    private static void DrawGroundAndRoof(Dr.Graphics g, GameWorld w, ViewTransform v)
    {
        var ground = w.Colors.Eff(ColorSystem.ChGround);
        var grid = w.Colors.Eff(ColorSystem.ChLine);
        int groundId = w.Level.Settings?.GroundId ?? 1;
        float zoom = Math.Clamp(v.Scale * 0.95f, 0.35f, 3f);
        double scroll = w.Cam.CamX * v.Scale;
        // Only the Y coordinate of the converted point is used, so the x argument does not matter.
        var groundTop = v.W2S(0, w.GroundY).Y;
        // The ground is drawn only when its top edge is above the bottom of the client area. The
        // extra 2 pixels of height cover rounding gaps at the bottom edge.
        if (groundTop < v.Client.Height)
            GdBackdrop.DrawGround(g, new Dr.RectangleF(0, groundTop, v.Client.Width, v.Client.Height - groundTop + 2), groundId, ground, grid, scroll, zoom, false);

        var roofTop = v.W2S(0, w.RoofY).Y;
        // The roof band starts 2 pixels above the screen and is 2 pixels taller, so no seam shows
        // at the top. The final true argument selects roof drawing.
        if (roofTop > 0) GdBackdrop.DrawGround(g, new Dr.RectangleF(0, -2, v.Client.Width, roofTop + 2), groundId, ground, grid, scroll, zoom, true);
    }

    // ---------------- Objetos (estilos vectoriales) ----------------

    private static void DrawObject(Dr.Graphics g, ViewTransform v, LevelObject o, ObjectDef def, Dr.RectangleF wr, ObjState st, Dr.Color col, double alpha, bool editor)
    {
        // wr arrives in world units and is converted to screen pixels here. Every shape below uses
        // this screen rectangle.
        var r = v.WorldRect(wr.X, wr.Y, wr.Width, wr.Height);
        // Converts the 0–1 alpha to a byte, for example 0.5 → 127. Clamping keeps values above 1
        // or below 0 valid for Color.FromArgb.
        int a = (int)Math.Clamp(alpha * 255, 0, 255);
        var c = Dr.Color.FromArgb(a, col);
        // Blend returns an opaque color, so the alpha is applied again on the next line.
        var light = Blend(col, Dr.Color.White, 0.75);
        var outline = Dr.Color.FromArgb(a, light);
        // The graphics state is saved before rotating or mirroring. The Restore after the switch
        // matters: without it the transforms would leak into the hitbox outline, the group label
        // and every later object.
        var state = g.Save();
        // The total rotation is the object rotation plus the trigger rotation, in degrees.
        // Near-zero totals skip the transform.
        if (Math.Abs(o.Rotation + (st?.Rot ?? 0)) > 0.01)
        {
            // Translate, rotate, translate back: this turns the drawing around the rectangle's
            // centre. The angle is negated because GDI+ rotates clockwise on a y-down screen, so
            // positive values turn counterclockwise.
            g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
            g.RotateTransform((float)(-(o.Rotation + (st?.Rot ?? 0))));
            g.TranslateTransform(-(r.X + r.Width / 2), -(r.Y + r.Height / 2));
        }
        // A flipped object (negative scale) gives a rectangle of negative size, which the fills
        // below would skip. It is drawn as the mirror image of the rectangle put in order.
        if (r.Width < 0 || r.Height < 0)
        {
            g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
            g.ScaleTransform(r.Width < 0 ? -1 : 1, r.Height < 0 ? -1 : 1);
            g.TranslateTransform(-(r.X + r.Width / 2), -(r.Y + r.Height / 2));
            // For example, X 100 and Width -30 (right edge 70) becomes X 70, Width 30. The mirror
            // about centre 85 puts the shape back on the same spot, flipped.
            r = Ordered(r);
        }
        // Each style draws in the transformed space. A style with no case here draws no shape, but
        // its hitbox and group label are still drawn after the restore.
        switch (def.Style)
        {
            case DrawStyle.Block:
            case DrawStyle.Slab:
                using (var br = new Dr.SolidBrush(c)) g.FillRectangle(br, r);
                // The outline width is 9% of the height, but at least 1.5 px. For example, a 40 px
                // block gets a 3.6 px outline.
                using (var pen = new Dr.Pen(outline, Math.Max(1.5f, r.Height * 0.09f))) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                break;
            case DrawStyle.Brick:
                using (var br = new Dr.SolidBrush(c)) g.FillRectangle(br, r);
                using (var pen = new Dr.Pen(Dr.Color.FromArgb(a, Blend(col, Dr.Color.White, 0.45)), 1.4f))
                { g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height); g.DrawLine(pen, r.X, r.Y + r.Height / 2, r.Right, r.Y + r.Height / 2); g.DrawLine(pen, r.X + r.Width / 2, r.Y, r.X + r.Width / 2, r.Y + r.Height / 2); g.DrawLine(pen, r.X + r.Width / 4, r.Y + r.Height / 2, r.X + r.Width / 4, r.Bottom); }
                break;
            case DrawStyle.Glass:
                // Glass is filled at one third of the object alpha, with a near-white outline at
                // full alpha.
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a / 3, col))) g.FillRectangle(br, r);
                using (var pen = new Dr.Pen(Dr.Color.FromArgb(a, Blend(col, Dr.Color.White, 0.8)), 2))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                break;
            case DrawStyle.Platform:
                using (var br = new Dr.SolidBrush(c)) g.FillRectangle(br, r);
                // Only the top edge of a platform gets an outline.
                using (var pen = new Dr.Pen(outline, 2)) g.DrawLine(pen, r.X, r.Y, r.Right, r.Y);
                break;
            case DrawStyle.SlopeUp:
            case DrawStyle.SlopeDown:
            {
                // SlopeUp puts the right angle at the bottom right, so the surface rises to the
                // right. SlopeDown keeps the high corner at the top left.
                var pts = def.Style == DrawStyle.SlopeUp
                    ? new[] { new Dr.PointF(r.X, r.Bottom), new Dr.PointF(r.Right, r.Bottom), new Dr.PointF(r.Right, r.Y) }
                    : new[] { new Dr.PointF(r.X, r.Bottom), new Dr.PointF(r.Right, r.Bottom), new Dr.PointF(r.X, r.Y) };
                using (var br = new Dr.SolidBrush(c)) g.FillPolygon(br, pts);
                using (var pen = new Dr.Pen(outline, 2)) g.DrawPolygon(pen, pts);
                break;
            }
            case DrawStyle.Spike:
            case DrawStyle.SpikeSmall:
            case DrawStyle.SpikeHalf:
            {
                // Type id 22 draws a triangle with its apex at the bottom. Every other spike type
                // points up.
                var pts = o.TypeId == 22
                    ? new[] { new Dr.PointF(r.X, r.Y), new Dr.PointF(r.Right, r.Y), new Dr.PointF(r.X + r.Width / 2, r.Bottom) }
                    : new[] { new Dr.PointF(r.X, r.Bottom), new Dr.PointF(r.Right, r.Bottom), new Dr.PointF(r.X + r.Width / 2, r.Y) };
                using (var br = new Dr.SolidBrush(c)) g.FillPolygon(br, pts);
                using (var pen = new Dr.Pen(outline, 1.8f)) g.DrawPolygon(pen, pts);
                break;
            }
            case DrawStyle.SpikeRow:
            {
                // The row is split into three equal triangles side by side.
                var w3 = r.Width / 3;
                for (int k = 0; k < 3; k++)
                {
                    var pts = new[] { new Dr.PointF(r.X + k * w3, r.Bottom), new Dr.PointF(r.X + (k + 1) * w3, r.Bottom), new Dr.PointF(r.X + (k + 0.5f) * w3, r.Y) };
                    // The brush and pen are created in each iteration, and using var disposes them
                    // at the end of that iteration.
                    using var br = new Dr.SolidBrush(c); g.FillPolygon(br, pts);
                    using var pen = new Dr.Pen(outline, 1.4f); g.DrawPolygon(pen, pts);
                }
                break;
            }
            case DrawStyle.Saw:
            case DrawStyle.SawBig:
            {
                // The saw is a star polygon centred in the rectangle. Its radius is half the
                // shorter side, so non-square saws stay round.
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                float rad = Math.Min(r.Width, r.Height) / 2;
                int spikes = def.Style == DrawStyle.SawBig ? 12 : 8;
                // There are 2 × spikes vertices, alternating between the full radius and 62% of
                // it, with a step of π/spikes. For example, 8 spikes gives 16 vertices 22.5°
                // apart.
                var pts = new Dr.PointF[spikes * 2];
                // The angle comes from the system tick count at 6 rad/s. All saws therefore spin
                // in step, whatever the game state, including in the editor.
                double t = Environment.TickCount / 1000.0 * 6;
                for (int k = 0; k < spikes * 2; k++)
                {
                    double ang = t + k * Math.PI / spikes;
                    double rr = k % 2 == 0 ? rad : rad * 0.62;
                    pts[k] = new Dr.PointF((float)(cx + Math.Cos(ang) * rr), (float)(cy + Math.Sin(ang) * rr));
                }
                // The fill is the object color blended halfway toward a fixed grey-blue, and a
                // dark hub of half the radius is drawn on top.
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, Blend(col, Dr.Color.FromArgb(180, 180, 200), 0.5))))
                    g.FillPolygon(br, pts);
                using (var pen = new Dr.Pen(outline, 1.6f)) g.DrawPolygon(pen, pts);
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, 40, 40, 50)))
                    g.FillEllipse(br, cx - rad * 0.25f, cy - rad * 0.25f, rad * 0.5f, rad * 0.5f);
                break;
            }
            case DrawStyle.HazardBlock:
                // The hazard hatch uses fixed reds rather than the channel color. Only the alpha
                // follows the object.
                using (var hb = new Drd.HatchBrush(Drd.HatchStyle.WideUpwardDiagonal, Dr.Color.FromArgb(a, 255, 80, 80), Dr.Color.FromArgb(a, 60, 10, 10)))
                    g.FillRectangle(hb, r);
                break;
            case DrawStyle.Orb:
            {
                // An orb has three layers: a faint halo 30% of the width larger on each side, a
                // ring, and a bright core shrunk by 30% of the width. PulseScale enlarges all
                // three. For example, width 40 with scale 1.5 inflates by 10 px per side, so the
                // ring is 60 px wide.
                var oc = OrbColor(o.Orb);
                float s = (float)(st?.PulseScale ?? 1);
                var big = Inflate(r, (s - 1) * r.Width * 0.5f);
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a / 4, oc))) g.FillEllipse(br, Inflate(big, r.Width * 0.3f));
                using (var pen = new Dr.Pen(Dr.Color.FromArgb(a, oc), Math.Max(2, r.Width * 0.14f))) g.DrawEllipse(pen, big);
                using (var br2 = new Dr.SolidBrush(Dr.Color.FromArgb((int)(a * 0.85), Blend(oc, Dr.Color.White, 0.5)))) g.FillEllipse(br2, Inflate(big, -r.Width * 0.3f));
                break;
            }
            case DrawStyle.Pad:
            {
                var pc = PadColor(o.Pad);
                // The pad is a solid strip at least 2 px tall, with a glow of the same height
                // directly above it at one third of the alpha.
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, pc))) g.FillRectangle(br, r.X, r.Y, r.Width, Math.Max(2, r.Height));
                using (var br2 = new Dr.SolidBrush(Dr.Color.FromArgb(a / 3, pc))) g.FillRectangle(br2, r.X, r.Y - r.Height, r.Width, r.Height);
                break;
            }
            case DrawStyle.Portal:
            case DrawStyle.Teleport:
                // Portals and teleports share one look, chosen by o.Portal through PortalLook.
                DrawPortal(g, r, o, a);
                break;
            case DrawStyle.Deco:
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, col)))
                    g.FillRectangle(br, r);
                break;
            case DrawStyle.DecoCircle:
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, col)))
                    g.FillEllipse(br, r);
                break;
            case DrawStyle.DecoTri:
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, col)))
                    g.FillPolygon(br, new[] { new Dr.PointF(r.X, r.Bottom), new Dr.PointF(r.Right, r.Bottom), new Dr.PointF(r.X + r.Width / 2, r.Y) });
                break;
            case DrawStyle.Glow:
                // Glow alpha is capped at 90, so glows stay translucent even on fully opaque
                // objects.
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(Math.Min(90, a), col)))
                    g.FillEllipse(br, r);
                break;
            case DrawStyle.Image:
            {
                // When the library has no image for the id, a labelled placeholder is drawn
                // instead.
                var img = ImageLibrary.Get(o.ImageId);
                if (img != null)
                {
                    // A new ColorMatrix starts as the identity, so setting Matrix33 scales only
                    // the alpha channel by the object alpha.
                    var matrix = new Dr.Imaging.ColorMatrix { Matrix33 = (float)Math.Clamp(a / 255.0, 0, 1) };
                    using var ia = new Dr.Imaging.ImageAttributes();
                    ia.SetColorMatrix(matrix);
                    // The three points are the upper-left, upper-right and lower-left corners. The
                    // whole source image is stretched into the (already ordered) rectangle.
                    g.DrawImage(img, new[] { new Dr.PointF(r.X, r.Y), new Dr.PointF(r.Right, r.Y), new Dr.PointF(r.X, r.Bottom) },
                        new Dr.RectangleF(0, 0, img.Width, img.Height), Dr.GraphicsUnit.Pixel, ia);
                }
                else
                {
                    // Placeholder: a translucent blue box, a dashed outline and the missing image
                    // id, so the object can still be seen and selected.
                    using var br = new Dr.SolidBrush(Dr.Color.FromArgb(Math.Min(120, a), 120, 140, 220));
                    g.FillRectangle(br, r);
                    using var pen = new Dr.Pen(Dr.Color.FromArgb(a, 200, 215, 255), 2) { DashStyle = Drd.DashStyle.Dash };
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    using var f = LabelFont(); using var fb = new Dr.SolidBrush(Dr.Color.FromArgb(a, 230, 240, 255));
                    g.DrawString("IMG #" + o.ImageId, f, fb, r.X + 4, r.Y + 4);
                }
                break;
            }
            case DrawStyle.Water:
            case DrawStyle.Lava:
                DrawLiquid(g, r, def.Style == DrawStyle.Lava, a);
                break;
            case DrawStyle.Text:
                // The font size is 60% of the rectangle height, at least 6. The text is drawn from
                // the top-left corner, and null text draws nothing visible.
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, col)))
                using (var f = new Dr.Font("Segoe UI", Math.Max(6, r.Height * 0.6f), Dr.FontStyle.Bold))
                    g.DrawString(o.Text ?? "", f, br, r.X, r.Y);
                break;
            case DrawStyle.Coin:
            {
                bool collected = st?.Collected ?? false;
                // A collected coin stays as a faint ring with a fixed alpha of 60, whatever the
                // object alpha. The inner fill is drawn only while the coin is uncollected.
                using (var pen = new Dr.Pen(collected ? Dr.Color.FromArgb(60, 255, 215, 90) : Dr.Color.FromArgb(a, 255, 215, 90), Math.Max(2, r.Width * 0.12f)))
                    g.DrawEllipse(pen, r);
                if (!collected)
                    using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(a / 2, 255, 230, 140))) g.FillEllipse(br, Inflate(r, -r.Width * 0.25f));
                break;
            }
            case DrawStyle.Pickup:
                // Pickups vanish entirely once the state marks them collected.
                if (!(st?.Collected ?? false))
                {
                    using var br = new Dr.SolidBrush(Dr.Color.FromArgb(a, 120, 255, 180));
                    g.FillPolygon(br, Diamond(r));
                }
                break;
            case DrawStyle.Finish:
                using (var hb = new Drd.HatchBrush(Drd.HatchStyle.LargeCheckerBoard, Dr.Color.FromArgb(a, 250, 250, 250), Dr.Color.FromArgb(a, 30, 30, 40)))
                    g.FillRectangle(hb, r);
                break;
            case DrawStyle.Checkpoint:
                using (var pen = new Dr.Pen(Dr.Color.FromArgb(a, 120, 255, 160), 2) { DashStyle = Drd.DashStyle.Dash })
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                break;
            case DrawStyle.Trigger:
                // Trigger boxes use a fixed translucent blue that ignores the object alpha and
                // color. The short type label is added only when the box is wider than 18 px and
                // has trigger data.
                if (editor || ShowTriggers)
                {
                    using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(160, 70, 130, 255)))
                    {
                        g.FillRectangle(br, r);
                        using var pen = new Dr.Pen(Dr.Color.White, 1.2f);
                        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                        if (r.Width > 18 && o.Trigger != null)
                        {
                            using var f = new Dr.Font("Segoe UI", Math.Max(5, r.Height * 0.3f), Dr.FontStyle.Bold);
                            using var fb = new Dr.SolidBrush(Dr.Color.White);
                            g.DrawString(ShortTrig(o.Trigger.Type), f, fb, r.X + 1, r.Y + 1);
                        }
                    }
                }
                break;
        }
        g.Restore(state);
        // The hitbox comes from the catalog and is shifted by the same state offset. State scale
        // and rotation are not applied, so it is drawn as an upright rectangle.
        if (ShowHitboxes && (def.Deadly || def.Solid))
        {
            var hb = ObjectCatalog.Hitbox(o);
            var hs = v.WorldRect(hb.X + (st?.Dx ?? 0), hb.Y + (st?.Dy ?? 0), hb.Width, hb.Height);
            using var pen = new Dr.Pen(def.Deadly ? Dr.Color.Red : Dr.Color.Lime, 1f);
            g.DrawRectangle(pen, hs.X, hs.Y, hs.Width, hs.Height);
        }
        // The group ids are listed 11 px above the object, for example "G1,4". This happens only
        // in the editor and only when the object has groups.
        if (editor && o.Groups.Count > 0)
        {
            using var f = new Dr.Font("Segoe UI", 7);
            using var fb = new Dr.SolidBrush(Dr.Color.FromArgb(220, 255, 230, 120));
            g.DrawString("G" + string.Join(",", o.Groups), f, fb, r.X, r.Y - 11);
        }
    }

    /// <summary>
    /// Maps trigger types to short box labels. Any type not listed shows "TRG".
    /// </summary>
    private static string ShortTrig(TriggerType t) => t switch
    {
        TriggerType.Move => "MOV",
        TriggerType.Rotate => "ROT",
        TriggerType.Scale => "SCL",
        TriggerType.Alpha => "ALP",
        TriggerType.Toggle => "TGL",
        TriggerType.Spawn => "SPW",
        TriggerType.Stop => "STP",
        TriggerType.Pulse => "PLS",
        TriggerType.Color => "COL",
        TriggerType.BgColor => "BG",
        TriggerType.GroundColor => "GRD",
        TriggerType.Shake => "SHK",
        TriggerType.Follow => "FLW",
        TriggerType.FollowPlayerY => "FPY",
        TriggerType.Touch => "TCH",
        TriggerType.Count => "CNT",
        TriggerType.InstantCount => "ICN",
        TriggerType.Pickup => "PCK",
        TriggerType.Collision => "CLS",
        TriggerType.Random => "RND",
        TriggerType.Timer => "TMR",
        TriggerType.Camera => "CAM",
        TriggerType.CameraZoom => "ZOM",
        TriggerType.Song => "SNG",
        TriggerType.Gravity => "GRV",
        TriggerType.Teleport => "TPT",
        TriggerType.OnDeath => "DTH",
        TriggerType.End => "END",
        TriggerType.SpeedChange => "SPD",
        _ => "TRG"
    };

    private static void DrawPortal(Dr.Graphics g, Dr.RectangleF r, LevelObject o, int a)
    {
        // Each portal kind has a fixed color and label; the object color channel is not used.
        var (col, txt) = PortalLook(o.Portal);
        // The gradient runs from the portal color at full alpha to a whitened tint at half alpha.
        // Math.Max(2, ...) keeps the brush rectangle from being zero-sized.
        using (var lb = new Drd.LinearGradientBrush(new Dr.RectangleF(r.X, r.Y, Math.Max(2, r.Width), Math.Max(2, r.Height)), Dr.Color.FromArgb(a, col), Dr.Color.FromArgb(a / 2, Blend(col, Dr.Color.White, 0.6)), Drd.LinearGradientMode.Vertical))
            g.FillEllipse(lb, r);
        using (var pen = new Dr.Pen(Dr.Color.FromArgb(a, Blend(col, Dr.Color.White, 0.5)), Math.Max(2, r.Width * 0.12f)))
            g.DrawEllipse(pen, r);
        // The label is drawn only on portals taller than 26 px. It is centred by measuring the
        // string and offsetting by half its size.
        if (r.Height > 26)
        {
            using var f = new Dr.Font("Segoe UI", Math.Max(6, r.Width * 0.3f), Dr.FontStyle.Bold);
            using var fb = new Dr.SolidBrush(Dr.Color.FromArgb(a, Dr.Color.White));
            var m = g.MeasureString(txt, f);
            g.DrawString(txt, f, fb, r.X + r.Width / 2 - m.Width / 2, r.Y + r.Height / 2 - m.Height / 2);
        }
    }

    /// <summary>
    /// Public lookup of portal color and label. Unknown kinds get grey and "?".
    /// </summary>
    public static (Dr.Color col, string txt) PortalLook(PortalKind k) => k switch
    {
        PortalKind.ModeCube => (Dr.Color.FromArgb(90, 230, 120), "CUB"),
        PortalKind.ModeShip => (Dr.Color.FromArgb(255, 140, 220), "SHP"),
        PortalKind.ModeBall => (Dr.Color.FromArgb(255, 160, 60), "BAL"),
        PortalKind.ModeUfo => (Dr.Color.FromArgb(255, 230, 90), "UFO"),
        PortalKind.ModeWave => (Dr.Color.FromArgb(90, 220, 255), "WAV"),
        PortalKind.ModeRobot => (Dr.Color.FromArgb(170, 170, 190), "ROB"),
        PortalKind.ModeSpider => (Dr.Color.FromArgb(180, 80, 255), "SPD"),
        PortalKind.ModeWorm => (Dr.Color.FromArgb(120, 255, 170), "WRM"),
        PortalKind.GravityUp => (Dr.Color.FromArgb(90, 150, 255), "↑"),
        PortalKind.GravityDown => (Dr.Color.FromArgb(255, 240, 120), "↓"),
        PortalKind.GravityToggle => (Dr.Color.FromArgb(200, 120, 255), "⇅"),
        PortalKind.Mini => (Dr.Color.FromArgb(120, 255, 120), "MIN"),
        PortalKind.Big => (Dr.Color.FromArgb(255, 120, 120), "BIG"),
        PortalKind.Dual => (Dr.Color.FromArgb(255, 110, 180), "DUA"),
        PortalKind.Single => (Dr.Color.FromArgb(150, 200, 255), "SNG"),
        PortalKind.Mirror => (Dr.Color.FromArgb(200, 200, 255), "MIR"),
        PortalKind.Unmirror => (Dr.Color.FromArgb(160, 160, 200), "NOR"),
        PortalKind.SpeedSlow => (Dr.Color.FromArgb(120, 200, 255), "0.5"),
        PortalKind.SpeedNormal => (Dr.Color.FromArgb(120, 255, 160), "1x"),
        PortalKind.SpeedFast => (Dr.Color.FromArgb(255, 230, 120), "2x"),
        PortalKind.SpeedFaster => (Dr.Color.FromArgb(255, 170, 90), "3x"),
        PortalKind.SpeedFastest => (Dr.Color.FromArgb(255, 110, 110), "4x"),
        PortalKind.SpeedHyper => (Dr.Color.FromArgb(230, 90, 255), "5x"),
        PortalKind.SpeedUltra => (Dr.Color.FromArgb(255, 60, 160), "6x"),
        PortalKind.Teleport => (Dr.Color.FromArgb(140, 255, 255), "TP"),
        _ => (Dr.Color.Gray, "?")
    };

    /// <summary>
    /// Public lookup of orb colors, all opaque. Any kind not listed is white.
    /// </summary>
    public static Dr.Color OrbColor(OrbKind k) => k switch
    {
        OrbKind.Yellow => Dr.Color.FromArgb(255, 230, 90),
        OrbKind.Pink => Dr.Color.FromArgb(255, 120, 200),
        OrbKind.Blue => Dr.Color.FromArgb(90, 160, 255),
        OrbKind.Green => Dr.Color.FromArgb(100, 255, 130),
        OrbKind.Red => Dr.Color.FromArgb(255, 90, 90),
        OrbKind.Black => Dr.Color.FromArgb(60, 60, 70),
        OrbKind.Dash => Dr.Color.FromArgb(120, 255, 230),
        OrbKind.GravityDash => Dr.Color.FromArgb(190, 120, 255),
        OrbKind.Spider => Dr.Color.FromArgb(170, 70, 255),
        OrbKind.Toggle => Dr.Color.FromArgb(230, 230, 230),
        _ => Dr.Color.White
    };

    /// <summary>
    /// Public lookup of pad colors, all opaque. Any kind not listed is white.
    /// </summary>
    public static Dr.Color PadColor(PadKind k) => k switch
    {
        PadKind.Yellow => Dr.Color.FromArgb(255, 230, 90),
        PadKind.Pink => Dr.Color.FromArgb(255, 120, 200),
        PadKind.Blue => Dr.Color.FromArgb(90, 160, 255),
        PadKind.Red => Dr.Color.FromArgb(255, 90, 90),
        PadKind.Spider => Dr.Color.FromArgb(170, 70, 255),
        _ => Dr.Color.White
    };

    // ---------------- Jugador ----------------

    public static void DrawPlayer(Dr.Graphics g, ViewTransform v, Player p, Dr.Color col, GameWorld w)
    {
        // Estela Wave
        if (p.Mode == GameMode.Wave && p.TrailOn && p.WaveTrail.Count > 1)
        {
            // The trail pen is 35% of the player size in screen pixels, at least 2 px, with alpha
            // 150.
            using var pen = new Dr.Pen(Dr.Color.FromArgb(150, col), Math.Max(2, (float)(p.Size * 0.35 * v.Scale)));
            pen.StartCap = Drd.LineCap.Round; pen.EndCap = Drd.LineCap.Round;
            // At most the newest 600 trail points are drawn. With 750 stored points, from is 150,
            // so points 150–749 are used.
            var pts = new Dr.PointF[Math.Min(p.WaveTrail.Count, 600)];
            int from = p.WaveTrail.Count - pts.Length;
            // Trail points are converted in screen space before the player's transform is set up,
            // so they are not rotated or mirrored.
            for (int i = 0; i < pts.Length; i++) pts[i] = v.W2S(p.WaveTrail[from + i].X, p.WaveTrail[from + i].Y);
            if (pts.Length > 1) g.DrawLines(pen, pts);
        }
        var box = p.Box;
        var r = v.WorldRect(box.X, box.Y, box.Width, box.Height);
        var state = g.Save();
        // The player is drawn around its box centre. The rotation is applied as given, unlike
        // objects, whose angle is negated.
        g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
        g.RotateTransform((float)p.Rotation);
        // Mirroring flips the shape horizontally about the centre, after the rotation.
        if (p.Mirror) g.ScaleTransform(-1f, 1f);
        // d is the player rectangle centred on the origin. Every mode below draws relative to it.
        var d = new Dr.RectangleF(-r.Width / 2, -r.Height / 2, r.Width, r.Height);
        // The dark and light shades are the player color blended 55% toward black and toward
        // white.
        var dark = Blend(col, Dr.Color.Black, 0.55);
        var light = Blend(col, Dr.Color.White, 0.55);
        // A mode with no case here draws no body, but the hitbox is still drawn.
        switch (p.Mode)
        {
            case GameMode.Cube:
                using (var br = new Dr.SolidBrush(col)) g.FillRectangle(br, d);
                using (var pen = new Dr.Pen(dark, Math.Max(2, d.Width * 0.11f))) g.DrawRectangle(pen, d.X, d.Y, d.Width, d.Height);
                using (var br2 = new Dr.SolidBrush(light)) g.FillRectangle(br2, Inflate(d, -d.Width * 0.3f));
                break;
            case GameMode.Ship:
                // The ship triangle reaches 45% of the width behind the box and 50% ahead of it.
                // The body is drawn as the box inset by 22% on each side.
                using (var br = new Dr.SolidBrush(Blend(col, Dr.Color.White, 0.2))) g.FillPolygon(br, new[] { new Dr.PointF(d.X - d.Width * 0.45f, d.Bottom), new Dr.PointF(d.Right + d.Width * 0.5f, d.Y + d.Height * 0.5f), new Dr.PointF(d.X - d.Width * 0.45f, d.Y) });
                using (var br2 = new Dr.SolidBrush(col)) g.FillRectangle(br2, Inflate(d, -d.Width * 0.22f));
                break;
            case GameMode.Ball:
                using (var br = new Dr.SolidBrush(col)) g.FillEllipse(br, d);
                using (var pen = new Dr.Pen(dark, Math.Max(2, d.Width * 0.12f))) g.DrawEllipse(pen, d);
                // The ball gets a light band from 40% to 60% of its height, which turns with the
                // ball.
                using (var br2 = new Dr.SolidBrush(light)) g.FillRectangle(br2, d.X, d.Y + d.Height * 0.4f, d.Width, d.Height * 0.2f);
                break;
            case GameMode.Ufo:
                // UFO: a translucent light dome at the top, then a saucer 130% of the box width
                // centred under it.
                using (var br = new Dr.SolidBrush(Dr.Color.FromArgb(180, light)))
                    g.FillEllipse(br, d.X + d.Width * 0.18f, d.Y, d.Width * 0.64f, d.Height * 0.62f);
                using (var br2 = new Dr.SolidBrush(col)) g.FillEllipse(br2, d.X - d.Width * 0.15f, d.Y + d.Height * 0.45f, d.Width * 1.3f, d.Height * 0.45f);
                break;
            case GameMode.Wave:
                using (var br = new Dr.SolidBrush(col)) g.FillPolygon(br, Diamond(d));
                using (var pen = new Dr.Pen(dark, 2)) g.DrawPolygon(pen, Diamond(d));
                break;
            case GameMode.Robot:
                // Robot: a body over the top 62%, two dark legs below it, and a light visor.
                using (var br = new Dr.SolidBrush(col)) g.FillRectangle(br, d.X, d.Y, d.Width, d.Height * 0.62f);
                using (var br2 = new Dr.SolidBrush(dark))
                { g.FillRectangle(br2, d.X + d.Width * 0.12f, d.Y + d.Height * 0.62f, d.Width * 0.24f, d.Height * 0.38f); g.FillRectangle(br2, d.X + d.Width * 0.64f, d.Y + d.Height * 0.62f, d.Width * 0.24f, d.Height * 0.38f); }
                using (var br3 = new Dr.SolidBrush(light)) g.FillRectangle(br3, d.X + d.Width * 0.2f, d.Y + d.Height * 0.15f, d.Width * 0.6f, d.Height * 0.25f);
                break;
            case GameMode.Spider:
                using (var br = new Dr.SolidBrush(col)) g.FillRectangle(br, Inflate(d, -d.Width * 0.1f));
                // Spider: for s = -1 and 1 (left and right), three legs start at 20%, 50% and 80%
                // of the height. Each reaches 75% of the width outward and slopes down by 25% of
                // the height.
                using (var pen = new Dr.Pen(dark, Math.Max(1.6f, d.Width * 0.09f)))
                    for (int s = -1; s <= 1; s += 2)
                        for (int k = 0; k < 3; k++)
                        {
                            float yy = d.Y + d.Height * (0.2f + k * 0.3f);
                            g.DrawLine(pen, d.X + d.Width / 2, yy, d.X + d.Width / 2 + s * d.Width * 0.75f, yy + d.Height * 0.25f);
                        }
                break;
            case GameMode.Worm:
                {
                    float spacing = d.Width * 0.46f;
                    // There are four segments, drawn from the tail (i = 3) to the head (i = 0), so
                    // the head is painted last and on top. Each step back shrinks a segment by 16%
                    // (the tail is 0.52 of the head) and shifts it left by 0.62 of the spacing.
                    for (int i = 3; i >= 0; i--)
                    {
                        float s = 1f - i * 0.16f;
                        // Each step back tints the segment 12% further toward white, or toward
                        // black in no-clip mode. Segments behind the head are slightly
                        // translucent.
                        var bc = Blend(col, p.NoClipWorm ? Dr.Color.Black : Dr.Color.White, i * 0.12);
                        using var br = new Dr.SolidBrush(Dr.Color.FromArgb(i == 0 ? 255 : 210, bc));
                        float segX = d.X + d.Width / 2 - i * spacing * 0.62f;
                        // Each segment bobs on a sine wave of the tick count, phase-shifted per
                        // segment, by up to 8% of the height.
                        float segY = d.Y + d.Height / 2 + (float)Math.Sin(Environment.TickCount / 90.0 + i) * d.Height * 0.08f;
                        g.FillEllipse(br, segX - spacing * s / 2, segY - spacing * s / 2, spacing * s, spacing * s);
                    }
                    using (var br = new Dr.SolidBrush(Dr.Color.White))
                    {
                        float ex = d.X + d.Width * 0.62f;
                        float ey = d.Y + d.Height * 0.38f;
                        g.FillEllipse(br, ex, ey, d.Width * 0.14f, d.Width * 0.14f);
                    }
                    if (p.NoClipWorm)
                    {
                        // No-clip mode adds a dotted white ring 12% of the width outside the box.
                        using var pen = new Dr.Pen(Dr.Color.FromArgb(120, 255, 255, 255), 1.5f) { DashStyle = Drd.DashStyle.Dot };
                        g.DrawEllipse(pen, Inflate(d, d.Width * 0.12f));
                    }
                }
                break;
        }
        // The transform is restored first, so the hitbox below is an upright screen rectangle of
        // the inner box.
        g.Restore(state);
        if (ShowHitboxes)
        {
            var hr = v.WorldRect(p.InnerBox.X, p.InnerBox.Y, p.InnerBox.Width, p.InnerBox.Height);
            using var pen = new Dr.Pen(Dr.Color.Orange, 1f);
            g.DrawRectangle(pen, hr.X, hr.Y, hr.Width, hr.Height);
        }
    }

    /// <summary>
    /// Returns the midpoints of the left, top, right and bottom edges, in that order.
    /// </summary>
    public static Dr.PointF[] Diamond(Dr.RectangleF r) => new[]
    { new Dr.PointF(r.X, r.Y + r.Height / 2), new Dr.PointF(r.X + r.Width / 2, r.Y), new Dr.PointF(r.Right, r.Y + r.Height / 2), new Dr.PointF(r.X + r.Width / 2, r.Bottom) };

    /// <summary>
    /// RectangleF is a struct, so the caller's rectangle is unchanged. A negative d shrinks it: 40
    /// wide with d = -12 becomes 16 wide.
    /// </summary>
    public static Dr.RectangleF Inflate(Dr.RectangleF r, float d) { r.Inflate(d, d); return r; }

    /// <summary>The same rectangle with its sides put in order, so a negative width or height becomes positive.</summary>
    public static Dr.RectangleF Ordered(Dr.RectangleF b) => Dr.RectangleF.FromLTRB(Math.Min(b.Left, b.Right), Math.Min(b.Top, b.Bottom), Math.Max(b.Left, b.Right), Math.Max(b.Top, b.Bottom));

    /// <summary>
    /// A new font is created on each call. The caller owns it and disposes it with using.
    /// </summary>
    private static Dr.Font LabelFont() => new Dr.Font("Segoe UI", 8, Dr.FontStyle.Bold);

    // ---------------- Efectos de pantalla ----------------

    private static void DrawFx(Dr.Graphics g, GameWorld w, ViewTransform v)
    {
        var fx = w.Fx;
        foreach (var pt in fx.Particles)
        {
            var s = v.W2S(pt.X, pt.Y);
            // Particle size follows the view scale, but never below 0.4 of the base size.
            float size = (float)(pt.Size * Math.Max(0.4, v.Scale));
            // Alpha fades linearly with remaining life. MaxLife is floored at 0.1 to avoid
            // dividing by zero. For example, Life 0.5 and MaxLife 2 gives alpha 63.
            using var br = new Dr.SolidBrush(Dr.Color.FromArgb((int)Math.Clamp(255d * (pt.Life / Math.Max(0.1, pt.MaxLife)), 0d, 255d), pt.Color));
            g.FillEllipse(br, s.X - size / 2, s.Y - size / 2, size, size);
        }
        if (fx.Shock.On)
        {
            // K/Str is the fraction of the shock still left, so k runs from 0 to 1 as it expands.
            // With Str 1 and K 0.25, k is 0.75: the radius is 40 + 675·scale px, the alpha is 50
            // and the pen is 5.5 px wide.
            double k = 1d - fx.Shock.K / Math.Max(0.001, fx.Shock.Str);
            var c = v.W2S(fx.ShockX, fx.ShockY);
            float rad = (float)(40d + k * 900d * v.Scale);
            using var pen = new Dr.Pen(Dr.Color.FromArgb((int)Math.Clamp(200d * fx.Shock.K / Math.Max(0.001, fx.Shock.Str), 0d, 200d), 255, 255, 255), (float)(14d * fx.Shock.Str * (1d - k) + 2d));
            g.DrawEllipse(pen, c.X - rad, c.Y - rad, rad * 2, rad * 2);
        }
        if (fx.Vignette.On)
        {
            var rect = new Dr.Rectangle(0, 0, Math.Max(1, v.Client.Width), Math.Max(1, v.Client.Height));
            using var path = new Drd.GraphicsPath();
            // The ellipse is 1.5× the client size and centred on it, extending 25% beyond each
            // edge. The gradient runs from clear in the centre to black at the path edge with
            // alpha 220 × K, so screen edges and corners darken only partly.
            path.AddEllipse(-rect.Width * 0.25f, -rect.Height * 0.25f, rect.Width * 1.5f, rect.Height * 1.5f);
            using var pg = new Drd.PathGradientBrush(path)
            {
                CenterColor = Dr.Color.FromArgb(0, 0, 0, 0),
                SurroundColors = new[] { Dr.Color.FromArgb((int)(220d * fx.Vignette.K), 0, 0, 0) }
            };
            g.FillRectangle(pg, rect);
        }
        if (fx.Flash.On)
        {
            var rect = new Dr.Rectangle(0, 0, Math.Max(1, v.Client.Width), Math.Max(1, v.Client.Height));
            // A full-screen wash in FlashColor with alpha 255 × K, clamped to a valid byte.
            using var br = new Dr.SolidBrush(Dr.Color.FromArgb((int)Math.Clamp(255d * fx.Flash.K, 0d, 255d), fx.FlashColor));
            g.FillRectangle(br, rect);
        }
    }

    private static void DrawLiquid(Dr.Graphics g, Dr.RectangleF r, bool lava, int alpha)
    {
        // Rectangles smaller than a pixel are skipped, which also keeps the gradient brush from
        // getting a degenerate rectangle.
        if (r.Width < 1 || r.Height < 1) return;
        double t = Environment.TickCount / 1000.0;
        var deep = lava ? Dr.Color.FromArgb(255, 150, 40) : Dr.Color.FromArgb(90, 190, 255);
        var bottom = lava ? Dr.Color.FromArgb(170, 30, 10) : Dr.Color.FromArgb(20, 70, 180);
        int al = Math.Clamp(alpha, 0, 255);
        // The gradient alphas are fixed fractions of the object alpha: water runs from 170 to 205
        // and lava from 230 to 245 at full alpha. For example, al 128 gives a top alpha of 85 for
        // water. The rectangle is padded a pixel, as in Draw's gradient.
        using (var lb = new Drd.LinearGradientBrush(new Dr.RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Dr.Color.FromArgb(al * (lava ? 230 : 170) / 255, deep), Dr.Color.FromArgb(al * (lava ? 245 : 205) / 255, bottom), Drd.LinearGradientMode.Vertical))
            g.FillRectangle(lb, r);
        // The surface wave amplitude is 12% of the height, at most 6 px. Points are spaced about
        // 12 px apart with 4–64 segments, so a 300 px wide liquid gets 25 segments.
        float amp = Math.Min(6, r.Height * 0.12f);
        var pts = new List<Dr.PointF>();
        int steps = Math.Clamp((int)(r.Width / 12), 4, 64);
        for (int i = 0; i <= steps; i++)
        {
            float x = r.X + r.Width * i / steps;
            // The surface moves over time, faster for water (2.4) than for lava (1.6), with a
            // phase step of 0.6 between neighbouring points.
            float y = r.Y + (float)(Math.Sin(t * (lava ? 1.6 : 2.4) + i * 0.6) * amp);
            pts.Add(new Dr.PointF(x, y));
        }
        using (var pen = new Dr.Pen(Dr.Color.FromArgb(Math.Min(255, al), lava ? Dr.Color.FromArgb(255, 220, 120) : Dr.Color.FromArgb(200, 240, 255)), Math.Max(2, r.Height * 0.06f)))
            if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
        // There is one bubble per 40 px of width, between 1 and 10. Each bubble's phase ph runs
        // from 0 to 1 as it rises from the bottom edge to the top, fading as it goes.
        int bubbles = Math.Clamp((int)(r.Width / 40), 1, 10);
        for (int i = 0; i < bubbles; i++)
        {
            double ph = (t * (lava ? 0.35 : 0.6) + i * 0.27) % 1;
            // Spreads the bubbles across the width by fractional multiples of 0.37. For example,
            // bubble 1 sits at 0.49 of the width.
            float x = r.X + r.Width * ((i * 0.37f + 0.12f) % 1);
            float y = r.Bottom - (float)(r.Height * ph);
            float s = Math.Max(2, r.Height * (lava ? 0.09f : 0.06f));
            using var br = new Dr.SolidBrush(Dr.Color.FromArgb((int)(al * 0.5 * (1 - ph)), lava ? Dr.Color.FromArgb(255, 230, 150) : Dr.Color.White));
            g.FillEllipse(br, x, y, s, s);
        }
    }

    /// <summary>
    /// Interpolates each RGB channel linearly after clamping k to 0–1. For example, red (255,0,0)
    /// toward white at 0.75 gives (255,191,191). The result is always opaque and ignores the input
    /// alphas, so callers apply alpha afterwards.
    /// </summary>
    public static Dr.Color Blend(Dr.Color a, Dr.Color b, double k)
    {
        k = Math.Clamp(k, 0d, 1d);
        return Dr.Color.FromArgb(
            (int)(a.R + (b.R - a.R) * k), (int)(a.G + (b.G - a.G) * k),
            (int)(a.B + (b.B - a.B) * k));
    }
}
