/*
 * Tests the branch franchise on a fresh game context. Each test opens at most one branch through a
 * restored save, then drives it through the wallet and the event bus. One test buys a level.
 * Another tries purchases that must fail and leave everything unchanged. The last turns published
 * customer income into a once-a-second payout.
 */
using System.IO;
using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class FranchiseServiceTests
    {
        /// <summary>
        /// A level of 0 opens no branch. Any other level restores a save holding only that city's
        /// branch, using the helper shared with FranchiseWorldServiceTests.
        /// </summary>
        private static InternetCafeGameContext NewGame(string city, int level)
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "franchise-" + Path.GetRandomFileName()));
            InternetCafeGameContext context = InternetCafeGameContext.CreateNewGame("Franchise Test");
            if (level > 0)
            {
                context.Franchise.Restore(FranchiseWorldServiceTests.OpenBranch(city, level));
            }

            return context;
        }

        [Fact]
        public void BuyingTheNextLevelOfABranchPaysItsPriceAndRaisesItsShare()
        {
            InternetCafeGameContext context = NewGame("London", 1);
            BigDouble price = context.Franchise.GetNextLevelPrice("London");
            // Earning exactly the price before reading moneyBefore makes the expected balance
            // after the purchase moneyBefore minus price.
            context.Wallet.Earn(price, "test");
            BigDouble moneyBefore = context.Wallet.CurrentMoney;
            FranchiseBranchUpgraded? upgraded = null;
            context.Events.Subscribe<FranchiseBranchUpgraded>(e => upgraded = e);

            RuntimeActionResult result = context.Franchise.TryBuyNextLevel("London");

            Assert.True(result.Succeeded);
            Assert.Equal(2, context.Franchise.GetLevel("London"));
            Assert.Equal(moneyBefore - price, context.Wallet.CurrentMoney);
            Assert.Equal(2, upgraded.Value.Level);
            // The London branch is the only one open, so the total share is its level-2 share of
            // 0.12.
            Assert.Equal(0.12d, context.Franchise.TotalShare.ToDouble(), 9);
        }

        /// <summary>
        /// Each funded row fails for its own rule with plenty of money. Only the last row has the
        /// money as its blocker.
        /// </summary>
        [Theory]
        [InlineData("London", 5, true)]    // maxed
        [InlineData("Tokyo", 0, true)]     // region not researched
        [InlineData("Atlantis", 0, true)]  // no such city
        [InlineData("London", 1, false)]   // money short
        public void ALevelThatCannotBeBoughtLeavesBranchAndWalletAlone(string city, int level, bool funded)
        {
            InternetCafeGameContext context = NewGame(city, level);
            // Empties the wallet first, so unfunded rows hold no money at all and funded rows hold
            // only the sum below.
            context.Wallet.TrySpend(context.Wallet.CurrentMoney, "test");
            if (funded)
            {
                context.Wallet.Earn(new BigDouble(1, 30), "test");
            }

            BigDouble moneyBefore = context.Wallet.CurrentMoney;

            RuntimeActionResult result = context.Franchise.TryBuyNextLevel(city);

            Assert.True(result.Failed);
            // A failed purchase must leave the level where it was: 0 for a city with no open
            // branch.
            Assert.Equal(level, context.Franchise.GetLevel(city));
            Assert.Equal(moneyBefore, context.Wallet.CurrentMoney);
        }

        [Fact]
        public void BranchesPayTheirShareOfCustomerIncomeEverySecond()
        {
            InternetCafeGameContext context = NewGame("London", 1);
            BigDouble moneyBefore = context.Wallet.CurrentMoney;
            FranchiseIncomeEarned? paid = null;
            context.Events.Subscribe<FranchiseIncomeEarned>(e => paid = e);

            // One customer income of 1000 is published before any tick, so the franchise has it
            // when its second completes.
            context.Events.Publish(new CustomerIncomeEarned(1, 0, new BigDouble(1000), new BigDouble(1000), new BigDouble(1000)));
            context.Franchise.Tick(0.5f);
            // After half a second nothing is paid yet, which shows that payouts wait for a full
            // second.
            Assert.Null(paid);
            context.Franchise.Tick(0.5f);

            // 60 from 1000 puts the lone level-1 branch's share at 6%. Both the wallet and the
            // event report that same amount.
            Assert.Equal(60d, (context.Wallet.CurrentMoney - moneyBefore).ToDouble(), 9);
            Assert.Equal(60d, paid.Value.TotalRevenue.ToDouble(), 9);
        }
    }
}
