using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;
using GEO_DASH.Render;

namespace GEO_DASH.UI;

/// <summary>
/// The game window: runs one GameWorld at AppSettings.Fps, feeds it the keys and the mouse, draws
/// it with the screen GUI and the post effects, and records the session's progress on close.
/// </summary>
public class GameForm : Form
{
    private readonly LevelData _lv;
    private readonly bool _practice, _editorTest;
    internal readonly GameWorld World = new();
    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly Stopwatch _clock = new();
    private readonly GdButton _bResume, _bRestart, _bExit;
    private PlayerInput _i1, _i2;
    private bool _keyLeft, _keyRight, _mouseLeft, _mouseRight, _mouseJump, _paused;
    private double _best, _fps, _fpsTime;
    private int _coins, _fpsFrames;
    private bool _completed;
    private Bitmap? _buf;
    private string? _room;
    private bool _mpBusy;
    private double _mpClock;
    /// <summary>The player's music volume, which a fade-in rises to and the window leaves as it found it.</summary>
    private readonly float _musicVolume = MusicPlayer.Volume;
    private double _fade = 1;
    private List<MpPlayerDto> _others = new();

    public GameForm(LevelData lv, bool practice = false, bool editorTest = false)
    {
        _lv = lv; _practice = practice; _editorTest = editorTest;
        var s = AppConfig.Settings;
        Text = "GEO DASH — " + lv.Settings.Name + (practice ? " (тренировка)" : "");
        ClientSize = new Size(1280, 720);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Gd.Deep; ForeColor = Gd.Paper; Font = Gd.Reg(10f);
        KeyPreview = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        if (s.Fullscreen) { FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized; }
        Renderer.ShowHitboxes = s.ShowHitboxes;

        _bResume = Button("ПРОДОЛЖИТЬ", GdIcon.Play, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), Resume);
        _bRestart = Button("ЗАНОВО", GdIcon.Refresh, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190), RestartFromStart);
        _bExit = Button("ВЫЙТИ", GdIcon.Back, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), Close);
        Resize += (_, _) => LayoutButtons();

        World.Sfx = Sfx.Play;
        World.OnSongTrigger = (id, volume, start, loop) => _ = MusicPlayer.PlayAsync(id, start, volume, loop);
        World.OnDeathEvent = MusicPlayer.Stop;
        World.OnFinishEvent = () => { _completed = true; _coins = Math.Max(_coins, World.CoinsGot); ShowMenu(false); };
        World.Init(lv, practice);

        _timer.Interval = Math.Max(1, 1000 / Math.Max(1, s.Fps));
        _timer.Tick += (_, _) => Tick();
        Shown += async (_, _) => { StartMusic(); _clock.Start(); _timer.Start(); await JoinRoomAsync(); };
        FormClosed += (_, _) => { _timer.Stop(); MusicPlayer.Stop(); MusicPlayer.SetVolume(_musicVolume); RecordSession(); if (_room != null) _ = ApiClient.MpLeaveAsync(_room); };
    }

    private GdButton Button(string text, GdIcon ic, Color c1, Color c2, Action click)
    {
        var b = new GdButton { Text = text, Icon = ic, Width = 260, Height = 60, Color1 = c1, Color2 = c2, Visible = false, TabStop = false };
        b.Click += (_, _) => { Sfx.Play("click"); click(); };
        Controls.Add(b);
        return b;
    }

    private void LayoutButtons()
    {
        int x = ClientSize.Width / 2 - 130, y = ClientSize.Height / 2 - 40;
        foreach (var b in new[] { _bResume, _bRestart, _bExit })
        {
            b.Location = new Point(x, y);
            if (b.Visible) y += 72;
        }
    }

    // ---------------- frame ----------------
    private void Tick()
    {
        // The timer waits for the frame's paint (OnPaint starts it again), so a slow paint is
        // never put off by the next tick.
        _timer.Stop();
        // The measured frame time is capped at 1/30 s, so a stall slows the game down instead of
        // letting the player pass through blocks. The FPS counter and the state sends count real
        // time.
        double real = _clock.Elapsed.TotalSeconds, dt = Math.Min(real, 1 / 30.0);
        _clock.Restart();
        _fpsFrames++; _fpsTime += real;
        if (_fpsTime >= 0.5) { _fps = _fpsFrames / _fpsTime; _fpsFrames = 0; _fpsTime = 0; }
        if (!_paused) Step(dt);
        // The state goes out while paused too, so the room keeps this player.
        _mpClock += real;
        if (_room != null && !_mpBusy && _mpClock >= 0.2) { _mpClock = 0; _ = SendStateAsync(); }
        Invalidate();
    }

    internal void Step(double dt)
    {
        if (_fade < 1) { _fade = Math.Min(1, _fade + dt / 2); MusicPlayer.SetVolume(_musicVolume * _fade); }
        _i1.MoveX = (_keyRight || _mouseRight ? 1 : 0) - (_keyLeft || _mouseLeft ? 1 : 0);
        World.Update(dt, _i1, _i2);
        _i1.Pressed = _i2.Pressed = false;
        _best = Math.Max(_best, World.Progress);
        // After a death the world waits a second, then the next attempt starts.
        if (World.Dead && World.DeathTimer >= 1.0) NextAttempt();
    }

    private void NextAttempt()
    {
        World.Attempts++;
        World.Restart();
        StartMusic();
    }

    private void StartMusic()
    {
        var s = _lv.Settings;
        double at = _practice && World.Checkpoints.Count > 0 ? World.Checkpoints[^1].Time : 0;
        // With the level's fade-in the music starts silent and rises to the player's volume over
        // two seconds of play.
        _fade = s.SongFadeIn ? 0 : 1;
        MusicPlayer.SetVolume(_musicVolume * _fade);
        _ = MusicPlayer.PlayAsync(s.SongId, s.SongOffsetSec + at, 1, true);
    }

    private void RecordSession()
    {
        // Practice runs and editor tests leave the level's record alone.
        if (_practice || _editorTest) return;
        LocalStore.RecordRun(_lv, _best * 100, World.Attempts, _coins, _completed);
    }

    // ---------------- multiplayer ----------------
    /// <summary>
    /// A published multiplayer level played while logged in joins a room; offline, on an error or
    /// on any other level the run stays alone.
    /// </summary>
    private async Task JoinRoomAsync()
    {
        var s = _lv.Settings;
        if (!s.Multiplayer || s.ServerId <= 0 || !AppConfig.LoggedIn) return;
        var r = await ApiClient.MpJoinAsync(s.ServerId, s.MaxPlayers);
        if (r.Ok && r.Data is { Ok: true } join)
        {
            if (IsDisposed) _ = ApiClient.MpLeaveAsync(join.Room);
            else _room = join.Room;
        }
    }

    /// <summary>Sends P1's state a few times a second without waiting for it in the frame.</summary>
    private async Task SendStateAsync()
    {
        _mpBusy = true;
        var p = World.P1;
        var r = await ApiClient.MpStateAsync(_room!, p.X, p.Y, (int)p.Mode, p.GravityDir, p.Mini, World.Dead, World.Progress * 100, World.Colors.Eff(1005).ToArgb());
        if (r.Ok && r.Data != null) _others = r.Data.Players;
        // A server that answers with an error has dropped this player from the room: the players
        // drawn are cleared and the window joins again.
        else if (ApiClient.Online && !IsDisposed) { _others = new(); await JoinRoomAsync(); }
        _mpBusy = false;
    }

    // ---------------- pause / finish ----------------
    private void ShowMenu(bool pause)
    {
        _paused = pause;
        if (pause) MusicPlayer.Pause();
        _bResume.Visible = pause;
        _bRestart.Text = pause ? "ЗАНОВО" : "ЕЩЁ РАЗ";
        _bRestart.Visible = _bExit.Visible = true;
        LayoutButtons();
    }

    private void HideMenu()
    {
        _paused = false;
        _bResume.Visible = _bRestart.Visible = _bExit.Visible = false;
        ActiveControl = null;
        Focus();
    }

    private void Resume() { HideMenu(); MusicPlayer.Resume(); }

    private void RestartFromStart()
    {
        HideMenu();
        World.Checkpoints.Clear();
        NextAttempt();
    }

    // ---------------- input ----------------
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => Key(keyData & Keys.KeyCode, true) || base.ProcessCmdKey(ref msg, keyData);

    protected override void OnKeyUp(KeyEventArgs e) { Key(e.KeyCode, false); base.OnKeyUp(e); }

    private bool Key(Keys k, bool down)
    {
        switch (k)
        {
            case Keys.Space: case Keys.Up: case Keys.W: Jump(ref _i1, down); return true;
            case Keys.Enter: if (!_lv.Settings.TwoPlayer) return false; Jump(ref _i2, down); return true;
            case Keys.Left: case Keys.A: _keyLeft = down; return true;
            case Keys.Right: case Keys.D: _keyRight = down; return true;
            case Keys.Escape:
                if (!down) return true;
                if (World.Finished) Close();
                else if (_paused) Resume();
                else ShowMenu(true);
                return true;
            case Keys.Z: if (down && _practice && !World.Dead) World.AddCheckpoint(World.P1); return true;
            case Keys.X: if (down && _practice) World.RemoveCheckpoint(); return true;
        }
        return false;
    }

    private static void Jump(ref PlayerInput i, bool down)
    {
        if (down && !i.Hold) i.Pressed = true;
        i.Hold = down;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || _paused || World.Finished) return;
        var gui = AppConfig.Settings.Gui;
        if (gui.Menu.Visible && ItemRect(gui.Menu).Contains(e.Location)) { ShowMenu(true); return; }
        if (World.Platformer && gui.Left.Visible && ItemRect(gui.Left).Contains(e.Location)) { _mouseLeft = true; return; }
        if (World.Platformer && gui.Right.Visible && ItemRect(gui.Right).Contains(e.Location)) { _mouseRight = true; return; }
        _mouseJump = true;
        Jump(ref _i1, true);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        _mouseLeft = _mouseRight = false;
        if (_mouseJump) { _mouseJump = false; Jump(ref _i1, false); }
    }

    /// <summary>GUI items are placed by their centre, in fractions of the client; the size is a fraction of its height.</summary>
    private Rectangle ItemRect(GuiItem it)
    {
        int d = (int)(it.Size * ClientSize.Height);
        return new Rectangle((int)(it.X * ClientSize.Width) - d / 2, (int)(it.Y * ClientSize.Height) - d / 2, d, d);
    }

    // ---------------- drawing ----------------
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var size = ClientSize;
        if (size.Width < 2 || size.Height < 2) return;
        if (World.Fx.AnyPost)
        {
            if (_buf == null || _buf.Size != size) { _buf?.Dispose(); _buf = new Bitmap(size.Width, size.Height); }
            using (var bg = Graphics.FromImage(_buf)) DrawWorld(bg, size);
            PostEffects(g, _buf);
        }
        else DrawWorld(g, size);
        DrawGui(g);
        if (Visible && _clock.IsRunning) _timer.Start();
    }

    private void DrawWorld(Graphics g, Size size)
    {
        var view = new ViewTransform
        {
            Client = size, Zoom = World.Cam.Zoom,
            CamX = World.Cam.CamX - World.GameplayOffsetX, CamY = World.Cam.CamY - World.GameplayOffsetY,
        };
        var state = g.Save();
        if (Math.Abs(World.GameplayAngle) > 0.01)
        {
            g.TranslateTransform(size.Width / 2f, size.Height / 2f);
            g.RotateTransform((float)-World.GameplayAngle);
            g.TranslateTransform(-size.Width / 2f, -size.Height / 2f);
        }
        Renderer.Draw(g, World, view, false);
        using (var f = Gd.Bold(9))
            foreach (var o in _others)
            {
                var p = new Player { X = o.X, Y = o.Y, Mode = (GameMode)o.Mode, GravityDir = o.Dir, Mini = o.Mini };
                Renderer.DrawPlayer(g, view, p, Color.FromArgb(o.Color), World);
                var at = view.W2S(o.X, o.Y + p.Size);
                Gd.Outlined(g, o.Name, f, new RectangleF(at.X - 80, at.Y - 22, 160, 20), Gd.Paper, StringAlignment.Center, StringAlignment.Center, 2f);
            }
        if (_practice)
            using (var br = new SolidBrush(Color.FromArgb(200, Gd.Lime)))
                foreach (var cp in World.Checkpoints)
                {
                    var p = view.W2S(cp.X, cp.Y);
                    g.FillPolygon(br, Renderer.Diamond(new RectangleF(p.X - 9, p.Y - 12, 18, 24)));
                }
        g.Restore(state);
    }

    /// <summary>The screen effects that Renderer leaves to the host, each at its strength K.</summary>
    private void PostEffects(Graphics g, Bitmap buf)
    {
        var fx = World.Fx;
        int w = buf.Width, h = buf.Height;
        // Pixelate and blur redraw the frame through a smaller copy: nearest neighbour gives the
        // blocks, bilinear smoothing gives the blur.
        Shrink(buf, 1 + fx.Pixelate.K * 15, InterpolationMode.NearestNeighbor);
        Shrink(buf, 1 + fx.Blur.K * 6, InterpolationMode.Bilinear);
        float gk = (float)fx.Gray.K, ik = (float)fx.Invert.K;
        var m = new float[5][];
        for (int r = 0; r < 5; r++) m[r] = new float[5];
        float[] lum = { 0.299f, 0.587f, 0.114f };
        // Gray mixes every channel toward the luminance, then invert mixes toward 1 - value.
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
            {
                float gray = (c == r ? 1 - gk : 0) + gk * lum[r];
                m[r][c] = gray * (1 - 2 * ik);
            }
        m[3][3] = 1; m[4][4] = 1;
        m[4][0] = m[4][1] = m[4][2] = ik;
        using (var ia = new ImageAttributes())
        {
            ia.SetColorMatrix(new ColorMatrix(m));
            g.DrawImage(buf, new Rectangle(0, 0, w, h), 0, 0, w, h, GraphicsUnit.Pixel, ia);
        }
        if (fx.Chromatic.On)
        {
            int d = (int)(2 + fx.Chromatic.K * 14);
            Channel(g, buf, -d, 0, (float)fx.Chromatic.K * 0.5f);
            Channel(g, buf, d, 2, (float)fx.Chromatic.K * 0.5f);
        }
        if (fx.Glitch.On)
        {
            // A few random horizontal bands are drawn shifted sideways.
            var rnd = Random.Shared;
            int bands = 3 + (int)(fx.Glitch.K * 8);
            for (int i = 0; i < bands; i++)
            {
                int y = rnd.Next(h), bh = Math.Min(h - y, 4 + rnd.Next(Math.Max(1, h / 20)));
                int dx = (int)((rnd.NextDouble() * 2 - 1) * 60 * fx.Glitch.K);
                g.DrawImage(buf, new Rectangle(dx, y, w, bh), new Rectangle(0, y, w, bh), GraphicsUnit.Pixel);
            }
        }
    }

    private static void Shrink(Bitmap buf, double factor, InterpolationMode mode)
    {
        if (factor < 1.05) return;
        int sw = Math.Max(1, (int)(buf.Width / factor)), sh = Math.Max(1, (int)(buf.Height / factor));
        using var small = new Bitmap(sw, sh);
        using (var sg = Graphics.FromImage(small)) { sg.InterpolationMode = mode; sg.DrawImage(buf, 0, 0, sw, sh); }
        using var bg = Graphics.FromImage(buf);
        bg.InterpolationMode = mode; bg.PixelOffsetMode = PixelOffsetMode.Half;
        bg.DrawImage(small, new Rectangle(0, 0, buf.Width, buf.Height));
    }

    /// <summary>Draws one colour channel of the frame, shifted sideways and translucent.</summary>
    private static void Channel(Graphics g, Bitmap buf, int dx, int channel, float alpha)
    {
        var m = new ColorMatrix { Matrix00 = 0, Matrix11 = 0, Matrix22 = 0, Matrix33 = alpha };
        m[channel, channel] = 1;
        using var ia = new ImageAttributes();
        ia.SetColorMatrix(m);
        g.DrawImage(buf, new Rectangle(dx, 0, buf.Width, buf.Height), 0, 0, buf.Width, buf.Height, GraphicsUnit.Pixel, ia);
    }

    private void DrawGui(Graphics g)
    {
        var gui = AppConfig.Settings.Gui;
        int W = ClientSize.Width, H = ClientSize.Height;
        int alpha = (int)(Math.Clamp(gui.Opacity, 0, 1) * 255);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (gui.Progress.Visible)
        {
            float bw = (float)(gui.Progress.Size * W), bh = Math.Max(10, H * 0.022f);
            var bar = new RectangleF((float)(gui.Progress.X * W) - bw / 2, (float)(gui.Progress.Y * H) - bh / 2, bw, bh);
            using (var b = new SolidBrush(Color.FromArgb(alpha * 2 / 3, 10, 8, 26))) g.FillRectangle(b, bar);
            using (var b = new SolidBrush(Color.FromArgb(alpha, Gd.Lime))) g.FillRectangle(b, bar.X, bar.Y, (float)(bw * World.Progress), bh);
            using (var p = new Pen(Color.FromArgb(alpha, Gd.Ink), 2)) g.DrawRectangle(p, bar.X, bar.Y, bw, bh);
            using var f = Gd.Bold(11);
            Gd.Outlined(g, $"{World.Progress * 100:0}%", f, new RectangleF(bar.Right + 8, bar.Y - 6, 70, bh + 12), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.4f);
        }
        using (var f = Gd.Title(14))
            Gd.Outlined(g, "ПОПЫТКА " + World.Attempts, f, new RectangleF(0, (float)(gui.Progress.Y * H) + 14, W, 28), Gd.Paper, StringAlignment.Center, StringAlignment.Center, 3f);
        if (_practice)
            using (var f = Gd.Bold(10))
                Gd.Outlined(g, "ТРЕНИРОВКА   Z — поставить чекпоинт, X — убрать", f, new RectangleF(0, (float)(gui.Progress.Y * H) + 42, W, 20), Gd.Lime, StringAlignment.Center, StringAlignment.Center, 2.2f);
        if (AppConfig.Settings.ShowFps)
            using (var f = Gd.Bold(10))
                Gd.Outlined(g, $"FPS {_fps:0}", f, new RectangleF(W - 110, 8, 100, 22), Gd.Paper, StringAlignment.Far, StringAlignment.Center, 2.2f);
        using var plate = new SolidBrush(Color.FromArgb(alpha / 2, 20, 18, 48));
        using var rim = new Pen(Color.FromArgb(alpha, Gd.Paper), 2.5f);
        var ink = Color.FromArgb(alpha, Gd.Paper);
        if (gui.Menu.Visible)
        {
            var r = ItemRect(gui.Menu);
            using (var path = Gd.Round(r, r.Width * 0.25f)) { g.FillPath(plate, path); g.DrawPath(rim, path); }
            using var br = new SolidBrush(ink);
            g.FillRectangle(br, r.X + r.Width * 0.3f, r.Y + r.Height * 0.25f, r.Width * 0.13f, r.Height * 0.5f);
            g.FillRectangle(br, r.X + r.Width * 0.57f, r.Y + r.Height * 0.25f, r.Width * 0.13f, r.Height * 0.5f);
        }
        void Round(GuiItem it, GdIcon ic)
        {
            if (!it.Visible) return;
            var r = ItemRect(it);
            g.FillEllipse(plate, r); g.DrawEllipse(rim, r);
            Gd.Icon(g, ic, r, ink);
        }
        if (World.Platformer) { Round(gui.Left, GdIcon.Back); Round(gui.Right, GdIcon.Play); }
        Round(gui.Jump, GdIcon.Upload);
        if (_paused || World.Finished)
        {
            using (var b = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(b, 0, 0, W, H);
            using var f = Gd.Title(32);
            using var f2 = Gd.Bold(13);
            string title = World.Finished ? "УРОВЕНЬ ПРОЙДЕН!" : "ПАУЗА";
            Gd.Outlined(g, title, f, new RectangleF(0, H / 2f - 170, W, 56), World.Finished ? Gd.Gold : Gd.Paper, StringAlignment.Center, StringAlignment.Center, 4);
            string sub = World.Finished ? $"попыток: {World.Attempts}   монеты: {World.CoinsGot}" : $"{_lv.Settings.Name}   лучший: {_best * 100:0}%";
            Gd.Outlined(g, sub, f2, new RectangleF(0, H / 2f - 110, W, 30), Gd.Paper, StringAlignment.Center, StringAlignment.Center, 2.6f);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _timer.Dispose(); _buf?.Dispose(); }
        base.Dispose(disposing);
    }
}
