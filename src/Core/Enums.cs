/*
 * Enums for level difficulty, object drawing styles, easing curves, game modes, and object, orb,
 * pad, portal, speed and trigger kinds, plus a static class of movement constants and a small
 * struct pairing a request flag with an int. Members without explicit values are numbered by their
 * position in the declaration, so the order of members is part of their numeric meaning.
 */
namespace GEO_DASH.Core;

/// <summary>Level difficulty rating.</summary>
public enum Difficulty
{
    /// <summary>
    /// NA is pinned to 0 and the rest count up from it, so Auto is 1 and ExtremeDemon is 11; any
    /// stored number or numeric comparison of difficulties depends on this order.
    /// </summary>
    NA = 0, Auto, Easy, Normal, Hard, Harder, Insane,
    EasyDemon, MediumDemon, HardDemon, InsaneDemon, ExtremeDemon,
}

/// <summary>How a single level object is drawn.</summary>
public enum DrawStyle
{
    Block, Slab, Platform, Brick, Glass,
    SlopeUp, SlopeDown,
    Spike, SpikeSmall, SpikeHalf, Saw, SawBig, SpikeRow, HazardBlock,
    Orb, Pad, Portal,
    Deco, DecoCircle, DecoTri, Glow,
    Text, Coin, Pickup, Finish, Checkpoint,
    Trigger, Teleport, Water, Lava,
    Image,
}

/// <summary>
/// None is the first member, so it is the default value 0 of an unset EasingType.
/// </summary>
public enum EasingType
{
    None, EaseInOut, EaseIn, EaseOut,
    ElasticInOut, ElasticIn, ElasticOut,
    BounceInOut, BounceIn, BounceOut,
    ExponentialInOut, SineInOut, BackInOut,
}

public enum GameMode { Cube, Ship, Ball, Ufo, Wave, Robot, Spider, Worm }
public enum ObjKind { Block, Hazard, Portal, Orb, Pad, Trigger, Deco, Coin, Slope, Text, Finish, Liquid }
public enum OrbKind { Yellow, Pink, Blue, Green, Red, Black, Dash, GravityDash, Spider, Toggle }
public enum PadKind { Yellow, Pink, Blue, Red, Spider }
/// <summary>
/// None comes first, so a default PortalKind is 0; NormalSize sits last after Teleport, and
/// inserting members before it would renumber it.
/// </summary>
public enum PortalKind
{
    None,
    ModeCube, ModeShip, ModeBall, ModeUfo, ModeWave, ModeRobot, ModeSpider, ModeWorm,
    GravityUp, GravityDown, GravityToggle,
    Mini, Big,
    Dual, Single,
    Mirror, Unmirror,
    SpeedSlow, SpeedNormal, SpeedFast, SpeedFaster, SpeedFastest, SpeedHyper, SpeedUltra,
    Teleport,
    NormalSize,
}

/// <summary>Horizontal speed tiers.</summary>
public enum SpeedTier { Slow, Normal, Fast, Faster, Fastest, Hyper, Ultra }

/// <summary>Movement constants.</summary>
public static class Phys
{
    // --- cube ---
    public const double CubeGravity = 2800;      // units / s²
    /// <summary>
    /// Holds the same 661 as OrbYellow.
    /// </summary>
    public const double CubeJump = 661;          // initial vertical velocity

    // --- cube swim (water / lava) ---
    public const double SwimGravityScale = 0.34; // gravity multiplier while swimming
    public const double SwimPush = 1750;          // upward push while jump is held
    public const double SwimMaxV = 340;           // max rise/fall speed in water
    public const double LavaSeconds = 5;         // submersion before the cube "dies" in lava

    // --- ball ---
    public const double BallGravity = 2500;
    public const double BallMaxFall = 1100;

    // --- ship ---
    public const double ShipGravity = 1500;
    /// <summary>
    /// Thrust is twice ShipGravity, so while held the net upward acceleration is 3000 − 1500 = 1500
    /// units/s².
    /// </summary>
    public const double ShipThrust = 3000;       // while held, upward accel (beats gravity)
    public const double ShipMaxV = 520;

    // --- ufo ---
    public const double UfoGravity = 2300;
    public const double UfoJump = 520;

    // --- wave ---
    public const double WaveSlope = 1.0;
    public const double WaveSlopeMini = 2.0;

    // --- robot ---
    public const double RobotGravity = 2800;
    public const double RobotJumpInit = 430;
    /// <summary>
    /// Thrust exceeds RobotGravity by 3400 − 2800 = 600 units/s², and RobotMaxHold caps how long it
    /// applies.
    /// </summary>
    public const double RobotThrust = 3400;
    public const double RobotMaxHold = 0.28;     // seconds of boost hold

    // --- worm ---
    public const double WormGravity = 2600;
    public const double WormMaxFall = 1200;

    // --- jump orbs / pads ---
    public const double OrbYellow = 661;
    public const double OrbPink = 460;
    public const double OrbRed = 900;
    public const double OrbBlueFlip = 1.0;
    public const double OrbGreenFlip = 1.0;
    public const double PadYellow = 700;
    public const double PadPink = 500;
    public const double PadRed = 1000;
}

/// <summary>
/// Pairs a flag saying a spider flip was asked for with an int target in FlipTo; a default instance
/// has Requested false and FlipTo 0.
/// </summary>
public struct SpiderRequest
{
    public bool Requested;
    public int FlipTo;
}

/// <summary>
/// Move is 0 and the rest follow in order, so new types added at the end keep the numbers of
/// existing ones unchanged.
/// </summary>
public enum TriggerType
{
    Move, Rotate, Scale, Alpha, Toggle, Spawn, Stop, Pulse,
    Color, BgColor, GroundColor, Shake,
    Follow, FollowPlayerY, Animate, Touch,
    Count, InstantCount, Pickup, Collision, InstantCollision, Random, Timer,
    Camera, CameraZoom, Song, Gravity, Teleport, OnDeath, Trail,
    HidePlayer, ShowPlayer, Options, Checkpoint, End, Reverse, Keyframe, SpeedChange,
    Gradient, Particles, Shockwave, Chromatic, Pixelate, Glitch, InvertColor, Grayscale, Blur, Vignette,
    TimeWarp,
    AreaMove, AreaRotate, AreaScale, AreaFade, AreaTint,
    Sequence, AdvancedFollow,
    CameraEdge, CameraGuide, CameraStatic, CameraRotate,
    Event, Reset, ItemEdit, ItemCompare, PersistentItem, ToggleBlock, LinkVisible,
    Sfx, EditSong, GameplayOffset, RotateGameplay, EnterEffect, Flash, Bump,
}
