using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // One RGBA bitmap per Liga98 sprite.
    public sealed class Liga98Sprite
    {
        public readonly int Width;
        public readonly int Height;
        public readonly Color32[] Pixels;     // row-major, row 0 is the top row

        public Liga98Sprite(int width, int height)
        {
            Width = width;
            Height = height;
            // Color32 defaults to all zeros, so a new sprite is fully transparent and Blit skips
            // every pixel of it.
            Pixels = new Color32[width * height];
        }

        /// <summary>
        /// Expand a grid of palette keys into this sprite's pixels: <c>rows[0]</c> is the
        /// top row, and the character at <c>keys[p]</c> draws <c>palette[p]</c>.
        /// A character outside the keys draws nothing (Liga98Palette.Clear).
        /// </summary>
        public static Liga98Sprite FromRows(string[] rows, string keys, Color32[] palette)
        {
            // Width comes from the first row. Rows must be non-empty, every row at least that
            // long, and palette at least as long as keys.
            Liga98Sprite sprite = new Liga98Sprite(rows[0].Length, rows.Length);
            for (int row = 0; row < sprite.Height; row++)
            {
                for (int col = 0; col < sprite.Width; col++)
                {
                    int index = keys.IndexOf(rows[row][col]);
                    sprite.Pixels[row * sprite.Width + col] = index >= 0 ? palette[index] : Liga98Palette.Clear;
                }
            }

            return sprite;
        }

        // The depth-tested blit, centred on (cx, cy). Fully transparent pixels
        // are skipped; with a positive depth, a pixel is drawn only where the
        // raster's depth is nearer than the sprite's.
        public void Blit(Dunk98Raster raster, int cx, int cy, float depthZ)
        {
            // Integer halving: an odd width of 7 starts at cx - 3, so the middle column lands on
            // cx.
            int left = cx - Width / 2;
            int bottom = cy - Height / 2;
            Color32[] dst = raster.Color;
            float[] db = raster.Depth;
            int w = raster.Width;
            for (int row = 0; row < Height; row++)
            {
                int y = bottom + row;
                if (y < 0 || y >= Liga98Layout.Height) continue;
                for (int col = 0; col < Width; col++)
                {
                    int x = left + col;
                    if (x < 0 || x >= w) continue;
                    Color32 s = Pixels[row * Width + col];
                    // Only alpha 0 is skipped. Any other alpha overwrites the pixel without
                    // blending.
                    if (s.a == 0) continue;
                    int di = y * w + x;
                    // A depth of zero or less draws with no depth test. In either case the depth
                    // buffer is never written.
                    if (depthZ > 0f && db[di] >= depthZ) continue;
                    dst[di] = s;
                }
            }
        }
    }
}
