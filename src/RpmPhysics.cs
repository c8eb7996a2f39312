using System;
using System.Runtime.CompilerServices;

namespace InternetCafeIdle
{
    /// <summary>
    /// One sample of driver intent for one physics step.
    /// </summary>
    [Serializable]
    public struct RpmInput
    {
        public float Steer;       // -1..1, + = right
        public float Throttle;    // 0..1
        public float Brake;       // 0..1
        public bool Nitro;

        /// <summary>
        /// Every field keeps its default: no steer, throttle or brake and Nitro off, so a car given
        /// this only coasts.
        /// </summary>
        public static RpmInput None { get { return default(RpmInput); } }
    }

    /// <summary>
    /// 64-bit FNV-1a, mixing values byte by byte starting with the lowest byte.
    /// </summary>
    public static class RpmHash
    {
        /// <summary>
        /// This is the 64-bit FNV offset basis, and 1099511628211 below is the 64-bit FNV prime.
        /// Changing either of them, or the byte order, changes every hash.
        /// </summary>
        public const ulong Seed = 14695981039346656037UL;

        public static ulong Mix(ulong h, int value)
        {
            // The cast keeps the two's-complement bits, so -1 feeds four 0xFF bytes. Exactly four
            // bytes go in, lowest first, on any platform endianness.
            uint v = (uint)value;
            for (int i = 0; i < 4; i++)
            {
                h ^= v & 0xFF;
                h *= 1099511628211UL;
                v >>= 8;
            }
            return h;
        }

        public static ulong Mix(ulong h, float value)
        {
            RpmFloatBits bits = new RpmFloatBits { F = value };
            return Mix(h, bits.I);
        }

        public static ulong Mix(ulong h, bool value)
        {
            // A bool hashes exactly like the int 1 or 0, so only the order of Mix calls tells such
            // values apart.
            return Mix(h, value ? 1 : 0);
        }
    }

    /// <summary>
    /// The saltcliff course as a segment table. Its turns add up to one full
    /// right-hand loop; the start straight and the bridge straight are fitted
    /// so that the loop closes.
    /// </summary>
    public static class RpmTrackSaltcliff
    {
        public const string Id = "saltcliff";

        // Surface ids for RpmSegmentDef.SurfaceLeft / SurfaceRight.
        public const byte SurfaceGrass = 0;
        public const byte SurfaceSand = 1;
        public const byte SurfaceRock = 2;
        public const byte SurfaceWater = 3;

        // Scenery ids for RpmSegmentDef.SceneryLeft / SceneryRight.
        public const byte SceneryNone = 0;
        public const byte ScenerySeaWall = 1;
        public const byte SceneryPalms = 2;
        public const byte SceneryCliff = 3;
        public const byte SceneryLighthouse = 4;
        public const byte SceneryTown = 5;
        public const byte SceneryPines = 6;
        public const byte SceneryBay = 7;
        public const byte SceneryGrandstand = 8;

        private const RpmTrackFlags RailL = RpmTrackFlags.RailLeft;
        private const RpmTrackFlags RailR = RpmTrackFlags.RailRight;
        private const RpmTrackFlags WallL = RpmTrackFlags.WallLeft;
        private const RpmTrackFlags WallR = RpmTrackFlags.WallRight;
        /// <summary>
        /// Tunnel and bridge rows have runoff 0, so their limit is half width plus shoulder whether
        /// or not a barrier flag counts. In the tunnel that is 12/2 + 1 = 7 m.
        /// </summary>
        private const RpmTrackFlags Tunnel = RpmTrackFlags.Tunnel | RpmTrackFlags.WallLeft | RpmTrackFlags.WallRight;
        private const RpmTrackFlags Bridge = RpmTrackFlags.Bridge | RpmTrackFlags.RailLeft | RpmTrackFlags.RailRight;

        public static RpmTrack Create()
        {
            return new RpmTrack(Id, Table());
        }

        /// <summary>
        /// Each call builds a new array, so lengths fitted for one RpmTrack never show up in
        /// another call's table.
        /// </summary>
        public static RpmSegmentDef[] Table()
        {
            // The turns sum to +360 (90 - 35 + 45 + 50 + 90 + 90 - 30 + 30 + 30), as the
            // constructor requires. The two Fit rows must stay straights; 380 and 420 are only
            // starting lengths for the closure fit. Segment 0 blends from segment 15's EndHeight,
            // so both ending at 0 keeps the start flat.
            return new RpmSegmentDef[]
            {
                //          L      turn endY  bank w    sh    runoff flags  sfcL sfcR scL scR
                Fit(Seg(380f,   0f,  0f,  0f,  14f, 3f, 10f, RailL,  1, 0, 1,  8)), //  0 start straight (fitted)
                        Seg(180f,  90f,  2f,  5f,  14f, 3f, 12f, RailL,  1, 0, 1,  2), //  1 right 90
                        Seg(180f,   0f, 10f,  0f,  13f, 3f, 10f, RailL,  2, 0, 3,  6), //  2 straight climb
                        Seg(130f, -35f, 16f, -3f,  13f, 3f, 10f, RailR,  0, 2, 6,  3), //  3 left 35
                        Seg(150f,  45f, 22f,  4f,  13f, 3f, 10f, WallL,  2, 0, 3,  4), //  4 right 45
                        Seg(90f,    0f, 24f,  0f,  12f, 1f,  0f, Tunnel, 2, 2, 0,  0), //  5 tunnel entry
                        Seg(290f,  50f, 24f,  3f,  12f, 1f,  0f, Tunnel, 2, 2, 0,  0), //  6 tunnel, right 50
                        Seg(90f,    0f, 22f,  0f,  12f, 1f,  0f, Tunnel, 2, 2, 0,  0), //  7 tunnel exit
                        Seg(340f,   0f, 10f,  0f,  13f, 3f, 10f, WallL,  2, 0, 3,  5), //  8 straight
                        Seg(140f,  90f,  6f,  6f,  14f, 3f, 14f, RailL,  1, 0, 7,  5), //  9 right 90
                Fit(Seg(420f,   0f,  8f,  0f,  13f, 1.5f, 0f, Bridge, 3, 3, 7,  7)), // 10 bridge straight (fitted)
                        Seg(60f,    0f,  6f,  0f,  14f, 3f, 10f, RailL,  1, 0, 7,  2), // 11 straight
                        Seg(240f,  90f,  4f,  8f,  14f, 3f, 14f, RailL,  0, 0, 2,  6), // 12 right 90
                        Seg(120f, -30f,  3f, -3f,  13f, 3f, 10f, RailL,  2, 0, 3,  6), // 13 left 30
                        Seg(120f,  30f,  2f,  3f,  13f, 3f, 10f, RailL,  2, 0, 3,  4), // 14 right 30
                        Seg(170f,  30f,  0f,  4f,  14f, 3f, 12f, RailL,  1, 0, 1,  5), // 15 right 30 back to the start
            };
        }

        /// <summary>
        /// Arguments follow the table header's column order; swapping two float columns still
        /// compiles.
        /// </summary>
        private static RpmSegmentDef Seg(float length, float turn, float endHeight, float bank,
            float width, float shoulder, float runoff, RpmTrackFlags flags,
            byte surfaceLeft, byte surfaceRight, byte sceneryLeft, byte sceneryRight)
        {
            return new RpmSegmentDef
            {
                Length = length, Turn = turn, EndHeight = endHeight, Bank = bank,
                Width = width, Shoulder = shoulder, Runoff = runoff, Flags = flags,
                SurfaceLeft = surfaceLeft, SurfaceRight = surfaceRight,
                SceneryLeft = sceneryLeft, SceneryRight = sceneryRight,
            };
        }

        private static RpmSegmentDef Fit(RpmSegmentDef d)
        {
            d.FitLength = true;
            return d;
        }
    }
}
