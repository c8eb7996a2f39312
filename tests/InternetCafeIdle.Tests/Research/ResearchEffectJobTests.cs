/*
 * Installs research from the shipped database and checks each effect during play. The effects
 * covered are hall capacity and an extra PC slot, a third canteen product, two parallel defrag
 * drives, longer packet storms, a faster franchise call and free market refreshes. Every test
 * opens a new cafe and runs Grant, which marks a research decoded, credits money and buys it
 * through the tooling purchase.
 */
using System.Collections.Generic;
using System.Linq;
using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Rules that only research switches on, each seen in play once its research from the shipped
    /// database is installed: the hall and the line, the canteen, defrag, packet storms, franchise
    /// calls and market refreshes.
    /// </summary>
    [Collection("Engine")]
    public class ResearchEffectJobTests
    {
        /// <summary>Installs a research as if decoded, through the service's own tooling purchase.</summary>
        private static void Grant(InternetCafeGameContext context, string researchId, string choiceId = null)
        {
            context.Research.State.MarkDecoded(researchId);
            // Credits 1e15 so the purchase cannot fail for lack of money.
            context.Wallet.Earn(new BigDouble(1e15), "test");
            // A choiceId selects that option of a choice research; without one the research is
            // bought outright.
            RuntimeActionResult result = choiceId == null
                ? context.Research.TryPurchaseResearchForTooling(researchId)
                : context.Research.TryPurchaseResearchChoiceForTooling(researchId, choiceId);
            // The failure message names the research and the service's reason.
            Assert.True(result.Succeeded, researchId + ": " + result.Message);
        }

        [Fact]
        public void TheHallAndTheLineGrowPastFifteenSeatsAndASixteenthPcIsInstalled()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            Assert.Equal(15, context.Network.GetHallSeatCapacity());

            // The contract's CafeRatePlan option comes first; after the hall expansion, seat
            // capacity and visible slots both grow from 15 to 21.
            Grant(context, "IspContractV", "CafeRatePlan");
            Grant(context, "HallExpansionI");

            Assert.Equal("adsl_1_5", context.Network.CurrentNetwork.Id);
            Assert.Equal(21, context.Network.GetHallSeatCapacity());
            Assert.Equal(21, context.Network.GetVisiblePcSlotCount());
            // Takes the tier-1 part of each required component type to build one complete PC.
            List<PcComponentDefinition> parts = PcComponentRules.RequiredComponentTypes
                .Select(kind => context.ComponentCatalog.GetByCategory(kind).First(p => p.Tier == 1).ToRuntimeDefinition())
                .ToList();
            // Slot index 15 is the sixteenth slot, open only because capacity reached 21.
            Assert.True(context.TryInstallBuildPc(15, parts).Succeeded);
            Assert.True(context.Pcs.TryGetSlot(15, out PcSlotRuntime slot));
            Assert.True(slot.IsActive);
        }

        [Fact]
        public void CanteenShelvingLoadsAThirdProduct()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            CanteenService canteen = context.Canteen;
            Grant(context, "Canteen");
            Assert.True(canteen.TryBuyMachine("Drinks").Succeeded);
            foreach (string product in new[] { "Cola", "Lemonade", "IcedTea" })
            {
                Assert.True(canteen.TryBuyProduct(product).Succeeded);
            }

            // Two products load; the third is refused until CanteenShelving is installed.
            Assert.True(canteen.TryLoadProduct("Cola").Succeeded);
            Assert.True(canteen.TryLoadProduct("Lemonade").Succeeded);
            Assert.True(canteen.TryLoadProduct("IcedTea").Failed);

            Grant(context, "CanteenShelving");

            Assert.True(canteen.TryLoadProduct("IcedTea").Succeeded);
            Assert.True(canteen.IsProductLoaded("IcedTea"));
        }

        [Fact]
        public void ParallelDefragWorksTwoDrives()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            Grant(context, "DiskDefragmenter");
            Assert.Equal(1, context.Defrag.ParallelDrives);

            Grant(context, "ParallelDefrag");

            Assert.Equal(2, context.Defrag.ParallelDrives);
        }

        [Fact]
        public void LongStormsLastTenSeconds()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            var durations = new List<float>();
            // Subscribes before the grants, so any storm from then on is recorded.
            context.Events.Subscribe<PacketStormStarted>(e => durations.Add(e.DurationSeconds));
            Grant(context, "PacketStormI", "MeteredLag");
            Grant(context, "PacketStormII");
            Grant(context, "LongStorms");

            // Up to 2400 half-second frames (1200 s) are run, stopping at the first storm, whose
            // duration must be 10 seconds.
            for (int i = 0; i < 2400 && durations.Count == 0; i++)
            {
                StandInPlayer.Frame(0.5f);
            }

            Assert.NotEmpty(durations);
            Assert.Equal(10f, durations[0]);
        }

        [Fact]
        public void ASecondPhoneLineBringsTheNextFranchiseCallSooner()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            Grant(context, "Franchise");
            Grant(context, "SecondPhoneLine");
            StandInPlayer.Frame(0.05f);
            FranchiseWorldState state = context.FranchiseWorld.State;
            // Raises a call from the uk market by hand, so the test need not wait for one.
            state.CallActive = true;
            state.CallMarket = FranchiseWorldCatalog.GetMarketIndex("uk");

            Assert.True(context.FranchiseWorld.TryAnswerCall(out _, out _, out _).CanDo);

            // The next call is scheduled between 20 and 40 seconds after the answer.
            Assert.InRange(state.NextCallTime - state.Time, 20d, 40d);
        }

        [Fact]
        public void AStockFaxGivesFreeMarketRefreshes()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            Grant(context, "StockFax");
            double before = context.Wallet.CurrentMoney.ToDouble();

            // StockFax grants three free refreshes. Using one with a 100 price spends nothing and
            // leaves two. The refresh time drops from 90 s to 67.5 s, which is 0.75 of it.
            Assert.Equal(3, context.Market.FreeManualRefreshCharges);
            Assert.True(context.Market.TryManualRefresh(new BigDouble(100)).Succeeded);

            Assert.Equal(before, context.Wallet.CurrentMoney.ToDouble(), 6);
            Assert.Equal(2, context.Market.FreeManualRefreshCharges);
            Assert.Equal(67.5f, context.Market.GetAdjustedRefreshSeconds(90f), 3);
        }
    }
}
