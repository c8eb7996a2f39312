/*
 * Static definitions for the football match: enums for roles, difficulty levels and star
 * attributes, plus pitch and formation shapes, match sizes, play styles, clubs with kits and
 * quality multipliers, and per-difficulty AI tuning. Liga98Tables holds the fixed instances. Match
 * sizes pair a pitch with a formation, and each club points at a formation and at an entry of
 * Styles by index. Lookups go by club code (ClubIndex), by club index (StarNumber, AwayUsesAltKit)
 * and by colour distance. The tables are static readonly fields, built once in declaration order.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Each formation's Roles array puts Keeper at slot 0.
    /// </summary>
    public enum Liga98Role
    {
        Keeper,
        Defender,
        Midfielder,
        Forward
    }

    /// <summary>
    /// Difficulties lists its entries in this order, so (int)Id matches each entry's position in
    /// that array.
    /// </summary>
    public enum Liga98Difficulty
    {
        Easy,
        Normal,
        Hard
    }

    /// <summary>
    /// Names the quality a club's star stands out in. The four values mirror the club's Pace,
    /// Passing, Shooting and Keeper multipliers.
    /// </summary>
    public enum Liga98Attribute
    {
        Pace,
        Passing,
        Shooting,
        Keeper
    }

    public sealed class Liga98PitchDef
    {
        public string Id;
        // Metres.
        public float Length, Width;
        public float GoalWidth, GoalHeight, GoalDepth;
        public float BoxDepth, BoxWidth;
        public float SixDepth, SixWidth;
        public float CentreRadius, PenaltySpot, ArcRadius, CornerRadius;
        /// <summary>
        /// On the full pitch, a Length of 105 gives 52.5 and a Width of 68 gives 34.
        /// </summary>
        public float HalfLength => Length * 0.5f;
        public float HalfWidth => Width * 0.5f;
    }

    // A team shape: one slot per player, keeper first.
    public sealed class Liga98FormationDef
    {
        public string Id;
        /// <summary>
        /// Roles, Numbers, BaseA and BaseZ are parallel arrays indexed by slot. Every formation
        /// below gives them equal lengths, either 11 or 7.
        /// </summary>
        public Liga98Role[] Roles;
        /// <summary>
        /// Shirt numbers per slot, not in order: in 4-4-2, slot 4 wears 3.
        /// </summary>
        public int[] Numbers;
        // normalised attacking direction: a is fraction of half-length from
        // the centre spot towards the attacked goal, z is fraction of half-width
        public float[] BaseA;
        public float[] BaseZ;
        /// <summary>
        /// Slots into the arrays above; 4-4-2 uses slots 9 and 10, its two forwards.
        /// </summary>
        public int KickTakerSlot;
        public int KickPartnerSlot;
    }

    public sealed class Liga98MatchSizeDef
    {
        public string Id;
        /// <summary>
        /// TeamSize agrees with the formation's slot count in both sizes defined: 11 with 4-4-2 and
        /// 7 with 2-3-1.
        /// </summary>
        public int TeamSize;
        public Liga98PitchDef Pitch;
        public Liga98FormationDef Formation;
    }

    /// <summary>
    /// AwayUsesAltKit decides from the main Shirt values alone whether the away side needs the Alt
    /// set.
    /// </summary>
    public sealed class Liga98ClubDef
    {
        public string Code;
        public string NameKey;
        /// <summary>
        /// Colours are packed with red in bits 16–23, green in bits 8–15 and blue in bits 0–7, as
        /// ColourDistance reads them.
        /// </summary>
        public uint Shirt, Shorts, Socks, Stripe;
        // second kit, for when the shirts clash
        public uint AltShirt, AltShorts, AltSocks, AltStripe;
        // team quality, a multiplier on player attributes
        public float Pace, Passing, Shooting, Keeper;
        public Liga98FormationDef Formation;
        public Liga98StyleDef Style;
        // the club's named star: his formation slot, the attribute he
        // stands out in and by how much
        public int StarSlot;
        public Liga98Attribute StarAttribute;
        /// <summary>
        /// StarBoost in Clubs runs from 1.12 to 1.16.
        /// </summary>
        public float StarBoost;
        public string StarNameKey;
    }

    // A whole-team play style.
    public sealed class Liga98StyleDef
    {
        public string Id;
        public string NameKey;
        /// <summary>
        /// Across Styles, PressDelta is -1, 0 or 1, PassLength runs from -0.8 to 0.6, ShootRange
        /// from 29 to 35 and Wing from 0.2 to 1.0.
        /// </summary>
        public int PressDelta;
        public float PassLength, ShootRange, Wing;
    }

    /// <summary>
    /// The three rows in Difficulties move together from Easy to Hard. Reaction, decision and
    /// keeper-reaction ticks, pass and shot errors, restart and keeper-release delays and
    /// MaxHoldTicks all fall. Keeper reach, press count, tackle skill and rate, speed scale, pass
    /// vision and ShootThreshold all rise.
    /// </summary>
    public sealed class Liga98DifficultyDef
    {
        public Liga98Difficulty Id;
        public int ReactionTicks;
        public int DecisionTicks;
        public float PassErrorDeg;
        public float ShotErrorDeg;
        public float ShootThreshold;
        public float KeeperReach;
        public int KeeperReactionTicks;
        public int PressCount;
        public float TackleSkill;
        public float TackleRate;
        public float SpeedScale;
        public float PassVision;
        /// <summary>
        /// In every row, each Min is below its Max.
        /// </summary>
        public int RestartDelayMin, RestartDelayMax;
        public int KeeperReleaseMin, KeeperReleaseMax;
        public int MaxHoldTicks;
    }

    public static class Liga98Tables
    {
        /// <summary>
        /// Pitch instances are shared by reference: Full11 points at PitchFull and Small7 at
        /// PitchSmall, so a change here reaches every match of that size.
        /// </summary>
        public static readonly Liga98PitchDef PitchFull = new Liga98PitchDef
        {
            Id = "full",
            Length = 105f,
            Width = 68f,
            GoalWidth = 7.32f,
            GoalHeight = 2.44f,
            GoalDepth = 2f,
            BoxDepth = 16.5f,
            BoxWidth = 40.32f,
            SixDepth = 5.5f,
            SixWidth = 18.32f,
            CentreRadius = 9.15f,
            PenaltySpot = 11f,
            ArcRadius = 9.15f,
            CornerRadius = 1f
        };

        /// <summary>
        /// Smaller than PitchFull in every dimension; a Length of 70 gives a HalfLength of 35.
        /// </summary>
        public static readonly Liga98PitchDef PitchSmall = new Liga98PitchDef
        {
            Id = "small",
            Length = 70f,
            Width = 46f,
            GoalWidth = 6f,
            GoalHeight = 2.2f,
            GoalDepth = 1.6f,
            BoxDepth = 12f,
            BoxWidth = 28f,
            SixDepth = 4f,
            SixWidth = 12f,
            CentreRadius = 7f,
            PenaltySpot = 8f,
            ArcRadius = 7f,
            CornerRadius = 0.8f
        };

        // 4-4-2, keeper first
        public static readonly Liga98FormationDef Formation442 = new Liga98FormationDef
        {
            Id = "4-4-2",
            Roles = new[]
            {
                Liga98Role.Keeper, Liga98Role.Defender, Liga98Role.Defender,
                Liga98Role.Defender, Liga98Role.Defender, Liga98Role.Midfielder, Liga98Role.Midfielder,
                Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Forward, Liga98Role.Forward
            },
            Numbers = new[] { 1, 2, 5, 6, 3, 7, 4, 8, 11, 9, 10 },
            BaseA = new[]   { -0.94f, -0.60f, -0.66f, -0.66f, -0.60f, -0.22f, -0.28f, -0.28f, -0.22f, 0.10f, 0.10f },
            BaseZ = new[]   {  0.0f, -0.68f, -0.22f, 0.22f, 0.68f, -0.70f, -0.22f, 0.22f, 0.70f, -0.16f, 0.16f },
            KickTakerSlot = 9,
            KickPartnerSlot = 10,
        };

        /// <summary>
        /// The kick partner here is slot 6, the central midfielder at z = 0, not a forward.
        /// </summary>
        public static readonly Liga98FormationDef Formation433 = new Liga98FormationDef
        {
            Id = "4-3-3",
            Roles = new[]
            {
                Liga98Role.Keeper, Liga98Role.Defender, Liga98Role.Defender,
                Liga98Role.Defender, Liga98Role.Defender, Liga98Role.Midfielder, Liga98Role.Midfielder,
                Liga98Role.Midfielder, Liga98Role.Forward, Liga98Role.Forward, Liga98Role.Forward
            },
            Numbers = new[] { 1, 2, 5, 6, 3, 4, 8, 10, 7, 9, 11 },
            BaseA = new[]   { -0.94f, -0.58f, -0.64f, -0.64f, -0.58f, -0.30f, -0.20f, -0.30f,  0.08f, 0.12f, 0.08f },
            BaseZ = new[]   {  0.0f, -0.68f, -0.22f,  0.22f, 0.68f, -0.40f,  0.0f,   0.40f, -0.60f, 0.0f, 0.60f },
            KickTakerSlot = 9,
            KickPartnerSlot = 6,
        };

        /// <summary>
        /// The only three-back shape; its five midfielders span z from -0.75 to 0.75.
        /// </summary>
        public static readonly Liga98FormationDef Formation352 = new Liga98FormationDef
        {
            Id = "3-5-2",
            Roles = new[]
            {
                Liga98Role.Keeper, Liga98Role.Defender, Liga98Role.Defender,
                Liga98Role.Defender, Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Midfielder,
                Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Forward, Liga98Role.Forward
            },
            Numbers = new[] { 1, 4, 5, 6, 2, 7, 10, 8, 3, 9, 11 },
            BaseA = new[]   { -0.94f, -0.58f, -0.64f, -0.58f, -0.18f, -0.24f, -0.08f, -0.24f, -0.18f, 0.12f, 0.12f },
            BaseZ = new[]   {  0.0f, -0.40f,  0.0f,  0.40f, -0.75f, -0.25f,  0.0f,  0.25f, 0.75f, -0.16f, 0.16f },
            KickTakerSlot = 9,
            KickPartnerSlot = 10,
        };

        /// <summary>
        /// Five defenders, with the central one deepest at a = -0.70.
        /// </summary>
        public static readonly Liga98FormationDef Formation532 = new Liga98FormationDef
        {
            Id = "5-3-2",
            Roles = new[]
            {
                Liga98Role.Keeper, Liga98Role.Defender, Liga98Role.Defender,
                Liga98Role.Defender, Liga98Role.Defender, Liga98Role.Defender, Liga98Role.Midfielder,
                Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Forward, Liga98Role.Forward
            },
            Numbers = new[] { 1, 2, 4, 5, 6, 3, 7, 8, 10, 9, 11 },
            BaseA = new[]   { -0.94f, -0.56f, -0.66f, -0.70f, -0.66f, -0.56f, -0.26f, -0.30f, -0.26f, 0.08f, 0.08f },
            BaseZ = new[]   {  0.0f, -0.75f, -0.35f,  0.0f,  0.35f,  0.75f, -0.40f,  0.0f,  0.40f, -0.16f, 0.16f },
            KickTakerSlot = 9,
            KickPartnerSlot = 10,
        };

        /// <summary>
        /// The kick taker is slot 10, the lone forward, and the partner is slot 7, the central
        /// midfielder at z = 0.
        /// </summary>
        public static readonly Liga98FormationDef Formation451 = new Liga98FormationDef
        {
            Id = "4-5-1",
            Roles = new[]
            {
                Liga98Role.Keeper, Liga98Role.Defender, Liga98Role.Defender,
                Liga98Role.Defender, Liga98Role.Defender, Liga98Role.Midfielder, Liga98Role.Midfielder,
                Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Forward
            },
            Numbers = new[] { 1, 2, 5, 6, 3, 7, 4, 10, 8, 11, 9 },
            BaseA = new[]   { -0.94f, -0.60f, -0.66f, -0.66f, -0.60f, -0.20f, -0.30f, -0.16f, -0.30f, -0.20f, 0.12f },
            BaseZ = new[]   {  0.0f, -0.68f, -0.22f,  0.22f, 0.68f, -0.72f, -0.32f,  0.0f,  0.32f, 0.72f, 0.0f },
            KickTakerSlot = 10,
            KickPartnerSlot = 7
        };

        /// <summary>
        /// Seven slots, used by Small7. Its kick taker is slot 6, the one forward, and its keeper
        /// sits slightly further up at a = -0.92.
        /// </summary>
        public static readonly Liga98FormationDef Formation231 = new Liga98FormationDef
        {
            Id = "2-3-1",
            Roles = new[]
            {
                Liga98Role.Keeper, Liga98Role.Defender, Liga98Role.Defender,
                Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Midfielder, Liga98Role.Forward
            },
            Numbers = new[] { 1, 2, 5, 7, 8, 11, 9 },
            BaseA = new[]   { -0.92f, -0.55f, -0.55f, -0.15f, -0.24f, -0.15f, 0.12f },
            BaseZ = new[]   {  0.0f, -0.45f,  0.45f, -0.70f, 0.0f,  0.70f, 0.0f },
            KickTakerSlot = 6,
            KickPartnerSlot = 4
        };

        public static readonly Liga98MatchSizeDef Full11 = new Liga98MatchSizeDef
        {
            Id = "11v11",
            TeamSize = 11,
            Pitch = PitchFull,
            Formation = Formation442
        };

        public static readonly Liga98MatchSizeDef Small7 = new Liga98MatchSizeDef
        {
            Id = "7v7",
            TeamSize = 7,
            Pitch = PitchSmall,
            Formation = Formation231
        };

        /// <summary>
        /// Sizes references Full11 and Small7, so it must come after them, because static field
        /// initializers run in textual order.
        /// </summary>
        public static readonly Liga98MatchSizeDef[] Sizes = { Full11, Small7 };

        /// <summary>
        /// Clubs picks styles by position, Styles[0] to Styles[7], so reordering this array changes
        /// every club's style. It also has to stay above Clubs, which reads it during static
        /// initialisation.
        /// </summary>
        public static readonly Liga98StyleDef[] Styles = new[]
        {
            // wing
            Style("wing", 0, 0.1f, 31f, 1.0f),
            // short
            Style("short", 0, -0.8f, 29f, 0.2f),
            // long
            Style("long", -1, 0.6f, 31f, 0.3f),
            // press
            Style("press", 1, -0.3f, 31f, 0.3f),
            // shots
            Style("shots", 0, 0.2f, 35f, 0.2f),
            // pass and move
            Style("pass_move", 0, -0.5f, 30f, 0.6f),
            // counter
            Style("counter", -1, 0.5f, 32f, 0.5f),
            // attack
            Style("attack", 1, 0.3f, 33f, 0.7f)
        };

        /// <summary>
        /// Club order gives the club index used by the settings and by StarNumber; the default
        /// match, HomeClub 0 against AwayClub 1, is RHV against KBY. Every club here uses an
        /// 11-slot formation.
        /// </summary>
        public static readonly Liga98ClubDef[] Clubs = new[]
        {
            Club("RHV", 0xB0182Cu, 0xF0F0F0u, 0xB0182Cu, 0x000000u, 0xF0F0F0u, 0xB0182Cu, 0xF0F0F0u, 0x000000u, 1.03f, 1.00f, 1.03f, 0.98f, Formation442, Styles[0], 9, Liga98Attribute.Shooting, 1.15f, "liga98.player.rhv_9"),
            Club("KBY", 0x6CB4E8u, 0x1C2A5Cu, 0x6CB4E8u, 0x000000u, 0x1C2A5Cu, 0xF0F0F0u, 0x1C2A5Cu, 0x000000u, 0.97f, 1.06f, 0.96f, 1.00f, Formation451, Styles[1], 7, Liga98Attribute.Passing, 1.15f, "liga98.player.kby_10"),
            Club("IRV", 0x4A4E54u, 0x141414u, 0x6A6E74u, 0x000000u, 0xF0F0F0u, 0x141414u, 0xF0F0F0u, 0x000000u, 0.96f, 0.96f, 1.00f, 1.00f, Formation532, Styles[2], 0, Liga98Attribute.Keeper, 1.12f, "liga98.player.irv_1"),
            Club("SLM", 0xF0D020u, 0x2850B0u, 0xF0D020u, 0x000000u, 0x1C2A5Cu, 0xF0D020u, 0x1C2A5Cu, 0x000000u, 1.05f, 0.97f, 1.03f, 0.99f, Formation433, Styles[3], 8, Liga98Attribute.Pace, 1.14f, "liga98.player.slm_7"),
            Club("DCA", 0xE87820u, 0x141414u, 0xE87820u, 0x000000u, 0xF0F0F0u, 0xE87820u, 0xF0F0F0u, 0x000000u, 1.00f, 0.98f, 1.06f, 0.99f, Formation442, Styles[4], 6, Liga98Attribute.Shooting, 1.16f, "liga98.player.dca_4"),
            Club("CRV", 0xF0F0F0u, 0x2850B0u, 0xF0F0F0u, 0x2850B0u, 0x1C2A5Cu, 0xF0F0F0u, 0x1C2A5Cu, 0x000000u, 0.97f, 1.04f, 0.98f, 0.98f, Formation352, Styles[5], 6, Liga98Attribute.Passing, 1.16f, "liga98.player.crv_10"),
            Club("TBY", 0x6A3090u, 0xF0F0F0u, 0x6A3090u, 0x000000u, 0xF0F0F0u, 0x6A3090u, 0xF0F0F0u, 0x000000u, 1.04f, 0.98f, 1.00f, 1.02f, Formation532, Styles[6], 10, Liga98Attribute.Pace, 1.15f, "liga98.player.tby_11"),
            Club("LDM", 0x181818u, 0xD0A030u, 0x181818u, 0x000000u, 0xF0F0F0u, 0xD0A030u, 0xF0F0F0u, 0x000000u, 1.01f, 0.98f, 1.04f, 0.97f, Formation433, Styles[7], 9, Liga98Attribute.Shooting, 1.14f, "liga98.player.ldm_9")
        };

        public static readonly Liga98DifficultyDef[] Difficulties =
        {
            new Liga98DifficultyDef
            {
                Id = Liga98Difficulty.Easy,
                ReactionTicks = 22, DecisionTicks = 26,
                PassErrorDeg = 9f, ShotErrorDeg = 9f, ShootThreshold = 0.14f,
                KeeperReach = 0.82f, KeeperReactionTicks = 17, PressCount = 1,
                TackleSkill = 0.40f, TackleRate = 0.30f, SpeedScale = 0.93f,
                PassVision = 0.45f,
                RestartDelayMin = 100, RestartDelayMax = 180,
                KeeperReleaseMin = 90, KeeperReleaseMax = 140,
                MaxHoldTicks = 200
            },
            new Liga98DifficultyDef
            {
                Id = Liga98Difficulty.Normal,
                ReactionTicks = 13, DecisionTicks = 17,
                PassErrorDeg = 5.5f, ShotErrorDeg = 6f, ShootThreshold = 0.20f,
                KeeperReach = 0.95f, KeeperReactionTicks = 14, PressCount = 2,
                TackleSkill = 0.52f, TackleRate = 0.45f, SpeedScale = 1.00f,
                PassVision = 0.75f,
                RestartDelayMin = 70, RestartDelayMax = 140,
                KeeperReleaseMin = 70, KeeperReleaseMax = 120,
                MaxHoldTicks = 180
            },
            new Liga98DifficultyDef
            {
                Id = Liga98Difficulty.Hard,
                ReactionTicks = 7, DecisionTicks = 10,
                PassErrorDeg = 3f, ShotErrorDeg = 2.5f, ShootThreshold = 0.22f,
                KeeperReach = 1.08f, KeeperReactionTicks = 10, PressCount = 3,
                TackleSkill = 0.64f, TackleRate = 0.60f, SpeedScale = 1.04f,
                PassVision = 1.00f,
                RestartDelayMin = 50, RestartDelayMax = 110,
                KeeperReleaseMin = 60, KeeperReleaseMax = 100,
                MaxHoldTicks = 160
            }
        };

        /// <summary>
        /// Linear search with an ordinal, case-sensitive comparison, so "rhv" does not match "RHV".
        /// An unknown code gives -1, and passing -1 to StarNumber or AwayUsesAltKit throws an index
        /// exception.
        /// </summary>
        public static int ClubIndex(string code)
        {
            for (int i = 0; i < Clubs.Length; i++)
                if (Clubs[i].Code == code) return i;
            return -1;
        }

        // whether the away side's shirt is too close to the home shirt to play
        // side by side, as a colour distance gate.
        public static bool AwayUsesAltKit(int homeClub, int awayClub)
        {
            // Only the two main shirts are compared. For RHV at home against DCA, channel
            // differences of 56, 96 and -12 give about 111.8, just over 110, so DCA keeps its own
            // kit.
            return ColourDistance(Clubs[homeClub].Shirt, Clubs[awayClub].Shirt) < 110f;
        }

        public static float ColourDistance(uint a, uint b)
        {
            // Each channel difference is taken in uint and wraps when negative, and the cast to
            // int brings it back: 0x20 - 0x2C becomes -12. The result runs from 0 to about 441.7
            // for opposite corners of the colour cube.
            float dr = (int)(((a >> 16) & 0xFF) - ((b >> 16) & 0xFF));
            float dg = (int)(((a >> 8) & 0xFF) - ((b >> 8) & 0xFF));
            float db = (int)((a & 0xFF) - (b & 0xFF));
            return (float)Math.Sqrt(dr * dr + dg * dg + db * db);
        }

        /// <summary>
        /// Builds a club whose name key is derived from its code: "RHV" gives
        /// "liga98.club.rhv.name", lowercased culture-invariantly.
        /// </summary>
        static Liga98ClubDef Club(string code, uint shirt, uint shorts, uint socks, uint stripe, uint altShirt, uint altShorts, uint altSocks, uint altStripe,
            float pace, float passing, float shooting, float keeper,
            Liga98FormationDef formation, Liga98StyleDef style,
            int starSlot, Liga98Attribute starAttribute, float starBoost, string starNameKey)
        {
            return new Liga98ClubDef
            {
                Code = code,
                NameKey = "liga98.club." + code.ToLowerInvariant() + ".name",
                Shirt = shirt,
                Shorts = shorts,
                Socks = socks,
                Stripe = stripe,
                Pace = pace,
                Passing = passing,
                Shooting = shooting,
                Keeper = keeper,
                Formation = formation,
                Style = style,
                AltShirt = altShirt,
                AltShorts = altShorts,
                AltSocks = altSocks,
                AltStripe = altStripe,
                StarSlot = starSlot,
                StarAttribute = starAttribute,
                StarBoost = starBoost,
                StarNameKey = starNameKey
            };
        }

        /// <summary>
        /// The name key appends the id, as in "liga98.style.pass_move".
        /// </summary>
        static Liga98StyleDef Style(string id, int pressDelta, float passLength,
            float shootRange, float wing)
        {
            return new Liga98StyleDef
            {
                Id = id,
                NameKey = "liga98.style." + id,
                PressDelta = pressDelta,
                PassLength = passLength,
                ShootRange = shootRange,
                Wing = wing
            };
        }

        // The shirt number of a club's star.
        public static int StarNumber(int club)
        {
            // No range checks, so club must be a valid index. KBY's star slot 7 in 4-5-1 gives
            // number 10, and IRV's slot 0 gives 1.
            Liga98ClubDef c = Clubs[club];
            return c.Formation.Numbers[c.StarSlot];
        }
    }
}
