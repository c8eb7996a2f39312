/*
 * Runs CoreLevelMission's simulation directly, without the shell. It finds the player, moves it to
 * grid cells and steps the sim. One test checks that pressing Use at set cells moves the right
 * mover. The other checks that the goal chamber ignores damage until it turns vulnerable, and that
 * it completes the level a fixed number of ticks after it dies.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The CORE mission as CoreLevelMission builds it: the authored doors, switch and lift, and
    /// the goal chamber that ends the level.
    /// </summary>
    public class CoreGameMissionTests
    {
        private static Shooter98Actor Player(Shooter98Sim sim)
        {
            foreach (var a in sim.Actors)
                if (a.Active && a.Has(Shooter98Actor.FlagPlayer)) return a;
            return null;
        }

        /// <summary>
        /// Column and row are mapped to world coordinates through the mission's X and Z, and Y is
        /// set to the floor height at that point so the actor stands on the level.
        /// </summary>
        private static void Place(Shooter98Sim sim, CoreLevelMission m, Shooter98Actor a, float col, float row)
        {
            a.X = m.X(col);
            a.Z = m.Z(row);
            a.Y = sim.Level.FloorAt(a.X, a.Z);
            a.Yaw = 0f;
        }

        // The gate (mover 0) needs the red key; the switch at (6,13) opens the blast door (mover
        // 2); the trigger strip on the lift cells raises the lift (mover 3).
        [Theory]
        [InlineData(18.5f, 30.5f, 0, 0, false)]
        [InlineData(18.5f, 30.5f, CoreLevelMissionBurning.KeyRed, 0, true)]
        [InlineData(6.5f, 14.5f, 0, 2, true)]
        [InlineData(5.5f, 20.5f, 0, 3, true)]
        public void UsingTheWorldMovesTheMoverItNames(float col, float row, int keys, int mover, bool moves)
        {
            var m = new CoreLevelMission(CorePalette.Create());
            var sim = m.CreateSim(CoreBrains.SkillNormal, 7);
            var p = Player(sim);
            Place(sim, m, p, col, row);
            // Keys is set before pressing Use so the red-key row can pass the gate. One Step
            // processes the press, and a positive Dir on the named mover means it has started
            // moving.
            p.Keys = keys;
            p.Input.Buttons = Shooter98SimInput.Use;
            sim.Step();
            Assert.Equal(moves, sim.Movers[mover].Dir > 0);
        }

        [Fact]
        public void ChamberIsShieldedUntilItOpensAndEndsTheLevelAfterItsCollapse()
        {
            var m = new CoreLevelMission(CorePalette.Create());
            var sim = m.CreateSim(CoreBrains.SkillNormal, 7);
            var p = Player(sim);
            // The player is spared from damage so it survives the wait for the shield to drop.
            sim.NoDamageActor = p.Index;
            Shooter98Actor core = null;
            // There is no break, so if more than one active actor has the chamber's kind, the last
            // one found is kept.
            foreach (var a in sim.Actors)
                if (a.Active && a.Kind == CoreChamber.Kind) core = a;
            int health = core.Health;
            Place(sim, m, p, 19.5f, 10.5f);

            sim.Damage(core, health, p.Index);
            Assert.Equal(health, core.Health);

            for (int i = 0; i < 400 && !CoreChamber.Vulnerable(core); i++) sim.Step();
            Assert.True(CoreChamber.Vulnerable(core));
            sim.Damage(core, core.Health, p.Index);
            Assert.False(core.Alive);

            // Completion lands exactly on the DestructionTicks-th step after the kill; one step
            // short, the level is still incomplete.
            for (int i = 1; i < CoreChamber.DestructionTicks; i++) sim.Step();
            Assert.False(CoreLevelMission.IsComplete(sim));
            sim.Step();
            Assert.True(CoreLevelMission.IsComplete(sim));
        }
    }
}
