/*
 * Synthesizes short sound effects once into float sample arrays keyed by name, then plays them
 * through one mixer that keeps running. Play calls Init lazily, looks up the name and adds a new
 * reader over the shared samples, so overlapping plays of one effect each keep their own position.
 * A failed Init silences every later Play. Dispose drops only the output and mixer, so the next
 * Play rebuilds them.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GEO_DASH.Audio;

/// <summary>Короткие звуковые эффекты: синтезируются из синуса/квадратуры прямо в память.</summary>
public static class Sfx
{
    static readonly WaveFormat Fmt = WaveFormat.CreateIeeeFloatWaveFormat(Soundtrack.SampleRate, 1);
    static readonly Dictionary<string, Cached> _bank = new();
    static MixingSampleProvider? _mixer;
    static IWavePlayer? _out;
    /// <summary>
    /// Set once Init throws and never cleared, so no later call tries to open the device again.
    /// </summary>
    static bool _failed;
    public static float Volume = 0.55f;
    public static bool Enabled = true;

    class Cached { public float[] Data = Array.Empty<float>(); public WaveFormat Format = null!; }

    public static void Init()
    {
        if (_out != null || _failed) return;
        try
        {
            // ReadFully makes the mixer return silence when no effect is active, so the output
            // keeps running after the last sound ends.
            _mixer = new MixingSampleProvider(Fmt) { ReadFully = true };
            _out = new WaveOutEvent { DesiredLatency = 80 };
            _out.Init(_mixer);
            _out.Play();
            Build();
        }
        catch { _failed = true; }
    }

    public static void Play(string name)
    {
        if (!Enabled || _failed) return;
        Init();
        if (_mixer == null) return;
        // Unknown names are ignored. The volume is captured here, so changing Volume later leaves
        // sounds that are already playing unchanged.
        if (!_bank.TryGetValue(name, out var c)) return;
        try { _mixer.AddMixerInput(new CachedProvider(c, Volume)); } catch { }
    }

    class CachedProvider : ISampleProvider
    {
        readonly Cached _sound; int _pos; readonly float _vol;
        public CachedProvider(Cached sound, float vol) { _sound = sound; _vol = vol; }
        public WaveFormat WaveFormat => _sound.Format;
        public int Read(float[] buffer, int offset, int count)
        {
            // Copies only what is left, so near the end it returns fewer samples than asked and
            // then zero, which ends this input.
            var n = Math.Min(_sound.Data.Length - _pos, count);
            for (int i = 0; i < n; i++) buffer[offset + i] = _sound.Data[_pos + i] * _vol;
            _pos += n;
            return n;
        }
    }

    static void Build()
    {
        _bank["jump"] = Tone(new[] { (520d, 0.05), (720d, 0.05) }, 0.25, Wave.Square);
        _bank["orb"] = Tone(new[] { (660d, 0.04), (990d, 0.06), (1320d, 0.05) }, 0.22);
        _bank["portal"] = Tone(new[] { (300d, 0.06), (600d, 0.06), (900d, 0.08) }, 0.2, Wave.Saw);
        _bank["coin"] = Tone(new[] { (1046d, 0.05), (1318d, 0.05), (1568d, 0.1) }, 0.2);  // коин — звонкий
        _bank["death"] = Noise(0.32, 0.3);
        _bank["win"] = Tone(new[] { (523d, 0.12), (659d, 0.12), (784d, 0.12), (1046d, 0.26) }, 0.22);
        _bank["click"] = Tone(new[] { (900d, 0.02) }, 0.12, Wave.Square);
    }

    enum Wave { Sine, Square, Saw }

    static Cached Tone((double f, double d)[] parts, double amp, Wave w = Wave.Sine)
    {
        // Each part lasts d seconds, truncated to whole samples. For jump, each of its two 0.05 s
        // parts takes 0.05 × SampleRate samples, and the array holds their sum.
        int total = 0; foreach (var (_, d) in parts) total += (int)(d * Soundtrack.SampleRate);
        var data = new float[total];
        int p = 0;
        foreach (var (f, d) in parts)
        {
            int n = (int)(d * Soundtrack.SampleRate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Soundtrack.SampleRate;
                double s = w switch { Wave.Sine => Math.Sin(2 * Math.PI * f * t), Wave.Square => Math.Sign(Math.Sin(2 * Math.PI * f * t)), _ => 2 * ((f * t) % 1) - 1 };
                // Rises over the first 120 samples and fades linearly to zero at the part's end,
                // which avoids clicks. At i = 60 the rise factor is 0.5.
                double env = Math.Min(1, i / 120.0) * (1 - i / (double)n);
                data[p + i] = (float)(s * amp * env);
            }
            p += n;
        }
        return new Cached { Data = data, Format = Fmt };
    }

    static Cached Noise(double dur, double amp)
    {
        int n = (int)(dur * Soundtrack.SampleRate);
        var data = new float[n];
        var rnd = new Random(1234);
        double lp = 0;
        for (int i = 0; i < n; i++)
        {
            // This one-pole low-pass keeps 86% of the previous value and adds 14% of new white
            // noise, which softens the hiss.
            double v = rnd.NextDouble() * 2 - 1; lp = lp * 0.86 + v * 0.14;
            double env = 1 - i / (double)n;
            data[i] = (float)(lp * amp * env * env);
        }
        return new Cached { Data = data, Format = Fmt };
    }

    public static void Dispose() { try { _out?.Stop(); _out?.Dispose(); } catch { } _out = null; _mixer = null; }
}
