using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The drawn ground of a KINGS match: the terrain baked into a tile atlas, the node art laid
    /// on it, and which nodes are spent.
    /// </summary>
    public sealed class KingsMap
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int PixelWidth;
        public readonly int PixelHeight;
        public readonly byte[] CornerTerrain;

        public readonly int CrystalCount;
        /// <summary>World pixels of each node's art.</summary>
        public readonly int[] CrystalX;
        public readonly int[] CrystalY;
        public readonly int[] CrystalSize;
        public readonly int[] CrystalVariant;
        /// <summary>KingsMapDef's node kinds: every kind but 2 is gold, 2 is a pine.</summary>
        public readonly int[] CrystalKind;
        public readonly bool[] CrystalDepleted;

        private readonly byte[] atlas;
        private readonly ushort[] tileIndex;
        private readonly byte[] tileTerrain;

        public KingsMap(byte[] cornerTerrain, int width, int height, int crystalCount)
        {
            Width = width;
            Height = height;
            PixelWidth = width * KingsBlitter.TileSize;
            PixelHeight = height * KingsBlitter.TileSize;
            CornerTerrain = cornerTerrain;
            new KingsTileBaker(cornerTerrain, width, height).Bake(out atlas, out _, out tileIndex, out tileTerrain);

            CrystalCount = crystalCount;
            CrystalX = new int[crystalCount];
            CrystalY = new int[crystalCount];
            CrystalSize = new int[crystalCount];
            CrystalVariant = new int[crystalCount];
            CrystalKind = new int[crystalCount];
            CrystalDepleted = new bool[crystalCount];
        }

        /// <summary>The layer at a tile's centre; off the map reads Void.</summary>
        public SpaceRtsTerrain TerrainAt(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return SpaceRtsTerrain.Void;
            return (SpaceRtsTerrain)tileTerrain[ty * Width + tx];
        }

        /// <summary>
        /// Keeps a view of viewW x viewH inside the map; a map narrower than the view is centred in
        /// it.
        /// </summary>
        public void ClampCamera(ref int x, ref int y, int viewW, int viewH)
        {
            x = PixelWidth <= viewW ? (PixelWidth - viewW) / 2 : Math.Max(0, Math.Min(x, PixelWidth - viewW));
            y = PixelHeight <= viewH ? (PixelHeight - viewH) / 2 : Math.Max(0, Math.Min(y, PixelHeight - viewH));
        }

        /// <summary>
        /// Draws the ground seen from (camX, camY) into the screen rectangle (x, y, w, h). Outside
        /// the map the screen keeps what it holds. The blitter's clip is left as it was.
        /// </summary>
        public void Draw(KingsBlitter b, int camX, int camY, int x, int y, int w, int h)
        {
            int cx0 = b.ClipX0, cy0 = b.ClipY0, cx1 = b.ClipX1, cy1 = b.ClipY1;
            b.SetClip(x, y, w, h);
            const int t = KingsBlitter.TileSize;
            int tx0 = Math.Max(0, FloorDiv(camX, t)), ty0 = Math.Max(0, FloorDiv(camY, t));
            int tx1 = Math.Min(Width - 1, FloorDiv(camX + w - 1, t));
            int ty1 = Math.Min(Height - 1, FloorDiv(camY + h - 1, t));
            for (int ty = ty0; ty <= ty1; ty++)
                for (int tx = tx0; tx <= tx1; tx++)
                    b.DrawTile(atlas, tileIndex[ty * Width + tx] * t * t, t, x + tx * t - camX, y + ty * t - camY);
            b.ClipX0 = cx0; b.ClipY0 = cy0; b.ClipX1 = cx1; b.ClipY1 = cy1;
        }

        /// <summary>Rounds towards negative infinity, so a view left of or above the map finds no tile there.</summary>
        private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;
    }
}
