/*
 * Static helpers turn game enums into numbers, text and colours. Speed tiers become units per
 * second and labels. Difficulties become names, star counts, a demon test and chip tints. Game
 * modes become Russian names. Two small data classes hold per-object runtime state and a
 * checkpoint record.
 */
namespace GEO_DASH.Core {
    // Базовая скорость 311.58 unit/s для обычного (1×) темпа.
    // 0.5× / 1× / 2× / 3× / 4× и ещё два уровня «5x (+5)» и «6x (+6)».
    public static class Speeds {
        public const double Base = 311.58;

        // Множители: Slow 0.807, Normal 1, Fast 1.243, Faster 1.502,
        // Fastest 1.849, Hyper 2.25, Ultra 2.70.
        public static readonly double[] Mul = { 0.807, 1.000, 1.243, 1.502, 1.849, 2.25, 2.7 };

        public static double UnitsPerSecond(SpeedTier t) {
            // The tier's integer value is clamped into the array range, so out-of-range tiers use
            // the nearest end. For index 2 the result is 311.58 × 1.243 ≈ 387.29.
            int i = (int)t; if (i < 0) i = 0; if (i >= Mul.Length) i = Mul.Length - 1;
            return Base * Mul[i];
        }
        public static string Label(SpeedTier t) {
            switch (t) {
                case SpeedTier.Slow: return "0.5x";
                case SpeedTier.Normal: return "1x";
                case SpeedTier.Fast: return "2x";
                case SpeedTier.Faster: return "3x";
                case SpeedTier.Fastest: return "4x";
                case SpeedTier.Hyper: return "5x (+5)";
                case SpeedTier.Ultra: return "6x (+6)";
            }
            // Any tier not matched above is shown as "1x".
            return "1x";
        }
    }

    // Названия, звёзды и цвета сложности.
    public static class Difficulties {
        /// <summary>
        /// Values not listed fall through to "?".
        /// </summary>
        public static string Label(Difficulty d) => d switch {
            Difficulty.NA => "Без оценки",
            Difficulty.Auto => "Auto",
            Difficulty.Easy => "Easy",
            Difficulty.Normal => "Normal",
            Difficulty.Hard => "Hard",
            Difficulty.Harder => "Harder",
            Difficulty.Insane => "Insane",
            Difficulty.EasyDemon => "Easy Demon",
            Difficulty.MediumDemon => "Medium Demon",
            Difficulty.HardDemon => "Hard Demon",
            Difficulty.InsaneDemon => "Insane Demon",
            Difficulty.ExtremeDemon => "Extreme Demon",
            _ => "?",
        };

        // Звёзды: 0=N/A, 1=Auto, 2=Easy, 3=Normal, 5=Hard, 7=Harder,
        // 9=Insane, 10=все демоны.
        public static int Stars(Difficulty d) => d switch {
            Difficulty.Auto => 1, Difficulty.Easy => 2, Difficulty.Normal => 3,
            Difficulty.Hard => 5, Difficulty.Harder => 7, Difficulty.Insane => 9,
            Difficulty.EasyDemon => 10, Difficulty.MediumDemon => 10, Difficulty.HardDemon => 10,
            Difficulty.InsaneDemon => 10, Difficulty.ExtremeDemon => 10,
            _ => 0,
        };

        /// <summary>
        /// This relies on enum order: every value that compares at or above EasyDemon counts as a
        /// demon.
        /// </summary>
        public static bool IsDemon(Difficulty d) => d >= Difficulty.EasyDemon;

        // Цвет чипа сложности: холодные оттенки низких, оранжево-красные
        // высоких, фиолетово-пурпурные для демонов.
        public static System.Drawing.Color Tint(Difficulty d) => d switch {
            Difficulty.Auto => System.Drawing.Color.FromArgb(120, 220, 255),
            Difficulty.Easy => System.Drawing.Color.FromArgb(90, 220, 130),
            Difficulty.Normal => System.Drawing.Color.FromArgb(120, 190, 255),
            Difficulty.Hard => System.Drawing.Color.FromArgb(255, 205, 90),
            Difficulty.Harder => System.Drawing.Color.FromArgb(255, 140, 70),
            Difficulty.Insane => System.Drawing.Color.FromArgb(255, 90, 120),
            _ => d >= Difficulty.EasyDemon ? System.Drawing.Color.FromArgb(200, 60, 230)
                                              : System.Drawing.Color.FromArgb(160, 160, 160),
        };
    }

    public static class Modes {
        /// <summary>
        /// Modes not listed show "?".
        /// </summary>
        public static string Label(GameMode m) => m switch {
            GameMode.Cube => "Куб", GameMode.Ship => "Корабль",
            GameMode.Ball => "Шар", GameMode.Ufo => "НЛО",
            GameMode.Wave => "Волна", GameMode.Robot => "Робот",
            GameMode.Spider => "Паук", GameMode.Worm => "Червяк",
            _ => "?"
        };
    }

    // Runtime-состояние объекта/триггера
    public class ObjState {
        /// <summary>
        /// Offsets and rotation start at 0, while scale and alpha start at 1.
        /// </summary>
        public double Dx, Dy, Rot, SX = 1, SY = 1, Alpha = 1;
        /// <summary>
        /// Enabled starts true, and the other flags start false.
        /// </summary>
        public bool Collected, Fired, Enabled = true, Dynamic;
        /// <summary>
        /// Null means no pulse colour has been set.
        /// </summary>
        public System.Drawing.Color? PulseColor;   // цвет пульса
        public double PulseT, PulseScale = 1;      // пульс: t и масштаб
    }

    public class Checkpoint {
        /// <summary>
        /// Position, vertical velocity, gravity direction, mode, speed tier, the Mini/Mirror/Dual
        /// flags and a time value are kept together in one object.
        /// </summary>
        public double X, Y, VY; public int GravityDir; public GameMode Mode; public SpeedTier Speed;
        public bool Mini, Mirror, Dual; public double Time;
    }
}
