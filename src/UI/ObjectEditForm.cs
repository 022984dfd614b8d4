/*
 * Builds a scrollable property dialog for one level object and writes the edited values back onto
 * whatever object is passed to ApplyTo. The constructor lays out controls from top to bottom
 * through small local helpers that share a running y position, and it seeds each control from the
 * source object. Portal, orb, pad, teleport, text and image controls are created only when the
 * object's catalog definition or fields call for them. Their fields stay null otherwise, and
 * ApplyTo skips them. ApplyTo reads the live control values, so it depends on the constructor
 * having built them.
 */
using GEO_DASH.Core;

namespace GEO_DASH.UI;

/// <summary>Диалог свойств объекта. Возвращает изменения вызывающей стороне.</summary>
public class ObjectEditForm : Form
{
    private readonly Panel _p;
    private readonly TextBox _groups, _text;
    /// <summary>
    /// _tpY and _imageId are assigned only inside the conditional sections at the end of the
    /// constructor; the other spinners are always created.
    /// </summary>
    private NumericUpDown _rot, _sx, _sy, _zOrder, _alpha, _colorChannel, _detailChannel, _tpY, _imageId;
    /// <summary>
    /// Each of these stays null unless the definition's Kind matches, and ApplyTo uses that null to
    /// decide whether to touch the matching property.
    /// </summary>
    private readonly ComboBox _portal, _orb, _pad;
    private readonly LevelObject _src;

    public ObjectEditForm(LevelObject src)
    {
        _src = src;
        Text = "GEO DASH — Объект";
        ClientSize = new(520, 620);
        BackColor = Gd.Deep; ForeColor = Gd.Paper;
        Font = Gd.Reg(10);
        StartPosition = FormStartPosition.CenterParent;
        _p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Gd.Deep };
        Controls.Add(_p);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(18, 16, 44) };
        Controls.Add(bottom);
        var ok = new GdButton { Text = "ПРИМЕНИТЬ", Icon = GdIcon.Check, Left = 200, Top = 7, Width = 160, Height = 50, Color1 = Color.FromArgb(120, 255, 170), Color2 = Color.FromArgb(20, 150, 100) };
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        var cancel = new GdButton { Text = "ОТМЕНА", Icon = GdIcon.Cross, Left = 368, Top = 7, Width = 140, Height = 50, Color1 = Color.FromArgb(200, 120, 120), Color2 = Color.FromArgb(120, 40, 50) };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bottom.Controls.Add(ok); bottom.Controls.Add(cancel);

        var def = ObjectCatalog.Get(src.TypeId);
        // шапка со штампом объекта
        var stamp = new Panel { Left = 14, Top = 10, Width = 90, Height = 90, BackColor = Color.Transparent };
        stamp.Paint += (_, e) => ObjButton.DrawObject(e.Graphics, new RectangleF(8, 8, 74, 74), src);
        _p.Controls.Add(stamp);
        _p.Controls.Add(new Label { Text = def.Name, Left = 114, Top = 26, Width = 360, Font = Gd.Title(13), ForeColor = Gd.Neon, BackColor = Color.Transparent });

        // This is the layout cursor: a label advances it by 24 and a full row by 36. Starting at
        // 112, the groups label sits at 112, its text box at 136, and the next label at 172.
        int y = 112;
        void L(string t) { _p.Controls.Add(new Label { Left = 16, Top = y, Width = 300, Height = 20, Text = t, ForeColor = Gd.Paper, Font = Gd.Bold(10), BackColor = Color.Transparent }); y += 24; }
        TextBox Tb(string val) { var t = new TextBox { Left = 16, Top = y, Width = 470, Text = val ?? "", BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle }; _p.Controls.Add(t); y += 36; return t; }
        NumericUpDown Num(double min, double max, double val, int dec, int w = 470, int left = 16)
        {
            // Minimum and Maximum are set in the initializer before Value is assigned below. With
            // decimal places the arrows step by 0.1, otherwise by 1.
            var n = new NumericUpDown { Left = left, Top = y, Width = w, DecimalPlaces = dec, Increment = dec > 0 ? 0.1M : 1M, Minimum = (decimal)min, Maximum = (decimal)max, BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper, BorderStyle = BorderStyle.FixedSingle };
            // Clamping first keeps an out-of-range stored value from making the Value setter
            // throw; a rotation of 400, for example, shows as 360.
            n.Value = (decimal)Math.Clamp(val, min, max);
            _p.Controls.Add(n);
            // A full-width field or the right one of a pair ends the row; the left one of a pair
            // leaves it to its partner.
            if (left != 16 || w == 470) y += 36;
            return n;
        }
        ComboBox Cb(string[] items, int sel)
        {
            var c = new ComboBox { Left = 16, Top = y, Width = 470, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(22, 20, 52), ForeColor = Gd.Paper, FlatStyle = FlatStyle.Flat };
            // The selected index is the enum member's position in its name list; clamping turns an
            // index past the end into the last entry.
            c.Items.AddRange(items); c.SelectedIndex = Math.Clamp(sel, 0, items.Length - 1);
            _p.Controls.Add(c); y += 36;
            return c;
        }

        L("Группы (через запятую)");
        _groups = Tb(string.Join(",", src.Groups));
        L("Поворот, градусы");
        _rot = Num(-360, 360, src.Rotation, 0, 470, 16);
        L("Масштаб X / Y");
        _sx = Num(-10, 10, src.ScaleX, 2, 140, 16);
        // X and Y share one row: the X spinner at left 16 leaves y unchanged, and the Y spinner at
        // left 168 advances it.
        _sy = Num(-10, 10, src.ScaleY, 2, 140, 168);
        L("Канал цвета / деталей");
        _colorChannel = Num(1, 999, src.BaseColorChannel, 0, 140, 16);
        _detailChannel = Num(1, 999, src.DetailColorChannel, 0, 140, 168);
        L("Прозрачность (0..1)");
        _alpha = Num(0, 1, src.Opacity, 2, 470, 16);
        L("Слой (Z)");
        _zOrder = Num(-20, 20, src.ZOrder, 0, 470, 16);

        if (def.Kind == ObjKind.Portal) { L("Вид портала"); _portal = Cb(Enum.GetNames<PortalKind>(), (int)src.Portal); }
        if (def.Kind == ObjKind.Orb) { L("Вид орба"); _orb = Cb(Enum.GetNames<OrbKind>(), (int)src.Orb); }
        if (def.Kind == ObjKind.Pad) { L("Вид пада"); _pad = Cb(Enum.GetNames<PadKind>(), (int)src.Pad); }
        // This section is shown for type id 61 or for any object whose Portal is Teleport.
        if (src.TypeId == 61 || src.Portal == PortalKind.Teleport) { L("Телепорт: Y назначения"); _tpY = Num(-3000, 3000, src.TeleportTargetY, 0); }
        if (def.Kind == ObjKind.Text) { L("Текст"); _text = Tb(src.Text); }
        if (def.Style == DrawStyle.Image) { L("ID картинки с сайта"); _imageId = Num(0, 999999, src.ImageId, 0); }
    }

    public void ApplyTo(LevelObject o)
    {
        // Entries that do not parse as a positive integer, and any repeats, are dropped: "3,
        // 5,,x,3,-2" gives 3 and 5.
        o.Groups = _groups.Text.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t.Trim(), out var g) ? g : 0).Where(g => g > 0).Distinct().ToList();
        o.Rotation = (double)_rot.Value;
        // A zero scale from the spinner is stored as 1, while negative values pass through.
        o.ScaleX = (double)_sx.Value == 0 ? 1 : (double)_sx.Value;
        o.ScaleY = (double)_sy.Value == 0 ? 1 : (double)_sy.Value;
        o.BaseColorChannel = (int)_colorChannel.Value;
        o.DetailColorChannel = (int)_detailChannel.Value;
        o.Opacity = (double)_alpha.Value;
        o.ZOrder = (int)_zOrder.Value;
        // The selected index is cast straight back to the enum, mirroring the constructor's cast,
        // so the round trip holds while each enum's values equal their positions.
        if (_portal != null) o.Portal = (PortalKind)_portal.SelectedIndex;
        if (_orb != null) o.Orb = (OrbKind)_orb.SelectedIndex;
        if (_pad != null) o.Pad = (PadKind)_pad.SelectedIndex;
        if (_tpY != null) o.TeleportTargetY = (double)_tpY.Value;
        if (_text != null) o.Text = _text.Text;
        if (_imageId != null)
        {
            o.ImageId = (int)_imageId.Value;
            // A positive id that is not yet in the image cache starts a download. The call is not
            // awaited, so ApplyTo returns before it finishes.
            if (o.ImageId > 0 && !Net.ImageLibrary.IsCached(o.ImageId)) Net.ImageLibrary.DownloadAsync(o.ImageId);
        }
    }
}
