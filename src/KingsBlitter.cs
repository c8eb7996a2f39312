/*
 * Draws into a palette-indexed byte frame and converts that frame to Color32 for display. Each
 * drawing call intersects its rectangle with the clip window, so coordinates may lie partly or
 * wholly off screen. Rows use the static Width as their stride, which all blitters share. Index 0
 * is transparent for sprites and keyed blits, while fills, tiles and unkeyed blits write it like
 * any other index. ToColor32 ends a frame by mapping each index through a palette built for the
 * current tick.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // The display buffer: an 8-bit indexed frame, 480 rows high, with an even width
    // between MinWidth and MaxWidth.
    public sealed class KingsBlitter
    {
        public const int Height = 480;
        public const int MinWidth = 640;
        public const int MaxWidth = 960;
        public const int TileSize = 16;
        /// <summary>
        /// The clip is half-open: X0 and Y0 are inclusive, X1 and Y1 exclusive. Put, fills, lines,
        /// tiles, blits and sprites stay inside it; Clear, Get and ToColor32 ignore it.
        /// </summary>
        public int ClipX0, ClipY0;

        /// <summary>
        /// Public sprite modes. The mask modes 17 and 18 go through the same switch in Sprite.
        /// </summary>
        public const int ModeNormal = 0;
        public const int ModeDarken = 1;
        public const int ModeStipple = 2;
        public const int ModeSolid = 3;

        /// <summary>
        /// Width is shared by all blitters. The initial clip is sized from the Width current at
        /// construction; Pixels holds MaxWidth × Height bytes, so a later SetWidth still fits.
        /// </summary>
        public static int Width { get; private set; } = MinWidth;

        // even column count for a viewport aspect ratio, clamped to the supported range
        public static int WidthForAspect(float aspect)
        {
            // NaN, zero, negative and infinite ratios fall back to MinWidth. Example: 16:9 gives
            // 480 × 1.777… / 2 = 426.67, rounded to 427, so 854 columns. 4:3 gives 640, and any
            // ratio wider than 2:1 clamps to 960.
            if (!(aspect > 0f) || float.IsInfinity(aspect)) return MinWidth;
            return ClampWidth((int)Math.Round(Height * (double)aspect / 2) * 2);
        }

        /// <summary>
        /// Changes the stride for every blitter. Existing ClipX1 values keep the old width until
        /// SetClip or ResetClip runs, and Pixels is then read at the new stride.
        /// </summary>
        public static void SetWidth(int width)
        {
            Width = ClampWidth(width);
        }

        // the scale that covers the area, unless a full destination pixel or more would
        // hang off one side, in which case the scale that fits; zero when any dimension
        // is unusable
        public static float FitScale(float areaW, float areaH, float frameW, float frameH)
        {
            if (!(areaW > 0f) || !(areaH > 0f) || !(frameW > 0f) || !(frameH > 0f)) return 0f;
            // Example: a 1920×1080 area and an 854×480 frame give a cover of 2.25. The width
            // overflow of 1921.5 − 1920 = 1.5 is below 2.25 × 0.999, so 2.25 stands. A 640×480
            // frame gives a cover of 3 with 360 rows of overflow, so the fit scale of 2.25 is
            // returned.
            float cover = Math.Max(areaW / frameW, areaH / frameH);
            if (frameW * cover - areaW >= cover * 0.999f || frameH * cover - areaH >= cover * 0.999f)
                return Math.Min(areaW / frameW, areaH / frameH);
            return cover;
        }

        /// <summary>
        /// Clears the low bit before clamping, so 801 becomes 800.
        /// </summary>
        private static int ClampWidth(int width) { return Math.Max(MinWidth, Math.Min(MaxWidth, width & ~1)); }

        /// <summary>
        /// Clamps the window to the frame. A zero or negative size leaves X1 ≤ X0 or Y1 ≤ Y0, which
        /// every drawing loop treats as empty.
        /// </summary>
        public void SetClip(int x, int y, int w, int h)
        {
            ClipX0 = Math.Max(0, x); ClipY0 = Math.Max(0, y);
            ClipX1 = Math.Min(Width, x + w); ClipY1 = Math.Min(Height, y + h);
        }
        public void ResetClip()
        {
            ClipX0 = 0; ClipY0 = 0; ClipX1 = Width; ClipY1 = Height;
        }

        /// <summary>
        /// Sized for the widest frame, so SetWidth never reallocates. Only the first Width × Height
        /// bytes are drawn to and converted.
        /// </summary>
        public readonly byte[] Pixels = new byte[MaxWidth * Height];
        public int ClipX1 = Width;
        public int ClipY1 = Height;
        /// <summary>
        /// Palette buffer reused by ToColor32 and rebuilt on every call.
        /// </summary>
        private readonly Color32[] live = new Color32[256];

        /// <summary>
        /// Fills the whole array, including bytes past Width × Height.
        /// </summary>
        public void Clear(byte index)
        {
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = index;
        }

        // clip-checked single-pixel write
        public void Put(int x, int y, byte index)
        {
            if (x < ClipX0 || x >= ClipX1 || y < ClipY0 || y >= ClipY1) return;
            Pixels[y * Width + x] = index;
        }

        // the buffer's pixel; off the frame reads 0
        public byte Get(int x, int y)
        {
            // The uint casts reject negative coordinates in the same compare.
            if ((uint)x >= Width || (uint)y >= Height) return 0;
            return Pixels[y * Width + x];
        }

        // solid fill over the clipped rectangle
        public void FillRect(int x, int y, int w, int h, byte index)
        {
            // Intersecting with the clip makes a zero or negative width or height draw nothing.
            int x0 = Math.Max(x, ClipX0), y0 = Math.Max(y, ClipY0);
            int x1 = Math.Min(x + w, ClipX1), y1 = Math.Min(y + h, ClipY1);
            for (int j = y0; j < y1; j++)
            {
                int row = j * Width;
                for (int i = x0; i < x1; i++) Pixels[row + i] = index;
            }
        }

        // 50% checkerboard fill; phase shifts the pattern
        public void StippleRect(int x, int y, int w, int h, byte index, int phase)
        {
            int x0 = Math.Max(x, ClipX0), y0 = Math.Max(y, ClipY0);
            int x1 = Math.Min(x + w, ClipX1), y1 = Math.Min(y + h, ClipY1);
            for (int j = y0; j < y1; j++)
            {
                int row = j * Width;
                // The start column is the first x where x + y + phase is even. This ties the
                // pattern to screen coordinates rather than to the rectangle, so adjacent
                // rectangles and stippled sprites with the same phase interlock. Example: x0 = 3
                // on row 4 with phase 0 starts at column 4.
                for (int i = x0 + ((x0 + j + phase) & 1); i < x1; i += 2) Pixels[row + i] = index;
            }
        }

        public void DarkenRect(int x, int y, int w, int h)
        {
            RemapRect(x, y, w, h, KingsPalette.Darken);
        }

        // remaps every pixel of the clipped rectangle through the table
        public void RemapRect(int x, int y, int w, int h, byte[] table)
        {
            // table must cover all 256 indices, because each buffer byte is used as an index into
            // it.
            int x0 = Math.Max(x, ClipX0), y0 = Math.Max(y, ClipY0);
            int x1 = Math.Min(x + w, ClipX1), y1 = Math.Min(y + h, ClipY1);
            for (int j = y0; j < y1; j++)
            {
                int row = j * Width;
                for (int i = x0; i < x1; i++) Pixels[row + i] = table[Pixels[row + i]];
            }
        }

        public void DarkenPixel(int x, int y)
        {
            if (x < ClipX0 || x >= ClipX1 || y < ClipY0 || y >= ClipY1) return;
            int offset = y * Width + x;
            Pixels[offset] = KingsPalette.Darken[Pixels[offset]];
        }

        public void HLine(int x, int y, int w, byte index)
        { FillRect(x, y, w, 1, index); }

        public void VLine(int x, int y, int h, byte index)
        { FillRect(x, y, 1, h, index); }

        // arbitrary 1-px line via Bresenham
        public void Line(int x0, int y0, int x1, int y1, byte index)
        {
            // Integer Bresenham for all octants; dy is kept negative so that err tracks both axes.
            // Each point goes through Put, so clipping happens per pixel and both endpoints are
            // drawn.
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            for (;;)
            {
                Put(x0, y0, index);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        // four 1-px lines around an inclusive rect
        public void RectOutline(int x, int y, int w, int h, byte index)
        {
            // The side lines start one row down and run h − 2 rows, so no corner is drawn twice.
            // With h of 1 or 2 the side lengths are zero or negative, and only the top and bottom
            // lines appear.
            if (w <= 0 || h <= 0) return;
            HLine(x, y, w, index);
            HLine(x, y + h - 1, w, index);
            VLine(x, y + 1, h - 2, index);
            VLine(x + w - 1, y + 1, h - 2, index);
        }

        public void StippleRectOutline(int x, int y, int w, int h, byte index, int phase)
        {
            // Uses the same screen-anchored parity as StippleRect, so the four edges form one
            // continuous checkerboard.
            if (w <= 0 || h <= 0) return;
            StippleRect(x, y, w, 1, index, phase);
            StippleRect(x, y + h - 1, w, 1, index, phase);
            StippleRect(x, y + 1, 1, h - 2, index, phase);
            StippleRect(x + w - 1, y + 1, 1, h - 2, index, phase);
        }

        // bevelled box: light and dark edges swap when sunken; a zero face index leaves
        // the interior untouched
        public void Bevel(int x, int y, int w, int h, int bevel, bool sunken, byte faceIndex, byte lightIndex, byte darkIndex)
        {
            byte top = sunken ? darkIndex : lightIndex;
            byte bottom = sunken ? lightIndex : darkIndex;
            // Ring k is inset by k pixels. The top line stops one pixel short and the left line
            // starts one row down, so the top-right and bottom-left corners take the bottom colour
            // and the top-left corner takes the top colour. Example: bevel 2 on a 10×6 box draws
            // top lines of 9 and 7 pixels.
            for (int k = 0; k < bevel; k++)
            {
                HLine(x + k, y + k, w - 2 * k - 1, top);          // top
                VLine(x + k, y + k + 1, h - 2 * k - 2, top);      // left, past the corners
                HLine(x + k, y + h - 1 - k, w - 2 * k, bottom);   // bottom
                VLine(x + w - 1 - k, y + k, h - 2 * k - 1, bottom); // right
            }
            if (faceIndex != 0) FillRect(x + bevel, y + bevel, w - 2 * bevel, h - 2 * bevel, faceIndex);
        }

        public void ConsoleBox(int x, int y, int w, int h, int bevel, bool sunken)
        {
            // Fixed palette indices for face, light and dark; only the face index differs between
            // sunken and raised.
            Bevel(x, y, w, h, bevel, sunken,
                sunken ? (byte)212 : (byte)216,
                223, 209);
        }

        // one tile-sized source block at (x, y) under the clip
        public void DrawTile(byte[] source, int sourceOffset, int sourceStride, int x, int y)
        {
            // The fast path copies whole 16-byte rows when the tile lies fully inside the clip.
            // Otherwise only the overlapping part of each row is copied. No index is transparent
            // here, and sourceStride lets a tile be read out of a wider atlas.
            if (x >= ClipX0 && y >= ClipY0 && x + TileSize <= ClipX1 && y + TileSize <= ClipY1)
            {
                for (int j = 0; j < TileSize; j++)
                    Buffer.BlockCopy(source, sourceOffset + j * sourceStride, Pixels, (y + j) * Width + x, TileSize);
                return;
            }
            int x0 = Math.Max(x, ClipX0), y0 = Math.Max(y, ClipY0);
            int x1 = Math.Min(x + TileSize, ClipX1), y1 = Math.Min(y + TileSize, ClipY1);
            // A horizontal miss returns here; a vertical miss just leaves the row loop empty.
            if (x0 >= x1) return;
            for (int j = y0; j < y1; j++)
                Buffer.BlockCopy(source, sourceOffset + (j - y) * sourceStride + (x0 - x), Pixels, j * Width + x0, x1 - x0);
        }

        /// <summary>
        /// A standalone tile is a 16 × 16 array with a stride of 16.
        /// </summary>
        public void DrawTile(byte[] tile, int x, int y) { DrawTile(tile, 0, TileSize, x, y); }

        // clipped copy of a raw image; keyed skips index 0
        public void Blit(byte[] source, int sourceWidth, int sourceHeight, int x, int y, bool keyed)
        {
            int x0 = Math.Max(x, ClipX0), y0 = Math.Max(y, ClipY0);
            int x1 = Math.Min(x + sourceWidth, ClipX1), y1 = Math.Min(y + sourceHeight, ClipY1);
            for (int j = y0; j < y1; j++)
            {
                // sourceRow already has x subtracted, so source[sourceRow + i] is the source pixel
                // under screen column i.
                int sourceRow = (j - y) * sourceWidth - x;
                int backRow = j * Width;
                if (!keyed)
                {
                    if (x1 > x0) Buffer.BlockCopy(source, sourceRow + x0, Pixels, backRow + x0, x1 - x0);
                    continue;
                }
                for (int i = x0; i < x1; i++)
                {
                    byte index = source[sourceRow + i];
                    if (index != 0) Pixels[backRow + i] = index;
                }
            }
        }

        public void DrawSprite(SpaceRtsSprite sprite, int x, int y, byte[] remap = null)
        {
            Sprite(sprite, x, y, remap, ModeNormal, 0, 0);
        }

        /// <summary>
        /// times is how many passes through the Darken table each pixel gets after the optional
        /// remap; 0 applies only the remap.
        /// </summary>
        public void DrawSpriteDarkened(SpaceRtsSprite sprite, int x, int y, byte[] remap = null, int times = 1)
        {
            Sprite(sprite, x, y, remap, ModeDarken, 0, times);
        }

        public void DrawSpriteStipple(SpaceRtsSprite sprite, int x, int y, byte[] remap, int phase)
        {
            Sprite(sprite, x, y, remap, ModeStipple, 0, phase);
        }

        public void DrawSpriteSolid(SpaceRtsSprite sprite, int x, int y, byte index)
        {
            Sprite(sprite, x, y, null, ModeSolid, index, 0);
        }

        // darkens the buffer under the mask's set pixels
        public void DarkenMask(SpaceRtsSprite mask, int x, int y)
        {
            // Only whether a mask pixel is non-zero matters; the mask's own indices are never
            // written.
            Sprite(mask, x, y, KingsPalette.Darken, 17, 0, 0);
        }

        // 50% stipple of one index under the mask's set pixels
        public void StippleMask(SpaceRtsSprite mask, int x, int y, byte index, int phase)
        {
            Sprite(mask, x, y, null, 18, index, phase);
        }

        // keyed sprite stamp at its anchor under the clip; arg is the darken count or the
        // stipple phase depending on the mode
        private void Sprite(SpaceRtsSprite s, int x, int y, byte[] remap, int mode, byte index, int arg)
        {
            // The sprite's anchor lands on (x, y). Source index 0 is skipped in every mode, so the
            // darken, solid and mask modes all follow the sprite's shape.
            int left = x - s.AnchorX, top = y - s.AnchorY;
            int x0 = Math.Max(left, ClipX0), y0 = Math.Max(top, ClipY0);
            int x1 = Math.Min(left + s.Width, ClipX1), y1 = Math.Min(top + s.Height, ClipY1);
            byte[] source = s.Pixels;
            byte[] darken = KingsPalette.Darken;
            for (int j = y0; j < y1; j++)
            {
                int sourceRow = (j - top) * s.Width - left;
                int backRow = j * Width;
                for (int i = x0; i < x1; i++)
                {
                    byte c = source[sourceRow + i];
                    if (c == 0) continue;
                    switch (mode)
                    {
                        case ModeNormal:
                            Pixels[backRow + i] = remap == null ? c : remap[c];
                            break;
                        case ModeDarken:
                            if (remap != null) c = remap[c];
                            for (int t = 0; t < arg; t++) c = darken[c];
                            Pixels[backRow + i] = c;
                            break;
                        case ModeStipple:
                            // Uses the same parity rule as StippleRect, so a stippled sprite and a
                            // stippled fill with equal phase cover the same squares.
                            if (((i + j + arg) & 1) == 0) Pixels[backRow + i] = remap == null ? c : remap[c];
                            break;
                        case ModeSolid:
                            Pixels[backRow + i] = index;
                            break;
                        case 17: // mask darken
                            Pixels[backRow + i] = darken[Pixels[backRow + i]];
                            break;
                        case 18: // mask stipple
                            if (((i + j + arg) & 1) == 0) Pixels[backRow + i] = index;
                            break;
                    }
                }
            }
        }

        // converts the indexed frame through the animated palette for this tick
        public void ToColor32(Color32[] dest, int tick, bool flipVertical)
        {
            KingsPalette.BuildLivePalette(live, tick);
            ToColor32(dest, live, flipVertical);
        }

        public void ToColor32(Color32[] dest, Color32[] palette, bool flipVertical)
        {
            // w is read once, so the whole frame uses one stride; dest must hold at least Width ×
            // Height entries. flipVertical writes the top buffer row last, for targets whose rows
            // run bottom to top, such as Unity textures.
            int w = Width;
            for (int j = 0; j < Height; j++)
            {
                int sourceRow = j * w;
                int destRow = (flipVertical ? Height - 1 - j : j) * w;
                for (int i = 0; i < w; i++) dest[destRow + i] = palette[Pixels[sourceRow + i]];
            }
        }
    }
}
