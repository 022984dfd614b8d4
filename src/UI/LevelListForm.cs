/*
 * Shows one of two local level collections, picked by the mode, as a scrolling column of cards,
 * with a column of action buttons on the right whose set also depends on the mode. The selection
 * is an index into the loaded list, and every action reads the chosen level through Sel. Most
 * actions then open a modal form or call the store or the server, and finish with Reload, which
 * reads the list again and rebuilds every card. A status message kept in _msg is painted at the
 * bottom by OnRender whenever Content is invalidated.
 */
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

public class LevelListForm : GdForm
{
    /// <summary>
    /// Fixed at construction: it decides which store list Reload reads, which buttons exist, and
    /// how Delete removes a level.
    /// </summary>
    private readonly LevelListMode _mode;
    private readonly FlowLayoutPanel _list;
    private readonly List<LevelCard> _cards = new();
    private List<LevelData> _data = new();
    /// <summary>
    /// Reload builds _cards in the same order as _data, so this one index selects both a card and
    /// its level.
    /// </summary>
    private int _index;
    /// <summary>
    /// Empty means no status line is drawn.
    /// </summary>
    private string _msg = "";

    public LevelListForm(LevelListMode mode)
    {
        _mode = mode;
        Text = mode == LevelListMode.My ? "GEO DASH — Мои уровни" : "GEO DASH — Сохранённые уровни";
        ClientSize = new Size(1040, 660);
        BgA = mode == LevelListMode.My ? Color.FromArgb(225, 125, 25) : Color.FromArgb(25, 170, 110);
        BgId = mode == LevelListMode.My ? 5 : 10;
        GroundId = mode == LevelListMode.My ? 4 : 3;

        _list = new FlowLayoutPanel
        {
            Left = 24,
            Top = 110,
            Width = 700,
            Height = 500,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(6),
            BackColor = Color.FromArgb(150, 14, 12, 38),
        };
        Host(_list);

        // Each Button call advances y by 58 (52 px button plus 6 px gap), so the first button sits
        // at 110, the second at 168, and so on.
        int x = 744, y = 110;
        Button(x, ref y, "ИГРАТЬ", GdIcon.Play, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), (_, _) => Play(false));
        Button(x, ref y, "ТРЕНИРОВКА", GdIcon.Check, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190), (_, _) => Play(true));

        if (mode == LevelListMode.My)
        {
            Button(x, ref y, "НОВЫЙ УРОВЕНЬ", GdIcon.Plus, Color.FromArgb(255, 190, 80), Color.FromArgb(170, 100, 10), (_, _) => NewLevel());
            Button(x, ref y, "РЕДАКТИРОВАТЬ", GdIcon.Edit, Color.FromArgb(255, 170, 60), Color.FromArgb(180, 90, 10), (_, _) => Edit());
            Button(x, ref y, "КОПИЯ", GdIcon.Copy, Color.FromArgb(160, 170, 210), Color.FromArgb(70, 80, 130), (_, _) => Copy());
            Button(x, ref y, "НА СЕРВЕР", GdIcon.Upload, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), async (_, _) => await Upload());
            Button(x, ref y, "УДАЛИТЬ", GdIcon.Trash, Color.FromArgb(230, 110, 110), Color.FromArgb(140, 40, 50), (_, _) => Delete());
        }
        else
        {
            Button(x, ref y, "КОММЕНТАРИИ", GdIcon.Info, Color.FromArgb(140, 200, 255), Color.FromArgb(30, 95, 190), (_, _) =>
            {
                var lv = Sel;
                // Comments need a server id. A level whose ServerId is 0 or less only gets a
                // status message.
                if (lv == null || lv.Settings.ServerId <= 0) { _msg = "Уровень не с сервера"; Content.Invalidate(); return; }
                using var c = new CommentsForm(lv.Settings.ServerId, lv.Settings.Name);
                c.ShowDialog(this);
            });
            Button(x, ref y, "КОПИЯ В МОИ", GdIcon.Copy, Color.FromArgb(160, 170, 210), Color.FromArgb(70, 80, 130), (_, _) => CopyToMine());
            Button(x, ref y, "ОБНОВИТЬ С СЕРВЕРА", GdIcon.Refresh, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), async (_, _) => await Redownload());
            Button(x, ref y, "УДАЛИТЬ ИЗ SAVED", GdIcon.Trash, Color.FromArgb(230, 110, 110), Color.FromArgb(140, 40, 50), (_, _) => Delete());
        }

        // Back is placed 72 px above the bottom edge rather than in the stacked column.
        Add("НАЗАД", GdIcon.Back, x, ClientSize.Height - 72, 260, 48, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110),
            (_, _) => Close());

        // Cards are built on Load. Reload sizes them from _list.ClientSize.
        Load += (_, _) => Reload();
    }

    private void Button(int x, ref int y, string t, GdIcon ic, Color c1, Color c2, EventHandler h)
    {
        Add(t, ic, x, y, 260, 52, c1, c2, h);
        y += 58;
    }

    private void Reload()
    {
        _data = _mode == LevelListMode.My ? LocalStore.MyLevels() : LocalStore.SavedLevels();
        // Keeps the index in range after the list shrinks. With 5 levels, index 4 and one deleted,
        // it becomes 3. On an empty list it is 0, and Sel then returns null.
        if (_index >= _data.Count) _index = Math.Max(0, _data.Count - 1);
        _list.Controls.Clear();
        _cards.Clear();
        // Cards are 28 px narrower than the panel's client area but never narrower than 400.
        int w = _list.ClientSize.Width - 28;
        for (int i = 0; i < _data.Count; i++)
        {
            // Copies the loop variable so each card's handlers capture their own position instead
            // of the shared counter.
            int idx = i;
            var card = new LevelCard
            {
                Level = _data[i],
                Width = Math.Max(400, w),
                Height = 112,
                Margin = new Padding(2, 2, 2, 6),
                Selected = i == _index
            };
            card.Click += (_, _) => Select(idx);
            // Double-click selects the card and starts normal (non-practice) play.
            card.DoubleClick += (_, _) => { Select(idx); Play(false); };
            _cards.Add(card);
            _list.Controls.Add(card);
        }
        Content.Invalidate();
    }

    private void Select(int i)
    {
        _index = i;
        // Clears Selected on every other card and repaints each one, so only one card is
        // highlighted.
        for (int k = 0; k < _cards.Count; k++) { _cards[k].Selected = k == i; _cards[k].Invalidate(); }
        Content.Invalidate();
    }

    /// <summary>
    /// Null when the list is empty or the index is out of range. Every action returns early on
    /// null.
    /// </summary>
    private LevelData? Sel => _index >= 0 && _index < _data.Count ? _data[_index] : null;

    private void Play(bool practice)
    {
        var lv = Sel;
        if (lv == null) return;
        MusicPlayer.Stop();
        // The game receives lv.DeepClone() rather than the listed object. Music is stopped before
        // the modal game opens.
        using var f = new GameForm(lv.DeepClone(), practice: practice);
        f.ShowDialog(this);
        Reload();
    }

    private void NewLevel()
    {
        var lv = new LevelData();
        // The number comes from the current count plus one. With 3 levels the new one is named
        // with 4.
        lv.Settings.Name = "Уровень " + (LocalStore.MyLevels().Count + 1);
        lv.Settings.Author = AppConfig.Settings.UserName;
        // The level is stored before the editor opens, so it is already in the list when Reload
        // runs.
        LocalStore.SaveMyLevel(lv);
        using var ed = new EditorForm(lv);
        ed.ShowDialog(this);
        Reload();
    }

    private void Edit()
    {
        var lv = Sel;
        if (lv == null) return;
        using var ed = new EditorForm(lv);
        ed.ShowDialog(this);
        Reload();
    }

    private void Copy()
    {
        var lv = Sel;
        if (lv == null) return;
        LocalStore.CopyLevel(lv);
        _msg = "Копия создана";
        Reload();
    }

    private void CopyToMine()
    {
        var lv = Sel;
        if (lv == null) return;
        var s = lv.Settings;
        // CopyMode 0 refuses and 1 asks for the password. Any other value copies without a check.
        if (s.CopyMode == 0) { GdDialog.Info(this, "Копирование запрещено", "Автор закрыл копирование этого уровня."); return; }
        if (s.CopyMode == 1)
        {
            var p = GdDialog.Prompt(this, "Копирование", "Уровень копируется по паролю. Введи пароль автора:", "", password: true);
            // A null prompt result is treated as cancel.
            if (p == null) return;
            // Trimmed input must match the stored password exactly and case-sensitively.
            if (!string.Equals(p.Trim(), s.CopyPassword, StringComparison.Ordinal))
            {
                GdDialog.Info(this, "Копирование", "Неверный пароль.");
                return;
            }
        }
        var copy = lv.DeepClone();
        // The copy gets a fresh local id and ServerId 0, and is locked against copying with an
        // empty password. There is no Reload, because this mode's list is unchanged.
        copy.Settings.LocalId = Guid.NewGuid().ToString("N");
        copy.Settings.ServerId = 0;
        copy.Settings.Name = s.Name + " (копия)";
        copy.Settings.Author = AppConfig.Settings.UserName;
        copy.Settings.CopyMode = 0;
        copy.Settings.CopyPassword = "";
        LocalStore.SaveMyLevel(copy);
        GdDialog.Info(this, "Готово", "Скопировано в «Мои уровни».");
    }

    private async Task Redownload()
    {
        var lv = Sel;
        // Only levels with a positive server id can be fetched again.
        if (lv == null || lv.Settings.ServerId <= 0) return;
        _msg = "Скачиваю…";
        Content.Invalidate();
        // Each progress report replaces the status text and repaints, so the user sees download
        // steps live.
        await LocalStore.DownloadAsync(lv.Settings.ServerId, true, new Progress<string>(s => { _msg = s; Content.Invalidate(); }));
        Reload();
    }

    private async Task Upload()
    {
        var lv = Sel;
        if (lv == null) return;
        if (!AppConfig.LoggedIn) { GdDialog.Info(this, "GEO DASH", "Сначала войди в аккаунт."); return; }
        _msg = "Загружаю…";
        Content.Invalidate();
        // Passes the current ServerId and password along with the level.
        var r = await ApiClient.UploadLevelAsync(lv, lv.Settings.ServerId, lv.Settings.Password);
        if (r.Ok && r.Data != null)
        {
            // Stores the returned id and saves the level, so the next upload passes this id.
            lv.Settings.ServerId = r.Data.Id;
            LocalStore.SaveMyLevel(lv);
            _msg = "Загружено, ID #" + r.Data.Id;
        }
        else _msg = r.Error;
        Reload();
    }

    private void Delete()
    {
        var lv = Sel;
        if (lv == null) return;
        if (!GdDialog.Confirm(this, "Удаление", "Удалить «" + lv.Settings.Name + "»?")) return;
        // Own levels are deleted by object, saved ones by their server id.
        if (_mode == LevelListMode.My) LocalStore.DeleteMyLevel(lv);
        else LocalStore.DeleteSaved(lv.Settings.ServerId);
        Reload();
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, _mode == LevelListMode.My ? "МОИ УРОВНИ" : "SAVED — СОХРАНЁННЫЕ",
            _mode == LevelListMode.My ? "хранятся в assets/levels рядом с игрой" : "скачанные и офлайн-уровни: assets/saved (играются без интернета)");
        if (!string.IsNullOrEmpty(_msg))
        {
            using var f = Gd.Bold(10);
            // Drawn in gold in a 24 px strip 40 px above the bottom, under the list.
            Gd.Outlined(g, _msg, f, new RectangleF(24, ClientSize.Height - 40, 700, 24), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
        }
    }
}
