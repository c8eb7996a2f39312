/*
 * Feeds amounts to the currency composer and checks the two groups it returns, then checks the
 * sprite catalog's per-kind definitions. 2345 gives 2 stacks and 3 bills, and the rest is dropped.
 * 1050 has no bills, so its second group is 5 silver coins. 95 gives 9 silver and 5 bronze coins.
 * 5e10 caps both groups at 9 GoldBar1B pieces. 3e8 gives 3 GoldBar100M pieces and an empty second
 * group.
 */
using System.IO;
using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// An income event becomes at most two groups of pieces, largest denomination first.
    /// </summary>
    [Collection("Engine")]
    public class CafeWorldMoneyBurstTests
    {
        public CafeWorldMoneyBurstTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "cafe-world-" + Path.GetRandomFileName()));
        }

        [Theory]
        [InlineData(2345d, CafeWorldCurrencyKind.DollarStack, 2, CafeWorldCurrencyKind.DollarBill, 3)]
        [InlineData(1050d, CafeWorldCurrencyKind.DollarStack, 1, CafeWorldCurrencyKind.SilverCoin, 5)]
        [InlineData(95d, CafeWorldCurrencyKind.SilverCoin, 9, CafeWorldCurrencyKind.BronzeCoin, 5)]
        [InlineData(5e10, CafeWorldCurrencyKind.GoldBar1B, 9, CafeWorldCurrencyKind.GoldBar1B, 9)]
        [InlineData(3e8, CafeWorldCurrencyKind.GoldBar100M, 3, CafeWorldCurrencyKind.BronzeCoin, 0)]
        public void AmountsBecomeTheLargestTwoGroups(double amount, CafeWorldCurrencyKind primary, int primaryCount,
            CafeWorldCurrencyKind secondary, int secondaryCount)
        {
            Assert.True(CafeWorldCurrencyComposer.TryCompose(new BigDouble(amount), out CafeWorldCurrencyComposition composition));
            Assert.Equal((primary, primaryCount), (composition.Primary.Kind, composition.Primary.Count));
            // The second group's kind is checked only when its count is positive, so an empty
            // group's kind is left unchecked.
            Assert.Equal(secondaryCount, composition.Secondary.Count);
            if (secondaryCount > 0)
            {
                Assert.Equal(secondary, composition.Secondary.Kind);
            }
        }

        [Fact]
        public void LessThanOneDollarMakesNoBurst()
        {
            // 0.99 is below one dollar, so TryCompose returns false.
            Assert.False(CafeWorldCurrencyComposer.TryCompose(new BigDouble(0.99d), out _));
        }

        [Fact]
        public void EveryTierHasItsOwnPieceAndSmallTiersCastTheSmallShadow()
        {
            // The catalog is disposable, and the using block releases it after the checks. Bills
            // use shadow offset 1 and stacks offset 2, and bronze and silver coins get different
            // sprites.
            using (var catalog = new CafeWorldCurrencySpriteCatalog())
            {
                Assert.Equal(CafeWorldCurrencyMotionClass.Bill, catalog.GetDefinition(CafeWorldCurrencyKind.DollarBill).MotionClass);
                Assert.Equal(CafeWorldCurrencyMotionClass.GoldBar, catalog.GetDefinition(CafeWorldCurrencyKind.GoldBar1B).MotionClass);
                Assert.Equal(1f, catalog.GetDefinition(CafeWorldCurrencyKind.DollarBill).ShadowOffset.x);
                Assert.Equal(2f, catalog.GetDefinition(CafeWorldCurrencyKind.DollarStack).ShadowOffset.x);
                Assert.NotSame(catalog.GetSprite(CafeWorldCurrencyKind.BronzeCoin), catalog.GetSprite(CafeWorldCurrencyKind.SilverCoin));
            }
        }
    }
}
