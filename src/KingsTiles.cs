namespace InternetCafeIdle
{
    /// <summary>
    /// The KINGS ground colours. The ground is laid out as GLXY's (SpaceRtsTiles: the same
    /// layers, masks, faces and rims); its colours are moved onto the winter ramps of
    /// KingsPalette, which share GLXY's ramp layout: open water on the water cycle, ice, stone,
    /// snow and frozen earth.
    /// </summary>
    public static class KingsTiles
    {
        /// <summary>
        /// The KINGS ramp each GLXY ground ramp is drawn in, by GLXY ramp id; -1 keeps the ramp.
        /// Space becomes water, Metal ice, Rock stone, Dust snow, Crystal earth, and the hazard and
        /// glass trims ice.
        /// </summary>
        private static readonly int[] GroundRamp =
        {
            KingsPalette.RampWaterCycle, KingsPalette.RampIce, KingsPalette.RampStone,
            KingsPalette.RampSnow, KingsPalette.RampEarth, -1, -1, -1, -1, -1, -1, -1, -1, -1,
            -1, -1, -1, -1, KingsPalette.RampIce, KingsPalette.RampIce, -1,
        };

        /// <summary>Ice takes the grain of the snow rather than GLXY's deck plates.</summary>
        public static byte Texture(int t, int x, int y)
        {
            if (t == 4) return Retint(SpaceRtsTiles.DustTexture(x, y), KingsPalette.RampIce);
            return Retint(SpaceRtsTiles.Texture(t, x, y));
        }

        /// <summary>0 leaves the pixel to the plain texture, as in GLXY.</summary>
        public static byte FaceColour(int upper, int lower, int x, int y, int r, int h)
        {
            byte c = SpaceRtsTiles.FaceColour(upper, lower, x, y, r, h);
            return c == 0 ? c : Retint(c);
        }

        /// <summary>Ice lies flat on the water: its lip throws no shadow. Every other face does.</summary>
        public static bool FaceCastsShadow(int upper)
        {
            return upper != 4;
        }

        /// <summary>Where a layer keeps its own colour at an edge, the given colour stands.</summary>
        public static byte Rim(int layer, int lowerLayer, int dir, byte baseColour)
        {
            byte c = SpaceRtsTiles.Rim(layer, lowerLayer, dir, 0);
            return c == 0 ? baseColour : Retint(c);
        }

        /// <summary>Open water along a bank: a line of pale ice.</summary>
        public static byte WaterRim()
        {
            return KingsPalette.RampIndex(KingsPalette.RampIce, 12);
        }

        /// <summary>The minimap's colour of a tile, the inks of the setup screen's map preview.</summary>
        public static byte MinimapColour(SpaceRtsTerrain t)
        {
            switch (t)
            {
                case SpaceRtsTerrain.Void: return KingsPalette.RampIndex(KingsPalette.RampNight, 14);
                case SpaceRtsTerrain.Dust: return KingsPalette.RampIndex(KingsPalette.RampSnow, 12);
                case SpaceRtsTerrain.Crystal: return KingsPalette.RampIndex(KingsPalette.RampEarth, 9);
                case SpaceRtsTerrain.Rock: return KingsPalette.RampIndex(KingsPalette.RampStone, 18);
                case SpaceRtsTerrain.Metal: return KingsPalette.RampIndex(KingsPalette.RampIce, 12);
                default: return KingsPalette.RampIndex(KingsPalette.RampSnow, 10);
            }
        }

        /// <summary>
        /// A GLXY ground colour at the same place along its KINGS ramp. Colours on no ground ramp
        /// come back unchanged.
        /// </summary>
        private static byte Retint(byte c)
        {
            int from = KingsPalette.RampOf[c];
            return from < 0 || GroundRamp[from] < 0 ? c : Retint(c, GroundRamp[from]);
        }

        /// <summary>A colour at the same place along another ramp.</summary>
        private static byte Retint(byte c, int to)
        {
            int from = KingsPalette.RampOf[c];
            if (from < 0) return c;
            int step = (c - KingsPalette.RampStart[from]) * KingsPalette.RampLength[to] / KingsPalette.RampLength[from];
            return KingsPalette.RampIndex(to, step);
        }
    }
}
