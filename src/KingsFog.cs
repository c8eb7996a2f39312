namespace InternetCafeIdle
{
    /// <summary>
    /// Explored ground of one side. Unexplored is black, explored but out of sight is dimmed,
    /// visible is plain; the edges between the states are blended with a dither.
    /// </summary>
    public sealed class KingsFog
    {
        /// <summary>Four tiles sum to 0..8 at a corner: 0 all unexplored, 4 all explored, 8 all visible.</summary>
        public const byte Unexplored = 0;
        public const byte Explored = 1;
        public const byte Visible = 2;

        private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        public readonly int Width;
        public readonly int Height;
        public readonly byte[] State;

        public KingsFog(int width, int height)
        {
            Width = width;
            Height = height;
            State = new byte[width * height];
        }

        public void Reset(byte state)
        {
            for (int i = 0; i < State.Length; i++) State[i] = state;
        }

        /// <summary>Visible ground goes back to explored.</summary>
        public void ClearVisible()
        {
            for (int i = 0; i < State.Length; i++) if (State[i] == Visible) State[i] = Explored;
        }

        /// <summary>Reveal a disc of tiles around the point, clipped to the map.</summary>
        public void Reveal(int tx, int ty, int radius)
        {
            // radius² + radius rounds the disc outward; radius 0 reveals only the centre tile.
            int r2 = radius * radius + radius;
            for (int y = System.Math.Max(0, ty - radius); y <= System.Math.Min(Height - 1, ty + radius); y++)
                for (int x = System.Math.Max(0, tx - radius); x <= System.Math.Min(Width - 1, tx + radius); x++)
                    if ((x - tx) * (x - tx) + (y - ty) * (y - ty) <= r2) State[y * Width + x] = Visible;
        }

        /// <summary>Tiles off the map read as the nearest edge tile.</summary>
        public byte Get(int tx, int ty)
        {
            tx = tx < 0 ? 0 : tx >= Width ? Width - 1 : tx;
            ty = ty < 0 ? 0 : ty >= Height ? Height - 1 : ty;
            return State[ty * Width + tx];
        }

        /// <summary>Tiles are 16 px; the arithmetic shift floors negative pixels.</summary>
        public byte GetAtPixel(int worldX, int worldY) => Get(worldX >> 4, worldY >> 4);

        private int CornerSum(int cx, int cy) => Get(cx - 1, cy - 1) + Get(cx, cy - 1) + Get(cx - 1, cy) + Get(cx, cy);

        public void Draw(KingsBlitter b, int camX, int camY, int vx, int vy, int vw, int vh)
        {
            b.SetClip(vx, vy, vw, vh);
            byte[] px = b.Pixels;
            byte[] darken = KingsPalette.Darken;
            for (int cy = camY >> 4; cy <= (camY + vh - 1) >> 4; cy++)
            {
                int sy0 = vy + cy * 16 - camY;
                for (int cx = camX >> 4; cx <= (camX + vw - 1) >> 4; cx++)
                {
                    int sx0 = vx + cx * 16 - camX;
                    int c00 = CornerSum(cx, cy), c10 = CornerSum(cx + 1, cy);
                    int c01 = CornerSum(cx, cy + 1), c11 = CornerSum(cx + 1, cy + 1);
                    // Flat tiles take a whole-tile shortcut.
                    if (c00 == c10 && c00 == c01 && c00 == c11)
                    {
                        if (c00 == 0) b.FillRect(sx0, sy0, 16, 16, 1);
                        else if (c00 == 4) b.DarkenRect(sx0, sy0, 16, 16);
                        if (c00 == 0 || c00 == 4 || c00 == 8) continue;
                    }
                    int x0 = System.Math.Max(sx0, b.ClipX0), x1 = System.Math.Min(sx0 + 16, b.ClipX1);
                    int y0 = System.Math.Max(sy0, b.ClipY0), y1 = System.Math.Min(sy0 + 16, b.ClipY1);
                    for (int py = y0; py < y1; py++)
                    {
                        int fy = 2 * (py - sy0) + 1;
                        int left = (32 - fy) * c00 + fy * c01;
                        int right = (32 - fy) * c10 + fy * c11;
                        int row = py * KingsBlitter.Width;
                        for (int ppx = x0; ppx < x1; ppx++)
                        {
                            int fx = 2 * (ppx - sx0) + 1;
                            // 0 when fully visible, 4096 explored, 8192 unexplored; the dither is
                            // keyed on map pixels so it stays fixed as the camera scrolls.
                            int area = 8192 - ((32 - fx) * left + fx * right);
                            int band = area >= 4096 ? 4096 : 0;
                            int offset = System.Math.Min(4095, System.Math.Max(0, (area - band - 2048) * 2 + 2048));
                            int mx = cx * 16 + ppx - sx0, my = cy * 16 + py - sy0;
                            int level = (band >> 12) + ((offset + (Bayer[((my & 3) << 2) | (mx & 3)] << 8) + 128) >> 12);
                            if (level == 1) px[row + ppx] = darken[px[row + ppx]];
                            else if (level >= 2) px[row + ppx] = 1;
                        }
                    }
                }
            }
            b.ResetClip();
        }
    }
}
