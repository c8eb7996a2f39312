namespace InternetCafeIdle
{
    /// <summary>
    /// The Saltcliff scene: one rule per run of props, placed by segment along the loop.
    /// </summary>
    public static class RpmSceneSaltcliff
    {
        /// <summary>
        /// Kinds below 32 are greenery and get no mesh when placed; kinds from 32 up take
        /// props.Meshes[kind - 32] unless the placement supplies its own mesh.
        /// </summary>
        private const byte Pine = 1, Cypress = 2, Bush = 3, Palm = 4;
        /// <summary>
        /// These values must stay in step with the order of props.Meshes, since a kind of 32 + i
        /// draws mesh i.
        /// </summary>
        private const byte Lighthouse = 32, House = 33, Grandstand = 34, Gantry = 35, Pier = 36, Lamp = 37,
                           Hut = 38, Boulder = 39;

        /// <summary>
        /// Each rule gives kind, segment, start, end and spacing within that segment, then side (-1
        /// left, 1 right, 0 both), setback past the edge and random extra setback. Every segment
        /// used needs a following entry in the track's SegmentStart.
        /// </summary>
        public static RpmSceneRule[] Rules()
        {
            // A new array on every call, so a caller may keep or alter it. A To just past From
            // with a spacing of 100 places a single prop, as with the stands, lighthouse and huts.
            return new[]
            {
                // — Segment 0: a gantry over the start, lamps and palms on the left, stands and greenery on the right.
                new RpmSceneRule(35, 0, 0f, 1f, 100f, 0,  0f, 0f),    // gantry over the road at the grid
                new RpmSceneRule(37, 0, 20f, 0f, 40f, -1, 0.6f, 0f),  // a lamp on the left edge down the straight
                new RpmSceneRule(4, 0, 35f, -20f, 34f, -1, 5f, 4f),   // palms down the left
                new RpmSceneRule(34, 0, 70f, 71f, 100f, 1, 4f, 0f),   // a stand down the right
                new RpmSceneRule(34, 0, 150f, 151f, 100f, 1, 4f, 0f), // and another further on
                new RpmSceneRule(3, 0, 210f, -10f, 22f, 1, 3f, 5f),   // bushes on the right
                new RpmSceneRule(4, 0, 230f, -30f, 45f, 1, 9f, 6f),   // palms on the right

                // — Segment 1: palms both sides, bushes on the right.
                new RpmSceneRule(4, 1, 10f, 0f, 30f, -1, 5f, 4f),
                new RpmSceneRule(4, 1, 20f, 0f, 26f, 1, 6f, 6f),
                new RpmSceneRule(3, 1, 5f, 0f, 18f, 1, 14f, 4f),

                // — Segment 2: pines on the right, boulders on the left.
                new RpmSceneRule(1, 2, 0f, 0f, 14f, 1, 4f, 10f),
                new RpmSceneRule(1, 2, 7f, 0f, 20f, 1, 18f, 8f),
                new RpmSceneRule(39, 2, 30f, 0f, 60f, -1, 4f, 2f),

                // — Segment 3: pines and cypresses on the left.
                new RpmSceneRule(1, 3, 0f, 0f, 13f, -1, 4f, 9f),
                new RpmSceneRule(2, 3, 5f, 0f, 30f, -1, 16f, 6f),

                // — Segment 4: a lighthouse and a hut on the right, cypresses and bushes with them.
                new RpmSceneRule(32, 4, 70f, 71f, 100f, 1, 24f, 0f),
                new RpmSceneRule(38, 4, 52f, 53f, 100f, 1, 12f, 0f),
                new RpmSceneRule(2, 4, 0f, -30f, 24f, 1, 4f, 5f),
                new RpmSceneRule(3, 4, 10f, -20f, 16f, 1, 2f, 3f),

                // — Segment 8: houses and cypresses on the right.
                new RpmSceneRule(33, 8, 40f, 0f, 26f, 1, 6f, 8f),
                new RpmSceneRule(2, 8, 20f, 0f, 36f, 1, 2f, 2f),

                // — Segment 9: palms on the left, houses on the right.
                new RpmSceneRule(4, 9, 0f, 0f, 24f, -1, 5f, 4f),
                new RpmSceneRule(33, 9, 0f, 0f, 22f, 1, 6f, 6f),

                // — Segment 10: the pier under the road, lamps on both edges.
                new RpmSceneRule(36, 10, 20f, -15f, 40f, 0, 0f, 0f),
                new RpmSceneRule(37, 10, 10f, -5f, 40f, 0, 0.2f, 0f),

                // — Segment 11: palms both sides.
                new RpmSceneRule(4, 11, 5f, 0f, 20f, -1, 4f, 3f),
                new RpmSceneRule(4, 11, 10f, 0f, 20f, 1, 4f, 4f),

                // — Segment 12: bushes and cypresses on the left, pines on the right.
                new RpmSceneRule(3, 12, 0f, 0f, 20f, -1, 8f, 6f),
                new RpmSceneRule(1, 12, 0f, 0f, 12f, 1, 5f, 12f),
                new RpmSceneRule(2, 12, 10f, 0f, 40f, -1, 16f, 6f),

                // — Segment 13: pines on the right, boulders on the left.
                new RpmSceneRule(1, 13, 0f, 0f, 12f, 1, 4f, 10f),
                new RpmSceneRule(39, 13, 20f, 0f, 45f, -1, 4f, 2f),

                // — Segment 14: cypresses and a hut on the right, boulders on the left.
                new RpmSceneRule(2, 14, 0f, 0f, 18f, 1, 4f, 8f),
                new RpmSceneRule(38, 14, 70f, 71f, 100f, 1, 16f, 0f),
                new RpmSceneRule(39, 14, 10f, 0f, 50f, -1, 4f, 2f),

                // — Segment 15: palms and lamps on the left, houses on the right.
                new RpmSceneRule(4, 15, 10f, 0f, 30f, -1, 5f, 4f),
                new RpmSceneRule(33, 15, 20f, 0f, 28f, 1, 10f, 8f),
                new RpmSceneRule(37, 15, 30f, 0f, 40f, -1, 0.6f, 0f),
            };
        }
    }
}
