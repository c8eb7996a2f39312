/*
 * Runs a two-player real-time strategy match as a fixed-tick simulation whose state lives in flat
 * arrays allocated up front. Callers queue commands through Issue, which validates them and copies
 * them. Each Tick applies those commands, then runs production, movement, workers, combat, deaths,
 * mending, vision and the match check in that fixed order. Events from that tick are read back
 * through EventCount and Event until the next Tick clears them. Units and buildings sit in slots
 * reached by generation-tagged ids, and per-slot side arrays (guard posts, chase holds, tile
 * claims, waypoints) use the same slot index. Movement shares one tile-claim table and a budgeted
 * A* queue per tick, and StateHash folds the match state into one value so two runs can be
 * compared.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// The deterministic 2-player RTS simulation - owns all authoritative match state and
    /// advances it by fixed ticks.
    ///
    /// <para>
    /// Determinism is a hard contract: the same <see cref="SpaceRtsMapDef"/>, seed and
    /// commands must yield bit-identical state and a bit-identical
    /// <see cref="StateHash"/> on any platform. So the simulation holds only integer /
    /// fixed-point state, never reads real time, never allocates per tick, and sources all
    /// randomness from one <see cref="SpaceRtsRng"/>.
    /// </para>
    /// </summary>
    public sealed partial class SpaceRtsSim
    {
        /// <summary>
        /// Two commanders is built into more than the loops: TickMatch reads players 0 and 1
        /// directly, the constructor takes exactly two factions, and the per-player tables
        /// (completeCount, seenId) are laid out as player-major blocks of this size.
        /// </summary>
        public const int Players = 2;
        /// <summary>
        /// Shared slot capacity for units and buildings together. Every per-slot side array and the
        /// waypoint table (MaxEntities * MaxWaypoints) is sized from it. Slot indices must stay
        /// below 1 &lt;&lt; SlotBits (1024) so the low bits of an id can hold the slot.
        /// </summary>
        public const int MaxEntities = 320;
        public const int MaxProjectiles = 256;
        public const int MaxEvents = 256;
        /// <summary>Capacity of one tick's command batch.</summary>
        public const int MaxQueuedCommands = 64;
        /// <summary>
        /// Production queue depth per building. The queue array holds QueueSize bytes per slot, so
        /// slot s keeps its items at s*5 through s*5+4, head first, and QueueCount says how many of
        /// them are live.
        /// </summary>
        public const int QueueSize = 5;

        /// <summary>Entity id packing: slot in the low bits, generation above.</summary>
        public const int SlotBits = 10;
        /// <summary>
        /// Low 10 bits of an id are the slot: id &amp; SlotMask gives the slot index, so id 3077
        /// (generation 3, slot 5) resolves to slot 5.
        /// </summary>
        public const int SlotMask = (1 << SlotBits) - 1;
        /// <summary>
        /// AllocSlot wraps the generation back to 1 past this value, not to 0, so every issued id
        /// is at least 1 &lt;&lt; SlotBits and the value 0 stays free to mean an empty slot.
        /// </summary>
        public const int GenMax = 0x000F_FFFF;        // slot + generation < 2^30 keeps ids positive

        /// <summary>
        /// Crystal-node ids are <c>CrystalIdTag | nodeIndex</c> — bit 30 is never a valid
        /// unit/building id (their packed form tops out below 2^30), so the two kinds never
        /// collide, and "is this crystals" is a single bit test. Unit and building ids are
        /// <c>(generation&lt;&lt;10)|slot</c>, so they stay in <c>[1024, 2^30)</c>.
        /// </summary>
        public const int CrystalIdTag = 1 << 30;

        public readonly SpaceRtsMapDef Def;
        /// <summary>
        /// Built once from the map definition, then changed live: buildings Occupy and Release
        /// their footprints in it and a depleted crystal node is cleared from it. IsOpen and
        /// CanPlace therefore answer for current occupancy.
        /// </summary>
        public readonly SpaceRtsSimGrid Grid;
        public readonly int Seed;
        /// <summary>
        /// One past the highest slot AllocSlot has handed out. Every per-tick sweep and StateHash
        /// stop here instead of at MaxEntities. AllocSlot raises it when it hands out a slot at or
        /// above it.
        /// </summary>
        int highWater;
        /// <summary>
        /// The constructor indexes the fixed 128-entry nodes array by this count, so a map may
        /// define at most 128 crystal nodes.
        /// </summary>
        int nodeCount;                                  // real nodes this map has
        /// <summary>
        /// The single random source. StateHash folds both halves of its 64-bit State, so any draw,
        /// including one made through the public Random method, changes the hash.
        /// </summary>
        SpaceRtsRng rng;
        int tick;
        /// <summary>
        /// winner is -1 both before the match ends and after a draw; matchOver tells the two apart.
        /// </summary>
        bool matchOver; int winner = -1;
        /// <summary>
        /// eventCount is reset at the start of every Tick, while eventsDropped keeps counting
        /// across ticks whenever a tick emits more than MaxEvents.
        /// </summary>
        int eventCount;
        int eventsDropped;
        /// <summary>
        /// Number of commands waiting in commands/commandIds for the next ApplyCommands. It is
        /// cleared after they are applied, and also by a Tick on a finished match.
        /// </summary>
        int commandCount;

        /// <summary>
        /// Ticks are 1/20 s (ElapsedSeconds divides by 20), so this allows one UnderAttack event
        /// per victim player every three seconds.
        /// </summary>
        const int UnderAttackThrottleTicks = 60;
        const int AttackAnimTicks = 6;
        const int LeashExtraTiles = 4;
        const int AttackMoveDropTiles = 2;
        /// <summary>
        /// A target a guard gave up on is skipped for 60 ticks (3 s). After a guard is hit it may
        /// chase past its leash for 100 ticks (5 s).
        /// </summary>
        const int IgnoreTicks = 60;
        const int ChaseHoldTicks = 100;
        /// <summary>
        /// A shell moves 8 px per tick and lands anyway after 120 ticks, wherever it has reached.
        /// </summary>
        const int ShellSpeedPx = 8;
        const int ShellMaxTicks = 120;
        const int BackoffNearPx = 8;
        const int BackoffFarPx = 24;
        const int BackoffArrivePx = 2;
        const int WorkReachPx = 8;
        const int BuildArrivePx = 16;
        /// <summary>
        /// A blocked build site is retried tick by tick until ActionTicks reaches BuildRetries *
        /// BuildRetryWaitTicks = 30 ticks; then the order fails as Blocked.
        /// </summary>
        const int BuildRetries = 3;
        const int BuildRetryWaitTicks = 10;
        /// <summary>
        /// FindFieldNode only considers nodes whose tile lies within ±6 tiles on both axes of the
        /// reference tile, a 13 x 13 box.
        /// </summary>
        const int FieldTiles = 6;

        readonly SpaceRtsPlayerState[] players = new SpaceRtsPlayerState[Players];
        /// <summary>
        /// Complete-building counts indexed player * 6 + kind, six building kinds per player.
        /// CompleteMask turns them into a 6-bit requirement mask.
        /// </summary>
        readonly int[] completeCount = new int[Players * 6];
        readonly SpaceRtsEntity[] entities = new SpaceRtsEntity[MaxEntities];
        readonly int[] generation = new int[MaxEntities];
        /// <summary>
        /// Flat production queues, QueueSize bytes per slot, holding SpaceRtsProduct values.
        /// RemoveQueueEntry and Despawn zero unused bytes because StateHash hashes all five.
        /// </summary>
        readonly byte[] queue = new byte[MaxEntities * QueueSize];
        /// <summary>
        /// Nodes are addressed by index; a node's id is CrystalIdTag | index, set once in the
        /// constructor.
        /// </summary>
        readonly SpaceRtsCrystalNode[] nodes = new SpaceRtsCrystalNode[128];
        readonly SpaceRtsProjectile[] projectiles = new SpaceRtsProjectile[MaxProjectiles];
        readonly SpaceRtsFog[] vision = new SpaceRtsFog[Players];
        readonly SpaceRtsSimEvent[] events = new SpaceRtsSimEvent[MaxEvents];
        readonly SpaceRtsSimCommand[] commands = new SpaceRtsSimCommand[MaxQueuedCommands];
        /// <summary>
        /// One private 32-int id buffer per command slot. Issue copies the caller's ids into it so
        /// later caller edits cannot change a queued command.
        /// </summary>
        readonly int[][] commandIds = new int[MaxQueuedCommands][];
        /// <summary>
        /// Both cheats are off at -1. A player number turns on full vision (reveal), or instant
        /// unit training and instant construction (instant).
        /// </summary>
        public int CheatRevealPlayer = -1;
        public int CheatInstantPlayer = -1;
        /// <summary>
        /// Chase hold for the slot: it is valid only while holdId still matches the live entity id
        /// and holdSerial matches its OrderSerial. A new occupant or a new order cancels it with no
        /// explicit clear.
        /// </summary>
        readonly int[] holdId = new int[MaxEntities];
        readonly int[] holdSerial = new int[MaxEntities];
        readonly int[] holdUntil = new int[MaxEntities];
        /// <summary>
        /// Tick of the last UnderAttack event per victim player. InitRules seeds it at -60 so a hit
        /// on tick 0 is reported.
        /// </summary>
        readonly int[] underAttackTick = new int[Players];
        /// <summary>
        /// Owner of the last damage source per slot. TickDeaths passes it to Kill as the crediting
        /// player.
        /// </summary>
        readonly int[] lastHitPlayer = new int[MaxEntities];
        readonly int[] ignoreId = new int[MaxEntities];
        readonly int[] ignoreUntil = new int[MaxEntities];
        /// <summary>
        /// Guard post per slot: where the unit stood when its current order (or its life in the
        /// slot) began. It is keyed like the chase hold by id and OrderSerial, and leash distances
        /// are measured from it.
        /// </summary>
        readonly int[] guardId = new int[MaxEntities];
        readonly int[] guardSerial = new int[MaxEntities];
        readonly int[] guardX = new int[MaxEntities];
        readonly int[] guardY = new int[MaxEntities];
        /// <summary>
        /// Set to 1 when an idle unit dropped or gave up a target and should walk back to its guard
        /// post; cleared on arrival, on a new target, or when the post resets.
        /// </summary>
        readonly byte[] returning = new byte[MaxEntities];
        /// <summary>
        /// Per observer and slot, the id of the enemy building last seen in that slot. Storing the
        /// id, not a flag, means a building that later reuses the slot is not remembered until it
        /// is seen itself.
        /// </summary>
        readonly int[] seenId = new int[Players * MaxEntities];
        /// <summary>
        /// Two separate throttles: supplyWarnFree limits SupplyCapped failures of Train commands,
        /// supplyWaitFree limits stalled heads of production queues. Each records the free supply
        /// at the time of its warning.
        /// </summary>
        readonly int[] supplyWarnFree = new int[Players];
        readonly int[] supplyWaitFree = new int[Players];

        /// <summary>
        /// Everything is allocated and laid out here from the map, the seed and the two factions
        /// alone, so equal arguments give equal starting state. The HQs and workers are spawned
        /// before InitMovement and InitRules, so the first vision sweep inside InitRules already
        /// covers them.
        /// </summary>
        public SpaceRtsSim(SpaceRtsMapDef def, int seed,
                           SpaceRtsFaction faction0, SpaceRtsFaction faction1)
        {
            Def = def; Seed = seed;
            Grid = def.BuildGrid();
            rng = new SpaceRtsRng(seed);
            // Command-id copies, one buffer per queue slot, so Issue never allocates.
            for (int i = 0; i < MaxQueuedCommands; i++) commandIds[i] = new int[32];

            nodeCount = def.NodeCount;
            for (int n = 0; n < nodeCount; n++)
            {
                // Node 3, for example, gets id (1 << 30) | 3. TryGetNode recovers 3 by masking the
                // tag off.
                nodes[n].Id = CrystalIdTag | n;
                nodes[n].TileX = (short)def.NodeTileX[n];
                nodes[n].TileY = (short)def.NodeTileY[n];
                nodes[n].X = SpaceRtsFx.TileCentre(nodes[n].TileX);
                nodes[n].Y = SpaceRtsFx.TileCentre(nodes[n].TileY);
                // Initial keeps the starting amount for later reference, while Amount is what
                // mining draws down.
                nodes[n].Initial = nodes[n].Amount = def.NodeAmount[n];
                // Only the size and variant of the node art are kept; the first two outputs are
                // discarded.
                def.NodeArt(n, out _, out _, out int artSize, out int artVariant);
                nodes[n].ArtSize = (byte)artSize;
                nodes[n].ArtVariant = (byte)artVariant;
            }

            for (int p = 0; p < Players; p++)
            {
                // One fog grid per player, sized to the map in tiles. TickVision rewrites its
                // visible state every tick.
                vision[p] = new SpaceRtsFog(def.Width, def.Height);
                players[p].Faction = p == 0 ? faction0 : faction1;
                // Every fresh commander's purse opens on the same start - the host
                // deliberately supplies no per-faction numbers.
                players[p].Crystals = 100;
            }

            // Starting layout: HQ + 4 workers near the map edge facing the map centre.
            for (int p = 0; p < Players; p++)
            {
                // The starting HQ is spawned complete: it has full Hp, it counts in completeCount,
                // and its supply takes effect at once. A footprint that cannot be placed returns
                // -1, and then no workers are placed either.
                int hq = SpawnBuilding(p, SpaceRtsBuildingKind.HQ,
                                       def.StartTileX[p], def.StartTileY[p], true);
                if (hq >= 0) PlaceStartWorkers(p, hq);
            }

            InitMovement();
            InitRules();
        }

        /// <summary>
        /// Add to a commander's opening Crystal purse (a host option, e.g. a faster match). Only valid
        /// before the first tick, so every run of a match stays deterministic; returns false otherwise.
        /// </summary>
        public bool AddStartCrystals(int player, int crystals)
        {
            // Checked first so a call after any tick has run, an unknown player, or a negative
            // amount leaves the purse untouched.
            if (tick != 0 || player < 0 || player >= Players || crystals < 0) return false;
            players[player].Crystals += crystals;
            return true;
        }

        /// <summary>Allocates the movement and pathfinding buffers for this map's grid.</summary>
        void InitMovement()
        {
            // The pathfinder arrays, including the pathing components in pfComp, are built before
            // the movement buffers. Spot picking and group moves need both.
            MvInitPathfinder();
            mvW = Grid.Width; mvH = Grid.Height;
            int n = mvW * mvH;
            // Claim table per tile: a tile is claimed this tick only while its stamp equals
            // mvClaimEpoch, so bumping the epoch clears every claim at once without touching the
            // arrays.
            mvClaimStamp = new int[n]; mvClaimSlot = new short[n];
            // Ring buffer of entity ids awaiting a path. Four entries per slot leaves room for
            // repeat requests from the same unit after its pending flag clears.
            mvQueue = new int[4 * MaxEntities];
            mvBest = new int[MaxEntities];
            mvPushX = new int[MaxEntities]; mvPushY = new int[MaxEntities];
            // Separation buckets are 8192 units wide (MvBucketShift 13), which is two tiles, so a
            // map 65 tiles wide gets 33 bucket columns.
            mvBucketW = (mvW + 1) / 2; mvBucketH = (mvH + 1) / 2;
            mvBucketHead = new int[mvBucketW * mvBucketH];
            mvBucketNext = new int[MaxEntities];
            mvGroupStamp = new int[MaxEntities];
            mvList = new int[MaxEntities]; mvGroup = new int[MaxEntities];
            mvDesX = new int[MaxEntities]; mvDesY = new int[MaxEntities];
            mvSettleList = new int[MaxEntities]; mvRepickList = new int[MaxEntities];
            mvBfsQueue = new int[n]; mvBfsStamp = new int[n];
            // Candidate tiles for group moves. MvAssignGroup asks for 2 * count + 8, and count
            // never exceeds MaxEntities, so this array always fits the request.
            mvCand = new int[2 * MaxEntities + 16];
            mvCandUsed = new bool[mvCand.Length];
            mvLevelComp = new int[n];
            // Level components are built once here from the terrain and never rebuilt, so they
            // only reflect walkability and level at load time.
            MvBuildLevelComponents();
        }

        int mvW, mvH, mvClaimEpoch, mvQueueHead, mvQueueCount, mvBucketW, mvBucketH;
        int mvBfsEpoch, mvGroupEpoch;
        int[] mvClaimStamp; short[] mvClaimSlot;
        int[] mvQueue, mvBest, mvPushX, mvPushY;
        int[] mvBucketHead, mvBucketNext, mvGroupStamp, mvList, mvGroup, mvDesX, mvDesY;
        int[] mvSettleList, mvRepickList, mvBfsQueue, mvBfsStamp, mvCand, mvLevelComp;
        bool[] mvCandUsed;
        public int StuckRescues;                        // times a unit was given up on and stopped

        /// <summary>
        /// Per-tick destinations are budgeted. Blocked paths become cheap timed rescues
        /// instead of burning the whole tick recomputing the same impossible route.
        /// </summary>
        public const int MaxWaypoints = 32;
        public const int PathBudgetPerTick = 4096;

        /// <summary>
        /// MoveFlags packs a move into one byte. Bits 0-1 hold the mode (none, point, entity) and
        /// bits 2-3 the public SpaceRtsMoveStatus. Then come the settle, pending, unreachable and
        /// direct-chase flags at 16, 32, 64 and 128.
        /// </summary>
        const int MvModeMask = 3, MvModeNone = 0, MvModePoint = 1, MvModeEntity = 2;
        const int MvStatusMask = 12, MvStatusShift = 2;
        const int MvFlagSettle = 16, MvFlagPending = 32, MvFlagUnreach = 64, MvFlagDirect = 128;
        const int MvSlack = 256;                        // friendlies count as 1/4 tile smaller
        /// <summary>
        /// Distances here are in fixed-point units, 4096 per tile and 256 per pixel, so 1024 is a
        /// quarter tile (4 px).
        /// </summary>
        const int MvWallMargin = 1024;                  // 1/4 tile
        const int MvRestPad = 256, MvRestDeadzone = 64, MvRestPushCap = 256, MvRestTotalCap = 512;
        const int MvRearrive = 1024;                    // 1/4 tile - re-arrive beat for points
        /// <summary>
        /// Progress must improve by 64 units to reset StuckTicks. Stuck units repath every 16 stuck
        /// ticks, and from 32 stuck ticks they may re-pick their spot instead.
        /// </summary>
        const int MvProgressEps = 64, MvRepathStuck = 16, MvRepickStuck = 32;
        /// <summary>
        /// 16384 units is four tiles: a walker whose spot is taken by someone else only gives it up
        /// when it is already within this distance.
        /// </summary>
        const int MvRepickNear = 16384;
        /// <summary>
        /// After 200 stuck ticks (10 s) MvStep gives up on the move and counts a StuckRescue.
        /// </summary>
        const int MvWatchdog = 200;
        const int MvMaxRepaths = 8;
        /// <summary>
        /// Periodic checks staggered by (tick + slot) so not every unit rechecks on the same tick:
        /// the next-waypoint line every 8 ticks, the direct chase line every 6.
        /// </summary>
        const int MvSegmentCheck = 8, MvChaseCheck = 6;
        const int MvBucketShift = 13;                   // 8192 fx = the 8 px separation bucket
        /// <summary>
        /// Eight unit vectors of length 256 indexed by facing, starting north. MvFacing and MvPair
        /// both use them with the 1/256 scale.
        /// </summary>
        static readonly int[] MvDirX = { 0, 181, 256, 181, 0, -181, -256, -181 };  // round(256*cos(45 deg*i))
        static readonly int[] MvDirY = { -256, -181, 0, 181, 256, 181, 0, -181 };  // round(256*sin), N first
        /// <summary>
        /// The first four entries are the cardinal steps, so k &lt; 4 marks a straight step (cost
        /// 10) and k &gt;= 4 a diagonal (cost 14) in PfSearch.
        /// </summary>
        static readonly int[] PfDx = { 0, 1, 0, -1, 1, 1, -1, -1 };               // 4 cardinals, then diagonals
        static readonly int[] PfDy = { -1, 0, 1, 0, -1, 1, 1, -1 };

        /// <summary>
        /// 14/10 approximates the square root of two, so octile costs stay integer.
        /// </summary>
        const int PfStraight = 10;
        const int PfDiagonal = 14;
        /// <summary>
        /// Waypoint smoothing looks at most 40 raw path tiles ahead of the current anchor.
        /// </summary>
        const int PfLookahead = 40;
        /// <summary>
        /// When the only in-reach tile found is claimed by another unit, the search may expand 64
        /// more tiles looking for a free one before settling for it.
        /// </summary>
        const int PfClaimedSlack = 64;
        /// <summary>
        /// Half-width of the body used by PfLineOpen, 256 units (one pixel) to each side of the
        /// travel line.
        /// </summary>
        const int PfLineTol = 256;
        /// <summary>
        /// Sight ranges are capped here; InitVision precomputes circles only up to this radius.
        /// </summary>
        const int MaxSightTiles = 16;

        int pfWidth, pfCount, pfEpoch, pfHeapCount;
        /// <summary>
        /// A* working arrays, one entry per tile and reused across searches. The open and closed
        /// stamps make cells from earlier searches read as untouched.
        /// </summary>
        int[] pfG, pfParent, pfHeur, pfF, pfOpenStamp, pfClosedStamp, pfHeap, pfHeapPos, pfRaw;
        long[] pfTie;
        int pfTieCx, pfTieCy;
        int[] pfPathX, pfPathY, pfComp;
        /// <summary>
        /// Diagnostic counters for pathfinding load; PathMaxTickCost keeps the largest budget spent
        /// in any single tick.
        /// </summary>
        public int PathSearches;
        public int PathDirect;
        public int PathExpansions;
        public int PathMaxTickCost;

        /// <summary>
        /// Concatenated circle offsets: circleStart[r] to circleStart[r + 1] covers the whole disc
        /// of radius r, not just its ring.
        /// </summary>
        int[] circleStart;
        short[] circleDx, circleDy;

        /// <summary>Sentinel: no supply warning is pending for this player.</summary>
        const int NoSupplyWarn = -1000;

        /// <summary>
        /// Flood buffers for spawn and push-off searches, one entry per tile, stamped by pushEpoch
        /// so each flood starts clean without clearing.
        /// </summary>
        int[] pushQueue;                                // spawn runs between ticks: own buffers
        int[] pushStamp;
        int pushEpoch;

        /// <summary>Combat bookkeeping: throttles, supply warnings, and the initial vision sweep.</summary>
        void InitRules()
        {
            EnsurePushBuffers();
            for (int p = 0; p < Players; p++)
            {
                // Seeding at minus the throttle makes tick - underAttackTick equal 60 on tick 0,
                // so the first hit of a match is reported.
                underAttackTick[p] = -UnderAttackThrottleTicks;
                supplyWarnFree[p] = NoSupplyWarn;
                supplyWaitFree[p] = NoSupplyWarn;
            }
            // Vision tables are built and swept here so tick-0 visibility exists before the first
            // commands are validated, since attack validation checks visibility.
            InitVision();
            TickVision();
        }

        /// <summary>
        /// Queues advance one tick at a time at their buildings. Capped training blocks the head -
        /// it never skips to a cheaper product behind it.
        /// </summary>
        void TickProduction()
        {
            for (int p = 0; p < Players; p++)
            {
                // Free supply now, for example cap 20 and used 18 gives 2.
                int free = players[p].SupplyCap - players[p].SupplyUsed;
                if (supplyWarnFree[p] != NoSupplyWarn)
                    supplyWarnFree[p] = free > supplyWarnFree[p] ? NoSupplyWarn : free;
                if (supplyWaitFree[p] != NoSupplyWarn)
                    supplyWaitFree[p] = free > supplyWaitFree[p] ? NoSupplyWarn : free;
            }
            for (int s = 0; s < highWater; s++)
            {
                // Construction is driven from here, not from the worker: each incomplete building
                // gets exactly one TickConstruction per tick, however many workers stand on it.
                ref SpaceRtsEntity b = ref entities[s];
                if (b.Id == 0 || b.Class != SpaceRtsEntityClass.Building) continue;
                if (!b.Complete) { TickConstruction(s); continue; }
                // An empty queue drops the Producing state but leaves other states alone.
                if (b.QueueCount == 0) { if (b.State == SpaceRtsEntityState.Producing) b.State = SpaceRtsEntityState.Idle; continue; }

                b.State = SpaceRtsEntityState.Producing;
                int player = b.Owner;
                SpaceRtsFaction f = players[player].Faction;
                SpaceRtsProduct head = (SpaceRtsProduct)queue[s * QueueSize];
                // Ticks the head item needs for this faction. Progress counts up to it, and one
                // past it marks a stall that has already been reported.
                int ticksNeeded = SpaceRtsSimStats.Ticks(f, head);
                // Progress only advances while below the need. Once at or past it, the block is
                // skipped and the spawn is retried each tick.
                if (b.ProduceProgress < ticksNeeded)
                {
                    // The cheat-mode commander's units finish on the frame their line item
                    // reaches the head. Upgrades keep their honest clock.
                    b.ProduceProgress = player == CheatInstantPlayer
                                        && !SpaceRtsSimStats.IsUpgrade(head)
                        ? ticksNeeded : b.ProduceProgress + 1;
                    if (b.ProduceProgress < ticksNeeded) continue;
                }

                // Upgrades have a single level: completing one sets the level to 1 and clears the
                // matching research flag, and nothing is spawned.
                if (SpaceRtsSimStats.IsUpgrade(head))
                {
                    if (head == SpaceRtsProduct.UpgradeWeapons)
                    { players[player].WeaponsLevel = 1; players[player].ResearchingWeapons = false; }
                    else
                    {
                        players[player].ArmourLevel = 1; players[player].ResearchingArmour = false;
                    }
                    RemoveQueueEntry(s, 0);
                    Emit(new SpaceRtsSimEvent
                    {
                        Kind = SpaceRtsSimEventKind.UpgradeCompleted, Player = player,
                        EntityId = b.Id, X = b.X, Y = b.Y, Value = (byte)head,
                    });
                    continue;
                }
                SpaceRtsUnitKind u = SpaceRtsSimStats.UnitOf(head);
                // Counts living units only. The queued item's own supply is already in SupplyUsed,
                // so checking SupplyUsed would count it twice. With cap 10, 9 alive and a cost of
                // 1, 9 + 1 <= 10 passes.
                bool within = AliveSupply(player) + SpaceRtsSimStats.Unit(f, u).Supply
                              <= players[player].SupplyCap;
                // Find the spawn tile before creating the unit, so a blocked side never
                // creates a trainee at all.
                int ox = 0, oy = 0;
                // FindSpawnTile runs only when supply allows, and SpawnUnit only when a tile was
                // found. A blocked spawn creates nothing and keeps its queue entry.
                int created = within && FindSpawnTile(s, out ox, out oy)
                    ? SpawnUnit(player, u, SpaceRtsFx.TileCentre(ox), SpaceRtsFx.TileCentre(oy)) : -1;
                if (created < 0)
                {
                    // Wait for room. The failure is reported once, when the stall begins - a
                    // per-frame event here would flood the event ring.
                    if (b.ProduceProgress == ticksNeeded)
                    {
                        // Moving progress one past the need records that the stall was reported.
                        // Later ticks fail the equality test and stay silent, while the spawn is
                        // still retried every tick.
                        b.ProduceProgress = ticksNeeded + 1;
                        // A blocked exit is reported at the start of every stall. A supply stall
                        // is reported only when SupplyWarnOnce allows it, so a player stuck at cap
                        // hears it once.
                        if (within || SupplyWarnOnce(supplyWaitFree, player))
                            Emit(new SpaceRtsSimEvent
                            {
                                Kind = SpaceRtsSimEventKind.CommandFailed, Player = player,
                                EntityId = b.Id,
                                Value = within ? (byte)SpaceRtsCommandResult.Blocked
                                               : (byte)SpaceRtsCommandResult.SupplyCapped,
                                Value2 = (byte)SpaceRtsSimCommandKind.Train,
                            });
                    }
                    continue;
                }
                // The entry is removed before the recount, so the item's queued reservation is
                // replaced by the living unit without being counted twice.
                RemoveQueueEntry(s, 0);
                RecountSupply(player);
                players[player].UnitsBuilt++;
                ref SpaceRtsEntity spawned = ref entities[created];
                Emit(new SpaceRtsSimEvent
                {
                    Kind = SpaceRtsSimEventKind.UnitTrained, Player = player,
                    EntityId = spawned.Id, OtherId = b.Id, Unit = u,
                    X = spawned.X, Y = spawned.Y,
                });
                // No default order: a trainee holds where it appeared until told otherwise.
                spawned.OrderX = spawned.X;
                spawned.OrderY = spawned.Y;

                // A rally overrides the hold-in-place default: workers rallied to a node start
                // gathering, anything else walks to the rally point.
                if (b.HasRally) SendToRally(created, s);
            }
        }

        void TickMovement()
        {
            // Order matters. Claims are rebuilt from where units stand now, then new orders are
            // grouped, then the path budget is spent, then units step, and separation pushes are
            // applied last.
            MvRebuildClaims();
            MvHandleOrders();
            MvProcessRequests();
            for (int s = 0; s < highWater; s++)
                if (entities[s].Id != 0 && entities[s].Class == SpaceRtsEntityClass.Unit)
                    MvStep(s);
            MvSeparate();
        }

        // -------------------------------------------------------------- workers + combat

        void TickWorkers()
        {
            // Clear stale gatherer marks first: a worker that died or moved off leaves a
            // node claimed, and the field must not strand everyone behind it.
            for (int n = 0; n < nodeCount; n++)
            {
                // Node claims are repaired before any worker runs, so a worker whose gatherer died
                // or left can take the node on this same tick.
                int g = nodes[n].Gatherer;
                if (g == 0) continue;
                // A claim survives only while its holder is alive, still on a Gather order for
                // this very node, and actually mining (ActionTicks > 0). Walking toward the node
                // does not keep it.
                if (!TryGetSlot(g, out int slot) || entities[slot].Order != SpaceRtsOrder.Gather
                    || entities[slot].GatherNode != nodes[n].Id || entities[slot].ActionTicks <= 0)
                    nodes[n].Gatherer = 0;
            }
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity u = ref entities[s];
                if (u.Id == 0 || u.Class != SpaceRtsEntityClass.Unit || u.Unit != SpaceRtsUnitKind.Worker) continue;
                // Only workers reach this switch. Any other order, or a worker with no order, does
                // nothing here; combat handles worker attack orders.
                switch (u.Order)
                {
                    case SpaceRtsOrder.Gather: TickGather(s); break;
                    case SpaceRtsOrder.ReturnCargo: TickReturn(s); break;
                    case SpaceRtsOrder.Build: TickBuild(s); break;
                    case SpaceRtsOrder.Repair: TickRepair(s); break;
                }
            }
        }

        /// <summary>Combat for units and complete turrets, after projectiles have moved.</summary>
        void TickCombat()
        {
            // Shells move and land before anyone fires, so a shell fired this tick first moves on
            // the next tick, while instant shots deal damage during this same pass.
            TickProjectiles();
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0) continue;
                // ApplyDamage sets FlashTicks to 2, so wasHit stays true on two consecutive
                // passes. A unit hit by a higher slot after its own turn still reacts on the next
                // tick.
                bool wasHit = e.FlashTicks > 0;
                if (e.FlashTicks > 0) e.FlashTicks--;
                if (e.Cooldown > 0) e.Cooldown--;
                if (e.AttackTicks > 0) e.AttackTicks--;
                // Buildings other than complete turrets only have their timers counted down here.
                if (e.Class == SpaceRtsEntityClass.Unit) TickUnitCombat(s, wasHit);
                else if (e.Building == SpaceRtsBuildingKind.Turret && e.Complete)
                    TickTurret(s, wasHit);
            }
        }

        /// <summary>
        /// Deaths after this tick's damage: the entity is killed with credit to its last
        /// attacker (Despawn clears its queued research flags).
        /// </summary>
        void TickDeaths()
        {
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Hp > 0) continue;
                // Kills are credited to the attacker's player only when an attacker id was
                // recorded; a zero attacker passes -1, which Kill treats as no credit.
                int killer = e.LastAttacker;
                Kill(s, killer, killer != 0 ? lastHitPlayer[s] : -1);
            }
        }

        /// <summary>
        /// Vision is state, not a draw artifact: this per-tick sweep is deterministic and
        /// gates what the host may see at all.
        /// </summary>
        void TickVision()
        {
            // Visible marks are rebuilt from scratch each tick. TickVision and its circle lookups
            // decide what counts as visible, and 2 is the visible value used throughout.
            for (int p = 0; p < Players; p++) vision[p].ClearVisible();
            int w = Grid.Width, h = Grid.Height;
            byte[] flags = Grid.Flags;
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0) continue;
                int range = e.Class == SpaceRtsEntityClass.Unit
                    ? SpaceRtsSimStats.Unit(e.Faction, e.Unit).Sight
                    : SpaceRtsSimStats.Building(e.Faction, e.Building).Sight;
                // Stats beyond 16 tiles are clamped because the circle tables stop at
                // MaxSightTiles.
                if (range > MaxSightTiles) range = MaxSightTiles;
                int tx = SpaceRtsFx.ToTile(e.X), ty = SpaceRtsFx.ToTile(e.Y);
                // Height eats line of sight: a structure uses its own service tile, while a moving
                // unit uses the local viewing height under its feet.
                int sightLevel = e.Class == SpaceRtsEntityClass.Building
                    ? Grid.Level(e.TileX, e.TileY) : Grid.ViewerLevel(tx, ty);
                byte[] vis = vision[e.Owner].State;
                // Walks the precomputed disc of the unit's range. Range 1 covers 9 tiles, range 2
                // covers 21 (offsets with dx² + dy² <= r² + r).
                for (int i = circleStart[range], n = circleStart[range + 1]; i < n; i++)
                {
                    int x = tx + circleDx[i], y = ty + circleDy[i];
                    if (x < 0 || y < 0 || x >= w || y >= h) continue;
                    int t = y * w + x; // raised tiles block sight from the low level
                    // A viewer at level 0 leaves tiles that carry flag bit 2 unmarked; a viewer on
                    // higher ground marks the whole disc.
                    if (sightLevel == 0 && (flags[t] & 2) > 0) continue;
                    vis[t] = 2;        // visible
                }
            }
            // Reveal marks the whole map visible after the normal sweep, so it also feeds
            // VisibleNow, targeting and building memory for that player.
            if (CheatRevealPlayer >= 0 && CheatRevealPlayer < Players)
                vision[CheatRevealPlayer].Reset(2);

            // Remember buildings, dead or alive. Stamped per OBSERVER, so every other
            // player's fog remembers the building it has seen.
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Class != SpaceRtsEntityClass.Building) continue;
                for (int p = 0; p < Players; p++)
                    if (p != e.Owner && seenId[p * MaxEntities + s] != e.Id && VisibleNow(p, s))
                        seenId[p * MaxEntities + s] = e.Id;
            }
        }

        /// <summary>
        /// Hidden enemies (and dead slots) are not targetable - attack commands and
        /// projectile tracking use this; LANDED projectiles are decided at impact instead.
        /// </summary>
        bool IsTargetVisible(int player, int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            if (e.Id == 0) return false;
            // A player's own entities count as visible whatever its fog says.
            if (e.Owner == player) return true;     // identified, never fogged
            // A remembered enemy building stays targetable after it leaves sight, as long as the
            // same building still occupies that slot.
            if (e.Class == SpaceRtsEntityClass.Building && seenId[player * MaxEntities + slot] == e.Id) return true;
            return VisibleNow(player, slot);
        }

        void TickMatch()
        {
            // Defeat is derived, not flagged at the kill site: a commander with no
            // buildings is out, and the match resolves the instant the second goes.
            for (int p = 0; p < Players; p++)
                if (players[p].AliveBuildings <= 0) players[p].Defeated = true;
            bool d0 = players[0].Defeated || players[0].Surrendered;
            bool d1 = players[1].Defeated || players[1].Surrendered;
            // Both out on the same tick is a draw (winner -1). EndMatch ignores calls after the
            // first, so only the first result stands.
            if (d0 && d1) EndMatch(-1);
            else if (d0) EndMatch(1);
            else if (d1) EndMatch(0);
        }

        // -------------------------------------------------------------- commands

        SpaceRtsCommandResult ApplyTrain(int player, int buildingSlot, SpaceRtsProduct product)
        {
            ref SpaceRtsEntity b = ref entities[buildingSlot];
            ref SpaceRtsPlayerState pl = ref players[player];
            // Validate already checked the purse, so paying here cannot go negative; CrystalsSpent
            // rises by the same amount.
            int cost = SpaceRtsSimStats.Cost(pl.Faction, product);
            pl.Crystals -= cost;
            pl.CrystalsSpent += cost;
            // A fresh head starts from zero. When the queue already has items, the running head
            // keeps its progress.
            if (b.QueueCount == 0) b.ProduceProgress = 0;
            // Appends after the last live entry; Validate rejected a full queue, so the index
            // stays within this building's five bytes.
            queue[buildingSlot * QueueSize + b.QueueCount] = (byte)product;
            b.QueueCount++;
            // The research flag is set on queueing, which makes Validate refuse a second copy of
            // the same upgrade while the first waits.
            if (product == SpaceRtsProduct.UpgradeWeapons) pl.ResearchingWeapons = true;
            else if (product == SpaceRtsProduct.UpgradeArmour) pl.ResearchingArmour = true;
            // Reserved NOW - not when it reaches the head - so a busy building can't
            // out-queue the player into a surprise cap. (Training may still be refused
            // LATER if the cap fell meanwhile.)
            RecountSupply(player);
            return SpaceRtsCommandResult.Ok;
        }

        SpaceRtsCommandResult ApplyCancel(int player, int buildingSlot, int queueSlot)
        {
            ref SpaceRtsEntity b = ref entities[buildingSlot];
            ref SpaceRtsPlayerState pl = ref players[player];
            // A negative queue slot means demolish the building instead of cancelling an item.
            if (queueSlot < 0)
            {
                // Demolishing an owned building refunds 75% of its listed cost.
                int refund = SpaceRtsSimStats.Building(pl.Faction, b.Building).Cost * 75 / 100;
                pl.Crystals += refund; pl.CrystalsSpent -= refund;
                Despawn(buildingSlot);
                return SpaceRtsCommandResult.Ok;
            }
            var product = (SpaceRtsProduct)queue[buildingSlot * QueueSize + queueSlot];
            int cost = SpaceRtsSimStats.Cost(pl.Faction, product);
            // The queued item's full cost comes back even if it was the head and part-trained.
            pl.Crystals += cost; pl.CrystalsSpent -= cost;
            if (product == SpaceRtsProduct.UpgradeWeapons) pl.ResearchingWeapons = false;
            else if (product == SpaceRtsProduct.UpgradeArmour) pl.ResearchingArmour = false;
            // RemoveQueueEntry resets progress only when the head itself was removed; cancelling a
            // later item leaves the head's progress alone.
            RemoveQueueEntry(buildingSlot, queueSlot);
            RecountSupply(player);
            return SpaceRtsCommandResult.Ok;
        }

        SpaceRtsCommandResult ApplySurrender(int player)
        {
            // Attribution only - TickMatch ends the match at the end of the tick.
            players[player].Surrendered = true;
            return SpaceRtsCommandResult.Ok;
        }

        // -------------------------------------------------------------- tick

        /// <summary>Advance one fixed tick.</summary>
        public void Tick()
        {
            // Events are scoped to one tick: they are cleared here and stay readable after Tick
            // returns until the next call.
            eventCount = 0;

            if (matchOver)
            {
                // Commands issued after the end are dropped here, since Validate would already
                // reject new ones.
                commandCount = 0;       // nothing mutates a finished match
                return;
            }

            // The phases run in a fixed order, and each reads what the earlier ones left.
            // Reordering them changes results and the hash.
            ApplyCommands();
            TickProduction();
            TickMovement();             // movement before work/combat faces it
            TickWorkers();
            TickCombat();
            TickDeaths();
            TickMending();
            TickVision();
            TickMatch();
            // The tick counter advances last, so events emitted during this Tick carry the number
            // it started with.
            tick++;
        }

        // -------------------------------------------------------------- event feed

        public int CurrentTick { get { return tick; } }
        /// <summary>
        /// Fixed rate of 20 ticks per second; integer division rounds down.
        /// </summary>
        public int ElapsedSeconds { get { return tick / 20; } }

        public bool MatchOver { get { return matchOver; } }

        public int Winner { get { return winner; } }

        /// <summary>Exclusive upper bound of slots that may hold data this tick.</summary>
        public int EntityHighWater { get { return highWater; } }
        public int NodeCount { get { return nodeCount; } }
        public int EventCount { get { return eventCount; } }
        public int EventsDropped { get { return eventsDropped; } }
        public SpaceRtsFog Vision(int player) { return vision[player]; }
        /// <summary>
        /// These accessors return read-only references into the live arrays. They reflect later
        /// ticks, so callers must copy anything they want to keep.
        /// </summary>
        public ref readonly SpaceRtsEntity Entity(int slot) { return ref entities[slot]; }
        public ref readonly SpaceRtsPlayerState Player(int player) { return ref players[player]; }
        public ref readonly SpaceRtsCrystalNode Node(int index) { return ref nodes[index]; }
        /// <summary>Event <paramref name="index"/> of the tick just run, below <see cref="EventCount"/>.</summary>
        public ref readonly SpaceRtsSimEvent Event(int index) { return ref events[index]; }
        /// <summary>
        /// Reads a queue byte directly; index is not checked against QueueCount, and entries past
        /// it read as 0.
        /// </summary>
        public SpaceRtsProduct QueueAt(int slot, int index)
        { return (SpaceRtsProduct)queue[slot * QueueSize + index]; }
        /// <summary>
        /// Complete buildings by kind, maintained where they complete and where they die
        /// (<see cref="Despawn"/>).
        /// </summary>
        public int CompleteCount(int player, SpaceRtsBuildingKind kind)
        { return completeCount[player * 6 + (int)kind]; }
        /// <summary>Bit per building kind this player owns to completion - the gate for the
        /// faction-specific HUD rows (their clicks are validated off the same mask).</summary>
        public int CompleteMask(int player)
        {
            int mask = 0;
            // Kind k sets bit k: a player with complete kinds 0 and 2 gets mask 5. Requirement
            // checks compare against this mask.
            for (int k = 0; k < 6; k++)
                if (completeCount[player * 6 + k] > 0)
                    mask |= 1 << k;
            return mask;
        }
        /// <summary>True when <paramref name="id"/> names a crystal node rather than a unit/building.</summary>
        public static bool IsCrystalId(int id) { return (id & CrystalIdTag) != 0; }

        public bool TryGetSlot(int id, out int slot)
        {
            // The slot is decoded before any checks so callers always get a value. It is only
            // trusted when the method returns true.
            slot = id & SlotMask;
            // The id must be positive, carry no crystal tag, and match the slot's current id
            // exactly. An id kept from before a slot was reused fails on its generation bits.
            return id > 0 && (id & CrystalIdTag) == 0 && slot < MaxEntities && entities[slot].Id == id;
        }

        public bool IsAlive(int id)
        {
            return TryGetSlot(id, out _);
        }

        /// <summary>Resolve a crystal-node id (<see cref="CrystalIdTag"/>) to its node index.</summary>
        public bool TryGetNode(int id, out int index)
        {
            // Strips the tag and checks the index against this map's node count, so a well-formed
            // tag with a large index is rejected.
            index = id & ~CrystalIdTag;
            return (id & CrystalIdTag) != 0 && index >= 0 && index < nodeCount;
        }


        /// <summary>True when a fixed-point world position is inside the map bounds (x and y both in
        /// <c>[0, size)</c>).</summary>
        public bool InMap(int x, int y)
        {
            // Tiles are 4096 units wide, so the map spans 0 to Width * 4096 - 1 on x.
            return x >= 0 && y >= 0 && x < Def.Width * 4096
                && y < Def.Height * 4096;
        }

        public static void BuildSiteTile(in SpaceRtsEntity e, out int tx, out int ty)
        {
            // Inverse of the centre computed in Apply. A 3-wide site at tile 10 has OrderX 10*4096
            // + 6144, which is tile 11, minus 1 gives 10. A 2-wide site has 10*4096 + 4096, tile
            // 11, minus 1 gives 10.
            int half = SpaceRtsSimStats.Building(e.Faction, e.OrderBuilding).Footprint / 2;
            tx = SpaceRtsFx.ToTile(e.OrderX) - half;     // order coords are the footprint's
            ty = SpaceRtsFx.ToTile(e.OrderY) - half;     // CENTRE, not its top-left tile
        }

        // -------------------------------------------------------------- commands

        public SpaceRtsCommandResult Issue(in SpaceRtsSimCommand c)
        {
            // Validated now to give immediate feedback, and again when applied, because earlier
            // commands in the same batch may have spent crystals or changed the target.
            var check = Validate(in c, out _);
            if (check != SpaceRtsCommandResult.Ok) return check;
            // Only 64 commands fit in one tick's batch; the rest are refused rather than carried
            // over.
            if (commandCount >= MaxQueuedCommands) return SpaceRtsCommandResult.CommandQueueFull;
            // Snapshot the id list into this slot's private buffer: the caller's array
            // may be overwritten by the next command before this tick applies.
            int[] ids = commandIds[commandCount];
            for (int i = 0; i < c.IdCount; i++) ids[i] = c.Ids[i];
            // The struct is copied whole, then its Ids reference is pointed at the private buffer.
            commands[commandCount] = c;
            commands[commandCount].Ids = ids;
            commandCount++;
            return SpaceRtsCommandResult.Ok;
        }

        public int QueuedCommandCount { get { return commandCount; } }

        void ApplyCommands()
        {
            // Commands run in the order Issue accepted them, so which of two competing commands
            // wins is decided by arrival order.
            for (int i = 0; i < commandCount; i++)
            {
                var result = Apply(in commands[i]);
                // Every failure is reported except SupplyCapped, which is reported only once per
                // supply stall through SupplyWarnOnce.
                if (result != SpaceRtsCommandResult.Ok
                    && (result != SpaceRtsCommandResult.SupplyCapped
                        || SupplyWarnOnce(supplyWarnFree, commands[i].Player)))
                    Emit(new SpaceRtsSimEvent
                    {
                        Kind = SpaceRtsSimEventKind.CommandFailed,
                        Player = commands[i].Player, Value = (byte)result,
                        Value2 = (byte)commands[i].Kind,
                    });
            }
            commandCount = 0;
        }

        SpaceRtsCommandResult Apply(in SpaceRtsSimCommand c)
        {
            // Re-validation here uses the state left by earlier commands in the batch. target is
            // the building for Train and Cancel and the worker for Build.
            var validation = Validate(in c, out int target);
            if (validation != SpaceRtsCommandResult.Ok) return validation;
            int player = c.Player;
            switch (c.Kind)
            {
                case SpaceRtsSimCommandKind.Train: return ApplyTrain(player, target, c.Product);
                case SpaceRtsSimCommandKind.Cancel: return ApplyCancel(player, target, c.QueueSlot);
                case SpaceRtsSimCommandKind.Surrender: return ApplySurrender(player);
                // Build acts only on the single worker in Ids[0]; any other selected ids are
                // ignored.
                case SpaceRtsSimCommandKind.Build:
                    // The order points at the footprint's CENTRE (a tile center for odd
                    // sites, the shared junction for even ones).
                    int fp = SpaceRtsSimStats.Building(players[player].Faction, c.Building).Footprint;
                    // Points at the footprint centre: for a 3-wide site that is the centre of its
                    // middle tile, for a 2-wide site the corner the four tiles share.
                    SetOrder(target, SpaceRtsOrder.Build, 0,
                             c.TileX * 4096 + fp * 4096 / 2,
                             c.TileY * 4096 + fp * 4096 / 2);
                    entities[target].OrderBuilding = c.Building;
                    return SpaceRtsCommandResult.Ok;
            }

            for (int i = 0; i < c.IdCount; i++)
            {
                // Ids that are dead, foreign, or unable to obey are skipped quietly. Validate only
                // required that at least one could obey.
                if (!TryGetSlot(c.Ids[i], out int s) || entities[s].Owner != player || !Eligible(in c, s)) continue;
                ref SpaceRtsEntity e = ref entities[s];
                switch (c.Kind)
                {
                    case SpaceRtsSimCommandKind.Move:
                        SetOrder(s, SpaceRtsOrder.Move, 0, c.X, c.Y);
                        break;
                    case SpaceRtsSimCommandKind.AttackMove:
                        SetOrder(s, SpaceRtsOrder.AttackMove, 0, c.X, c.Y);
                        break;
                    case SpaceRtsSimCommandKind.Stop:
                        // Stop is an order to hold the current position, which also clears any
                        // target.
                        SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                        break;
                    case SpaceRtsSimCommandKind.Attack:
                        // Validate at the top of Apply already confirmed this target through
                        // CanTarget, so the slot is live; its current position becomes the order
                        // point.
                        TryGetSlot(c.TargetId, out int victimSlot);
                        SetOrder(s, SpaceRtsOrder.Attack, c.TargetId,
                                 entities[victimSlot].X, entities[victimSlot].Y);
                        e.Target = c.TargetId;
                        break;
                    case SpaceRtsSimCommandKind.Gather:
                        // A node id means mine it; any other id has passed Validate as the
                        // player's complete HQ, which means deliver cargo there.
                        if (TryGetNode(c.TargetId, out int gi))
                        {
                            SetOrder(s, SpaceRtsOrder.Gather, c.TargetId, nodes[gi].X, nodes[gi].Y);
                            e.GatherNode = c.TargetId;
                        }
                        else
                        {
                            TryGetSlot(c.TargetId, out int coreSlot);
                            SetOrder(s, SpaceRtsOrder.ReturnCargo, c.TargetId,
                                     entities[coreSlot].X, entities[coreSlot].Y);
                        }
                        break;
                    case SpaceRtsSimCommandKind.Repair:
                        TryGetSlot(c.TargetId, out int sickSlot);
                        SetOrder(s, SpaceRtsOrder.Repair, c.TargetId,
                                 entities[sickSlot].X, entities[sickSlot].Y);
                        break;
                    case SpaceRtsSimCommandKind.Rally:
                        // The rally target id is kept alongside the point. SendToRally uses it
                        // only when it names a crystal node and the trainee is a worker.
                        e.HasRally = true; e.RallyX = c.X; e.RallyY = c.Y;
                        e.RallyTarget = c.TargetId;
                        break;
                }
            }
            return SpaceRtsCommandResult.Ok;
        }

        void SetOrder(int slot, SpaceRtsOrder order, int target, int x, int y)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            e.Order = order; e.OrderTarget = target; e.OrderX = x; e.OrderY = y;
            // Bumping OrderSerial is how other systems notice a new order: the movement layer
            // compares it with PathSerial, and the guard post and chase hold are keyed on it.
            e.OrderSerial++;
            e.ActionTicks = 0;
            // Only an attack order keeps its target, which Apply sets right after this call.
            if (order != SpaceRtsOrder.Attack) e.Target = 0;
        }

        bool Eligible(in SpaceRtsSimCommand c, int s)
        {
            ref SpaceRtsEntity e = ref entities[s];
            switch (c.Kind)
            {
                case SpaceRtsSimCommandKind.Move:
                case SpaceRtsSimCommandKind.Attack:
                case SpaceRtsSimCommandKind.AttackMove:
                case SpaceRtsSimCommandKind.Stop: return e.Class == SpaceRtsEntityClass.Unit;
                case SpaceRtsSimCommandKind.Gather:
                case SpaceRtsSimCommandKind.Build: return e.Class == SpaceRtsEntityClass.Unit && e.Unit == SpaceRtsUnitKind.Worker;
                case SpaceRtsSimCommandKind.Repair:
                    return e.Class == SpaceRtsEntityClass.Unit && e.Unit == SpaceRtsUnitKind.Worker && e.Id != c.TargetId;
                case SpaceRtsSimCommandKind.Rally:
                    return e.Class == SpaceRtsEntityClass.Building
                           && (e.Building == SpaceRtsBuildingKind.HQ
                               || e.Building == SpaceRtsBuildingKind.Barracks
                               || e.Building == SpaceRtsBuildingKind.Factory);
                case SpaceRtsSimCommandKind.Train:
                    // Training needs a complete building of the kind that produces this item for
                    // the building's faction.
                    return e.Class == SpaceRtsEntityClass.Building && e.Complete
                           && SpaceRtsSimStats.ProducedAt(e.Faction, c.Product) == e.Building;
                case SpaceRtsSimCommandKind.Cancel: return e.Class == SpaceRtsEntityClass.Building;
                default: return false;
            }
        }

        /// <summary>
        /// Draws from the simulation's own generator, so any host call advances state that
        /// StateHash covers and must happen the same way on every run.
        /// </summary>
        public int Random(int maxExclusive) => rng.Next(maxExclusive);

        // -------------------------------------------------------------- internals

        int AllocSlot()
        {
            // The lowest free slot is always taken first, which keeps slot assignment
            // deterministic.
            for (int s = 0; s < MaxEntities; s++)
            {
                if (entities[s].Id != 0) continue;
                int gen = generation[s] + 1;
                // Generations count 1 to GenMax and wrap to 1, so a reused slot gets a new id
                // while keeping the slot bits.
                if (gen > GenMax) gen = 1;
                generation[s] = gen;
                // Clearing the whole struct first means no field from the previous occupant
                // survives into the new one.
                entities[s] = default;
                entities[s].Id = (gen << SlotBits) | s;
                if (s >= highWater) highWater = s + 1;
                return s;
            }
            return -1;      // full
        }

        /// <summary>
        /// A new unit of the player's faction at a fixed-point position, idle where it stands;
        /// -1 when every slot is taken.
        /// </summary>
        int SpawnUnit(int player, SpaceRtsUnitKind kind, int x, int y)
        {
            int s = AllocSlot();
            if (s < 0) return -1;
            ref SpaceRtsEntity e = ref entities[s];
            e.Class = SpaceRtsEntityClass.Unit;
            e.Owner = (byte)player;
            e.Faction = players[player].Faction;
            e.Unit = kind;
            e.X = x; e.Y = y; e.OrderX = x; e.OrderY = y;
            e.TileX = (short)SpaceRtsFx.ToTile(x); e.TileY = (short)SpaceRtsFx.ToTile(y);
            e.Hp = e.MaxHp = SpaceRtsSimStats.Unit(e.Faction, kind).Hp;
            // FacingSide returns 0 to 3 for the side facing the map centre; doubling maps it onto
            // the eight-step facing.
            e.Facing = (byte)(FacingSide(x, y) * 2);
            e.State = SpaceRtsEntityState.Idle;
            players[player].AliveUnits++;
            // A recount after the unit exists, so SupplyUsed includes it at once.
            RecountSupply(player);
            Emit(new SpaceRtsSimEvent
            {
                Kind = SpaceRtsSimEventKind.UnitSpawned, Player = player,
                EntityId = e.Id, Unit = kind, X = x, Y = y,
            });
            return s;
        }

        /// <summary>
        /// A building with its top-left tile at (tx, ty), its footprint taken on the grid. A
        /// complete one stands at full Hp; a scaffold starts at a tenth and waits for its
        /// builder. -1 when the footprint cannot be placed or every slot is taken.
        /// </summary>
        int SpawnBuilding(int player, SpaceRtsBuildingKind kind, int tx, int ty, bool complete)
        {
            SpaceRtsBuildingStats st = SpaceRtsSimStats.Building(players[player].Faction, kind);
            // Placement is checked before a slot is taken, so a refused footprint consumes
            // nothing.
            if (Grid.CanPlace(kind, st.Footprint, tx, ty) != SpaceRtsCommandResult.Ok) return -1;
            int s = AllocSlot();
            if (s < 0) return -1;
            ref SpaceRtsEntity e = ref entities[s];
            e.Class = SpaceRtsEntityClass.Building;
            e.Owner = (byte)player;
            e.Faction = players[player].Faction;
            e.Building = kind;
            e.TileX = (short)tx; e.TileY = (short)ty;
            // Position is the footprint centre: a 3-wide building at tile 10 sits at 10*4096 +
            // 6144.
            e.X = tx * 4096 + st.Footprint * 4096 / 2;
            e.Y = ty * 4096 + st.Footprint * 4096 / 2;
            e.MaxHp = st.Hp;
            Grid.Occupy(s, tx, ty, st.Footprint);
            // Any unit already standing on the new footprint is moved off before this returns.
            PushUnitsOff(tx, ty, st.Footprint);
            players[player].AliveBuildings++;
            if (complete) { e.Hp = e.MaxHp; MarkBuildingComplete(s); }
            else { e.Hp = (e.MaxHp + 9) / 10; e.State = SpaceRtsEntityState.Constructing; }
            return s;
        }

        public void MarkBuildingComplete(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            // Idempotent, so completing twice cannot count a building twice in completeCount.
            if (e.Complete) return;
            // BuildProgress is set to the full build time so progress reads as finished however
            // completion was reached.
            e.Complete = true; e.BuildProgress = SpaceRtsSimStats.Building(e.Faction, e.Building).BuildTicks;
            e.State = SpaceRtsEntityState.Idle;
            completeCount[e.Owner * 6 + (int)e.Building]++;
            Emit(new SpaceRtsSimEvent
            {
                Kind = SpaceRtsSimEventKind.BuildingCompleted, Player = e.Owner,
                EntityId = e.Id, Building = e.Building, X = e.X, Y = e.Y,
            });
            RecountSupply(e.Owner); // a completing supply building widens the cap
        }

        public void ApplyDamage(int slot, int amount, int attackerId)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            // Zero or negative amounts are ignored entirely, so they neither flash nor reset the
            // mending timer.
            if (e.Id == 0 || amount <= 0) return;
            e.Hp -= amount;
            // Hp stops at 0 here; the entity is removed later in the same tick by TickDeaths, not
            // at the moment of the hit.
            if (e.Hp < 0) e.Hp = 0;
            e.LastAttacker = attackerId;
            e.FlashTicks = 2;
            e.LastHurtTick = tick;
            e.Mending = false;          // mending is driven in logic, never by the host
        }

        public void Kill(int slot, int killerId, int killerPlayer)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            if (e.Id == 0) return;
            var ev = new SpaceRtsSimEvent
            {
                Player = e.Owner,
                EntityId = e.Id,
                OtherId = killerId,
                Unit = e.Unit,
                Building = e.Building,
                X = e.X,
                Y = e.Y,
            };
            // Credit goes only to a valid player other than the victim's owner, so a player
            // killing its own entity scores nothing.
            bool credit = killerPlayer >= 0 && killerPlayer < Players && killerPlayer != e.Owner;
            if (e.Class == SpaceRtsEntityClass.Unit)
            {
                ev.Kind = SpaceRtsSimEventKind.UnitDied;
                players[e.Owner].UnitsLost++;
                if (credit) players[killerPlayer].UnitsKilled++;
            }
            else
            {
                ev.Kind = SpaceRtsSimEventKind.BuildingDestroyed;
                players[e.Owner].BuildingsLost++;
                if (credit) players[killerPlayer].BuildingsKilled++;
            }
            // The event is emitted before Despawn clears the slot, while the entity's fields are
            // still available.
            Emit(in ev);
            Despawn(slot);
        }

        public void Despawn(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            if (e.Id == 0) return;
            int owner = e.Owner;
            if (e.Class == SpaceRtsEntityClass.Building)
            {
                // Frees the footprint on the grid so the tiles become open for pathing and
                // placement again.
                Grid.Release(e.TileX, e.TileY,
                             SpaceRtsSimStats.Building(e.Faction, e.Building).Footprint);
                players[owner].AliveBuildings--;
                if (e.Complete) completeCount[owner * 6 + (int)e.Building]--;
                // A destroyed or demolished building's queued upgrades stop counting as in research.
                for (int k = 0; k < e.QueueCount; k++)
                {
                    var p = (SpaceRtsProduct)queue[slot * QueueSize + k];
                    if (p == SpaceRtsProduct.UpgradeWeapons) players[owner].ResearchingWeapons = false;
                    else if (p == SpaceRtsProduct.UpgradeArmour) players[owner].ResearchingArmour = false;
                }
                // All five queue bytes are zeroed, since the next occupant of the slot starts with
                // QueueCount 0 and StateHash reads every byte.
                for (int k = 0; k < QueueSize; k++) queue[slot * QueueSize + k] = 0;
            }
            else
            {
                players[owner].AliveUnits--;
                // Release the node this worker held, and nothing else.
                for (int n = 0; n < nodeCount; n++)
                    if (nodes[n].Gatherer == e.Id) nodes[n].Gatherer = 0;
            }
            // generation[] is left untouched, so the next AllocSlot of this slot issues a higher
            // generation and a new id.
            entities[slot] = default;
            RecountSupply(owner);
        }

        /// <summary>
        /// Recount one player's supply from live truth: living units plus units queued for
        /// training count as used; complete buildings provide the cap, which tops out at 60.
        /// </summary>
        public void RecountSupply(int player)
        {
            // Recounted from scratch each time, never adjusted by deltas, so it cannot drift from
            // the entities themselves.
            int cap = 0, used = 0;
            SpaceRtsFaction f = players[player].Faction;
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Owner != player) continue;
                if (e.Class == SpaceRtsEntityClass.Unit)
                    used += SpaceRtsSimStats.Unit(f, e.Unit).Supply;
                else
                {
                    if (e.Complete)
                        cap += SpaceRtsSimStats.Building(f, e.Building).SupplyProvided;
                    // Queued units reserve supply from the moment ApplyTrain adds them; queued
                    // upgrades reserve nothing.
                    for (int i = 0; i < e.QueueCount; i++)
                    {
                        var p = (SpaceRtsProduct)queue[s * QueueSize + i];
                        if (SpaceRtsSimStats.IsUnit(p))
                            used += SpaceRtsSimStats.Unit(f, SpaceRtsSimStats.UnitOf(p)).Supply;
                    }
                }
            }
            // Cap example: three complete buildings providing 10, 10 and 50 sum to 70, stored as
            // 60.
            players[player].SupplyCap = cap < 60 ? cap : 60;
            players[player].SupplyUsed = used;
        }

        public int SpawnProjectile(in SpaceRtsProjectile p)
        {
            // Takes the lowest inactive index; -1 when all 256 are in flight.
            for (int i = 0; i < MaxProjectiles; i++)
                if (!projectiles[i].Active) { projectiles[i] = p; projectiles[i].Active = true; return i; }
            return -1; // pool exhausted; caller decides how to react
        }

        public void Emit(in SpaceRtsSimEvent e)
        {
            // Past 256 events in a tick, new ones are counted as dropped and discarded; earlier
            // ones are kept.
            if (eventCount >= MaxEvents) { eventsDropped++; return; }
            events[eventCount] = e;
            // Every event is stamped with the current tick here, so callers need not set Tick.
            events[eventCount].Tick = tick;
            eventCount++;
        }

        public void EndMatch(int winnerPlayer)
        {
            // Only the first call decides the winner; later calls neither change it nor emit
            // another event.
            if (matchOver) return;
            matchOver = true; winner = winnerPlayer;
            Emit(new SpaceRtsSimEvent { Kind = SpaceRtsSimEventKind.MatchOver, Player = winnerPlayer });
        }

        // -------------------------------------------------------------- pathfinding + spawn placement

        /// <summary>Ring by ring outward from a tile for the nearest open tile within a radius. Deterministic scan order.</summary>
        public bool FindOpenTileNear(int tx, int ty, int maxRadius, out int ox, out int oy)
        {
            // Rings grow outward. Each ring checks its top and bottom rows left to right, then its
            // side columns top to bottom, and the first open tile found wins. Radius 0 tests the
            // start tile itself.
            for (int r = 0; r <= maxRadius; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    if (Grid.IsOpen(tx + dx, ty - r)) { ox = tx + dx; oy = ty - r; return true; }
                    if (Grid.IsOpen(tx + dx, ty + r)) { ox = tx + dx; oy = ty + r; return true; }
                }
                for (int dy = -r + 1; dy <= r - 1; dy++)
                {
                    if (Grid.IsOpen(tx - r, ty + dy)) { ox = tx - r; oy = ty + dy; return true; }
                    if (Grid.IsOpen(tx + r, ty + dy)) { ox = tx + r; oy = ty + dy; return true; }
                }
            }
            ox = tx; oy = ty; return false;
        }

        // -------------------------------------------------------------- hash

        /// <summary>
        /// FNV-1a over every field that can affect the next tick, in index order — node NUMBER
        /// then state, never screen position, hash-map order, or pointer order. Covers
        /// production, movement, combat, workers, vision and resources.
        /// </summary>
        public ulong StateHash()
        {
            // 64-bit FNV offset basis. Each field is then folded in by Mix, byte by byte, in a
            // fixed order.
            ulong h = 14695981039346656037UL;
            h = Mix(h, tick);
            // Both halves of the generator state are mixed, so two runs that drew different
            // numbers of values hash differently.
            h = Mix(h, (int)rng.State); h = Mix(h, (int)(rng.State >> 32));
            h = Mix(h, matchOver ? 1 : 0);
            h = Mix(h, winner);
            for (int p = 0; p < Players; p++)
            {
                ref SpaceRtsPlayerState pl = ref players[p];
                h = Mix(h, (int)pl.Faction); h = Mix(h, pl.Crystals);
                h = Mix(h, pl.SupplyUsed); h = Mix(h, pl.SupplyCap);
                h = Mix(h, pl.WeaponsLevel); h = Mix(h, pl.ArmourLevel);
                h = Mix(h, (pl.ResearchingWeapons ? 1 : 0) | (pl.ResearchingArmour ? 2 : 0)
                         | (pl.Surrendered ? 4 : 0) | (pl.Defeated ? 8 : 0));
                h = Mix(h, pl.AliveUnits); h = Mix(h, pl.AliveBuildings);
                h = Mix(h, pl.UnitsBuilt); h = Mix(h, pl.UnitsLost);
                h = Mix(h, pl.UnitsKilled); h = Mix(h, pl.BuildingsBuilt);
                h = Mix(h, pl.BuildingsLost); h = Mix(h, pl.BuildingsKilled);
                h = Mix(h, pl.CrystalsMined); h = Mix(h, pl.CrystalsSpent);
            }
            // The complete-building counts steer the next tick too.
            for (int i = 0; i < completeCount.Length; i++) h = Mix(h, completeCount[i]);
            // Slots, not entries: a death or a free-list reuse is a state change even
            // when the surviving entries match, and generations can drift independently.
            h = Mix(h, highWater);
            // Empty slots up to highWater still contribute their generation and zero id, so a
            // death or a slot reuse changes the hash even when live entries match.
            for (int s = 0; s < highWater; s++)
            {
                h = Mix(h, generation[s]);
                ref SpaceRtsEntity e = ref entities[s];
                h = Mix(h, e.Id);
                if (e.Id == 0) continue;
                h = Mix(h, (int)e.Class | (e.Owner << 4) | (int)e.Faction << 8 | (int)e.Unit << 12 | (int)e.Building << 16);
                h = Mix(h, e.X); h = Mix(h, e.Y);
                h = Mix(h, (ushort)e.TileX | ((ushort)e.TileY << 16));
                h = Mix(h, e.Hp); h = Mix(h, e.MaxHp);
                h = Mix(h, e.Facing | ((int)e.State << 8));
                h = Mix(h, (int)e.Order | ((int)e.OrderBuilding << 8));
                h = Mix(h, e.OrderTarget); h = Mix(h, e.OrderX); h = Mix(h, e.OrderY);
                h = Mix(h, e.OrderSerial);
                h = Mix(h, e.GoalX); h = Mix(h, e.GoalY);
                h = Mix(h, e.VelX); h = Mix(h, e.VelY);
                h = Mix(h, (ushort)e.PathIndex | ((ushort)e.PathLength << 16));
                h = Mix(h, e.PathSerial);
                h = Mix(h, (ushort)e.StuckTicks | ((ushort)e.RepathTicks << 16));
                h = Mix(h, e.MoveFlags); h = Mix(h, e.MoveTarget); h = Mix(h, e.MoveRange);
                h = Mix(h, e.SpotX); h = Mix(h, e.SpotY);
                h = Mix(h, e.Carry); h = Mix(h, e.GatherNode);
                h = Mix(h, e.ActionTicks);
                h = Mix(h, (e.Complete ? 1 : 0) | (e.HasRally ? 2 : 0) | (e.QueueCount << 8));
                h = Mix(h, e.BuildProgress); h = Mix(h, e.Builder);
                h = Mix(h, e.ProduceProgress);
                h = Mix(h, e.RallyX); h = Mix(h, e.RallyY); h = Mix(h, e.RallyTarget);
                h = Mix(h, e.Target);
                h = Mix(h, (ushort)e.Cooldown | ((ushort)e.AttackTicks << 16));
                h = Mix(h, e.LastAttacker);
                h = Mix(h, e.FlashTicks); h = Mix(h, e.LastHurtTick); h = Mix(h, e.Mending ? 1 : 0);
                for (int q = 0; q < QueueSize; q++) h = Mix(h, queue[s * QueueSize + q]);
            }
            // Node NUMBER then state.
            for (int n = 0; n < nodeCount; n++)
            {
                h = Mix(h, nodes[n].Amount);
                h = Mix(h, nodes[n].Gatherer);
            }
            for (int i = 0; i < MaxProjectiles; i++)
            {
                ref SpaceRtsProjectile j = ref projectiles[i];
                if (!j.Active) continue;
                h = Mix(h, i); h = Mix(h, j.Owner | ((int)j.Effect << 8) | (j.TicksLeft << 16));
                h = Mix(h, j.SourceId); h = Mix(h, j.TargetId);
                h = Mix(h, j.X); h = Mix(h, j.Y); h = Mix(h, j.TargetX); h = Mix(h, j.TargetY);
                h = Mix(h, j.Speed); h = Mix(h, j.Damage);
                h = Mix(h, j.SplashRadius); h = Mix(h, j.SplashPercent);
            }
            // Vision is folded one byte per step straight through FNV, covering every tile of both
            // players' fog.
            for (int p = 0; p < Players; p++)
            {
                byte[] f = vision[p].State;
                for (int i = 0; i < f.Length; i++) h = (h ^ f[i]) * 1099511628211UL;
            }
            // Rule-side tables (throttles, guard posts, ignore lists, sightings, chase holds) are
            // folded last through HashRules.
            h = HashRules(h);
            return h;
        }

        static ulong Mix(ulong h, int v)
        {
            // FNV-1a over the four bytes of v, lowest first; for example 0x01020304 is folded as
            // 04, 03, 02, 01.
            h = (h ^ (byte)v) * 1099511628211UL;
            h = (h ^ (byte)(v >> 8)) * 1099511628211UL;
            h = (h ^ (byte)(v >> 16)) * 1099511628211UL;
            h = (h ^ (byte)(v >> 24)) * 1099511628211UL;
            return h;
        }

        // -------------------------------------------------------------- combat rule helpers

        /// <summary>
        /// The point on the line from the target out toward this unit where the edge distance to
        /// the target first reaches WANT, pulled back so it stays on this unit's level component.
        /// </summary>
        void BackOffPoint(int s, int ts, int wantFx, out int ax, out int ay)
        {
            ref SpaceRtsEntity me = ref entities[s];
            ref SpaceRtsEntity them = ref entities[ts];
            int tx = me.X - them.X, ty = me.Y - them.Y;
            int d = SpaceRtsFx.Dist(me.X, me.Y, them.X, them.Y);
            // Standing exactly on the target gives no direction, so the point falls back to
            // straight +Y with distance 256.
            if (d <= 0) { tx = 0; ty = 256; d = 256; }
            int otherReach = them.Class == SpaceRtsEntityClass.Unit
                ? SpaceRtsFx.FromPx(SpaceRtsSimStats.Unit(them.Faction, them.Unit).Radius)
                : SpaceRtsSimStats.Building(them.Faction, them.Building).Footprint * 4096 * 3 / 4;
            // Binary search along the ray from the target through this unit for the smallest
            // distance whose surface gap reaches wantFx. The upper bound adds the target's reach
            // and one pixel so the answer lies inside the range.
            int backoff = 0, hi = wantFx + otherReach + 256;
            while (backoff < hi)
            {
                int mid = backoff + (hi - backoff) / 2;
                int bx = them.X + (int)((long)tx * mid / d), by = them.Y + (int)((long)ty * mid / d);
                if (EdgeDist(bx, by, ts) >= wantFx) hi = mid; else backoff = mid + 1;
            }
            // The backed-off point must stay on this unit's connected level area: walk out in
            // quarter-tile steps and stop at the last sample on our own level before another level.
            int fc = Grid.InBounds(SpaceRtsFx.ToTile(me.X), SpaceRtsFx.ToTile(me.Y))
                ? mvLevelComp[SpaceRtsFx.ToTile(me.Y) * mvW + SpaceRtsFx.ToTile(me.X)] : -1;
            // The level walk only runs when the point lies beyond this unit's own distance,
            // meaning the unit must walk outward. Samples start one quarter tile past it.
            if (fc >= 0 && backoff > d)
            {
                int step = 1024;
                int been = d, back = d + step;
                while (true)
                {
                    back = back > backoff ? backoff : back;
                    int bt = SpaceRtsFx.ToTile(them.X + (int)((long)tx * back / d));
                    int bu = SpaceRtsFx.ToTile(them.Y + (int)((long)ty * back / d));
                    int lc = Grid.InBounds(bt, bu) ? mvLevelComp[bu * mvW + bt] : -1;
                    // Samples on this unit's level advance the keep point; samples off the
                    // walkable map (-1) are passed over. The first sample on another level stops
                    // the walk at the last good one.
                    if (lc == fc) been = back;
                    else if (lc >= 0) { backoff = been; break; }
                    if (back == backoff) break;
                    back += step;
                }
            }
            ax = them.X + (int)((long)tx * backoff / d);
            ay = them.Y + (int)((long)ty * backoff / d);
        }

        /// <summary>
        /// Nothing within reach: an explicit attack order ends and the unit stops; otherwise the
        /// target is dropped and an idle unit heads back to its guard post.
        /// </summary>
        void DropTarget(int s)
        {
            ref SpaceRtsEntity me = ref entities[s];
            // An explicit attack order ends and the unit halts. Any other order just loses its
            // target, and only an order-less unit is sent back to its post.
            if (me.Order == SpaceRtsOrder.Attack) { SetOrder(s, SpaceRtsOrder.None, 0, me.X, me.Y); StopMoving(s); }
            else { me.Target = 0; if (me.Order == SpaceRtsOrder.None) returning[s] = 1; }
        }

        /// <summary>
        /// The target is gone (dead, hidden, or out of chase range): an explicit attack order
        /// ends; otherwise the target is ignored for a while and an idle unit returns to guard.
        /// </summary>
        void GiveUp(int s, int targetId)
        {
            ref SpaceRtsEntity me = ref entities[s];
            if (me.Order == SpaceRtsOrder.Attack)
                { SetOrder(s, SpaceRtsOrder.None, 0, me.X, me.Y); StopMoving(s); }
            else { ignoreId[s] = targetId; ignoreUntil[s] = tick + IgnoreTicks; me.Target = 0;
                   if (me.Order == SpaceRtsOrder.None) returning[s] = 1; }
        }

        bool Ignored(int s, int id) => ignoreId[s] == id && tick < ignoreUntil[s];
        /// <summary>
        /// Holding a chase lets a guard that was hit follow its attacker past the leash for
        /// ChaseHoldTicks, until the unit's next order.
        /// </summary>
        void HoldChase(int s) { holdId[s] = entities[s].Id; holdSerial[s] = entities[s].OrderSerial; holdUntil[s] = tick + ChaseHoldTicks; }
        bool ChaseHeld(int s) => holdId[s] == entities[s].Id && holdSerial[s] == entities[s].OrderSerial && tick < holdUntil[s];

        ulong HashChaseHold(ulong h)
        {
            for (int s = 0; s < highWater; s++)
            { h = Mix(h, holdId[s]); h = Mix(h, holdSerial[s]); h = Mix(h, holdUntil[s]); }
            return h;
        }

        /// <summary>
        /// Combat units and complete turrets rank 0, workers 1, all other buildings 2. Acquire
        /// picks the lowest rank first and uses distance only within a rank.
        /// </summary>
        int Priority(int slot)   // lower = acquired first: combat units and turrets, then workers, then structures
        {
            ref SpaceRtsEntity e = ref entities[slot];
            if (e.Class == SpaceRtsEntityClass.Unit) return e.Unit == SpaceRtsUnitKind.Worker ? 1 : 0;
            return e.Building == SpaceRtsBuildingKind.Turret && e.Complete ? 0 : 2;
        }

        int Acquire(int s, int radius, int unitRadius, int minRange, bool leash, int leashFx)
        {
            ref SpaceRtsEntity me = ref entities[s];
            int player = me.Owner;
            // Axis-aligned prefilter: 12288 units (48 px) beyond the radius keeps large footprints
            // whose centre is far but whose edge is in range.
            int cut = radius + 12288;                   // 48 px of slack for large footprints
            int best = -1, bestP = int.MaxValue, bestD = int.MaxValue, bestId = int.MaxValue;
            for (int j = 0; j < highWater; j++)
            {
                ref SpaceRtsEntity o = ref entities[j];
                if (o.Id == 0 || o.Owner == player || o.Hp <= 0) continue;
                int ddx = o.X - me.X, dy = o.Y - me.Y;
                if (ddx > cut || ddx < -cut || dy > cut || dy < -cut) continue;
                int d = EdgeDist(me.X, me.Y, j);
                // Distance is measured to the target's surface. minRange lets a caller exclude
                // targets that are too close.
                if (d > radius || d < minRange) continue;
                // A separate radius for units lets a caller scan buildings further out than units;
                // both callers here pass the same value.
                if (d > unitRadius && o.Class == SpaceRtsEntityClass.Unit) continue;
                if (Ignored(s, o.Id)) continue;
                if (!VisibleNow(player, j)) continue;
                // A leashed guard only takes targets whose centre lies within leashFx of its guard
                // post.
                if (leash && SpaceRtsFx.Dist(guardX[s], guardY[s], o.X, o.Y) > leashFx) continue;
                int p = Priority(j);
                // Ties are broken by rank, then surface distance, then the lower id, so the choice
                // never depends on slot order.
                if (p < bestP || (p == bestP && (d < bestD || (d == bestD && o.Id < bestId))))
                { best = j; bestP = p; bestD = d; bestId = o.Id; }
            }
            return best;
        }

        /// <summary>
        /// One unit's fighting this tick. Walking orders (move, gather, cargo, build, repair)
        /// never stop to fight, and workers fight only when told to. An idle unit guards the
        /// spot it stopped on, answering enemies in sight within its leash and walking back
        /// after; an attack-move takes what it meets on the way; an attack order chases its
        /// one target. Out of range it closes in, inside its minimum range it backs off.
        /// </summary>
        void TickUnitCombat(int s, bool wasHit)
        {
            ref SpaceRtsEntity e = ref entities[s];
            // Only idle, attack-move and attack orders fight; every walking or work order returns
            // here untouched.
            if (e.Order != SpaceRtsOrder.None && e.Order != SpaceRtsOrder.AttackMove && e.Order != SpaceRtsOrder.Attack) return;
            // A worker fights only under an explicit attack order.
            if (e.Unit == SpaceRtsUnitKind.Worker && e.Order != SpaceRtsOrder.Attack) return;
            SpaceRtsUnitStats st = UnitStats(s);
            // A changed id or OrderSerial means a new order or a new unit in the slot, so the
            // guard post moves to where it stands now.
            if (guardId[s] != e.Id || guardSerial[s] != e.OrderSerial)
            {
                // A new order (or a new unit in the slot) sets the guard post where it stands.
                guardId[s] = e.Id; guardSerial[s] = e.OrderSerial;
                guardX[s] = e.X; guardY[s] = e.Y; returning[s] = 0;
            }
            int range = SpaceRtsFx.FromPx(st.Range), minRange = SpaceRtsFx.FromPx(st.MinRange);
            // Sight 8 tiles, for example, gives a sight of 32768 units and a leash of 12 tiles
            // (49152) around the guard post.
            int sight = st.Sight * 4096, leashFx = (st.Sight + LeashExtraTiles) * 4096;
            bool guarding = e.Order == SpaceRtsOrder.None;
            int ts = -1;
            if (e.Target != 0)
            {
                // The current target is dropped if it died, changed owner, went out of sight, or
                // (for an idle guard with no chase hold) strayed past the leash.
                if (!TryGetSlot(e.Target, out ts) || entities[ts].Owner == e.Owner || !IsTargetVisible(e.Owner, ts)
                    || (guarding && !ChaseHeld(s) && SpaceRtsFx.Dist(guardX[s], guardY[s], entities[ts].X, entities[ts].Y) > leashFx))
                { GiveUp(s, e.Target); ts = -1; }
            }
            // An attack order never picks a new target. When its own target is gone, the order
            // ends just below.
            if (ts < 0 && e.Order != SpaceRtsOrder.Attack)
            {
                // A unit that was hit looks as far as it can see; otherwise a guard takes only
                // what comes within its leash.
                ts = Acquire(s, sight, sight, 0, guarding && !wasHit, leashFx);
                if (ts >= 0)
                {
                    e.Target = entities[ts].Id; returning[s] = 0;
                    if (wasHit) HoldChase(s);
                }
            }
            if (ts < 0)
            {
                if (e.Order == SpaceRtsOrder.Attack) { GoIdle(s); return; }
                // Returning to post repeats the same MoveTo every tick, which MoveTo treats as a
                // no-op, until it reports arrival or failure.
                if (returning[s] != 0)
                {
                    MoveTo(s, guardX[s], guardY[s], SpaceRtsFx.FromPx(BackoffArrivePx));
                    SpaceRtsMoveStatus back = MoveStatus(s);
                    if (back == SpaceRtsMoveStatus.Arrived || back == SpaceRtsMoveStatus.Unreachable) { returning[s] = 0; StopMoving(s); }
                }
                if (e.State == SpaceRtsEntityState.Attacking) e.State = SpaceRtsEntityState.Idle;
                return;
            }
            ref SpaceRtsEntity t = ref entities[ts];
            int d = EdgeDist(e.X, e.Y, ts);
            // Out of range: the unit chases by entity move. If the path reports Unreachable, it
            // gives the target up.
            if (d > range)
            {
                e.State = SpaceRtsEntityState.Moving;
                Approach(s, t.Id, range);
                if (MoveStatus(s) == SpaceRtsMoveStatus.Unreachable) GiveUp(s, t.Id);
                return;
            }
            // Inside minimum range, the unit backs off to a point 8 px beyond that range, on its
            // own level. It does not fire this tick.
            if (d < minRange)
            {
                BackOffPoint(s, ts, minRange + SpaceRtsFx.FromPx(BackoffNearPx), out int ax, out int ay);
                MoveTo(s, ax, ay, SpaceRtsFx.FromPx(BackoffArrivePx));
                return;
            }
            // In range: the unit stops, faces the target and fires whenever its cooldown has run
            // out. While cooling down it simply holds and keeps facing.
            StopMoving(s);
            e.Facing = (byte)SpaceRtsFx.Facing8(t.X - e.X, t.Y - e.Y, e.Facing);
            e.State = SpaceRtsEntityState.Attacking;
            if (e.Cooldown > 0) return;
            e.Cooldown = (short)st.Cooldown;
            e.AttackTicks = AttackAnimTicks;
            // Each weapons level adds WeaponsBonus; armour is subtracted later, at the target, by
            // DamageTo.
            int damage = st.Damage + st.WeaponsBonus * players[e.Owner].WeaponsLevel;
            SpaceRtsEffectKind shot = st.Projectile ? SpaceRtsEffectKind.ShotSiege
                : e.Unit == SpaceRtsUnitKind.Heavy ? SpaceRtsEffectKind.ShotHeavy : SpaceRtsEffectKind.ShotLight;
            Fire(s, ts, damage, shot, st.Projectile, SpaceRtsFx.FromPx(st.SplashRadius), st.SplashPercent);
        }

        /// <summary>A complete turret shoots the best target in range; it never moves.</summary>
        void TickTurret(int s, bool wasHit)
        {
            ref SpaceRtsEntity e = ref entities[s];
            SpaceRtsBuildingStats st = SpaceRtsSimStats.Building(e.Faction, e.Building);
            int range = SpaceRtsFx.FromPx(st.Range);
            int ts = -1;
            // A turret keeps its target only while it stays alive, hostile, visible right now, and
            // within range. Remembered buildings do not count for it.
            if (e.Target != 0 && (!TryGetSlot(e.Target, out ts) || entities[ts].Owner == e.Owner
                || !VisibleNow(e.Owner, ts) || EdgeDist(e.X, e.Y, ts) > range)) ts = -1;
            if (ts < 0) ts = Acquire(s, range, range, 0, false, 0);
            if (ts < 0) { e.Target = 0; e.State = SpaceRtsEntityState.Idle; return; }
            e.Target = entities[ts].Id;
            e.Facing = (byte)SpaceRtsFx.Facing8(entities[ts].X - e.X, entities[ts].Y - e.Y, e.Facing);
            e.State = SpaceRtsEntityState.Attacking;
            if (e.Cooldown > 0) return;
            e.Cooldown = (short)st.Cooldown;
            e.AttackTicks = AttackAnimTicks;
            Fire(s, ts, st.Damage, SpaceRtsEffectKind.ShotTurret, false, 0, 0);
        }

        /// <summary>
        /// One shot from slot s at slot ts: a shell flies and lands later (with its splash), any
        /// other weapon hits at once. Either way the shot is reported with its aim point in
        /// Value2/Value3.
        /// </summary>
        void Fire(int s, int ts, int damage, SpaceRtsEffectKind shot, bool shell, int splashFx, int splashPercent)
        {
            ref SpaceRtsEntity e = ref entities[s];
            ref SpaceRtsEntity t = ref entities[ts];
            Emit(new SpaceRtsSimEvent
            {
                Kind = SpaceRtsSimEventKind.ShotFired, Player = e.Owner,
                EntityId = e.Id, OtherId = t.Id, Unit = e.Unit, Building = e.Building, Effect = shot,
                X = e.X, Y = e.Y, Value = damage, Value2 = t.X, Value3 = t.Y,
            });
            // Instant weapons deal damage at once with armour applied. Shells carry raw damage and
            // have armour applied where they land.
            if (!shell) { DealDamage(ts, DamageTo(damage, ts), e.Id, e.Owner); return; }
            // If the projectile pool is full, SpawnProjectile returns -1 and the shot is lost
            // after its ShotFired event.
            SpawnProjectile(new SpaceRtsProjectile
            {
                Owner = e.Owner, Effect = shot, SourceId = e.Id, TargetId = t.Id,
                X = e.X, Y = e.Y, TargetX = t.X, TargetY = t.Y,
                Speed = SpaceRtsFx.FromPx(ShellSpeedPx), Damage = damage,
                SplashRadius = splashFx, SplashPercent = splashPercent, TicksLeft = ShellMaxTicks,
            });
        }

        // -------------------------------------------------------------- projectiles + damage

        void TickProjectiles()
        {
            for (int i = 0; i < MaxProjectiles; i++)
            {
                ref SpaceRtsProjectile p = ref projectiles[i];
                if (!p.Active) continue;
                // Shells follow a live unit target each tick, but keep the original aim point for
                // a building. Once the target is gone they fly on to where they last aimed.
                if (p.TargetId != 0)
                {
                    if (TryGetSlot(p.TargetId, out int ts))
                    {
                        if (entities[ts].Class == SpaceRtsEntityClass.Unit)
                        {
                            p.TargetX = entities[ts].X;     // seeking shells track mobile units
                            p.TargetY = entities[ts].Y;
                        }
                    }
                    else p.TargetId = 0;        // target gone: lands where it points
                }
                p.TicksLeft--;
                int d = SpaceRtsFx.Dist(p.X, p.Y, p.TargetX, p.TargetY);
                // A shell lands when within one step of its aim or when its 120 ticks run out, and
                // it is placed exactly on the aim point first.
                if (d <= p.Speed || p.TicksLeft <= 0)
                {
                    p.X = p.TargetX; p.Y = p.TargetY; p.Active = false;
                    Land(in p);
                }
                else
                {
                    // One step of Speed toward the aim, computed in 64-bit to avoid overflow when
                    // the gap is large.
                    p.X += (int)((long)(p.TargetX - p.X) * p.Speed / d);
                    p.Y += (int)((long)(p.TargetY - p.Y) * p.Speed / d);
                }
            }
        }

        void Land(in SpaceRtsProjectile q)
        {
            Emit(new SpaceRtsSimEvent
            {
                Kind = SpaceRtsSimEventKind.Impact, Player = q.Owner,
                EntityId = q.SourceId, OtherId = q.TargetId,
                Effect = SpaceRtsEffectKind.ExplosionSmall, X = q.X, Y = q.Y,
            });
            int hitSlot = -1;
            // Seeking rounds deal direct damage, armour applied at impact time.
            if (q.TargetId != 0 && TryGetSlot(q.TargetId, out int ts) && entities[ts].Owner != q.Owner)
            {
                hitSlot = ts;
                DealDamage(ts, DamageTo(q.Damage, ts), q.SourceId, q.Owner);
            }
            // Shots with no splash radius or percent stop after the direct hit.
            if (q.SplashRadius <= 0 || q.SplashPercent <= 0) return;
            int cut = q.SplashRadius + 12288;
            for (int j = 0; j < highWater; j++)
            {
                ref SpaceRtsEntity o = ref entities[j];
                // Splash skips the directly hit slot and every entity of the shooter's owner.
                if (o.Id == 0 || j == hitSlot || o.Owner == q.Owner) continue;
                int ddx = o.X - q.X, dy = o.Y - q.Y;
                if (ddx > cut || ddx < -cut || dy > cut || dy < -cut) continue;
                if (EdgeDist(q.X, q.Y, j) > q.SplashRadius) continue;
                // Armour comes off before the percentage: raw 20 against armour 4 at 50% gives 8.
                // Results below 1 are raised to 1.
                int part = DamageTo(q.Damage, j) * q.SplashPercent / 100;
                DealDamage(j, part > 1 ? part : 1, q.SourceId, q.Owner);
            }
        }

        int DamageTo(int raw, int ts)
        {
            ref SpaceRtsEntity o = ref entities[ts];
            // Units add their owner's armour level to their base armour; buildings use base armour
            // only. Raw 10 against a unit with armour 2 and level 1 gives 7.
            int armour = o.Class == SpaceRtsEntityClass.Unit ? SpaceRtsSimStats.Unit(o.Faction, o.Unit).Armour + players[o.Owner].ArmourLevel : SpaceRtsSimStats.Building(o.Faction, o.Building).Armour;
            int net = raw - armour;
            // Every hit does at least one damage, however thick the armour.
            return net < 1 ? 1 : net;
        }

        void DealDamage(int ts, int amount, int attackerId, int attackerPlayer)
        {
            ApplyDamage(ts, amount, attackerId);
            lastHitPlayer[ts] = attackerPlayer; // credited when the victim dies
            int v = entities[ts].Owner;
            // One UnderAttack event per victim player per 60 ticks. A hit at tick 100 after one at
            // tick 50 is silent, but a hit at tick 110 is reported.
            if (tick - underAttackTick[v] < UnderAttackThrottleTicks) return;
            underAttackTick[v] = tick;
            Emit(new SpaceRtsSimEvent
            {
                Kind = SpaceRtsSimEventKind.UnderAttack, Player = v,
                EntityId = entities[ts].Id, OtherId = attackerId,
                Unit = entities[ts].Unit, Building = entities[ts].Building,
                X = entities[ts].X, Y = entities[ts].Y,
            });
        }

        // -------------------------------------------------------------- movement internals

        void EnsurePushBuffers()
        {
            // Allocated on first use, because the spawn floods in PlaceStartWorkers run during
            // construction, before InitRules.
            if (pushQueue == null)
            {
                pushQueue = new int[Grid.Width * Grid.Height];
                pushStamp = new int[Grid.Width * Grid.Height];
            }
        }

        // -------------------------------------------------------------- purchase bookkeeping

        ulong HashRules(ulong h)
        {
            for (int p = 0; p < Players; p++)
            { h = Mix(h, underAttackTick[p]);
              h = Mix(h, supplyWarnFree[p]); h = Mix(h, supplyWaitFree[p]); }
            for (int s = 0; s < highWater; s++)
            {
                h = Mix(h, lastHitPlayer[s]);
                h = Mix(h, ignoreId[s]); h = Mix(h, ignoreUntil[s]);
                h = Mix(h, guardId[s]); h = Mix(h, guardSerial[s]);
                h = Mix(h, guardX[s]); h = Mix(h, guardY[s]);
                h = Mix(h, returning[s]);
                for (int p = 0; p < Players; p++) h = Mix(h, seenId[p * MaxEntities + s]);
            }
            return HashChaseHold(h);
        }

        void RemoveQueueEntry(int slot, int index)
        {
            ref SpaceRtsEntity b = ref entities[slot];
            int at = slot * QueueSize;
            // Shifts later entries down one place: removing index 1 from [A, B, C] leaves [A, C],
            // with the freed last byte zeroed.
            for (int i = index; i < b.QueueCount - 1; i++) queue[at + i] = queue[at + i + 1];
            queue[at + b.QueueCount - 1] = 0;
            b.QueueCount--;
            // Only removing the head restarts progress. Removing a later entry keeps the head's
            // progress.
            if (index == 0) b.ProduceProgress = 0;      // the new head starts fresh
        }

        void SendToRally(int u, int b)
        {
            ref SpaceRtsEntity unit = ref entities[u];
            ref SpaceRtsEntity bld = ref entities[b];
            if (unit.Unit == SpaceRtsUnitKind.Worker && TryGetNode(bld.RallyTarget, out int n))
            {
                // A depleted rally node is swapped for the nearest non-empty node in its field.
                // With none left, the worker falls back to walking to the rally point.
                if (nodes[n].Amount <= 0) n = FindFieldNode(n, unit.X, unit.Y, false);
                if (n >= 0)
                {
                    SetOrder(u, SpaceRtsOrder.Gather, nodes[n].Id, nodes[n].X, nodes[n].Y);
                    unit.GatherNode = nodes[n].Id;
                    return;
                }
            }
            // The trainee is turned toward the rally point before walking, so it faces the right
            // way on its first frame.
            unit.Facing = (byte)SpaceRtsFx.Facing8(bld.RallyX - unit.X, bld.RallyY - unit.Y, unit.Facing);
            SetOrder(u, SpaceRtsOrder.Move, 0, bld.RallyX, bld.RallyY);
        }

        /// <summary>
        /// Warn once when a supply stall begins: true only while no warning is pending, and
        /// then records the current free supply. TickProduction re-arms it once free supply
        /// rises above the recorded level.
        /// </summary>
        bool SupplyWarnOnce(int[] store, int p)
        {
            // Returns true at most once per stall. The stored free value is what TickProduction
            // later compares against to re-arm it.
            if (store[p] != NoSupplyWarn) return false;
            store[p] = players[p].SupplyCap - players[p].SupplyUsed;
            return true;
        }

        /// <summary>Supply used by living units only - summed from the entities themselves.</summary>
        int AliveSupply(int player)
        {
            // Unlike SupplyUsed, this ignores queued reservations. TickProduction needs exactly
            // this when it decides whether the head may spawn.
            int n = 0;
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id != 0 && e.Owner == player && e.Class == SpaceRtsEntityClass.Unit)
                    n += SpaceRtsSimStats.Unit(e.Faction, e.Unit).Supply;
            }
            return n;
        }

        /// <summary>
        /// Nearest open tile on the ring one tile out from a footprint, aimed at the rally point
        /// (or straight out the side facing the map centre). Tiles under units are a last resort;
        /// exact ties go through <see cref="SymBetter"/>.
        /// </summary>

        bool FindSpawnTile(int slot, out int ox, out int oy)
        {
            ref SpaceRtsEntity b = ref entities[slot];
            int fp = SpaceRtsSimStats.Building(b.Faction, b.Building).Footprint;
            // The ring one tile outside the footprint: a 3-wide building at (10, 10) scans x and y
            // from 9 to 13, border tiles only.
            int ox0 = b.TileX - 1, oy0 = b.TileY - 1, ox1 = b.TileX + fp, oy1 = b.TileY + fp;
            // Aim at the last set rally point - exact fixed-point, never compressed into
            // tile-center space. With no rally set, aim straight out the facing side.
            int rx = b.HasRally ? b.RallyX : 0, ry = b.HasRally ? b.RallyY : 0;
            if (!b.HasRally)
            {
                int side = FacingSide(b.X, b.Y);
                // With no rally set, the aim is half a tile past the footprint edge, straight out
                // of the side facing the map centre.
                int far = 2048 + fp * 4096 / 2;
                rx = b.X + (side == 1 ? far : side == 3 ? -far : 0);
                ry = b.Y + (side == 2 ? far : side == 0 ? -far : 0);
            }
            long best = long.MaxValue; int bx = -1, by = -1;
            for (int y = oy0; y <= oy1; y++)
                for (int x = ox0; x <= ox1; x++)
                {
                    if (y != oy0 && y != oy1 && x != ox0 && x != ox1) continue;
                    if (!Grid.IsOpen(x, y)) continue;
                    // The ring tile is projected onto the nearest footprint tile, and the step
                    // from there outward must be passable, so a spawn cannot appear across a wall
                    // corner.
                    int px = x < b.TileX ? b.TileX
                             : x >= b.TileX + fp ? b.TileX + fp - 1 : x;
                    int pyy = y < b.TileY ? b.TileY
                              : y >= b.TileY + fp ? b.TileY + fp - 1 : y;
                    if (!StepThrough(px, pyy, x - px, y - pyy, b.TileX, b.TileY, fp)) continue;
                    long d = SpaceRtsFx.DistSq(SpaceRtsFx.TileCentre(x), SpaceRtsFx.TileCentre(y), rx, ry);
                    // Adding 1 << 50 outranks any real squared distance on the map, so occupied
                    // tiles win only when every free ring tile is blocked.
                    if (UnitOnTile(x, y)) d += 1L << 50;        // prefer tiles without a unit
                    if (SymBetter(d, best, x, y, bx, by, rx, ry)) { best = d; bx = x; by = y; }
                }
            if (bx >= 0) { ox = bx; oy = by; return true; }
            // No ring tile: flood outward through the footprint for the nearest open tile.
            return NearestReachableOpen(-1, -1, b.TileX, b.TileY, fp, rx, ry, true,
                                        fp + 4, out ox, out oy);
        }

        /// <summary>
        /// A fresh commander's four workers, placed on the HQ side facing the map centre,
        /// slot by slot along that side. Each spawn sees the units already placed, so workers
        /// never land on the same tile.
        /// </summary>
        void PlaceStartWorkers(int p, int hq)
        {
            EnsurePushBuffers();
            ref SpaceRtsEntity b = ref entities[hq];
            int fp = SpaceRtsSimStats.Building(b.Faction, b.Building).Footprint;
            int side = FacingSide(b.X, b.Y);
            for (int k = 0; k < 4; k++)
            {
                // Worker k takes offset k % fp along the facing side, so a 3-wide HQ places
                // workers 0-2 along the side and worker 3 back at offset 0.
                int off = k % fp;
                // Per side, the target tile walks along the row or column just outside the
                // footprint. North and west run in reverse so both players' layouts mirror each
                // other.
                int cx = side == 2 ? b.TileX + off
                         : side == 1 ? b.TileX + fp
                         : side == 0 ? b.TileX + fp - 1 - off : b.TileX - 1;
                int cy = side == 2 ? b.TileY + fp
                         : side == 1 ? b.TileY + off
                         : side == 0 ? b.TileY - 1 : b.TileY + fp - 1 - off;
                // Each worker searches from the whole footprint toward its target tile and avoids
                // tiles already holding a unit. Earlier workers are therefore seen and not stacked
                // on.
                if (NearestReachableOpen(-1, -1, b.TileX, b.TileY, fp,
                        SpaceRtsFx.TileCentre(cx), SpaceRtsFx.TileCentre(cy),
                        true, fp + 6, out int rx, out int ry))
                    SpawnUnit(p, SpaceRtsUnitKind.Worker, SpaceRtsFx.TileCentre(rx), SpaceRtsFx.TileCentre(ry));
            }
        }

        int FacingSide(int x, int y)
        {
            int ddx = Def.Width * 4096 / 2 - x, ddy = Def.Height * 4096 / 2 - y;
            int ax = ddx < 0 ? -ddx : ddx, ay = ddy < 0 ? -ddy : ddy;
            // Compares distance to the map centre on each axis: the larger axis decides, giving 1
            // east or 3 west, otherwise 0 north or 2 south. A centred point returns 2.
            if (ax > ay) return ddx > 0 ? 1 : 3;
            return ddy < 0 ? 0 : 2;
        }

        bool SymBetter(long score, long best, int x, int y, int bx, int by, int aimX, int aimY)
        {
            // An unset best (bx < 0) always loses, so the first candidate is taken.
            if (bx < 0 || score < best) return true;
            if (score > best) return false;
            // Exact ties: nearer the world center, then clockwise from it. No RNG.
            int cx = Def.Width * 4096 / 2, cy = Def.Height * 4096 / 2;
            int px = SpaceRtsFx.TileCentre(x), py = SpaceRtsFx.TileCentre(y);
            int qx = SpaceRtsFx.TileCentre(bx), qy = SpaceRtsFx.TileCentre(by);
            long ds = SpaceRtsFx.DistSq(px, py, cx, cy), db = SpaceRtsFx.DistSq(qx, qy, cx, cy);
            if (ds != db) return ds < db;
            long ax = cx - aimX, ay = cy - aimY;
            // The final tie-break compares cross products against the axis from the aim point to
            // the world centre. Equal-distance tiles are ordered by side, with no dependence on
            // scan order or randomness.
            return ax * (py - aimY) - ay * (px - aimX) < ax * (qy - aimY) - ay * (qx - aimX);
        }

        /// <summary>True when a unit could leave tile (x,y) one step in (dx,dy): passable, level-passable, and - on
        /// a diagonal - with both orthogonal shoulders passable too (no corner-cutting through a wall).</summary>
        bool StepThrough(int x, int y, int dx, int dy, int rx, int ry, int size)
        {
            int nx = x + dx, ny = y + dy;
            // A zero step is never a move. The destination must pass PassThrough and be reachable
            // from the current level.
            if ((dx == 0 && dy == 0) || !PassThrough(nx, ny, rx, ry, size)
                || !Grid.LevelPassable(x, y, nx, ny)) return false; // height blocks: wall/cliff/other-side plateau
            // A straight step needs nothing more. A diagonal also needs both shoulder tiles
            // passable and all four level transitions around them allowed.
            return dx == 0 || dy == 0
                || (PassThrough(nx, y, rx, ry, size) && PassThrough(x, ny, rx, ry, size)
                    && Grid.LevelPassable(x, y, nx, y) && Grid.LevelPassable(x, y, x, ny)
                    && Grid.LevelPassable(nx, y, nx, ny) && Grid.LevelPassable(x, ny, nx, ny));
        }

        /// <summary>
        /// An open tile, or a walkable, node-free tile of the given footprint - so spawn and
        /// recovery floods can pass "through" a structure.
        /// </summary>
        bool PassThrough(int x, int y, int rx, int ry, int size)
        {
            if (Grid.IsOpen(x, y)) return true;
            // Inside the named footprint, a tile counts as passable when its terrain is walkable
            // and it holds no crystal node, even though the building occupies it.
            return x >= rx && y >= ry && x < rx + size && y < ry + size
                && Grid.IsWalkableTerrain(x, y) && Grid.NodeAt(x, y) < 0;
        }

        /// <summary>
        /// Breadth-first flood from a tile (or, with sx &lt; 0, from the whole footprint) through
        /// open tiles and the footprint itself. At each step the open tile outside the footprint
        /// nearest the aim wins; with <paramref name="avoidUnits"/>, tiles under a unit are kept
        /// only as a fallback when no free tile turns up within <paramref name="maxSteps"/>.
        /// </summary>
        bool NearestReachableOpen(int sx, int sy, int rx, int ry, int size,
                                  int aimX, int aimY, bool avoidUnits, int maxSteps, out int ox, out int oy)
        {
            ox = sx; oy = sy;
            int w = Grid.Width;
            pushEpoch++;
            int qh = 0, qt = 0;
            // With sx < 0, every in-bounds footprint tile is a starting point, so the flood leaves
            // the building from its nearest side.
            if (sx < 0) // the whole footprint is the entry point
            {
                for (int y = ry; y < ry + size; y++)
                    for (int x = rx; x < rx + size; x++)
                        if (Grid.InBounds(x, y))
                        {
                            pushQueue[qt++] = y * w + x;
                            pushStamp[y * w + x] = pushEpoch;
                        }
            }
            else if (Grid.InBounds(sx, sy))
            {
                pushQueue[qt++] = sy * w + sx;
                pushStamp[sy * w + sx] = pushEpoch;
            }
            int fbX = -1, fbY = -1;                 // best tile under a unit (fallback)
            long fbD = long.MaxValue;
            // Processes one BFS level per step: open tiles in the level compete on distance to the
            // aim, and only when none is free does the next level get expanded.
            for (int step = 0; step <= maxSteps && qh < qt; step++)
            {
                int level = qt, bx = -1, by = -1; long bestD = long.MaxValue;
                for (int i = qh; i < level; i++)       // everything one BFS level away
                {
                    int x = pushQueue[i] % w, y = pushQueue[i] / w;
                    // Tiles inside the footprint are never answers; they are only passed through.
                    if (x >= rx && y >= ry && x < rx + size && y < ry + size) continue;
                    if (!Grid.IsOpen(x, y)) continue;
                    long d = SpaceRtsFx.DistSq(SpaceRtsFx.TileCentre(x), SpaceRtsFx.TileCentre(y), aimX, aimY);
                    // With avoidUnits, occupied tiles only feed the fallback, which is used after
                    // the step budget or the flood runs out.
                    if (avoidUnits && UnitOnTile(x, y))
                    {
                        if (SymBetter(d, fbD, x, y, fbX, fbY, aimX, aimY)) { fbD = d; fbX = x; fbY = y; }
                    }
                    else if (SymBetter(d, bestD, x, y, bx, by, aimX, aimY)) { bestD = d; bx = x; by = y; }
                }
                if (bx >= 0) { ox = bx; oy = by; return true; }
                while (qh < level)                      // no free tile at this level - expand
                {
                    int cur = pushQueue[qh], cx = cur % w, cy = cur / w;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            if (StepThrough(cx, cy, dx, dy, rx, ry, size))
                            {
                                int n = (cy + dy) * w + cx + dx;
                                // Tiles are stamped with pushEpoch when queued, so each tile
                                // enters the flood once per call.
                                if (pushStamp[n] != pushEpoch)
                                { pushStamp[n] = pushEpoch; pushQueue[qt++] = n; }
                            }
                    qh++;
                }
            }
            if (fbX >= 0) { ox = fbX; oy = fbY; return true; }
            return false;
        }

        bool UnitOnTile(int tx, int ty)
        {
            // A full scan of live units by their current tile. It costs O(highWater) per call, and
            // spawn searches call it per candidate tile.
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id != 0 && e.Class == SpaceRtsEntityClass.Unit
                    && SpaceRtsFx.ToTile(e.X) == tx && SpaceRtsFx.ToTile(e.Y) == ty) return true;
            }
            return false;
        }

        // -------------------------------------------------------------- construction helpers

        void TickConstruction(int s)
        {
            ref SpaceRtsEntity b = ref entities[s];
            b.State = SpaceRtsEntityState.Constructing;
            // Progress and Hp only grow while a worker is actively on the scaffold. Otherwise the
            // builder link is cleared, so the next worker to arrive can take over.
            if (!BuilderWorking(b.Builder, b.Id)) { b.Builder = 0; return; } // no builder on the scaffold: progress holds
            int buildTicks = SpaceRtsSimStats.Building(b.Faction, b.Building).BuildTicks;
            int floor = (b.MaxHp + 9) / 10;       // ceil(10% MaxHp)
            long span = b.MaxHp - floor;
            // Hp tracks progress linearly from the 10% floor to MaxHp. MaxHp 500 over 100 ticks:
            // floor 50, span 450, +4 Hp on the first tick.
            int hpBefore = floor + (int)(span * b.BuildProgress / buildTicks);
            // Instant mode for the cheat player jumps straight to full progress in one tick.
            b.BuildProgress = b.Owner == CheatInstantPlayer ? buildTicks : b.BuildProgress + 1;
            int hpAt = floor + (int)(span * b.BuildProgress / buildTicks);
            // Only the step is added, so damage taken during construction is not healed by
            // building on.
            b.Hp += hpAt - hpBefore;
            if (b.Hp > b.MaxHp) b.Hp = b.MaxHp;
            // Completion only counts in BuildingsBuilt here. Buildings spawned complete, like the
            // starting HQ, never pass through this path.
            if (b.BuildProgress >= buildTicks)
            {
                b.Builder = 0;
                MarkBuildingComplete(s);
                players[b.Owner].BuildingsBuilt++;
            }
        }
        /// <summary>A builder contributes only while actually on the scaffold (within reach): building, not walked-off. HP is NOT checked here - a builder who took damage still works.</summary>
        bool BuilderWorking(int builderId, int siteId)
        {
            if (!TryGetSlot(builderId, out int b)) return false;
            ref SpaceRtsEntity w = ref entities[b];
            if ((w.Order == SpaceRtsOrder.Build || w.Order == SpaceRtsOrder.Repair) && w.OrderTarget == siteId)
                return w.ActionTicks > 0;       // set only when actually on the scaffold
            return false;
        }
        /// <summary>
        /// A worker reaches targets within its own radius plus 8 px.
        /// </summary>
        int ReachFx(int slot) => SpaceRtsFx.FromPx(UnitStats(slot).Radius + 8);
        SpaceRtsUnitStats UnitStats(int slot) => SpaceRtsSimStats.Unit(entities[slot].Faction, entities[slot].Unit);

        /// <summary>Walk toward the target until within <paramref name="rangeFx"/> of it.</summary>
        void Approach(int s, int targetId, int rangeFx)
        {
            // Already arrived at this same target yet still out of reach: stop first, so
            // the entity move below starts over instead of being treated as a repeat.
            if (entities[s].MoveTarget == targetId && MoveStatus(s) == SpaceRtsMoveStatus.Arrived)
                StopMoving(s);
            // Aims 2 px inside the requested range so the unit stops clearly in range. A range of
            // 5 px (1280) moves toward 768; ranges under 2 px become 0.
            int chase = rangeFx - SpaceRtsFx.FromPx(2);
            MoveToEntity(s, targetId, chase > 0 ? chase : 0);
        }

        void GoIdle(int s)
        {
            // The order becomes None at the current position with a new OrderSerial, so guard
            // posts and movement both treat it as a fresh stop.
            SetOrder(s, SpaceRtsOrder.None, 0, entities[s].X, entities[s].Y);
            StopMoving(s);
            entities[s].State = SpaceRtsEntityState.Idle;
        }

        void FailOrder(int s, SpaceRtsCommandResult result, SpaceRtsSimCommandKind kind)
        {
            Emit(new SpaceRtsSimEvent
            {
                Kind = SpaceRtsSimEventKind.CommandFailed, Player = entities[s].Owner,
                EntityId = entities[s].Id, X = entities[s].X, Y = entities[s].Y,
                Value = (byte)result, Value2 = (byte)kind,
            });
            GoIdle(s);
        }

        void TickGather(int s)
        {
            ref SpaceRtsEntity w = ref entities[s];
            // A full worker heads home before doing anything else.
            if (w.Carry >= SpaceRtsSimStats.CarryOf(w.Faction)) { StartReturn(s); return; }
            if (!TryGetNode(w.GatherNode, out int ni)) ni = -1;
            if (ni < 0 || nodes[ni].Amount <= 0)
            {
                // A missing or empty node is replaced by the nearest non-empty node in the field.
                // A worker with partial cargo delivers it before going idle.
                int field = FindFieldNode(ni, w.X, w.Y, false);
                if (field < 0) { if (w.Carry > 0) { StartReturn(s); return; } GoIdle(s); return; }
                SwitchNode(s, field); ni = field;
            }
            ref SpaceRtsCrystalNode nd = ref nodes[ni];
            if (nd.Gatherer != w.Id)
            {
                int reach = ReachFx(s);
                // Measured to the node's one-tile square, not its centre, so reach is counted from
                // the tile edge.
                if (RectDist(w.X, w.Y, nd.TileX * 4096, nd.TileY * 4096,
                             4096) > reach)
                {
                    w.ActionTicks = 0;
                    Approach(s, nd.Id, reach);
                    if (MoveStatus(s) == SpaceRtsMoveStatus.Unreachable)
                    {
                        // Unreachable node: switch to a free reachable-looking node in the field,
                        // or go idle when no other free node exists.
                        int field = FindFieldNode(ni, w.X, w.Y, true);
                        if (field >= 0 && field != ni) SwitchNode(s, field);
                        else GoIdle(s);
                    }
                    return;
                }
                // Someone else is mining this node: move to a free one nearby, or wait idle beside
                // it.
                if (nd.Gatherer != 0)
                {
                    int field = FindFieldNode(ni, w.X, w.Y, true);
                    if (field >= 0) { SwitchNode(s, field); Approach(s, nodes[field].Id, reach); return; }
                    w.ActionTicks = 0; StopMoving(s);
                    w.State = SpaceRtsEntityState.Idle;
                    return;
                }
                // Claiming the node and resetting ActionTicks starts the mining count from zero
                // for this worker.
                nd.Gatherer = w.Id;
                w.ActionTicks = 0;
            }
            StopMoving(s);
            w.ActionTicks++;
            w.State = SpaceRtsEntityState.Working;
            w.Facing = (byte)SpaceRtsFx.Facing8(nd.X - w.X, nd.Y - w.Y, w.Facing);
            // Mining takes MineTicksOf ticks of continuous work; leaving reach resets ActionTicks
            // to 0.
            if (w.ActionTicks < SpaceRtsSimStats.MineTicksOf(w.Faction)) return;
            int space = SpaceRtsSimStats.CarryOf(w.Faction) - w.Carry;
            // Takes what fits in the cargo, at most what is left: carry 10 with 4 already held
            // against 3 left in the node takes 3.
            int take = space < nd.Amount ? space : nd.Amount;
            nd.Amount -= take; w.Carry += take;
            // The node is released after each load, so another waiting worker may claim it while
            // this one delivers.
            nd.Gatherer = 0;
            if (nd.Amount <= 0)
            {
                nd.Amount = 0;
                // A depleted node is cleared from the grid, making its tile open for movement and
                // placement.
                Grid.ClearNode(nd.TileX, nd.TileY);
                Emit(new SpaceRtsSimEvent { Kind = SpaceRtsSimEventKind.CrystalsDepleted,
                                            Player = w.Owner, EntityId = w.Id, OtherId = nd.Id,
                                            X = nd.X, Y = nd.Y });
            }
            StartReturn(s);
        }

        void SwitchNode(int s, int ni)
        {
            ref SpaceRtsEntity w = ref entities[s];
            // Retargets in place without SetOrder, so OrderSerial stays the same and no new order
            // is signalled. The next Approach starts an entity move toward the new node id.
            w.GatherNode = nodes[ni].Id;
            w.OrderTarget = nodes[ni].Id;
            w.OrderX = nodes[ni].X; w.OrderY = nodes[ni].Y;
            w.ActionTicks = 0;
        }

        /// <summary>Nearest non-empty node to (x,y) within FieldTiles tiles of the from-node (or of
        /// (x,y) when from is -1) - preferring free nodes, falling back to any unless a free one is required.</summary>
        int FindFieldNode(int from, int x, int y, bool requireFree)
        {
            int bx = from >= 0 ? nodes[from].TileX : SpaceRtsFx.ToTile(x);
            int by = from >= 0 ? nodes[from].TileY : SpaceRtsFx.ToTile(y);
            int bestFree = -1, bestAny = -1;
            long dFree = long.MaxValue, dAny = long.MaxValue;
            for (int i = 0; i < nodeCount; i++)
            {
                ref SpaceRtsCrystalNode n = ref nodes[i];
                int dx = n.TileX - bx; int dy = n.TileY - by;
                // The search box is centred on the reference node's tile (or on the given point
                // with from = -1). Ranking uses squared distance from the given point.
                if (n.Amount <= 0 || dx > FieldTiles || dx < -FieldTiles || dy > FieldTiles || dy < -FieldTiles) continue;
                long d = SpaceRtsFx.DistSq(x, y, n.X, n.Y);
                if (n.Gatherer == 0 && d < dFree) { dFree = d; bestFree = i; }
                if (d < dAny) { dAny = d; bestAny = i; }
            }
            // A free node always wins over a busy one, even a much nearer busy node.
            if (bestFree >= 0) return bestFree;
            return requireFree ? -1 : bestAny;
        }

        int NearestHq(int player, int x, int y)
        {
            int best = -1; long bd = long.MaxValue;
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity h = ref entities[s];
                if (h.Id == 0 || h.Owner != player || h.Class != SpaceRtsEntityClass.Building
                    || h.Building != SpaceRtsBuildingKind.HQ || !h.Complete) continue;
                long d = SpaceRtsFx.DistSq(x, y, h.X, h.Y);
                if (d < bd) { bd = d; best = s; }
            }
            return best;
        }

        void StartReturn(int s)
        {
            ref SpaceRtsEntity w = ref entities[s];
            // Cargo goes to the nearest complete own HQ; with none left the worker goes idle and
            // keeps its load.
            int hq = NearestHq(w.Owner, w.X, w.Y);
            if (hq < 0) { GoIdle(s); return; }
            SetOrder(s, SpaceRtsOrder.ReturnCargo, entities[hq].Id, entities[hq].X, entities[hq].Y);
        }

        void TickReturn(int s)
        {
            ref SpaceRtsEntity w = ref entities[s];
            // Arriving with no cargo skips delivery and goes straight back to gathering.
            if (w.Carry <= 0) { ResumeGather(s); return; }
            // The target HQ must still be a complete own HQ, otherwise the worker re-homes to the
            // nearest one.
            if (!TryGetSlot(w.OrderTarget, out int hq) || entities[hq].Owner != w.Owner
                || entities[hq].Building != SpaceRtsBuildingKind.HQ || !entities[hq].Complete)
            {
                hq = NearestHq(w.Owner, w.X, w.Y);
                if (hq < 0) { GoIdle(s); return; }
                w.OrderTarget = entities[hq].Id;    // re-homed; SetOrder would null Target
                w.OrderX = entities[hq].X; w.OrderY = entities[hq].Y;
            }
            int reach = ReachFx(s);
            if (EdgeDist(w.X, w.Y, hq) > reach)
            {
                Approach(s, entities[hq].Id, reach);
                if (MoveStatus(s) == SpaceRtsMoveStatus.Unreachable) GoIdle(s);
                return;
            }
            // Delivery credits both the purse and the lifetime mined total, then sends the worker
            // back to its node.
            players[w.Owner].Crystals += w.Carry;
            players[w.Owner].CrystalsMined += w.Carry;
            w.Carry = 0;
            ResumeGather(s);
        }

        void ResumeGather(int s)
        {
            ref SpaceRtsEntity w = ref entities[s];
            // A worker with no recorded node (sent to deposit directly) goes idle after
            // delivering.
            if (!TryGetNode(w.GatherNode, out int ni)) { GoIdle(s); return; }
            if (nodes[ni].Amount <= 0)
            {
                ni = FindFieldNode(ni, w.X, w.Y, false);
                if (ni < 0) { GoIdle(s); return; }
            }
            SetOrder(s, SpaceRtsOrder.Gather, nodes[ni].Id, nodes[ni].X, nodes[ni].Y);
            w.GatherNode = nodes[ni].Id;
        }

        /// <summary>Spawn rule: units in the new building's footprint are pushed to a free
        /// neighbour tile at once, so the structure never overlaps a body.</summary>
        void PushUnitsOff(int tx, int ty, int size)
        {
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity u = ref entities[s];
                if (u.Id == 0 || u.Class != SpaceRtsEntityClass.Unit) continue;
                int utx = SpaceRtsFx.ToTile(u.X), uty = SpaceRtsFx.ToTile(u.Y);
                if (utx < tx || uty < ty || utx >= tx + size || uty >= ty + size) continue;
                // Floods from the unit's own tile out through the footprint to the nearest open
                // tile near the unit, within size + 2 steps. Units with no such tile are left
                // where they are.
                if (!NearestReachableOpen(utx, uty, tx, ty, size, u.X, u.Y, false,
                        size + 2, out int ox, out int oy)) continue;
                int inset = SpaceRtsFx.FromPx(4);
                // Clamps into the chosen tile with a 4 px inset: x = 5000 moved to tile 3 becomes
                // 3*4096 + 1024 = 13312.
                int min = ox * 4096 + inset;
                int max = (ox + 1) * 4096 - 1 - inset;
                u.X = u.X < min ? min : u.X > max ? max : u.X;
                min = oy * 4096 + inset;
                max = (oy + 1) * 4096 - 1 - inset;
                u.Y = u.Y < min ? min : u.Y > max ? max : u.Y;
            }
        }

        void ClearBuildSite(int builder, int tx, int ty, int size)
        {
            int player = entities[builder].Owner;
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (s == builder || e.Id == 0 || e.Class != SpaceRtsEntityClass.Unit || e.Owner != player) continue;
                // The zone is the footprint plus one tile all round. StepAside itself refuses
                // units that have orders, are walking, or cannot settle.
                StepAside(s, tx - 1, ty - 1, tx + size, ty + size);
            }
        }

        /// <summary>True while a hostile unit is standing on the footprint. A player's own
        /// unit is never counted here.</summary>
        bool EnemyUnitOn(int player, int tx, int ty, int size)
        {
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Class != SpaceRtsEntityClass.Unit || e.Owner == player) continue;
                int utx = SpaceRtsFx.ToTile(e.X), uty = SpaceRtsFx.ToTile(e.Y);
                // Only enemy units block the site; friendly ones are asked to step aside instead.
                if (utx >= tx && uty >= ty && utx < tx + size && uty < ty + size) return true;
            }
            return false;
        }

        /// <summary>One build/repair tick for a worker: approach the site, then claim the
        /// scaffold unless another worker is already building on it.</summary>
        void TickConstruct(int s)
        {
            ref SpaceRtsEntity w = ref entities[s];
            // A missing or foreign target ends the order; TickBuild stores the scaffold id here
            // once it is laid.
            if (!TryGetSlot(w.OrderTarget, out int ti) || entities[ti].Owner != w.Owner)
            { GoIdle(s); return; }
            ref SpaceRtsEntity b = ref entities[ti];
            // A completed building ends a Build order. A Repair order carries on into TickRepair
            // while the building still lacks Hp.
            if (b.Complete)
            {
                if (w.Order == SpaceRtsOrder.Repair && b.Hp < b.MaxHp) TickRepair(s);
                else GoIdle(s);
                return;
            }
            if (!OnSite(s, ti)) return;
            // A second worker arriving while the first is actively building just waits; only one
            // builder advances a scaffold.
            if (b.Builder != 0 && b.Builder != w.Id && BuilderWorking(b.Builder, b.Id))
            { w.ActionTicks = 0; w.State = SpaceRtsEntityState.Idle; return; }
            // The first worker to reach an unclaimed or abandoned scaffold becomes its builder.
            b.Builder = w.Id;       // the first worker to touch the scaffold builds with it
            w.ActionTicks++;
            w.State = SpaceRtsEntityState.Working;
            return;  // build/repair progress accrues in TickConstruction / TickRepair
        }

        /// <summary>
        /// Walks a worker to within reach of the building in slot ti; once there it stops and
        /// faces it and this returns true. Out of reach its work count resets; an unreachable
        /// site sends it idle.
        /// </summary>
        bool OnSite(int s, int ti)
        {
            ref SpaceRtsEntity w = ref entities[s];
            ref SpaceRtsEntity b = ref entities[ti];
            int reach = ReachFx(s);
            // Reach is measured to the footprint edge, so large buildings can be worked from any
            // side.
            if (EdgeDist(w.X, w.Y, ti) > reach)
            {
                w.ActionTicks = 0;
                Approach(s, b.Id, reach);
                if (MoveStatus(s) == SpaceRtsMoveStatus.Unreachable) GoIdle(s);
                return false;
            }
            StopMoving(s);
            w.Facing = (byte)SpaceRtsFx.Facing8(b.X - w.X, b.Y - w.Y, w.Facing);
            return true;
        }

        /// <summary>
        /// A worker's build order: walk to the site, pay and lay the scaffold there (a few
        /// retries while units stand on it), then work it like any scaffold. The order's target
        /// is the scaffold once laid.
        /// </summary>
        void TickBuild(int s)
        {
            ref SpaceRtsEntity w = ref entities[s];
            // Once the scaffold exists its id is in OrderTarget, and the worker just works it like
            // any other site.
            if (w.OrderTarget != 0) { TickConstruct(s); return; }
            SpaceRtsBuildingStats st = SpaceRtsSimStats.Building(w.Faction, w.OrderBuilding);
            BuildSiteTile(in w, out int tx, out int ty);
            // The worker walks to within 16 px of the footprint before paying, aiming 8 px inside
            // that.
            if (RectDist(w.X, w.Y, tx * 4096, ty * 4096, st.Footprint * 4096) > SpaceRtsFx.FromPx(BuildArrivePx))
            {
                MoveTo(s, w.OrderX, w.OrderY, SpaceRtsFx.FromPx(BuildArrivePx) / 2);
                if (MoveStatus(s) == SpaceRtsMoveStatus.Unreachable) FailOrder(s, SpaceRtsCommandResult.Blocked, SpaceRtsSimCommandKind.Build);
                return;
            }
            StopMoving(s);
            ref SpaceRtsPlayerState pl = ref players[w.Owner];
            // Crystals are checked again on arrival, since they may have been spent after the
            // command was accepted.
            if (pl.Crystals < st.Cost) { FailOrder(s, SpaceRtsCommandResult.NotEnoughCrystals, SpaceRtsSimCommandKind.Build); return; }
            // Order-less friendly units are asked to move out of the footprint plus one tile
            // before the placement check.
            ClearBuildSite(s, tx, ty, st.Footprint);
            // ActionTicks counts the waits while a hostile unit or the terrain blocks the site.
            if (EnemyUnitOn(w.Owner, tx, ty, st.Footprint) || Grid.CanPlace(w.OrderBuilding, st.Footprint, tx, ty) != SpaceRtsCommandResult.Ok)
            {
                w.ActionTicks++;
                if (w.ActionTicks >= BuildRetries * BuildRetryWaitTicks) FailOrder(s, SpaceRtsCommandResult.Blocked, SpaceRtsSimCommandKind.Build);
                return;
            }
            // Crystals are paid only after the scaffold is actually spawned, so a failed spawn
            // costs nothing.
            int b = SpawnBuilding(w.Owner, w.OrderBuilding, tx, ty, false);
            if (b < 0) { FailOrder(s, SpaceRtsCommandResult.Blocked, SpaceRtsSimCommandKind.Build); return; }
            pl.Crystals -= st.Cost;
            pl.CrystalsSpent += st.Cost;
            w.OrderTarget = entities[b].Id;
            w.ActionTicks = 0;
            Emit(new SpaceRtsSimEvent
            {
                Kind = SpaceRtsSimEventKind.BuildingPlaced, Player = w.Owner,
                EntityId = entities[b].Id, OtherId = w.Id, Building = w.OrderBuilding,
                X = entities[b].X, Y = entities[b].Y,
            });
        }

        /// <summary>
        /// A worker's repair order: an unfinished building is built on; a damaged complete one
        /// gets its Hp back over its build time, paying 25% of its cost spread over the work.
        /// </summary>
        void TickRepair(int s)
        {
            ref SpaceRtsEntity w = ref entities[s];
            if (!TryGetSlot(w.OrderTarget, out int ti) || entities[ti].Owner != w.Owner
                || entities[ti].Class != SpaceRtsEntityClass.Building) { GoIdle(s); return; }
            ref SpaceRtsEntity b = ref entities[ti];
            if (!b.Complete) { TickConstruct(s); return; }
            if (b.Hp >= b.MaxHp) { GoIdle(s); return; }
            if (!OnSite(s, ti)) return;
            w.State = SpaceRtsEntityState.Working;
            SpaceRtsBuildingStats st = SpaceRtsSimStats.Building(b.Faction, b.Building);
            // The Hp and crystals owed at this many ticks of work; only the step is added and paid.
            long hpBefore = (long)b.MaxHp * w.ActionTicks / st.BuildTicks;
            long paidBefore = (long)st.Cost * SpaceRtsSimStats.RepairCostPercent / 100 * w.ActionTicks / st.BuildTicks;
            long paidAt = (long)st.Cost * SpaceRtsSimStats.RepairCostPercent / 100 * (w.ActionTicks + 1) / st.BuildTicks;
            // The price per tick is the step in the total owed. Some ticks can cost 0 when the
            // percentage of the cost is smaller than the build time.
            int price = (int)(paidAt - paidBefore);
            // Running out of crystals mid-repair fails the order with no Hp added that tick.
            if (players[w.Owner].Crystals < price) { FailOrder(s, SpaceRtsCommandResult.NotEnoughCrystals, SpaceRtsSimCommandKind.Repair); return; }
            players[w.Owner].Crystals -= price;
            players[w.Owner].CrystalsSpent += price;
            w.ActionTicks++;
            b.Hp += (int)((long)b.MaxHp * w.ActionTicks / st.BuildTicks - hpBefore);
            // Repair stops at full Hp and the worker goes idle. Because ActionTicks counts the
            // work, a building short on Hp finishes early.
            if (b.Hp >= b.MaxHp) { b.Hp = b.MaxHp; GoIdle(s); }
        }

        /// <summary>Distance from a point to an entity's surface: the unit's circle or the
        /// building's footprint rect; 0 when inside.</summary>
        int EdgeDist(int x, int y, int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            if (e.Class == SpaceRtsEntityClass.Unit)
            {
                // For units, the centre distance minus the radius, never below zero.
                int r = SpaceRtsFx.Dist(x, y, e.X, e.Y) - SpaceRtsFx.FromPx(SpaceRtsSimStats.Unit(e.Faction, e.Unit).Radius);
                return r < 0 ? 0 : r;
            }
            int fp = SpaceRtsSimStats.Building(e.Faction, e.Building).Footprint * 4096;
            return RectDist(x, y, e.TileX * 4096, e.TileY * 4096, fp);
        }

        /// <summary>
        /// Living units of a mending faction that took no damage for 100 ticks mend one HP every
        /// 10 ticks while within 48 px of an own complete building. Buildings and dying units
        /// never mend. The heal rule lives here, not in the host.
        /// </summary>
        void TickMending()
        {
            // Only every tenth tick, so mending gives at most 2 Hp per second.
            if (tick % 10 != 0) return;
            int reach = SpaceRtsFx.FromPx(48);
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Class != SpaceRtsEntityClass.Unit) continue;
                // Only factions with this trait mend, and only when alive, hurt, at least 100
                // ticks since the last damage, and within 48 px of an own complete building.
                bool mend = SpaceRtsSimStats.MendsAtMoorage(e.Faction) && e.Hp > 0 && e.Hp < e.MaxHp
                            && tick - e.LastHurtTick >= 100
                            && NearOwnCompleteBuilding(e.Owner, e.X, e.Y, reach);
                if (mend) { e.Hp++; if (e.Hp > e.MaxHp) e.Hp = e.MaxHp; }
                // Written every tenth tick, true or false, so Mending shows whether the last check
                // healed.
                e.Mending = mend;                               // mirrored to the board each tick
            }
        }

        /// <summary>True when the point is within <paramref name="reach"/> of any own complete building.</summary>
        bool NearOwnCompleteBuilding(int player, int x, int y, int reach)
        {
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity b = ref entities[s];
                if (b.Id == 0 || b.Owner != player || b.Class != SpaceRtsEntityClass.Building
                    || !b.Complete) continue;
                int fp = SpaceRtsSimStats.Building(b.Faction, b.Building).Footprint * 4096;
                if (RectDist(x, y, b.TileX * 4096,
                                   b.TileY * 4096, fp) <= reach) return true;
            }
            return false;
        }

        // -------------------------------------------------------------- movement helpers

        /// <summary>
        /// Distance from a point to an axis-aligned rect (0 when inside): straight on an
        /// edge, integer-sqrt Euclidean in the corner wedges.
        /// </summary>
        static int RectDist(int x, int y, int rx, int ry, int size)
        {
            // Gap to the rect on each axis. The rect spans rx to rx + size inclusive, so points on
            // that far edge count as inside.
            int gx = x < rx ? rx - x : x > rx + size ? x - (rx + size) : 0;
            int gy = y < ry ? ry - y : y > ry + size ? y - (ry + size) : 0;
            if (gx == 0) return gy;
            if (gy == 0) return gx;
            // Corner gaps use the true distance: gaps of 3000 and 4000 give 5000.
            return (int)SpaceRtsFx.ISqrt((long)gx * gx + (long)gy * gy);
        }

        /// <summary>
        /// The entity's point nearest (x,y): a unit's centre, or a building rect clamped
        /// 4 px inside, so the returned point is always strictly interior.
        /// </summary>
        void NearestPoint(int x, int y, int slot, out int px, out int py)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            if (e.Class == SpaceRtsEntityClass.Unit) { px = e.X; py = e.Y; return; }
            int fp = SpaceRtsSimStats.Building(e.Faction, e.Building).Footprint * 4096;
            int rx = e.TileX * 4096, ry = e.TileY * 4096;
            int inset = SpaceRtsFx.FromPx(4);
            // Each axis is clamped 4 px inside the rect, so the point is always strictly inside
            // the footprint.
            px = x < rx + inset ? rx + inset : x > rx + fp - inset ? rx + fp - inset : x;
            py = y < ry + inset ? ry + inset : y > ry + fp - inset ? ry + fp - inset : y;
        }

        /// <summary>
        /// Connected 4-way components of walkable tiles on the same level, used for settling,
        /// repicks and back-off points.
        /// </summary>
        void MvBuildLevelComponents()
        {
            int total = mvW * mvH;
            int next = 0;
            for (int i = 0; i < total; i++) mvLevelComp[i] = -1;
            for (int start = 0; start < total; start++)
            {
                // Each unclaimed walkable tile starts a new component number, flooded through
                // 4-way neighbours on exactly the same level.
                if (mvLevelComp[start] >= 0 || !Grid.IsWalkableTerrain(start % mvW, start / mvW)) continue;
                int head = 0, count = 0;
                int level = Grid.Level(start % mvW, start / mvW);
                mvBfsQueue[count++] = start; mvLevelComp[start] = next;
                while (head < count)
                {
                    int cur = mvBfsQueue[head++];
                    int cx = cur % mvW, cy = cur / mvW;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = cx + PfDx[k], ny = cy + PfDy[k];
                        if (!Grid.IsWalkableTerrain(nx, ny) || Grid.Level(nx, ny) != level) continue;
                        int t = ny * mvW + nx;
                        if (mvLevelComp[t] < 0) { mvLevelComp[t] = next; mvBfsQueue[count++] = t; }
                    }
                }
                next++;
            }
        }

        /// <summary>
        /// Point move intake. Repeating the same point and radius is a no-op, so callers may
        /// re-issue it every tick without restarting the controller.
        /// </summary>
        internal void MoveTo(int slot, int goalX, int goalY, int arriveRadiusFx)
        {
            if (!MvIsUnit(slot)) return;
            ref SpaceRtsEntity e = ref entities[slot];
            // PathSerial is synced to the current order on every call, marking this move as
            // belonging to the order now in force.
            e.PathSerial = e.OrderSerial;
            MvClampToMap(ref goalX, ref goalY);
            if (arriveRadiusFx < 0) arriveRadiusFx = 0;
            // Repeating the same point and radius returns here without touching the path, so
            // chases and returns can call this every tick.
            if (MvMode(e) == MvModePoint && e.GoalX == goalX && e.GoalY == goalY && e.MoveRange == arriveRadiusFx)
                return;
            MvBeginPoint(slot, goalX, goalY, arriveRadiusFx, goalX, goalY);
        }

        internal void MoveToEntity(int slot, int targetId, int rangeFx)
        {
            if (!MvIsUnit(slot)) return;
            ref SpaceRtsEntity e = ref entities[slot];
            e.PathSerial = e.OrderSerial;
            if (rangeFx < 0) rangeFx = 0;
            // Same target and range: the running entity move is kept as is.
            if (MvMode(e) == MvModeEntity && e.MoveTarget == targetId && e.MoveRange == rangeFx)
                return;
            // A pending path request is preserved across the reset so the queue entry stays valid.
            int pending = e.MoveFlags & MvFlagPending;
            e.MoveFlags = (byte)(MvModeEntity | ((int)SpaceRtsMoveStatus.Moving << MvStatusShift) | pending);
            e.MoveTarget = targetId; e.MoveRange = rangeFx;
            MvResetPath(slot);
            if (!MvTargetShape(targetId, out int x0, out int y0, out int x1, out int y1,
                               out int radius, out bool isUnit))
            { MvFinish(slot, SpaceRtsMoveStatus.Unreachable); return; }
            e.GoalX = (x0 + x1) / 2; e.GoalY = (y0 + y1) / 2; // target centre
            // Already within reach: finished at once, with no path request.
            if (MvEdge(e.X, e.Y, x0, y0, x1, y1, radius) <= MvReach(slot, isUnit))
            { MvFinish(slot, SpaceRtsMoveStatus.Arrived); return; }
            MvRequestPath(slot);
        }

        internal void StopMoving(int slot)
        {
            if (!MvIsUnit(slot)) return;
            MvStopInternal(slot);
            // PathSerial is synced so MvHandleOrders does not treat the current order as new and
            // restart it.
            entities[slot].PathSerial = entities[slot].OrderSerial;
        }

        internal SpaceRtsMoveStatus MoveStatus(int slot)
        {
            if (!MvIsUnit(slot)) return SpaceRtsMoveStatus.Idle;
            return MvGetStatus(entities[slot]);
        }

        // -------------------------------------------------------------- movement internals

        bool MvIsUnit(int slot)
        {
            return slot >= 0 && slot < MaxEntities && entities[slot].Id != 0
                   && entities[slot].Class == SpaceRtsEntityClass.Unit;
        }

        static int MvMode(in SpaceRtsEntity e) { return e.MoveFlags & MvModeMask; }

        static SpaceRtsMoveStatus MvGetStatus(in SpaceRtsEntity e)
        {
            return (SpaceRtsMoveStatus)((e.MoveFlags & MvStatusMask) >> MvStatusShift);
        }

        static void MvSetStatus(ref SpaceRtsEntity e, SpaceRtsMoveStatus s)
        {
            e.MoveFlags = (byte)((e.MoveFlags & ~MvStatusMask) | (((int)s) << MvStatusShift));
        }

        /// <summary>
        /// A settling unit walks even though its public status is not Moving.
        /// </summary>
        static bool MvIsWalking(in SpaceRtsEntity e)
        {
            // A settling unit walks even though its public status is not Moving.
            return (e.MoveFlags & MvFlagSettle) != 0 || MvGetStatus(e) == SpaceRtsMoveStatus.Moving;
        }

        static bool MvOwnsOrder(in SpaceRtsEntity e)
        {
            // Point moves that belong to the order itself: a plain move, or an attack-move that
            // currently has no target.
            return e.Order == SpaceRtsOrder.Move
                   || (e.Order == SpaceRtsOrder.AttackMove && e.Target == 0);
        }

        /// <summary>
        /// Only a unit at rest - not walking, no entity move, no target, idle or moving state,
        /// and a plain move/none order - may be moved around by the tile-claim protocol.
        /// </summary>
        static bool MvCanSettle(in SpaceRtsEntity e)
        {
            int mode = MvMode(e);
            return !MvIsWalking(e)
                   && (mode == MvModeNone || mode == MvModePoint)
                   && e.Target == 0
                   && (e.State == SpaceRtsEntityState.Idle || e.State == SpaceRtsEntityState.Moving)
                   && (e.Order == SpaceRtsOrder.None || e.Order == SpaceRtsOrder.Move
                       || e.Order == SpaceRtsOrder.AttackMove);
        }

        void MvResetPath(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            e.PathIndex = 0; e.PathLength = 0;
            // mvBest at int.MaxValue means no distance has been recorded yet, so progress tracking
            // restarts on the next step.
            e.StuckTicks = 0; e.RepathTicks = 0; mvBest[slot] = int.MaxValue;
        }

        void MvStopInternal(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            e.MoveFlags = 0; e.MoveTarget = 0; e.MoveRange = 0;
            e.VelX = 0; e.VelY = 0;
            MvResetPath(slot);
            // Only Moving falls back to Idle; Working or Attacking states are left as the caller
            // set them.
            if (e.State == SpaceRtsEntityState.Moving) e.State = SpaceRtsEntityState.Idle;
        }

        void MvFinish(int slot, SpaceRtsMoveStatus status)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            // Settle moves are bookkeeping, not intent: their end leaves the public status and the
            // order alone.
            bool wasSettling = (e.MoveFlags & MvFlagSettle) != 0;
            e.MoveFlags = (byte)(e.MoveFlags & ~(MvFlagSettle | MvFlagPending | MvFlagDirect));
            e.VelX = 0; e.VelY = 0;
            MvResetPath(slot);
            // A settle path carries no movement intent: its failure/arrival must not
            // clear a directed order or publish a fake MoveStatus.
            if (!wasSettling)
            {
                MvSetStatus(ref e, status);
                // Reaching the end of a point move that still belongs to the current order ends
                // that order; a move issued by other code leaves its order alone.
                if (MvMode(e) == MvModePoint && e.PathSerial == e.OrderSerial && MvOwnsOrder(e))
                    e.Order = SpaceRtsOrder.None;
            }
            if (e.State == SpaceRtsEntityState.Moving) e.State = SpaceRtsEntityState.Idle;
        }

        void MvClaim(int tile, int slot)
        {
            mvClaimStamp[tile] = mvClaimEpoch;
            // Slot + 1 is stored so 0 can mean unclaimed or released within the current epoch.
            mvClaimSlot[tile] = (short)(slot + 1);
        }

        bool MvClaimedByOther(int tile, int slot)
        {
            // Claimed means stamped this epoch, non-zero, and held by a different slot; a slot's
            // own claim never blocks it.
            return mvClaimStamp[tile] == mvClaimEpoch && mvClaimSlot[tile] != 0
                   && mvClaimSlot[tile] != slot + 1;
        }

        bool MvClaimedOutsideGroup(int tile)
        {
            if (mvClaimStamp[tile] != mvClaimEpoch || mvClaimSlot[tile] == 0) return false;
            int owner = mvClaimSlot[tile] - 1;
            // Holders outside the slot range, like the short.MaxValue blocker from MvRepick, count
            // as outside every group.
            return owner >= MaxEntities || mvGroupStamp[owner] != mvGroupEpoch;
        }

        int MvTileOf(int x, int y) { return SpaceRtsFx.ToTile(y) * mvW + SpaceRtsFx.ToTile(x); }

        /// <summary>
        /// Rebuild the dynamic tile-claim table from truth (called once per tick, ascending
        /// slot order): resting units first, then walkers' destination spots, collecting the
        /// units that must settle or re-pick their spot.
        /// </summary>
        void MvRebuildClaims()
        {
            // A new epoch empties the claim table in one step; claims are rebuilt from the live
            // units each tick.
            mvClaimEpoch++;
            int nSettle = 0, nRepick = 0;
            // Resting units: one holder per tile, the loser is sent to settle elsewhere.
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Class != SpaceRtsEntityClass.Unit || MvIsWalking(e)) continue;
                int t = MvTileOf(e.X, e.Y);
                // The first resting unit on a tile claims it. Later ones contest it through
                // MvRestBeats, and the loser settles elsewhere if it is allowed to.
                if (mvClaimStamp[t] != mvClaimEpoch) MvClaim(t, s);
                else
                {
                    int holder = mvClaimSlot[t] - 1;
                    int loser = MvRestBeats(holder, s, t) ? s : holder;
                    // If the newcomer wins, it takes over the claim from the earlier holder.
                    if (loser == holder) MvClaim(t, s);
                    if (MvCanSettle(entities[loser])) mvSettleList[nSettle++] = loser;
                }
            }
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Class != SpaceRtsEntityClass.Unit || !MvIsWalking(e)) continue;
                if ((e.MoveFlags & MvFlagSettle) != 0 || MvMode(e) == MvModePoint)
                {
                    int tile = MvTileOf(e.SpotX, e.SpotY);
                    // A point or settle walker whose spot became blocked always re-picks. One
                    // whose spot was claimed by another re-picks only within four tiles of it.
                    if (!Grid.IsOpen(tile % mvW, tile / mvW)) mvRepickList[nRepick++] = s;
                    else if (MvClaimedByOther(tile, s))
                    {
                        // Only a walker already close to its spot gives it up and re-picks.
                        if (SpaceRtsFx.DistSq(e.X, e.Y, e.SpotX, e.SpotY) <= (long)MvRepickNear * MvRepickNear)
                            mvRepickList[nRepick++] = s;
                    }
                    else MvClaim(tile, s);
                }
                else if (MvMode(e) == MvModeEntity && (e.MoveFlags & (MvFlagPending | MvFlagDirect)) == 0
                         && e.PathLength > 0)
                {
                    // An entity move claims its path's end tile; if it was taken, repath a few times.
                    int last = s * MaxWaypoints + e.PathLength - 1;
                    int endTile = MvTileOf(pfPathX[last], pfPathY[last]);
                    if (MvClaimedByOther(endTile, s))
                    {
                        if (e.RepathTicks < 4)
                        { e.RepathTicks++; MvRequestPath(s); }
                    }
                    else MvClaim(endTile, s);
                }
            }
            // Settles and re-picks run after the whole table is built, so their new claims see
            // every existing claim.
            for (int i = 0; i < nSettle; i++) MvStartSettle(mvSettleList[i]);
            for (int i = 0; i < nRepick; i++) MvRepick(mvRepickList[i]);
        }

        bool MvRestBeats(int a, int b, int t)
        {
            bool aSettles = MvCanSettle(entities[a]), bSettles = MvCanSettle(entities[b]);
            // A unit that cannot settle keeps the tile; between equals the one nearer the tile
            // centre wins, and then the lower slot.
            if (aSettles != bSettles) return !aSettles;
            int tx = SpaceRtsFx.TileCentre(t % mvW), ty = SpaceRtsFx.TileCentre(t / mvW);
            long da = SpaceRtsFx.DistSq(entities[a].X, entities[a].Y, tx, ty);
            long db = SpaceRtsFx.DistSq(entities[b].X, entities[b].Y, tx, ty);
            if (da != db) return da < db;
            return a < b;
        }

        void MvStartSettle(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            MvPickSpot(slot, e.X, e.Y, false, 0, out int sx, out int sy, out _);
            // If the nearest free spot is the unit's own tile, nothing needs to move.
            if (MvTileOf(sx, sy) == MvTileOf(e.X, e.Y))
                return;             // already on the spot
            e.MoveFlags |= MvFlagSettle;
            e.SpotX = sx; e.SpotY = sy;
            MvResetPath(slot);
            MvClaim(MvTileOf(sx, sy), slot);
            MvRequestPath(slot);
        }

        /// <summary>
        /// Step one resting, order-less unit out of a tile zone (e.g. a builder clearing its site):
        /// it walks to the nearest free tile outside the zone on its own level.
        /// Returns true if the unit was displaced.
        /// </summary>
        internal bool StepAside(int slot, int x0, int y0, int x1, int y1)
        {
            if (!MvIsUnit(slot)) return false;
            ref SpaceRtsEntity u = ref entities[slot];
            int tx = SpaceRtsFx.ToTile(u.X), ty = SpaceRtsFx.ToTile(u.Y);
            if (u.Order != SpaceRtsOrder.None || !MvCanSettle(u) || tx < x0 || tx > x1 || ty < y0 || ty > y1) return false;
            // Nearest free tile OUTSIDE the zone, walking in on the unit's own level.
            int level = Grid.Level(tx, ty);
            int best = -1, bestX = -1; long bestD = long.MaxValue;
            // The search stops at the zone's larger side plus three tiles of rings; a unit with
            // nowhere to go stays put.
            int maxR = (x1 - x0) > (y1 - y0) ? (x1 - x0) : (y1 - y0);
            maxR += 3;
            mvBfsEpoch++;
            int head = 0, count = 0;
            int start = ty * mvW + tx;
            mvBfsQueue[count++] = start; mvBfsStamp[start] = mvBfsEpoch;
            for (int ring = 1; ring <= maxR && head < count; ring++)
            {
                // Once a candidate is found, one more ring is searched, so a nearer diagonal
                // candidate can still win.
                if (bestX >= 0 && ring > bestX + 1) break;
                for (int level2 = count; head < level2; head++)
                {
                    int cur = mvBfsQueue[head];
                    int cx = cur % mvW, cy = cur / mvW;
                    for (int k = 0; k < 8; k++)
                    {
                        int nx = cx + PfDx[k], ny = cy + PfDy[k];
                        // Only steps that keep the same level are followed, so the unit never
                        // climbs or drops to clear a site.
                        if (!Grid.CanStep(cx, cy, PfDx[k], PfDy[k]) || Grid.Level(nx, ny) != level) continue;
                        int t = ny * mvW + nx;
                        if (mvBfsStamp[t] != mvBfsEpoch)
                        {
                            mvBfsStamp[t] = mvBfsEpoch;
                            mvBfsQueue[count++] = t;
                            MvAsideCandidate(slot, nx, ny, x0, y0, x1, y1, ref best, ref bestD);
                        }
                    }
                }
                if (best >= 0 && bestX < 0) bestX = ring;
            }
            if (best < 0) return false;
            // Release its current claim before sending it away.
            int nt = MvTileOf(u.X, u.Y);
            // Its claim on the current tile is dropped so another unit can take the tile as soon
            // as it leaves.
            if (mvClaimStamp[nt] == mvClaimEpoch && mvClaimSlot[nt] == slot + 1) mvClaimSlot[nt] = 0;
            u.MoveFlags |= MvFlagSettle;                                        // keeps Order==None; not a player destination
            u.SpotX = SpaceRtsFx.TileCentre(best % mvW);
            u.SpotY = SpaceRtsFx.TileCentre(best / mvW);
            MvResetPath(slot);
            MvClaim(best, slot);
            MvRequestPath(slot);
            return true;
        }

        void MvAsideCandidate(int slot, int tx, int ty, int x0, int y0, int x1, int y1,
                              ref int best, ref long bestD)
        {
            if (tx >= x0 && tx <= x1 && ty >= y0 && ty <= y1) return;            // never pick a spot inside the zone
            ref SpaceRtsEntity u = ref entities[slot];
            MvSpotCandidate(slot, -1, -1, tx, ty, u.X, u.Y, ref best, ref bestD);
        }

        /// <summary>
        /// Re-aim one walker whose spot was claimed or became unwalkable, drawing a NEW spot.
        /// Past MvMaxRepaths attempts the unit stops where it is (never an infinite loop).
        /// </summary>
        void MvRepick(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            // After eight re-picks in one settle episode the unit stops where it is. The status
            // depends on whether the goal had already been judged unreachable.
            if (++e.RepathTicks > MvMaxRepaths) { StuckRescues++; MvFinish(slot, (e.MoveFlags & MvFlagUnreach) != 0 ? SpaceRtsMoveStatus.Unreachable : SpaceRtsMoveStatus.Arrived); return; }
            // Block the old spot for this search so the re-pick moves elsewhere.
            int old = MvTileOf(e.SpotX, e.SpotY);
            // The old spot is blocked with short.MaxValue unless another unit holds it, so the new
            // pick cannot choose it again.
            if (mvClaimStamp[old] != mvClaimEpoch || mvClaimSlot[old] == slot + 1)
            { mvClaimStamp[old] = mvClaimEpoch; mvClaimSlot[old] = short.MaxValue; }
            MvPickSpot(slot, e.SpotX, e.SpotY, false, 0, out int sx, out int sy, out _);
            e.SpotX = sx; e.SpotY = sy;
            short tries = e.RepathTicks;
            MvResetPath(slot);
            e.RepathTicks = tries;      // MvResetPath is the per-ORDER contract, not
                                        //   this per-settle-episode one
            MvClaim(MvTileOf(sx, sy), slot);
            MvRequestPath(slot);
        }

        /// <summary>
        /// Pick the free, walkable tile to stand on: the destination tile itself when it is open,
        /// reachable and unclaimed; otherwise the nearest eligible tile ring by ring (first on the
        /// destination's level, then any level). With no candidate the unit keeps its position.
        /// </summary>
        void MvPickSpot(int slot, int desX, int desY, bool exact, int range,
                        out int sx, out int sy, out bool reachable)
        {
            ref SpaceRtsEntity u = ref entities[slot];
            int utx = SpaceRtsFx.ToTile(u.X), uty = SpaceRtsFx.ToTile(u.Y);
            // Pathing components (pfComp) link levels through passable steps; the destination
            // counts as reachable only inside the unit's own component.
            int comp = PfComponent(utx, uty);
            int dtx = SpaceRtsFx.ToTile(desX), dty = SpaceRtsFx.ToTile(desY);
            int destComp = PfComponent(dtx, dty);
            // The destination counts as reachable when it lies in the unit's own pathing component.
            bool sameComp = destComp >= 0 && (comp < 0 || destComp == comp);
            int destLevel = -1;
            if (sameComp)
            {
                destLevel = mvLevelComp[dty * mvW + dtx];
                // With a range, prefer the unit's own level when it can act from there.
                int unitLevel = Grid.InBounds(utx, uty) ? mvLevelComp[uty * mvW + utx] : -1;
                // With a range, a unit on another level that can still act from its own level
                // stays there rather than climbing.
                if (range > 0 && unitLevel >= 0 && unitLevel != destLevel && MvLevelInRange(slot, unitLevel, desX, desY, range)) destLevel = unitLevel;
            }

            // The destination tile itself is used when it is open, reachable, on the chosen level
            // and not claimed by another unit.
            if (sameComp && Grid.IsOpen(dtx, dty) && (destLevel < 0 || mvLevelComp[dty * mvW + dtx] == destLevel)
                && !MvClaimedByOther(dty * mvW + dtx, slot))
            {
                if (exact)
                {
                    // Exact spots keep the commanded point but stay a quarter tile inside the
                    // tile, away from walls.
                    int lo = dtx * 4096 + MvWallMargin, hi = dtx * 4096 + 4096 - 1 - MvWallMargin;
                    sx = desX < lo ? lo : desX > hi ? hi : desX;
                    lo = dty * 4096 + MvWallMargin; hi = dty * 4096 + 4096 - 1 - MvWallMargin;
                    sy = desY < lo ? lo : desY > hi ? hi : desY;
                }
                else
                {   // otherwise the destination tile's centre
                    sx = SpaceRtsFx.TileCentre(dtx); sy = SpaceRtsFx.TileCentre(dty);
                }
                reachable = true;
                return;
            }
            // Otherwise a ring search finds a spot, first on the destination's level and then on
            // any level of the component.
            int found = MvRingSearch(slot, comp, destLevel, dtx, dty, desX, desY);
            if (found < 0 && destLevel >= 0)
                found = MvRingSearch(slot, comp, -1, dtx, dty, desX, desY);     // destination level exhausted
            if (found < 0)                                                      // hard failure: the
            { sx = u.X; sy = u.Y; reachable = false; return; }                  // unit stops, reports it
            sx = SpaceRtsFx.TileCentre(found % mvW); sy = SpaceRtsFx.TileCentre(found / mvW);
            // A substitute spot still counts as reaching the goal when it lies within 24 px of it.
            long gap = 6144;
            reachable = sameComp || SpaceRtsFx.DistSq(sx, sy, desX, desY) <= gap * gap;
        }

        /// <summary>
        /// Nearest eligible tile to a destination: outward ring by ring, deterministic
        /// tie-break; the search stops one ring after the first hit.
        /// </summary>
        int MvRingSearch(int slot, int comp, int levelComp, int dtx, int dty, int desX, int desY)
        {
            int best = -1, bestX = -1; long bestD = long.MaxValue;
            int maxR = mvW > mvH ? mvW : mvH;
            for (int r = 1; r <= maxR; r++)
            {
                // One ring past the first hit catches diagonal tiles that are nearer in true
                // distance.
                if (bestX >= 0 && r > bestX + 1) break;     // one more ring after the first hit catches nearer diagonals
                for (int dx = -r; dx <= r; dx++)
                {
                    MvSpotCandidate(slot, comp, levelComp, dtx + dx, dty - r, desX, desY, ref best, ref bestD);
                    MvSpotCandidate(slot, comp, levelComp, dtx + dx, dty + r, desX, desY, ref best, ref bestD);
                }
                for (int dy = -r + 1; dy <= r - 1; dy++)
                {
                    MvSpotCandidate(slot, comp, levelComp, dtx - r, dty + dy, desX, desY, ref best, ref bestD);
                    MvSpotCandidate(slot, comp, levelComp, dtx + r, dty + dy, desX, desY, ref best, ref bestD);
                }
                if (best >= 0 && bestX < 0) bestX = r;
            }
            return best;
        }

        /// <summary>True when SOME open tile of the given level component lies within <paramref name="range"/> of the point
        /// and is free (or held by a resting friendly that would yield).</summary>
        bool MvLevelInRange(int slot, int levelComp, int x, int y, int range)
        {
            // Tiles within range / 4096 + 1 of the point are scanned; range 6000 scans 2 tiles
            // each way.
            int cx = SpaceRtsFx.ToTile(x), cy = SpaceRtsFx.ToTile(y), span = range / 4096 + 1;
            long r2 = (long)range * range;
            for (int ty = cy - span; ty <= cy + span; ty++)
                for (int tx = cx - span; tx <= cx + span; tx++)
                    if (Grid.InBounds(tx, ty) && mvLevelComp[ty * mvW + tx] == levelComp && Grid.IsOpen(tx, ty)
                        && SpaceRtsFx.DistSq(SpaceRtsFx.TileCentre(tx), SpaceRtsFx.TileCentre(ty), x, y) <= r2
                        && (!MvClaimedByOther(ty * mvW + tx, slot) || MvClaimYields(ty * mvW + tx, slot)))
                        return true;
            return false;
        }

        bool MvClaimYields(int t, int slot)     // the holder is a resting, order-less friendly
        {
            int v = mvClaimSlot[t] - 1;
            return v >= 0 && v < highWater && entities[v].Id != 0
                && entities[v].Class == SpaceRtsEntityClass.Unit && entities[v].Owner == entities[slot].Owner
                && entities[v].Order == SpaceRtsOrder.None && MvCanSettle(entities[v]);
        }

        void MvSpotCandidate(int slot, int comp, int levelComp, int tx, int ty,
                             int desX, int desY, ref int best, ref long bestD)
        {
            // Candidates must be open, in the pathing component when one is given, and on the
            // level component when one is given.
            if (!Grid.IsOpen(tx, ty) || (comp >= 0 && pfComp[ty * mvW + tx] != comp
                || (levelComp >= 0 && mvLevelComp[ty * mvW + tx] != levelComp))) return;
            int t = ty * mvW + tx;
            if (MvClaimedByOther(t, slot)) return;
            long dx = SpaceRtsFx.TileCentre(tx) - desX, dy = SpaceRtsFx.TileCentre(ty) - desY;
            long d = dx * dx + dy * dy;
            // Ties on distance go to the lower tile index, so results never depend on scan order.
            if (d < bestD || (d == bestD && t < best)) { bestD = d; best = t; }
        }

        void MvBeginPoint(int slot, int goalX, int goalY, int range, int desX, int desY)
        {
            MvPickSpot(slot, desX, desY, true, range, out int sx, out int sy, out bool reachable);
            MvBeginPointSpot(slot, goalX, goalY, range, sx, sy, !reachable);
        }

        void MvBeginPointSpot(int slot, int goalX, int goalY, int range,
                              int sx, int sy, bool unreachable)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            int pending = e.MoveFlags & MvFlagPending;
            // Starts a point move, marking it unreachable from the outset when the spot was a
            // fallback that misses the goal.
            e.MoveFlags = (byte)(MvModePoint | ((int)SpaceRtsMoveStatus.Moving << MvStatusShift) | pending
                                 | (unreachable ? MvFlagUnreach : 0));
            e.GoalX = goalX; e.GoalY = goalY; e.MoveRange = range;
            e.MoveTarget = 0;
            e.SpotX = sx; e.SpotY = sy;
            MvResetPath(slot);
            // The spot is claimed at once, so later units picking spots this tick avoid it.
            MvClaim(MvTileOf(sx, sy), slot);
            if (MvPointDone(e))
            { MvFinish(slot, unreachable ? SpaceRtsMoveStatus.Unreachable : SpaceRtsMoveStatus.Arrived); return; }
            MvRequestPath(slot);
        }

        static bool MvPointDone(in SpaceRtsEntity e)
        {
            // Within one px of the spot, or (when not settling) inside the arrival radius of the goal.
            if (SpaceRtsFx.DistSq(e.X, e.Y, e.SpotX, e.SpotY) <= 256L * 256) return true;
            // Settling walkers must reach the spot itself; other moves also finish inside
            // MoveRange of the goal.
            return (e.MoveFlags & MvFlagSettle) == 0 && e.MoveRange > 0
                   && SpaceRtsFx.DistSq(e.X, e.Y, e.GoalX, e.GoalY) <= (long)e.MoveRange * e.MoveRange;
        }

        /// <summary>
        /// New move orders are collected and grouped per owner and exact destination, so a
        /// group spreads over neighbouring tiles instead of stacking on one point.
        /// </summary>
        void MvHandleOrders()
        {
            int n = 0;
            for (int s = 0; s < highWater; s++)
            {
                ref SpaceRtsEntity e = ref entities[s];
                if (e.Id == 0 || e.Class != SpaceRtsEntityClass.Unit) continue;
                // A changed OrderSerial means a new order. Move-type orders are collected for
                // grouping; any other order stops the old move.
                if (e.PathSerial != e.OrderSerial)
                {
                    if (MvOwnsOrder(e)) { mvList[n++] = s; continue; }
                    MvStopInternal(s);
                    e.PathSerial = e.OrderSerial;
                }
                else if (e.Order == SpaceRtsOrder.AttackMove && e.Target == 0
                         && MvMode(e) != MvModePoint)
                {
                    // Attack-move with no target resumes its walk, reusing its spot if it has one.
                    bool hasSpot = e.SpotX != 0 || e.SpotY != 0;
                    MvBeginPoint(s, e.OrderX, e.OrderY, 0,
                                 hasSpot ? e.SpotX : e.OrderX,
                                 hasSpot ? e.SpotY : e.OrderY);
                }
            }
            // Group by (Owner, OrderX, OrderY), first by slot.
            for (int i = 0; i < n; i++)
            {
                int f = mvList[i];
                if (f < 0) continue;
                int cnt = 0;
                // Units are grouped only when the owner and the exact order point match; the first
                // slot of each group leads.
                for (int j = i; j < n; j++)
                {
                    int o = mvList[j];
                    if (o < 0 || entities[o].Owner != entities[f].Owner
                        || entities[o].OrderX != entities[f].OrderX || entities[o].OrderY != entities[f].OrderY) continue;
                    mvGroup[cnt++] = o; mvList[j] = -1;
                }
                MvAssignGroup(cnt);
            }
        }

        void MvAssignGroup(int count)
        {
            int leader = mvGroup[0];
            int gx = entities[leader].OrderX, gy = entities[leader].OrderY;
            for (int i = 0; i < count; i++)
                entities[mvGroup[i]].PathSerial = entities[mvGroup[i]].OrderSerial;
            if (count == 1) { MvBeginPoint(leader, gx, gy, 0, gx, gy); return; }

            mvGroupEpoch++;
            long sumX = 0, sumY = 0;
            for (int i = 0; i < count; i++)
            {
                mvGroupStamp[mvGroup[i]] = mvGroupEpoch;
                sumX += entities[mvGroup[i]].X; sumY += entities[mvGroup[i]].Y;
            }
            // The centroid of the group's current positions; each unit keeps its offset from it at
            // the destination.
            int cx = (int)(sumX / count), cy = (int)(sumY / count);
            long spread = 0;
            for (int i = 0; i < count; i++)
            {
                long d = SpaceRtsFx.ISqrt(SpaceRtsFx.DistSq(entities[mvGroup[i]].X, entities[mvGroup[i]].Y, cx, cy));
                if (d > spread) spread = d;
            }
            // The formation radius is capped at one tile per step of sqrt(count): 9 units get (1 +
            // 3) * 4096 = 16384.
            long scale = 4096L * (1 + SpaceRtsFx.ISqrt(count)); // formation radius cap: one tile per sqrt(count) step
            for (int i = 0; i < count; i++)
            {
                long dx = entities[mvGroup[i]].X - cx, dy = entities[mvGroup[i]].Y - cy;
                // A group spread wider than the cap is scaled down proportionally, keeping its
                // shape but tightening it.
                if (spread > scale) { dx = dx * scale / spread; dy = dy * scale / spread; }
                int desX = (int)(gx + dx), desY = (int)(gy + dy);
                MvClampToMap(ref desX, ref desY);
                mvDesX[i] = desX; mvDesY[i] = desY;
            }
            // Sorted so units whose wanted spots are nearest the goal pick candidate tiles first.
            for (int i = 1; i < count; i++)              // insertion sort by distSq to order
            {
                int s = mvGroup[i], x = mvDesX[i], y = mvDesY[i];
                long ds = SpaceRtsFx.DistSq(x, y, gx, gy);
                int j = i - 1;
                while (j >= 0 && SpaceRtsFx.DistSq(mvDesX[j], mvDesY[j], gx, gy) > ds)
                { mvGroup[j + 1] = mvGroup[j]; mvDesX[j + 1] = mvDesX[j]; mvDesY[j + 1] = mvDesY[j]; j--; }
                mvGroup[j + 1] = s; mvDesX[j + 1] = x; mvDesY[j + 1] = y;
            }

            int leaderComp = PfComponent(SpaceRtsFx.ToTile(entities[leader].X), SpaceRtsFx.ToTile(entities[leader].Y));
            int gtx = SpaceRtsFx.ToTile(gx), gty = SpaceRtsFx.ToTile(gy);
            // The base tile is the goal when it is open and in the leader's component, otherwise
            // the nearest open tile that is.
            int baseTile = Grid.IsOpen(gtx, gty) && PfComponent(gtx, gty) == leaderComp ? gty * mvW + gtx : MvNearestOpen(gtx, gty, leaderComp, gx, gy);
            int nCand = 0; bool goalReachable = false;
            if (baseTile >= 0)
            {
                long r = 6144;
                goalReachable = Grid.IsWalkableTerrain(gtx, gty) && PfComponent(gtx, gty) == leaderComp
                                || SpaceRtsFx.DistSq(SpaceRtsFx.TileCentre(baseTile % mvW),
                                   SpaceRtsFx.TileCentre(baseTile / mvW), gx, gy) <= r * r;
                // Twice the group size plus 8 candidate tiles are collected outward from the base,
                // skipping tiles held outside the group.
                nCand = MvCollectCandidates(baseTile, 2 * count + 8);
            }
            for (int i = 0; i < count; i++)
            {
                int s = mvGroup[i];
                // A member in another pathing component than the leader picks its own spot
                // individually.
                if (PfComponent(SpaceRtsFx.ToTile(entities[s].X), SpaceRtsFx.ToTile(entities[s].Y)) != leaderComp)
                { MvBeginPoint(s, gx, gy, 0, mvDesX[i], mvDesY[i]); continue; }
                int bestC = -1; long bestD = long.MaxValue;
                for (int c = 0; c < nCand; c++)
                {
                    if (mvCandUsed[c]) continue;
                    int t = mvCand[c];
                    long dx = SpaceRtsFx.TileCentre(t % mvW) - mvDesX[i], dy = SpaceRtsFx.TileCentre(t / mvW) - mvDesY[i];
                    long d = dx * dx + dy * dy;
                    if (d < bestD) { bestD = d; bestC = c; }
                }
                // When candidates run out, remaining members fall back to picking their own spot.
                if (bestC < 0) { MvBeginPoint(s, gx, gy, 0, mvDesX[i], mvDesY[i]); continue; }
                mvCandUsed[bestC] = true;
                int tile = mvCand[bestC];
                MvBeginPointSpot(s, gx, gy, 0,
                                 SpaceRtsFx.TileCentre(tile % mvW), SpaceRtsFx.TileCentre(tile / mvW),
                                 !goalReachable);
            }
        }

        /// <summary>Nearest open tile of the given pathing component to a point, ring by ring
        /// outward from (tx,ty); -1 when none.</summary>
        int MvNearestOpen(int tx, int ty, int comp, int px, int py)
        {
            int best = -1, bestX = -1; long bestD = long.MaxValue;
            int maxR = mvW > mvH ? mvW : mvH;
            for (int r = 0; r <= maxR; r++)
            {
                if (bestX >= 0 && r > bestX + 1) break;
                for (int y = ty - r; y <= ty + r; y++)
                    for (int x = tx - r; x <= tx + r; x++)
                    {
                        if (y != ty - r && y != ty + r && x != tx - r && x != tx + r) continue;
                        if (!Grid.IsOpen(x, y) || pfComp[y * mvW + x] != comp) continue;
                        long dx = SpaceRtsFx.TileCentre(x) - px, dy = SpaceRtsFx.TileCentre(y) - py;
                        long d = dx * dx + dy * dy;
                        int t = y * mvW + x;
                        if (d < bestD || (d == bestD && t < best)) { bestD = d; best = t; }
                    }
                if (best >= 0 && bestX < 0) bestX = r;
            }
            return best;
        }

        int MvCollectCandidates(int baseTile, int want)
        {
            if (want > mvCand.Length) want = mvCand.Length;
            mvBfsEpoch++;
            int head = 0, count = 0, written = 0, scanned = 0;
            // The BFS stops after scanning want * 6 + 64 tiles even if fewer candidates were
            // found.
            int scanCap = want * 6 + 64;
            mvBfsQueue[count++] = baseTile; mvBfsStamp[baseTile] = mvBfsEpoch;
            while (head < count && written < want && scanned < scanCap)
            {
                int cur = mvBfsQueue[head++]; scanned++;
                if (!MvClaimedOutsideGroup(cur)) { mvCandUsed[written] = false; mvCand[written++] = cur; }
                int cx = cur % mvW, cy = cur / mvW;
                for (int k = 0; k < 8; k++)
                {
                    if (!Grid.CanStep(cx, cy, PfDx[k], PfDy[k])) continue;
                    int t = cur + PfDy[k] * mvW + PfDx[k];
                    if (mvBfsStamp[t] != mvBfsEpoch) { mvBfsStamp[t] = mvBfsEpoch; mvBfsQueue[count++] = t; }
                }
            }
            return written;
        }

        void MvRequestPath(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            // Already pending or a full ring: the request is dropped, and the unit asks again on a
            // later tick.
            if ((e.MoveFlags & MvFlagPending) != 0 || mvQueueCount >= mvQueue.Length) return;
            e.MoveFlags |= MvFlagPending;
            mvQueue[(mvQueueHead + mvQueueCount) % mvQueue.Length] = e.Id;
            mvQueueCount++;
        }

        void MvProcessRequests()
        {
            int used = 0, solved = 0;
            // Always solve at least one request; the rest wait for a later tick once the
            // budget is spent, so a tick's pathing cost stays bounded.
            while (mvQueueCount > 0 && (used < PathBudgetPerTick || solved == 0))
            {
                int id = mvQueue[mvQueueHead];
                mvQueueHead = (mvQueueHead + 1) % mvQueue.Length;
                mvQueueCount--;
                int slot;
                // Requests from units that died or were already served since they were queued are
                // skipped.
                if (!TryGetSlot(id, out slot) || (entities[slot].MoveFlags & MvFlagPending) == 0) continue;
                entities[slot].MoveFlags = (byte)(entities[slot].MoveFlags & ~MvFlagPending);
                used += MvComputePath(slot);
                solved++;
            }
            if (used > PathMaxTickCost) PathMaxTickCost = used;
        }

        /// <summary>
        /// Compute (or re-compute) one controller's waypoints; returns the work it cost
        /// against the per-tick budget.
        /// </summary>
        int MvComputePath(int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            int cost = 1;
            int p = slot * MaxWaypoints;
            int ux = SpaceRtsFx.ToTile(e.X), uy = SpaceRtsFx.ToTile(e.Y);
            int usuri = uy * mvW + ux;
            e.PathIndex = 0; e.PathLength = 0; mvBest[slot] = int.MaxValue;
            e.MoveFlags = (byte)(e.MoveFlags & ~MvFlagDirect);
            bool settling = (e.MoveFlags & MvFlagSettle) != 0;
            int mode = MvMode(e);
            // A unit that has stopped walking since its request costs only the base unit of
            // budget.
            if (!MvIsWalking(e)) return cost;

            if (settling || mode == MvModePoint)
            {
                int dtx = SpaceRtsFx.ToTile(e.SpotX), dty = SpaceRtsFx.ToTile(e.SpotY);
                cost += MvCheb(ux, uy, dtx, dty) / 2;
                // Same tile, or a straight line open both tile-wise and body-wise: the spot
                // becomes the only waypoint with no search.
                if (usuri == dty * mvW + dtx || (Grid.RayOpen(ux, uy, dtx, dty)
                                                 && PfLineOpen(e.X, e.Y, e.SpotX, e.SpotY)))
                {
                    pfPathX[p] = e.SpotX; pfPathY[p] = e.SpotY; e.PathLength = 1;
                    PathDirect++; return cost;
                }
                bool complete = PfSearch(usuri, dty * mvW + dtx, dtx, dty, dtx, dty,
                                         0, 0, 0, 0, 0, -1, out int end, ref cost);
                int n = PfBuildWaypoints(slot, end, out bool reached, ref cost);
                if (complete && reached)
                {
                    if (n == 0) n = 1;
                    else if (n < MaxWaypoints)      // add the exact spot only when the last leg is blocked
                    {
                        int px = n > 1 ? pfPathX[p + n - 2] : e.X;
                        int py = n > 1 ? pfPathY[p + n - 2] : e.Y;
                        cost++;
                        if (!PfLineOpen(px, py, e.SpotX, e.SpotY)) n++;
                    }
                    pfPathX[p + n - 1] = e.SpotX; pfPathY[p + n - 1] = e.SpotY;
                }
                else if (!complete && !settling)    // a point order's exact destination is unreachable
                    e.MoveFlags = (byte)(e.MoveFlags | MvFlagUnreach);
                e.PathLength = (short)n;
                return cost;
            }

            if (mode != MvModeEntity) return cost;
            if (!MvTargetShape(e.MoveTarget, out int x0, out int y0, out int x1, out int y1,
                               out int radius, out bool isUnit)) return cost;

            if (isUnit)
            {
                int ttx = SpaceRtsFx.ToTile(x0), tty = SpaceRtsFx.ToTile(y0);
                cost += MvCheb(ux, uy, ttx, tty) / 2;
                // Chasing a unit whose tile is in clear line runs as a direct chase, updated to
                // the target's position every step.
                if (Grid.IsOpen(ttx, tty) && (usuri == tty * mvW + ttx
                        || (Grid.RayOpen(ux, uy, ttx, tty) && PfLineOpen(e.X, e.Y, x0, y0))))
                { pfPathX[p] = x0; pfPathY[p] = y0; e.PathLength = 1;
                  e.MoveFlags = (byte)(e.MoveFlags | MvFlagDirect); PathDirect++; return cost; }
            }

            // Arrival range for the search: the unit reach plus the target radius, or the move
            // range with a floor of 2304 for rects.
            long reach = isUnit ? MvReach(slot, true) + radius
                                : (e.MoveRange > 2304 ? e.MoveRange : 2304);
            bool ok = PfSearch(usuri, -1, SpaceRtsFx.ToTile(x0), SpaceRtsFx.ToTile(y0),
                               SpaceRtsFx.ToTile(x1), SpaceRtsFx.ToTile(y1),
                               x0, y0, x1, y1, reach * reach, slot, out int endTile, ref cost);
            int outN = PfBuildWaypoints(slot, endTile, out _, ref cost);
            if (!ok) e.MoveFlags = (byte)(e.MoveFlags | MvFlagUnreach);
            e.PathLength = (short)outN;
            // The path's end tile is claimed at once, so other units heading for the same target
            // spread out.
            MvClaim(endTile, slot);             // it is heading there
            return cost;
        }

        static int MvCheb(int ax, int ay, int bx, int by)
        {
            int dx = ax > bx ? ax - bx : bx - ax, dy = ay > by ? ay - by : by - ay;
            return dx > dy ? dx : dy;
        }

        bool MvTargetShape(int id, out int x0, out int y0, out int x1, out int y1,
                           out int radius, out bool isUnit)
        {
            x0 = y0 = x1 = y1 = radius = 0; isUnit = false;
            // A node is a one-tile rect whose corners are inclusive: x1 = x0 + 4095.
            if (TryGetNode(id, out int ni))              // crystal: single tile
            {
                x0 = nodes[ni].TileX * 4096;
                y0 = nodes[ni].TileY * 4096;
                x1 = x0 + 4096 - 1; y1 = y0 + 4096 - 1;
                return true;
            }
            if (!TryGetSlot(id, out int slot)) return false;
            ref SpaceRtsEntity e = ref entities[slot];
            if (e.Class == SpaceRtsEntityClass.Building)
            {
                int fp = SpaceRtsSimStats.Building(e.Faction, e.Building).Footprint * 4096;
                x0 = e.TileX * 4096; y0 = e.TileY * 4096;
                x1 = x0 + fp - 1; y1 = y0 + fp - 1;
                return true;
            }
            // A unit target is a point rect at its centre with its radius carried separately.
            x0 = x1 = e.X; y0 = y1 = e.Y;               // mover goal = current position
            radius = SpaceRtsSimStats.Unit(e.Faction, e.Unit).Radius * 256;
            isUnit = true;
            return true;
        }

        /// <summary>
        /// Distance from a point to a target's SURFACE: the nearest-point distance to the rect,
        /// minus the target's radius for units; never below zero.
        /// </summary>
        static int MvEdge(int px, int py, int x0, int y0, int x1, int y1, int radius)
        {
            long gx = px < x0 ? x0 - px : px > x1 ? px - x1 : 0;
            long gy = py < y0 ? y0 - py : py > y1 ? py - y1 : 0;
            // Uses 64-bit gaps before the integer square root, then subtracts the radius.
            int d = (int)SpaceRtsFx.ISqrt(gx * gx + gy * gy) - radius;
            return d <= 0 ? 0 : d;
        }

        int MvReach(int slot, bool isUnit)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            // Unit targets add the mover's radius plus 512; rect targets use 5 px. The move range
            // raises this floor, and 256 of padding is added on top.
            int zone = isUnit ? SpaceRtsSimStats.Unit(e.Faction, e.Unit).Radius * 256 + MvRestTotalCap
                              : 1280;   // 5 px for rect targets
            return (e.MoveRange > zone ? e.MoveRange : zone) + MvRestPad;
        }

        // -------------------------------------------------------------- integration

        void MvStep(int s)
        {
            ref SpaceRtsEntity e = ref entities[s];
            int mode = MvMode(e);
            if (!MvIsWalking(e))
            {
                e.VelX = 0; e.VelY = 0;
                if (e.State == SpaceRtsEntityState.Moving) e.State = SpaceRtsEntityState.Idle;
                // Every fourth tick (staggered by slot), an arrived entity move checks whether its
                // target drifted more than a quarter tile out of reach and starts again if so.
                if (mode == MvModeEntity && MvGetStatus(e) == SpaceRtsMoveStatus.Arrived
                    && (tick + s) % 4 == 0
                    && MvTargetShape(e.MoveTarget, out int x0, out int y0, out int x1, out int y1,
                                     out int radius, out bool isUnit)
                    && MvEdge(e.X, e.Y, x0, y0, x1, y1, radius) > MvReach(s, isUnit) + MvRearrive)
                {
                    // The target drifted out of range: go again.
                    MvSetStatus(ref e, SpaceRtsMoveStatus.Moving); MvResetPath(s); MvRequestPath(s);
                }
                return;
            }
            e.State = SpaceRtsEntityState.Moving;
            // Waiting for a path: the unit stands still this tick.
            if ((e.MoveFlags & MvFlagPending) != 0) { e.VelX = 0; e.VelY = 0; return; }

            bool settling = (e.MoveFlags & MvFlagSettle) != 0;
            int speed = SpaceRtsSimStats.Unit(e.Faction, e.Unit).Speed;
            int b = s * MaxWaypoints;
            int tx = 0, ty = 0;
            bool arrivedTarget = false;
            int ux = SpaceRtsFx.ToTile(e.X), uy = SpaceRtsFx.ToTile(e.Y);

            if (!settling && mode == MvModeEntity)
            {
                if (!MvTargetShape(e.MoveTarget, out int x0, out int y0, out int x1, out int y1,
                                   out int radius, out bool isUnit))
                { MvFinish(s, SpaceRtsMoveStatus.Unreachable); return; }
                // Entity moves end as soon as the target's surface is in reach, even mid-path.
                if (MvEdge(e.X, e.Y, x0, y0, x1, y1, radius) <= MvReach(s, isUnit))
                { MvFinish(s, SpaceRtsMoveStatus.Arrived); return; }
                e.GoalX = (x0 + x1) / 2; e.GoalY = (y0 + y1) / 2;

                int ctx = SpaceRtsFx.ToTile(x0), cty = SpaceRtsFx.ToTile(y0);
                // In a direct chase the last waypoint follows the target. Every 6 ticks the line
                // is rechecked, and a blocked line falls back to a real path.
                if ((e.MoveFlags & MvFlagDirect) != 0)
                {
                    if (e.PathLength > 0)
                    {
                        pfPathX[b + e.PathLength - 1] = x0;
                        pfPathY[b + e.PathLength - 1] = y0;
                    }
                    if ((tick + s) % MvChaseCheck == 0 && (ux != ctx || uy != cty)
                        && (!Grid.IsOpen(ctx, cty) || !Grid.RayOpen(ux, uy, ctx, cty)
                            || !PfLineOpen(e.X, e.Y, x0, y0)))
                        MvRequestPath(s);
                }
                else if (isUnit && e.PathLength > 0 && (tick + s) % 12 == 0)
                {
                    int et = b + e.PathLength - 1;
                    int endTx = SpaceRtsFx.ToTile(pfPathX[et]), endTy = SpaceRtsFx.ToTile(pfPathY[et]);
                    if (MvCheb(endTx, endTy, ctx, cty) >= 2 || (Grid.IsOpen(ctx, cty)
                        && Grid.RayOpen(ux, uy, ctx, cty) && PfLineOpen(e.X, e.Y, x0, y0)))
                        MvRequestPath(s);
                }
                if (e.PathIndex >= e.PathLength)
                {
                    if ((e.MoveFlags & MvFlagUnreach) != 0)
                    { MvFinish(s, SpaceRtsMoveStatus.Unreachable); return; }
                    arrivedTarget = true;
                    // With the path used up, the unit steers to the nearest point of the target
                    // rect, which for a unit target is its centre.
                    tx = e.X < x0 ? x0 : (e.X > x1 ? x1 : e.X);   // rect clamp: buildings
                    ty = e.Y < y0 ? y0 : (e.Y > y1 ? y1 : e.Y);   // are steered around
                }
            }
            if (!arrivedTarget)
            {
                if (e.PathIndex >= e.PathLength)
                {
                    // A used-up path that is done, or belongs to a settle, finishes; otherwise the
                    // move repaths, at most eight times.
                    if (MvPointDone(e) || settling)
                    { MvFinish(s, (e.MoveFlags & MvFlagUnreach) != 0 ? SpaceRtsMoveStatus.Unreachable : SpaceRtsMoveStatus.Arrived); return; }
                    if ((e.MoveFlags & MvFlagUnreach) != 0)
                    {
                        MvFinish(s, SpaceRtsMoveStatus.Unreachable);
                        return;
                    }
                    if (++e.RepathTicks > MvMaxRepaths) { StuckRescues++; MvFinish(s, SpaceRtsMoveStatus.Unreachable); return; }
                    e.VelX = 0; e.VelY = 0;
                    MvRequestPath(s);
                    return;
                }
                tx = pfPathX[b + e.PathIndex]; ty = pfPathY[b + e.PathIndex];
            }

            int curDist = SpaceRtsFx.Dist(e.X, e.Y, tx, ty);
            int restDist = speed > MvRestTotalCap ? speed : MvRestTotalCap;
            // Waypoints within max(speed, 512) are skipped, so a unit never stalls on a corner it
            // already overlaps.
            while (!arrivedTarget && e.PathIndex < e.PathLength - 1 && curDist <= restDist)
            {
                e.PathIndex++; e.StuckTicks = 0; e.RepathTicks = 0; mvBest[s] = int.MaxValue;
                tx = pfPathX[b + e.PathIndex]; ty = pfPathY[b + e.PathIndex];
                curDist = SpaceRtsFx.Dist(e.X, e.Y, tx, ty);
            }

            bool directSeg = (e.MoveFlags & MvFlagDirect) != 0;
            bool noProgress = false;
            if (!directSeg)
            {
                // Progress counts only when the distance to the waypoint beats the best so far by
                // 64; anything less adds a stuck tick.
                if (mvBest[s] == int.MaxValue) mvBest[s] = curDist;
                else if (curDist + MvProgressEps < mvBest[s]) { mvBest[s] = curDist; e.StuckTicks = 0; }
                else if (e.StuckTicks < short.MaxValue) { e.StuckTicks += 1; noProgress = true; }
            }
            bool lastSeg = arrivedTarget || e.PathIndex >= e.PathLength - 1;
            // The last segment shortens the step to the remaining distance so the unit lands on
            // its target and does not overshoot.
            int step = lastSeg && curDist < speed ? curDist : speed;
            int dx = tx - e.X, dy = ty - e.Y, stepX = 0, stepY = 0;
            if (curDist > 0) { stepX = (int)((long)dx * step / curDist); stepY = (int)((long)dy * step / curDist); }
            int ox = e.X, oy = e.Y;
            MvMoveWithWalls(s, stepX, stepY);
            if (directSeg)
            {
                // A direct chase judges progress by how much of the step was actually travelled:
                // at least half, measured by the dot product.
                long travel = (long)(e.X - ox) * stepX + (long)(e.Y - oy) * stepY;
                if (step > 0 && travel * 2 >= (long)step * step)
                    e.StuckTicks = 0;
                else if (e.StuckTicks < short.MaxValue)
                { e.StuckTicks += 1; noProgress = true; }
            }
            // VelX and VelY keep the intended step; separation pushes applied later are not
            // reflected in them.
            e.VelX = stepX; e.VelY = stepY;  // displayed velocity EXCLUDES separation pushes

            // Facing is only updated while more than 512 away, so units do not spin as they settle
            // onto a point.
            if (curDist > MvRestTotalCap) e.Facing = (byte)MvFacing(dx, dy, e.Facing);

            // Segment completion, after the move.
            if (!arrivedTarget && lastSeg)
            {
                if (settling || mode == MvModePoint)
                {
                    if (MvPointDone(e))
                    { MvFinish(s, settling || (e.MoveFlags & MvFlagUnreach) == 0 ? SpaceRtsMoveStatus.Arrived : SpaceRtsMoveStatus.Unreachable); return; }
                }
                // The final waypoint is passed once within one pixel.
                if (SpaceRtsFx.DistSq(e.X, e.Y, tx, ty) <= 256L * 256) e.PathIndex++;
            }
            if (e.StuckTicks >= MvWatchdog)
            {            // no-progress rescue
                StuckRescues++;
                long near = 8192;
                // After 200 stuck ticks a point move within two tiles of its spot counts as
                // arrived, anything else as unreachable.
                bool hereEnough = mode == MvModePoint
                                  && SpaceRtsFx.DistSq(e.X, e.Y, e.SpotX, e.SpotY) <= near * near;
                MvFinish(s, hereEnough && (e.MoveFlags & MvFlagUnreach) == 0 ? SpaceRtsMoveStatus.Arrived : SpaceRtsMoveStatus.Unreachable);
                return;
            }
            if (noProgress && e.StuckTicks % MvRepathStuck == 0)
            {
                long near = 8192;
                // From 32 stuck ticks a point or settle walker near its spot picks a new spot
                // rather than repathing to the same one.
                if ((settling || mode == MvModePoint) && e.StuckTicks >= MvRepickStuck
                    && SpaceRtsFx.DistSq(e.X, e.Y, e.SpotX, e.SpotY) <= near * near)
                { MvRepick(s); return; }         // close enough: take a new spot, not a retry
                if (arrivedTarget && (e.MoveFlags & MvFlagUnreach) != 0)
                { MvFinish(s, SpaceRtsMoveStatus.Unreachable); return; }
                // Eight failed repaths end the move: as unreachable for an entity move, otherwise
                // by the flag.
                if (++e.RepathTicks > MvMaxRepaths)
                {
                    if (mode == MvModeEntity && !settling)
                    { MvFinish(s, SpaceRtsMoveStatus.Unreachable); return; }
                    StuckRescues++;
                    MvFinish(s, (e.MoveFlags & MvFlagUnreach) != 0 ? SpaceRtsMoveStatus.Unreachable : SpaceRtsMoveStatus.Arrived);
                    return;
                }
                MvRequestPath(s); return;
            }
            if (!arrivedTarget && (e.MoveFlags & MvFlagDirect) == 0
                && (tick + s) % MvSegmentCheck == 0 && e.PathIndex < e.PathLength)
            {
                int from = SpaceRtsFx.ToTile(e.X), fromY = SpaceRtsFx.ToTile(e.Y);
                int nsx = SpaceRtsFx.ToTile(pfPathX[b + e.PathIndex]);
                int nsy = SpaceRtsFx.ToTile(pfPathY[b + e.PathIndex]);
                // Every 8 ticks the line to the next waypoint is rechecked; a blocked line
                // requests a new path.
                if ((from != nsx || fromY != nsy) && (!Grid.RayOpen(from, fromY, nsx, nsy)
                        || (Grid.IsOpen(from, fromY) && !PfLineOpen(e.X, e.Y,
                            pfPathX[b + e.PathIndex], pfPathY[b + e.PathIndex])))) MvRequestPath(s);
            }
        }

        /// <summary>
        /// Facing while moving: keep the current facing while the travel direction stays within
        /// about 30 degrees of it (cos &gt;= 220/256); otherwise take the travel sector.
        /// </summary>
        static int MvFacing(int dx, int dy, int current)
        {
            int sector = SpaceRtsFx.Facing8(dx, dy, current);
            // Facings above 7 mean none has been set yet, so the travel sector is taken directly.
            if (sector == current || current > 7) return sector;
            long mag = SpaceRtsFx.ISqrt((long)dx * dx + (long)dy * dy);
            // The current facing is kept while the cosine to it is at least 220/256 (about 31
            // degrees).
            if ((long)dx * MvDirX[current] + (long)dy * MvDirY[current] < 220 * mag) return sector;
            return current;
        }

        void MvMoveWithWalls(int s, int vx, int vy)
        {
            ref SpaceRtsEntity e = ref entities[s];
            // Steps are clamped below one tile, so each axis crosses at most one tile boundary per
            // call.
            vx = vx > 4095 ? 4095 : vx < -4095 ? -4095 : vx;
            vy = vy > 4095 ? 4095 : vy < -4095 ? -4095 : vy;
            int W = mvW * 4096 - 1, H = mvH * 4096 - 1;
            int tx = SpaceRtsFx.ToTile(e.X), ty = SpaceRtsFx.ToTile(e.Y);
            int nx = e.X + vx; nx = nx < 0 ? 0 : nx > W ? W : nx;   // clamp X, re-check TILE
            int ntx = SpaceRtsFx.ToTile(nx);
            if (ntx != tx)
            {
                // X then Y, each checked separately. From an open tile the step must be allowed;
                // from a blocked tile the unit may only move into an open, level-passable tile.
                if (Grid.IsOpen(tx, ty) ? Grid.CanStep(tx, ty, ntx - tx, 0)
                                       : Grid.IsOpen(ntx, ty) && Grid.LevelPassable(tx, ty, ntx, ty))
                    tx = ntx;                           // the enter-guarded X step
                else nx = ntx > tx ? tx * 4096 + 4096 - 1
                                   : tx * 4096;   // clamp to the tile edge
            }
            int ny = e.Y + vy; ny = ny < 0 ? 0 : ny > H ? H : ny;   // clamp Y second, re-check TILE
            int nty = SpaceRtsFx.ToTile(ny);
            if (nty != ty)
            {
                if (Grid.IsOpen(tx, ty) ? Grid.CanStep(tx, ty, 0, nty - ty)
                                       : Grid.IsOpen(tx, nty) && Grid.LevelPassable(tx, ty, tx, nty))
                    ty = nty;
                else ny = nty > ty ? ty * 4096 + 4096 - 1
                                   : ty * 4096;
            }
            // Margins are applied only on open tiles, so a unit stuck inside a blocked tile is not
            // pushed around.
            if (Grid.IsOpen(tx, ty)) MvWallMarginClamp(tx, ty, ref nx, ref ny);
            e.X = nx; e.Y = ny;
        }

        /// <summary>
        /// Stop 1/4 tile before a blocked edge, and keep 1/4 tile off blocked diagonal
        /// corners.
        /// </summary>
        void MvWallMarginClamp(int tx, int ty, ref int x, ref int y)
        {
            int x0 = tx * 4096, y0 = ty * 4096;
            int x1 = x0 + 4096 - 1, y1 = y0 + 4096 - 1;
            int margin = MvWallMargin;
            bool west = !Grid.CanStep(tx, ty, -1, 0), east = !Grid.CanStep(tx, ty, 1, 0);
            bool north = !Grid.CanStep(tx, ty, 0, -1), south = !Grid.CanStep(tx, ty, 0, 1);
            // Blocked sides push the point a quarter tile off that edge.
            if (west && x < x0 + margin) x = x0 + margin;
            if (east && x > x1 - margin) x = x1 - margin;
            if (north && y < y0 + margin) y = y0 + margin;
            if (south && y > y1 - margin) y = y1 - margin;
            // Corners are only clamped where both adjoining sides are open, since blocked sides
            // are already handled by the edge margins.
            if (!west && !north) MvCornerClamp(tx, ty, -1, -1, x0, y0, ref x, ref y);
            if (!east && !north) MvCornerClamp(tx, ty, 1, -1, x1 + 1, y0, ref x, ref y);
            if (!west && !south) MvCornerClamp(tx, ty, -1, 1, x0, y1 + 1, ref x, ref y);
            if (!east && !south) MvCornerClamp(tx, ty, 1, 1, x1 + 1, y1 + 1, ref x, ref y);
        }

        void MvCornerClamp(int tx, int ty, int dx, int dy, int cx, int cy, ref int x, ref int y)
        {
            // The diagonal neighbour's passability decides, including the level step to it.
            int dstx = tx + dx, dsty = ty + dy;
            if (Grid.IsOpen(dstx, dsty) && Grid.LevelPassable(tx, ty, dstx, dsty)) return;
            long ox = x - cx, oy = y - cy, margin = MvWallMargin;
            long d2 = ox * ox + oy * oy;
            // Points a quarter tile or more from the blocked corner are left alone.
            if (d2 >= margin * margin) return;
            // Exactly on the corner, the push heads diagonally back into the tile.
            if (d2 == 0) { ox = -dx; oy = -dy; d2 = 2; }
            long d = SpaceRtsFx.ISqrt(d2);
            if (d == 0) d = 1;
            // The point is pushed out to the quarter-tile circle around the corner, then clamped
            // back into the tile.
            x = (int)(cx + ox * margin / d); y = (int)(cy + oy * margin / d);
            int x0 = tx * 4096, y0 = ty * 4096;
            x = x < x0 ? x0 : (x > x0 + 4096 - 1 ? x0 + 4096 - 1 : x);
            y = y < y0 ? y0 : (y > y0 + 4096 - 1 ? y0 + 4096 - 1 : y);
        }

        void MvClampToMap(ref int x, ref int y)
        {
            int W = mvW * 4096 - 1, H = mvH * 4096 - 1;
            x = x < 0 ? 0 : x > W ? W : x;
            y = y < 0 ? 0 : y > H ? H : y;
        }

        // -------------------------------------------------------------- separation

        void MvSeparate()
        {
            for (int i = 0; i < mvBucketHead.Length; i++) mvBucketHead[i] = -1;
            // Built in reverse slot order so each bucket's list comes out in ascending slot order.
            for (int s = highWater - 1; s >= 0; s--)     // reverse so a bucket list is ascending by slot
            {
                if (entities[s].Id == 0 || entities[s].Class != SpaceRtsEntityClass.Unit) continue;
                int b = (entities[s].Y >> MvBucketShift) * mvBucketW + (entities[s].X >> MvBucketShift);
                mvBucketNext[s] = mvBucketHead[b]; mvBucketHead[b] = s;
            }
            for (int i = 0; i < highWater; i++)
            {
                if (entities[i].Id == 0 || entities[i].Class != SpaceRtsEntityClass.Unit) continue;
                int bx = entities[i].X >> MvBucketShift, by = entities[i].Y >> MvBucketShift;
                for (int by2 = by - 1; by2 <= by + 1; by2++)
                    for (int bx2 = bx - 1; bx2 <= bx + 1; bx2++)
                    {
                        if (bx2 < 0 || by2 < 0 || bx2 >= mvBucketW || by2 >= mvBucketH) continue;
                        int j = mvBucketHead[by2 * mvBucketW + bx2];
                        // Each pair is handled once, by its lower slot, across the 3 x 3 buckets
                        // around it.
                        while (j >= 0) { if (j > i) MvPair(i, j); j = mvBucketNext[j]; }
                    }
            }
            for (int s = 0; s < highWater; s++)
            {
                int dx = mvPushX[s], dy = mvPushY[s];
                if (dx == 0 && dy == 0) continue;
                mvPushX[s] = 0; mvPushY[s] = 0;
                if (!MvIsUnit(s)) continue;
                ref SpaceRtsEntity e = ref entities[s];
                // Summed pushes are capped at 3/4 of speed for walkers and 512 for resting units,
                // so crowds cannot launch a unit.
                long cap = MvIsWalking(e) ? SpaceRtsSimStats.Unit(e.Faction, e.Unit).Speed * 3 / 4 : MvRestTotalCap;
                long mag = SpaceRtsFx.ISqrt((long)dx * dx + (long)dy * dy);
                // Capping scales both axes together, keeping the push direction.
                if (mag > cap) { dx = (int)(dx * cap / mag); dy = (int)(dy * cap / mag); }
                MvMoveWithWalls(s, dx, dy);
            }
        }

        void MvPair(int a, int b)
        {
            ref SpaceRtsEntity A = ref entities[a];
            ref SpaceRtsEntity B = ref entities[b];
            bool aw = MvIsWalking(A), bw = MvIsWalking(B);
            int ar = SpaceRtsSimStats.Unit(A.Faction, A.Unit).Radius * 256;
            int br = SpaceRtsSimStats.Unit(B.Faction, B.Unit).Radius * 256;
            // Two resting units keep an extra quarter-pixel pad between their circles.
            int sep = ar + br + (!aw && !bw ? MvRestPad : 0);
            long dx = B.X - A.X, dy = B.Y - A.Y;
            long d2 = dx * dx + dy * dy;
            if (d2 >= (long)sep * sep) return;
            int dist = (int)SpaceRtsFx.ISqrt(d2), nx, ny;
            // Exactly stacked units get a push direction picked from their slots, so they separate
            // the same way every run.
            if (dist == 0)
            {
                int sec = (a * 5 + b * 3) & 7;
                nx = MvDirX[sec]; ny = MvDirY[sec];
            }
            else { nx = (int)(dx * 256 / dist); ny = (int)(dy * 256 / dist); }
            int overlap = sep - dist;
            if (!aw && !bw)
            {
                // Resting pairs ignore overlaps of 64 or less, then push each apart by half the
                // overlap, capped at 256.
                if (overlap <= MvRestDeadzone) return;
                int splash = overlap / 2 < MvRestPushCap ? overlap / 2 : MvRestPushCap;
                MvPush(a, -nx, -ny, splash); MvPush(b, nx, ny, splash);
            }
            else
            {
                int spa = SpaceRtsSimStats.Unit(A.Faction, A.Unit).Speed;
                int spb = SpaceRtsSimStats.Unit(B.Faction, B.Unit).Speed;
                if (aw && bw)
                {
                    MvPush(a, -nx, -ny, MvMin(overlap / 2, spa / 2));
                    MvPush(b, nx, ny, MvMin(overlap / 2, spb / 2));
                    // Walkers meeting head-on (negative velocity dot product) also shear sideways
                    // by a quarter, so they pass each other.
                    if ((long)A.VelX * B.VelX + (long)A.VelY * B.VelY < 0)  // head-on traffic shears
                    {
                        MvPushDir(a, -A.VelY, A.VelX, MvMin(overlap / 4, spa / 4));
                        MvPushDir(b, -B.VelY, B.VelX, MvMin(overlap / 4, spb / 4));
                    }
                    return;
                }
                int m = aw ? a : b, o = aw ? b : a;     // the still one takes the knock
                int ms = aw ? spa : spb;
                int mx = aw ? nx : -nx, my = aw ? ny : -ny;
                // A walker and a resting enemy push each other equally; neither yields.
                if (A.Owner != B.Owner) { MvPush(o, mx, my, MvMin(overlap / 2, ms / 2)); MvPush(m, -mx, -my, MvMin(overlap / 2, ms / 2)); return; }
                ref SpaceRtsEntity mover = ref entities[m];
                // Between friends, the resting unit takes up to the full overlap.
                int desired = MvMin(overlap, ms);
                MvPush(o, mx, my, desired);
                // If the walker is heading into it, the resting unit also sidesteps perpendicular
                // to the walker's path.
                if ((long)mover.VelX * mx + (long)mover.VelY * my > 0)
                {
                    long cross = (long)mover.VelX * my - (long)mover.VelY * mx;
                    // Which side it steps to follows the walker's heading; a dead-on hit uses the
                    // slot parity.
                    int sign = cross > 0 ? 1 : cross < 0 ? -1 : ((o & 1) == 0 ? 1 : -1);
                    MvPushDir(o, -mover.VelY * sign, mover.VelX * sign, desired / 2);
                }
                // The walker itself gets only a quarter-overlap push back, so it keeps most of its
                // pace.
                MvPush(m, -mx, -my, MvMin(overlap / 4, ms / 4));
            }
        }

        static int MvMin(int a, int b) { return a < b ? a : b; }

        /// <summary>A push is (nx,ny)*amount/256 - the direction rides in 1/256ths.</summary>
        void MvPush(int s, int nx, int ny, int amount)
        {
            // Push directions are in 1/256ths, so (256, 0) with amount 100 adds 100 to x.
            mvPushX[s] += nx * amount / 256; mvPushY[s] += ny * amount / 256;
        }
        void MvPushDir(int s, int dx, int dy, int amount)
        {
            long mag = SpaceRtsFx.ISqrt((long)dx * dx + (long)dy * dy);
            if (mag == 0 || amount <= 0) return;
            mvPushX[s] += (int)((long)dx * amount / mag);
            mvPushY[s] += (int)((long)dy * amount / mag);
        }

        // -------------------------------------------------------------- pathfinding internals

        void MvInitPathfinder()
        {
            pfWidth = Grid.Width;
            pfCount = Grid.Width * Grid.Height;
            pfG = new int[pfCount];
            pfTie = new long[pfCount];
            pfParent = new int[pfCount];
            pfHeur = new int[pfCount];
            pfF = new int[pfCount];
            pfOpenStamp = new int[pfCount];
            pfClosedStamp = new int[pfCount];
            pfHeap = new int[pfCount];
            pfHeapPos = new int[pfCount];
            pfRaw = new int[pfCount];
            pfPathX = new int[MaxEntities * MaxWaypoints];
            pfPathY = new int[MaxEntities * MaxWaypoints];
            pfComp = new int[pfCount];
            // Pathing components are built once here. They join tiles through level-passable
            // steps, unlike level components, which need equal levels.
            PfBuildComponents();
        }

        /// <summary>Connected 4-way components of walkable tiles joined by level-passable steps.</summary>
        void PfBuildComponents()
        {
            for (int i = 0; i < pfCount; i++) pfComp[i] = -1;
            int next = 0;
            for (int start = 0; start < pfCount; start++)
            {
                if (pfComp[start] >= 0 || !Grid.IsWalkableTerrain(start % pfWidth, start / pfWidth)) continue;
                int head = 0, count = 0;
                pfRaw[count++] = start; pfComp[start] = next;
                while (head < count)
                {
                    int cur = pfRaw[head++];
                    int cx = cur % pfWidth, cy = cur / pfWidth;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = cx + PfDx[k], ny = cy + PfDy[k];
                        // Walkable neighbours are joined only when the level change between them
                        // is passable.
                        if (!Grid.IsWalkableTerrain(nx, ny) || !Grid.LevelPassable(cx, cy, nx, ny)) continue;
                        int t = ny * pfWidth + nx;
                        if (pfComp[t] < 0) { pfComp[t] = next; pfRaw[count++] = t; }
                    }
                }
                next++;
            }
        }

        int PfComponent(int tx, int ty)
        {
            if (!Grid.InBounds(tx, ty)) return -1;
            return pfComp[ty * pfWidth + tx];
        }

        /// <summary>Octile distance from a tile to the goal rect (straight 10, diagonal 14).</summary>
        int PfHeuristic(int t, int x0, int y0, int x1, int y1)
        {
            int x = t % pfWidth, y = t / pfWidth;
            int dx = x < x0 ? x0 - x : x > x1 ? x - x1 : 0;
            int dy = y < y0 ? y0 - y : y > y1 ? y - y1 : 0;
            // Octile distance to the rect: dx 3 and dy 5 give 10*5 + 4*3 = 62.
            if (dx <= dy) return PfStraight * dy + (PfDiagonal - PfStraight) * dx;
            return PfStraight * dx + (PfDiagonal - PfStraight) * dy;
        }

        /// <summary>
        /// A* over the tile grid with 8 directions and no corner cutting. Straight step 10,
        /// diagonal 14, octile heuristic to the goal rect. Ties break on the heuristic, then on a
        /// precomputed integer key, then on tile index. All arrays flat, epoch-stamped. An
        /// unreachable goal returns false with the path end at the explored tile nearest the goal.
        /// </summary>
        bool PfSearch(int startTile, int goalTile, int hx0, int hy0, int hx1, int hy1,
                      int gx0, int gy0, int gx1, int gy1, long reachSq,
                      int claimSlot, out int endTile, ref int cost)
        {
            if (pfEpoch == int.MaxValue)
            {   // epoch wrap: reset every stamp before restarting the search
                // On epoch overflow every stamp is zeroed so old stamps cannot match the restarted
                // counter.
                for (int i = 0; i < pfCount; i++) { pfOpenStamp[i] = 0; pfClosedStamp[i] = 0; }
                pfEpoch = 0;
            }
            pfEpoch++;
            PathSearches++;
            pfHeapCount = 0;
            // The tie key's origin is the goal centre in doubled coordinates, so odd-sized rects
            // have integer centres.
            pfTieCx = hx0 + hx1 + 1; pfTieCy = hy0 + hy1 + 1;   // doubled centers; key origin
            pfOpenStamp[startTile] = pfEpoch; pfTie[startTile] = 0;
            pfG[startTile] = 0; pfParent[startTile] = -1;
            pfHeur[startTile] = PfHeuristic(startTile, hx0, hy0, hx1, hy1);
            pfF[startTile] = pfHeur[startTile];
            PfPush(startTile);

            int bestH = pfHeur[startTile], bestTie = 0;
            int bestNear = startTile;                   // nearest-to-goal explored tile
            int expanded = 0, nearExp = 0, nearTile = -1;
            while (pfHeapCount > 0)
            {
                int cur = PfPop();
                pfClosedStamp[cur] = pfEpoch; expanded++;
                int cx = cur % pfWidth, cy = cur / pfWidth;
                // Point searches stop at the goal tile; entity searches stop at any tile whose
                // centre lies within reach of the goal rect.
                if (goalTile >= 0 ? cur == goalTile : PfInReach(cx, cy, gx0, gy0, gx1, gy1, reachSq))
                {   // an in-reach tile claimed by another unit is only a fallback: keep
                    // searching a little longer for a free one.
                    if (goalTile >= 0 || claimSlot < 0 || cur == startTile || !MvClaimedByOther(cur, claimSlot))
                    { endTile = cur; cost += expanded; PathExpansions += expanded; return true; }
                    // The first in-reach tile that another unit has claimed is kept as a fallback
                    // while the search continues.
                    if (nearTile < 0) { nearTile = cur; nearExp = expanded; }
                }
                // After 64 more expansions without a free in-reach tile, the fallback is taken.
                if (nearTile >= 0 && expanded - nearExp > PfClaimedSlack) break; // served out the grace
                // Tracks the explored tile nearest the goal by heuristic, then lowest cost, as the
                // end of a partial path.
                if (pfHeur[cur] < bestH || (pfHeur[cur] == bestH && pfG[cur] < bestTie))
                { bestNear = cur; bestH = pfHeur[cur]; bestTie = pfG[cur]; }
                for (int k = 0; k < 8; k++)
                {
                    int ddx = PfDx[k], ddy = PfDy[k];
                    if (!Grid.CanStep(cx, cy, ddx, ddy)) continue;          // enter-guarded + corner cut
                    int ni = cur + ddy * pfWidth + ddx;
                    if (pfClosedStamp[ni] == pfEpoch) continue;
                    int cand = pfG[cur] + (k < 4 ? PfStraight : PfDiagonal);
                    if (pfOpenStamp[ni] != pfEpoch)
                    {
                        pfOpenStamp[ni] = pfEpoch; pfTie[ni] = PfTieKey(ni);
                        pfG[ni] = cand; pfParent[ni] = cur;
                        pfHeur[ni] = PfHeuristic(ni, hx0, hy0, hx1, hy1);
                        pfF[ni] = cand + pfHeur[ni];
                        PfPush(ni);
                    }
                    else if (cand == pfG[ni] && pfTie[cur] < pfTie[pfParent[ni]])
                        pfParent[ni] = cur;                                 // lowest key wins the parent
                    else if (cand < pfG[ni])
                    { pfG[ni] = cand; pfParent[ni] = cur; pfF[ni] = cand + pfHeur[ni]; PfSiftUp(pfHeapPos[ni]); }
                }
            }
            cost += expanded; PathExpansions += expanded;
            // A claimed end still counts as success; the caller claims it as its own.
            if (nearTile >= 0) { endTile = nearTile; return true; }  // contested end: take it anyway
            endTile = bestNear;             // unreachable goal: path to nearest-to-end instead
            return false;
        }

        /// <summary>Integer tie key for a tile, relative to the doubled goal centre: squared
        /// distance first, then a cross product against the direction to the map corner, then
        /// the sign of the matching dot product.</summary>
        long PfTieKey(int t)
        {
            int x = 2 * (t % pfWidth) + 1, y = 2 * (t / pfWidth) + 1;
            long dx = x - pfTieCx, dy = y - pfTieCy;
            long dox = pfWidth - pfTieCx, doy = pfCount / pfWidth - pfTieCy;
            long cross, dot;
            if (dox == 0 && doy == 0) { cross = 2 * dx * dy; dot = dx * dx - dy * dy; }
            else { cross = dox * dy - doy * dx; long nt = dox * dx + doy * dy; dot = nt < 0 ? -1 : nt > 0 ? 1 : 0; }
            // Packs squared distance into the top bits, the cross product (offset by 2^19) in the
            // middle and the dot sign (offset by 2^20) at the bottom. Nearer tiles always sort
            // first.
            return dx * dx + dy * dy << 42 | (cross + (1L << 19)) << 21 | (dot + (1L << 20));
        }

        /// <summary>Stopping point: the tile centre lies within reach of the goal rect.</summary>
        static bool PfInReach(int tx, int ty, int x0, int y0, int x1, int y1, long reachSq)
        {
            int px = SpaceRtsFx.TileCentre(tx), py = SpaceRtsFx.TileCentre(ty);
            long ex = px < x0 ? x0 - px : px > x1 ? px - x1 : 0;
            long ey = py < y0 ? y0 - py : py > y1 ? py - y1 : 0;
            // Measured from the tile centre to the rect, squared so no root is needed.
            return ex * ex + ey * ey <= reachSq;
        }

        bool PfLess(int a, int b)   // f, then heuristic, then tie key, then tile index
        {
            // Ordering: f first, then heuristic, then tie key, then tile index, so the heap pops a
            // unique tile every time.
            if (pfF[a] != pfF[b]) return pfF[a] < pfF[b];
            if (pfHeur[a] != pfHeur[b]) return pfHeur[a] < pfHeur[b];
            if (pfTie[a] != pfTie[b]) return pfTie[a] < pfTie[b];
            return a < b;
        }

        void PfPush(int n)
        {
            pfHeap[pfHeapCount] = n; pfHeapPos[n] = pfHeapCount; pfHeapCount++;
            PfSiftUp(pfHeapCount - 1);
        }

        int PfPop()
        {
            int top = pfHeap[0];
            pfHeapCount--;
            if (pfHeapCount > 0)
            {
                // The last element moves to the root and sifts down.
                pfHeap[0] = pfHeap[pfHeapCount]; pfHeapPos[pfHeap[0]] = 0;
                PfSiftDown(0);
            }
            return top;
        }

        void PfSiftUp(int i)
        {
            int n = pfHeap[i];
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                if (!PfLess(n, pfHeap[parent])) break;
                pfHeap[i] = pfHeap[parent]; pfHeapPos[pfHeap[i]] = i; i = parent;
            }
            pfHeap[i] = n; pfHeapPos[n] = i;
        }

        void PfSiftDown(int i)
        {
            int n = pfHeap[i];
            while (true)
            {
                int child = 2 * i + 1;
                if (child >= pfHeapCount) break;
                if (child + 1 < pfHeapCount && PfLess(pfHeap[child + 1], pfHeap[child])) child++;
                if (!PfLess(pfHeap[child], n)) break;
                pfHeap[i] = pfHeap[child]; pfHeapPos[pfHeap[i]] = i; i = child;
            }
            pfHeap[i] = n; pfHeapPos[n] = i;
        }

        /// <summary>
        /// Walk the parent chain from the end tile, reverse it, then smooth it by line of sight
        /// and write tile centers after the start tile (cap MaxWaypoints).
        /// </summary>

        int PfBuildWaypoints(int slot, int endTile, out bool reachedEnd, ref int cost)
        {
            int n = 0;
            // The parent chain runs from the end tile back to the start, which has parent -1.
            for (int t = endTile; t >= 0; t = pfParent[t]) pfRaw[n++] = t;
            for (int i = 0, j = n - 1; i < j; i++, j--)     // parent chain is goal-first: reverse
            { int t = pfRaw[i]; pfRaw[i] = pfRaw[j]; pfRaw[j] = t; }

            int outN = 0, anchor = 0, first = slot * MaxWaypoints;
            ref SpaceRtsEntity e = ref entities[slot];
            int utx = SpaceRtsFx.ToTile(e.X), uty = SpaceRtsFx.ToTile(e.Y);
            // The first waypoint gets a body-width check from the unit's exact position only when
            // the path starts on the unit's own open tile.
            bool normalEntry = n > 1 && pfRaw[0] == uty * pfWidth + utx && Grid.IsOpen(utx, uty);
            while (anchor < n - 1 && outN < MaxWaypoints)
            {
                int ax = pfRaw[anchor] % pfWidth, ay = pfRaw[anchor] / pfWidth;
                int anchor2 = anchor + 1;
                // The anchor jumps to the furthest raw tile within 40 that has a clear tile ray,
                // which removes staircase corners.
                for (int v = anchor + 2; v < n && v - anchor <= PfLookahead; v++)
                {
                    int x = pfRaw[v] % pfWidth, ty = pfRaw[v] / pfWidth;
                    cost += 1 + (v - anchor) / 4;
                    if (!Grid.RayOpen(ax, ay, x, ty)) break;
                    anchor2 = v;
                }
                if (outN == 0 & normalEntry)
                    for (; anchor2 > anchor; anchor2--)
                    {
                        cost += 1 + (anchor2 - anchor) / 2;
                        if (PfLineOpen(e.X, e.Y, SpaceRtsFx.TileCentre(pfRaw[anchor2] % pfWidth),
                                                    SpaceRtsFx.TileCentre(pfRaw[anchor2] / pfWidth)))
                            break;
                    }
                pfPathX[first + outN] = SpaceRtsFx.TileCentre(pfRaw[anchor2] % pfWidth);
                pfPathY[first + outN] = SpaceRtsFx.TileCentre(pfRaw[anchor2] / pfWidth);
                outN++;
                anchor = anchor2;
            }
            // Reached only when smoothing consumed the whole raw path before the waypoint cap of
            // 32.
            reachedEnd = anchor >= n - 1;
            return outN;
        }

        /// <summary>
        /// Two parallel ray walks, offset PfLineTol to either side of the segment, must both
        /// pass - a body-width line-of-travel test. Never allocates.
        /// </summary>
        bool PfLineOpen(int x0, int y0, int x1, int y1)
        {
            long dx = x1 - x0, dy = y1 - y0;
            if (dx == 0 && dy == 0) return true;
            long mag = SpaceRtsFx.ISqrt(dx * dx + dy * dy);
            if (mag == 0) mag = 1;
            // A perpendicular offset of 256 units: direction (4096, 0) gives (0, 256).
            int cx = (int)(-dy * PfLineTol / mag), cy = (int)(dx * PfLineTol / mag);
            return PfWalkOpen(x0 + cx, y0 + cy, x1 + cx, y1 + cy)
                && PfWalkOpen(x0 - cx, y0 - cy, x1 - cx, y1 - cy);
        }

        /// <summary>Tile-by-tile ray walk from one fixed-point position to another; every step must be steppable.</summary>
        bool PfWalkOpen(int x0, int y0, int x1, int y1)
        {
            int tx = SpaceRtsFx.ToTile(x0), ty = SpaceRtsFx.ToTile(y0);
            int ex = SpaceRtsFx.ToTile(x1), ey = SpaceRtsFx.ToTile(y1);
            long dx = x1 - x0, dy = y1 - y0;
            int sx = dx < 0 ? -1 : 1, sy = dy < 0 ? -1 : 1;
            long adx = dx < 0 ? -dx : dx, ady = dy < 0 ? -dy : dy;
            // The budget is the Manhattan tile distance; a walk needing more steps is refused.
            int budget = (ex > tx ? ex - tx : tx - ex) + (ey > ty ? ey - ty : ty - ey);
            while (tx != ex || ty != ey)
            {
                if (--budget < 0) return false;                 // runaway guard
                long nx = sx > 0 ? (tx + 1) * 4096L - x0 : x0 - tx * 4096L + 1;
                long ny = sy > 0 ? (ty + 1) * 4096L - y0 : y0 - ty * 4096L + 1;
                int mx, my;
                if (adx == 0) { mx = 0; my = sy; }
                else if (ady == 0) { mx = sx; my = 0; }
                else
                {
                    // The sign of the cross product decides which tile boundary the ray hits
                    // first. Zero steps both axes, a diagonal through the corner.
                    long cross = nx * ady - ny * adx;
                    mx = cross <= 0 ? sx : 0; my = cross >= 0 ? sy : 0;
                }
                // Each step, diagonals included, must pass CanStep, so a ray cannot slip between
                // two blocked corners.
                if (!Grid.CanStep(tx, ty, mx, my)) return false;
                tx += mx; ty += my;
            }
            return true;
        }

        // -------------------------------------------------------------- visibility helpers

        void InitVision()
        {
            circleStart = new int[MaxSightTiles + 2];
            int total = 0;
            // Offsets for each radius are stored back to back, with a final end marker at index
            // MaxSightTiles + 1.
            for (int r = 0; r <= MaxSightTiles; r++) { circleStart[r] = total; total += CircleCount(r); }
            circleStart[MaxSightTiles + 1] = total;
            circleDx = new short[total]; circleDy = new short[total];
            int k = 0;
            for (int r = 0; r <= MaxSightTiles; r++)
            {
                // The r² + r threshold rounds the disc outward: radius 2 includes (2, 1), which
                // has 5 <= 6, but not (2, 2), which has 8.
                int max = r * r + r;
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                        if (dx * dx + dy * dy <= max)
                        { circleDx[k] = (short)dx; circleDy[k] = (short)dy; k++; }
            }
        }

        static int CircleCount(int r)
        {
            // Must match InitVision's test exactly, since the counts size the tables it fills.
            int n = 0, max = r * r + r;
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    if (dx * dx + dy * dy <= max) n++;
            return n;
        }

        /// <summary>
        /// Live sweep result for one entity: any tile of a building's footprint, or the
        /// unit's own tile, currently visible.
        /// </summary>
        bool VisibleNow(int player, int slot)
        {
            ref SpaceRtsEntity e = ref entities[slot];
            byte[] f = vision[player].State;
            int w = Grid.Width;
            if (e.Class == SpaceRtsEntityClass.Unit)
            {
                int tx = SpaceRtsFx.ToTile(e.X), ty = SpaceRtsFx.ToTile(e.Y);
                // A unit is visible when its own tile is; its radius does not widen that.
                return Grid.InBounds(tx, ty) && f[ty * w + tx] == 2;
            }
            int fp = SpaceRtsSimStats.Building(e.Faction, e.Building).Footprint;
            // A building is visible when any footprint tile is.
            for (int y = e.TileY; y < e.TileY + fp; y++)
                for (int x = e.TileX; x < e.TileX + fp; x++)
                    if (Grid.InBounds(x, y) && f[y * w + x] == 2) return true;
            return false;
        }

        // -------------------------------------------------------------- command validation

        /// <summary>
        /// Whether a command may be applied now, and why not. <paramref name="target"/> is the
        /// slot the command acts through: the building for Train and Cancel, the worker for
        /// Build, otherwise 0.
        /// </summary>
        SpaceRtsCommandResult Validate(in SpaceRtsSimCommand c, out int target)
        {
            target = 0;
            // Order sets which error is reported: the match state first, then the player, then the
            // selection, then per-kind checks.
            if (matchOver) return SpaceRtsCommandResult.MatchOver;
            if (c.Player < 0 || c.Player >= Players) return SpaceRtsCommandResult.InvalidPlayer;
            // Surrender needs no selection and is always accepted for a valid player.
            if (c.Kind == SpaceRtsSimCommandKind.Surrender) return SpaceRtsCommandResult.Ok;
            if (c.Ids == null || c.IdCount <= 0) return SpaceRtsCommandResult.NoSelection;
            if (c.IdCount > SpaceRtsSimCommand.MaxIds || c.IdCount > c.Ids.Length) return SpaceRtsCommandResult.TooManyIds;
            ref SpaceRtsPlayerState pl = ref players[c.Player];
            switch (c.Kind)
            {
                case SpaceRtsSimCommandKind.Train:
                case SpaceRtsSimCommandKind.Cancel:
                {
                    // Train and Cancel act only on Ids[0], which must be an own building.
                    if (!TryGetSlot(c.Ids[0], out target) || entities[target].Owner != c.Player) return SpaceRtsCommandResult.InvalidTarget;
                    ref SpaceRtsEntity b = ref entities[target];
                    if (b.Class != SpaceRtsEntityClass.Building) return SpaceRtsCommandResult.WrongKind;
                    if (c.Kind == SpaceRtsSimCommandKind.Cancel)
                        return c.QueueSlot >= b.QueueCount ? SpaceRtsCommandResult.InvalidSlot : SpaceRtsCommandResult.Ok;
                    if (!SpaceRtsSimStats.IsUnit(c.Product) && !SpaceRtsSimStats.IsUpgrade(c.Product)) return SpaceRtsCommandResult.WrongKind;
                    if (SpaceRtsSimStats.ProducedAt(pl.Faction, c.Product) != b.Building) return SpaceRtsCommandResult.WrongKind;
                    if (!b.Complete) return SpaceRtsCommandResult.NotComplete;
                    if (!SpaceRtsSimStats.HasAll(CompleteMask(c.Player), SpaceRtsSimStats.Requires(pl.Faction, c.Product))) return SpaceRtsCommandResult.MissingRequirement;
                    // An upgrade already owned or already queued is refused.
                    if (c.Product == SpaceRtsProduct.UpgradeWeapons && (pl.WeaponsLevel > 0 || pl.ResearchingWeapons)
                        || c.Product == SpaceRtsProduct.UpgradeArmour && (pl.ArmourLevel > 0 || pl.ResearchingArmour)) return SpaceRtsCommandResult.AlreadyResearched;
                    if (b.QueueCount >= QueueSize) return SpaceRtsCommandResult.QueueFull;
                    if (pl.Crystals < SpaceRtsSimStats.Cost(pl.Faction, c.Product)) return SpaceRtsCommandResult.NotEnoughCrystals;
                    // Supply is checked against SupplyUsed, which counts queued units, so queues
                    // cannot overcommit the cap.
                    if (SpaceRtsSimStats.IsUnit(c.Product)
                        && pl.SupplyUsed + SpaceRtsSimStats.Unit(pl.Faction, SpaceRtsSimStats.UnitOf(c.Product)).Supply > pl.SupplyCap) return SpaceRtsCommandResult.SupplyCapped;
                    return SpaceRtsCommandResult.Ok;
                }
                case SpaceRtsSimCommandKind.Build:
                {
                    if (!TryGetSlot(c.Ids[0], out target) || entities[target].Owner != c.Player) return SpaceRtsCommandResult.InvalidTarget;
                    if (!Eligible(in c, target)) return SpaceRtsCommandResult.WrongKind;
                    // The kind must fall between HQ and Turret in the enum.
                    if (c.Building < SpaceRtsBuildingKind.HQ || c.Building > SpaceRtsBuildingKind.Turret) return SpaceRtsCommandResult.WrongKind;
                    SpaceRtsBuildingStats st = SpaceRtsSimStats.Building(pl.Faction, c.Building);
                    if (!SpaceRtsSimStats.HasAll(CompleteMask(c.Player), st.Requires)) return SpaceRtsCommandResult.MissingRequirement;
                    if (pl.Crystals < st.Cost) return SpaceRtsCommandResult.NotEnoughCrystals;
                    // The placement result is returned as-is, so its own reasons reach the caller.
                    return Grid.CanPlace(c.Building, st.Footprint, c.TileX, c.TileY);
                }
                case SpaceRtsSimCommandKind.Attack:
                    if (!CanTarget(c.Player, c.TargetId)) return SpaceRtsCommandResult.InvalidTarget;
                    break;
                case SpaceRtsSimCommandKind.Gather:
                    if (TryGetNode(c.TargetId, out int ni))
                    {
                        // Empty nodes are refused; a non-node target must be the player's own
                        // complete HQ.
                        if (nodes[ni].Amount <= 0) return SpaceRtsCommandResult.InvalidTarget;
                    }
                    else if (!TryGetSlot(c.TargetId, out int hq) || entities[hq].Owner != c.Player
                             || entities[hq].Building != SpaceRtsBuildingKind.HQ || entities[hq].Class != SpaceRtsEntityClass.Building
                             || !entities[hq].Complete) return SpaceRtsCommandResult.InvalidTarget;
                    break;
                case SpaceRtsSimCommandKind.Repair:
                    if (!TryGetSlot(c.TargetId, out int site) || entities[site].Owner != c.Player
                        || entities[site].Class != SpaceRtsEntityClass.Building) return SpaceRtsCommandResult.InvalidTarget;
                    // A complete building at full Hp gives nothing to do; an unfinished one can
                    // always be worked.
                    if (entities[site].Complete && entities[site].Hp >= entities[site].MaxHp) return SpaceRtsCommandResult.NothingToDo;
                    break;
                case SpaceRtsSimCommandKind.Move:
                case SpaceRtsSimCommandKind.AttackMove:
                case SpaceRtsSimCommandKind.Rally:
                    if (!InMap(c.X, c.Y)) return SpaceRtsCommandResult.OutOfMap;
                    break;
                case SpaceRtsSimCommandKind.Stop:
                    break;
                default:
                    return SpaceRtsCommandResult.NotImplemented;
            }
            // A command for a list needs at least one of its own ids able to obey.
            for (int i = 0; i < c.IdCount; i++)
                if (TryGetSlot(c.Ids[i], out int s) && entities[s].Owner == c.Player && Eligible(in c, s)) return SpaceRtsCommandResult.Ok;
            return SpaceRtsCommandResult.WrongKind;
        }

        public bool CanTarget(int player, int targetId)
        {
            // The target must be live, owned by someone else, and visible now or remembered as a
            // seen building.
            return player >= 0 && player < Players && TryGetSlot(targetId, out int s)
                   && entities[s].Owner != player && IsTargetVisible(player, s);
        }
    }
}
