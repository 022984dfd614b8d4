/*
 * Shows either levels (plain search, Featured, Epic) or players (name search, top list) depending
 * on the SearchMode given, with the filter combos, columns and side buttons fixed once in the
 * constructor. Enter in the query box, the search and refresh buttons, filter changes and the Load
 * event all go through Run, which refills _levels or _users and rebuilds the rows. Row actions
 * find their item through SelLevel or SelUser, which map the selected row index back into those
 * lists. A player's levels can be shown inside a player view until the next Run restores the
 * player columns.
 */
using System.Drawing.Drawing2D;
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;
using Timer = System.Windows.Forms.Timer;

namespace GEO_DASH.UI;

/// <summary>Поиск уровней/игроков, а также ТОП, Featured и Epic.</summary>
public class SearchForm : GdForm
{
    /// <summary>
    /// Fixed for the form's life; it picks the title, hint, column set, button set and the branch
    /// Run takes.
    /// </summary>
    private readonly SearchMode _mode;
    private readonly TextBox _query;
    private readonly ComboBox _diff;
    private readonly ComboBox _sort;
    private readonly ListView _list;
    /// <summary>
    /// Row i of _list is always built from element i of whichever list was filled last, and
    /// SelLevel and SelUser index these lists by row number.
    /// </summary>
    private List<LevelDto> _levels = new();
    private List<AccountDto> _users = new();
    /// <summary>The player whose levels the list shows, and the player columns to put back.</summary>
    private AccountDto? _levelsOf;
    /// <summary>
    /// Null until the first LevelsOfUser call, then kept for the form's life.
    /// </summary>
    private ColumnHeader[]? _userCols;
    /// <summary>
    /// Status line drawn by OnRender; an empty string draws nothing.
    /// </summary>
    private string _msg = "";

    public SearchForm(SearchMode mode)
    {
        _mode = mode;
        Text = "GEO DASH — " + Title();
        ClientSize = new Size(1100, 700);
        // Users and Top share one colour scheme and background/ground pair; all level modes share
        // the other.
        bool isPlayers = mode is SearchMode.Users or SearchMode.Top;
        BgA = isPlayers ? Color.FromArgb(190, 60, 170) : Color.FromArgb(0, 145, 200);
        BgId = isPlayers ? 15 : 7;
        GroundId = isPlayers ? 9 : 2;

        _query = new TextBox
        {
            Left = 24,
            Top = 100,
            Width = 420,
            Font = Gd.Bold(14),
            BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle
        };
        // SuppressKeyPress stops the Enter from also reaching the text box as a key press once the
        // search starts.
        _query.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await Run();
            }
        };
        Host(_query);
        Add("ИСКАТЬ", GdIcon.Search, 456, 94, 160, 46, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180),
            async (_, _) => await Run());

        // False only for the two player modes; the same flag chooses columns and buttons below, so
        // a form never mixes the two layouts.
        bool showFilters = mode != SearchMode.Users && mode != SearchMode.Top;
        _diff = new ComboBox
        {
            Left = 630,
            Top = 100,
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper,
            FlatStyle = FlatStyle.Flat,
            Visible = showFilters
        };
        // Entry 0 means no filter, so the difficulty at position n in Enum.GetValues order sits at
        // combo index n+1, which Run undoes by subtracting one.
        _diff.Items.Add("любая сложность");
        foreach (var d in Enum.GetValues<Difficulty>())
        {
            _diff.Items.Add(Difficulties.Label(d));
        }

        // The index is set before the handler is attached, so building the form starts no search;
        // the first one comes from Load.
        _diff.SelectedIndex = 0;
        _diff.SelectedIndexChanged += async (_, _) => await Run();
        Host(_diff);

        _sort = new ComboBox
        {
            Left = 844,
            Top = 100,
            Width = 180,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper,
            FlatStyle = FlatStyle.Flat,
            Visible = showFilters
        };
        // Run maps these by index: 1 is "popular", 2 is "top", anything else "recent".
        _sort.Items.AddRange(new object[] { "новые", "популярные", "лучшие" });
        _sort.SelectedIndex = 0;
        _sort.SelectedIndexChanged += async (_, _) => await Run();
        Host(_sort);

        _list = new ListView
        {
            Left = 24,
            Top = 156,
            Width = 760,
            Height = 480,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle,
            Font = Gd.Reg(10)
        };
        // Seven columns in the same order as the seven strings FillLevels writes; LevelsOfUser
        // rebuilds this exact set.
        if (showFilters)
        {
            _list.Columns.Add("ID", 70);
            _list.Columns.Add("Название", 250);
            _list.Columns.Add("Автор", 150);
            _list.Columns.Add("Сложность", 130);
            _list.Columns.Add("★", 50);
            _list.Columns.Add("♥", 55);
            _list.Columns.Add("↓", 55);
            _list.DoubleClick += async (_, _) => await PlaySelected();
        }
        else
        {
            // Five columns matching the five strings FillUsers writes.
            _list.Columns.Add("Игрок", 260);
            _list.Columns.Add("★ звёзды", 110);
            _list.Columns.Add("Монеты", 100);
            _list.Columns.Add("Демоны", 100);
            _list.Columns.Add("Уровней", 100);
            _list.DoubleClick += (_, _) => OpenProfile();
        }
        Host(_list);

        // Кнопки действий справа
        int bx = 804, by = 156;
        if (showFilters)
        {
            Btn("ИГРАТЬ", GdIcon.Play, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100),
                async (_, _) => await PlaySelected());
            Btn("СОХРАНИТЬ (SAVED)", GdIcon.Download, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180),
                async (_, _) => await SaveSelected());
            Btn("КОПИЯ В РЕДАКТОР", GdIcon.Copy, Color.FromArgb(200, 170, 255), Color.FromArgb(100, 60, 180),
                async (_, _) => await CopySelected());
            Btn("ЛАЙК", GdIcon.Check, Color.FromArgb(255, 150, 200), Color.FromArgb(160, 50, 110),
                async (_, _) => await LikeSelected());
            Btn("ПРОФИЛЬ АВТОРА", GdIcon.Profile, Color.FromArgb(150, 180, 230), Color.FromArgb(60, 80, 140),
                (_, _) => OpenProfile());
        }
        else
        {
            Btn("ПРОФИЛЬ", GdIcon.Profile, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190),
                (_, _) => OpenProfile());
            Btn("В ДРУЗЬЯ", GdIcon.Friends, Color.FromArgb(255, 150, 200), Color.FromArgb(160, 50, 110),
                async (_, _) => await AddFriend());
            Btn("ЕГО УРОВНИ", GdIcon.Online, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180),
                async (_, _) => await LevelsOfUser());
        }
        Btn("ОБНОВИТЬ", GdIcon.Refresh, Color.FromArgb(160, 170, 210), Color.FromArgb(70, 80, 130),
            async (_, _) => await Run());
        // Placed from the bottom edge rather than from by, so it stays at the foot of the column
        // whatever the button count: 700 − 74 = 626.
        Add("НАЗАД", GdIcon.Back, bx, ClientSize.Height - 74, 272, 50, Color.FromArgb(160, 160, 190),
            Color.FromArgb(70, 70, 110), (_, _) => Close());

        Load += async (_, _) => await Run();
        return;

        void Btn(string t, GdIcon ic, Color c1, Color c2, EventHandler h)
        {
            Add(t, ic, bx, by, 272, 50, c1, c2, h);
            by += 56;
        }
    }

    /// <summary>
    /// Used for both the window caption and the rendered header; any mode without its own case
    /// counts as a level search.
    /// </summary>
    private string Title()
    {
        return _mode switch
        {
            SearchMode.Featured => "Featured",
            SearchMode.Epic => "Epic",
            SearchMode.Users => "Поиск игроков",
            SearchMode.Top => "Топ игроков",
            _ => "Поиск уровней"
        };
    }

    private string Hint()
    {
        return _mode switch
        {
            SearchMode.Users => "введи имя игрока (можно часть имени)",
            SearchMode.Top => "лучшие игроки по звёздам",
            _ => "введи название уровня или его ID (например 12 или #12)"
        };
    }

    /// <summary>
    /// The bounds check returns null when a row index has no matching element in _levels.
    /// </summary>
    private LevelDto? SelLevel => _list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _levels.Count
        ? _levels[_list.SelectedIndices[0]]
        : null;

    // While a player's levels are listed, every row belongs to that player.
    private AccountDto? SelUser => _levelsOf ?? (_list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _users.Count
        ? _users[_list.SelectedIndices[0]]
        : null);

    /// <summary>
    /// Each call first clears the rows and, if a player's levels were showing, puts back the player
    /// columns, then branches on mode: players by name, top players, or levels.
    /// </summary>
    private async Task Run()
    {
        _msg = "Ищу…";
        Content.Invalidate();
        _list.Items.Clear();
        // _userCols is non-null here because LevelsOfUser fills it before it sets _levelsOf.
        if (_levelsOf != null) { _levelsOf = null; _list.Columns.Clear(); _list.Columns.AddRange(_userCols!); }

        if (_mode == SearchMode.Users)
        {
            var reply = await ApiClient.SearchUsersAsync(_query.Text.Trim());
            // A null Data becomes an empty list so FillUsers and the count still work; a failed
            // reply shows its Error, a cached one notes that it is offline.
            _users = reply.Data ?? new List<AccountDto>();
            FillUsers();
            _msg = reply.Ok
                ? (reply.FromCache ? "офлайн: последний список" : $"найдено игроков: {_users.Count}")
                : reply.Error;
            Content.Invalidate();
            return;
        }

        if (_mode == SearchMode.Top)
        {
            var reply = await ApiClient.TopAsync();
            _users = reply.Data ?? new List<AccountDto>();
            FillUsers();
            _msg = reply.Ok ? (reply.FromCache ? "офлайн: последний топ" : "топ обновлён") : reply.Error;
            Content.Invalidate();
            return;
        }

        // Trims spaces and then leading '#', so "#12" and "12" both become "12", as the hint
        // promises.
        string q = _query.Text.Trim().TrimStart('#');
        // Featured and Epic ignore the sort combo entirely; only plain level search reads it.
        string sort = _mode switch
        {
            SearchMode.Featured => "featured",
            SearchMode.Epic => "epic",
            _ => _sort.SelectedIndex switch
            {
                1 => "popular",
                2 => "top",
                _ => "recent"
            }
        };
        // Index 0 (no filter) or −1 (nothing selected) sends −1; otherwise one less than the
        // index, e.g. combo index 3 sends 2.
        int diff = _diff.SelectedIndex <= 0 ? -1 : _diff.SelectedIndex - 1;
        // A positive number is first tried as a level ID; if that fails, the same text falls
        // through to the normal search. "0" or "-5" parse but go straight to the text search.
        if (int.TryParse(q, out int id) && id > 0)
        {
            var one = await ApiClient.LevelAsync(id);
            if (one.Ok && one.Data != null)
            {
                _levels = new List<LevelDto> { one.Data };
                FillLevels();
                _msg = $"уровень #{id} найден";
                Content.Invalidate();
                return;
            }
        }

        var found = await ApiClient.LevelsAsync(q, sort, diff);
        _levels = found.Data ?? new List<LevelDto>();
        FillLevels();
        _msg = found.Ok
            ? (found.FromCache ? "офлайн: показан кэш" : $"найдено уровней: {_levels.Count}")
            : found.Error;
        Content.Invalidate();
    }

    /// <summary>
    /// The name cell collects tags for daily, weekly, offline-pack and locally saved levels, e.g.
    /// "Foo  [DAILY]  ✔".
    /// </summary>
    private void FillLevels()
    {
        _list.Items.Clear();
        foreach (var l in _levels)
        {
            var it = new ListViewItem(new[]
            {
                "#" + l.Id,
                l.Name + (l.Daily ? "  [DAILY]" : "") + (l.Weekly ? "  [WEEKLY]" : "") + (l.OfflinePack ? "  [OFFLINE]" : "") +
                (LocalStore.IsSaved(l.Id) ? "  ✔" : ""),
                l.Author,
                Difficulties.Label((Difficulty)l.Difficulty),
                l.Stars.ToString(),
                l.Likes.ToString(),
                l.Downloads.ToString()
            });
            // Epic colour wins over Featured gold, which wins over the difficulty tint.
            it.ForeColor = l.Epic
                ? Color.FromArgb(255, 150, 230)
                : l.Featured
                    ? Gd.Gold
                    : Difficulties.Tint((Difficulty)l.Difficulty);
            _list.Items.Add(it);
        }

        // Selecting the first row lets the action buttons work without a click first.
        if (_list.Items.Count > 0)
        {
            _list.Items[0].Selected = true;
        }
    }

    private void FillUsers()
    {
        _list.Items.Clear();
        foreach (var u in _users)
        {
            var it = new ListViewItem(new[]
            {
                u.Name + (u.Admin ? "  [админ]" : "") + (u.Banned ? "  [бан]" : ""),
                u.Stars.ToString(),
                u.Coins.ToString(),
                u.Demons.ToString(),
                u.Levels.ToString()
            });
            it.ForeColor = u.Admin ? Gd.Gold : u.Banned ? Gd.Red : Gd.Paper;
            _list.Items.Add(it);
        }

        if (_list.Items.Count > 0)
        {
            _list.Items[0].Selected = true;
        }
    }

    /// <summary>
    /// Shared by play, save and copy: returns null when no level is selected or the download
    /// returns nothing, and streams progress text into _msg meanwhile.
    /// </summary>
    private async Task<LevelData?> Fetch()
    {
        var l = SelLevel;
        if (l == null)
        {
            return null;
        }

        _msg = "Скачиваю уровень…";
        Content.Invalidate();
        var data = await LocalStore.DownloadAsync(l.Id, true, new Progress<string>(s =>
        {
            _msg = s;
            Content.Invalidate();
        }));
        // This message replaces whatever progress text was last shown.
        if (data == null)
        {
            _msg = "Не удалось скачать (нет сети?)";
        }

        Content.Invalidate();
        return data;
    }

    private async Task PlaySelected()
    {
        var data = await Fetch();
        if (data == null)
        {
            return;
        }

        // The game dialog gets data.DeepClone() rather than the downloaded object itself;
        // ShowDialog blocks until it closes, after which the status is cleared.
        MusicPlayer.Stop();
        using (GameForm f = new(data.DeepClone()))
        {
            f.ShowDialog(this);
        }
        _msg = "";
        Content.Invalidate();
    }

    /// <summary>
    /// There is no separate save step here: success is reported whenever Fetch returns data.
    /// </summary>
    private async Task SaveSelected()
    {
        var data = await Fetch();
        if (data != null)
        {
            _msg = "Сохранено в SAVED — работает без интернета";
        }

        Content.Invalidate();
    }

    private async Task CopySelected()
    {
        var data = await Fetch();
        if (data == null)
        {
            return;
        }

        var meta = data.Settings;
        // CopyMode 0 refuses, 1 asks for a password, and any other value copies with no check.
        if (meta.CopyMode == 0)
        {
            GdDialog.Info(this, "Копирование запрещено", "Автор закрыл копирование этого уровня.");
            return;
        }

        if (meta.CopyMode == 1)
        {
            // A null reply (the prompt dismissed) aborts quietly.
            string? pass = GdDialog.Prompt(this, "GEO DASH", "Копирование по паролю. Введи пароль автора:", "");
            if (pass == null)
            {
                return;
            }

            // The typed password is trimmed but compared ordinally, so case must match; the stored
            // password is compared as is.
            if (!string.Equals(pass.Trim(), meta.CopyPassword, StringComparison.Ordinal))
            {
                GdDialog.Info(this, "Копирование", "Неверный пароль.");
                return;
            }
        }

        // The copy gets a new 32-hex-digit local ID, server ID 0, the current user as author, and
        // copying reset to mode 0 with no password.
        var copy = data.DeepClone();
        copy.Settings.LocalId = Guid.NewGuid().ToString("N");
        copy.Settings.ServerId = 0;
        // meta.Name is read before any change to the copy, giving e.g. "Foo (копия)".
        copy.Settings.Name = meta.Name + " (копия)";
        copy.Settings.Author = AppConfig.Settings.UserName;
        copy.Settings.CopyMode = 0;
        copy.Settings.CopyPassword = "";
        LocalStore.SaveMyLevel(copy);
        _msg = "Скопировано в MY LEVELS";
        Content.Invalidate();
    }

    private async Task LikeSelected()
    {
        var l = SelLevel;
        if (l == null)
        {
            return;
        }

        var reply = await ApiClient.LikeAsync(l.Id, true);
        _msg = reply.Ok ? "Лайк отправлен" : reply.Error;
        Content.Invalidate();
    }

    private void OpenProfile()
    {
        // Player modes take the selected player (or the player whose levels are listed); level
        // modes take the level's author. A null or empty name opens nothing.
        string? n = _mode is SearchMode.Users or SearchMode.Top ? SelUser?.Name : SelLevel?.Author;
        if (string.IsNullOrEmpty(n))
        {
            return;
        }

        using ProfileForm f = new(n);
        f.ShowDialog(this);
    }

    private async Task AddFriend()
    {
        var u = SelUser;
        if (u == null)
        {
            return;
        }

        var reply = await ApiClient.FriendRequestAsync(u.Name);
        _msg = reply.Ok ? "Запрос отправлен игроку " + u.Name : reply.Error;
        Content.Invalidate();
    }

    /// <summary>
    /// Loads the player's levels with an empty query, "recent" order and no difficulty filter,
    /// swaps in the level columns and marks _levelsOf; the view lasts until the next Run.
    /// </summary>
    private async Task LevelsOfUser()
    {
        var u = SelUser;
        if (u == null)
        {
            return;
        }

        _msg = "Загружаю уровни " + u.Name + "…";
        Content.Invalidate();
        var reply = await ApiClient.LevelsAsync("", "recent", -1, u.Name);
        _levels = reply.Data ?? new List<LevelDto>();
        // ??= captures the headers only on the first call; capturing on a later call made while
        // levels are shown would store the level columns instead of the player ones.
        _userCols ??= _list.Columns.Cast<ColumnHeader>().ToArray();
        _levelsOf = u;
        _list.Columns.Clear();
        _list.Columns.Add("ID", 70);
        _list.Columns.Add("Название", 250);
        _list.Columns.Add("Автор", 150);
        _list.Columns.Add("Сложность", 130);
        _list.Columns.Add("★", 50);
        _list.Columns.Add("♥", 55);
        _list.Columns.Add("↓", 55);
        FillLevels();
        _msg = $"уровней у {u.Name}: {_levels.Count}";
        Content.Invalidate();
    }

    /// <summary>
    /// Draws the header from Title and Hint, then the status line in a strip near the bottom of the
    /// list area.
    /// </summary>
    protected override void OnRender(Graphics g)
    {
        Header(g, Title().ToUpperInvariant(), Hint());
        using var f = Gd.Bold(10);
        if (!string.IsNullOrEmpty(_msg))
        {
            Gd.Outlined(g, _msg, f, new RectangleF(24, ClientSize.Height - 44, 760, 24), Gd.Gold,
                StringAlignment.Near, StringAlignment.Center, 2.2f);
        }
    }
}
