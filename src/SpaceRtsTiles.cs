/*
 * Colours terrain pixels from world pixel coordinates and integer seeds, with no stored state, so
 * every call for the same pixel returns the same palette index in any order. Texture sends a
 * terrain index to a per-terrain painter. Each painter takes the pixel's position inside its
 * 16-pixel tile and a per-tile Variant, and layers streaks, Stone pebbles and hashed specks on a
 * base shade. Metal instead works on 32-pixel panels whose hashed kind picks a sub-painter. InMask
 * decides which pixels of a tile a layer covers from its corner bits, while FaceHeight,
 * FaceColour, Rim and StepDown give the cliff faces and edge pixels between layers.
 */
using System;

namespace InternetCafeIdle
{
    /// Procedural ground textures, cliff faces and rims for the terrain tiles, all driven by seeded hashes so every world pixel is stable.
    public static class SpaceRtsTiles
    {
        public const int TileSize = 16;
        public const int TerrainCount = 6;
        public const int MaxFace = 16;

        public static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>
        /// Each helper maps a shade position to a palette index on one fixed ramp, so painters can
        /// work in shade numbers.
        /// </summary>
        public static byte Mt(int s) => SpaceRtsPalette.RampIndex(1, s);
        public static byte Rk(int s) => SpaceRtsPalette.RampIndex(2, s);
        public static byte Du(int s) => SpaceRtsPalette.RampIndex(3, s);
        public static byte Cr(int s) => SpaceRtsPalette.RampIndex(4, s);
        public static byte Sp(int s) => SpaceRtsPalette.RampIndex(0, s);
        public static byte Hz(int s) => SpaceRtsPalette.RampIndex(18, s);
        public static byte Gl(int s) => SpaceRtsPalette.RampIndex(19, s);

        /// <summary>
        /// Multiplies coordinates and salt by large odd constants (wrapping on overflow in the
        /// default unchecked context), then xor-shifts and multiplies to spread the bits; different
        /// salts give independent streams for the same coordinates.
        /// </summary>
        public static uint Hash(int x, int y, int salt)
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + salt * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177u;
            return h ^ (h >> 16);
        }

        public static byte MinimapColour(SpaceRtsTerrain t)
        {
            switch (t)
            {
                case SpaceRtsTerrain.Dust: return Du(6);
                case SpaceRtsTerrain.Crystal: return Rk(3);
                case SpaceRtsTerrain.Rock: return Rk(5);
                case SpaceRtsTerrain.Metal: return Mt(16);
                case SpaceRtsTerrain.Highland: return Rk(11);
                default: return Sp(3);
            }
        }

        /// <summary>
        /// Indices 1 to 3 are the ones Texture paints as dust, crystal ground and rock.
        /// </summary>
        public static bool IsNatural(int t) => t == 1 || t == 2 || t == 3;

        /// bits holds one flag per tile corner (1 top-left, 2 top-right, 4 bottom-left, 8 bottom-right). Hard masks cut a diagonal corner; soft masks blend the corners bilinearly against a hashed threshold.
        public static bool InMask(int bits, int lx, int ly, bool hard, int worldX, int worldY, int layer)
        {
            // Empty and full masks return before any hashing.
            if (bits == 0)
            {
                return false;
            }
            if (bits == 15)
            {
                return true;
            }
            if (hard)
            {
                // Quadrant 0..3 lines up with the corner bits 1, 2, 4, 8; quadrant ^ 1 is the
                // horizontal neighbour corner and ^ 2 the vertical one. dx and dy run 0 at the
                // tile's centre lines to 7 at its edge.
                bool right = lx >= 8;
                bool bottom = ly >= 8;
                int quadrant = (right ? 1 : 0) | (bottom ? 2 : 0);
                bool own = (bits & (1 << quadrant)) != 0;
                bool sideX = (bits & (1 << (quadrant ^ 1))) != 0;
                bool sideY = (bits & (1 << (quadrant ^ 2))) != 0;
                int dx = right ? lx - 8 : 7 - lx;
                int dy = bottom ? ly - 8 : 7 - ly;
                // A set corner stays full unless both neighbouring corners are clear, in which
                // case the triangle near the centre is cut off: with bits 1 only, pixel (6,6) has
                // dx + dy = 2 and is out, while (0,0) has 14 and is in.
                if (own)
                {
                    return sideX || sideY || dx + dy >= 4;
                }
                // A clear corner is filled only when both its neighbours are set, closing the
                // inner notch of an L of three corners: bits 6 fills pixel (7,7) where dx + dy =
                // 0.
                return sideX && sideY && dx + dy <= 3;
            }
            // fx and fy are doubled pixel centres 1..31, so weight is a bilinear blend out of 1024
            // and 512 is the halfway line. With bits 3 (top corners), row 0 gives 992 and row 15
            // gives 32.
            int fx = 2 * lx + 1;
            int fy = 2 * ly + 1;
            int tl = bits & 1;
            int tr = (bits >> 1) & 1;
            int bl = (bits >> 2) & 1;
            int br = (bits >> 3) & 1;
            int weight = (32 - fx) * (32 - fy) * tl + fx * (32 - fy) * tr + (32 - fx) * fy * bl + fx * fy * br;
            // The shift gives each tile one of four offsets (0, 8, 16, 24) into the noise so
            // neighbouring edges differ; the two terms are blocky at 2- and 4-pixel scale and sum
            // to -5..5, moving the threshold between 342 and 682.
            int shift = ((int)Hash(worldX >> 4, worldY >> 4, 29) & 3) * 8;
            int noise = (int)(Hash(((worldX & 15) >> 1) + shift, (worldY & 15) >> 1, 31 + layer) % 7u) - 3;
            noise += (int)(Hash(((worldX & 15) >> 2) + shift, (worldY & 15) >> 2, 47 + layer) % 5u) - 2;
            return weight > 512 + noise * 34;
        }

        /// <summary>
        /// Hashes the 16-pixel tile coordinates, so every pixel of a tile gets the same variant in
        /// 0..count-1.
        /// </summary>
        public static int Variant(int x, int y, int salt, int count) => (int)(Hash(x >> 4, y >> 4, salt) % (uint)count);

        public static byte Texture(int t, int x, int y)
        {
            switch (t)
            {
                case 1: return DustTexture(x, y);
                case 2: return CrystalGroundTexture(x, y);
                case 3: return RockTexture(x, y);
                case 4: return MetalTexture(x, y);
                case 5: return HighlandTexture(x, y);
                default: return VoidTexture(x, y);
            }
        }

        public static byte VoidTexture(int x, int y)
        {
            // The variant times 16 becomes an x offset into the hash, giving each of the eight
            // variants its own scatter of stars.
            int v = Variant(x, y, 1, 8) * 16;
            int lx = x & 15, ly = y & 15;
            // Variants 0 and 3 (v of 0 or 48) add a plus-shaped star centred at (7,6).
            if (v == 0 || v == 48)
            {
                if (lx == 7 && ly == 6)
                {
                    return 248;
                }
                if (((lx == 6 || lx == 8) && ly == 6) || (lx == 7 && (ly == 5 || ly == 7)))
                {
                    return Sp(9);
                }
            }
            uint h = Hash(lx + v, ly, 2);
            // Tested rarest first, so a pixel matching several moduli takes the rarest colour.
            if (h % 509u == 0u)
            {
                return 249;
            }
            if (h % 113u == 0u)
            {
                return Sp(11);
            }
            if (h % 89u == 0u)
            {
                return Sp(7);
            }
            return Sp(1);
        }

        public static byte DustTexture(int x, int y)
        {
            int v = Variant(x, y, 3, 6);
            int lx = x & 15, ly = y & 15;
            // Shifting rows by v & 3 moves the 4-row streak bands per variant; a quarter of the
            // bands draw a light line on their second row and a darker one on their third, shifted
            // one pixel right. Start is 0..8 and length 4..8, and pixels past column 15 are
            // clipped by the tile.
            int row = ly + (v & 3);
            uint streak = Hash(row >> 2, v, 9);
            if (streak % 4u == 0u)
            {
                int start = (int)((streak >> 4) % 9u);
                int len = 4 + (int)((streak >> 8) % 5u);
                if ((row & 3) == 1 && lx >= start && lx < start + len)
                {
                    return Du(8);
                }
                if ((row & 3) == 2 && lx > start && lx <= start + len)
                {
                    return Du(4);
                }
            }
            // With maxRadius 1 every stone is a two-pixel pebble, so StoneAt returns 4 for its
            // left pixel and 2 for its right.
            int stone = Stone(lx, ly, 8, 4 + v * 16, 2, 1);
            if (stone != 0)
            {
                if (stone == -1)
                {
                    return Du(4);
                }
                if (stone >= 4)
                {
                    return Du(9);
                }
                return stone == 3 ? Du(7) : Du(5);
            }
            // Out of 89 buckets, three give Du(5) and two give Du(7); the rest is plain dust.
            uint speck = Hash(lx, ly, 5 + v) % 89u;
            if (speck < 3u)
            {
                return Du(5);
            }
            if (speck < 5u)
            {
                return Du(7);
            }
            return Du(6);
        }

        /// the stone face at (lx, ly), -1 for its shadow just right of or below it, 0 for bare ground
        static int Stone(int lx, int ly, int cell, int salt, int chancePer10, int maxRadius)
        {
            int hit = StoneAt(lx, ly, cell, salt, chancePer10, maxRadius);
            if (hit != 0)
            {
                return hit;
            }
            // Only the left and upper neighbours are checked, so shadows fall right and below; the
            // lx and ly guards keep lookups inside this tile's cells.
            if ((lx > 0 && StoneAt(lx - 1, ly, cell, salt, chancePer10, maxRadius) != 0) ||
                (ly > 0 && StoneAt(lx, ly - 1, cell, salt, chancePer10, maxRadius) != 0))
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Each cell of cell by cell pixels holds at most one stone, present in chancePer10 out of
        /// 10 cells. Separate bit ranges of one hash choose the radius and the offset. ry is about
        /// two thirds of rx: rx 2 gives ry 1, rx 3 gives 2.
        /// </summary>
        static int StoneAt(int lx, int ly, int cell, int salt, int chancePer10, int maxRadius)
        {
            int cx = lx / cell, cy = ly / cell;
            uint h = Hash(cx, cy, salt);
            if (h % 10u >= (uint)chancePer10)
            {
                return 0;
            }
            int rx = 1 + (int)((h >> 4) % (uint)maxRadius);
            int ry = Math.Max(1, (2 * rx + 1) / 3);
            int spanX = cell - 2 * rx - 1;
            int spanY = cell - 2 * ry - 1;
            // The centre is offset so the stone fits inside its cell: with cell 8 and rx 2, spanX
            // is 3, so ox lies 2..4 into the cell and the stone stays within columns 0..6.
            int ox = cx * cell + rx + (spanX > 0 ? (int)((h >> 8) % (uint)spanX) : 0);
            int oy = cy * cell + ry + (spanY > 0 ? (int)((h >> 14) % (uint)spanY) : 0);
            int dx = lx - ox, dy = ly - oy;
            // A radius-1 stone is a horizontal pair: 4 at the centre, 2 one pixel right.
            if (rx == 1)
            {
                if (dy != 0 || (dx != 0 && dx != 1))
                {
                    return 0;
                }
                return dx != 0 ? 2 : 4;
            }
            int ax = Math.Abs(dx), ay = Math.Abs(dy);
            // Keeps a diamond-trimmed rectangle; the rx + ry - 1 bound clips its corners.
            if (ax > rx || ay > ry || ax + ay > rx + ry - 1)
            {
                return 0;
            }
            // Codes rank shade positions: 5 on the top and upper-left rim, 1 on the bottom and
            // right rim, and inside 4 above the anti-diagonal, 3 on it and 2 below, so adding a
            // ramp base shades the stone from top-left to bottom-right.
            if (dy == -ry || (dy < 0 && dx == -rx + ay))
            {
                return 5;
            }
            if (dy == ry || dx == rx - ay)
            {
                return 1;
            }
            if (dx + dy >= 0)
            {
                return dx + dy != 0 ? 2 : 3;
            }
            return 4;
        }

        public static byte RockTexture(int x, int y)
        {
            int v = Variant(x, y, 21, 6);
            int lx = x & 15, ly = y & 15;
            // Seven in ten cells hold a stone up to radius 2; faces map to Rk(4)..Rk(8) and bare
            // ground is mostly Rk(5), with one bucket of 19 each for Rk(3) and Rk(6).
            int stone = Stone(lx, ly, 8, 21 + v * 16, 7, 2);
            if (stone == -1)
            {
                return Rk(2);
            }
            if (stone > 0)
            {
                return Rk(3 + stone);
            }
            switch (Hash(lx, ly, 22 + v) % 19u)
            {
                case 1: return Rk(6);
                case 0: return Rk(3);
                default: return Rk(5);
            }
        }

        public static byte CrystalGroundTexture(int x, int y)
        {
            int v = Variant(x, y, 23, 6);
            int lx = x & 15, ly = y & 15;
            int stone = Stone(lx, ly, 8, 23 + v * 16, 5, 2);
            if (stone == -1)
            {
                return Rk(0);
            }
            if (stone > 0)
            {
                if (stone >= 4)
                {
                    return Rk(5);
                }
                return stone == 3 ? Rk(4) : Rk(3);
            }
            uint h = Hash(lx, ly, 24 + v);
            // One residue of 211 gives Cr(11) and three more give Cr(4).
            if (h % 211u == 0u)
            {
                return Cr(11);
            }
            if (h % 211u < 4u)
            {
                return Cr(4);
            }
            // This test uses the same hash the next check applies to the pixel below, so a Cr(5)
            // pixel gets Cr(10) directly above it unless that pixel took an earlier branch; ly <
            // 15 keeps the pair inside the tile.
            if (ly < 15 && Hash(lx, ly + 1, 25 + v) % 149u == 0u)
            {
                return Cr(10);
            }
            if (Hash(lx, ly, 25 + v) % 149u == 0u)
            {
                return Cr(5);
            }
            return h % 7u != 0u ? Rk(2) : Rk(3);
        }

        public static byte HighlandTexture(int x, int y)
        {
            int v = Variant(x, y, 41, 6);
            int lx = x & 15, ly = y & 15;
            if (v == 0)
            {
                // With v fixed at 0 this hash is a constant, so every variant-0 tile gets the same
                // crack: column 4..9, top row 2..5, nine rows long.
                uint crack = Hash(v, 1, 42);
                int crackX = (int)((crack >> 4) % 6u) + 4;
                int crackTop = (int)((crack >> 8) % 4u) + 2;
                int j = ly - crackTop;
                if (j >= 0 && j < 9)
                {
                    // zig runs 0,1,2,3,2,1,0,1,2 for j = 0..8, giving a zigzag with a lighter
                    // pixel right of each dark crack pixel.
                    int zig = j / 3 % 2 == 0 ? j % 3 : 3 - j % 3;
                    int col = crackX + (v == 0 ? zig : -zig);
                    if (lx == col)
                    {
                        return Rk(6);
                    }
                    if (lx == col + 1)
                    {
                        return Rk(13);
                    }
                }
            }
            // The same band streaks as dust, but with start 0..7 and length 5..10.
            int row = ly + (v & 3);
            uint streak = Hash(row >> 2, v, 44);
            if (streak % 4u == 0u)
            {
                int start = (int)((streak >> 4) % 8u);
                int len = 5 + (int)((streak >> 8) % 6u);
                if ((row & 3) == 1 && lx >= start && lx < start + len)
                {
                    return Rk(13);
                }
                if ((row & 3) == 2 && lx > start && lx <= start + len)
                {
                    return Rk(8);
                }
            }
            int stone = Stone(lx, ly, 8, 41 + v * 16, 2, 2);
            if (stone == -1)
            {
                return Rk(8);
            }
            if (stone > 0)
            {
                return Rk(8 + stone);
            }
            // Bucket 0 of 43 gives Rk(7) only left of column 15; at column 15 it falls to the
            // default Rk(11).
            uint speck = Hash(lx, ly, 43 + v) % 43u;
            if (speck == 0u && lx < 15)
            {
                return Rk(7);
            }
            switch (speck)
            {
                case 2: return Rk(10);
                case 1: return Rk(12);
                default: return Rk(11);
            }
        }

        public static byte MetalTexture(int x, int y)
        {
            // Panels are 32 pixels, two tiles wide, and ignore Variant; kind is 0..15 and tone
            // 13..15, and every shade is relative to tone.
            int lx = x & 31, ly = y & 31;
            uint panel = Hash(x >> 5, y >> 5, 61);
            int kind = (int)(panel % 16u);
            int tone = 13 + (int)((panel >> 8) % 3u);
            // The dark far seam is tested before the light near edge, so corner pixels like (31,0)
            // come out dark.
            if (lx == 31 || ly == 31)
            {
                return Mt(6);
            }
            if (lx == 0 || ly == 0)
            {
                return Mt(tone + 5);
            }
            // Kinds 7 and 8 split the panel into quarters with a dark line at 15 and a light one
            // at 16.
            if (kind == 7 || kind == 8)
            {
                if (lx == 15 || ly == 15)
                {
                    return Mt(8);
                }
                if (lx == 16 || ly == 16)
                {
                    return Mt(tone + 4);
                }
            }
            // Light rivets at the four points 2 or 28 each get a darker pixel one step down-right.
            if ((lx == 2 || lx == 28) && (ly == 2 || ly == 28))
            {
                return Mt(tone + 9);
            }
            if ((lx == 3 || lx == 29) && (ly == 3 || ly == 29))
            {
                return Mt(tone - 6);
            }
            switch (kind)
            {
                case 9:
                case 10:
                    return Vent(lx, ly, tone, kind == 10);
                case 11:
                    return Hazard(lx, ly, tone);
                case 12:
                    return LitPanel(lx, ly, tone, panel);
                case 13:
                    return Grate(lx, ly, tone);
                case 14:
                    return Scuffed(x, y, lx, ly, tone);
                case 5:
                    return Hatch(lx, ly, tone);
                // Kinds without a sub-painter are plain tone with one darker speck per 61 hash
                // buckets.
                default:
                    return Hash(lx, ly, 62 + kind) % 61u != 0u ? Mt(tone) : Mt(tone - 2);
            }
        }

        /// <summary>
        /// An inset box over columns 6..25 and rows 8..23, dark on its top and left edges and light
        /// on its bottom and right, filled with slats repeating every three pixels along rows, or
        /// along columns when vertical.
        /// </summary>
        static byte Vent(int px, int py, int tone, bool vertical)
        {
            if (px < 6 || px > 25 || py < 8 || py > 23)
            {
                return Mt(tone);
            }
            if (px == 6 || py == 8)
            {
                return Mt(tone - 6);
            }
            if (px == 25 || py == 23)
            {
                return Mt(tone + 5);
            }
            switch (((vertical ? px : py) - 1) % 3)
            {
                case 1: return Mt(8);
                case 0: return Mt(3);
                default: return Mt(tone - 2);
            }
        }

        /// <summary>
        /// Rows 4..10 form a band whose stripes alternate every four pixels along the diagonal,
        /// since (px + py) &gt;&gt; 2 changes there.
        /// </summary>
        static byte Hazard(int px, int py, int tone)
        {
            if (py < 4 || py > 10)
            {
                return Mt(tone);
            }
            if (py == 4)
            {
                return Mt(5);
            }
            if (py == 10)
            {
                return Mt(tone + 4);
            }
            return (((px + py) >> 2) & 1) != 0 ? Mt(4) : Hz(5);
        }

        /// <summary>
        /// A recessed window over columns 9..22 and rows 11..20 with a bright row at 13 and a
        /// darker lower half. Two indicator pixels at row 24 use Cr(10) when (pid &gt;&gt; 20) % 3
        /// is nonzero, two panels in three, and a ramp-17 shade otherwise.
        /// </summary>
        static byte LitPanel(int px, int py, int tone, uint pid)
        {
            if (px >= 9 && px <= 22 && py >= 11 && py <= 20)
            {
                if (px == 9 || py == 11)
                {
                    return Mt(tone - 7);
                }
                if (px == 22 || py == 20)
                {
                    return Mt(tone + 6);
                }
                if (py == 13)
                {
                    return Gl(7);
                }
                return py >= 16 ? Gl(4) : Gl(5);
            }
            if (py == 24 && (px == 11 || px == 14))
            {
                return (pid >> 20) % 3u != 0u ? Cr(10) : SpaceRtsPalette.RampIndex(17, 5);
            }
            return Mt(tone);
        }

        static byte Grate(int px, int py, int tone)
        {
            if (px < 4 || px > 27 || py < 4 || py > 27)
            {
                return Mt(tone);
            }
            if (px == 4 || py == 4)
            {
                return Mt(tone - 7);
            }
            if (px == 27 || py == 27)
            {
                return Mt(tone + 5);
            }
            // Bars fall on every fourth pixel from 8; the column bar is tested first, so crossings
            // take its shade, and the holes between are Mt(2).
            if (((px - 5) & 3) == 3)
            {
                return Mt(tone + 2);
            }
            if (((py - 5) & 3) == 3)
            {
                return Mt(tone - 1);
            }
            return Mt(2);
        }

        static byte Scuffed(int x, int y, int px, int py, int tone)
        {
            int d = px - py;
            // A band of 11 diagonals around px == py; Bayer below 4 picks 4 of every 16 world
            // positions, so about a quarter of the band is darker.
            if (d > -6 && d < 6 && Bayer[(y & 3) << 2 | (x & 3)] < 4)
            {
                return Mt(tone - 3);
            }
            return Mt(tone);
        }

        static byte Hatch(int px, int py, int tone)
        {
            if (px < 8 || px > 23 || py < 8 || py > 23)
            {
                return Mt(tone);
            }
            // The four corners of the bevelled 16-pixel hatch stay plain so it looks rounded; rows
            // 15 and 16 over columns 12..19 draw a handle, light over dark.
            if ((px == 8 || px == 23) && (py == 8 || py == 23))
            {
                return Mt(tone);
            }
            if (px == 8 || py == 8)
            {
                return Mt(tone - 6);
            }
            if (px == 23 || py == 23)
            {
                return Mt(tone + 5);
            }
            if (py == 15 && px >= 12 && px <= 19)
            {
                return Mt(tone + 7);
            }
            if (py == 16 && px >= 12 && px <= 19)
            {
                return Mt(tone - 5);
            }
            return Mt(tone - 1);
        }

        /// <summary>
        /// Steps every two columns inside a tile, and the per-tile shift of 0..3 times 8 keeps
        /// adjacent tiles from repeating, as in InMask's noise.
        /// </summary>
        public static uint ColumnHash(int x, int salt)
        {
            int shift = (int)Hash(x >> 4, 0, salt + 1) & 3;
            return Hash(((x & 15) >> 1) + shift * 8, 0, salt);
        }

        public static int FaceHeight(int upper, int lower, int x)
        {
            // Highland faces are 13..15 rows whatever lies below; over layer 0 others are 6..9
            // rows, or 10 for layer 4, otherwise 0 or 2.
            if (upper == 5)
            {
                return 13 + (int)(ColumnHash(x, 77) % 3u);
            }
            if (lower == 0)
            {
                return upper != 4 ? 6 + (int)(ColumnHash(x, 55) % 4u) : 10;
            }
            return upper != 4 ? 0 : 2;
        }

        /// <summary>
        /// Base shade for each of the four column bands of a highland face.
        /// </summary>
        static readonly int[] HighlandFaceTone = { 10, 8, 7, 4 };

        /// colour of row r (0 at the top) of a cliff face h rows tall; 0 leaves the pixel transparent
        public static byte FaceColour(int upper, int lower, int x, int y, int r, int h)
        {
            if (upper == 4)
            {
                // Over a layer other than 0 the short metal face is a light top row over Mt(5).
                if (lower != 0)
                {
                    return r != 0 ? Mt(5) : Mt(10);
                }
                if (r == 0)
                {
                    return Mt(13);
                }
                // Rows 1 and 2 form a lip, with a dark notch on row 2 every eighth column.
                if (r <= 2)
                {
                    if ((x & 7) != 0 || r != 2)
                    {
                        return Mt(r == 1 ? 9 : 7);
                    }
                    return Mt(4);
                }
                if (r == h - 1)
                {
                    return Mt(7);
                }
                // Below the lip, col == step + 1 and col == 6 - step draw crossing struts in each
                // 8-column bay, with transparent gaps: row 3 lights column 1 and darkens column 6,
                // row 5 uses columns 3 and 4.
                int col = x & 7;
                int step = r - 3;
                if (col == 0)
                {
                    return Mt(9);
                }
                if (col == step + 1)
                {
                    return Mt(11);
                }
                if (col == 6 - step)
                {
                    return Mt(6);
                }
                return 0;
            }
            if (upper == 5)
            {
                // offset 0 or 1 per column pair makes the four-column bands uneven.
                int offset = (int)(ColumnHash(x, 11) % 2u);
                int band = (x + offset) & 3;
                if (r == 0)
                {
                    return Rk(12);
                }
                if (r == h - 1)
                {
                    return Rk(1);
                }
                int shade = HighlandFaceTone[band];
                // Darkens by up to 4 with depth, brightens row 1 and cuts a ledge two shades
                // deeper at mid-height except in band 3: with h 14, r 7 and band 0 the shade is 10
                // - 2 - 2 = 6.
                shade -= r * 5 / h;
                if (r == 1)
                {
                    shade++;
                }
                if (r == h / 2 && band != 3)
                {
                    shade -= 2;
                }
                return Rk(shade);
            }
            if (r == 0)
            {
                return upper != 1 ? Rk(6) : Du(5);
            }
            // Transparent checkerboard pixels in the bottom two rows give a ragged lower edge.
            if (r >= h - 2 && ((x + y) & 1) == 0)
            {
                return 0;
            }
            // Shade falls from 8 by r * 6 / h, drops one on every third row and adds a per-column
            // 0 or 1.
            return Rk(8 - r * 6 / h + (r % 3 == 2 ? -1 : 0) + (int)(ColumnHash(x, 56) % 2u));
        }

        public static byte Rim(int layer, int lowerLayer, int dir, byte baseColour)
        {
            // Layers 2 and 3 also depend on whether the layer below is 0; any other layer keeps
            // baseColour.
            switch (layer)
            {
                case 4:
                    switch (dir)
                    {
                        case 2: return Mt(8);
                        case 1: return Mt(20);
                        case 0: return Mt(22);
                        default: return Mt(9);
                    }
                case 5:
                    switch (dir)
                    {
                        case 2: return Rk(6);
                        case 1: return Rk(12);
                        case 0: return Rk(13);
                        default: return Rk(8);
                    }
                case 3:
                    if (lowerLayer == 0)
                    {
                        switch (dir)
                        {
                            case 2: return Rk(3);
                            case 0: return Rk(8);
                            default: return Rk(7);
                        }
                    }
                    return dir == 0 || dir == 1 ? Rk(7) : Rk(2);
                case 2:
                    if (lowerLayer == 0)
                    {
                        return dir != 0 ? Rk(4) : Rk(6);
                    }
                    return dir == 0 || dir == 1 ? Rk(5) : Rk(1);
                case 1:
                    switch (dir)
                    {
                        case 2: return Du(4);
                        case 0: return Du(9);
                        default: return Du(8);
                    }
                default:
                    return baseColour;
            }
        }

        public static byte StepDown(byte c, int n)
        {
            // Moves n positions down the colour's ramp; colours with RampOf below zero are
            // returned unchanged.
            int ramp = SpaceRtsPalette.RampOf[c];
            if (ramp < 0)
            {
                return c;
            }
            return SpaceRtsPalette.RampIndex(ramp, c - SpaceRtsPalette.RampStart[ramp] - n);
        }
    }
}
