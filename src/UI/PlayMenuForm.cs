/*
 * Shows one official level at a time as a card with its difficulty, stats, saved progress and
 * coins, and lets the player step through the list, hear its song and start it. The level list is
 * loaded once in the constructor, and _index is the only selection state; Move, Play and OnRender
 * all read the level at _index. The preview song is started on Shown, on each step and again after
 * a game closes. Play stops that music and opens the game as a modal dialog.
 */
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI
{
    public class PlayMenuForm : GdForm
    {
        private readonly List<LevelData> _levels;
        private int _index;
        private GdButton _bPlay, _bPractice, _bPrev, _bNext, _bBack;

        public PlayMenuForm()
        {
            // Each button is created at a placeholder position, and ArrangeButtons then sets the
            // real positions from the current client size, both now and on every resize.
            Text = "GEO DASH — Основные уровни"; ClientSize = new Size(1040, 640);
            BgA = Color.FromArgb(120, 60, 230); BgId = 11; GroundId = 2;
            _levels = OfficialLevels.EnsureFiles();
            _bPrev = Add("", GdIcon.Back, 24, 300, 60, 60, Color.FromArgb(120, 130, 170), Color.FromArgb(50, 56, 90), (_, _) => Move(-1));
            _bNext = Add("", GdIcon.Play, ClientSize.Width - 84, 300, 60, 60, Color.FromArgb(120, 130, 170), Color.FromArgb(50, 56, 90), (_, _) => Move(1));
            _bPlay = Add("ИГРАТЬ", GdIcon.Play, 0, 0, 240, 68, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), (_, _) => Play(false));
            _bPractice = Add("ТРЕНИРОВКА", GdIcon.Check, 0, 0, 240, 56, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190), (_, _) => Play(true));
            _bBack = Add("НАЗАД", GdIcon.Back, 20, 20, 150, 50, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => Close());
            Resize += (_, _) => ArrangeButtons(); ArrangeButtons();
            Shown += (_, _) => PlayPreview();
        }

        private void ArrangeButtons()
        {
            // ArrangeButtons runs from the Resize handler, which can fire while the base constructor sets
            // ClientSize, before the buttons exist; this guard skips that early call.
            if (_bPlay == null) return;
            // The Play and Practice buttons are 240 wide, so subtracting 120 centres them; the
            // 60-pixel arrow buttons sit at half the height minus 30.
            int cx = ClientSize.Width / 2;
            _bPlay.Location = new Point(cx - 120, ClientSize.Height - 150);
            _bPractice.Location = new Point(cx - 120, ClientSize.Height - 78);
            _bPrev.Location = new Point(24, ClientSize.Height / 2 - 30);
            _bNext.Location = new Point(ClientSize.Width - 84, ClientSize.Height / 2 - 30);
            Content.Invalidate();
        }

        /// <summary>
        /// Adding Count before the modulo keeps the left operand non-negative, because C#'s % keeps
        /// the dividend's sign: with 5 levels, index 0 and d = -1, (0 - 1 + 5) % 5 = 4, so it wraps
        /// to the last level.
        /// </summary>
        private void Move(int d) { Sfx.Play("click"); _index = (_index + d + _levels.Count) % _levels.Count; PlayPreview(); Content.Invalidate(); }

        private void PlayPreview()
        {
            var lv = _levels[_index];
            MusicPlayer.PlayAsync(lv.Settings.SongId, 0, 0.55, true);
        }

        private void Play(bool practice)
        {
            var lv = _levels[_index];
            // The preview is stopped first so it does not keep playing over the game, and
            // ShowDialog blocks until the game form closes.
            MusicPlayer.Stop();
            // The game receives lv.DeepClone() rather than the list entry itself.
            using (var form = new GameForm(lv.DeepClone(), practice, false))
                form.ShowDialog(this);
            // Once the dialog returns, the preview restarts and the card is redrawn so progress
            // saved during the run shows up.
            PlayPreview(); Content.Invalidate();
        }

        protected override void OnRender(Graphics g)
        {
            Header(g, "ОСНОВНЫЕ УРОВНИ", "музыка встроена — работает без интернета");
            var lv = _levels[_index];
            var s = lv.Settings;
            // Progress is looked up again on every repaint, so the bar, coins and attempts reflect
            // the latest stored values.
            var prog = LocalStore.GetProgress(lv);

            var panel = new RectangleF(ClientSize.Width / 2f - 340, 120, 680, 320);
            Gd.Plate(g, panel, Color.FromArgb(44, 38, 92), Color.FromArgb(22, 18, 54), 22, 4);

            var face = new RectangleF(panel.X + 34, panel.Y + 60, 120, 120);
            Gd.DrawFace(g, face, s.Difficulty);
            using (var f = Gd.Bold(12)) Gd.Outlined(g, Difficulties.Label(s.Difficulty), f, new RectangleF(face.X - 20, face.Bottom + 8, face.Width + 40, 24), Difficulties.Tint(s.Difficulty), StringAlignment.Center, StringAlignment.Center, 2.6f);
            int stars = Difficulties.Stars(s.Difficulty);
            using (var f = Gd.Bold(12)) Gd.Outlined(g, stars.ToString(), f, new RectangleF(face.X + 46, face.Y - 36, 40, 26), Gd.Gold, StringAlignment.Center, StringAlignment.Center, 2.4f);
            Gd.DrawStar(g, new RectangleF(face.X + 20, face.Y - 36, 26, 26), Gd.Gold);

            using (var f = Gd.Title(28))
                Gd.Outlined(g, s.Name, f, new RectangleF(panel.X + 190, panel.Y + 30, 460, 44), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 4);
            using (var f = Gd.Bold(11))
            {
                Gd.Outlined(g, "автор: " + s.Author, f, new RectangleF(panel.X + 192, panel.Y + 78, 460, 22), Gd.Neon, StringAlignment.Near, StringAlignment.Center, 2.2f);
                Gd.Outlined(g, "музыка: " + s.SongName + "  (встроенный трек)", f, new RectangleF(panel.X + 192, panel.Y + 102, 460, 22), Color.FromArgb(220, 200, 220, 255), StringAlignment.Near, StringAlignment.Center, 2.2f);
                // The length is LengthUnits divided by 30, rounded to a whole number by the "0"
                // format: 9000 units shows as 300.
                Gd.Outlined(g, $"длина: {s.LengthUnits / 30.0:0} клеток   объектов: {lv.Objects.Count}", f, new RectangleF(panel.X + 192, panel.Y + 126, 460, 22), Color.FromArgb(200, 180, 200, 240), StringAlignment.Near, StringAlignment.Center, 2.2f);
            }
            var bar = new RectangleF(panel.X + 192, panel.Y + 170, 440, 26);
            using (var b = new SolidBrush(Color.FromArgb(160, 10, 8, 26))) g.FillRectangle(b, bar);
            using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(bar, Gd.Neon, Gd.Lime, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                g.FillRectangle(b, new RectangleF(bar.X, bar.Y, (float)(bar.Width * Math.Clamp(prog.Best / 100.0, 0.0, 1.0)), bar.Height));
            using (var p = new Pen(Gd.Ink, 3)) g.DrawRectangle(p, bar.X, bar.Y, bar.Width, bar.Height);
            using (var f = Gd.Bold(11)) Gd.Outlined(g, $"{prog.Best:0}%" + (prog.Completed ? "  ПРОЙДЕН" : ""), f, bar, Gd.Paper, StringAlignment.Center, StringAlignment.Center, 2.4f);

            // монеты
            float cx0 = panel.X + 192;
            // Coin i is drawn as collected when Coins is at least i, so 2 coins fills the first
            // two of the three slots, each 40 pixels apart.
            for (int i = 1; i <= 3; i++) { Gd.DrawCoin(g, new RectangleF(cx0, panel.Y + 210, 30, 30), prog.Coins >= i); cx0 += 40; }
            using (var f = Gd.Bold(10)) Gd.Outlined(g, $"монеты: {prog.Coins}/3   попыток: {prog.Attempts}", f, new RectangleF(panel.X + 320, panel.Y + 212, 320, 24), Color.FromArgb(220, 210, 220, 255), StringAlignment.Near, StringAlignment.Center, 2.2f);

            // точки страницы
            float dots = ClientSize.Width / 2f - _levels.Count * 18 / 2f;
            // One dot per level on an 18-pixel pitch, starting half the row's width left of
            // centre; with 5 levels and width 1040 the first dot is at 520 - 45 = 475, and the
            // selected level's dot is drawn in Gd.Neon.
            for (int i = 0; i < _levels.Count; i++)
            {
                var dr = new RectangleF(dots + i * 18, panel.Bottom + 16, 12, 12);
                using var b = new SolidBrush(i == _index ? Gd.Neon : Color.FromArgb(90, 255, 255, 255));
                g.FillEllipse(b, dr);
            }
        }
    }
}
