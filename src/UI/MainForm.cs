/*
 * Main menu window. It builds a central play button, four side buttons and a bottom row of icon
 * buttons, and each of these opens a modal form except sync. It draws the title, account panel and
 * status bar itself in OnRender. When the window is first shown it prepares sound, soundtrack and
 * official levels on the thread pool, starts music, syncs, and may check for an update; after that
 * a 15-second timer refreshes the account and the news. Any thread may set the status text,
 * because Status marshals it to the UI thread and repaints.
 */
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;
using GEO_DASH.Update;

namespace GEO_DASH.UI;

public class MainForm : GdForm
{
    private GdPlayButton _play = null!;
    /// <summary>
    /// Last account fetched by RefreshAccountAsync; null when logged out or before the first fetch,
    /// and OnRender then falls back to the cached account.
    /// </summary>
    private AccountDto? _me;
    private GdButton _bEditor = null!, _bOnline = null!, _bProfile = null!, _bFriends = null!, _bSettings = null!, _bAdmin = null!, _bSaved = null!, _bDaily = null!, _bSync = null!;
    /// <summary>
    /// Text of the bottom status bar; Status only writes it on the UI thread.
    /// </summary>
    private string _status = "Запуск…";
    /// <summary>
    /// Last announcement shown, so a poll that returns the same newest item does not show it again.
    /// </summary>
    private string? _news;
    /// <summary>
    /// A WinForms timer, so its Tick handlers run on the UI thread every 15 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 15000 };

    public MainForm()
    {
        Text = "GEO DASH — Syvifen";
        ClientSize = new Size(1180, 720);
        MinimumSize = new Size(1000, 640);
        StartPosition = FormStartPosition.CenterScreen;
        BuildUi();
        // Positions are derived from the client centre, so every resize lays the buttons out
        // again.
        Resize += (_, _) => ArrangeButtons();
        // Startup runs on Shown, not in the constructor, so the window is already visible while
        // the soundtrack and levels are prepared.
        // ArrangeButtons runs again once the window is shown: before that every button reports Visible as
        // false, so the bottom row would be stacked in one slot.
        Shown += async (_, _) => { ArrangeButtons(); await StartupAsync(); };
        _poll.Tick += async (_, _) => { await RefreshAccountAsync(); await ShowNewsAsync(); };
        _poll.Start();
        // Closing the main window stops music and releases the sound effects.
        FormClosed += (_, _) => { MusicPlayer.Stop(); Sfx.Dispose(); };
        Deactivate += PauseIfInactive;
        Activated += (_, _) => MusicPlayer.Resume();
        // Minimizing pauses the music; only the Activated handler resumes it.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) MusicPlayer.Pause(); };
    }

    private void BuildUi()
    {
        _play = new GdPlayButton { Size = new Size(210, 210) };
        _play.Click += (_, _) => { Sfx.Play("click"); Open(new PlayMenuForm()); };
        Host(_play);

        // The 0,0 positions are overwritten by ArrangeButtons.
        _bEditor = Add("EDITOR", GdIcon.Edit, 0, 0, 190, 64, Color.FromArgb(255, 170, 60), Color.FromArgb(180, 90, 10), (_, _) => Open(new EditorMenuForm()), "мои уровни и редактор");
        _bOnline = Add("CREATOR", GdIcon.Online, 0, 0, 190, 64, Color.FromArgb(80, 160, 255), Color.FromArgb(20, 70, 180), (_, _) => Open(new CreatorForm()), "поиск, daily, игроки");

        _bSaved = Add("SAVED", GdIcon.Download, 0, 0, 190, 64, Color.FromArgb(120, 230, 160), Color.FromArgb(30, 130, 80), (_, _) => Open(new LevelListForm(LevelListMode.Saved)), "офлайн-уровни");
        _bDaily = Add("DAILY / WEEKLY", GdIcon.Daily, 0, 0, 190, 64, Color.FromArgb(210, 130, 255), Color.FromArgb(110, 40, 180), (_, _) => Open(new DailyForm()), "уровень дня и недели");

        // Bottom-row buttons are 84 wide with no label; the caption under the icon is set
        // separately.
        _bProfile = Add("", GdIcon.Profile, 0, 0, 84, 86, Color.FromArgb(90, 190, 255), Color.FromArgb(20, 90, 170), (_, _) => Open(new ProfileForm(AppConfig.Settings.UserName)));
        _bProfile.Caption = "ПРОФИЛЬ";
        _bFriends = Add("", GdIcon.Friends, 0, 0, 84, 86, Color.FromArgb(255, 140, 200), Color.FromArgb(150, 40, 110), (_, _) => Open(new FriendsForm()));
        _bFriends.Caption = "ДРУЗЬЯ";
        _bSettings = Add("", GdIcon.Settings, 0, 0, 84, 86, Color.FromArgb(160, 170, 200), Color.FromArgb(70, 80, 120), (_, _) => Open(new SettingsForm()));
        _bSettings.Caption = "НАСТРОЙКИ";
        _bSync = Add("", GdIcon.Refresh, 0, 0, 84, 86, Color.FromArgb(120, 220, 180), Color.FromArgb(30, 120, 100), async (_, _) => await SyncAsync());
        _bSync.Caption = "СИНХРО";
        _bAdmin = Add("", GdIcon.Admin, 0, 0, 84, 86, Color.FromArgb(255, 110, 110), Color.FromArgb(150, 30, 40), (_, _) => Open(new AdminForm()));
        _bAdmin.Caption = "АДМИНКА";
        // This visibility is read again after every dialog in Open, and ArrangeButtons uses it to
        // skip the slot.
        _bAdmin.Visible = AppConfig.IsAdminUser;
        ArrangeButtons();
    }

    private void ArrangeButtons()
    {
        // cy is 10 below the middle and the play button subtracts those 10 again, so the play
        // button is centred vertically; the side columns sit 80 apart around cy.
        int cx = ClientSize.Width / 2;
        int cy = ClientSize.Height / 2 + 10;
        // The null checks let this run before BuildUi has created the controls.
        if (_play != null) _play.Location = new Point(cx - _play.Width / 2, cy - _play.Height / 2 - 10);
        if (_bEditor == null) return;
        _bEditor.Location = new Point(cx - 420, cy - 80);
        _bOnline.Location = new Point(cx - 420, cy);
        _bSaved.Location = new Point(cx + 230, cy - 80);
        _bDaily.Location = new Point(cx + 230, cy);
        int by = ClientSize.Height - 112;
        int total = 4 + (AppConfig.IsAdminUser ? 1 : 0);
        // Each bottom slot is 92 wide: an 84-wide button plus an 8 gap, and the last gap is
        // dropped. With 4 buttons the row is 4*92-8 = 360 wide and starts at cx-180.
        int bx = cx - (total * 92 - 8) / 2;
        foreach (var b in new[] { _bProfile, _bFriends, _bSettings, _bSync, _bAdmin })
        {
            if (b == null) continue;
            b.Location = new Point(bx, by);
            // A hidden button still gets a location, but it does not use up a slot.
            if (b.Visible) bx += 92;
        }
        Content.Invalidate();
    }

    protected override void OnRender(Graphics g)
    {
        using (var f = Gd.Title(44))
            Gd.Outlined(g, "GEO DASH", f, new RectangleF(0, 28, ClientSize.Width, 60), Gd.Paper, StringAlignment.Center, StringAlignment.Center, 5);
        using (var f2 = Gd.Bold(11))
            Gd.Outlined(g, "by Syvifen", f2, new RectangleF(0, 90, ClientSize.Width, 22), Gd.Neon, StringAlignment.Center, StringAlignment.Center, 2.4f);

        // The panel is 288 wide and starts 304 from the right edge, which leaves a 16 px margin.
        var acc = new RectangleF(ClientSize.Width - 304, 16, 288, 92);
        Gd.Glass(g, acc, 16);
        string nm = AppConfig.LoggedIn ? AppConfig.Settings.UserName : "Гость";
        using (var f = Gd.Title(14)) Gd.Outlined(g, nm, f, new RectangleF(acc.X + 14, acc.Y + 8, acc.Width - 28, 26), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.6f);
        var me = _me ?? LocalStore.CachedMe();
        // With neither a fetched nor a cached account, all three stats show 0.
        int stars = me?.Stars ?? 0, coins = me?.Coins ?? 0, demons = me?.Demons ?? 0;
        float sx = acc.X + 14, sy = acc.Y + 42;
        void Stat(GdIcon ic, string val, Color col)
        {
            Gd.Icon(g, ic, new RectangleF(sx, sy, 22, 22), col);
            using var f = Gd.Bold(11); Gd.Outlined(g, val, f, new RectangleF(sx + 24, sy, 54, 22), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
            // Each call shifts the next stat 84 px to the right, so the three stats sit side by
            // side.
            sx += 84;
        }
        Stat(GdIcon.Star, stars.ToString(), Gd.Gold);
        Stat(GdIcon.Coin, coins.ToString(), Gd.Gold);
        Stat(GdIcon.Admin, demons.ToString(), Color.FromArgb(220, 110, 255));
        if (!AppConfig.LoggedIn)
        {
            using var f = Gd.Bold(9);
            Gd.Outlined(g, "нажми на иконку профиля, чтобы войти", f, new RectangleF(acc.X + 10, acc.Bottom - 22, acc.Width - 20, 18), Gd.Neon, StringAlignment.Center, StringAlignment.Center, 2f);
        }

        var bar = new RectangleF(0, ClientSize.Height - 26, ClientSize.Width, 26);
        using (var b = new SolidBrush(Color.FromArgb(170, 8, 6, 22))) g.FillRectangle(b, bar);
        using (var f = Gd.Bold(9))
        {
            // The status starts at x=84, leaving room for the version label drawn at x=10, 80
            // wide.
            Gd.Outlined(g, _status, f, new RectangleF(84, bar.Y, ClientSize.Width - 320, 24), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2f);
            string net = ApiClient.Online ? "● ОНЛАЙН  " + AppConfig.Settings.ServerHost + ":" + AppConfig.Settings.ServerPort : "● ОФЛАЙН — играем на локальных данных";
            Color nc = ApiClient.Online ? Gd.Lime : Gd.Gold;
            Gd.Outlined(g, net, f, new RectangleF(ClientSize.Width - 420, bar.Y, 410, 24), nc, StringAlignment.Far, StringAlignment.Center, 2f);
        }
        using (var f = Gd.Bold(8))
            Gd.Outlined(g, "v" + Updater.CurrentVersion, f, new RectangleF(10, ClientSize.Height - 25, 80, 24), Color.FromArgb(220, 190, 205, 240), StringAlignment.Near, StringAlignment.Center, 1.8f);
        // Pending uploads are counted just above the bar, and only when there are any.
        if (LocalStore.Queue.Count > 0)
            using (var f = Gd.Bold(9))
                Gd.Outlined(g, "в очереди на отправку: " + LocalStore.Queue.Count, f, new RectangleF(10, ClientSize.Height - 50, 400, 20), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2f);
    }

    private void Open(Form f)
    {
        Sfx.Play("click");
        // The dialog is modal and is disposed once it closes.
        using (f) f.ShowDialog(this);
        // Admin visibility and layout are re-read after the dialog, so a login change made inside
        // it shows at once.
        _bAdmin.Visible = AppConfig.IsAdminUser;
        ArrangeButtons();
        Content.Invalidate();
    }

    private async Task StartupAsync()
    {
        // Sound volumes are applied before any music or effect plays.
        Sfx.Init();
        Sfx.Volume = (float)AppConfig.Settings.SfxVolume;
        MusicPlayer.SetVolume(AppConfig.Settings.MusicVolume);
        Status("Готовлю встроенный саундтрек…");
        // The Progress is created inside the thread-pool lambda, so it captures no UI context. Its
        // reports reach Status off the UI thread, and Status then posts them back.
        await Task.Run(() => Soundtrack.EnsureAll(new Progress<string>(Status)));
        Status("Готовлю основные уровни…");
        await Task.Run(() => OfficialLevels.EnsureFiles());
        // Not awaited, so the sync starts while the music is still starting.
        MusicPlayer.PlayAsync(-1, 0, 0.6, true);
        await SyncAsync();
        // Updates are checked only after the sync, and only when the user enabled automatic
        // updates.
        if (AppConfig.Settings.AutoUpdate) await CheckUpdateAsync();
    }

    private async Task SyncAsync()
    {
        Status("Синхронизация…");
        // Progress reports are posted, so one can arrive after the sync has returned; those are
        // dropped instead of covering the final status and the news.
        bool done = false;
        await LocalStore.SyncAsync(new Progress<string>(s => { if (!done) Status(s); }));
        done = true;
        await RefreshAccountAsync(force: true);
        // The final status replaces the progress messages; news shown next may replace it in turn.
        Status(ApiClient.Online ? "Готово" : "Офлайн-режим: доступны локальные и сохранённые уровни");
        await ShowNewsAsync();
        Content.Invalidate();
    }

    private async Task RefreshAccountAsync(bool force = false)
    {
        // Logged out: the cached account is dropped and the panel repaints as a guest.
        if (!AppConfig.LoggedIn) { _me = null; Content.Invalidate(); return; }
        var r = await ApiClient.MeAsync();
        // On a failed request the cached account is used, so the stats stay filled while offline.
        if (r.Ok) _me = r.Data; else _me = LocalStore.CachedMe();
        Content.Invalidate();
    }

    /// <summary>Shows the newest announcement from the server in the status line once it is new.</summary>
    private async Task ShowNewsAsync()
    {
        var n = await ApiClient.NewsAsync();
        // Only the last item counts, and only from a live response. Example: with news [a, b] and
        // _news already b nothing happens; with [a, c] the status becomes c and _news becomes c.
        if (n.Ok && !n.FromCache && n.Data is { Count: > 0 } news && news[^1] != _news) Status(_news = news[^1]);
    }

    private async Task CheckUpdateAsync()
    {
        // When offline, one ping is tried; if the server is still unreachable the check is skipped
        // without a message.
        if (!ApiClient.Online && !await ApiClient.PingAsync()) return;
        var info = await Updater.CheckAsync();
        if (info == null) return;
        // A version that is not newer only reports the current version in the status bar.
        if (!Updater.IsNewer(info.version, Updater.CurrentVersion)) { Status("Версия последняя: " + Updater.CurrentVersion); return; }
        Status("Доступно обновление " + info.version);
        using var dlg = new UpdateForm(info);
        dlg.ShowDialog(this);
        Content.Invalidate();
    }

    private void Status(string s)
    {
        // Off the UI thread the call is posted and returns at once. Errors while posting, such as
        // after the window handle is gone, are ignored.
        if (InvokeRequired) { try { BeginInvoke(new Action(() => Status(s))); } catch { } return; }
        _status = s; Content.Invalidate();
    }

    private void PauseIfInactive(object? s, EventArgs e)
    {
        // Deactivate fires before the next window is activated. Posting the check lets a dialog of
        // this app become active first, so opening a child form does not pause the music.
        BeginInvoke(new Action(() => { if (Form.ActiveForm == null) MusicPlayer.Pause(); }));
    }
}
