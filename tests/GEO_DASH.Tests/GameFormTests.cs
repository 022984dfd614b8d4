/*
 * Drives a GameForm frame by frame through Step with fixed 1/60 s frames. It checks the run's
 * outcome and what LocalStore holds once the form is closed: a finish counted once, a death
 * followed by a delayed next attempt, practice leaving no progress entry, and music fading in only
 * when the level's setting asks for it. Each test shows the form, plays until a condition holds,
 * asserts, then closes it.
 */
using GEO_DASH.Audio;
using GEO_DASH.Core;
using GEO_DASH.Net;
using GEO_DASH.UI;
using Xunit;

namespace GEO_DASH.Tests;

public class GameFormTests
{
    public GameFormTests() => TestEnv.Init();

    static void Play(GameForm f, Func<bool> until)
    {
        // The loop is capped at 60 * 20 = 1200 frames, which is 20 simulated seconds, so a
        // condition that never holds ends the loop instead of hanging. Callers assert the
        // condition afterwards.
        for (int i = 0; i < 60 * 20 && !until(); i++) f.Step(1 / 60.0);
    }

    [Fact]
    public void RunReachesFinishAndIsRecordedOnce()
    {
        var lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 90, X = 600 });
        using var f = new GameForm(lv);
        f.Show();
        Play(f, () => f.World.Finished);
        Assert.True(f.World.Finished);
        f.Close();

        var p = LocalStore.GetProgress(lv);
        Assert.True(p.Completed);
        Assert.Equal(100, p.Best);
        Assert.Equal(1, p.Attempts);
    }

    [Fact]
    public void DeathWaitsThenStartsTheNextAttempt()
    {
        // Blocks at cells (8,0) and (8,1) form a wall two blocks high at X 240, which the cube
        // runs into.
        var lv = TestEnv.Level((8, 0), (8, 1));
        using var f = new GameForm(lv);
        f.Show();
        Play(f, () => f.World.Dead);
        Assert.True(f.World.Dead);
        // Half a second after the death the world is still dead, so the next attempt starts later
        // than that.
        f.Step(0.5);
        Assert.True(f.World.Dead);
        Play(f, () => !f.World.Dead);
        Assert.Equal(2, f.World.Attempts);
        // X below 30 means the player is back inside the first cell of the level.
        Assert.True(f.World.P1.X < 30);
        f.Close();
        Assert.Equal(2, LocalStore.GetProgress(lv).Attempts);
    }

    [Fact]
    public void PracticeLeavesTheRecordAlone()
    {
        var lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 90, X = 300 });
        using var f = new GameForm(lv, practice: true);
        f.Show();
        Play(f, () => f.World.Finished);
        f.Close();
        Assert.False(LocalStore.Progress.ContainsKey("local:" + lv.Settings.LocalId));
    }

    [Fact]
    public void LevelMusicFadesInOnlyWhenTheLevelAsksAndThePlayersVolumeIsKept()
    {
        MusicPlayer.SetVolume(0.5);
        var lv = TestEnv.Level((8, 0), (8, 1));
        using (var f = new GameForm(lv))
        {
            f.Show();
            Play(f, () => f.World.Dead);
            f.Step(1.0);
            // One second after the death the volume is still near zero, and half a second later it
            // lies between 0.05 and 0.3.
            Assert.True(MusicPlayer.Volume < 0.01);
            f.Step(0.5);
            Assert.InRange(MusicPlayer.Volume, 0.05f, 0.3f);
            f.Close();
        }
        // Once the form is disposed, the player's own 0.5 is back.
        Assert.Equal(0.5f, MusicPlayer.Volume);

        lv.Settings.SongFadeIn = false;
        using (var f = new GameForm(lv))
        {
            f.Show();
            Play(f, () => f.World.Dead);
            f.Step(1.0);
            Assert.Equal(0.5f, MusicPlayer.Volume);
            f.Close();
        }
    }
}
