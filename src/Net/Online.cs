/*
 * Holds the network data shapes and the client-side stores built around them. ImageLibrary serves
 * images from memory, then from files in the images folder, and otherwise starts one background
 * download per id so that a later call finds the file. LocalStore keeps own levels, downloaded
 * levels, per-level progress and a queue of offline requests as files, with progress and queue
 * loaded lazily into static collections and written back whole. SyncAsync joins these when the
 * server answers: it sends queued requests, refreshes account and list data, and, if enabled,
 * downloads offline levels and their music.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GEO_DASH.Audio;
using GEO_DASH.Core;

namespace GEO_DASH.Net;

public class MpStateDto
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("max")] public int Max { get; set; }
    [JsonPropertyName("room")] public string Room { get; set; } = "";
    [JsonPropertyName("players")] public List<MpPlayerDto> Players { get; set; } = new();
}

public class DailyDto
{
    [JsonPropertyName("level")] public LevelDto? Level { get; set; }
    [JsonPropertyName("secondsLeft")] public long SecondsLeft { get; set; }
    [JsonPropertyName("date")] public string Date { get; set; } = "";
}

public class VersionDto
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("exe")] public string Exe { get; set; } = "";
    [JsonPropertyName("apk")] public string Apk { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
}

public class LoginResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("account")] public AccountDto? Account { get; set; }
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("error")] public string Error { get; set; } = "";
}

/// <summary>
/// Wraps an API result: Good sets Ok with data and can mark it as served from cache, while Fail
/// carries only an error text and leaves Data at its default.
/// </summary>
public class ApiReply<T>
{
    public bool Ok;
    public T? Data;
    public bool FromCache;
    public string Error = "";

    public static ApiReply<T> Fail(string e) => new() { Ok = false, Error = e };
    public static ApiReply<T> Good(T d, bool cache = false) => new() { Ok = true, Data = d, FromCache = cache };
}

public class ImageInfo
{
    public int Id { get; set; }
    public long Size { get; set; }
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Ext { get; set; } = ".png";
}

public static class ImageLibrary
{
    static readonly Dictionary<int, Image> _cache = new();
    static readonly HashSet<int> _loading = new();

    public static string Dir => AppConfig.Ensure(Path.Combine(AppConfig.DataDir, "images"));

    /// <summary>
    /// Extensions are tried in the order png, jpg, gif; when none exists the png path is returned,
    /// so callers still get a target path for an absent file.
    /// </summary>
    public static string PathOf(int id)
    {
        foreach (var ext in new[] { ".png", ".jpg", ".gif" })
        {
            var p = Path.Combine(Dir, id + ext);
            if (File.Exists(p)) return p;
        }
        return Path.Combine(Dir, id + ".png");
    }

    public static bool IsCached(int id)
    {
        var p = PathOf(id);
        // A file must exceed 64 bytes to count as cached; smaller ones are treated as not
        // downloaded.
        return File.Exists(p) && new FileInfo(p).Length > 64;
    }

    public static Image? Get(int id)
    {
        if (id <= 0) return null;
        if (_cache.TryGetValue(id, out var img)) return img;
        if (IsCached(id))
        {
            try
            {
                // The image keeps reading its stream while it is drawn, so the stream is a
                // memory copy that lives as long as the image, not the file.
                var loaded = Image.FromStream(new MemoryStream(File.ReadAllBytes(PathOf(id))));
                _cache[id] = loaded;
                return loaded;
            }
            catch { }
        }
        // A null return means not ready yet: the first miss for an id starts a download, and
        // _loading stops repeated calls from starting another while it runs, so the caller has to
        // ask again later.
        if (_loading.Add(id)) _ = DownloadAsync(id);
        return null;
    }

    /// <summary>
    /// Returns false for a failed or too short download; in every outcome the id leaves _loading,
    /// so a later Get can try again.
    /// </summary>
    public static async Task<bool> DownloadAsync(int id)
    {
        try
        {
            var bytes = await ApiClient.DownloadImageAsync(id);
            if (bytes == null || bytes.Length < 64) return false;
            // The format comes from the first bytes: FF D8 marks JPEG, 'GI' marks GIF, and
            // anything else is saved as PNG.
            string ext = bytes[0] == 0xFF && bytes[1] == 0xD8 ? ".jpg"
                       : bytes[0] == 'G' && bytes[1] == 'I' ? ".gif"
                       : ".png";
            await File.WriteAllBytesAsync(Path.Combine(Dir, id + ext), bytes);
            // Dropping the memory entry makes the next Get load the new file from disk.
            _cache.Remove(id);
            return true;
        }
        catch { return false; }
        finally { _loading.Remove(id); }
    }

    /// <summary>
    /// Disposes and drops the in-memory image; the next Get reloads it from disk or downloads it.
    /// </summary>
    public static void Forget(int id)
    {
        if (_cache.TryGetValue(id, out var img))
        {
            img.Dispose();
            _cache.Remove(id);
        }
    }
}

public class QueueItem
{
    public int Tries { get; set; }
    public string Path { get; set; } = "";
    public string BodyJson { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>
    /// Added uses the sortable "s" format in local time.
    /// </summary>
    public string Added { get; set; } = DateTime.Now.ToString("s");
}

public class LevelProgress
{
    public double Best { get; set; }
    public int Attempts { get; set; }
    public int Coins { get; set; }
    public bool Completed { get; set; }
    public bool Uploaded { get; set; }
    public string Key { get; set; } = "";
    public string LastPlayed { get; set; } = "";
}

public static class LocalStore
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    static Dictionary<string, LevelProgress>? _progress;
    static List<QueueItem>? _queue;

    public static DateTime LastSync { get; private set; } = DateTime.MinValue;

    // мои уровни
    public static string MyLevelPath(LevelData lv) => Path.Combine(AppConfig.LevelsDir, Safe(lv.Settings.LocalId) + ".gdl");

    public static List<LevelData> MyLevels()
    {
        var list = new List<LevelData>();
        // Files that fail to load are skipped silently; the result is sorted by name ignoring
        // case.
        foreach (var f in Directory.GetFiles(AppConfig.LevelsDir, "*.gdl"))
        {
            try { list.Add(LevelData.Load(f)); } catch { }
        }
        list.Sort((a, b) => string.Compare(a.Settings.Name, b.Settings.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    public static List<LevelData> MyLevels(bool copied) => MyLevels().Where(l => l.Settings.IsCopy == copied).ToList();

    public static void SaveMyLevel(LevelData lv)
    {
        // The id must be set before the path is built, since the file name comes from it; new ids
        // are 32 hex digits without hyphens.
        if (string.IsNullOrEmpty(lv.Settings.LocalId)) lv.Settings.LocalId = Guid.NewGuid().ToString("N");
        lv.Save(MyLevelPath(lv));
    }

    public static void DeleteMyLevel(LevelData lv)
    {
        try
        {
            var p = MyLevelPath(lv);
            if (File.Exists(p)) File.Delete(p);
        }
        catch { }
    }

    public static LevelData CopyLevel(LevelData src, string? newName = null)
    {
        var copy = src.DeepClone();
        copy.Settings.LocalId = Guid.NewGuid().ToString("N");
        copy.Settings.IsCopy = true;
        copy.Settings.CopiedFrom = src.Settings.ServerId;
        // When the source author is empty, CopiedAuthor is left as DeepClone produced it.
        copy.Settings.CopiedAuthor = string.IsNullOrEmpty(src.Settings.Author) ? copy.Settings.CopiedAuthor : src.Settings.Author;
        // Clearing ServerId gives the copy a local progress key in GetProgress.
        copy.Settings.ServerId = 0;
        copy.Settings.Version = 1;
        copy.Settings.Password = "";
        copy.Settings.Name = newName ?? src.Settings.Name + " (копия)";
        SaveMyLevel(copy);
        return copy;
    }

    // скачанные уровни
    public static string SavedPath(int serverId) => Path.Combine(AppConfig.SavedDir, "srv_" + serverId + ".gdl");

    public static bool IsSaved(int serverId) => File.Exists(SavedPath(serverId));

    public static List<LevelData> SavedLevels()
    {
        var list = new List<LevelData>();
        foreach (var f in Directory.GetFiles(AppConfig.SavedDir, "*.gdl"))
        {
            try { list.Add(LevelData.Load(f)); } catch { }
        }
        // The order follows Directory.GetFiles and is not sorted, unlike MyLevels.
        return list;
    }

    public static LevelData? SaveDownloaded(LevelFullDto dto)
    {
        LevelData lv;
        // Unparsable level data gives null; a failing write in Save is not caught and reaches the
        // caller.
        try { lv = LevelData.FromJson(dto.Data); }
        catch { return null; }
        lv.Settings.ServerId = dto.Id;
        if (string.IsNullOrEmpty(lv.Settings.Author)) lv.Settings.Author = dto.Author;
        if (string.IsNullOrWhiteSpace(lv.Settings.Name)) lv.Settings.Name = dto.Name;
        // Difficulty always comes from the server entry; author and name are taken from it only
        // when the level lacks them, and song id and name whenever the server gives them.
        lv.Settings.Difficulty = (Difficulty)dto.Difficulty;
        if (dto.SongId > 0) lv.Settings.SongId = dto.SongId;
        if (!string.IsNullOrEmpty(dto.SongName)) lv.Settings.SongName = dto.SongName;
        lv.Save(SavedPath(dto.Id));
        return lv;
    }

    public static void DeleteSaved(int serverId)
    {
        try
        {
            var p = SavedPath(serverId);
            if (File.Exists(p)) File.Delete(p);
        }
        catch { }
    }

    public static async Task<LevelData?> DownloadAsync(int serverId, bool withMusic = true, IProgress<string>? prog = null)
    {
        prog?.Report($"Скачиваю уровень #{serverId}…");
        var r = await ApiClient.LevelAsync(serverId);
        // When the server cannot be reached, a previously saved copy is returned instead, which
        // may be out of date; an unreadable copy gives null.
        if (!r.Ok || r.Data == null)
            try { return IsSaved(serverId) ? LevelData.Load(SavedPath(serverId)) : null; } catch { return null; }
        var lv = SaveDownloaded(r.Data);
        // Music is fetched only for a level that was parsed and saved, when withMusic is set and
        // the level has a song id.
        if (lv != null && withMusic && lv.Settings.SongId > 0)
            await MusicPlayer.EnsureAsync(lv.Settings.SongId, prog);
        return lv;
    }

    // прогресс
    static string ProgressPath => Path.Combine(AppConfig.DataDir, "progress.json");

    public static Dictionary<string, LevelProgress> Progress
    {
        get
        {
            if (_progress == null)
            {
                try
                {
                    // A missing file, an unreadable file or null content yields an empty
                    // dictionary.
                    _progress = File.Exists(ProgressPath)
                        ? JsonSerializer.Deserialize<Dictionary<string, LevelProgress>>(File.ReadAllText(ProgressPath), JsonOptions) ?? new()
                        : new();
                }
                catch { _progress = new(); }
            }
            return _progress;
        }
    }

    public static void SaveProgress()
    {
        try { File.WriteAllText(ProgressPath, JsonSerializer.Serialize(Progress, JsonOptions)); } catch { }
    }

    public static LevelProgress GetProgress(LevelData lv)
    {
        // Example: ServerId 42 gives the key "srv:42"; an unpublished level with LocalId abc gives
        // "local:abc".
        string key = lv.Settings.ServerId > 0 ? "srv:" + lv.Settings.ServerId : "local:" + lv.Settings.LocalId;
        if (!Progress.TryGetValue(key, out var p))
        {
            p = new LevelProgress { Key = key };
            // The new entry is kept only in memory until something calls SaveProgress.
            Progress[key] = p;
        }
        return p;
    }

    public static void RecordRun(LevelData lv, double percent, int attempts, int coins, bool completed)
    {
        var p = GetProgress(lv);
        // Attempts add up, coins and best percent keep their maximum, and Completed never goes
        // back to false.
        p.Attempts += attempts;
        p.Coins = Math.Max(p.Coins, coins);
        if (percent > p.Best) p.Best = percent;
        if (completed) p.Completed = true;
        p.LastPlayed = DateTime.Now.ToString("s");
        SaveProgress();
        // Server levels also report the run in the background; the task is not awaited, so its
        // result is not checked here.
        if (lv.Settings.ServerId > 0) _ = ApiClient.CompleteAsync(lv.Settings.ServerId, percent, attempts, coins);
    }

    // очередь офлайн-запросов
    static string QueuePath => Path.Combine(AppConfig.DataDir, "queue.json");

    public static List<QueueItem> Queue
    {
        get
        {
            if (_queue == null)
            {
                try
                {
                    _queue = File.Exists(QueuePath)
                        ? JsonSerializer.Deserialize<List<QueueItem>>(File.ReadAllText(QueuePath), JsonOptions) ?? new()
                        : new();
                }
                catch { _queue = new(); }
            }
            return _queue;
        }
    }

    public static void SaveQueue()
    {
        try { File.WriteAllText(QueuePath, JsonSerializer.Serialize(Queue, JsonOptions)); } catch { }
    }

    public static void Enqueue(string path, object body, string? tag)
    {
        // The body is serialized at enqueue time with default options; the tag falls back to the
        // path.
        var item = new QueueItem { Path = path, BodyJson = JsonSerializer.Serialize(body), Tag = tag ?? path };
        // Only the newest request per tag is kept: enqueueing tag X twice leaves just the second.
        Queue.RemoveAll(q => q.Tag == item.Tag);
        Queue.Add(item);
        SaveQueue();
    }

    public static async Task<int> FlushQueueAsync(IProgress<string>? prog = null)
    {
        if (Queue.Count == 0) return 0;
        if (!await ApiClient.PingAsync()) return 0;
        int done = 0;
        // Iterates over a snapshot because items are removed from Queue inside the loop.
        foreach (var q in Queue.ToArray())
        {
            prog?.Report("Синхронизация: " + q.Tag);
            try
            {
                // The stored JSON is turned back into an object and posted; a failed reply and a
                // thrown error each count as one try.
                var r = await ApiClient.PostAsync<JsonElement>(q.Path, JsonSerializer.Deserialize<object>(q.BodyJson), false, null);
                if (r.Ok)
                {
                    Queue.Remove(q);
                    done++;
                    continue;
                }
                q.Tries++;
                // An item is dropped on its ninth failure, when Tries passes 8, and is not retried
                // after that.
                if (q.Tries > 8) Queue.Remove(q);
            }
            catch
            {
                q.Tries++;
                if (q.Tries > 8) Queue.Remove(q);
            }
        }
        // The queue is written once after the loop, so the removals and try counts made during it
        // persist together.
        SaveQueue();
        // Returns how many items went through; an empty queue or a failed ping gives 0 with
        // nothing sent.
        return done;
    }

    public static async Task SyncAsync(IProgress<string>? prog = null)
    {
        prog?.Report("Проверяю связь…");
        // When offline the method returns early and LastSync stays unchanged.
        if (!await ApiClient.PingAsync())
        {
            prog?.Report("Офлайн — играем на локальных данных");
            return;
        }
        await FlushQueueAsync(prog);
        if (AppConfig.LoggedIn)
        {
            prog?.Report("Обновляю аккаунт…");
            var me = await ApiClient.MeAsync();
            if (me.Ok && me.Data != null)
            {
                AppConfig.Settings.IsAdmin = me.Data.Admin;
                AppConfig.Save();
            }
            // The replies of these calls are not used here.
            await ApiClient.FriendsAsync();
            await ApiClient.FriendRequestsAsync();
        }
        prog?.Report("Обновляю Daily / Weekly…");
        var daily = await ApiClient.DailyAsync();
        var weekly = await ApiClient.WeeklyAsync();
        await ApiClient.LevelsAsync("", "recent", -1, "", 0);
        await ApiClient.LevelsAsync("", "top", -1, "", 0);
        await ApiClient.TopAsync();
        if (AppConfig.Settings.OfflineAutoDownload)
        {
            if (daily.Ok && daily.Data?.Level != null) await DownloadAsync(daily.Data.Level.Id, true, prog);
            if (weekly.Ok && weekly.Data?.Level != null) await DownloadAsync(weekly.Data.Level.Id, true, prog);
            prog?.Report("Скачиваю офлайн-уровни…");
            var packs = await ApiClient.OfflinePacksAsync();
            if (packs.Ok && packs.Data != null)
            {
                foreach (var lvl in packs.Data)
                {
                    // A pack level is downloaded when no saved file exists, when the saved version
                    // is older than the pack entry's, or when the saved file cannot be loaded;
                    // otherwise only its music is checked.
                    bool need = !IsSaved(lvl.Id);
                    if (!need)
                    {
                        try { need = LevelData.Load(SavedPath(lvl.Id)).Settings.Version < lvl.Version; }
                        catch { need = true; }
                    }
                    if (need) await DownloadAsync(lvl.Id, true, prog);
                    else if (lvl.SongId > 0) await MusicPlayer.EnsureAsync(lvl.SongId, prog);
                }
            }
            prog?.Report("Докачиваю музыку…");
            // Also fetches missing music for every saved and own level, not only for the levels
            // handled above.
            foreach (var lv in SavedLevels().Concat(MyLevels()))
            {
                if (lv.Settings.SongId > 0 && !MusicPlayer.IsCached(lv.Settings.SongId))
                    await MusicPlayer.EnsureAsync(lv.Settings.SongId, prog);
            }
        }
        LastSync = DateTime.Now;
        prog?.Report("Синхронизация завершена");
    }

    public static string Safe(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "level";
        // Every character that is not a letter, digit, hyphen or underscore becomes an underscore,
        // so "a b.c" gives "a_b_c"; null or empty gives "level".
        return new string(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
    }

    // кэш ответов сервера
    public static List<LevelDto> CachedLevels(string key)
    {
        // A missing cache entry or unparsable JSON gives an empty list.
        var json = ApiClient.ReadCache(key);
        if (json == null) return new();
        try { return JsonSerializer.Deserialize<List<LevelDto>>(json, JsonOptions) ?? new(); }
        catch { return new(); }
    }

    public static AccountDto? CachedMe()
    {
        var json = ApiClient.ReadCache("me");
        // Missing or unparsable cached data gives null.
        if (json == null) return null;
        try { return JsonSerializer.Deserialize<AccountDto>(json, JsonOptions); }
        catch { return null; }
    }
}
