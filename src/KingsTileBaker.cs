using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Turns a world's corner terrain into one resolved layer per ground pixel (16x16
    /// pixels per tile), then composes each pixel's colour and bakes the ground into a
    /// content-deduplicated tile atlas.
    ///
    /// Composition rules, in order: beneath a higher layer its face is drawn for the
    /// face's height; past the face a shadow band of three rows is cast, then one
    /// dithered row; water next to higher ground gets a rim; a pixel next to lower
    /// ground gets a rim; natural ground below natural ground is stepped down.
    /// </summary>
    public sealed class KingsTileBaker
    {
        public readonly int TilesW, TilesH, PixelW, PixelH;
        private readonly byte[] layer;
        private readonly byte[] corners;

        public KingsTileBaker(byte[] cornerTerrain, int tilesW, int tilesH)
        {
            TilesW = tilesW;
            TilesH = tilesH;
            PixelW = tilesW * 16;
            PixelH = tilesH * 16;
            corners = cornerTerrain;
            layer = new byte[PixelW * PixelH];
            ResolveLayers();
        }

        /// <summary>
        /// Corners form a (TilesW + 1) x (TilesH + 1) grid, so neighbouring tiles share their edge
        /// corners.
        /// </summary>
        int Corner(int cx, int cy) { return corners[cy * (TilesW + 1) + cx]; }

        /// <summary>The resolved layer at a pixel (clamped at the world's edges).</summary>
        public int LayerAt(int x, int y)
        {
            if (x < 0) x = 0;
            if (y < 0) y = 0;
            if (x >= PixelW) x = PixelW - 1;
            if (y >= PixelH) y = PixelH - 1;
            return layer[y * PixelW + x];
        }

        void ResolveLayers()
        {
            var distinct = new int[4];
            for (int tileY = 0; tileY < TilesH; tileY++)
            {
                for (int tileX = 0; tileX < TilesW; tileX++)
                {
                    int nw = Corner(tileX, tileY), ne = Corner(tileX + 1, tileY),
                        sw = Corner(tileX, tileY + 1), se = Corner(tileX + 1, tileY + 1);
                    int low = Math.Min(Math.Min(nw, ne), Math.Min(sw, se));
                    int high = Math.Max(Math.Max(nw, ne), Math.Max(sw, se));
                    // Any corner of layer 4 flags the whole tile, and the flag goes to every mask
                    // test in it.
                    bool onWater = nw == 4 || ne == 4
                        || sw == 4 || se == 4;
                    int levels = 0;
                    // Top-down, so the highest layer that claims a pixel wins it.
                    for (int level = high; level > low; level--)
                        if (nw == level || ne == level || sw == level || se == level) distinct[levels++] = level;
                    for (int dy = 0; dy < 16; dy++)
                    {
                        int gy = tileY * 16 + dy;
                        for (int dx = 0; dx < 16; dx++)
                        {
                            int gx = tileX * 16 + dx;
                            // A pixel that no higher level claims keeps the tile's lowest corner.
                            int chosen = low;
                            for (int i = 0; i < levels; i++)
                            {
                                int level = distinct[i];
                                // One bit per corner at or above the level: nw 1, ne 2, sw 4, se
                                // 8. With nw 3, ne 3, sw 1 and se 2, level 3 gives mask 3.
                                int mask = (nw >= level ? 1 : 0) | (ne >= level ? 2 : 0)
                                    | (sw >= level ? 4 : 0) | (se >= level ? 8 : 0);
                                if (SpaceRtsTiles.InMask(mask, dx, dy, onWater, gx, gy, level))
                                {
                                    chosen = level;
                                    break;
                                }
                            }
                            layer[gy * PixelW + gx] = (byte)chosen;
                        }
                    }
                }
            }
        }

        /// <summary>The composed terrain colour of one ground pixel (see class remarks).</summary>
        public byte Compose(int x, int y)
        {
            int layerHere = LayerAt(x, y);
            int terrace = 0;
            const int shadowSpan = 20;
            // Only the first layer change above counts. The scan stops at the top row rather than
            // rereading clamped row 0, and nothing more than 20 rows up is seen, so a face taller
            // than 16 loses its dithered row.
            for (int step = 1; step <= shadowSpan && y - step >= 0; step++)
            {
                int above = LayerAt(x, y - step);
                if (above == layerHere) continue;
                if (above <= layerHere) break;
                int height = SpaceRtsTiles.FaceHeight(above, layerHere, x);
                if (height <= 0) break;
                // For example, with a height of 5, rows 1-5 below the edge are face, rows 6-8 take
                // full shadow and row 9 is dithered.
                if (step <= height)
                {
                    byte face = KingsTiles.FaceColour(above, layerHere, x, y, step - 1, height);
                    if (face != 0) return face;
                    // A face colour of 0 leaves the plain texture and skips all rims and
                    // step-downs below.
                    terrace = -1;
                    break;
                }
                if (step <= height + 3 && KingsTiles.FaceCastsShadow(above)) { terrace = 2; break; }
                if (step == height + 4 && KingsTiles.FaceCastsShadow(above)) { terrace = 1; break; }
                break;
            }
            byte mask = KingsTiles.Texture(layerHere, x, y);
            if (terrace == -1) return mask;
            // (x + y & 1) parses as (x + y) & 1, so the dithered row darkens every other pixel in
            // a checkerboard.
            if (terrace == 2 || (terrace == 1 && (x + y & 1) == 0)) return KingsPalette.Darken[mask];
            int above2 = LayerAt(x, y - 1), left = LayerAt(x - 1, y),
                right = LayerAt(x + 1, y), below = LayerAt(x, y + 1);
            // Layer 0 takes the water rim from a higher neighbour on the left, right or below;
            // only those three are tested.
            if (layerHere == 0)
                return x > 0 && left > layerHere || x < PixelW - 1 && right > layerHere
                        || y < PixelH - 1 && below > layerHere
                    ? KingsTiles.WaterRim() : mask;
            // Sides are tried above, left, right, then below. The first lower neighbour decides
            // the rim and passes its side index 0-3.
            if (y > 0 && above2 < layerHere) return KingsTiles.Rim(layerHere, above2, 0, mask);
            if (x > 0 && left < layerHere) return KingsTiles.Rim(layerHere, left, 1, mask);
            if (x < PixelW - 1 && right < layerHere) return KingsTiles.Rim(layerHere, right, 2, mask);
            if (y < PixelH - 1 && below < layerHere) return KingsTiles.Rim(layerHere, below, 3, mask);
            // Step-down looks only above and left, and only when both layers are natural.
            if (SpaceRtsTiles.IsNatural(layerHere))
            {
                if (y > 0 && above2 > layerHere && SpaceRtsTiles.IsNatural(above2)) return SpaceRtsTiles.StepDown(mask, 2);
                if (x > 0 && left > layerHere && SpaceRtsTiles.IsNatural(left)) return SpaceRtsTiles.StepDown(mask, 1);
            }
            return mask;
        }

        /// <summary>
        /// Bakes every ground pixel, deduping the atlas on full-tile content.
        /// </summary>
        public void Bake(out byte[] atlas, out int atlasCount, out ushort[] tileIndex, out byte[] tileTerrain)
        {
            int tilePx = 16;
            tileIndex = new ushort[TilesW * TilesH];
            tileTerrain = new byte[TilesW * TilesH];
            // Starts with room for 64 tiles of 256 bytes and doubles whenever the next tile would
            // not fit. The array is therefore usually longer than atlasCount tiles.
            atlas = new byte[16 * 1024];
            atlasCount = 0;
            // FNV over the composed bytes keys the dedup; Same() checks exact equality so
            // a 64-bit collision can never alias two different tiles.
            var seen = new Dictionary<ulong, int>();
            byte[] tile = new byte[tilePx * tilePx];
            for (int ty = 0; ty < TilesH; ty++)
            {
                for (int tx = 0; tx < TilesW; tx++)
                {
                    // This is the 64-bit FNV offset basis; each byte is XORed in, then multiplied
                    // by the FNV prime.
                    ulong key = 14695981039346656037UL;
                    for (int dy = 0; dy < tilePx; dy++)
                    {
                        for (int dx = 0; dx < tilePx; dx++)
                        {
                            byte mask = Compose(tx * tilePx + dx, ty * tilePx + dy);
                            tile[dy * tilePx + dx] = mask;
                            key = (key ^ mask) * 1099511628211UL;
                        }
                    }
                    // Records the layer at the tile's centre pixel (8, 8).
                    tileTerrain[ty * TilesW + tx] = (byte)LayerAt(tx * tilePx + 8, ty * tilePx + 8);
                    int slot;
                    // On a key collision with different content, the new tile takes its own slot
                    // and overwrites the key's entry. Later copies of the earlier tile are then
                    // stored again rather than aliased.
                    if (seen.TryGetValue(key, out slot) && Same(atlas, slot, tile))
                        tileIndex[ty * TilesW + tx] = (ushort)slot;
                    else
                    {
                        if ((atlasCount + 1) * tilePx * tilePx > atlas.Length) Array.Resize(ref atlas, atlas.Length * 2);
                        Buffer.BlockCopy(tile, 0, atlas, atlasCount * tilePx * tilePx, tilePx * tilePx);
                        seen[key] = atlasCount;
                        // Slots are stored as ushort, so at most 65536 distinct tiles can be
                        // indexed.
                        tileIndex[ty * TilesW + tx] = (ushort)atlasCount;
                        atlasCount++;
                    }
                }
            }
        }

        static bool Same(byte[] atlas, int index, byte[] tile)
        {
            int at = index * tile.Length;
            for (int i = 0; i < tile.Length; i++)
                if (atlas[at + i] != tile[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// Procedural art for resource nodes: gold crystals in three sizes and two variants,
    /// pines in four shapes and stumps in three. The frames render once on first demand
    /// into a sprite sheet.
    /// </summary>
    public static class KingsCrystalArt
    {
        public const int Sizes = 3, Variants = 2;
        public const int SizeSmall = 0, SizeMedium = 1, SizeLarge = 2;
        public const int PineFirst = 6;   // frames before it are gold: three sizes x two variants
        public const int PineShapes = 4;
        public const int StumpFirst = PineFirst + PineShapes;   // then three stump frames
        public const int StumpShapes = 3;
        public const int NodeJitter = 5;  // nodes place a few pixels off their cell centre
        public const int FrameCount = 13; // 6 gold frames, 4 pine frames, 3 stump frames

        static SpaceRtsSpriteSheet sheet;
        public static SpaceRtsSpriteSheet Sheet
        {
            get
            {
                if (sheet == null)
                {
                    var pre = new KingsPrerender(96);
                    // Rendered once, on the first read of Sheet, with one facing and all 13
                    // frames; Build ignores the facing.
                    sheet = pre.RenderSheet(Build, 1, FrameCount);
                }
                return sheet;
            }
        }

        /// <summary>Gold frames: size and variant picked by the ground-laid or node code.</summary>
        public static SpaceRtsSprite Get(int size, int variant)
        {
            return Sheet.Get(0, GoldFrame(size, variant));
        }

        /// <summary>Its own soft shadow - stamped under ground-laid crystals.</summary>
        public static SpaceRtsSprite GetShadow(int size, int variant)
        {
            return Sheet.GetShadow(0, GoldFrame(size, variant));
        }

        /// <summary>The frame a world's crystal node stands as - gold by its size and
        /// variant, pine by its shape, a stump once depleted.</summary>
        public static SpaceRtsSprite NodeSprite(KingsMap map, int i) { return Sheet.Get(0, NodeFrame(map, i)); }
        public static SpaceRtsSprite NodeShadow(KingsMap map, int i) { return Sheet.GetShadow(0, NodeFrame(map, i)); }

        /// <summary>Which frame a node stands as, on any layer.</summary>
        public static int NodeFrame(KingsMap map, int i)
        {
            // Every kind but 2 is gold. Kind 2 hashes its exact position, so a given spot always
            // gets the same pine or stump.
            if (map.CrystalKind[i] != 2) return GoldFrame(map.CrystalSize[i], map.CrystalVariant[i]);
            uint h = SpaceRtsTiles.Hash(map.CrystalX[i], map.CrystalY[i], 97);
            // The stump reads bits from 5 up, so its shape is independent of the pine's pick.
            if (map.CrystalDepleted[i]) return StumpFirst + (int)((h >> 5) % StumpShapes);
            int pick = (int)(h % (PineShapes * 6));
            return PineFirst + (pick < 3 ? 3 : pick % 3);   // shapes 0-2 seven in 24 each, shape 3 three in 24
        }

        /// <summary>A node's few-pixel placement jitter - zero for ground-laid gold, which
        /// tiles its cells edge to edge.</summary>
        public static void NodeOffset(KingsMap map, int i, out int dx, out int dy)
        {
            dx = dy = 0;
            if (map.CrystalKind[i] != 2) return;
            // Hashes the 16-pixel cell rather than the exact position, so nodes sharing a cell
            // share an offset. Each axis uses h % 11 - 5, giving -5 to 5, and dy reads bits from
            // 12 up.
            uint h = SpaceRtsTiles.Hash(map.CrystalX[i] / 16, map.CrystalY[i] / 16, 101);
            dx = (int)(h % (NodeJitter * 2 + 1)) - NodeJitter;
            dy = (int)((h >> 12) % (NodeJitter * 2 + 1)) - NodeJitter;
        }

        /// <summary>
        /// Size is clamped to 0-2 and only the low bit of variant is kept, so size 5 with variant 3
        /// gives frame 5. Build splits a frame back with / 2 and % 2.
        /// </summary>
        static int GoldFrame(int size, int variant) { return Math.Min(SizeLarge, Math.Max(0, size)) * 2 + (variant & 1); }

        static void Build(SpaceRtsMesh m, int facing, int frame)
        {
            if (frame < PineFirst) BuildGold(m, frame / 2, frame % 2);
            else if (frame < StumpFirst) BuildPine(m, frame - PineFirst);
            else BuildStump(m, frame - StumpFirst);
        }

        static void BuildGold(SpaceRtsMesh m, int size, int variant)
        {
            int slabs = size == SizeMedium ? 3 : size == SizeSmall ? 2 : 4;
            float reach = size == SizeMedium ? 1.15f : size == SizeSmall ? 0.9f : 1.4f;
            var trim = new SpaceRtsMaterial(1, 2, 0);
            var crest = new SpaceRtsMaterial(3, 1, 0);
            var lit = new SpaceRtsMaterial(0x04, 0x03, 0);
            var dark = new SpaceRtsMaterial(0x04, 0x05, 0);
            // Overwritten for every slab: six x,y pairs of a hexagon.
            var corners = new float[12];
            for (int s = 0; s < slabs; s++)
            {
                uint h = SpaceRtsTiles.Hash(s, size * 2 + variant, 93);
                float ang = (float)((s * 131 + variant * 57) * Math.PI / 180);
                // Slab 0 is the centred main crystal. The others ring it at 131-degree steps plus
                // 57 degrees per variant, at 3.2-4.6 times reach.
                float off = s == 0 ? 0f : (3.2f + (h % 3) * 0.7f) * reach;
                // Depth offsets are squashed to 0.7 of the width offsets.
                float cx = (float)Math.Cos(ang) * off, cy = (float)Math.Sin(ang) * off * 0.7f;
                float w = (s == 0 ? 4.6f : 2.8f + ((h >> 4) % 3) * 0.5f) * reach;
                float ht = (s == 0 ? 6.5f : 3.5f + ((h >> 8) % 3) * 0.8f) * reach;
                // A hexagon repeats every 60 degrees, so 0-59 covers every turn.
                float rot = (h >> 12) % 60;
                for (int k = 0; k < 6; k++)
                {
                    // One hash bit per corner (bits 14-19) picks a radius of 0.8w or 1.05w, making
                    // the hexagon uneven.
                    float a = (float)((rot + k * 60) * Math.PI / 180), r = w * (0.8f + ((h >> (14 + k)) & 1) * 0.25f);
                    corners[k * 2] = cx + (float)Math.Cos(a) * r;
                    corners[k * 2 + 1] = cy + (float)Math.Sin(a) * r * 0.8f;
                }
                LanroNoelKit.Slab(m, corners, 0f, ht, 0.4f, trim, crest);
                m.AddBox(new SpaceRtsVec3(cx, ht * 0.45f, cy - w * 0.62f), new SpaceRtsVec3(w * 1.1f, 1.3f, 0.9f), lit);   // impact scar
            }
            // With integer division, small and medium get two flecks and large gets three.
            int flecks = 2 + size / 2;
            for (int i = 0; i < flecks; i++)
            {
                uint h = SpaceRtsTiles.Hash(i, size * 2 + variant, 95);
                float cx = ((int)(h % 9) - 4) * 1.1f * reach, cy = -4.5f * reach - (h >> 4 & 1);
                m.AddPrism(new SpaceRtsVec3(cx, 0f, cy), 1.5f, 0.5f, 1.8f, 4, 45 + (h >> 8) % 40, dark, dark);
            }
        }

        // A pine: a trunk and stacked tiers, each a light cone under a darker one.

        static void BuildPine(SpaceRtsMesh m, int shape)
        {
            var needle = new SpaceRtsMaterial(2, -1, 0);
            var light = new SpaceRtsMaterial(5, 1, 0);
            var dark = new SpaceRtsMaterial(3, 0, 0);
            int tiers = shape == 1 ? 3 : 4;
            float top = shape == 2 ? 38f : shape == 1 ? 30f : 34f, baseR = shape == 2 ? 7.5f : shape == 1 ? 8.5f : 8f;
            // Shape 3 has the smaller lean, so its dark cone starts lower and covers more of each
            // tier.
            float lean = shape == 3 ? 0.2f : 0.4f;
            float trunk = 4f;
            // The trunk is 6 tall, 2 more than where the first tier starts.
            m.AddPrism(new SpaceRtsVec3(0, 0, 0), 1.4f, 1.2f, trunk + 2, 6, 0, needle, needle);
            // For shape 0, (34 - 4) / 4.7 is about 6.4, so each tier is about 11.2 tall.
            float span = (top - trunk) / (tiers + 0.7f);
            for (int t = 0; t < tiers; t++)
            {
                // The radius shrinks by 0.2 of baseR per tier, so the fourth tier is 0.4 of it,
                // and a sixth would reach zero.
                float z0 = trunk + t * span, r = baseR * (1 - t * 0.2f), h = span * 1.75f;   // taller than the tier step, so tiers overlap
                float rot = shape * 17 + t * 30;
                float sway = ((float)(SpaceRtsTiles.Hash(t, shape, 99) % 3) - 1) * 0.5f;   // a slight sway either way
                m.AddPrism(new SpaceRtsVec3(sway, z0, 0), r, 0, h, 6, rot, light, light);
                // The dark cone starts lean of the way up and runs 5% taller than the remaining
                // span, so its tip clears the light cone's.
                float r2 = r * (1 - lean) * 1.08f, z1 = z0 + h * lean;
                m.AddPrism(new SpaceRtsVec3(sway, z1, 0), r2, 0, h * (1 - lean) * 1.05f, 6, rot, dark, dark);
            }
        }

        // A stump: a cut base and a trunk stub, or a broken section beside an irregular chunk.

        static void BuildStump(SpaceRtsMesh m, int shape)
        {
            SpaceRtsMaterial rim = new SpaceRtsMaterial(2, 0, 0), cut = new SpaceRtsMaterial(3, 1, 0);
            if (shape == 2)   // broken section: an irregular chunk by the bigger stump
            {
                m.AddPrism(new SpaceRtsVec3(0.5f, 0, 0), 5.2f, 3.6f, 1.4f, 7, 25, cut, cut);
                m.AddPrism(new SpaceRtsVec3(-1.2f, 0, 0.6f), 1.9f, 1.7f, 2.4f, 6, 35, rim, cut);
                m.AddBox(new SpaceRtsVec3(2.6f, 1.6f, -1.6f), new SpaceRtsVec3(4.6f, 1.4f, 1.4f), rim, cut);
                return;
            }
            m.AddPrism(new SpaceRtsVec3(0, 0, 0), 4.2f, 3.2f, 1.0f, 7, 10, cut, cut);   // cut base
            // Shape 0 has the taller stub; shape 1 adds a box on top of its stub.
            float h = shape == 0 ? 3.6f : 2.8f;
            m.AddPrism(new SpaceRtsVec3(0, 0, 0), 2.2f, 2f, h, 6, shape * 20, rim, cut);
            if (shape == 1) m.AddBox(new SpaceRtsVec3(1.6f, 3.2f, 0.4f), new SpaceRtsVec3(0.8f, 2.2f, 0.8f), rim);
        }
    }
}
