/*
 * Runs the level editor window, where the user places, selects, moves, transforms and deletes the
 * objects of one LevelData on a zoomable canvas, and can also playtest, save, upload or edit the
 * level's settings and music. Each change is written straight into _lv. PushUndo snapshots the
 * level as JSON before the change, and RebuildPreview re-initializes the _preview world that the
 * canvas paints and refreshes the status bar after it. Selection is a list of indices into
 * _lv.Objects, so any path that removes objects or swaps in a new LevelData clears it. Three modes
 * swap the tool panel in the bottom area and decide what a left click on the canvas does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using GEO_DASH.Core;
using GEO_DASH.Render;
using GEO_DASH.Audio;
using GEO_DASH.Net;

namespace GEO_DASH.UI;

public class EditorForm : Form
{
    /// <summary>
    /// Chooses what a left click on the canvas does and which tool panel SetMode puts into
    /// _content.
    /// </summary>
    enum Mode { Build, Edit, Delete }
    /// <summary>
    /// The level being edited. It is not readonly because Undo and Redo replace it with a level
    /// parsed from JSON.
    /// </summary>
    LevelData _lv;
    /// <summary>
    /// World built from _lv by RebuildPreview and handed to Renderer.Draw. It is re-initialized
    /// after each edit rather than patched.
    /// </summary>
    readonly GameWorld _preview = new();
    readonly ViewTransform _v = new();
    GdPanel _canvas; Panel _bottom, _modeBar, _content; Label _status;
    Mode _mode = Mode.Build;
    /// <summary>
    /// Camera position in world units and zoom factor, copied into _v on each paint. Every control
    /// that changes the zoom keeps it between 0.2 and 4.
    /// </summary>
    double _camX = 300, _camY = 240, _zoom = 1.0;
    /// <summary>
    /// Grid cell size in world units, used to draw the grid, snap placed objects and snap drags.
    /// The snap flag follows the привязка check box.
    /// </summary>
    int _grid = 30; bool _snap = true;
    /// <summary>
    /// Selected objects as indices into _lv.Objects. These indices go stale whenever objects are
    /// removed or the level is replaced, which is why those paths clear this list.
    /// </summary>
    readonly List<int> _sel = new();
    /// <summary>
    /// Deep copies made by CopySel. PasteSel clones them again, so one copy can be pasted many
    /// times.
    /// </summary>
    List<LevelObject> _clipboard = new();
    PointF _dragStart; PointF _lastMouse; bool _panning;
    /// <summary>
    /// _movingSel marks a drag of the selection and _boxSelect a rubber-band selection held in
    /// _selBox in world units. _dragSnapshot records that the current drag has already pushed its
    /// undo entry.
    /// </summary>
    bool _movingSel, _boxSelect, _dragSnapshot; RectangleF _selBox;
    /// <summary>
    /// _swiping marks a swipe selection in progress. _said is set by Status, so that a message
    /// shown during an action is not overwritten by UpdateStatus at the end of that action.
    /// </summary>
    bool _swiping, _said;
    /// <summary>
    /// Construction chosen in the Конструкции tab. PlaceObject stamps it only while that tab is the
    /// current category.
    /// </summary>
    BuildPiece? _piece;
    /// <summary>
    /// Undo and redo stacks of whole-level JSON snapshots, with the last element as the top.
    /// </summary>
    readonly List<string> _undo = new(), _redo = new();
    /// <summary>
    /// Template for the next object placed in Build mode. PlaceObject clones it, so this instance
    /// itself is never added to the level.
    /// </summary>
    LevelObject _brush = new() { TypeId = 1 };
    string _category = "Блоки";
    /// <summary>
    /// Images cached from the last successful ApiClient.ImagesAsync call, or ids typed in by hand.
    /// The Картинки tab makes one palette button per entry.
    /// </summary>
    readonly List<ImageInfo> _images = new();
    FlowLayoutPanel? _palette;
    /// <summary>
    /// Distance in world units moved by the arrow buttons and arrow keys. 30 is one grid cell, and
    /// the status bar shows the value divided by 30, so 15 reads as 0.5.
    /// </summary>
    double _step = 30;
    /// <summary>
    /// When on, a left drag from empty space in Edit mode selects by sweeping over objects. When
    /// off, the same drag draws a selection box.
    /// </summary>
    bool _swipe = true;

    public EditorForm(LevelData lv)
    {
        // _lv must be set before BuildUi runs, because BuildUi ends in SetMode, which calls
        // UpdateStatus and reads the level.
        _lv = lv;
        Text = "GEO DASH — Редактор — " + lv.Settings.Name;
        BackColor = Gd.Deep; ForeColor = Gd.Paper; Font = Gd.Reg(10);
        ClientSize = new Size(1440, 860); WindowState = FormWindowState.Maximized;
        KeyPreview = true;
        BuildUi();
        _preview.Init(_lv, false);
        // Pushes the starting state as the undo baseline. Undo never pops below this single entry.
        PushUndo();
        // Saving on FormClosing also covers closing the window from its frame. The ВЫХОД button
        // saves and then closes, so that path saves twice.
        FormClosing += (_, _) => Save();
    }

    /// <summary>
    /// Lays out the window: a status line and the tool panel docked at the bottom, a button row at
    /// the top, and the canvas filling the rest. It then hooks the canvas events and opens Build
    /// mode.
    /// </summary>
    void BuildUi()
    {
        // низ: статус + панель режимов + управление контентом
        _status = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = Theme.Dim,
            BackColor = Color.FromArgb(14, 12, 34), TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(_status);

        _bottom = new Panel { Dock = DockStyle.Bottom, Height = 236, BackColor = Color.FromArgb(18, 16, 44) };
        Controls.Add(_bottom);

        var top = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(18, 16, 44) };
        Controls.Add(top);

        _canvas = new GdPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 14, 40) };
        // WinForms docks controls starting from the back of the z-order. Bringing the Fill canvas
        // to the front makes it take only the space left over by the status line and the two
        // panels.
        Controls.Add(_canvas); _canvas.BringToFront();

        // кнопки в top
        int x = 8;
        // Local helper that captures x and advances it by the button width plus 6 pixels, so the
        // calls below lay the buttons out left to right in call order.
        GdButton ToolButton(string text, GdIcon ic, int w, Color c1, Color c2, EventHandler h)
        {
            var b = new GdButton { Text = text, Icon = ic, Left = x, Top = 4, Width = w, Height = 44,
                Color1 = c1, Color2 = c2, FontSize = 9.5f };
            b.Click += h; top.Controls.Add(b); x += w + 6; return b;
        }
        ToolButton("ВЫХОД", GdIcon.Back, 110, Color.FromArgb(160, 160, 190), Color.FromArgb(70, 70, 110), (_, _) => { Save(); Close(); });
        ToolButton("СОХР.", GdIcon.Save, 100, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100), (_, _) => { Save(); Status("Сохранено"); });
        ToolButton("ОТМЕНА", GdIcon.Back, 110, Color.FromArgb(170, 175, 210), Color.FromArgb(70, 76, 125), (_, _) => Undo());
        ToolButton("ВЕРНУТЬ", GdIcon.Refresh, 112, Color.FromArgb(170, 175, 210), Color.FromArgb(70, 76, 125), (_, _) => Redo());
        ToolButton("ТЕСТ", GdIcon.Play, 100, Color.FromArgb(120, 220, 255), Color.FromArgb(20, 110, 180), (_, _) => Playtest(false));
        ToolButton("ТРЕНИР.", GdIcon.Check, 110, Color.FromArgb(150, 185, 255), Color.FromArgb(50, 80, 170), (_, _) => Playtest(true));
        ToolButton("НАСТРОЙКИ", GdIcon.Settings, 130, Color.FromArgb(200, 170, 255), Color.FromArgb(100, 60, 180), (_, _) => OpenSettings());
        ToolButton("МУЗЫКА", GdIcon.Music, 115, Color.FromArgb(255, 180, 230), Color.FromArgb(150, 60, 130), (_, _) => OpenMusic());
        ToolButton("НА СЕРВЕР", GdIcon.Upload, 135, Color.FromArgb(255, 210, 90), Color.FromArgb(170, 120, 10), async (_, _) => await Upload());
        // Extra gap separating the zoom buttons from the command buttons.
        x += 14;
        // Each press multiplies or divides the zoom by 1.25, capped at 4 and floored at 0.2. For
        // example, 1.0 becomes 1.25, then 1.5625.
        ToolButton("", GdIcon.Plus, 48, Color.FromArgb(140, 150, 190), Color.FromArgb(60, 66, 105), (_, _) => { _zoom = Math.Min(4, _zoom * 1.25); _canvas.Invalidate(); });
        ToolButton("", GdIcon.Cross, 48, Color.FromArgb(140, 150, 190), Color.FromArgb(60, 66, 105), (_, _) => { _zoom = Math.Max(0.2, _zoom / 1.25); _canvas.Invalidate(); });
        var snap = new CheckBox { Text = "привязка", Left = x + 6, Top = 16, Width = 90, Checked = true,
            ForeColor = Gd.Paper, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat };
        // The box starts checked to match the initial value of _snap.
        snap.CheckedChanged += (_, _) => _snap = snap.Checked;
        top.Controls.Add(snap);
        var hb = new CheckBox { Text = "хитбоксы", Left = x + 102, Top = 16, Width = 92,
            ForeColor = Gd.Paper, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat };
        // ShowHitboxes is set on the Renderer type itself, so the toggle applies to all Renderer
        // drawing, not only this canvas.
        hb.CheckedChanged += (_, _) => { Renderer.ShowHitboxes = hb.Checked; _canvas.Invalidate(); };
        top.Controls.Add(hb);

        // модульки BUILD/EDIT/DELETE
        _modeBar = new Panel { Dock = DockStyle.Left, Width = 132, BackColor = Color.FromArgb(22, 20, 52) };
        // The mode bar is docked left inside the bottom panel. _content is brought to the front
        // below so that it fills the rest of that panel.
        _bottom.Controls.Add(_modeBar);
        void ModeBtn(string text, GdIcon ic, int buttonTop, Mode m, Color c1, Color c2)
        {
            var b = new GdButton { Text = text, Icon = ic, Left = 8, Top = buttonTop, Width = 116, Height = 68,
                Color1 = c1, Color2 = c2, FontSize = 10 };
            b.Click += (_, _) => SetMode(m);
            _modeBar.Controls.Add(b);
        }
        ModeBtn("BUILD", GdIcon.Plus, 8, Mode.Build, Color.FromArgb(120, 255, 170), Color.FromArgb(20, 150, 100));
        ModeBtn("EDIT", GdIcon.Edit, 82, Mode.Edit, Color.FromArgb(255, 190, 80), Color.FromArgb(170, 100, 10));
        ModeBtn("DELETE", GdIcon.Trash, 156, Mode.Delete, Color.FromArgb(240, 120, 120), Color.FromArgb(150, 40, 50));

        _content = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 16, 44) };
        _bottom.Controls.Add(_content);
        _content.BringToFront();

        _canvas.Paint += CanvasPaint;
        _canvas.MouseDown += CanvasDown;
        _canvas.MouseMove += CanvasMove;
        _canvas.MouseUp += CanvasUp;
        // Each wheel notch multiplies or divides the zoom by 1.12, within the same 0.2 to 4 range.
        // The camera position is left unchanged.
        _canvas.MouseWheel += (_, e) => { _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.12 : 1 / 1.12), 0.2, 4);
            _canvas.Invalidate(); };
        // The canvas takes focus on hover, so wheel events reach it without a click first.
        _canvas.MouseEnter += (_, _) => _canvas.Focus();
        KeyDown += EditorKeyDown;
        // Opening Build mode here fills _content and writes the first status text.
        SetMode(Mode.Build);
    }

    /// <summary>
    /// Switches the mode and rebuilds the bottom tool panel from scratch. The palette and the edit
    /// panel call it again after a tab or step change, so that their highlighted buttons are
    /// redrawn.
    /// </summary>
    void SetMode(Mode m)
    {
        _mode = m;
        Sfx.Play("click");
        // Drops the previous panel's controls before the mode's builder adds a fresh set.
        _content.Controls.Clear();
        switch (m)
        {
            case Mode.Build: BuildPalette(); break;
            case Mode.Edit: BuildEditPanel(); break;
            case Mode.Delete: BuildDeletePanel(); break;
        }
        _canvas.Invalidate();
        UpdateStatus();
    }

    /// <summary>
    /// Builds the Build-mode panel: a row of category tabs at the top and a scrolling palette below
    /// it. The current tab is drawn in the highlight colours, and the palette is filled for
    /// _category.
    /// </summary>
    void BuildPalette()
    {
        var tabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(24, 22, 56),
            WrapContents = false, AutoScroll = false, Padding = new Padding(6, 4, 6, 0) };
        _content.Controls.Add(tabs);
        _palette = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 16, 44),
            AutoScroll = true, Padding = new Padding(8, 6, 8, 6) };
        _content.Controls.Add(_palette);
        _palette.BringToFront();

        // категории
        foreach (var cat in new[] { "Блоки", "Шипы", "Порталы", "Шары и пады", "Декор", "Жидкости", "Картинки",
                                    "Сбор", "Триггеры", "Служебное", "Конструкции" })
        {
            var b = new GdButton { Text = cat, Width = 112, Height = 34, FontSize = 8f,
                Color1 = cat == _category ? Color.FromArgb(120, 220, 255) : Color.FromArgb(70, 76, 125),
                Color2 = cat == _category ? Color.FromArgb(20, 110, 180) : Color.FromArgb(34, 38, 70),
                Margin = new Padding(0, 0, 6, 0) };
            string c = cat;
            // A tab click stores its category and rebuilds the whole panel through SetMode, so the
            // highlight moves to the new tab.
            b.Click += (_, _) => { _category = c; SetMode(Mode.Build); };
            tabs.Controls.Add(b);
        }
        // Fills the palette for the remembered category, so the chosen tab survives switching
        // modes.
        ShowCategory(_category);
    }

    /// <summary>
    /// Refills the palette with one button per placeable item of a category. Ordinary buttons set
    /// _brush. The Конструкции tab sets _piece instead, and a right click on one of its buttons
    /// deletes that construction.
    /// </summary>
    void ShowCategory(string cat)
    {
        // Returns when no palette has been built yet.
        if (_palette == null) return;
        _palette.Controls.Clear();
        void AddItem(LevelObject model, string caption)
        {
            var btn = new ObjButton { Model = model, Caption = caption, Size = new Size(64, 68),
                Margin = new Padding(4), Selected = SameBrush(model) };
            // The brush is a clone, so later changes to _brush leave the button's model untouched.
            // The loop then moves the highlight to the clicked button only.
            btn.Click += (_, _) => { _brush = model.Clone();
                foreach (Control c in _palette.Controls) if (c is ObjButton ob) ob.Selected = ob == btn;
                _palette.Invalidate(true); UpdateStatus(); };
            _palette.Controls.Add(btn);
        }
        switch (cat)
        {
            case "Порталы":
                // Adds one button per portal kind except NormalSize. The kind Big gets the caption
                // обычный.
                foreach (PortalKind k in Enum.GetValues<PortalKind>())
                    if (k != PortalKind.NormalSize)
                        AddItem(new LevelObject { TypeId = 60, Portal = k }, PortalName(k));
                break;
            case "Шары и пады":
                foreach (OrbKind k in Enum.GetValues<OrbKind>())
                    AddItem(new LevelObject { TypeId = 40, Orb = k }, OrbName(k));
                foreach (PadKind k in Enum.GetValues<PadKind>())
                    AddItem(new LevelObject { TypeId = 50, Pad = k }, "пад " + PadName(k));
                break;
            case "Триггеры":
                foreach (TriggerType k in Enum.GetValues<TriggerType>())
                    AddItem(new LevelObject { TypeId = 100, Trigger = new TriggerData { Type = k } },
                        ObjButton.ShortTrigger(k));
                break;
            case "Картинки":
            {
                var load = new GdButton { Text = "КАРТИНКА С САЙТА", Icon = GdIcon.Download, Width = 230, Height = 46,
                    FontSize = 8.5f, Margin = new Padding(4),
                    Color1 = Color.FromArgb(255, 150, 215), Color2 = Color.FromArgb(160, 40, 120) };
                load.Click += async (_, _) => await PickImage();
                _palette.Controls.Add(load);
                // Image buttons use type 98 with the image id. The list stays empty until
                // PickImage fills it.
                foreach (var img in _images)
                    AddItem(new LevelObject { TypeId = 98, ImageId = img.Id }, "#" + img.Id);
                if (_images.Count == 0)
                    _palette.Controls.Add(new Label { Text = "Залей картинку на сайте в разделе «Картинки»,\nпотом нажми «КАРТИНКА С САЙТА».",
                        Width = 420, Height = 44, ForeColor = Theme.Dim, BackColor = Color.Transparent });
                break;
            }
            case "Конструкции":
            {
                // Constructions are read from BuildLibrary on every visit, so a piece saved in
                // Edit mode appears the next time this tab opens.
                var list = BuildLibrary.All();
                if (list.Count == 0)
                    _palette.Controls.Add(new Label { Text = "Пусто. Выдели кусок уровня в EDIT свайпом\nи нажми «СОХРАНИТЬ КАК КОНСТРУКЦИЮ».",
                        Width = 420, Height = 44, ForeColor = Theme.Dim, BackColor = Color.Transparent });
                foreach (var piece in list)
                {
                    var p = piece;
                    var btn = new ObjButton { Piece = p, Caption = p.Name, Size = new Size(84, 84),
                        Margin = new Padding(4), Selected = _piece != null && _piece.Name == p.Name };
                    btn.Click += (_, _) => { _piece = p;
                        foreach (Control c in _palette.Controls) if (c is ObjButton ob) ob.Selected = ob == btn;
                        _palette.Invalidate(true);
                        Status($"Конструкция «{p.Name}»: клик по полю — поставить целиком"); };
                    // A right click asks for confirmation, deletes the construction, drops it as
                    // the current piece if it was selected, and rebuilds this tab.
                    btn.MouseUp += (_, e) => {
                        if (e.Button != MouseButtons.Right) return;
                        if (!GdDialog.Confirm(this, "Конструкции", $"Удалить «{p.Name}»?")) return;
                        BuildLibrary.Delete(p.Name);
                        if (_piece != null && _piece.Name == p.Name) _piece = null;
                        ShowCategory("Конструкции"); };
                    _palette.Controls.Add(btn);
                }
                break;
            }
            default:
                // The remaining tabs list the catalog definitions whose Category text equals the
                // tab name, in the order ObjectCatalog.All enumerates them.
                foreach (var def in ObjectCatalog.All.Values)
                {
                    bool show = def.Category == cat;
                    // Portal, orb, pad and trigger kinds are skipped here. They are offered only
                    // by the enum-based tabs above, which also set the kind field on the model.
                    if (show && def.Kind is ObjKind.Portal or ObjKind.Orb or ObjKind.Pad or ObjKind.Trigger) show = false;
                    if (show) AddItem(new LevelObject { TypeId = def.Id }, def.Name);
                }
                break;
        }
    }

    /// <summary>
    /// Tells whether a palette model matches the current brush on type, portal, orb, pad, image id
    /// and trigger type. A missing trigger counts as Move on both sides, so a model without a
    /// trigger equals a brush whose trigger is Move.
    /// </summary>
    bool SameBrush(LevelObject m) => m.TypeId == _brush.TypeId && m.Portal == _brush.Portal &&
        m.Orb == _brush.Orb && m.Pad == _brush.Pad && m.ImageId == _brush.ImageId && (m.Trigger?.Type ?? TriggerType.Move) == (_brush.Trigger?.Type ?? TriggerType.Move);

    static string PortalName(PortalKind k) => k switch
    {
        PortalKind.ModeCube => "куб", PortalKind.ModeShip => "корабль", PortalKind.ModeBall => "шар",
        PortalKind.ModeUfo => "НЛО", PortalKind.ModeWave => "волна", PortalKind.ModeRobot => "робот",
        PortalKind.ModeSpider => "паук", PortalKind.ModeWorm => "червяк", PortalKind.GravityUp => "грав ↑",
        PortalKind.GravityDown => "грав ↓", PortalKind.GravityToggle => "грав ⇅", PortalKind.Mini => "мини",
        PortalKind.Big => "обычный", PortalKind.Dual => "дуал", PortalKind.Single => "один",
        PortalKind.Mirror => "зеркало", PortalKind.Unmirror => "норм", PortalKind.SpeedSlow => "0.5x",
        PortalKind.SpeedNormal => "1x", PortalKind.SpeedFast => "2x", PortalKind.SpeedFaster => "3x",
        PortalKind.SpeedFastest => "4x", PortalKind.SpeedHyper => "5x", PortalKind.SpeedUltra => "6x",
        PortalKind.Teleport => "телепорт", _ => k.ToString()
    };
    /// <summary>
    /// Any orb kind not named here gets the caption перекл.; in PadName below, any pad kind other
    /// than the four named ones is labelled паук.
    /// </summary>
    static string OrbName(OrbKind k) => k switch
    {
        OrbKind.Yellow => "жёлтый", OrbKind.Pink => "розовый", OrbKind.Blue => "синий", OrbKind.Green => "зелёный",
        OrbKind.Red => "красный", OrbKind.Black => "чёрный", OrbKind.Dash => "рывок", OrbKind.GravityDash => "гр-рывок",
        OrbKind.Spider => "паук", _ => "перекл."
    };
    static string PadName(PadKind k) => k switch
    {
        PadKind.Yellow => "жёлт", PadKind.Pink => "роз", PadKind.Blue => "син", PadKind.Red => "красн", _ => "паук"
    };

    /// <summary>
    /// Builds the Edit-mode panel: arrow buttons in a cross, step choices, rotate and flip,
    /// clipboard and delete, the object and trigger dialogs, selection helpers and the swipe
    /// toggle. Every button goes through Small, which repaints the canvas after the action.
    /// </summary>
    void BuildEditPanel()
    {
        var p = _content;
        void Small(string text, GdIcon ic, int x, int y, int w, int h, Color c1, Color c2, Action act)
        {
            var b = new GdButton { Text = text, Icon = ic, Left = x, Top = y, Width = w, Height = h,
                Color1 = c1, Color2 = c2, FontSize = 9 };
            // _said is cleared first so that a message the action sets through Status survives.
            // Otherwise the counts are refreshed.
            b.Click += (_, _) => { _said = false; act(); _canvas.Invalidate(); if (!_said) UpdateStatus(); };
            p.Controls.Add(b);
        }
        var idle1 = Color.FromArgb(150, 158, 200); var idle2 = Color.FromArgb(60, 66, 110);
        Small("", GdIcon.Back, 70, 70, 56, 56, idle1, idle2, () => MoveSel(-_step, 0));
        Small("", GdIcon.Play, 198, 70, 56, 56, idle1, idle2, () => MoveSel(_step, 0));
        // The up arrow adds to Y, so world Y grows upward on screen.
        Small("", GdIcon.Upload, 134, 12, 56, 56, idle1, idle2, () => MoveSel(0, _step));
        Small("", GdIcon.Download, 134, 128, 56, 56, idle1, idle2, () => MoveSel(0, -_step));
        // шаг
        int sx = 272;
        // Step choices in world units: 15, 30 and 150 are half a cell, one cell and five cells of
        // 30.
        foreach (var (label, val) in new (string, double)[] { ("0.5", 15), ("1", 30), ("5", 150) })
        {
            double v = val;
            // The comparison uses a tolerance because _step is a double. The button that matches
            // is highlighted.
            bool on = Math.Abs(_step - v) < 0.01;
            Small(label, GdIcon.None, sx, 12, 56, 46, on ? Color.FromArgb(120, 220, 255) : idle1,
                on ? Color.FromArgb(20, 110, 180) : idle2, () => { _step = v; SetMode(Mode.Edit); });
            sx += 62;
        }
        p.Controls.Add(new Label { Text = "шаг, клеток", Left = 272, Top = 62, Width = 180, Height = 18,
            ForeColor = Theme.Dim, BackColor = Color.Transparent });
        // повороты и зеркало
        Small("↺", GdIcon.None, 272, 86, 56, 56, idle1, idle2, () => RotateSel(-90));
        Small("↻", GdIcon.None, 334, 86, 56, 56, idle1, idle2, () => RotateSel(90));
        Small("⇄", GdIcon.None, 396, 86, 56, 56, idle1, idle2, () => FlipSel(true));
        Small("⇅", GdIcon.None, 458, 86, 56, 56, idle1, idle2, () => FlipSel(false));
        // буфер и удаление
        Small("КОПИЯ", GdIcon.Copy, 540, 12, 118, 50, Color.FromArgb(200, 170, 255), Color.FromArgb(100, 60, 180), CopySel);
        Small("ВСТАВИТЬ", GdIcon.Plus, 540, 68, 118, 50, Color.FromArgb(160, 200, 255), Color.FromArgb(50, 90, 180), PasteSel);
        Small("УДАЛИТЬ", GdIcon.Trash, 540, 124, 118, 50, Color.FromArgb(240, 120, 120), Color.FromArgb(150, 40, 50), DeleteSel);
        Small("ПРАВИТЬ ОБЪЕКТ", GdIcon.Settings, 668, 12, 190, 50, Color.FromArgb(255, 200, 90), Color.FromArgb(170, 110, 10), EditObject);
        Small("ТРИГГЕР", GdIcon.Admin, 668, 68, 190, 50, Color.FromArgb(120, 190, 255), Color.FromArgb(30, 90, 190), EditTrigger);
        Small("СНЯТЬ ВЫДЕЛЕНИЕ", GdIcon.Cross, 668, 124, 190, 50, idle1, idle2, () => _sel.Clear());
        Small("СОХРАНИТЬ КАК КОНСТРУКЦИЮ", GdIcon.Save, 868, 124, 260, 50,
            Color.FromArgb(120, 255, 180), Color.FromArgb(20, 150, 100), SaveSelectionAsPiece);
        var swipe = new GdButton { Text = _swipe ? "СВАЙП: ВКЛ" : "СВАЙП: ВЫКЛ", Icon = GdIcon.Edit,
            Left = 1056, Top = 12, Width = 180, Height = 50, FontSize = 8.5f,
            Color1 = _swipe ? Color.FromArgb(120, 255, 170) : Color.FromArgb(150, 150, 185),
            Color2 = _swipe ? Color.FromArgb(20, 150, 100) : Color.FromArgb(60, 62, 100) };
        // Toggling only flips the flag and repaints this one button. The rest of the panel is not
        // rebuilt.
        swipe.Click += (_, _) => { _swipe = !_swipe;
            swipe.Text = _swipe ? "СВАЙП: ВКЛ" : "СВАЙП: ВЫКЛ";
            swipe.Color1 = _swipe ? Color.FromArgb(120, 255, 170) : Color.FromArgb(150, 150, 185);
            swipe.Color2 = _swipe ? Color.FromArgb(20, 150, 100) : Color.FromArgb(60, 62, 100);
            swipe.Invalidate();
            Status(_swipe ? "Свайп: веди мышью — выделяется всё под курсором" : "Свайп выключен: ЛКМ по пустому — рамка выделения"); };
        p.Controls.Add(swipe);
        // Clears first and then adds every index from 0 to Count - 1, so no index is listed twice.
        Small("ВЫДЕЛИТЬ ВСЁ", GdIcon.Check, 868, 12, 180, 50, idle1, idle2,
            () => { _sel.Clear(); for (int i = 0; i < _lv.Objects.Count; i++) _sel.Add(i); });
        // Rounds each selected object's X and Y to the nearest multiple of 30, not down. For
        // example, 44 becomes 30 and 46 becomes 60.
        Small("ПО СЕТКЕ", GdIcon.Check, 868, 68, 180, 50, idle1, idle2, () =>
        {
            PushUndo();
            foreach (int i in _sel)
            { _lv.Objects[i].X = Math.Round(_lv.Objects[i].X / 30) * 30;
              _lv.Objects[i].Y = Math.Round(_lv.Objects[i].Y / 30) * 30; }
            RebuildPreview();
        });
        p.Controls.Add(new Label
        {
            Text = "ЛКМ — выделить, ЛКМ по выделенному — тащить, свайп по пустому — выделение росчерком (Shift — рамка),\nСКМ или Alt — двигать вид, стрелки — двигать выделенное, «СОХРАНИТЬ КАК КОНСТРУКЦИЮ» — свой блок в палитру",
            Left = 70, Top = 192, Width = 980, Height = 36, ForeColor = Theme.Dim, BackColor = Color.Transparent
        });
    }

    /// <summary>
    /// Builds the Delete-mode panel with three bulk-delete buttons. Like Small in Edit mode, Big
    /// resets _said, runs the action and repaints.
    /// </summary>
    void BuildDeletePanel()
    {
        var p = _content;
        void Big(string text, GdIcon ic, int x, int y, int w, Action act)
        {
            var b = new GdButton { Text = text, Icon = ic, Left = x, Top = y, Width = w, Height = 54,
                Color1 = Color.FromArgb(240, 130, 130), Color2 = Color.FromArgb(150, 45, 55), FontSize = 9.5f };
            b.Click += (_, _) => { _said = false; act(); _canvas.Invalidate(); if (!_said) UpdateStatus(); };
            p.Controls.Add(b);
        }
        Big("УДАЛИТЬ ВЫДЕЛЕННОЕ", GdIcon.Trash, 40, 20, 250, DeleteSel);
        Big("УДАЛИТЬ ТАКИЕ ЖЕ", GdIcon.Trash, 40, 86, 250, () =>
        {
            if (_sel.Count == 0) return;
            // The type is read from the first selected object only. Then every object of that type
            // in the whole level is removed, whether selected or not.
            int type = _lv.Objects[_sel[0]].TypeId;
            PushUndo();
            _lv.Objects.RemoveAll(o => o.TypeId == type);
            _sel.Clear(); RebuildPreview();
        });
        // Confirmation comes before the snapshot, so a cancelled clear adds no undo entry.
        Big("ОЧИСТИТЬ УРОВЕНЬ", GdIcon.Cross, 40, 152, 250, () =>
        {
            if (!GdDialog.Confirm(this, "Очистка", "Удалить все объекты уровня?")) return;
            PushUndo();
            _lv.Objects.Clear(); _sel.Clear(); RebuildPreview();
        });
        p.Controls.Add(new Label { Text = "В режиме DELETE клик по объекту удаляет его.\nСтирания свайпом нет — объекты удаляются по одному.",
            Left = 310, Top = 28, Width = 560, Height = 44, ForeColor = Theme.Dim, BackColor = Color.Transparent });
    }

    /// <summary>
    /// Moves every selected object by dx, dy world units as one undo step. With an empty selection
    /// nothing happens and no snapshot is taken, the same as in RotateSel and FlipSel.
    /// </summary>
    void MoveSel(double dx, double dy)
    {
        if (_sel.Count == 0) return;
        PushUndo();
        foreach (int i in _sel) { _lv.Objects[i].X += dx; _lv.Objects[i].Y += dy; }
        RebuildPreview();
    }
    void RotateSel(double deg)
    {
        if (_sel.Count == 0) return;
        PushUndo();
        // The C# remainder keeps the sign. Rotating 0 by -90 stores -90, and rotating 270 by 90
        // stores 0.
        foreach (int i in _sel) _lv.Objects[i].Rotation = (_lv.Objects[i].Rotation + deg) % 360;
        RebuildPreview();
    }
    void FlipSel(bool horizontal)
    {
        if (_sel.Count == 0) return;
        PushUndo();
        foreach (int i in _sel)
        {
            var o = _lv.Objects[i];
            // A flip toggles the flag and negates the matching scale together, so two flips return
            // both to their starting values.
            if (horizontal) { o.FlipX = !o.FlipX; o.ScaleX = -o.ScaleX; }
            else { o.FlipY = !o.FlipY; o.ScaleY = -o.ScaleY; }
        }
        RebuildPreview();
    }
    void CopySel()
    {
        // Indices past the end of the list are skipped. Each entry is a clone, so later edits of
        // the originals do not reach the clipboard.
        _clipboard = _sel.Where(i => i < _lv.Objects.Count).Select(i => _lv.Objects[i].Clone()).ToList();
        Status($"Скопировано: {_clipboard.Count}");
    }
    void PasteSel()
    {
        if (_clipboard.Count == 0) return;
        PushUndo();
        _sel.Clear();
        foreach (var o in _clipboard)
        {
            // Each pasted object is a fresh clone with Id set to 0, shifted one cell (30 units) to
            // the right. After each add, index Count - 1 is selected, so the pasted objects become
            // the new selection.
            var n = o.Clone(); n.Id = 0; n.X += 30;
            _lv.Add(n); _sel.Add(_lv.Objects.Count - 1);
        }
        RebuildPreview();
    }
    void DeleteSel()
    {
        if (_sel.Count == 0) return;
        PushUndo();
        // Indices are removed from highest to lowest so that each removal leaves the lower indices
        // still naming their objects. With {2, 5}, index 5 goes first and 2 still points at the
        // same object.
        foreach (int i in _sel.OrderByDescending(v => v))
            if (i >= 0 && i < _lv.Objects.Count) _lv.Objects.RemoveAt(i);
        _sel.Clear(); RebuildPreview();
    }

    void EditObject()
    {
        if (_sel.Count == 0) { Status("Сначала выдели объект"); return; }
        // The dialog is filled from the first selected object. On OK its values are applied to
        // every selected object as one undo step.
        using var form = new ObjectEditForm(_lv.Objects[_sel[0]]);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        PushUndo();
        foreach (int i in _sel) form.ApplyTo(_lv.Objects[i]);
        RebuildPreview();
    }
    void EditTrigger()
    {
        if (_sel.Count == 0) { Status("Сначала выдели триггер"); return; }
        // Starts from the first selected object's trigger, or from a new TriggerData when it has
        // none.
        using var form = new TriggerEditForm(_lv.Objects[_sel[0]].Trigger ?? new TriggerData());
        if (form.ShowDialog(this) != DialogResult.OK) return;
        PushUndo();
        foreach (int i in _sel)
        {
            var o = _lv.Objects[i];
            // Only objects whose catalog kind is Trigger receive the data, each as its own clone,
            // so selected non-trigger objects stay as they were.
            if (ObjectCatalog.Get(o.TypeId).Kind == ObjKind.Trigger) o.Trigger = form.Data.Clone();
        }
        RebuildPreview();
    }

    // ---- canvas ----
    void CanvasPaint(object? s, PaintEventArgs e)
    {
        var g = e.Graphics;
        // The view transform is refreshed from the camera fields on every paint. Other handlers
        // therefore only change _camX, _camY and _zoom and then invalidate.
        _v.Client = _canvas.ClientSize;
        _v.CamX = _camX; _v.CamY = _camY; _v.Zoom = _zoom;
        Renderer.Draw(g, _preview, _v, editor: true);

        // сетка
        DrawGrid(g);
        // выделение
        foreach (int i in _sel)
        {
            // Skips indices that no longer exist in the level.
            if (i < 0 || i >= _lv.Objects.Count) continue;
            var o = _lv.Objects[i];
            // Ordered bounds keep flipped objects' rectangles positive. The gold frame is grown by
            // one pixel on each side.
            var b = Renderer.Ordered(ObjectCatalog.Bounds(o));
            var r = _v.WorldRect(b.X, b.Y, b.Width, b.Height);
            using var pen = new Pen(Gd.Gold, 2.5f);
            g.DrawRectangle(pen, r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2);
        }
        if (_boxSelect)
        {
            var p1 = _v.W2S(_selBox.Left, _selBox.Top);
            var p2 = _v.W2S(_selBox.Right, _selBox.Bottom);
            // Both corners are converted to screen space and then sorted, so the rectangle is
            // valid whichever way the mapping orders them.
            var r = RectangleF.FromLTRB(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
            using var pen = new Pen(Gd.Neon, 1.5f) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }
        // маркер старта
        var sp = _v.WorldRect(0, 0, 30, 30);
        // The start marker is the 30 by 30 cell at the world origin, with the label СТАРТ drawn
        // just above it.
        using (var pen = new Pen(Gd.Lime, 2)) g.DrawRectangle(pen, sp.X, sp.Y, sp.Width, sp.Height);
        using (var f = Gd.Bold(8)) Gd.Outlined(g, "СТАРТ", f,
            new RectangleF(sp.X - 20, sp.Y - 20, sp.Width + 40, 18), Gd.Lime, StringAlignment.Center,
            StringAlignment.Center, 2);
        // призрак кисти в режиме BUILD
        if (_mode == Mode.Build)
        {
            // The ghost follows the real cursor position, read on each paint, and is drawn only
            // while the cursor is over the canvas.
            var p = _canvas.PointToClient(Cursor.Position);
            if (_canvas.ClientRectangle.Contains(p))
            {
                // WorldOf snaps the cursor, so the ghost shows the cell a click would fill, sized
                // from the brush's catalog width and height.
                var wp = WorldOf(p);
                var def = ObjectCatalog.Get(_brush.TypeId);
                var r = _v.WorldRect(wp.X, wp.Y, def.W, def.H);
                using var pen = new Pen(Color.FromArgb(160, Gd.Neon), 2);
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            }
        }
    }

    /// <summary>
    /// Draws grid lines every _grid units over the visible world area. Every eighth line is drawn
    /// brighter, which is every 240 units for a grid of 30.
    /// </summary>
    void DrawGrid(Graphics g)
    {
        float sc = _v.Scale;
        // Skips the grid when a cell would be under 5 pixels on screen. For example, 30 units at
        // scale 0.15 is 4.5 pixels.
        if (sc * _grid < 5) return;
        var r = _v.VisibleWorld();
        using var pen = new Pen(Color.FromArgb(38, 255, 255, 255));
        using var strong = new Pen(Color.FromArgb(80, 255, 255, 255));
        // Starts at the first grid line at or left of the visible edge. With Left = 47 and a grid
        // of 30, it starts at 30.
        for (double x = Math.Floor(r.Left / _grid) * _grid; x < r.Right; x += _grid)
        {
            var a = _v.W2S(x, r.Top); var b = _v.W2S(x, r.Bottom);
            // A line is strong when its coordinate is a multiple of 8 cells. Abs covers negative
            // coordinates, where the remainder comes out negative or minus zero.
            g.DrawLine(Math.Abs(x % (_grid * 8)) < 0.01 ? strong : pen, a.X, a.Y, b.X, b.Y);
        }
        for (double y = Math.Floor(r.Top / _grid) * _grid; y < r.Bottom; y += _grid)
        {
            var a = _v.W2S(r.Left, y); var b = _v.W2S(r.Right, y);
            g.DrawLine(Math.Abs(y % (_grid * 8)) < 0.01 ? strong : pen, a.X, a.Y, b.X, b.Y);
        }
    }

    /// <summary>
    /// Converts a screen point to world units and, with snapping on, floors it to the cell's
    /// corner, so 45, 70 becomes 30, 60. Flooring picks the cell that contains the point, where
    /// rounding would pick the nearest corner.
    /// </summary>
    PointF WorldOf(Point p)
    {
        var wp = _v.S2W(p.X, p.Y);
        if (_snap) wp = new PointF((float)(Math.Floor(wp.X / _grid) * _grid), (float)(Math.Floor(wp.Y / _grid) * _grid)); // snap
        return wp;
    }

    /// <summary>
    /// Starts a mouse gesture. The middle button or Alt pans, a right click deletes the object
    /// under the cursor in every mode, and a left click does what the current mode says.
    /// </summary>
    void CanvasDown(object? s, MouseEventArgs e)
    {
        _canvas.Focus(); _said = false;
        _lastMouse = e.Location;
        var wp = _v.S2W(e.X, e.Y);
        // Panning is checked before the button, so Alt with the left button pans instead of
        // placing or selecting.
        if (e.Button == MouseButtons.Middle || (ModifierKeys & Keys.Alt) != 0) { _panning = true; return; }
        if (e.Button == MouseButtons.Right)
        {
            int hit = HitTest(wp);
            // The selection is cleared after a removal because every later index shifts down by
            // one.
            if (hit >= 0) { PushUndo(); _lv.Objects.RemoveAt(hit); _sel.Clear(); RebuildPreview(); }
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        switch (_mode)
        {
            case Mode.Build:
                PlaceObject(WorldOf(e.Location));
                break;
            case Mode.Edit:
            {
                int hit = HitTest(wp);
                if (hit >= 0)
                {
                    // With Ctrl the hit object is toggled in or out. Without Ctrl, clicking an
                    // object that is already selected keeps the whole selection, so a group can be
                    // dragged together.
                    if ((ModifierKeys & Keys.Control) != 0)
                    { if (_sel.Contains(hit)) _sel.Remove(hit); else _sel.Add(hit); }
                    else if (!_sel.Contains(hit)) { _sel.Clear(); _sel.Add(hit); }
                    // _dragStart holds the unsnapped world point that CanvasMove measures the drag
                    // from.
                    _movingSel = true; _dragStart = wp;
                }
                else if (_swipe && (ModifierKeys & Keys.Control) == 0)
                {
                    // свайп выделяет всё, по чему проехали курсором
                    _swiping = true; _sel.Clear(); _dragStart = wp;
                }
                else
                {
                    // Box selection starts as an empty rectangle at the click point.
                    _boxSelect = true; _dragStart = wp;
                    _selBox = new RectangleF(wp.X, wp.Y, 0, 0);
                    // Holding Ctrl keeps the current selection, so the box adds to it.
                    if ((ModifierKeys & Keys.Control) == 0) _sel.Clear();
                }
                break;
            }
            case Mode.Delete:
            {
                int hit = HitTest(wp);
                // A left click on empty space in Delete mode pans the view instead.
                if (hit >= 0) { PushUndo(); _lv.Objects.RemoveAt(hit); _sel.Clear(); RebuildPreview(); }
                else _panning = true;
                break;
            }
        }
        // The counts are refreshed unless a branch already set a message. The canvas is repainted
        // on every path that gets here.
        if (!_said) UpdateStatus();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Continues the gesture started in CanvasDown. The first active state among panning, swiping,
    /// box selection and dragging handles the move and returns.
    /// </summary>
    void CanvasMove(object? s, MouseEventArgs e)
    {
        if (_panning)
        {
            float sc = _v.Scale;
            // Screen deltas are divided by the scale to get world units. X is subtracted and Y
            // added, so the scene follows the mouse with world Y pointing up: dragging 10 pixels
            // right at scale 2 moves the camera 5 units left.
            _camX -= (e.X - _lastMouse.X) / sc;
            _camY += (e.Y - _lastMouse.Y) / sc;
            _lastMouse = e.Location;
            _canvas.Invalidate(); return;
        }
        var wp = _v.S2W(e.X, e.Y);
        if (_swiping)
        {
            // Each object the cursor passes over is added once and the counts are refreshed.
            int hit = HitTest(wp);
            if (hit >= 0 && !_sel.Contains(hit)) { _sel.Add(hit); UpdateStatus(); }
            _canvas.Invalidate(); return;
        }
        if (_boxSelect)
        {
            _selBox = RectangleF.FromLTRB(Math.Min(_dragStart.X, wp.X), Math.Min(_dragStart.Y, wp.Y),
                Math.Max(_dragStart.X, wp.X), Math.Max(_dragStart.Y, wp.Y));
            _canvas.Invalidate(); return;
        }
        // Moving the selection requires the left button to still be held and the selection to be
        // non-empty.
        if (_movingSel && e.Button == MouseButtons.Left && _sel.Count > 0)
        {
            // With snapping on, the offset is rounded to whole cells, and nothing moves until it
            // reaches one cell. Without snapping, it must reach one unit.
            double dx = wp.X - _dragStart.X, dy = wp.Y - _dragStart.Y;
            if (_snap)
            {
                dx = Math.Round(dx / _grid) * _grid;
                dy = Math.Round(dy / _grid) * _grid;
            }
            if (Math.Abs(dx) >= (_snap ? _grid : 1) || Math.Abs(dy) >= (_snap ? _grid : 1))
            {
                // Like every other edit, a drag takes its snapshot before it changes anything:
                // once, before its first step.
                if (!_dragSnapshot) { PushUndo(); _dragSnapshot = true; }
                foreach (int i in _sel) { _lv.Objects[i].X += dx; _lv.Objects[i].Y += dy; }
                // _dragStart advances by the amount actually applied, so the remainder carries
                // over. With a grid of 30, a 40-unit pull moves 30 and keeps 10, and 20 more units
                // then make 30 again for one more cell.
                _dragStart = new PointF((float)(_dragStart.X + dx), (float)(_dragStart.Y + dy));
                RebuildPreview();
            }
            return;
        }
        // свайп для стройки
        if (_mode == Mode.Build && e.Button == MouseButtons.Left)
        {
            // In Build mode a left-button drag pans the view, after CanvasDown has already placed
            // an object at the press point.
            float sc = _v.Scale;
            _camX -= (e.X - _lastMouse.X) / sc;
            _camY += (e.Y - _lastMouse.Y) / sc;
            _lastMouse = e.Location;
        }
        _canvas.Invalidate();
    }

    void CanvasUp(object? s, MouseEventArgs e)
    {
        // The swipe message replaces the counts only when something was selected.
        if (_swiping) { _swiping = false; if (_sel.Count > 0) Status($"Выделено свайпом: {_sel.Count}"); }
        if (_boxSelect)
        {
            _boxSelect = false;
            for (int i = 0; i < _lv.Objects.Count; i++)
            {
                var o = _lv.Objects[i]; var b = ObjectCatalog.Bounds(o);
                // Every object whose bounds intersect the box is added, without duplicates. A
                // width or height below 1 is raised to 1 so that thin objects can still intersect.
                if (_selBox.IntersectsWith(new RectangleF(b.X, b.Y, Math.Max(1, b.Width), Math.Max(1, b.Height))))
                    if (!_sel.Contains(i)) _sel.Add(i);
            }
        }
        // Resetting _dragSnapshot lets the next drag push its own undo entry.
        _panning = false; _movingSel = false; _dragSnapshot = false;
        if (!_said) UpdateStatus();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Returns the index of the object under a world point, or -1 when there is none.
    /// </summary>
    int HitTest(PointF w)
    {
        // The loop scans from the end of the list, so the object added last, which is presumably
        // drawn on top, wins when objects overlap. Bounds are inclusive on all four edges, which
        // are put in order first: a flipped object's bounds have a negative width or height.
        for (int i = _lv.Objects.Count - 1; i >= 0; i--)
        {
            var o = _lv.Objects[i]; var b = Renderer.Ordered(ObjectCatalog.Bounds(o));
            if (w.X >= b.X && w.X <= b.Right && w.Y >= b.Y && w.Y <= b.Bottom) return i;
        }
        return -1;
    }

    /// <summary>
    /// Lets the user pick a site image as the brush. A successful server call replaces the cache;
    /// otherwise the cached list is reused, or an id typed by hand is accepted.
    /// </summary>
    async Task PickImage()
    {
        Status("Беру список картинок с сайта…");
        var list = await ApiClient.ImagesAsync();
        if (list.Ok && list.Data != null) { _images.Clear(); _images.AddRange(list.Data); }
        if (_images.Count == 0)
        {
            // сеть недоступна — даём ввести ID картинки вручную
            var id = GdDialog.Prompt(this, "Картинка", "Список не загрузился. Введи ID картинки с сайта:", "1");
            // A cancelled prompt, or anything that is not a positive whole number, ends the pick
            // without changing the brush.
            if (!int.TryParse((id ?? "").Trim(), out int imageId) || imageId <= 0) return;
            _images.Add(new ImageInfo { Id = imageId, Name = "Картинка " + imageId });
        }
        var labels = _images.Select(i => $"#{i.Id}  {i.Name}  ({i.Author})").ToArray();
        int choice = GdDialog.Choose(this, "Картинки с сайта", labels);
        // Cancelling or an out-of-range choice only refreshes the image tab, so images just loaded
        // still get their buttons.
        if (choice < 0 || choice >= _images.Count) { ShowCategory("Картинки"); return; }
        var img = _images[choice];
        // The image is downloaded before it becomes the brush.
        await ImageLibrary.DownloadAsync(img.Id);
        _brush = new LevelObject { TypeId = 98, ImageId = img.Id };
        _category = "Картинки";
        // SetMode rebuilds the palette on the Картинки tab and writes the counts, so the Status
        // message must come after it to stay visible.
        SetMode(Mode.Build);
        Status($"Картинка #{img.Id} выбрана — ставь кликом по полю");
    }

    /// <summary>
    /// Places the current brush, or stamps the chosen construction, at a snapped world point.
    /// </summary>
    void PlaceObject(PointF p)
    {
        // A construction is used only while its tab is the current category. Otherwise the single
        // brush is placed, even if a piece is remembered.
        if (_category == "Конструкции" && _piece != null)
        {
            PushUndo();
            var stamped = BuildLibrary.Stamp(_piece, p.X, p.Y);
            _sel.Clear();
            // The stamped objects become the new selection, each at the last index right after it
            // is added.
            foreach (var o in stamped) { _lv.Add(o); _sel.Add(_lv.Objects.Count - 1); }
            Sfx.Play("click");
            RebuildPreview();
            Status($"Поставлена конструкция «{_piece.Name}» — {stamped.Count} объектов");
            return;
        }
        var def = ObjectCatalog.Get(_brush.TypeId);
        // не кладём поверх такого же
        foreach (var o in _lv.Objects)
            if (Math.Abs(o.X - p.X) < 1 && Math.Abs(o.Y - p.Y) < 1 && o.TypeId == _brush.TypeId) return;
        // A click on a spot that already holds an object of the same type, within 1 unit on both
        // axes, places nothing and pushes no undo entry. Repeated clicks therefore do not stack
        // duplicates.
        PushUndo();
        var obj = _brush.Clone();
        // Id is reset to 0 and the position taken from the snapped point. The brush itself is left
        // untouched.
        obj.Id = 0; obj.X = p.X; obj.Y = p.Y;
        // New text objects start with the placeholder text Текст.
        if (def.Kind == ObjKind.Text) obj.Text = "Текст";
        _lv.Add(obj);
        Sfx.Play("click");
        RebuildPreview();
    }

    /// <summary>
    /// Keyboard shortcuts, which reach the form first because KeyPreview is on. Ctrl combinations
    /// are tested first and return, so Ctrl+Z never reaches the later checks.
    /// </summary>
    void EditorKeyDown(object? s, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; return; }
        if (e.Control && e.KeyCode == Keys.Y) { Redo(); e.Handled = true; return; }
        if (e.Control && e.KeyCode == Keys.S) { Save(); Status("Сохранено"); e.Handled = true; return; }
        if (e.Control && e.KeyCode == Keys.C) { CopySel(); e.Handled = true; return; }
        if (e.Control && e.KeyCode == Keys.V) { PasteSel(); e.Handled = true; return; }
        if (e.KeyCode == Keys.Delete) { DeleteSel(); e.Handled = true; return; }
        if (e.KeyCode == Keys.F5) { Playtest(false); e.Handled = true; return; }
        // The digit keys 1 to 3 switch modes without returning, and none of the arrow checks that
        // follow can match the same key.
        if (e.KeyCode == Keys.D1) SetMode(Mode.Build);
        if (e.KeyCode == Keys.D2) SetMode(Mode.Edit);
        if (e.KeyCode == Keys.D3) SetMode(Mode.Delete);
        // Arrow keys move the selection by _step, with Up adding to Y as the arrow buttons do.
        if (e.KeyCode == Keys.Left) { MoveSel(-_step, 0); e.Handled = true; return; }
        if (e.KeyCode == Keys.Right) { MoveSel(_step, 0); e.Handled = true; return; }
        if (e.KeyCode == Keys.Up) { MoveSel(0, _step); e.Handled = true; return; }
        if (e.KeyCode == Keys.Down) { MoveSel(0, -_step); e.Handled = true; }
    }

    /// <summary>
    /// Saves the selected objects as a named construction in BuildLibrary and makes it the current
    /// piece. The suggested name numbers it one past the current count of constructions.
    /// </summary>
    void SaveSelectionAsPiece()
    {
        if (_sel.Count == 0) { Status("Сначала выдели объекты — свайпом или рамкой"); return; }
        var name = GdDialog.Prompt(this, "Своя конструкция",
            $"Название для {_sel.Count} объектов:", $"Конструкция {BuildLibrary.All().Count + 1}");
        // A cancelled or blank name saves nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Stale indices are filtered out before the live objects are handed to BuildLibrary.Save.
        var objs = _sel.Where(i => i >= 0 && i < _lv.Objects.Count).Select(i => _lv.Objects[i]);
        var piece = BuildLibrary.Save(name.Trim(), objs);
        // A null result from Save counts as failure and is reported on the status line.
        if (piece == null) { Status("Не вышло сохранить"); return; }
        _piece = piece;
        Status($"Конструкция «{piece.Name}» сохранена — ищи её в BUILD, вкладка «Конструкции»");
    }

    // ---- истории ----
    void RebuildPreview() { _preview.Init(_lv, false); _canvas.Invalidate(); UpdateStatus(); }

    void PushUndo(string? before = null)
    {
        // Every edit pushes the state it is about to change, so the top of _undo is always the
        // state before the latest edit. The constructor pushes the starting state, which gives
        // Undo a baseline to go back to. A dialog that changes the level as it closes hands in
        // the state taken before it opened.
        _undo.Add(before ?? _lv.ToJson(false));
        // The stack is capped at 80 snapshots by dropping the oldest entry.
        if (_undo.Count > 80) _undo.RemoveAt(0);
        // Any new edit discards the redo history.
        _redo.Clear();
    }
    void Undo()
    {
        // The top entry is the state from before the latest edit, so it is restored and then
        // dropped. The baseline pushed by the constructor stays as the floor.
        if (_undo.Count < 2) return;
        // The current state goes to redo before it is replaced, so Redo can come back to it.
        _redo.Add(_lv.ToJson(false));
        // _lv becomes a new object parsed from JSON. RebuildPreview below re-initializes the
        // preview from this new level.
        _lv = LevelData.FromJson(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
        // The selection is cleared because its indices may not fit the restored level. The title
        // is refreshed because the level name may have changed.
        _sel.Clear(); RebuildPreview(); Text = "GEO DASH — Редактор — " + _lv.Settings.Name;
    }
    void Redo()
    {
        if (_redo.Count == 0) return;
        // Mirrors Undo. The current state goes back onto the undo stack directly, without the redo
        // clearing that PushUndo does.
        _undo.Add(_lv.ToJson(false));
        _lv = LevelData.FromJson(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
        _sel.Clear(); RebuildPreview(); Text = "GEO DASH — Редактор — " + _lv.Settings.Name;
    }

    /// <summary>
    /// Writes the level to local storage. It is called on exit, before playtests and uploads, and
    /// when the window closes.
    /// </summary>
    void Save() => LocalStore.SaveMyLevel(_lv);

    void Playtest(bool practice)
    {
        Save();
        // The playtest runs on a deep clone, so nothing the game does to its level reaches the
        // editor's copy.
        var lv = _lv.DeepClone();
        using var form = new GameForm(lv, practice, editorTest: true);
        form.ShowDialog(this);
    }

    void OpenSettings()
    {
        // The snapshot is taken before the dialog opens because the dialog edits _lv.Settings
        // itself. On OK, that earlier state becomes the undo entry.
        string before = _lv.ToJson(false);
        using var form = new LevelSettingsForm(_lv.Settings);
        // The settings dialog is given the live Settings object and changes it only on OK, which
        // is then one undo step; the preview and the window title are refreshed.
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            PushUndo(before);
            RebuildPreview();
            Text = "GEO DASH — Редактор — " + _lv.Settings.Name;
        }
    }

    void OpenMusic()
    {
        using var form = new MusicForm(_lv.Settings.SongId);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            // This dialog only returns values, so the snapshot can be taken after OK and before
            // the song fields are written.
            PushUndo();
            _lv.Settings.SongId = form.SongId;
            _lv.Settings.SongName = form.SongName;
            _lv.Settings.SongArtist = form.SongArtist;
            UpdateStatus();
        }
    }

    async Task Upload()
    {
        Save();
        // Saves locally first, then stops with a message when no account is logged in.
        if (!AppConfig.LoggedIn) { GdDialog.Info(this, "Загрузка", "Сначала войди в аккаунт (меню → ПРОФИЛЬ)."); return; }
        Status("Загружаю на сервер…");
        // The ServerId and Password stored in the settings are sent along with the level.
        var r = await ApiClient.UploadLevelAsync(_lv, _lv.Settings.ServerId, _lv.Settings.Password);
        if (r.Ok && r.Data != null)
        {
            _lv.Settings.ServerId = r.Data.Id;
            // On success the server id is stored, the version number goes up by one, and the level
            // is saved again so both persist locally.
            _lv.Settings.Version++;
            Save();
            GdDialog.Info(this, "Готово", $"Уровень на сервере под ID {r.Data.Id}.");
        }
        else
            GdDialog.Info(this, "Загрузка", r.Error + "\n\nЕсли нет сети — уровень уедет сам, когда связь появится.");
        UpdateStatus();
    }

    // A message said during a button's or a click's action stays instead of the counts.
    void Status(string s) { _status.Text = s; _said = true; }

    /// <summary>
    /// Writes the default status line: mode, brush name, selection and object counts, level length
    /// in cells, zoom, step in cells and the song. For example, a RightEdge of 900 shows a length
    /// of 30, and a _step of 15 shows a step of 0.5.
    /// </summary>
    void UpdateStatus()
    {
        string brush = ObjectCatalog.Get(_brush.TypeId).Name;
        // Type ids 60, 40, 50 and 100 are the portal, orb, pad and trigger models the palette
        // builds, so their names include the kind.
        if (_brush.TypeId == 60) brush = "портал " + PortalName(_brush.Portal);
        if (_brush.TypeId == 40) brush = "орб " + OrbName(_brush.Orb);
        if (_brush.TypeId == 50) brush = "пад " + PadName(_brush.Pad);
        if (_brush.TypeId == 100 && _brush.Trigger != null) brush = "триггер " + _brush.Trigger.Type;
        // SongId 0 shows нет, a negative id shows встроенная, and a positive id shows its number.
        _status.Text = $"режим: {_mode}   объект: {brush}   выделено: {_sel.Count}   " +
            $"объектов: {_lv.Objects.Count}   длина: {_lv.RightEdge() / 30:0} клеток   " +
            $"зум: {_zoom:0.00}   шаг: {_step / 30:0.##}   " +
            $"музыка: {(_lv.Settings.SongId == 0 ? "нет" : _lv.Settings.SongId < 0 ? "встроенная" : "#" + _lv.Settings.SongId)}";
    }
}
