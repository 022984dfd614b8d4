/*
 * Shows the locally stored levels one at a time on a card. The `copied` flag picks between the own
 * list and the copied list. Each button acts on the current level through `LocalStore`, a modal
 * form or `ApiClient`. Almost every action ends with `Reload`, which re-reads the list, clamps
 * `_index` and invalidates `Content`. `OnRender` then redraws from the shared fields `_levels`,
 * `_index` and `_msg`.
 */
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

public class MyLevelsForm : GdForm
{
    /// <summary>
    /// Fixed at construction; it selects which list `LocalStore.MyLevels` returns as well as the
    /// title, colours, background and ground.
    /// </summary>
    private readonly bool _copied;
    private List<LevelData> _levels = new();
    private int _index;
    /// <summary>
    /// Status text drawn at the bottom by `OnRender` when it is non-empty; `Reload` does not clear
    /// it, so the last message stays on screen.
    /// </summary>
    private string _msg = "";
    private GdButton _bPrev, _bNext;

    public MyLevelsForm(bool copied = false)
    {
        _copied = copied;
        Text = "GEO DASH — " + (copied ? "Скопированные уровни" : "Мои уровни");
        ClientSize = new(1060, 700);
        BgA = copied ? Color.FromArgb(150, 90, 235) : Color.FromArgb(235, 130, 20);
        BgId = copied ? 11 : 5;
        GroundId = copied ? 2 : 4;

        // The arrows step `_index` by -1 or +1; `Reload` hides both when there are fewer than two
        // levels.
        _bPrev = Add("", GdIcon.Back, 26, 330, 64, 64, Color.FromArgb(150, 150, 185), Color.FromArgb(60, 62, 100), (s, e) => Move(-1));
        _bNext = Add("", GdIcon.Play, ClientSize.Width - 90, 330, 64, 64, Color.FromArgb(150, 150, 185), Color.FromArgb(60, 62, 100), (s, e) => Move(1));

        // кнопки действий — две строки по 4
        int y = ClientSize.Height - 190, w = 230, gap = 16;
        // Four 230-wide buttons plus three 16 gaps span 968, so with a width of 1060, left = 530 -
        // 484 = 46.
        int left = ClientSize.Width / 2 - (w * 4 + gap * 3) / 2;   // центрирование
        Add("СОЗДАТЬ УРОВЕНЬ", GdIcon.Plus, left, y, w, 58, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), (s, e) => Create());
        Add("РЕДАКТИРОВАТЬ", GdIcon.Edit, left + w + gap, y, w, 58, Color.FromArgb(255, 180, 70), Color.FromArgb(175, 95, 10), (s, e) => Edit());
        Add("ИГРАТЬ", GdIcon.Play, left + (w + gap) * 2, y, w, 58, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), (s, e) => Play(false));
        Add("ТРЕНИРОВКА", GdIcon.Check, left + (w + gap) * 3, y, w, 58, Color.FromArgb(160, 190, 255), Color.FromArgb(60, 80, 170), (s, e) => Play(true));
        y += 68;
        Add("НАСТРОЙКИ УРОВНЯ", GdIcon.Settings, left, y, w, 54, Color.FromArgb(170, 175, 210), Color.FromArgb(70, 76, 125), (s, e) => Settings());
        Add("КОПИЯ", GdIcon.Copy, left + w + gap, y, w, 54, Color.FromArgb(200, 170, 255), Color.FromArgb(100, 60, 180), (s, e) => Copy());
        Add("ОПУБЛИКОВАТЬ", GdIcon.Upload, left + (w + gap) * 2, y, w, 54, Color.FromArgb(255, 210, 90), Color.FromArgb(170, 120, 10), async (s, e) => await Upload());
        Add("УДАЛИТЬ", GdIcon.Trash, left + (w + gap) * 3, y, w, 54, Color.FromArgb(240, 120, 120), Color.FromArgb(150, 40, 50), (s, e) => Delete());

        Add("НАЗАД", GdIcon.Back, 24, ClientSize.Height - 64, 150, 48, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (s, e) => Close());

        // The list is first loaded when the form loads, not in the constructor.
        Load += (s, e) => Reload();
    }

    private void Reload()
    {
        _levels = LocalStore.MyLevels(_copied);
        // Pulls the index back when the list has shrunk: after deleting the third of three levels,
        // index 2 becomes 1; an empty list gives 0.
        if (_index >= _levels.Count) _index = Math.Max(0, _levels.Count - 1);
        _bPrev.Visible = _bNext.Visible = _levels.Count > 1;
        Content.Invalidate();
    }

    /// <summary>
    /// Null when the list is empty or the index is out of range; each action checks this before
    /// doing anything.
    /// </summary>
    private LevelData? Cur => _levels.Count <= 0 || _index >= _levels.Count ? null : _levels[_index];

    private void Move(int d)
    {
        if (_levels.Count == 0) return;
        Sfx.Play("click");
        // Adding `Count` before the modulo keeps the result non-negative, so it wraps both ways:
        // index 0, d = -1, Count 4 gives (0 - 1 + 4) % 4 = 3.
        _index = (_index + d + _levels.Count) % _levels.Count;
        Content.Invalidate();
    }

    private void Create()
    {
        var lv = new LevelData();
        // The default name is numbered from the current count: with 3 levels it becomes "Уровень
        // 4".
        lv.Settings.Name = "Уровень " + (_levels.Count + 1);
        lv.Settings.IsCopy = _copied;
        lv.Settings.Author = AppConfig.Settings.UserName;
        LocalStore.SaveMyLevel(lv);
        Reload();
        // The level is saved first so that after `Reload` it can be found by `LocalId` and shown;
        // if it is not found, the index falls back to 0.
        _index = _levels.FindIndex(l => l.Settings.LocalId == lv.Settings.LocalId);
        if (_index < 0) _index = 0;
        // The editor receives this same instance; once the modal closes, `Reload` re-reads the
        // store.
        using var ed = new EditorForm(lv);
        ed.ShowDialog(this);
        Reload();
    }

    private void Edit()
    {
        var lv = Cur;
        if (lv == null) { _msg = "Сначала создай уровень"; Content.Invalidate(); return; }
        using var ed = new EditorForm(lv);
        ed.ShowDialog(this);
        Reload();
    }

    private void Play(bool practice)
    {
        var lv = Cur;
        if (lv == null) return;
        MusicPlayer.Stop();
        // Music is stopped first, and the game gets a deep clone, so the run works on a separate
        // copy of the level.
        using var game = new GameForm(lv.DeepClone(), practice, false);
        game.ShowDialog(this);
        Reload();
    }

    private void Settings()
    {
        var lv = Cur;
        if (lv == null) return;
        using var dlg = new LevelSettingsForm(lv.Settings);
        // The dialog receives the level's `Settings` object; saving and reloading happen only when
        // it returns OK.
        if (dlg.ShowDialog(this) == DialogResult.OK) { LocalStore.SaveMyLevel(lv); Reload(); }
    }

    private void Copy()
    {
        var lv = Cur;
        if (lv == null) return;
        LocalStore.CopyLevel(lv);
        _msg = "Копия создана";
        Reload();
    }

    private void Delete()
    {
        var lv = Cur;
        if (lv == null) return;
        // Declining the confirmation leaves the level and the list untouched.
        if (!GdDialog.Confirm(this, "My Levels", "Удалить «" + lv.Settings.Name + "»?")) return;
        LocalStore.DeleteMyLevel(lv);
        Reload();
    }

    private async Task Upload()
    {
        var lv = Cur;
        if (lv == null) return;
        // Without a login, nothing is sent and the message is drawn straight away.
        if (!AppConfig.LoggedIn) { _msg = "Сначала войди в аккаунт"; Content.Invalidate(); return; }
        _msg = "Заливаю на сервер…";
        Content.Invalidate();
        // The stored `ServerId` and `Password` are passed along with the level; the returned
        // result carries `Ok`, `Data` or `Error`.
        var r = await ApiClient.UploadLevelAsync(lv, lv.Settings.ServerId, lv.Settings.Password);
        if (r.Ok && r.Data != null)
        {
            // The server id is kept and `Version` is incremented before saving, so the next upload
            // passes this id and the card shows the new version.
            lv.Settings.ServerId = r.Data.Id;
            lv.Settings.Version++;
            LocalStore.SaveMyLevel(lv);
            _msg = $"Готово! ID уровня на сервере: #{r.Data.Id}";
        }
        else _msg = r.Error;
        Reload();
    }

    /// <summary>
    /// Draws the header and card, then either an empty-list hint or the level details and position
    /// counter, and finally any status message.
    /// </summary>
    protected override void OnRender(Graphics g)
    {
        Header(g, _copied ? "СКОПИРОВАННЫЕ" : "МОИ УРОВНИ",
            _copied ? "копии чужих и своих уровней — правь и публикуй как свой" : "уровни редактора — хранятся в assets/levels");

        // карточка уровня
        var card = new RectangleF(ClientSize.Width / 2f - 360, 120, 720, 300);
        Gd.Plate(g, card, Color.FromArgb(52, 42, 86), Color.FromArgb(24, 20, 52), 22f);

        var lv = Cur;
        if (lv == null)
        {
            using var f = Gd.Bold(13f);
            Gd.Outlined(g, _copied ? "Копий пока нет — скопируй уровень из SAVED или из своих" : "Уровней пока нет — нажми «СОЗДАТЬ УРОВЕНЬ»",
                f, card, Gd.Gold, StringAlignment.Center, StringAlignment.Center, 2.6f);
        }
        else
        {
            var s = lv.Settings;
            var prog = LocalStore.GetProgress(lv);

            // лицо сложности
            var circle = new RectangleF(card.X + 34, card.Y + 70, 110, 110);
            Gd.DrawFace(g, circle, s.Difficulty);
            using (var d = Gd.Bold(11f))
                Gd.Outlined(g, Difficulties.Label(s.Difficulty), d, new(circle.X - 24, circle.Bottom + 8, circle.Width + 48, 22), Difficulties.Tint(s.Difficulty), StringAlignment.Center, StringAlignment.Center, 2.4f);

            using (var t = Gd.Title(26f))
                Gd.Outlined(g, s.Name, t, new(card.X + 175, card.Y + 26, 520, 42), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 4f);

            using var fi = Gd.Bold(11f);
            string[] info =
            {
                "объектов: " + lv.Objects.Count + "   длина: " + (int)(s.LengthUnits / 30) + " клеток",
                "режим старта: " + Modes.Label(s.StartMode) + "   скорость: " + Speeds.Label(s.StartSpeed),
                "музыка: " + (s.SongId == 0 ? "нет" : s.SongId < 0 ? "встроенная — " + s.SongName : "#" + s.SongId + " " + s.SongName),
                "копирование: " + (s.CopyMode == 0 ? "закрыто" : s.CopyMode == 1 ? "по паролю" : "свободное"),
                s.ServerId > 0 ? "опубликован: #" + s.ServerId + " (версия " + s.Version + ")" : "ещё не опубликован",
                s.IsCopy ? "копия уровня #" + s.CopiedFrom + (string.IsNullOrEmpty(s.CopiedAuthor) ? "" : " · автор оригинала: " + s.CopiedAuthor) : "свой уровень",
                $"лучший результат: {prog.Best:0}%   попыток: {prog.Attempts}",
            };
            // Info lines start 76 px below the card top and move down 26 px each.
            float yy2 = card.Y + 76;
            foreach (var line in info)
            {
                Gd.Outlined(g, line, fi, new(card.X + 177, yy2, 520, 22), Color.FromArgb(225, 210, 225, 255), StringAlignment.Near, StringAlignment.Center, 2.2f);
                yy2 += 26;
            }

            // счётчик
            using var fc = Gd.Bold(11f);
            // The counter is 1-based: index 0 of 3 levels shows "1 / 3".
            Gd.Outlined(g, _index + 1 + " / " + _levels.Count, fc, new(card.X, card.Bottom + 10, card.Width, 24), Gd.Neon, StringAlignment.Center, StringAlignment.Center, 2.2f);
        }

        if (!string.IsNullOrEmpty(_msg))
        {
            using var fm = Gd.Bold(10f);
            Gd.Outlined(g, _msg, fm, new(24, ClientSize.Height - 36, 700, 22), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
        }
    }
}
