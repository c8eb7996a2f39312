/*
 * Each test opens a fresh cafe through GameStart.OpenCafe, drives one PC job through the game
 * context, and checks the outcome on the PC in a slot and on the wallet balance. Most tests first
 * credit the wallet with 1e6 so that the price does not decide the result, and research-gated jobs
 * call GameStart.ResearchThrough before acting. Part resolves a catalog id to a runtime definition
 * and PcAt reads the PC runtime from a slot. The Auto Builder test advances simulated time with
 * StandInPlayer.Frame and counts MoneySpent events published on the context's event bus.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// PC jobs in the running game: a bought part, a build from the template, ready PC offers, a
    /// part of a tier research unlocks, an overclock, a market refresh and the Auto Builder.
    /// </summary>
    [Collection("Engine")]
    public class PcJobTests
    {
        /// <summary>
        /// Fails the test with the id as the message when the catalog has no part with that id,
        /// then converts the asset to its runtime definition.
        /// </summary>
        private static PcComponentDefinition Part(InternetCafeGameContext context, string id)
        {
            Assert.True(context.ComponentCatalog.TryGetById(id, out PcComponentDefinitionAsset asset), id);
            return asset.ToRuntimeDefinition();
        }

        /// <summary>
        /// Fails the test when the slot cannot be read, so callers can use the returned PC
        /// directly.
        /// </summary>
        private static PcRuntime PcAt(InternetCafeGameContext context, int slot)
        {
            Assert.True(context.Pcs.TryGetSlot(slot, out PcSlotRuntime runtime));
            return runtime.Pc;
        }

        [Fact]
        public void ABoughtPartIsInstalledIntoThePc()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            context.Wallet.Earn(new BigDouble(1e6), "test");
            PcComponentDefinition board = Part(context, "tier1_system_board");
            // The price is read before the install so the balance check compares against what the
            // store charges: starting from 1e6 with price p, the wallet must end at 1e6 - p,
            // matched to 6 decimal places.
            double price = context.GetComponentPurchasePrice(board).ToDouble();
            double before = context.Wallet.CurrentMoney.ToDouble();

            Assert.True(context.TryInstallComponent(0, board).Succeeded);

            Assert.Contains(PcAt(context, 0).Components, c => c.Id == "tier1_system_board");
            Assert.Equal(before - price, context.Wallet.CurrentMoney.ToDouble(), 6);
        }

        [Fact]
        public void APcIsBuiltFromTheTemplate()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            context.Wallet.Earn(new BigDouble(1e6), "test");
            // Picks exactly one tier-1 part for each required component type; Single throws,
            // failing the test, if a category has no tier-1 part or more than one.
            foreach (PcComponentType kind in PcComponentRules.RequiredComponentTypes)
            {
                Assert.True(context.BuildTemplate.SetPart(kind, context.ComponentCatalog.GetByCategory(kind).Single(p => p.Tier == 1).Id));
            }

            // The template holds only component ids, so each one is resolved back through the
            // catalog.
            List<PcComponentDefinition> parts = context.BuildTemplate.GetSelectedParts().Select(p => Part(context, p.ComponentId)).ToList();
            // The quote is checked first so a refusal reports its own message, and its price is
            // the amount the wallet is expected to lose.
            BuildPcQuote quote = context.GetBuildPcQuote(0, parts);
            Assert.True(quote.CanInstall, quote.Message);
            double before = context.Wallet.CurrentMoney.ToDouble();

            Assert.True(context.TryInstallBuildPc(0, parts).Succeeded);

            Assert.All(PcAt(context, 0).Components, c => Assert.Equal(1, c.Tier));
            Assert.Equal(before - quote.Price.ToDouble(), context.Wallet.CurrentMoney.ToDouble(), 6);
        }

        [Fact]
        public void AReadyPcOfferIsInstalled()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            context.Wallet.Earn(new BigDouble(1e6), "test");
            var config = Resources.Load<ReadyPcGenerationConfig>("Configs/ReadyPcGenerationConfig");
            IReadOnlyList<ReadyPcOffer> offers = context.ReadyPcs.GenerateIfNeeded(config);
            // First throws when no generated offer can be installed on slot 0, which fails the
            // test before the install.
            ReadyPcOffer offer = offers.First(o => context.GetReadyPcOfferInstallQuote(0, o).CanInstall);

            Assert.True(context.TryInstallReadyPcOffer(0, offer).Succeeded);

            // The sequence comparison is order-sensitive, so the PC must hold the offer's parts in
            // the same order.
            Assert.Equal(offer.Components.Select(c => c.Id), PcAt(context, 0).Components.Select(c => c.Id));
        }

        [Fact]
        public void NoReadyPcOfferIsFree()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            // No money is credited, so offers are generated whatever the balance is.
            var config = Resources.Load<ReadyPcGenerationConfig>("Configs/ReadyPcGenerationConfig");

            IReadOnlyList<ReadyPcOffer> offers = context.ReadyPcs.GenerateIfNeeded(config);

            Assert.NotEmpty(offers);
            // The offer id is the failure message, naming any offer priced at zero or below.
            Assert.All(offers, o => Assert.True(o.Price > BigDouble.Zero, o.OfferId));
        }

        [Fact]
        public void AReadyPcCardShowsTheUpgradeBadgeOnlyForAGainOnTheChosenDesk()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            var config = Resources.Load<ReadyPcGenerationConfig>("Configs/ReadyPcGenerationConfig");
            // Only the first offer is passed in, so the analyzer's result is keyed by that offer's
            // id.
            var offers = new List<ReadyPcOffer> { context.ReadyPcs.GenerateIfNeeded(config)[0] };
            var card = new GameObject("Card").AddComponent<ReadyPCCardView>();
            var badge = new GameObject("Upgrade");
            // The prefab wires the badge.
            typeof(ReadyPCCardView).GetField("upgradeAvailableVisual", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(card, badge);

            // With no desk chosen there is no PC to improve.
            card.Render(offers[0], false, PCStoreImpactAnalyzer.AnalyzeReadyPcOptions(context, -1, offers, context.Research)[offers[0].OfferId]);
            card.SetAffordable(true);
            // Desk -1 selects no PC, so the badge stays off even when the card is affordable.
            Assert.False(badge.activeSelf);

            // The same offer analysed against slot 0 is expected to show the badge.
            card.Render(offers[0], false, PCStoreImpactAnalyzer.AnalyzeReadyPcOptions(context, 0, offers, context.Research)[offers[0].OfferId]);
            card.SetAffordable(true);
            Assert.True(badge.activeSelf);
        }

        [Fact]
        public void AHardwareTierUnlockedByResearchReachesTheStore()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            PcComponentDefinition processor = Part(context, "tier2_processor");
            // The wallet is not credited yet; the quote is expected to name the research lock as
            // the reason.
            Assert.Equal(PcComponentInstallFailureReason.ComponentLockedByResearch, context.GetComponentInstallQuote(0, processor).FailureReason);

            GameStart.ResearchThrough(context, "SuperSocketDirectory");
            context.Wallet.Earn(new BigDouble(1e6), "test");

            Assert.True(context.TryInstallComponent(0, processor).Succeeded);
            Assert.Contains(PcAt(context, 0).Components, c => c.Id == "tier2_processor");
        }

        [Fact]
        public void TheBuildPanelJudgesAnUpgradeByItsBuildPartCost()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            // Cable Ties cuts the build cost, not the store price.
            GameStart.ResearchThrough(context, "CableTies");
            Assert.True(context.ComponentCatalog.TryGetById("tier2_processor", out PcComponentDefinitionAsset processor));
            // After Cable Ties the build cost of the same part is expected to be below its store
            // purchase price.
            BigDouble build = context.GetBuildPartCost(processor.ToRuntimeDefinition());
            BigDouble purchase = context.GetComponentPurchasePrice(processor.ToRuntimeDefinition());
            Assert.True(build < purchase);
            // Money halfway between the two prices affords the build part, not the store part.
            Assert.True(context.Wallet.TrySpend(context.Wallet.CurrentMoney - (build + purchase) / new BigDouble(2d), "test").Succeeded);

            var components = new List<PcComponentDefinitionAsset> { processor };
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> result =
                PCStoreUpgradeAvailabilityAnalyzer.AnalyzeBuildComponents(context, 0, components, null);

            // True means the build panel counts the processor as an affordable upgrade at that
            // balance.
            Assert.True(result[processor]);
        }

        [Fact]
        public void AnOverclockedPcEarnsMore()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            GameStart.ResearchThrough(context, "Overclock");
            PcRuntime pc = PcAt(context, 0);
            // The same PcRuntime is read again after the overclock, so its revenue must change on
            // this object.
            BigDouble before = pc.PcMinuteRevenue;

            // The argument is one sixtieth of the PC's minute revenue, e.g. 120 per minute gives
            // 2.
            Assert.True(context.Pcs.TryOverclockPc(0, pc.PcMinuteRevenue / new BigDouble(60d)).Succeeded);

            Assert.True(pc.IsOverclocked);
            Assert.True(pc.PcMinuteRevenue > before);
        }

        [Fact]
        public void AMarketRefreshChangesTheOffers()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            List<PcComponentDefinition> parts = context.ComponentCatalog.GetAll().Select(a => a.ToRuntimeDefinition()).ToList();
            // Snapshots every catalog part's current offer price as a double, in catalog order.
            List<double> before = parts.Select(p => context.Market.GetComponentOffer(p).Price.ToDouble()).ToList();

            Assert.True(context.Market.TryManualRefresh(BigDouble.Zero).Succeeded);

            // List inequality passes if at least one part's price differs after the refresh.
            Assert.NotEqual(before, parts.Select(p => context.Market.GetComponentOffer(p).Price.ToDouble()).ToList());
        }

        [Fact]
        public void TheAutoBuilderBuysPartsWithItsShareOfIncome()
        {
            InternetCafeGameContext context = GameStart.OpenCafe();
            GameStart.ResearchThrough(context, "DebugExeScript");
            // The starter slot comes from the intro state rather than being assumed to be 0.
            int slot = context.Intro.State.StarterPcSlotIndex;
            int budgetTakes = 0;
            // Counts only the spends labelled with the Auto Builder's budget reason.
            context.Events.Subscribe<MoneySpent>(spent => budgetTakes += spent.Reason == "Auto Builder budget" ? 1 : 0);
            // Up to 20000 clicks, each followed by a half-second frame, so at most 10000 simulated
            // seconds; the loop stops as soon as the PC holds any part of tier 1 or higher.
            for (int i = 0; i < 20000 && !PcAt(context, slot).Components.Any(c => c.Tier >= 1); i++)
            {
                context.ManualClick.ClickPc(slot);
                StandInPlayer.Frame(0.5f);
            }

            Assert.Contains(PcAt(context, slot).Components, c => c.Tier >= 1);
            Assert.NotEmpty(context.AutoBuilder.RecentWork);
            Assert.True(budgetTakes > 0, "the builder took no share of income");
        }
    }
}
