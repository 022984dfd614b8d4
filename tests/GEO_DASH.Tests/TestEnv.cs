using GEO_DASH.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GEO_DASH.Tests;

/// <summary>Points the data folder at a fresh temporary folder and the server at loopback.</summary>
static class TestEnv
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "geodash-tests-" + Guid.NewGuid().ToString("N"));

    static TestEnv()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        if (!AppConfig.DataDir.StartsWith(Dir)) throw new InvalidOperationException("data folder is not the test folder: " + AppConfig.DataDir);
        AppConfig.Settings.ServerHost = "127.0.0.1";
        AppConfig.Settings.ServerPort = 9;
    }

    public static void Init() { }

    /// <summary>A level with blocks at the given grid cells (30 units each) and nothing else.</summary>
    public static LevelData Level(params (int gx, int gy)[] blocks)
    {
        var lv = new LevelData();
        foreach (var (gx, gy) in blocks) lv.Add(new LevelObject { TypeId = 1, X = gx * 30, Y = gy * 30 });
        return lv;
    }
}
