/*
 * Builds a menu window with six large buttons in two rows of three and a back button. One button
 * creates a new level; the other five open library dialogs modally. Reload recounts the local
 * library into five counter fields, first on Load and again after every dialog closes, so the
 * figures reflect whatever the dialog changed. OnRender draws those counters as a five-cell strip
 * under the header.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GEO_DASH.Core;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>
/// Editor menu: six big creation/library buttons, plus counters so the
/// player sees at a glance how big their library already is.
/// </summary>
public class EditorMenuForm : GdForm
{
    /// <summary>
    /// Counters filled only by Reload and read by OnRender, so they show zero until the first Load.
    /// </summary>
    private int _mine, _copies, _saved, _songs, _published;

    public EditorMenuForm()
    {
        Text = "GEO DASH — Editor";
        ClientSize = new Size(1060, 700);
        BgA = Color.FromArgb(235, 130, 20); BgId = 5; GroundId = 4;

        const int w = 250, h = 150, gap = 22;
        // Centers the three-button row: 1060 / 2 - (250 * 3 + 22 * 2) / 2 = 530 - 397 = 133, so
        // the row spans x 133 to 927.
        int left = ClientSize.Width / 2 - (w * 3 + gap * 2) / 2;
        int top = 186;
        Big("СОЗДАТЬ", "новый уровень с нуля", GdIcon.Plus,
            left, top, w, h, Color.FromArgb(120, 255, 170),
            Color.FromArgb(20, 150, 100), (s, e) => Create());
        Big("МОИ УРОВНИ", "править и публиковать", GdIcon.Edit,
            left + w + gap, top, w, h, Color.FromArgb(255, 180, 70),
            Color.FromArgb(175, 95, 10), (s, e) => Open(new MyLevelsForm(false)));
        Big("СКОПИРОВАННЫЕ", "копии уровней", GdIcon.Copy,
            left + (w + gap) * 2, top, w, h, Color.FromArgb(200, 160, 255),
            Color.FromArgb(100, 55, 185), (s, e) => Open(new MyLevelsForm(true)));

        // The second row starts at 186 + 150 + 22 = 358.
        top += h + gap;
        Big("СОХРАНЁННЫЕ", "скачанные уровни", GdIcon.Download,
            left, top, w, h, Color.FromArgb(120, 230, 160),
            Color.FromArgb(30, 130, 80), (s, e) => Open(new LevelListForm(LevelListMode.Saved)));
        Big("МОИ ПЕСНИ", "что уже скачано", GdIcon.Music,
            left + w + gap, top, w, h, Color.FromArgb(255, 150, 215),
            Color.FromArgb(160, 40, 120), (s, e) => Open(new SongsForm()));
        Big("ОБЩИЙ СПИСОК", "все уровни одним списком", GdIcon.Search,
            left + (w + gap) * 2, top, w, h, Color.FromArgb(140, 200, 255),
            Color.FromArgb(35, 95, 190), (s, e) => Open(new LevelListForm(LevelListMode.My)));

        Add("НАЗАД", GdIcon.Back, 24, ClientSize.Height - 86, 170, 52,
            Color.FromArgb(170, 170, 200), Color.FromArgb(70, 70, 110), (s, e) => Close(), "");

        Load += (s, e) => Reload();
    }

    private GdButton Big(string text, string sub, GdIcon icon,
        int x, int y, int w, int h, Color c1, Color c2, EventHandler click)
    {
        var b = new GdButton { Icon = icon, Caption = text, Sub = sub,
            Left = x, Top = y, Width = w, Height = h, Color1 = c1, Color2 = c2,
            Radius = 20f };
        b.Click += click;
        return Host(b);
    }

    private void Reload()
    {
        var all = LocalStore.MyLevels();
        _mine = all.Count(l => !l.Settings.IsCopy);
        _copies = all.Count(l => l.Settings.IsCopy);
        // Counted separately from own and copied levels, so a published level also appears in one
        // of those two totals.
        _published = all.Count(l => l.Settings.ServerId > 0);
        _saved = LocalStore.SavedLevels().Count;
        try
        {
            // The match is case-sensitive, so files ending in ".MP3" are not counted, and any
            // exception from listing the folder shows zero songs.
            _songs = Directory.GetFiles(AppConfig.MusicDir)
                .Count(f => f.EndsWith(".mp3") || f.EndsWith(".wav"));
        }
        catch { _songs = 0; }
        Content.Invalidate();
    }

    private void Create()
    {
        // The name is numbered from the current count plus one, so four existing levels give
        // "Уровень 5".
        var lvl = new LevelData { Settings = { Name = "Уровень " + (LocalStore.MyLevels(false).Count + 1), Author = AppConfig.Settings.UserName } };
        // Saved before the editor opens, so the new level stays in the store even if the editor is
        // closed without changes.
        LocalStore.SaveMyLevel(lvl);
        using (var f = new EditorForm(lvl))
            f.ShowDialog(this);
        Reload();
    }

    private void Open(Form f)
    {
        // Open takes ownership of the passed form and disposes it once the modal dialog closes.
        using (f) f.ShowDialog(this);
        Reload();
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "EDITOR", "создать, изменить и опубликовать уровень");

        // Library summary as a strip under the header.
        var box = new RectangleF(ClientSize.Width / 2f - 330f, 104f, 660f, 62f);
        Gd.Glass(g, box, 16f);
        string[] stats = { $"своих: {_mine}", $"копий: {_copies}",
                           $"опубликовано: {_published}", $"скачано: {_saved}",
                           $"песен: {_songs}" };
        using var f = Gd.Bold(11.5f);
        // Each of the five cells is 660 / 5 = 132 pixels wide.
        float cell = box.Width / stats.Length;
        for (int i = 0; i < stats.Length; i++)
            Gd.Outlined(g, stats[i], f,
                new RectangleF(box.X + cell * i, box.Y + 19, cell, 24),
                i == 2 ? Gd.Lime : Gd.Paper,
                StringAlignment.Center, StringAlignment.Center, 2.4f);
    }
}
