using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class Dunk98PrizeRuleTests
    {
        [Theory]
        [InlineData(300, true, 120)]
        [InlineData(90, true, 90)]
        [InlineData(300, false, 300)]
        public void SharewarePaysForTwoMinutesAtMost(int regulationSeconds, bool shareware, int paid)
        {
            Assert.Equal(paid, Dunk98PrizeRule.PaidSeconds(regulationSeconds, shareware));
        }
    }
}
