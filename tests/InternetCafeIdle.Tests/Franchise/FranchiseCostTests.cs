using InternetCafeIdle.Numbers;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class FranchiseCostTests
    {
        [Theory]
        [InlineData(0, 1, FranchiseBalance.RegionEurope, 50e6)]
        [InlineData(0, 3, FranchiseBalance.RegionEurope, 75e6)]
        [InlineData(0, 5, FranchiseBalance.RegionEurope, 125e6)]
        [InlineData(2, 1, FranchiseBalance.RegionAsia, 1.296e9)]
        [InlineData(1, 1, "Mars", 60e6)]
        [InlineData(-3, 1, FranchiseBalance.RegionEurope, 50e6)]
        [InlineData(0, 6, FranchiseBalance.RegionEurope, 0)]
        [InlineData(0, 0, FranchiseBalance.RegionEurope, 0)]
        public void ABranchLevelCostsTheOpenPriceOfItsIndexAndRegionTimesTheLevelFactor(int openIndex, int level, string region, double expected)
        {
            Assert.Equal(expected, FranchiseBalance.GetLevelPrice(openIndex, level, region).ToDouble(), 6);
        }

        [Theory]
        [InlineData("Tokyo", 3, 0.3)]
        [InlineData("Tokyo", 7, 0.5)]
        [InlineData("London", 0, 0)]
        public void ABranchSharesItsCityBaseTimesItsLevelUpToFive(string city, int level, double expected)
        {
            Assert.True(FranchiseBalance.TryGetCity(city, out FranchiseCityDefinition definition));

            Assert.Equal(expected, FranchiseBalance.GetBranchShare(definition, level).ToDouble(), 9);
        }

        [Theory]
        [InlineData(100, 100, true, 0)]
        [InlineData(100, 100.5, false, 100)]
        [InlineData(100, -1, false, 100)]
        public void TheAwayPursePaysOnlyWhatItHolds(double start, double spend, bool paid, double left)
        {
            var purse = new FranchiseWorldPurse(start);

            Assert.Equal(paid, purse.TrySpend(spend, "test"));
            Assert.Equal(new BigDouble(left), purse.Balance);
        }
    }
}
