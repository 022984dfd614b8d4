using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;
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

    static LevelObject Trig(double x, TriggerData t, params int[] groups) =>
        new() { TypeId = 100, X = x, Trigger = t, Groups = groups.ToList() };

    [Fact]
    public void PortalsAndOrbsActOnceAndFlippedBlocksHitWhereDrawn()
    {
        // A gravity toggle portal flips once however many frames the cube overlaps it.
        var lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 60, X = 60, Portal = PortalKind.GravityToggle });
        var w = new GameWorld();
        w.Init(lv);
        int flips = 0;
        for (int dir = 1; w.P1.X < 150; w.Update(1 / 60.0, default, default))
            if (w.P1.GravityDir != dir) { flips++; dir = w.P1.GravityDir; }
        Assert.Equal((1, -1), (flips, w.P1.GravityDir));

        // An orb across a 120-unit cell border is used once by one press.
        lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 40, X = 105, Orb = OrbKind.Toggle });
        w.Init(lv);
        while (w.P1.X < 95) w.Update(1 / 60.0, default, default);
        w.Update(1 / 60.0, new PlayerInput { Hold = true, Pressed = true }, default);
        Assert.Equal(-1, w.P1.GravityDir);

        // A block flipped with ScaleX -1 at X 300 is drawn over 270..300, and the cube dies there.
        lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 1, X = 300, ScaleX = -1 });
        w.Init(lv);
        Run(w, 3, default);
        Assert.True(w.Dead);
        Assert.InRange(w.P1.X, 250, 262);
    }

    [Fact]
    public void StopFromADelayedGroupCancelsTheOtherPendingOnes()
    {
        // Group 6 starts after 0.1 s and stops group 5, which would reverse the run after 0.5 s.
        foreach (var type in new[] { TriggerType.Spawn, TriggerType.Timer })
        {
            var lv = TestEnv.Level();
            lv.Add(Trig(0, new TriggerData { Type = type, TargetGroup = 5, SpawnDelay = 0.5, TimerSeconds = 0.5 }));
            lv.Add(Trig(1, new TriggerData { Type = type, TargetGroup = 6, SpawnDelay = 0.1, TimerSeconds = 0.1 }));
            lv.Add(Trig(0, new TriggerData { Type = TriggerType.Stop, TargetGroup = 5, SpawnTriggered = true }, 6));
            lv.Add(Trig(0, new TriggerData { Type = TriggerType.Reverse, Activate = true, SpawnTriggered = true }, 5));
            var w = new GameWorld();
            w.Init(lv);
            Run(w, 1, default);
            Assert.False(w.Reverse, type.ToString());
        }
    }

    [Fact]
    public void RotateAroundACentreTurnsTheMovedPosition()
    {
        // The target is moved 100 right (to X 200), then turned 180° around the centre at X 0.
        var lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 1, X = 100, Y = 300, Groups = { 1 } });
        lv.Add(new LevelObject { TypeId = 1, X = 0, Y = 300, Groups = { 2 } });
        lv.Add(Trig(0, new TriggerData { Type = TriggerType.Move, TargetGroup = 1, MoveX = 100, Duration = 0 }));
        lv.Add(Trig(1, new TriggerData { Type = TriggerType.Rotate, TargetGroup = 1, CenterGroup = 2, Degrees = 180, Duration = 0.2 }));
        var w = new GameWorld();
        w.Init(lv);
        Run(w, 0.5, default);
        Assert.Equal(-300, w.St[0].Dx, 3);
        Assert.Equal(0, w.St[0].Dy, 3);
    }

    [Fact]
    public void UnreadableSavedFilesAreNotTakenForEmptyOnes()
    {
        // A level file that doesn't parse is left out of My levels, not listed as an empty level.
        int count = LocalStore.MyLevels().Count;
        var bad = Path.Combine(AppConfig.LevelsDir, "broken.gdl");
        File.WriteAllText(bad, "{\"Objects\": [");
        Assert.Equal(count, LocalStore.MyLevels().Count);
        File.Delete(bad);

        // A builds file that doesn't parse is kept, and saving a construction reports failure.
        var builds = Path.Combine(AppConfig.DataDir, "builds.json");
        File.WriteAllText(builds, "[{\"Name\": ");
        Assert.Null(BuildLibrary.Save("Steps", TestEnv.Level((0, 0)).Objects));
        Assert.Equal("[{\"Name\": ", File.ReadAllText(builds));
    }

    /// <summary>Power of one frequency in the samples (Goertzel).</summary>
    static double Power(float[] x, double hz)
    {
        double c = 2 * Math.Cos(2 * Math.PI * hz / Soundtrack.SampleRate), s1 = 0, s2 = 0;
        foreach (var v in x) { double s0 = v + c * s1 - s2; s2 = s1; s1 = s0; }
        return s1 * s1 + s2 * s2 - c * s1 * s2;
    }

    [Fact]
    public async Task BuiltInSongIsRenderedWhenPlayed()
    {
        var path = Soundtrack.PathOf(-5);
        if (File.Exists(path)) File.Delete(path);
        await MusicPlayer.PlayAsync(-5, 0, 1, false);
        MusicPlayer.Stop();
        Assert.True(File.Exists(path));

        // C major on its fourth degree (F): the chord's A sounds, and B flat, which is out of the
        // key, is not played by the chords or the lead.
        var mix = Soundtrack.Render(new Soundtrack.TrackDef { Bpm = 120, Bars = 8, Root = 60,
            Scale = new[] { 0, 2, 4, 5, 7, 9, 11 }, Progression = new[] { 3 }, Motif = new[] { 0 } });
        double a4 = Power(mix, 440), bb4 = Power(mix, 466.16), bb5 = Power(mix, 932.33);
        Assert.True(bb4 < a4 / 1000 && bb5 < a4 / 1000, $"A4 {a4}, Bb4 {bb4}, Bb5 {bb5}");
    }
}
