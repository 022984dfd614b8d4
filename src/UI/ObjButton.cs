/*
 * Draws a square library tile that previews a level asset. OnPaint fills a rounded gradient card
 * whose colors and border depend on Selected and adds a translucent overlay while the mouse
 * hovers. It then draws either the whole Piece or the single Model into the area above the
 * optional caption. DrawPiece takes the joint bounding box of a piece's objects from
 * ObjectCatalog.Bounds, scales it uniformly to fit and hands each part to DrawObject. DrawObject
 * chooses a shape from the catalog definition's DrawStyle, and ShortTrigger supplies short labels
 * for trigger tiles.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GEO_DASH.Core;
using GEO_DASH.Render;


namespace GEO_DASH.UI
{
    /// <summary>Library button that visually renders its asset.</summary>
    public class ObjButton : Control
    {
        /// <summary>
        /// Used only when Piece is null; its TypeId is resolved through ObjectCatalog.Get at paint
        /// time.
        /// </summary>
        public LevelObject Model = new LevelObject { TypeId = 1 };
        public BuildPiece Piece;              // if set, renders a whole piece
        public string Caption = "";
        /// <summary>
        /// Read only in OnPaint; assigning this or Caption does not call Invalidate, so the new
        /// look appears on the next repaint.
        /// </summary>
        public bool Selected;
        /// <summary>
        /// Set and cleared by the MouseEnter and MouseLeave handlers below, each of which
        /// invalidates so the overlay appears or vanishes at once.
        /// </summary>
        private bool _hover;

        public ObjButton()
        {
            // SupportsTransparentBackColor must be enabled before the next line assigns
            // Color.Transparent, which a plain Control rejects otherwise; double buffering with
            // all painting in OnPaint avoids flicker on hover repaints.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
            BackColor = Color.Transparent; Cursor = Cursors.Hand; Size = new Size(58, 58);
            MouseEnter += (s, e) => { _hover = true; Invalidate(); };
            MouseLeave += (s, e) => { _hover = false; Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 2 px inset keeps the border pen inside the control; at the default 58x58 size r
            // is (2,2,54,54).
            var r = new RectangleF(2, 2, Width - 4, Height - 4);
            using (var p = Gd.Round(r, 10))
            {
                using (var br = new LinearGradientBrush(r, Selected ? Color.FromArgb(70, 110, 220) : Color.FromArgb(40, 42, 86),
                    Selected ? Color.FromArgb(30, 60, 150) : Color.FromArgb(22, 22, 52), LinearGradientMode.Vertical))
                    g.FillPath(br, p);
                using (var pen = new Pen(Selected ? Gd.Neon : Gd.Ink, Selected ? 3f : 2.4f)) g.DrawPath(pen, p);
            }
            // Painted after the border so the alpha-40 white lightens both the fill and the
            // outline.
            if (_hover) using (var p2 = Gd.Round(r, 10)) using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(b, p2);

            // The asset area is inset 8 px at each side and 6 px at the top, and it reserves 6 px
            // at the bottom or 14 px when there is a caption; at the default size that is 38x42
            // without a caption and 38x34 with one.
            var ar = new RectangleF(r.X + 8, r.Y + 6, r.Width - 16, r.Height - (string.IsNullOrEmpty(Caption) ? 12 : 20));
            // Piece takes precedence; a Piece with no objects draws nothing, and Model is not used
            // as a fallback.
            if (Piece != null) DrawPiece(g, ar, Piece); else DrawObject(g, ar, Model);

            // The caption strip is 13 px tall and starts 15 px above r.Bottom, so at the default
            // size it spans y 41 to 54, just below an asset area that ends at 42.
            if (!string.IsNullOrEmpty(Caption))
                using (var f = Gd.Bold(6.5f))
                    Gd.Outlined(g, Caption, f, new RectangleF(r.X, r.Bottom - 15, r.Width, 13), Gd.Paper, StringAlignment.Center, StringAlignment.Center, 2f);
        }

        /// <summary>Draws a build piece (all of its objects) scaled to fit a rectangle, so pieces are shown
        /// as the actual composition.</summary>
        public static void DrawPiece(Graphics g, RectangleF r, BuildPiece piece)
        {
            // An empty piece would leave the min/max values at their sentinels, so it returns
            // before measuring.
            if (piece == null || piece.Objects.Count == 0) return;
            // The first pass builds the union bounding box of all parts in catalog units.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var o in piece.Objects) { var b = ObjectCatalog.Bounds(o); minX = Math.Min(minX, b.X); minY = Math.Min(minY, b.Y); maxX = Math.Max(maxX, b.X + b.Width); maxY = Math.Max(maxY, b.Y + b.Height); }
            // Max(1, ...) keeps the divisors below non-zero when every part has zero width or
            // height.
            double w = Math.Max(1, maxX - minX), h = Math.Max(1, maxY - minY);
            // A single scale from the tighter axis keeps the aspect ratio; for a 38x42 area and a
            // 60x30 box, s = min(0.633, 1.4) = 0.633, giving 38x19.
            float s = (float)Math.Min(r.Width / w, r.Height / h);
            // Leftover space is split evenly; in that example ox = r.X and oy = r.Y + (42 - 19) /
            // 2 = r.Y + 11.5.
            float ox = r.X + (r.Width - (float)(w * s)) / 2, oy = r.Y + (r.Height - (float)(h * s)) / 2;
            foreach (var o in piece.Objects)
            {
                var b = ObjectCatalog.Bounds(o);
                // Y is flipped: a part's top edge (b.Y + b.Height) is measured down from the
                // highest top maxY, so larger Y draws higher on screen. Each side is kept at least
                // 2 px so thin parts stay visible after scaling.
                var rr = new RectangleF(ox + (float)((b.X - minX) * s), oy + (float)((maxY - (b.Y + b.Height)) * s), Math.Max(2, (float)(b.Width * s)), Math.Max(2, (float)(b.Height * s)));
                // DrawObject squares the rectangle it receives, so a non-square part appears as a
                // centred square of its shorter side.
                DrawObject(g, rr, o);
            }
        }

        /// <summary>Draws a small GD-style asset depiction based on the object definition.</summary>
        public static void DrawObject(Graphics g, RectangleF r, LevelObject o)
        {
            var def = ObjectCatalog.Get(o.TypeId);
            // Every style draws inside c, a square of the shorter side centred in r; for a 38x42
            // r, c is 38x38 starting 2 px lower.
            float u = Math.Min(r.Width, r.Height);
            var c = new RectangleF(r.X + (r.Width - u) / 2, r.Y + (r.Height - u) / 2, u, u);
            switch (def.Style)
            {
                case DrawStyle.Block: case DrawStyle.Brick: case DrawStyle.Glass:
                    using (var fill = new SolidBrush(Color.FromArgb(225, 228, 248))) g.FillRectangle(fill, c);
                    using (var pen = new Pen(Color.FromArgb(120, 125, 170), 2f)) g.DrawRectangle(pen, c.X, c.Y, c.Width, c.Height);
                    break;
                case DrawStyle.Slab: case DrawStyle.Platform:
                    // Slab and platform fill only the lower half of the square.
                    using (var fill = new SolidBrush(Color.FromArgb(225, 228, 248))) g.FillRectangle(fill, new RectangleF(c.X, c.Y + c.Height * 0.5f, c.Width, c.Height * 0.5f));
                    break;
                case DrawStyle.SlopeUp: case DrawStyle.SlopeDown:
                    // SlopeUp puts the high corner at the top right, and SlopeDown puts it at the
                    // top left.
                    using (var fill = new SolidBrush(Color.FromArgb(225, 228, 248)))
                        g.FillPolygon(fill, def.Style == DrawStyle.SlopeUp
                            ? new[] { new PointF(c.Left, c.Bottom), new PointF(c.Right, c.Bottom), new PointF(c.Right, c.Top) }
                            : new[] { new PointF(c.Left, c.Bottom), new PointF(c.Right, c.Bottom), new PointF(c.Left, c.Top) });
                    break;
                case DrawStyle.Spike: case DrawStyle.SpikeSmall: case DrawStyle.SpikeHalf:
                    // TypeId 22 gets a triangle whose apex is at the bottom, and every other spike
                    // type points up; the three spike styles otherwise share the same full-square
                    // size.
                    using (var fill = new SolidBrush(Color.FromArgb(255, 120, 120)))
                        g.FillPolygon(fill, o.TypeId == 22
                            ? new[] { new PointF(c.Left, c.Top), new PointF(c.Right, c.Top), new PointF(c.X + c.Width / 2, c.Bottom) }
                            : new[] { new PointF(c.Left, c.Bottom), new PointF(c.Right, c.Bottom), new PointF(c.X + c.Width / 2, c.Top) });
                    break;
                case DrawStyle.SpikeRow:
                    // Three equal upward triangles sit side by side, each a third of the square
                    // wide.
                    using (var fill = new SolidBrush(Color.FromArgb(255, 120, 120)))
                        for (int i = 0; i < 3; i++) { float w = c.Width / 3f; g.FillPolygon(fill, new[] { new PointF(c.X + i * w, c.Bottom), new PointF(c.X + (i + 1) * w, c.Bottom), new PointF(c.X + (i + 0.5f) * w, c.Top) }); }
                    break;
                case DrawStyle.Saw: case DrawStyle.SawBig:
                    using (var fill = new SolidBrush(Color.FromArgb(200, 205, 225))) g.FillEllipse(fill, c);
                    // Eight spokes at 45° steps run from 20% to 50% of the side out from the
                    // centre, which is the rim of the ellipse.
                    using (var pen = new Pen(Color.FromArgb(60, 62, 90), 2f))
                        for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(pen, (float)(c.X + c.Width / 2 + Math.Cos(a) * c.Width * 0.2), (float)(c.Y + c.Height / 2 + Math.Sin(a) * c.Height * 0.2), (float)(c.X + c.Width / 2 + Math.Cos(a) * c.Width * 0.5), (float)(c.Y + c.Height / 2 + Math.Sin(a) * c.Height * 0.5)); }
                    break;
                case DrawStyle.HazardBlock:
                    using (var br = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(255, 90, 90), Color.FromArgb(70, 20, 20))) g.FillRectangle(br, c);
                    break;
                case DrawStyle.Orb:
                    Color oc = Renderer.OrbColor(o.Orb);
                    // The ring is at least 2.5 px wide or 16% of the side, whichever is larger,
                    // and an inner fill in the same color at alpha 120 sits inside it.
                    using (var pen = new Pen(oc, Math.Max(2.5f, c.Width * 0.16f))) { g.DrawEllipse(pen, c); using (var fill = new SolidBrush(Color.FromArgb(120, oc))) g.FillEllipse(fill, Renderer.Inflate(c, -c.Width * 0.3f)); }
                    break;
                case DrawStyle.Pad:
                    Color pc = Renderer.PadColor(o.Pad);
                    // The pad is a solid bottom quarter plus a faint band from 40% to 75% of the
                    // height in the same color at alpha 70.
                    using (var br = new SolidBrush(pc)) g.FillRectangle(br, new RectangleF(c.X, c.Bottom - c.Height * 0.25f, c.Width, c.Height * 0.25f));
                    using (var fill = new SolidBrush(Color.FromArgb(70, pc))) g.FillRectangle(fill, new RectangleF(c.X, c.Y + c.Height * 0.4f, c.Width, c.Height * 0.35f));
                    break;
                case DrawStyle.Portal: case DrawStyle.Teleport:
                    var (col, lab) = Renderer.PortalLook(o.Portal);
                    // The portal oval is 64% of the side wide with 18% margins and full height,
                    // and the label from PortalLook is drawn over it.
                    var rr = new RectangleF(c.X + c.Width * 0.18f, c.Y, c.Width * 0.64f, c.Height);
                    using (var br = new LinearGradientBrush(rr, col, Renderer.Blend(col, Color.White, 0.6), LinearGradientMode.Vertical)) g.FillEllipse(br, rr);
                    using (var f = Gd.Bold(6.5f)) Gd.Outlined(g, lab, f, rr, Color.White, StringAlignment.Center, StringAlignment.Center, 2f);
                    break;
                case DrawStyle.Coin: Gd.DrawCoin(g, Renderer.Inflate(c, -c.Width * 0.12f), true); break;
                case DrawStyle.Pickup:
                    using (var br = new SolidBrush(Color.FromArgb(120, 255, 180))) g.FillPolygon(br, Renderer.Diamond(c));
                    break;
                case DrawStyle.Deco:
                    using (var br = new SolidBrush(Color.FromArgb(150, 160, 230))) g.FillRectangle(br, c);
                    break;
                case DrawStyle.DecoCircle:
                    using (var br = new SolidBrush(Color.FromArgb(150, 160, 230))) g.FillEllipse(br, c);
                    break;
                case DrawStyle.DecoTri:
                    using (var br = new SolidBrush(Color.FromArgb(150, 160, 230))) g.FillPolygon(br, new[] { new PointF(c.Left, c.Bottom), new PointF(c.Right, c.Bottom), new PointF(c.X + c.Width / 2, c.Top) });
                    break;
                case DrawStyle.Water: case DrawStyle.Lava:
                    // One Lava test picks the top color, the bottom color and the surface line
                    // color; every other style in this case uses the water set.
                    Color wc = def.Style == DrawStyle.Lava ? Color.FromArgb(255, 150, 40) : Color.FromArgb(90, 190, 255);
                    using (var br = new LinearGradientBrush(c, wc, def.Style == DrawStyle.Lava ? Color.FromArgb(170, 30, 10) : Color.FromArgb(20, 70, 180), LinearGradientMode.Vertical))
                    { g.FillRectangle(br, c); using (var pen = new Pen(def.Style == DrawStyle.Lava ? Color.FromArgb(255, 220, 120) : Color.FromArgb(200, 240, 255), 2.4f)) g.DrawLine(pen, c.Left, c.Top + 3, c.Right, c.Top + 3); }
                    break;
                case DrawStyle.Glow:
                    using (var br = new SolidBrush(Color.FromArgb(90, 160, 200, 255))) g.FillEllipse(br, c);
                    break;
                case DrawStyle.Text:
                    using (var f = Gd.Title(9)) Gd.Outlined(g, "Aa", f, c, Gd.Paper, StringAlignment.Center, StringAlignment.Center, 2.4f);
                    break;
                case DrawStyle.Finish:
                    using (var br = new HatchBrush(HatchStyle.LargeCheckerBoard, Color.White, Color.FromArgb(30, 30, 45))) g.FillRectangle(br, c);
                    break;
                case DrawStyle.Checkpoint:
                    using (var pen = new Pen(Color.FromArgb(120, 255, 160), 2f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pen, c.X, c.Y, c.Width, c.Height);
                    break;
                case DrawStyle.Trigger:
                    using (var br = new SolidBrush(Color.FromArgb(70, 130, 255))) g.FillRectangle(br, c);
                    // A null Trigger shows "TRG", the same label ShortTrigger returns for unlisted
                    // types.
                    using (var f = Gd.Bold(6)) Gd.Outlined(g, o.Trigger == null ? "TRG" : ShortTrigger(o.Trigger.Type), f, c, Color.White, StringAlignment.Center, StringAlignment.Center, 2f);
                    break;
                // Any style not listed above is drawn as a plain pale square.
                default:
                    using (var fill = new SolidBrush(Color.FromArgb(200, 205, 235))) g.FillRectangle(fill, c);
                    break;
            }
        }

        /// <summary>
        /// Gives a label of at most four letters for each listed TriggerType; any other value falls
        /// through to "TRG".
        /// </summary>
        public static string ShortTrigger(TriggerType t) => t switch
        {
            TriggerType.Move => "MOV", TriggerType.Rotate => "ROT", TriggerType.Scale => "SCL", TriggerType.Alpha => "ALP",
            TriggerType.Toggle => "TGL", TriggerType.Spawn => "SPW", TriggerType.Stop => "STP", TriggerType.Pulse => "PLS",
            TriggerType.Color => "COL", TriggerType.BgColor => "BG", TriggerType.GroundColor => "GRD", TriggerType.Shake => "SHK",
            TriggerType.Follow => "FLW", TriggerType.Count => "CNT", TriggerType.Pickup => "PCK", TriggerType.Random => "RND",
            TriggerType.Timer => "TMR", TriggerType.Camera => "CAM", TriggerType.CameraZoom => "ZOM", TriggerType.Song => "SNG",
            TriggerType.Gravity => "GRV", TriggerType.Teleport => "TPT", TriggerType.End => "END", TriggerType.SpeedChange => "SPD",
            TriggerType.Gradient => "GRD2", TriggerType.Particles => "PRT", TriggerType.Shockwave => "WAVE", TriggerType.Chromatic => "CHRM",
            TriggerType.Pixelate => "PIXL", TriggerType.Glitch => "GLCH", TriggerType.InvertColor => "INV", TriggerType.Grayscale => "GRAY",
            TriggerType.Blur => "BLUR", TriggerType.Vignette => "VIGN", TriggerType.Flash => "FLSH", TriggerType.Bump => "BUMP",
            TriggerType.TimeWarp => "TIME", TriggerType.AreaMove => "AMOV", TriggerType.AreaRotate => "AROT", TriggerType.AreaScale => "ASCL",
            TriggerType.AreaFade => "AFAD", TriggerType.AreaTint => "ATNT", TriggerType.Sequence => "SEQ", TriggerType.AdvancedFollow => "AFLW",
            TriggerType.CameraEdge => "CEDG", TriggerType.CameraGuide => "CGID", TriggerType.CameraStatic => "CSTA", TriggerType.CameraRotate => "CROT",
            TriggerType.Event => "EVNT", TriggerType.Reset => "RST", TriggerType.ItemEdit => "ITEM", TriggerType.ItemCompare => "ICMP",
            TriggerType.PersistentItem => "PERS", TriggerType.ToggleBlock => "TGLB", TriggerType.LinkVisible => "LINK", TriggerType.EnterEffect => "ENTR",
            TriggerType.Sfx => "SFX", TriggerType.EditSong => "ESNG", TriggerType.GameplayOffset => "GOFF", TriggerType.RotateGameplay => "RGPL", _ => "TRG"
        };
    }
}
