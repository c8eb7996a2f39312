using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The SpaceRTS software framebuffer.
    ///
    /// The world is flat palette indexes: terrain, sprites, fog and the
    /// cursor all blit here in software, and the whole thing is converted
    /// to colors through a live palette that can change per tick.
    ///
    /// The framebuffer is 480px tall and 640..960 px wide (always even).
    /// </summary>
    public sealed class SpaceRtsBlitter
    {
        public const int MinWidth = 640;
        public const int MaxWidth = 960;
        public const int Height = 480;
        public const int TileSize = 16;

        // Draw modes. SetClip bounds every call, so a unit near the
        // viewport edge can never smear outside the frame.

        public readonly byte[] Pixels = new byte[MaxWidth * Height];
        /// <summary>
        /// Shared by every blitter. The initial clip takes its size from it when an instance is
        /// created; Pixels holds MaxWidth * Height bytes so any supported width fits. Rows are
        /// indexed with the current value.
        /// </summary>
        public static int Width { get; private set; }
            = MinWidth;
        public int ClipX0 = 0;
        public int ClipY0 = 0;
        public int ClipX1 = Width;
        public int ClipY1 = Height;
        /// <summary>
        /// Modes 17 and 18 are used only by the mask methods and go through the same dispatch in
        /// Sprite.
        /// </summary>
        public const int ModeNormal = 0;
        public const int ModeDarken = 1;
        public const int ModeStipple = 2;
        public const int ModeSolid = 3;

        /// <summary>Even framebuffer width for a render zone's aspect; h=480.</summary>
        public static int WidthForAspect(float aspect)
        {
            // Catches NaN as well as zero, negative and infinite aspects.
            if (!(aspect > 0f) || float.IsInfinity(aspect))
                return MinWidth;
            // Rounds to an even width. Aspect 16/9 gives 480 * 1.778 / 2 = 426.7, which rounds to
            // 427 and doubles to 854. Aspect 21/9 gives 1120 and clamps to 960.
            return ClampWidth((int)System.Math.Round(
                (double)Height * aspect / 2.0) * 2);
        }

        /// <summary>
        /// Sets the shared framebuffer width, clamped to the supported
        /// range and made even.
        /// </summary>
        public static void SetWidth(int width)
        {
            Width = ClampWidth(width);
        }

        /// <summary>
        /// Scale at which a frameW x frameH frame covers the area (max of
        /// x/y), or the scale that shows it whole (min of x/y) when covering
        /// would overflow by a full frame pixel; 0 for non-positive sizes.
        /// </summary>
        public static float FitScale(float areaW, float areaH,
                                     float frameW, float frameH)
        {
            if (!(areaW > 0f) || !(areaH > 0f)
                || !(frameW > 0f) || !(frameH > 0f))
                return 0f;
            // The covering scale is the larger ratio. For a 640x480 frame on 1920x1080, that is 3
            // against 2.25. At 3 the frame is 360 px too tall, more than one frame pixel, so 2.25
            // is used. An 854x480 frame gets 2.25 and overflows by only 1.5 px, so it covers.
            float scale = System.Math.Max(areaW / frameW,
                                          areaH / frameH);
            // The 0.999 factor lets an overflow of exactly one frame pixel count despite float
            // rounding.
            bool overflow = frameW * scale - areaW >= scale * 0.999f
                            || frameH * scale - areaH >= scale * 0.999f;
            return overflow ? System.Math.Min(areaW / frameW,
                                              areaH / frameH) : scale;
        }

        private static int ClampWidth(int width)
        {
            int clamped = System.Math.Max(MinWidth,
                System.Math.Min(MaxWidth, width));
            // Clearing bit 0 rounds down to even. Both limits are even, so the result stays in
            // range: 641 becomes 640.
            return clamped & ~1;
        }

        public void SetClip(int x, int y, int w, int h)
        {
            // The clip never extends past the frame. A negative w or h leaves an empty clip, which
            // every loop then skips.
            ClipX0 = Mathf.Max(0, x);
            ClipY0 = Mathf.Max(0, y);
            ClipX1 = Mathf.Min(Width, x + w);
            ClipY1 = Mathf.Min(Height, y + h);
        }

        public void ResetClip()
        {
            ClipX0 = 0; ClipY0 = 0; ClipX1 = Width; ClipY1 = Height;
        }

        public void Clear(byte index)
        {
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = index;
        }

        public void Put(int x, int y, byte index)
        {
            // Writes outside the clip are dropped.
            if (x < ClipX0 || x >= ClipX1 || y < ClipY0 || y >= ClipY1) return;
            Pixels[y * Width + x] = index;
        }

        public byte Get(int x, int y)
        {
            // Reads ignore the clip. The uint casts fold in the negative checks, and anything
            // off-frame reads as 0.
            return (uint)x >= (uint)Width || (uint)y >= (uint)Height
                ? (byte)0 : Pixels[y * Width + x];
        }

        public void FillRect(int x, int y, int w, int h, byte index)
        {
            // A rect wholly outside the clip gives x1 <= x0 or y1 <= y0 and writes nothing.
            int x0 = Mathf.Max(x, ClipX0), y0 = Mathf.Max(y, ClipY0);
            int x1 = Mathf.Min(x + w, ClipX1), y1 = Mathf.Min(y + h, ClipY1);
            for (int py = y0; py < y1; py++)
            {
                int row = py * Width;
                for (int px = x0; px < x1; px++) Pixels[row + px] = index;
            }
        }

        /// <summary>
        /// A checkerboard fill. Half the pixels keep whatever was already
        /// there so the ground shows through; (px+py+phase) picks the
        /// parity.
        /// </summary>
        public void StippleRect(int x, int y, int w, int h, byte index,
                                int phase)
        {
            int x0 = Mathf.Max(x, ClipX0), y0 = Mathf.Max(y, ClipY0);
            int x1 = Mathf.Min(x + w, ClipX1), y1 = Mathf.Min(y + h, ClipY1);
            for (int py = y0; py < y1; py++)
            {
                int row = py * Width;
                // Starts one pixel later when needed so that only pixels with (px + py + phase)
                // even are written. DrawSpriteStipple and StippleMask use the same parity.
                for (int px = x0 + ((x0 + py + phase) & 1);
                    px < x1; px += 2) Pixels[row + px] = index;
            }
        }

        /// <summary>
        /// Darkens every pixel already in the framebuffer through the
        /// palette's darken table.
        /// </summary>
        public void DarkenRect(int x, int y, int w, int h)
        {
            RemapRect(x, y, w, h, SpaceRtsPalette.Darken);
        }

        /// <summary>
        /// Push every framebuffer pixel in the clipped rect through a
        /// 256-entry retarget table.
        /// </summary>
        public void RemapRect(int x, int y, int w, int h, byte[] table)
        {
            int x0 = Mathf.Max(x, ClipX0), y0 = Mathf.Max(y, ClipY0);
            int x1 = Mathf.Min(x + w, ClipX1), y1 = Mathf.Min(y + h, ClipY1);
            for (int py = y0; py < y1; py++)
            {
                int row = py * Width;
                // The lookup is indexed by the existing byte, so the table needs 256 entries.
                for (int px = x0; px < x1; px++)
                    Pixels[row + px] = table[Pixels[row + px]];
            }
        }

        /// <summary>One-pixel darken.</summary>
        public void DarkenPixel(int x, int y)
        {
            if (x < ClipX0 || x >= ClipX1 || y < ClipY0 || y >= ClipY1) return;
            int i = y * Width + x;
            Pixels[i] = SpaceRtsPalette.Darken[Pixels[i]];
        }

        public void HLine(int x, int y, int w, byte index)
        {
            FillRect(x, y, w, 1, index);
        }

        public void VLine(int x, int y, int h, byte index)
        {
            FillRect(x, y, 1, h, index);
        }

        /// <summary>Bresenham line between two world pixels.</summary>
        public void Line(int x0, int y0, int x1, int y1, byte index)
        {
            int dx = Mathf.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            // err tracks both axes at once, with dy kept negative. Each pixel goes through Put, so
            // the line may run past the clip, and both endpoints are drawn.
            int err = dx + dy;
            while (true)
            {
                Put(x0, y0, index);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        public void RectOutline(int x, int y, int w, int h, byte index)
        {
            // With a height of 1, the same row is drawn twice, and the side lines get zero length
            // and draw nothing.
            if (w <= 0 || h <= 0) return;
            HLine(x, y, w, index);
            HLine(x, y + h - 1, w, index);
            VLine(x, y + 1, h - 2, index);
            VLine(x + w - 1, y + 1, h - 2, index);
        }

        /// <summary>
        /// A checkerboard rectangle outline. (px+py+phase) picks the
        /// parity, the phase alternation is what animates it.
        /// </summary>
        public void StippleRectOutline(int x, int y, int w, int h,
                                       byte index, int phase)
        {
            if (w <= 0 || h <= 0) return;
            StippleRect(x, y, w, 1, index, phase);
            StippleRect(x, y + h - 1, w, 1, index, phase);
            // Phase applies to absolute coordinates, so the checkerboard stays continuous around
            // the corners.
            StippleRect(x, y + 1, 1, h - 2, index, phase);
            StippleRect(x + w - 1, y + 1, 1, h - 2, index, phase);
        }

        /// <summary>
        /// Bevelled panel in console idiom: light top-left rail, dark
        /// bottom-right rail. `sunken` flips the illusion.
        /// </summary>
        public void Bevel(int x, int y, int w, int h, int bevel, bool sunken,
                          byte faceIndex, byte lightIndex, byte darkIndex)
        {
            byte tl = sunken ? darkIndex : lightIndex;
            byte br = sunken ? lightIndex : darkIndex;
            for (int i = 0; i < bevel; i++)
            {
                // Ring i is inset by i. The top rail stops one pixel short and the left rail
                // starts one pixel low, so the top-right and bottom-left corners take the
                // bottom-right color.
                HLine(x + i, y + i, w - 2 * i - 1, tl);
                VLine(x + i, y + i + 1, h - 2 * i - 2, tl);
                HLine(x + i, y + h - 1 - i, w - 2 * i, br);
                VLine(x + w - 1 - i, y + i, h - 2 * i - 1, br);
            }
            // A face index of 0 leaves the interior untouched, matching 0 as transparent
            // elsewhere.
            if (faceIndex != 0)
                FillRect(x + bevel, y + bevel, w - 2 * bevel,
                         h - 2 * bevel, faceIndex);
        }

        /// <summary>Bevelled read-out pane in the console colors.</summary>
        public void ConsoleBox(int x, int y, int w, int h, int bevel,
                               bool sunken)
        {
            Bevel(x, y, w, h, bevel, sunken,
                sunken ? (byte)212 : (byte)216,
                (byte)223, (byte)209);
        }

        /// <summary>Blit one 16x16 world tile.</summary>
        public void DrawTile(byte[] source, int sourceOffset, int sourceStride,
                             int x, int y)
        {
            // Fast path: a tile wholly inside the clip copies full 16-byte rows.
            if (x >= ClipX0 && y >= ClipY0
                && x + TileSize <= ClipX1 && y + TileSize <= ClipY1)
            {
                for (int row = 0; row < TileSize; row++)
                    System.Buffer.BlockCopy(
                        source, sourceOffset + row * sourceStride,
                        Pixels, (y + row) * Width + x, TileSize);
                return;
            }

            int x0 = Mathf.Max(x, ClipX0);
            int y0 = Mathf.Max(y, ClipY0);
            int x1 = Mathf.Min(x + TileSize, ClipX1);
            int y1 = Mathf.Min(y + TileSize, ClipY1);
            // Catches an empty horizontal range. An empty vertical range just skips the loop.
            if (x0 >= x1) return;
            for (int row = y0; row < y1; row++)
                System.Buffer.BlockCopy(
                    source, sourceOffset
                            + (row - y) * sourceStride + (x0 - x),
                    Pixels, row * Width + x0, x1 - x0);
        }

        /// <summary>
        /// A terrain tile is one 16x16 byte block, stride 16.
        /// </summary>
        public void DrawTile(byte[] tile, int x, int y)
        {
            DrawTile(tile, 0, TileSize, x, y);
        }

        /// <summary>
        /// One contiguous art byte block; index 0 denotes transparency when
        /// `keyed` is set.
        /// </summary>
        public void Blit(byte[] source, int sourceWidth, int sourceHeight,
                         int x, int y, bool keyed)
        {
            int x0 = Mathf.Max(x, ClipX0);
            int y0 = Mathf.Max(y, ClipY0);
            int x1 = Mathf.Min(x + sourceWidth, ClipX1);
            int y1 = Mathf.Min(y + sourceHeight, ClipY1);
            for (int py = y0; py < y1; py++)
            {
                // Offset by -x so that sp + px indexes the source by framebuffer column.
                int sp = (py - y) * sourceWidth - x;
                int dp = py * Width;
                if (!keyed)
                {
                    // Buffer.BlockCopy throws on a negative count, so an empty horizontal range is
                    // skipped.
                    if (x1 > x0)
                        System.Buffer.BlockCopy(
                            source, sp + x0, Pixels, dp + x0, x1 - x0);
                }
                else
                    for (int px = x0; px < x1; px++)
                    {
                        byte index = source[sp + px];
                        if (index != 0) Pixels[dp + px] = index;
                    }
            }
        }

        // ---- Sprites ----

        public void DrawSprite(SpaceRtsSprite sprite, int x, int y,
                               byte[] remap = null)
        {
            Sprite(sprite, x, y, remap, ModeNormal, 0, 0);
        }

        public void DrawSpriteDarkened(SpaceRtsSprite sprite, int x, int y,
                                       byte[] remap = null, int times = 1)
        {
            Sprite(sprite, x, y, remap, ModeDarken, 0, times);
        }

        /// <summary>
        /// A checkerboard sprite. Half the pixels keep whatever is already
        /// there so the ground reads through; the phase picks the parity.
        /// </summary>
        public void DrawSpriteStipple(SpaceRtsSprite sprite, int x, int y,
                                      byte[] remap, int phase)
        {
            Sprite(sprite, x, y, remap, ModeStipple, 0, phase);
        }

        public void DrawSpriteSolid(SpaceRtsSprite sprite, int x, int y,
                                    byte index)
        {
            Sprite(sprite, x, y, null, ModeSolid, index, 0);
        }

        /// <summary>
        /// Darken every framebuffer pixel the mask sprite covers, once.
        /// </summary>
        public void DarkenMask(SpaceRtsSprite mask, int x, int y)
        {
            Sprite(mask, x, y, SpaceRtsPalette.Darken, 17, 0, 0);
        }

        /// <summary>
        /// Replace the pixels the mask sprite covers with a checkerboard of
        /// the given index.
        /// </summary>
        public void StippleMask(SpaceRtsSprite mask, int x, int y,
                                byte index, int phase)
        {
            Sprite(mask, x, y, null, 18, index, phase);
        }

        private void Sprite(SpaceRtsSprite s, int x, int y, byte[] remap,
                            int mode, byte index, int arg)
        {
            // (x, y) is the sprite's anchor point. The top-left corner is found by subtracting the
            // anchor.
            int wx = x - s.AnchorX, wy = y - s.AnchorY;
            int x0 = Mathf.Max(wx, ClipX0), y0 = Mathf.Max(wy, ClipY0);
            int x1 = Mathf.Min(wx + s.Width, ClipX1);
            int y1 = Mathf.Min(wy + s.Height, ClipY1);
            byte[] px = s.Pixels;
            byte[] dk = SpaceRtsPalette.Darken;
            for (int row = y0; row < y1; row++)
            {
                int sp = (row - wy) * s.Width - wx;
                int dp = row * Width;
                for (int col = x0; col < x1; col++)
                {
                    byte v = px[sp + col];
                    // Index 0 is transparent in every mode. For masks, only whether a pixel is
                    // nonzero matters.
                    if (v == 0) continue;
                    switch (mode)
                    {
                        case ModeNormal:
                            Pixels[dp + col] = remap != null ? remap[v] : v;
                            break;
                        case ModeDarken:
                            if (remap != null) v = remap[v];
                            // arg is the number of darken passes. A value of 0 applies only the
                            // remap.
                            for (int i = 0; i < arg; i++) v = dk[v];
                            Pixels[dp + col] = v;
                            break;
                        case ModeStipple:
                            if (((col + row + arg) & 1) == 0)
                                Pixels[dp + col] = remap != null
                                    ? remap[v] : v;
                            break;
                        case ModeSolid:
                            Pixels[dp + col] = index;
                            break;
                        case 17: // mask darken
                            // Darkens what is already in the framebuffer, ignoring the mask's own
                            // colors.
                            Pixels[dp + col] = dk[Pixels[dp + col]];
                            break;
                        case 18: // mask checkerboard
                            if (((col + row + arg) & 1) == 0)
                                Pixels[dp + col] = index;
                            break;
                    }
                }
            }
        }

        // ---- Blit ----

        /// <summary>
        /// Framebuffer to a Color32 array through the live palette built
        /// for the tick, optionally flipped vertically for Unity's
        /// bottom-up rows.
        /// </summary>
        public void ToColor32(Color32[] dest, int tick, bool flipVertical)
        {
            // The live palette buffer is allocated once per blitter and rebuilt for the given tick
            // on every call.
            SpaceRtsPalette.BuildLivePalette(live, tick);
            ToColor32(dest, live, flipVertical);
        }

        /// <summary>
        /// The same blit with an explicit palette array.
        /// </summary>
        public void ToColor32(Color32[] dest, Color32[] palette,
                              bool flipVertical)
        {
            // dest must hold Width * Height colors. With flipVertical, framebuffer row 0 lands in
            // the last dest row.
            int rowWidth = Width;
            for (int py = 0; py < Height; py++)
            {
                int row = py * rowWidth;
                int destRow = (flipVertical ? (Height - 1 - py) : py)
                              * rowWidth;
                for (int px = 0; px < rowWidth; px++)
                    dest[destRow + px] = palette[Pixels[row + px]];
            }
        }

        private readonly Color32[] live = new Color32[256];
    }
}
