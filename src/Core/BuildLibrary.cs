/*
 * Keeps a named library of reusable object groups in builds.json under the data directory, read
 * once into a static cache. Every later call works on that cached list. Save shifts a selection so
 * its lowest X and Y become zero, replaces any piece of the same name, and rewrites the whole
 * file. Stamp places clones of a stored piece at a chosen point.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GEO_DASH.Core;

public class BuildPiece
{
    public string Name { get; set; } = "";
    public List<LevelObject> Objects { get; set; } = new();

    /// <summary>
    /// Save shifts objects to start at zero, so the furthest right edge (X plus the catalog width
    /// of the type) is the width; an empty piece reports 30.
    /// </summary>
    public double Width => Objects.Count != 0 ? Objects.Max(o => o.X + ObjectCatalog.Get(o.TypeId).W) : 30d;
    public double Height => Objects.Count != 0 ? Objects.Max(o => o.Y + ObjectCatalog.Get(o.TypeId).H) : 30d;
}

public static class BuildLibrary
{
    static readonly JsonSerializerOptions Opt = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static List<BuildPiece>? _cache;
    /// <summary>Set when builds.json exists but could not be read; it is then never written over.</summary>
    static bool _unreadable;

    static string FilePath => Path.Combine(AppConfig.DataDir, "builds.json");

    public static List<BuildPiece> All()
    {
        if (_cache != null) return _cache;
        try
        {
            if (File.Exists(FilePath))
                _cache = JsonSerializer.Deserialize<List<BuildPiece>>(File.ReadAllText(FilePath));
        }
        catch { _unreadable = true; }
        return _cache ??= new List<BuildPiece>();
    }

    static bool Flush()
    {
        if (_unreadable) return false;
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(All(), Opt)); return true; } catch { return false; }
    }

    public static BuildPiece? Save(string name, IEnumerable<LevelObject>? objects)
    {
        var list = objects?.Where(o => o != null).Select(o => o.Clone()).ToList() ?? new List<LevelObject>();
        if (list.Count == 0) return null;
        // Example: objects at (100,50) and (130,80) are stored at (0,0) and (30,30), and Stamp at
        // (500,200) then places them at (500,200) and (530,230).
        double minX = list.Min(o => o.X);
        double minY = list.Min(o => o.Y);
        foreach (var o in list)
        {
            o.X -= minX;
            o.Y -= minY;
            o.Id = 0;
        }
        var all = All();
        // Names match ignoring case, so saving "Ramp" replaces "ramp".
        all.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        var piece = new BuildPiece { Name = name, Objects = list };
        all.Add(piece);
        // Null tells the caller that the piece was not stored.
        return Flush() ? piece : null;
    }

    public static void Delete(string name)
    {
        All().RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        Flush();
    }

    public static BuildPiece? Get(string name) =>
        All().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public static List<LevelObject> Stamp(BuildPiece? piece, double x, double y)
    {
        var result = new List<LevelObject>();
        if (piece == null) return result;
        foreach (var o in piece.Objects)
        {
            var c = o.Clone();
            c.Id = 0;
            c.X += x;
            c.Y += y;
            result.Add(c);
        }
        return result;
    }
}
