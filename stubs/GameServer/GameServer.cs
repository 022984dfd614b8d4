// The stand-in for the game's server. The real server is not part of the project; this small
// program answers the HTTP+JSON calls that src/Net/ApiClient.cs makes, on 127.0.0.1, and keeps
// its data in memory for as long as it runs. Every answer is computed from what it was sent.
// Usage: GameServer.exe [port (default 37534)] [images folder]
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GEO_DASH;
using GEO_DASH.Core;

namespace GameServerStub;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 37534;
        using var server = new GameServer(port, args.Length > 1 ? args[1] : null);
        server.Start();
        Console.WriteLine($"GEO DASH server stand-in on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class ApiError(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

public sealed class GameServer(int port, string? imagesDir = null) : IDisposable
{
    sealed class Account { public string Name = "", Salt = "", Hash = ""; public bool Admin, Banned; public int GiftStars, GiftCoins, GiftDemons; }
    sealed class Level
    {
        public int Id, SongId, Difficulty, Version, Downloads;
        public string Name = "", Author = "", Description = "", Password = "", LocalId = "", SongName = "", Data = "";
        public double Length;
        public bool Rated, Featured, Epic, Offline;
        public readonly HashSet<string> Likes = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<Comment> Comments = new();
    }
    sealed class Run { public double Percent; public int Attempts, Coins; }
    sealed class Comment { public string Id = "", Author = "", Text = "", Created = ""; }
    sealed class Pair { public string A = "", B = "", Created = ""; }
    sealed class Song { public int Id; public string Name = "", Artist = ""; public byte[] Data = Array.Empty<byte>(); }
    sealed class Room { public string Id = ""; public int LevelId, Max; public readonly Dictionary<string, MpState> Players = new(StringComparer.OrdinalIgnoreCase); }
    sealed class MpState { public double X, Y, Percent; public int Mode, Dir = 1, Color; public bool Mini, Dead; public DateTime Seen = DateTime.UtcNow; }
    sealed class Reply { public int Code = 200; public object? Json; public byte[]? Raw; public string Type = "application/octet-stream"; }

    const int PageSize = 50;
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    readonly HttpListener _http = new();
    readonly object _gate = new();
    readonly Dictionary<string, Account> _accounts = new(Names);
    readonly Dictionary<string, string> _tokens = new();          // token → account name
    readonly SortedDictionary<int, Level> _levels = new();
    readonly Dictionary<string, Run> _runs = new(Names);           // "user\nlevelId" → best run
    readonly List<Pair> _friends = new(), _requests = new();       // requests go from A to B
    readonly SortedDictionary<int, Song> _songs = new();
    readonly List<string> _broadcasts = new();
    readonly List<Room> _rooms = new();
    int _lastLevel, _lastComment, _daily, _weekly, _lastRoom;

    public void Start()
    {
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        new Thread(() =>
        {
            while (_http.IsListening)
            {
                try { var ctx = _http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(ctx)); }
                catch { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { try { _http.Stop(); _http.Close(); } catch { } }

    void Serve(HttpListenerContext ctx)
    {
        Reply r;
        try
        {
            var req = ctx.Request;
            using var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            var path = req.Url!.AbsolutePath.Split('/').Where(s => s != "").Select(Uri.UnescapeDataString).ToArray();
            lock (_gate) r = Route(req.HttpMethod, path, Query(req.Url.Query), req.Headers, ms.ToArray());
        }
        catch (ApiError e) { r = Error(e.Code, e.Message); }
        catch (Exception e) { r = Error(500, e.Message); }
        try
        {
            var bytes = r.Raw ?? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r.Json, Json));
            ctx.Response.StatusCode = r.Code;
            ctx.Response.ContentType = r.Raw != null ? r.Type : "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch { }
    }

    static Reply Ok(object json) => new() { Json = json };
    static Reply Done => Ok(new { ok = true });
    static Reply Error(int code, string msg) => new() { Code = code, Json = new { error = msg } };
    static ApiError NotFound(string what = "Не найдено") => new(404, what);

    Reply Route(string method, string[] s, Dictionary<string, string> q, NameValueCollection headers, byte[] raw)
    {
        if (s.Length < 2 || s[0] != "api") throw NotFound();
        bool get = method == "GET", post = method == "POST";
        JsonElement b = default;
        if (post && s[1] != "music") b = Body(raw);
        Account? me = TokenOwner(headers["Authorization"]);
        switch (s[1])
        {
            case "ping" when get: return Done;
            case "register" when post: return Register(Str(b, "username").Trim(), Str(b, "password"));
            case "login" when post: return Login(Str(b, "username").Trim(), Str(b, "password"));
            case "me" when get: return Ok(AccountJson(Auth(me)));
            case "users" when get && s.Length == 2:
                return Ok(_accounts.Values.Where(a => Has(a.Name, q.Get("q"))).OrderBy(a => a.Name, Names).Take(PageSize).Select(AccountJson).ToList());
            case "users" when get && s.Length == 3:
                return Ok(AccountJson(_accounts.TryGetValue(s[2], out var u) ? u : throw NotFound("Игрок не найден")));
            case "top" when get:
                return Ok(_accounts.Values.Where(a => !a.Banned).Select(AccountJson).OrderByDescending(a => a.stars).Take(100).ToList());
            case "levels": return Levels(method, s, q, b, me);
            case "daily" when get: return DailyJson(_daily, DateTime.UtcNow.Date.AddDays(1));
            case "weekly" when get: return DailyJson(_weekly, WeekEnd());
            case "offline" when get: return Ok(_levels.Values.Where(l => l.Offline).Select(LevelJson).ToList());
            case "friends": return Friends(method, s, b, Auth(me));
            case "music": return Music(method, s, headers, raw, me);
            case "images" when get: return Images(s);
            case "admin": return Admin(method, s, b, Admin(me));
            case "mp" when post && s.Length == 3: return Multiplayer(s[2], b, Auth(me));
            case "news" when get: return Ok(_broadcasts.ToList());    // oldest first
        }
        throw NotFound();
    }

    // ---------------- accounts ----------------
    Reply Register(string name, string pass)
    {
        if (name.Length < 3 || pass.Length < 3) throw new ApiError(400, "Имя и пароль — от 3 символов");
        if (_accounts.ContainsKey(name)) throw new ApiError(409, "Это имя уже занято");
        var a = new Account { Name = name, Salt = Hex(16) };
        a.Hash = HashOf(a.Salt, pass);
        _accounts[name] = a;
        return LoginReply(a);
    }

    Reply Login(string name, string pass)
    {
        if (!_accounts.TryGetValue(name, out var a) || a.Hash != HashOf(a.Salt, pass)) throw new ApiError(401, "Неверное имя или пароль");
        if (a.Banned) throw new ApiError(403, "Аккаунт заблокирован");
        return LoginReply(a);
    }

    Reply LoginReply(Account a)
    {
        var token = Hex(24);
        _tokens[token] = a.Name;
        return Ok(new { ok = true, token, account = AccountJson(a) });
    }

    Account? TokenOwner(string? header)
    {
        const string bearer = "Bearer ";
        if (header == null || !header.StartsWith(bearer)) return null;
        return _tokens.TryGetValue(header.Substring(bearer.Length).Trim(), out var n) && _accounts.TryGetValue(n, out var a) ? a : null;
    }

    static Account Auth(Account? me)
    {
        if (me == null) throw new ApiError(401, "Нужен вход в аккаунт");
        if (me.Banned) throw new ApiError(403, "Аккаунт заблокирован");
        return me;
    }

    static bool IsAdmin(Account a) => a.Admin || Names.Equals(a.Name, AppConfig.AdminUser);

    static Account Admin(Account? me) => IsAdmin(Auth(me)) ? me! : throw new ApiError(403, "Только для админов");

    Account User(JsonElement b) => _accounts.TryGetValue(Str(b, "username").Trim(), out var a) ? a : throw NotFound("Игрок не найден");

    /// <summary>Stats come from the account's levels, runs and friends, plus what an admin gave.</summary>
    AccountView AccountJson(Account a)
    {
        int stars = a.GiftStars, coins = a.GiftCoins, demons = a.GiftDemons;
        foreach (var l in _levels.Values)
        {
            if (!_runs.TryGetValue(RunKey(a.Name, l.Id), out var run)) continue;
            coins += run.Coins;
            if (!l.Rated || run.Percent < 100) continue;
            stars += Difficulties.Stars((Difficulty)l.Difficulty);
            if (Difficulties.IsDemon((Difficulty)l.Difficulty)) demons++;
        }
        return new AccountView(a.Name, IsAdmin(a), a.Banned, stars, coins, demons,
            _levels.Values.Count(l => Names.Equals(l.Author, a.Name)), _friends.Count(p => Names.Equals(p.A, a.Name) || Names.Equals(p.B, a.Name)));
    }

    public sealed record AccountView(string name, bool admin, bool banned, int stars, int coins, int demons, int levels, int friendCount);

    static string RunKey(string user, int level) => user + "\n" + level;

    // ---------------- levels ----------------
    Reply Levels(string method, string[] s, Dictionary<string, string> q, JsonElement b, Account? me)
    {
        bool get = method == "GET";
        if (s.Length == 2 && get) return Ok(Search(q).Select(LevelJson).ToList());
        if (s.Length == 2) return Upload(Auth(me), b);
        var l = _levels.TryGetValue(int.TryParse(s[2], out var id) ? id : 0, out var found) ? found : throw NotFound("Уровень не найден");
        switch (s.Length == 3 ? "" : s[3])
        {
            case "" when get:
                l.Downloads++;
                return Ok(LevelJson(l) with { data = l.Data });
            case "like" when !get:
                if (Bool(b, "value")) l.Likes.Add(Auth(me).Name); else l.Likes.Remove(Auth(me).Name);
                return Ok(LevelJson(l));
            case "complete" when !get:
            {
                var key = RunKey(Auth(me).Name, l.Id);
                if (!_runs.TryGetValue(key, out var run)) _runs[key] = run = new Run();
                run.Percent = Math.Max(run.Percent, Math.Min(100, Dbl(b, "percent")));
                run.Attempts += Math.Max(0, Int(b, "attempts"));
                run.Coins = Math.Max(run.Coins, Int(b, "coins"));
                return Ok(LevelJson(l));
            }
            case "delete" when !get:
                Admin(me);
                RemoveLevel(l);
                return Done;
            case "comments" when get && s.Length == 4:
                return Ok(l.Comments.AsEnumerable().Reverse().Select(c => new { id = c.Id, author = c.Author, text = c.Text, created = c.Created }).ToList());
            case "comments" when s.Length == 4:
            {
                var text = Str(b, "text").Trim();
                if (text.Length == 0) throw new ApiError(400, "Пустой комментарий");
                var c = new Comment { Id = (++_lastComment).ToString(), Author = Auth(me).Name, Text = text, Created = Now() };
                l.Comments.Add(c);
                return Ok(new { id = c.Id, author = c.Author, text = c.Text, created = c.Created });
            }
            case "comments" when s.Length == 5 && s[4] == "delete":
            {
                var who = Auth(me);
                var c = l.Comments.FirstOrDefault(x => x.Id == Str(b, "id")) ?? throw NotFound("Комментарий не найден");
                if (!Names.Equals(c.Author, who.Name) && !Names.Equals(l.Author, who.Name) && !IsAdmin(who)) throw new ApiError(403, "Это не твой комментарий");
                l.Comments.Remove(c);
                return Done;
            }
        }
        throw NotFound();
    }

    /// <summary>
    /// q matches part of the name; recent is newest first, popular is by downloads then likes,
    /// top is by likes then downloads; featured and epic keep only those levels, newest first.
    /// </summary>
    IEnumerable<Level> Search(Dictionary<string, string> q)
    {
        int diff = int.TryParse(q.Get("diff"), out var d) ? d : -1;
        string author = q.Get("author");
        var list = _levels.Values.Where(l => Has(l.Name, q.Get("q")) && (diff < 0 || l.Difficulty == diff) && (author == "" || Names.Equals(l.Author, author)));
        list = q.Get("sort") switch
        {
            "popular" => list.OrderByDescending(l => l.Downloads).ThenByDescending(l => l.Likes.Count).ThenByDescending(l => l.Id),
            "top" => list.OrderByDescending(l => l.Likes.Count).ThenByDescending(l => l.Downloads).ThenByDescending(l => l.Id),
            "featured" => list.Where(l => l.Featured).OrderByDescending(l => l.Id),
            "epic" => list.Where(l => l.Epic).OrderByDescending(l => l.Id),
            _ => list.OrderByDescending(l => l.Id),
        };
        int page = int.TryParse(q.Get("page"), out var p) ? Math.Max(0, p) : 0;
        return list.Skip(page * PageSize).Take(PageSize);
    }

    /// <summary>
    /// id 0 creates a level, or updates the author's level with the same localId (an upload
    /// replayed from the client's offline queue never learns its id); id > 0 updates a level when
    /// the level's password matches.
    /// </summary>
    Reply Upload(Account me, JsonElement b)
    {
        var data = Str(b, "data");
        try { using var doc = JsonDocument.Parse(data); if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException(); }
        catch { throw new ApiError(400, "Повреждённые данные уровня"); }
        int id = Int(b, "id");
        string localId = Str(b, "localId");
        Level? l;
        if (id > 0)
        {
            l = _levels.TryGetValue(id, out var found) ? found : throw NotFound("Уровень не найден");
            if (l.Password != Str(b, "password")) throw new ApiError(403, "Неверный пароль уровня");
        }
        else
        {
            l = localId == "" ? null : _levels.Values.FirstOrDefault(x => Names.Equals(x.Author, me.Name) && x.LocalId == localId);
            if (l == null) _levels[++_lastLevel] = l = new Level { Id = _lastLevel, Author = me.Name, Password = Str(b, "password"), LocalId = localId };
        }
        l.Name = Str(b, "name").Trim() is { Length: > 0 } n ? n : "Без названия";
        l.Description = Str(b, "description");
        l.SongId = Int(b, "songID");
        l.SongName = Str(b, "songName");
        if (!l.Rated) l.Difficulty = Int(b, "difficulty");
        l.Length = Dbl(b, "length");
        l.Data = data;
        l.Version = LevelData.FromJson(data).Settings.Version;
        return Ok(LevelJson(l));
    }

    void RemoveLevel(Level l)
    {
        _levels.Remove(l.Id);
        foreach (var k in _runs.Keys.Where(k => k.EndsWith("\n" + l.Id)).ToList()) _runs.Remove(k);
        if (_daily == l.Id) _daily = 0;
        if (_weekly == l.Id) _weekly = 0;
    }

    public sealed record LevelView(int id, string name, string author, int difficulty, int stars, int likes, int downloads,
        bool featured, bool epic, bool daily, bool weekly, bool offlinePack, int songId, string songName, int version, string? data = null);

    LevelView LevelJson(Level l) => new(l.Id, l.Name, l.Author, l.Difficulty, l.Rated ? Difficulties.Stars((Difficulty)l.Difficulty) : 0,
        l.Likes.Count, l.Downloads, l.Featured, l.Epic, l.Id == _daily, l.Id == _weekly, l.Offline, l.SongId, l.SongName, l.Version);

    Reply DailyJson(int id, DateTime end) => Ok(new
    {
        level = _levels.TryGetValue(id, out var l) ? LevelJson(l) : null,
        secondsLeft = (long)(end - DateTime.UtcNow).TotalSeconds,
        date = DateTime.UtcNow.ToString("yyyy-MM-dd"),
    });

    /// <summary>A week ends at Monday 00:00 UTC.</summary>
    static DateTime WeekEnd()
    {
        var today = DateTime.UtcNow.Date;
        return today.AddDays(7 - ((int)today.DayOfWeek + 6) % 7);
    }

    // ---------------- friends ----------------
    Reply Friends(string method, string[] s, JsonElement b, Account me)
    {
        bool Between(Pair p, string x, string y) => Names.Equals(p.A, x) && Names.Equals(p.B, y) || Names.Equals(p.A, y) && Names.Equals(p.B, x);
        if (method == "GET" && s.Length == 2)
            return Ok(_friends.Where(p => Names.Equals(p.A, me.Name) || Names.Equals(p.B, me.Name))
                .Select(p => (Name: Names.Equals(p.A, me.Name) ? p.B : p.A, p.Created))
                .Select(f => new { name = f.Name, stars = AccountJson(_accounts[f.Name]).stars, since = f.Created }).ToList());
        if (method == "GET" && s.Length == 3 && s[2] == "requests")
            return Ok(_requests.Where(p => Names.Equals(p.A, me.Name) || Names.Equals(p.B, me.Name)).Select(p => new { from = p.A, to = p.B, created = p.Created }).ToList());
        if (method != "POST" || s.Length != 3) throw NotFound();
        var other = User(b).Name;
        switch (s[2])
        {
            case "request":
                if (Names.Equals(other, me.Name)) throw new ApiError(400, "Нельзя добавить себя");
                if (_friends.Any(p => Between(p, me.Name, other))) throw new ApiError(409, "Вы уже друзья");
                if (_requests.Any(p => Between(p, me.Name, other))) throw new ApiError(409, "Запрос уже есть");
                _requests.Add(new Pair { A = me.Name, B = other, Created = Now() });
                return Done;
            case "accept":
                var req = _requests.FirstOrDefault(p => Names.Equals(p.A, other) && Names.Equals(p.B, me.Name)) ?? throw NotFound("Запроса нет");
                _requests.Remove(req);
                _friends.Add(new Pair { A = other, B = me.Name, Created = Now() });
                return Done;
            case "decline":
                if (_requests.RemoveAll(p => Between(p, me.Name, other)) == 0) throw NotFound("Запроса нет");
                return Done;
            case "remove":
                if (_friends.RemoveAll(p => Between(p, me.Name, other)) == 0) throw NotFound("Вы не друзья");
                return Done;
        }
        throw NotFound();
    }

    // ---------------- music and images ----------------
    Reply Music(string method, string[] s, NameValueCollection headers, byte[] raw, Account? me)
    {
        if (method == "GET" && s.Length == 2) return Ok(_songs.Values.Select(SongJson).ToList());
        if (method == "POST" && s.Length == 3 && s[2] == "upload") return StoreSong(_songs.Keys.DefaultIfEmpty(0).Max() + 1, Auth(me), headers, raw);
        if (s.Length < 3 || !int.TryParse(s[2], out var id)) throw NotFound();
        if (method == "POST" && s.Length == 4 && s[3] == "upload") return StoreSong(id, Admin(me), headers, raw);
        var song = _songs.TryGetValue(id, out var found) ? found : throw NotFound("Трек не найден");
        if (method == "GET" && s.Length == 3) return Ok(SongJson(song));
        if (method == "GET" && s.Length == 4 && s[3] == "file") return new Reply { Raw = song.Data, Type = "audio/mpeg" };
        throw NotFound();
    }

    Reply StoreSong(int id, Account by, NameValueCollection headers, byte[] raw)
    {
        if (raw.Length == 0) throw new ApiError(400, "Пустой файл");
        var name = Uri.UnescapeDataString(headers["X-Song-Name"] ?? "").Trim();
        _songs[id] = new Song { Id = id, Name = name.Length > 0 ? name : "Трек #" + id, Artist = by.Name, Data = raw };
        return Ok(new { ok = true, id });
    }

    static object SongJson(Song s) => new { id = s.Id, name = s.Name, artist = s.Artist };

    /// <summary>Images are the .png, .jpg and .gif files of the folder, numbered from 1 by name.</summary>
    Reply Images(string[] s)
    {
        var files = imagesDir == null || !Directory.Exists(imagesDir) ? new List<string>()
            : Directory.GetFiles(imagesDir).Where(f => new[] { ".png", ".jpg", ".gif" }.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (s.Length == 2)
            return Ok(files.Select((f, i) => new { id = i + 1, size = new FileInfo(f).Length, name = Path.GetFileNameWithoutExtension(f), author = "server", ext = Path.GetExtension(f).ToLowerInvariant() }).ToList());
        if (s.Length == 4 && s[3] == "file" && int.TryParse(s[2], out var id) && id >= 1 && id <= files.Count)
            return new Reply { Raw = File.ReadAllBytes(files[id - 1]) };
        throw NotFound("Картинка не найдена");
    }

    // ---------------- multiplayer ----------------
    /// <summary>
    /// A player joins a room of the level with a free place, or a new one; each state call stores
    /// the sender's state and answers with the others. A player silent for 5 s drops out.
    /// </summary>
    Reply Multiplayer(string call, JsonElement b, Account me)
    {
        foreach (var r in _rooms)
            foreach (var n in r.Players.Where(p => DateTime.UtcNow - p.Value.Seen > TimeSpan.FromSeconds(5)).Select(p => p.Key).ToList()) r.Players.Remove(n);
        if (call == "join") foreach (var r in _rooms) r.Players.Remove(me.Name);
        _rooms.RemoveAll(r => r.Players.Count == 0);
        Room? room;
        switch (call)
        {
            case "join":
                int level = Int(b, "levelId");
                room = _rooms.FirstOrDefault(r => r.LevelId == level && r.Players.Count < r.Max);
                if (room == null) _rooms.Add(room = new Room { Id = "r" + ++_lastRoom, LevelId = level, Max = Math.Max(1, Int(b, "maxPlayers")) });
                room.Players[me.Name] = new MpState();
                break;
            case "state":
                room = _rooms.FirstOrDefault(r => r.Id == Str(b, "room") && r.Players.ContainsKey(me.Name)) ?? throw NotFound("Комната не найдена");
                room.Players[me.Name] = new MpState
                {
                    X = Dbl(b, "x"), Y = Dbl(b, "y"), Mode = Int(b, "mode"), Dir = Int(b, "dir"), Mini = Bool(b, "mini"),
                    Dead = Bool(b, "dead"), Percent = Dbl(b, "percent"), Color = Int(b, "color"),
                };
                break;
            case "leave":
                foreach (var r in _rooms.Where(r => r.Id == Str(b, "room"))) r.Players.Remove(me.Name);
                _rooms.RemoveAll(r => r.Players.Count == 0);
                return Done;
            default: throw NotFound();
        }
        return Ok(new
        {
            ok = true, room = room.Id, max = room.Max,
            players = room.Players.Where(p => !Names.Equals(p.Key, me.Name)).Select(p => new
            { name = p.Key, x = p.Value.X, y = p.Value.Y, mode = p.Value.Mode, dir = p.Value.Dir, mini = p.Value.Mini, dead = p.Value.Dead, percent = p.Value.Percent, color = p.Value.Color }).ToList(),
        });
    }

    // ---------------- admin ----------------
    Reply Admin(string method, string[] s, JsonElement b, Account admin)
    {
        if (method == "GET" && s.Length == 3 && s[2] == "users") return Ok(_accounts.Values.OrderBy(a => a.Name, Names).Select(AccountJson).ToList());
        if (method != "POST" || s.Length != 3) throw NotFound();
        Level Lvl() => _levels.TryGetValue(Int(b, "id"), out var l) ? l : throw NotFound("Уровень не найден");
        switch (s[2])
        {
            case "ban": User(b).Banned = Bool(b, "ban"); return Done;
            case "delete-user":
            {
                var u = User(b);
                _accounts.Remove(u.Name);
                foreach (var l in _levels.Values.Where(l => Names.Equals(l.Author, u.Name)).ToList()) RemoveLevel(l);
                foreach (var k in _runs.Keys.Where(k => k.StartsWith(u.Name + "\n", StringComparison.OrdinalIgnoreCase)).ToList()) _runs.Remove(k);
                _friends.RemoveAll(p => Names.Equals(p.A, u.Name) || Names.Equals(p.B, u.Name));
                _requests.RemoveAll(p => Names.Equals(p.A, u.Name) || Names.Equals(p.B, u.Name));
                RevokeTokens(u.Name);
                return Done;
            }
            case "rate":
            {
                var l = Lvl();
                l.Difficulty = Int(b, "difficulty"); l.Featured = Bool(b, "featured"); l.Epic = Bool(b, "epic"); l.Rated = true;
                return Ok(LevelJson(l));
            }
            case "daily": _daily = Lvl().Id; return Done;
            case "weekly": _weekly = Lvl().Id; return Done;
            case "daily-to-weekly":
                if (!_levels.ContainsKey(_daily)) throw new ApiError(400, "Уровня дня нет");
                _weekly = _daily; _daily = 0;
                return Done;
            case "offline": Lvl().Offline = Bool(b, "offline"); return Done;
            case "grant": { var u = User(b); u.Admin = Bool(b, "admin"); return Ok(AccountJson(u)); }
            case "give":
            {
                var u = User(b);
                u.GiftStars += Int(b, "stars"); u.GiftCoins += Int(b, "coins"); u.GiftDemons += Int(b, "demons");
                return Ok(AccountJson(u));
            }
            case "reset-password":
            {
                var u = User(b);
                var pass = Str(b, "password");
                if (pass.Length < 3) throw new ApiError(400, "Пароль — от 3 символов");
                u.Salt = Hex(16); u.Hash = HashOf(u.Salt, pass);
                RevokeTokens(u.Name);
                return Done;
            }
            case "broadcast":
                var text = Str(b, "text").Trim();
                if (text.Length == 0) throw new ApiError(400, "Пустое объявление");
                _broadcasts.Add(text);
                return Done;
        }
        throw NotFound();
    }

    void RevokeTokens(string name)
    {
        foreach (var t in _tokens.Where(kv => Names.Equals(kv.Value, name)).Select(kv => kv.Key).ToList()) _tokens.Remove(t);
    }

    // ---------------- helpers ----------------
    static JsonElement Body(byte[] raw)
    {
        try { using var doc = JsonDocument.Parse(raw.Length == 0 ? Encoding.UTF8.GetBytes("{}") : raw); return doc.RootElement.Clone(); }
        catch { throw new ApiError(400, "Неверный JSON"); }
    }

    static bool Field(JsonElement b, string name, out JsonElement v)
    {
        v = default;
        return b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out v);
    }
    static string Str(JsonElement b, string name) => Field(b, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    static double Dbl(JsonElement b, string name) => Field(b, name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    static int Int(JsonElement b, string name) => (int)Math.Round(Dbl(b, name));
    static bool Bool(JsonElement b, string name) => Field(b, name, out var v) && v.ValueKind == JsonValueKind.True;

    static Dictionary<string, string> Query(string query)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            string Dec(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));
            d[Dec(eq < 0 ? part : part.Substring(0, eq))] = eq < 0 ? "" : Dec(part.Substring(eq + 1));
        }
        return d;
    }

    static bool Has(string text, string part) => part.Length == 0 || text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

    static string Hex(int bytes)
    {
        var b = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return string.Concat(b.Select(x => x.ToString("x2")));
    }

    static string HashOf(string salt, string pass)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + pass)).Select(x => x.ToString("x2")));
    }
}

static class QueryExtensions
{
    public static string Get(this Dictionary<string, string> q, string key) => q.TryGetValue(key, out var v) ? v : "";
}
