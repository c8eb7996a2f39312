using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// One skirmish map as data: the corner terrain, the ramps, the crystal nodes, both start
    /// sites and the expansion sites. Every feature is laid for the first commander and
    /// mirrored through the map centre for the second, so both sides get the same ground.
    /// </summary>
    public sealed class SpaceRtsMapDef
    {
        public readonly string Id;
        public readonly int Width, Height;
        /// <summary>(Width + 1) x (Height + 1) terrain ids, one per tile corner.</summary>
        public readonly byte[] Corners;
        /// <summary>HQ top-left tiles, player 0 then player 1.</summary>
        public readonly int[] StartTileX = new int[2], StartTileY = new int[2];

        private readonly List<int> nodeX = new List<int>(), nodeY = new List<int>(), nodeAmount = new List<int>();
        private readonly List<int> rampX = new List<int>(), rampY = new List<int>();
        private readonly List<int> expansionX = new List<int>(), expansionY = new List<int>();

        public int[] NodeTileX, NodeTileY, NodeAmount, ExpansionTileX, ExpansionTileY;

        public int NodeCount { get { return nodeX.Count; } }
        public int ExpansionCount { get { return expansionX.Count; } }

        public SpaceRtsMapDef(string id, int width, int height, SpaceRtsTerrain ground)
        {
            Id = id;
            Width = width;
            Height = height;
            Corners = new byte[(width + 1) * (height + 1)];
            for (int i = 0; i < Corners.Length; i++) Corners[i] = (byte)ground;
        }

        /// <summary>Covers tiles (tx, ty) to (tx + w - 1, ty + h - 1) with the terrain, and their mirror.</summary>
        public SpaceRtsMapDef Fill(SpaceRtsTerrain t, int tx, int ty, int w, int h)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                int x0 = pass == 0 ? tx : Width - tx - w, y0 = pass == 0 ? ty : Height - ty - h;
                for (int cy = Math.Max(0, y0); cy <= Math.Min(Height, y0 + h); cy++)
                    for (int cx = Math.Max(0, x0); cx <= Math.Min(Width, x0 + w); cx++)
                        Corners[cy * (Width + 1) + cx] = (byte)t;
            }
            return this;
        }

        /// <summary>Ramp tiles joining high and low ground, and their mirror.</summary>
        public SpaceRtsMapDef Ramp(int tx, int ty, int w, int h)
        {
            for (int y = ty; y < ty + h; y++)
                for (int x = tx; x < tx + w; x++)
                {
                    rampX.Add(x); rampY.Add(y);
                    rampX.Add(Width - 1 - x); rampY.Add(Height - 1 - y);
                }
            return this;
        }

        /// <summary>A crystal node and its mirror.</summary>
        public SpaceRtsMapDef Node(int tx, int ty, int amount)
        {
            nodeX.Add(tx); nodeY.Add(ty); nodeAmount.Add(amount);
            nodeX.Add(Width - 1 - tx); nodeY.Add(Height - 1 - ty); nodeAmount.Add(amount);
            NodeTileX = nodeX.ToArray(); NodeTileY = nodeY.ToArray(); NodeAmount = nodeAmount.ToArray();
            return this;
        }

        /// <summary>Player 0's HQ site; player 1 gets the mirrored footprint.</summary>
        public SpaceRtsMapDef Start(int tx, int ty)
        {
            int fp = SpaceRtsSimStats.Building(SpaceRtsFaction.Thalassin, SpaceRtsBuildingKind.HQ).Footprint;
            StartTileX[0] = tx; StartTileY[0] = ty;
            StartTileX[1] = Width - tx - fp; StartTileY[1] = Height - ty - fp;
            return this;
        }

        /// <summary>An HQ site for a second base, and its mirror.</summary>
        public SpaceRtsMapDef Expansion(int tx, int ty)
        {
            int fp = SpaceRtsSimStats.Building(SpaceRtsFaction.Thalassin, SpaceRtsBuildingKind.HQ).Footprint;
            expansionX.Add(tx); expansionY.Add(ty);
            expansionX.Add(Width - tx - fp); expansionY.Add(Height - ty - fp);
            ExpansionTileX = expansionX.ToArray(); ExpansionTileY = expansionY.ToArray();
            return this;
        }

        /// <summary>A fresh simulation grid: terrain from the corners, then ramps and nodes marked.</summary>
        public SpaceRtsSimGrid BuildGrid()
        {
            SpaceRtsSimGrid grid = SpaceRtsSimGrid.FromCorners(Corners, Width, Height);
            for (int i = 0; i < rampX.Count; i++) grid.MarkRamp(rampX[i], rampY[i]);
            for (int n = 0; n < nodeX.Count; n++) grid.MarkNode(nodeX[n], nodeY[n], n);
            return grid;
        }

        /// <summary>The drawn map, its crystal props placed where the nodes' art sits.</summary>
        public SpaceRtsMap BuildMap()
        {
            int n = NodeCount;
            int[] x = new int[n], y = new int[n], size = new int[n], variant = new int[n];
            for (int i = 0; i < n; i++) NodeArt(i, out x[i], out y[i], out size[i], out variant[i]);
            return new SpaceRtsMap(Corners, Width, Height, x, y, size, variant);
        }

        /// <summary>
        /// Where node n's crystal art stands in world pixels (a few pixels off the tile centre),
        /// and its size (full nodes medium or large, smaller ones small) and variant.
        /// </summary>
        public void NodeArt(int n, out int x, out int y, out int size, out int variant)
        {
            uint h = SpaceRtsTiles.Hash(nodeX[n], nodeY[n], 97);
            x = nodeX[n] * 16 + 8 + (int)(h % 5u) - 2;
            y = nodeY[n] * 16 + 8 + (int)((h >> 4) % 5u) - 2;
            // Crystal art sizes: 0 small, 1 medium, 2 large.
            size = nodeAmount[n] < SpaceRtsSimStats.NodeAmount ? 0 : (h >> 8) % 3u == 0u ? 2 : 1;
            variant = (int)((h >> 12) & 1u);
        }
    }
}
