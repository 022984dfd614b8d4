/*
 * Admin panel that loads the player list and the level list from the server into two list views
 * and sends actions on the selected row back to it. Each action reads its row through SelUser or
 * SelLevel, makes one ApiClient admin call, and puts the result or error text in _msg, the shared
 * status line that OnRender draws at the bottom. Most actions then call Reload with that text, so
 * the lists refresh and the message is kept. Reload runs on Load and returns before fetching
 * anything when AppConfig.IsAdminUser is false, so the lists stay empty.
 */
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>Пользователь «Syvifen» — полный контроль: реальный бан,
/// награды, уровень дня/недели, смена уровней в офлайн-паке.</summary>
public class AdminForm : GdForm
{
    private readonly ListView _users, _levels;
    /// <summary>
    /// Items are added in Enum.GetValues order, and Rate sends the item position itself as the
    /// difficulty, then casts it back to Difficulty for its label.
    /// </summary>
    private readonly ComboBox _diff;
    /// <summary>
    /// Reload replaces these lists as a whole instead of editing them, so a DTO taken before an
    /// await keeps its pre-action values; BanToggle and ToggleOffline build their messages from
    /// those old values.
    /// </summary>
    private List<AccountDto> _userList = new();
    private List<LevelDto> _levelList = new();
    /// <summary>
    /// Holds the status text; OnRender draws nothing for it while it is empty.
    /// </summary>
    private string _msg = "";

    public AdminForm()
    {
        Text = "GEO DASH — Админка";
        ClientSize = new Size(1180, 790);
        BgA = Color.FromArgb(210, 45, 60);
        BgId = 19; GroundId = 10;

        _users = Make(24, 130, 420, 300, ["Игрок", "★", "Уровни", "Статус"]);
        _levels = Make(460, 130, 690, 300, ["ID", "Название", "Автор", "Сложность", "Флаги"]);
        Host(_users); Host(_levels);

        _diff = new ComboBox { Left = 460, Top = 446, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, FlatStyle = FlatStyle.Flat };
        foreach (Difficulty d in Enum.GetValues<Difficulty>()) _diff.Items.Add(Difficulties.Label(d));
        // Preselects position 3 so Rate has a difficulty to send even if the admin never opens the
        // list.
        _diff.SelectedIndex = 3;
        Host(_diff);

        // Each button runs its action as an async event handler, so a second click can start
        // another request while the first is still awaiting.
        Add("БАН / РАЗБАН", GdIcon.Lock, 24, 440, 200, 46,
            Color.FromArgb(240, 140, 90), Color.FromArgb(150, 60, 20), async (_, _) => await BanToggle());
        Add("УДАЛИТЬ ИГРОКА", GdIcon.Trash, 236, 440, 200, 46,
            Color.FromArgb(230, 110, 110), Color.FromArgb(140, 40, 50), async (_, _) => await DeleteUser());

        Add("ОЦЕНИТЬ", GdIcon.Star, 672, 440, 150, 46,
            Color.FromArgb(255, 210, 90), Color.FromArgb(170, 120, 10), async (_, _) => await Rate(false, false));
        Add("FEATURED", GdIcon.Check, 830, 440, 150, 46,
            Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), async (_, _) => await Rate(true, false));
        Add("EPIC", GdIcon.Admin, 988, 440, 150, 46,
            Color.FromArgb(255, 130, 230), Color.FromArgb(160, 40, 140), async (_, _) => await Rate(true, true));

        Add("СДЕЛАТЬ DAILY", GdIcon.Daily, 460, 496, 220, 46,
            Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190), async (_, _) => await SetDaily());
        Add("СДЕЛАТЬ WEEKLY", GdIcon.Weekly, 690, 496, 220, 46,
            Color.FromArgb(210, 140, 255), Color.FromArgb(110, 40, 180), async (_, _) => await SetWeekly());
        Add("DAILY → WEEKLY", GdIcon.Upload, 920, 496, 220, 46,
            Color.FromArgb(255, 180, 120), Color.FromArgb(170, 90, 30), async (_, _) => await PromoteDaily());

        Add("OFFLINE-ПАК ВКЛ/ВЫКЛ", GdIcon.Download, 460, 552, 290, 46,
            Color.FromArgb(120, 255, 180), Color.FromArgb(20, 140, 90), async (_, _) => await ToggleOffline());
        Add("УДАЛИТЬ УРОВЕНЬ", GdIcon.Trash, 760, 552, 220, 46,
            Color.FromArgb(230, 110, 110), Color.FromArgb(140, 40, 50), async (_, _) => await DeleteLevel());
        Add("ОБЪЯВЛЕНИЕ", GdIcon.Info, 990, 552, 150, 46,
            Color.FromArgb(160, 180, 230), Color.FromArgb(60, 80, 150), async (_, _) => await Broadcast());

        Add("АДМИН ВКЛ/ВЫКЛ", GdIcon.Admin, 24, 608, 200, 46,
            Color.FromArgb(255, 170, 90), Color.FromArgb(170, 85, 10), async (_, _) => await GrantToggle());
        Add("ВЫДАТЬ НАГРАДЫ", GdIcon.Star, 236, 608, 200, 46,
            Color.FromArgb(255, 215, 90), Color.FromArgb(170, 120, 10), async (_, _) => await Give());
        Add("СБРОС ПАРОЛЯ", GdIcon.Lock, 448, 608, 200, 46,
            Color.FromArgb(180, 190, 230), Color.FromArgb(80, 90, 160), async (_, _) => await ResetPassword());
        Add("ЗАЛИТЬ ПЕСНЮ MP3", GdIcon.Music, 660, 608, 230, 46,
            Color.FromArgb(255, 150, 215), Color.FromArgb(160, 40, 120), async (_, _) => await UploadSong());

        Add("ОБНОВИТЬ", GdIcon.Refresh, 24, 496, 200, 46,
            Color.FromArgb(160, 170, 210), Color.FromArgb(70, 80, 130), async (_, _) => await Reload());
        Add("НАЗАД", GdIcon.Back, 24, 552, 200, 46,
            Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => Close());

        // The first fetch waits for Load; the constructor only builds the controls.
        Load += async (_, _) => await Reload();
    }

    private ListView Make(int x, int y, int w, int h, string[] cols)
    {
        var lv = new ListView
        {
            Left = x, Top = y, Width = w, Height = h, View = View.Details,
            FullRowSelect = true, HideSelection = false, Font = Gd.Reg(10f),
            BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle
        };
        // Every column gets an equal share of the width minus 6 pixels, e.g. 420 / 4 − 6 = 99
        // pixels per player column and 690 / 5 − 6 = 132 per level column.
        foreach (string c in cols) lv.Columns.Add(c, w / cols.Length - 6);
        return lv;
    }

    /// <summary>
    /// Any msg passed in replaces the count summary, so an action's result stays on screen after
    /// the refresh.
    /// </summary>
    private async Task Reload(string? msg = null)
    {
        if (!AppConfig.IsAdminUser) { _msg = "Доступно только для Syvifen"; Content.Invalidate(); return; }
        // Shows the loading text before the first await, so it is drawn while the requests run.
        _msg = "Загружаю…"; Content.Invalidate();
        var um = await ApiClient.AdminUsersAsync();
        // A failed or empty fetch yields an empty list, so both lists stay aligned with _userList and
        // _levelList by row index.
        _userList = um.Data ?? new();
        // Rows are rebuilt in the same order as _userList; SelUser maps the selected row index
        // straight into _userList, so the two must never be sorted or filtered separately.
        _users.Items.Clear();
        foreach (AccountDto a in _userList)
        {
            // In the status column, banned takes precedence over admin, and the row colour follows
            // the same order.
            var it = new ListViewItem([a.Name, a.Stars.ToString(), a.Levels.ToString(),
                a.Banned ? "ЗАБАНЕН" : (a.Admin ? "админ" : "ок")]);
            it.ForeColor = a.Banned ? Gd.Red : a.Admin ? Gd.Gold : Gd.Paper;
            _users.Items.Add(it);
        }
        var lm = await ApiClient.LevelsAsync("", "recent", -1, "", 0);
        _levelList = lm.Data ?? new();
        _levels.Items.Clear();
        foreach (LevelDto l in _levelList)
        {
            // Builds the flags column from letter markers, e.g. a featured daily level shows "F D
            // ".
            string mark = (l.Featured ? "F " : "") + (l.Epic ? "E " : "") + (l.Daily ? "D " : "") +
                          (l.Weekly ? "W " : "") + (l.OfflinePack ? "OFF" : "");
            _levels.Items.Add(new ListViewItem(["#" + l.Id, l.Name, l.Author,
                Difficulties.Label((Difficulty)l.Difficulty), mark]));
        }
        // The "from cache" note reflects only the user fetch, not the level fetch. A failed fetch
        // shows its error instead of the counts.
        _msg = msg ?? (!um.Ok ? um.Error : !lm.Ok ? lm.Error : $"игроков: {_userList.Count}, уровней: {_levelList.Count}" + (um.FromCache ? " (из кэша)" : ""));
        Content.Invalidate();
    }

    private async Task GrantToggle()
    {
        AccountDto? u = SelUser;
        if (u is null) { _msg = "Выбери игрока"; Content.Invalidate(); return; }
        // The direction comes from the cached Admin flag: a non-admin row is promoted and an admin
        // row is demoted, and only after confirmation.
        bool make = !u.Admin;
        if (!GdDialog.Confirm(this, "Админка", (make ? "Сделать админом: " : "Снять админку: ") + u.Name + "?")) return;
        var r = await ApiClient.AdminGrantAsync(u.Name, make);
        _msg = r.Ok ? (make ? u.Name + " теперь админ" : "Админка снята с " + u.Name) : r.Error;
        await Reload(_msg);
    }

    private async Task Give()
    {
        AccountDto? u = SelUser;
        if (u is null) { _msg = "Выбери игрока"; Content.Invalidate(); return; }
        // The three prompts are asked in order; cancelling any of them returns before anything is
        // sent.
        string? starsS = GdDialog.Prompt(this, "Награды", "Звёзды (можно со знаком −):", "10");
        if (starsS is null) return;
        string? coinsS = GdDialog.Prompt(this, "Награды", "Монеты:", "0");
        if (coinsS is null) return;
        string? demS = GdDialog.Prompt(this, "Награды", "Демоны:", "0");
        if (demS is null) return;
        // TryParse leaves 0 for text that is not an integer, so entering "abc" for coins sends 0
        // coins while the stars and demons still go through.
        int.TryParse(starsS, out int s); int.TryParse(coinsS, out int c); int.TryParse(demS, out int d);
        var r = await ApiClient.AdminGiveAsync(u.Name, s, c, d);
        _msg = r.Ok ? $"{u.Name}: +{s}★ +{c} монет +{d} демонов" : r.Error;
        await Reload(_msg);
    }

    private async Task ResetPassword()
    {
        AccountDto? u = SelUser;
        if (u is null) { _msg = "Выбери игрока"; Content.Invalidate(); return; }
        string? p = GdDialog.Prompt(this, "Сброс пароля", "Новый пароль для " + u.Name + ":", "", true);
        // A cancelled or blank prompt aborts; the password is trimmed before sending.
        if (string.IsNullOrWhiteSpace(p)) return;
        var r = await ApiClient.AdminResetPasswordAsync(u.Name, p.Trim());
        _msg = r.Ok ? "Пароль сменён, старые входы сброшены" : r.Error;
        // Only redraws instead of calling Reload, because nothing shown in the lists changes.
        Content.Invalidate();
    }

    private async Task UploadSong()
    {
        string? idS = GdDialog.Prompt(this, "Песня", "ID трека (по нему он будет в игре):", "1000001");
        // The track id must parse as a positive integer after trimming; otherwise the method
        // returns without a message.
        if (string.IsNullOrWhiteSpace(idS) || !int.TryParse(idS.Trim(), out int id) || id <= 0) return;
        using var ofd = new OpenFileDialog
        {
            Filter = "Музыка (*.mp3)|*.mp3",
            Title = "Выбери mp3",
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        _msg = "Заливаю песню…"; Content.Invalidate();
        // Reads the whole file into memory before uploading it.
        byte[] bytes = await File.ReadAllBytesAsync(ofd.FileName);
        // The server-side name is the file name without its extension, e.g. "intro.mp3" becomes
        // "intro".
        string name = Path.GetFileNameWithoutExtension(ofd.FileName);
        var r = await ApiClient.AdminUploadSongAsync(id, bytes, name);
        _msg = r.Ok ? $"Трек #{id} залит на сервер" : r.Error;
        Content.Invalidate();
    }

    /// <summary>
    /// Relies on _users rows matching _userList one-to-one; a desync between them would select the
    /// wrong player or throw.
    /// </summary>
    private AccountDto? SelUser =>
        _users.SelectedIndices.Count > 0 ? _userList[_users.SelectedIndices[0]] : null;

    /// <summary>
    /// Same index rule as SelUser, applied to _levels and _levelList.
    /// </summary>
    private LevelDto? SelLevel =>
        _levels.SelectedIndices.Count > 0 ? _levelList[_levels.SelectedIndices[0]] : null;

    private async Task BanToggle()
    {
        AccountDto? u = SelUser; if (u is null) return;
        // Sends the inverse of the cached Banned flag, with no confirmation, unlike deletion.
        var r = await ApiClient.AdminBanAsync(u.Name, !u.Banned);
        // u still holds the pre-request flag, so a player who was banned gets the unban text.
        _msg = r.Ok ? (u.Banned ? "Разбанен " : "Забанен ") + u.Name : r.Error;
        await Reload(_msg);
    }

    private async Task DeleteUser()
    {
        AccountDto? u = SelUser; if (u is null) return;
        // Deleting asks first; the prompt says the player's levels go with the account.
        if (!GdDialog.Confirm(this, "Админка", "Удалить игрока " + u.Name + " со всеми уровнями?")) return;
        var r = await ApiClient.AdminDeleteUserAsync(u.Name);
        _msg = r.Ok ? "Удалён " + u.Name : r.Error;
        await Reload(_msg);
    }

    private async Task Rate(bool featured, bool epic)
    {
        LevelDto? l = SelLevel; if (l is null) return;
        // The three rate buttons pass (false, false), (true, false) and (true, true), so EPIC
        // always sends featured as well.
        var r = await ApiClient.AdminRateAsync(l.Id, _diff.SelectedIndex, featured, epic);
        _msg = r.Ok ? $"Уровень #{l.Id}: {Difficulties.Label((Difficulty)_diff.SelectedIndex)}" +
                      (featured ? ", featured" : "") + (epic ? ", epic" : "") : r.Error;
        await Reload(_msg);
    }

    private async Task SetDaily()
    {
        LevelDto? l = SelLevel; if (l is null) return;
        var r = await ApiClient.AdminSetDailyAsync(l.Id);
        _msg = r.Ok ? $"#{l.Id} — уровень дня" : r.Error;
        await Reload(_msg);
    }

    private async Task SetWeekly()
    {
        LevelDto? l = SelLevel; if (l is null) return;
        var r = await ApiClient.AdminSetWeeklyAsync(l.Id);
        _msg = r.Ok ? $"#{l.Id} — уровень недели" : r.Error;
        await Reload(_msg);
    }

    private async Task PromoteDaily()
    {
        // Needs no selection; the server decides which level is the current daily.
        var r = await ApiClient.AdminPromoteDailyToWeeklyAsync();
        _msg = r.Ok ? "Текущий daily переведён в weekly" : r.Error;
        await Reload(_msg);
    }

    private async Task ToggleOffline()
    {
        LevelDto? l = SelLevel; if (l is null) return;
        // Sends the inverse of the cached OfflinePack flag, and the message below is chosen from
        // the value before the toggle.
        var r = await ApiClient.AdminSetOfflineAsync(l.Id, !l.OfflinePack);
        _msg = r.Ok ? (l.OfflinePack
                        ? $"#{l.Id} убран из офлайн-паков"
                        : $"#{l.Id} будет автоматически качаться всем в SAVED")
                    : r.Error;
        await Reload(_msg);
    }

    private async Task DeleteLevel()
    {
        LevelDto? l = SelLevel; if (l is null) return;
        if (!GdDialog.Confirm(this, "Админка", $"Удалить уровень #{l.Id} «{l.Name}»?")) return;
        var r = await ApiClient.DeleteLevelAsync(l.Id);
        _msg = r.Ok ? "Удалён" : r.Error;
        await Reload(_msg);
    }

    private async Task Broadcast()
    {
        string? text = GdDialog.Prompt(this, "GEO DASH", "Текст объявления для всех игроков:", "");
        // A blank or cancelled prompt aborts; non-blank text is sent as typed, without trimming.
        if (string.IsNullOrWhiteSpace(text)) return;
        var r = await ApiClient.AdminBroadcastAsync(text);
        _msg = r.Ok ? "Объявление отправлено" : r.Error;
        Content.Invalidate();
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "АДМИНКА", "пользователь Syvifen");
        using Font f = Gd.Bold(11f);
        Gd.Outlined(g, "Игроки", f, new RectangleF(24, 104, 300, 24), Gd.Paper, thick: 2.2f);
        Gd.Outlined(g, "Уровни", f, new RectangleF(460, 104, 300, 24), Gd.Paper, thick: 2.2f);
        Gd.Outlined(g, "Сложность для оценки:", f, new RectangleF(460, 420, 300, 24), Gd.Paper, thick: 2.2f);
        // The status line sits 44 pixels above the bottom edge and is 1000 pixels wide.
        if (!string.IsNullOrEmpty(_msg))
            Gd.Outlined(g, _msg, f, new RectangleF(24, ClientSize.Height - 44, 1000, 24),
                Gd.Gold, thick: 2.2f);
    }
}
