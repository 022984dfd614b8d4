/*
 * Small UI enums naming menu icons, level list modes and search modes.
 */
namespace GEO_DASH.UI;

/// <summary>
/// None is 0, the default for an unset icon.
/// </summary>
public enum GdIcon
{
    None, Play, Edit, Online, Profile, Friends, Settings, Admin, Music, Save, Back,
    Coin, Star, Lock, Download, Daily, Weekly, Search, Plus, Trash, Copy, Upload,
    Refresh, Info, Check, Cross, Rate,
}

public enum LevelListMode { My, Saved }

public enum SearchMode { Levels, Featured, Epic, Users, Top }
