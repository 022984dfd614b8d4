/*
 * Edits the shared AppConfig.Settings through text fields, two volume sliders, a frame-rate combo
 * and check boxes, each filled from the current settings in the constructor. Nothing is written
 * back until Save copies every control into that same object, persists it and applies the volumes.
 * CheckUpdate asks Updater for release info, compares versions, and after confirmation downloads
 * and exits when applying succeeds. Status text in _msg is drawn by OnRender.
 */
using GEO_DASH.Audio;
using GEO_DASH.Update;

namespace GEO_DASH.UI;

public class SettingsForm : GdForm
{
    private readonly TextBox _host;
    private readonly TextBox _port;
    private readonly TextBox _site;
    private readonly TrackBar _music;
    private readonly TrackBar _sfx;
    private readonly CheckBox _fps;
    private readonly CheckBox _hit;
    private readonly CheckBox _auto;
    private readonly CheckBox _offline;
    private readonly CheckBox _full;
    private readonly ComboBox _fpsCap;
    private string _msg = "";

    public SettingsForm()
    {
        Text = "GEO DASH — Настройки";
        ClientSize = new Size(820, 640);
        BgA = Color.FromArgb(70, 75, 205);
        BgId = 14;
        GroundId = 8;

        // The same settings object Save later writes into; here it only supplies starting values.
        var s = AppConfig.Settings;

        _host = TextField(110, s.ServerHost);
        _port = TextField(150, s.ServerPort.ToString(), 120);
        _site = TextField(190, s.SiteUrl, 380);
        _music = Slider(230, s.MusicVolume);
        _sfx = Slider(286, s.SfxVolume);
        _fpsCap = new ComboBox
        {
            Left = 280,
            Top = 344,
            Width = 120,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper,
            FlatStyle = FlatStyle.Flat
        };
        _fpsCap.Items.AddRange(new object[] { "60", "75", "120", "144", "240" });
        // Selection matches by string, so a stored rate not in the list leaves the index at −1 and
        // the check below falls back to "60".
        _fpsCap.SelectedItem = s.Fps.ToString();
        if (_fpsCap.SelectedIndex < 0)
        {
            _fpsCap.SelectedIndex = 0;
        }

        Host(_fpsCap);
        _fps = Toggle(380, "показывать FPS", s.ShowFps);
        _hit = Toggle(408, "показывать хитбоксы", s.ShowHitboxes);
        _auto = Toggle(436, "автообновление игры с GitHub", s.AutoUpdate);
        _offline = Toggle(464, "автоматически качать офлайн-уровни и музыку в assets", s.OfflineAutoDownload);
        _full = Toggle(492, "запускать игру в полноэкранном режиме", s.Fullscreen);

        Add("СОХРАНИТЬ", GdIcon.Save, 280, 530, 200, 50, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100),
            (_, _) => Save());
        Add("ПРОВЕРИТЬ ОБНОВЛЕНИЕ", GdIcon.Download, 492, 530, 240, 50, Color.FromArgb(120, 220, 255),
            Color.FromArgb(20, 110, 180), async (_, _) => await CheckUpdate());
        Add("НАЗАД", GdIcon.Back, 40, 530, 200, 50, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110),
            (_, _) => Close());

        return;

        // Local helper: puts a check box at x 280 and the given y, hosts it and returns it so the
        // constructor can keep it in a field.
        CheckBox Toggle(int y, string t, bool v)
        {
            var c = new CheckBox
            {
                Left = 280,
                Top = y,
                Width = 420,
                Text = t,
                Checked = v,
                ForeColor = Gd.Paper,
                BackColor = Color.Transparent,
                Font = Gd.Bold(10),
                FlatStyle = FlatStyle.Flat
            };
            Host(c);
            return c;
        }

        // Settings keep volume as 0–1 while the slider runs 0–100: 0.75 becomes 75, 1.3 is clamped
        // to 100, and 0.456 truncates to 45.
        TrackBar Slider(int y, double v)
        {
            var t = new TrackBar
            {
                Left = 276,
                Top = y,
                Width = 280,
                Minimum = 0,
                Maximum = 100,
                Value = (int)Math.Clamp(v * 100.0, 0, 100),
                TickFrequency = 10,
                BackColor = Gd.Deep
            };
            Host(t);
            return t;
        }
    }

    private void Save()
    {
        var s = AppConfig.Settings;
        s.ServerHost = _host.Text.Trim();
        // Text that is not a whole number falls back to 37534; any integer that parses, including
        // 0 or a negative, is stored as typed.
        s.ServerPort = int.TryParse(_port.Text.Trim(), out int p) ? p : 37534;
        s.SiteUrl = _site.Text.Trim();
        // Back to the 0–1 range, e.g. slider 45 gives 0.45.
        s.MusicVolume = _music.Value / 100.0;
        s.SfxVolume = _sfx.Value / 100.0;
        // With a drop-down list the Text is the chosen item, so the 60 fallback only matters if
        // nothing is selected.
        s.Fps = int.TryParse(_fpsCap.Text, out int f) ? f : 60;
        s.ShowFps = _fps.Checked;
        s.ShowHitboxes = _hit.Checked;
        s.AutoUpdate = _auto.Checked;
        s.OfflineAutoDownload = _offline.Checked;
        s.Fullscreen = _full.Checked;
        // Only the two volumes are pushed to MusicPlayer and Sfx right after saving; the other
        // settings are just stored.
        AppConfig.Save();
        MusicPlayer.SetVolume(s.MusicVolume);
        Sfx.Volume = (float)s.SfxVolume;
        _msg = "Сохранено. Папка данных: " + AppConfig.DataDir;
        Content.Invalidate();
    }

    /// <summary>
    /// Three exits: no info, no newer version, or an update. Download progress text goes to _msg,
    /// numeric progress only redraws, and the app exits only when applying reports success.
    /// </summary>
    private async Task CheckUpdate()
    {
        _msg = "Проверяю GitHub…";
        Content.Invalidate();
        var info = await Updater.CheckAsync();
        if (info == null)
        {
            _msg = "Не удалось получить update.json";
            Content.Invalidate();
            return;
        }

        if (!Updater.IsNewer(info.version, Updater.CurrentVersion))
        {
            _msg = "У тебя последняя версия (" + Updater.CurrentVersion + ")";
            Content.Invalidate();
            return;
        }

        if (GdDialog.Confirm(this, "Обновление", "Есть версия " + info.version + ". Обновить?"))
        {
            bool ok = await Updater.DownloadAndApplyAsync(info, new Progress<string>(x =>
            {
                _msg = x;
                Content.Invalidate();
            }), new Progress<double>(_ => Content.Invalidate()));
            if (ok)
            {
                Application.Exit();
            }
        }
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "НАСТРОЙКИ", "данные игры: " + AppConfig.DataDir);
        using var f = Gd.Bold(11);
        // Labels sit at x 40, a few pixels below each control's top so they line up, e.g. host
        // label 112 against the field at 110.
        void L(string t, int y) => Gd.Outlined(g, t, f, new RectangleF(40, y, 230, 24), Gd.Paper,
            StringAlignment.Near, StringAlignment.Center, 2.2f);
        L("сервер (хост)", 112);
        L("сервер (порт)", 152);
        L("сайт", 192);
        L("громкость музыки", 236);
        L("громкость эффектов", 292);
        L("ограничение FPS", 346);
        if (!string.IsNullOrEmpty(_msg))
        {
            Gd.Outlined(g, _msg, f, new RectangleF(40, 596, ClientSize.Width - 80, 24), Gd.Gold,
                StringAlignment.Near, StringAlignment.Center, 2.2f);
        }
    }

    /// <summary>
    /// Shared builder for the three text fields; default width is 240, the port uses 120 and the
    /// site 380.
    /// </summary>
    private TextBox TextField(int y, string val, int w = 240)
    {
        var t = new TextBox
        {
            Left = 280,
            Top = y,
            Width = w,
            Text = val,
            Font = Gd.Bold(11),
            BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle
        };
        Host(t);
        return t;
    }
}
