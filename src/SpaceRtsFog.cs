/*
 * Keeps a per-tile grid of Unexplored, Explored or Visible and draws it as an overlay on a map of
 * 16-pixel tiles. ClearVisible demotes every Visible tile to Explored, so calling it before a
 * round of Reveal leaves tiles no longer in sight dimmed. Explore marks rectangles without
 * touching what is currently visible. Draw works per tile from the summed states of the four tiles
 * around each corner. Uniform tiles take a fast path; the rest blend the four corner values across
 * the tile and, under a Bayer dither, leave a pixel alone, dim it or paint it index 1.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Explored space. Unexplored is black, explored but out of sight is dimmed,
    /// visible is plain. Edges between the states are blended with a dither.
    /// </summary>
    public sealed class SpaceRtsFog
    {
        public const byte Unexplored = 0;
        public const byte Explored = 1;
        public const byte Visible = 2;

        public readonly int Width;
        public readonly int Height;
        public readonly byte[] State;

        public SpaceRtsFog(int width, int height)
        {
            Width = width;
            Height = height;
            State = new byte[width * height];
        }

        /// <summary>
        /// Sets every tile to the given byte without checking that it is one of the three states.
        /// </summary>
        public void Reset(byte state)
        {
            for (int i = 0; i < State.Length; i++)
            {
                State[i] = state;
            }
        }

        /// <summary>Visible ground goes back to explored.</summary>
        public void ClearVisible()
        {
            for (int i = 0; i < State.Length; i++)
            {
                if (State[i] == Visible)
                {
                    State[i] = Explored;
                }
            }
        }

        /// <summary>Reveal a disc of tiles around the point, clipped to the map.</summary>
        public void Reveal(int tx, int ty, int radius)
        {
            // The extra + radius rounds the circle out. For radius 3 the limit is 12, so offset
            // (3,1), at 10, is included, while (3,2), at 13, is not. Radius 0 reveals only the
            // centre tile.
            int radius2 = radius * radius + radius;
            for (int y = System.Math.Max(0, ty - radius); y <= System.Math.Min(Height - 1, ty + radius); y++)
            {
                for (int x = System.Math.Max(0, tx - radius); x <= System.Math.Min(Width - 1, tx + radius); x++)
                {
                    int dx = x - tx;
                    int dy = y - ty;
                    if (dx * dx + dy * dy <= radius2)
                    {
                        State[y * Width + x] = Visible;
                    }
                }
            }
        }

        /// <summary>Mark a rectangle of tiles explored, leaving visible ones as they are.</summary>
        public void Explore(int tx0, int ty0, int tx1, int ty1)
        {
            // The bounds are inclusive and clipped to the map; if tx0 > tx1 or ty0 > ty1, nothing
            // changes.
            for (int y = System.Math.Max(0, ty0); y <= System.Math.Min(Height - 1, ty1); y++)
            {
                for (int x = System.Math.Max(0, tx0); x <= System.Math.Min(Width - 1, tx1); x++)
                {
                    if (State[y * Width + x] == Unexplored)
                    {
                        State[y * Width + x] = Explored;
                    }
                }
            }
        }

        public byte Get(int tx, int ty)
        {
            // Off-map lookups clamp to the nearest edge tile, so a corner on the map border copies
            // its neighbour's state instead of reading outside the array.
            tx = tx < 0 ? 0 : tx >= Width ? Width - 1 : tx;
            ty = ty < 0 ? 0 : ty >= Height ? Height - 1 : ty;
            return State[ty * Width + tx];
        }

        public byte GetAtPixel(int worldX, int worldY)
        {
            // FloorDiv rounds negative coordinates down, so world x -1 falls in tile -1, which Get
            // then clamps to tile 0.
            return Get(SpaceRtsMap.FloorDiv(worldX, 16), SpaceRtsMap.FloorDiv(worldY, 16));
        }

        /// <summary>
        /// Sums the four tiles that meet at the top-left corner of tile (cx, cy). With states 0 to
        /// 2 the sum runs from 0 to 8: 8 when all four are Visible, 0 when all are Unexplored.
        /// </summary>
        private int CornerSum(int cx, int cy)
        {
            return Get(cx - 1, cy - 1) + Get(cx, cy - 1) + Get(cx - 1, cy) + Get(cx, cy);
        }

        public void Draw(SpaceRtsBlitter b, int camX, int camY, int vx, int vy, int vw, int vh)
        {
            b.SetClip(vx, vy, vw, vh);

            // Covers every tile overlapping the camera span camX to camX + vw - 1. These tiles may
            // lie off the map, where Get's clamping supplies their states.
            int cx0 = SpaceRtsMap.FloorDiv(camX, 16);
            int cy0 = SpaceRtsMap.FloorDiv(camY, 16);
            int cx1 = SpaceRtsMap.FloorDiv(camX + vw - 1, 16);
            int cy1 = SpaceRtsMap.FloorDiv(camY + vh - 1, 16);

            byte[] px = b.Pixels;
            byte[] darken = SpaceRtsPalette.Darken;
            int[] bayer = SpaceRtsTiles.Bayer;

            for (int cy = cy0; cy <= cy1; cy++)
            {
                // worldY holds the blitter row where tile row cy starts, offset by the viewport
                // origin.
                int worldY = vy + cy * 16 - camY;

                for (int cx = cx0; cx <= cx1; cx++)
                {
                    int worldX = vx + cx * 16 - camX;

                    int c00 = CornerSum(cx, cy);
                    int c10 = CornerSum(cx + 1, cy);
                    int c01 = CornerSum(cx, cy + 1);
                    int c11 = CornerSum(cx + 1, cy + 1);

                    // Three fast paths, trimmed by the blitter's clip: a tile fully visible at
                    // every corner is left untouched, all zeros fill it with index 1, and a sum of
                    // 4 at all corners darkens it evenly.
                    if (c00 == 8 && c10 == 8 && c01 == 8 && c11 == 8)
                    {
                        continue;
                    }
                    if (c00 == 0 && c10 == 0 && c01 == 0 && c11 == 0)
                    {
                        b.FillRect(worldX, worldY, 16, 16, 1);
                        continue;
                    }
                    if (c00 == 4 && c10 == 4 && c01 == 4 && c11 == 4)
                    {
                        b.DarkenRect(worldX, worldY, 16, 16);
                        continue;
                    }

                    // The per-pixel path clips by hand to the clip rectangle, whose upper bounds
                    // are exclusive.
                    int px0 = System.Math.Max(worldX, b.ClipX0);
                    int py0 = System.Math.Max(worldY, b.ClipY0);
                    int px1 = System.Math.Min(worldX + 16, b.ClipX1);
                    int py1 = System.Math.Min(worldY + 16, b.ClipY1);

                    for (int py = py0; py < py1; py++)
                    {
                        int sy = py - worldY;
                        // fy is the pixel centre in half-pixel units, 1 to 31 out of 32, so the
                        // weights (32 - fy) and fy always sum to 32.
                        int fy = 2 * sy + 1;
                        // top blends the left-hand corners c00 and c01 at this row, and bottom
                        // blends the right-hand c10 and c11; each ranges from 0 to 256.
                        int top = (32 - fy) * c00 + fy * c01;
                        int bottom = (32 - fy) * c10 + fy * c11;
                        // The Bayer index uses world pixel coordinates, so the dither pattern
                        // stays fixed to the map as the camera scrolls.
                        int bayerRow = ((cy * 16 + sy) & 3) << 2;
                        int row = py * SpaceRtsBlitter.Width;

                        for (int ppx = px0; ppx < px1; ppx++)
                        {
                            int sx = ppx - worldX;
                            int fx = 2 * sx + 1;
                            // Blending across x gives a visibility weight out of 8192 (32 × 32 ×
                            // 8). Subtracting it from 8192 gives how hidden the pixel is: 0
                            // between all-visible corners, 4096 at a sum of 4 and 8192 at a sum of
                            // 0.
                            int area = 8192 - ((32 - fx) * top + fx * bottom);
                            // band selects the lower half, visible to dim, or the upper half, dim
                            // to black.
                            int band = area >= 4096 ? 4096 : 0;
                            // Doubling the distance from the band's midpoint squeezes each
                            // transition into the middle half of its band. In band 0, area 1024
                            // gives offset 0, 2048 gives 2048, and 3072 would give 4096, clamped
                            // to 4095.
                            int offset = (area - band - 2048) * 2 + 2048;
                            if (offset < 0)
                            {
                                offset = 0;
                            }
                            else if (offset > 4095)
                            {
                                offset = 4095;
                            }
                            // The Bayer value, shifted onto the same 4096 scale, is added before
                            // the shift by 12, so pixels whose offset is near the middle split
                            // between band and band + 1 by pattern. Level 1 dims the existing
                            // pixel through the Darken table, and level 2 paints index 1, the same
                            // as the all-unexplored fill.
                            int level = (band >> 12) + ((offset + (bayer[bayerRow | ((cx * 16 + sx) & 3)] << 8) + 128) >> 12);
                            if (level == 1)
                            {
                                px[row + ppx] = darken[px[row + ppx]];
                            }
                            else if (level >= 2)
                            {
                                px[row + ppx] = 1;
                            }
                        }
                    }
                }
            }

            // Restores the blitter's clip so later draws are not confined to this viewport.
            b.ResetClip();
        }
    }
}
