using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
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

    static Loop? _loop;

    /// <summary>
    /// Gives the test's thread a message loop of its own for one test: the forms' awaits come
    /// back to it and Pump runs them there, as the window loop does in the program. (Mono's own
    /// context sends them to the thread that first made a window, which another test may own.)
    /// The old context returns on Dispose.
    /// </summary>
    public static IDisposable OwnLoop() => _loop = new Loop();

    sealed class Loop : SynchronizationContext, IDisposable
    {
        readonly SynchronizationContext? _old = Current;
        readonly ConcurrentQueue<(SendOrPostCallback, object?)> _posts = new();
        public Loop() => Use();
        public void Use() => SetSynchronizationContext(this);
        public override void Post(SendOrPostCallback d, object? state) => _posts.Enqueue((d, state));
        public void RunPosts() { while (_posts.TryDequeue(out var p)) p.Item1(p.Item2); }
        public void Dispose() { SetSynchronizationContext(_old); _loop = null; }
    }

    /// <summary>Runs the message loop until the condition holds (at most 15 s).</summary>
    public static void Pump(Func<bool> until)
    {
        _loop?.Use();
        var sw = Stopwatch.StartNew();
        while (!until() && sw.Elapsed.TotalSeconds < 15) { Application.DoEvents(); _loop?.RunPosts(); Thread.Sleep(5); }
    }

    /// <summary>Calls a form's own async method, as its button does, and runs the loop until it ends.</summary>
    public static void Run(object form, string method, params object[] args)
    {
        _loop?.Use();
        var t = (Task)form.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args)!;
        Pump(() => t.IsCompleted);
        if (!t.IsCompleted) throw new TimeoutException(method + " did not end");
        t.GetAwaiter().GetResult();
    }

    public static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>A level with blocks at the given grid cells (30 units each) and nothing else.</summary>
    public static LevelData Level(params (int gx, int gy)[] blocks)
    {
        var lv = new LevelData();
        foreach (var (gx, gy) in blocks) lv.Add(new LevelObject { TypeId = 1, X = gx * 30, Y = gy * 30 });
        return lv;
    }
}
