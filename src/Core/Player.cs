/*
 * Simulates one player's vertical motion and sprite angle for each game mode. PlayerInput carries
 * one frame's key state. Integrate applies mode-specific gravity, thrust or jumps to VY, and
 * UpdateRotation turns VY and ground contact into an angle. Integrate reads OnGround and OnCeiling
 * but never sets them true, so the caller must update contact between steps. Spider flips are not
 * done here: they are reported back through a SpiderRequest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GEO_DASH.Core;

/// <summary>Frame başına oyuncu girdisi.</summary>
public struct PlayerInput
{
    /// <summary>Birincil tuş basılı tutuluyor mu.</summary>
    public bool Hold;
    /// <summary>Birincil tuş bu frame basıldı mı.</summary>
    public bool Pressed;
    /// <summary>Birincil tuş bu frame bırakıldı mı.</summary>
    public bool Released;
    /// <summary>İkinci oyuncunun tuşu.</summary>
    public bool Hold2, Pressed2;
    public int MoveX;
    /// <summary>
    /// All flags false and MoveX 0.
    /// </summary>
    public static PlayerInput None => default;
}

/// <summary>
/// Oyuncu fiziği: moda göre yerçekimi, zıplama ve dönüş.
/// </summary>
public class Player
{
    public double X, Y;               // merkez
    public double VY;                  // dikey hız
    public GameMode Mode;
    public bool Mini, Mirror;
    public bool Dead;
    public bool Hidden;
    public bool NoClipWorm;
    public bool InLiquid;              // sıvı içinde
    public bool InLava;
    public double LavaTime;
    public bool OnGround, OnCeiling;
    public double Rotation;            // derece
    public int PlayerIndex;
    public double TrailTimer;

    // Mod durumu
    public int GravityDir = 1;         // 1: yerçekimi aşağı, -1: tavana
    public SpeedTier Speed = SpeedTier.Normal;
    public double GravityMul = 1;      // Yerçekimi ölçeği
    public double RobotHold;           // robot zıplama tutma süresi
    public bool RobotJumping;
    public double LastJumpTime;
    public double SpiderFlash;
    public double WormBurrow;
    public bool TrailOn = true;
    public List<PointF> WaveTrail = new();

    public double SizeScale => Mini ? 0.6 : 1.0;
    /// <summary>
    /// 30 units normally, or 18 when Mini is on (0.6 scale).
    /// </summary>
    public double Size => 30.0 * SizeScale;     // 30 (mini 18)
    public double SpeedUnits => Speeds.UnitsPerSecond(Speed);
    public RectangleF Box
    {
        // A square centred on X, Y: with Size 30 it spans X-15 to X+15.
        get { double s = Size; return new RectangleF((float)(X - s / 2), (float)(Y - s / 2), (float)s, (float)s); }
    }

    /// <summary>İç kutu: boyutun 0.62 katı.</summary>
    public RectangleF InnerBox
    {
        // A smaller square with the same centre: 18.6 units for a normal player.
        get { double s = Size * 0.62; return new RectangleF((float)(X - s / 2), (float)(Y - s / 2), (float)s, (float)s); }
    }

    public void Reset(double x, double y, LevelSettings st)
    {
        X = x; Y = y; VY = 0; Dead = false;
        Mode = st.StartMode; Speed = st.StartSpeed; Mini = st.StartMini;
        Mirror = st.StartMirror; GravityDir = st.StartGravityUp ? -1 : 1;
        // A zero or negative scale falls back to 1.
        GravityMul = st.GravityScale <= 0 ? 1 : st.GravityScale;
        Rotation = 0; OnGround = OnCeiling = false;
        RobotHold = 0; RobotJumping = false;
        WormBurrow = 0;
        WaveTrail.Clear();
        Hidden = false;
    }

    /// <summary>
    /// The per-mode constant is multiplied by the level scale, and by a further 1.15 when Mini is
    /// on. Spider, and any mode not listed, use cube gravity.
    /// </summary>
    public double Gravity => (Mode switch
    {
        GameMode.Cube => Phys.CubeGravity, GameMode.Ball => Phys.BallGravity,
        GameMode.Ship => Phys.ShipGravity, GameMode.Ufo => Phys.UfoGravity,
        GameMode.Robot => Phys.RobotGravity, GameMode.Spider => Phys.CubeGravity,
        GameMode.Worm => Phys.WormGravity, _ => Phys.CubeGravity,
    }) * GravityMul * (Mini ? 1.15 : 1);

    /// <summary>Tek fiziksel adım.</summary>
    public void Integrate(double dt, PlayerInput inp, ref SpiderRequest spider)
    {
        // g points against GravityDir, so with GravityDir 1, gravity lowers VY and a positive VY
        // means moving away from the ground.
        double g = -Gravity * GravityDir;
        if (InLiquid)
        {
            // Sıvıda yerçekimi yaklaşık üçte bir.
            VY += g * Phys.SwimGravityScale * dt;
            if (Mode == GameMode.Worm && inp.Pressed)
            {
                // In liquid, Worm flips on every press, while Ball flips only when touching a
                // surface.
                GravityDir = -GravityDir; VY = 0;
            }
            else if (Mode == GameMode.Ball && inp.Pressed && (OnGround || OnCeiling))
            {
                GravityDir = -GravityDir; VY = 0; OnGround = OnCeiling = false;
            }
            else if (inp.Hold) VY += Phys.SwimPush * GravityDir * dt;
            VY = Clamp(VY, -Phys.SwimMaxV, Phys.SwimMaxV);
            if (Mode == GameMode.Wave) VY = Clamp(VY, -272, 272);
            // The liquid branch returns here, so none of the mode cases below run while InLiquid
            // is true.
            return;
        }
        switch (Mode)
        {
            case GameMode.Cube:
                VY += g * dt;
                // Uses Hold, not Pressed, so holding the key jumps again on each landing.
                if (inp.Hold && OnGround) Jump(Phys.CubeJump);
                break;

            case GameMode.Ship:
                // While held, thrust replaces gravity rather than adding to it.
                VY += (inp.Hold ? Phys.ShipThrust * GravityDir : g) * dt;
                VY = Clamp(VY, -Phys.ShipMaxV, Phys.ShipMaxV);
                break;

            case GameMode.Ball:
                VY += g * dt;
                VY = Clamp(VY, -Phys.BallMaxFall, Phys.BallMaxFall); // terminal hız
                // A flip needs ground or ceiling contact. Clearing both flags prevents a second
                // flip until the caller detects contact again.
                if (inp.Pressed && (OnGround || OnCeiling))
                {
                    GravityDir = -GravityDir; VY = 0; OnGround = OnCeiling = false;
                }
                break;

            case GameMode.Ufo:
                VY += g * dt;
                // Every press jumps, including in mid-air.
                if (inp.Pressed) Jump(Phys.UfoJump);
                break;

            case GameMode.Wave:
                double m = Mini ? Phys.WaveSlopeMini : Phys.WaveSlope; // mini dalga iki kat dik
                // Velocity is set, not integrated: it scales with forward speed, and the slope
                // comes from the Mini choice on the previous line.
                VY = (inp.Hold ? 1 : -1) * GravityDir * SpeedUnits * m;
                break;

            case GameMode.Robot:
                VY += g * dt;
                // Jumping needs ground contact and starts with a fixed impulse.
                if (inp.Pressed && OnGround) { RobotJumping = true; RobotHold = 0; VY = Phys.RobotJumpInit * GravityDir; OnGround = false; }
                if (RobotJumping)
                {
                    // Thrust lasts at most RobotMaxHold seconds. Releasing ends the jump, and it
                    // cannot resume until the next grounded press.
                    if (inp.Hold && RobotHold < Phys.RobotMaxHold) { RobotHold += dt; VY += Phys.RobotThrust * GravityDir * dt; }
                    else RobotJumping = false;
                }
                break;

            case GameMode.Spider:
                VY += g * dt;
                if (inp.Pressed)
                {
                    // Only records the request with the target direction. GravityDir itself is
                    // left for the caller to change.
                    spider.Requested = true; spider.FlipTo = -GravityDir;
                }
                break;

            case GameMode.Worm:
                if (inp.Pressed) { GravityDir = -GravityDir; VY = 0; OnGround = OnCeiling = false; }
                if (NoClipWorm)
                {
                    // Burrowing freezes vertical motion. Depth rises at 6 per second and reaches 1
                    // after about 0.17 s, then drains at the same rate outside the tunnel.
                    VY = 0; WormBurrow = Math.Min(1, WormBurrow + dt * 6);
                }
                else
                {
                    VY += g * dt;
                    VY = Clamp(VY, -Phys.WormMaxFall, Phys.WormMaxFall);
                    WormBurrow = Math.Max(0, WormBurrow - dt * 6);
                }
                break;
        }
    }

    /// <summary>Zıplama: yerçekimi yönüne göre dikey hız verir.</summary>
    public void Jump(double power, bool force = false)
    {
        // Power is signed by GravityDir, so the jump always goes away from the current ground.
        VY = power * GravityDir;
        OnGround = false; OnCeiling = false;
    }

    public void FlipGravity()
    {
        GravityDir = -GravityDir;
        OnGround = OnCeiling = false;
    }

    public void UpdateRotation(double dt)
    {
        switch (Mode)
        {
            case GameMode.Cube:
            case GameMode.Robot:
            case GameMode.Spider:
                if (!OnGround && !OnCeiling)
                    Rotation += 418.0 * dt * GravityDir * (Mirror ? -1 : 1);
                else
                    Rotation = SnapAngle(Rotation);
                break;
            case GameMode.Ball:
                Rotation += SpeedUnits * dt * 1.6 * GravityDir * (Mirror ? -1 : 1);
                break;
            case GameMode.Ship:
            case GameMode.Ufo:
                // Burun dikey hıza göre eğilir (en çok 32°).
                double target = -Clamp(VY * 0.045, -32, 32) * GravityDir;
                // Eases toward the target: at dt = 1/60 it covers about 23% of the gap per frame.
                // VY 500 gives a target tilt of 22.5 degrees, signed opposite GravityDir.
                Rotation += (target - Rotation) * Math.Min(1, dt * 14);
                break;
            case GameMode.Wave:
                Rotation = 0;
                break;
            case GameMode.Worm:
                // Tünelde düz, değilse dikey hıza göre eğilir.
                double wt = NoClipWorm ? 0 : -Clamp(VY * 0.03, -24, 24) * GravityDir;
                Rotation += (wt - Rotation) * Math.Min(1, dt * 12);
                break;
        }
        // Wrapping keeps the sign and any multiple of 90, so a snapped angle stays snapped.
        if (Rotation > 3600 || Rotation < -3600) Rotation %= 360;
    }

    private static double SnapAngle(double a) => Math.Round(a / 90.0) * 90.0;
    public static double Clamp(double v, double a, double b) => v < a ? a : (v > b ? b : v);
}
