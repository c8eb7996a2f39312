using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The drawn ground of one GLXY map: its corner terrain baked once by
    /// <see cref="SpaceRtsTileBaker"/> into an atlas of 16 x 16 tiles, plus the crystal props the
    /// renderer sorts with the objects.
    /// </summary>
    public sealed class SpaceRtsMap
    {
        public readonly int Width, Height, PixelWidth, PixelHeight;
        public readonly int CrystalCount;
        /// <summary>Crystal prop positions in world pixels, with their art size and variant.</summary>
        public readonly int[] CrystalX, CrystalY, CrystalSize, CrystalVariant;

        private readonly byte[] atlas;
        private readonly ushort[] tileIndex;
        private readonly byte[] tileTerrain;

        /// <summary>
        /// corners holds (width + 1) x (height + 1) terrain ids; the crystal arrays are taken as
        /// given.
        /// </summary>
        public SpaceRtsMap(byte[] corners, int width, int height, int[] crystalX, int[] crystalY, int[] crystalSize, int[] crystalVariant)
        {
            Width = width;
            Height = height;
            PixelWidth = width * SpaceRtsTiles.TileSize;
            PixelHeight = height * SpaceRtsTiles.TileSize;
            CrystalCount = crystalX.Length;
            CrystalX = crystalX;
            CrystalY = crystalY;
            CrystalSize = crystalSize;
            CrystalVariant = crystalVariant;
            new SpaceRtsTileBaker(corners, width, height).Bake(out atlas, out _, out tileIndex, out tileTerrain);
        }

        /// <summary>The terrain at the tile's centre pixel; off the map reads as void.</summary>
        public SpaceRtsTerrain TerrainAt(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return SpaceRtsTerrain.Void;
            return (SpaceRtsTerrain)tileTerrain[ty * Width + tx];
        }

        /// <summary>Division rounding towards negative infinity, so -1 / 16 is -1.</summary>
        public static int FloorDiv(int a, int b)
        {
            int q = a / b;
            return (a % b != 0 && (a < 0) != (b < 0)) ? q - 1 : q;
        }

        /// <summary>Keeps a view of vw x vh pixels inside the map; a map smaller than the view pins it at 0.</summary>
        public void ClampCamera(ref int x, ref int y, int vw, int vh)
        {
            x = Math.Max(0, Math.Min(x, PixelWidth - vw));
            y = Math.Max(0, Math.Min(y, PixelHeight - vh));
        }

        /// <summary>
        /// Draws the ground seen from (camX, camY) into the screen rectangle (vx, vy, vw, vh),
        /// clipped to it; tiles off the map are left as they are.
        /// </summary>
        public void Draw(SpaceRtsBlitter b, int camX, int camY, int vx, int vy, int vw, int vh)
        {
            b.SetClip(vx, vy, vw, vh);
            int tx0 = Math.Max(0, FloorDiv(camX, 16)), ty0 = Math.Max(0, FloorDiv(camY, 16));
            int tx1 = Math.Min(Width - 1, FloorDiv(camX + vw - 1, 16)), ty1 = Math.Min(Height - 1, FloorDiv(camY + vh - 1, 16));
            for (int ty = ty0; ty <= ty1; ty++)
                for (int tx = tx0; tx <= tx1; tx++)
                    b.DrawTile(atlas, tileIndex[ty * Width + tx] * 256, 16, vx + tx * 16 - camX, vy + ty * 16 - camY);
            b.ResetClip();
        }
    }
}
