/*
 * Keeps track names and artists in a JSON file beside the cached music, and lists the audio files
 * found there. Load reads that file once into a static dictionary. Remember updates the dictionary
 * and rewrites the whole file. Scan looks up downloaded tracks through Known, while built-in files
 * take their titles from the soundtrack list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GEO_DASH.Net;

namespace GEO_DASH.Audio;

/// <summary>Локальная библиотека музыки в {Data}/songs: id.mp3 — кэш треков, songs.json — названия.</summary>
public static class SongLibrary
{
    static Dictionary<string, Meta>? _meta;

    static string MetaPath => Path.Combine(AppConfig.MusicDir, "songs.json");

    static Dictionary<string, Meta> Load()
    {
        // The file is read only once. A missing or unreadable file yields an empty dictionary,
        // which later Remember calls fill and save.
        if (_meta != null) return _meta;
        try { if (File.Exists(MetaPath)) _meta = JsonSerializer.Deserialize<Dictionary<string, Meta>>(File.ReadAllText(MetaPath)); }
        catch { }
        return _meta ?? (_meta = new());
    }

    class Meta { public string Name { get; set; } = ""; public string Artist { get; set; } = ""; }

    public static void Remember(int id, string name, string artist)
    {
        if (id == 0 || (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(artist))) return;
        var m = Load();
        m[id.ToString()] = new Meta { Name = name ?? "", Artist = artist ?? "" };
        try { File.WriteAllText(MetaPath, JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }

    public static (string Name, string Artist) Known(int id) => Load().TryGetValue(id.ToString(), out var m) ? (m.Name, m.Artist) : ("", "");

    public class Entry
    {
        public int Id;
        public string Name = "";
        public string Artist = "";
        public long Size;
        public string Path = "";
        public bool BuiltIn;
        /// <summary>
        /// Below 1 MiB the size is shown in whole kilobytes, so 524288 bytes gives 512 КБ. From 1
        /// MiB on it is shown in megabytes with one decimal, so 1572864 bytes gives 1.5 МБ.
        /// </summary>
        public string SizeText => Size < 1048576 ? (Size / 1024.0).ToString("0") + " КБ" : (Size / 1024.0 / 1024).ToString("0.0") + " МБ";
    }

    public static List<Entry> Scan()
    {
        var list = new List<Entry>();
        string dir;
        try { dir = AppConfig.MusicDir; } catch { return list; }
        string[] files;
        try { files = Directory.GetFiles(dir); } catch { return list; }
        foreach (var f in files)
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext != ".mp3" && ext != ".wav" && ext != ".ogg") continue;
            var stem = Path.GetFileNameWithoutExtension(f);
            var e = new Entry { Path = f }; try { e.Size = new FileInfo(f).Length; } catch { }
            // Files named builtin plus a number map to negative ids, so builtin3.mp3 becomes -3.
            if (stem.StartsWith("builtin", StringComparison.OrdinalIgnoreCase) && int.TryParse(stem.Substring("builtin".Length), out var number))
            {
                e.BuiltIn = true; e.Id = -number;
                var t = Soundtrack.Tracks.FirstOrDefault(x => x.Id == e.Id);
                e.Name = t?.Name ?? ("Встроенный трек " + number);
                e.Artist = t?.Artist ?? "Sample Artist";
            }
            else
            {
                // Other files count only if the whole name is an integer id, such as 12345.mp3.
                // songs.json was already dropped by the extension check.
                if (!int.TryParse(stem, out var id)) continue;
                e.Id = id;
                var known = Known(id);
                e.Name = string.IsNullOrEmpty(known.Name) ? ("Трек #" + id) : known.Name;
                e.Artist = known.Artist;
            }
            list.Add(e);
        }
        // Built-in entries come first. Within each group entries sort by absolute id, so built-ins
        // run -1, -2, -3.
        return list.OrderBy(x => x.BuiltIn ? 0 : 1).ThenBy(x => Math.Abs(x.Id)).ToList();
    }
}
