/*
 * Builds the Creator hub: a centered grid of twelve large tiles, four columns by three rows, plus
 * a back button. Each tile opens another form as a modal dialog through Open, which plays a click,
 * shows the child form until it closes, disposes it and repaints. The repaint matters because
 * OnRender reads live state, the server's online flag and the length of the local send queue.
 * Either may have changed while the child form was open.
 */
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>
/// CREATOR: онлайн-уровни, поиск, рейтинг, друзья и игроки;
/// локально — скачанные уровни (SAVED) и редактор.
/// </summary>
public sealed class CreatorForm : GdForm
{
    public CreatorForm()
    {
        Text = "GEO DASH — Creator";
        ClientSize = new Size(1060, 680);
        BgA = Color.FromArgb(0, 160, 195);
        BgId = 3; GroundId = 5;

        int bw = 230, bh = 120, gapX = 24, gapY = 22;
        // Centers the grid: four tiles of 230 plus three gaps of 24 make 992 pixels, so x0 = 530 -
        // 496 = 34.
        int x0 = ClientSize.Width / 2 - (bw * 4 + gapX * 3) / 2;
        int y0 = 150;

        // Places a tile by grid cell. For column 1, row 1 that gives x = 34 + 254 = 288 and y =
        // 150 + 142 = 292, each step being the tile size plus its gap.
        GdButton Tile(int col, int row, string text, GdIcon ic, Color c1, Color c2, EventHandler h, string sub = "")
        {
            var b = Add(text, ic, x0 + col * (bw + gapX), y0 + row * (bh + gapY), bw, bh, c1, c2, h, sub);
            b.FontSize = 13f;
            return b;
        }

        // скачанные офлайн (остаётся локальным)
        Tile(0, 0, "SAVED", GdIcon.Download, Color.FromArgb(120, 230, 160), Color.FromArgb(30, 130, 80), (_, _) => Open(new LevelListForm(LevelListMode.Saved)), "скачанные уровни");

        // всё на сервере
        Tile(1, 0, "SEARCH", GdIcon.Search, Color.FromArgb(90, 180, 255), Color.FromArgb(20, 80, 180), (_, _) => Open(new SearchForm(SearchMode.Levels)), "по имени и по ID");
        Tile(2, 0, "DAILY", GdIcon.Daily, Color.FromArgb(150, 200, 255), Color.FromArgb(40, 90, 190), (_, _) => Open(new DailyForm()), "уровень дня");
        // DAILY and WEEKLY build the same DailyForm. The choice between the two is made with that
        // form's own buttons.
        Tile(3, 0, "WEEKLY", GdIcon.Weekly, Color.FromArgb(210, 140, 255), Color.FromArgb(110, 40, 180), (_, _) => Open(new DailyForm()), "уровень недели");
        Tile(0, 1, "FEATURED", GdIcon.Star, Color.FromArgb(255, 210, 90), Color.FromArgb(170, 110, 10), (_, _) => Open(new SearchForm(SearchMode.Featured)), "отобранные уровни");
        Tile(1, 1, "EPIC", GdIcon.Admin, Color.FromArgb(255, 130, 230), Color.FromArgb(160, 40, 140), (_, _) => Open(new SearchForm(SearchMode.Epic)), "лучшее из лучшего");
        Tile(2, 1, "USERS", GdIcon.Friends, Color.FromArgb(255, 150, 200), Color.FromArgb(160, 50, 110), (_, _) => Open(new SearchForm(SearchMode.Users)), "поиск игроков");
        Tile(3, 1, "TOP", GdIcon.Profile, Color.FromArgb(160, 180, 230), Color.FromArgb(60, 80, 150), (_, _) => Open(new SearchForm(SearchMode.Top)), "таблица лидеров");
        Tile(0, 2, "MY LEVELS", GdIcon.Edit, Color.FromArgb(255, 170, 60), Color.FromArgb(180, 90, 10), (_, _) => Open(new EditorMenuForm()), "редактор уровней");
        Tile(1, 2, "ONLINE", GdIcon.Online, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), (_, _) => Open(new OnlineForm()), "все уровни игроков");
        Tile(2, 2, "FRIENDS", GdIcon.Friends, Color.FromArgb(255, 170, 210), Color.FromArgb(150, 50, 110), (_, _) => Open(new FriendsForm()), "друзья и запросы");
        Tile(3, 2, "ACCOUNT", GdIcon.Profile, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190), (_, _) => Open(new ProfileForm(AppConfig.Settings.UserName)), "профиль и статистика");

        Add("НАЗАД", GdIcon.Back, 24, ClientSize.Height - 78, 180, 54, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => Close());
    }

    private void Open(Form f)
    {
        Audio.Sfx.Play("click");
        // The using block disposes the child form once ShowDialog returns, so each click builds a
        // fresh instance.
        using (f) f.ShowDialog(this);
        Content.Invalidate();
    }

    private string _hint = "";

    protected override void OnRender(Graphics g)
    {
        Header(g, "CREATOR", ApiClient.Online ? "сервер онлайн — уровни, поиск и игроки доступны" : "офлайн — работают SAVED и мои уровни");
        // The queue count line is drawn only while LocalStore.Queue holds items.
        if (LocalStore.Queue.Count > 0)
            using (var f = Gd.Bold(10f))
                Gd.Outlined(g, "в очереди на отправку: " + LocalStore.Queue.Count, f, new RectangleF(24, ClientSize.Height - 36, 420, 22), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2f);
        if (!string.IsNullOrEmpty(_hint))
            using (var f = Gd.Bold(10f))
                Gd.Outlined(g, _hint, f, new RectangleF(240, ClientSize.Height - 60, 700, 22), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2f);
    }
}
