using System;
using System.IO;
using System.Text;

namespace GEO_DASH.Audio;

/// <summary>
/// Встроенные чиптюн-треки. В списке каталога у них отрицательные ID (−1…−5).
/// По требованию каждый один раз рендерится в WAV в папку музыки и дальше
/// проигрывается тем же звуковым движком, что и загруженная музыка.
/// </summary>
public static class Soundtrack
{
    public const int SampleRate = 44100;

    public class TrackDef
    {
        public int Id;
        public string Name;
        public string Artist = "Syvifen";
        public double Bpm;
        public int Bars;
        /// <summary>Гамма как смещения полутонов от Root.</summary>
        public int[] Scale;
        public int Root;
        /// <summary>Прогрессия аккордов по ступеням гаммы (один аккорд на такт).</summary>
        public int[] Progression;
        /// <summary>Мотив лида как индексы ступеней гаммы.</summary>
        public int[] Motif;
        public double LeadDensity;
        public bool DoubleTime;      // лид и бас плотнее — ~вдвое быстрее
        public double Drive;         // насыщение (tanh) голосов
        public double Bright = 1;    // яркость фильтра
    }

    public static readonly TrackDef[] Tracks =
    {
        new()
        {
            Id = -1, Name = "Neon Start", Bpm = 128, Bars = 64, Root = 45,
            Scale = new[] { 0, 2, 4, 5, 7, 9, 11 }, Progression = new[] { 0, 5, 3, 4 },
            Motif = new[] { 0, 2, 4, 2, 5, 4, 2, 1 }, LeadDensity = .55, Drive = .22, Bright = .95
        },
        new()
        {
            Id = -2, Name = "Static Rush", Bpm = 150, Bars = 72, Root = 43,
            Scale = new[] { 0, 2, 3, 5, 7, 8, 10 }, Progression = new[] { 0, 3, 5, 4 },
            Motif = new[] { 0, 4, 3, 4, 6, 4, 3, 2 }, LeadDensity = .75, DoubleTime = true,
            Drive = .4, Bright = 1.1
        },
        new()
        {
            Id = -3, Name = "Hyperdrive", Bpm = 174, Bars = 80, Root = 41,
            Scale = new[] { 0, 1, 3, 5, 7, 8, 10 }, Progression = new[] { 0, 6, 3, 5 },
            Motif = new[] { 0, 3, 5, 3, 7, 5, 3, 2 }, LeadDensity = .92, DoubleTime = true,
            Drive = .55, Bright = 1.2
        },
        new()
        {
            Id = -4, Name = "Violet Sky", Bpm = 118, Bars = 56, Root = 47,
            Scale = new[] { 0, 2, 3, 5, 7, 8, 10 }, Progression = new[] { 0, 5, 2, 4 },
            Motif = new[] { 4, 2, 0, 2, 4, 5, 4, 2 }, LeadDensity = .45, Drive = .15, Bright = .8
        },
        new()
        {
            Id = -5, Name = "Afterburner", Bpm = 162, Bars = 76, Root = 40,
            Scale = new[] { 0, 2, 3, 5, 7, 9, 10 }, Progression = new[] { 0, 4, 6, 5 },
            Motif = new[] { 0, 2, 5, 4, 2, 0, 4, 2 }, LeadDensity = .85, DoubleTime = true,
            Drive = .5, Bright = 1.05
        },
    };

    public static TrackDef Get(int id)
    {
        foreach (var t in Tracks) if (t.Id == id) return t;
        return null;
    }
    public static string PathOf(int id) => Path.Combine(AppConfig.MusicDir, $"builtin{Math.Abs(id)}.wav");
    public static bool IsBuiltIn(int id) => id < 0 && Get(id) != null;

    /// <summary>Рендерит встроенный трек в кэш (если ещё не). Возвращает путь к WAV.</summary>
    public static string Ensure(int id, IProgress<string> prog = null)
    {
        var t = Get(id);
        if (t == null) return null;
        var path = PathOf(id);
        // A file of 200,000 bytes or less is treated as a partial or failed render and rebuilt;
        // every real track is far longer, since 56 bars at 118 BPM is about 114 s, roughly 10 MB
        // of 16-bit mono.
        if (File.Exists(path) && new FileInfo(path).Length > 200_000) return path;
        prog?.Report($"Готовлю трек «{t.Name}»…");
        var data = Render(t);
        WriteWav(path, data);
        return path;
    }

    public static void EnsureAll(IProgress<string> prog = null)
    {
        foreach (var t in Tracks) Ensure(t.Id, prog);
    }

    /// <summary>Раздел трека по доле пройденных тактов: 0..5.</summary>
    static int SectionOf(int bar, int bars)
    {
        double u = (double)bar / Math.Max(1, bars);
        if (u < .12) return 0;   // INTRO
        if (u < .25) return 1;   // BUILD
        if (u < .50) return 2;   // VERSE 1
        if (u < .62) return 3;   // BREAK
        if (u < .88) return 4;   // VERSE 2
        return 5;                 // OUTRO
    }

    static double Freq(int midi) => 440.0 * Math.Pow(2, (midi - 69) / 12.0);

    // ---- render -------------------------------------------------------------

    public static float[] Render(TrackDef d)
    {
        double beat = 60.0 / d.Bpm;
        double sixteenth = beat / 4;                // 1/16
        int steps = d.Bars * 16;
        // Length example: 128 BPM gives sixteenth = 0.1171875 s, and 64 bars is 1024 steps, about
        // 120 s or 5,292,000 samples; the extra 88,200 samples (2 s) leave room for release tails and
        // echo after the last step.
        int totalSamples = (int)(steps * sixteenth * SampleRate) + 2 * SampleRate; // + 2 с хвоста
        var mix = new float[totalSamples];
        var ducked = new float[totalSamples];
        var lead = new float[totalSamples];
        var duck = new float[totalSamples];
        // Duck starts at 1 (no reduction), and Duck only ever lowers a value, so overlapping kicks
        // keep the deepest dip.
        for (int i = 0; i < totalSamples; i++) duck[i] = 1;

        int[] chordSteps = { 0, 2, 4, 6 };

        for (int st = 0; st < steps; st++)
        {
            int bar = st / 16;
            int s16 = st % 16;
            int section = SectionOf(bar, d.Bars);
            bool fullBoom = section == 2 || section == 4;          // V1, V2
            bool light = section == 0 || section == 3 || section == 5; // лёгкие разделы
            bool filled = section == 1;                             // BUILD
            double t = st * sixteenth;

            // Прогрессия: аккорд меняется каждый такт
            int deg = d.Progression[bar % d.Progression.Length];
            // Root note for this bar is the scale degree the progression names; the modulo keeps
            // degrees at or above Scale.Length inside the scale.
            int rootM = d.Root + d.Scale[deg % d.Scale.Length];
            // Кик: в лёгких разделах на 1 и 3, в остальных — на каждую долю
            double kickAmp = fullBoom ? 1.0 : filled ? 0.75 : 0.5;
            // In light sections other than BREAK the kick lands on 16ths 0 and 8; everywhere else
            // it lands on every quarter (0, 4, 8, 12). The BREAK and fill lines below override
            // this result, so their order matters.
            bool kick = light && section != 3 ? s16 % 8 == 0 : s16 % 4 == 0;
            if (section == 3) kick = (s16 == 0); // BREAK — изредка, для контраста
            // In the fourth bar of each BUILD group of four, the second half of the bar switches
            // to eighth-note kicks.
            if (filled && bar % 4 == 3 && s16 >= 8) kick = s16 % 2 == 0; // drive fill
            if (kick)
            {
                AddKick(mix, t, fullBoom ? 0.95 : .70);
                Duck(duck, t, fullBoom ? .72 : .50, beat * 0.55);
            }
            // Клэп на 2 и 4 вне лёгких разделов
            if (!light && s16 % 8 == 4) AddClap(mix, t, fullBoom ? .55 : .4);
            // Хэты: закрытые на слабые 16-е, в V1/V2 ещё и открытые
            if (!light || section == 5)
            {
                // Closed hats play on odd 16ths; in full sections open hats add on 16ths 2, 6, 10
                // and 14.
                if (s16 % 2 == 1) AddNoise(mix, t, 0.035, fullBoom ? .17 : .11, .92);
                if (fullBoom && (s16 % 4 == 2)) AddNoise(mix, t, 0.09, .10, 0.85);
            }
            // Шумовой подъём на первой доле нового раздела
            if (s16 == 0 && bar > 0 && SectionOf(bar - 1, d.Bars) != section)
                AddNoise(mix, t, 1.1, .33, 0.6);

            // ---- БАС: восьмыми (без DoubleTime — с пропуском на 6-й 16-й доле);
            //   в лёгких разделах — один длинный корень на такт
            if (!light || section == 5)
            {
                bool hit;
                if (d.DoubleTime) hit = s16 % 2 == 0;
                else hit = s16 % 2 == 0 && s16 % 8 != 6;
                if (hit)
                {
                    // On 16ths 4 and 12 the bass is raised one octave, from root−24 to root−12.
                    bool octaveUp = s16 % 8 == 4; // на 2 и 4 — октавой выше
                    double len = sixteenth * (d.DoubleTime ? 1.05 : 1.5);
                    Voice(ducked, t, len, Freq(rootM - 24 + (octaveUp ? 12 : 0)),
                        .40 * kickAmp, kind: 1, .003, .07,
                        420 * d.Bright, 160 * d.Bright, d.Drive);
                }
            }
            else if (s16 == 0)
            {
                // В «лёгких» разделах корень — только на первую долю, длинный, приглушённый
                Voice(ducked, t, beat * 2, Freq(rootM - 24), .22, 0, .02, .5, 300, 160, 0);
            }

            // ---- ПЭД: аккорд на 1 и 3
            if (s16 % 8 == 0)
            {
                double padAmp = fullBoom ? .115 : light ? .085 : .10;
                double padLen = beat * (fullBoom ? 1.9 : 3.6);
                int voicings = fullBoom ? 4 : 3;
                for (int v = 0; v < voicings; v++)
                {
                    // Chord voicing takes scale steps 0, 2, 4 and 6 above the bar degree; in full
                    // sections the fourth step is a seventh, and steps 4 and up are raised an
                    // octave.
                    int idx = chordSteps[v % chordSteps.Length];
                    int midi = d.Root + d.Scale[(deg + idx) % d.Scale.Length] + (idx >= 4 ? 12 : 0);
                    Voice(ducked, t, padLen, Freq(midi), padAmp, fullBoom ? 3 : 0, fullBoom ? 0.01 : 0.12,
                        .55, 2400 * d.Bright, 900 * d.Bright, 0);
                }
            }

            // ---- ЛИД: мелодия по мотиву
            bool leadHit = section switch
            {
                0 => s16 % 8 == 0,                       // INTRO — на 1 и 3
                1 => s16 % 4 == 0,                       // BUILD — на каждую долю
                2 or 4 => s16 % 2 == 0 || (s16 % 4 == 1 && d.LeadDensity > .8), // V1/V2 — восьмыми
                3 => s16 % 8 == 0,                       // BREAK
                5 => s16 % 4 == 0,                       // OUTRO
                _ => s16 % 2 == 0 || (s16 % 4 == 1 && d.LeadDensity > .8),
            };
            if (leadHit)
            {
                int pace = d.DoubleTime ? 1 : 2;
                // Without DoubleTime the motif moves on every second step, so one motif note lasts
                // two 16ths; the motif index follows the global step, not the bar.
                int motifPos = (st / pace) % d.Motif.Length;
                int degLead = d.Motif[motifPos] + deg;
                // The octave is lifted by 12 for each full wrap of degLead past Scale.Length, plus
                // a base octave. Example: with 7 notes, degLead 9 takes Scale[2] and is 24 above
                // the key's root.
                int midi = d.Root + d.Scale[degLead % d.Scale.Length] + 12 * (1 + degLead / d.Scale.Length)
                    + (fullBoom ? 12 : 0);
                double amp = fullBoom ? .21 : light ? .12 : .16;
                Voice(lead, t, sixteenth * (d.DoubleTime ? 1.1 : 1.8), Freq(midi), amp, kind: fullBoom ? 3 : 2,
                    atk: .004, rel: .09, cutStart: 3200 * d.Bright, cutEnd: 1400 * d.Bright,
                    drive: d.Drive * .7);
            }

            // ---- ФИЛЛ: нарастающий шум в последнем такте восьмитактника BUILD
            if (filled && bar % 8 == 7)
            {
                // u climbs 0 → 15/16 across the bar, so the fill noise grows both louder and
                // brighter toward the next bar.
                double u = s16 / 16.0;
                AddNoise(mix, t, sixteenth * 1.2, .05 + .18 * u, .5 + .45 * u);
            }
        }

        // Эхо лида: задержка 3/16
        var master = new float[totalSamples];
        // Echo lag is 3/16 of a note; at 128 BPM that is 0.3516 s, or 15,503 samples.
        int echoLag = (int)(sixteenth * 3 * SampleRate);
        var echo = new float[totalSamples];
        for (int i = 0; i < totalSamples; i++)
        {
            float v = lead[i];
            // Feedback echo: each pass feeds back the delayed echo at 0.42, so repeats fade by
            // that factor.
            if (i >= echoLag) v += echo[i - echoLag] * 0.42f;
            echo[i] = v;
        }
        for (int i = 0; i < totalSamples; i++)
            master[i] = mix[i] + ducked[i] * duck[i] + lead[i] + echo[i] * 0.30f * duck[i];

        // ---- ДИНАМИКА: быстрый аттак / плавный релиз ---------------------------
        float peak = 1e-4f;
        for (int i = 0; i < totalSamples; i++) peak = Math.Max(peak, Math.Abs(master[i]));
        // Normalises the loudest sample to 0.82 before compression; the 1e-4 floor on peak avoids
        // dividing by zero on silent input.
        float gain = 0.82f / peak;
        float env = 0;
        for (int i = 0; i < totalSamples; i++)
        {
            float v = master[i] * gain;
            float a = Math.Abs(v);
            // Envelope follower: it rises fast (2% per sample) and falls slowly (0.12%), so
            // compression lets go gently.
            env += (a - env) * (a > env ? .02f : .0012f);
            float comp = env > .55f ? (.55f / env) : 1f;
            // Above 0.55 the gain blends toward 0.55/env at only 40% weight, for gentle
            // compression; tanh then soft-limits.
            v *= 0.6f + 0.4f * comp;
            master[i] = (float)Math.Tanh(v * 1.35) * 0.95f;
        }
        // ---- fade ин/аут, чтобы без щелчков ------------------------------------
        {
            int fade = SampleRate / 2; // 0.5 с
            for (int i = 0; i < fade && i < totalSamples; i++) master[i] *= (float)i / fade;
            for (int i = 0; i < fade && i < totalSamples; i++)
                master[totalSamples - 1 - i] *= (float)i / fade;
        }
        return master;
    }

    static void Duck(float[] duck, double start, double depth, double len)
    {
        int s0 = (int)(start * SampleRate);
        int n = (int)(len * SampleRate);
        for (int i = 0; i < n; i++)
        {
            int idx = s0 + i;
            if (idx < 0 || idx >= duck.Length) break;
            double fall = (double)i / n;
            // Dip is deepest at the start (1 − depth) and recovers back to 1 on a quadratic curve
            // over len.
            float v = (float)(1 - depth * (1 - fall) * (1 - fall));
            if (v < duck[idx]) duck[idx] = v;
        }
    }

    /// <summary>
    /// Осциллятор (1 голос или 5 расстроенных) + насыщение + двухполюсный lowpass
    /// со срезом, плавно идущим от cutStart к cutEnd, атака/релиз.
    /// kind: 0=sine, 2=square, остальные — saw (3 — пять расстроенных голосов)
    /// </summary>
    static void Voice(float[] buf, double start, double dur, double freq, double amp,
        int kind, double atk, double rel, double cutStart, double cutEnd, double drive)
    {
        int s0 = (int)(start * SampleRate);
        int n = (int)(dur * SampleRate);
        // Notes with a negative start, zero length or near-zero frequency are skipped entirely.
        if (s0 < 0 || n <= 0 || freq <= 1) return;

        int voices = kind == 3 ? 5 : 1;
        var phs = new double[5];
        var step = new double[5];
        for (int v = 0; v < voices; v++)
        {
            // Supersaw voices are detuned by −0.7%, −0.35%, 0, +0.35% and +0.7% and start at
            // staggered phases so they do not cancel.
            double det = kind == 3 ? 1 + (v - 2) * .0035 : 1;
            step[v] = 2 * Math.PI * freq * det / SampleRate;
            phs[v] = v * .37;
        }
        double s1 = 0, s2 = 0;
        for (int i = 0; i < n; i++)
        {
            int idx = s0 + i;
            if (idx >= buf.Length) break;
            double lt = (double)i / SampleRate;
            double env;
            if (lt < atk) env = lt / Math.Max(1e-5, atk);
            else
            {
                double f = (lt - atk) / Math.Max(1e-5, dur - atk);
                // After the attack, the envelope is a linear fall to 0 at dur times an exponential
                // decay with time constant 3·rel.
                env = Math.Max(0, 1 - f) * Math.Exp(-(lt - atk) / Math.Max(1e-4, rel * 3));
            }
            // Skipped samples still fall inside the note, so phase does not advance there; this
            // only happens once the note is near silent.
            if (env <= 1e-4) continue;
            double x = 0;
            for (int v = 0; v < voices; v++)
            {
                double z = phs[v] / (2 * Math.PI) % 1;
                x += kind switch
                {
                    0 => Math.Sin(phs[v]),
                    2 => (z < 0.5 ? 1 : -1) * .62,
                    _ => 2 * z - 1, // saw
                };
                phs[v] += step[v];
            }
            x /= voices;
            if (drive > 0) x = Math.Tanh(x * (1 + drive * 5)) * .82;
            // фильтр: срез сдвигается от cutStart к cutEnd
            double cut = cutStart + (cutEnd - cutStart) * Math.Min(1, lt / Math.Max(.02, dur));
            // One-pole coefficient from the cutoff, clamped to 60–16000 Hz; two poles in series
            // give the two-pole lowpass.
            double alpha = 1 - Math.Exp(-2 * Math.PI * Math.Clamp(cut, 60, 16000) / SampleRate);
            s1 += (x - s1) * alpha;
            s2 += (s1 - s2) * alpha;
            buf[idx] += (float)(s2 * amp * env);
        }
    }

    /// <summary>Кик: синус с падающим питчем + шумовой щелчок.</summary>
    static void AddKick(float[] buf, double start, double amp)
    {
        int s0 = (int)(start * SampleRate);
        int n = (int)(.3 * SampleRate);
        double ph = 0;
        // Seeded from the start sample, so each render gives the same output and the cached WAV
        // stays stable.
        var rng = new Random(s0);
        for (int i = 0; i < n; i++)
        {
            int idx = s0 + i;
            if (idx < 0 || idx >= buf.Length) break;
            double lt = i / (double)SampleRate;
            // Pitch sweeps from 211 Hz down to 46 Hz.
            double f = 165 * Math.Exp(-lt * 34) + 46;
            ph += 2 * Math.PI * f / SampleRate;
            double tone = Math.Sin(ph) * Math.Exp(-lt * 9.5);
            double click = (rng.NextDouble() * 2 - 1) * Math.Exp(-lt * 300) * .35;
            double v = Math.Tanh((tone + click) * 1.6);
            buf[idx] += (float)(v * amp);
        }
    }

    static void AddClap(float[] buf, double start, double amp)
    {
        for (int k = 0; k < 3; k++)
            AddNoise(buf, start + k * 0.011, 0.055, amp * (k == 2 ? 1 : .55), bright: 0.78);
        AddNoise(buf, start + .03, 0.16, amp * .5, 0.6);
    }

    static void AddNoise(float[] buf, double start, double dur, double amp, double bright)
    {
        int s0 = (int)(start * SampleRate);
        int n = (int)(dur * SampleRate);
        var rng = new Random(s0 + 17);
        double prev = 0, prevN = 0;
        for (int i = 0; i < n; i++)
        {
            int idx = s0 + i;
            if (idx < 0 || idx >= buf.Length) break;
            double lt = i / (double)SampleRate;
            double nz = rng.NextDouble() * 2 - 1;
            // A leaky differentiator; bright below 1 sets the leak, and a lower value gives a
            // duller sound.
            prev = bright * (prev + nz - prevN); prevN = nz; // верх‑пасс
            double env = Math.Exp(-lt / (dur * .35));
            buf[idx] += (float)(prev * amp * env);
        }
    }

    // ---- WAV ----------------------------------------------------------------

    public static void WriteWav(string path, float[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs, Encoding.ASCII);
        int dataBytes = data.Length * 2;
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is the file length minus 8: a 36-byte header rest plus the PCM data.
        bw.Write(36 + dataBytes);
        bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        // Byte rate and block align (2) match 16-bit mono.
        bw.Write(SampleRate); bw.Write(SampleRate * 2);
        bw.Write((short)2); bw.Write((short)16);
        bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(dataBytes);
        foreach (float f in data)
        {
            float v = Math.Clamp(f, -1f, 1f);
            // Scaling by 32000 rather than 32767 leaves headroom after the clamp.
            bw.Write((short)(v * 32000));
        }
    }
}
