/*
 * Keeps a table of colour channels keyed by integer id. Each channel holds a base colour that can
 * be set at once or faded over time, plus an optional pulse overlay blended on top of it. Init
 * seeds the table from the level settings and the level's own colours. FadeTo and Pulse start
 * timed changes, Update advances every channel's timers by dt, and Eff reads the blended result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GEO_DASH.Core {
    /// <summary>
    /// Движок триггера «Смена цвета». Поддерживает базовые каналы уровня и каналы, заданные в уровне.
    /// Каждый канал умеет: мгновенную установку, плавный fade до цвета, а также временный
    /// overlay «пульс» — мигает и возвращается обратно через заданный fade-in/hold/fade-out.
    /// </summary>
    public class ColorSystem {
        /// <summary>
        /// Fixed ids for the built-in channels. Level-defined channels share the same dictionary,
        /// so a level id equal to one of these overwrites it during Init.
        /// </summary>
        public const int ChBg = 1000, ChGround = 1001, ChLine = 1002, ChObj = 1, ChObj2 = 2, ChP1 = 1005, ChP2 = 1006;

        public class Chan {
            /// <summary>
            /// Current is the colour shown now; From and To are the endpoints of a running fade.
            /// </summary>
            public Color Current = Color.White, From = Color.White, To = Color.White;
            /// <summary>
            /// T is the elapsed fade time and Dur is the fade length; a Dur of zero means no fade
            /// is running.
            /// </summary>
            public double T, Dur;
            public double Opacity = 1.0;
            public bool Blending;
            // пульс overlay поверх базового цвета
            public double PulseT, PulseFadeIn, PulseHold, PulseFadeOut;
            public bool PulseActive;
            public Color PulseColor = Color.White;
            /// <summary>
            /// With no active pulse this returns Current unchanged; otherwise it mixes in
            /// PulseColor by PulseFactor.
            /// </summary>
            public Color Effective {
                get {
                    Color c = Current;
                    if (PulseActive) {
                        double k = PulseFactor();
                        c = Lerp(c, PulseColor, k);
                    }
                    return c;
                }
            }
            /// <summary>
            /// With fade-in 0.2, hold 0.5, fade-out 0.3 and PulseT 0.85, tt ends 0.15 past the
            /// hold, so the factor is 1 - 0.15/0.3 = 0.5.
            /// </summary>
            public double PulseFactor() {
                double tt = PulseT;
                // A zero fade-in skips the rising phase, which also avoids dividing by zero.
                if (tt < PulseFadeIn && PulseFadeIn > 0) return tt / PulseFadeIn;
                tt -= PulseFadeIn;
                if (tt < PulseHold) return 1;
                tt -= PulseHold;
                // A zero fade-out drops the factor straight to 0 once the hold ends.
                if (PulseFadeOut <= 0) return 0;
                return Math.Max(0, 1 - tt / PulseFadeOut);
            }
            public static Color Lerp(Color a, Color b, double k) {
                // Clamping k keeps every channel within 0..255; the int cast truncates, so R going
                // from 0 to 200 at k 0.25 gives 50.
                k = Math.Clamp(k, 0, 1);
                return Color.FromArgb((int)(a.A + (b.A - a.A) * k), (int)(a.R + (b.R - a.R) * k),
                    (int)(a.G + (b.G - a.G) * k), (int)(a.B + (b.B - a.B) * k));
            }
        }

        public readonly Dictionary<int, Chan> Channels = new Dictionary<int, Chan>();

        public void Init(LevelData lv) {
            // The player colours are fixed values. Level channels are applied last, so on an id
            // clash they replace the settings colours.
            Channels.Clear();
            Set(ChBg, Color.FromArgb(lv.Settings.BgColor));
            Set(ChGround, Color.FromArgb(lv.Settings.GroundColor));
            Set(ChLine, Color.FromArgb(lv.Settings.LineColor));
            Set(ChObj, Color.FromArgb(lv.Settings.ObjColor));
            Set(ChObj2, Color.FromArgb(lv.Settings.Obj2Color));
            Set(ChP1, Color.FromArgb(255, 70, 220, 255));
            Set(ChP2, Color.FromArgb(255, 255, 220, 70));
            foreach (var c in lv.Colors) Set(c.Id, Color.FromArgb(c.Color), c.Blending, c.Opacity);
        }

        public Chan Get(int id) {
            // Missing ids are created on demand with white defaults, so reading an unknown channel
            // adds it to Channels.
            if (!Channels.TryGetValue(id, out var ch)) Channels[id] = ch = new Chan();
            return ch;
        }

        public void Set(int id, Color col, bool blending = false, double opacity = 1) {
            var ch = Get(id);
            // This cancels any running fade by making all three colours equal and zeroing T and
            // Dur; pulse state is left as it was.
            ch.Current = ch.From = ch.To = col; ch.T = ch.Dur = 0; ch.Blending = blending; ch.Opacity = opacity;
        }

        public void FadeTo(int id, Color col, double dur, bool blending, double opacity) {
            var ch = Get(id);
            // The fade starts from Current, so a retrigger during a fade continues from the partly
            // blended colour. Negative durations are clamped to zero.
            ch.From = ch.Current; ch.To = col; ch.Dur = Math.Max(0, dur); ch.T = 0;
            ch.Blending = blending; ch.Opacity = opacity;
            // A zero duration applies the colour at once, and Update then skips this channel.
            if (ch.Dur <= 0) ch.Current = col;
        }

        /// <summary>Временный overlay «пульс».</summary>
        public void Pulse(int id, Color col, double fi, double hold, double fo) {
            var ch = Get(id);
            ch.PulseColor = col; ch.PulseFadeIn = fi; ch.PulseHold = hold; ch.PulseFadeOut = fo;
            // This restarts from zero even while a pulse is running, replacing its colour and
            // timings.
            ch.PulseT = 0; ch.PulseActive = true;
        }

        public void Update(double dt) {
            foreach (var ch in Channels.Values) {
                if (ch.Dur > 0) {
                    ch.T += dt;
                    double k = Math.Clamp(ch.T / ch.Dur, 0, 1);
                    ch.Current = Chan.Lerp(ch.From, ch.To, k);
                    // When the fade finishes, it snaps to To and clears Dur so later updates leave
                    // the base colour alone.
                    if (k >= 1) { ch.Dur = 0; ch.Current = ch.To; }
                }
                if (ch.PulseActive) {
                    ch.PulseT += dt;
                    if (ch.PulseT > ch.PulseFadeIn + ch.PulseHold + ch.PulseFadeOut) ch.PulseActive = false;
                }
            }
        }

        /// <summary>
        /// This goes through Get, so asking for an unlisted id creates a white channel.
        /// </summary>
        public Color Eff(int id) => Get(id).Effective;
    }
}
