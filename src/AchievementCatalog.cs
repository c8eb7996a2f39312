/*
 * Defines the game's fixed achievement set as a static catalog of string ids, numeric thresholds
 * and one AchievementDefinition per achievement. Each definition pairs an id with an optional
 * predicate over InternetCafeGameContext, an optional factory that builds formatted display
 * arguments, trigger flags and, for some, a secret flag. The private helpers read services from
 * the context, and counts read through a missing service, such as in Counter and SessionsServed,
 * come out as zero. Network checks fall back to fixed id orders when no tier is available. After
 * All is built, static initializers index it by id and sort every definition that has a predicate
 * into ten per-flag buckets. Callers then use TryGet for one id and GetBucket to fetch only the
 * definitions worth re-checking for one trigger flag.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Static, so every member is shared, and static field initializers run in textual order. ById
    /// and Buckets therefore come after All, which they read.
    /// </summary>
    public static class AchievementCatalog
    {
        /// <summary>
        /// Achievement ids: each one is the first constructor argument of one entry in All, and
        /// TryGet finds definitions by these exact strings using ordinal comparison.
        /// </summary>
        public const string FirstCustomer = "first_customer";
        public const string GrandOpening = "grand_opening";
        public const string CarpalTunnel = "carpal_tunnel";
        public const string CriticalHit = "critical_hit";
        public const string SomeAssembly = "some_assembly";
        public const string Decoded = "decoded";
        public const string HiredHelp = "hired_help";
        public const string Regulars = "regulars";
        public const string ClassOf98 = "class_of_98";
        public const string Y2kCompliant = "y2k_compliant";
        public const string FullHouse = "full_house";
        public const string LanParty = "lan_party";
        public const string KeepTheChange = "keep_the_change";
        public const string PlusOne = "plus_one";
        public const string JustFiveMoreMinutes = "just_five_more_minutes";
        public const string GraveyardShift = "graveyard_shift";
        public const string SorryWereFull = "sorry_were_full";
        public const string Millionaire = "millionaire";
        public const string NineZeros = "nine_zeros";
        public const string IntegerOverflow = "integer_overflow";
        public const string DotcomBubble = "dotcom_bubble";
        public const string InternetTycoon = "internet_tycoon";
        public const string UnderTheMattress = "under_the_mattress";
        public const string PlugAndPray = "plug_and_pray";
        public const string FromScratch = "from_scratch";
        public const string ScrewdriverCertified = "screwdriver_certified";
        public const string AssemblyLine = "assembly_line";
        public const string EliteRig = "elite_rig";
        public const string EliteEverywhere = "elite_everywhere";
        public const string TurboButton = "turbo_button";
        public const string EngineeringSample = "engineering_sample";
        public const string NotForRetail = "not_for_retail";
        public const string EveryTrick = "every_trick";
        public const string Workhorse = "workhorse";
        public const string ModemSong = "modem_song";
        public const string DoubleBarrel = "double_barrel";
        public const string GoodbyeDialup = "goodbye_dialup";
        public const string AlwaysOn = "always_on";
        public const string FatPipe = "fat_pipe";
        public const string NightSchool = "night_school";
        public const string HalfwayThere = "halfway_there";
        public const string BlueBox = "blue_box";
        public const string ImIn = "im_in";
        public const string Elite31337 = "elite_31337";
        public const string GoodBoy = "good_boy";
        public const string UpUpDownDown = "up_up_down_down";
        public const string KnockKnock = "knock_knock";
        public const string GoneGold = "gone_gold";
        public const string HundredPercent = "hundred_percent";
        public const string Contiguous = "contiguous";
        public const string Undelete = "undelete";
        public const string NothingIsEverDeleted = "nothing_is_ever_deleted";
        public const string FullyOptimized = "fully_optimized";
        public const string SetItAndForgetIt = "set_it_and_forget_it";
        public const string LagSurvivor = "lag_survivor";
        public const string StormChaser = "storm_chaser";
        public const string Weatherproof = "weatherproof";
        public const string NotABug = "not_a_bug";
        public const string LicensedToPlay = "licensed_to_play";
        public const string GoldEdition = "gold_edition";
        public const string Collector = "collector";
        public const string NothingButNet = "nothing_but_net";
        public const string ButtonMasher = "button_masher";
        public const string ForestGateChampion = "forest_gate_champion";
        public const string FleetAdmiral = "fleet_admiral";
        public const string LongLiveTheKing = "long_live_the_king";
        public const string GridRestored = "grid_restored";
        public const string OutOfTheCrypt = "out_of_the_crypt";
        public const string SomethingWarm = "something_warm";
        public const string RemainAtYourPost = "remain_at_your_post";
        public const string Redline = "redline";
        public const string GoldenGoal = "golden_goal";
        public const string ArcadeRat = "arcade_rat";
        public const string SnackAttack = "snack_attack";
        public const string FoodCourt = "food_court";
        public const string FullMenu = "full_menu";
        public const string NinetyEightBottles = "ninety_eight_bottles";
        public const string WaterCoolerTalk = "water_cooler_talk";
        public const string FranchiseFever = "franchise_fever";
        public const string ChainReaction = "chain_reaction";
        public const string Continental = "continental";
        public const string WorldWideWeb = "world_wide_web";
        public const string RingRing = "ring_ring";
        public const string LeaveAMessage = "leave_a_message";
        public const string CoasterFactory = "coaster_factory";
        public const string HostileTakeover = "hostile_takeover";
        public const string RobotAssistant = "robot_assistant";
        public const string RobotsTookMyJob = "robots_took_my_job";
        public const string GoesToEleven = "goes_to_eleven";
        public const string BombSquad = "bomb_squad";
        public const string BombDisposal = "bomb_disposal";
        public const string PopStar = "pop_star";
        public const string PatienceRewarded = "patience_rewarded";
        public const string DealMeIn = "deal_me_in";
        public const string FullShift = "full_shift";
        public const string BeatTheHouse = "beat_the_house";
        public const string PastYourBedtime = "past_your_bedtime";
        public const string InternetCafe98 = "internet_cafe_98";
        /// <summary>
        /// Keys of counters fetched through Counter from context.Achievements.GetCounter; several
        /// predicates compare them with the thresholds declared further down.
        /// </summary>
        public const string TipsCounter = "tips";
        public const string PartsCounter = "parts";
        public const string TraitsCounter = "traits";
        public const string DrivesCounter = "drives";
        public const string StormsCounter = "storms";
        public const string BuilderJobsCounter = "builder_jobs";
        public const string CallsRungOutCounter = "calls_rung_out";

        /// <summary>
        /// A win counter key is this prefix plus a game name. For example, Dunk98WinCounter is
        /// "win.Caldara".
        /// </summary>
        public const string WinCounterPrefix = "win.";
        /// <summary>
        /// Each of these win counters is read by one achievement that needs a value above zero; all
        /// of them except the ladder counter are also listed in LicenceWinCounters.
        /// </summary>
        public const string Dunk98WinCounter = WinCounterPrefix + "Caldara";
        public const string FatalFightWinCounter = WinCounterPrefix + "FatalFight";
        public const string FatalFightLadderWinCounter = WinCounterPrefix + "FatalFightLadder";
        public const string GlxyWinCounter = WinCounterPrefix + "Glxy";
        public const string KingsWinCounter = WinCounterPrefix + "Kings";
        public const string CoreWinCounter = WinCounterPrefix + "Core";
        public const string FlawWinCounter = WinCounterPrefix + "Flaw";
        public const string HellWinCounter = WinCounterPrefix + "Hell";
        public const string PartWayWinCounter = WinCounterPrefix + "PartWay";
        public const string RpmWinCounter = WinCounterPrefix + "Rpm";
        public const string Liga98WinCounter = WinCounterPrefix + "LIGA98";

        /// <summary>
        /// Network ids targeted by the network achievements; they are matched against
        /// NetworkConnectionDefinition.Id by a tier scan, or against the fallback arrays when no
        /// tier is available.
        /// </summary>
        public const string FirstBroadbandNetworkId = "adsl_early";
        public const string Dialup56NetworkId = "dialup_56_6";
        public const string DualIsdnNetworkId = "isdn_dual";
        public const string CableModemNetworkId = "cable_modem";
        public const string Oc3FiberNetworkId = "oc3_fiber";

        /// <summary>
        /// These are minimums on the visible PC slot count, not on customers: a café with fewer
        /// open desks cannot earn these achievements however full it is.
        /// </summary>
        public const int FullHouseMinimumOpenDesks = 15;
        public const int LanPartyMinimumOpenDesks = 42;
        public const int EliteEverywhereMinimumOpenDesks = 30;
        /// <summary>
        /// Compared with State.TotalSuccessfulManualClicks using &gt;=.
        /// </summary>
        public const int CarpalTunnelClicks = 10000;
        /// <summary>
        /// Compared with Reports.SessionsServed through SessionsServed; with no reports service the
        /// count reads as zero and none of these is met.
        /// </summary>
        public const long RegularsCustomers = 98L;
        public const long ClassOf98Customers = 1998L;
        public const long Y2kCustomers = 2000L;
        /// <summary>
        /// Compared with the tips counter using &gt;=.
        /// </summary>
        public const long KeepTheChangeTips = 98L;
        /// <summary>
        /// Compared with Customers.State.BlockedCustomerAttempts using &gt;=.
        /// </summary>
        public const int SorryWereFullBlocked = 98;
        /// <summary>
        /// Parts counter thresholds: ScrewdriverCertified uses the smaller one and AssemblyLine the
        /// larger, both with &gt;=.
        /// </summary>
        public const long ScrewdriverCertifiedParts = 98L;
        public const long AssemblyLineParts = 1998L;
        /// <summary>
        /// Component tier that counts as a prototype part in HasPrototypePart and
        /// HasAllPrototypePc.
        /// </summary>
        public const int EngineeringSampleTier = 10;
        /// <summary>
        /// Used only as the displayed figure. The trait condition itself tests five fixed bits in
        /// HasAllTraits, so changing this value does not change what unlocks EveryTrick.
        /// </summary>
        public const int TraitTypeCount = 5;
        /// <summary>
        /// Compared with the number of completed research ids.
        /// </summary>
        public const int NightSchoolResearch = 25;
        /// <summary>
        /// Drives and storms counter thresholds, each compared with &gt;=.
        /// </summary>
        public const long SetItAndForgetItDrives = 98L;
        public const long StormChaserStorms = 10L;
        public const long WeatherproofStorms = 50L;
        /// <summary>
        /// Compared with Canteen.TotalItemsSold.
        /// </summary>
        public const long NinetyEightBottlesItems = 98L;
        /// <summary>
        /// Compared with the franchise simulation's total café count from FranchiseCafes.
        /// </summary>
        public const int ChainReactionCafes = 98;
        /// <summary>
        /// Compared with the larger of the rung-out counter and the franchise state's CallsMissed.
        /// </summary>
        public const int LeaveAMessageCalls = 10;
        /// <summary>
        /// Compared with the franchise state's CdSent.
        /// </summary>
        public const int CoasterFactoryCds = 98;
        /// <summary>
        /// Compared with the builder jobs counter.
        /// </summary>
        public const long RobotsTookMyJobJobs = 98L;
        /// <summary>
        /// Converted to seconds in the FullShift predicate: 8 × 3600 = 28800 seconds of playtime.
        /// </summary>
        public const int FullShiftHours = 8;
        /// <summary>
        /// Local-clock hour window for PastYourBedtime, with the start inclusive and the end
        /// exclusive: 3 and 5 accept 03:00 through 04:59.
        /// </summary>
        public const int BedtimeFromHour = 3;
        public const int BedtimeToHour = 5;

        /// <summary>
        /// Lists each counter key and win counter key declared above, eighteen in all.
        /// </summary>
        public static readonly IReadOnlyList<string> CounterKeys = new[]
        {
            TipsCounter,
            PartsCounter,
            TraitsCounter,
            DrivesCounter,
            StormsCounter,
            BuilderJobsCounter,
            Dunk98WinCounter,
            FatalFightWinCounter,
            FatalFightLadderWinCounter,
            GlxyWinCounter,
            KingsWinCounter,
            CoreWinCounter,
            FlawWinCounter,
            HellWinCounter,
            PartWayWinCounter,
            RpmWinCounter,
            Liga98WinCounter,
            CallsRungOutCounter,
        };
        public const int GraveyardShiftGameHour = 3;

        /// <summary>
        /// Lifetime earnings thresholds, compared with Wallet.TotalEarned using &gt;= through
        /// TotalEarnedAtLeast.
        /// </summary>
        public static readonly BigDouble MillionaireTotalEarned = new BigDouble(1e6);

        public static readonly BigDouble NineZerosTotalEarned = new BigDouble(1e9);

        /// <summary>
        /// Equals int.MaxValue and is only the displayed figure. The predicate uses the BigDouble
        /// value below with a strict &gt;, so earnings of exactly 2147483647 do not count.
        /// </summary>
        public const long IntegerOverflowEarned = 2147483647L;
        public static readonly BigDouble IntegerOverflowTotalEarned = new BigDouble(2.147483647e9);

        public static readonly BigDouble DotcomBubbleTotalEarned = new BigDouble(1e12);

        public static readonly BigDouble InternetTycoonTotalEarned = new BigDouble(98e12);

        /// <summary>
        /// Compared with Wallet.CurrentMoney, the cash on hand, rather than with lifetime earnings.
        /// </summary>
        public static readonly BigDouble UnderTheMattressCash = new BigDouble(1e9);

        /// <summary>
        /// Lifetime revenue that one PC must reach on its own, read from
        /// PcRuntime.TotalCustomerRevenue.
        /// </summary>
        public static readonly BigDouble WorkhorseRevenue = new BigDouble(1e9);

        /// <summary>
        /// Contiguous needs Defrag.ReclaimedMegabytes of at least one.
        /// </summary>
        public static readonly BigDouble ContiguousMegabytes = BigDouble.One;

        /// <summary>
        /// Consulted only when no network tier is available. Any non-empty current id that is
        /// absent from this list counts as having left dial-up.
        /// </summary>
        static readonly string[] PreBroadbandNetworkIds =
        {
            "dialup_26_6",
            "dialup_28_8",
            "dialup_33_6",
            Dialup56NetworkId,
            "isdn_basic",
            "isdn_dual",
        };

        /// <summary>
        /// Fallback ranking for HasReachedNetwork when no tier is available. An id's position in
        /// this array is its rank, so entries must stay in ascending order, and an id missing from
        /// the array can never be reached through this path.
        /// </summary>
        static readonly string[] FallbackNetworkOrder =
        {
            "dialup_26_6",
            "dialup_28_8",
            "dialup_33_6",
            Dialup56NetworkId,
            "isdn_basic",
            "isdn_dual",
            FirstBroadbandNetworkId,
            "adsl_1_5",
            CableModemNetworkId,
            "sdsl",
            "t1_leased",
            "t1_dual",
            "t1_quad",
            "t3_line",
            Oc3FiberNetworkId,
        };

        /// <summary>
        /// Scratch array reused by IsEveryDeskOccupied so each check avoids a new allocation. It
        /// starts with 64 entries, is replaced by a larger one when more desks are open, and never
        /// shrinks.
        /// </summary>
        static bool[] occupiedDeskBuffer = new bool[64];

        /// <summary>
        /// Research ids checked by GoodBoy, UpUpDownDown and KnockKnock through
        /// IsResearchCompleted.
        /// </summary>
        const string DogBiscuitTinResearchId = "DogBiscuitTin";
        const string CheatCodeBookletResearchId = "CheatCodeBooklet";
        const string KnockedThroughWallResearchId = "KnockedThroughWall";

        /// <summary>
        /// Combined flags for EliteEverywhere, which therefore lands in three buckets. GetBucket
        /// returns an empty list if asked for this combined value itself.
        /// </summary>
        const AchievementTrigger PcsNetworkResearch =
            AchievementTrigger.Pcs | AchievementTrigger.Network | AchievementTrigger.Research;

        /// <summary>
        /// Optional replacement for the wall clock; while it is null, LocalClock returns
        /// DefaultLocalClock.
        /// </summary>
        static Func<DateTime> localClock;

        /// <summary>
        /// IsPastBedtime reads the hour through this property. Assigning null restores
        /// DateTime.Now, because the getter falls back whenever the field is null.
        /// </summary>
        public static Func<DateTime> LocalClock
        {
            get
            {
                return localClock ?? DefaultLocalClock;
            }

            set
            {
                localClock = value;
            }
        }

        /// <summary>
        /// Local time, so the bedtime window follows the machine's time zone setting.
        /// </summary>
        static DateTime DefaultLocalClock()
        {
            return DateTime.Now;
        }

        // ================================================================
        //  PREDICATES
        // ================================================================

        static object[] Integer(long value)
        {
            // Wraps the formatted number in a one-element array, the shape that the
            // display-argument factories in All return.
            return new object[] { RegionalFormat.FormatInteger(value, true, null) };
        }

        static object[] Money(BigDouble value)
        {
            // Same one-element shape as Integer, but formatted as money.
            return new object[] { BigDoubleFormatter.FormatMoney(value) };
        }

        static long Counter(InternetCafeGameContext context, string key)
        {
            // A null achievement service reads as a zero count, which fails every threshold and
            // every win check built on Counter.
            return context.Achievements != null ? context.Achievements.GetCounter(key) : 0L;
        }

        static long SessionsServed(InternetCafeGameContext context)
        {
            // Zero when no reports service is attached.
            return context.Reports != null ? context.Reports.SessionsServed : 0L;
        }

        static bool TotalEarnedAtLeast(InternetCafeGameContext context, BigDouble threshold)
        {
            // False when there is no wallet.
            return context.Wallet != null && context.Wallet.TotalEarned >= threshold;
        }

        static bool HasServedCustomer(InternetCafeGameContext context)
        {
            // Three signs of a first customer are accepted: an active session, any customer
            // income, or a served session recorded in the reports. Any one of them is enough.
            CustomerRuntimeState state = context.Customers != null ? context.Customers.State : null;
            if (state != null && (state.ActiveSessions.Count > 0 || state.TotalCustomerIncome > BigDouble.Zero))
            {
                return true;
            }

            // Reached when the customer state is missing or shows neither a session nor income.
            return context.Reports != null && context.Reports.SessionsServed > 0;
        }

        static bool HasWonBombduster(InternetCafeGameContext context)
        {
            // Tests difficulties 0, 1 and 2 cast to BombdusterDifficulty, and a recorded best time
            // on any of them counts. The null check sits in the loop condition, so a missing
            // service skips the loop and returns false.
            for (int difficulty = 0; context.Bombduster != null && difficulty < 3; difficulty++)
            {
                int bestTime;
                if (context.Bombduster.TryGetBestTime((BombdusterDifficulty)difficulty, out bestTime))
                {
                    return true;
                }
            }

            return false;
        }

        static bool HasLeftDialup(InternetCafeGameContext context)
        {
            NetworkService network = context.Network;
            // A negative tier, because the network service is missing or reports none, switches to
            // the id-list fallback.
            int currentTier = network != null ? network.GetCurrentNetworkTier() : -1;

            if (currentTier < 0)
            {
                string currentId = context.State.CurrentNetworkId;
                // Fallback: a null or empty id counts as not having left, and any other id absent
                // from PreBroadbandNetworkIds counts as broadband. Example: "sdsl" gives IndexOf
                // -1, so the result is true.
                return !string.IsNullOrEmpty(currentId) && Array.IndexOf(PreBroadbandNetworkIds, currentId) < 0;
            }

            // Otherwise true when the first broadband connection's definition sits at a tier at or
            // below the current one.
            return IsNetworkAtOrBelowTier(network, FirstBroadbandNetworkId, currentTier);
        }

        static bool HasReachedNetwork(InternetCafeGameContext context, string networkId)
        {
            NetworkService network = context.Network;
            int currentTier = network != null ? network.GetCurrentNetworkTier() : -1;

            if (currentTier < 0)
            {
                // The fallback ranks both ids by position in FallbackNetworkOrder. Example:
                // current "cable_modem" is at 8 and target "isdn_dual" is at 5, so 8 >= 5 gives
                // true. An unknown id on either side gives -1 and false.
                int currentIndex = Array.IndexOf(FallbackNetworkOrder, context.State.CurrentNetworkId);
                int targetIndex = Array.IndexOf(FallbackNetworkOrder, networkId);

                return currentIndex >= 0 && targetIndex >= 0 && currentIndex >= targetIndex;
            }

            // With a tier available, the target counts as reached when its definition is found at
            // any tier from 0 up to the current one.
            return IsNetworkAtOrBelowTier(network, networkId, currentTier);
        }

        static bool IsNetworkAtOrBelowTier(NetworkService network, string networkId, int maxTier)
        {
            // Linear scan that asks the service for the definition at each tier from 0 to maxTier.
            // An id stored at a higher tier, or at no tier, gives false, and tiers the service
            // cannot resolve are skipped. A maxTier below zero runs no iteration and returns
            // false.
            for (int tier = 0; tier <= maxTier; tier++)
            {
                NetworkConnectionDefinition definition;
                if (network.TryGetByTier(tier, out definition) && definition != null
                    && string.Equals(definition.Id, networkId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        static bool IsEveryDeskOccupied(InternetCafeGameContext context, int minimumDesks)
        {
            IReadOnlyList<CustomerSessionRuntime> sessions = context.Customers != null
                ? context.Customers.State.ActiveSessions
                : null;
            // The network service's visible PC slot count serves as the number of open desks;
            // without the service it is zero, which fails any positive minimum.
            int openDesks = context.Network != null ? context.Network.GetVisiblePcSlotCount() : 0;

            // Early exits: fewer open desks than the achievement minimum, or fewer sessions than
            // desks, which makes full occupancy impossible.
            if (sessions == null || openDesks < minimumDesks || sessions.Count < openDesks)
            {
                return false;
            }

            // Grows the shared buffer only when more desks are open than it can hold.
            if (occupiedDeskBuffer.Length < openDesks)
            {
                occupiedDeskBuffer = new bool[openDesks];
            }

            bool[] occupied = occupiedDeskBuffer;
            // Clears only the prefix this call uses; entries past openDesks may hold stale values,
            // but they are never read here.
            Array.Clear(occupied, 0, openDesks);

            int distinctCount = 0;
            for (int i = 0; i < sessions.Count; i++)
            {
                // A null session gets slot -1 and is skipped together with the out-of-range ones.
                int slotIndex = sessions[i] != null ? sessions[i].SlotIndex : -1;
                // Sessions outside the visible slots, and extra sessions on an already counted
                // slot, do not add to the count. Example: 15 desks and 16 sessions, two on slot 3
                // and one on slot 20, give 14 distinct slots, so the result is false.
                if (slotIndex < 0 || slotIndex >= openDesks || occupied[slotIndex])
                {
                    continue;
                }

                occupied[slotIndex] = true;
                distinctCount++;
            }

            // True only when every visible slot from 0 to openDesks-1 has at least one session.
            return distinctCount >= openDesks;
        }

        /// <summary>
        /// Looks at PC slots rather than customer sessions: each of the first openDesks slots must
        /// be active and hold a complete PC. Returns false when slots are missing, when the visible
        /// count is under minimumDesks, or when the slot list is shorter than that count.
        /// </summary>
        public static bool IsEveryDeskBusy(InternetCafeGameContext context, int minimumDesks)
        {
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null ? context.Pcs.Slots : null;
            int openDesks = context.Network != null ? context.Network.GetVisiblePcSlotCount() : 0;

            if (slots == null || openDesks < minimumDesks || slots.Count < openDesks)
            {
                return false;
            }

            for (int i = 0; i < openDesks; i++)
            {
                if (slots[i] == null || !slots[i].IsActive || slots[i].Pc == null || !slots[i].Pc.IsComplete)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A PC is elite when it is complete and its weighted score, normalized by
        /// PcQualityClassifier, is 85 or more; a null PC is not elite.
        /// </summary>
        static bool IsElite(PcRuntime pc)
        {
            return pc != null
                   && pc.IsComplete
                   && PcQualityClassifier.NormalizeOverallQuality(pc.WeightedScore) >= 85;
        }

        /// <summary>
        /// One active slot with an elite PC is enough; inactive slots are ignored here.
        /// </summary>
        static bool HasElitePc(InternetCafeGameContext context)
        {
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null ? context.Pcs.Slots : null;

            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].IsActive && IsElite(slots[i].Pc))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Needs at least thirty visible desks and an elite PC in each of the first openDesks
        /// slots. Only the PC is tested, not whether the slot is active.
        /// </summary>
        static bool IsEveryDeskElite(InternetCafeGameContext context)
        {
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null ? context.Pcs.Slots : null;
            int openDesks = context.Network != null ? context.Network.GetVisiblePcSlotCount() : 0;

            if (slots == null || openDesks < EliteEverywhereMinimumOpenDesks || slots.Count < openDesks)
            {
                return false;
            }

            for (int i = 0; i < openDesks; i++)
            {
                if (slots[i] == null || !IsElite(slots[i].Pc))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any slot whose PC is flagged as overclocked counts, whether or not the slot is active or
        /// the PC is complete.
        /// </summary>
        static bool HasOverclockedPc(InternetCafeGameContext context)
        {
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null ? context.Pcs.Slots : null;

            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcRuntime pc = slots[i] != null ? slots[i].Pc : null;
                if (pc != null && pc.IsOverclocked)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans every component of every slot's PC, complete or not, for one at
        /// EngineeringSampleTier, and returns true at the first hit.
        /// </summary>
        static bool HasPrototypePart(InternetCafeGameContext context)
        {
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null ? context.Pcs.Slots : null;

            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                // A null slot or PC yields no component list, which the inner loop condition
                // treats as empty.
                IReadOnlyList<PcComponentDefinition> components = slots[i] != null && slots[i].Pc != null
                    ? slots[i].Pc.Components
                    : null;

                for (int j = 0; components != null && j < components.Count; j++)
                {
                    if (components[j] != null && components[j].Tier == EngineeringSampleTier)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        static bool HasAllPrototypePc(InternetCafeGameContext context)
        {
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null ? context.Pcs.Slots : null;

            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcRuntime pc = slots[i] != null ? slots[i].Pc : null;
                // Skips incomplete PCs and PCs with no component list or an empty one, so an empty
                // build cannot pass the all-prototype test by default.
                if (pc == null || !pc.IsComplete || pc.Components == null || pc.Components.Count == 0)
                {
                    continue;
                }

                bool allPrototype = true;
                // The inner loop stops at the first null or non-prototype component, so a PC
                // passes only when every component is at EngineeringSampleTier.
                for (int j = 0; j < pc.Components.Count && allPrototype; j++)
                {
                    allPrototype = pc.Components[j] != null && pc.Components[j].Tier == EngineeringSampleTier;
                }

                if (allPrototype)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the traits counter as a bit mask in which the lowest five bits each stand for one
        /// trait type; 31 means all five are set, and higher bits are ignored. Example: mask 23
        /// (binary 10111) ANDed with 31 gives 23, not 31, so the result is false.
        /// </summary>
        static bool HasAllTraits(long traitMask)
        {
            const long allFiveTypeIds = 1L | 2L | 4L | 8L | 16L;
            return (traitMask & allFiveTypeIds) == allFiveTypeIds;
        }

        /// <summary>
        /// Any slot whose PC alone has earned at least WorkhorseRevenue counts.
        /// </summary>
        static bool HasWorkhorsePc(InternetCafeGameContext context)
        {
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs != null ? context.Pcs.Slots : null;

            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcRuntime pc = slots[i] != null ? slots[i].Pc : null;
                if (pc != null && pc.TotalCustomerRevenue >= WorkhorseRevenue)
                {
                    return true;
                }
            }

            return false;
        }

        static bool HasCompletedHalfTheResearch(InternetCafeGameContext context)
        {
            IReadOnlyList<ResearchDefinition> definitions = context.Research != null
                ? context.Research.GetResearchDefinitions()
                : null;
            int researchCount = definitions != null ? definitions.Count : 0;
            // Half rounded up: 7 definitions need 4 completed research ids, and 8 definitions also
            // need 4.
            int halfCount = (researchCount + 1) / 2;

            // With no definitions, or no research service, the result is false. The count > 0
            // guard also keeps the Research access below from running on a null service.
            return researchCount > 0
                   && context.Research.State.CompletedResearchIdsInOrder.Count >= halfCount;
        }

        /// <summary>
        /// Needs at least one researcher of the given type.
        /// </summary>
        static bool HasResearcher(InternetCafeGameContext context, ResearcherType type)
        {
            return context.Research != null && context.Research.GetResearcherCount(type) >= 1;
        }

        static bool IsResearchCompleted(InternetCafeGameContext context, string researchId)
        {
            return context.Research != null && context.Research.IsResearchCompleted(researchId);
        }

        static bool HasReachedHundredPercent(InternetCafeGameContext context)
        {
            DemoCompletionService service = context.DemoCompletion;
            // True once the hundred-percent milestone has been acknowledged, or while it is the
            // pending milestone, so it can be met before acknowledgement.
            return service != null
                   && (service.GameHundredPercentAcknowledged
                       || service.PendingMilestone == DemoCompletionMilestone.HundredPercent);
        }

        /// <summary>
        /// The four upgrade tracks that FullyOptimized checks.
        /// </summary>
        static readonly DefragUpgradeType[] DefragUpgradeTypes =
        {
            DefragUpgradeType.SpindleSpeed,
            DefragUpgradeType.SeekTime,
            DefragUpgradeType.ReadAheadCache,
            DefragUpgradeType.DiskCleanup,
        };

        static bool IsDefragFullyUpgraded(InternetCafeGameContext context)
        {
            if (context.Defrag == null)
            {
                return false;
            }

            for (int i = 0; i < DefragUpgradeTypes.Length; i++)
            {
                // Every track must be at level 5 or higher; the first track below that ends the
                // check with false.
                if (context.Defrag.GetUpgradeLevel(DefragUpgradeTypes[i]) < 5)
                {
                    return false;
                }
            }

            return true;
        }

        static bool HasGoldEdition(InternetCafeGameContext context)
        {
            IReadOnlyList<LicenceTitleDefinition> licenceCatalog = context.Licences != null
                ? context.Licences.Catalog
                : null;

            // Any single licence title reported as maxed, looked up by its key, satisfies
            // GoldEdition.
            for (int i = 0; licenceCatalog != null && i < licenceCatalog.Count; i++)
            {
                if (licenceCatalog[i] != null && context.Licences.IsMaxed(licenceCatalog[i].Key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Win counters that ArcadeRat requires; the ladder counter is not among them.
        /// </summary>
        static readonly string[] LicenceWinCounters =
        {
            Dunk98WinCounter,
            FatalFightWinCounter,
            GlxyWinCounter,
            KingsWinCounter,
            CoreWinCounter,
            FlawWinCounter,
            HellWinCounter,
            PartWayWinCounter,
            RpmWinCounter,
            Liga98WinCounter,
        };

        static bool HasWonEveryLicenceGame(InternetCafeGameContext context)
        {
            for (int i = 0; i < LicenceWinCounters.Length; i++)
            {
                // A zero or missing count on any one counter fails the whole check, including when
                // the achievement service is null.
                if (Counter(context, LicenceWinCounters[i]) <= 0L)
                {
                    return false;
                }
            }

            return true;
        }

        static int FranchiseCafes(InternetCafeGameContext context)
        {
            // Total café count from the franchise simulation; zero when there is no franchise
            // world.
            return context.FranchiseWorld != null ? context.FranchiseWorld.Sim.Total() : 0;
        }

        static bool HasCompleteFranchiseRegion(InternetCafeGameContext context)
        {
            // Tests regions 0 to 3, and any one complete region is enough.
            for (int region = 0; context.FranchiseWorld != null && region < 4; region++)
            {
                if (context.FranchiseWorld.Sim.IsRegionComplete(region))
                {
                    return true;
                }
            }

            return false;
        }

        static bool IsPastBedtime(InternetCafeGameContext context)
        {
            // Reads the hour through LocalClock, so a substituted clock controls the result.
            // Example: 04:59 gives hour 4, inside [3, 5), while 05:00 gives 5 and fails.
            int hour = LocalClock().Hour;
            return hour >= BedtimeFromHour && hour < BedtimeToHour;
        }

        /// <summary>
        /// Each entry passes, in order, the id, a predicate over the context or null, a
        /// display-argument factory or null, the trigger flags and optionally isSecret. Entries
        /// whose IsMet is null are left out by BuildBuckets, so GetBucket never returns them. The
        /// order of entries here sets their order inside each bucket. The final entry's factory
        /// computes All.Count - 1, every entry but itself; its lambda runs only when invoked, after
        /// All is assigned. LeaveAMessage takes the larger of the rung-out counter and the
        /// franchise state's missed calls. WorldWideWeb accepts a completed franchise world or a
        /// café count of at least FranchiseWorldCatalog.QuotaSum.
        /// </summary>
        public static readonly IReadOnlyList<AchievementDefinition> All = new[]
        {
            new AchievementDefinition(
                FirstCustomer,
                HasServedCustomer,
                null,
                AchievementTrigger.Customers
            ),
            new AchievementDefinition(
                GrandOpening,
                c => c.Pcs != null && c.Pcs.HasPurchasedStarterPc,
                null,
                AchievementTrigger.Pcs
            ),
            new AchievementDefinition(
                CarpalTunnel,
                c => c.State.TotalSuccessfulManualClicks >= CarpalTunnelClicks,
                () => Integer(CarpalTunnelClicks),
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                CriticalHit,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                SomeAssembly,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                Decoded,
                c => c.Research != null && c.Research.State.CompletedResearchIdsInOrder.Count > 0,
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                HiredHelp,
                c => c.Research != null && c.Research.State.TotalResearcherCount >= 1,
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                Regulars,
                c => SessionsServed(c) >= RegularsCustomers,
                () => Integer(RegularsCustomers),
                AchievementTrigger.Customers
            ),
            new AchievementDefinition(
                ClassOf98,
                c => SessionsServed(c) >= ClassOf98Customers,
                () => Integer(ClassOf98Customers),
                AchievementTrigger.Customers
            ),
            new AchievementDefinition(
                Y2kCompliant,
                c => SessionsServed(c) >= Y2kCustomers,
                () => Integer(Y2kCustomers),
                AchievementTrigger.Customers,
                isSecret: true
            ),
            new AchievementDefinition(
                FullHouse,
                c => IsEveryDeskOccupied(c, FullHouseMinimumOpenDesks),
                () => Integer(FullHouseMinimumOpenDesks),
                AchievementTrigger.Customers
            ),
            new AchievementDefinition(
                LanParty,
                c => IsEveryDeskOccupied(c, LanPartyMinimumOpenDesks),
                () => Integer(LanPartyMinimumOpenDesks),
                AchievementTrigger.Customers
            ),
            new AchievementDefinition(
                KeepTheChange,
                c => Counter(c, TipsCounter) >= KeepTheChangeTips,
                () => Integer(KeepTheChangeTips),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                PlusOne,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                JustFiveMoreMinutes,
                null,
                null,
                AchievementTrigger.None,
                isSecret: true
            ),
            new AchievementDefinition(
                GraveyardShift,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                SorryWereFull,
                c => c.Customers != null && c.Customers.State.BlockedCustomerAttempts >= SorryWereFullBlocked,
                () => Integer(SorryWereFullBlocked),
                AchievementTrigger.Customers,
                isSecret: true
            ),
            new AchievementDefinition(
                Millionaire,
                c => TotalEarnedAtLeast(c, MillionaireTotalEarned),
                () => Money(MillionaireTotalEarned),
                AchievementTrigger.Money
            ),
            new AchievementDefinition(
                NineZeros,
                c => TotalEarnedAtLeast(c, NineZerosTotalEarned),
                () => Money(NineZerosTotalEarned),
                AchievementTrigger.Money
            ),
            new AchievementDefinition(
                IntegerOverflow,
                c => c.Wallet != null && c.Wallet.TotalEarned > IntegerOverflowTotalEarned,
                () => Integer(IntegerOverflowEarned),
                AchievementTrigger.Money
            ),
            new AchievementDefinition(
                DotcomBubble,
                c => TotalEarnedAtLeast(c, DotcomBubbleTotalEarned),
                () => Money(DotcomBubbleTotalEarned),
                AchievementTrigger.Money
            ),
            new AchievementDefinition(
                InternetTycoon,
                c => TotalEarnedAtLeast(c, InternetTycoonTotalEarned),
                () => Money(InternetTycoonTotalEarned),
                AchievementTrigger.Money
            ),
            new AchievementDefinition(
                UnderTheMattress,
                c => c.Wallet != null && c.Wallet.CurrentMoney >= UnderTheMattressCash,
                () => Money(UnderTheMattressCash),
                AchievementTrigger.Money
            ),
            new AchievementDefinition(
                PlugAndPray,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                FromScratch,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                ScrewdriverCertified,
                c => Counter(c, PartsCounter) >= ScrewdriverCertifiedParts,
                () => Integer(ScrewdriverCertifiedParts),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                AssemblyLine,
                c => Counter(c, PartsCounter) >= AssemblyLineParts,
                () => Integer(AssemblyLineParts),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                EliteRig,
                HasElitePc,
                null,
                AchievementTrigger.Pcs
            ),
            new AchievementDefinition(
                EliteEverywhere,
                IsEveryDeskElite,
                () => Integer(EliteEverywhereMinimumOpenDesks),
                PcsNetworkResearch
            ),
            new AchievementDefinition(
                TurboButton,
                HasOverclockedPc,
                null,
                AchievementTrigger.Pcs
            ),
            new AchievementDefinition(
                EngineeringSample,
                HasPrototypePart,
                null,
                AchievementTrigger.Pcs
            ),
            new AchievementDefinition(
                NotForRetail,
                HasAllPrototypePc,
                null,
                AchievementTrigger.Pcs
            ),
            new AchievementDefinition(
                EveryTrick,
                c => HasAllTraits(Counter(c, TraitsCounter)),
                () => Integer(TraitTypeCount),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                Workhorse,
                HasWorkhorsePc,
                () => Money(WorkhorseRevenue),
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                ModemSong,
                c => HasReachedNetwork(c, Dialup56NetworkId),
                null,
                AchievementTrigger.Network
            ),
            new AchievementDefinition(
                DoubleBarrel,
                c => HasReachedNetwork(c, DualIsdnNetworkId),
                null,
                AchievementTrigger.Network
            ),
            new AchievementDefinition(
                GoodbyeDialup,
                HasLeftDialup,
                null,
                AchievementTrigger.Network
            ),
            new AchievementDefinition(
                AlwaysOn,
                c => HasReachedNetwork(c, CableModemNetworkId),
                null,
                AchievementTrigger.Network
            ),
            new AchievementDefinition(
                FatPipe,
                c => HasReachedNetwork(c, Oc3FiberNetworkId),
                null,
                AchievementTrigger.Network
            ),
            new AchievementDefinition(
                NightSchool,
                c => c.Research != null && c.Research.State.CompletedResearchIdsInOrder.Count >= NightSchoolResearch,
                () => Integer(NightSchoolResearch),
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                HalfwayThere,
                HasCompletedHalfTheResearch,
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                BlueBox,
                c => HasResearcher(c, ResearcherType.Phreaker),
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                ImIn,
                c => HasResearcher(c, ResearcherType.Hacker),
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                Elite31337,
                c => HasResearcher(c, ResearcherType.Elite),
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                GoodBoy,
                c => IsResearchCompleted(c, DogBiscuitTinResearchId),
                null,
                AchievementTrigger.Research,
                isSecret: true
            ),
            new AchievementDefinition(
                UpUpDownDown,
                c => IsResearchCompleted(c, CheatCodeBookletResearchId),
                null,
                AchievementTrigger.Research,
                isSecret: true
            ),
            new AchievementDefinition(
                KnockKnock,
                c => IsResearchCompleted(c, KnockedThroughWallResearchId),
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                GoneGold,
                c => c.Research != null && c.Research.IsDemoCompleted,
                null,
                AchievementTrigger.Research
            ),
            new AchievementDefinition(
                HundredPercent,
                HasReachedHundredPercent,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                Contiguous,
                c => c.Defrag != null && c.Defrag.ReclaimedMegabytes >= ContiguousMegabytes,
                null,
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                Undelete,
                c => c.Defrag != null && c.Defrag.FoundFileCount >= 1,
                null,
                AchievementTrigger.Defrag
            ),
            new AchievementDefinition(
                NothingIsEverDeleted,
                c => c.Defrag != null && c.Defrag.FoundFileCount >= 25,
                () => Integer(25),
                AchievementTrigger.Defrag
            ),
            new AchievementDefinition(
                FullyOptimized,
                IsDefragFullyUpgraded,
                null,
                AchievementTrigger.Defrag
            ),
            new AchievementDefinition(
                SetItAndForgetIt,
                c => Counter(c, DrivesCounter) >= SetItAndForgetItDrives,
                () => Integer(SetItAndForgetItDrives),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                LagSurvivor,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                StormChaser,
                c => Counter(c, StormsCounter) >= StormChaserStorms,
                () => Integer(StormChaserStorms),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                Weatherproof,
                c => Counter(c, StormsCounter) >= WeatherproofStorms,
                () => Integer(WeatherproofStorms),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                NotABug,
                c => c.Reports != null && c.Reports.GetLifetimeIncome("lag_invoices") > BigDouble.Zero,
                null,
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                LicensedToPlay,
                c => c.Licences != null && c.Licences.OwnedLicenceCount >= 1,
                null,
                AchievementTrigger.Licences
            ),
            new AchievementDefinition(
                GoldEdition,
                HasGoldEdition,
                null,
                AchievementTrigger.Licences
            ),
            new AchievementDefinition(
                Collector,
                c => c.Licences != null && c.Licences.OwnedLicenceCount >= c.Licences.Catalog.Count,
                () => Integer(LicenceBalance.Titles.Count),
                AchievementTrigger.Licences
            ),
            new AchievementDefinition(
                NothingButNet,
                c => Counter(c, Dunk98WinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                ButtonMasher,
                c => Counter(c, FatalFightWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                ForestGateChampion,
                c => Counter(c, FatalFightLadderWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                FleetAdmiral,
                c => Counter(c, GlxyWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                LongLiveTheKing,
                c => Counter(c, KingsWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                GridRestored,
                c => Counter(c, CoreWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                OutOfTheCrypt,
                c => Counter(c, FlawWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                SomethingWarm,
                c => Counter(c, HellWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                RemainAtYourPost,
                c => Counter(c, PartWayWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                Redline,
                c => Counter(c, RpmWinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                GoldenGoal,
                c => Counter(c, Liga98WinCounter) > 0L,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                ArcadeRat,
                HasWonEveryLicenceGame,
                null,
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                SnackAttack,
                c => c.Canteen != null && c.Canteen.OwnedMachineCount >= 1,
                null,
                AchievementTrigger.Canteen
            ),
            new AchievementDefinition(
                FoodCourt,
                c => c.Canteen != null && c.Canteen.OwnedMachineCount >= CanteenBalance.Machines.Count,
                () => Integer(CanteenBalance.Machines.Count),
                AchievementTrigger.Canteen
            ),
            new AchievementDefinition(
                FullMenu,
                c => c.Canteen != null && c.Canteen.OwnedProductCount >= CanteenBalance.Products.Count,
                () => Integer(CanteenBalance.Products.Count),
                AchievementTrigger.Canteen
            ),
            new AchievementDefinition(
                NinetyEightBottles,
                c => c.Canteen != null && c.Canteen.TotalItemsSold >= NinetyEightBottlesItems,
                () => Integer(NinetyEightBottlesItems),
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                WaterCoolerTalk,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                FranchiseFever,
                c => FranchiseCafes(c) >= 1,
                null,
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                ChainReaction,
                c => FranchiseCafes(c) >= ChainReactionCafes,
                () => Integer(ChainReactionCafes),
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                Continental,
                HasCompleteFranchiseRegion,
                null,
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                WorldWideWeb,
                c => c.FranchiseWorld != null && (c.FranchiseWorld.State.Complete || FranchiseCafes(c) >= FranchiseWorldCatalog.QuotaSum),
                () => Integer(FranchiseWorldCatalog.QuotaSum),
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                RingRing,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                LeaveAMessage,
                c => Math.Max(Counter(c, CallsRungOutCounter), c.FranchiseWorld != null ? c.FranchiseWorld.State.CallsMissed : 0) >= LeaveAMessageCalls,
                () => Integer(LeaveAMessageCalls),
                AchievementTrigger.Periodic | AchievementTrigger.Counters,
                isSecret: true
            ),
            new AchievementDefinition(
                CoasterFactory,
                c => c.FranchiseWorld != null && c.FranchiseWorld.State.CdSent >= CoasterFactoryCds,
                () => Integer(CoasterFactoryCds),
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                HostileTakeover,
                c => c.FranchiseWorld != null && c.FranchiseWorld.State.Complete,
                null,
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                RobotAssistant,
                c => c.AutoBuilder != null && c.AutoBuilder.IsUnlocked,
                null,
                AchievementTrigger.Research | AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                RobotsTookMyJob,
                c => Counter(c, BuilderJobsCounter) >= RobotsTookMyJobJobs,
                () => Integer(RobotsTookMyJobJobs),
                AchievementTrigger.Counters
            ),
            new AchievementDefinition(
                GoesToEleven,
                c => c.AutoBuilder != null && c.AutoBuilder.SpeedLevel >= AutoBuilderBalance.MaxSpeedLevel,
                null,
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                BombSquad,
                HasWonBombduster,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                BombDisposal,
                c => c.Bombduster != null && c.Bombduster.TryGetBestTime(BombdusterDifficulty.Hard, out _),
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                PopStar,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                PatienceRewarded,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                DealMeIn,
                null,
                null,
                AchievementTrigger.None
            ),
            new AchievementDefinition(
                FullShift,
                c => c.Playtime != null && c.Playtime.TotalSeconds >= FullShiftHours * 3600.0,
                () => Integer(FullShiftHours),
                AchievementTrigger.Periodic
            ),
            new AchievementDefinition(
                BeatTheHouse,
                null,
                null,
                AchievementTrigger.None,
                isSecret: true
            ),
            new AchievementDefinition(
                PastYourBedtime,
                IsPastBedtime,
                null,
                AchievementTrigger.Periodic,
                isSecret: true
            ),
            new AchievementDefinition(
                InternetCafe98,
                null,
                () => Integer(All.Count - 1),
                AchievementTrigger.None
            ),
        };

        /// <summary>
        /// Static initializers run in order, so these must stay after All. Moved above it,
        /// BuildIndex and BuildBuckets would read All before it is assigned.
        /// </summary>
        static readonly Dictionary<string, AchievementDefinition> ById = BuildIndex();
        static readonly AchievementDefinition[][] Buckets = BuildBuckets();

        static Dictionary<string, AchievementDefinition> BuildIndex()
        {
            Dictionary<string, AchievementDefinition> index =
                new Dictionary<string, AchievementDefinition>(StringComparer.Ordinal);

            for (int i = 0; i < All.Count; i++)
            {
                // Keys are ordinal and case-sensitive. If two entries shared an id, the first
                // would be kept and the later ones could not be found through TryGet.
                if (!index.ContainsKey(All[i].Id))
                {
                    index.Add(All[i].Id, All[i]);
                }
            }

            return index;
        }

        static AchievementDefinition[][] BuildBuckets()
        {
            // Ten buckets, one for each of bits 0 to 9 of AchievementTrigger. A definition whose
            // triggers set several bits lands in each matching bucket, and a bit at 10 or above is
            // never bucketed.
            AchievementDefinition[][] buckets = new AchievementDefinition[10][];
            List<AchievementDefinition> scratch = new List<AchievementDefinition>();

            for (int bit = 0; bit < 10; bit++)
            {
                // The scratch list is reused for every bit and copied out with ToArray, so each
                // bucket is its own array.
                scratch.Clear();
                AchievementTrigger flag = (AchievementTrigger)(1 << bit);

                for (int i = 0; i < All.Count; i++)
                {
                    // A definition without a predicate has nothing to evaluate and is left out of
                    // every bucket.
                    if (All[i].IsMet == null)
                    {
                        continue;
                    }

                    if ((All[i].Triggers & flag) != 0)
                    {
                        scratch.Add(All[i]);
                    }
                }

                buckets[bit] = scratch.ToArray();
            }

            return buckets;
        }

        static int BitIndex(AchievementTrigger trigger)
        {
            int value = (int)trigger;
            // Rejects zero, negative values and values with more than one bit set, because value &
            // (value - 1) clears the lowest bit and stays nonzero only if another bit remains;
            // combined flags therefore give -1.
            if (value <= 0 || (value & (value - 1)) != 0)
            {
                return -1;
            }

            int index = 0;
            // Counts right shifts until the value reaches zero. Example: 8 shifts to 4, 2, 1 and
            // then 0, incrementing three times, so the index is 3.
            while ((value >>= 1) != 0)
            {
                index++;
            }

            return index;
        }

        public static bool TryGet(string id, out AchievementDefinition definition)
        {
            definition = null;
            // A null id returns false without touching the dictionary, whose lookup would throw on
            // a null key.
            return id != null && ById.TryGetValue(id, out definition);
        }

        public static IReadOnlyList<AchievementDefinition> GetBucket(AchievementTrigger trigger)
        {
            int index = BitIndex(trigger);
            // Combined or empty flags, and bits beyond the ten buckets, get an empty array rather
            // than an error, so a caller has to ask for each flag separately.
            if (index < 0 || index >= Buckets.Length)
            {
                return Array.Empty<AchievementDefinition>();
            }

            // Every caller asking for this flag receives the same array instance, exposed as a
            // read-only list.
            return Buckets[index];
        }
    }
}
