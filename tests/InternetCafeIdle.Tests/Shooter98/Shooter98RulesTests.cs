/*
 * Exercises shared Shooter98 rules on the corridor from Shooter98LevelTests.Build.
 * Shooter98GameObjectives must complete tasks in any order while the sim keeps its exit locked
 * until a flag is set. The player's death sets the mission to Failed unless NoDamageActor names
 * him. Shooter98GamePrizeRule turns a run's completion and play time into paid seconds.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The rules the four Shooter98 games share: the level's task list and locked exit, the
    /// player's death (and the no-damage cheat that keeps it away), and the prize rule.
    /// </summary>
    [Collection("Engine")]
    public class Shooter98RulesTests
    {
        private const int PlayerFlags = Shooter98Actor.FlagPlayer | Shooter98Actor.FlagBlocking | Shooter98Actor.FlagShootable;

        [Fact]
        public void TasksLatchOutOfOrderAndTheExitWaitsForItsFlag()
        {
            var sim = new Shooter98Sim(Shooter98LevelTests.Build(false), new Shooter98SimConfig(), 7);
            sim.AddDoor(1, 2, 3f, 1);
            // The exit needs flag bit 3, the same flag that the GoalFlag task (Arg 3) watches.
            sim.ExitRequiresFlags = 1 << 3;
            Shooter98Actor player = sim.SpawnActor(3f, 3f, 0f, 0.4f, 1.6f, PlayerFlags);
            var tasks = new Shooter98GameObjectives();
            tasks.Reset(new Shooter98GameLevel
            {
                Objectives = new[]
                {
                    new Shooter98GameObjective { Kind = Shooter98GameObjectiveKind.MoverOpen, Arg = 0 },
                    new Shooter98GameObjective { Kind = Shooter98GameObjectiveKind.GoalFlag, Arg = 3 },
                    new Shooter98GameObjective { Kind = Shooter98GameObjectiveKind.Exited },
                },
            });

            // The exit is refused without the flag. Setting the flag then latches task 1 early,
            // but task 0 is still open, so Update returns false and the mission keeps running.
            sim.RunAction(new Shooter98Action(Shooter98ActionKind.Exit, 0), player.Index);
            sim.RunAction(new Shooter98Action(Shooter98ActionKind.SetFlag, 3), player.Index);
            Assert.False(tasks.Update(sim, player));
            Assert.Equal(Shooter98MissionState.Running, sim.Mission);

            // Open with argument 1 reaches the door added with 1 as its last argument, which is
            // mover 0 for the MoverOpen task. After a Step, task 0 completes, and because task 1
            // is already latched, Current jumps to 2, the Exited task.
            sim.RunAction(new Shooter98Action(Shooter98ActionKind.Open, 1), player.Index);
            sim.Step();
            Assert.True(tasks.Update(sim, player));
            Assert.Equal(2, tasks.Current);

            // With the flag set the exit now succeeds, which sets Mission to Exited and finishes
            // the last task.
            sim.RunAction(new Shooter98Action(Shooter98ActionKind.Exit, 0), player.Index);
            tasks.Update(sim, player);
            Assert.Equal(Shooter98MissionState.Exited, sim.Mission);
            Assert.True(tasks.AllDone);
        }

        [Theory]
        [InlineData(false, Shooter98MissionState.Failed)]
        [InlineData(true, Shooter98MissionState.Running)]
        public void ThePlayersDeathFailsTheMissionUnlessNoDamageProtectsHim(bool noDamage, Shooter98MissionState after)
        {
            var sim = new Shooter98Sim(Shooter98LevelTests.Build(false), new Shooter98SimConfig(), 7);
            Shooter98Actor player = sim.SpawnActor(3f, 3f, 0f, 0.4f, 1.6f, PlayerFlags);
            if (noDamage) sim.NoDamageActor = player.Index;

            // 500 damage is enough to kill the unprotected player; under NoDamageActor he survives
            // and the mission keeps running.
            sim.Damage(player, 500, -1);

            Assert.Equal(after, sim.Mission);
            Assert.Equal(noDamage, player.Alive);
        }

        [Theory]
        [InlineData(true, 30, true, 30)]
        [InlineData(false, 179, false, 179)]
        [InlineData(false, 180, true, 180)]
        [InlineData(true, 1500, true, 1200)]
        [InlineData(true, 0, false, 0)]
        public void RunsPayByPlayTimeCappedAndQuittersOnlyAfterTheMinimum(bool completed, int seconds, bool pays, int paid)
        {
            // With the default table a quitter is paid only from 180 seconds, while a completed
            // run is paid its time from 1 second. Play time is capped at 1200 seconds, and a
            // zero-second run pays nothing even when completed.
            var table = new Shooter98GamePrizeTable();
            var run = new Shooter98GameRunResult { Completed = completed, PlaySeconds = seconds };

            Assert.Equal(pays, Shooter98GamePrizeRule.ShouldPay(run, table));
            Assert.Equal(paid, Shooter98GamePrizeRule.PaidSeconds(run, table));
        }
    }
}
