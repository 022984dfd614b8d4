/*
 * Shows the logged-in account's friends and friend requests, loaded from ApiClient into two
 * ListViews. Send, Answer and Remove each call one API method, build a status message from the
 * reply, and pass it to Reload. Reload refetches both lists and keeps that message instead of
 * overwriting it with counts. A selected row index is used directly as an index into _friendList
 * or _requestList. For that reason, the rows and the lists must always be rebuilt together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>
/// Friends and friend requests: send, accept, decline and remove friends
/// of the logged-in account.
/// </summary>
public class FriendsForm : GdForm
{
    private readonly ListView _friends, _requests;
    private readonly TextBox _add;
    /// <summary>
    /// Backing data for the friend rows; Reload replaces it and never leaves it null.
    /// </summary>
    private List<FriendDto> _friendList = new();
    private List<FriendRequestDto> _requestList = new();
    /// <summary>
    /// Status text drawn at the bottom by OnRender whenever it is non-empty.
    /// </summary>
    private string _msg = "";

    public FriendsForm()
    {
        Text = "GEO DASH — Друзья";
        ClientSize = new Size(1000, 640);
        BgA = Color.FromArgb(215, 60, 150); BgId = 18; GroundId = 6;

        _friends = MakeList(24, 140, 460, 380, "Друг", "★", "С");
        _requests = MakeList(508, 140, 460, 250, "Запрос от / кому", "Когда", "Тип");
        Host(_friends); Host(_requests);
        _add = new TextBox { Left = 508, Top = 420, Width = 290,
            Font = Gd.Bold(11f), BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(20, 18, 48), ForeColor = Gd.Paper };
        Host(_add);
        Add("ОТПРАВИТЬ ЗАПРОС", GdIcon.Plus, 806, 414, 162, 44,
            Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180),
            async (s, e) => await Send(), "");
        Add("ПРИНЯТЬ", GdIcon.Check, 508, 470, 220, 48,
            Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100),
            async (s, e) => await Answer(true), "");
        Add("ОТКЛОНИТЬ", GdIcon.Cross, 748, 470, 220, 48,
            Color.FromArgb(240, 120, 120), Color.FromArgb(150, 40, 50),
            async (s, e) => await Answer(false), "");
        // Does nothing when no friend is selected; otherwise opens that friend's profile modally
        // and disposes it on close.
        Add("ПРОФИЛЬ ДРУГА", GdIcon.Profile, 24, 532, 220, 48,
            Color.FromArgb(150, 180, 230), Color.FromArgb(60, 80, 140),
            (s, e) => { if (_friends.SelectedIndices.Count > 0)
                { using var f = new ProfileForm(_friendList[_friends.SelectedIndices[0]].Name); f.ShowDialog(this); } }, "");
        Add("УДАЛИТЬ ИЗ ДРУЗЕЙ", GdIcon.Trash, 264, 532, 220, 48,
            Color.FromArgb(230, 110, 110), Color.FromArgb(140, 40, 50),
            async (s, e) => await Remove(), "");
        Add("ОБНОВИТЬ", GdIcon.Refresh, 508, 532, 220, 48,
            Color.FromArgb(160, 170, 210), Color.FromArgb(70, 80, 130),
            async (s, e) => await Reload(), "");
        Add("НАЗАД", GdIcon.Back, 748, 532, 220, 48,
            Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110),
            (s, e) => Close(), "");
        Load += async (s, e) => await Reload();
    }

    private ListView MakeList(int x, int y, int w, int h, params string[] cols)
    {
        var lv = new ListView { Left = x, Top = y, Width = w, Height = h,
            View = View.Details, FullRowSelect = true, HideSelection = false,
            Font = Gd.Reg(10f), BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle };
        // Splits the width evenly, minus 8, so the 460-wide friends list gets columns of 460 / 3 -
        // 8 = 145.
        foreach (var c in cols) lv.Columns.Add(c, w / cols.Length - 8);
        return lv;
    }

    /// <summary>
    /// A non-null msg is shown after the refresh in place of the usual counts.
    /// </summary>
    private async Task Reload(string? msg = null)
    {
        // Returns before touching the lists, so any rows from an earlier load remain visible.
        if (!AppConfig.LoggedIn)
        {
            _msg = "Войди в аккаунт, чтобы видеть друзей";
            Content.Invalidate();
            return;
        }
        _msg = "Загружаю…";
        Content.Invalidate();
        // The two requests run one after the other, and the requests call starts only once friends
        // have returned.
        var fr = await ApiClient.FriendsAsync();
        var rq = await ApiClient.FriendRequestsAsync();
        // A reply without data becomes an empty list, so the loops and later index lookups never
        // see null.
        _friendList = fr.Data ?? new List<FriendDto>();
        _requestList = rq.Data ?? new List<FriendRequestDto>();
        // Rows are added in the same order as _friendList and _requestList, so a selected index maps
        // directly into those lists; the two must be rebuilt together.
        _friends.Items.Clear();
        foreach (var f in _friendList)
            _friends.Items.Add(new ListViewItem(new[] { f.Name, f.Stars.ToString(), f.Since }));
        _requests.Items.Clear();
        foreach (var r in _requestList)
        {
            // Direction is found by a case-insensitive comparison of the recipient with the
            // configured user name. Incoming rows show the sender in lime; outgoing rows show the
            // recipient in gold.
            bool toMe = string.Equals(r.To, AppConfig.Settings.UserName,
                StringComparison.OrdinalIgnoreCase);
            var it = new ListViewItem(new[] { toMe ? r.From : r.To, r.Created,
                toMe ? "входящий" : "исходящий" });
            it.ForeColor = toMe ? Gd.Lime : Gd.Gold;
            _requests.Items.Add(it);
        }
        // An action's own result stays; otherwise the offline note replaces the counts when
        // either list came from cache.
        _msg = msg ?? (fr.FromCache || rq.FromCache
            ? "Офлайн: показаны последние данные"
            : $"друзей: {_friendList.Count}, запросов: {_requestList.Count}");
        Content.Invalidate();
    }

    private async Task Send()
    {
        string n = _add.Text.Trim();
        // Names shorter than three characters after trimming are rejected without any API call.
        if (n.Length < 3) { _msg = "Введи имя игрока"; Content.Invalidate(); return; }
        var rep = await ApiClient.FriendRequestAsync(n);
        _msg = rep.Ok ? "Запрос отправлен игроку " + n : rep.Error;
        // The input is cleared whether the request succeeded or failed.
        _add.Clear();
        await Reload(_msg);
    }

    private async Task Answer(bool accept)
    {
        if (_requests.SelectedIndices.Count == 0) return;
        var r = _requestList[_requests.SelectedIndices[0]];
        // Only incoming requests can be answered, because accept and decline are both sent with
        // the sender's name.
        if (!string.Equals(r.To, AppConfig.Settings.UserName, StringComparison.OrdinalIgnoreCase))
        { _msg = "Это твой исходящий запрос"; Content.Invalidate(); return; }
        var rep = accept ? await ApiClient.FriendAcceptAsync(r.From)
                         : await ApiClient.FriendDeclineAsync(r.From);
        _msg = rep.Ok ? (accept ? "Теперь вы друзья" : "Запрос отклонён") : rep.Error;
        await Reload(_msg);
    }

    private async Task Remove()
    {
        if (_friends.SelectedIndices.Count == 0) return;
        string n = _friendList[_friends.SelectedIndices[0]].Name;
        // Cancelling the confirmation leaves the message and lists unchanged.
        if (!GdDialog.Confirm(this, "Друзья", "Удалить " + n + " из друзей?")) return;
        var rep = await ApiClient.FriendRemoveAsync(n);
        _msg = rep.Ok ? "Удалён" : rep.Error;
        await Reload(_msg);
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "ДРУЗЬЯ", "запросы принимаются и отклоняются здесь и на сайте");
        using var caps = Gd.Bold(11f);
        Gd.Outlined(g, "Мои друзья", caps, new RectangleF(24, 112, 300, 24),
            Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
        Gd.Outlined(g, "Запросы", caps, new RectangleF(508, 112, 300, 24),
            Gd.Paper, StringAlignment.Near, StringAlignment.Center, 2.2f);
        // The message spans 700 pixels on a single line near the bottom edge.
        if (!string.IsNullOrEmpty(_msg))
            Gd.Outlined(g, _msg, caps, new RectangleF(24, ClientSize.Height - 46, 700, 24),
                Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
    }
}
