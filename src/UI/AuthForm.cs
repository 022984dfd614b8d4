/*
 * Login and registration dialog that Ensure shows modally; Ensure then returns Allowed. When the
 * form is shown, AutoAsync checks the saved login with MeAsync. On success it stores the returned
 * name and admin flag and closes. If ApiClient.Online is false it still lets play continue
 * offline. On any other failure it clears the token and waits for a manual login. Go does manual
 * login or registration and saves the returned token. _busy and _msg together control whether the
 * two main buttons are enabled and how OnRender colours the status text.
 */
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>Вход/регистрация. Если сервер недоступен — можно играть офлайн.</summary>
public class AuthForm : GdForm
{
    private readonly TextBox _name, _pass;
    private readonly GdButton _login, _reg, _offline, _retry;
    /// <summary>
    /// Set to true only in Allow and back to false by the exit button; closing the window any other
    /// way leaves the default false.
    /// </summary>
    public bool Allowed { get; private set; }

    private string _msg = "Проверяю вход…";
    /// <summary>
    /// Starts true, so pressing Enter in the password box does nothing until the first AutoAsync
    /// check has cleared it.
    /// </summary>
    private bool _busy = true;

    public AuthForm()
    {
        Text = "GEO DASH — Вход";
        ClientSize = new Size(720, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BgA = Gd.BgBlue; BgId = 1; GroundId = 1;

        _name = Field(230, 232, AppConfig.Settings.UserName);
        _pass = Field(230, 292, "", pass: true);

        _login = Add("ВОЙТИ", GdIcon.Check, 230, 350, 125, 54,
            Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100),
            async (_, _) => await Go(false));
        _reg = Add("РЕГИСТРАЦИЯ", GdIcon.Plus, 365, 350, 125, 54,
            Color.FromArgb(120, 200, 255), Color.FromArgb(25, 95, 190),
            async (_, _) => await Go(true));

        _retry = Add("ПОВТОРИТЬ", GdIcon.Refresh, 230, 414, 125, 46,
            Color.FromArgb(170, 175, 215), Color.FromArgb(70, 76, 130),
            async (_, _) => await AutoAsync());
        _offline = Add("ИГРАТЬ ОФЛАЙН", GdIcon.Download, 365, 414, 125, 46,
            Color.FromArgb(255, 200, 90), Color.FromArgb(170, 115, 10),
            (_, _) => Allow("офлайн"));
        // Stays hidden until Go finds the server unreachable while a saved login exists.
        _offline.Visible = false;

        Add("ВЫХОД", GdIcon.Cross, 24, ClientSize.Height - 72, 140, 48,
            Color.FromArgb(220, 120, 120), Color.FromArgb(140, 40, 50),
            (_, _) => { Allowed = false; Close(); });

        // The _busy guard stops Enter from starting a second login while one is running.
        _pass.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter && !_busy) await Go(false); };
        // Runs on Shown, not in the constructor, so the window is visible before the network call
        // starts.
        Shown += async (_, _) => await AutoAsync();
    }

    private TextBox Field(int x, int y, string val, bool pass = false)
    {
        var b = new TextBox
        {
            Left = x, Top = y, Width = 260, Text = val, Font = Gd.Bold(13f),
            BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = pass
        };
        return Host(b);
    }

    private void Busy(bool on, string msg)
    {
        _busy = on;
        _msg = msg;
        // Only login and registration are disabled; retry and offline stay clickable while busy.
        _login.Enabled = _reg.Enabled = !on;
        Content.Invalidate();
    }

    private void Allow(string how)
    {
        Allowed = true;
        _msg = "Входим…";
        Content.Invalidate();
        // Setting DialogResult marks the modal result as OK before the form closes.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Запуск: если ключ есть — проверяем его и пускаем сразу,
    /// без единого клика. Не вышло — даём войти снова.</summary>
    private async Task AutoAsync()
    {
        // Hides the offline button again on each attempt, so it reflects only the latest failure.
        _offline.Visible = false;
        if (!AppConfig.LoggedIn)
        {
            Busy(false, "Войди в аккаунт или создай новый — без него в игру не пустим");
            return;
        }
        Busy(true, "Захожу как " + AppConfig.Settings.UserName + "…");
        var me = await ApiClient.MeAsync();
        // The server accepted the saved login, so the cached name and admin flag are refreshed
        // from it before entering.
        if (me.Ok && me.Data is not null)
        {
            AppConfig.Settings.UserName = me.Data.Name;
            AppConfig.Settings.IsAdmin = me.Data.Admin;
            AppConfig.Save();
            Allow("авто");
            return;
        }
        if (!ApiClient.Online) { Allow("офлайн"); return; }
        // The request failed while ApiClient.Online stayed true, so the saved token is cleared and
        // saved, and the user must log in again.
        AppConfig.Settings.Token = "";
        AppConfig.Save();
        Busy(false, "Сохранённый вход больше не подходит — войди заново");
    }

    private async Task Go(bool register)
    {
        string name = _name.Text.Trim(), pass = _pass.Text;
        // The name is checked after trimming and the password as typed, so "  ab " is rejected
        // with a length of 2.
        if (name.Length < 3 || pass.Length < 3)
        {
            Busy(false, "Имя и пароль — от 3 символов");
            return;
        }
        Busy(true, register ? "Регистрирую…" : "Вхожу…");
        var r = register ? await ApiClient.RegisterAsync(name, pass)
                         : await ApiClient.LoginAsync(name, pass);
        // Success needs the transport to work, a body to be present, and the body's own Ok flag to
        // be set.
        if (r.Ok && r.Data is not null && r.Data.Ok)
        {
            AppConfig.Settings.Token = r.Data.Token;
            // Falls back to the typed name and to non-admin when the response has no account.
            AppConfig.Settings.UserName = r.Data.Account?.Name ?? name;
            AppConfig.Settings.IsAdmin = r.Data.Account?.Admin ?? false;
            AppConfig.Save();
            Allow("вход");
            return;
        }
        // Uses the body's error text when the transport worked, otherwise the transport error.
        string err = r.Ok ? r.Data?.Error ?? "Ошибка" : r.Error;
        if (!ApiClient.Online)
        {
            err = "Сервер недоступен. Проверь интернет и нажми «ПОВТОРИТЬ».";
            // Offline play is offered only when a user name is stored and AppConfig.LoggedIn is
            // true, which means after an earlier successful login.
            _offline.Visible = !string.IsNullOrEmpty(AppConfig.Settings.UserName) && AppConfig.LoggedIn;
        }
        Busy(false, err);
    }

    protected override void OnRender(Graphics g)
    {
        using (Font title = Gd.Title(40f))
            Gd.Outlined(g, "GEO DASH", title, new RectangleF(0, 44, ClientSize.Width, 56),
                Gd.Paper, StringAlignment.Center, thick: 5f);
        using Font sub = Gd.Bold(11f);
        // The subtitle shows the configured server host and port.
        Gd.Outlined(g, "вход в аккаунт · " + AppConfig.Settings.ServerHost + ":" + AppConfig.Settings.ServerPort, sub,
            new RectangleF(0, 104, ClientSize.Width, 22),
            Color.FromArgb(230, 230, 245, 255), StringAlignment.Center, thick: 2.4f);

        var card = new RectangleF(170, 150, 380, 330);
        Gd.Glass(g, card, 20f);
        using Font lb = Gd.Bold(11.5f);
        Gd.Outlined(g, "Имя", lb, new RectangleF(190, 232, 90, 24), Gd.Paper, thick: 2.2f);
        Gd.Outlined(g, "Пароль", lb, new RectangleF(190, 292, 90, 24), Gd.Paper, thick: 2.2f);
        Gd.Outlined(g, "вход запоминается — дальше игра заходит сама", lb,
            new RectangleF(card.X, card.Y + 22, card.Width, 24), Gd.Gold, StringAlignment.Center, thick: 2.2f);

        // The status text is drawn light while busy and gold otherwise.
        if (!string.IsNullOrEmpty(_msg))
            Gd.Outlined(g, _msg, lb, new RectangleF(30, 492, ClientSize.Width - 60, 44),
                _busy ? Color.FromArgb(230, 235, 245, 255) : Gd.Gold, StringAlignment.Center, thick: 2.4f);
    }

    /// <summary>Запуск игры: true — можно заходить.</summary>
    public static bool Ensure()
    {
        // ShowDialog blocks until the form closes; the form is disposed after Allowed has been
        // read.
        using var f = new AuthForm();
        f.ShowDialog();
        return f.Allowed;
    }
}
