/*
 * Dialog for choosing a song ID for a level. The ID can be typed, taken from the built-in
 * soundtrack list, picked from the server song list loaded on Load, or obtained by uploading an
 * MP3. The chosen track can also be previewed, downloaded or stopped. The caller reads SongId,
 * SongName and SongArtist after ВЫБРАТЬ closes the form with OK. SongId is copied from the number
 * box only then, while name and artist follow each selection. _msg carries feedback drawn in
 * OnRender, and music stops when the form closes.
 */
using System.IO;
using System.Text.Json;
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;
using NAudio.Wave;

namespace GEO_DASH.UI;

public class MusicForm : GdForm
{
    private readonly NumericUpDown _id;
    private readonly ListBox _builtin, _site;
    /// <summary>
    /// Starts at the value passed in, so a cancelled dialog returns the original ID.
    /// </summary>
    public int SongId { get; private set; }
    public string SongName { get; private set; } = "";
    public string SongArtist { get; private set; } = "";
    /// <summary>
    /// Kept in the same order as the _site items, so a list index maps straight to a song.
    /// </summary>
    private List<SongDto> _siteSongs = new();
    private string _msg = "";

    public MusicForm(int current)
    {
        SongId = current;
        Text = "GEO DASH — Музыка";
        ClientSize = new Size(760, 560);
        BgA = Color.FromArgb(145, 50, 205);
        BgId = 12; GroundId = 6;

        // The passed-in ID must lie within -99..99999999, because setting Value outside Minimum
        // and Maximum throws.
        _id = new NumericUpDown { Left = 40, Top = 150, Width = 220, Minimum = -99, Maximum = 99999999, Value = current, Font = Gd.Bold(14), BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper };
        _id.BorderStyle = BorderStyle.FixedSingle;
        // A new ID drops the name and artist of the track picked before; a pick from a list or an
        // upload sets them again after the ID.
        _id.ValueChanged += (_, _) => { SongName = ""; SongArtist = ""; };
        Host(_id);

        _site = new ListBox { Left = 400, Top = 340, Width = 320, Height = 86, Font = Gd.Bold(10), BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle };
        _site.SelectedIndexChanged += (_, _) =>
        {
            // The index can be -1 or stale while LoadSite clears and refills the list.
            if (_site.SelectedIndex < 0 || _site.SelectedIndex >= _siteSongs.Count) return;
            var s = _siteSongs[_site.SelectedIndex];
            // Clamping keeps a server ID inside the box's range so that setting Value cannot
            // throw.
            _id.Value = Math.Clamp(s.Id, (int)_id.Minimum, (int)_id.Maximum);
            SongName = s.Name; SongArtist = s.Artist;
            _msg = $"С сайта: #{s.Id} {s.Name}";
            Content.Invalidate();
        };
        Host(_site);

        _builtin = new ListBox { Left = 400, Top = 150, Width = 320, Height = 180, Font = Gd.Bold(11), BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle };
        // Items are added in Tracks order, so the selected index indexes Tracks directly.
        foreach (var t in Soundtrack.Tracks) _builtin.Items.Add($"{t.Id}  {t.Name} — {t.Artist}");
        _builtin.SelectedIndexChanged += (_, _) =>
        {
            if (_builtin.SelectedIndex >= 0)
            {
                var t = Soundtrack.Tracks[_builtin.SelectedIndex];
                // Setting Value first clears name and artist through ValueChanged; the track's own
                // values are set after it.
                _id.Value = t.Id; SongName = t.Name; SongArtist = t.Artist;
            }
        };
        Host(_builtin);

        Add("ПРОСЛУШАТЬ", GdIcon.Play, 40, 200, 220, 50, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), async (_, _) => await Preview());
        Add("СКАЧАТЬ В ASSETS", GdIcon.Download, 40, 260, 220, 50, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), async (_, _) => await Download());
        Add("СТОП", GdIcon.Cross, 40, 320, 220, 46, Color.FromArgb(180, 150, 200), Color.FromArgb(90, 60, 140), (_, _) => MusicPlayer.Stop());
        Add("ЗАЛИТЬ СВОЙ MP3", GdIcon.Upload, 40, 372, 220, 46, Color.FromArgb(255, 150, 215), Color.FromArgb(160, 40, 120), async (_, _) => await UploadOwn());
        // Only this button copies the number box into SongId.
        Add("ВЫБРАТЬ", GdIcon.Check, 400, 440, 180, 52, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), (_, _) => { SongId = (int)_id.Value; DialogResult = DialogResult.OK; Close(); });
        Add("ОТМЕНА", GdIcon.Back, 590, 440, 130, 52, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => { DialogResult = DialogResult.Cancel; Close(); });

        Load += async (_, _) => await LoadSite();
        FormClosed += (_, _) => MusicPlayer.Stop();
    }

    private async Task LoadSite()
    {
        var r = await ApiClient.SongsAsync();
        // On failure the previous list and _siteSongs are kept.
        if (!r.Ok || r.Data == null) { _msg = "Список с сайта не загрузился"; Content.Invalidate(); return; }
        _siteSongs = r.Data;
        _site.Items.Clear();
        foreach (var s in _siteSongs) _site.Items.Add($"#{s.Id}  {s.Name}" + (string.IsNullOrEmpty(s.Artist) ? "" : " — " + s.Artist));
        Content.Invalidate();
    }

    private async Task UploadOwn()
    {
        using var ofd = new OpenFileDialog { Filter = "Музыка (*.mp3)|*.mp3", Title = "Выбери свой трек" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        // Login is checked after a file is picked; without a login nothing is sent.
        if (!AppConfig.LoggedIn) { _msg = "Нужен вход в аккаунт"; Content.Invalidate(); return; }
        _msg = "Заливаю трек…"; Content.Invalidate();
        // The whole file is read into memory and sent as one upload.
        var bytes = await File.ReadAllBytesAsync(ofd.FileName);
        string name = Path.GetFileNameWithoutExtension(ofd.FileName);
        var r = await ApiClient.UploadSongAsync(bytes, name);
        if (!r.Ok) { _msg = "Не вышло: " + r.Error; Content.Invalidate(); return; }
        // The new ID comes from an "id" property of the response; without it, id is 0 and the ID
        // box is left as it was.
        int id = r.Data.TryGetProperty("id", out var e) ? e.GetInt32() : 0;
        if (id > 0)
        {
            _id.Value = Math.Clamp(id, (int)_id.Minimum, (int)_id.Maximum);
            SongName = name; SongArtist = AppConfig.Settings.UserName; SongLibrary.Remember(id, name, AppConfig.Settings.UserName);
            _msg = $"Готово! Твой трек #{id} — уже выбран для уровня";
        }
        // The list is reloaded so the uploaded song appears in it.
        await LoadSite();
    }

    private async Task Preview()
    {
        int id = (int)_id.Value;
        _msg = "Готовлю трек…"; Content.Invalidate();
        bool ok = await MusicPlayer.PlayAsync(id, 0, 1, true);
        // On failure the player's last error is shown.
        _msg = ok ? "Играет трек " + id : "Не получилось: " + MusicPlayer.LastError;
        Content.Invalidate();
    }

    private async Task Download()
    {
        int id = (int)_id.Value;
        _msg = "Скачиваю…"; Content.Invalidate();
        // The Progress is created on the UI thread here, so its messages update _msg on that
        // thread.
        var path = await MusicPlayer.EnsureAsync(id, new Progress<string>(s => { _msg = s; Content.Invalidate(); }));
        if (path != null)
        {
            var info = await ApiClient.SongInfoAsync(id);
            // If the info lookup fails, the name and artist picked for this ID, if any, are kept and
            // stored with it.
            if (info.Ok && info.Data != null) { SongName = info.Data.Name; SongArtist = info.Data.Artist; }
            // The song is stored even when no name is known, in which case name and artist are
            // empty.
            SongLibrary.Remember(id, SongName, SongArtist);
            _msg = "Готово: " + path;
        }
        else _msg = "Не вышло: " + MusicPlayer.LastError;
        Content.Invalidate();
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "МУЗЫКА ПО ID", "любой трек Newgrounds по номеру + встроенный саундтрек");
        using var f = Gd.Bold(11);
        Gd.Outlined(g, "ID трека", f, new RectangleF(40, 124, 300, 22), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
        Gd.Outlined(g, "Встроенные треки (работают офлайн)", f, new RectangleF(400, 124, 340, 22), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
        Gd.Outlined(g, "Треки с сайта (их заливают игроки)", f, new RectangleF(400, 316, 340, 22), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
        if (!string.IsNullOrEmpty(SongName))
            Gd.Outlined(g, SongName + (string.IsNullOrEmpty(SongArtist) ? "" : " — " + SongArtist), f, new RectangleF(400, 340, 340, 22), Gd.Neon, StringAlignment.Near, StringAlignment.Center, 2.2f);
        // The music folder path is shown so the user knows where downloads go.
        Gd.Outlined(g, "песни сохраняются в " + AppConfig.MusicDir, f, new RectangleF(40, 382, 680, 22), Color.FromArgb(200, 190, 210, 255), StringAlignment.Near, StringAlignment.Center, 2);
        if (!string.IsNullOrEmpty(_msg))
            Gd.Outlined(g, _msg, f, new RectangleF(40, 410, 680, 22), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
    }
}
