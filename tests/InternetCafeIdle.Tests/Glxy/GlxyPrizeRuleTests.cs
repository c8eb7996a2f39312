using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>What a finished GLXY match pays, as the licence host asks it (surrender is tested through the host).</summary>
    public class GlxyPrizeRuleTests
    {
        [Theory]
        [InlineData(true, false, false, true)]
        [InlineData(true, true, false, false)]
        [InlineData(true, false, true, false)]
        public void OnlyAPlainHumanWinPaysAsAWin(bool won, bool surrendered, bool draw, bool win)
        {
            Assert.Equal(win, GlxyPrizeRule.PaysAsWin(won, surrendered, draw));
        }

        [Theory]
        [InlineData(1500, false, 1200)]
        [InlineData(700, true, 600)]
        [InlineData(-4, false, 0)]
        public void PaidTimeIsCappedByTheEdition(int seconds, bool shareware, int paid)
        {
            Assert.Equal(paid, GlxyPrizeRule.PaidSeconds(seconds, shareware));
        }
    }
}
