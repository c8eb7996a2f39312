using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Immediate-mode raster draws on the 240-row canvas: rect, pixel, ordered
    /// dither, sprite blit and ellipse. Every draw clips to the raster.
    /// </summary>
    public static class RpmUiDraw
    {
        /// <summary>Bayer 4x4 ordered-dither threshold table.</summary>
        public static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6,
                                                3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>1px border rectangle: top, bottom, left, right
        /// edges in one color.</summary>
        public static void Rect(Dunk98Raster r, int x, int y, int w, int h, Color32 c)
        {
            r.FillRect(x, y, w, 1, c);
            r.FillRect(x, y + h - 1, w, 1, c);
            r.FillRect(x, y, 1, h, c);
            r.FillRect(x + w - 1, y, 1, h, c);
        }

        /// <summary>One clipped pixel.</summary>
        public static void Plot(Dunk98Raster r, int x, int y, Color32 c)
        {
            // Rows clip against the fixed 240-row layout height, not the raster, so the raster
            // must have at least that many rows. DitherRect and Blit do the same.
            if (x >= 0 && y >= 0 && x < r.Width && y < RpmUiLayout.Height) r.Color[y * r.Width + x] = c;
        }

        /// <summary>Ordered-dither fill: pixel (px, py) takes c when
        /// Bayer4[(py&amp;3)*4+(px&amp;3)] &lt; level — level 8 is ~50%.</summary>
        public static void DitherRect(Dunk98Raster r, int x, int y, int w, int h, Color32 c, int level)
        {
            int x0 = Mathf.Max(0, x), y0 = Mathf.Max(0, y);
            int x1 = Mathf.Min(r.Width, x + w), y1 = Mathf.Min(RpmUiLayout.Height, y + h);
            for (int py = y0; py < y1; py++)
            {
                // The threshold tile is keyed to absolute raster coordinates, so neighbouring
                // fills line up. Level 0 draws nothing and level 16 fills every pixel.
                int rowBase = py * r.Width, tBase = (py & 3) * 4;
                for (int px = x0; px < x1; px++)
                    if (Bayer4[tBase + (px & 3)] < level) r.Color[rowBase + px] = c;
            }
        }

        /// <summary>Copy a sprite's non-transparent pixels (w*h colors, row-major
        /// from the top) to (x, y), clipped.</summary>
        public static void Blit(Dunk98Raster r, Color32[] sprite, int sw, int sh, int x, int y)
        {
            // x0 and y0 skip the sprite columns and rows that fall off the left or top edge.
            // Sprite indexing still uses the unclipped i and j.
            int x0 = Mathf.Max(0, -x), y0 = Mathf.Max(0, -y);
            int x1 = Mathf.Min(sw, r.Width - x), y1 = Mathf.Min(sh, RpmUiLayout.Height - y);
            for (int j = y0; j < y1; j++)
            {
                int srcRow = j * sw, dstRow = (y + j) * r.Width + x;
                for (int i = x0; i < x1; i++)
                {
                    Color32 p = sprite[srcRow + i];
                    // Any nonzero alpha overwrites the pixel outright, with no blending.
                    if (p.a == 0) continue;
                    r.Color[dstRow + i] = p;
                }
            }
        }

        /// <summary>Filled ellipse centered (cx, cy), radii (rx, ry): one
        /// horizontal span per row.</summary>
        public static void Ellipse(Dunk98Raster r, int cx, int cy, int rx, int ry, Color32 c)
        {
            for (int j = -ry; j <= ry; j++)
            {
                float v = 1f - (float)(j * j) / (ry * ry);
                // The clamp keeps Sqrt off negatives from float rounding. With rx 66 and ry 15,
                // the middle row is 133 pixels wide and the top and bottom rows shrink to one
                // pixel.
                int half = (int)(rx * System.Math.Sqrt(v < 0f ? 0f : v) + 0.5);
                r.FillRect(cx - half, cy + j, half * 2 + 1, 1, c);
            }
        }
    }
}
