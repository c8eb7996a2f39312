/*
 * Table-driven checks of RpmPrizeRule: each row's place and finished flag must give the expected
 * pay, win and RegulationSeconds. Finished places 1 and 2 win, places 3 and 4 pay without winning,
 * and an unfinished race or a finished fifth place pays nothing and gives zero seconds.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class RpmPrizeRuleTests
    {
        [Theory]
        [InlineData(1, true, true, true, 131)]
        [InlineData(2, true, true, true, 93)]
        [InlineData(3, true, true, false, 206)]
        [InlineData(4, true, true, false, 137)]
        [InlineData(1, false, false, false, 0)]
        [InlineData(5, true, false, false, 0)]
        public void FinishedPlacesPayAndTheTopTwoWin(int place, bool finished, bool pays, bool win, int regulation)
        {
            var result = new RpmRaceResult { Place = place, Finished = finished };
            Assert.Equal(pays, RpmPrizeRule.ShouldPay(result));
            Assert.Equal(win, RpmPrizeRule.PaysAsWin(result));
            Assert.Equal(regulation, RpmPrizeRule.RegulationSeconds(result));
        }
    }
}
