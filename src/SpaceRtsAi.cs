using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Built-in opponent for map duels. It reads only its own sim state and
    /// its own vision, and it acts only through <see cref="SpaceRtsSim.Issue"/>,
    /// the same door humans use. It is tick-driven and seeded, so the same
    /// seed produces the same duel.
    ///
    /// Three levels are built from the same method:
    /// <list type="bullet">
    /// <item>Easy - slow thinking, few workers, a small and late first
    ///   wave, and an army cap that grows slowly. No scouting, upgrades,
    ///   micro, staging or retreat.</item>
    /// <item>Normal - a balanced economy, a scout, upgrades, focus fire
    ///   every other think, staging and retreat.</item>
    /// <item>Hard - the fastest thinking, the most workers, bigger waves
    ///   and focus fire every think. Its second plan opens with an early
    ///   raid.</item>
    /// </list>
    /// </summary>
    public sealed partial class SpaceRtsAi
    {
        public const int PhaseBuildUp = 0;
        public const int PhaseStaging = 1;
        public const int PhaseAssault = 2;
        public const int PhaseRetreat = 3;

        /// <summary>The plan that gives a rival the easy opener and its
        /// small first wave.</summary>
        public const int PlanShareware = 2;

        public readonly int Player;
        public int Phase { get; private set; }
        public readonly SpaceRtsAiDifficulty Difficulty;
        public int WavesSent { get; private set; }
        public int RejectedCommands { get; private set; }
        public int CommandsIssued { get; private set; }
        public int Thinks { get; private set; }
        public bool Defending { get; private set; }
        public bool Surrendered { get; private set; }
        public int LastRejected { get; private set; }

        /// <summary>Which of the level's personalities this rival plays.
        /// Hard is always plan 0. Easy and Normal pick plan 0 or 1 from the
        /// seed, and <see cref="SharewarePlan"/> switches to plan 2.</summary>
        public int Plan { get; private set; }

        public int RaidsSent { get; private set; }

        /// <summary>Switches the rival to the easy opener, the smaller first
        /// wave and the easy raid timing.</summary>
        public bool SharewarePlan
        {
            get { return Plan == PlanShareware; }
            set
            {
                // The switch is one-way: false is ignored, and setting true again changes nothing.
                if (!value || Plan == PlanShareware)
                    return;
                Plan = PlanShareware;
                // The whole pacing switches: the opener, the first wave
                // and the raid all take this personality's values.
                steps = EasySteps;
                // This replaces the wave tick rather than adding to it: 6000 plus 0 to 199 ticks.
                // The raid opens 3000 to 3599 ticks in.
                firstWaveTick = 6000 + waveJitter / 4;
                firstWaveSupply = 4;
                raidTick = 3000 + raidJitter;
                raidSupply = 2;
            }
        }

        /// <summary>The human's opening-crystal bonus per level. Only Easy
        /// gives one; Normal and up are true mirrors.</summary>
        public static int HumanStartBonus(SpaceRtsAiDifficulty difficulty)
        {
            return difficulty == SpaceRtsAiDifficulty.Easy ? 150 : 0;
        }

        /// <summary>The army cap's growth: the base, the step length in ticks
        /// and the tick it starts growing from.</summary>
        int armyCapBase;
        int armyCapStepTicks;
        int armyCapFromTick;

        /// <summary>The level's opening plan.</summary>
        Step[] steps;
        int raidTick;
        int raidSupply;
        int raidJitter;
        int waveJitter;
        int armyCapMax;

        /// <summary>The opponent's personality, set in the constructor:
        /// think cadence, economy, wave timing and size, scouting, upgrades
        /// and micro.</summary>
        int thinkInterval;
        int thinkOffset;
        int actionsPerThink;
        int workerCap;
        int lateTick;
        int firstWaveTick;
        int firstWaveSupply;
        int waveGrowth;
        int waveMaxSupply;
        int scoutTick;
        bool upgrades;
        int focusEvery;
        bool siegeMicro;
        bool retreatEnabled;
        bool staging;
        int reinforceGroup;
        int queueDepth;
        int supplyMargin;

        readonly SpaceRtsSim sim;
        readonly int enemy;
        readonly SpaceRtsFaction faction;
        readonly SpaceRtsSimGrid grid;
        SpaceRtsRng rng;
        readonly int flip;
        readonly int w, h;
        // BFS walk-distance fields (obstacle detours count, unlike Chebyshev
        // distance): from my spawn and from the enemy spawn. Sized w*h.
        readonly int[] distHome, distEnemy;
        readonly int homeTx, homeTy, enemyTx, enemyTy;
        readonly int enemyRingTile;
        /// <summary>
        /// Starting far in the past keeps the first build from waiting out a gap.
        /// </summary>
        int lastBuildTick = -1000000;
        int mainHq = -1;
        int rallyTile;
        int lastAttackX, lastAttackY, lastAttackTick = -100000;
        int lastEnemyArmyTick = -1000000;

        // ---- Memory and plan state ------------------------------------------
        const int MaxE = 320;
        const SpaceRtsBuildingKind HQ = SpaceRtsBuildingKind.HQ, Sup = SpaceRtsBuildingKind.Supply, Bar = SpaceRtsBuildingKind.Barracks,
            Fac = SpaceRtsBuildingKind.Factory, Lab = SpaceRtsBuildingKind.TechLab, Tur = SpaceRtsBuildingKind.Turret;
        const int DefendTiles = 12;
        int phaseTick, waveStartValue;
        readonly int[] ids = new int[32];
        readonly int[] workers = new int[MaxE];
        readonly int[] army = new int[MaxE];
        readonly int[] buildings = new int[MaxE];
        readonly int[] enemyUnits = new int[MaxE];
        readonly int[] enemyBuildings = new int[MaxE];
        int workerCount, armyCount, buildingCount, enemyUnitCount, enemyBuildingCount;
        readonly int[] have = new int[6], done = new int[6], pending = new int[6], unitCount = new int[5], unitSupply = new int[5];
        int nodesNearBases, reserved, queuedWorkers;
        readonly byte[] nodeWorkers = new byte[128];
        readonly bool[] nodeNearBase = new bool[128];
        int armySupply, armyValue, budget;
        readonly int[] waveMember = new int[MaxE];
        readonly int[] seenKind = new int[5], seenKindTick = new int[5];
        readonly int[] nodeAmt = new int[128];
        readonly int[] attackSerial = new int[MaxE], attackStart = new int[MaxE], lastShot = new int[MaxE];

        // Enemy unit memory: the id, whether it was complete and its value
        // when last seen.
        readonly int[] memId = new int[MaxE];
        readonly bool[] memComplete = new bool[MaxE];
        readonly int[] memValue = new int[MaxE];
        int hopelessTicks;
        int nearAmount;
        int scoutId;
        int scoutState;
        int scoutLegs;
        int nextSkimmerScout;
        bool raiding;
        int raidContactTick;

        public SpaceRtsAi(SpaceRtsSim sim, int player, SpaceRtsAiDifficulty difficulty, ulong seed)
        {
            this.sim = sim;
            Player = player;
            Difficulty = difficulty;
            // The formula for the opponent holds only for players 0 and 1.
            enemy = 1 - player;
            faction = sim.Player(player).Faction;
            rng = new SpaceRtsRng(0);
            // Mixing in the player index gives the two rivals of one duel different streams from
            // the same seed.
            rng.State = seed ^ 0xA5A55A5AC3C33C3CUL ^ (uint)(player * 7919);

            grid = sim.Grid;
            // +1 for player 0 and -1 for player 1. Scan offsets are multiplied by it, so
            // tie-breaks mirror between the players.
            flip = player == 0 ? 1 : -1;
            w = grid.Width;
            h = grid.Height;
            switch (difficulty)
            {
                case SpaceRtsAiDifficulty.Easy:
                    thinkInterval = 40; actionsPerThink = 3; workerCap = 9;
                    lateTick = 21600;
                    // A late, small first wave and a slowly growing army
                    // cap; no scouting, upgrades, micro, staging or retreat.
                    firstWaveTick = 7800; firstWaveSupply = 4;
                    // Easy's waves never exceed 12 supply.
                    waveGrowth = 2; waveMaxSupply = DefendTiles;
                    // Only Easy sets an army cap, so only Easy builds a capped army.
                    armyCapBase = 2; armyCapStepTicks = 1500; armyCapFromTick = 4200; armyCapMax = 10;
                    // Only Easy sets these three; on Normal and Hard they stay 0.
                    assaultTicks = 800; hqArmyMemoryTicks = 1200;
                    buildGapTicks = 1000; scoutTick = 0; upgrades = false; focusEvery = 0; siegeMicro = false;
                    retreatEnabled = false; staging = false;
                    reinforceGroup = 1; queueDepth = 1; supplyMargin = 2;
                    steps = EasySteps;
                    break;
                case SpaceRtsAiDifficulty.Normal:
                    // Balanced economy, a scout, upgrades, focus fire every
                    // other think, staging and retreat - like Hard, but
                    // slower and with smaller waves.
                    thinkInterval = 16; actionsPerThink = 5; workerCap = 18;
                    lateTick = 14400;
                    firstWaveTick = 6600; firstWaveSupply = 14;
                    waveGrowth = 6; waveMaxSupply = 36;
                    scoutTick = 2000; upgrades = true; focusEvery = 2; siegeMicro = true;
                    retreatEnabled = true; staging = true;
                    reinforceGroup = 4; queueDepth = 2; supplyMargin = 3;
                    steps = NormalSteps;
                    break;
                default:
                    // Hard: the fastest cadence and the biggest waves.
                    thinkInterval = 8; actionsPerThink = 8; workerCap = 20;
                    lateTick = 13200;
                    firstWaveTick = 5100; firstWaveSupply = 14;
                    waveGrowth = 6; waveMaxSupply = 40;
                    scoutTick = 1500; upgrades = true; focusEvery = 1; siegeMicro = true;
                    retreatEnabled = true; staging = true;
                    reinforceGroup = 6; queueDepth = 2; supplyMargin = 4;
                    steps = HardSteps;
                    break;
            }

            // Seed-derived personality: the think offset, the wave and raid
            // jitter, and plan 0 or 1 for Easy and Normal.
            thinkOffset = rng.Next(thinkInterval);
            waveJitter = rng.Next(800);
            firstWaveTick += waveJitter;
            // Easy has no scout tick, so it skips this draw and its raid jitter and plan come from
            // an earlier point in the stream than on Normal or Hard.
            if (scoutTick > 0)
                scoutTick += rng.Next(600);
            raidJitter = rng.Next(600);
            // The plan is drawn on every level, Hard included, so the stream stays aligned even
            // when Hard's result is overwritten just below.
            Plan = rng.Next(2);
            // Hard is one personality.
            if (difficulty == SpaceRtsAiDifficulty.Hard)
                Plan = 0;
            if (Plan == 1)
            {
                switch (difficulty)
                {
                    case SpaceRtsAiDifficulty.Easy:
                        steps = EasyStepsB;
                        break;
                    case SpaceRtsAiDifficulty.Normal:
                        steps = NormalStepsB;
                        // Normal's B plan sends its first wave 900 ticks later but with 18 supply
                        // instead of 14.
                        firstWaveTick += 900;
                        firstWaveSupply = 18;
                        break;
                    default:
                        steps = HardStepsB;
                        raidTick = 3600 + raidJitter;
                        raidSupply = 4;
                        break;
                }
            }

            SpaceRtsMapDef def = sim.Def;
            int fp = SpaceRtsSimStats.Building(faction, SpaceRtsBuildingKind.HQ).Footprint;
            homeTx = Ctr(def.StartTileX[player], fp);
            homeTy = Ctr(def.StartTileY[player], fp);
            enemyTx = Ctr(def.StartTileX[enemy], fp);
            enemyTy = Ctr(def.StartTileY[enemy], fp);
            // The queue is shared by both searches. Both fields are indexed y * w + x, with -1
            // meaning unreachable.
            int[] queue = new int[w * h];
            distHome = new int[w * h];
            distEnemy = new int[w * h];
            Bfs(distHome, def.StartTileX[player], def.StartTileY[player], fp, queue);
            Bfs(distEnemy, def.StartTileX[enemy], def.StartTileY[enemy], fp, queue);
            // The ring tile by the enemy spawn is chosen nearest to my home. It is -1 when the
            // enemy spawn cannot be walked to.
            enemyRingTile = RingTile(def.StartTileX[enemy], def.StartTileY[enemy], fp, distHome);

            // Base sites (home site first, then the map's expansions,
            // mirrored for the second player), sorted once by walk distance
            // from home.
            siteCount = def.ExpansionCount + 1;
            siteX = new int[siteCount];
            siteY = new int[siteCount];
            siteOrder = new int[siteCount];
            siteX[0] = def.StartTileX[player];
            siteY[0] = def.StartTileY[player];
            for (int entry = 0; entry < def.ExpansionCount; entry++)
            {
                // The second player walks the expansion list backwards, so both rivals see the
                // mirrored map in the same order.
                int i = flip > 0 ? entry : def.ExpansionCount - 1 - entry;
                siteX[entry + 1] = def.ExpansionTileX[i];
                siteY[entry + 1] = def.ExpansionTileY[i];
            }
            // Insertion sort by walk distance. It is stable, so equal distances keep map order,
            // and sites with no reachable tile (int.MaxValue) end up last.
            for (int s = 0; s < siteCount; s++)
            {
                int key = SiteDist(s);
                int pos = s;
                while (pos > 0 && SiteDist(siteOrder[pos - 1]) > key)
                {
                    siteOrder[pos] = siteOrder[pos - 1];
                    pos--;
                }
                siteOrder[pos] = s;
            }

            // Points of interest: the tile by the enemy spawn, the reachable
            // expansion sites sorted by distance from the enemy, then a
            // coarse grid over the map, all snapped to reachable tiles.
            int maxPoi = 1 + def.ExpansionCount + ((w + DefendTiles - 1) / DefendTiles) * ((h + DefendTiles - 1) / DefendTiles);
            poiTile = new int[maxPoi];
            poiSeen = new int[maxPoi];
            int coverStep = DefendTiles;
            int nPoi = 0;
            poiTile[nPoi++] = enemyRingTile;
            for (int entry = 0; entry < def.ExpansionCount; entry++)
            {
                int ei = flip > 0 ? entry : def.ExpansionCount - 1 - entry;
                int site = NearestReachable(Ctr(def.ExpansionTileX[ei], fp), Ctr(def.ExpansionTileY[ei], fp), 4);
                if (site >= 0)
                {
                    int k = nPoi;
                    // The loop stops at k > 1, so slot 0 always keeps the tile by the enemy spawn;
                    // expansions nearest the enemy come next.
                    while (k > 1 && distEnemy[poiTile[k - 1]] > distEnemy[site])
                    {
                        poiTile[k] = poiTile[k - 1];
                        k--;
                    }
                    poiTile[k] = site;
                    nPoi++;
                }
            }
            poiSites = nPoi;
            for (int cy = 6; cy < h; cy += coverStep)
            {
                for (int cx = 6; cx < w; cx += coverStep)
                {
                    // Mirrored coordinates let the second player lay out its cover points from its
                    // own side, in the same order as the first player.
                    int sx = flip > 0 ? cx : w - 1 - cx;
                    int sy = flip > 0 ? cy : h - 1 - cy;
                    int site = NearestReachable(sx, sy, 5);
                    if (site >= 0)
                        poiTile[nPoi++] = site;
                }
            }
            poiCount = nPoi;
            for (int i = 0; i < poiCount; i++)
                poiSeen[i] = -1;
            for (int t = 0; t < 5; t++)
                seenKindTick[t] = -100000;
            // Node tables hold 128 entries, so the map must have at most 128 nodes.
            for (int i = 0; i < sim.NodeCount; i++)
                nodeAmt[i] = sim.Node(i).Amount;

            // The rally point sits 14 walk steps from home on the path toward the enemy.
            rallyTile = PathPointFromEnemy(14);
        }

        /// <summary>Walk distance from my spawn to a site; sites with no
        /// reachable tile nearby sort last.</summary>
        int SiteDist(int site)
        {
            int tile = NearestReachable(Ctr(siteX[site], 4), Ctr(siteY[site], 4), 4);
            return tile >= 0 ? distHome[tile] : int.MaxValue;
        }

        int[] siteOrder;
        int[] siteX, siteY;
        int siteCount;

        /// <summary>The points of interest and the tick each was last seen
        /// (-1 when never); the first <see cref="poiSites"/> are the enemy
        /// door and the expansion sites.</summary>
        readonly int[] poiTile, poiSeen;
        readonly int poiCount, poiSites;

        void UpdateMemory()
        {
            SpaceRtsFog fog = sim.Vision(Player);
            int now = sim.CurrentTick;
            for (int i = 0; i < poiCount; i++)
            {
                int tile = poiTile[i];
                // Only fog state 2 counts as a sighting, matching FootprintVisible.
                if (fog.Get(tile % w, tile / w) == 2)
                    poiSeen[i] = now;
            }
            for (int kind = 1; kind < 5; kind++)
            {
                int seen = 0;
                for (int i = 0; i < enemyUnitCount; i++)
                    seen += sim.Entity(enemyUnits[i]).Unit == (SpaceRtsUnitKind)kind ? 1 : 0;
                // A kind's count keeps its peak until either a higher count is seen or 1800 ticks
                // (90 s at 20 ticks per second) pass. The count can therefore drop at most once
                // per 1800 ticks. Kind 0 is never tracked.
                if (seen >= seenKind[kind] || now - seenKindTick[kind] > 1800)
                {
                    seenKind[kind] = seen;
                    seenKindTick[kind] = now;
                }
            }
        }

        /// <summary>A minimum estimate of the enemy army that rises with time
        /// on Normal and Hard, capped at 30.</summary>
        int ArmyFloor()
        {
            // Easy has rate 0, so its floor is always 0. Hard starts rising at tick 2400, adding 5
            // per 1200 ticks, and hits 30 at tick 9600. Normal starts at tick 3000, adding 4 per
            // 1200, and hits 30 at tick 12000.
            int rate = Difficulty == SpaceRtsAiDifficulty.Hard ? 5 : Difficulty == SpaceRtsAiDifficulty.Normal ? 4 : 0;
            int age = sim.CurrentTick - (Difficulty == SpaceRtsAiDifficulty.Hard ? 120 : 150) * 20;
            int rising = age <= 0 ? 0 : age * rate / 1200;
            return rising > 30 ? 30 : rising;
        }
        readonly int assaultTicks;
        readonly int hqArmyMemoryTicks;
        readonly int buildGapTicks;

        /// <summary>The army cap for the current tick: it grows by one every
        /// step from its start tick up to the max. There is no cap after the
        /// late tick or when the level sets no max.</summary>
        int ArmyCap()
        {
            if (armyCapMax <= 0 || sim.CurrentTick >= lateTick)
                return int.MaxValue;
            int since = sim.CurrentTick - armyCapFromTick;
            // Example for Easy (base 2, step 1500, from 4200, max 10): at tick 7200 the cap is 2 +
            // 3000 / 1500 = 4, and it reaches 10 at tick 16200. Normal and Hard leave armyCapMax
            // at 0, so they are never capped.
            int cap = armyCapBase + (since > 0 ? since / armyCapStepTicks : 0);
            return cap > armyCapMax ? armyCapMax : cap;
        }

        /// <summary>Enemy HQs become targets in three cases: when an enemy
        /// army was seen recently, after the late tick, or always when the
        /// level keeps no such memory.</summary>
        bool HqTargetable()
        {
            // Normal and Hard leave hqArmyMemoryTicks at 0, so for them this is always true. The
            // starting lastEnemyArmyTick of -1000000 keeps Easy's memory test false until an army
            // is seen.
            return hqArmyMemoryTicks <= 0 || sim.CurrentTick >= lateTick
                || sim.CurrentTick - lastEnemyArmyTick <= hqArmyMemoryTicks;
        }

        /// <summary>The cost of the remembered enemy units. It adds 150
        /// crystals per 1200 ticks since the latest sighting.</summary>
        int SeenEnemyValue()
        {
            SpaceRtsFaction enemyFaction = sim.Player(enemy).Faction;
            int value = 0;
            for (int kind = 1; kind < 5; kind++)
                value += seenKind[kind] * SpaceRtsSimStats.Unit(enemyFaction, (SpaceRtsUnitKind)kind).Cost;
            int lastSeen = -1;
            for (int kind = 1; kind < 5; kind++)
                lastSeen = seenKind[kind] > 0 && seenKindTick[kind] > lastSeen ? seenKindTick[kind] : lastSeen;
            if (lastSeen >= 0)
                value += (sim.CurrentTick - lastSeen) * 150 / 1200;
            return value;
        }

        // ---- Walk distances --------------------------------------------------
        void Bfs(int[] dist, int htx, int hty, int fp, int[] queue)
        {
            for (int i = 0; i < dist.Length; i++) dist[i] = -1;
            int head = 0, tail = 0;
            // Seeds are the open tiles on the ring just outside the footprint, all at distance 0.
            // The footprint itself stays -1 unless a step reaches it.
            for (int y = hty - 1; y <= hty + fp; y++)
                for (int x = htx - 1; x <= htx + fp; x++)
                    if ((x == htx - 1 || x == htx + fp || y == hty - 1 || y == hty + fp) && grid.IsOpen(x, y))
                    {
                        dist[y * w + x] = 0;
                        queue[tail++] = y * w + x;
                    }
            while (head < tail)
            {
                int tile = queue[head++];
                int tx = tile % w, ty = tile / w;
                for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                        if (grid.CanStep(tx, ty, ox, oy))
                        {
                            int to = (ty + oy) * w + tx + ox;
                            // A tile is marked before it is queued, so each tile is queued at most
                            // once and a w*h queue never overflows. This is why the constructor
                            // can reuse one queue for both fields.
                            if (dist[to] < 0)
                            {
                                dist[to] = dist[tile] + 1;
                                queue[tail++] = to;
                            }
                        }
            }
        }

        /// <summary>The tile on the ring around a spawn's footprint with the
        /// lowest distance in the given field.</summary>
        int RingTile(int htx, int hty, int fp, int[] field)
        {
            int best = -1;
            for (int y = 0; y < fp + 2; y++)
                for (int x = 0; x < fp + 2; x++)
                {
                    // The scan order is mirrored for the second player, and the strict < keeps the
                    // first tile found. Ties therefore resolve to mirrored tiles for the two
                    // players.
                    int tx = flip > 0 ? htx - 1 + x : htx + fp - x;
                    int ty = flip > 0 ? hty - 1 + y : hty + fp - y;
                    if (!grid.InBounds(tx, ty))
                        continue;
                    int tile = ty * w + tx;
                    // When no ring tile is reachable in the field, this returns -1.
                    if (field[tile] >= 0 && (best < 0 || field[tile] < field[best]))
                        best = tile;
                }
            return best;
        }

        /// <summary>The nearest tile reachable from my spawn, searched in
        /// rings (mirrored for the second player); -1 when none is within
        /// range.</summary>
        int NearestReachable(int tx, int ty, int maxR)
        {
            for (int r = 0; r <= maxR; r++)
                for (int oy = -r; oy <= r; oy++)
                    for (int ox = -r; ox <= r; ox++)
                    {
                        // Only the border of each square ring is tested, so the search goes
                        // outward by Chebyshev radius. Within one ring, the first reachable tile
                        // in scan order wins.
                        if (ox != -r && ox != r && oy != -r && oy != r)
                            continue;
                        int mtx = tx + flip * ox, mty = ty + flip * oy;
                        if (grid.InBounds(mtx, mty) && distHome[mty * w + mtx] >= 0)
                            return mty * w + mtx;
                    }
            return -1;
        }

        /// <summary>Walk toward the home spawn until the walk distance drops
        /// to the stop, never stepping back up.</summary>
        int DescendHome(int tile, int stop, int steps)
        {
            int cur = tile;
            // Greedy descent: each step moves to the lowest-distance neighbour. It stops once the
            // distance is at or below stop, when no neighbour is lower, or after the given number
            // of steps. A start of -1 comes back as -1.
            for (int n = 0; n < steps && cur >= 0 && distHome[cur] > stop; n++)
            {
                int tx = cur % w, ty = cur / w;
                int next = -1;
                for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0)
                            continue;
                        int mtx = tx + flip * ox, mty = ty + flip * oy;
                        if (!grid.InBounds(mtx, mty))
                            continue;
                        int mto = mty * w + mtx;
                        if (distHome[mto] < 0 || distHome[mto] >= distHome[cur])
                            continue;
                        if (next < 0 || distHome[mto] < distHome[next])
                            next = mto;
                    }
                if (next < 0)
                    break;
                cur = next;
            }
            return cur;
        }

        /// <summary>The tile the given number of steps from home on the path
        /// from the enemy spawn; without that path, the nearest reachable
        /// tile just in front of home.</summary>
        int PathPointFromEnemy(int stepsFromHome)
        {
            if (enemyRingTile >= 0)
                return DescendHome(enemyRingTile, stepsFromHome, 10000);
            return NearestReachable(homeTx, homeTy + 4, 8);
        }

        static int Cheb(int ax, int ay, int bx, int by)
        {
            int dx = ax - bx;
            int dy = ay - by;
            dx = dx < 0 ? -dx : dx;
            dy = dy < 0 ? -dy : dy;
            return dx > dy ? dx : dy;
        }

        /// <summary>The centre tile of a footprint, mirrored for the second
        /// player.</summary>
        int Ctr(int topLeft, int fp)
        {
            // Even footprints have no single centre, so each player takes the mirror-image tile.
            // With fp = 4, the first player gets topLeft + 2 and the second topLeft + 1; with fp =
            // 3, both get topLeft + 1.
            return flip > 0 ? topLeft + fp / 2 : topLeft + (fp - 1) / 2;
        }

        static int Fx(int tileCoord)
        {
            return SpaceRtsFx.TileCentre(tileCoord);
        }

        static long TilesSq(int tiles)
        {
            // Long math is needed because 12 tiles is already 49152 units, and 49152² (about
            // 2.4e9) overflows int.
            long d = tiles * 4096L;
            return d * d;
        }

        bool IsMember(int slot)
        {
            // 0 marks a slot that is not in the wave. Comparing against the current id drops a
            // member whose slot has since been reused by another entity.
            return waveMember[slot] != 0 && waveMember[slot] == sim.Entity(slot).Id;
        }

        bool EnemySeenNear(int x, int y, int tiles)
        {
            long range = TilesSq(tiles);
            for (int i = 0; i < enemyUnitCount; i++)
                if (SpaceRtsFx.DistSq(sim.Entity(enemyUnits[i]).X, sim.Entity(enemyUnits[i]).Y, x, y) <= range)
                    return true;
            for (int i = 0; i < enemyBuildingCount; i++)
                if (SpaceRtsFx.DistSq(sim.Entity(enemyBuildings[i]).X, sim.Entity(enemyBuildings[i]).Y, x, y) <= range)
                    return true;
            return false;
        }

        bool Issue(ref SpaceRtsSimCommand c)
        {
            // The per-think budget and the sim's 56-command queue both bound output. A rejected
            // command still uses up one budget point.
            if (budget <= 0 || sim.QueuedCommandCount >= 56)
                return false;
            budget--;
            SpaceRtsCommandResult result = sim.Issue(in c);
            if (result != SpaceRtsCommandResult.Ok)
            {
                RejectedCommands++;
                LastRejected = (int)result;
                return false;
            }
            CommandsIssued++;
            return true;
        }

        SpaceRtsSimCommand Cmd(SpaceRtsSimCommandKind kind, int count)
        {
            // Callers must fill ids[0..count) before building the command; the buffer holds at
            // most 32 ids.
            return SpaceRtsSimCommand.Make(kind, Player, ids, count);
        }

        bool FootprintVisible(SpaceRtsFog fog, in SpaceRtsEntity b)
        {
            int fp = SpaceRtsSimStats.Building(b.Faction, b.Building).Footprint;
            for (int ty = b.TileY; ty < b.TileY + fp; ty++)
                for (int tx = b.TileX; tx < b.TileX + fp; tx++)
                    if (fog.Get(tx, ty) == 2)
                        return true;
            return false;
        }

        static bool Armed(in SpaceRtsEntity e)
        {
            if (e.Class != SpaceRtsEntityClass.Unit)
                return e.Building == SpaceRtsBuildingKind.Turret && e.Complete;
            return e.Unit != SpaceRtsUnitKind.Worker;
        }

        /// <summary>
        /// Free can go negative, since reserved may exceed the crystals on hand.
        /// </summary>
        int Free { get { return sim.Player(Player).Crystals - reserved; } }

        /// <summary>Whether a tile next to this one is walk-reachable from
        /// home.</summary>
        bool HasReachableNeighbour(int tx, int ty)
        {
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int mtx = tx + ox, mty = ty + oy;
                    if (grid.InBounds(mtx, mty) && distHome[mty * w + mtx] >= 0)
                        return true;
                }
            return false;
        }

        void NewBaseFirst()
        {
            // && binds tighter than ||: expand when nodes near bases are 4 or fewer, or under 10
            // and under half the workers, or the nearby crystal is below 5000. Example: 8 nodes
            // and 18 workers gives 16 < 18, so it expands. It also needs no HQ still building, at
            // least 6 workers and a tick past 3600 (3 minutes).
            if ((nodesNearBases <= 4 || nodesNearBases < 10 && nodesNearBases * 2 < workerCount || nearAmount < 5000) && have[(int)HQ] == done[(int)HQ] && pending[(int)HQ] == 0 && workerCount >= 6 && sim.CurrentTick > 60 * 60)
                TryExpand();
        }

        /// <summary>A new base: a free worker walks to the nearest site
        /// where an HQ fits, with enough crystals and no enemy near, and
        /// builds its HQ there. Before tick 18000 any site other than the
        /// first is skipped when it lies nearer the enemy than three
        /// quarters of its distance from home.</summary>
        bool TryExpand()
        {
            int cost = SpaceRtsSimStats.Building(faction, SpaceRtsBuildingKind.HQ).Cost;
            // When short, the HQ's cost is still reserved, so Free drops and other spending waits
            // for the base. False means only "short of crystals" or "out of budget"; every other
            // path returns true.
            if (Free < cost)
            {
                reserved += cost;
                return false;
            }
            if (budget <= 0)
                return false; // a later think will try again
            int fp = SpaceRtsSimStats.Building(faction, SpaceRtsBuildingKind.HQ).Footprint;
            for (int i = 0; i < siteCount; i++)
            {
                int site = siteOrder[i];
                int sx = siteX[site], sy = siteY[site];
                int stx = NearestReachable(Ctr(sx, fp), Ctr(sy, fp), 4);
                if (stx < 0)
                    continue;
                // Example: a site 40 steps from home and 29 from the enemy is skipped, since 29 <
                // 40 * 3 / 4 = 30. The home site (i = 0) is exempt, and the rule lifts at tick
                // 18000.
                if (i > 0 && distEnemy[stx] >= 0 && distEnemy[stx] < distHome[stx] * 3 / 4 && sim.CurrentTick < 18000)
                    continue;
                // CanPlace takes the top-left tile; the enemy and crystal checks take the centre.
                if (grid.CanPlace(SpaceRtsBuildingKind.HQ, fp, sx, sy) != SpaceRtsCommandResult.Ok
                    || EnemyBuildingNear(Ctr(sx, fp), Ctr(sy, fp), 10) || EnemyArmyNear(Ctr(sx, fp), Ctr(sy, fp), 10)
                    || SiteHasCrystals(Ctr(sx, fp), Ctr(sy, fp)) < 3)
                    continue;
                int walker = NearestWorker(Fx(Ctr(sx, fp)), Fx(Ctr(sy, fp)), true);
                if (walker < 0)
                    return true; // everyone busy this think; the site is there next time
                ids[0] = sim.Entity(walker).Id;
                SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.Build, 1);
                c.Building = SpaceRtsBuildingKind.HQ;
                c.TileX = sx;
                c.TileY = sy;
                if (Issue(ref c))
                {
                    // Reserving and counting the pending HQ happen only when the command is
                    // accepted. The pending count keeps NewBaseFirst from starting a second base
                    // at the same time.
                    reserved += cost;
                    pending[(int)HQ]++;
                }
                return true; // one site per think
            }
            return true; // no site in reach yet; retried next think
        }

        int AnyHq()
        {
            for (int i = 0; i < buildingCount; i++)
                if (sim.Entity(buildings[i]).Building == SpaceRtsBuildingKind.HQ && sim.Entity(buildings[i]).Complete)
                    return buildings[i];
            return -1;
        }

        // ---- Placement -------------------------------------------------------
        /// <summary>Searches rings around the anchor, mirrored for the second
        /// player, for a site the building fits. With sameLevel, only sites
        /// on the home tile's level count.</summary>
        bool FindSite(SpaceRtsBuildingKind kind, int ax, int ay, int hx, int hy, bool sameLevel, int maxR, out int tx, out int ty)
        {
            int fp = SpaceRtsSimStats.Building(faction, kind).Footprint;
            int level = grid.Level(hx, hy);
            for (int r = 0; r <= maxR; r++)
                for (int oy = -r; oy <= r; oy++)
                    for (int ox = -r; ox <= r; ox++)
                    {
                        if (ox != -r && ox != r && oy != -r && oy != r)
                            continue;
                        // The centre offset is turned into the footprint's top-left tile. The
                        // mirror is the same as in Ctr.
                        tx = ax + flip * ox - (flip > 0 ? fp / 2 : (fp - 1) / 2);
                        ty = ay + flip * oy - (flip > 0 ? fp / 2 : (fp - 1) / 2);
                        if (sameLevel && grid.Level(tx, ty) != level)
                            continue;
                        if (SiteOk(kind, fp, tx, ty))
                            return true;
                    }
            // The out values must be set even on failure; (0, 0) means nothing, so callers go by
            // the return value.
            tx = ty = 0;
            return false;
        }

        /// <summary>Squared distance from a point to a segment.</summary>
        static long SegDistSq(long px, long py, long ax, long ay, long bx, long by)
        {
            long dx = bx - ax;
            long dy = by - ay;
            long rx = px - ax;
            long ry = py - ay;
            long len = dx * dx + dy * dy;
            long dot = dx * rx + dy * ry;
            // A zero-length segment, or a point behind the start, measures to the start. A point
            // past the end measures to the end.
            if (len <= 0 || dot <= 0)
                return rx * rx + ry * ry;
            if (dot >= len)
            {
                long ex = px - bx;
                long ey = py - by;
                return ex * ex + ey * ey;
            }
            // The projection is rounded toward zero by integer division.
            long cx = ax + dx * dot / len;
            long cy = ay + dy * dot / len;
            long fx = px - cx;
            long fy = py - cy;
            return fx * fx + fy * fy;
        }

        /// <summary>The unit a production building trains next.</summary>
        SpaceRtsUnitKind PickUnit(SpaceRtsBuildingKind at, bool lab)
        {
            SpaceRtsUnitKind basic = at == SpaceRtsBuildingKind.Barracks ? SpaceRtsUnitKind.Trooper : SpaceRtsUnitKind.Skimmer;
            SpaceRtsUnitKind second = at == SpaceRtsBuildingKind.Barracks ? SpaceRtsUnitKind.Heavy : SpaceRtsUnitKind.SiegeWalker;
            if (!lab)
                return basic;
            // Weights: barracks weigh the first pair, factories the second.
            int want0 = 40, want1 = 22, want2 = 14, want3 = 24;
            // Above Easy, the weights answer the enemy units seen.
            if (Difficulty != SpaceRtsAiDifficulty.Easy)
            {
                int observed = seenKind[1] + seenKind[2] + seenKind[3] + seenKind[4];
                // Counter weights only kick in after at least 4 enemy units are remembered.
                // Several rules can stack, and a weight can go below zero.
                if (observed >= 4)
                {
                    if (seenKind[(int)SpaceRtsUnitKind.Trooper] * 2 > observed)
                    {
                        want1 += 10;
                        want3 += 6;
                        want0 -= 16;
                    }
                    if (seenKind[(int)SpaceRtsUnitKind.Heavy] * 3 > observed)
                    {
                        want3 += 16;
                        want1 += 6;
                        want0 -= 12;
                        want2 -= 8;
                    }
                    if (seenKind[(int)SpaceRtsUnitKind.SiegeWalker] * 4 > observed)
                    {
                        want2 += 14;
                        want0 -= 4;
                        want1 -= 6;
                    }
                    if (seenKind[(int)SpaceRtsUnitKind.Skimmer] * 3 > observed)
                    {
                        want0 += 8;
                        want1 += 4;
                        want2 -= 8;
                    }
                }
                if (KnownEnemyTurrets() >= 2)
                    want3 += 12;
                if (sim.CurrentTick >= lateTick)
                {
                    want3 += 12;
                    want0 -= 6;
                }
            }
            // Weight against the supply already fielded of each kind.
            int supply = armySupply + 2;
            int basicScore = (at == SpaceRtsBuildingKind.Barracks ? want0 : want2) * supply - unitSupply[(int)basic] * 100;
            int secondScore = (at == SpaceRtsBuildingKind.Barracks ? want1 : want3) * supply - unitSupply[(int)second] * 100;
            return secondScore > basicScore ? second : basic;
        }

        int KnownEnemyTurrets()
        {
            // Counts only the enemy buildings this rival knows of.
            int n = 0;
            for (int i = 0; i < enemyBuildingCount; i++)
                n += sim.Entity(enemyBuildings[i]).Building == SpaceRtsBuildingKind.Turret ? 1 : 0;
            return n;
        }

        // ---- Squads ----------------------------------------------------------
        int stageTile = -1;
        int fleeTick = -100000;
        readonly int[] tally = new int[MaxE], groupTile = new int[3];

        void Micro()
        {
            // Focus fire runs on thinks divisible by focusEvery: every think on Hard, every other
            // think on Normal, never on Easy (0).
            if (focusEvery > 0 && Thinks % focusEvery == 0)
            {
                FocusFire();
                FocusFire();
            }
            if (siegeMicro)
                SiegeTargets();
        }

        void MoveScout(int tile)
        {
            if (tile < 0)
                return;
            ids[0] = scoutId;
            SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.Move, 1);
            c.X = Fx(tile % w);
            c.Y = Fx(tile / w);
            Issue(ref c);
        }

        void PickExplore(int cx, int cy, int count)
        {
            int now = sim.CurrentTick;
            for (int g = 0; g < count; g++)
            {
                int best = -1;
                long bestKey = long.MaxValue;
                for (int i = 0; i < poiCount; i++)
                {
                    bool taken = false;
                    // Each group takes a distinct point; once all are taken, the group falls back
                    // to the rally tile.
                    for (int j = 0; j < g; j++)
                        taken |= groupTile[j] == poiTile[i];
                    if (taken)
                        continue;
                    // A never-seen point counts as 1000000 ticks old, older than anything seen in
                    // play.
                    long age = poiSeen[i] < 0 ? 1000000 : now - poiSeen[i];
                    // Sites unseen for more than 1200 ticks get keys below 1000, so they always
                    // win, in site order. Every other point keys on age first, then on squared
                    // tile distance (DistSq >> 24 at 4096 units per tile). One tick of age is
                    // worth 16 tiles², so a point 1 tick staler beats one 4 tiles nearer.
                    long key = i < poiSites && age > 1200 ? i : 1000 + (2000000 - age) * 16 + (SpaceRtsFx.DistSq(Fx(poiTile[i] % w), Fx(poiTile[i] / w), cx, cy) >> 24);
                    if (key < bestKey)
                    {
                        bestKey = key;
                        best = i;
                    }
                }
                groupTile[g] = best >= 0 ? poiTile[best] : rallyTile;
            }
        }

        // ---- The think -------------------------------------------------------
        /// <summary>
        /// Called once per sim tick, before the tick runs. Every think interval (offset by the
        /// seed) the rival takes stock and spends up to its actions per think: workers to the
        /// crystals, the opening buildings, supply, production, upgrades, a new base, its
        /// army and the micro.
        /// </summary>
        public void Update()
        {
            if (Surrendered || sim.MatchOver || (sim.CurrentTick + thinkOffset) % thinkInterval != 0)
                return;
            Thinks++;
            budget = actionsPerThink;
            Census();
            UpdateMemory();
            Economy();
            Opening();
            Supply();
            Produce();
            if (upgrades)
                Research();
            NewBaseFirst();
            Army();
            Micro();
        }

        /// <summary>Sorts what this rival owns and what it sees of the enemy into
        /// the think's lists and counts.</summary>
        void Census()
        {
            workerCount = armyCount = buildingCount = enemyUnitCount = enemyBuildingCount = 0;
            armySupply = armyValue = queuedWorkers = reserved = nodesNearBases = nearAmount = 0;
            for (int k = 0; k < 6; k++)
                have[k] = done[k] = pending[k] = 0;
            for (int k = 0; k < 5; k++)
                unitCount[k] = unitSupply[k] = 0;
            SpaceRtsFog fog = sim.Vision(Player);
            for (int s = 0; s < sim.EntityHighWater; s++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(s);
                if (e.Id == 0)
                    continue;
                if (e.Owner != Player)
                {
                    if (e.Class == SpaceRtsEntityClass.Building ? FootprintVisible(fog, in e) : fog.Get(SpaceRtsFx.ToTile(e.X), SpaceRtsFx.ToTile(e.Y)) == 2)
                    {
                        if (e.Class == SpaceRtsEntityClass.Building)
                            enemyBuildings[enemyBuildingCount++] = s;
                        else
                            enemyUnits[enemyUnitCount++] = s;
                        if (e.Class == SpaceRtsEntityClass.Unit && Armed(in e))
                            lastEnemyArmyTick = sim.CurrentTick;
                    }
                    continue;
                }
                if (e.Class == SpaceRtsEntityClass.Building)
                {
                    buildings[buildingCount++] = s;
                    have[(int)e.Building]++;
                    if (e.Complete)
                        done[(int)e.Building]++;
                    for (int q = 0; q < e.QueueCount; q++)
                        queuedWorkers += sim.QueueAt(s, q) == SpaceRtsProduct.Worker ? 1 : 0;
                    continue;
                }
                SpaceRtsUnitStats st = SpaceRtsSimStats.Unit(faction, e.Unit);
                unitCount[(int)e.Unit]++;
                unitSupply[(int)e.Unit] += st.Supply;
                if (e.Unit == SpaceRtsUnitKind.Worker)
                {
                    workers[workerCount++] = s;
                    // A build order not yet laid down counts as that building pending.
                    if (e.Order == SpaceRtsOrder.Build && e.OrderTarget == 0)
                        pending[(int)e.OrderBuilding]++;
                }
                else
                {
                    army[armyCount++] = s;
                    armySupply += st.Supply;
                    armyValue += st.Cost;
                }
            }
            mainHq = AnyHq();
            for (int n = 0; n < sim.NodeCount; n++)
            {
                ref readonly SpaceRtsCrystalNode node = ref sim.Node(n);
                nodeNearBase[n] = false;
                if (node.Amount <= 0)
                    continue;
                for (int i = 0; i < buildingCount; i++)
                {
                    ref readonly SpaceRtsEntity b = ref sim.Entity(buildings[i]);
                    if (b.Building != SpaceRtsBuildingKind.HQ || SpaceRtsFx.DistSq(b.X, b.Y, node.X, node.Y) > TilesSq(10))
                        continue;
                    nodeNearBase[n] = true;
                    nodesNearBases++;
                    nearAmount += node.Amount;
                    break;
                }
            }
        }

        /// <summary>Idle workers go to the nearest crystals by a base; HQs train
        /// workers up to the level's cap.</summary>
        void Economy()
        {
            for (int i = 0; i < workerCount && budget > 0; i++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(workers[i]);
                if (e.Order != SpaceRtsOrder.None || e.Id == scoutId)
                    continue;
                int best = -1;
                long bestD = long.MaxValue;
                for (int n = 0; n < sim.NodeCount; n++)
                {
                    long d = SpaceRtsFx.DistSq(e.X, e.Y, sim.Node(n).X, sim.Node(n).Y);
                    if (nodeNearBase[n] && d < bestD)
                    {
                        bestD = d;
                        best = n;
                    }
                }
                if (best < 0)
                    break;
                ids[0] = e.Id;
                SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.Gather, 1);
                c.TargetId = sim.Node(best).Id;
                Issue(ref c);
            }
            if (workerCount + queuedWorkers >= workerCap)
                return;
            for (int i = 0; i < buildingCount; i++)
            {
                ref readonly SpaceRtsEntity b = ref sim.Entity(buildings[i]);
                if (b.Building == SpaceRtsBuildingKind.HQ && b.Complete && b.QueueCount < queueDepth)
                    Train(buildings[i], SpaceRtsProduct.Worker);
            }
        }

        /// <summary>The next opening step whose worker floor and time have come:
        /// one building per think, a new base through TryExpand.</summary>
        void Opening()
        {
            if (sim.CurrentTick - lastBuildTick < buildGapTicks)
                return;
            for (int i = 0; i < steps.Length; i++)
            {
                Step step = steps[i];
                if (have[(int)step.Building] + pending[(int)step.Building] >= step.Count)
                    continue;
                if (workerCount < step.MinWorkers || sim.CurrentTick < step.MinTick)
                    return;
                if (step.Building == SpaceRtsBuildingKind.HQ)
                    TryExpand();
                else
                    Place(step.Building);
                return;
            }
        }

        /// <summary>A supply building when free supply runs low and none is on the way.</summary>
        void Supply()
        {
            ref readonly SpaceRtsPlayerState me = ref sim.Player(Player);
            if (me.SupplyCap < SpaceRtsSimStats.MaxSupply && me.SupplyCap - me.SupplyUsed <= supplyMargin
                && pending[(int)Sup] == 0 && have[(int)Sup] == done[(int)Sup])
                Place(Sup);
        }

        /// <summary>Barracks and factories train the unit PickUnit asks for, while
        /// the army is under its cap.</summary>
        void Produce()
        {
            if (armyCount >= ArmyCap())
                return;
            for (int i = 0; i < buildingCount; i++)
            {
                ref readonly SpaceRtsEntity b = ref sim.Entity(buildings[i]);
                if ((b.Building == Bar || b.Building == Fac) && b.Complete && b.QueueCount < queueDepth)
                    Train(buildings[i], SpaceRtsSimStats.ProductOf(PickUnit(b.Building, done[(int)Lab] > 0)));
            }
        }

        /// <summary>An idle tech lab researches weapons, then armour.</summary>
        void Research()
        {
            ref readonly SpaceRtsPlayerState me = ref sim.Player(Player);
            for (int i = 0; i < buildingCount; i++)
            {
                ref readonly SpaceRtsEntity b = ref sim.Entity(buildings[i]);
                if (b.Building != Lab || !b.Complete || b.QueueCount > 0)
                    continue;
                if (me.WeaponsLevel == 0 && !me.ResearchingWeapons)
                    Train(buildings[i], SpaceRtsProduct.UpgradeWeapons);
                else if (me.ArmourLevel == 0 && !me.ResearchingArmour)
                    Train(buildings[i], SpaceRtsProduct.UpgradeArmour);
            }
        }

        /// <summary>
        /// Defends first: enemies by its buildings draw the whole army. Otherwise it gathers at
        /// the rally point until a wave is big enough (the first not before its tick), then
        /// sends the wave at the nearest enemy building it knows, or the enemy spawn; a wave
        /// with no members left ends the assault.
        /// </summary>
        void Army()
        {
            Defending = false;
            for (int i = 0; i < enemyUnitCount && !Defending; i++)
            {
                ref readonly SpaceRtsEntity foe = ref sim.Entity(enemyUnits[i]);
                if (!Armed(in foe))
                    continue;
                for (int j = 0; j < buildingCount; j++)
                    if (SpaceRtsFx.DistSq(foe.X, foe.Y, sim.Entity(buildings[j]).X, sim.Entity(buildings[j]).Y) <= TilesSq(DefendTiles))
                    {
                        Defending = true;
                        SendArmy(foe.X, foe.Y, false);
                        break;
                    }
            }
            if (Defending)
                return;
            int members = 0;
            for (int i = 0; i < armyCount; i++)
                members += IsMember(army[i]) ? 1 : 0;
            if (Phase == PhaseAssault && members == 0)
            {
                Phase = PhaseBuildUp;
                phaseTick = sim.CurrentTick;
            }
            if (Phase != PhaseAssault)
            {
                int wave = Math.Min(waveMaxSupply, firstWaveSupply + waveGrowth * WavesSent);
                if (sim.CurrentTick < firstWaveTick || armySupply < wave)
                {
                    SendArmy(Fx(rallyTile % w), Fx(rallyTile / w), false);
                    return;
                }
                Phase = PhaseAssault;
                phaseTick = sim.CurrentTick;
                WavesSent++;
                waveStartValue = armyValue;
                for (int i = 0; i < armyCount; i++)
                    waveMember[army[i]] = sim.Entity(army[i]).Id;
            }
            int tx = Fx(enemyTx), ty = Fx(enemyTy);
            long best = long.MaxValue;
            for (int i = 0; i < enemyBuildingCount; i++)
            {
                ref readonly SpaceRtsEntity b = ref sim.Entity(enemyBuildings[i]);
                if (b.Building == SpaceRtsBuildingKind.HQ && !HqTargetable())
                    continue;
                long d = SpaceRtsFx.DistSq(b.X, b.Y, Fx(homeTx), Fx(homeTy));
                if (d < best)
                {
                    best = d;
                    tx = b.X;
                    ty = b.Y;
                }
            }
            SendArmy(tx, ty, true);
        }

        /// <summary>Attack-moves the idle part of the army (only wave members when
        /// asked) to a point; one command of up to 32 units.</summary>
        void SendArmy(int x, int y, bool waveOnly)
        {
            int n = 0;
            for (int i = 0; i < armyCount && n < ids.Length; i++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(army[i]);
                if (e.Order != SpaceRtsOrder.None || (waveOnly && !IsMember(army[i])))
                    continue;
                if (SpaceRtsFx.DistSq(e.X, e.Y, x, y) <= TilesSq(3))
                    continue;
                ids[n++] = e.Id;
            }
            if (n == 0)
                return;
            SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.AttackMove, n);
            c.X = x;
            c.Y = y;
            Issue(ref c);
        }

        bool Train(int slot, SpaceRtsProduct product)
        {
            ids[0] = sim.Entity(slot).Id;
            SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.Train, 1);
            c.Product = product;
            return Issue(ref c);
        }

        /// <summary>A building near home on the home level, laid by the nearest
        /// free worker.</summary>
        void Place(SpaceRtsBuildingKind kind)
        {
            if (Free < SpaceRtsSimStats.Building(faction, kind).Cost)
                return;
            if (!FindSite(kind, homeTx, homeTy, homeTx, homeTy, true, 14, out int tx, out int ty))
                return;
            int walker = NearestWorker(Fx(tx), Fx(ty), true);
            if (walker < 0)
                return;
            ids[0] = sim.Entity(walker).Id;
            SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.Build, 1);
            c.Building = kind;
            c.TileX = tx;
            c.TileY = ty;
            if (Issue(ref c))
            {
                lastBuildTick = sim.CurrentTick;
                pending[(int)kind]++;
            }
        }

        /// <summary>A known enemy building within the given tiles of a tile.</summary>
        bool EnemyBuildingNear(int tx, int ty, int tiles)
        {
            for (int i = 0; i < enemyBuildingCount; i++)
                if (SpaceRtsFx.DistSq(sim.Entity(enemyBuildings[i]).X, sim.Entity(enemyBuildings[i]).Y, Fx(tx), Fx(ty)) <= TilesSq(tiles))
                    return true;
            return false;
        }

        /// <summary>A seen armed enemy unit within the given tiles of a tile.</summary>
        bool EnemyArmyNear(int tx, int ty, int tiles)
        {
            for (int i = 0; i < enemyUnitCount; i++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(enemyUnits[i]);
                if (Armed(in e) && SpaceRtsFx.DistSq(e.X, e.Y, Fx(tx), Fx(ty)) <= TilesSq(tiles))
                    return true;
            }
            return false;
        }

        /// <summary>How many nodes with crystals lie within 10 tiles of a tile.</summary>
        int SiteHasCrystals(int tx, int ty)
        {
            int n = 0;
            for (int i = 0; i < sim.NodeCount; i++)
                if (sim.Node(i).Amount > 0 && SpaceRtsFx.DistSq(sim.Node(i).X, sim.Node(i).Y, Fx(tx), Fx(ty)) <= TilesSq(10))
                    n++;
            return n;
        }

        /// <summary>The worker nearest a point; with free, only workers gathering or
        /// idle (not building, repairing or scouting). -1 when none.</summary>
        int NearestWorker(int x, int y, bool free)
        {
            int best = -1;
            long bestD = long.MaxValue;
            for (int i = 0; i < workerCount; i++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(workers[i]);
                if (free && (e.Order == SpaceRtsOrder.Build || e.Order == SpaceRtsOrder.Repair || e.Id == scoutId))
                    continue;
                long d = SpaceRtsFx.DistSq(e.X, e.Y, x, y);
                if (d < bestD)
                {
                    bestD = d;
                    best = workers[i];
                }
            }
            return best;
        }

        /// <summary>A site the building fits, reachable from home, that keeps a tile
        /// clear of the crystal nodes.</summary>
        bool SiteOk(SpaceRtsBuildingKind kind, int fp, int tx, int ty)
        {
            if (grid.CanPlace(kind, fp, tx, ty) != SpaceRtsCommandResult.Ok)
                return false;
            for (int y = ty - 1; y <= ty + fp; y++)
                for (int x = tx - 1; x <= tx + fp; x++)
                    if (grid.NodeAt(x, y) >= 0)
                        return false;
            return HasReachableNeighbour(tx - 1, ty - 1) || HasReachableNeighbour(tx + fp, ty + fp);
        }

        /// <summary>The army's fighters in range of the weakest visible enemy unit
        /// all shoot it.</summary>
        void FocusFire()
        {
            int weakest = -1;
            for (int i = 0; i < enemyUnitCount; i++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(enemyUnits[i]);
                if (weakest < 0 || e.Hp < sim.Entity(weakest).Hp)
                    weakest = enemyUnits[i];
            }
            if (weakest < 0)
                return;
            ref readonly SpaceRtsEntity target = ref sim.Entity(weakest);
            int n = 0;
            for (int i = 0; i < armyCount && n < ids.Length; i++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(army[i]);
                int reach = SpaceRtsFx.FromPx(SpaceRtsSimStats.Unit(faction, e.Unit).Range + 16);
                if (e.Target != target.Id && SpaceRtsFx.DistSq(e.X, e.Y, target.X, target.Y) <= (long)reach * reach)
                    ids[n++] = e.Id;
            }
            if (n < 2)
                return;
            SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.Attack, n);
            c.TargetId = target.Id;
            Issue(ref c);
        }

        /// <summary>Idle siege walkers shell the nearest enemy building in range.</summary>
        void SiegeTargets()
        {
            for (int i = 0; i < armyCount; i++)
            {
                ref readonly SpaceRtsEntity e = ref sim.Entity(army[i]);
                if (e.Unit != SpaceRtsUnitKind.SiegeWalker || e.Target != 0)
                    continue;
                long reach = SpaceRtsFx.FromPx(SpaceRtsSimStats.Unit(faction, e.Unit).Range);
                for (int j = 0; j < enemyBuildingCount; j++)
                {
                    ref readonly SpaceRtsEntity b = ref sim.Entity(enemyBuildings[j]);
                    if (SpaceRtsFx.DistSq(e.X, e.Y, b.X, b.Y) > reach * reach)
                        continue;
                    ids[0] = e.Id;
                    SpaceRtsSimCommand c = Cmd(SpaceRtsSimCommandKind.Attack, 1);
                    c.TargetId = b.Id;
                    Issue(ref c);
                    break;
                }
            }
        }

        // ---- Opening plans ---------------------------------------------------
        /// <summary>The per-level opening: the building, how many, the worker
        /// floor and the earliest second for each step. The B plans take the
        /// same buildings in another order.</summary>
        static readonly Step[] EasySteps = { new Step(Bar, 1, 8, 75), new Step(Fac, 1, 11, 300), new Step(Bar, 2, 12, 360), new Step(HQ, 2, 12, 540), new Step(Lab, 1, 12, 600), new Step(Tur, 1, 12, 660) };
        static readonly Step[] NormalSteps = { new Step(Bar, 1, 9, 0), new Step(Bar, 2, 12, 150), new Step(HQ, 2, 14, 240), new Step(Fac, 1, 14, 0), new Step(Lab, 1, 16, 0), new Step(Tur, 1, 16, 360), new Step(Bar, 3, 18, 600) };
        static readonly Step[] HardSteps = { new Step(Bar, 1, 9, 0), new Step(Bar, 2, 12, 0), new Step(HQ, 2, 14, 180), new Step(Fac, 1, 15, 0), new Step(Lab, 1, 16, 0), new Step(Tur, 1, 18, 360), new Step(Bar, 3, 19, 420), new Step(Fac, 2, 20, 540) };
        static readonly Step[] EasyStepsB = { new Step(Bar, 1, 8, 60), new Step(Fac, 1, 10, 150), new Step(Bar, 2, 12, 420), new Step(HQ, 2, 12, 540), new Step(Lab, 1, 12, 600), new Step(Tur, 1, 12, 660) };
        static readonly Step[] NormalStepsB = { new Step(Bar, 1, 9, 0), new Step(HQ, 2, 12, 150), new Step(Bar, 2, 14, 210), new Step(Fac, 1, 15, 0), new Step(Lab, 1, 16, 0), new Step(Tur, 1, 16, 360), new Step(Bar, 3, 18, 540) };
        static readonly Step[] HardStepsB = { new Step(Bar, 1, 9, 0), new Step(Fac, 1, 11, 0), new Step(Bar, 2, 13, 0), new Step(HQ, 2, 15, 210), new Step(Lab, 1, 16, 0), new Step(Tur, 1, 18, 360), new Step(Fac, 2, 19, 420), new Step(Bar, 3, 20, 540) };

        /// <summary>One opening entry: which building, how many, the worker
        /// floor and the earliest second it may open.</summary>
        struct Step
        {
            public SpaceRtsBuildingKind Building;
            public int Count;
            public int MinWorkers;
            public int MinTick;
            public Step(SpaceRtsBuildingKind b, int count, int minWorkers, int minSeconds)
            {
                Building = b;
                Count = count;
                MinWorkers = minWorkers;
                // 20 ticks per second, so 75 s becomes tick 1500.
                MinTick = minSeconds * 20;
            }
        }
    }

}
