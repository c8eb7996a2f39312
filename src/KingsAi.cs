using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The built-in rival of a skirmish. It reads only the sim and acts only through
    /// <see cref="KingsSim.Issue"/>, the same door the human uses. It is tick-driven and seeded, so
    /// the same seed plays the same match. The three levels differ in how often it thinks, how
    /// many peasants it keeps, when its first wave marches and how big the waves are; from Normal
    /// up it seeks the crown and its researches. The shareware rival marches a small, late wave.
    /// </summary>
    public sealed class KingsAi
    {
        public readonly int Player;
        public readonly SpaceRtsAiDifficulty Difficulty;
        public int WavesSent { get; private set; }
        public int CommandsIssued { get; private set; }
        public int RejectedCommands { get; private set; }

        private readonly KingsSim sim;
        private readonly int enemy;
        private readonly int thinkInterval;
        private readonly int workerCap;
        private readonly int firstWaveTick;
        private readonly int waveSupply;
        private readonly bool crown;
        private readonly int[] ids = new int[KingsSimCommand.MaxIds];
        private readonly int[] one = new int[1];
        private KingsRng rng;
        private int nextWaveTick;

        public KingsAi(KingsSim sim, int player, SpaceRtsAiDifficulty difficulty, ulong seed, bool shareware)
        {
            this.sim = sim;
            Player = player;
            enemy = 1 - player;
            Difficulty = difficulty;
            rng = new KingsRng((int)(seed ^ (seed >> 32)));
            switch (difficulty)
            {
                case SpaceRtsAiDifficulty.Easy:
                    thinkInterval = 40; workerCap = 6; firstWaveTick = 7200; waveSupply = 6; crown = false;
                    break;
                case SpaceRtsAiDifficulty.Normal:
                    thinkInterval = 20; workerCap = 10; firstWaveTick = 5000; waveSupply = 8; crown = true;
                    break;
                default:
                    thinkInterval = 10; workerCap = 14; firstWaveTick = 3000; waveSupply = 10; crown = true;
                    break;
            }
            if (shareware)
            {
                // The shareware rival's first wave is small and late.
                firstWaveTick = Math.Max(firstWaveTick, 7200);
                waveSupply = 4;
            }
            nextWaveTick = firstWaveTick + rng.Next(200);
        }

        /// <summary>The human's opening bonus per level. Only Easy gives one; Normal and up are true mirrors.</summary>
        public static void HumanStartBonus(SpaceRtsAiDifficulty difficulty, out int gold, out int wood)
        {
            bool easy = difficulty == SpaceRtsAiDifficulty.Easy;
            gold = easy ? 150 : 0;
            wood = easy ? 100 : 0;
        }

        /// <summary>Called once before each sim tick; thinks every few ticks.</summary>
        public void Update()
        {
            if (sim.MatchOver || sim.CurrentTick % thinkInterval != thinkInterval - 1) return;
            int hall = FindOwn(SpaceRtsBuildingKind.HQ, true);
            if (hall < 0) return;
            ref readonly KingsPlayerState me = ref sim.Player(Player);

            int workers = 0, soldiers = 0, army = 0;
            for (int s = 0; s < sim.EntityHighWater; s++)
            {
                ref readonly KingsEntity e = ref sim.Entity(s);
                if (e.Class != SpaceRtsEntityClass.Unit || e.Owner != Player) continue;
                if (e.Unit == SpaceRtsUnitKind.Worker)
                {
                    workers++;
                    if (e.Order == SpaceRtsOrder.None) PutToWork(e.Id, workers);
                }
                else
                {
                    ids[soldiers % ids.Length] = e.Id;
                    soldiers++;
                    army += KingsSimStats.Unit(me.Faction, e.Unit).Supply;
                }
            }

            // Houses before the cap bites, then the barracks, then the rest of the base.
            if (me.SupplyCap < KingsSimStats.MaxSupply && me.SupplyUsed + 2 >= me.SupplyCap) Build(SpaceRtsBuildingKind.Supply, hall);
            else if (FindOwn(SpaceRtsBuildingKind.Barracks, false) < 0) Build(SpaceRtsBuildingKind.Barracks, hall);
            else if (crown && me.Crowned && FindOwn(SpaceRtsBuildingKind.Factory, false) < 0) Build(SpaceRtsBuildingKind.Factory, hall);
            else if (crown && me.Crowned && FindOwn(SpaceRtsBuildingKind.Turret, false) < 0) Build(SpaceRtsBuildingKind.Turret, hall);

            if (workers < workerCap) Train(hall, KingsProduct.Worker);
            int barracks = FindOwn(SpaceRtsBuildingKind.Barracks, true);
            if (barracks >= 0)
            {
                if (crown && !me.Crowned) Train(hall, KingsProduct.Coronation);
                if (crown && me.Crowned)
                {
                    Train(barracks, KingsProduct.UpgradeWeapons);
                    Train(barracks, KingsProduct.Heavy);
                }
                Train(barracks, KingsProduct.Trooper);
            }
            int range = FindOwn(SpaceRtsBuildingKind.Factory, true);
            if (range >= 0) Train(range, rng.Next(3) == 0 && me.Crowned ? KingsProduct.SiegeWalker : KingsProduct.Skimmer);

            if (soldiers == 0) return;
            int count = Math.Min(soldiers, ids.Length);
            // A foe near the hall is met first; otherwise a big enough army marches on the enemy hall.
            if (FoeNear(hall, 12, out int fx, out int fy)) Order(SpaceRtsSimCommandKind.AttackMove, count, fx, fy);
            else if (sim.CurrentTick >= nextWaveTick && army >= waveSupply + WavesSent * 2)
            {
                Order(SpaceRtsSimCommandKind.AttackMove, count,
                    KingsFx.TileCentre(sim.Def.StartTileX[enemy] + 2), KingsFx.TileCentre(sim.Def.StartTileY[enemy] + 2));
                WavesSent++;
                nextWaveTick = sim.CurrentTick + 1200;
            }
        }

        /// <summary>Every other peasant to gold, the rest to wood, each at the nearest node of its kind.</summary>
        private void PutToWork(int id, int count)
        {
            if (!sim.TryGetSlot(id, out int s)) return;
            ref readonly KingsEntity e = ref sim.Entity(s);
            KingsResource kind = (count & 1) == 1 ? KingsResource.Gold : KingsResource.Wood;
            int node = sim.NearestNode(e.X, e.Y, kind);
            if (node < 0) node = sim.NearestNode(e.X, e.Y, KingsResource.None);
            if (node < 0) return;
            one[0] = id;
            KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Gather, Player, one, 1);
            c.TargetId = sim.Node(node).Id;
            Issue(in c);
        }

        private void Build(SpaceRtsBuildingKind kind, int hall)
        {
            // One site at a time: nothing new while a peasant walks to a site or a site stands unfinished.
            for (int s = 0; s < sim.EntityHighWater; s++)
            {
                ref readonly KingsEntity e = ref sim.Entity(s);
                if (e.Owner != Player) continue;
                if (e.Class == SpaceRtsEntityClass.Unit && e.Order == SpaceRtsOrder.Build) return;
                if (e.Class == SpaceRtsEntityClass.Building && !e.Complete) return;
            }
            ref readonly KingsPlayerState me = ref sim.Player(Player);
            KingsBuildingStats bs = KingsSimStats.Building(me.Faction, kind);
            if (me.Crystals < bs.Cost || me.Wood < bs.Wood) return;
            int worker = -1;
            for (int s = 0; s < sim.EntityHighWater && worker < 0; s++)
            {
                ref readonly KingsEntity e = ref sim.Entity(s);
                if (e.Class == SpaceRtsEntityClass.Unit && e.Owner == Player && e.Unit == SpaceRtsUnitKind.Worker && e.Carry == 0) worker = e.Id;
            }
            if (worker < 0) return;
            // Rings out from the hall, starting on a seeded side.
            ref readonly KingsEntity h = ref sim.Entity(hall);
            int start = rng.Next(4);
            for (int r = 3; r <= 12; r++)
            {
                for (int i = 0; i < 8 * r; i++)
                {
                    int k = (i + start * 2 * r) % (8 * r);
                    int side = k / (2 * r), along = k % (2 * r) - r;
                    int tx = h.TileX + 1 + (side == 0 ? along : side == 1 ? r : side == 2 ? -along : -r);
                    int ty = h.TileY + 1 + (side == 0 ? -r : side == 1 ? along : side == 2 ? r : -along);
                    if (sim.Grid.CanPlace(kind, bs.Footprint, tx, ty) != KingsCommandResult.Ok) continue;
                    one[0] = worker;
                    KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Build, Player, one, 1);
                    c.Building = kind;
                    c.TileX = tx;
                    c.TileY = ty;
                    Issue(in c);
                    return;
                }
            }
        }

        private void Train(int slot, KingsProduct product)
        {
            if (sim.Entity(slot).QueueCount >= 2) return;
            one[0] = sim.Entity(slot).Id;
            KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Train, Player, one, 1);
            c.Product = product;
            Issue(in c);
        }

        private void Order(SpaceRtsSimCommandKind kind, int count, int x, int y)
        {
            KingsSimCommand c = KingsSimCommand.Make(kind, Player, ids, count);
            c.X = x;
            c.Y = y;
            Issue(in c);
        }

        private void Issue(in KingsSimCommand c)
        {
            if (sim.Issue(in c) == KingsCommandResult.Ok) CommandsIssued++;
            else RejectedCommands++;
        }

        private int FindOwn(SpaceRtsBuildingKind kind, bool complete)
        {
            for (int s = 0; s < sim.EntityHighWater; s++)
            {
                ref readonly KingsEntity e = ref sim.Entity(s);
                if (e.Class == SpaceRtsEntityClass.Building && e.Owner == Player && e.Building == kind && (e.Complete || !complete)) return s;
            }
            return -1;
        }

        private bool FoeNear(int hall, int tiles, out int x, out int y)
        {
            ref readonly KingsEntity h = ref sim.Entity(hall);
            long reach = (long)tiles * KingsFx.TileFx;
            for (int s = 0; s < sim.EntityHighWater; s++)
            {
                ref readonly KingsEntity e = ref sim.Entity(s);
                if (e.Class == SpaceRtsEntityClass.None || e.Owner != enemy || !sim.CanTarget(Player, e.Id)) continue;
                if (KingsFx.DistSq(h.X, h.Y, e.X, e.Y) > reach * reach) continue;
                x = e.X;
                y = e.Y;
                return true;
            }
            x = y = 0;
            return false;
        }
    }
}
