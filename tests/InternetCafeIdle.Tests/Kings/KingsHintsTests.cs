using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The Easy teaching hints over a fresh match.</summary>
    public class KingsHintsTests
    {
        [Fact]
        public void AHintShowsOnceItsCaseHasHeldAndRestartsWhenTheCaseChanges()
        {
            var sim = new KingsSim(KingsMaps.ByIndex(0), 7, KingsFaction.Vessmark, KingsFaction.Harrowmoor);
            var hints = new KingsHints();

            hints.Update(sim, 0, 3f);
            Assert.Equal(KingsHint.None, hints.Current);
            hints.Update(sim, 0, 2.5f);
            Assert.Equal(KingsHint.IdleWorkers, hints.Current);

            // Stores enough for a muster hall outrank idle hands, and must hold in full again.
            sim.AddStartStores(0, 1000, 1000);
            hints.Update(sim, 0, 1f);
            Assert.Equal(KingsHint.None, hints.Current);
            hints.Update(sim, 0, KingsHints.HoldSeconds);
            Assert.Equal(KingsHint.TimberForHall, hints.Current);

            hints.Dismiss();
            Assert.Equal(KingsHint.None, hints.Current);
        }
    }
}
