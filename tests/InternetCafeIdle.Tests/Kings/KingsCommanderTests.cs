/*
 * Drives KingsCommander the way the pointer and keyboard would. A sim and view are centred on
 * player 0's base, ticked once and synced before the commander is made. Clicks select entities, a
 * right-click gives a context order, and a letter triggers a command card slot. Every order is
 * checked only after a sim tick.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The KINGS controls: the pointer and letters on the commander, orders into the sim.</summary>
    public class KingsCommanderTests
    {
        /// <summary>
        /// Map 0 with seed 1001, Vessmark as player 0 and Harrowmoor as player 1.
        /// </summary>
        private readonly KingsSim sim = new KingsSim(KingsMaps.ByIndex(0), 1001, KingsFaction.Vessmark, KingsFaction.Harrowmoor);
        private readonly KingsCommander commander;

        public KingsCommanderTests()
        {
            // The view centres on player 0's base and syncs after one tick, so the entities are on
            // screen before any clicks.
            var view = new KingsSimView(sim) { ViewerPlayer = 0 };
            view.BaseOf(0, out int x, out int y);
            view.CentreOn(x, y);
            sim.Tick();
            view.Sync();
            commander = new KingsCommander(sim, view, 0);
        }

        /// <summary>
        /// Returns the first slot owned by player 0 with the given class, or -1 if there is none.
        /// </summary>
        private int Slot(SpaceRtsEntityClass cls)
        {
            for (int s = 0; s < sim.EntityHighWater; s++)
                if (sim.Entity(s).Class == cls && sim.Entity(s).Owner == 0) return s;
            return -1;
        }

        private void PointAt(int fx, int fy)
        {
            // World positions are in fixed-point units: they go to pixels through KingsFx.ToPx,
            // then to screen coordinates.
            commander.WorldToScreen(KingsFx.ToPx(fx), KingsFx.ToPx(fy), out int sx, out int sy);
            commander.PointerMove(sx, sy, true);
        }

        private void Click(int fx, int fy)
        {
            PointAt(fx, fy);
            // A press and release at the same spot, with the flag false on both calls, so it acts
            // as one plain click.
            commander.LeftDown(false);
            commander.LeftUp(false);
        }

        [Fact]
        public void APickedPeasantRightClickedOntoGoldGoesToMineIt()
        {
            int worker = Slot(SpaceRtsEntityClass.Unit);
            int node = sim.NearestNode(sim.Entity(worker).X, sim.Entity(worker).Y, KingsResource.Gold);

            Click(sim.Entity(worker).X, sim.Entity(worker).Y);
            PointAt(sim.Node(node).X, sim.Node(node).Y);
            commander.RightDown();
            // The right-click order only shows on the entity after this tick.
            sim.Tick();

            Assert.Equal(1, commander.SelectionCount);
            Assert.Equal(KingsCommandResult.Ok, commander.LastCommandResult);
            Assert.Equal(SpaceRtsOrder.Gather, sim.Entity(worker).Order);
            Assert.Equal(sim.Node(node).Id, sim.Entity(worker).GatherNode);
        }

        [Fact]
        public void TheKeepsCardTrainsAPeasantByItsLetterAndTellsWhatTheCrownWaitsFor()
        {
            int hall = Slot(SpaceRtsEntityClass.Building);
            Click(sim.Entity(hall).X, sim.Entity(hall).Y);

            KingsCommandSlot train = commander.CardSlot(0);
            Assert.Equal(KingsCommand.Train, train.Command);
            Assert.Equal(SpaceRtsUnitKind.Worker, train.Unit);
            // The second card slot is blocked until a Barracks stands, and the blocking building
            // comes back through the out argument.
            Assert.Equal(KingsSlotBlock.NeedsBuilding, commander.SlotBlock(1, out SpaceRtsBuildingKind needs));
            Assert.Equal(SpaceRtsBuildingKind.Barracks, needs);

            Assert.True(commander.Letter(train.Hotkey));
            sim.Tick();

            Assert.Equal(1, sim.Entity(hall).QueueCount);
            // One peasant is queued, and its price of 50 has been taken from the starting
            // crystals.
            Assert.Equal(KingsSimStats.StartCrystals - 50, sim.Player(0).Crystals);
        }
    }
}
