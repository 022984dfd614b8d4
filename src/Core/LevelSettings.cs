/*
 * Plain settable properties describing a level: starting player state, song, visuals, play rules
 * and publishing metadata. GameWorld reads StartDual, TwoPlayer, ReverseGameplay and
 * PlatformerFreeMove from here, and it passes the whole object to Player.Reset.
 */
namespace GEO_DASH.Core;

public class LevelSettings
{
    public GameMode StartMode { get; set; }
    /// <summary>
    /// A new instance defaults to normal speed, song fade in and out, background and ground id 1,
    /// gravity scale 1.0 and up to 4 players.
    /// </summary>
    public SpeedTier StartSpeed { get; set; } = SpeedTier.Normal;
    public bool StartMini { get; set; }
    public bool StartDual { get; set; }
    public bool StartMirror { get; set; }
    public bool StartGravityUp { get; set; }
    public Difficulty Difficulty { get; set; }
    public string SongName { get; set; } = "";
    public string SongArtist { get; set; } = "";
    public int SongId { get; set; } = 0;
    public double SongOffsetSec { get; set; }
    public bool SongFadeIn { get; set; } = true;
    public bool SongFadeOut { get; set; } = true;
    public int BgId { get; set; } = 1;
    public int GroundId { get; set; } = 1;
    /// <summary>
    /// Colors are 32-bit values stored in an int; unchecked lets hex literals above int.MaxValue
    /// wrap to negative ints.
    /// </summary>
    public int BgColor { get; set; } = unchecked((int)0xFF2040A0);
    public int GroundColor { get; set; } = unchecked((int)0xFF1A2E80);
    public int LineColor { get; set; } = unchecked((int)0xFFFFFFFF);
    public int ObjColor { get; set; } = unchecked((int)0xFF000000);
    public int Obj2Color { get; set; } = unchecked((int)0xFFFFFFFF);
    public bool TwoPlayer { get; set; }
    public bool Multiplayer { get; set; }
    public int MaxPlayers { get; set; } = 4;
    public bool AllowMultiJump { get; set; }
    public bool ReverseGameplay { get; set; }
    public bool PlatformerFreeMove { get; set; }
    public double LengthUnits { get; set; }
    public double GravityScale { get; set; } = 1.0;
    public int Version { get; set; } = 1;

    // server publish metadata
    public int ServerId { get; set; }
    /// <summary>
    /// Each new instance gets a fresh random GUID in "N" format, 32 hex digits without hyphens.
    /// </summary>
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");
    public int CopyMode { get; set; }
    public string Password { get; set; } = "";
    public string CopyPassword { get; set; } = "";
    public bool IsCopy { get; set; }
    /// <summary>
    /// Holds the server id of the level this one was copied from.
    /// </summary>
    public int CopiedFrom { get; set; }              // server id of source
    public string CopiedAuthor { get; set; } = "";
    public string Name { get; set; } = "Новый уровень";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
}
