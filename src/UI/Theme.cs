/*
 * Holds shared colors and fonts and builds plain WinForms controls preset with them, so forms only
 * pass position, size and a few options. Every builder returns a new control that the caller adds
 * to a form. The fonts H1, H2, Body and Mono are single shared instances that Apply, Lbl and
 * DrawHeader hand out. Lighten derives hover and pressed shades for buttons from a base color, and
 * DrawHeader paints a gradient title bar directly onto a Graphics.
 */
namespace GEO_DASH.UI;

/// <summary>
/// Общий внешний вид окон: цвета, шрифты и мелкие помощники, чтобы формы не
/// дублировали одни и те же строки.
/// </summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb(18, 20, 32);
    public static readonly Color Bg2 = Color.FromArgb(26, 29, 46);
    public static readonly Color Panel = Color.FromArgb(32, 36, 56);
    public static readonly Color Accent = Color.FromArgb(90, 180, 255);
    public static readonly Color Accent2 = Color.FromArgb(255, 170, 70);
    public static readonly Color Good = Color.FromArgb(90, 220, 140);
    public static readonly Color Bad = Color.FromArgb(255, 95, 110);
    public static readonly Color Text = Color.FromArgb(235, 238, 250);
    public static readonly Color Dim = Color.FromArgb(150, 158, 185);

    /// <summary>
    /// These font fields are static but not readonly. Replacing one changes what later calls hand
    /// out, but not the controls already built with the old instance.
    /// </summary>
    public static Font H1 = new("Segoe UI", 22, FontStyle.Bold);
    public static Font H2 = new("Segoe UI", 14, FontStyle.Bold);
    public static Font Body = new("Segoe UI", 10);
    public static Font Mono = new("Consolas", 9.5f);

    /// <summary>
    /// Sets the title prefix, theme colors and font on an existing form. KeyPreview lets the form
    /// receive key events before the focused control does, and CenterParent centers the form over
    /// its parent.
    /// </summary>
    public static void Apply(Form f, string title)
    {
        f.Text = "GEO DASH — " + title;
        f.BackColor = Bg;
        f.ForeColor = Text;
        f.Font = Body;
        f.StartPosition = FormStartPosition.CenterParent;
        f.KeyPreview = true;
    }

    /// <summary>
    /// col defaults to Panel. Each button gets its own new Font rather than a shared one.
    /// </summary>
    public static Button Btn(string text, int x, int y, int w = 220, int h = 42, Color? col = null)
    {
        var b = new Button
        {
            Text = text,
            Left = x,
            Top = y,
            Width = w,
            Height = h,
            FlatStyle = FlatStyle.Flat,
            BackColor = col ?? Panel,
            ForeColor = Text,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(70, 80, 120);
        // The hover color is 18% toward white and the pressed color 10% toward black, both derived
        // from the final back color.
        b.FlatAppearance.MouseOverBackColor = Lighten(b.BackColor, 0.18);
        b.FlatAppearance.MouseDownBackColor = Lighten(b.BackColor, -0.1);
        return b;
    }

    /// <summary>
    /// AutoSize is off so Width stays as given. The height is the font's line height plus 6 pixels
    /// of padding.
    /// </summary>
    public static Label Lbl(string text, int x, int y, int w = 300, Font? font = null, Color? col = null)
    {
        var l = new Label
        {
            Text = text,
            Left = x,
            Top = y,
            Width = w,
            AutoSize = false,
            Height = (font ?? Body).Height + 6,
            Font = font ?? Body,
            ForeColor = col ?? Text,
            BackColor = Color.Transparent
        };
        return l;
    }

    /// <summary>
    /// pass turns on the system password character, which masks the typed text.
    /// </summary>
    public static TextBox Tb(int x, int y, int w = 220, string val = "", bool pass = false)
    {
        return new TextBox
        {
            Left = x,
            Top = y,
            Width = w,
            Text = val,
            BackColor = Bg2,
            ForeColor = Text,
            BorderStyle = BorderStyle.FixedSingle,
            UseSystemPasswordChar = pass
        };
    }

    /// <summary>
    /// DropDownList limits the box to choosing from its items, with no typed text.
    /// </summary>
    public static ComboBox Cb(int x, int y, int w = 220)
    {
        return new ComboBox
        {
            Left = x,
            Top = y,
            Width = w,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Bg2,
            ForeColor = Text,
            FlatStyle = FlatStyle.Flat
        };
    }

    public static CheckBox Chk(string text, int x, int y, bool val = false, int w = 220)
    {
        return new CheckBox
        {
            Text = text,
            Left = x,
            Top = y,
            Width = w,
            Checked = val,
            ForeColor = Text,
            BackColor = Color.Transparent,
            FlatStyle = FlatStyle.Flat
        };
    }

    /// <summary>
    /// Minimum and Maximum are set before Value in the initializer, and val is clamped to them,
    /// because NumericUpDown throws when Value falls outside that range. For example, val 150 with
    /// max 100 starts at 100. Any dec above 0 gives a step of 0.1, so dec 2 still steps by tenths.
    /// </summary>
    public static NumericUpDown Num(int x, int y, double min, double max, double val, int dec = 0, int w = 100)
    {
        var n = new NumericUpDown
        {
            Left = x,
            Top = y,
            Width = w,
            Minimum = (decimal)min,
            Maximum = (decimal)max,
            DecimalPlaces = dec,
            Increment = dec > 0 ? 0.1M : 1M,
            BackColor = Bg2,
            ForeColor = Text,
            BorderStyle = BorderStyle.FixedSingle,
            Value = (decimal)Math.Clamp(val, min, max)
        };
        return n;
    }

    /// <summary>Таблица в цветах темы, без линий сетки и с выбором одной строки.</summary>
    public static ListView Lv(int x, int y, int w, int h)
    {
        return new ListView
        {
            Left = x,
            Top = y,
            Width = w,
            Height = h,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            BackColor = Bg2,
            ForeColor = Text,
            BorderStyle = BorderStyle.FixedSingle,
            HideSelection = false,
            OwnerDraw = false,
            MultiSelect = false
        };
    }

    public static Panel Card(int x, int y, int w, int h)
    {
        return new Panel { Left = x, Top = y, Width = w, Height = h, BackColor = Panel };
    }

    /// <summary>
    /// Positive k moves each channel that fraction of the way to 255, and negative k shrinks it by
    /// that fraction; alpha is kept. For a channel of 100, k 0.18 gives 100 + 155*0.18 = 127.9,
    /// truncated to 127, and k -0.1 gives 90. The clamp keeps results within 0..255 when k goes
    /// beyond ±1.
    /// </summary>
    public static Color Lighten(Color c, double k)
    {
        int L(int v) => Math.Clamp((int)(v + (k > 0 ? (255 - v) * k : v * k)), 0, 255);
        return Color.FromArgb(c.A, L(c.R), L(c.G), L(c.B));
    }

    /// <summary>Простая шапка с заголовком и подзаголовком на градиентном фоне.</summary>
    public static void DrawHeader(Graphics g, Rectangle r, string title, string sub)
    {
        // The gradient runs left to right across r, from blue into the dark background. The
        // brushes are disposed when the method ends, while the shared fonts are not.
        using var br = new System.Drawing.Drawing2D.LinearGradientBrush(
            r, Color.FromArgb(40, 60, 140), Color.FromArgb(22, 26, 48), System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
        g.FillRectangle(br, r);
        using var t = new SolidBrush(Text);
        // Title and subtitle are offset from r's corner. The subtitle sits 46 pixels down, below
        // the large title font.
        g.DrawString(title, H1, t, r.X + 16, r.Y + 10);
        using var d = new SolidBrush(Dim);
        g.DrawString(sub, Body, d, r.X + 20, r.Y + 46);
    }
}
