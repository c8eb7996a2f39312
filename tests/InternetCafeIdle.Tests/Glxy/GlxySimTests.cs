/*
 * Drives SpaceRtsSim through whole matches on its maps: the opening state, gathering, training,
 * building, surrender, defeat by losing buildings, an attack that ends a match, cheats and the
 * rival AI. The helpers find entity slots by owner and class, wrap a one-entity command for Issue,
 * and tick until a count runs out or the match ends. Commands go in through Issue, and most
 * effects are checked only after at least one Tick, so the tests always issue first, then tick,
 * then read Player, Entity or CompleteCount.
 */
using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The GLXY skirmish simulation on the three maps: setup, economy, orders, results and cheats.</summary>
    public class GlxySimTests
    {
        /// <summary>
        /// Player indices that are passed to the sim as owners, winners and command issuers.
        /// </summary>
        private const int Human = 0, Rival = 1;

        /// <summary>
        /// Map 0 and seed 7 are the defaults, with Thalassin as player 0 and Veiled as player 1.
        /// </summary>
        private static SpaceRtsSim NewMatch(int map = 0, int seed = 7)
        {
            return new SpaceRtsSim(SpaceRtsMaps.ByIndex(map), seed, SpaceRtsFaction.Thalassin, SpaceRtsFaction.Veiled);
        }

        /// <summary>
        /// Returns every live slot below EntityHighWater that matches the owner and class, in slot
        /// order. Slots whose Id is 0 are left out.
        /// </summary>
        private static List<int> Slots(SpaceRtsSim sim, int player, SpaceRtsEntityClass cls)
        {
            var slots = new List<int>();
            for (int s = 0; s < sim.EntityHighWater; s++)
                if (sim.Entity(s).Id != 0 && sim.Entity(s).Owner == player && sim.Entity(s).Class == cls) slots.Add(s);
            return slots;
        }

        /// <summary>
        /// Sets Kind, Player, Ids and IdCount on the given command, overwriting whatever the caller
        /// put there, so callers only need to fill the order's own fields such as TargetId,
        /// Product, Building or tiles. The single id is read from the slot when the order is built.
        /// </summary>
        private static SpaceRtsCommandResult Order(SpaceRtsSim sim, SpaceRtsSimCommandKind kind, int player, int slot, SpaceRtsSimCommand extra = default)
        {
            extra.Kind = kind;
            extra.Player = player;
            extra.Ids = new[] { sim.Entity(slot).Id };
            extra.IdCount = 1;
            return sim.Issue(in extra);
        }

        /// <summary>
        /// Ticks stop as soon as MatchOver is set, so the tick count is an upper bound and not an
        /// exact duration.
        /// </summary>
        private static void Run(SpaceRtsSim sim, int ticks)
        {
            for (int i = 0; i < ticks && !sim.MatchOver; i++) sim.Tick();
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void EachMapOpensWithAnHqAndFourWorkersPerSideAndBasesJoinedByGround(int map)
        {
            SpaceRtsSim sim = NewMatch(map);

            for (int p = 0; p < SpaceRtsSim.Players; p++)
            {
                // At the start each side has exactly one complete HQ, 4 units using 4 supply, and
                // a cap of 10.
                Assert.Equal(1, sim.CompleteCount(p, SpaceRtsBuildingKind.HQ));
                Assert.Equal(4, sim.Player(p).AliveUnits);
                Assert.Equal(4, sim.Player(p).SupplyUsed);
                Assert.Equal(10, sim.Player(p).SupplyCap);
            }
            // A walk over the grid from one HQ's side reaches the other's.
            SpaceRtsMapDef def = sim.Def;
            SpaceRtsSimGrid g = sim.Grid;
            var seen = new bool[g.Width * g.Height];
            var queue = new Queue<int>();
            // The walk starts 4 tiles right and 4 tiles down from player 0's start tile.
            int start = (def.StartTileY[0] + 4) * g.Width + def.StartTileX[0] + 4;
            seen[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int t = queue.Dequeue(), tx = t % g.Width, ty = t / g.Width;
                // Visits all eight neighbours and leaves moves to CanStep, so both diagonal and
                // straight steps count when the grid allows them.
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if (g.CanStep(tx, ty, dx, dy) && !seen[(ty + dy) * g.Width + tx + dx])
                        {
                            seen[(ty + dy) * g.Width + tx + dx] = true;
                            queue.Enqueue((ty + dy) * g.Width + tx + dx);
                        }
            }
            // The target is the tile one up and one left of player 1's start tile. Marking it seen
            // shows a ground path between the two bases.
            Assert.True(seen[(def.StartTileY[1] - 1) * g.Width + def.StartTileX[1] - 1]);
        }

        [Fact]
        public void WorkersSentToCrystalsBringThemHome()
        {
            SpaceRtsSim sim = NewMatch();
            List<int> workers = Slots(sim, Human, SpaceRtsEntityClass.Unit);
            int node = 0;
            // Each worker gets its own node: indices 0, 1, 2 and 3 for the four starting workers.
            foreach (int w in workers)
                Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Gather, Human, w,
                    new SpaceRtsSimCommand { TargetId = sim.Node(node++).Id }));

            Run(sim, 1200);

            Assert.True(sim.Player(Human).CrystalsMined > 0);
            // With the 100 starting crystals, the current total must equal 100 plus everything
            // mined, so nothing was spent during the run.
            Assert.Equal(100 + sim.Player(Human).CrystalsMined, sim.Player(Human).Crystals);
        }

        [Fact]
        public void TrainingAWorkerCostsItsPriceAndAddsTheUnitAfterItsBuildTime()
        {
            SpaceRtsSim sim = NewMatch();
            int hq = Slots(sim, Human, SpaceRtsEntityClass.Building)[0];

            Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, Human, hq,
                new SpaceRtsSimCommand { Product = SpaceRtsProduct.Worker }));
            // One tick is enough to take the price and count the supply. From 100 crystals the
            // worker leaves 50, and supply goes from 4 to 5 before the unit exists.
            sim.Tick();
            Assert.Equal(50, sim.Player(Human).Crystals);
            Assert.Equal(5, sim.Player(Human).SupplyUsed);

            // After 310 more ticks the worker has appeared: 5 living units and one unit built.
            Run(sim, 310);

            Assert.Equal(5, sim.Player(Human).AliveUnits);
            Assert.Equal(1, sim.Player(Human).UnitsBuilt);
        }

        [Theory]
        [InlineData(SpaceRtsProduct.Heavy, SpaceRtsCommandResult.WrongKind)]
        [InlineData(SpaceRtsProduct.UpgradeWeapons, SpaceRtsCommandResult.WrongKind)]
        [InlineData(SpaceRtsProduct.None, SpaceRtsCommandResult.WrongKind)]
        public void AnHqTrainsOnlyWorkers(SpaceRtsProduct product, SpaceRtsCommandResult expected)
        {
            SpaceRtsSim sim = NewMatch();
            int hq = Slots(sim, Human, SpaceRtsEntityClass.Building)[0];

            // Heavy units, the weapons upgrade and None are all refused as the wrong kind for an
            // HQ.
            Assert.Equal(expected, Order(sim, SpaceRtsSimCommandKind.Train, Human, hq, new SpaceRtsSimCommand { Product = product }));
        }

        [Theory]
        [InlineData(200, 5, SpaceRtsCommandResult.QueueFull)]
        [InlineData(0, 2, SpaceRtsCommandResult.NotEnoughCrystals)]
        public void TrainingIsRefusedOnAFullQueueOrWithoutCrystals(int extra, int queued, SpaceRtsCommandResult expected)
        {
            SpaceRtsSim sim = NewMatch();
            // First case: 100 plus 200 crystals pays for 5 workers at 50 each, so the 6th fails on
            // the queue limit. Second case: the 100 starting crystals pay for 2 workers, so the
            // 3rd fails for lack of crystals.
            sim.AddStartCrystals(Human, extra);
            int hq = Slots(sim, Human, SpaceRtsEntityClass.Building)[0];
            var worker = new SpaceRtsSimCommand { Product = SpaceRtsProduct.Worker };
            for (int i = 0; i < queued; i++)
            {
                Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, Human, hq, worker));
                // The tick after each order makes it take effect before the next one is checked.
                sim.Tick();
            }

            Assert.Equal(expected, Order(sim, SpaceRtsSimCommandKind.Train, Human, hq, worker));
        }

        [Theory]
        [InlineData(SpaceRtsBuildingKind.Barracks, SpaceRtsCommandResult.Ok)]
        [InlineData(SpaceRtsBuildingKind.Factory, SpaceRtsCommandResult.MissingRequirement)]
        [InlineData(SpaceRtsBuildingKind.Turret, SpaceRtsCommandResult.MissingRequirement)]
        public void BuildingsNeedTheirRequirementsStanding(SpaceRtsBuildingKind kind, SpaceRtsCommandResult expected)
        {
            // Built out in full, with the same map, seed and factions as NewMatch.
            var sim = new SpaceRtsSim(SpaceRtsMaps.ByIndex(0), 7, SpaceRtsFaction.Thalassin, SpaceRtsFaction.Veiled);
            Assert.True(sim.AddStartCrystals(Human, 500));
            int worker = Slots(sim, Human, SpaceRtsEntityClass.Unit)[0];

            // Only the HQ stands, so a Barracks at tile (10, 11) is accepted while a Factory and a
            // Turret are refused for a missing requirement.
            Assert.Equal(expected, Order(sim, SpaceRtsSimCommandKind.Build, Human, worker,
                new SpaceRtsSimCommand { Building = kind, TileX = 10, TileY = 11 }));
        }

        [Fact]
        public void AWorkerLaysAndFinishesASupplyBuildingWhichRaisesTheCap()
        {
            SpaceRtsSim sim = NewMatch();
            int worker = Slots(sim, Human, SpaceRtsEntityClass.Unit)[0];

            Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Build, Human, worker,
                new SpaceRtsSimCommand { Building = SpaceRtsBuildingKind.Supply, TileX = 10, TileY = 11 }));
            // After 200 ticks the Supply building has taken all 100 starting crystals and stands
            // unfinished next to the HQ, making two buildings.
            Run(sim, 200);
            Assert.Equal(0, sim.Player(Human).Crystals);
            Assert.Equal(2, sim.Player(Human).AliveBuildings);

            Run(sim, 600);

            Assert.Equal(1, sim.CompleteCount(Human, SpaceRtsBuildingKind.Supply));
            // Finishing the Supply raises the cap from 10 to 18.
            Assert.Equal(18, sim.Player(Human).SupplyCap);
            Assert.Equal(1, sim.Player(Human).BuildingsBuilt);
        }

        [Fact]
        public void ASurrenderGivesTheMatchToTheOtherSide()
        {
            SpaceRtsSim sim = NewMatch();
            // A surrender carries no entity ids: a null array and a count of 0.
            var surrender = SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.Surrender, Human, null, 0);

            Assert.Equal(SpaceRtsCommandResult.Ok, sim.Issue(in surrender));
            sim.Tick();

            Assert.True(sim.MatchOver);
            Assert.Equal(Rival, sim.Winner);
            // Once the match is over, further commands are refused with MatchOver.
            Assert.Equal(SpaceRtsCommandResult.MatchOver, sim.Issue(in surrender));
        }

        [Fact]
        public void ASideWithNoBuildingsLeftLosesAndTheKillsAreCredited()
        {
            SpaceRtsSim sim = NewMatch();
            int attacker = sim.Entity(Slots(sim, Human, SpaceRtsEntityClass.Unit)[0]).Id;
            // Each rival building is killed directly and credited to the human attacker's id and
            // player. The rival starts with only its HQ, so exactly one kill and one loss are
            // recorded.
            foreach (int b in Slots(sim, Rival, SpaceRtsEntityClass.Building)) sim.Kill(b, attacker, Human);

            sim.Tick();

            Assert.True(sim.MatchOver);
            Assert.Equal(Human, sim.Winner);
            Assert.Equal(1, sim.Player(Human).BuildingsKilled);
            Assert.Equal(1, sim.Player(Rival).BuildingsLost);
        }

        [Fact]
        public void TroopersSentAtTheRivalBaseDestroyItAndWinTheMatch()
        {
            SpaceRtsSim sim = NewMatch();
            sim.AddStartCrystals(Human, 2000);
            // Large funds plus the instant cheat let the barracks and the troopers finish within
            // the short runs below.
            sim.CheatInstantPlayer = Human;
            int worker = Slots(sim, Human, SpaceRtsEntityClass.Unit)[0];
            Order(sim, SpaceRtsSimCommandKind.Build, Human, worker,
                new SpaceRtsSimCommand { Building = SpaceRtsBuildingKind.Barracks, TileX = 10, TileY = 11 });
            Run(sim, 300);
            Assert.Equal(1, sim.CompleteCount(Human, SpaceRtsBuildingKind.Barracks));
            int barracks = Slots(sim, Human, SpaceRtsEntityClass.Building).Find(s => sim.Entity(s).Building == SpaceRtsBuildingKind.Barracks);
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, Human, barracks,
                    new SpaceRtsSimCommand { Product = SpaceRtsProduct.Trooper }));
                // Two ticks after each order let the instant cheat turn that trooper out before
                // the next order.
                Run(sim, 2);
            }
            Run(sim, 20);
            List<int> troopers = Slots(sim, Human, SpaceRtsEntityClass.Unit).FindAll(s => sim.Entity(s).Unit == SpaceRtsUnitKind.Trooper);
            Assert.Equal(5, troopers.Count);
            int hq = Slots(sim, Rival, SpaceRtsEntityClass.Building)[0];
            // Make is given a five-slot id array, which is then filled with the trooper ids. The
            // target point is the rival HQ's own X and Y.
            var attack = SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.AttackMove, Human, new int[5], 5);
            for (int i = 0; i < 5; i++) attack.Ids[i] = sim.Entity(troopers[i]).Id;
            attack.X = sim.Entity(hq).X;
            attack.Y = sim.Entity(hq).Y;
            Assert.Equal(SpaceRtsCommandResult.Ok, sim.Issue(in attack));

            // Up to 6000 ticks for the troopers to walk over and destroy the HQ. Run stops early
            // once the match ends.
            Run(sim, 6000);

            Assert.True(sim.MatchOver);
            Assert.Equal(Human, sim.Winner);
            Assert.Equal(1, sim.Player(Human).BuildingsKilled);
        }

        [Fact]
        public void TheInstantCheatFinishesTrainingAtOnce()
        {
            SpaceRtsSim sim = NewMatch();
            int hq = Slots(sim, Human, SpaceRtsEntityClass.Building)[0];
            sim.CheatInstantPlayer = Human;
            Order(sim, SpaceRtsSimCommandKind.Train, Human, hq, new SpaceRtsSimCommand { Product = SpaceRtsProduct.Worker });

            // Three ticks, compared with more than 300 without the cheat.
            Run(sim, 3);

            Assert.Equal(5, sim.Player(Human).AliveUnits);
        }

        /// <summary>
        /// Lays the building, ticks up to 600 times until one of that kind is complete, asserts
        /// exactly one, and returns the first building slot of that kind.
        /// </summary>
        private static int BuildAndFinish(SpaceRtsSim sim, int worker, SpaceRtsBuildingKind kind, int tx, int ty)
        {
            Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Build, Human, worker,
                new SpaceRtsSimCommand { Building = kind, TileX = tx, TileY = ty }));
            for (int i = 0; i < 600 && sim.CompleteCount(Human, kind) == 0; i++) sim.Tick();
            Assert.Equal(1, sim.CompleteCount(Human, kind));
            return Slots(sim, Human, SpaceRtsEntityClass.Building).Find(s => sim.Entity(s).Building == kind);
        }

        [Fact]
        public void AnUpgradeQueuedInADemolishedLabCanBeResearchedAgain()
        {
            SpaceRtsSim sim = NewMatch();
            sim.AddStartCrystals(Human, 1000);
            sim.CheatInstantPlayer = Human;
            List<int> workers = Slots(sim, Human, SpaceRtsEntityClass.Unit);
            BuildAndFinish(sim, workers[0], SpaceRtsBuildingKind.Barracks, 10, 11);
            BuildAndFinish(sim, workers[1], SpaceRtsBuildingKind.Factory, 2, 11);
            int lab = BuildAndFinish(sim, workers[2], SpaceRtsBuildingKind.TechLab, 6, 11);
            var weapons = new SpaceRtsSimCommand { Product = SpaceRtsProduct.UpgradeWeapons };
            // The cheat is switched off so the upgrade stays queued in the lab instead of
            // finishing at once.
            sim.CheatInstantPlayer = -1;
            Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, Human, lab, weapons));
            sim.Tick();

            // QueueSlot is -1 here. The rebuild below expects to lay a new TechLab on the same
            // tiles and find exactly one complete, so after this tick the old lab must no longer
            // count.
            Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Cancel, Human, lab,
                new SpaceRtsSimCommand { QueueSlot = -1 }));
            sim.Tick();
            sim.CheatInstantPlayer = Human;
            lab = BuildAndFinish(sim, workers[2], SpaceRtsBuildingKind.TechLab, 6, 11);

            // Accepting the upgrade again shows that a research lost with its lab is not recorded
            // as done.
            Assert.Equal(SpaceRtsCommandResult.Ok, Order(sim, SpaceRtsSimCommandKind.Train, Human, lab, weapons));
        }

        [Theory]
        [InlineData(false, SpaceRtsFog.Unexplored)]
        [InlineData(true, SpaceRtsFog.Visible)]
        public void TheRevealCheatLightsTheRivalBase(bool reveal, byte expected)
        {
            SpaceRtsSim sim = NewMatch();
            // -1 assigns the cheat to no player.
            sim.CheatRevealPlayer = reveal ? Human : -1;

            sim.Tick();

            // Checks the fog state of the rival's start tile as the human sees it.
            Assert.Equal(expected, sim.Vision(Human).Get(sim.Def.StartTileX[Rival], sim.Def.StartTileY[Rival]));
            // Whether the rival's first building can be targeted matches whether its base was
            // revealed.
            Assert.Equal(reveal, sim.CanTarget(Human, sim.Entity(Slots(sim, Rival, SpaceRtsEntityClass.Building)[0]).Id));
        }

        [Fact]
        public void TheRivalAiGathersTrainsWorkersAndBuilds()
        {
            SpaceRtsSim sim = NewMatch();
            // The AI acts before each tick, so the orders it issues are applied by that tick.
            var ai = new SpaceRtsAi(sim, Rival, SpaceRtsAiDifficulty.Normal, 99UL);

            for (int i = 0; i < 4000 && !sim.MatchOver; i++)
            {
                ai.Update();
                sim.Tick();
            }

            Assert.True(sim.Player(Rival).CrystalsMined > 0);
            Assert.True(sim.Player(Rival).UnitsBuilt > 0);
            // More than one living building means the AI placed at least one building beyond its
            // HQ.
            Assert.True(sim.Player(Rival).AliveBuildings > 1);
        }
    }
}
