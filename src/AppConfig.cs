/*
 * Keeps user settings as indented JSON in a per-user application-data folder, and builds from them
 * the game server address, the raw update URL and the login and admin state. DataDir is worked out
 * once and cached. Each sub-folder property creates its directory on every read, so callers always
 * get a path that exists. Settings loads lazily on first access unless Load was already called.
 * Save writes back the shared instance, so changed properties persist only after Save.
 */
using System.IO;
using System.Text.Json;

namespace GEO_DASH;

/// <summary>
/// System.Text.Json reads and writes this class as it stands, so property names are the JSON keys,
/// and any key missing from the file keeps the default set below.
/// </summary>
public class AppSettings
{
    /// <summary>Сервер игры (ник, сохранения, админка).</summary>
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 37534;

    /// <summary>Сайт инфо-панели.</summary>
    public string SiteUrl { get; set; } = "https://geodash.example/";

    /// <summary>
    /// An empty token means logged out; LoggedIn checks only this value.
    /// </summary>
    public string Token { get; set; } = "";
    public string UserName { get; set; } = "";
    public bool IsAdmin { get; set; }

    // ещё настройки
    public double MusicVolume { get; set; } = 0.8;
    public double SfxVolume { get; set; } = 0.55;
    public bool ShowFps { get; set; } = true;
    public bool ShowHitboxes { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public bool OfflineAutoDownload { get; set; } = true; // качать официальные уровни без входа
    public int Fps { get; set; } = 60;
    public bool Fullscreen { get; set; }
    /// <summary>Канал обновлений: main — стабильный, dev — свежая разработка (может содержать ошибки).</summary>
    public string UpdateChannel { get; set; } = "main";
    public GEO_DASH.Core.GuiLayout Gui { get; set; } = new();
}

public static class AppConfig
{
    public const string AppName = "GEO DASH";
    public const string Brand = "Syvifen";
    public const string AdminUser = "Syvifen";
    // Обновления берём из GitHub-репозитория (raw). Папка обязательно с пробелом — экранируем.
    public const string GitHubOwner = "Syvifen-Original";
    public const string GitHubRepo = "mods";
    public const string GitHubDir = "GEO DASH";
    /// <summary>
    /// The update channel becomes the branch segment of the URL, so "main" and "dev" pick different
    /// branches. The folder name is percent-encoded, which turns its space into %20.
    /// </summary>
    public static string RawBase => $"https://raw.githubusercontent.com/{GitHubOwner}/{GitHubRepo}/{Settings.UpdateChannel}/{Uri.EscapeDataString(GitHubDir)}";

    private static string? _dataDir;   // вычисляем по первому обращению
    public static string DataDir
    {
        get
        {
            // After the first call the cached path is returned, so the root folder is created only
            // once per run.
            if (_dataDir != null) return _dataDir;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand, "Geo Dash", "assets");
            Directory.CreateDirectory(root);
            _dataDir = root;
            return _dataDir;
        }
    }

    /// <summary>
    /// CreateDirectory does nothing if the folder exists, so these are cheap to read repeatedly.
    /// </summary>
    public static string LevelsDir => Ensure(Path.Combine(DataDir, "levels"));   // отдельные json уровней (как ./levels/)
    public static string SavedDir => Ensure(Path.Combine(DataDir, "saved"));     // пользовательские уровни (saved/)
    public static string CacheDir => Ensure(Path.Combine(DataDir, "cache"));     // кэшированные уровни
    public static string MusicDir => Ensure(Path.Combine(DataDir, "songs"));     // скачанная музыка Newgrounds (songs/)
    public static string OfficialDir => Ensure(Path.Combine(DataDir, "official"));// локальные копии ОФИЦИАЛЬНЫХ уровней для оффлайн-игры
    public static string Ensure(string p) { Directory.CreateDirectory(p); return p; }

    /// <summary>
    /// Load always leaves _settings non-null, even when it fails, so the null-forgiving return
    /// holds.
    /// </summary>
    public static AppSettings Settings { get { if (_settings is null) Load(); return _settings!; } }
    private static AppSettings? _settings;
    private static string SettingsPath => Path.Combine(DataDir, "settings.json");

    public static void Load()
    {
        // A missing file, a JSON literal null, or any read or parse exception all give defaults;
        // the bad file stays on disk until the next Save overwrites it.
        try { _settings = File.Exists(SettingsPath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new() : new(); }
        catch { _settings = new(); }
    }
    public static void Save()
    {
        // Any write failure is swallowed, so changes are then lost without notice.
        try { File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }

    public static string ApiBase => $"http://{Settings.ServerHost}:{Settings.ServerPort}";
    public static bool LoggedIn => !string.IsNullOrEmpty(Settings.Token);
    /// <summary>
    /// True when the stored name matches the admin name ignoring case, or when the admin flag is
    /// set.
    /// </summary>
    public static bool IsAdminUser => string.Equals(Settings.UserName, AdminUser, StringComparison.OrdinalIgnoreCase) || Settings.IsAdmin;
}
