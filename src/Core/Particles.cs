/*
 * Holds timed screen effects and a short-lived particle list. Each effect is an FxSlot that counts
 * its remaining time down to zero; its strength K fades linearly from Str to 0. ScreenFx groups
 * nine slots, gradient and flash colours, a time scale, and particles. Burst adds particles and
 * Update ages all slots and moves or removes particles, so Update needs to run once per frame with
 * the frame's delta.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GEO_DASH.Core;

/// <summary>Tek bir görsel efekt yuvası: geri sayıyor ve şiddet 0-1.</summary>
public struct FxSlot
{
    public double T;           // kalan süre
    public double Dur;         // toplam
    public double Str;         // 0..1 kuvvet

    /// <summary>
    /// Duration has a floor of 0.02 so that K never divides by zero. Strength is clamped to 0..1,
    /// and the timer restarts at full duration.
    /// </summary>
    public void Set(double dur, double str) { Dur = Math.Max(0.02, dur); T = Dur; Str = Math.Clamp(str, 0, 1); }
    public void Update(double dt) { if (T > 0) T = Math.Max(0, T - dt); }
    /// <summary>0 (etki yok) .. Str.</summary>
    public double K => T <= 0 || Dur <= 0 ? 0 : Math.Clamp(T / Dur, 0, 1) * Str;
    /// <summary>
    /// Counts as active only while time remains and the strength is not near zero.
    /// </summary>
    public bool On => T > 0 && Str > 0.001;
}

/// <summary>Efekt parçacığı.</summary>
public class Particle
{
    public double X, Y, VX, VY;
    public double Life;
    public double MaxLife;
    public double Size;
    public Color Color;
}

/// <summary>
/// Ekran efektleri ve parçacıklar.
/// </summary>
public class ScreenFx
{
    public FxSlot Invert, Gray, Pixelate, Glitch, Chromatic, Blur, Vignette, Flash, Shock;
    public double ShockX, ShockY;
    public Color FlashColor = Color.White; // renklendirme
    public Color GradTop = Color.FromArgb(0, 0, 0, 0), GradBottom = Color.FromArgb(0, 0, 0, 0);
    public bool GradientOn;
    public double TimeScale = 1;
    public readonly List<Particle> Particles = new();

    public void Reset()
    {
        // Assigning default zeroes every field, so T, Dur and Str all become 0 and every slot
        // reads as off.
        Invert = Gray = Pixelate = Glitch = Chromatic = Blur = Vignette = Flash = Shock = default;
        GradientOn = false; TimeScale = 1; Particles.Clear();
    }

    /// <summary>
    /// Vignette, Flash and Shock are left out of this check, so they alone never switch on the
    /// post-processing path.
    /// </summary>
    public bool AnyPost => Invert.On || Gray.On || Pixelate.On || Glitch.On || Chromatic.On || Blur.On;

    public void Burst(double x, double y, int count, Color col, double power)
    {
        var rnd = Random.Shared;
        for (int i = 0; i < count; i++)
        {
            double a = rnd.NextDouble() * Math.PI * 2;
            // Speed ranges from 0.4 to 1.4 times power. Life ranges from 0.5 to 1.2, so
            // Life/MaxLife never exceeds 1 at spawn.
            double s = power * (0.4 + rnd.NextDouble());
            Particles.Add(new Particle
            {
                X = x, Y = y, VX = Math.Cos(a) * s, VY = Math.Sin(a) * s,
                Life = 0.5 + rnd.NextDouble() * 0.7, MaxLife = 1.2,
                Size = 4 + rnd.NextDouble() * 8, Color = col,
            });
        }
        // Caps the list at 600 by dropping the oldest particles, which sit at the front.
        if (Particles.Count > 600) Particles.RemoveRange(0, Particles.Count - 600);
    }

    public void Update(double dt)
    {
        Invert.Update(dt); Gray.Update(dt); Pixelate.Update(dt); Glitch.Update(dt);
        Chromatic.Update(dt); Blur.Update(dt); Vignette.Update(dt); Flash.Update(dt); Shock.Update(dt);
        // Iterates backwards so that RemoveAt does not shift elements that have not been visited
        // yet.
        for (int i = Particles.Count - 1; i >= 0; i--)
        {
            var p = Particles[i];
            p.Life -= dt;
            // A particle whose life runs out is removed before it moves in that frame.
            if (p.Life <= 0) { Particles.RemoveAt(i); continue; }
            p.X += p.VX * dt; p.Y += p.VY * dt;
            p.VY -= 420 * dt;            // hafif yerçekimi
            // Horizontal damping per step: at dt = 1/60 the factor is 0.98. The 0.9 cap keeps it
            // from going below 0.1 on long frames.
            p.VX *= 1 - Math.Min(0.9, dt * 1.2);
        }
    }
}
