/*
 * Drives FranchiseWorldSim directly with its own purse, with no game context. World creates a sim
 * with money and open regions. Planted also plants the UK flagship using exactly its price, so the
 * purse ends empty. Tests call Try to act, Check to inspect without acting, Step for one time step
 * and Advance for a span cut into steps. They then read seats, block reasons and state fields. The
 * rules tested are planting, blocked actions and their reasons, growth and income, language caps,
 * rival buy-outs, trial CDs, calls, the director's automatic purchases and postcards.
 */
using InternetCafeIdle.Numbers;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class FranchiseWorldSimTests
    {
        private static readonly int Uk = FranchiseWorldCatalog.GetMarketIndex("uk");
        private static readonly int De = FranchiseWorldCatalog.GetMarketIndex("de");

        private static FranchiseWorldSim World(BigDouble money, params int[] openRegions)
        {
            var sim = new FranchiseWorldSim { Wallet = new FranchiseWorldPurse(money) };
            foreach (int region in openRegions)
            {
                sim.State.RegionOpen[region] = true;
            }

            return sim;
        }

        /// <summary>
        /// The purse holds exactly the first flagship price, so after planting the balance is zero
        /// and any later money is income.
        /// </summary>
        private static FranchiseWorldSim Planted(params int[] openRegions)
        {
            FranchiseWorldSim sim = World(FranchiseWorldTunables.FirstFlagshipPrice, openRegions);
            Assert.True(sim.Try(FranchiseWorldActionKind.Plant, Uk).CanDo);
            return sim;
        }

        [Fact]
        public void PlantingTheFirstFlagshipPaysItsPriceAndTakesTheFocus()
        {
            // Twice the price is given, so the remaining balance of one price shows the plant
            // charged exactly once.
            FranchiseWorldSim sim = World(FranchiseWorldTunables.FirstFlagshipPrice * 2d, 0);

            FranchiseWorldActionCheck check = sim.Try(FranchiseWorldActionKind.Plant, Uk);

            Assert.True(check.CanDo);
            Assert.Equal(FranchiseWorldTunables.FirstFlagshipPrice, check.Price);
            Assert.Equal(FranchiseWorldTunables.FirstFlagshipPrice, sim.Wallet.Balance);
            Assert.Equal(1, sim.Own(Uk));
            Assert.Equal(Uk, sim.State.Focus);
            Assert.Equal(FranchiseWorldBlockReason.AlreadyDone, sim.Check(FranchiseWorldActionKind.Plant, Uk).Reason);
        }

        /// <summary>
        /// Each row breaks one rule while the earlier rules still hold. The expected reason is the
        /// first rule to fail.
        /// </summary>
        [Theory]
        [InlineData(FranchiseWorldActionKind.Plant, "uk", false, false, FranchiseWorldBlockReason.RegionLocked)]
        [InlineData(FranchiseWorldActionKind.Plant, "uk", true, false, FranchiseWorldBlockReason.NotEnoughMoney)]
        [InlineData(FranchiseWorldActionKind.Plant, "de", true, false, FranchiseWorldBlockReason.NeedsFirstMarket)]
        [InlineData(FranchiseWorldActionKind.Plant, "", true, false, FranchiseWorldBlockReason.UnknownTarget)]
        [InlineData(FranchiseWorldActionKind.PhoneLines, "uk", true, false, FranchiseWorldBlockReason.NoSuchBarrier)]
        [InlineData(FranchiseWorldActionKind.Focus, "de", true, true, FranchiseWorldBlockReason.NoCafeHere)]
        [InlineData(FranchiseWorldActionKind.TrialCd, "uk", true, true, FranchiseWorldBlockReason.TrialCdsLocked)]
        [InlineData(FranchiseWorldActionKind.AnswerCall, "uk", true, true, FranchiseWorldBlockReason.NoActiveCall)]
        [InlineData(FranchiseWorldActionKind.Generators, "uk", true, true, FranchiseWorldBlockReason.NoSuchBarrier)]
        public void MarketActionsAreBlockedForTheirFirstFailingRule(FranchiseWorldActionKind kind, string market, bool europeOpen,
            bool ukPlanted, FranchiseWorldBlockReason expected)
        {
            // Unplanted rows get an empty purse, plus region 0 only when europeOpen is true.
            FranchiseWorldSim sim = ukPlanted ? Planted(0) : World(BigDouble.Zero, europeOpen ? new[] { 0 } : new int[0]);
            // The empty key gives a negative index, and Try must reject it as UnknownTarget.
            int target = FranchiseWorldCatalog.GetMarketIndex(market);
            double growthBefore = target >= 0 ? sim.State.Markets[target].Growth : 0d;

            FranchiseWorldActionCheck check = sim.Try(kind, target);

            Assert.False(check.CanDo);
            Assert.Equal(expected, check.Reason);
            // OnlyMoneyMissing must be true for NotEnoughMoney and false for every other reason.
            Assert.Equal(expected == FranchiseWorldBlockReason.NotEnoughMoney, check.OnlyMoneyMissing);
            // Growth can only be compared for a market that exists, which leaves out the
            // UnknownTarget row.
            if (target >= 0)
            {
                Assert.Equal(growthBefore, sim.State.Markets[target].Growth);
            }
        }

        [Theory]
        [InlineData(FranchiseWorldActionKind.Director, 0, FranchiseWorldBlockReason.DirectorNotYet, true)]
        [InlineData(FranchiseWorldActionKind.Director, 1, FranchiseWorldBlockReason.RegionLocked, false)]
        [InlineData(FranchiseWorldActionKind.Depot, 4, FranchiseWorldBlockReason.UnknownTarget, false)]
        [InlineData(FranchiseWorldActionKind.Project, 0, FranchiseWorldBlockReason.ProjectsLocked, false)]
        [InlineData(FranchiseWorldActionKind.BuyOut, 99, FranchiseWorldBlockReason.UnknownTarget, false)]
        [InlineData(FranchiseWorldActionKind.Service, 0, FranchiseWorldBlockReason.UnknownTarget, false)]
        public void RegionAndWorldActionsAreBlockedUntilTheirRuleHolds(FranchiseWorldActionKind kind, int target,
            FranchiseWorldBlockReason expected, bool showsPrice)
        {
            FranchiseWorldSim sim = Planted(0);

            // Check only inspects. showsPrice tells whether the blocked action still reports a
            // price.
            FranchiseWorldActionCheck check = sim.Check(kind, target);

            Assert.Equal(expected, check.Reason);
            Assert.Equal(showsPrice, check.HasPrice);
        }

        [Fact]
        public void PlantedMarketsGrowAndPayIncomeIntoTheWalletAndDirectorPot()
        {
            FranchiseWorldSim sim = Planted(0);

            // Runs 600 seconds of simulation in steps of 1.
            sim.Advance(600d, 1d);

            Assert.True(sim.Own(Uk) > 1);
            Assert.True(sim.Own(Uk) <= sim.CapSeats(Uk));
            Assert.True(sim.Wallet.Balance > BigDouble.Zero);
            // The purse was empty after planting, so the balance, the director pot and lifetime
            // income all equal the same total income.
            Assert.Equal(sim.Wallet.Balance, sim.State.DirectorPot);
            Assert.Equal(sim.State.LifetimeIncome, sim.Wallet.Balance);
        }

        [Fact]
        public void WithoutItsLanguageAMarketIsCappedAtAFifthOfItsQuota()
        {
            FranchiseWorldSim sim = World(new BigDouble(1, 300), 0);
            int german = FranchiseWorldCatalog.Markets[De].LanguageIndex;

            // 14 is a fifth of the German quota of 70.
            Assert.Equal(14, sim.CapSeats(De));
            Assert.True(sim.Try(FranchiseWorldActionKind.Language, german).CanDo);
            // Once the language is bought, the cap becomes the quota of 70 minus 16.
            Assert.Equal(70 - 16, sim.CapSeats(De));
        }

        [Fact]
        public void BuyingOutARivalHandsItsSeatsToThePlayer()
        {
            FranchiseWorldSim sim = Planted(0);
            sim.Wallet.Earn(new BigDouble(1, 300));
            int unit = FranchiseWorldCatalog.Markets[Uk].UnitIndex;

            Assert.True(sim.Try(FranchiseWorldActionKind.BuyOut, unit).CanDo);

            // The one planted cafe plus the rival's 14 seats gives 15, and the rival is left with
            // none.
            Assert.Equal(1 + 14, sim.Own(Uk));
            Assert.Equal(0, sim.Rival(Uk));
            Assert.True(sim.State.Markets[Uk].RivalGone);
            Assert.Equal(FranchiseWorldBlockReason.AlreadyDone, sim.Check(FranchiseWorldActionKind.BuyOut, unit).Reason);
        }

        [Fact]
        public void ATrialCdBurstsCafesIntoItsMarketUntilTheStockRunsOut()
        {
            // Region 1 is open too, because trial CDs are locked without it.
            FranchiseWorldSim sim = Planted(0, 1);
            sim.State.TrialCds = 1;

            FranchiseWorldActionCheck sent = sim.TrySendTrialCd(Uk, out FranchiseWorldCdPlan plan);
            // Three seconds in quarter-second steps give the burst time to place its cafes.
            sim.Advance(3d, 0.25d);

            Assert.True(sent.CanDo);
            Assert.Equal(FranchiseWorldCdKind.Burst, plan.Kind);
            Assert.Equal(3, plan.Count);
            Assert.Equal(0, sim.State.TrialCds);
            // The burst adds at least its three planned cafes to the single flagship.
            Assert.True(sim.Own(Uk) >= 1 + plan.Count);
            Assert.Equal(FranchiseWorldBlockReason.NoCdsLeft, sim.Check(FranchiseWorldActionKind.TrialCd, Uk).Reason);
        }

        [Theory]
        [InlineData(9d, false)]
        [InlineData(10d, true)]
        public void CallsRingOnlyOnceTenCafesRun(double cafes, bool rings)
        {
            FranchiseWorldSim sim = Planted(0);
            // Sets growth straight to the cafe count under test. The threshold is 10: 9 cafes
            // never ring, and 10 ring on the first step.
            sim.State.Markets[Uk].Growth = cafes;

            sim.Step(0.25d);

            Assert.Equal(rings, sim.State.CallActive);
            // CallMarket is -1 while no call is ringing.
            Assert.Equal(rings ? Uk : -1, sim.State.CallMarket);
        }

        [Fact]
        public void AnUnansweredCallIsMissedAfterTwelveSeconds()
        {
            FranchiseWorldSim sim = Planted(0);
            sim.State.Markets[Uk].Growth = 10d;

            sim.Step(0.25d);
            // One step rings the call. 13 more seconds pass the 12-second answer window, so it
            // counts as missed once.
            sim.Advance(13d, 1d);

            Assert.False(sim.State.CallActive);
            Assert.Equal(1, sim.State.CallsMissed);
        }

        [Fact]
        public void AHiredDirectorBuysAFixFromItsPotEveryFourSeconds()
        {
            FranchiseWorldSim sim = Planted(0);
            // Uses Germany because the UK has no phone-line barrier. Growth 1 gives Germany a cafe
            // so the fix can apply there.
            sim.State.Markets[De].Growth = 1d;
            sim.State.Director[0] = true;
            // The pot is funded for three phone-line fixes. Hiring director 0 lets it spend that
            // pot.
            sim.State.DirectorPot = sim.PricePhoneLines(De) * 3d;

            // At 3.5 seconds nothing has been bought yet. The next half second reaches 4 seconds,
            // and exactly one fix is bought.
            sim.Advance(3.5d, 0.5d);
            Assert.Equal(0, sim.State.DirectorBuys);
            sim.Advance(0.5d, 0.5d);

            Assert.Equal(1, sim.State.Markets[De].PhoneLevel);
            Assert.Equal(1, sim.State.DirectorBuys);
        }

        [Theory]
        [InlineData(false, false, 0, FranchiseWorldPostcardResult.NoPostcard)]
        [InlineData(true, false, 0, FranchiseWorldPostcardResult.TrialCdsLocked)]
        [InlineData(true, true, 5, FranchiseWorldPostcardResult.StockFull)]
        public void APostcardIsReadOnlyWhenMailedAndTheStockHasRoom(bool mailed, bool trialCdsOn, int stock,
            FranchiseWorldPostcardResult expected)
        {
            // A bare sim with no purse is enough, because reading a postcard only touches state.
            var sim = new FranchiseWorldSim();
            sim.State.PostcardMailed[Uk] = mailed;
            sim.State.RegionOpen[1] = trialCdsOn;
            sim.State.TrialCds = stock;

            Assert.Equal(expected, FranchiseWorldPostcards.TryRead(sim, Uk));
            // Every refusal leaves the postcard unread and the CD stock where it was. A stock of 5
            // is already full.
            Assert.False(sim.State.PostcardRead[Uk]);
            Assert.Equal(stock, sim.State.TrialCds);
        }
    }
}
