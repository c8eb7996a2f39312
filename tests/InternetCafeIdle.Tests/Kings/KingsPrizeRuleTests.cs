/*
 * Checks KingsPrizeRule, which decides what a finished KINGS match pays: whether a surrender pays
 * at all, whether a result counts as a win, and how many seconds are paid for each edition.
 */
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>What a finished KINGS match pays, as the licence host asks it.</summary>
    public class KingsPrizeRuleTests
    {
        [Theory]
        [InlineData(true, 179, false)]
        [InlineData(true, 180, true)]
        [InlineData(false, 5, true)]
        public void AnEarlySurrenderPaysNothing(bool surrendered, int seconds, bool pays)
        {
            Assert.Equal(pays, KingsPrizeRule.ShouldPay(surrendered, seconds));
        }

        [Theory]
        [InlineData(true, false, false, true)]
        [InlineData(true, true, false, false)]
        [InlineData(true, false, true, false)]
        [InlineData(false, false, false, false)]
        public void OnlyAPlainHumanWinPaysAsAWin(bool won, bool surrendered, bool draw, bool win)
        {
            Assert.Equal(win, KingsPrizeRule.PaysAsWin(won, surrendered, draw));
        }

        [Theory]
        [InlineData(1500, false, 1200)]
        [InlineData(1500, true, 600)]
        [InlineData(-4, false, 0)]
        [InlineData(300, true, 300)]
        public void PaidTimeIsCappedByTheEdition(int seconds, bool shareware, int paid)
        {
            Assert.Equal(paid, KingsPrizeRule.PaidSeconds(seconds, shareware));
        }
    }
}
