using GEO_DASH.Audio;
using GEO_DASH.Core;
using Xunit;

namespace GEO_DASH.Tests;

public class GameplayTests
{
    public GameplayTests() => TestEnv.Init();

    static void Run(GameWorld w, double seconds, PlayerInput inp)
    {
        for (double t = 0; t < seconds && !w.Dead; t += 1 / 60.0) w.Update(1 / 60.0, inp, default);
    }

    [Fact]
    public void CubeLandsOnBlockThenDiesAtWall()
    {
        // A floor of blocks from x=120 to 600, then a wall four blocks high.
        var cells = new List<(int, int)>();
        for (int x = 4; x < 24; x++) cells.Add((x, 0));
        for (int y = 1; y <= 4; y++) cells.Add((24, y));
        var w = new GameWorld();
        w.Init(TestEnv.Level(cells.ToArray()));

        Run(w, 0.15, new PlayerInput { Hold = true, Pressed = true });
        Run(w, 0.9, default);
        Assert.False(w.Dead);
        Assert.True(w.P1.OnGround);
        Assert.Equal(45, w.P1.Y, 3);

        Run(w, 3, new PlayerInput { Hold = true });
        Assert.True(w.Dead);
        Assert.InRange(w.P1.X, 690, 720);
    }

    [Fact]
    public void SpiderTeleportStopsUnderTheBlockAbove()
    {
        var lv = TestEnv.Level((0, 5), (1, 5), (2, 5));
        lv.Settings.StartMode = GameMode.Spider;
        var w = new GameWorld();
        w.Init(lv);
        w.Update(1 / 60.0, new PlayerInput { Hold = true, Pressed = true }, default);
        Assert.Equal(-1, w.P1.GravityDir);
        Assert.Equal(150 - 15, w.P1.Y, 3);
    }

    [Fact]
    public void RestartTakesReverseFromTheLevelAgain()
    {
        var lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 100, X = 60, Trigger = new TriggerData { Type = TriggerType.Reverse, Activate = true } });
        var w = new GameWorld();
        w.Init(lv);
        Run(w, 0.5, default);
        Assert.True(w.Reverse);

        w.Restart();
        Assert.False(w.Reverse);
        Run(w, 0.1, default);
        Assert.True(w.P1.X > 0);
    }

    [Fact]
    public async Task BuiltInSongIsRenderedWhenPlayed()
    {
        var path = Soundtrack.PathOf(-5);
        if (File.Exists(path)) File.Delete(path);
        await MusicPlayer.PlayAsync(-5, 0, 1, false);
        MusicPlayer.Stop();
        Assert.True(File.Exists(path));
    }
}
