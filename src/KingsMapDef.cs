using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// One KINGS map as the simulation and the setup screen read it: the corner terrain, one row
    /// of marks per tile row, the two start HQs, the resource nodes and the expansion sites.
    ///
    /// A map is written as rows of characters, one per tile. Ground: '.' snow, ',' frozen earth,
    /// '^' stone, '=' ice, '~' open water, '#' highland. Marks, all on snow: '*' a large gold
    /// seam, '+' a small one, 't' a pine, 'A' and 'B' the top-left tile of each start HQ, 'e' an
    /// expansion site.
    /// </summary>
    public sealed class KingsMapDef
    {
        /// <summary>Node art kinds as KingsMap.CrystalKind reads them: every kind but Tree is gold.</summary>
        public const int KindLargeGold = 0;
        public const int KindSmallGold = 1;
        public const int KindTree = 2;

        public readonly string Id;
        public readonly int Width;
        public readonly int Height;
        /// <summary>(Width + 1) x (Height + 1) layers, row-major; each corner takes the lowest of the tiles around it.</summary>
        public readonly byte[] CornerTerrain;
        /// <summary>Marks[ty][tx]: the mark of one tile, '.' where there is none.</summary>
        public readonly string[] Marks;
        public readonly int[] StartTileX = new int[2];
        public readonly int[] StartTileY = new int[2];

        public readonly int NodeCount;
        public readonly int[] NodeTileX;
        public readonly int[] NodeTileY;
        public readonly int[] NodeAmount;
        public readonly int[] NodeArtKind;
        public readonly KingsResource[] NodeKind;

        public readonly int ExpansionCount;
        public readonly int[] ExpansionTileX;
        public readonly int[] ExpansionTileY;

        public KingsMapDef(string id, string[] rows)
        {
            Id = id;
            Height = rows.Length;
            Width = rows[0].Length;
            var layers = new byte[Width * Height];
            Marks = new string[Height];
            int nodes = 0, sites = 0;
            for (int ty = 0; ty < Height; ty++)
            {
                var marks = new char[Width];
                for (int tx = 0; tx < Width; tx++)
                {
                    char c = rows[ty][tx];
                    layers[ty * Width + tx] = Layer(c);
                    marks[tx] = Layer(c) == 1 && c != '.' ? c : '.';
                    if (c == '*' || c == '+' || c == 't') nodes++;
                    else if (c == 'e') sites++;
                }
                Marks[ty] = new string(marks);
            }

            CornerTerrain = new byte[(Width + 1) * (Height + 1)];
            for (int cy = 0; cy <= Height; cy++)
            {
                for (int cx = 0; cx <= Width; cx++)
                {
                    int low = 5;
                    for (int ty = Math.Max(0, cy - 1); ty <= Math.Min(Height - 1, cy); ty++)
                        for (int tx = Math.Max(0, cx - 1); tx <= Math.Min(Width - 1, cx); tx++)
                            low = Math.Min(low, layers[ty * Width + tx]);
                    CornerTerrain[cy * (Width + 1) + cx] = (byte)low;
                }
            }

            NodeCount = nodes;
            NodeTileX = new int[nodes];
            NodeTileY = new int[nodes];
            NodeAmount = new int[nodes];
            NodeArtKind = new int[nodes];
            NodeKind = new KingsResource[nodes];
            ExpansionCount = sites;
            ExpansionTileX = new int[sites];
            ExpansionTileY = new int[sites];
            int n = 0, s = 0;
            for (int ty = 0; ty < Height; ty++)
            {
                for (int tx = 0; tx < Width; tx++)
                {
                    char c = Marks[ty][tx];
                    if (c == 'A' || c == 'B')
                    {
                        StartTileX[c - 'A'] = tx;
                        StartTileY[c - 'A'] = ty;
                    }
                    else if (c == 'e')
                    {
                        ExpansionTileX[s] = tx;
                        ExpansionTileY[s++] = ty;
                    }
                    else if (c != '.')
                    {
                        NodeTileX[n] = tx;
                        NodeTileY[n] = ty;
                        NodeArtKind[n] = c == '*' ? KindLargeGold : c == '+' ? KindSmallGold : KindTree;
                        NodeAmount[n] = c == '*' ? KingsSimStats.NodeAmount
                            : c == '+' ? KingsSimStats.SmallNodeAmount : KingsSimStats.TreeAmount;
                        NodeKind[n++] = c == 't' ? KingsResource.Wood : KingsResource.Gold;
                    }
                }
            }
        }

        private static byte Layer(char c)
        {
            switch (c)
            {
                case '~': return 0;
                case ',': return 2;
                case '^': return 3;
                case '=': return 4;
                case '#': return 5;
                default: return 1;
            }
        }

        /// <summary>Where a node's art stands, in world pixels, and which size and variant it takes.</summary>
        public void NodeArt(int i, out int x, out int y, out int size, out int variant)
        {
            x = NodeTileX[i] * 16 + 8;
            y = NodeTileY[i] * 16 + 8;
            size = NodeArtKind[i] == KindLargeGold ? KingsCrystalArt.SizeLarge
                : NodeArtKind[i] == KindSmallGold ? KingsCrystalArt.SizeMedium : KingsCrystalArt.SizeSmall;
            variant = (NodeTileX[i] + NodeTileY[i]) & 1;
        }

        /// <summary>The simulation's grid: terrain from the corners, every node marked on its tile.</summary>
        public KingsSimGrid BuildGrid()
        {
            KingsSimGrid grid = KingsSimGrid.FromCorners(CornerTerrain, Width, Height);
            for (int i = 0; i < NodeCount; i++) grid.MarkNode(NodeTileX[i], NodeTileY[i], i);
            return grid;
        }

        /// <summary>The drawn map: the baked ground and the node art.</summary>
        public KingsMap BuildMap()
        {
            var map = new KingsMap(CornerTerrain, Width, Height, NodeCount);
            for (int i = 0; i < NodeCount; i++)
            {
                NodeArt(i, out map.CrystalX[i], out map.CrystalY[i], out map.CrystalSize[i], out map.CrystalVariant[i]);
                map.CrystalKind[i] = NodeArtKind[i];
            }
            return map;
        }
    }
}
