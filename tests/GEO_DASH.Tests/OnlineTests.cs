/*
 * Runs an in-process GameServer on a free loopback port as a fixture shared by one test class, and
 * exercises ApiClient, LocalStore, MusicPlayer and several forms against it. Calls act as whoever
 * signed in last, because SignIn writes the token into AppConfig.Settings. Tests switch users by
 * signing in again or by swapping that token. Form tests sign in on pool threads with
 * Task.Run(...).Wait() and then drive the form's private async methods through TestEnv's loop and
 * reflection.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using GameServerStub;
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;
using GEO_DASH.UI;
using Xunit;

namespace GEO_DASH.Tests;

/// <summary>The game server's stand-in on a free loopback port, with the client's settings pointed at it.</summary>
public sealed class OnlineServer : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body, so the port is known when the server
    /// is built on it.
    /// </summary>
    public readonly int Port = FreePort();
    public readonly GameServer Server;

    public OnlineServer()
    {
        // Triggers TestEnv's static setup, which moves the data folder and sets the loopback host,
        // before the server starts and the port is written.
        TestEnv.Init();
        Server = new GameServer(Port);
        Server.Start();
        UseServer();
    }

    public void UseServer() => AppConfig.Settings.ServerPort = Port;

    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which is read and then released. The
    /// queue test also uses the result as a port nothing listens on.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Registers (or logs in) and keeps the token, as AuthForm does.</summary>
    public static async Task<LoginResult> SignIn(string name, string pass = "secret")
    {
        var r = await ApiClient.RegisterAsync(name, pass);
        // If registration is refused, for example because an earlier step already registered the
        // name, this logs in instead. That lets a test sign in as the same name again.
        if (!r.Ok) r = await ApiClient.LoginAsync(name, pass);
        Assert.True(r.Ok, r.Error);
        // Later ApiClient calls act as this account, since it reads the token from the settings.
        AppConfig.Settings.Token = r.Data!.Token;
        AppConfig.Settings.UserName = r.Data.Account!.Name;
        return r.Data;
    }

    public static LevelData Level(string name)
    {
        // Two blocks at cells (5,0) and (6,0) keep the level from being empty, so the object count
        // can be compared after a round trip.
        var lv = TestEnv.Level((5, 0), (6, 0));
        lv.Settings.Name = name;
        return lv;
    }

    public void Dispose() => Server.Dispose();
}

public class OnlineTests : IClassFixture<OnlineServer>
{
    readonly OnlineServer _srv;

    /// <summary>
    /// xUnit builds a new instance for each test while sharing the fixture. Pointing the port back
    /// here undoes a test that redirected it.
    /// </summary>
    public OnlineTests(OnlineServer srv) { _srv = srv; srv.UseServer(); }

    [Fact]
    public async Task RegisterLoginMeAndWrongPassword()
    {
        var reg = await OnlineServer.SignIn("alice");
        Assert.True(reg.Ok);
        Assert.False(string.IsNullOrEmpty(reg.Token));

        var me = await ApiClient.MeAsync();
        Assert.True(me.Ok);
        Assert.Equal("alice", me.Data!.Name);

        var bad = await ApiClient.LoginAsync("alice", "wrong");
        Assert.False(bad.Ok);
        Assert.False(string.IsNullOrEmpty(bad.Error));
        // The login name matches in a different case.
        Assert.True((await ApiClient.LoginAsync("ALICE", "secret")).Ok);
    }

    [Fact]
    public async Task UploadSearchAndDownloadToSaved()
    {
        await OnlineServer.SignIn("bob");
        var lv = OnlineServer.Level("Bob's Blue Cave");
        lv.Settings.Version = 3;
        var up = await ApiClient.UploadLevelAsync(lv, 0, "pw");
        Assert.True(up.Ok, up.Error);

        // The query is only part of the level's name and differs in case, yet finds exactly the
        // uploaded level, with its version of 3 kept.
        var found = await ApiClient.LevelsAsync("blue cave", "recent", -1, "bob", 0);
        var dto = Assert.Single(found.Data!);
        Assert.Equal(up.Data!.Id, dto.Id);
        Assert.Equal(3, dto.Version);

        var saved = await LocalStore.DownloadAsync(dto.Id, false);
        Assert.NotNull(saved);
        Assert.True(LocalStore.IsSaved(dto.Id));
        Assert.Equal(dto.Id, saved!.Settings.ServerId);
        // The downloaded copy is written to the saved path and holds as many objects as the
        // uploaded level.
        Assert.Equal(lv.Objects.Count, LevelData.Load(LocalStore.SavedPath(dto.Id)).Objects.Count);
    }

    [Fact]
    public async Task UploadQueuedWhileServerIsDownIsReplayedWhenItIsUp()
    {
        await OnlineServer.SignIn("carol");
        var lv = OnlineServer.Level("Queued level");
        // With nothing listening on this port the upload fails and is kept in the queue under
        // "upload:" plus the level's local id.
        AppConfig.Settings.ServerPort = OnlineServer.FreePort();
        var r = await ApiClient.UploadLevelAsync(lv, 0, "");
        Assert.False(r.Ok);
        Assert.Contains(LocalStore.Queue, q => q.Tag == "upload:" + lv.Settings.LocalId);

        _srv.UseServer();
        // Once the port points back at the server, flushing replays at least one item and empties
        // the queue.
        Assert.True(await LocalStore.FlushQueueAsync() >= 1);
        Assert.Empty(LocalStore.Queue);
        var found = await ApiClient.LevelsAsync("Queued level", "recent", -1, "carol", 0);
        Assert.Single(found.Data!);
    }

    [Fact]
    public async Task FriendRequestThenAccept()
    {
        // Signing in as erin first makes sure her account exists before dave sends her a request.
        await OnlineServer.SignIn("erin");
        await OnlineServer.SignIn("dave");
        Assert.True((await ApiClient.FriendRequestAsync("erin")).Ok);

        await OnlineServer.SignIn("erin");
        var req = Assert.Single((await ApiClient.FriendRequestsAsync()).Data!);
        Assert.Equal("dave", req.From);
        Assert.True((await ApiClient.FriendAcceptAsync("dave")).Ok);

        Assert.Empty((await ApiClient.FriendRequestsAsync()).Data!);
        Assert.Equal("dave", Assert.Single((await ApiClient.FriendsAsync()).Data!).Name);
        Assert.Equal(1, (await ApiClient.MeAsync()).Data!.FriendCount);
    }

    [Fact]
    public async Task CommentAddThenDelete()
    {
        await OnlineServer.SignIn("frank");
        var id = (await ApiClient.UploadLevelAsync(OnlineServer.Level("Talk"), 0, "")).Data!.Id;
        var c = await ApiClient.AddCommentAsync(id, "nice level");
        Assert.True(c.Ok, c.Error);
        var list = (await ApiClient.CommentsAsync(id)).Data!;
        Assert.Equal("nice level", Assert.Single(list).Text);

        Assert.True((await ApiClient.DeleteCommentAsync(id, list[0].Id)).Ok);
        Assert.Empty((await ApiClient.CommentsAsync(id)).Data!);
    }

    [Fact]
    public async Task AdminCallIsRefusedForNonAdmin()
    {
        await OnlineServer.SignIn("grace");
        var r = await ApiClient.AdminUsersAsync();
        Assert.False(r.Ok);
        Assert.False(string.IsNullOrEmpty(r.Error));
        Assert.False((await ApiClient.AdminBroadcastAsync("hi")).Ok);
    }

    [Fact]
    public async Task UploadedSongIsCachedByEnsure()
    {
        await OnlineServer.SignIn("heidi");
        // Random bytes from a fixed seed let the cached file be compared byte for byte with what
        // was uploaded.
        var bytes = new byte[8192];
        new Random(1).NextBytes(bytes);
        // A name in Cyrillic script must come back unchanged from the song's info.
        var up = await ApiClient.UploadSongAsync(bytes, "Мой трек");
        Assert.True(up.Ok, up.Error);
        // The upload result is JSON, and the song id is read from its "id" property.
        int id = up.Data.GetProperty("id").GetInt32();

        Assert.Equal("Мой трек", (await ApiClient.SongInfoAsync(id)).Data!.Name);
        var path = await MusicPlayer.EnsureAsync(id);
        Assert.NotNull(path);
        Assert.True(MusicPlayer.IsCached(id));
        Assert.Equal(bytes, File.ReadAllBytes(path!));
    }

    [Fact]
    public async Task DailySetByAdminIsRead()
    {
        await OnlineServer.SignIn(AppConfig.AdminUser);
        var id = (await ApiClient.UploadLevelAsync(OnlineServer.Level("Daily pick"), 0, "")).Data!.Id;
        Assert.True((await ApiClient.AdminSetDailyAsync(id)).Ok);

        var d = await ApiClient.DailyAsync();
        Assert.Equal(id, d.Data!.Level!.Id);
        Assert.True(d.Data.Level.Daily);
        // The time left on the daily level lies within one day.
        Assert.InRange(d.Data.SecondsLeft, 1, 86400);
    }

    [Fact]
    public async Task TwoPlayersOfOneLevelSeeEachOther()
    {
        await OnlineServer.SignIn("mia");
        var mia = AppConfig.Settings.Token;
        // The first argument matches the level's server id and the second the room size, as the
        // game window passes ServerId and MaxPlayers later.
        var room = (await ApiClient.MpJoinAsync(40, 4)).Data!.Room;
        await OnlineServer.SignIn("noah");
        var noah = AppConfig.Settings.Token;
        Assert.Equal(room, (await ApiClient.MpJoinAsync(40, 4)).Data!.Room);
        // Noah's state is sent. The assertion below expects mia to get back X, Y, mode, direction,
        // mini, dead and colour exactly as sent.
        await ApiClient.MpStateAsync(room, 300, 45, (int)GameMode.Ship, -1, true, false, 12.5, -16711681);

        AppConfig.Settings.Token = mia;
        // The state call both reports mia's position and returns the other players in the room.
        // She sees only noah.
        var seen = Assert.Single((await ApiClient.MpStateAsync(room, 100, 15, 0, 1, false, true, 5, -1)).Data!.Players);
        Assert.Equal(("noah", 300.0, 45.0, (int)GameMode.Ship, -1, true, false, -16711681), (seen.Name, seen.X, seen.Y, seen.Mode, seen.Dir, seen.Mini, seen.Dead, seen.Color));

        AppConfig.Settings.Token = noah;
        var back = Assert.Single((await ApiClient.MpStateAsync(room, 330, 45, 1, -1, true, false, 13, 0)).Data!.Players);
        Assert.Equal(("mia", 100.0, true), (back.Name, back.X, back.Dead));
    }

    [Fact]
    public async Task FullRoomSendsTheNextPlayerToANewRoom()
    {
        await OnlineServer.SignIn("olga");
        // With a room size of 2, the third player gets a successful join into a different room.
        var room = (await ApiClient.MpJoinAsync(41, 2)).Data!.Room;
        await OnlineServer.SignIn("pete");
        Assert.Equal(room, (await ApiClient.MpJoinAsync(41, 2)).Data!.Room);
        await OnlineServer.SignIn("quinn");
        var next = await ApiClient.MpJoinAsync(41, 2);
        Assert.True(next.Data!.Ok);
        Assert.NotEqual(room, next.Data.Room);
    }

    [Fact]
    public void AnActionsErrorStaysAfterTheListsReload()
    {
        // The form's awaits come back to this thread's queue, which TestEnv.Run pumps. Signing in
        // on a pool thread keeps Wait from blocking continuations that would be posted to that
        // unpumped queue.
        using var loop = TestEnv.OwnLoop();
        Task.Run(() => OnlineServer.SignIn("walt")).Wait();
        using (var f = new FriendsForm())
        {
            TestEnv.Field<TextBox>(f, "_add").Text = "Nobody42";
            TestEnv.Run(f, "Send");
            // The expected message is the form's player-not-found text.
            Assert.Equal("Игрок не найден", TestEnv.Field<string>(f, "_msg"));
        }
        Task.Run(() => OnlineServer.SignIn(AppConfig.AdminUser)).Wait();
        using var a = new AdminForm();
        TestEnv.Run(a, "PromoteDaily");
        TestEnv.Run(a, "PromoteDaily");
        // The message from the second call has to survive the lists reloading, and the users list
        // must be filled.
        Assert.Equal("Уровня дня нет", TestEnv.Field<string>(a, "_msg"));
        Assert.NotEmpty(TestEnv.Field<ListView>(a, "_users").Items);
    }

    [Fact]
    public void PlayerSearchShowsAPlayersLevelsThenPlayersAgain()
    {
        using var loop = TestEnv.OwnLoop();
        Task.Run(async () =>
        {
            await OnlineServer.SignIn("vovan");
            await ApiClient.UploadLevelAsync(OnlineServer.Level("Vovan's Road"), 0, "");
            await OnlineServer.SignIn("vova");
        }).Wait();
        using var f = new SearchForm(SearchMode.Users);
        TestEnv.Field<TextBox>(f, "_query").Text = "vov";
        TestEnv.Run(f, "Run");
        var list = TestEnv.Field<ListView>(f, "_list");
        // Reading Handle creates the list's native control before its items are selected.
        _ = list.Handle;
        list.Items[0].Selected = false;
        // The second row is the player whose levels are listed next, which the assertion below
        // expects to be vovan.
        list.Items[1].Selected = true;

        TestEnv.Run(f, "LevelsOfUser");
        Assert.Equal("Vovan's Road", Assert.Single(list.Items.Cast<ListViewItem>()).SubItems[1].Text);
        // Every row of his levels stands for him; a refresh lists the players again.
        var sel = typeof(SearchForm).GetProperty("SelUser", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        // The selected user is read from a non-public property, and it stays the author while his
        // levels are listed.
        Assert.Equal("vovan", ((AccountDto)sel.GetValue(f)!).Name);
        TestEnv.Run(f, "Run");
        // Running the search again puts the player column back, with both matching players.
        Assert.Equal(("Игрок", 2), (list.Columns[0].Text, list.Items.Count));
    }

    [Fact]
    public void MainMenuShowsTheAnnouncementAnAdminSent()
    {
        using var loop = TestEnv.OwnLoop();
        Task.Run(async () =>
        {
            await OnlineServer.SignIn(AppConfig.AdminUser);
            Assert.True((await ApiClient.AdminBroadcastAsync("Турнир в субботу")).Ok);
            await OnlineServer.SignIn("xena");
        }).Wait();
        using var m = new MainForm();
        // Stopping the poll timer leaves only the explicit sync call to fetch the announcement.
        TestEnv.Field<System.Windows.Forms.Timer>(m, "_poll").Stop();
        TestEnv.Run(m, "SyncAsync");
        Application.DoEvents();
        Assert.Equal("Турнир в субботу", TestEnv.Field<string>(m, "_status"));
    }

    [Fact]
    public void GameWindowWhoseRoomIsGoneJoinsAgainAndSeesTheOtherPlayer()
    {
        Task.Run(() => OnlineServer.SignIn("yara")).Wait();
        var yara = AppConfig.Settings.Token;
        Task.Run(() => OnlineServer.SignIn("zeke")).Wait();
        var zeke = AppConfig.Settings.Token;
        var lv = OnlineServer.Level("Together");
        // These settings make the window join a room for server id 50 of up to four players.
        lv.Settings.Multiplayer = true; lv.Settings.ServerId = 50; lv.Settings.MaxPlayers = 4;
        using var f = new GameForm(lv);
        // After the window exists, so the loop is current when Show queues the Shown event.
        using var loop = TestEnv.OwnLoop();
        f.Show();
        // The loop is pumped until the window has joined a room.
        TestEnv.Pump(() => TestEnv.Field<string?>(f, "_room") != null);
        // The room drops the window's player; then another player opens a new room of the level.
        Task.Run(() => ApiClient.MpLeaveAsync(TestEnv.Field<string>(f, "_room"))).Wait();
        // Yara opens a room of the same level and reports her position, so the window has someone
        // to find after it rejoins.
        AppConfig.Settings.Token = yara;
        Task.Run(async () =>
        {
            var room = (await ApiClient.MpJoinAsync(50, 4)).Data!.Room;
            await ApiClient.MpStateAsync(room, 321, 0, 0, 1, false, false, 10, -1);
        }).Wait();
        // Zeke's token is restored so the window's own calls keep acting as him.
        AppConfig.Settings.Token = zeke;

        // The loop is pumped until the window lists another player, which it only does after
        // joining again.
        TestEnv.Pump(() => TestEnv.Field<List<MpPlayerDto>>(f, "_others").Count > 0);
        var seen = Assert.Single(TestEnv.Field<List<MpPlayerDto>>(f, "_others"));
        Assert.Equal(("yara", 321.0), (seen.Name, seen.X));
        f.Close();
    }
}
