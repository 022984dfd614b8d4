/*
 * Lists server levels and lets the user play, save, copy, like, or open the author of the selected
 * one. Reload queries ApiClient with the search text, sort and difficulty filter, replaces _data,
 * and rebuilds the ListView rows in the same order, so Sel can map the selected row index back to
 * its LevelDto. Play, Save and CopyToEditor all go through Fetch, which downloads the full level
 * through LocalStore and reports progress. Each action reports status by setting _msg and
 * invalidating Content. OnRender then draws that message, in gold when the current list came from
 * the cache.
 */
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>Каталог уровней с сервера. Можно поиграть, скачать к себе или скопировать в редактор.</summary>
public class OnlineForm : GdForm
{
    private readonly ListView _list;
    private readonly TextBox _search;
    private readonly ComboBox _sort, _diff;
    /// <summary>
    /// This is true when the last Reload was served from the cache, and it only changes the message
    /// colour.
    /// </summary>
    private bool _cached;
    private List<LevelDto> _data = new();
    private string _msg = "";

    public OnlineForm()
    {
        Text = "GEO DASH — Онлайн";
        ClientSize = new(1100, 680);
        BgA = Color.FromArgb(30, 95, 225); BgId = 2; GroundId = 1;

        _search = new TextBox { Left = 24, Top = 96, Width = 300, Font = Gd.Bold(11), BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle };
        // Pressing Enter in the search box reruns the query, and changing either combo box does
        // the same.
        _search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await Reload(); };
        Host(_search);
        _sort = new ComboBox { Left = 332, Top = 96, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, FlatStyle = FlatStyle.Flat };
        _sort.Items.AddRange(new object[] { "Новые", "Популярные", "Лучшие", "Featured", "Epic" }); _sort.SelectedIndex = 0;
        _sort.SelectedIndexChanged += async (_, _) => await Reload(); Host(_sort);
        _diff = new ComboBox { Left = 490, Top = 96, Width = 170, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, FlatStyle = FlatStyle.Flat };
        _diff.Items.Add("Любая сложность");
        // Items follow GetValues order after the "any" entry, which Reload relies on when it
        // subtracts one.
        foreach (Difficulty d in Enum.GetValues<Difficulty>()) _diff.Items.Add(Difficulties.Label(d));
        _diff.SelectedIndex = 0; _diff.SelectedIndexChanged += async (_, _) => await Reload(); Host(_diff);

        _list = new ListView
        {
            Left = 24, Top = 134, Width = 760, Height = 500, View = View.Details, FullRowSelect = true, HideSelection = false,
            BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle, Font = Gd.Reg(10)
        };
        _list.Columns.Add("ID", 60); _list.Columns.Add("Название", 230); _list.Columns.Add("Автор", 130);
        _list.Columns.Add("Сложность", 110); _list.Columns.Add("★", 45); _list.Columns.Add("♥", 55); _list.Columns.Add("↓", 60);
        _list.DoubleClick += async (_, _) => await Play();
        Host(_list);

        int x = 804, y = 134;
        // Each call places a 272×50 button at the current y and moves down 56 pixels, so the six
        // buttons start at 134 and the last one sits at 414. НАЗАД is placed separately, 74 pixels
        // above the bottom edge.
        void Btn(string t, GdIcon ic, Color c1, Color c2, EventHandler h) { Add(t, ic, x, y, 272, 50, c1, c2, h); y += 56; }
        Btn("ИГРАТЬ", GdIcon.Play, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), async (_, _) => await Play());
        Btn("СОХРАНИТЬ (SAVED)", GdIcon.Download, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), async (_, _) => await Save());
        Btn("КОПИРОВАТЬ В РЕДАКТОР", GdIcon.Copy, Color.FromArgb(200, 170, 255), Color.FromArgb(100, 60, 180), async (_, _) => await CopyToEditor());
        Btn("ЛАЙК", GdIcon.Check, Color.FromArgb(255, 150, 200), Color.FromArgb(160, 50, 110), async (_, _) => await Like());
        Btn("ПРОФИЛЬ АВТОРА", GdIcon.Profile, Color.FromArgb(150, 180, 230), Color.FromArgb(60, 80, 140), (_, _) => OpenAuthor());
        Btn("ОБНОВИТЬ", GdIcon.Refresh, Color.FromArgb(160, 170, 210), Color.FromArgb(70, 80, 130), async (_, _) => await Reload());
        Add("НАЗАД", GdIcon.Back, x, ClientSize.Height - 74, 272, 48, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => Close());

        // The first query runs on Load, not in the constructor.
        Load += async (_, _) => await Reload();
    }

    /// <summary>
    /// This is null when nothing is selected or when the selected row has no matching entry in
    /// _data.
    /// </summary>
    private LevelDto? Sel => _list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _data.Count ? _data[_list.SelectedIndices[0]] : null;

    private async Task Reload()
    {
        _msg = "Загружаю…"; Content.Invalidate();
        // Maps the combo index to a server sort key; index 0 and any unexpected index send
        // "recent".
        string sort = _sort.SelectedIndex switch { 1 => "popular", 2 => "top", 3 => "featured", 4 => "epic", _ => "recent" };
        // Index 0 ("any") sends -1. Otherwise the index minus one is the Difficulty's position, so
        // index 1 sends 0.
        int diff = _diff.SelectedIndex <= 0 ? -1 : _diff.SelectedIndex - 1;
        var r = await ApiClient.LevelsAsync(_search.Text.Trim(), sort, diff, "", 0);
        // When Data is null the list becomes empty, and the message below shows the error text if
        // the call failed.
        _data = r.Data ?? [];
        _cached = r.FromCache;
        _msg = r.Ok ? (r.FromCache ? "Офлайн: показан последний скачанный список" : $"Найдено: {_data.Count}") : r.Error;
        _list.Items.Clear();
        foreach (var d in _data)
        {
            var it = new ListViewItem(new[] { "#" + d.Id.ToString(), d.Name + (d.Daily ? "  [DAILY]" : "") + (d.Weekly ? "  [WEEKLY]" : "") + (d.OfflinePack ? "  [OFFLINE]" : ""), d.Author,
                Difficulties.Label((Difficulty)d.Difficulty), d.Stars.ToString(), d.Likes.ToString(), d.Downloads.ToString() });
            // The Epic colour wins over Featured gold, which wins over the difficulty tint.
            it.ForeColor = d.Epic ? Color.FromArgb(255, 150, 230) : d.Featured ? Gd.Gold : Difficulties.Tint((Difficulty)d.Difficulty);
            _list.Items.Add(it);
        }
        // Preselecting the first row lets the action buttons work without a click.
        if (_list.Items.Count > 0) _list.Items[0].Selected = true;
        Content.Invalidate();
    }

    private async Task<LevelData?> Fetch(LevelDto? d)
    {
        // With no selection, this returns null without touching the message.
        if (d == null) return null;
        _msg = "Скачиваю уровень…"; Content.Invalidate();
        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // the lambda updates _msg and repaints there.
        var p = new Progress<string>(s => { _msg = s; Content.Invalidate(); });
        var data = await LocalStore.DownloadAsync(d.Id, true, p);
        // On success, the last progress report stays as the message.
        if (data == null) _msg = "Не удалось скачать (нет сети?)";
        Content.Invalidate();
        return data;
    }

    private async Task Play()
    {
        var data = await Fetch(Sel);
        if (data == null) return;
        Audio.MusicPlayer.Stop();
        // The game gets a deep clone, so nothing it changes reaches the downloaded data.
        using var f = new GameForm(data.DeepClone(), false, false);
        f.ShowDialog(this);
        _msg = ""; Content.Invalidate();
    }

    private async Task Save()
    {
        // Save does no writing of its own; the success text appears whenever Fetch returns data.
        if (await Fetch(Sel) != null) _msg = "Сохранено в SAVED — доступно без интернета";
        Content.Invalidate();
    }

    private async Task CopyToEditor()
    {
        var d = Sel; if (d == null) return;
        var data = await Fetch(d);
        if (data == null) return;
        var st = data.Settings;
        // CopyMode 0 forbids copying, 1 asks for the author's password, and any other value copies
        // without asking.
        if (st.CopyMode == 0) { GdDialog.Info(this, "Копирование запрещено", "Автор закрыл копирование этого уровня."); return; }
        if (st.CopyMode == 1)
        {
            string? p = GdDialog.Prompt(this, "GEO DASH", "Копирование по паролю. Введи пароль автора:", "", false);
            // A null result means the prompt was dismissed, and the copy is abandoned without a
            // message.
            if (p == null) return;
            // The entered text is trimmed, then compared exactly and case-sensitively with the
            // stored password.
            if (!string.Equals(p.Trim(), st.CopyPassword, StringComparison.Ordinal)) { GdDialog.Info(this, "Копирование", "Неверный пароль."); return; }
        }
        // The copy gets a fresh 32-hex-digit local id, no server id, the current user as author,
        // and copying closed with an empty password, while the fetched settings stay untouched.
        var copy = data.DeepClone();
        copy.Settings.LocalId = Guid.NewGuid().ToString("N");
        copy.Settings.ServerId = 0;
        copy.Settings.Name = st.Name + " (копия)";
        copy.Settings.Author = AppConfig.Settings.UserName;
        copy.Settings.CopyMode = 0;
        copy.Settings.CopyPassword = "";
        LocalStore.SaveMyLevel(copy);
        _msg = "Скопировано в «Мои уровни»"; Content.Invalidate();
    }

    private async Task Like()
    {
        var d = Sel; if (d == null) return;
        // Sends a like for the selected level's id; the reply only sets the message.
        var r = await ApiClient.LikeAsync(d.Id, true);
        _msg = r.Ok ? "Лайк отправлен" : r.Error;
        Content.Invalidate();
    }

    private void OpenAuthor()
    {
        var d = Sel; if (d == null) return;
        using var f = new ProfileForm(d.Author);
        f.ShowDialog(this);
    }

    protected override void OnRender(Graphics g)
    {
        // The subtitle shows the configured server host while ApiClient reports online, and an
        // offline note otherwise.
        Header(g, "ОНЛАЙН-УРОВНИ", ApiClient.Online ? $"сервер {AppConfig.Settings.ServerHost}" : "офлайн — только кэш");
        using var f = Gd.Bold(10);
        // The message is drawn in a strip 40 pixels above the bottom edge, as wide as the list.
        if (!string.IsNullOrEmpty(_msg)) Gd.Outlined(g, _msg, f, new RectangleF(24, ClientSize.Height - 40, 760, 24), _cached ? Gd.Gold : Gd.Paper);
    }
}
