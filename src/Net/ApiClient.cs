/*
 * Wraps the game server's HTTP API. Most calls build a request through Req, which adds the JSON
 * body, the bearer token from settings and a client header, then send it through GetAsync or
 * PostAsync. GetAsync saves each successful response text to a cache file named by its key, and
 * falls back to that file when sending throws. PostAsync can instead hand the request to
 * LocalStore's queue when the network fails. Both update the shared Online flag through SetOnline.
 * The song and image upload and download calls talk to HttpClient directly, and the downloads
 * retry against the site URL.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GEO_DASH.Core;

namespace GEO_DASH.Net;

/// <summary>HTTP-клиент к серверу. Все вызовы async, ошибки не роняют игру.</summary>
public static class ApiClient
{
    /// <summary>
    /// One HttpClient is shared by every call for the life of the process. Each request may take up
    /// to 20 seconds, except PingAsync, which cancels after 4.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Case-insensitive matching lets server fields such as "id" bind to Id. These options are
    /// passed only when deserializing; Req serializes request bodies with the default options.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Starts false and stays so until the first call that gets any HTTP response.
    /// </summary>
    public static bool Online { get; private set; }
    /// <summary>
    /// Local time of the last SetOnline call, updated even when the status did not change.
    /// </summary>
    public static DateTime LastCheck { get; private set; }
    /// <summary>
    /// Holds the message of the last exception caught in GetAsync or PostAsync. A later success
    /// does not clear it.
    /// </summary>
    public static string? LastError { get; private set; }

    /// <summary>Вызывается при смене статуса подключения.</summary>
    public static event Action<bool>? OnlineChanged;

    /// <summary>
    /// The event fires only when the status actually flips. Exceptions from handlers are swallowed
    /// so a failing subscriber cannot turn a finished request into a failure.
    /// </summary>
    static void SetOnline(bool v) { if (Online != v) { Online = v; try { OnlineChanged?.Invoke(v); } catch { } } LastCheck = DateTime.Now; }

    /// <summary>
    /// Either form of path gives the same URL. For example, "api/ping" and "/api/ping" both become
    /// ApiBase + "/api/ping".
    /// </summary>
    static string Url(string path) => AppConfig.ApiBase + (path.StartsWith("/") ? path : "/" + path);

    static HttpRequestMessage Req(HttpMethod m, string path, object? body = null)
    {
        // The caller owns the returned message. GetAsync and PostAsync pass it straight to
        // SendAsync.
        var rq = new HttpRequestMessage(m, Url(path));
        // GET requests pass no body, so they carry no content and no content type.
        if (body != null)
            rq.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var tok = AppConfig.Settings.Token;
        // With an empty token the request goes out anonymously.
        if (!string.IsNullOrEmpty(tok)) rq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
        // Application.ProductVersion is the WinForms assembly version, so every request built here
        // names the client build.
        rq.Headers.Add("X-Client", "geodash-win/" + Application.ProductVersion);
        return rq;
    }

    #region кэш
    /// <summary>
    /// Each character that is not a letter, digit, '-' or '_' becomes '_'. For example, "user_Ann
    /// B" becomes "user_Ann_B.json" in AppConfig.CacheDir. Letters include non-Latin ones.
    /// </summary>
    static string CachePath(string key)
    {
        // имена файлов кэша берём из ключа, убирая опасные символы
        var name = new string(key.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        return Path.Combine(AppConfig.CacheDir, name + ".json");
    }
    /// <summary>
    /// Overwrites any earlier file for the key. A write error is ignored, so the cache can silently
    /// stay stale.
    /// </summary>
    public static void WriteCache(string key, string json) { try { File.WriteAllText(CachePath(key), json); } catch { } }
    /// <summary>
    /// Returns null both when the file is missing and when reading fails.
    /// </summary>
    public static string? ReadCache(string key) { try { var p = CachePath(key); return File.Exists(p) ? File.ReadAllText(p) : null; } catch { return null; } }
    /// <summary>
    /// The file's write time, i.e. when that key was last cached from a successful GET.
    /// </summary>
    public static DateTime? CacheTime(string key) { try { var p = CachePath(key); return File.Exists(p) ? File.GetLastWriteTime(p) : null; } catch { return null; } }
    #endregion

    #region базовые вызовы
    /// <summary>
    /// When a cacheKey is given, a successful response refreshes the cache, and a thrown exception
    /// returns the cached copy instead of a failure.
    /// </summary>
    public static async Task<ApiReply<T>> GetAsync<T>(string path, string? cacheKey = null)
    {
        try
        {
            using var resp = await Http.SendAsync(Req(HttpMethod.Get, path));
            var text = await resp.Content.ReadAsStringAsync();
            // Any response, even a 404 or 500, proves the server is reachable.
            SetOnline(true);
            // An error status neither touches the cache nor falls back to it. The message comes
            // from ErrorOf.
            if (!resp.IsSuccessStatusCode) return ApiReply<T>.Fail(ErrorOf(text, (int)resp.StatusCode));
            // The raw text is cached before deserializing, so the cache holds exactly what the
            // server sent.
            if (cacheKey != null) WriteCache(cacheKey, text);
            return ApiReply<T>.Good(JsonSerializer.Deserialize<T>(text, JsonOptions));
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Reaching here means the send or read threw, e.g. a timeout or no network.
            SetOnline(false);
            if (cacheKey != null)
            {
                var cached = ReadCache(cacheKey);
                // The cached reply passes true as a second argument to Good, unlike the live path.
                // If the cached text no longer parses, the method falls through to the failure
                // message.
                if (cached != null) { try { return ApiReply<T>.Good(JsonSerializer.Deserialize<T>(cached, JsonOptions), true); } catch { } }
            }
            return ApiReply<T>.Fail("Нет связи с сервером");
        }
    }

    /// <summary>
    /// With queueIfOffline the request is stored for later sync when sending throws. An error
    /// status from the server is returned as a failure and is never queued.
    /// </summary>
    public static async Task<ApiReply<T>> PostAsync<T>(string path, object body, bool queueIfOffline = false, string? queueTag = null)
    {
        try
        {
            using var resp = await Http.SendAsync(Req(HttpMethod.Post, path, body));
            var text = await resp.Content.ReadAsStringAsync();
            SetOnline(true);
            if (!resp.IsSuccessStatusCode) return ApiReply<T>.Fail(ErrorOf(text, (int)resp.StatusCode));
            // The server has taken the request, so a body that can't be read gives no data; the
            // request is not marked offline or queued again.
            try { return ApiReply<T>.Good(JsonSerializer.Deserialize<T>(text, JsonOptions)); }
            catch (JsonException) { return ApiReply<T>.Good(default!); }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            SetOnline(false);
            // The same path and body are stored with queueTag. Each queuing caller builds its tag
            // from the action and its target, e.g. "like:42".
            if (queueIfOffline) LocalStore.Enqueue(path, body, queueTag);
            // The reply is still a failure, but its message tells the user the task was queued.
            return ApiReply<T>.Fail(queueIfOffline ? "Нет сети — задача добавлена в очередь синхронизации" : "Нет связи с сервером");
        }
    }

    /// <summary>
    /// Reads a JSON "error" string from the response. For example, {"error":"Name taken"} gives
    /// "Name taken", while a plain-text 500 body gives "Ошибка сервера 500". A non-string "error"
    /// makes GetString throw, which also leads to the generic text.
    /// </summary>
    static string ErrorOf(string text, int code)
    {
        try { using var doc = JsonDocument.Parse(text); if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString()!; } catch { }
        return "Ошибка сервера " + code;
    }
    #endregion

    #region аккаунт
    /// <summary>
    /// This is a bare reachability check with a 4-second limit. A cancelled or failed send and a
    /// non-success status all set Online to false.
    /// </summary>
    public static async Task<bool> PingAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var resp = await Http.SendAsync(Req(HttpMethod.Get, "/api/ping"), cts.Token);
            SetOnline(resp.IsSuccessStatusCode);
            return Online;
        }
        catch { SetOnline(false); return false; }
    }
    /// <summary>
    /// Register and login are never queued or cached, so offline they simply fail.
    /// </summary>
    public static Task<ApiReply<LoginResult>> RegisterAsync(string name, string pass) => PostAsync<LoginResult>("/api/register", new { username = name, password = pass });
    public static Task<ApiReply<LoginResult>> LoginAsync(string name, string pass) => PostAsync<LoginResult>("/api/login", new { username = name, password = pass });
    /// <summary>
    /// The account is cached under "me", so offline the last fetched profile is shown.
    /// </summary>
    public static Task<ApiReply<AccountDto>> MeAsync() => GetAsync<AccountDto>("/api/me", "me");
    /// <summary>
    /// The URL uses the escaped name, but the cache key uses the raw one, which CachePath then
    /// sanitizes.
    /// </summary>
    public static Task<ApiReply<AccountDto>> UserAsync(string name) => GetAsync<AccountDto>("/api/users/" + Uri.EscapeDataString(name), "user_" + name);
    /// <summary>
    /// Each query has its own cache key, so offline a search returns the last results of that
    /// same query.
    /// </summary>
    public static Task<ApiReply<List<AccountDto>>> SearchUsersAsync(string q) => GetAsync<List<AccountDto>>("/api/users?q=" + Uri.EscapeDataString(q ?? ""), "usersearch_" + q);
    /// <summary>
    /// The leaderboard is cached under a single key.
    /// </summary>
    public static Task<ApiReply<List<AccountDto>>> TopAsync() => GetAsync<List<AccountDto>>("/api/top", "top");
    #endregion

    #region уровни
    public static Task<ApiReply<List<LevelDto>>> LevelsAsync(string q = "", string sort = "recent", int difficulty = -1, string author = "", int page = 0)
    {
        // Every filter goes into the key, so each combination has its own cache. With all defaults
        // the key is "levels_recent_-1_0__".
        var key = $"levels_{sort}_{difficulty}_{page}_{q}_{author}";
        // Only q and author are escaped. sort is inserted as given, and difficulty -1 is sent as
        // diff=-1.
        return GetAsync<List<LevelDto>>($"/api/levels?q={Uri.EscapeDataString(q ?? "")}&sort={sort}&diff={difficulty}&author={Uri.EscapeDataString(author ?? "")}&page={page}", key);
    }
    public static Task<ApiReply<LevelFullDto>> LevelAsync(int id) => GetAsync<LevelFullDto>("/api/levels/" + id, "level_" + id);
    public static Task<ApiReply<LevelDto>> UploadLevelAsync(LevelData lv, int serverId, string password)
    {
        // All metadata except length and data comes from lv.Settings. length is the value of
        // lv.RightEdge().
        var meta = lv.Settings;
        var body = new
        {
            id = serverId, password,
            name = meta.Name, description = meta.Description, songID = meta.SongId, songName = meta.SongName,
            difficulty = (int)meta.Difficulty, length = lv.RightEdge(), localId = meta.LocalId,
            data = lv.ToJson(false)
        };
        // Uploads are queued offline with a tag built from the level's LocalId, e.g. "upload:"
        // plus that id.
        return PostAsync<LevelDto>("/api/levels", body, queueIfOffline: true, queueTag: "upload:" + meta.LocalId);
    }
    /// <summary>
    /// Likes and completions are queued offline, each tagged with its action and the level id.
    /// </summary>
    public static Task<ApiReply<LevelDto>> LikeAsync(int id, bool like) => PostAsync<LevelDto>($"/api/levels/{id}/like", new { value = like }, queueIfOffline: true, queueTag: $"like:{id}");
    public static Task<ApiReply<LevelDto>> CompleteAsync(int id, double percent, int attempts, int coins) => PostAsync<LevelDto>($"/api/levels/{id}/complete", new { percent, attempts, coins }, queueIfOffline: true, queueTag: $"complete:{id}");
    public static Task<ApiReply<List<ScoreDto>>> ScoresAsync(int id) => GetAsync<List<ScoreDto>>($"/api/levels/{id}/scores", "scores_" + id);
    /// <summary>
    /// Deletion is never queued, so it needs a live connection.
    /// </summary>
    public static Task<ApiReply<object>> DeleteLevelAsync(int id) => PostAsync<object>($"/api/levels/{id}/delete", new { });
    #endregion

    #region ежедневный и недельный уровни, оффлайн-паки, друзья
    /// <summary>
    /// The daily, weekly, offline-pack and friend lists below are all cached, so they stay viewable
    /// offline.
    /// </summary>
    public static Task<ApiReply<DailyDto>> DailyAsync() => GetAsync<DailyDto>("/api/daily", "daily");
    public static Task<ApiReply<DailyDto>> WeeklyAsync() => GetAsync<DailyDto>("/api/weekly", "weekly");
    public static Task<ApiReply<List<LevelDto>>> OfflinePacksAsync() => GetAsync<List<LevelDto>>("/api/offline", "offlinepacks");
    public static Task<ApiReply<List<FriendDto>>> FriendsAsync() => GetAsync<List<FriendDto>>("/api/friends", "friends");
    public static Task<ApiReply<List<FriendRequestDto>>> FriendRequestsAsync() => GetAsync<List<FriendRequestDto>>("/api/friends/requests", "friendreq");
    /// <summary>
    /// The four friend actions are queued offline with tags that combine a short action prefix and
    /// the user name.
    /// </summary>
    public static Task<ApiReply<object>> FriendRequestAsync(string name) => PostAsync<object>("/api/friends/request", new { username = name }, queueIfOffline: true, queueTag: "freq:" + name);
    public static Task<ApiReply<object>> FriendAcceptAsync(string name) => PostAsync<object>("/api/friends/accept", new { username = name }, queueIfOffline: true, queueTag: "facc:" + name);
    public static Task<ApiReply<object>> FriendDeclineAsync(string name) => PostAsync<object>("/api/friends/decline", new { username = name }, queueIfOffline: true, queueTag: "fdec:" + name);
    public static Task<ApiReply<object>> FriendRemoveAsync(string name) => PostAsync<object>("/api/friends/remove", new { username = name }, queueIfOffline: true, queueTag: "frem:" + name);
    #endregion

    #region музыка и фоны
    public static Task<ApiReply<List<SongDto>>> SongsAsync() => GetAsync<List<SongDto>>("/api/music", "songs");
    public static Task<ApiReply<List<CommentDto>>> CommentsAsync(int levelId) => GetAsync<List<CommentDto>>($"/api/levels/{levelId}/comments", "comments_" + levelId);
    /// <summary>
    /// Adding and deleting comments is not queued.
    /// </summary>
    public static Task<ApiReply<CommentDto>> AddCommentAsync(int levelId, string text) => PostAsync<CommentDto>($"/api/levels/{levelId}/comments", new { text });
    public static Task<ApiReply<object>> DeleteCommentAsync(int levelId, string commentId) => PostAsync<object>($"/api/levels/{levelId}/comments/delete", new { id = commentId });
    public static Task<ApiReply<List<ImageInfo>>> ImagesAsync() => GetAsync<List<ImageInfo>>("/api/images", "images");
    /// <summary>
    /// The first try goes to ApiBase without the token. Only a thrown exception marks the client
    /// offline, and a non-success status leaves Online as it was. The second try goes to SiteUrl
    /// and never changes Online. Returns null if both fail.
    /// </summary>
    public static async Task<byte[]?> DownloadImageAsync(int id)
    {
        try { using var r = await Http.GetAsync($"{AppConfig.ApiBase}/api/images/{id}/file"); if (r.IsSuccessStatusCode) { SetOnline(true); return await r.Content.ReadAsByteArrayAsync(); } } catch { SetOnline(false); }
        try { using var r = await Http.GetAsync($"{AppConfig.Settings.SiteUrl.TrimEnd('/')}/api/images/{id}/file"); if (r.IsSuccessStatusCode) return await r.Content.ReadAsByteArrayAsync(); } catch { }
        return null;
    }
    /// <summary>
    /// Sends the MP3 bytes as the raw body with no content type. The name is percent-escaped,
    /// because HTTP header values must stay ASCII.
    /// </summary>
    public static async Task<ApiReply<JsonElement>> UploadSongAsync(byte[] mp3, string name)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, AppConfig.ApiBase + "/api/music/upload");
            req.Content = new ByteArrayContent(mp3);
            if (!string.IsNullOrEmpty(AppConfig.Settings.Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + AppConfig.Settings.Token);
            req.Headers.TryAddWithoutValidation("X-Song-Name", Uri.EscapeDataString(name ?? ""));
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            // An error status returns before SetOnline(true), so a reachable but refusing server
            // does not update the status.
            if (!resp.IsSuccessStatusCode) return new ApiReply<JsonElement> { Ok = false, Error = "Сервер: " + (int)resp.StatusCode };
            SetOnline(true);
            return new ApiReply<JsonElement> { Ok = true, Data = JsonDocument.Parse(text).RootElement };
        }
        catch (Exception ex) { SetOnline(false); return new ApiReply<JsonElement> { Ok = false, Error = ex.Message }; }
    }
    /// <summary>
    /// Multiplayer join, state and leave calls are neither queued nor cached, since stale positions
    /// are useless.
    /// </summary>
    public static Task<ApiReply<MpJoinDto>> MpJoinAsync(int levelId, int maxPlayers) => PostAsync<MpJoinDto>("/api/mp/join", new { levelId, maxPlayers });
    public static Task<ApiReply<MpStateDto>> MpStateAsync(string room, double x, double y, int mode, int dir, bool mini, bool dead, double percent, int color) =>
        PostAsync<MpStateDto>("/api/mp/state", new { room, x, y, mode, dir, mini, dead, percent, color });
    public static Task<ApiReply<object>> MpLeaveAsync(string room) => PostAsync<object>("/api/mp/leave", new { room });
    public static Task<ApiReply<SongDto>> SongInfoAsync(int id) => GetAsync<SongDto>("/api/music/" + id, "song_" + id);
    public static async Task<byte[]?> DownloadSongAsync(int id)
    {
        try
        {
            // ResponseHeadersRead makes the call return once the headers arrive. The body is then
            // read in full by ReadAsByteArrayAsync.
            using var resp = await Http.SendAsync(Req(HttpMethod.Get, $"/api/music/{id}/file"), HttpCompletionOption.ResponseHeadersRead);
            // Any response counts as online, even a non-success status, which then goes on to the
            // fallback.
            SetOnline(true);
            if (resp.IsSuccessStatusCode) return await resp.Content.ReadAsByteArrayAsync();
        }
        catch { SetOnline(false); }
        // запасной путь: статический файл
        try { using var resp = await Http.GetAsync($"{AppConfig.Settings.SiteUrl.TrimEnd('/')}/songs/{id}.mp3", HttpCompletionOption.ResponseHeadersRead); if (resp.IsSuccessStatusCode) return await resp.Content.ReadAsByteArrayAsync(); } catch { }
        // Reached when both the API route and the static file fail.
        return null;
    }
    #endregion

    #region админ
    /// <summary>
    /// The admin user list is cached like any other GET. Every admin action below posts without
    /// queuing.
    /// </summary>
    public static Task<ApiReply<List<AccountDto>>> AdminUsersAsync() => GetAsync<List<AccountDto>>("/api/admin/users", "adminusers");
    public static Task<ApiReply<object>> AdminBanAsync(string name, bool ban) => PostAsync<object>("/api/admin/ban", new { username = name, ban });
    public static Task<ApiReply<object>> AdminRateAsync(int id, int difficulty, bool featured, bool epic) => PostAsync<object>("/api/admin/rate", new { id, difficulty, featured, epic });
    public static Task<ApiReply<object>> AdminSetDailyAsync(int id) => PostAsync<object>("/api/admin/daily", new { id });
    public static Task<ApiReply<object>> AdminSetWeeklyAsync(int id) => PostAsync<object>("/api/admin/weekly", new { id });
    public static Task<ApiReply<object>> AdminPromoteDailyToWeeklyAsync() => PostAsync<object>("/api/admin/daily-to-weekly", new { });
    public static Task<ApiReply<object>> AdminSetOfflineAsync(int id, bool offline) => PostAsync<object>("/api/admin/offline", new { id, offline });
    public static Task<ApiReply<object>> AdminDeleteUserAsync(string name) => PostAsync<object>("/api/admin/delete-user", new { username = name });
    public static Task<ApiReply<object>> AdminBroadcastAsync(string text) => PostAsync<object>("/api/admin/broadcast", new { text });
    public static Task<ApiReply<AccountDto>> AdminGrantAsync(string name, bool admin) => PostAsync<AccountDto>("/api/admin/grant", new { username = name, admin });
    public static Task<ApiReply<AccountDto>> AdminGiveAsync(string name, int stars, int coins, int demons) => PostAsync<AccountDto>("/api/admin/give", new { username = name, stars, coins, demons });
    public static Task<ApiReply<object>> AdminResetPasswordAsync(string name, string password) => PostAsync<object>("/api/admin/reset-password", new { username = name, password });
    /// <summary>
    /// Same as UploadSongAsync, but it targets an existing song id and puts the server's response
    /// text into the error message.
    /// </summary>
    public static async Task<ApiReply<JsonElement>> AdminUploadSongAsync(int id, byte[] mp3, string name)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, AppConfig.ApiBase + "/api/music/" + id + "/upload");
            req.Content = new ByteArrayContent(mp3);
            if (!string.IsNullOrEmpty(AppConfig.Settings.Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + AppConfig.Settings.Token);
            req.Headers.TryAddWithoutValidation("X-Song-Name", Uri.EscapeDataString(name ?? ""));
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return new ApiReply<JsonElement> { Ok = false, Error = "Сервер: " + (int)resp.StatusCode + " " + text };
            SetOnline(true);
            return new ApiReply<JsonElement> { Ok = true, Data = JsonDocument.Parse(text).RootElement };
        }
        catch (Exception ex) { SetOnline(false); return new ApiReply<JsonElement> { Ok = false, Error = ex.Message }; }
    }
    /// <summary>
    /// Returned as a raw JsonElement, so no DTO shape is assumed.
    /// </summary>
    public static Task<ApiReply<JsonElement>> AdminStatsAsync() => GetAsync<JsonElement>("/api/admin/stats", "adminstats");
    #endregion

    #region обновления и новости
    /// <summary>
    /// News and version info are cached, so offline the last fetched copy is returned.
    /// </summary>
    public static Task<ApiReply<List<string>>> NewsAsync() => GetAsync<List<string>>("/api/news", "news");
    public static Task<ApiReply<VersionDto>> VersionAsync() => GetAsync<VersionDto>("/api/version", "version");
    #endregion
}

/// <summary>
/// Extends the level summary with the level's serialized "data" string, which UploadLevelAsync
/// sends from lv.ToJson(false).
/// </summary>
public class LevelFullDto : LevelDto { [JsonPropertyName("data")] public string Data { get; set; } = ""; }

/// <summary>
/// The "created" field is kept as the server's string and is not parsed.
/// </summary>
public class FriendRequestDto
{
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("created")] public string Created { get; set; } = "";
}
