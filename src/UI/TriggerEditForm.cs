/*
 * Builds a modal dialog for editing one trigger's settings. The layout is rebuilt each time the
 * trigger type changes. Data starts from the object passed in, or a fresh TriggerData when none is
 * given. Build lays out one control per editable property. Each control starts from the current
 * value through a getter, and each registers a setter in _apply. Collect runs every setter,
 * copying the control values back into Data. Collect runs when OK is pressed and before every type
 * switch, so values typed in the old layout are kept. The caller reads Data after a
 * DialogResult.OK.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Windows.Forms;
using GEO_DASH.Core;
namespace GEO_DASH.UI;

/// <summary>
/// The form does not save or apply anything itself. Its only output is the Data property plus the
/// DialogResult set by the OK and ОТМЕНА buttons.
/// </summary>
public class TriggerEditForm : Form
{
    /// <summary>
    /// Holds whatever src.Clone() returned, or a new TriggerData when src is null. Every control
    /// writes here through Collect, never to src.
    /// </summary>
    public TriggerData Data { get; private set; }
    /// <summary>
    /// _p is the scrolling body that Build refills, and _type is the type selector in the header.
    /// _y is the running top coordinate where the next field row is placed; each helper advances it
    /// by its row height.
    /// </summary>
    private readonly Panel _p; private readonly ComboBox _type; private int _y;
    /// <summary>
    /// One write-back action per control that Build created. It is cleared together with the
    /// controls, so setters for removed controls are never run.
    /// </summary>
    private readonly List<Action> _apply = new();

    /// <summary>
    /// Controls are created in the order header, body, footer. Build runs last because it needs _p
    /// and Data to exist.
    /// </summary>
    public TriggerEditForm(TriggerData src)
    {
        Data = src?.Clone() ?? new TriggerData();
        Text = "GEO DASH — Триггер"; ClientSize = new Size(560, 680);
        BackColor = Gd.Deep; ForeColor = Gd.Paper; Font = Gd.Reg(10); StartPosition = FormStartPosition.CenterParent;
        var hdr = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.FromArgb(18, 16, 44) }; Controls.Add(hdr);
        _type = new ComboBox { Left = 14, Top = 12, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper, FlatStyle = FlatStyle.Flat, Font = Gd.Bold(10) };
        foreach (var tt in Enum.GetValues<TriggerType>()) _type.Items.Add(TriggerEngine.Label(tt));
        // The combo index and the enum's integer value are treated as the same thing, both here
        // and when reading the selection back. This holds only while TriggerType members are
        // numbered 0, 1, 2… in declaration order, since Enum.GetValues lists them by value.
        _type.SelectedIndex = (int)Data.Type;
        // Collect runs before Type changes, so edits made in the current layout reach Data.
        // Properties shared between types, such as TargetGroup or Duration, then reappear filled
        // in. Build afterwards shows the fields for the new type.
        _type.SelectedIndexChanged += (s, e) => { Collect(); Data.Type = (TriggerType)_type.SelectedIndex; Build(); };
        hdr.Controls.Add(_type);

        // BringToFront puts the Fill panel at the front of the z-order, and WinForms docks that
        // control last. As a result it takes only the space left between the header and the
        // footer, which is added after it.
        _p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Gd.Deep }; Controls.Add(_p); _p.BringToFront();

        var ftr = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.FromArgb(18, 16, 44) }; Controls.Add(ftr);
        var ok = new GdButton { Text = "OK", Icon = GdIcon.Check, Left = 270, Top = 6, Width = 130, Height = 48, Color1 = Color.FromArgb(120, 255, 170), Color2 = Color.FromArgb(20, 150, 100) };
        // OK is the only path that runs Collect and then closes, so Data holds the control values
        // when the caller sees DialogResult.OK.
        ok.Click += (s, e) => { Collect(); DialogResult = DialogResult.OK; Close(); };
        var cancel = new GdButton { Text = "ОТМЕНА", Icon = GdIcon.Cross, Left = 408, Top = 6, Width = 130, Height = 48, Color1 = Color.FromArgb(200, 120, 120), Color2 = Color.FromArgb(120, 40, 50) };
        // Cancel skips Collect, but Data still keeps anything written by earlier Collect calls,
        // such as those made when the type was switched.
        cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        ftr.Controls.Add(ok); ftr.Controls.Add(cancel);
        Build();
    }

    /// <summary>
    /// Runs each setter in the order its control was added. When two controls write the same
    /// property, the later one wins.
    /// </summary>
    private void Collect() { foreach (var a in _apply) a(); }
    /// <summary>
    /// Places a caption in the left column of the current row, 4 pixels lower than the input so the
    /// text lines up with it. It does not advance _y; the input helper that follows does.
    /// </summary>
    private void Label(string t) => _p.Controls.Add(new Label { Left = 14, Top = _y + 4, Width = 250, Text = t, ForeColor = Gd.Paper, Font = Gd.Bold(10), BackColor = Color.Transparent });

    /// <summary>
    /// Adds a numeric row. dec sets the decimal places shown, and whole-number fields (dec 0) step
    /// by 1 instead of 0.1. The value is read once now and written back as a double on Collect.
    /// </summary>
    private void NumF(string label, Func<double> get, Action<double> set, double min, double max, int dec = 2)
    {
        Label(label);
        var nu = new NumericUpDown { Left = 276, Top = _y, Width = 240, DecimalPlaces = dec, Increment = dec > 0 ? 0.1M : 1M, Minimum = (decimal)min, Maximum = (decimal)max,
            BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper }; nu.BorderStyle = BorderStyle.FixedSingle;
        // NumericUpDown rejects a Value outside Minimum..Maximum, so the stored value is clamped
        // first. Because Collect writes it back, an out-of-range value is saved clamped. For
        // example, MoveX 12000 in a Move trigger shows as 9000 and returns as 9000 on OK.
        nu.Value = (decimal)Math.Clamp(get(), min, max);
        _p.Controls.Add(nu);
        _apply.Add(() => set((double)nu.Value));
        _y += 32;
    }
    /// <summary>
    /// Integer fields reuse NumF with zero decimals and step 1. The value read back is cast to int
    /// before it reaches the setter.
    /// </summary>
    private void NumI(string label, Func<int> get, Action<int> set, int min, int max)
        => NumF(label, () => get(), v => set((int)v), min, max, 0);
    /// <summary>
    /// Adds a single-line text row. A null value shows as empty, and leading and trailing spaces
    /// are trimmed on write-back, so "  jump " is saved as "jump".
    /// </summary>
    private void Txt(string label, Func<string> get, Action<string> set)
    {
        Label(label);
        var t = new TextBox { Left = 276, Top = _y, Width = 250, Text = get() ?? "", BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper };
        t.BorderStyle = BorderStyle.FixedSingle; t.Font = Gd.Bold(10);
        _p.Controls.Add(t);
        _apply.Add(() => set(t.Text.Trim()));
        _y += 34;
    }
    /// <summary>
    /// A checkbox row carries its own caption as the checkbox text in the input column, so it does
    /// not call Label.
    /// </summary>
    private void Chk(string label, Func<bool> get, Action<bool> set)
    {
        var c = new CheckBox { Left = 276, Top = _y, Width = 250, Text = label, Checked = get(), ForeColor = Gd.Paper, BackColor = Color.Transparent, Font = Gd.Bold(9.5f) };
        _p.Controls.Add(c);
        _apply.Add(() => set(c.Checked));
        _y += 30;
    }
    /// <summary>
    /// Lists the enum's member names in Enum.GetValues order. It selects by converting the current
    /// value to int and writes back the value whose number equals the selected index. This matches
    /// the right member only when T's members are numbered 0, 1, 2… in order.
    /// </summary>
    private void EnumPick<T>(string label, Func<T> get, Action<T> set) where T : struct, Enum
    {
        Label(label);
        var cb = new ComboBox { Left = 276, Top = _y, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper, FlatStyle = FlatStyle.Flat };
        foreach (var v in Enum.GetValues<T>()) cb.Items.Add(v.ToString());
        cb.SelectedIndex = Convert.ToInt32(get());
        _p.Controls.Add(cb);
        _apply.Add(() => set((T)Enum.ToObject(typeof(T), cb.SelectedIndex)));
        _y += 32;
    }
    /// <summary>
    /// Shows the colour as the background of a button that opens a ColorDialog. The colour is
    /// stored as a packed ARGB int through the getter and setter.
    /// </summary>
    private void ColorPick(string label, Func<int> get, Action<int> set)
    {
        Label(label);
        var btn = new Button { Left = 276, Top = _y, Width = 240, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(get()) };
        // cur is captured by both the click handler and the write-back. The value from the dialog
        // therefore survives until Collect, and if the dialog is never confirmed, the original
        // value is written back unchanged.
        int cur = get();
        // Only an OK from the dialog updates cur and the button colour. ToArgb stores the chosen
        // colour as an int including its alpha byte.
        btn.Click += (s, e) => { using var cd = new ColorDialog { Color = Color.FromArgb(cur), FullOpen = true }; if (cd.ShowDialog() == DialogResult.OK) { cur = cd.Color.ToArgb(); btn.BackColor = cd.Color; } };
        _p.Controls.Add(btn);
        _apply.Add(() => set(cur));
        _y += 34;
    }

    /// <summary>
    /// Rebuilds the body from Data. The result has an optional target-group row, the rows specific
    /// to the type, and the shared "how it fires" rows, in that order from the top.
    /// </summary>
    private void Build()
    {
        // Removing the old controls, dropping their setters and resetting _y to 12 must happen
        // together. Otherwise old setters would overwrite Data, or the new rows would start below
        // the old layout.
        _p.Controls.Clear(); _apply.Clear(); _y = 12;
        var d = Data;
        // Every type except Camera, CameraZoom, Song and Sfx gets a target group row at the top.
        if (d.Type is not (TriggerType.Camera or TriggerType.CameraZoom or TriggerType.Song or TriggerType.Sfx))
            NumI("Целевая группа", () => d.TargetGroup, v => d.TargetGroup = v, 0, 9999);

        // Several types share one property with different ranges. Because values are clamped when
        // shown and written back on OK, switching type can change a value. For example, Duration 0
        // set under Move becomes 0.05 after switching to Shake, whose range starts at 0.05.
        switch (d.Type)
        {
            case TriggerType.Move: case TriggerType.Keyframe:
                NumF("Сдвиг X (единиц)", () => d.MoveX, v => d.MoveX = v, -9000, 9000, 1);
                NumF("Сдвиг Y (единиц)", () => d.MoveY, v => d.MoveY = v, -9000, 9000, 1);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0, 60);
                EnumPick("Плавность", () => d.Easing, v => d.Easing = v);
                NumF("Сила плавности", () => d.EaseRate, v => d.EaseRate = v, 0.1, 10, 1);
                break;
            case TriggerType.Rotate:
                NumF("Градусы", () => d.Degrees, v => d.Degrees = v, -3600, 3600, 1);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0, 60);
                NumI("Группа центра вращения", () => d.CenterGroup, v => d.CenterGroup = v, 0, 9999);
                EnumPick("Плавность", () => d.Easing, v => d.Easing = v);
                break;
            case TriggerType.Scale:
                NumF("Масштаб X", () => d.ScaleX, v => d.ScaleX = v, 0.05, 20, 2);
                NumF("Масштаб Y", () => d.ScaleY, v => d.ScaleY = v, 0.05, 20, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0, 60);
                EnumPick("Плавность", () => d.Easing, v => d.Easing = v);
                break;
            case TriggerType.Alpha:
                NumF("Прозрачность (0..1)", () => d.Opacity, v => d.Opacity = v, 0, 1, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0, 60);
                break;
            case TriggerType.Toggle: case TriggerType.Trail: case TriggerType.Reverse:
                Chk("включить (иначе выключить)", () => d.Activate, v => d.Activate = v);
                break;
            case TriggerType.Spawn:
                NumF("Задержка, сек", () => d.SpawnDelay, v => d.SpawnDelay = v, 0, 120);
                Chk("мульти-триггер (можно много раз)", () => d.MultiTrigger, v => d.MultiTrigger = v);
                break;
            case TriggerType.Pulse:
                ColorPick("Цвет пульса", () => d.Color, v => d.Color = v);
                Chk("пульсировать группу (иначе канал)", () => d.PulseToGroup, v => d.PulseToGroup = v);
                NumI("Канал цвета", () => d.ColorChannel, v => d.ColorChannel = v, 1, 999);
                NumF("Нарастание, сек", () => d.PulseFadeIn, v => d.PulseFadeIn = v, 0, 10);
                NumF("Удержание, сек", () => d.PulseHold, v => d.PulseHold = v, 0, 10);
                NumF("Затухание, сек", () => d.PulseFadeOut, v => d.PulseFadeOut = v, 0, 10);
                break;
            case TriggerType.Color: case TriggerType.BgColor: case TriggerType.GroundColor:
                // Color, BgColor and GroundColor share this section, but only Color asks for a
                // colour channel.
                if (d.Type == TriggerType.Color) NumI("Канал цвета", () => d.ColorChannel, v => d.ColorChannel = v, 1, 999);
                ColorPick("Цвет", () => d.Color, v => d.Color = v);
                NumF("Время перехода, сек", () => d.FadeTime, v => d.FadeTime = v, 0, 30);
                Chk("blending", () => d.Blending, v => d.Blending = v);
                break;
            case TriggerType.Shake:
                NumF("Сила", () => d.ShakeStrength, v => d.ShakeStrength = v, 0, 200, 1);
                NumF("Интервал, сек", () => d.ShakeInterval, v => d.ShakeInterval = v, 0.01, 2, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 30);
                break;
            case TriggerType.Follow: case TriggerType.FollowPlayerY:
                NumF("Коэффициент X", () => d.FollowXMod, v => d.FollowXMod = v, -10, 10, 2);
                NumF("Коэффициент Y", () => d.FollowYMod, v => d.FollowYMod = v, -10, 10, 2);
                // The caption tells the user that 0 means endless, and the range allows up to 600
                // seconds.
                NumF("Длительность, сек (0 = бесконечно)", () => d.Duration, v => d.Duration = v, 0, 600);
                NumF("Макс. скорость", () => d.FollowMaxSpeed, v => d.FollowMaxSpeed = v, 0, 5000, 0);
                break;
            case TriggerType.Count: case TriggerType.InstantCount:
                NumI("ID предмета", () => d.ItemId, v => d.ItemId = v, 1, 9999);
                // TargetCount goes down to -999, so counts below zero can be entered. The checkbox
                // below switches between an exact match and "at least".
                NumI("Нужное количество", () => d.TargetCount, v => d.TargetCount = v, -999, 9999);
                Chk("срабатывать при >= (а не ==)", () => d.CountMultiActivate, v => d.CountMultiActivate = v);
                NumI("Группа «иначе»", () => d.GroupB, v => d.GroupB = v, 0, 9999);
                break;
            case TriggerType.Pickup:
                NumI("ID предмета", () => d.ItemId, v => d.ItemId = v, 1, 9999);
                NumI("Сколько выдать", () => d.Count, v => d.Count = v, -999, 999);
                break;
            case TriggerType.Collision: case TriggerType.InstantCollision:
                NumI("Группа блока A", () => d.BlockA, v => d.BlockA = v, 0, 9999);
                NumI("Группа «иначе»", () => d.GroupB, v => d.GroupB = v, 0, 9999);
                break;
            case TriggerType.Random:
                NumF("Шанс, %", () => d.Chance, v => d.Chance = v, 0, 100, 1);
                NumI("Вторая группа", () => d.GroupB, v => d.GroupB = v, 0, 9999);
                break;
            case TriggerType.Timer:
                NumF("Время, сек", () => d.TimerSeconds, v => d.TimerSeconds = v, 0, 600);
                break;
            case TriggerType.Camera:
                NumF("Смещение X", () => d.CamOffsetX, v => d.CamOffsetX = v, -2000, 2000, 1);
                NumF("Смещение Y", () => d.CamOffsetY, v => d.CamOffsetY = v, -2000, 2000, 1);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0, 30);
                Chk("статичная камера", () => d.CamStatic, v => d.CamStatic = v);
                break;
            case TriggerType.CameraZoom:
                NumF("Зум", () => d.CamZoom, v => d.CamZoom = v, 0.3, 3, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0, 30);
                break;
            case TriggerType.Song:
                // The caption marks negative IDs as built-in tracks. The range runs from -99 up to
                // 99999999.
                NumI("ID трека (минус — встроенный)", () => d.SongId, v => d.SongId = v, -99, 99999999);
                NumF("Громкость", () => d.SongVolume, v => d.SongVolume = v, 0, 1, 2);
                NumF("Старт, сек", () => d.SongStartSec, v => d.SongStartSec = v, 0, 600);
                Chk("зациклить", () => d.SongLoop, v => d.SongLoop = v);
                break;
            case TriggerType.Gravity:
                // Direction is an integer limited to -1, 0 or 1. The caption gives -1 as up, 0 as
                // toggle and 1 as down.
                NumI("Направление (-1 вверх, 0 переключить, 1 вниз)", () => d.GravityDir, v => d.GravityDir = v, -1, 1);
                NumF("Множитель гравитации", () => d.GravityMul, v => d.GravityMul = v, 0.1, 5, 2);
                break;
            case TriggerType.Teleport:
                NumF("Y назначения", () => d.TeleportY, v => d.TeleportY = v, -3000, 3000, 1);
                Chk("сохранить скорость", () => d.TeleportSmooth, v => d.TeleportSmooth = v);
                break;
            // The speed is chosen from the names of the enum type of d.Speed, through EnumPick.
            case TriggerType.SpeedChange: EnumPick("Скорость", () => d.Speed, v => d.Speed = v); break;
            case TriggerType.Gradient:
                ColorPick("Цвет сверху", () => d.Color, v => d.Color = v);
                ColorPick("Цвет снизу", () => d.Color2, v => d.Color2 = v);
                Chk("включить (иначе убрать)", () => d.Activate, v => d.Activate = v);
                break;
            case TriggerType.Particles:
                NumI("Сколько частиц", () => d.Count, v => d.Count = v, 1, 120);
                ColorPick("Цвет", () => d.Color, v => d.Color = v);
                NumF("Сила разлёта (0..1)", () => d.FxStrength, v => d.FxStrength = v, 0, 1, 2);
                break;
            case TriggerType.Shockwave: case TriggerType.Chromatic: case TriggerType.Pixelate: case TriggerType.Glitch: case TriggerType.InvertColor: case TriggerType.Grayscale: case TriggerType.Blur: case TriggerType.Vignette:
                NumF("Сила (0..1)", () => d.FxStrength, v => d.FxStrength = v, 0, 1, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 60);
                break;
            case TriggerType.Flash:
                ColorPick("Цвет вспышки", () => d.Color, v => d.Color = v);
                NumF("Сила (0..1)", () => d.FxStrength, v => d.FxStrength = v, 0, 1, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 10);
                break;
            case TriggerType.Bump:
                NumF("Сила тряски", () => d.ShakeStrength, v => d.ShakeStrength = v, 0, 200, 1);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 10);
                break;
            case TriggerType.TimeWarp:
                NumF("Скорость времени (1 = обычная)", () => d.TimeScale, v => d.TimeScale = v, 0.1, 4, 2);
                break;
            case TriggerType.AreaMove:
                NumF("Радиус, единиц", () => d.AreaRadius, v => d.AreaRadius = v, 30, 3000, 0);
                NumF("Сдвиг X", () => d.MoveX, v => d.MoveX = v, -2000, 2000, 1);
                NumF("Сдвиг Y", () => d.MoveY, v => d.MoveY = v, -2000, 2000, 1);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 60);
                EnumPick("Плавность", () => d.Easing, v => d.Easing = v);
                break;
            case TriggerType.AreaRotate:
                NumF("Радиус, единиц", () => d.AreaRadius, v => d.AreaRadius = v, 30, 3000, 0);
                NumF("Градусы", () => d.Degrees, v => d.Degrees = v, -3600, 3600, 1);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 60);
                break;
            case TriggerType.AreaScale:
                NumF("Радиус, единиц", () => d.AreaRadius, v => d.AreaRadius = v, 30, 3000, 0);
                NumF("Масштаб X", () => d.ScaleX, v => d.ScaleX = v, 0.05, 20, 2);
                NumF("Масштаб Y", () => d.ScaleY, v => d.ScaleY = v, 0.05, 20, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 60);
                break;
            case TriggerType.AreaFade:
                NumF("Радиус, единиц", () => d.AreaRadius, v => d.AreaRadius = v, 30, 3000, 0);
                NumF("Прозрачность (0..1)", () => d.Opacity, v => d.Opacity = v, 0, 1, 2);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 60);
                break;
            case TriggerType.AreaTint:
                NumF("Радиус, единиц", () => d.AreaRadius, v => d.AreaRadius = v, 30, 3000, 0);
                ColorPick("Цвет", () => d.Color, v => d.Color = v);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0.05, 60);
                break;
            case TriggerType.Sequence:
                NumI("Группа 2", () => d.GroupB, v => d.GroupB = v, 0, 9999);
                // Sequence reuses GroupB, CenterGroup and SecondaryGroup as its groups 2, 3 and 4.
                // The step pause has a floor of 0.02 seconds.
                NumI("Группа 3", () => d.CenterGroup, v => d.CenterGroup = v, 0, 9999);
                NumI("Группа 4", () => d.SecondaryGroup, v => d.SecondaryGroup = v, 0, 9999);
                NumF("Пауза между шагами, сек", () => d.StepDelay, v => d.StepDelay = v, 0.02, 10, 2);
                break;
            case TriggerType.AdvancedFollow:
                NumF("Коэффициент X", () => d.FollowXMod, v => d.FollowXMod = v, -10, 10, 2);
                NumF("Коэффициент Y", () => d.FollowYMod, v => d.FollowYMod = v, -10, 10, 2);
                NumF("Задержка, сек", () => d.FollowDelay, v => d.FollowDelay = v, 0, 5, 2);
                NumF("Макс. скорость", () => d.FollowMaxSpeed, v => d.FollowMaxSpeed = v, 0, 5000, 0);
                NumF("Длительность, сек (0 = всегда)", () => d.Duration, v => d.Duration = v, 0, 600);
                break;
            case TriggerType.CameraEdge: case TriggerType.CameraGuide:
                NumF("Смещение X", () => d.CamOffsetX, v => d.CamOffsetX = v, -2000, 2000, 1);
                NumF("Смещение Y", () => d.CamOffsetY, v => d.CamOffsetY = v, -2000, 2000, 1);
                NumF("Длительность, сек", () => d.Duration, v => d.Duration = v, 0, 30);
                break;
            case TriggerType.CameraStatic:
                Chk("камера стоит на месте", () => d.CamStatic, v => d.CamStatic = v);
                break;
            case TriggerType.CameraRotate: case TriggerType.RotateGameplay:
                NumF("Градусы", () => d.Degrees, v => d.Degrees = v, -180, 180, 1);
                break;
            case TriggerType.GameplayOffset:
                NumF("Сдвиг X", () => d.MoveX, v => d.MoveX = v, -600, 600, 1);
                NumF("Сдвиг Y", () => d.MoveY, v => d.MoveY = v, -600, 600, 1);
                break;
            case TriggerType.Event: case TriggerType.Reset:
                NumI("Номер события", () => d.EventId, v => d.EventId = v, 0, 9999);
                break;
            case TriggerType.ItemEdit:
                NumI("ID счётчика", () => d.ItemId, v => d.ItemId = v, 1, 9999);
                NumI("Изменить на", () => d.Count, v => d.Count = v, -9999, 9999);
                break;
            case TriggerType.PersistentItem:
                NumI("ID счётчика", () => d.ItemId, v => d.ItemId = v, 1, 9999);
                break;
            case TriggerType.ItemCompare:
                NumI("ID счётчика", () => d.ItemId, v => d.ItemId = v, 1, 9999);
                // The comparison is entered as a number from 0 to 5. The caption lists which
                // operator each number stands for.
                NumI("Сравнение: 0 ==, 1 >, 2 <, 3 >=, 4 <=, 5 !=", () => d.Compare, v => d.Compare = v, 0, 5);
                NumI("Значение", () => d.TargetCount, v => d.TargetCount = v, -9999, 9999);
                NumI("Группа «верно»", () => d.TrueGroup, v => d.TrueGroup = v, 0, 9999);
                NumI("Группа «неверно»", () => d.FalseGroup, v => d.FalseGroup = v, 0, 9999);
                break;
            case TriggerType.ToggleBlock: case TriggerType.LinkVisible:
                Chk("включить (иначе выключить)", () => d.Activate, v => d.Activate = v);
                break;
            case TriggerType.EnterEffect:
                NumF("Прозрачность появления", () => d.Opacity, v => d.Opacity = v, 0, 1, 2);
                break;
            case TriggerType.Sfx:
                // The sound is free text. The caption lists the expected names, and the value is
                // trimmed on write-back.
                Txt("Звук (click, jump, orb, coin, death)", () => d.SfxName, v => d.SfxName = v);
                break;
            case TriggerType.EditSong:
                NumI("ID трека (0 — текущий)", () => d.SongId, v => d.SongId = v, -99, 99999999);
                NumF("Громкость", () => d.SongVolume, v => d.SongVolume = v, 0, 1, 2);
                NumF("Старт, сек", () => d.SongStartSec, v => d.SongStartSec = v, 0, 600);
                Chk("зациклить", () => d.SongLoop, v => d.SongLoop = v);
                break;
            case TriggerType.Options:
                Chk("менять режим игры", () => d.OptChangeMode, v => d.OptChangeMode = v);
                EnumPick("Режим", () => d.OptMode, v => d.OptMode = v);
                Chk("мини", () => d.OptMini, v => d.OptMini = v);
                Chk("дуал", () => d.OptDual, v => d.OptDual = v);
                Chk("зеркально", () => d.OptMirror, v => d.OptMirror = v);
                break;
        }
        // The gap, the section caption and the 26-pixel step that follows place the trigger-mode
        // rows under a separate heading. Label does not advance _y by itself.
        _y += 8; Label("— как срабатывает —"); _y += 26;
        // These two checkboxes appear for every type, including Spawn.
        Chk("по касанию игрока (touch)", () => d.TouchTriggered, v => d.TouchTriggered = v);
        Chk("только по Spawn (не по X)", () => d.SpawnTriggered, v => d.SpawnTriggered = v);
        // Spawn already shows MultiTrigger and SpawnDelay in its own section. Hiding them here
        // avoids two controls writing the same property, where the later one would overwrite the
        // first during Collect.
        if (d.Type != TriggerType.Spawn)
        {
            Chk("мульти-триггер", () => d.MultiTrigger, v => d.MultiTrigger = v);
            NumF("Задержка перед запуском, сек", () => d.SpawnDelay, v => d.SpawnDelay = v, 0, 120);
        }
    }
}
