
/*
 * Converts positions between 1/256-pixel units, pixels and 16-pixel tiles, measures distances with
 * integer square roots, and picks one of eight facings from a movement vector, all without
 * floating point.
 */
namespace InternetCafeIdle
{
    /// <summary>Fixed-point geometry: 16px tiles, 256 units per pixel, integer isqrt distances.</summary>
    public static class KingsFx
    {
        public const int Shift = 8;            // fixed-point px: 256 units per pixel.
        public const int One = 1 << Shift;
        public const int TilePx = 16;          // the sim's tile size.
        public const int TileFx = TilePx << Shift; // 4096

        public static int FromPx(int px) => px << Shift;

        public static int ToPx(int fx) => fx >> Shift;

        /// <summary>
        /// Shifting by Shift+4 divides by 4096, one tile, and floors, so -1 maps to tile -1, not 0.
        /// </summary>
        public static int ToTile(int fx) => fx >> (Shift + 4);

        /// <summary>
        /// Tile 3 gives 3*4096 + 2048 = 14336, the middle of that tile.
        /// </summary>
        public static int TileCentre(int tile) => tile * TileFx + (TileFx >> 1);

        public static long DistSq(int x0, int y0, int x1, int y1)
        {
            long dx = x1 - x0, dy = y1 - y0;
            return dx * dx + dy * dy;
        }

        public static int Dist(int x0, int y0, int x1, int y1) => (int)ISqrt(DistSq(x0, y0, x1, y1));

        /// <summary>
        /// Binary digit-by-digit root returning floor(sqrt(v)), so ISqrt(10) = 3; zero or negative
        /// input gives 0.
        /// </summary>
        public static long ISqrt(long v)
        {
            if (v <= 0) return 0;
            long result = 0, bit = 1L << 62;
            while (bit > v) bit >>= 2;
            while (bit != 0)
            {
                if (v >= result + bit) { v -= result + bit; result = (result >> 1) + bit; }
                else result >>= 1;
                bit >>= 2;
            }
            return result;
        }

        /// <summary>0..7 clockwise from north; straight-on-when-within-22.5deg rule; zero delta keeps current.</summary>
        public static int Facing8(int dx, int dy, int current)
        {
            if (dx == 0 && dy == 0) return current;
            long ax = dx < 0 ? -(long)dx : dx, ay = dy < 0 ? -(long)dy : dy;
            // Passes when |dx|/|dy| is at most 106/256, about 0.41, and negative dy means north.
            // (1,-5) passes with 256 <= 530 and faces 0, while (3,-3) fails both tests and faces
            // 1.
            if (ax * 256 <= ay * 106) return dy < 0 ? 0 : 4;
            if (ay * 256 <= ax * 106) return dx > 0 ? 2 : 6;
            if (dx > 0) return dy < 0 ? 1 : 3;
            return dy < 0 ? 7 : 5;
        }
    }
}
