/*
 * Pins the AutoBuilder balance numbers: the share clamp, the jobs-at-once count, the per-job
 * seconds and upgrade costs, and which money sources count as income.
 */
using InternetCafeIdle.Numbers;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class AutoBuilderBalanceTests
    {
        /// <summary>
        /// 37 and 38 round to the nearer multiple of five (35 and 40), while 2 and 52 are pulled
        /// into the 5 to 50 range.
        /// </summary>
        [Theory]
        [InlineData(37, 35)]
        [InlineData(38, 40)]
        [InlineData(2, 5)]
        [InlineData(52, 50)]
        public void ShareIsClampedToFiveToFiftyInStepsOfFive(int asked, int kept)
        {
            Assert.Equal(kept, AutoBuilderBalance.ClampSharePercent(asked));
        }

        [Theory]
        [InlineData(1, 3, 1)]
        [InlineData(2, 8, 4)]
        [InlineData(99, 10, 6)]
        public void JobsAtOnceAddTierHandsToHandsLevel(int handsLevel, int tierLimit, int jobs)
        {
            Assert.Equal(jobs, AutoBuilderBalance.GetJobsAtOnce(handsLevel, tierLimit));
        }

        [Fact]
        public void UpgradesCostNothingMoreAtTheTopLevel()
        {
            // A zero next cost at the top speed or hands level marks that no further upgrade is
            // sold.
            Assert.Equal(60f, AutoBuilderBalance.GetSecondsPerJob(0));
            Assert.Equal(5f, AutoBuilderBalance.GetSecondsPerJob(AutoBuilderBalance.MaxSpeedLevel));
            Assert.Equal(new BigDouble(2e6), AutoBuilderBalance.GetNextSpeedCost(1));
            Assert.Equal(BigDouble.Zero, AutoBuilderBalance.GetNextSpeedCost(AutoBuilderBalance.MaxSpeedLevel));
            Assert.Equal(new BigDouble(2.5e8), AutoBuilderBalance.GetNextHandsCost(2));
            Assert.Equal(BigDouble.Zero, AutoBuilderBalance.GetNextHandsCost(AutoBuilderBalance.MaxHandsLevel));
        }

        /// <summary>
        /// The match is exact and case-sensitive: lowercase and null are rejected, and the
        /// builder's own budget is not income.
        /// </summary>
        [Theory]
        [InlineData("Customer session", true)]
        [InlineData("Franchise world", true)]
        [InlineData("Auto Builder budget", false)]
        [InlineData("customer session", false)]
        [InlineData(null, false)]
        public void OnlyIncomeSourcesFeedTheBuilder(string source, bool income)
        {
            Assert.Equal(income, AutoBuilderBalance.IsIncomeSource(source));
        }
    }
}
