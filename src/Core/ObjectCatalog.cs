/*
 * Registers one definition per object type id, filled once by the static constructor, and answers
 * size and collision questions about placed objects from it. Each definition gives the drawn size
 * W by H, a hitbox as offset Hx, Hy and size Hw, Hh from the object's origin, and behavior flags.
 * Get falls back to type 1 for an unknown id, so Hitbox and Bounds still return a rectangle for
 * any TypeId. Hitbox applies the object's scale, or a given one, to the definition's box; Bounds
 * applies it to the drawn size.
 */
using System.Drawing;

namespace GEO_DASH.Core;

/// <summary>
/// Size and hitbox default to one 30-pixel cell with the box at the origin; entries below override
/// only what differs.
/// </summary>
public class ObjectDef
{
    public int Id;
    public string Name = "";
    public string Category = "Блоки";
    public ObjKind Kind;
    public DrawStyle Style;
    public double W = 30, H = 30;
    public double Hx, Hy, Hw = 30, Hh = 30;
    public bool Solid, Deadly, WormPhase, TopOnly, Invisible;
}

public static class ObjectCatalog
{
    public static readonly Dictionary<int, ObjectDef> All = new();

    /// <summary>
    /// Indexer assignment means a repeated id replaces the earlier definition instead of throwing.
    /// </summary>
    private static void Add(ObjectDef d) => All[d.Id] = d;

    static ObjectCatalog()
    {
        // ---------------- БЛОКИ ----------------
        Add(new ObjectDef { Id = 1, Name = "Блок", Category = "Блоки", Kind = ObjKind.Block, Style = DrawStyle.Block, Solid = true, WormPhase = true });
        // Slabs lower both drawn height and hitbox height; Hy places the box within the cell, 0
        // here and 15 in the next entry.
        Add(new ObjectDef { Id = 2, Name = "Плита (низ)", Category = "Блоки", Kind = ObjKind.Block, Style = DrawStyle.Slab, H = 15, Hh = 15, Solid = true, WormPhase = true });
        Add(new ObjectDef { Id = 3, Name = "Плита (верх)", Category = "Блоки", Kind = ObjKind.Block, Style = DrawStyle.Slab, H = 15, Hy = 15, Hh = 15, Solid = true, WormPhase = true });
        Add(new ObjectDef { Id = 4, Name = "Тонкая плита", Category = "Блоки", Kind = ObjKind.Block, Style = DrawStyle.Slab, H = 8, Hh = 8, Solid = true, WormPhase = true });
        Add(new ObjectDef { Id = 5, Name = "Склон вверх", Category = "Блоки", Kind = ObjKind.Slope, Style = DrawStyle.SlopeUp, Solid = true, WormPhase = true });
        Add(new ObjectDef { Id = 6, Name = "Склон вниз", Category = "Блоки", Kind = ObjKind.Slope, Style = DrawStyle.SlopeDown, Solid = true, WormPhase = true });
        Add(new ObjectDef { Id = 7, Name = "Платформа", Category = "Блоки", Kind = ObjKind.Block, Style = DrawStyle.Platform, H = 10, Hh = 10, Solid = true, TopOnly = true, WormPhase = true });
        Add(new ObjectDef { Id = 8, Name = "Кирпич", Category = "Блоки", Kind = ObjKind.Block, Style = DrawStyle.Brick, Solid = true, WormPhase = true });
        Add(new ObjectDef { Id = 9, Name = "Стекло", Category = "Блоки", Kind = ObjKind.Block, Style = DrawStyle.Glass, Solid = true, WormPhase = true });

        // ---------------- ШИПЫ ----------------
        Add(new ObjectDef { Id = 20, Name = "Шип", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.Spike, Deadly = true, Hx = 11, Hy = 2, Hw = 8, Hh = 16 });
        // Spike hitboxes are narrow inner boxes rather than the full cell: the small spike's box
        // spans X + 12 to X + 18 and Y + 2 to Y + 10.
        Add(new ObjectDef { Id = 21, Name = "Малый шип", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.SpikeSmall, Deadly = true, H = 15, Hx = 12, Hy = 2, Hw = 6, Hh = 8 });
        Add(new ObjectDef { Id = 22, Name = "Шип с потолка", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.Spike, Deadly = true, Hx = 11, Hy = 12, Hw = 8, Hh = 16 });
        Add(new ObjectDef { Id = 23, Name = "Пила", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.Saw, Deadly = true, Hx = 5, Hy = 5, Hw = 20, Hh = 20 });
        // The big saw is drawn over a 60 by 60 area but hits only in the 40 by 40 middle, X + 10
        // to X + 50.
        Add(new ObjectDef { Id = 24, Name = "Большая пила", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.SawBig, Deadly = true, W = 60, H = 60, Hx = 10, Hy = 10, Hw = 40, Hh = 40 });
        Add(new ObjectDef { Id = 25, Name = "Три шипа", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.SpikeRow, Deadly = true, W = 90, Hx = 6, Hy = 2, Hw = 78, Hh = 14 });
        // Deadly without being solid; Solid = false restates the default.
        Add(new ObjectDef { Id = 26, Name = "Опасный блок", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.HazardBlock, Deadly = true, Solid = false });
        Add(new ObjectDef { Id = 27, Name = "Половина шипа", Category = "Шипы", Kind = ObjKind.Hazard, Style = DrawStyle.SpikeHalf, Deadly = true, H = 15, Hx = 10, Hy = 1, Hw = 10, Hh = 9 });

        // ---------------- ШАРЫ / ПАДЫ ----------------
        Add(new ObjectDef { Id = 40, Name = "Шар (орб)", Category = "Шары и пады", Kind = ObjKind.Orb, Style = DrawStyle.Orb, Hx = -3, Hy = -3, Hw = 36, Hh = 36 });
        Add(new ObjectDef { Id = 50, Name = "Пад", Category = "Шары и пады", Kind = ObjKind.Pad, Style = DrawStyle.Pad, H = 10, Hy = 0, Hh = 10 });

        // ---------------- ПОРТАЛЫ ----------------
        Add(new ObjectDef { Id = 60, Name = "Портал", Category = "Порталы", Kind = ObjKind.Portal, Style = DrawStyle.Portal, W = 30, H = 90, Hx = 0, Hy = 0, Hw = 30, Hh = 90 });
        Add(new ObjectDef { Id = 61, Name = "Телепорт", Category = "Порталы", Kind = ObjKind.Portal, Style = DrawStyle.Teleport, W = 30, H = 90, Hw = 30, Hh = 90 });

        // ---------------- ДЕКОР ----------------
        Add(new ObjectDef { Id = 70, Name = "Квадрат (декор)", Category = "Декор", Kind = ObjKind.Deco, Style = DrawStyle.Deco });
        Add(new ObjectDef { Id = 71, Name = "Круг (декор)", Category = "Декор", Kind = ObjKind.Deco, Style = DrawStyle.DecoCircle });
        Add(new ObjectDef { Id = 72, Name = "Треугольник (декор)", Category = "Декор", Kind = ObjKind.Deco, Style = DrawStyle.DecoTri });
        Add(new ObjectDef { Id = 73, Name = "Свечение", Category = "Декор", Kind = ObjKind.Deco, Style = DrawStyle.Glow, W = 60, H = 60 });
        Add(new ObjectDef { Id = 75, Name = "Текст", Category = "Декор", Kind = ObjKind.Text, Style = DrawStyle.Text, W = 120, H = 30 });

        // ---------------- СБОР ----------------
        Add(new ObjectDef { Id = 80, Name = "Секретная монета", Category = "Сбор", Kind = ObjKind.Coin, Style = DrawStyle.Coin, Hx = -2, Hy = -2, Hw = 34, Hh = 34 });
        // Negative offsets with a size of 34 make the box reach 2 pixels past the cell on every
        // side: X - 2 to X + 32.
        Add(new ObjectDef { Id = 82, Name = "Пикап (предмет)", Category = "Сбор", Kind = ObjKind.Coin, Style = DrawStyle.Pickup, Hx = -2, Hy = -2, Hw = 34, Hh = 34 });
        // ---------------- КАРТИНКИ ----------------
        Add(new ObjectDef { Id = 98, Name = "Картинка", Category = "Картинки", Kind = ObjKind.Deco, Style = DrawStyle.Image, W = 120, H = 120, Hw = 120, Hh = 120 });

        // ---------------- ЖИДКОСТИ ----------------
        Add(new ObjectDef { Id = 94, Name = "Вода", Category = "Жидкости", Kind = ObjKind.Liquid, Style = DrawStyle.Water, W = 30, H = 30, Hw = 30, Hh = 30, WormPhase = true });
        // Wide liquids cover a 300 by 120 area, ten cells by four, with a matching hitbox.
        Add(new ObjectDef { Id = 95, Name = "Вода (широкая)", Category = "Жидкости", Kind = ObjKind.Liquid, Style = DrawStyle.Water, W = 300, H = 120, Hw = 300, Hh = 120, WormPhase = true });
        Add(new ObjectDef { Id = 96, Name = "Лава", Category = "Жидкости", Kind = ObjKind.Liquid, Style = DrawStyle.Lava, W = 30, H = 30, Hw = 30, Hh = 30, WormPhase = true });
        Add(new ObjectDef { Id = 97, Name = "Лава (широкая)", Category = "Жидкости", Kind = ObjKind.Liquid, Style = DrawStyle.Lava, W = 300, H = 120, Hw = 300, Hh = 120, WormPhase = true });

        // ---------------- СЛУЖЕБНОЕ ----------------
        Add(new ObjectDef { Id = 90, Name = "Финиш", Category = "Служебное", Kind = ObjKind.Finish, Style = DrawStyle.Finish, W = 30, H = 300, Hw = 30, Hh = 300 });
        Add(new ObjectDef { Id = 92, Name = "Чекпоинт", Category = "Служебное", Kind = ObjKind.Deco, Style = DrawStyle.Checkpoint, W = 30, H = 120, Hw = 30, Hh = 120 });

        // ---------------- ТРИГГЕРЫ ----------------
        Add(new ObjectDef { Id = 100, Name = "Триггер", Category = "Триггеры", Kind = ObjKind.Trigger, Style = DrawStyle.Trigger, Invisible = true, Hw = 30, Hh = 30 });
    }

    /// <summary>
    /// An unknown id gets the block definition rather than an exception, so an object of an
    /// unregistered type is sized and boxed like a block.
    /// </summary>
    public static ObjectDef Get(int id) => All.TryGetValue(id, out var d) ? d : All[1];

    /// <summary>
    /// Each name comes out once, in the order All yields its values; Contains scans the list on
    /// every definition.
    /// </summary>
    public static IEnumerable<string> Categories()
    {
        var list = new List<string>();
        foreach (var d in All.Values)
            if (!list.Contains(d.Category)) list.Add(d.Category);
        return list;
    }

    /// <summary>
    /// Uses the object's own scale and no offset.
    /// </summary>
    public static RectangleF Hitbox(LevelObject o) => Hitbox(o, o.ScaleX, o.ScaleY, 0, 0);

    /// <summary>The hitbox at scale (sx, sy), moved by (dx, dy); GameWorld passes the runtime ones.</summary>
    public static RectangleF Hitbox(LevelObject o, double sx, double sy, double dx, double dy)
    {
        var d = Get(o.TypeId);
        // Absolute scale keeps width and height non-negative, while the sign is handled in the
        // position below; a spike at ScaleX = 2 gets width 16.
        float w = (float)(d.Hw * Math.Abs(sx));
        float h = (float)(d.Hh * Math.Abs(sy));
        // A negative scale mirrors the box inside the drawn bounds, which then end at X: with
        // ScaleX = -1 a spike's box is X - 19 .. X - 11 inside X - 30 .. X.
        float x = (float)(o.X + dx + d.Hx * sx + Math.Min(0, d.Hw * sx));
        // Same rule on Y: a ceiling spike (Hy 12, Hh 16) at ScaleY = -1 gets Y - 12 - 16, so its
        // box runs Y - 28 to Y - 12.
        float y = (float)(o.Y + dy + d.Hy * sy + Math.Min(0, d.Hh * sy));
        return new RectangleF(x, y, w, h);
    }

    public static RectangleF Bounds(LevelObject o)
    {
        var d = Get(o.TypeId);
        // Rotation and hitbox offsets play no part here, and the scale is applied as stored, sign
        // included.
        return new RectangleF((float)o.X, (float)o.Y, (float)(d.W * o.ScaleX), (float)(d.H * o.ScaleY));
    }
}
