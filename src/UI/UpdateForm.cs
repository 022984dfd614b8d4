/*
 * Shows an available update's current and new version, notes and build date, with buttons to
 * update now, close, or turn off automatic updates and save that setting. Go hides the buttons and
 * runs Updater.DownloadAndApplyAsync with two progress reporters: one feeds the status line, the
 * other the bar fraction. Both trigger a repaint through Content.Invalidate, so OnRender always
 * draws the latest values. On success the application exits after a short pause. On failure the
 * buttons come back and _busy is cleared, so the user can retry.
 */
using System.Drawing.Drawing2D;
using GEO_DASH.Update;

namespace GEO_DASH.UI;

/// <summary>id 13: «есть обновление» + кнопка обновить/пропустить.</summary>
public class UpdateForm : GdForm
{
    readonly Updater.Info _info;
    /// <summary>
    /// Download fraction from 0 to 1, multiplied by the track width. With the 720-wide client the
    /// track is 600 wide, so 0.5 fills 300 pixels.
    /// </summary>
    double _bar;
    /// <summary>
    /// Set for the whole download. It blocks re-entry into Go and keeps the progress bar drawn.
    /// </summary>
    bool _busy;
    GdButton _bUpdate, _bLater, _bSkip;
    string _status = "";

    public UpdateForm(Updater.Info info)
    {
        _info = info;
        Text = "GEO DASH — Обновление";
        ClientSize = new Size(720, 460);
        BgA = Color.FromArgb(30, 125, 215);
        BgId = 13;
        GroundId = 1;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        _bUpdate = Add("ОБНОВИТЬ СЕЙЧАС", GdIcon.Download, 40, 360, 300, 60,
            Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100),
            async (s, e) => await Go());
        _bLater = Add("ПОЗЖЕ", GdIcon.Back, 356, 360, 160, 60,
            Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (s, e) => Close());
        _bSkip = Add("НЕ ПРЕДЛАГАТЬ", GdIcon.Cross, 532, 360, 148, 60,
            Color.FromArgb(200, 120, 120), Color.FromArgb(120, 40, 50),
            (s, e) => { AppConfig.Settings.AutoUpdate = false; AppConfig.Save(); Close(); });
    }

    async Task Go()
    {
        // A second click while a download is running does nothing.
        if (_busy) return;
        _busy = true;
        _bLater.Visible = _bSkip.Visible = _bUpdate.Visible = false;
        Status("Скачиваю обновление с GitHub…");
        // Progress<T> created here runs its callbacks through the UI thread's synchronization
        // context, so the handlers may touch form state.
        var textProgress = new Progress<string>(s => Status(s));
        var barProgress = new Progress<double>(v => { _bar = v; Content.Invalidate(); });
        bool ok = await Updater.DownloadAndApplyAsync(_info, textProgress, barProgress);
        // Forced to full whatever the outcome. After a failure, _bar > 0 keeps the bar visible
        // when the buttons return.
        _bar = 1;
        if (ok)
        {
            Status("Готово. Игра перезапустится с новой версией…");
            await Task.Delay(900);
            Application.Exit();
        }
        else
        {
            Status("Не вышло обновиться. Попробуй позже или скачай с сайта.");
            _bUpdate.Visible = true;
            _bLater.Visible = _bSkip.Visible = true;
            _busy = false;
        }
    }

    void Status(string s)
    {
        // Calls from other threads are re-posted to the UI thread, and any exception from
        // BeginInvoke is swallowed.
        if (InvokeRequired) { try { BeginInvoke(new Action(() => Status(s))); } catch { } return; }
        _status = s;
        Content.Invalidate();
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "ЕСТЬ ОБНОВЛЕНИЕ", "сервер онлайн — можно обновиться прямо сейчас");
        var card = new RectangleF(40, 110, ClientSize.Width - 80, 220);
        Gd.Plate(g, card, Color.FromArgb(38, 48, 96), Color.FromArgb(18, 22, 54));
        using (var vf = Gd.Title(18))
            Gd.Outlined(g, Updater.CurrentVersion + "   →   " + _info.version, vf,
                new RectangleF(card.X + 20, card.Y + 14, card.Width - 40, 34),
                Gd.Lime, StringAlignment.Near, StringAlignment.Center, 3);
        using (var nf = Gd.Bold(10.5f))
        {
            // Empty or whitespace-only notes are replaced with a generic fallback line.
            string notes = string.IsNullOrWhiteSpace(_info.notes) ? "Исправления и улучшения." : _info.notes;
            var nr = new RectangleF(card.X + 20, card.Y + 58, card.Width - 40, 110);
            using (var b = new SolidBrush(Color.FromArgb(230, 215, 225, 255)))
            using (var sf = new StringFormat { Trimming = StringTrimming.EllipsisWord })
                g.DrawString(notes, nf, b, nr, sf);
            if (!string.IsNullOrEmpty(_info.date))
                Gd.Outlined(g, "дата сборки: " + _info.date, nf,
                    new RectangleF(card.X + 20, card.Bottom - 54, card.Width - 40, 22),
                    Color.FromArgb(200, 180, 200, 240), StringAlignment.Near, StringAlignment.Center, 2);
        }
        // The bar appears once a download has started and stays drawn after it ends.
        if (_busy || _bar > 0)
        {
            var track = new RectangleF(card.X + 20, card.Bottom - 28, card.Width - 40, 18);
            using (var bg = new SolidBrush(Color.FromArgb(150, 10, 8, 26))) g.FillRectangle(bg, track);
            using (var fill = new LinearGradientBrush(track, Gd.Neon, Gd.Lime, LinearGradientMode.Horizontal))
                g.FillRectangle(fill, new RectangleF(track.X, track.Y, (float)(track.Width * _bar), track.Height));
            using (var pen = new Pen(Gd.Ink, 2.5f)) g.DrawRectangle(pen, track.X, track.Y, track.Width, track.Height);
        }
        if (!string.IsNullOrEmpty(_status))
            using (var font = Gd.Bold(10))
                Gd.Outlined(g, _status, font, new RectangleF(40, 336, ClientSize.Width - 80, 22),
                    Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
    }
}
