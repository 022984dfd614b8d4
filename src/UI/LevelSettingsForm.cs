/*
 * Edits a LevelSettings object through a scrollable dialog of labelled controls grouped into
 * sections, with Save and Cancel buttons in a fixed bar at the bottom. Build lays the controls out
 * top to bottom with a shared vertical cursor, _y, that Section, L and Ctl each read and move
 * forward. Each control starts from the current value in the settings object. Nothing is written
 * back until Apply runs on Save, so Cancel leaves the object unchanged. The three colours are kept
 * in int fields while the dialog is open and are copied over with everything else in Apply.
 */
using GEO_DASH.Core;

namespace GEO_DASH.UI;

/// <summary>Полные настройки уровня.</summary>
public class LevelSettingsForm : Form
{
    /// <summary>
    /// The caller's settings object, changed in place only by Apply.
    /// </summary>
    readonly LevelSettings _s;
    readonly Panel _p;
    /// <summary>
    /// Layout cursor: the top of the next row inside the scrolling panel.
    /// </summary>
    int _y = 12;

    TextBox _name = null!, _desc = null!, _copyPass = null!, _pass = null!, _songName = null!;
    NumericUpDown _songId = null!, _offset = null!, _gravity = null!, _maxPlayers = null!;
    ComboBox _mode = null!, _speed = null!, _diff = null!, _copyMode = null!;
    CheckBox _mini = null!, _dual = null!, _mirror = null!, _gravUp = null!, _two = null!, _reverse = null!,
             _fadeIn = null!, _platformer = null!, _mp = null!;
    Button _bg = null!, _ground = null!, _obj = null!;
    /// <summary>
    /// Working ARGB colour values, edited by the colour buttons and saved only on Apply.
    /// </summary>
    int _bgCol, _groundCol, _objCol;

    public LevelSettingsForm(LevelSettings s)
    {
        _s = s;
        Text = "GEO DASH — Настройки уровня";
        ClientSize = new Size(620, 720);
        BackColor = Gd.Deep; ForeColor = Gd.Paper; Font = Gd.Reg(10);
        StartPosition = FormStartPosition.CenterParent;
        // The fill panel is added before the bottom bar, so the bar docks first and the scrolling
        // panel takes only the space above it.
        _p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Gd.Deep };
        Controls.Add(_p);
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(18, 16, 44) };
        Controls.Add(bottom);
        var save = new GdButton { Text = "СОХРАНИТЬ", Icon = GdIcon.Save, Left = 300, Top = 6, Width = 150, Height = 50,
            Color1 = Color.FromArgb(120, 255, 170), Color2 = Color.FromArgb(20, 150, 100) };
        // Apply must run before Close so the caller sees the edited values when the dialog returns
        // OK.
        save.Click += (_, _) => { Apply(); DialogResult = DialogResult.OK; Close(); };
        var cancel = new GdButton { Text = "ОТМЕНА", Icon = GdIcon.Cross, Left = 458, Top = 6, Width = 140, Height = 50,
            Color1 = Color.FromArgb(200, 120, 120), Color2 = Color.FromArgb(120, 40, 50) };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bottom.Controls.Add(save); bottom.Controls.Add(cancel);
        // Build runs last because it fills _p, which must already exist.
        Build();
    }

    /// <summary>
    /// Places a label in the left column of the current row without moving _y, so the next Ctl call
    /// puts its control on the same row. The extra 4 pixels line the label text up with the
    /// control.
    /// </summary>
    Label L(string t, int w = 240)
    {
        var lb = new Label { Left = 14, Top = _y + 4, Width = w, Text = t, ForeColor = Gd.Paper,
            Font = Gd.Bold(10), BackColor = Color.Transparent };
        _p.Controls.Add(lb);
        return lb;
    }
    /// <summary>
    /// Places a control in the right column of the current row, then moves _y down by its height
    /// plus 8, never less than 28. A 60-pixel multiline box moves the cursor 68; a 20-pixel box
    /// moves it 28.
    /// </summary>
    T Ctl<T>(T c) where T : Control
    {
        // A width under 10 is treated as unset and becomes 300.
        c.Left = 266; c.Top = _y; if (c.Width < 10) c.Width = 300;
        c.BackColor = Color.FromArgb(22, 20, 52); c.ForeColor = Gd.Paper;
        _p.Controls.Add(c); _y += Math.Max(28, c.Height + 8); return c;
    }
    /// <summary>
    /// Adds 10 pixels of space, a centred heading, and then 30 more pixels before the next row.
    /// </summary>
    void Section(string t)
    {
        _y += 10;
        var lb = new Label { Left = 12, Top = _y, Width = 560, Text = "— " + t + " —", ForeColor = Gd.Neon,
            Font = Gd.Title(11), BackColor = Color.Transparent };
        _p.Controls.Add(lb); _y += 30;
    }

    void Build()
    {
        Section("Общее");
        L("Название");
        _name = Ctl(new TextBox { Text = _s.Name, Width = 300, BorderStyle = BorderStyle.FixedSingle });
        L("Описание");
        _desc = Ctl(new TextBox { Text = _s.Description, Width = 300, Height = 60, Multiline = true, BorderStyle = BorderStyle.FixedSingle });
        L("Сложность");
        _diff = Ctl(new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat });
        // The combo lists every enum value in declaration order. Both the preselection and Apply
        // treat the list index as the enum value, so this holds only while the values run 0, 1, 2
        // and so on.
        foreach (Difficulty d in Enum.GetValues<Difficulty>()) _diff.Items.Add(Difficulties.Label(d));
        _diff.SelectedIndex = (int)_s.Difficulty;

        Section("Режимы игры (старт уровня)");
        L("Режим");
        _mode = Ctl(new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat });
        foreach (GameMode m in Enum.GetValues<GameMode>()) _mode.Items.Add(Modes.Label(m));
        _mode.SelectedIndex = (int)_s.StartMode;
        L("Скорость");
        _speed = Ctl(new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat });
        foreach (SpeedTier t in Enum.GetValues<SpeedTier>()) _speed.Items.Add(Speeds.Label(t));
        _speed.SelectedIndex = (int)_s.StartSpeed;
        // Checkboxes have no L label; their own text takes its place in the right column.
        _mini = Ctl(new CheckBox { Text = "мини-размер", Checked = _s.StartMini, Width = 300, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        _dual = Ctl(new CheckBox { Text = "дуал (два игрока-копии)", Checked = _s.StartDual, Width = 300, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        _mirror = Ctl(new CheckBox { Text = "зеркальный режим", Checked = _s.StartMirror, Width = 300, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        _gravUp = Ctl(new CheckBox { Text = "старт с перевёрнутой гравитацией", Checked = _s.StartGravityUp, Width = 300, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        _two = Ctl(new CheckBox { Text = "режим на двоих (вторая кнопка — второй игрок)", Checked = _s.TwoPlayer, Width = 340, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        _reverse = Ctl(new CheckBox { Text = "обратный ход уровня", Checked = _s.ReverseGameplay, Width = 300, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        _platformer = Ctl(new CheckBox { Text = "платформер (ходишь влево-вправо сам)", Checked = _s.PlatformerFreeMove, Width = 340, ForeColor = Gd.Paper, BackColor = Color.Transparent });

        Section("Мультиплеер");
        _mp = Ctl(new CheckBox { Text = "тип уровня: мультиплеер (все на одной карте)", Checked = _s.Multiplayer, Width = 380, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        L("Игроков");
        // The saved value is clamped into 2–50 before it is assigned. Minimum and Maximum are set
        // first because NumericUpDown rejects a Value outside its range.
        _maxPlayers = Ctl(new NumericUpDown { Width = 120, Minimum = 2, Maximum = 50,
            Value = Math.Clamp(_s.MaxPlayers, 2, 50), BorderStyle = BorderStyle.FixedSingle });

        L("Сила гравитации");
        // No clamp is applied here, so GravityScale must already lie within 0.2–3.0 or assigning
        // Value throws.
        _gravity = Ctl(new NumericUpDown { Width = 120, DecimalPlaces = 2, Increment = 0.1M, Minimum = 0.2M, Maximum = 3.0M,
            Value = (decimal)_s.GravityScale, BorderStyle = BorderStyle.FixedSingle });

        Section("Музыка");
        L("ID трека");
        // Song ids from -99 to 99999999 are accepted. The stored SongId must fall in that range.
        _songId = Ctl(new NumericUpDown { Width = 160, Minimum = -99, Maximum = 99999999,
            Value = _s.SongId, BorderStyle = BorderStyle.FixedSingle });
        L("Название");
        _songName = Ctl(new TextBox { Text = _s.SongName, Width = 300, BorderStyle = BorderStyle.FixedSingle });
        L("Смещение (сек)");
        // The stored offset must lie between 0 and 600 seconds.
        _offset = Ctl(new NumericUpDown { Width = 120, DecimalPlaces = 2, Increment = 0.5M, Minimum = 0, Maximum = 600,
            Value = (decimal)_s.SongOffsetSec, BorderStyle = BorderStyle.FixedSingle });
        _fadeIn = Ctl(new CheckBox { Text = "плавное появление музыки", Checked = _s.SongFadeIn, Width = 300, ForeColor = Gd.Paper, BackColor = Color.Transparent });
        // Placed by hand rather than through Ctl, so the cursor is moved afterwards by the button
        // height plus 10.
        var find = new GdButton { Text = "НАЙТИ ТРЕК ПО ID", Icon = GdIcon.Music, Left = 266, Top = _y, Width = 240, Height = 44,
            Color1 = Color.FromArgb(200, 150, 255), Color2 = Color.FromArgb(100, 50, 180) };
        find.Click += (_, _) =>
        {
            // The music picker opens with the id currently entered, not the saved one.
            using var f = new MusicForm((int)_songId.Value);
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                // The picked id is clamped to this control's range so that setting Value cannot
                // throw.
                _songId.Value = Math.Clamp(f.SongId, (decimal)_songId.Minimum, (decimal)_songId.Maximum);
                _songName.Text = f.SongName;
            }
        };
        _p.Controls.Add(find);
        _y += 54;

        Section("Защита уровня");
        L("Кто может копировать");
        _copyMode = Ctl(new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat });
        _copyMode.Items.AddRange(new object[] { "Запрещено (уровень закрыт)", "Только по паролю", "Свободное копирование" });
        // Copy mode is stored as an int: 0 means closed, 1 means password only, 2 means free. An
        // out-of-range stored value is clamped into 0–2.
        _copyMode.SelectedIndex = Math.Clamp(_s.CopyMode, 0, 2);
        L("Пароль на копирование");
        _copyPass = Ctl(new TextBox { Text = _s.CopyPassword, Width = 300, BorderStyle = BorderStyle.FixedSingle });
        L("Пароль на редактирование");
        _pass = Ctl(new TextBox { Text = _s.Password, Width = 300, BorderStyle = BorderStyle.FixedSingle });

        Section("Оформление");
        // These are loaded before the buttons are built because ColorBtn reads them through the
        // getters.
        _bgCol = _s.BgColor; _groundCol = _s.GroundColor; _objCol = _s.ObjColor;
        L("Цвет фона");
        _bg = ColorBtn(() => _bgCol, v => _bgCol = v);
        L("Цвет пола");
        _ground = ColorBtn(() => _groundCol, v => _groundCol = v);
        L("Цвет объектов");
        _obj = ColorBtn(() => _objCol, v => _objCol = v);
        _y += 20;
    }

    /// <summary>
    /// Builds a swatch button that reads and writes one colour field through the given delegates.
    /// Choosing a colour updates both the field and the swatch; cancelling the dialog changes
    /// nothing.
    /// </summary>
    Button ColorBtn(Func<int> get, Action<int> set)
    {
        var b = new Button { Width = 300, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(get()), Text = "" };
        b.Click += (_, _) =>
        {
            using var d = new ColorDialog { Color = Color.FromArgb(get()), FullOpen = true };
            if (d.ShowDialog() == DialogResult.OK) { set(d.Color.ToArgb()); b.BackColor = d.Color; }
        };
        return Ctl(b);
    }

    /// <summary>
    /// Copies every control back into the settings. Name, song name and both passwords are trimmed,
    /// but the description is not.
    /// </summary>
    void Apply()
    {
        _s.Name = _name.Text.Trim();
        _s.Description = _desc.Text;
        // This cast depends on the combo order matching the enum values, as set up in Build.
        _s.Difficulty = (Difficulty)_diff.SelectedIndex;
        _s.StartMode = (GameMode)_mode.SelectedIndex;
        _s.StartSpeed = (SpeedTier)_speed.SelectedIndex;
        _s.StartMini = _mini.Checked; _s.StartDual = _dual.Checked; _s.StartMirror = _mirror.Checked;
        _s.StartGravityUp = _gravUp.Checked; _s.TwoPlayer = _two.Checked; _s.ReverseGameplay = _reverse.Checked;
        _s.PlatformerFreeMove = _platformer.Checked;
        _s.Multiplayer = _mp.Checked; _s.MaxPlayers = (int)_maxPlayers.Value;
        _s.GravityScale = (double)_gravity.Value;
        _s.SongId = (int)_songId.Value; _s.SongName = _songName.Text.Trim();
        _s.SongOffsetSec = (double)_offset.Value; _s.SongFadeIn = _fadeIn.Checked;
        _s.CopyMode = _copyMode.SelectedIndex; _s.CopyPassword = _copyPass.Text.Trim();
        _s.Password = _pass.Text.Trim();
        _s.BgColor = _bgCol; _s.GroundColor = _groundCol; _s.ObjColor = _objCol;
    }
}
