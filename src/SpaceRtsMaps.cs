namespace InternetCafeIdle
{
    /// <summary>
    /// The three skirmish maps, by setup index: 0 Meridian, 1 Farside, 2 Splinter. Each is
    /// 64 x 64 tiles, laid for player 0 and mirrored for player 1.
    /// </summary>
    public static class SpaceRtsMaps
    {
        public const int Count = 3;

        private static readonly string[] Ids = { "meridian", "farside", "splinter" };

        /// <summary>Indices outside 0..2 read as Meridian.</summary>
        public static string IdOf(int index)
        {
            return index >= 0 && index < Count ? Ids[index] : Ids[0];
        }

        /// <summary>A fresh definition of the map; indices outside 0..2 give Meridian.</summary>
        public static SpaceRtsMapDef ByIndex(int index)
        {
            switch (index)
            {
                case 1: return Farside();
                case 2: return Splinter();
                default: return Meridian();
            }
        }

        // Both bases on highland in opposite corners, one ramp each; a void pit in the middle.
        private static SpaceRtsMapDef Meridian()
        {
            var m = new SpaceRtsMapDef(Ids[0], 64, 64, SpaceRtsTerrain.Dust)
                .Fill(SpaceRtsTerrain.Highland, 1, 1, 18, 16).Ramp(19, 7, 1, 3).Start(5, 5)
                .Fill(SpaceRtsTerrain.Crystal, 25, 1, 11, 3).Expansion(28, 6)
                .Fill(SpaceRtsTerrain.Crystal, 1, 37, 3, 11).Expansion(7, 40)
                .Fill(SpaceRtsTerrain.Rock, 26, 26, 12, 12).Fill(SpaceRtsTerrain.Void, 29, 29, 6, 6);
            BaseNodes(m, 14, 2, 1);
            m.Node(26, 2, SpaceRtsSimStats.NodeAmount).Node(28, 2, SpaceRtsSimStats.NodeAmount)
                .Node(30, 2, SpaceRtsSimStats.SmallNodeAmount).Node(32, 2, SpaceRtsSimStats.SmallNodeAmount);
            m.Node(2, 38, SpaceRtsSimStats.NodeAmount).Node(2, 40, SpaceRtsSimStats.NodeAmount)
                .Node(2, 42, SpaceRtsSimStats.SmallNodeAmount).Node(2, 44, SpaceRtsSimStats.SmallNodeAmount);
            return m;
        }

        // Bases in the other two corners; metal plates and void trenches across the middle.
        private static SpaceRtsMapDef Farside()
        {
            var m = new SpaceRtsMapDef(Ids[1], 64, 64, SpaceRtsTerrain.Dust)
                .Fill(SpaceRtsTerrain.Highland, 45, 1, 18, 16).Ramp(44, 7, 1, 3).Start(55, 5)
                .Fill(SpaceRtsTerrain.Crystal, 60, 37, 3, 11).Expansion(53, 40)
                .Fill(SpaceRtsTerrain.Metal, 20, 20, 8, 8)
                .Fill(SpaceRtsTerrain.Void, 8, 28, 16, 3);
            BaseNodes(m, 48, 2, -1);
            m.Node(61, 38, SpaceRtsSimStats.NodeAmount).Node(61, 40, SpaceRtsSimStats.NodeAmount)
                .Node(61, 42, SpaceRtsSimStats.SmallNodeAmount).Node(61, 44, SpaceRtsSimStats.SmallNodeAmount);
            return m;
        }

        // Bases at the west and east edges; void splinters cut the field into lanes.
        private static SpaceRtsMapDef Splinter()
        {
            var m = new SpaceRtsMapDef(Ids[2], 64, 64, SpaceRtsTerrain.Dust)
                .Fill(SpaceRtsTerrain.Highland, 1, 22, 16, 20).Ramp(17, 30, 1, 4).Start(5, 30)
                .Fill(SpaceRtsTerrain.Crystal, 1, 3, 3, 9).Expansion(6, 6)
                .Fill(SpaceRtsTerrain.Void, 24, 6, 2, 20).Fill(SpaceRtsTerrain.Rock, 34, 2, 6, 8);
            BaseNodes(m, 13, 24, 1);
            m.Node(2, 4, SpaceRtsSimStats.NodeAmount).Node(2, 6, SpaceRtsSimStats.NodeAmount)
                .Node(2, 8, SpaceRtsSimStats.SmallNodeAmount).Node(2, 10, SpaceRtsSimStats.SmallNodeAmount);
            return m;
        }

        // The six full nodes of a main base in a shallow arc; side +1 bows it right, -1 left.
        private static void BaseNodes(SpaceRtsMapDef m, int x, int y, int side)
        {
            for (int i = 0; i < 6; i++)
            {
                int bow = i == 0 || i == 5 ? 0 : side;
                m.Node(x + bow, y + i * 2, SpaceRtsSimStats.NodeAmount);
            }
        }
    }
}
