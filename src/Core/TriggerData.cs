/*
 * Holds the parameters of a trigger object in one flat class shared by every trigger type, with
 * Type deciding which fields a trigger uses. Defaults sit in the property initializers, so a new
 * trigger, and one read from JSON that lacks a field, start from them. Clone makes an independent
 * copy, since every member is a value or a string.
 */
namespace GEO_DASH.Core;

/// <summary>
/// Данные триггера (параметры). Поля переиспользуются по типу.
/// </summary>
public class TriggerData
{
    /// <summary>
    /// Fields for other trigger types keep their defaults and are still written, since the
    /// serializer options in LevelData skip only nulls and none of these members is null by
    /// default.
    /// </summary>
    public TriggerType Type { get; set; }

    /// <summary>Группа-цель.</summary>
    public int TargetGroup { get; set; } = 0;
    /// <summary>Группа-центр.</summary>
    public int CenterGroup { get; set; } = 0;
    /// <summary>Вторая группа.</summary>
    public int SecondaryGroup { get; set; } = 0;

    public double Duration { get; set; } = 0.5;
    public double MoveX { get; set; }
    public double MoveY { get; set; }
    public EasingType Easing { get; set; }
    public double EaseRate { get; set; } = 2;
    public bool LockToPlayerX { get; set; }
    public bool LockToPlayerY { get; set; }

    public double Degrees { get; set; }
    public bool RotateLock { get; set; }

    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;

    public double Opacity { get; set; } = 1;

    public double SpawnDelay { get; set; }
    public bool TouchHold { get; set; }
    public bool DualTouch { get; set; }
    public bool MultiTrigger { get; set; }
    public bool TouchTriggered { get; set; }

    public bool Activate { get; set; } = true;
    public bool SpawnTriggered { get; set; }

    // цвета
    public int ColorChannel { get; set; } = 1;
    /// <summary>
    /// Stored through an unchecked cast, so the constant above int.MaxValue keeps its bits and
    /// reads as -1.
    /// </summary>
    public int Color { get; set; } = unchecked((int)0xFFFFFFFF);
    public double FadeTime { get; set; } = 0.5;
    public bool Blending { get; set; }
    public int CopyChannel { get; set; }        // источник для Copy Color
    public double PlayerColorMix { get; set; }
    public double PulseHold { get; set; } = 0.2;
    public double PulseFadeIn { get; set; }
    public double PulseFadeOut { get; set; } = 0.3;
    public bool PulseToGroup { get; set; } = true;
    public bool PulseExclusive { get; set; }

    // тряска
    public double ShakeStrength { get; set; } = 10;
    public double ShakeInterval { get; set; } = 0.05;

    // следование
    public double FollowXMod { get; set; } = 1;
    public double FollowYMod { get; set; } = 1;
    public double FollowDelay { get; set; } = 0;
    public double FollowMaxSpeed { get; set; } = 0;

    public int AnimationId { get; set; }

    // триггер-камера
    public double CamOffsetX { get; set; }
    public double CamOffsetY { get; set; }
    public double CamZoom { get; set; } = 1;
    public bool CamStatic { get; set; }
    public bool CamFreeMode { get; set; }

    // триггер-эффекты (фильтры)
    public SpeedTier Speed { get; set; } = SpeedTier.Normal;
    public double FxStrength { get; set; } = 0.6;
    public double AreaRadius { get; set; } = 300;

    // пикап
    public int ItemId { get; set; } = 1;
    public int Count { get; set; } = 1;
    public bool CountMultiActivate { get; set; }

    // рандомизатор
    public int BlockA { get; set; }
    public int BlockB { get; set; }
    public double Chance { get; set; } = 50;
    public int GroupB { get; set; }

    // таймер
    public double TimerSeconds { get; set; } = 1;
    public bool TimerCountDown { get; set; } = true;
    public int TargetCount { get; set; } = 1;

    public double StepDelay { get; set; } = 0.25;
    public string SfxName { get; set; } = "click";

    public int EventId { get; set; }

    // сравнение
    public int Compare { get; set; }
    public int TrueGroup { get; set; }
    public int FalseGroup { get; set; }

    // параметры объекта
    public GameMode OptMode { get; set; }
    public bool OptMini { get; set; }
    public bool OptDual { get; set; }
    public bool OptMirror { get; set; }
    public bool OptChangeMode { get; set; }

    // звук
    public double SongVolume { get; set; } = 1;
    public double SongSpeed { get; set; } = 1;
    public int SongId { get; set; }
    public double SongStartSec { get; set; }
    public bool SongLoop { get; set; }

    // гравитация
    public int GravityDir { get; set; }
    public double GravityMul { get; set; } = 1;

    // телепорт-триггер
    public double TeleportY { get; set; }
    public bool TeleportSmooth { get; set; }

    public bool HidePlayerFlag { get; set; }
    public double Progress { get; set; }
    public double TimeScale { get; set; } = 1;
    /// <summary>
    /// Same cast as Color: the value kept is the negative int with these bits.
    /// </summary>
    public int Color2 { get; set; } = unchecked((int)0xFF000000);

    /// <summary>
    /// A shallow copy is enough here: members are numbers, flags, enums and strings, and strings
    /// cannot be changed in place, so the copy shares nothing that edits would alter.
    /// </summary>
    public TriggerData Clone() => (TriggerData)MemberwiseClone();
}
