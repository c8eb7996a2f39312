using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The KINGS skirmish simulation on Rimewater, as the game view starts it.</summary>
    public class KingsSimTests
    {
        private const int Human = 0;
        private const int Cpu = 1;

        private static KingsSim NewSim() => new KingsSim(KingsMaps.ByIndex(0), 1001, KingsFaction.Vessmark, KingsFaction.Harrowmoor);

        private static int Find(KingsSim sim, int player, SpaceRtsEntityClass cls, SpaceRtsUnitKind unit = SpaceRtsUnitKind.Worker,
            SpaceRtsBuildingKind building = SpaceRtsBuildingKind.HQ)
        {
            for (int s = 0; s < sim.EntityHighWater; s++)
            {
                KingsEntity e = sim.Entity(s);
                if (e.Class == cls && e.Owner == player && (cls == SpaceRtsEntityClass.Unit ? e.Unit == unit : e.Building == building)) return s;
            }
            return -1;
        }

        private static int Count(KingsSim sim, int player, SpaceRtsUnitKind unit)
        {
            int n = 0;
            for (int s = 0; s < sim.EntityHighWater; s++)
                if (sim.Entity(s).Class == SpaceRtsEntityClass.Unit && sim.Entity(s).Owner == player && sim.Entity(s).Unit == unit) n++;
            return n;
        }

        private static KingsCommandResult Order(KingsSim sim, SpaceRtsSimCommandKind kind, int slot, int target = 0,
            KingsProduct product = KingsProduct.None)
        {
            KingsSimCommand c = KingsSimCommand.Make(kind, Human, new[] { sim.Entity(slot).Id }, 1);
            c.TargetId = target;
            c.Product = product;
            return sim.Issue(in c);
        }

        /// <summary>The first open site east of the player's hall.</summary>
        private static void Site(KingsSim sim, SpaceRtsBuildingKind kind, out int tx, out int ty)
        {
            KingsEntity h = sim.Entity(Find(sim, Human, SpaceRtsEntityClass.Building));
            int fp = KingsSimStats.Building(KingsFaction.Vessmark, kind).Footprint;
            for (ty = h.TileY; ty < h.TileY + 12; ty++)
                for (tx = h.TileX + 5; tx < h.TileX + 14; tx++)
                    if (sim.Grid.CanPlace(kind, fp, tx, ty) == KingsCommandResult.Ok) return;
            tx = ty = -1;
        }

        private static KingsCommandResult Build(KingsSim sim, SpaceRtsBuildingKind kind)
        {
            Site(sim, kind, out int tx, out int ty);
            return Build(sim, kind, tx, ty);
        }

        private static KingsCommandResult Build(KingsSim sim, SpaceRtsBuildingKind kind, int tx, int ty)
        {
            KingsSimCommand c = KingsSimCommand.Make(SpaceRtsSimCommandKind.Build, Human,
                new[] { sim.Entity(Find(sim, Human, SpaceRtsEntityClass.Unit)).Id }, 1);
            c.Building = kind;
            c.TileX = tx;
            c.TileY = ty;
            return sim.Issue(in c);
        }

        private static void Run(KingsSim sim, int ticks, KingsAi ai = null)
        {
            for (int i = 0; i < ticks && !sim.MatchOver; i++)
            {
                ai?.Update();
                sim.Tick();
            }
        }

        [Fact]
        public void TheAiRazesAnIdleKingdomAndWins()
        {
            KingsSim sim = NewSim();
            var ai = new KingsAi(sim, Cpu, SpaceRtsAiDifficulty.Hard, 7, false);

            Run(sim, 30000, ai);

            Assert.True(sim.MatchOver);
            Assert.Equal(Cpu, sim.Winner);
            Assert.True(sim.Player(Human).Defeated);
            Assert.True(sim.Player(Cpu).BuildingsKilled >= 1 && sim.Player(Cpu).CrystalsMined > 0 && sim.Player(Cpu).WoodMined > 0);
        }

        [Fact]
        public void SurrenderEndsTheMatchOnTheNextTickForTheOtherSide()
        {
            KingsSim sim = NewSim();

            Assert.Equal(KingsCommandResult.Ok, sim.Issue(KingsSimCommand.Make(SpaceRtsSimCommandKind.Surrender, Human, null, 0)));
            sim.Tick();

            Assert.True(sim.MatchOver);
            Assert.Equal(Cpu, sim.Winner);
            Assert.Equal(KingsCommandResult.MatchOver, sim.Issue(KingsSimCommand.Make(SpaceRtsSimCommandKind.Surrender, Cpu, null, 0)));
        }

        [Theory]
        [InlineData(KingsResource.Gold, KingsSimStats.StartCrystals + KingsSimStats.CarryAmount, KingsSimStats.StartWood)]
        [InlineData(KingsResource.Wood, KingsSimStats.StartCrystals, KingsSimStats.StartWood + KingsSimStats.WoodCarryAmount)]
        public void APeasantBringsAFullLoadOfItsNodesKindHome(KingsResource kind, int gold, int wood)
        {
            KingsSim sim = NewSim();
            int worker = Find(sim, Human, SpaceRtsEntityClass.Unit);
            int node = sim.NearestNode(sim.Entity(worker).X, sim.Entity(worker).Y, kind);

            Assert.Equal(KingsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Gather, worker, sim.Node(node).Id));
            for (int i = 0; i < 3000 && sim.Player(Human).CrystalsMined + sim.Player(Human).WoodMined == 0; i++) sim.Tick();

            Assert.Equal(gold, sim.Player(Human).Crystals);
            Assert.Equal(wood, sim.Player(Human).Wood);
            Assert.Equal(gold - KingsSimStats.StartCrystals, sim.Player(Human).CrystalsMined);
            Assert.Equal(wood - KingsSimStats.StartWood, sim.Player(Human).WoodMined);
            Assert.Equal(SpaceRtsOrder.Gather, sim.Entity(worker).Order);
        }

        [Theory]
        [InlineData(false, 240)]
        [InlineData(true, 1)]
        public void APeasantIsTrainedAfterItsTicksOrAtOnceUnderTheInstantCheat(bool instant, int ticks)
        {
            KingsSim sim = NewSim();
            if (instant) sim.CheatInstantPlayer = Human;
            int hall = Find(sim, Human, SpaceRtsEntityClass.Building);

            Assert.Equal(KingsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, hall, 0, KingsProduct.Worker));
            Run(sim, ticks - 1);
            Assert.Equal(KingsSimStats.StartWorkers, Count(sim, Human, SpaceRtsUnitKind.Worker));
            sim.Tick();

            Assert.Equal(KingsSimStats.StartWorkers + 1, Count(sim, Human, SpaceRtsUnitKind.Worker));
            Assert.Equal(KingsSimStats.StartCrystals - 50, sim.Player(Human).Crystals);
            Assert.Equal(1, sim.Player(Human).UnitsBuilt);
        }

        [Fact]
        public void TheCrownOpensTheHeavyTroopsAndTheTower()
        {
            KingsSim sim = NewSim();
            sim.CheatInstantPlayer = Human;
            sim.AddStartStores(Human, 1000, 1000);
            int hall = Find(sim, Human, SpaceRtsEntityClass.Building);

            Assert.Equal(KingsCommandResult.MissingRequirement, Order(sim, SpaceRtsSimCommandKind.Train, hall, 0, KingsProduct.Coronation));
            Assert.Equal(KingsCommandResult.Ok, Build(sim, SpaceRtsBuildingKind.Barracks));
            Run(sim, 400);
            int barracks = Find(sim, Human, SpaceRtsEntityClass.Building, building: SpaceRtsBuildingKind.Barracks);
            Assert.True(sim.Entity(barracks).Complete);
            Assert.Equal(KingsCommandResult.MissingRequirement, Order(sim, SpaceRtsSimCommandKind.Train, barracks, 0, KingsProduct.Heavy));

            Assert.Equal(KingsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, hall, 0, KingsProduct.Coronation));
            Run(sim, 2);

            Assert.True(sim.Player(Human).Crowned);
            Assert.Equal(KingsCommandResult.AlreadyResearched, Order(sim, SpaceRtsSimCommandKind.Train, hall, 0, KingsProduct.Coronation));
            Assert.Equal(KingsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, barracks, 0, KingsProduct.Heavy));
            Assert.Equal(KingsCommandResult.Ok, Build(sim, SpaceRtsBuildingKind.Turret));
        }

        [Fact]
        public void OrdersTheStoresOrTheGroundCannotCarryAreRefused()
        {
            KingsSim sim = NewSim();
            int hall = Find(sim, Human, SpaceRtsEntityClass.Building);
            KingsEntity h = sim.Entity(hall);

            // A barracks costs more wood than the opening stores hold.
            Assert.Equal(KingsCommandResult.NotEnoughWood, Build(sim, SpaceRtsBuildingKind.Barracks));
            Assert.Equal(KingsCommandResult.Blocked, Build(sim, SpaceRtsBuildingKind.Supply, h.TileX, h.TileY));
            Assert.Equal(KingsCommandResult.OutOfMap, Build(sim, SpaceRtsBuildingKind.Supply, -1, 0));
            for (int i = 0; i < 3; i++) Assert.Equal(KingsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, hall, 0, KingsProduct.Worker));
            sim.Tick();
            Assert.Equal(KingsCommandResult.NotEnoughCrystals, Order(sim, SpaceRtsSimCommandKind.Train, hall, 0, KingsProduct.Worker));
            Assert.Equal(KingsCommandResult.WrongKind, Order(sim, SpaceRtsSimCommandKind.Train, hall, 0, KingsProduct.Trooper));
        }

        [Fact]
        public void TheRevealCheatShowsTheWholeFieldAndTheFoesHall()
        {
            KingsSim sim = NewSim();
            int foeHall = Find(sim, Cpu, SpaceRtsEntityClass.Building);
            sim.Tick();
            Assert.False(sim.CanTarget(Human, sim.Entity(foeHall).Id));

            sim.CheatRevealPlayer = Human;
            sim.Tick();

            Assert.True(sim.CanTarget(Human, sim.Entity(foeHall).Id));
            Assert.All(sim.Vision(Human).State, v => Assert.Equal(KingsFog.Visible, v));
            Assert.NotEqual(KingsFog.Visible, sim.Vision(Cpu).State[0]);
        }
    }
}
