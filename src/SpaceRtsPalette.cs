/*
 * Holds the 256-color indexed palette as packed 0xRRGGBB values, the ramp tables that group
 * indices into runs, and the lookups built from them. The static constructor unpacks every color
 * into Color32, tags each index with its ramp, and then builds the Darken table, which needs both
 * of those finished first. Nearest-color queries go through NearestExact, either on a chosen index
 * range or through a lazily built 32×32×32 cube behind Nearest, and both leave out index 0 and the
 * two cycling ranges. CreateTeamRemap and BuildLivePalette produce per-player and per-tick
 * variants without changing the base tables.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The 256 indexed colors the art is painted in, and the ramps it plays over.
    /// Every operation over the palette keeps to its own indices:
    /// <see cref="SpaceRtsPrerender.Dither"/> trades banding for a dissolve between two
    /// neighbouring indices, never a new one; CreateTeamRemap is whole-ramp and
    /// index-for-index; and the Darken table is built ON this palette by a deterministic
    /// nearest-color pass.
    /// </summary>
    public static class SpaceRtsPalette
    {
        public const int Count = 256;
        public const byte Key = 0;                 // index 0 is clear
        public const byte Black = 1;               // the black outline

        // Ramps are [start .. start + length - 1].
        public const int RampSpace = 0;
        public const int RampMetal = 1;
        public const int RampRock = 2;
        public const int RampDust = 3;
        public const int RampCrystal = 4;
        public const int RampThalassin = 5;
        public const int RampVeiled = 6;
        public const int RampTeam = 7;             // remapped per player by CreateTeamRemap
        public const int RampTeamRed = 8;
        public const int RampTeamGreen = 9;
        public const int RampTeamYellow = 10;
        public const int RampTeamOrange = 11;
        public const int RampTeamWhite = 12;
        public const int RampFire = 13;
        public const int RampFireCycle = 14;       // cycling
        public const int RampEnergyCycle = 15;     // cycling
        public const int RampConsole = 16;
        public const int RampRedEye = 17;
        public const int RampHazard = 18;
        public const int RampGlass = 19;
        public const int RampSystem = 20;
        public const int RampCount = 21;

        /// <summary>
        /// Parallel to RampLength and indexed by the ramp constants above: entry r is the first
        /// palette index of ramp r, so ramp r covers RampStart[r] .. RampStart[r] + RampLength[r] -
        /// 1, which is how both the constructor's RampOf pass and RampIndex read it.
        /// </summary>
        public static readonly byte[] RampStart = {
            1, RampConsole, 48, 64, 80, 96, 112, TeamStart, 136, 144, 152, 160, 168, 176, 192, 200,
            208, 224, 232, 240, 248,
        };

        /// <summary>
        /// Entry r is the number of steps on ramp r; it bounds RampIndex's clamp, the shading range
        /// the prerenderer uses, and the span BuildDarken searches first.
        /// </summary>
        public static readonly byte[] RampLength = {
            RampEnergyCycle, 32, RampConsole, RampConsole, RampConsole, RampConsole, RampConsole, 8,
            8, 8, 8, 8, 8, RampConsole, 8, 8, RampConsole, 8, 8, 8, 8,
        };

        /// <summary>
        /// The team ramp's fixed place in the palette; CreateTeamRemap rewrites exactly these
        /// TeamLength indices and leaves every other index alone.
        /// </summary>
        public const int TeamStart = 128;
        public const int TeamLength = 8;
        public const int PlayerCount = 6;
        /// <summary>
        /// Player number to the ramp that replaces the team ramp; player 0 maps to RampTeam itself,
        /// so its remap is the identity.
        /// </summary>
        public static readonly int[] PlayerRamp = { 7, 8, 9, RampTeamYellow, RampTeamOrange, RampTeamWhite };

        // Palette-cycled ranges and the ticks each step lasts.
        public static readonly byte[] CycleStart = { 192, 200 };
        public static readonly byte[] CycleLength = { 8, 8 };
        /// <summary>
        /// Ticks per one-step rotation for each cycling range: the first range advances every 2
        /// ticks, the second every 3.
        /// </summary>
        public static readonly int[] CycleTicks = { 2, 3 };

        // The console panel's bevel, entries of the console ramp.
        public const byte ConsoleShadow = 209;
        public const byte ConsoleDark = 212;
        public const byte ConsoleFace = 216;
        public const byte ConsoleLight = 220;
        public const byte ConsoleHighlight = 223;
        // The system ramp: white and three greys, then red, green, yellow and cyan.
        public const byte White = 248;
        public const byte LightGrey = 249;
        public const byte Grey = 250;
        public const byte DarkGrey = 251;
        public const byte SignalRed = 252;
        public const byte SignalGreen = 253;
        public const byte SignalYellow = 254;
        public const byte SignalCyan = 255;

        public static readonly int[] Rgb =
        {
            0xFF00FF, 0x000000, 0x08091F, 0x0B0B25, 0x0E0D2A, 0x111030, 0x141336, 0x161430,
            0x1C193A, 0x221E44, 0x29244F, 0x312B5A, 0x383366, 0x423C71, 0x4C467D, 0x565088,
            0x08090D, 0x0C0D12, 0x101217, 0x14161D, 0x171A22, 0x1B1E27, 0x21242D, 0x272A33,
            0x2C303A, 0x323640, 0x383C46, 0x3F434D, 0x484C55, 0x50545D, 0x585C64, 0x60646C,
            0x696C74, 0x72757C, 0x7B7E83, 0x85878B, 0x8E9093, 0x97999A, 0xA0A2A2, 0xAAABA9,
            0xB3B4B1, 0xBCBDB8, 0xC5C5BF, 0xCECDC6, 0xD6D6CD, 0xDFDED4, 0xE7E6DB, 0xF0EEE2,
            0x0C0914, 0x130E1B, 0x191423, 0x20192A, 0x251F2F, 0x2B2435, 0x302A3A, 0x353141,
            0x393749, 0x3E3E50, 0x434556, 0x494B5C, 0x4E5262, 0x595F6F, 0x656B7D, 0x70788A,
            0x0C0E16, 0x10131D, 0x141723, 0x181C2A, 0x1D2231, 0x232939, 0x282F40, 0x303748,
            0x384050, 0x404858, 0x4C5564, 0x586170, 0x646E7C, 0x77818E, 0x8993A0, 0x9CA6B2,
            0x021410, 0x03221A, 0x042F23, 0x05402E, 0x08533A, 0x0A6646, 0x107C54, 0x159363,
            0x21AA73, 0x34C184, 0x46D896, 0x6CE5AC, 0x91F2C1, 0xB2F9D3, 0xCEFCE2, 0xEAFFF0,
            0x060E20, 0x08162F, 0x0B1E3E, 0x0E284F, 0x113460, 0x144072, 0x1A5083, 0x216094,
            0x2C71A3, 0x3C84B2, 0x4C96C0, 0x6AABCE, 0x87C0DB, 0xA4D2E7, 0xC0E2F0, 0xDCF2FA,
            0x0A0410, 0x110719, 0x180A22, 0x210F2C, 0x2A1437, 0x341A42, 0x40224F, 0x4C2A5C,
            0x593469, 0x663F76, 0x744A84, 0x845992, 0x9468A1, 0xA57AB0, 0xB68FBF, 0xC8A4CE,
            0x080C34, 0x101C5B, 0x192E82, 0x2646AB, 0x3C64CF, 0x5C89ED, 0x8AAFF9, 0xBCD6FF,
            0x2C0406, 0x510A0B, 0x761110, 0x9F1C17, 0xC33324, 0xE25439, 0xF38365, 0xFFB89A,
            0x04220A, 0x0A3C11, 0x115919, 0x1C7B24, 0x349E35, 0x59C14B, 0x8ADD74, 0xC0F6A4,
            0x342604, 0x574106, 0x7D5F0A, 0xA78511, 0xCAAA21, 0xE7CD3B, 0xF5E571, 0xFFF8B0,
            0x341404, 0x5C2606, 0x853B0A, 0xB35811, 0xD7771F, 0xF19935, 0xFBBC64, 0xFFDE9C,
            0x26262C, 0x45454D, 0x64646E, 0x85858F, 0xA6A6AF, 0xC6C6CD, 0xE2E2E4, 0xFCFCFA,
            0x1A0200, 0x340500, 0x4F0800, 0x6C1000, 0x8B1B00, 0xAA2600, 0xC03F02, 0xD75805,
            0xE7720C, 0xF08E18, 0xFAAA24, 0xFCC34E, 0xFEDC77, 0xFFED9F, 0xFFF6C6, 0xFFFFEC,
            0x460600, 0x961A00, 0xD64E04, 0xF8961C, 0xFFDC6E, 0xF8961C, 0xD64E04, 0x961A00,
            0x10246E, 0x2456C4, 0x569CFC, 0xB0DAFF, 0xF0FAFF, 0xB0DAFF, 0x569CFC, 0x2456C4,
            0x0A0D0E, 0x101516, 0x171E1E, 0x1F2827, 0x283332, 0x323E3C, 0x3F4C49, 0x4C5956,
            0x5A6862, 0x69776F, 0x78867C, 0x8A978A, 0x9BA899, 0xAEB9A9, 0xC2CCBA, 0xD6DECC,
            0x220006, 0x470108, 0x6D040B, 0x9B0C10, 0xC41D18, 0xE73725, 0xF66F55, 0xFFB090,
            0x1A1400, 0x3A2D00, 0x5D4901, 0x886B06, 0xB18F0F, 0xD7B51E, 0xEDD450, 0xFFF28E,
            0x040A1A, 0x091731, 0x0F264A, 0x193D6A, 0x2C5A8D, 0x477FB4, 0x7BADD9, 0xB6DEFC,
            0xFFFFFF, 0xC0C0C0, 0x808080, 0x404040, 0xE01810, 0x18D420, 0xF4DC10, 0x10DCE8,
        };

        /// <summary>
        /// Colors is Rgb unpacked with full alpha; Darken maps each index to a darker one and keeps
        /// Key at Key.
        /// </summary>
        public static readonly Color32[] Colors;
        public static readonly byte[] Darken;
        public static readonly sbyte[] RampOf;     // the ramp an index belongs to, or -1
        /// <summary>
        /// Null until Warm runs; Nearest calls Warm on first use.
        /// </summary>
        private static byte[] nearestCube;

        /// <summary>
        /// Field initializers, Rgb included, have already run when this body starts. Every index is
        /// first marked as outside any ramp (-1), then each ramp writes its own id over its span;
        /// BuildDarken comes last because it reads RampOf and the ramp tables.
        /// </summary>
        static SpaceRtsPalette()
        {
            Colors = new Color32[Count];
            Darken = new byte[Count];
            RampOf = new sbyte[Count];
            for (int i = 0; i < Count; i++)
            {
                int rgb = Rgb[i];
                Colors[i] = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
                RampOf[i] = -1;
            }
            for (int ramp = 0; ramp < RampCount; ramp++)
            {
                for (int step = 0; step < RampLength[ramp]; step++)
                {
                    RampOf[RampStart[ramp] + step] = (sbyte)ramp;
                }
            }
            BuildDarken();
        }

        /// <summary>
        /// R, G and B each take one 8-bit channel from the packed color; 0x123456 gives 18, 52 and
        /// 86.
        /// </summary>
        public static int R(int index)
        {
            return (Rgb[index] >> 16) & 255;
        }

        public static int G(int index)
        {
            return (Rgb[index] >> 8) & 255;
        }

        public static int B(int index)
        {
            return Rgb[index] & 255;
        }

        /// <summary>The index of [step] on [ramp], clamped to the ramp.</summary>
        public static byte RampIndex(int ramp, int step)
        {
            // Steps past either end stick to that end: on a ramp of 8 starting at 136, step -3
            // gives 136 and step 10 gives 143.
            int length = RampLength[ramp];
            if (step < 0)
            {
                step = 0;
            }
            else if (step >= length)
            {
                step = length - 1;
            }
            return (byte)(RampStart[ramp] + step);
        }

        /// <summary>An identity remap whose team ramp points at [player]'s ramp.</summary>
        public static byte[] CreateTeamRemap(int player)
        {
            // Starts as the identity so every index outside the team ramp passes through
            // unchanged.
            byte[] remap = new byte[Count];
            for (int i = 0; i < Count; i++)
            {
                remap[i] = (byte)i;
            }
            // Player 1 uses ramp 8 starting at 136, so indices 128..135 become 136..143 and index
            // 130 turns into 138. A player number outside PlayerRamp's six entries throws.
            int start = RampStart[PlayerRamp[player]];
            for (int i = 0; i < TeamLength; i++)
            {
                remap[TeamStart + i] = (byte)(start + i);
            }
            return remap;
        }

        /// <summary>Copy the palette into [live] with the cycling ranges rotated for [tick].</summary>
        public static void BuildLivePalette(Color32[] live, int tick)
        {
            // [live] must hold at least Count entries; the base colors are copied first so only
            // the cycling spans differ from Colors.
            Array.Copy(Colors, live, Count);
            for (int cycle = 0; cycle < CycleStart.Length; cycle++)
            {
                int start = CycleStart[cycle];
                int length = CycleLength[cycle];
                // Tick 7 on the first cycle gives 7 / 2 = 3 and 3 % 8 = 3, so live[192] shows
                // Colors[195] and live[199] shows Colors[194]. A negative tick leaves a negative
                // remainder, which the next step brings back into [0, length).
                int shift = tick / CycleTicks[cycle] % length;
                if (shift < 0)
                {
                    shift += length;
                }
                for (int i = 0; i < length; i++)
                {
                    live[start + i] = Colors[start + (i + shift) % length];
                }
            }
        }

        /// <summary>The nearest palette index to an RGB color, looked up on a 32-level cube.</summary>
        public static byte Nearest(int r, int g, int b)
        {
            if (nearestCube == null)
            {
                Warm();
            }
            // Each channel keeps its top five bits: r 200, g 100, b 50 become 25, 12 and 6, giving
            // cell 25 << 10 | 12 << 5 | 6 = 25990. Channels in 0..255 keep the index inside the
            // 32768 cells.
            return nearestCube[(r >> 3) << 10 | (g >> 3) << 5 | (b >> 3)];
        }

        /// <summary>Build the lookup cube behind <see cref="Nearest"/>.</summary>
        public static void Warm()
        {
            if (nearestCube != null)
            {
                return;
            }
            byte[] cube = new byte[32768];
            for (int r = 0; r < 32; r++)
            {
                for (int g = 0; g < 32; g++)
                {
                    for (int b = 0; b < 32; b++)
                    {
                        // Each cell is matched at its center value, channel step * 8 + 4, and the
                        // search starts at 1 so Key is never returned.
                        cube[r << 10 | g << 5 | b] = NearestExact(r * 8 + 4, g * 8 + 4, b * 8 + 4, 1, Count);
                    }
                }
            }
            // The cube is published only once every cell is filled.
            nearestCube = cube;
        }

        /// <summary>
        /// The nearest index in [from, to) by weighted RGB distance, skipping the cycling ranges.
        /// </summary>
        public static byte NearestExact(int r, int g, int b, int from, int to)
        {
            // Starts at [from], so if every index in the range is skipped, [from] itself comes
            // back.
            int best = from;
            int bestDistance = int.MaxValue;
            for (int i = from; i < to; i++)
            {
                // Skips 192 up to 207, from the first cycle's start to the end of the second, so a
                // rotating color is never picked as a fixed match.
                if (i >= CycleStart[0] && i < CycleStart[1] + CycleLength[1])
                {
                    continue;
                }
                int dr = R(i) - r;
                int dg = G(i) - g;
                int db = B(i) - b;
                // Squared channel differences weighted 2, 4 and 3 for red, green and blue; ties
                // keep the lower index because only a strictly smaller distance replaces the best.
                int distance = 2 * dr * dr + 4 * dg * dg + 3 * db * db;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return (byte)best;
        }

        // Each index darkened, looked up on its own ramp where that stays dark enough,
        // otherwise on the whole palette.
        private static void BuildDarken()
        {
            // Key stays Key so a clear pixel never turns into a color.
            Darken[Key] = Key;
            for (int i = 1; i < Count; i++)
            {
                // The target is red and green at 45% and blue at 50%, truncated: a red of 200
                // becomes 90.
                int r = R(i) * 45 / 100;
                int g = G(i) * 45 / 100;
                int b = B(i) * 50 / 100;
                int ramp = RampOf[i];
                byte dark;
                // Ramps other than the two cycling ones and the system ramp are searched first
                // only on their own span, so a shade stays on its ramp where it can.
                if (ramp != RampFireCycle && ramp != RampEnergyCycle && ramp != RampSystem)
                {
                    int start = RampStart[ramp];
                    dark = NearestExact(r, g, b, start, start + RampLength[ramp]);
                    // If the darkened target still matches the same index, the entry one step
                    // lower on the ramp is taken instead, so the result moves down unless i is the
                    // ramp's first entry.
                    if (dark == i && i > start)
                    {
                        dark = (byte)(i - 1);
                    }
                    // When the ramp's choice is more than 60 brighter than the target by summed
                    // channels, the whole palette is searched instead; a target sum of 150 rejects
                    // any candidate above 210.
                    if (R(dark) + G(dark) + B(dark) > r + g + b + 60)
                    {
                        dark = NearestExact(r, g, b, 1, Count);
                    }
                }
                else
                {
                    // Cycling and system entries go straight to a whole-palette search, which
                    // itself skips the cycling spans.
                    dark = NearestExact(r, g, b, 1, Count);
                }
                Darken[i] = dark;
            }
        }
    }
}
