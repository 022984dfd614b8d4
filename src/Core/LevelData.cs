/*
 * Holds a level as objects, color channel definitions and settings, and moves it to and from JSON.
 * Add assigns ids through NextObjectId only when an object's id is 0. Save stamps
 * Settings.LengthUnits from RightEdge and writes indented JSON. Load and DeepClone both go through
 * FromJson, which swaps null collections for empty ones. CreateDemo builds its level on a 30-pixel
 * grid through the same Add path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GEO_DASH.Core;

/// <summary>Объект уровня.</summary>
public class LevelObject
{
    public int Id { get; set; }
    public int TypeId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Rotation { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    public int ZOrder { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public PortalKind Portal { get; set; }
    public OrbKind Orb { get; set; }
    public PadKind Pad { get; set; }
    public GameMode PortalMode { get; set; }
    public TriggerData? Trigger { get; set; }
    public int ImageId { get; set; }
    public int BaseColorChannel { get; set; } = 1;
    public int DetailColorChannel { get; set; } = 2;
    public double Opacity { get; set; } = 1;
    public List<int> Groups { get; set; } = new();
    public int CoinIndex { get; set; }
    public SpeedTier PortalSpeed { get; set; } = SpeedTier.Normal;
    public double TeleportTargetY { get; set; }
    public string Text { get; set; } = "";

    /// <summary>Рантайм-состояние (коины, пикапы и т.д.) — не сериализуется.</summary>
    [JsonIgnore] public object? RuntimeTag;

    /// <summary>
    /// MemberwiseClone shares reference members, so Groups gets its own list and Trigger its own
    /// copy; otherwise editing the clone's groups or trigger would change the original. RuntimeTag
    /// is cleared so runtime state stays behind.
    /// </summary>
    public LevelObject Clone()
    {
        var c = (LevelObject)MemberwiseClone();
        c.Groups = new List<int>(Groups);
        c.Trigger = Trigger?.Clone();
        c.RuntimeTag = null;
        return c;
    }
}

public class ColorChannelDef
{
    public int Id { get; set; }
    /// <summary>
    /// The unchecked cast keeps the bit pattern of a constant above int.MaxValue, so the stored
    /// number is -1.
    /// </summary>
    public int Color { get; set; } = unchecked((int)0xFFFFFFFF);
    public double Opacity { get; set; } = 1;
    public bool Blending { get; set; }
}

public class LevelData
{
    public int Format { get; set; } = 1;
    public LevelSettings Settings { get; set; } = new();
    public List<LevelObject> Objects { get; set; } = new();
    public List<ColorChannelDef> Colors { get; set; } = new();
    [JsonIgnore] private int _nextId = 1;

    /// <summary>
    /// Raises the counter past the largest Id present before handing it out, so ids from a loaded
    /// file are not reissued. Example: ids 3 and 7 with the counter at 1 give 8, then 9. The
    /// counter never goes down.
    /// </summary>
    public int NextObjectId()
    {
        foreach (var o in Objects) if (o.Id >= _nextId) _nextId = o.Id + 1;
        return _nextId++;
    }

    public void Add(LevelObject o)
    {
        // A nonzero id is kept as given and not checked against the ids already in the list.
        if (o.Id == 0) o.Id = NextObjectId();
        Objects.Add(o);
    }

    /// <summary>Правая граница уровня в пикселях.</summary>
    public double RightEdge()
    {
        // At least 1200, otherwise one cell past the furthest origin, ignoring width and scale:
        // the demo finish at X = 5100 gives 5130.
        double max = 1200;
        foreach (var o in Objects)
            if (o.X + 30 > max) max = o.X + 30;
        return max;
    }

    /// <summary>
    /// Returns the first match; a missing channel is created and added to Colors, so it is saved
    /// afterwards. Channel 1 gets 0xFF000000, every other id 0xFFFFFFFF.
    /// </summary>
    public ColorChannelDef GetChannel(int id)
    {
        foreach (var c in Colors) if (c.Id == id) return c;
        var d = new ColorChannelDef { Id = id, Color = id == 1 ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF) };
        Colors.Add(d);
        return d;
    }

    // ---- сериализация ----
    private static readonly JsonSerializerOptions Opt = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Both option sets drop null properties and write enums by name; only indentation differs.
    /// </summary>
    private static readonly JsonSerializerOptions OptPretty = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public string ToJson(bool pretty = false) => JsonSerializer.Serialize(this, pretty ? OptPretty : Opt);

    /// <summary>
    /// Malformed JSON throws, so a caller never takes an unreadable level for an empty one and
    /// saves it over the file.
    /// </summary>
    public static LevelData FromJson(string json)
    {
        // A JSON null literal deserializes to null and becomes an empty level; the checks below
        // cover collections written as null.
        var d = JsonSerializer.Deserialize<LevelData>(json, Opt) ?? new LevelData();
        d.Settings ??= new LevelSettings();
        d.Objects ??= new List<LevelObject>();
        d.Colors ??= new List<ColorChannelDef>();
        return d;
    }

    public void Save(string path)
    {
        // Recomputed so the saved length matches the objects; this changes Settings in memory too.
        Settings.LengthUnits = RightEdge();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, ToJson(pretty: true));
    }

    public static LevelData Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// A JSON round trip copies only serialized state: RuntimeTag and the id counter are left
    /// behind, and the counter catches up on the next NextObjectId call.
    /// </summary>
    public LevelData DeepClone() => FromJson(ToJson());

    /// <summary>Демо-уровень, чтобы редактор открывался с реальными порталами/препятствиями.</summary>
    public static LevelData CreateDemo()
    {
        var lv = new LevelData();
        // Helpers take grid cells and multiply by 30, so Spike(20, 0) lands at X = 600.
        void Block(int gx, int gy) => lv.Add(new LevelObject { TypeId = 1, X = gx * 30, Y = gy * 30 });
        void Spike(int gx, int gy) => lv.Add(new LevelObject { TypeId = 20, X = gx * 30, Y = gy * 30 });
        void Portal(int gx, int gy, PortalKind k) => lv.Add(new LevelObject { TypeId = 60, X = gx * 30, Y = gy * 30, Portal = k });
        void Orb(int gx, int gy, OrbKind k) => lv.Add(new LevelObject { TypeId = 40, X = gx * 30, Y = gy * 30, Orb = k });

        lv.Settings.Name = "Добро пожаловать в GEO DASH";
        lv.Settings.Author = "LevelMaker";
        lv.Settings.Difficulty = Difficulty.Easy;
        lv.Settings.Description = "Стартовый уровень: куб, шипы, порталы режимов и скорости до 6x.";

        for (int x = 10; x < 20; x++) Spike(x * 2, 0);
        for (int x = 26; x < 32; x++) Block(x, 0);
        Spike(34, 0); Spike(40, 0); Spike(41, 0);
        for (int x = 46; x < 50; x++) Block(x, 1);
        Orb(52, 3, OrbKind.Yellow);
        Portal(58, 1, PortalKind.SpeedFast);
        Spike(64, 0); Spike(70, 0);
        Portal(76, 1, PortalKind.ModeShip);
        for (int x = 82; x < 102; x++) { Block(x, 6); Block(x, -1); }
        Portal(104, 1, PortalKind.ModeWorm);
        for (int x = 108; x < 132; x++) Block(x, 0);
        for (int x = 112; x < 118; x++) Block(x, 1);
        Spike(120, 2);
        Portal(134, 1, PortalKind.ModeCube);
        Portal(140, 1, PortalKind.SpeedHyper);
        for (int x = 146; x < 162; x += 4) Spike(x, 0);
        // Unlike the helpers, X here is in pixels, 170 cells in.
        lv.Add(new LevelObject { TypeId = 90, X = 5100 }); // финиш
        return lv;
    }
}
