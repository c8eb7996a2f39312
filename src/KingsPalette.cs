/*
 * Holds the fixed 256-entry palette as packed 0xRRGGBB values, and the static constructor derives
 * three tables from it once: opaque Color32 colours, the ramp that owns each index, and a darker
 * partner for each index. Callers turn ramp steps into indices with RampIndex, recolour the team
 * indices per player with CreateTeamRemap, and build each tick's animated palette with
 * BuildLivePalette. Nearest maps any colour to an index through a 32x32x32 lookup that is filled
 * on first use from NearestExact. NearestExact skips the two animated cycles, so a matched colour
 * never animates. BuildDarken reads RampOf, so the constructor fills RampOf before calling it.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // The game's 256-colour palette. Art stores palette indices rather than colours, so a
    // sprite can be recoloured for a player by remapping indices, and the colour cycles can
    // be animated without the art storing a frame of either.
    //
    // Index 0 is the transparency key.
    public static class KingsPalette
    {
        public const int Count = 256;
        public const byte Key = 0;      // the transparency key
        public const byte Black = 1;    // every neutral sprite's outline

        // Ramp ids: indices into RampStart and RampLength.
        public const int RampSpace = 0;
        public const int RampMetal = 1;
        public const int RampRock = 2;
        public const int RampDust = 3;
        public const int RampCrystal = 4;
        public const int RampThalassin = 5;
        public const int RampVeiled = 6;
        public const int RampTeam = 7;
        public const int RampTeamRed = 8;
        public const int RampTeamGreen = 9;
        public const int RampTeamYellow = 10;
        public const int RampTeamOrange = 11;
        public const int RampTeamWhite = 12;
        public const int RampFire = 13;
        public const int RampFireCycle = 14;    // the two animated cycles
        public const int RampEnergyCycle = 15;
        public const int RampConsole = 16;
        public const int RampRedEye = 17;
        public const int RampHazard = 18;
        public const int RampGlass = 19;
        public const int RampSystem = 20;
        public const int RampCount = 21;

        // A second set of names for the same ramp ids.
        public const int RampNight = 0;
        public const int RampStone = 1;
        public const int RampTimber = 2;
        public const int RampSnow = 3;
        public const int RampGold = 4;
        public const int RampPine = 5;
        public const int RampIce = 6;
        public const int RampWaterCycle = 15;
        public const int RampEarth = 16;
        public const int RampThatch = 17;
        public const int RampParchment = 18;
        public const int RampLogoRed = 19;

        // Each ramp's first index and its length.
        public static readonly byte[] RampStart =
        {
              1,  16,  48,  64,  80,  96, 112, 128,
            136, 144, 152, 160, 168, 176, 192, 200,
            208, 224, 232, 240, 248,
        };

        /// <summary>
        /// Read together with RampStart, the ramps cover indices 1..255 end to end with no gaps:
        /// ramp 0 covers 1..15, ramp 1 covers 16..47, and ramp 20 covers 248..255. Every index
        /// except the key therefore belongs to exactly one ramp.
        /// </summary>
        public static readonly byte[] RampLength =
        {
            15, 32, 16, 16, 16, 16, 16, 8, 8, 8, 8, 8, 8, 16, 8, 8, 16, 8, 8, 8, 8,
        };

        /// <summary>
        /// This is ramp 7's span, 128..135, and CreateTeamRemap rewrites exactly these eight
        /// indices.
        /// </summary>
        public const int TeamStart = 128;
        public const int TeamLength = 8;

        // Player i's marker ramp is PlayerRamp[i].
        public const int PlayerCount = 6;
        /// <summary>
        /// Player numbers 0..5 index this table. Player 0 keeps the base team ramp, so its remap is
        /// the identity, and a number outside 0..5 throws in CreateTeamRemap.
        /// </summary>
        public static readonly int[] PlayerRamp =
        {
            RampTeam, RampTeamRed, RampTeamGreen, RampTeamYellow, RampTeamOrange, RampTeamWhite,
        };

        // The two animated cycles, indices 192..207, each stepped every CycleTicks ticks.
        public static readonly byte[] CycleStart = { 192, 200 };
        public static readonly byte[] CycleLength = { 8, 8 };
        /// <summary>
        /// Cycle 0 (192..199) advances one step every 2 ticks and cycle 1 (200..207) every 3; these
        /// are the spans of ramps 14 and 15.
        /// </summary>
        public static readonly int[] CycleTicks = { 2, 3 };   // engine ticks per step

        // Named single indices.
        public const byte ConsoleShadow = 209;
        public const byte ConsoleDark = 212;
        public const byte ConsoleFace = 216;
        public const byte ConsoleLight = 220;
        public const byte ConsoleHighlight = 223;
        public const byte White = 248;
        public const byte LightGrey = 249;
        public const byte Grey = 250;
        public const byte DarkGrey = 251;
        public const byte SignalRed = 252;
        public const byte SignalGreen = 253;
        public const byte SignalYellow = 254;
        public const byte SignalCyan = 255;

        /// <summary>
        /// Packed 0xRRGGBB, one entry per index from 0 to Count-1; R, G and B unpack it, and the
        /// constructor reads all Count entries.
        /// </summary>
        public static readonly int[] Rgb =
        {
            0xFF00FF,
            0x04051A, 0x060822, 0x090A29, 0x0B0D31, 0x0D1039, 0x0F1341, 0x121548, 0x141850,
            0x171D59, 0x1A2261, 0x1D276A, 0x212B72, 0x24307B, 0x273583, 0x2A3A8C, 0x0C0F1C,
            0x101422, 0x151928, 0x191E2D, 0x1E2333, 0x222839, 0x272D3F, 0x2B3245, 0x30364A,
            0x343B50, 0x394056, 0x3E465C, 0x444D63, 0x4B5369, 0x51596F, 0x576076, 0x5D667C,
            0x636D83, 0x697389, 0x70798F, 0x768096, 0x7C869C, 0x848DA3, 0x8B94A9, 0x929BAF,
            0x99A2B6, 0xA0A9BC, 0xA7B0C2, 0xAFB7C9, 0xB6BECF, 0xBDC5D6, 0xC4CCDC, 0x140A06,
            0x1F1109, 0x2A180C, 0x341E10, 0x3F2513, 0x4A2C16, 0x57361C, 0x644021, 0x704A27,
            0x7D542C, 0x8A5E32, 0x986C3D, 0xA67A48, 0xB48854, 0xC2965F, 0xD0A46A, 0x2C3C6C,
            0x3C4D7E, 0x4B5E8F, 0x5B70A1, 0x6A81B2, 0x7A92C4, 0x89A0CD, 0x98ADD6, 0xA6BBE0,
            0xB5C8E9, 0xC4D6F2, 0xCEDDF5, 0xD8E4F7, 0xE2ECFA, 0xECF3FC, 0xF6FAFF, 0x201204,
            0x321F06, 0x442C09, 0x563A0B, 0x68470E, 0x7A5410, 0x8D6515, 0xA0761A, 0xB2861E,
            0xC59723, 0xD8A828, 0xE0B743, 0xE8C65E, 0xEFD67A, 0xF7E595, 0xFFF4B0, 0x03100E,
            0x051613, 0x071D18, 0x0A231E, 0x0C2A23, 0x0E3028, 0x14392F, 0x194236, 0x1F4C3C,
            0x245543, 0x2A5E4A, 0x3A6D58, 0x4A7C65, 0x5A8A73, 0x6A9980, 0x7AA88E, 0x081A48,
            0x0C2458, 0x112D69, 0x153779, 0x1A408A, 0x1E4A9A, 0x2A5AA8, 0x366AB6, 0x427AC4,
            0x4E8AD2, 0x5A9AE0, 0x73ACE6, 0x8CBFEC, 0xA6D1F3, 0xBFE4F9, 0xD8F6FF, 0x0A1048,
            0x111E66, 0x192B83, 0x2039A1, 0x3553BB, 0x5779D2, 0x7A9EE8, 0x9CC4FF, 0x280408,
            0x490910, 0x690D18, 0x8A1220, 0xA82734, 0xC54E54, 0xE27574, 0xFF9C94, 0x04220A,
            0x0A3C11, 0x115919, 0x1C7B24, 0x349E35, 0x59C14B, 0x8ADD74, 0xC0F6A4, 0x342604,
            0x574106, 0x7D5F0A, 0xA78511, 0xCAAA21, 0xE7CD3B, 0xF5E571, 0xFFF8B0, 0x341404,
            0x5C2606, 0x853B0A, 0xB35811, 0xD7771F, 0xF19935, 0xFBBC64, 0xFFDE9C, 0x26262C,
            0x45454D, 0x64646E, 0x85858F, 0xA6A6AF, 0xC6C6CD, 0xE2E2E4, 0xFCFCFA, 0x1A0200,
            0x340500, 0x4F0800, 0x6C1000, 0x8B1B00, 0xAA2600, 0xC03F02, 0xD75805, 0xE7720C,
            0xF08E18, 0xFAAA24, 0xFCC34E, 0xFEDC77, 0xFFED9F, 0xFFF6C6, 0xFFFFEC, 0x460600,
            0x961A00, 0xD64E04, 0xF8961C, 0xFFDC6E, 0xF8961C, 0xD64E04, 0x961A00, 0x0A1840,
            0x112456, 0x18306D, 0x203F81, 0x284F93, 0x2B559A, 0x234487, 0x1A3474, 0x140E0C,
            0x1F1612, 0x2A1F17, 0x34271D, 0x3F3022, 0x4A3828, 0x574433, 0x64503E, 0x705C4A,
            0x7D6855, 0x8A7460, 0x96826E, 0xA38F7B, 0xAF9D89, 0xBCAA96, 0xC8B8A4, 0x2A1C08,
            0x453110, 0x614618, 0x7C5B20, 0x987632, 0xB4954E, 0xD0B56A, 0xECD486, 0x4A3820,
            0x654F31, 0x806741, 0x9B7E52, 0xB3976A, 0xC9B289, 0xDECDA9, 0xF4E8C8, 0x200410,
            0x470719, 0x6D0B23, 0x90112F, 0xB2193D, 0xCE2A50, 0xE14D6D, 0xF4708A, 0xFFFFFF,
            0xC0C0C0, 0x808080, 0x404040, 0xE01810, 0x18D420, 0xF4DC10, 0x10DCE8,
        };

        // Rgb as opaque colours.
        public static readonly Color32[] Colors;

        // Per index: a darker index, looked for first in the index's own ramp, for shadows
        // and outlines.
        public static readonly byte[] Darken;

        // Which ramp owns an index (-1 for none).
        public static readonly sbyte[] RampOf;

        static KingsPalette()
        {
            // The derived tables are sized to Count and filled here, so they are complete before
            // any static member can be read.
            Colors = new Color32[Count];
            Darken = new byte[Count];
            RampOf = new sbyte[Count];
            for (int i = 0; i < Count; i++)
            {
                int c = Rgb[i];
                // Shifting and truncating to byte splits 0xRRGGBB into its channels. Alpha is
                // always 255, so transparency comes only from treating index 0 as the key.
                Colors[i] = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
                // Every index starts unowned; the ramp loop below then claims 1..255, leaving only
                // index 0 at -1.
                RampOf[i] = -1;
            }
            for (int r = 0; r < RampCount; r++)
                for (int l = 0; l < RampLength[r]; l++)
                    RampOf[RampStart[r] + l] = (sbyte)r;
            // This must run after RampOf is filled, because it chooses each index's search range
            // by its ramp.
            BuildDarken();
        }

        /// <summary>
        /// Shift binds tighter than &amp;, so this is (Rgb &gt;&gt; 16) &amp; 0xFF. An index
        /// outside 0..255 throws.
        /// </summary>
        public static int R(int index) { return Rgb[index] >> 16 & 0xFF; }
        public static int G(int index) { return Rgb[index] >> 8 & 0xFF; }
        public static int B(int index) { return Rgb[index] & 0xFF; }

        // The ramp's index for a step, clamped to the ramp.
        public static byte RampIndex(int ramp, int step)
        {
            // A step below 0 gives the ramp's first index and a step past the end gives its last:
            // ramp 2 (start 48, length 16) yields 63 at step 20 and 48 at step -3.
            int n = RampLength[ramp];
            return (byte)(RampStart[ramp] + (step < 0 ? 0 : step >= n ? n - 1 : step));
        }

        // The eight team indices 128..135 re-pointed at the player's marker ramp, every other
        // index identity.
        public static byte[] CreateTeamRemap(int player)
        {
            // A new array is made on each call, so the caller owns it; indices outside 128..135
            // map to themselves.
            byte[] remap = new byte[Count];
            for (int i = 0; i < Count; i++) remap[i] = (byte)i;
            int start = RampStart[PlayerRamp[player]];
            // The team span is copied position for position. For player 1 (RampTeamRed, start
            // 136), index 128 becomes 136 and 135 becomes 143, so the shade order is kept.
            for (int k = 0; k < TeamLength; k++) remap[TeamStart + k] = (byte)(start + k);
            return remap;
        }

        // The palette for a tick, with the animated cycles rotated.
        public static void BuildLivePalette(Color32[] live, int tick)
        {
            // `live` must hold at least Count entries; every index outside the cycles is copied
            // straight from Colors.
            Array.Copy(Colors, live, Count);
            for (int c = 0; c < CycleStart.Length; c++)
            {
                int start = CycleStart[c], n = CycleLength[c];
                // Tick 10 on cycle 0 gives 10 / 2 = 5, then 5 % 8 = 5, so slot k shows the colour
                // of slot (k + 5) % 8. On cycle 1 the same tick gives 10 / 3 = 3.
                int shift = (int)(tick / CycleTicks[c] % n);
                // Integer % keeps the sign of a negative tick, so this brings the shift back into
                // 0..n-1 before it is used as an index.
                if (shift < 0) shift += n;
                for (int k = 0; k < n; k++) live[start + k] = Colors[start + (k + shift) % n];
            }
        }

        /// <summary>
        /// Null until Warm runs; once it is set, it is never rebuilt.
        /// </summary>
        static byte[] nearestCube;

        // The nearest palette index through a 32x32x32 table of 5-bit channels, built lazily.
        public static byte Nearest(int r, int g, int b)
        {
            if (nearestCube == null) Warm();
            // Expects channels 0..255, each of which drops its low 3 bits. For example (200, 100,
            // 50) becomes cell (25, 12, 6) at 25*1024 + 12*32 + 6 = 25990, and all colours in one
            // cell share one result.
            return nearestCube[(r >> 3 << 10) | (g >> 3 << 5) | (b >> 3)];
        }

        // Fill the 5-bit cube ahead of its first use.
        public static void Warm()
        {
            if (nearestCube != null) return;
            byte[] cube = new byte[32 * 32 * 32];
            for (int r = 0; r < 32; r++)
                for (int g = 0; g < 32; g++)
                    for (int b = 0; b < 32; b++)
                        cube[(r << 10) | (g << 5) | b] = NearestExact(r * 8 + 4, g * 8 + 4, b * 8 + 4, 1, Count);
            // The table is assigned only after it is fully built, so Nearest never reads a
            // half-filled cube.
            nearestCube = cube;
        }

        // Never returns an animated index.
        public static byte NearestExact(int r, int g, int b, int from, int to)
        {
            // If the range is empty or every index in from..to-1 is skipped, from is returned
            // unchanged.
            int best = from;
            int bestDist = int.MaxValue;
            for (int i = from; i < to; i++)
            {
                // Skips 192..207, both cycles together, because the colour at those indices
                // changes with the tick.
                if (i >= CycleStart[0] && i < CycleStart[1] + CycleLength[1]) continue;
                int dr = R(i) - r;
                int dg = G(i) - g;
                int db = B(i) - b;
                // Squared channel differences weighted 2:4:3 for red, green and blue, so a green
                // mismatch costs the most.
                int distance = 2 * dr * dr + 4 * dg * dg + 3 * db * db;
                // The comparison is strictly less-than, so on a tie the lower index wins.
                if (distance < bestDist)
                {
                    bestDist = distance;
                    best = i;
                }
            }
            return (byte)best;
        }

        static void BuildDarken()
        {
            // The key darkens to itself, so a transparent index stays transparent.
            Darken[Key] = 0;
            for (int i = 1; i < Count; i++)
            {
                // The target colour scales red and green to 45% and blue to 50% in integer
                // arithmetic; for example (200, 100, 50) becomes (90, 45, 25).
                int r = R(i) * 45 / 100;
                int g = G(i) * 45 / 100;
                int b = B(i) * 50 / 100;
                // Never -1 here, since every index from 1 up belongs to a ramp.
                int ramp = RampOf[i];
                byte result;
                // The two animated cycles and the system ramp search the whole palette instead of
                // their own span. NearestExact still rules out the cycle indices, so none of these
                // darkens to an animated index.
                if (ramp == RampFireCycle || ramp == RampEnergyCycle || ramp == RampSystem)
                {
                    result = NearestExact(r, g, b, 1, Count);
                }
                else
                {
                    // All other ramps first search only their own span, so the darker shade stays
                    // in the same ramp.
                    int start = RampStart[ramp];
                    result = NearestExact(r, g, b, start, start + RampLength[ramp]);
                    // If the nearest entry in the ramp is the index itself, it steps one entry
                    // down so that darkening changes the index. The exception is the ramp's first
                    // entry, which has nothing below it.
                    if (result == i && i > start)
                    {
                        result = (byte)(i - 1);
                    }
                    int target = r + g + b;
                    // The in-ramp pick is rejected when its channel sum is more than 60 above the
                    // target's, and the whole palette is searched instead. With the example target
                    // sum of 160, any pick summing over 220 is replaced.
                    if (R(result) + G(result) + B(result) > target + 60)
                    {
                        result = NearestExact(r, g, b, 1, Count);
                    }
                }
                Darken[i] = result;
            }
        }
    }
}
