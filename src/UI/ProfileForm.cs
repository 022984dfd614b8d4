/*
 * Shows a player's profile, either for a named user or, when none is given, for the name in
 * AppConfig settings. Reload fetches the account and that user's levels through ApiClient, falls
 * back to cached data, fills the level list and sets a status message. OnRender draws a stats card
 * that combines the server's account figures with progress stored on this machine. The first
 * action button depends on whose profile it is: sign-in for one's own, a friend request for anyone
 * else.
 */
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI
{
    public class ProfileForm : GdForm
    {
        private string _user;
        private AccountDto? _acc;
        private readonly ListView _list;
        private List<LevelDto> _levels = new();
        private string _msg = "";

        public ProfileForm(string? user)
        {
            // A null, empty or whitespace name means the current account's profile.
            _user = string.IsNullOrWhiteSpace(user) ? AppConfig.Settings.UserName : user!;
            Text = "GEO DASH — Профиль"; ClientSize = new Size(940, 640);
            BgA = Color.FromArgb(45, 115, 210); BgId = 8; GroundId = 3;

            _list = new ListView { Left = 24, Top = 330, Width = 600, Height = 240, View = View.Details, FullRowSelect = true, Font = Gd.Reg(10), HideSelection = false, BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle };
            _list.Columns.Add("ID", 60); _list.Columns.Add("Уровень автора", 260); _list.Columns.Add("Сложность", 120); _list.Columns.Add("♥", 60); _list.Columns.Add("↓", 70);
            Host(_list);

            int rx = 648, ry = 330;
            // Stacks buttons in the right-hand column at x 648, each 56 below the previous one:
            // 330, 386, 442.
            void AddInColumn(string t, GdIcon ic, Color c1, Color c2, EventHandler h)
            {
                Add(t, ic, rx, ry, 264, 50, c1, c2, h);
                ry += 56;
            }

            // Own profile (or no name at all): after the login dialog closes, _user is re-read
            // from settings, because the account may have changed, and the profile reloads.
            if (string.IsNullOrEmpty(_user) || _user == AppConfig.Settings.UserName)
                AddInColumn("ВОЙТИ / СМЕНИТЬ АККАУНТ", GdIcon.Profile, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190), async (_, _) => { using (var f = new LoginForm()) f.ShowDialog(this); _user = AppConfig.Settings.UserName; await Reload(); });
            else
                AddInColumn("ДОБАВИТЬ В ДРУЗЬЯ", GdIcon.Friends, Color.FromArgb(255, 150, 200), Color.FromArgb(160, 50, 110), async (_, _) => { var r = await ApiClient.FriendRequestAsync(_user); _msg = r.Ok ? "Запрос отправлен" : r.Error; Content.Invalidate(); });
            AddInColumn("ОБНОВИТЬ", GdIcon.Refresh, Color.FromArgb(160, 170, 210), Color.FromArgb(70, 80, 130), async (_, _) => await Reload());
            AddInColumn("НАЗАД", GdIcon.Back, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => Close());

            // The first load runs when the form loads, not in the constructor.
            Load += async (_, _) => await Reload();
        }

        private async Task Reload()
        {
            // With no user name nothing is requested; the message is set and the list keeps
            // whatever it held.
            if (string.IsNullOrEmpty(_user)) { _msg = "Ты не вошёл в аккаунт"; Content.Invalidate(); return; }
            _msg = "Загружаю…"; Content.Invalidate();
            // The current user's own data comes from MeAsync; anyone else's comes from UserAsync
            // by name.
            var me = _user == AppConfig.Settings.UserName ? await ApiClient.MeAsync() : await ApiClient.UserAsync(_user);
            // The cached account is a fallback only for one's own profile; another user with no
            // server data leaves _acc null.
            _acc = me.Data ?? (_user == AppConfig.Settings.UserName ? LocalStore.CachedMe() : null);
            var lv = await ApiClient.LevelsAsync("", "recent", -1, _user);
            _levels = lv.Data ?? new();
            // The list is cleared before refilling so repeated reloads do not duplicate rows; the
            // cells follow the column order ID, name, difficulty, likes, downloads.
            _list.Items.Clear();
            foreach (var l in _levels)
                _list.Items.Add(new ListViewItem(new[] { "#" + l.Id, l.Name, Difficulties.Label((Difficulty)l.Difficulty), l.Likes.ToString(), l.Downloads.ToString() }));
            // The offline note appears if either response came from cache; otherwise the loading
            // message is cleared.
            _msg = me.FromCache || lv.FromCache ? "Офлайн: последние данные" : "";
            Content.Invalidate();
        }

        protected override void OnRender(Graphics g)
        {
            // A ban takes precedence over the admin label in the subtitle.
            Header(g, (_acc?.Name ?? _user ?? "ГОСТЬ").ToUpperInvariant(), _acc?.Banned == true ? "аккаунт заблокирован" : _acc?.Admin == true ? "администратор" : "");

            var card = new RectangleF(24, 110, ClientSize.Width - 48, 196);
            Gd.Plate(g, card, Color.FromArgb(40, 44, 96), Color.FromArgb(20, 22, 54), 18, 4);

            // акк и локальные данные
            int localCoins = 0, localDemons = 0, localDone = 0;
            // These local totals are recomputed on every repaint: coins are summed over all stored
            // progress entries, and localDone counts the completed ones.
            foreach (var p in LocalStore.Progress.Values) { localCoins += p.Coins; if (p.Completed) localDone++; }
            // Demons are counted across saved, own and official levels whose progress is completed
            // and whose difficulty is a demon.
            foreach (var lv in LocalStore.SavedLevels().Concat(LocalStore.MyLevels()).Concat(OfficialLevels.EnsureFiles()))
                if (LocalStore.GetProgress(lv).Completed && Difficulties.IsDemon(lv.Settings.Difficulty)) localDemons++;

            // Stars come only from the server; coins and demons take the larger of the server and
            // local counts, so 12 coins on the server and 15 locally shows 15.
            int stars = _acc?.Stars ?? 0;
            int coins = Math.Max(_acc?.Coins ?? 0, localCoins);
            int demons = Math.Max(_acc?.Demons ?? 0, localDemons);

            float x = card.X + 30, y = card.Y + 34;
            void Stat(GdIcon ic, string val, string label, Color c)
            {
                Gd.Icon(g, ic, new RectangleF(x, y, 42, 42), c);
                using (var f = Gd.Title(20)) Gd.Outlined(g, val, f, new RectangleF(x, y + 46, 100, 30), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 3);
                using (var f = Gd.Bold(9.5f)) Gd.Outlined(g, label, f, new RectangleF(x, y + 78, 130, 20), Color.FromArgb(220, 200, 215, 255), StringAlignment.Near, StringAlignment.Center, 2);
                // Each stat occupies a 150-pixel slot, so the six stats start at card.X + 30, 180,
                // 330 and so on up to card.X + 780.
                x += 150;
            }
            Stat(GdIcon.Star, stars.ToString(), "звёзды", Gd.Gold);
            Stat(GdIcon.Coin, coins.ToString(), "монеты", Gd.Gold);
            Stat(GdIcon.Admin, demons.ToString(), "демоны пройдены", Color.FromArgb(220, 110, 255));
            Stat(GdIcon.Check, localDone.ToString(), "уровней пройдено", Gd.Lime);
            // Uses the server's own-level count when an account is loaded, otherwise the number of
            // levels fetched for this user.
            Stat(GdIcon.Rate, (_acc?.Levels ?? _levels.Count).ToString(), "своих уровней", Gd.Neon);
            Stat(GdIcon.Friends, (_acc?.FriendCount ?? 0).ToString(), "друзей", Color.FromArgb(255, 150, 200));

            using var fm = Gd.Bold(10);
            if (!string.IsNullOrEmpty(_msg)) Gd.Outlined(g, _msg, fm, new RectangleF(24, ClientSize.Height - 44, 600, 22), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
        }
    }
}
