/*
 * Custom-painted WinForms widgets: rounded plate buttons, a pulsing round play button, an
 * animated-background form, a level thumbnail renderer and a level card. GdForm places every child
 * control on its Content panel. That panel's Paint draws the background, then the subclass's
 * OnRender, then re-arms a one-shot timer, so frames follow one another one per paint. LevelCard
 * paints its plate, then has LevelThumb.Draw render the level's frame into a rectangle on it, then
 * adds text and a progress bar. The buttons keep hover and press flags from mouse events and
 * repaint from UI-thread timers.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using GEO_DASH.Core;

namespace GEO_DASH.UI;

/// <summary> Плашечная кнопка в стиле проекта: градиент + обводка, иконка + текст, плавный вход на hover. </summary>
public class GdButton : Control
{
    public GdIcon Icon = GdIcon.None;
    /// <summary>
    /// When true, the corner radius becomes half the plate height, giving a pill or circle shape
    /// instead of using Radius.
    /// </summary>
    public bool Circle;
    public Color Color1 = Color.FromArgb(70, 120, 255);
    public Color Color2 = Color.FromArgb(30, 50, 160);
    /// <summary>
    /// Upper bound only: at paint time it is capped at 0.28 of the plate's shorter side, e.g. 14 on
    /// a 195x44 plate becomes min(14, 12.32) = 12.32.
    /// </summary>
    public float Radius = 14f;
    public float FontSize = 11f;
    /// <summary>
    /// Second, smaller line, drawn under Caption in caption layout or under Text otherwise, at 0.72
    /// of FontSize in the latter.
    /// </summary>
    public string Sub = "";
    /// <summary> Подпись крупными буквами под иконкой (когда Text пуст). Иконка сдвигается вверх. </summary>
    public string Caption = "";

    /// <summary>
    /// Runs only while the hover value is still moving and stops itself once it settles, so an idle
    /// button makes no repaints.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hoverTimer = new() { Interval = 16 };
    private bool _hover, _down;
    /// <summary>
    /// Hover progress from 0 to 1, eased toward 1 while hovered and toward 0 otherwise; it grows
    /// the plate by up to 4.5%.
    /// </summary>
    private float _anim;

    public GdButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(200, 52);
        _hoverTimer.Tick += (_, _) =>
        {
            float target = _hover ? 1f : 0f;
            // Each tick closes 30% of the remaining gap: from 0 toward 1 it goes 0.3, 0.51, 0.657
            // and so on, and since 0.7^13 is about 0.0097 it snaps after about 13 ticks, roughly
            // 210 ms.
            _anim += (target - _anim) * 0.3f;
            if (Math.Abs(target - _anim) < 0.01f) { _anim = target; _hoverTimer.Stop(); }
            Invalidate();
        };
        MouseEnter += (_, _) => { _hover = true; _hoverTimer.Start(); };
        // Leaving also clears the pressed flag, so a press dragged off the button does not leave
        // it drawn sunk.
        MouseLeave += (_, _) => { _hover = false; _down = false; _hoverTimer.Start(); };
        // Press and release restart the timer only so that a Tick repaints; the hover target
        // itself is unchanged.
        MouseDown += (_, _) => { _down = true; _hoverTimer.Start(); };
        MouseUp += (_, _) => { _down = false; _hoverTimer.Start(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;

        // Pressing overrides hover. For a 200x52 control that is pressed, the plate is 195*0.93 =
        // 181.35 by 44*0.93 = 40.92, centred and pushed 3 px down.
        float scale = _down ? 0.93f : 1f + Math.Max(0, _anim) * 0.045f;
        float w = (Width - 5) * scale, h = (Height - 8) * scale;
        var r = new RectangleF((Width - w) / 2f, (Height - h) / 2f + (_down ? 3 : 0), w, h);
        // A control squeezed to a couple of pixels paints nothing at all.
        if (r.Width <= 2 || r.Height <= 2) return;
        float rad = Circle ? r.Height / 2f : Math.Min(Radius, Math.Min(r.Width, r.Height) * 0.28f);

        Gd.ButtonPlate(g, r, Color1, Color2, rad, _down, _hover);

        // Three layouts: text with the icon on its left; icon alone, centred; and caption mode (no
        // Text, Caption set), with the icon near the top and the caption below it.
        bool noText = string.IsNullOrEmpty(Text);
        bool capped = noText && !string.IsNullOrEmpty(Caption);
        if (Icon != GdIcon.None)
        {
            // On a 44 px high plate the icon is 22 px in caption mode, 27.28 px alone and 24.64 px
            // beside text, each capped at 0.6 of the plate width.
            float iconSize = Math.Min(r.Height * (noText ? (capped ? 0.5f : 0.62f) : 0.56f), r.Width * 0.6f);
            // In caption mode the icon's top sits at 8% of the height instead of being centred;
            // beside text it starts 12 px from the left edge.
            var ir = noText
                ? new RectangleF(r.X + r.Width / 2 - iconSize / 2, r.Y + r.Height * (capped ? 0.08f : 0.5f) - (capped ? 0 : iconSize / 2), iconSize, iconSize)
                : new RectangleF(r.X + 12, r.Y + r.Height / 2 - iconSize / 2, iconSize, iconSize);
            Gd.Icon(g, Icon, ir, Gd.Paper);
        }
        if (capped)
        {
            bool hasSub = !string.IsNullOrEmpty(Sub);
            // The caption font follows the plate size but stays within 6.5 to 14; a 120x120 plate
            // gives min(13.8, 11.4) = 11.4.
            float fs = Math.Clamp(Math.Min(r.Height * 0.115f, r.Width * 0.095f), 6.5f, 14f);
            using var f = Gd.Title(fs);
            float lineH = fs * 1.9f;
            // With Sub, the caption row is raised to leave fs*1.5 below it for the sub line;
            // without it, the row starts 32% of the height above the bottom.
            float y = hasSub ? r.Bottom - lineH - fs * 1.5f : r.Bottom - r.Height * 0.32f;
            Gd.Outlined(g, Caption, f, new RectangleF(r.X + 3, y, r.Width - 6, lineH), Gd.Paper,
                StringAlignment.Center, StringAlignment.Center, 2.6f);
            if (hasSub)
            {
                using var f2 = Gd.Bold(Math.Max(6f, fs * 0.66f));
                // The sub row starts 2 px before the caption row ends, so the two overlap
                // slightly.
                Gd.Outlined(g, Sub, f2, new RectangleF(r.X + 3, y + lineH - 2, r.Width - 6, fs * 1.5f),
                    Color.FromArgb(225, 235, 240, 255), StringAlignment.Center, StringAlignment.Center, 2.1f);
            }
        }
        if (!noText)
        {
            // This offset repeats the icon size formula for the text layout, 0.62 of the height
            // capped at 0.6 of the width, plus a 14 px gap, so text starts just past the icon; it
            // must change together with the icon size above.
            float textX = Icon == GdIcon.None ? r.X : r.X + Math.Min(r.Height * 0.62f, r.Width * 0.6f) + 14;
            // When Sub is present the title box is lifted by 8% of the height, and the sub line
            // gets the band from 52% to 92% of the height.
            var tr = new RectangleF(textX, r.Y + (string.IsNullOrEmpty(Sub) ? 0 : -r.Height * 0.08f), r.Right - textX - 10, r.Height);
            using var f = Gd.Title(FontSize);
            Gd.Outlined(g, Text, f, tr, Gd.Paper, Icon == GdIcon.None ? StringAlignment.Center : StringAlignment.Near, StringAlignment.Center, 3.2f);
            if (!string.IsNullOrEmpty(Sub))
            {
                using var f2 = Gd.Bold(FontSize * 0.72f);
                var sr = new RectangleF(textX, r.Y + r.Height * 0.52f, r.Right - textX - 10, r.Height * 0.4f);
                Gd.Outlined(g, Sub, f2, sr, Color.FromArgb(220, 230, 240, 255), Icon == GdIcon.None ? StringAlignment.Center : StringAlignment.Near, StringAlignment.Center, 2.4f);
            }
        }
    }
}

/// <summary> Большая круглая кнопка PLAY: градиент, обводка, тень, вход. Вся живопись — здесь. </summary>
public class GdPlayButton : Control
{
    /// <summary>
    /// Started in the constructor and left running, so the button repaints every tick whether or
    /// not the mouse is over it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
    private bool _hover, _down;
    private double _t;

    public GdPlayButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(190, 190);
        // The clock advances by a fixed 0.016 per tick rather than by measured time, so the pulse
        // speed follows the actual tick rate.
        _timer.Tick += (_, _) => { _t += 0.016; Invalidate(); };
        _timer.Start();
        // Hover and press changes do not invalidate; the always-running timer shows them on the
        // next tick.
        MouseEnter += (_, _) => _hover = true;
        MouseLeave += (_, _) => { _hover = false; _down = false; };
        MouseDown += (_, _) => _down = true;
        MouseUp += (_, _) => _down = false;
    }

    /// <summary>The running clock is released with the button.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A ±2% sine pulse with a period of 2π/2.2, about 2.86 units of _t, multiplied by 0.93
        // when pressed or 1.05 when hovered; a 190x190 button at rest gives d = 167.2.
        float scale = (float)(1 + Math.Sin(_t * 2.2) * 0.02) * (_down ? 0.93f : _hover ? 1.05f : 1f);
        float d = Math.Min(Width, Height) * 0.88f * scale;
        var r = new RectangleF(Width / 2f - d / 2, Height / 2f - d / 2 + (_down ? 4 : 0), d, d);

        // The shadow is the same ellipse shifted down by 6% of d, drawn first so only its lower
        // rim shows; it is left out while pressed, when the face itself drops 4 px.
        if (!_down)
        {
            using var shadow = new SolidBrush(Color.FromArgb(120, 0, 0, 0));
            g.FillEllipse(shadow, r.X, r.Y + d * 0.06f, r.Width, r.Height);
        }
        // The gradient rectangle extends one pixel past the ellipse at top and bottom so the
        // antialiased edge rows stay inside the brush instead of picking up its tiled opposite
        // end.
        using (var lg = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Color.FromArgb(150, 255, 190), Color.FromArgb(10, 150, 95), LinearGradientMode.Vertical))
            g.FillEllipse(lg, r);
        using (var gloss = new SolidBrush(Color.FromArgb(80, 255, 255, 255)))
            g.FillPie(gloss, r.X + d * 0.08f, r.Y + d * 0.05f, r.Width - d * 0.16f, r.Height * 0.62f, 180, 180);
        using (var shine = new SolidBrush(Color.FromArgb(60, 0, 40, 20)))
            g.FillPie(shine, r.X + d * 0.06f, r.Y + d * 0.35f, r.Width - d * 0.12f, r.Height * 0.6f, 0, 180);
        using (var ring = new Pen(Gd.Ink, 6f))
            g.DrawEllipse(ring, r);
        using (var ring2 = new Pen(Color.FromArgb(120, 255, 255, 255), 3f))
            g.DrawEllipse(ring2, r.X + 7, r.Y + 7, r.Width - 14, r.Height - 14);

        // The play triangle is 2*ts tall with its apex pointing right. Its centre reference is
        // 0.08*ts right of the circle's centre; at d = 167.2, ts is about 56.8.
        float ts = d * 0.34f;
        float ax = r.X + r.Width / 2f + ts * 0.08f, ay = r.Y + r.Height / 2f;
        var tri = new[] { new PointF(ax - ts * 0.55f, ay - ts), new PointF(ax + ts * 0.85f, ay), new PointF(ax - ts * 0.55f, ay + ts) };
        using (var tg = new SolidBrush(Gd.Paper)) g.FillPolygon(tg, tri);
        using (var tp = new Pen(Gd.Ink, 4f) { LineJoin = LineJoin.Round }) g.DrawPolygon(tp, tri);
    }
}

/// <summary> Панель контента поверх БГ формы. </summary>
public class GdPanel : Panel
{
    public GdPanel()
    {
        // ResizeRedraw makes a resize repaint the whole panel, so the stretched background is
        // drawn again instead of only the newly exposed strip.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Gd.Deep;
    }
}

/// <summary> Окно в стиле шапки: анимированный БГ, центрированный заголовок, содержимое на панели под ним. </summary>
public class GdForm : Form
{
    /// <summary>
    /// Animation clock advanced by 0.033 per tick and passed to the background; it is protected so
    /// OnRender overrides can animate with it too.
    /// </summary>
    protected double T;
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 33 };
    public Color BgA = Gd.BgBlue;          // можно менять на лету, без пересоздания окна
    /// <summary>
    /// The check in the paint handler is BgB.A == 0, so any fully transparent colour, not only
    /// Empty, selects the tint derived from BgA.
    /// </summary>
    public Color BgB = Color.Empty;        // Empty → берётся тинт её цвета (GroundOf)
    public int BgId = 1, GroundId = 1;     // у ВСЕХ окон — БГ и земля

    // В ЭТУ панель класть свои контролы; Add() уже за тебя. Иначе контролы прячутся за БГ.
    protected readonly GdPanel Content = new() { Dock = DockStyle.Fill };

    public GdForm()
    {
        BackColor = Gd.Deep;
        ForeColor = Gd.Paper;
        Font = Gd.Reg(10f);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;
        Controls.Add(Content);
        // Background first, then OnRender on top, then the timer is re-armed only while the form
        // is visible; a hidden form stops asking for frames.
        Content.Paint += (_, e) => { Gd.Background(e.Graphics, Content.ClientRectangle, T, BgId, GroundId, BgA, BgB.A == 0 ? GdBackdrop.GroundOf(BgA) : BgB); OnRender(e.Graphics); if (Visible) _anim.Start(); };
        // The whole panel is invalidated without children; the children repaint themselves over
        // it. The timer waits for that paint: under Mono a paint slower than the interval would
        // otherwise be put off by the next tick, again and again, and the window never drawn.
        _anim.Tick += (_, _) => { _anim.Stop(); T += 0.033; Content.Invalidate(false); };
        // Shown provides the first tick, and later ticks come from the paint handler; closing the
        // form stops the chain.
        Shown += (_, _) => _anim.Start();
        FormClosed += (_, _) => _anim.Stop();
    }

    /// <summary>
    /// Hook for subclasses, called on every Content paint after the background and before the child
    /// controls paint over it.
    /// </summary>
    protected virtual void OnRender(Graphics g) { }

    /// <summary>
    /// Centres the title across the full client width at a fixed 14 px from the top and the
    /// subtitle at 58 px; it has to be called from OnRender to end up over the background.
    /// </summary>
    protected void Header(Graphics g, string title, string sub = "")
    {
        using var f = Gd.Title(26f);
        Gd.Outlined(g, title, f, new RectangleF(0, 14, ClientSize.Width, 44), Gd.Paper,
            StringAlignment.Center, StringAlignment.Center, 3.2f);
        if (!string.IsNullOrEmpty(sub))
        {
            using var f2 = Gd.Bold(10f);
            Gd.Outlined(g, sub, f2, new RectangleF(0, 58, ClientSize.Width, 22), Color.FromArgb(220, 190, 210, 255),
                StringAlignment.Center, StringAlignment.Center, 2.2f);
        }
    }

    /// <summary>
    /// BringToFront makes each newly hosted control topmost in z-order; the same control is
    /// returned so calls can be chained.
    /// </summary>
    protected TControl Host<TControl>(TControl c) where TControl : Control { Content.Controls.Add(c); c.BringToFront(); return c; }

    protected GdButton Add(string text, GdIcon ic, int x, int y, int w, int h, Color c1, Color c2, EventHandler click, string sub = "")
    {
        var b = new GdButton { Text = text, Icon = ic, Left = x, Top = y, Width = w, Height = h, Color1 = c1, Color2 = c2, Sub = sub };
        // A null handler is allowed and simply leaves the button without a click action.
        if (click != null) b.Click += click;
        return Host(b);
    }
}

/// <summary> Миниатюра уровня: уменьшенный рендер его кадра (БГ + земля + блоки). </summary>
public static class LevelThumb
{
    /// <summary> fromX — на каком мировом X начинается r.Left (0 = с начала уровня). </summary>
    public static void Draw(Graphics g, RectangleF r, LevelData? lv, double fromX = 0)
    {
        // A missing level or a rectangle under 8 px in either dimension draws nothing.
        if (lv == null || r.Width < 8 || r.Height < 8) return;
        var s = lv.Settings;
        var bg = Color.FromArgb(s.BgColor);
        var ground = Color.FromArgb(s.GroundColor);
        // The caller's clip is saved and restored after the objects so the rounded clip doesn't
        // leak into the rest of the card painting.
        using var prev = g.Clip;
        using var clip = Gd.Round(r, 10);
        g.SetClip(clip, CombineMode.Intersect);
        // On a standard card the thumbnail is 86 px high, so k is about 0.26, and every world
        // length is multiplied by it.
        float k = r.Height / 330f;                               // масштаб: половинный скрин = 330 px
        // The background scrolls at 0.26 of the world offset, giving parallax against the ground,
        // which scrolls at the full offset; both scales are held at 0.25 or more.
        GdBackdrop.DrawBackground(g, r, s.BgId, bg, fromX * k * 0.26, 0, Math.Max(0.25f, k));
        float gh = r.Height * 0.18f;
        var gr = new RectangleF(r.X, r.Bottom - gh, r.Width, gh);
        GdBackdrop.DrawGround(g, gr, s.GroundId, ground, Color.White, fromX * k, Math.Max(0.25f, k), false);
        float baseY = gr.Y;                                      // блоки стоят на верху земли
        foreach (var o in lv.Objects)
        {
            var b = ObjectCatalog.Bounds(o);
            // World X is shifted by fromX and scaled by k. World Y counts upward from the top of
            // the ground, so an object's top edge is baseY minus (Y + Height)*k.
            float x = r.X + (float)((b.X - fromX) * k);
            // Objects are culled with a 20 px horizontal margin here and a 10 px vertical margin
            // below; anything partly inside is still drawn and clipped.
            if (x > r.Right + 20 || x + b.Width * k < r.X - 20) continue;
            float y = baseY - (float)((b.Y + b.Height) * k);
            // Sizes are floored at 2 px so tiny objects remain visible at small scales.
            var ro = new RectangleF(x, y, Math.Max(2, (float)(b.Width * k)), Math.Max(2, (float)(b.Height * k)));
            if (ro.Bottom < r.Y - 10 || ro.Y > r.Bottom + 10) continue;
            ObjButton.DrawObject(g, ro, o);
        }
        // The old clip is restored before the outline is stroked so the outer half of the 3 px
        // edge is not cut away by the rounded clip.
        g.Clip = prev;
        using var edge = new Pen(Gd.Ink, 3f) { LineJoin = LineJoin.Round };
        g.DrawPath(edge, clip);
    }
}

/// <summary> Карточка уровня в списках: миниатюра, иконка сложности, название, мета, прогресс 1–100. </summary>
public class LevelCard : Control
{
    public LevelData? Level;
    /// <summary>
    /// Setting this does not repaint the card; the new state appears at the card's next paint.
    /// </summary>
    public bool Selected;
    private bool _hover;
    /// <summary> Вторая строка под статусом. Пусто = лучший результат и попытки. </summary>
    public string Line2 = "";

    public LevelCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(640, 108);
        MouseEnter += (_, _) => { _hover = true; Invalidate(); };
        MouseLeave += (_, _) => { _hover = false; Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new RectangleF(2, 2, Width - 4, Height - 4);
        Gd.Plate(g, r,
            Selected ? Color.FromArgb(70, 110, 215) : _hover ? Color.FromArgb(52, 50, 102) : Color.FromArgb(40, 38, 84),
            Selected ? Color.FromArgb(26, 56, 150) : Color.FromArgb(22, 20, 52), 16f, 3.2f);
        // Without a level only the plate is drawn.
        if (Level == null) return;
        var s = Level.Settings;

        // миниатюра как в GD — реальный кадр уровня: БГ + земля + блоки, без рамки; скругление — обводкой
        var thumb = new RectangleF(r.X + 10, r.Y + 9, r.Height * 1.72f, r.Height - 18);
        LevelThumb.Draw(g, thumb, Level);
        // иконка сложности на миниатюре, подпись сложности строкой ниже (не поверх картинки)
        float ic = r.Height * 0.46f;
        // The face icon is centred vertically, then raised 8 px to leave room for the difficulty
        // label under it; that label box reaches 14 px past the icon on each side.
        var ir = new RectangleF(thumb.Right + 12, r.Y + (r.Height - ic) / 2 - 8, ic, ic);
        Gd.DrawFace(g, ir, s.Difficulty);
        using (var bf = Gd.Bold(7.5f))
            Gd.Outlined(g, Difficulties.Label(s.Difficulty), bf, new RectangleF(ir.X - 14, ir.Bottom + 2, ir.Width + 28, 16),
                Difficulties.Tint(s.Difficulty), StringAlignment.Center, StringAlignment.Center, 2f);

        float tx = ir.Right + 14;
        using (var tf = Gd.Title(13f))
            Gd.Outlined(g, s.Name, tf, new RectangleF(tx, r.Y + 10, r.Right - tx - 12, 26), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 3f);

        // Progress is read again on every paint, so a new best result shows up at the next
        // repaint.
        var prog = GEO_DASH.Net.LocalStore.GetProgress(Level);
        // SongId 0 means no music, a negative value built-in music, and a positive value a
        // numbered track.
        string meta = (string.IsNullOrEmpty(s.Author) ? "" : "автор: " + s.Author + "   ·   ") +
                      "объектов: " + Level.Objects.Count + "   ·   " + (s.SongId == 0 ? "без музыки" : s.SongId < 0 ? "встроенная музыка" : "трек #" + s.SongId);
        using (var mf = Gd.Bold(9f))
        {
            Gd.Outlined(g, meta, mf, new RectangleF(tx, r.Y + 38, r.Right - tx - 12, 20), Color.FromArgb(225, 205, 220, 255),
                StringAlignment.Near, StringAlignment.Center, 2.2f);
            // An empty Line2 falls back to best percent and attempts, plus the server id when it
            // is above zero.
            string l2 = string.IsNullOrEmpty(Line2)
                ? $"лучший результат: {prog.Best:0}%   ·   попыток: {prog.Attempts}" + (s.ServerId > 0 ? "   ·   на сервере #" + s.ServerId : "")
                : Line2;
            Gd.Outlined(g, l2, mf,
                new RectangleF(tx, r.Y + 58, r.Right - tx - 12, 20),
                prog.Completed ? Gd.Lime : Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
        }

        // полоска лучшего результата — как под каждой строкой в GD
        var track = new RectangleF(tx, r.Bottom - 20, Math.Max(40, r.Right - tx - 16), 9);
        using (var back = new SolidBrush(Color.FromArgb(150, 10, 12, 26)))
            using (var p = Gd.Round(track, 4.5f)) g.FillPath(back, p);
        // Best is a percentage clamped to 0 to 1 of the track; a best of 37.5 on a 300 px track
        // fills 112.5 px, and fills of 2 px or less are skipped.
        var fill = new RectangleF(track.X, track.Y, (float)(track.Width * Math.Clamp(prog.Best / 100d, 0d, 1d)), track.Height);
        if (fill.Width > 2)
            using (var p2 = Gd.Round(fill, 4.5f))
                using (var fb = new SolidBrush(prog.Completed ? Gd.Lime : Gd.Gold))
                    g.FillPath(fb, p2);
    }
}
