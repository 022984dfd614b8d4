/*
 * Builds three fixed levels in code, each with a Builder that turns grid cells into LevelObject
 * entries, and keeps them on disk as .gdl files. Each level method follows the same order: create
 * a Builder, set colours and start speed, place objects left to right, then call Build. Most
 * placement helpers end in Obj, which multiplies grid cells by 30 and appends to one shared
 * LevelData. EnsureFiles builds all three levels, writes any file that is missing, and returns
 * what it loads back from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GEO_DASH.Core;

/// <summary>
/// Uygulanmış resmi bölümler. Kod içinde kurulur ve .gdl dosyası olarak diske yazılır.
/// </summary>
public static class OfficialLevels
{
    // ---- Easy: Neon Start -----------------------------------------------------------------
    public static LevelData Easy()
    {
        // The negative songId also sets the file name, because the constructor takes its absolute
        // value: -1 gives LocalId "official_1".
        var b = new Builder("Neon Start", Difficulty.Easy, songId: -1, songName: "Neon Start");
        // The hex literal is larger than int.MaxValue, so it needs an unchecked cast to store its
        // bit pattern as a negative int.
        b.Level.Settings.BgColor = unchecked((int)0xFF2A2060);
        b.Level.Settings.GroundColor = unchecked((int)0xFF151038);
        b.Level.Settings.StartSpeed = SpeedTier.Normal;

        b.Text(6, 4, "GEO DASH");
        // Karşılama: 5 zemin dikeni
        for (int i = 0; i < 5; i++) b.Spike(16 + i * 7);
        // Scaled decoration drawn at half opacity. The width and height factors come from sx and
        // sy.
        b.Deco(14, 5, 71, sx: 2, sy: 2, ch: 2);

        // Öğret: tek zıplama
        b.Block(56, 0, 4);
        // Each run of four blocks sits one row higher than the previous one, at rows 0, 1 and 2,
        // to make a staircase.
        b.Block(62, 1, 4);
        b.Block(68, 2, 4);
        // The spikes at 60 and 66 fill the gaps in the staircase. The second spike sits on row 1.
        b.Spike(60); b.Spike(66, 1);
        b.Coin(70, 5, 1);                  // Coin1: tek zıplama atlayışı

        // Öğret: sarı küre ve sarı zıplatıcı
        b.Orb(80, 3, OrbKind.Yellow);
        b.Spike(82); b.Spike(83);
        b.Orb(88, 4, OrbKind.Yellow);
        b.Block(92, 0, 6);
        b.Pad(98, 1, PadKind.Yellow);
        b.Spike(102); b.Spike(103);

        // Öğret: gemi -> Coin2
        b.Portal(110, 1, PortalKind.ModeShip);
        // Floor strip on row -1 and ceiling strip on row 9 for x 112 to 151, which is 80 blocks.
        // The ModeCube portal at 154 comes after the strip ends.
        b.Corridor(112, 40, -1, 9);
        // Block obstacles alternate between rows 2 and 5 at x 118, 124 and so on up to 148 (i=0
        // gives row 2, i=1 gives row 5).
        for (int i = 0; i < 6; i++) b.Obj(1, 118 + i * 6, 2 + (i % 2) * 3);
        b.Coin(134, 7, 2);
        b.Portal(154, 1, PortalKind.ModeCube);

        // Hızlı bölüm: dikenler ve testereler
        b.Portal(160, 1, PortalKind.SpeedFast);
        // Four spikes at 166, 175, 184 and 193 are each followed four cells later by a saw on row
        // 3.
        for (int i = 0; i < 4; i++) { b.Spike(166 + i * 9); b.Saw(170 + i * 9, 3); }

        // Son: top modu -> Coin3 + bitiş
        b.Block(204, 0, 8);
        b.Orb(210, 4, OrbKind.Pink);
        b.Portal(216, 1, PortalKind.ModeBall);
        // Fourteen blocks on row 6 from x 218 to 231 make a ceiling for the ball section. The
        // ceiling spike at 228 hangs from row 5 below it.
        for (int i = 0; i < 14; i++) b.Obj(1, 218 + i, 6);
        b.Spike(224); b.CeilSpike(228, 5);
        b.Coin(236, 3, 3);
        // Shares x 236 with the third coin but sits on row 1, so both objects exist at the same
        // column.
        b.Portal(236, 1, PortalKind.ModeCube);
        b.Portal(242, 1, PortalKind.SpeedNormal);
        for (int i = 0; i < 3; i++) b.Spike(248 + i * 8);
        b.Text(268, 5, "GG!");
        // Finish always goes on row 0. Build must come after it so that the length includes it.
        b.Finish(278);
        return b.Build();
    }

    // ---- Hard: Static Rush ----------------------------------------------------------------
    public static LevelData Hard()
    {
        var b = new Builder("Static Rush", Difficulty.Hard, songId: -2, songName: "Static Rush");
        b.Level.Settings.BgColor = unchecked((int)0xFF35105A);
        b.Level.Settings.GroundColor = unchecked((int)0xFF1B0836);
        b.Level.Settings.StartSpeed = SpeedTier.Fast;

        // Karşılama: çift dikenler
        for (int i = 0; i < 6; i++) { b.Spike(14 + i * 10); b.Spike(15 + i * 10); }
        // Öğret: üç basamak + mini geçiş
        b.Block(80, 1, 3); b.Block(88, 2, 3); b.Block(96, 3, 3);
        // The second spike sits on row 1, on the block ledge at that height.
        b.Spike(84); b.Spike(92, 1);
        b.Coin(98, 7, 1);
        // The Mini portal and the later Big portal at 144 bracket the mixed spike and small-spike
        // run.
        b.Portal(106, 1, PortalKind.Mini);
        for (int i = 0; i < 5; i++) { b.Spike(112 + i * 6); b.SmallSpike(114 + i * 6); }
        b.Portal(144, 1, PortalKind.Big);
        b.Portal(150, 1, PortalKind.ModeUfo);
        // Öğret: UFO pasajı
        b.Corridor(152, 46, -1, 11);
        // Rows follow 1+(i*3)%7, giving 1, 4, 7, 3, 6, 2, 5, 1, 4 at x 158 to 198 in steps of 5.
        for (int i = 0; i < 9; i++) b.Obj(1, 158 + i * 5, 1 + (i * 3) % 7);
        b.Coin(180, 9, 2);
        b.Portal(200, 1, PortalKind.ModeCube);
        b.Portal(208, 1, PortalKind.ModeWave);
        // Two portals in one column, on rows 1 and 4, so that mode and speed change together.
        b.Portal(208, 4, PortalKind.SpeedFaster);
        // Dalga pasajı: zigzag engeller
        b.Corridor(210, 44, -1, 10);
        for (int i = 0; i < 10; i++)
        {
            // Even i places a floor block on row 0 and odd i places a hanging block on row 8. The
            // next line stacks rows 1 and 9 on top, so the gap alternates between low and high
            // every 4 cells.
            b.Obj(1, 216 + i * 4, i % 2 == 0 ? 0 : 8);
            b.Obj(1, 216 + i * 4, i % 2 == 0 ? 1 : 9);
        }
        b.Portal(256, 1, PortalKind.ModeCube);
        b.Portal(256, 4, PortalKind.SpeedFast);
        b.Portal(264, 1, PortalKind.ModeSpider);
        // Örümcek pasajı: zemin ve tavanda sırayla dikenler
        b.Corridor(266, 40, -1, 9);
        // Type 20 is the spike id, placed alternately on row 0 and row 8, just under the ceiling
        // strip on row 9.
        for (int i = 0; i < 8; i++) b.Obj(20, 272 + i * 5, i % 2 == 0 ? 0 : 8);
        b.Coin(294, 4, 3);
        b.Portal(308, 1, PortalKind.ModeCube);
        // Son: robot pasajı + bitiş
        b.Portal(316, 1, PortalKind.ModeRobot);
        b.Block(322, 0, 5);
        b.Block(330, 2, 5);
        b.Block(340, 4, 5);
        b.Spike(328); b.Spike(338, 2);
        // A red orb high up on row 7, after the block steps that climb to row 4.
        b.Orb(348, 7, OrbKind.Red);
        for (int i = 0; i < 4; i++) b.Spike(356 + i * 7);
        b.Finish(392);
        return b.Build();
    }

    // ---- Insane: Hyperdrive ---------------------------------------------------------------
    public static LevelData Insane()
    {
        var b = new Builder("Hyperdrive", Difficulty.Insane, songId: -3, songName: "Hyperdrive");
        b.Level.Settings.BgColor = unchecked((int)0xFF4A0A2E);
        b.Level.Settings.GroundColor = unchecked((int)0xFF220518);
        b.Level.Settings.StartSpeed = SpeedTier.Faster;

        // Karşılama tekrarı: iki dikenli örüntü + mini dikenler
        for (int i = 0; i < 8; i++) { b.Spike(12 + i * 8); b.Spike(13 + i * 8); b.SmallSpike(16 + i * 8); }
        b.Orb(78, 3, OrbKind.Yellow);
        b.Spike(80); b.Spike(81); b.Spike(82);
        b.Orb(86, 5, OrbKind.Pink);
        b.Coin(92, 8, 1);
        b.Portal(96, 1, PortalKind.SpeedHyper);
        b.Portal(100, 1, PortalKind.ModeShip);
        // Gemi pasajı: testereler ve seyrek zemin blokları
        b.Corridor(102, 56, -1, 10);
        for (int i = 0; i < 12; i++)
        {
            // Type 23 is the saw id. Rows follow 2+(i*5)%6, giving 2, 7, 6, 5, 4, 3 and then
            // repeating, at x 108 to 152.
            b.Obj(23, 108 + i * 4, 2 + (i * 5) % 6);
            // Only i = 0, 3, 6 and 9 add a floor block, at x 110, 122, 134 and 146.
            if (i % 3 == 0) b.Obj(1, 110 + i * 4, 0);
        }
        b.Portal(160, 1, PortalKind.ModeCube);
        // Solucan pasajı: zemin ve tavan şeritleri, dikenler
        b.Portal(168, 1, PortalKind.ModeWorm);
        b.Text(168, 9, "WORM");
        // Sixty columns from x 172 to 231 get both a row-0 floor and a row-7 ceiling, which is 120
        // blocks.
        for (int i = 0; i < 60; i++) { b.Obj(1, 172 + i, 0); b.Obj(1, 172 + i, 7); }
        // Every other column from 176 to 222 gets a row-1 block on top of the floor.
        for (int i = 0; i < 24; i++) b.Obj(1, 176 + i * 2, 1);
        // Spike-id objects on row 2, every 5 cells from 180 to 225.
        for (int i = 0; i < 10; i++) b.Obj(20, 180 + i * 5, 2);
        // Type 22 is the ceiling-spike id, placed on row 5 every 6 cells from 184 to 226.
        for (int i = 0; i < 8; i++) b.Obj(22, 184 + i * 6, 5);
        b.Coin(210, 4, 2);
        b.Portal(234, 1, PortalKind.ModeCube);
        // Çift pasajı
        b.Portal(242, 1, PortalKind.Dual);
        b.Portal(246, 1, PortalKind.SpeedUltra);
        // The ceiling is on row 14, higher than in the earlier corridors, which leaves room for
        // two players in the dual section.
        b.Corridor(248, 40, -1, 14);
        // Floor spikes on row 0 and ceiling-spike ids on row 13 are offset by 2 cells, so the two
        // never share a column.
        for (int i = 0; i < 10; i++) { b.Obj(20, 252 + i * 4, 0); b.Obj(22, 254 + i * 4, 13); }
        b.Portal(290, 1, PortalKind.Single);
        b.Portal(290, 4, PortalKind.SpeedFastest);
        b.Portal(296, 1, PortalKind.ModeWave);
        b.Portal(296, 4, PortalKind.Mini);
        // Mini dalga pasajı: sık zigzag
        b.Corridor(298, 48, -1, 8);
        // A denser zigzag than the wave in Hard: steps of 3 cells from 302 to 347, with stacked
        // pairs on rows 0/1 or 6/7.
        for (int i = 0; i < 16; i++)
        {
            b.Obj(1, 302 + i * 3, i % 2 == 0 ? 0 : 6);
            b.Obj(1, 302 + i * 3, i % 2 == 0 ? 1 : 7);
        }
        b.Coin(330, 3, 3);
        b.Portal(348, 1, PortalKind.ModeCube);
        b.Portal(348, 4, PortalKind.Big);
        b.Portal(354, 1, PortalKind.SpeedHyper);
        // Son: hızlı çift dikenler + bitiş
        for (int i = 0; i < 7; i++) { b.Spike(360 + i * 6); b.Spike(361 + i * 6); }
        b.Orb(404, 3, OrbKind.Red);
        b.Text(412, 6, "HYPERDRIVE");
        b.Finish(424);
        return b.Build();
    }

    /// <summary>Üç resmi bölümü kurar.</summary>
    public static LevelData[] All() => new[] { Easy(), Hard(), Insane() };

    /// <summary>Resmi .gdl dosyalarını garanti eder: yoksa üretir, varsa diskten yükler.</summary>
    public static List<LevelData> EnsureFiles()
    {
        // The result keeps the same order as All, one entry per level.
        var list = new List<LevelData>();
        foreach (var lvl in All())
        {
            // The file name comes from LocalId, for example official_2.gdl for Hard.
            string path = Path.Combine(AppConfig.OfficialDir, lvl.Settings.LocalId + ".gdl");
            try
            {
                // An existing file is never overwritten, so whatever is on disk is what gets
                // loaded, even if it differs from the code.
                if (!File.Exists(path)) lvl.Save(path);
                // Loading right after saving means the returned data has gone through a save and
                // load round trip.
                list.Add(LevelData.Load(path));
            }
            catch { list.Add(lvl); }
        }
        // On any exception while saving or loading, the in-code level takes that level's slot
        // instead.
        return list;
    }

    // =====================================================================================
    public class Builder
    {
        public double X;
        public LevelData Level = new LevelData();
        public Builder(string name, Difficulty d, int songId, string songName)
        {
            Level.Settings.Name = name;
            Level.Settings.Author = "NeonCrafter";
            Level.Settings.Difficulty = d;
            Level.Settings.SongId = songId;
            Level.Settings.SongName = songName;
            Level.Settings.SongArtist = "NeonCrafter";
            // Math.Abs turns the negative song ids into positive numbers, so the file names have
            // no minus sign.
            Level.Settings.LocalId = "official_" + Math.Abs(songId);
            Level.Settings.Password = "";
        }
        public void Obj(int type, double gx, double gy, Action<LevelObject>? cfg = null)
        {
            // Grid cells become world units at 30 per cell: gx 16 gives X 480. Fractional cells
            // are allowed because the inputs are doubles.
            var o = new LevelObject { TypeId = type, X = gx * 30.0, Y = gy * 30.0 };
            // The optional configurator sets properties such as the orb kind before the object is
            // added to the level.
            cfg?.Invoke(o);
            Level.Add(o);
        }
        /// <summary>
        /// A horizontal run of n objects starting at gx. Column does the same vertically from gy.
        /// </summary>
        public void Block(double gx, double gy, int n = 1, int type = 1) { for (int i = 0; i < n; i++) Obj(type, gx + i, gy); }
        public void Column(double gx, double gy, int n, int type = 1) { for (int i = 0; i < n; i++) Obj(type, gx, gy + i); }
        public void Spike(double gx, double gy = 0) => Obj(20, gx, gy);
        public void SmallSpike(double gx, double gy = 0) => Obj(21, gx, gy);
        public void CeilSpike(double gx, double gy) => Obj(22, gx, gy);
        public void Saw(double gx, double gy) => Obj(23, gx, gy);
        /// <summary>
        /// Each of these helpers passes a fixed type id to Obj, and some of them also set one
        /// property.
        /// </summary>
        public void Orb(double gx, double gy, OrbKind k) => Obj(40, gx, gy, o => o.Orb = k);
        public void Pad(double gx, double gy, PadKind k) => Obj(50, gx, gy, o => o.Pad = k);
        public void Portal(double gx, double gy, PortalKind k) => Obj(60, gx, gy, o => o.Portal = k);
        public void Coin(double gx, double gy, int idx) => Obj(80, gx, gy, o => o.CoinIndex = idx);
        public void Deco(double gx, double gy, int type = 70, double sx = 1, double sy = 1, int ch = 2)
            => Obj(type, gx, gy, o => { o.ScaleX = sx; o.ScaleY = sy; o.BaseColorChannel = ch; o.Opacity = 0.5; });
        public void Text(double gx, double gy, string t)
            => Obj(75, gx, gy, o => { o.Text = t; o.BaseColorChannel = 2; });
        public void Finish(double gx) => Obj(90, gx, 0);
        /// <summary>Zemin ve tavan blok şeritlerinden oluşan pasaj. floorY/ceilY: şeritlerin satırları.</summary>
        public void Corridor(double gx, int len, int floorY, int ceilY)
        {
            // Places two blocks per column for len columns, starting at gx.
            for (int i = 0; i < len; i++) { Obj(1, gx + i, floorY); Obj(1, gx + i, ceilY); }
        }
        public LevelData Build()
        {
            // The length comes from the objects present at this moment, so anything added after
            // Build is not counted. The same LevelData instance is returned, not a copy.
            Level.Settings.LengthUnits = Level.RightEdge();
            return Level;
        }
    }
}
