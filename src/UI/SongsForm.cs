/*
 * Lists the tracks that SongLibrary.Scan finds and shows them in a ListView. The user can play the
 * selected track in a loop, stop playback, download a new track by numeric ID, delete a downloaded
 * track or rescan the folder. _data and the list rows are kept in the same order, so a selected
 * row index is used directly as an index into _data. Status text goes into _msg and OnRender draws
 * it along with the track count and total size, so each change to _msg or _data is followed by a
 * repaint request.
 */
using GEO_DASH.Audio;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>
/// Панель "песни": всё, что лежит в папке songs. Можно послушать, скачать
/// новый трек по ID с Newgrounds или удалить лишний.
/// </summary>
public class SongsForm : GdForm
{
    private readonly ListView _list;
    /// <summary>
    /// Holds the last scan result. Sel and OnRender both read it, and only Reload replaces it.
    /// </summary>
    private List<SongLibrary.Entry> _data = new();
    /// <summary>
    /// Status line drawn at the bottom of the form. When it is empty, nothing is drawn there.
    /// </summary>
    private string _msg = "";

    public SongsForm()
    {
        Text = "GEO DASH — Мои песни";
        ClientSize = new Size(960, 660);
        BgA = Color.FromArgb(200, 60, 170);
        BgId = 12;
        GroundId = 6;

        _list = new ListView
        {
            Left = 30,
            Top = 120,
            Width = ClientSize.Width - 60,
            Height = 380,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            BackColor = Color.FromArgb(20, 16, 46),
            ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle,
            Font = Gd.Bold(10.5f)
        };
        _list.Columns.Add("ID", 110);
        _list.Columns.Add("Название", 330);
        _list.Columns.Add("Исполнитель", 220);
        _list.Columns.Add("Размер", 110);
        _list.Columns.Add("Тип", 110);
        // Double-clicking a row does the same as the play button.
        _list.DoubleClick += async (_, _) => await Play();
        Host(_list);

        // Buttons are laid out left to right, and x advances by each button's width plus gap,
        // giving 30, 212, 344, 546 and 708. The last button is 150 wide, so it ends at 858, inside
        // the 960 client width.
        int rowY = 520, x = 30;
        const int bw = 170, gap = 12;

        Add("ПРОСЛУШАТЬ", GdIcon.Play, x, rowY, bw, 52, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100),
            async (_, _) => await Play());
        x += bw + gap;

        Add("СТОП", GdIcon.Cross, x, rowY, 120, 52, Color.FromArgb(180, 150, 210), Color.FromArgb(90, 60, 145),
            (_, _) => MusicPlayer.Stop());
        x += 120 + gap;

        Add("СКАЧАТЬ ПО ID", GdIcon.Download, x, rowY, bw + 20, 52, Color.FromArgb(120, 200, 255), Color.FromArgb(25, 95, 185),
            async (_, _) => await DownloadNew());
        x += bw + 20 + gap;

        Add("УДАЛИТЬ", GdIcon.Trash, x, rowY, bw - 20, 52, Color.FromArgb(240, 120, 120), Color.FromArgb(150, 40, 50),
            (_, _) => Remove());
        x += bw - 20 + gap;

        Add("ОБНОВИТЬ", GdIcon.Refresh, x, rowY, bw - 20, 52, Color.FromArgb(150, 170, 220), Color.FromArgb(60, 70, 140),
            (_, _) => Reload());

        Add("НАЗАД", GdIcon.Back, 30, ClientSize.Height - 70, 160, 50, Color.FromArgb(170, 170, 200), Color.FromArgb(70, 70, 110),
            (_, _) => Close());

        // The list is filled when the form loads, not in the constructor. Closing the form stops
        // the music so playback does not outlive the window.
        Load += (_, _) => Reload();
        FormClosed += (_, _) => MusicPlayer.Stop();
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selected index lies past the end of _data.
    /// Every caller treats null as "do nothing".
    /// </summary>
    private SongLibrary.Entry? Sel
        => _list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _data.Count
            ? _data[_list.SelectedIndices[0]]
            : null;

    private void Reload()
    {
        _data = SongLibrary.Scan();
        // BeginUpdate and EndUpdate batch all the item additions into a single redraw of the list.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var e in _data)
        {
            // Built-in tracks show the bare ID in lime text. Downloaded tracks get a # prefix, so
            // 42 shows as #42.
            var it = new ListViewItem(e.BuiltIn ? e.Id.ToString() : "#" + e.Id);
            it.SubItems.Add(e.Name);
            it.SubItems.Add(string.IsNullOrEmpty(e.Artist) ? "—" : e.Artist);
            it.SubItems.Add(e.SizeText);
            it.SubItems.Add(e.BuiltIn ? "встроенная" : "Newgrounds");
            if (e.BuiltIn)
            {
                it.ForeColor = Gd.Lime;
            }
            _list.Items.Add(it);
        }
        _list.EndUpdate();
        // Selecting the first row when nothing is selected gives the buttons a target right away.
        if (_list.Items.Count > 0 && _list.SelectedIndices.Count == 0)
        {
            _list.Items[0].Selected = true;
        }
        // OnRender reads _data for the count and size, so the painted surface is refreshed as
        // well.
        Content.Invalidate();
    }

    /// <summary>Включить выбранный трек по кругу, не блокируя окно.</summary>
    private async Task Play()
    {
        var e = Sel;
        if (e == null)
        {
            return;
        }
        _msg = "Играет: " + e.Name;
        Content.Invalidate();
        // The call is awaited so the UI thread stays free while playback starts.
        await MusicPlayer.PlayAsync(e.Id, 0, 1, loop: true);
    }

    private async Task DownloadNew()
    {
        var s = GdDialog.Prompt(this, "Скачать песню", "ID трека на Newgrounds:", "");
        // Only a positive integer after trimming is accepted: " 42 " becomes 42, while empty
        // input, "0", "-5" or "abc" return without any message.
        if (string.IsNullOrWhiteSpace(s) || !int.TryParse(s.Trim(), out int id) || id <= 0)
        {
            return;
        }

        _msg = "Скачиваю трек #" + id + "…";
        Content.Invalidate();
        // A Progress<T> created on the UI thread posts its reports back through that thread's
        // synchronization context. The lambda therefore runs on the UI thread, where it updates
        // _msg and repaints.
        var p = new Progress<string>(m =>
        {
            _msg = m;
            Content.Invalidate();
        });
        var path = await MusicPlayer.EnsureAsync(id, p);
        // A null path means the download failed, and MusicPlayer.LastError supplies the reason
        // shown to the user.
        if (path == null)
        {
            _msg = "Не вышло: " + MusicPlayer.LastError;
            Content.Invalidate();
            return;
        }

        // подтянем название, чтобы в списке было человеческое имя
        var info = await ApiClient.SongInfoAsync(id);
        // A failed name lookup is not treated as an error here. The track is already on disk and
        // simply has no remembered name.
        if (info.Ok && info.Data != null)
        {
            SongLibrary.Remember(id, info.Data.Name, info.Data.Artist);
        }

        _msg = "Трек #" + id + " в папке songs";
        // Reload rescans the folder so the new file appears. _msg is left as set and shows up in
        // the repaint.
        Reload();
    }

    private void Remove()
    {
        var e = Sel;
        if (e == null)
        {
            return;
        }

        // Built-in tracks are refused before the confirmation dialog is shown.
        if (e.BuiltIn)
        {
            _msg = "Встроенные треки не удаляются — они нужны основным уровням";
            Content.Invalidate();
            return;
        }

        if (!GdDialog.Confirm(this, "Мои песни", "Удалить «" + e.Name + "»?"))
        {
            return;
        }

        // Playback is stopped first because the track being deleted may be the one that is
        // playing.
        MusicPlayer.Stop();
        try
        {
            File.Delete(e.Path);
        }
        catch (Exception ex)
        {
            // A failed delete only sets the status text. Reload still runs, so the list matches
            // what is actually on disk.
            _msg = ex.Message;
        }
        Reload();
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "МОИ ПЕСНИ", "скачанное лежит в " + AppConfig.MusicDir);
        using var f = Gd.Bold(10.5f);
        // Sizes are summed in bytes and shown in megabytes with one decimal, so 3670016 bytes
        // shows as 3.5.
        long total = 0;
        foreach (var e in _data)
        {
            total += e.Size;
        }
        Gd.Outlined(g, $"всего: {_data.Count}   ·   {total / 1024.0 / 1024.0:0.0} МБ",
            f, new RectangleF(30, 96, 500, 22), Gd.Paper);
        if (!string.IsNullOrEmpty(_msg))
        {
            // The status line starts at x 210, to the right of the 160-wide back button placed at
            // x 30.
            Gd.Outlined(g, _msg, f, new RectangleF(210, ClientSize.Height - 64, ClientSize.Width - 240, 24), Gd.Gold);
        }
    }
}
