/*
 * Shows the comments of one level, lets the signed-in player post a new one and delete a selected
 * one. Every action ends in Reload, which fetches the list from the server, rebuilds the ListView
 * from _data in the same order and sets the status text in _msg. OnRender draws that text above
 * the list. Delete relies on that shared order and maps the selected row index straight into
 * _data. The first load runs from the Load event, so the list fills once the form is shown.
 */
using GEO_DASH.Net;

namespace GEO_DASH.UI;

/// <summary>Комментарии к уровню: все, свои (зелёным) и удаление своего.</summary>
public sealed class CommentsForm : GdForm
{
    private readonly int _levelId;
    private readonly string _levelName;
    private readonly ListView _list;
    private readonly TextBox _text;
    /// <summary>
    /// Rows in _list mirror this list index for index. It is replaced whole on each reload and
    /// becomes empty when the request fails.
    /// </summary>
    private List<CommentDto> _data = new();
    private string _msg = "";

    public CommentsForm(int levelId, string levelName)
    {
        _levelId = levelId;
        _levelName = levelName ?? "";
        Text = "GEO DASH — Комментарии";
        ClientSize = new Size(880, 620);
        BgA = Color.FromArgb(60, 110, 230);
        BgId = 2; GroundId = 1;

        _list = new ListView
        {
            Left = 28, Top = 120, Width = ClientSize.Width - 56, Height = 340,
            View = View.Details, FullRowSelect = true, HideSelection = false,
            BackColor = Color.FromArgb(20, 16, 46), ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle, Font = Gd.Bold(10.5f),
        };
        _list.Columns.Add("Игрок", 190);
        _list.Columns.Add("Комментарий", 490);
        _list.Columns.Add("Когда", 120);
        Host(_list);

        _text = new TextBox
        {
            Left = 28, Top = 476, Width = ClientSize.Width - 250,
            Font = Gd.Bold(12f), BackColor = Color.FromArgb(22, 18, 52), ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle, MaxLength = 300,
        };
        // SuppressKeyPress keeps Enter from reaching the text box, so pressing it only sends the
        // comment.
        _text.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await Send(); } };
        Host(_text);
        Add("ОТПРАВИТЬ", GdIcon.Check, ClientSize.Width - 212, 468, 184, 46,
            Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), async (_, _) => await Send());

        Add("ОБНОВИТЬ", GdIcon.Refresh, 28, 532, 180, 48, Color.FromArgb(150, 170, 220), Color.FromArgb(60, 70, 140), async (_, _) => await Reload());
        Add("УДАЛИТЬ", GdIcon.Trash, 218, 532, 180, 48, Color.FromArgb(240, 120, 120), Color.FromArgb(150, 40, 50), async (_, _) => await Delete());
        Add("НАЗАД", GdIcon.Back, ClientSize.Width - 212, 532, 184, 48, Color.FromArgb(170, 170, 200), Color.FromArgb(70, 70, 110), (_, _) => Close());

        Load += async (_, _) => await Reload();
    }

    private async Task Reload(string? msg = null)
    {
        _msg = "Загружаю…"; Content.Invalidate();
        var r = await ApiClient.CommentsAsync(_levelId);
        _data = r.Ok && r.Data != null ? r.Data : new List<CommentDto>();

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var c in _data)
        {
            var it = new ListViewItem(c.Author);
            it.SubItems.Add(c.Text);
            // Keeps the first 16 characters and turns each 'T' into a space. A value shorter than
            // 16 characters is shown unchanged.
            it.SubItems.Add(c.Created.Length >= 16 ? c.Created[..16].Replace('T', ' ') : c.Created);
            // The player's own comments are found by author name, compared without regard to case,
            // and tinted lime.
            if (string.Equals(c.Author, AppConfig.Settings.UserName, StringComparison.OrdinalIgnoreCase))
                it.ForeColor = Gd.Lime;
            _list.Items.Add(it);
        }
        _list.EndUpdate();
        // An action's own result, such as Delete's, stays in place of the load's message.
        _msg = msg ?? (r.Ok ? (_data.Count == 0 ? "Комментариев пока нет — будь первым" : "") : "Не загрузилось: " + r.Error);
        Content.Invalidate();
    }

    private async Task Send()
    {
        string t = _text.Text.Trim();
        // Input that is empty or only whitespace is dropped without any message.
        if (t.Length == 0) return;
        if (!AppConfig.LoggedIn) { _msg = "Нужен вход в аккаунт"; Content.Invalidate(); return; }
        _msg = "Отправляю…"; Content.Invalidate();
        var r = await ApiClient.AddCommentAsync(_levelId, t);
        // On success the box is cleared and the list reloaded, so the new comment appears. On
        // failure the typed text stays for another try.
        if (r.Ok) { _text.Clear(); await Reload(); }
        else { _msg = r.Error; Content.Invalidate(); }
    }

    private async Task Delete()
    {
        // With no row selected nothing happens, not even a message.
        if (_list.SelectedIndices.Count == 0) return;
        var c = _data[_list.SelectedIndices[0]];
        if (!GdDialog.Confirm(this, "Комментарии", "Удалить комментарий от " + c.Author + "?")) return;
        var r = await ApiClient.DeleteCommentAsync(_levelId, c.Id);
        _msg = r.Ok ? "Удалено" : r.Error;
        await Reload(_msg);
    }

    protected override void OnRender(Graphics g)
    {
        Header(g, "КОММЕНТАРИИ", _levelName + "   ·   уровень #" + _levelId);
        if (!string.IsNullOrEmpty(_msg))
            using (var f = Gd.Bold(10.5f))
                Gd.Outlined(g, _msg, f, new RectangleF(28, 92, ClientSize.Width - 56, 24), Gd.Gold, StringAlignment.Near, StringAlignment.Center, 2.2f);
    }
}
