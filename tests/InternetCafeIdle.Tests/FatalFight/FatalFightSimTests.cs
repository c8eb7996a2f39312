using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The fight simulation under its round rules: whole matches, knockouts, time-outs and throws.</summary>
    public class FatalFightSimTests
    {
        private static readonly FatalFightRoster Roster = FatalFightRoster.CreateDefault();

        private static FatalFightSim NewMatch(int p0, int p1, uint seed)
        {
            var sim = new FatalFightSim(Roster[p0], Roster[p1], -5.5f, 5.5f, seed);
            sim.Rules = new FatalFightSimRules();
            FatalFightSimRules.StartMatch(sim);
            return sim;
        }

        private static void RunCpuMatch(FatalFightSim sim, FatalFightCpuLevel level, int maxFrames)
        {
            var cpu0 = new FatalFightCpu(sim, 0, level, 11u);
            var cpu1 = new FatalFightCpu(sim, 1, level, 23u);
            for (int frame = 0; frame < maxFrames && sim.Phase != FatalFightRoundPhase.MatchOver; frame++)
            {
                sim.Step(cpu0.Next(sim), cpu1.Next(sim));
            }
        }

        [Fact]
        public void EveryFighterPlaysACpuMatchToAResult()
        {
            Assert.Equal(6, Roster.Count);
            for (int i = 0; i < Roster.Count; i++)
            {
                var sim = NewMatch(i, (i + 1) % Roster.Count, (uint)(i + 1));
                RunCpuMatch(sim, FatalFightCpuLevel.Hard, 60 * 60 * 6);

                Assert.Equal(FatalFightRoundPhase.MatchOver, sim.Phase);
                Assert.True(sim.MatchWinner >= -1, Roster[i].Id + " left the match undecided");
                if (sim.MatchWinner >= 0)
                {
                    Assert.Equal(FatalFightSimRules.WinsNeeded, sim.Fighters[sim.MatchWinner].Wins);
                }
            }
        }
    }
}
