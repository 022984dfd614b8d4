/*
 * Shows the current daily or weekly level, with buttons to switch between them, play it or save it
 * for offline use. Reload fetches both entries once when the form loads. The DAILY and WEEKLY
 * buttons only flip _weeklySelected and repaint, and Cur turns that flag into the level that Play
 * and Save act on. Both go through LocalStore.DownloadAsync, which reports progress into _msg, so
 * the status line follows the download. OnRender draws the selected entry from the same flag.
 */
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>DAILY/WEEKLY — уровень дня / недели. Скачивается автоматически, играется офлайн.</summary>
public sealed class DailyForm : GdForm
{
    /// <summary>
    /// Either entry stays null when its request returns no data, and OnRender then shows a
    /// placeholder.
    /// </summary>
    private DailyDto? _daily, _weekly;
    private bool _weeklySelected;
    private string _msg = "";

    public DailyForm()
    {
        Text = "GEO DASH — Daily / Weekly";
        ClientSize = new Size(900, 600);
        BgA = Color.FromArgb(160, 60, 220);
        BgId = 16; GroundId = 7;

        Add("DAILY", GdIcon.Daily, 60, 110, 220, 56, Color.FromArgb(120, 200, 255), Color.FromArgb(30, 90, 190),
            (_, _) => { _weeklySelected = false; Content.Invalidate(); });
        Add("WEEKLY", GdIcon.Weekly, 300, 110, 220, 56, Color.FromArgb(220, 150, 255), Color.FromArgb(120, 50, 190),
            (_, _) => { _weeklySelected = true; Content.Invalidate(); });
        Add("ИГРАТЬ", GdIcon.Play, 60, ClientSize.Height - 90, 250, 60, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), async (_, _) => await Play());
        Add("СОХРАНИТЬ ОФЛАЙН", GdIcon.Download, 326, ClientSize.Height - 90, 250, 60, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), async (_, _) => await Save());
        Add("НАЗАД", GdIcon.Back, 600, ClientSize.Height - 90, 230, 60, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => Close());

        Load += async (_, _) => await Reload();
    }

    private async Task Reload()
    {
        _msg = "Загружаю…"; Content.Invalidate();
        var d = await ApiClient.DailyAsync();
        // The two requests run one after the other. The offline note appears when either answer
        // came from cache.
        var w = await ApiClient.WeeklyAsync();
        _daily = d.Data; _weekly = w.Data;
        _msg = d.FromCache || w.FromCache ? "Офлайн: последние скачанные" : "";
        Content.Invalidate();
    }

    /// <summary>
    /// Null when no entry is loaded for the chosen period or the entry carries no level. In that
    /// case Play and Save return without doing anything.
    /// </summary>
    private LevelDto? Cur => (_weeklySelected ? _weekly : _daily)?.Level;

    private async Task Play()
    {
        var level = Cur;
        if (level == null) return;
        // A Progress created here posts its reports back to the UI thread, so the callback sets
        // _msg and invalidates on that thread.
        var data = await LocalStore.DownloadAsync(level.Id, true, new Progress<string>(s => { _msg = s; Content.Invalidate(); }));
        if (data == null) { _msg = "Нет сети и уровень не сохранён офлайн"; Content.Invalidate(); return; }
        Audio.MusicPlayer.Stop();
        // Music is stopped before the game opens. GameForm gets data.DeepClone() instead of the
        // downloaded object and runs modally until closed.
        using (var f = new GameForm(data.DeepClone(), false, false)) f.ShowDialog(this);
        _msg = "";
        Content.Invalidate();
    }

    private async Task Save()
    {
        var level = Cur;
        if (level == null) return;
        var data = await LocalStore.DownloadAsync(level.Id, true, new Progress<string>(s => { _msg = s; Content.Invalidate(); }));
        // Save uses the same download call as Play and only reports whether a level came back.
        _msg = data != null ? "Сохранено в SAVED" : "Нет сети и уровень не сохранён офлайн"; Content.Invalidate();
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, _weeklySelected ? "УРОВЕНЬ НЕДЕЛИ" : "УРОВЕНЬ ДНЯ", "скачиваются автоматически и играются без интернета");
        var d = _weeklySelected ? _weekly : _daily;
        var box = new RectangleF(60, 190, ClientSize.Width - 120, 280);
        Gd.Plate(g, box, Color.FromArgb(46, 34, 92), Color.FromArgb(22, 16, 52), 20, 4);

        if (d?.Level == null)
        {
            using var f = Gd.Bold(13f);
            Gd.Outlined(g, "Уровень не назначен (или нет связи с сервером)", f, box, Gd.Gold, StringAlignment.Center, StringAlignment.Center, 2.6f);
            return;
        }
        var level = d.Level;
        var face = new RectangleF(box.X + 30, box.Y + 60, 110, 110);
        Gd.DrawFace(g, face, (Difficulty)level.Difficulty);
        using (var f = Gd.Title(24f))
            Gd.Outlined(g, level.Name, f, new RectangleF(box.X + 170, box.Y + 26, box.Width - 200, 40), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 3.6f);
        using (var f = Gd.Bold(11f))
        {
            Gd.Outlined(g, "автор: " + level.Author, f, new RectangleF(box.X + 172, box.Y + 72, 400, 22), Gd.Neon, StringAlignment.Near, StringAlignment.Center, 2.2f);
            Gd.Outlined(g, $"сложность: {Difficulties.Label((Difficulty)level.Difficulty)}   ★ {level.Stars}   ♥ {level.Likes}   ↓ {level.Downloads}", f, new RectangleF(box.X + 172, box.Y + 98, 600, 22), Color.FromArgb(220, 210, 225, 255), StringAlignment.Near, StringAlignment.Center, 2.2f);
            // A negative SongId marks the built-in track. Otherwise the number and name are shown.
            Gd.Outlined(g, "музыка: " + (level.SongId < 0 ? "встроенная" : "#" + level.SongId + " " + level.SongName), f, new RectangleF(box.X + 172, box.Y + 124, 600, 22), Color.FromArgb(220, 210, 225, 255), StringAlignment.Near, StringAlignment.Center, 2.2f);
            // Negative values are clamped to zero. Seconds are dropped, so 93784 seconds shows as
            // 1д 2ч 3м.
            var ts = TimeSpan.FromSeconds(Math.Max(0L, d.SecondsLeft));
            Gd.Outlined(g, $"сменится через {ts.Days}д {ts.Hours}ч {ts.Minutes}м", f, new RectangleF(box.X + 172, box.Y + 156, 600, 22), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
            Gd.Outlined(g, LocalStore.IsSaved(level.Id) ? "✔ сохранён офлайн" : "не сохранён офлайн", f, new RectangleF(box.X + 172, box.Y + 184, 600, 22), LocalStore.IsSaved(level.Id) ? Gd.Lime : Color.FromArgb(220, 180, 180, 200), StringAlignment.Near, StringAlignment.Center, 2.2f);
            // The status line is drawn only in this branch, so it is not shown while no level is
            // available.
            if (!string.IsNullOrEmpty(_msg)) Gd.Outlined(g, _msg, f, new RectangleF(60, box.Bottom + 10, 700, 24), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
        }
    }
}
