/*
 * Signs a user in or registers an account, then stores the returned token, name and admin flag in
 * the app settings and saves them. A third button clears those stored values to sign out. Every
 * outcome is written to _msg and shown by OnRender after Content.Invalidate asks for a repaint. A
 * successful sign-in closes the form with OK after a short pause.
 */
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>Вход и регистрация аккаунта GEO DASH.</summary>
public class LoginForm : GdForm
{
    readonly TextBox _name, _pass;
    /// <summary>
    /// Status text shown under the buttons; nothing is drawn while it is empty.
    /// </summary>
    string _msg = "";

    public LoginForm()
    {
        Text = "GEO DASH — Аккаунт";
        ClientSize = new Size(560, 420);
        _name = new TextBox { Left = 150, Top = 150, Width = 260, Font = Gd.Bold(12), BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(24, 20, 54), ForeColor = Gd.Paper, Text = AppConfig.Settings.UserName };
        _pass = new TextBox { Left = 150, Top = 205, Width = 260, Font = Gd.Bold(12), BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(24, 20, 54), ForeColor = Gd.Paper, UseSystemPasswordChar = true };
        Host(_name); Host(_pass);
        Add("ВОЙТИ", GdIcon.Check, 150, 255, 125, 52, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100),
            async (_, _) => await Go(false));
        Add("РЕГИСТРАЦИЯ", GdIcon.Plus, 285, 255, 125, 52, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190),
            async (_, _) => await Go(true));
        Add("ВЫЙТИ ИЗ АККАУНТА", GdIcon.Cross, 150, 320, 260, 44, Color.FromArgb(200, 110, 110), Color.FromArgb(120, 40, 50),
            (_, _) => { AppConfig.Settings.Token = ""; AppConfig.Settings.UserName = ""; AppConfig.Settings.IsAdmin = false; AppConfig.Save(); _msg = "Вышли из аккаунта"; Content.Invalidate(); });
        // Pressing Enter in the password box signs in; it never registers.
        _pass.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await Go(false); };
    }

    /// <summary>
    /// The name is trimmed but the password is not, and each must be at least 3 characters before
    /// any request is sent.
    /// </summary>
    async Task Go(bool register)
    {
        var n = _name.Text.Trim();
        var p = _pass.Text;
        if (n.Length < 3 || p.Length < 3) { _msg = "Имя и пароль — от 3 символов"; Content.Invalidate(); return; }
        _msg = register ? "Регистрирую…" : "Вхожу…"; Content.Invalidate();
        var r = register ? await ApiClient.RegisterAsync(n, p) : await ApiClient.LoginAsync(n, p);
        // Success needs both a completed request and an Ok flag in the reply.
        if (r.Ok && r.Data != null && r.Data.Ok)
        {
            AppConfig.Settings.Token = r.Data.Token;
            // The server's account name is used if one is returned; otherwise the typed name is
            // kept.
            AppConfig.Settings.UserName = r.Data.Account?.Name ?? n;
            AppConfig.Settings.IsAdmin = r.Data.Account?.Admin ?? false;
            AppConfig.Save();
            _msg = "Готово! Привет, " + AppConfig.Settings.UserName;
            Content.Invalidate();
            // The pause keeps the greeting on screen for 500 ms before the form closes.
            await Task.Delay(500);
            DialogResult = DialogResult.OK; Close();
        }
        else
        {
            // A request failure shows its own error; a reply that says no shows the server's
            // error, or a generic message if there is none.
            _msg = !r.Ok ? r.Error : (r.Data?.Error ?? "Ошибка");
            if (!ApiClient.Online) _msg += "\nБез сети вход невозможен, но играть офлайн можно.";
            Content.Invalidate();
        }
    }

    protected override void OnRender(Graphics g)
    {
        // The header subtitle shows the server address in host:port form.
        Header(g, "АККАУНТ", AppConfig.Settings.ServerHost + ":" + AppConfig.Settings.ServerPort);
        using var lab = Gd.Bold(11);
        Gd.Outlined(g, "Имя", lab, new RectangleF(60, 150, 90, 24), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
        Gd.Outlined(g, "Пароль", lab, new RectangleF(60, 205, 90, 24), Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
        if (!string.IsNullOrEmpty(_msg))
            Gd.Outlined(g, _msg, lab, new RectangleF(40, 376, ClientSize.Width - 80, 40), Gd.Gold, StringAlignment.Center, StringAlignment.Center, 2.2f);
    }
}
