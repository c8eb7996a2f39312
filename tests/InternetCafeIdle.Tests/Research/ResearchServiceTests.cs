/*
 * Runs the research service through a freshly opened cafe with the shipped database. Decode
 * charges the manual bar and ticks until the named research is decoded. Install then buys each one
 * in the order given, so prerequisites must come first. The tests cover cost and funds on
 * purchase, pinning, install blockers, switching a chosen option, manual bar outcomes and hiring
 * researchers.
 */
using System;
using InternetCafeIdle.Numbers;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Research through the context as host/ starts the game, with the shipped research database.
    /// </summary>
    [Collection("Engine")]
    public class ResearchServiceTests
    {
        private static InternetCafeGameContext OpenCafe()
        {
            return GameStart.OpenCafe();
        }

        /// <summary>Keeps the manual bar charged and ticks until every id is decoded.</summary>
        private static void Decode(InternetCafeGameContext context, params string[] researchIds)
        {
            // Capped at 20000 half-second ticks; reaching the cap fails the test with the missing
            // ids.
            for (int tick = 0; tick < 20000; tick++)
            {
                // Research already completed also counts, so Install can be called on a path that
                // is partly installed.
                if (Array.TrueForAll(researchIds, id => context.Research.IsResearchDecoded(id) || context.Research.IsResearchCompleted(id)))
                {
                    return;
                }

                // Each tick first presses the bar with the flags of a successful press, then
                // advances research by half a second.
                context.Research.TryLoadManualResearch(true, false);
                context.Research.TickResearch(0.5f);
            }

            Assert.Fail("research was not decoded: " + string.Join(", ", researchIds));
        }

        private static void Install(InternetCafeGameContext context, params string[] researchIds)
        {
            Decode(context, researchIds);
            // Credits enough that no purchase in the list fails for money.
            context.Wallet.Earn(new BigDouble(1e12), "test");
            foreach (string id in researchIds)
            {
                context.Research.TryGetResearchDefinition(id, out ResearchDefinition definition);
                // For an A-or-B research the first choice is taken; any other research is bought
                // outright.
                RuntimeActionResult result = definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB
                    ? context.Research.TryChooseResearchOption(id, definition.Choices[0].ChoiceId)
                    : context.Research.TryPurchaseResearch(id);
                Assert.True(result.Succeeded, id + ": " + result.FailureReason);
            }
        }

        [Fact]
        public void DecodedResearchIsBoughtForItsCost()
        {
            InternetCafeGameContext context = OpenCafe();
            Decode(context, "OpenCafePermit");
            BigDouble cost = context.Research.GetResearchPurchaseCost("OpenCafePermit");
            // Clicks the starter PC slot until the wallet covers the cost, so the purchase is paid
            // from earned money.
            GameStart.ClickUntil(context, context.Intro.State.StarterPcSlotIndex, () => context.Wallet.CanAfford(cost));
            BigDouble before = context.Wallet.CurrentMoney;

            Assert.True(context.Research.TryPurchaseResearch("OpenCafePermit").Succeeded);

            Assert.Equal(ResearchStatus.Completed, context.Research.GetResearchStatus("OpenCafePermit"));
            // The wallet drops by exactly the cost, to six decimal places.
            Assert.Equal((before - cost).ToDouble(), context.Wallet.CurrentMoney.ToDouble(), 6);
        }

        [Fact]
        public void ResearchIsPinnedNextOnlyOnceThePacketSnifferIsResearched()
        {
            InternetCafeGameContext context = OpenCafe();
            // Pinning is refused before PacketSniffer is researched.
            Assert.True(context.Research.TryPinNextResearch("DoubleClickDriver").Failed);
            GameStart.ResearchThrough(context, "PacketSniffer");
            string pinned = null;
            foreach (ResearchDefinition definition in context.Research.GetResearchDefinitions())
            {
                // Picks the first definition that is queued for decode but not yet decoded, since
                // that is what can be pinned.
                if (pinned == null && context.Research.IsResearchQueuedForDecode(definition.ResearchId) && !context.Research.IsResearchDecoded(definition.ResearchId))
                {
                    pinned = definition.ResearchId;
                }
            }

            Assert.True(context.Research.TryPinNextResearch(pinned).Succeeded);
            Assert.Equal(pinned, context.Research.GetPinnedNextResearchId());
            Assert.True(context.Research.IsResearchPinnedNext(pinned));
        }

        [Fact]
        public void UnaffordablePurchaseIsRefused()
        {
            InternetCafeGameContext context = OpenCafe();
            Decode(context, "OpenCafePermit");
            // Spends the whole balance, so any cost is unaffordable.
            context.Wallet.TrySpend(context.Wallet.CurrentMoney, "test");

            RuntimeActionResult result = context.Research.TryPurchaseResearch("OpenCafePermit");

            // The refusal must report InsufficientFunds, and the research must stay uncompleted.
            Assert.Equal(RuntimeFailureReason.InsufficientFunds, result.FailureReason);
            Assert.False(context.Research.IsResearchCompleted("OpenCafePermit"));
        }

        [Fact]
        public void DecodedResearchWaitsForItsPrerequisiteToBeInstalled()
        {
            InternetCafeGameContext context = OpenCafe();
            Decode(context, "OpenCafePermit", "DoubleClickDriver");
            context.Wallet.Earn(new BigDouble(1e6), "test");

            // DoubleClickDriver is decoded, but its prerequisite OpenCafePermit is not installed.
            // The blocker reported is that prerequisite, and purchase fails until it is bought.
            Assert.True(context.Research.TryGetInstallBlocker("DoubleClickDriver", out ResearchDefinition blocker));
            Assert.Equal("OpenCafePermit", blocker.ResearchId);
            Assert.True(context.Research.TryPurchaseResearch("DoubleClickDriver").Failed);

            Assert.True(context.Research.TryPurchaseResearch("OpenCafePermit").Succeeded);
            Assert.True(context.Research.TryPurchaseResearch("DoubleClickDriver").Succeeded);
        }

        [Fact]
        public void ChosenOptionAppliesAndSwitchesForItsQuote()
        {
            InternetCafeGameContext context = OpenCafe();
            Install(context, "OpenCafePermit", "SuperSocketDirectory", "BuildModeDiskette", "UndergroundBBS");
            Decode(context, "PeakHourCalendar");
            // Choosing PeakHourIncome sets the income multiplier to 1.25. At this point a switch
            // is still NotUnlocked.
            context.Research.TryChooseResearchOption("PeakHourCalendar", "PeakHourIncome");
            Assert.Equal(1.25f, context.Research.Modifiers.PeakHourCustomerIncomeMultiplier, 3);
            Assert.Equal(ResearchChoiceSwitchBlockReason.NotUnlocked, context.Research.GetChoiceSwitchQuote("PeakHourCalendar").BlockReason);

            // Once these five are installed, the quote targets the other option, PeakHourTraffic.
            Install(context, "DoubleClickDriver", "FastHoldInterrupt", "CafeView", "BeigeBoxWarranty", "HexEditor");
            ResearchChoiceSwitchQuote quote = context.Research.GetChoiceSwitchQuote("PeakHourCalendar");
            Assert.Equal("PeakHourTraffic", quote.TargetChoiceId);
            Assert.True(context.Research.TrySwitchResearchChoice("PeakHourCalendar").Succeeded);

            Assert.Equal("PeakHourTraffic", context.Research.GetSelectedChoiceId("PeakHourCalendar"));
            Assert.Equal(1, context.Research.GetChoiceSwitchCount("PeakHourCalendar"));
            // After the switch, income returns to 1 and the interval multiplier takes the 1.25, so
            // only the selected option applies.
            Assert.Equal(1f, context.Research.Modifiers.PeakHourCustomerIncomeMultiplier, 3);
            Assert.Equal(1.25f, context.Research.Modifiers.PeakHourCustomerIntervalMultiplier, 3);
            // A non-choice research reports NotChoiceResearch, and BeigeBoxWarranty reports
            // Locked.
            Assert.Equal(ResearchChoiceSwitchBlockReason.NotChoiceResearch, context.Research.GetChoiceSwitchQuote("OpenCafePermit").BlockReason);
            Assert.Equal(ResearchChoiceSwitchBlockReason.Locked, context.Research.GetChoiceSwitchQuote("BeigeBoxWarranty").BlockReason);
        }

        [Fact]
        public void ManualResearchPressesChargeMissAndHitDanger()
        {
            InternetCafeGameContext context = OpenCafe();
            ManualResearchState bar = context.Research.State.ManualResearch;
            // Before any upgrade, a press with both flags false still charges the bar by 0.1.
            Assert.Equal(ManualResearchLoadOutcome.Charged, context.Research.TryLoadManualResearch(false, false));
            Assert.Equal(0.1f, bar.Charge01, 3);

            Install(context, "OpenCafePermit", "ManualResearchAccelerator");
            // Ten presses with the first flag set charge the bar before the outcomes are probed.
            for (int i = 0; i < 10; i++)
            {
                context.Research.TryLoadManualResearch(true, false);
            }

            // Setting the second flag gives Danger and leaves charge at 0.95. A press with both
            // flags false then gives Miss and drops it by 0.03 to 0.92. A final press with only
            // the first flag gives Success and fills the bar to 1.
            Assert.Equal(ManualResearchLoadOutcome.Danger, context.Research.TryLoadManualResearch(true, true));
            Assert.Equal(0.95f, bar.Charge01, 3);
            Assert.Equal(ManualResearchLoadOutcome.Miss, context.Research.TryLoadManualResearch(false, false));
            Assert.Equal(0.92f, bar.Charge01, 3);
            Assert.Equal(ManualResearchLoadOutcome.Success, context.Research.TryLoadManualResearch(true, false));
            Assert.Equal(1f, bar.Charge01, 3);
        }

        [Theory]
        [InlineData(ResearcherType.Intern, "OpenCafePermit,ManualResearchAccelerator")]
        [InlineData(ResearcherType.ScriptKiddie, "OpenCafePermit,SuperSocketDirectory,BuildModeDiskette,UndergroundBBS")]
        public void ResearchersAreHiredOnceTheirTierIsResearched(ResearcherType type, string unlockPath)
        {
            InternetCafeGameContext context = OpenCafe();
            context.Wallet.Earn(new BigDouble(1e12), "test");
            // Hiring fails before the unlock path is installed, even with ample money.
            Assert.True(context.Research.TryHireResearcher(type).Failed);

            Install(context, unlockPath.Split(','));
            BigDouble before = context.Wallet.CurrentMoney;
            BigDouble cost = context.Research.GetResearcherCost(type);

            // A successful hire adds one researcher and takes its quoted cost from the wallet.
            Assert.True(context.Research.TryHireResearcher(type).Succeeded);
            Assert.Equal(1, context.Research.GetResearcherCount(type));
            Assert.Equal((before - cost).ToDouble(), context.Wallet.CurrentMoney.ToDouble(), 3);
        }
    }
}
