/*
 * Runs a two-sided real-time match one tick at a time over fixed arrays of entities, resource
 * nodes, production queues and cached paths. Callers submit orders through Issue, which checks and
 * copies them; Tick checks them again and applies them, advances production, lets every unit and
 * building act in slot order, removes the dead, recomputes fog and judges the result. Ids pack a
 * slot and a generation, so a reference to a dead entity stops resolving once its slot is freed or
 * reused. Each tick's events go into a bounded buffer that the next Tick clears, so they must be
 * read between ticks.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The deterministic 2-player KINGS simulation: gold and wood, buildings, units and the
    /// coronation. It owns all authoritative match state and advances it by fixed ticks; it holds
    /// only integer / fixed-point state and takes all randomness from one <see cref="KingsRng"/>.
    /// Ids and events follow the GLXY simulation: slot in the low bits with a generation above,
    /// resource nodes tagged with <see cref="CrystalIdTag"/>.
    /// </summary>
    public sealed class KingsSim
    {
        public const int Players = 2;
        /// <summary>
        /// Fixed slot budget for units and buildings together; AllocSlot returns -1 once every slot
        /// is in use.
        /// </summary>
        public const int MaxEntities = 320;
        /// <summary>
        /// Events kept per tick; Emit drops any beyond this count without notice.
        /// </summary>
        public const int MaxEvents = 256;
        /// <summary>
        /// Orders accepted per tick before Issue answers CommandQueueFull.
        /// </summary>
        public const int MaxQueuedCommands = 64;
        /// <summary>
        /// Positions in each building's production queue, shared with KingsSimStats so both agree
        /// on its length.
        /// </summary>
        public const int QueueSize = KingsSimStats.QueueSize;
        /// <summary>
        /// Slot numbers take the low 10 bits of an id, so SlotMask is 1023, which covers all 320
        /// entity slots.
        /// </summary>
        public const int SlotBits = 10;
        public const int SlotMask = (1 << SlotBits) - 1;
        /// <summary>
        /// With generations up to GenMax, a 20-bit value, gen &lt;&lt; SlotBits | slot tops out at
        /// 2^30 - 1, so entity ids stay positive and never carry CrystalIdTag.
        /// </summary>
        public const int GenMax = 0x000F_FFFF;
        /// <summary>Node ids are <c>CrystalIdTag | nodeIndex</c>; unit and building ids stay below 2^30.</summary>
        public const int CrystalIdTag = 1 << 30;

        private const int MaxNodes = 512;
        private const int MaxPath = 256;
        /// <summary>
        /// Ticks that must pass between two UnderAttack events for the same side.
        /// </summary>
        private const int UnderAttackThrottleTicks = 60;
        /// <summary>
        /// A chased goal that has drifted more than a tile is searched for again at most once per
        /// this many ticks.
        /// </summary>
        private const int ChaseRepathTicks = 10;
        /// <summary>
        /// Hit points a peasant restores per tick to a finished building or siege walker, at no
        /// cost in stores.
        /// </summary>
        private const int RepairHpPerTick = 2;

        public readonly KingsMapDef Def;
        public readonly KingsSimGrid Grid;
        public readonly int Seed;
        /// <summary>The player whose vision the reveal cheat opens, or -1.</summary>
        public int CheatRevealPlayer = -1;
        /// <summary>The player whose building and training the instant cheat finishes at once, or -1.</summary>
        public int CheatInstantPlayer = -1;

        /// <summary>
        /// The match's one random generator, seeded from Seed and drawn only through Random.
        /// </summary>
        private KingsRng rng;
        /// <summary>
        /// Counts completed Tick calls; every event is stamped with it, and pathTick and
        /// underAttackTick are compared against it.
        /// </summary>
        private int tick;
        /// <summary>
        /// One past the highest slot ever allocated; it only grows, so every loop up to it still
        /// meets freed slots and must skip Class None.
        /// </summary>
        private int highWater;
        private int nodeCount;
        private int eventCount;
        private int commandCount;
        private bool matchOver;
        /// <summary>
        /// Stays -1 until TickMatch decides, and stays -1 after a draw.
        /// </summary>
        private int winner = -1;

        private readonly KingsPlayerState[] players = new KingsPlayerState[Players];
        /// <summary>
        /// Complete buildings per player and kind, indexed player * 6 + kind; player 1's kind 2
        /// sits at index 8. MarkBuildingComplete adds to it and Kill takes away.
        /// </summary>
        private readonly int[] completeCount = new int[Players * 6];
        private readonly KingsEntity[] entities = new KingsEntity[MaxEntities];
        /// <summary>
        /// Last generation handed out per slot; AllocSlot raises it so a reused slot gets a fresh
        /// id.
        /// </summary>
        private readonly int[] generation = new int[MaxEntities];
        /// <summary>
        /// Production queues, QueueSize bytes per slot, holding KingsProduct values with the item
        /// in progress at offset 0 and unused places zeroed.
        /// </summary>
        private readonly byte[] queue = new byte[MaxEntities * QueueSize];
        private readonly KingsResourceNode[] nodes = new KingsResourceNode[MaxNodes];
        private readonly KingsFog[] vision = new KingsFog[Players];
        private readonly KingsSimEvent[] events = new KingsSimEvent[MaxEvents];
        private readonly KingsSimCommand[] commands = new KingsSimCommand[MaxQueuedCommands];
        /// <summary>
        /// One id array per queue position, made once in the constructor; Issue copies each order's
        /// ids into the array for its position so queued orders hold their own copy.
        /// </summary>
        private readonly int[][] commandIds = new int[MaxQueuedCommands][];
        /// <summary>
        /// Tick of each side's last UnderAttack event; 0 means none yet, which is why Hurt stores 1
        /// for an attack on tick 0.
        /// </summary>
        private readonly int[] underAttackTick = new int[Players];

        // Paths: up to MaxPath tile steps per slot, and the goal they were made for.
        private readonly short[] pathX = new short[MaxEntities * MaxPath];
        private readonly short[] pathY = new short[MaxEntities * MaxPath];
        private readonly short[] pathLength = new short[MaxEntities];
        /// <summary>
        /// pathIndex is the next step to walk; a pathLength of 0 means no path is held, which makes
        /// Approach search again.
        /// </summary>
        private readonly short[] pathIndex = new short[MaxEntities];
        private readonly int[] pathGoalX = new int[MaxEntities];
        private readonly int[] pathGoalY = new int[MaxEntities];
        private readonly int[] pathTick = new int[MaxEntities];
        /// <summary>
        /// Set when the last search ended at the nearest tile instead of within reach, so Approach
        /// reports 2 once the unit walks off the end.
        /// </summary>
        private readonly bool[] pathPartial = new bool[MaxEntities];
        private readonly int[] bfsParent;
        private readonly int[] bfsStamp;
        private readonly int[] bfsQueue;
        /// <summary>
        /// Each search raises bfsEpoch and marks the cells it visits with it, so bfsStamp never
        /// needs clearing: a cell counts as seen only while its stamp equals the current epoch.
        /// </summary>
        private int bfsEpoch;

        /// <summary>
        /// Builds the grid and search buffers, places the nodes, gives each side its stores, hall
        /// and starting peasants, then computes vision; tick is still 0 afterwards, so
        /// AddStartStores still works.
        /// </summary>
        public KingsSim(KingsMapDef def, int seed, KingsFaction faction0, KingsFaction faction1)
        {
            Def = def;
            Seed = seed;
            Grid = def.BuildGrid();
            rng = new KingsRng(seed);
            for (int i = 0; i < MaxQueuedCommands; i++) commandIds[i] = new int[KingsSimCommand.MaxIds];
            // The search buffers hold one entry per grid cell, since a breadth-first search queues
            // each cell at most once.
            int cells = Grid.Width * Grid.Height;
            bfsParent = new int[cells];
            bfsStamp = new int[cells];
            bfsQueue = new int[cells];

            // Nodes listed in the map definition beyond MaxNodes are left out.
            nodeCount = Math.Min(def.NodeCount, MaxNodes);
            for (int n = 0; n < nodeCount; n++)
            {
                ref KingsResourceNode node = ref nodes[n];
                // Node ids are the index with CrystalIdTag set, so node 7 gets 2^30 + 7; nodes
                // keep their index all match long and need no generation.
                node.Id = CrystalIdTag | n;
                node.Kind = def.NodeKind[n];
                node.TileX = (short)def.NodeTileX[n];
                node.TileY = (short)def.NodeTileY[n];
                node.X = KingsFx.TileCentre(node.TileX);
                node.Y = KingsFx.TileCentre(node.TileY);
                // Initial keeps the starting amount while Amount counts down as peasants mine.
                node.Initial = node.Amount = def.NodeAmount[n];
                def.NodeArt(n, out _, out _, out int artSize, out int artVariant);
                node.ArtSize = (byte)artSize;
                node.ArtVariant = (byte)artVariant;
            }

            for (int p = 0; p < Players; p++)
            {
                vision[p] = new KingsFog(def.Width, def.Height);
                players[p].Faction = p == 0 ? faction0 : faction1;
                players[p].Crystals = KingsSimStats.StartCrystals;
                players[p].Wood = KingsSimStats.StartWood;
            }

            // Each side opens with its hall and four peasants beside it.
            for (int p = 0; p < Players; p++)
            {
                // The hall is placed complete, so it already counts in completeCount and gives
                // supply before its peasants are placed around it.
                int hq = SpawnBuilding(p, SpaceRtsBuildingKind.HQ, def.StartTileX[p], def.StartTileY[p], true);
                // Without a free slot that side gets neither hall nor peasants.
                if (hq < 0) continue;
                for (int w = 0; w < KingsSimStats.StartWorkers; w++) SpawnUnitNear(p, SpaceRtsUnitKind.Worker, hq);
            }
            // Vision is computed once here so the fog shows the opening units before the first
            // tick runs.
            TickVision();
        }

        /// <summary>
        /// Adds to a side's opening stores (a softer setting). Only before the first tick, so every
        /// run of a match stays deterministic; false otherwise.
        /// </summary>
        public bool AddStartStores(int player, int gold, int wood)
        {
            // Once the first tick has run this refuses every call; negative amounts and unknown
            // players are refused too.
            if (tick != 0 || player < 0 || player >= Players || gold < 0 || wood < 0) return false;
            players[player].Crystals += gold;
            players[player].Wood += wood;
            return true;
        }

        // -------------------------------------------------------------- state

        public int CurrentTick => tick;
        /// <summary>
        /// Integer division rounds down to whole seconds.
        /// </summary>
        public int ElapsedSeconds => tick / KingsSimStats.TicksPerSecond;
        public bool MatchOver => matchOver;
        /// <summary>The winning player, or -1 for a draw or a match still running.</summary>
        public int Winner => winner;
        /// <summary>Exclusive upper bound of slots that may hold data.</summary>
        public int EntityHighWater => highWater;
        public int NodeCount => nodeCount;
        public int EventCount => eventCount;
        public KingsFog Vision(int player) => vision[player];
        /// <summary>
        /// Returns a read-only reference into the live array, so it reflects later ticks and may
        /// show a slot freed or reused since it was read.
        /// </summary>
        public ref readonly KingsEntity Entity(int slot) => ref entities[slot];
        public ref readonly KingsPlayerState Player(int player) => ref players[player];
        public ref readonly KingsResourceNode Node(int index) => ref nodes[index];
        /// <summary>The events of the tick just run.</summary>
        public ref readonly KingsSimEvent Event(int index) => ref events[index];
        /// <summary>
        /// Reads the flat queue; index 0 is the item in production, and places at or past the
        /// building's QueueCount hold 0.
        /// </summary>
        public KingsProduct QueueAt(int slot, int index) => (KingsProduct)queue[slot * QueueSize + index];
        /// <summary>
        /// Counts only finished buildings; sites still being raised are left out.
        /// </summary>
        public int CompleteCount(int player, SpaceRtsBuildingKind kind) => completeCount[player * 6 + (int)kind];

        /// <summary>A bit per building kind the player owns complete, and the crown bit once crowned.</summary>
        public int CompleteMask(int player)
        {
            // Starts from the crown bit, then ORs in the requirement bit of every building kind
            // with at least one complete copy; HasAll compares this mask with a building's or
            // product's Requires.
            int mask = players[player].Crowned ? KingsSimStats.ReqCrown : 0;
            for (int k = 0; k < 6; k++) if (completeCount[player * 6 + k] > 0) mask |= KingsSimStats.Req((SpaceRtsBuildingKind)k);
            return mask;
        }

        /// <summary>True when the id names a resource node rather than a unit or building.</summary>
        public static bool IsCrystalId(int id) => (id & CrystalIdTag) != 0;

        public bool TryGetSlot(int id, out int slot)
        {
            // A worked id: generation 3 in slot 5 is 3 << 10 | 5 = 3077. The lookup fails for 0,
            // for node ids, and for any id whose generation no longer matches the slot's occupant,
            // so references to dead or replaced entities fail here.
            slot = id & SlotMask;
            return id > 0 && (id & CrystalIdTag) == 0 && slot < MaxEntities && entities[slot].Id == id;
        }

        public bool TryGetNode(int id, out int index)
        {
            // Strips the tag and checks the index; a depleted node still resolves, so callers test
            // Amount themselves.
            index = id & ~CrystalIdTag;
            return (id & CrystalIdTag) != 0 && index >= 0 && index < nodeCount;
        }

        /// <summary>
        /// Whether the player may aim at the id: a living foreign entity standing on ground the
        /// player sees now (a building also on ground explored before).
        /// </summary>
        public bool CanTarget(int player, int targetId)
        {
            // Own entities, dead ids and players outside 0 and 1 are refused before fog is
            // consulted.
            if (player < 0 || player >= Players || !TryGetSlot(targetId, out int s) || entities[s].Owner == player) return false;
            // Fog is read at the tile under the entity's centre point.
            byte seen = vision[player].Get(KingsFx.ToTile(entities[s].X), KingsFx.ToTile(entities[s].Y));
            // Buildings stay targetable on any explored tile, units only while their tile is
            // visible now.
            return entities[s].Class == SpaceRtsEntityClass.Building ? seen != KingsFog.Unexplored : seen == KingsFog.Visible;
        }

        // -------------------------------------------------------------- commands

        /// <summary>
        /// Checks an order now and queues it for the next tick; Ok when queued. The ids are copied,
        /// so the caller may reuse its array at once.
        /// </summary>
        public KingsCommandResult Issue(in KingsSimCommand c)
        {
            // Checking now lets the caller hear of a failure at once; Apply checks the order again
            // when the tick runs.
            KingsCommandResult check = Validate(in c, out _);
            if (check != KingsCommandResult.Ok) return check;
            if (commandCount >= MaxQueuedCommands) return KingsCommandResult.CommandQueueFull;
            // The pooled array for this queue position is reused every tick, since ApplyCommands
            // resets commandCount.
            int[] ids = commandIds[commandCount];
            for (int i = 0; i < c.IdCount; i++) ids[i] = c.Ids[i];
            // The struct copy would still point at the caller's array, so Ids is pointed at the
            // pooled copy.
            commands[commandCount] = c;
            commands[commandCount].Ids = ids;
            commandCount++;
            return KingsCommandResult.Ok;
        }

        /// <summary>
        /// Returns Ok or the first reason the order fails; target receives the acting entity, which
        /// is the first eligible selected entity or, for Train, the producing building, and -1
        /// otherwise.
        /// </summary>
        private KingsCommandResult Validate(in KingsSimCommand c, out int target)
        {
            target = -1;
            if (matchOver) return KingsCommandResult.MatchOver;
            int player = c.Player;
            if (player < 0 || player >= Players) return KingsCommandResult.InvalidPlayer;
            // Surrender needs no selection and skips the id checks.
            if (c.Kind == SpaceRtsSimCommandKind.Surrender) return KingsCommandResult.Ok;
            if (c.IdCount > KingsSimCommand.MaxIds) return KingsCommandResult.TooManyIds;
            if (c.IdCount <= 0 || c.Ids == null) return KingsCommandResult.NoSelection;
            ref KingsPlayerState pl = ref players[player];

            switch (c.Kind)
            {
                case SpaceRtsSimCommandKind.Move:
                case SpaceRtsSimCommandKind.AttackMove:
                case SpaceRtsSimCommandKind.Rally:
                    // Positions are fixed-point world coordinates, bounded by InMap.
                    if (!InMap(c.X, c.Y)) return KingsCommandResult.OutOfMap;
                    break;
                case SpaceRtsSimCommandKind.Attack:
                    if (!CanTarget(player, c.TargetId)) return KingsCommandResult.InvalidTarget;
                    break;
                case SpaceRtsSimCommandKind.Gather:
                    // A Gather target is either a node that still holds something or an own
                    // complete drop-off, which Apply turns into a cargo return.
                    if (TryGetNode(c.TargetId, out int n))
                    {
                        if (nodes[n].Amount <= 0) return KingsCommandResult.InvalidTarget;
                    }
                    else if (!TryGetSlot(c.TargetId, out int d) || entities[d].Owner != player
                             || !IsDropOff(d, KingsResource.None))
                    {
                        return KingsCommandResult.InvalidTarget;
                    }
                    break;
                case SpaceRtsSimCommandKind.Repair:
                    if (!TryGetSlot(c.TargetId, out int r) || entities[r].Owner != player) return KingsCommandResult.InvalidTarget;
                    // Among units only siege walkers may be repaired.
                    if (entities[r].Class == SpaceRtsEntityClass.Unit && !KingsSimStats.IsVehicle(entities[r].Unit)) return KingsCommandResult.InvalidTarget;
                    // An unfinished building is accepted even at full hit points, because working
                    // on it raises its construction.
                    if (entities[r].Complete && entities[r].Hp >= entities[r].MaxHp) return KingsCommandResult.NothingToDo;
                    break;
                case SpaceRtsSimCommandKind.Build:
                {
                    // Six building kinds exist, matching the stride of completeCount.
                    if ((int)c.Building < 0 || (int)c.Building >= 6) return KingsCommandResult.WrongKind;
                    KingsBuildingStats bs = KingsSimStats.Building(pl.Faction, c.Building);
                    // Requirements, stores and placement are only checked here; nothing is paid
                    // until the peasant reaches the site, and TickBuild checks stores and
                    // placement again then.
                    if (!KingsSimStats.HasAll(CompleteMask(player), bs.Requires)) return KingsCommandResult.MissingRequirement;
                    if (pl.Crystals < bs.Cost) return KingsCommandResult.NotEnoughCrystals;
                    if (pl.Wood < bs.Wood) return KingsCommandResult.NotEnoughWood;
                    KingsCommandResult place = Grid.CanPlace(c.Building, bs.Footprint, c.TileX, c.TileY);
                    if (place != KingsCommandResult.Ok) return place;
                    break;
                }
                case SpaceRtsSimCommandKind.Train:
                    // Train picks its own producing building and skips the selection loop below.
                    return ValidateTrain(in c, out target);
            }

            // The first eligible entity of the selection is the one a single-actor order uses.
            bool any = false;
            // Every kind but Surrender and Train reaches this loop; a selection with no owned,
            // living, eligible entity yields WrongKind.
            for (int i = 0; i < c.IdCount; i++)
            {
                if (!TryGetSlot(c.Ids[i], out int s) || entities[s].Owner != player || !Eligible(in c, s)) continue;
                if (!any) target = s;
                any = true;
            }
            return any ? KingsCommandResult.Ok : KingsCommandResult.WrongKind;
        }

        private KingsCommandResult ValidateTrain(in KingsSimCommand c, out int target)
        {
            target = -1;
            int player = c.Player;
            ref KingsPlayerState pl = ref players[player];
            KingsProduct p = c.Product;
            // Only units and the researches can be trained; anything else is WrongKind.
            if (!KingsSimStats.IsUnit(p) && !KingsSimStats.IsResearch(p)) return KingsCommandResult.WrongKind;
            if (ResearchDone(player, p)) return KingsCommandResult.AlreadyResearched;
            // ProducedAt gives the one building kind this faction uses for the product; only
            // selected, own buildings of that kind count.
            SpaceRtsBuildingKind at = KingsSimStats.ProducedAt(pl.Faction, p);
            bool incomplete = false;
            int best = int.MaxValue;
            for (int i = 0; i < c.IdCount; i++)
            {
                if (!TryGetSlot(c.Ids[i], out int s) || entities[s].Owner != player
                    || entities[s].Class != SpaceRtsEntityClass.Building || entities[s].Building != at) continue;
                // An unfinished producer is noted so the failure can say NotComplete instead of
                // WrongKind.
                if (!entities[s].Complete) { incomplete = true; continue; }
                // The building with the shortest queue takes the order.
                if (entities[s].QueueCount < best) { best = entities[s].QueueCount; target = s; }
            }
            if (target < 0) return incomplete ? KingsCommandResult.NotComplete : KingsCommandResult.WrongKind;
            // Requirements, gold, wood and supply are checked in this order after a building is
            // found, so the first one missing is the reason reported.
            if (!KingsSimStats.HasAll(CompleteMask(player), KingsSimStats.Requires(pl.Faction, p))) return KingsCommandResult.MissingRequirement;
            if (pl.Crystals < KingsSimStats.Cost(pl.Faction, p)) return KingsCommandResult.NotEnoughCrystals;
            if (pl.Wood < KingsSimStats.WoodCost(pl.Faction, p)) return KingsCommandResult.NotEnoughWood;
            // SupplyUsed already includes units waiting in queues, so several orders in a row
            // cannot go past the cap.
            if (KingsSimStats.IsUnit(p)
                && pl.SupplyUsed + KingsSimStats.Unit(pl.Faction, KingsSimStats.UnitOf(p)).Supply > pl.SupplyCap)
            {
                return KingsCommandResult.SupplyCapped;
            }
            // best is the shortest queue among the complete producers, earliest in the selection
            // on a tie; if even that one is full, all are.
            if (best >= QueueSize) return KingsCommandResult.QueueFull;
            return KingsCommandResult.Ok;
        }

        /// <summary>A research already had or under way cannot be ordered again.</summary>
        private bool ResearchDone(int player, KingsProduct p)
        {
            ref KingsPlayerState pl = ref players[player];
            switch (p)
            {
                // A finished level or a running research both block another order, so through this
                // path weapons and armour rise to level 1 at most.
                case KingsProduct.UpgradeWeapons: return pl.WeaponsLevel > 0 || pl.ResearchingWeapons;
                case KingsProduct.UpgradeArmour: return pl.ArmourLevel > 0 || pl.ResearchingArmour;
                case KingsProduct.Coronation: return pl.Crowned || pl.ResearchingCoronation;
                default: return false;
            }
        }

        /// <summary>
        /// Says whether one owned entity may carry out this kind of order; Validate and Apply both
        /// use it to skip unfit members of a mixed selection.
        /// </summary>
        private bool Eligible(in KingsSimCommand c, int s)
        {
            ref KingsEntity e = ref entities[s];
            bool unit = e.Class == SpaceRtsEntityClass.Unit;
            bool worker = unit && e.Unit == SpaceRtsUnitKind.Worker;
            switch (c.Kind)
            {
                case SpaceRtsSimCommandKind.Move:
                case SpaceRtsSimCommandKind.Attack:
                case SpaceRtsSimCommandKind.AttackMove:
                // Only units take movement and combat orders.
                case SpaceRtsSimCommandKind.Stop: return unit;
                case SpaceRtsSimCommandKind.Gather:
                case SpaceRtsSimCommandKind.Build: return worker;
                // A peasant cannot be named as the target of its own repair.
                case SpaceRtsSimCommandKind.Repair: return worker && e.Id != c.TargetId;
                // Rally points are kept only by the three kinds that train units.
                case SpaceRtsSimCommandKind.Rally:
                    return e.Class == SpaceRtsEntityClass.Building
                        && (e.Building == SpaceRtsBuildingKind.HQ || e.Building == SpaceRtsBuildingKind.Barracks
                            || e.Building == SpaceRtsBuildingKind.Factory);
                // Cancel is accepted for any own building; ApplyCancel decides what it removes.
                case SpaceRtsSimCommandKind.Cancel: return e.Class == SpaceRtsEntityClass.Building;
                default: return false;
            }
        }

        private void ApplyCommands()
        {
            // Orders run in the sequence they were issued; each is checked again, and a failure
            // becomes a CommandFailed event carrying the result and the order kind as byte values.
            for (int i = 0; i < commandCount; i++)
            {
                KingsCommandResult result = Apply(in commands[i]);
                if (result != KingsCommandResult.Ok)
                {
                    Emit(new KingsSimEvent
                    {
                        Kind = SpaceRtsSimEventKind.CommandFailed, Player = commands[i].Player,
                        Value = (byte)result, Value2 = (byte)commands[i].Kind
                    });
                }
            }
            // The queue is emptied whether or not orders succeeded, so nothing carries over to the
            // next tick.
            commandCount = 0;
        }

        private KingsCommandResult Apply(in KingsSimCommand c)
        {
            // Checked again, because the state may have changed since the order was queued.
            KingsCommandResult check = Validate(in c, out int target);
            if (check != KingsCommandResult.Ok) return check;
            int player = c.Player;
            // Surrender, Train and Build act once on the single target Validate chose; the other
            // kinds go to every eligible member of the selection.
            switch (c.Kind)
            {
                case SpaceRtsSimCommandKind.Surrender:
                    players[player].Surrendered = true;
                    return KingsCommandResult.Ok;
                case SpaceRtsSimCommandKind.Train:
                    // target is the complete producer with the shortest queue, picked by
                    // ValidateTrain.
                    ApplyTrain(player, target, c.Product);
                    return KingsCommandResult.Ok;
                case SpaceRtsSimCommandKind.Build:
                {
                    // The order points at the footprint's centre.
                    int fp = KingsSimStats.Building(players[player].Faction, c.Building).Footprint;
                    // Only the first eligible peasant gets the Build order. OrderTarget 0 tells
                    // TickBuild the site is not laid yet, and TickBuild finds the corner tile
                    // again by taking Footprint / 2 from the tile of this centre.
                    SetOrder(target, SpaceRtsOrder.Build, 0, c.TileX * KingsFx.TileFx + fp * KingsFx.TileFx / 2,
                        c.TileY * KingsFx.TileFx + fp * KingsFx.TileFx / 2);
                    entities[target].OrderBuilding = c.Building;
                    return KingsCommandResult.Ok;
                }
            }

            for (int i = 0; i < c.IdCount; i++)
            {
                // Dead, foreign or unfit ids are skipped while the rest obey.
                if (!TryGetSlot(c.Ids[i], out int s) || entities[s].Owner != player || !Eligible(in c, s)) continue;
                ref KingsEntity e = ref entities[s];
                switch (c.Kind)
                {
                    case SpaceRtsSimCommandKind.Move: SetOrder(s, SpaceRtsOrder.Move, 0, c.X, c.Y); break;
                    case SpaceRtsSimCommandKind.AttackMove: SetOrder(s, SpaceRtsOrder.AttackMove, 0, c.X, c.Y); break;
                    // Stop clears the order and any target, leaving the unit where it stands.
                    case SpaceRtsSimCommandKind.Stop: SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y); break;
                    case SpaceRtsSimCommandKind.Attack:
                        // Validate has just proved the target alive and seen, so the lookup
                        // succeeds; the unit sets off toward the target's present position.
                        TryGetSlot(c.TargetId, out int victim);
                        SetOrder(s, SpaceRtsOrder.Attack, c.TargetId, entities[victim].X, entities[victim].Y);
                        // Target is set after SetOrder, which clears it only for orders other than
                        // Attack; TickUnit reads OrderTarget for this order.
                        e.Target = c.TargetId;
                        break;
                    case SpaceRtsSimCommandKind.Gather:
                        if (TryGetNode(c.TargetId, out int n))
                        {
                            SetOrder(s, SpaceRtsOrder.Gather, c.TargetId, nodes[n].X, nodes[n].Y);
                            // GatherNode remembers where the peasant goes back to after each load
                            // is delivered.
                            e.GatherNode = c.TargetId;
                        }
                        else
                        {
                            // A gather order on a hall takes the cargo home.
                            TryGetSlot(c.TargetId, out int hall);
                            // The hall's id goes in OrderTarget, so TickReturn prefers that hall
                            // over the nearest one.
                            SetOrder(s, SpaceRtsOrder.ReturnCargo, c.TargetId, entities[hall].X, entities[hall].Y);
                        }
                        break;
                    case SpaceRtsSimCommandKind.Repair:
                        TryGetSlot(c.TargetId, out int sick);
                        // Repair also covers raising an unfinished site.
                        SetOrder(s, SpaceRtsOrder.Repair, c.TargetId, entities[sick].X, entities[sick].Y);
                        break;
                    case SpaceRtsSimCommandKind.Rally:
                        // The rally point stays on the building and becomes a Move order for each
                        // unit it trains.
                        e.HasRally = true;
                        e.RallyX = c.X;
                        e.RallyY = c.Y;
                        break;
                    case SpaceRtsSimCommandKind.Cancel:
                        // A queue place past the end changes nothing; a negative one pulls down
                        // the building.
                        ApplyCancel(s, c.QueueSlot);
                        break;
                }
            }
            return KingsCommandResult.Ok;
        }

        /// <summary>
        /// Called only from Apply after ValidateTrain passed this tick, so the stores cover the
        /// price and the chosen queue has room.
        /// </summary>
        private void ApplyTrain(int player, int slot, KingsProduct product)
        {
            ref KingsEntity b = ref entities[slot];
            ref KingsPlayerState pl = ref players[player];
            // The price is taken when the item is queued, not when it starts.
            int gold = KingsSimStats.Cost(pl.Faction, product);
            pl.Crystals -= gold;
            pl.Wood -= KingsSimStats.WoodCost(pl.Faction, product);
            // Only gold counts toward CrystalsSpent.
            pl.CrystalsSpent += gold;
            // An empty queue means this item becomes the head and starts from zero progress.
            if (b.QueueCount == 0) b.ProduceProgress = 0;
            queue[slot * QueueSize + b.QueueCount] = (byte)product;
            b.QueueCount++;
            // The running flag makes ResearchDone refuse a second order for the same research
            // while this one waits or runs.
            if (product == KingsProduct.UpgradeWeapons) pl.ResearchingWeapons = true;
            else if (product == KingsProduct.UpgradeArmour) pl.ResearchingArmour = true;
            else if (product == KingsProduct.Coronation) pl.ResearchingCoronation = true;
            // Recounting reserves the supply of a queued unit at once.
            RecountSupply(player);
        }

        /// <summary>
        /// Drops one queued item for a refund of <see cref="KingsSimStats.RefundPercent"/>; a negative
        /// queue slot pulls down the building itself for the same share of its price.
        /// </summary>
        private void ApplyCancel(int slot, int queueSlot)
        {
            ref KingsEntity b = ref entities[slot];
            ref KingsPlayerState pl = ref players[b.Owner];
            if (queueSlot < 0)
            {
                KingsBuildingStats bs = KingsSimStats.Building(pl.Faction, b.Building);
                // Integer division rounds the refund down: a price of 125 at 50 percent returns
                // 62.
                pl.Crystals += bs.Cost * KingsSimStats.RefundPercent / 100;
                pl.Wood += bs.Wood * KingsSimStats.RefundPercent / 100;
                // No killer and no player are passed, so no kill is credited; Kill still counts a
                // lost building and frees its footprint.
                Kill(slot, 0, -1);
                return;
            }
            // A place at or past the queue's end changes nothing, though Apply still reports the
            // order as done.
            if (queueSlot >= b.QueueCount) return;
            int at = slot * QueueSize;
            KingsProduct p = (KingsProduct)queue[at + queueSlot];
            pl.Crystals += KingsSimStats.Cost(pl.Faction, p) * KingsSimStats.RefundPercent / 100;
            pl.Wood += KingsSimStats.WoodCost(pl.Faction, p) * KingsSimStats.RefundPercent / 100;
            // Clears the research flag if the dropped item was a research, so it may be ordered
            // again.
            EndResearch(b.Owner, p);
            // Later items shift down one place and the freed last byte is zeroed, keeping the
            // queue packed from offset 0.
            for (int k = queueSlot; k < QueueSize - 1; k++) queue[at + k] = queue[at + k + 1];
            queue[at + QueueSize - 1] = 0;
            b.QueueCount--;
            // Progress belongs to the head item, so it restarts only when the head itself was
            // dropped.
            if (queueSlot == 0) b.ProduceProgress = 0;
            RecountSupply(b.Owner);
        }

        /// <summary>
        /// Clears the flag of a running research; other products fall through, so any queue entry
        /// may be passed.
        /// </summary>
        private void EndResearch(int player, KingsProduct p)
        {
            if (p == KingsProduct.UpgradeWeapons) players[player].ResearchingWeapons = false;
            else if (p == KingsProduct.UpgradeArmour) players[player].ResearchingArmour = false;
            else if (p == KingsProduct.Coronation) players[player].ResearchingCoronation = false;
        }

        /// <summary>
        /// Every order change passes through here, which resets work timing and drops the cached
        /// path, so a new order searches afresh on its next Approach.
        /// </summary>
        private void SetOrder(int slot, SpaceRtsOrder order, int target, int x, int y)
        {
            ref KingsEntity e = ref entities[slot];
            e.Order = order;
            e.OrderTarget = target;
            e.OrderX = x;
            e.OrderY = y;
            e.ActionTicks = 0;
            // Attack orders keep Target because Apply sets it right after this call.
            if (order != SpaceRtsOrder.Attack) e.Target = 0;
            pathLength[slot] = 0;
        }

        // -------------------------------------------------------------- tick

        /// <summary>Advance one fixed tick.</summary>
        public void Tick()
        {
            // Events live only until the next tick starts.
            eventCount = 0;
            // A finished match discards queued orders and does no work, and the tick counter
            // stops.
            if (matchOver)
            {
                commandCount = 0;
                return;
            }
            // Orders go first, so this tick's production and movement already follow them.
            ApplyCommands();
            TickProduction();
            // Units and buildings act in slot order, so a lower slot moves and strikes first
            // within a tick.
            for (int s = 0; s < highWater; s++)
            {
                if (entities[s].Class == SpaceRtsEntityClass.Unit) TickUnit(s);
                else if (entities[s].Class == SpaceRtsEntityClass.Building) TickBuilding(s);
            }
            for (int s = 0; s < highWater; s++)
            {
                // Deaths are settled in a second pass after all have acted, crediting whoever
                // struck last; if that attacker is already gone, OwnerOf gives -1 and no side is
                // credited.
                if (entities[s].Class != SpaceRtsEntityClass.None && entities[s].Hp <= 0) Kill(s, entities[s].LastAttacker, OwnerOf(entities[s].LastAttacker));
            }
            // Fog follows the final positions, and defeat is judged after the deaths of this tick
            // are counted.
            TickVision();
            TickMatch();
            tick++;
        }

        private void TickProduction()
        {
            // Only complete buildings with something queued work, each on its head item alone.
            for (int s = 0; s < highWater; s++)
            {
                ref KingsEntity b = ref entities[s];
                if (b.Class != SpaceRtsEntityClass.Building || !b.Complete || b.QueueCount == 0) continue;
                ref KingsPlayerState pl = ref players[b.Owner];
                KingsProduct p = (KingsProduct)queue[s * QueueSize];
                b.State = SpaceRtsEntityState.Producing;
                // The instant cheat adds the full production time in one step, so the head
                // finishes on the tick it is reached.
                b.ProduceProgress += b.Owner == CheatInstantPlayer ? KingsSimStats.Ticks(pl.Faction, p) : 1;
                if (b.ProduceProgress < KingsSimStats.Ticks(pl.Faction, p)) continue;

                // The finished head is removed by shifting the queue down one place, as
                // ApplyCancel does.
                int at = s * QueueSize;
                for (int k = 0; k < QueueSize - 1; k++) queue[at + k] = queue[at + k + 1];
                queue[at + QueueSize - 1] = 0;
                b.QueueCount--;
                b.ProduceProgress = 0;
                if (b.QueueCount == 0) b.State = SpaceRtsEntityState.Idle;
                if (KingsSimStats.IsUnit(p))
                {
                    // The unit is placed on an open tile near the building; when none is found no
                    // unit appears and no event is sent.
                    int u = SpawnUnitNear(b.Owner, KingsSimStats.UnitOf(p), s);
                    if (u >= 0)
                    {
                        pl.UnitsBuilt++;
                        Emit(new KingsSimEvent
                        {
                            Kind = SpaceRtsSimEventKind.UnitTrained, Player = b.Owner, EntityId = entities[u].Id,
                            OtherId = b.Id, Unit = entities[u].Unit, X = entities[u].X, Y = entities[u].Y
                        });
                        // The rally point becomes a plain Move order for the new unit.
                        if (b.HasRally) SetOrder(u, SpaceRtsOrder.Move, 0, b.RallyX, b.RallyY);
                    }
                }
                else
                {
                    // A research ends by clearing its flag and raising the level, or by crowning,
                    // which sets the crown bit in CompleteMask.
                    EndResearch(b.Owner, p);
                    if (p == KingsProduct.UpgradeWeapons) pl.WeaponsLevel++;
                    else if (p == KingsProduct.UpgradeArmour) pl.ArmourLevel++;
                    else if (p == KingsProduct.Coronation) pl.Crowned = true;
                    Emit(new KingsSimEvent
                    {
                        Kind = SpaceRtsSimEventKind.UpgradeCompleted, Player = b.Owner, EntityId = b.Id,
                        Value = (int)p, X = b.X, Y = b.Y
                    });
                }
                // Supply is recounted after every finished item, since a unit has moved from
                // queued to alive or the queue has shrunk.
                RecountSupply(b.Owner);
            }
        }

        private void TickUnit(int s)
        {
            ref KingsEntity e = ref entities[s];
            // us holds the unit's stats for its faction and kind and is passed to each order's
            // handler.
            KingsUnitStats us = KingsSimStats.Unit(e.Faction, e.Unit);
            // Cooldown counts down every tick, whatever the order.
            if (e.Cooldown > 0) e.Cooldown--;
            // State falls back to Idle each tick and is set again by whatever the unit does.
            e.State = SpaceRtsEntityState.Idle;
            switch (e.Order)
            {
                case SpaceRtsOrder.None:
                    // Soldiers take on what comes into sight; peasants keep to their work.
                    if (e.Unit != SpaceRtsUnitKind.Worker)
                    {
                        // A current target is kept while it stays within sight plus 2 tiles;
                        // otherwise the nearest seen foe within sight becomes the target, or 0
                        // when there is none.
                        if (e.Target == 0 || !Engage(s, e.Target, us, us.Sight + 2)) e.Target = FindFoe(s, us.Sight * KingsFx.TileFx);
                    }
                    break;
                case SpaceRtsOrder.Move:
                    // Approach returns 1 on arrival within half a tile and 2 when the point cannot
                    // be reached; either ends the move.
                    if (Approach(s, e.OrderX, e.OrderY, KingsFx.TileFx / 2, us.Speed) != 0) e.Order = SpaceRtsOrder.None;
                    break;
                case SpaceRtsOrder.AttackMove:
                    // Attack-move fights whatever it has or finds before taking another step
                    // toward the point.
                    if (e.Target != 0 && Engage(s, e.Target, us, us.Sight + 2)) break;
                    e.Target = FindFoe(s, us.Sight * KingsFx.TileFx);
                    if (e.Target == 0 && Approach(s, e.OrderX, e.OrderY, KingsFx.TileFx / 2, us.Speed) != 0) e.Order = SpaceRtsOrder.None;
                    break;
                case SpaceRtsOrder.Attack:
                    // An ordered attack has no leash: int.MaxValue / TileFx is the value Engage
                    // reads as unlimited. When the target dies, drops from view or cannot be
                    // reached, the unit stops.
                    if (!Engage(s, e.OrderTarget, us, int.MaxValue / KingsFx.TileFx)) SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                    break;
                case SpaceRtsOrder.Gather:
                    TickGather(s, us);
                    break;
                case SpaceRtsOrder.ReturnCargo:
                    TickReturn(s, us);
                    break;
                case SpaceRtsOrder.Build:
                    TickBuild(s, us);
                    break;
                case SpaceRtsOrder.Repair:
                    TickRepair(s, us);
                    break;
            }
        }

        private void TickBuilding(int s)
        {
            ref KingsEntity b = ref entities[s];
            if (b.Cooldown > 0) b.Cooldown--;
            KingsBuildingStats bs = KingsSimStats.Building(b.Faction, b.Building);
            // Only complete buildings with positive damage shoot; the rest just count down their
            // cooldown.
            if (!b.Complete || bs.Damage <= 0) return;
            // A tower shoots the nearest foe in its reach.
            int rangeFx = KingsFx.FromPx(bs.Range) + FootprintRadius(bs.Footprint);
            // A target that is dead or out of range is dropped and the nearest foe in range sought
            // instead.
            if (b.Target == 0 || !TryGetSlot(b.Target, out int t) || KingsFx.Dist(b.X, b.Y, entities[t].X, entities[t].Y) > rangeFx)
            {
                b.Target = FindFoe(s, rangeFx);
            }
            // A target found while the cooldown still runs is kept and fired at once the cooldown
            // reaches 0.
            if (b.Target == 0 || b.Cooldown > 0 || !TryGetSlot(b.Target, out int victim)) return;
            b.Cooldown = (short)bs.Cooldown;
            b.State = SpaceRtsEntityState.Attacking;
            Fire(s, victim, bs.Damage, 0, 0, KingsEffectKind.ShotTurret);
        }

        // -------------------------------------------------------------- work

        private void TickGather(int s, KingsUnitStats us)
        {
            ref KingsEntity e = ref entities[s];
            if (!TryGetNode(e.GatherNode, out int n) || nodes[n].Amount <= 0)
            {
                // A worked-out node sends the peasant to the nearest of the same kind.
                int next = NearestNode(e.X, e.Y, e.CarryKind != KingsResource.None ? e.CarryKind : KindOf(e.GatherNode));
                if (next < 0)
                {
                    // With no node of that kind left, a carried load still goes home before the
                    // peasant idles.
                    if (e.Carry > 0) SetOrder(s, SpaceRtsOrder.ReturnCargo, 0, e.X, e.Y);
                    else SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                    return;
                }
                e.GatherNode = nodes[next].Id;
                n = next;
            }
            ref KingsResourceNode node = ref nodes[n];
            // A peasant carrying another kind, or a full load, delivers first and keeps this node
            // for the way back.
            if (e.Carry > 0 && (e.CarryKind != node.Kind || e.Carry >= KingsSimStats.CarryOf(node.Kind)))
            {
                SetOrder(s, SpaceRtsOrder.ReturnCargo, 0, e.X, e.Y);
                e.GatherNode = node.Id;
                return;
            }
            // Work starts within one and a half tiles of the node's centre.
            if (Approach(s, node.X, node.Y, KingsFx.TileFx + KingsFx.TileFx / 2, us.Speed) == 0) return;
            e.State = SpaceRtsEntityState.Working;
            e.Facing = (byte)KingsFx.Facing8(node.X - e.X, node.Y - e.Y, e.Facing);
            // Each unit of resource takes WorkTicksOf ticks; ActionTicks counts them, and SetOrder
            // resets it.
            if (++e.ActionTicks < KingsSimStats.WorkTicksOf(node.Kind)) return;
            e.ActionTicks = 0;
            node.Amount--;
            e.Carry++;
            e.CarryKind = node.Kind;
            if (node.Amount <= 0)
            {
                // The emptied node is cleared from the grid and announced once, on the tick its
                // last unit is taken.
                Grid.ClearNode(node.TileX, node.TileY);
                Emit(new KingsSimEvent
                {
                    Kind = SpaceRtsSimEventKind.CrystalsDepleted, Player = e.Owner, EntityId = node.Id,
                    Value = (int)node.Kind, X = node.X, Y = node.Y
                });
            }
            // A full load or an emptied node sends the peasant home with GatherNode kept, so
            // TickReturn can send it back; TickGather then redirects it from an emptied node.
            if (e.Carry >= KingsSimStats.CarryOf(node.Kind) || node.Amount <= 0)
            {
                int keep = e.GatherNode;
                SetOrder(s, SpaceRtsOrder.ReturnCargo, 0, e.X, e.Y);
                e.GatherNode = keep;
            }
        }

        private void TickReturn(int s, KingsUnitStats us)
        {
            ref KingsEntity e = ref entities[s];
            // The hall named in the order is used only while it is own, complete and takes this
            // cargo; otherwise the nearest such building is used.
            int hall = TryGetSlot(e.OrderTarget, out int t) && IsDropOff(t, e.CarryKind) && entities[t].Owner == e.Owner ? t : NearestDropOff(s);
            if (hall < 0 || e.Carry <= 0)
            {
                // With nothing to deliver the peasant heads back to its node, or idles without
                // one.
                if (e.Carry <= 0 && e.GatherNode != 0) SetOrder(s, SpaceRtsOrder.Gather, e.GatherNode, e.X, e.Y);
                else SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                return;
            }
            ref KingsEntity h = ref entities[hall];
            // Delivery happens at the building's edge plus one tile.
            int reach = FootprintRadius(KingsSimStats.Building(h.Faction, h.Building).Footprint) + KingsFx.TileFx;
            if (Approach(s, h.X, h.Y, reach, us.Speed) == 0) return;
            ref KingsPlayerState pl = ref players[e.Owner];
            // Wood goes to the wood store; any other cargo is counted as gold.
            if (e.CarryKind == KingsResource.Wood)
            {
                pl.Wood += e.Carry;
                pl.WoodMined += e.Carry;
            }
            else
            {
                pl.Crystals += e.Carry;
                pl.CrystalsMined += e.Carry;
            }
            e.Carry = 0;
            e.CarryKind = KingsResource.None;
            // The peasant heads back to its last node with a fresh Gather order.
            int back = e.GatherNode;
            if (back != 0) SetOrder(s, SpaceRtsOrder.Gather, back, e.X, e.Y);
            else SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
            e.GatherNode = back;
        }

        private void TickBuild(int s, KingsUnitStats us)
        {
            ref KingsEntity e = ref entities[s];
            // Once the site is laid the peasant raises it like a repair.
            if (e.OrderTarget != 0)
            {
                TickRepair(s, us);
                return;
            }
            ref KingsPlayerState pl = ref players[e.Owner];
            KingsBuildingStats bs = KingsSimStats.Building(pl.Faction, e.OrderBuilding);
            // The peasant walks to within half the footprint plus a tile of the site's centre
            // before trying to lay it.
            if (Approach(s, e.OrderX, e.OrderY, FootprintRadius(bs.Footprint) + KingsFx.TileFx, us.Speed) == 0) return;
            int tx = KingsFx.ToTile(e.OrderX) - bs.Footprint / 2;
            int ty = KingsFx.ToTile(e.OrderY) - bs.Footprint / 2;
            // Stores and placement are checked again on arrival, since they may have changed since
            // the order; a failure is reported with this peasant's id.
            KingsCommandResult why = pl.Crystals < bs.Cost ? KingsCommandResult.NotEnoughCrystals
                : pl.Wood < bs.Wood ? KingsCommandResult.NotEnoughWood
                : Grid.CanPlace(e.OrderBuilding, bs.Footprint, tx, ty);
            if (why != KingsCommandResult.Ok)
            {
                Emit(new KingsSimEvent
                {
                    Kind = SpaceRtsSimEventKind.CommandFailed, Player = e.Owner, EntityId = e.Id,
                    Value = (byte)why, Value2 = (byte)SpaceRtsSimCommandKind.Build
                });
                SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                return;
            }
            // The price is paid only here, when the site is laid.
            pl.Crystals -= bs.Cost;
            pl.Wood -= bs.Wood;
            pl.CrystalsSpent += bs.Cost;
            // The site starts incomplete at a tenth of its hit points; without a free slot the
            // peasant just stops.
            int site = SpawnBuilding(e.Owner, e.OrderBuilding, tx, ty, false);
            if (site < 0)
            {
                SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                return;
            }
            // From the next tick OrderTarget holds the site's id, so the branch above sends the
            // work through TickRepair.
            e.OrderTarget = entities[site].Id;
        }

        /// <summary>Raises an unfinished building or mends a damaged one (or a siege walker) beside the peasant.</summary>
        private void TickRepair(int s, KingsUnitStats us)
        {
            ref KingsEntity e = ref entities[s];
            // A target that is gone or has changed hands ends the work.
            if (!TryGetSlot(e.OrderTarget, out int t) || entities[t].Owner != e.Owner)
            {
                SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                return;
            }
            ref KingsEntity b = ref entities[t];
            // A building is reached at its edge plus a tile, a siege walker within one tile.
            int reach = b.Class == SpaceRtsEntityClass.Building
                ? FootprintRadius(KingsSimStats.Building(b.Faction, b.Building).Footprint) + KingsFx.TileFx
                : KingsFx.TileFx;
            if (Approach(s, b.X, b.Y, reach, us.Speed) == 0) return;
            e.State = SpaceRtsEntityState.Working;
            e.Facing = (byte)KingsFx.Facing8(b.X - e.X, b.Y - e.Y, e.Facing);
            if (b.Class == SpaceRtsEntityClass.Building && !b.Complete)
            {
                int total = KingsSimStats.Building(b.Faction, b.Building).BuildTicks;
                // One tick of work per tick normally; the instant cheat applies the whole build
                // time at once.
                int step = e.Owner == CheatInstantPlayer ? total : 1;
                b.BuildProgress = Math.Min(total, b.BuildProgress + step);
                // Hit points grow with progress, at least 1 per tick: for MaxHp 1000 and 400 build
                // ticks, 1000 / 400 rounds down to 2 per tick. The long product avoids overflow
                // when step is the whole build time.
                b.Hp = Math.Min(b.MaxHp, b.Hp + Math.Max(1, (int)((long)b.MaxHp * step / total)));
                if (b.BuildProgress >= total)
                {
                    // Completion counts the building in completeCount, adds its supply and frees
                    // the peasant.
                    MarkBuildingComplete(t);
                    SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
                }
                return;
            }
            b.Hp = Math.Min(b.MaxHp, b.Hp + RepairHpPerTick);
            if (b.Hp >= b.MaxHp) SetOrder(s, SpaceRtsOrder.None, 0, e.X, e.Y);
        }

        // -------------------------------------------------------------- combat

        /// <summary>
        /// Closes on and strikes the target; false when it is gone, no longer seen, or further than
        /// <paramref name="leashTiles"/>.
        /// </summary>
        private bool Engage(int s, int targetId, KingsUnitStats us, int leashTiles)
        {
            ref KingsEntity e = ref entities[s];
            // CanTarget stops a unit chasing a foe its side no longer sees.
            if (!TryGetSlot(targetId, out int t) || entities[t].Owner == e.Owner || !CanTarget(e.Owner, targetId)) return false;
            ref KingsEntity v = ref entities[t];
            int gap = KingsFx.Dist(e.X, e.Y, v.X, v.Y);
            // The value int.MaxValue / TileFx turns the leash off; otherwise a target farther than
            // the leash in tiles is given up.
            if (leashTiles < int.MaxValue / KingsFx.TileFx && gap > leashTiles * KingsFx.TileFx) return false;
            // Reach is weapon range plus both radii, so a large target is struck from its edge.
            int reach = KingsFx.FromPx(us.Range + us.Radius) + RadiusOf(t);
            if (gap > reach)
            {
                // Out of reach the unit walks closer; a target it cannot reach ends the
                // engagement.
                if (Approach(s, v.X, v.Y, reach, us.Speed) == 2) return false;
                return true;
            }
            // Standing to fight drops the path, so moving again starts a new search.
            pathLength[s] = 0;
            e.State = SpaceRtsEntityState.Attacking;
            e.Facing = (byte)KingsFx.Facing8(v.X - e.X, v.Y - e.Y, e.Facing);
            // Inside its minimum range the unit holds but cannot fire; otherwise it waits for its
            // cooldown to reach 0.
            if (gap < KingsFx.FromPx(us.MinRange) || e.Cooldown > 0) return true;
            e.Cooldown = (short)us.Cooldown;
            KingsEffectKind shot = !us.Projectile ? KingsEffectKind.HitSpark
                : e.Unit == SpaceRtsUnitKind.SiegeWalker ? KingsEffectKind.ShotSiege : KingsEffectKind.ShotHeavy;
            // With damage 10, weapons bonus 2 at level 1 and a heavy bonus of 5, a blow against a
            // building deals 17 before armour.
            int damage = us.Damage + us.WeaponsBonus * players[e.Owner].WeaponsLevel;
            if (v.Class == SpaceRtsEntityClass.Building || v.Unit == SpaceRtsUnitKind.SiegeWalker) damage += us.BonusVsHeavy;
            Fire(s, t, damage, us.SplashRadius, us.SplashPercent, shot);
            return true;
        }

        private void Fire(int s, int t, int damage, int splashRadius, int splashPercent, KingsEffectKind shot)
        {
            ref KingsEntity e = ref entities[s];
            ref KingsEntity v = ref entities[t];
            // ShotFired carries the shooter's position in X, Y and the target's in Value2, Value3
            // for drawing the shot.
            Emit(new KingsSimEvent
            {
                Kind = SpaceRtsSimEventKind.ShotFired, Player = e.Owner, EntityId = e.Id, OtherId = v.Id,
                Unit = e.Unit, Building = e.Building, Effect = shot, X = e.X, Y = e.Y, Value2 = v.X, Value3 = v.Y
            });
            // The target's position is kept as the splash centre.
            int vx = v.X, vy = v.Y;
            Hurt(t, damage, e.Id);
            if (splashRadius <= 0) return;
            Emit(new KingsSimEvent { Kind = SpaceRtsSimEventKind.Impact, Player = e.Owner, EntityId = e.Id, Effect = KingsEffectKind.ExplosionSmall, X = vx, Y = vy });
            int r = KingsFx.FromPx(splashRadius);
            for (int o = 0; o < highWater; o++)
            {
                // Splash spares the direct target, already struck, and the shooter's own side.
                if (o == t || entities[o].Class == SpaceRtsEntityClass.None || entities[o].Owner == e.Owner) continue;
                // Each foe whose edge lies within the splash radius takes the share: 20 damage at
                // 50 percent is 10, before armour.
                if (KingsFx.Dist(vx, vy, entities[o].X, entities[o].Y) <= r + RadiusOf(o)) Hurt(o, damage * splashPercent / 100, e.Id);
            }
        }

        /// <summary>Armour (and the armour research) takes off each blow, down to the minimum.</summary>
        private void Hurt(int slot, int damage, int attackerId)
        {
            ref KingsEntity v = ref entities[slot];
            // Empty slots and entities already at 0 hit points take no more damage.
            if (v.Class == SpaceRtsEntityClass.None || v.Hp <= 0) return;
            int armour = (v.Class == SpaceRtsEntityClass.Unit ? KingsSimStats.Unit(v.Faction, v.Unit).Armour
                : KingsSimStats.Building(v.Faction, v.Building).Armour) + players[v.Owner].ArmourLevel;
            // Every blow deals at least MinDamage: damage 12 against armour 3 plus armour level 1
            // deals 8.
            v.Hp -= Math.Max(KingsSimStats.MinDamage, damage - armour);
            v.LastAttacker = attackerId;
            // UnderAttack is sent at most once per UnderAttackThrottleTicks for each side; a
            // stored 0 means never, hence the 1 stored on tick 0.
            if (tick - underAttackTick[v.Owner] >= UnderAttackThrottleTicks || underAttackTick[v.Owner] == 0)
            {
                underAttackTick[v.Owner] = tick == 0 ? 1 : tick;
                Emit(new KingsSimEvent { Kind = SpaceRtsSimEventKind.UnderAttack, Player = v.Owner, EntityId = v.Id, OtherId = attackerId, X = v.X, Y = v.Y });
            }
            // A struck soldier at rest answers back.
            if (v.Class == SpaceRtsEntityClass.Unit && v.Order == SpaceRtsOrder.None && v.Unit != SpaceRtsUnitKind.Worker) v.Target = attackerId;
        }

        /// <summary>The nearest foe this entity's side sees within the reach, or 0.</summary>
        private int FindFoe(int s, int reachFx)
        {
            ref KingsEntity e = ref entities[s];
            int best = 0;
            long bestD = long.MaxValue;
            for (int o = 0; o < highWater; o++)
            {
                ref KingsEntity f = ref entities[o];
                // Empty slots, own entities and anything this side cannot target are skipped.
                if (f.Class == SpaceRtsEntityClass.None || f.Owner == e.Owner || !CanTarget(e.Owner, f.Id)) continue;
                long d = KingsFx.DistSq(e.X, e.Y, f.X, f.Y);
                // The reach is widened by the foe's radius, so a large target counts once its edge
                // is in range.
                long r = reachFx + (long)RadiusOf(o);
                // Soldiers come before buildings at equal reach.
                if (f.Class == SpaceRtsEntityClass.Building) d += (long)KingsFx.TileFx * KingsFx.TileFx * 4;
                // The range test uses the true squared distance, while the ranking uses d with the
                // building bias of four squared tiles, so a building at distance zero ranks with a
                // soldier two tiles off; on ties the lower slot wins.
                if (KingsFx.DistSq(e.X, e.Y, f.X, f.Y) <= r * r && d < bestD)
                {
                    bestD = d;
                    best = f.Id;
                }
            }
            return best;
        }

        /// <summary>
        /// Gives -1 for a dead or unknown id, which Kill treats as no credit.
        /// </summary>
        private int OwnerOf(int id) => TryGetSlot(id, out int s) ? entities[s].Owner : -1;

        private int RadiusOf(int slot)
        {
            ref KingsEntity e = ref entities[slot];
            return e.Class == SpaceRtsEntityClass.Building
                ? FootprintRadius(KingsSimStats.Building(e.Faction, e.Building).Footprint)
                : KingsFx.FromPx(KingsSimStats.Unit(e.Faction, e.Unit).Radius);
        }

        /// <summary>
        /// Half the footprint in fixed-point: a 3-tile building has a radius of one and a half
        /// tiles.
        /// </summary>
        private static int FootprintRadius(int footprint) => footprint * KingsFx.TileFx / 2;

        // -------------------------------------------------------------- movement

        /// <summary>
        /// Walks the unit towards a point along a tile path. 0 while on the way, 1 once within
        /// <paramref name="reach"/>, 2 when the path ran out short of it (the point cannot be reached).
        /// </summary>
        private int Approach(int s, int gx, int gy, int reach, int speed)
        {
            ref KingsEntity e = ref entities[s];
            // Half a tile of slack applies only while no path is held, so a unit already close
            // enough stops without searching.
            int slack = KingsFx.TileFx / 2;
            if (KingsFx.Dist(e.X, e.Y, gx, gy) <= reach + (pathLength[s] == 0 ? slack : 0)) return 1;
            // A path is remade when none is held, or when the goal has moved more than a tile and
            // ChaseRepathTicks have passed since the last search, which limits searches while
            // chasing.
            bool stale = pathLength[s] == 0
                || KingsFx.Dist(pathGoalX[s], pathGoalY[s], gx, gy) > KingsFx.TileFx && tick - pathTick[s] >= ChaseRepathTicks;
            if (stale && !FindPath(s, gx, gy, reach)) return 2;
            int i = pathIndex[s];
            // Past the last step the path is dropped; a partial path reports 2 and a whole one
            // reports 1.
            if (i >= pathLength[s])
            {
                pathLength[s] = 0;
                return pathPartial[s] ? 2 : 1;
            }
            int wx = KingsFx.TileCentre(pathX[s * MaxPath + i]);
            int wy = KingsFx.TileCentre(pathY[s * MaxPath + i]);
            int dx = wx - e.X, dy = wy - e.Y;
            int d = KingsFx.Dist(e.X, e.Y, wx, wy);
            e.Facing = (byte)KingsFx.Facing8(dx, dy, e.Facing);
            e.State = SpaceRtsEntityState.Moving;
            // Within one step the unit snaps to the tile centre and goes on to the next step.
            if (d <= speed)
            {
                e.X = wx;
                e.Y = wy;
                pathIndex[s]++;
            }
            else
            {
                // Otherwise it moves speed units along the line: with d 500 and speed 50, an
                // offset of 300, 400 becomes a step of 30, 40. The long products keep dx * speed
                // from overflowing.
                e.X += (int)((long)dx * speed / d);
                e.Y += (int)((long)dy * speed / d);
            }
            // Tile coordinates follow the position, which UnitOn relies on.
            e.TileX = (short)KingsFx.ToTile(e.X);
            e.TileY = (short)KingsFx.ToTile(e.Y);
            return 0;
        }

        /// <summary>
        /// Breadth-first search over the walkable tiles from the unit's tile to the first tile whose
        /// centre lies within reach of the goal; without one, to the tile that came nearest.
        /// </summary>
        private bool FindPath(int s, int gx, int gy, int reach)
        {
            ref KingsEntity e = ref entities[s];
            int w = Grid.Width, h = Grid.Height;
            // The start is clamped onto the grid in case the unit stands outside it.
            int sx = Math.Max(0, Math.Min(w - 1, KingsFx.ToTile(e.X)));
            int sy = Math.Max(0, Math.Min(h - 1, KingsFx.ToTile(e.Y)));
            bfsEpoch++;
            int head = 0, tail = 0, start = sy * w + sx;
            bfsStamp[start] = bfsEpoch;
            bfsParent[start] = -1;
            bfsQueue[tail++] = start;
            int found = -1, nearest = start;
            // nearest starts as the unit's own tile, so a search that gets nowhere ends there with
            // no steps.
            long nearestD = KingsFx.DistSq(KingsFx.TileCentre(sx), KingsFx.TileCentre(sy), gx, gy);
            long reach2 = (long)reach * reach;
            while (head < tail)
            {
                int cell = bfsQueue[head++];
                int cx = cell % w, cy = cell / w;
                long d = KingsFx.DistSq(KingsFx.TileCentre(cx), KingsFx.TileCentre(cy), gx, gy);
                // Search stops at the first cell taken from the queue whose centre is within
                // reach; breadth-first order makes it one of the fewest steps away.
                if (d <= reach2) { found = cell; break; }
                if (d < nearestD) { nearestD = d; nearest = cell; }
                for (int dir = 0; dir < 8; dir++)
                {
                    // Directions 0 to 3 give the offsets (1,0), (-1,0), (0,1), (0,-1), and 4 to 7
                    // the diagonals (1,1), (-1,1), (1,-1), (-1,-1).
                    int dx = dir < 4 ? (dir == 0 ? 1 : dir == 1 ? -1 : 0) : (dir & 1) == 0 ? 1 : -1;
                    int dy = dir < 4 ? (dir == 2 ? 1 : dir == 3 ? -1 : 0) : dir < 6 ? 1 : -1;
                    int n = (cy + dy) * w + cx + dx;
                    // CanStep is asked first, so the neighbour's stamp is read only for steps it
                    // allows.
                    if (!Grid.CanStep(cx, cy, dx, dy) || bfsStamp[n] == bfsEpoch) continue;
                    bfsStamp[n] = bfsEpoch;
                    bfsParent[n] = cell;
                    bfsQueue[tail++] = n;
                }
            }
            pathPartial[s] = found < 0;
            int end = found >= 0 ? found : nearest;
            // Walk back from the end, then keep the first MaxPath steps in order.
            int steps = 0;
            // Following parents back from the end counts the steps, leaving the start tile out.
            for (int c = end; c != start && c >= 0; c = bfsParent[c]) steps++;
            // Longer paths keep only their first MaxPath steps: with 300 steps, skip is 44, k
            // counts down from 299 while walking back, and the steps at 0 to 255 from the start
            // are stored.
            int skip = Math.Max(0, steps - MaxPath);
            int length = steps - skip;
            int k = steps;
            for (int c = end; c != start && c >= 0; c = bfsParent[c])
            {
                k--;
                if (k < length)
                {
                    pathX[s * MaxPath + k] = (short)(c % w);
                    pathY[s * MaxPath + k] = (short)(c / w);
                }
            }
            // A cut path is not marked partial, so when Approach walks off its end it reports 1,
            // not 2.
            if (skip > 0) pathPartial[s] = false;
            pathLength[s] = (short)length;
            pathIndex[s] = 0;
            pathGoalX[s] = gx;
            pathGoalY[s] = gy;
            pathTick[s] = tick;
            // False only when no step was found and the start was not within reach, which Approach
            // reports as 2.
            return length > 0 || found >= 0;
        }

        // -------------------------------------------------------------- spawning and death

        private int AllocSlot()
        {
            // The lowest free slot is taken; a free slot has Id 0, as default and Kill leave it.
            for (int s = 0; s < MaxEntities; s++)
            {
                if (entities[s].Id != 0) continue;
                int gen = generation[s] + 1;
                // Generations wrap from GenMax back to 1, never 0, so an id is at least 1024 and
                // stays below CrystalIdTag.
                if (gen > GenMax) gen = 1;
                generation[s] = gen;
                entities[s] = default;
                entities[s].Id = (gen << SlotBits) | s;
                // A reused slot must not inherit the previous occupant's path.
                pathLength[s] = 0;
                if (s >= highWater) highWater = s + 1;
                return s;
            }
            // -1 once every one of the MaxEntities slots is taken.
            return -1;
        }

        private int SpawnBuilding(int player, SpaceRtsBuildingKind kind, int tx, int ty, bool complete)
        {
            int s = AllocSlot();
            if (s < 0) return -1;
            KingsBuildingStats bs = KingsSimStats.Building(players[player].Faction, kind);
            ref KingsEntity b = ref entities[s];
            b.Class = SpaceRtsEntityClass.Building;
            b.Owner = (byte)player;
            b.Faction = players[player].Faction;
            b.Building = kind;
            b.TileX = (short)tx;
            b.TileY = (short)ty;
            // Position is the footprint's centre: tile 10 with a 2-tile footprint gives 11 tiles
            // in fixed-point.
            b.X = tx * KingsFx.TileFx + bs.Footprint * KingsFx.TileFx / 2;
            b.Y = ty * KingsFx.TileFx + bs.Footprint * KingsFx.TileFx / 2;
            b.MaxHp = bs.Hp;
            // A new site starts at a tenth of its hit points, at least 1, and TickRepair raises
            // the rest.
            b.Hp = complete ? bs.Hp : Math.Max(1, bs.Hp / 10);
            b.State = complete ? SpaceRtsEntityState.Idle : SpaceRtsEntityState.Constructing;
            // The footprint is reserved on the grid under this slot and released again in Kill.
            Grid.Occupy(s, tx, ty, bs.Footprint);
            // Sites count as alive buildings at once, so an unfinished site also keeps a side in
            // the match.
            players[player].AliveBuildings++;
            Emit(new KingsSimEvent { Kind = SpaceRtsSimEventKind.BuildingPlaced, Player = player, EntityId = b.Id, Building = kind, X = b.X, Y = b.Y });
            // Buildings placed complete skip BuildingsBuilt; only laid sites add to it.
            if (complete) MarkBuildingComplete(s);
            else players[player].BuildingsBuilt++;
            return s;
        }

        private void MarkBuildingComplete(int slot)
        {
            ref KingsEntity b = ref entities[slot];
            // The guard makes sure a building is counted into completeCount once only.
            if (b.Complete) return;
            b.Complete = true;
            b.BuildProgress = KingsSimStats.Building(b.Faction, b.Building).BuildTicks;
            b.State = SpaceRtsEntityState.Idle;
            completeCount[b.Owner * 6 + (int)b.Building]++;
            Emit(new KingsSimEvent { Kind = SpaceRtsSimEventKind.BuildingCompleted, Player = b.Owner, EntityId = b.Id, Building = b.Building, X = b.X, Y = b.Y });
            // Completion may raise the supply cap.
            RecountSupply(b.Owner);
        }

        /// <summary>Places a unit on the nearest open tile around a building; -1 when there is none.</summary>
        private int SpawnUnitNear(int player, SpaceRtsUnitKind kind, int buildingSlot)
        {
            ref KingsEntity b = ref entities[buildingSlot];
            int fp = KingsSimStats.Building(b.Faction, b.Building).Footprint;
            int ox = -1, oy = -1;
            // Rings around the footprint, the side facing down first, picked in a fixed order.
            for (int r = 1; r <= 8 && ox < 0; r++)
            {
                // Ring r is the square border r tiles outside the footprint, side fp + 2r, holding
                // 4 * (fp + 2r - 1) tiles; the loop runs four passes more, which land on edge 4
                // and are skipped below. For fp 2 and r 1, side is 3 and i runs to 15.
                for (int i = 0; i < (fp + 2 * r) * 4 && ox < 0; i++)
                {
                    // Edges 0 to 3 walk the bottom row left to right, the right column upward, the
                    // top row right to left and the left column downward, each covering side
                    // tiles, so every corner is visited once.
                    int side = fp + 2 * r - 1, k = i % side, edge = i / side;
                    int tx = edge == 0 ? b.TileX - r + k : edge == 1 ? b.TileX + fp - 1 + r : edge == 2 ? b.TileX + fp - 1 + r - k : b.TileX - r;
                    int ty = edge == 0 ? b.TileY + fp - 1 + r : edge == 1 ? b.TileY + fp - 1 + r - k : edge == 2 ? b.TileY - r : b.TileY - r + k;
                    // A tile is taken when the grid calls it open and no unit stands on it.
                    if (edge < 4 && Grid.IsOpen(tx, ty) && !UnitOn(tx, ty)) { ox = tx; oy = ty; }
                }
            }
            // After 8 rings without a place no unit is made.
            if (ox < 0) return -1;
            int s = AllocSlot();
            if (s < 0) return -1;
            KingsUnitStats us = KingsSimStats.Unit(players[player].Faction, kind);
            ref KingsEntity u = ref entities[s];
            u.Class = SpaceRtsEntityClass.Unit;
            u.Owner = (byte)player;
            u.Faction = players[player].Faction;
            u.Unit = kind;
            u.X = KingsFx.TileCentre(ox);
            u.Y = KingsFx.TileCentre(oy);
            u.TileX = (short)ox;
            u.TileY = (short)oy;
            u.Hp = u.MaxHp = us.Hp;
            u.Facing = 4;
            players[player].AliveUnits++;
            Emit(new KingsSimEvent { Kind = SpaceRtsSimEventKind.UnitSpawned, Player = player, EntityId = u.Id, Unit = kind, X = u.X, Y = u.Y });
            RecountSupply(player);
            return s;
        }

        private bool UnitOn(int tx, int ty)
        {
            // Scans every slot's TileX and TileY, which Approach and SpawnUnitNear keep current.
            for (int s = 0; s < highWater; s++)
                if (entities[s].Class == SpaceRtsEntityClass.Unit && entities[s].TileX == tx && entities[s].TileY == ty) return true;
            return false;
        }

        private void Kill(int slot, int killerId, int killerPlayer)
        {
            ref KingsEntity e = ref entities[slot];
            // An empty slot is ignored, so killing the same slot twice has no further effect.
            if (e.Id == 0) return;
            int owner = e.Owner;
            // Kills are credited only to a real player other than the owner.
            bool credit = killerPlayer >= 0 && killerPlayer < Players && killerPlayer != owner;
            var ev = new KingsSimEvent { Player = owner, EntityId = e.Id, OtherId = killerId, Unit = e.Unit, Building = e.Building, X = e.X, Y = e.Y };
            if (e.Class == SpaceRtsEntityClass.Unit)
            {
                ev.Kind = SpaceRtsSimEventKind.UnitDied;
                players[owner].UnitsLost++;
                players[owner].AliveUnits--;
                if (credit) players[killerPlayer].UnitsKilled++;
            }
            else
            {
                ev.Kind = SpaceRtsSimEventKind.BuildingDestroyed;
                players[owner].BuildingsLost++;
                players[owner].AliveBuildings--;
                if (credit) players[killerPlayer].BuildingsKilled++;
                // The footprint is freed from the grid; the building's TileX, TileY is its corner,
                // as SpawnBuilding set it.
                Grid.Release(e.TileX, e.TileY, KingsSimStats.Building(e.Faction, e.Building).Footprint);
                if (e.Complete) completeCount[owner * 6 + (int)e.Building]--;
                // Research under way in the fallen building is lost with it.
                for (int k = 0; k < e.QueueCount; k++) EndResearch(owner, (KingsProduct)queue[slot * QueueSize + k]);
                // The queue bytes are cleared so the next occupant of the slot starts empty;
                // queued prices are not returned.
                for (int k = 0; k < QueueSize; k++) queue[slot * QueueSize + k] = 0;
            }
            // Emitted before the slot is cleared, which resets what the event reads from.
            Emit(in ev);
            // Clearing the slot sets Id to 0, freeing it for AllocSlot and making its old id fail
            // TryGetSlot.
            entities[slot] = default;
            RecountSupply(owner);
        }

        /// <summary>Living units and queued units use supply; complete buildings give it, up to the cap.</summary>
        private void RecountSupply(int player)
        {
            // Recomputed from scratch over every slot, so it cannot drift; called after spawns,
            // deaths, queue changes and completions.
            int cap = 0, used = 0;
            KingsFaction f = players[player].Faction;
            for (int s = 0; s < highWater; s++)
            {
                ref KingsEntity e = ref entities[s];
                if (e.Id == 0 || e.Owner != player) continue;
                if (e.Class == SpaceRtsEntityClass.Unit)
                {
                    used += KingsSimStats.Unit(f, e.Unit).Supply;
                    continue;
                }
                // Unfinished buildings give no supply.
                if (e.Complete) cap += KingsSimStats.Building(f, e.Building).SupplyProvided;
                for (int i = 0; i < e.QueueCount; i++)
                {
                    KingsProduct p = (KingsProduct)queue[s * QueueSize + i];
                    if (KingsSimStats.IsUnit(p)) used += KingsSimStats.Unit(f, KingsSimStats.UnitOf(p)).Supply;
                }
            }
            // The cap is clamped to MaxSupply; the amount used is not.
            players[player].SupplyCap = Math.Min(cap, KingsSimStats.MaxSupply);
            players[player].SupplyUsed = used;
        }

        // -------------------------------------------------------------- helpers

        /// <summary>The keep takes both cargoes; the sawpit takes wood.</summary>
        public static bool TakesCargo(SpaceRtsBuildingKind building, KingsResource cargo) =>
            building == SpaceRtsBuildingKind.HQ || (building == SpaceRtsBuildingKind.TechLab && cargo == KingsResource.Wood);

        /// <summary>A complete building that takes the cargo; None asks for any drop-off.</summary>
        private bool IsDropOff(int slot, KingsResource cargo) =>
            entities[slot].Class == SpaceRtsEntityClass.Building && entities[slot].Complete
            && TakesCargo(entities[slot].Building, cargo == KingsResource.None ? KingsResource.Wood : cargo);

        private int NearestDropOff(int s)
        {
            int best = -1;
            long bestD = long.MaxValue;
            for (int o = 0; o < highWater; o++)
            {
                // Only own complete buildings that take the carried kind count; on equal distance
                // the lower slot wins, and -1 means none.
                if (entities[o].Owner != entities[s].Owner || !IsDropOff(o, entities[s].CarryKind)) continue;
                long d = KingsFx.DistSq(entities[s].X, entities[s].Y, entities[o].X, entities[o].Y);
                if (d < bestD) { bestD = d; best = o; }
            }
            return best;
        }

        /// <summary>The nearest node of the kind that still holds something, or -1.</summary>
        public int NearestNode(int x, int y, KingsResource kind)
        {
            int best = -1;
            long bestD = long.MaxValue;
            for (int n = 0; n < nodeCount; n++)
            {
                // KingsResource.None accepts every kind; depleted nodes are skipped.
                if (nodes[n].Amount <= 0 || (kind != KingsResource.None && nodes[n].Kind != kind)) continue;
                long d = KingsFx.DistSq(x, y, nodes[n].X, nodes[n].Y);
                if (d < bestD) { bestD = d; best = n; }
            }
            return best;
        }

        /// <summary>
        /// A non-node id gives None, which NearestNode reads as any kind.
        /// </summary>
        private KingsResource KindOf(int nodeId) => TryGetNode(nodeId, out int n) ? nodes[n].Kind : KingsResource.None;

        /// <summary>
        /// Bounds are in fixed-point world units: the grid size in tiles times TileFx.
        /// </summary>
        public bool InMap(int x, int y) => x >= 0 && y >= 0 && x < Grid.Width * KingsFx.TileFx && y < Grid.Height * KingsFx.TileFx;

        /// <summary>
        /// Each call advances the match's single generator and so changes every later draw.
        /// </summary>
        public int Random(int maxExclusive) => rng.Next(maxExclusive);

        private void Emit(in KingsSimEvent e)
        {
            // Events past MaxEvents in one tick are dropped without notice.
            if (eventCount >= MaxEvents) return;
            events[eventCount] = e;
            // Each event is stamped with the tick that produced it.
            events[eventCount].Tick = tick;
            eventCount++;
        }

        private void TickVision()
        {
            for (int p = 0; p < Players; p++)
            {
                KingsFog fog = vision[p];
                // The reveal cheat marks the whole map visible for that side and skips the
                // per-entity pass.
                if (p == CheatRevealPlayer)
                {
                    fog.Reset(KingsFog.Visible);
                    continue;
                }
                // The visible marks are cleared, then rebuilt from every own unit and building,
                // each revealing its sight radius around the tile under its centre.
                fog.ClearVisible();
                for (int s = 0; s < highWater; s++)
                {
                    ref KingsEntity e = ref entities[s];
                    if (e.Class == SpaceRtsEntityClass.None || e.Owner != p) continue;
                    int sight = e.Class == SpaceRtsEntityClass.Unit ? KingsSimStats.Unit(e.Faction, e.Unit).Sight
                        : KingsSimStats.Building(e.Faction, e.Building).Sight;
                    fog.Reveal(KingsFx.ToTile(e.X), KingsFx.ToTile(e.Y), sight);
                }
            }
        }

        private void TickMatch()
        {
            // A side with no building left is out; both out in one tick is a draw.
            for (int p = 0; p < Players; p++) if (players[p].AliveBuildings <= 0) players[p].Defeated = true;
            // Surrender counts the same as defeat.
            bool d0 = players[0].Defeated || players[0].Surrendered;
            bool d1 = players[1].Defeated || players[1].Surrendered;
            if (!d0 && !d1) return;
            matchOver = true;
            // Both out gives -1; otherwise the side still standing wins. From here on Tick does no
            // more work.
            winner = d0 && d1 ? -1 : d0 ? 1 : 0;
            // The MatchOver event's Player field carries the winner, -1 for a draw.
            Emit(new KingsSimEvent { Kind = SpaceRtsSimEventKind.MatchOver, Player = winner });
        }
    }
}
