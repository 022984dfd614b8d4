/*
 * A borderless, draggable modal dialog that stands in for standard message and input boxes. Each
 * static entry point builds an instance, adds buttons (and a text box or a scrolling list where
 * needed) to the panel that fills the form, and runs it with ShowDialog. It then reads _result and
 * disposes the form. A button click stores that button's index in _result and closes the form.
 * Escape stores -1, and Enter stores 0 only when a text box exists. The panel's Paint handler
 * draws a shadow, a rounded plate, the outlined title and the wrapped message.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace GEO_DASH.UI;

/// <summary>Фирменное диалоговое окно в стиле приложения (вместо MessageBox/InputBox).</summary>
public class GdDialog : Form
{
    private string _title, _message;
    private readonly GdPanel _panel = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Starts at -1, so closing the form any other way is reported as a cancel.
    /// </summary>
    private int _result = -1;
    public TextBox? Input { get; private set; }
    private Point _drag; private bool _dragging;

    private GdDialog(string title, string message, int w, int h)
    {
        _title = title; _message = message ?? "";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(w, h);
        BackColor = Color.FromArgb(16, 14, 38);
        // KeyPreview lets the form's KeyDown see Escape and Enter even while a text box or button
        // has focus.
        ShowInTaskbar = false; KeyPreview = true;
        Controls.Add(_panel);
        _panel.Paint += (s, e) => Draw(e.Graphics);
        _panel.MouseDown += (s, e) => { _dragging = true; _drag = e.Location; };
        _panel.MouseUp += (s, e) => _dragging = false;
        // The mouse position is relative to the panel, which moves with the form, so the form
        // shifts by the offset from the press point: pressed at (10,10), now at (15,12), the form
        // moves 5 right and 2 down.
        _panel.MouseMove += (s, e) => { if (_dragging) Location = new Point(Location.X + e.X - _drag.X, Location.Y + e.Y - _drag.Y); };
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { _result = -1; Close(); } if (e.KeyCode == Keys.Enter && Input is not null) { _result = 0; Close(); } };
    }
    /// <summary>
    /// Left empty so nothing erases the background before the panel paints over the whole client
    /// area.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new RectangleF(6, 6, _panel.Width - 12, _panel.Height - 12);
        // The shadow is the same rounded shape shifted 4 px right and 7 px down in translucent
        // black, drawn before the plate so it shows only at the edges.
        using (var sh = Gd.Round(new RectangleF(r.X + 4, r.Y + 7, r.Width, r.Height), 20))
        using (var b = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) g.FillPath(b, sh);
        Gd.Plate(g, r, Color.FromArgb(52, 54, 108), Color.FromArgb(24, 22, 58), 20, 4);

        using (var f = Gd.Title(17)) Gd.Outlined(g, _title, f, new RectangleF(r.X + 18, r.Y + 14, r.Width - 36, 34),
            Gd.Paper, StringAlignment.Center, StringAlignment.Center, 3.4f);
        // The message box stops 150 px above the plate's bottom to leave room for the buttons or
        // the text box.
        if (!string.IsNullOrEmpty(_message))
            using (var f = Gd.Bold(11))
            using (var b = new SolidBrush(Color.FromArgb(235, 220, 230, 255)))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.Word })
                g.DrawString(_message, f, b, new RectangleF(r.X + 24, r.Y + 56, r.Width - 48, r.Height - 150), sf);
    }

    /// <summary>Показать диалог, вернуть индекс нажатой кнопки (-1 = отмена/закрыто).</summary>
    public static int Show(IWin32Window? owner, string title, string message, params string[] buttons)
    {
        if (buttons == null || buttons.Length == 0) buttons = new[] { "OK" };
        // The height grows 18 px for each full 60 characters: a 130-character message gives 130/60
        // = 2, so h = 246 and the buttons sit at 168.
        int h = 210 + Math.Max(0, (message ?? "").Length / 60) * 18;
        var d = new GdDialog(title, message, 560, h);
        d.AddButtons(buttons, h - 78);
        d.ShowDialog(owner);
        int r = d._result; d.Dispose(); return r;
    }

    public static void Info(IWin32Window? owner, string title, string message) => Show(owner, title, message, "OK");

    /// <summary>Да/Нет.</summary>
    public static bool Confirm(IWin32Window? owner, string title, string message) =>
        Show(owner, title, message, "ДА", "НЕТ") == 0;

    /// <summary>Поле ввода. Вернёт null при отмене.</summary>
    public static string? Prompt(IWin32Window? owner, string title, string message, string def = "", bool password = false)
    {
        var d = new GdDialog(title, message, 560, 250);
        d.Input = new TextBox
        {
            Left = 40, Top = 118, Width = 480,
            Font = Gd.Bold(13),
            BackColor = Color.FromArgb(20, 18, 48),
            ForeColor = Gd.Paper,
            BorderStyle = BorderStyle.FixedSingle,
            Text = def ?? "",
            UseSystemPasswordChar = password,
        };
        d._panel.Controls.Add(d.Input);
        d.AddButtons(new[] { "OK", "ОТМЕНА" }, 170);
        d.Shown += (s, e) => d.Input.Focus();
        d.ShowDialog(owner);
        // Only OK (index 0) or Enter returns the text; ОТМЕНА (index 1), Escape or closing the
        // form returns null.
        string? r = d._result == 0 ? d.Input.Text : null;
        d.Dispose(); d.Input.Font.Dispose(); return r;
    }

    /// <summary>Выбор из списка кнопок. Возвращает индекс или -1.</summary>
    public static int Choose(IWin32Window? owner, string title, params string[] items)
    {
        // At most 7 rows of 54 px are visible. With 10 items, listH = 378 and h = 558, the list
        // scrolls, and the buttons narrow to 440 to leave room for the scrollbar.
        int visible = Math.Min(items.Length, 7);
        int listH = visible * 54;
        int h = 110 + listH + 70;
        var d = new GdDialog(title, "", 520, h);
        var listPanel = new Panel { Left = 28, Top = 66, Width = 464, Height = listH + 6, AutoScroll = items.Length > visible, BackColor = Color.Transparent };
        d._panel.Controls.Add(listPanel);
        for (int i = 0; i < items.Length; i++)
        {
            int idx = i;
            var b = new GdButton { Text = items[i], Left = 0, Top = i * 54, Width = items.Length > visible ? 440 : 460, Height = 48,
                Color1 = Color.FromArgb(96, 150, 240), Color2 = Color.FromArgb(32, 62, 150), FontSize = 11 };
            b.Click += (s, e) => { d._result = idx; d.Close(); };
            listPanel.Controls.Add(b);
        }
        var close = new GdButton
        {
            Text = "ЗАКРЫТЬ", Icon = GdIcon.Cross, Left = (520 - 200) / 2, Top = h - 66, Width = 200, Height = 50,
            Color1 = Color.FromArgb(170, 170, 200), Color2 = Color.FromArgb(70, 70, 110),
        };
        close.Click += (s, e) => { d._result = -1; d.Close(); };
        d._panel.Controls.Add(close);
        d.ShowDialog(owner);
        int r = d._result; d.Dispose(); return r;
    }

    private void AddButtons(string[] buttons, int top)
    {
        // Widths are capped at 200 with 14 px gaps. For 560 px and two buttons, 480/2-12 = 228 is
        // capped to 200, total = 414 and x = 73. With three buttons, bw = 148, total = 472 and x =
        // 44.
        int bw = Math.Min(200, (ClientSize.Width - 80) / buttons.Length - 12);
        int total = bw * buttons.Length + 14 * (buttons.Length - 1);
        int x = (ClientSize.Width - total) / 2;
        for (int i = 0; i < buttons.Length; i++)
        {
            int idx = i;
            bool first = i == 0;
            var b = new GdButton
            {
                Text = buttons[i], Left = x, Top = top, Width = bw, Height = 52, FontSize = 11.5f,
                Color1 = first ? Color.FromArgb(120, 255, 170) : Color.FromArgb(170, 170, 200),
                Color2 = first ? Color.FromArgb(20, 150, 100) : Color.FromArgb(70, 70, 110),
            };
            b.Click += (s, e) => { _result = idx; Close(); };
            _panel.Controls.Add(b);
            x += bw + 14;
        }
    }
}
