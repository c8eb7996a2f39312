/*
 * Turns small character-art tables into console icon sprites, each with a dark outline. Get is the
 * only entry point. On its first call it runs Parse over every table and keeps the results, so
 * later calls only index the cached array. Parse maps each character to a palette byte through
 * Colour and places the grid inside a one-pixel border. It then marks every empty pixel that
 * touches a drawn pixel on a side with index 1. The public constants are the positions of the
 * tables, so their order and the table order must change together.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public static class SpaceRtsConsoleIcons
    {
        /// <summary>
        /// Each id is an index into Tables and into the cached icon array. The value, not the name,
        /// picks the picture: Move (0) reads the first table and Plus (18) the last.
        /// </summary>
        public const int Move = 0;
        public const int Stop = 1;
        public const int Attack = 2;
        public const int Patrol = 3;
        public const int Hold = 4;
        public const int Gather = 5;
        public const int ReturnCargo = 6;
        public const int Build = 7;
        public const int BuildAdvanced = 8;
        public const int Repair = 9;
        public const int Cancel = 10;
        public const int Rally = 11;
        public const int UpgradeWeapons = 12;
        public const int UpgradeArmour = 13;
        public const int ResCrystal = 14;
        public const int ResSupply = 15;
        public const int StatWeapon = 16;
        public const int StatArmour = 17;
        public const int Plus = 18;
        /// <summary>
        /// Count sizes the cache and bounds the parse loop. It equals the number of tables, 19, and
        /// an id at or above it makes Get throw IndexOutOfRangeException.
        /// </summary>
        public const int Count = 19;

        /// <summary>
        /// One string array per icon, in id order. Each string is a row and each character a pixel
        /// read by Colour. Rows may differ in length, and '.' leaves a pixel empty.
        /// </summary>
        private static readonly string[][] Tables =
        {
            // Move: the move cursor, diagonal.
            new[]
            {
                "..........W.......",
                "..........WW......",
                "..........WWW.....",
                "WWWWWWWWWWWWWW....",
                "WWWWWWWWWWWWWWW...",
                "wwwwwwwwwwwwwwww..",
                "ggggggggggggggg...",
                "gggggggggggggg....",
                "..........ggg.....",
                "..........gg......",
                "..........g.......",
            },
            // Stop: the stop sign.
            new[]
            {
                "....RRRRRR....",
                "...RRRRRRRR...",
                "..RRRRRRRRRR..",
                ".RRRRRRRRRRRR.",
                "RRRRRRRRRRRRRR",
                "RRWWWWWWWWWWRR",
                "RRwwwwwwwwwwRR",
                "rrrrrrrrrrrrrr",
                ".rrrrrrrrrrrr.",
                "..rrrrrrrrrr..",
                "...rrrrrrrr...",
                "....rrrrrr....",
            },
            // Attack: the targeting reticle.
            new[]
            {
                "......RRRRR......",
                "....RR..W..RR....",
                "...R....W....R...",
                "..R.....W.....R..",
                ".R.............R.",
                ".R.............R.",
                "R.......R.......R",
                "RWWWW..RRR..WWWWR",
                "r.......r.......r",
                ".r.............r.",
                ".r.............r.",
                "..r.....g.....r..",
                "...r....g....r...",
                "....rr..g..rr....",
                "......rrrrr......",
            },
            // Patrol: the back-and-forth arrows.
            new[]
            {
                "....WWWWWWWWW.....",
                "...WWWWWWWWWWW....",
                "..WW.........WW...",
                "..WW........WWWW..",
                "..WW.........WW...",
                "..WW..............",
                "..................",
                "..............gg..",
                "...g..........gg..",
                "..gggg........gg..",
                "...gg.........gg..",
                "....ggggggggggg...",
                ".....ggggggggg....",
            },
            // Hold: the shield.
            new[]
            {
                "WWWWWWWWWWWWW",
                "WwwwwwwwwwwwW",
                "WwwwwwRwwwwwW",
                "WwwwwRRRwwwwW",
                "WwwwwwRwwwwwW",
                "WgwwwwRwwwwgW",
                ".Wgwwwwwwwgg.",
                "..Wgwwwwwgg..",
                "...Wgwwwgg...",
                "....Wgggg....",
                ".....Wgg.....",
                "......g......",
            },
            // Gather: the pickaxe.
            new[]
            {
                "........L.........",
                ".......LCc........",
                ".......LCc....L...",
                "...L...LCc...LCc..",
                "..LCc..LCcc..LCc..",
                "..LCc.LLCCc..LCc..",
                "..LCcLLCCcc.LCcc..",
                "..LCCLCCCccLCCc...",
                "...LCCCCcccCCc....",
                "..ddddddddddddd...",
                ".ddddddddddddddd..",
            },
            // Return cargo: a crystal over a crate.
            new[]
            {
                "......L...........",
                ".....LCc..........",
                ".....LCc..........",
                "..YYYYYYYYYYYYY...",
                "..YyyyyyyyyyyyY...",
                "..YYYYYYYYYYYYY...",
                "..Yy.........yY...",
                "..YyyyyyyyyyyyY...",
                "..Yy.........yY...",
                "..YyyyyyyyyyyyY...",
                "..yyyyyyyyyyyyy...",
            },
            // Build: the building outline.
            new[]
            {
                "BBBBBBBBBBBBBBB",
                "Bbbbbbbbbbbbbbb",
                "Bb.....b......b",
                "Bb.....b......b",
                "Bb.....bbbb..bb",
                "Bb............b",
                "Bbbbb.....bbbbb",
                "Bb............b",
                "Bb.....b......b",
                "Bb.....b......b",
                "Bbbbbbbbbbbbbbb",
            },
            // Advanced build: a stepped structure.
            new[]
            {
                "....BBBBBBBBBBB",
                "....Bbbbbbbbbbb",
                "..BBBBBBBBBBBbb",
                "..Bbbbbbbbbbbbb",
                "BBBBBBBBBBBBBbb",
                "Bbbbbbbbbbbbbbb",
                "Bb.....b.....bb",
                "Bb..bbbbbbb..b.",
                "Bb.....b.....b.",
                "Bbbbbbbbbbbbbb.",
            },
            // Repair: the spanner.
            new[]
            {
                "..WW....WW..",
                "..WW....WW..",
                "..WWW..WWW..",
                "...WWWWWW...",
                "....wwww....",
                ".....gg.....",
                ".....gg.....",
                ".....gg.....",
                ".....gg.....",
                "....gddg....",
                "....gddg....",
                ".....dd.....",
            },
            // Cancel: the X.
            new[]
            {
                "RR.........RR",
                "RRR.......RRR",
                ".RRR.....RRR.",
                "..RRR...RRR..",
                "...RRR.RRR...",
                "....RRRRR....",
                ".....RRR.....",
                "....rrrrr....",
                "...rrr.rrr...",
                "..rrr...rrr..",
                ".rrr.....rrr.",
                "rrr.......rrr",
                "rr.........rr",
            },
            // Rally: the flag on its pole.
            new[]
            {
                "WTTTTTTTTT....",
                "WTTTTTTTTTTT..",
                "WTTTTTTTTTTTT.",
                "WttttttttttT..",
                "Wttttttttt....",
                "W.............",
                "W.............",
                "W.............",
                "W.............",
                "g.............",
                "ggg...........",
            },
            // Weapons: the rifle.
            new[]
            {
                "..........RR....",
                "WWWWWWWWWWWRRR..",
                "wwwwwwwwwwwRRRR.",
                "ggggggggggg.RR..",
                "....dd..........",
                "...ddd..........",
                "..ddd...........",
            },
            // Armour: the chestplate.
            new[]
            {
                "WWWWWWWWWWW",
                "WwwwwwwwwwW",
                "WwgwwwwwgwW",
                "WwwwwwwwwwW",
                "WwwwwwwwwwW",
                "gwwwwwwwwwg",
                ".gwwgwgwwg.",
                "..gwwwwwg..",
                "...ggggg...",
            },
            // Crystal.
            new[]
            {
                "...L...",
                "..LCc..",
                "..LCc..",
                ".LLCcc.",
                ".LCCcc.",
                "..Ccc..",
                "...c...",
            },
            // Supply: a stack of crates.
            new[]
            {
                "..YY...",
                ".YYYYY.",
                ".Yyyyy.",
                ".YYYYY.",
                ".Yyyyy.",
                ".YYYYY.",
                ".yyyyy.",
            },
            // Weapon stat, and armour stat.
            new[]
            {
                "........R",
                "WWWWWWWWR",
                "gggggggg.",
                "..dd.....",
                ".dd......",
            },
            new[]
            {
                "WWWWWWW",
                "WwwwwwW",
                "WwwwwwW",
                "gwwwwwg",
                ".gwwwg.",
                "..ggg..",
            },
            // Plus, for the queue rows.
            new[]
            {
                "..Y..",
                "..Y..",
                "YYYYY",
                "..Y..",
                "..Y..",
            },
        };

        /// <summary>
        /// Filled on the first Get and never rebuilt, so every caller shares the same sprite
        /// objects.
        /// </summary>
        private static SpaceRtsSprite[] icons;

        public static SpaceRtsSprite Get(int id)
        {
            // The first request parses all 19 tables at once rather than only the one asked for.
            if (icons == null)
            {
                icons = new SpaceRtsSprite[Count];
                for (int i = 0; i < Count; i++)
                {
                    icons[i] = Parse(Tables[i]);
                }
            }

            // There is no range check, so a negative id or one of Count or more throws.
            return icons[id];
        }

        /// <summary>
        /// Maps one art character to a palette byte. The pairs 'R'/'r' and 'T'/'t' call
        /// SpaceRtsPalette.RampIndex with the same first argument and different second ones. The
        /// other letter pairs each call one SpaceRtsTiles method with two different values.
        /// </summary>
        private static byte Colour(char c)
        {
            switch (c)
            {
                case 'W': return SpaceRtsTiles.Mt(30);
                case 'w': return SpaceRtsTiles.Mt(24);
                case 'g': return SpaceRtsTiles.Mt(17);
                case 'd': return SpaceRtsTiles.Mt(10);
                case 'R': return SpaceRtsPalette.RampIndex(17, 5);
                case 'r': return SpaceRtsPalette.RampIndex(17, 3);
                case 'Y': return SpaceRtsTiles.Hz(6);
                case 'y': return SpaceRtsTiles.Hz(4);
                case 'L': return SpaceRtsTiles.Cr(13);
                case 'C': return SpaceRtsTiles.Cr(10);
                case 'c': return SpaceRtsTiles.Cr(6);
                case 'B': return SpaceRtsTiles.Gl(7);
                case 'b': return SpaceRtsTiles.Gl(5);
                case 'T': return SpaceRtsPalette.RampIndex(7, 6);
                case 't': return SpaceRtsPalette.RampIndex(7, 4);
                // 'k' gives the same index 1 that Parse writes for the outline, so art can place
                // outline-coloured pixels inside an icon.
                case 'k': return 1;
                // Any other character, '.' included, yields 0, the value the outline pass treats
                // as empty.
                default: return 0;
            }
        }

        /// <summary>
        /// Builds a sprite two pixels wider than the widest row and two taller than the row count,
        /// so the outline has room on every side. For Move, 11 rows of 18 characters give a 20 by
        /// 13 sprite.
        /// </summary>
        private static SpaceRtsSprite Parse(string[] rows)
        {
            // Every icon gets its own one-pixel outline.
            int h = rows.Length;
            int w = 0;
            for (int y = 0; y < h; y++)
            {
                // The width comes from the longest row. Shorter rows leave their right-hand tail
                // at 0, and that edge is outlined like any other.
                w = Math.Max(w, rows[y].Length);
            }

            int outW = w + 2;
            int outH = h + 2;
            // A new byte array starts all zero, so the border and any pixels past a short row
            // begin empty.
            byte[] pixels = new byte[outW * outH];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < rows[y].Length; x++)
                {
                    // The +1 on both axes shifts the art inside the border: row y, column x lands
                    // at (x + 1, y + 1).
                    pixels[(y + 1) * outW + x + 1] = Colour(rows[y][x]);
                }
            }

            // The outline pixels are added to a copy that is tested, so a pixel the
            // outline pass itself filled does not spread it further.
            byte[] result = (byte[])pixels.Clone();
            // The scan covers the border too, which is how the outline can wrap the art's
            // outermost pixels.
            for (int y = 0; y < outH; y++)
            {
                for (int x = 0; x < outW; x++)
                {
                    // Drawn pixels are never overwritten; only empty ones can become outline.
                    if (pixels[y * outW + x] != 0)
                    {
                        continue;
                    }

                    // Only the four side neighbours count, not the diagonals. A lone pixel at
                    // (3,3) gains outline at (2,3), (4,3), (3,2) and (3,4), but not at (2,2). The
                    // bounds checks stop the test from wrapping onto the next row or reading past
                    // the array.
                    bool neighbour = (x > 0 && pixels[y * outW + x - 1] != 0) ||
                                     (x < outW - 1 && pixels[y * outW + x + 1] != 0) ||
                                     (y > 0 && pixels[(y - 1) * outW + x] != 0) ||
                                     (y < outH - 1 && pixels[(y + 1) * outW + x] != 0);
                    if (neighbour)
                    {
                        // Index 1 is the outline colour, the same value 'k' maps to.
                        result[y * outW + x] = 1;
                    }
                }
            }

            // The sprite takes the outlined copy; the pre-outline array is dropped.
            return new SpaceRtsSprite(outW, outH, 0, 0, result);
        }
    }
}
