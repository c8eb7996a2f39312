/*
 * Turns a grid of per-corner terrain levels into 16×16-pixel tiles and stores each distinct tile
 * once in an atlas, and lazily renders crystal-cluster sprites. SpaceRtsTileBaker resolves a
 * per-pixel layer map once in its constructor. Compose reads that map to pick each pixel's palette
 * byte from cliff faces, shadows, rims and texture supplied by SpaceRtsTiles, and Bake runs
 * Compose over every tile. SpaceRtsCrystalArt builds its six frames through Build the first time
 * Sheet is read and serves sprites from that sheet afterwards.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class SpaceRtsTileBaker
    {
        public readonly int TilesW, TilesH, PixelW, PixelH;
        private readonly byte[] layer;
        /// <summary>
        /// Corner levels stored row by row with TilesW + 1 entries per row, so W×H tiles need
        /// (W+1)×(H+1) values.
        /// </summary>
        private readonly byte[] corners;

        public SpaceRtsTileBaker(byte[] cornerTerrain, int tilesW, int tilesH)
        {
            TilesW = tilesW; TilesH = tilesH;
            PixelW = tilesW * 16;
            PixelH = tilesH * 16;
            corners = cornerTerrain;
            layer = new byte[PixelW * PixelH];
            ResolveLayers();
        }

        private int Corner(int cx, int cy) => corners[cy * (TilesW + 1) + cx];

        public int LayerAt(int x, int y)
        {
            // Out-of-range coordinates are clamped to the nearest edge pixel, so neighbour reads
            // past the border return the border's own layer instead of throwing.
            if (x < 0) x = 0; if (y < 0) y = 0;
            if (x >= PixelW) x = PixelW - 1; if (y >= PixelH) y = PixelH - 1;
            return layer[y * PixelW + x];
        }

        private void ResolveLayers()
        {
            const int T = 16;
            var levels = new int[4];
            for (int ty = 0; ty < TilesH; ty++)
            for (int tx = 0; tx < TilesW; tx++)
            {
                int c00 = Corner(tx, ty), c10 = Corner(tx + 1, ty);
                int c01 = Corner(tx, ty + 1), c11 = Corner(tx + 1, ty + 1);
                int min = Math.Min(Math.Min(c00, c10), Math.Min(c01, c11));
                int max = Math.Max(Math.Max(c00, c10), Math.Max(c01, c11));
                bool centre4 = c00 == 4 || c10 == 4 || c01 == 4 || c11 == 4;

                int count = 0;
                // Collects the distinct corner levels above the minimum, highest first; the
                // minimum needs no mask because every pixel starts at it.
                for (int L = max; L > min; L--)
                    if (c00 == L || c10 == L || c01 == L || c11 == L) levels[count++] = L;

                for (int py = 0; py < T; py++)
                for (int px = 0; px < T; px++)
                {
                    int gx = tx * T + px, gy = ty * T + py;
                    int result = min;
                    // The highest level whose mask covers the pixel wins. Example: corners 0, 2,
                    // 0, 2 give min 0 and levels {2}; the quadrant bits are 2|8 = 10, the two
                    // right-hand corners, and pixels InMask accepts become 2 while the rest stay
                    // 0.
                    for (int l = 0; l < count; l++)
                    {
                        int level = levels[l];
                        // Bit 1 is the top-left corner, 2 top-right, 4 bottom-left and 8
                        // bottom-right; a bit is set when that corner is at or above the tested
                        // level.
                        int quadrant = (c00 >= level ? 1 : 0) | (c10 >= level ? 2 : 0)
                            | (c01 >= level ? 4 : 0) | (c11 >= level ? 8 : 0);
                        if (SpaceRtsTiles.InMask(quadrant, px, py, centre4, gx, gy, level))
                        {
                            result = level;
                            break;
                        }
                    }
                    layer[gy * PixelW + gx] = (byte)result;
                }
            }
        }

        /// <summary>
        /// Picks one pixel's palette byte in priority order: a cliff face or its shadow cast from a
        /// higher layer above, then a rim where a neighbour is lower, then a step shading from a
        /// higher natural neighbour, then plain texture.
        /// </summary>
        public byte Compose(int x, int y)
        {
            int mine = LayerAt(x, y);
            int feature = 0;
            // Scans up to 18 pixels upward and acts only on the first pixel of a different layer;
            // a lower layer there, or a face height of zero or less, ends the scan with no
            // feature.
            for (int k = 1; k <= 18; k++)
            {
                if (y - k < 0) break;
                int above = LayerAt(x, y - k);
                if (above == mine) continue;
                if (above < mine) break;
                int h = SpaceRtsTiles.FaceHeight(above, mine, x);
                if (h <= 0) break;
                // With face height h = 4, k = 1 to 4 paint face rows 0 to 3, k = 5 marks a full
                // shadow row and k = 6 a checkered one; anything higher has no effect.
                if (k <= h)
                {
                    byte face = SpaceRtsTiles.FaceColour(above, mine, x, y, k - 1, h);
                    if (face != 0) return face;
                    // A face colour of 0 shows the lower layer's texture unshaded, bypassing rims
                    // and steps.
                    feature = -1;
                    break;
                }
                else if (k == h + 1) feature = 2;
                else if (k == h + 2) feature = 1;
                else break;
                break;
            }
            byte tone = SpaceRtsTiles.Texture(mine, x, y);
            if (feature == -1) return tone;
            // Layer 0 never takes a shadow; the half shadow darkens only pixels where x + y is
            // even, giving a checkerboard.
            if (mine != 0 && (feature == 2 || (feature == 1 && ((x + y) & 1) == 0)))
                return SpaceRtsPalette.Darken[tone];

            int north = LayerAt(x, y - 1), west = LayerAt(x - 1, y);
            int east = LayerAt(x + 1, y), south = LayerAt(x, y + 1);
            // Rims are tried north, west, east, south and the first lower neighbour wins; the
            // third argument tells Rim which side, 0 to 3 in that order.
            if (y > 0 && north < mine) return SpaceRtsTiles.Rim(mine, north, 0, tone);
            if (x > 0 && west < mine) return SpaceRtsTiles.Rim(mine, west, 1, tone);
            if (x < PixelW - 1 && east < mine) return SpaceRtsTiles.Rim(mine, east, 2, tone);
            if (y < PixelH - 1 && south < mine) return SpaceRtsTiles.Rim(mine, south, 3, tone);

            if (SpaceRtsTiles.IsNatural(mine))
            {
                if (y > 0 && north > mine && SpaceRtsTiles.IsNatural(north)) return SpaceRtsTiles.StepDown(tone, 2);
                if (x > 0 && west > mine && SpaceRtsTiles.IsNatural(west)) return SpaceRtsTiles.StepDown(tone, 1);
            }
            return tone;
        }

        /// <summary>
        /// Renders every tile through Compose; tileIndex gives each tile's atlas slot and
        /// tileTerrain its layer at the tile's centre pixel.
        /// </summary>
        public void Bake(out byte[] atlas, out int atlasCount, out ushort[] tileIndex, out byte[] tileTerrain)
        {
            const int T = 16, P = T * T;
            tileIndex = new ushort[TilesW * TilesH];
            tileTerrain = new byte[TilesW * TilesH];
            // Starts with room for 64 tiles and doubles when full, so atlas can be longer than
            // atlasCount × 256 bytes; only the first atlasCount slots hold tiles.
            atlas = new byte[P * 64];
            atlasCount = 0;

            var seen = new Dictionary<ulong, int>();
            var tile = new byte[P];
            for (int ty = 0; ty < TilesH; ty++)
            for (int tx = 0; tx < TilesW; tx++)
            {
                // 64-bit FNV-1a over the tile's pixels: start at the offset basis, then XOR in
                // each byte and multiply by the FNV prime.
                ulong hash = 14695981039346656037UL;
                for (int py = 0; py < T; py++)
                for (int px = 0; px < T; px++)
                {
                    byte v = Compose(tx * T + px, ty * T + py);
                    tile[py * T + px] = v;
                    hash = (hash ^ v) * 1099511628211UL;
                }
                tileTerrain[ty * TilesW + tx] = (byte)LayerAt(tx * T + T / 2, ty * T + T / 2);

                // A matching hash alone is not trusted: Same compares the bytes, and when contents
                // differ the tile takes a new slot and seen then maps the hash to that newer slot.
                if (seen.TryGetValue(hash, out int existing) && Same(atlas, existing, tile))
                { tileIndex[ty * TilesW + tx] = (ushort)existing; continue; }

                if ((atlasCount + 1) * P > atlas.Length)
                    System.Array.Resize(ref atlas, atlas.Length * 2);
                System.Buffer.BlockCopy(tile, 0, atlas, atlasCount * P, P);
                seen[hash] = atlasCount;
                tileIndex[ty * TilesW + tx] = (ushort)atlasCount;
                atlasCount++;
            }
        }

        private static bool Same(byte[] atlas, int index, byte[] tile)
        {
            const int P = 16 * 16;
            int off = index * P;
            for (int i = 0; i < P; i++)
                if (atlas[off + i] != tile[i]) return false;
            return true;
        }
    }

    public static class SpaceRtsCrystalArt
    {
        public const int Sizes = 3, Variants = 2;
        public const int SizeSmall = 0, SizeMedium = 1, SizeLarge = 2;

        private static SpaceRtsSpriteSheet sheet;
        public static SpaceRtsSpriteSheet Sheet
        {
            get
            {
                // Rendered on first read and cached, so later reads return the same sheet.
                if (sheet != null) return sheet;
                var pre = new SpaceRtsPrerender(96);
                sheet = pre.RenderSheet(Build, facings: 1, frames: Sizes * Variants);
                return sheet;
            }
        }

        /// <summary>
        /// Size is clamped to 0–2 and only the variant's low bit is used, so frame = size × 2 +
        /// variant; size 5 with variant 3 becomes frame 5.
        /// </summary>
        public static SpaceRtsSprite Get(int size, int variant) =>
            Sheet.Get(0, Math.Min(Sizes - 1, Math.Max(0, size)) * Variants + (variant & 1));

        public static SpaceRtsSprite GetShadow(int size, int variant) =>
            Sheet.GetShadow(0, Math.Min(Sizes - 1, Math.Max(0, size)) * Variants + (variant & 1));

        private static void Build(SpaceRtsMesh m, int facing, int frame)
        {
            int size = frame / Variants, variant = frame % Variants;
            // Small clusters get 2 or 3 spires, medium 4 or 5, large 6 or 7.
            int spires = size switch { 0 => 2 + variant, 1 => 4 + variant, _ => 6 + variant };
            float scale = size switch { 0 => 0.7f, 1 => 1.0f, _ => 1.25f };

            var cave = new SpaceRtsMaterial(SpaceRtsPalette.RampRock, -3, 0);
            m.AddPrism(new SpaceRtsVec3(0, 0, 0), 5 * scale + 1f, 3.5f * scale, 1.6f, 6, 15 + variant * 20, cave, cave);

            for (int i = 0; i < spires; i++)
            {
                // The hash depends on spire index and frame, so each frame's shape repeats across
                // renders; separate bit ranges of h drive ring distance, length, radius, moss and
                // the last prism argument.
                var h = SpaceRtsTiles.Hash(i, frame, 91);
                float angle = (i * 137.5f + variant * 40f) * MathF.PI / 180f;
                // Spire 0 sits at the centre and is the longest and thickest; the others spread
                // around it in 137.5° steps on a ring squashed to 0.8 along z.
                float ring = i == 0 ? 0f : (1.6f + (h % 5) * 0.6f) * scale;
                float x = MathF.Cos(angle) * ring, z = MathF.Sin(angle) * ring * 0.8f;
                float len = (i == 0 ? 11f : 5f + (h >> 4) % 6) * scale;
                float rad = (i == 0 ? 2.4f : 1.4f + ((h >> 8) % 3) * 0.35f) * scale;

                float lean = i == 0 ? -4f : MathF.Sin(angle) * 22f;
                float lean2 = i == 0 ? 6f : -MathF.Cos(angle) * 24f;
                // Moss is -1, 0 or 1 and shifts the crystal ramp; the cap sits two steps above the
                // body.
                int moss = (int)((h >> 12) % 3) - 1;
                var body = new SpaceRtsMaterial(SpaceRtsPalette.RampCrystal, moss, 0);
                var cap = new SpaceRtsMaterial(SpaceRtsPalette.RampCrystal, moss + 2, 0);

                // The pushed transform covers only this spire's two prisms and is popped before
                // the next spire, so tilts do not accumulate.
                m.PushTransform(SpaceRtsXform.RotateZ(lean2)
                    .Then(SpaceRtsXform.RotateX(lean))
                    .Then(SpaceRtsXform.Translate(x, 0.5f, z)));
                m.AddPrism(new SpaceRtsVec3(0, 0, 0), rad, rad * 0.85f, len, 5, (h >> 16) % 72, body, body);
                // The cap starts at the body's top (y = len) with the body's top radius and
                // narrows to 0.
                m.AddPrism(new SpaceRtsVec3(0, len, 0), rad * 0.85f, 0f, rad * 1.7f, 5, (h >> 16) % 72, cap, cap);
                m.PopTransform();
            }
        }
    }
}
