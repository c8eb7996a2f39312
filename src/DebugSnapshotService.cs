/*
 * Builds a point-in-time debug view of the running cafe. Capture copies state, wallet, customer
 * and research values out of the game context, then derives PC revenue figures, recent income
 * rates, packet storm figures and the cheapest-to-reach purchase. The capture steps run in a fixed
 * order because later ones read fields that earlier ones wrote. The Consider* helpers share four
 * ref accumulators, and each passes its candidates to ConsiderAction, which keeps the candidate
 * with the shortest active time to afford.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class DebugSnapshotService
    {
        public CoreRuntimeDebugSnapshot Capture(InternetCafeGameContext context)
        {
            // These defaults are what a null context returns. The -1 TTNMA values stay in place
            // unless CaptureMeaningfulActionMetrics finds a candidate that can be afforded in
            // finite time.
            CoreRuntimeDebugSnapshot snapshot = new CoreRuntimeDebugSnapshot
            {
                CafeName = string.Empty,
                CafeStatus = CafeStatus.Closed,
                CurrentMoney = BigDouble.Zero,
                TotalEarned = BigDouble.Zero,
                TotalSpent = BigDouble.Zero,
                GameTime = RuntimeGameTime.StartTime(),
                ActiveResearchId = string.Empty,
                ActiveResearchProgress = new ResearchProgressSnapshot(string.Empty, 0.0f, 0.0f, false),
                CompletedResearchIds = new System.Collections.Generic.List<string>(),
                NearestMeaningfulActionName = string.Empty,
                NearestMeaningfulActionActiveTTNMA = -1.0f,
                NearestMeaningfulActionPassiveTTNMA = -1.0f
            };

            if (context == null)
            {
                return snapshot;
            }

            snapshot.CafeName = context.State.CafeName;
            snapshot.CafeStatus = context.State.CafeStatus;
            snapshot.CurrentMoney = context.Wallet.CurrentMoney;
            snapshot.TotalEarned = context.Wallet.TotalEarned;
            snapshot.TotalSpent = context.Wallet.TotalSpent;
            snapshot.GameTime = context.State.CurrentTime;
            snapshot.PhysicalSlotCount = context.State.PhysicalPcSlotCount;
            snapshot.NetworkCapacity = context.State.NetworkCapacity;
            snapshot.ActiveCustomerCount = context.Customers.State.ActiveSessions.Count;
            snapshot.BlockedCustomerAttempts = context.Customers.State.BlockedCustomerAttempts;
            snapshot.TotalCustomerIncome = context.Customers.State.TotalCustomerIncome;
            snapshot.IsResearchPanelRevealed = context.Research.State.IsResearchPanelRevealed;
            snapshot.ResearcherCount = context.Research.State.ResearcherCount;
            snapshot.ActiveResearchId = context.Research.State.ActiveResearchId;
            snapshot.ActiveResearchProgress = context.Research.GetActiveResearchProgress();
            // Copying into a new list means later research completions do not change a snapshot
            // that has already been taken.
            snapshot.CompletedResearchIds = new System.Collections.Generic.List<string>(context.Research.State.CompletedResearchIds);
            // The order is required: income rates must be on the snapshot before
            // CaptureMeaningfulActionMetrics reads ActiveIncomePerSecond and
            // PassiveIncomePerSecond. TotalCustomerIncome, set above, must also come before the
            // packet storm ratio.
            CapturePcMetrics(context, snapshot);
            CaptureIncomeBalanceMetrics(context, snapshot);
            CapturePacketStormMetrics(context, snapshot);
            CaptureMeaningfulActionMetrics(context, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Adds counts straight onto the snapshot, so it expects a fresh snapshot with counters at
        /// zero. Every non-null slot within network capacity counts as available, whether or not it
        /// holds a PC. Only active PCs feed the average and best revenue. Manual revenue is summed
        /// over every PC, active or not.
        /// </summary>
        private static void CapturePcMetrics(InternetCafeGameContext context, CoreRuntimeDebugSnapshot snapshot)
        {
            BigDouble activeRevenueTotal = BigDouble.Zero;
            BigDouble bestRevenue = BigDouble.Zero;
            for (int i = 0; i < context.Pcs.Slots.Count; i++)
            {
                PcSlotRuntime slot = context.Pcs.Slots[i];
                if (slot == null) continue;
                if (slot.IsAvailableByNetworkCapacity) snapshot.AvailableSlotCount++;
                if (!slot.HasPc) continue;
                if (slot.IsActive)
                {
                    snapshot.ActivePcCount++;
                    activeRevenueTotal += slot.Pc.PcMinuteRevenue;
                    if (slot.Pc.PcMinuteRevenue > bestRevenue) bestRevenue = slot.Pc.PcMinuteRevenue;
                }

                snapshot.TotalManualIncome += slot.Pc.TotalManualRevenue;
            }

            // Without a balance config the starter revenue falls back to 1, so the ratio below
            // still has a positive divisor.
            snapshot.StarterPcMinuteRevenue = context.BalanceConfig != null ? context.BalanceConfig.StarterRevenue : (BigDouble)1;
            // For example, two active PCs earning 3 and 5 per minute give a total of 8, an average
            // of 4 and a best of 5.
            snapshot.AveragePcMinuteRevenue = snapshot.ActivePcCount > 0
                ? BigDouble.Divide(activeRevenueTotal, new BigDouble(snapshot.ActivePcCount))
                : BigDouble.Zero;
            snapshot.BestPcMinuteRevenue = bestRevenue;
            // With a best of 5 and a starter revenue of 1 the ratio is 5. It is clamped to the
            // range 0 to 1,000,000 before narrowing to float.
            snapshot.BestPcRevenueToStarterRatio = snapshot.StarterPcMinuteRevenue > BigDouble.Zero
                ? (float)BigDouble.Divide(bestRevenue, snapshot.StarterPcMinuteRevenue).ToDoubleClamped(0.0, 1000000.0)
                : 0.0f;
        }

        private static void CaptureIncomeBalanceMetrics(InternetCafeGameContext context, CoreRuntimeDebugSnapshot snapshot)
        {
            IncomeBalanceDebugTracker tracker = context.IncomeBalanceDebug;
            // Without a tracker the income fields keep their defaults, and ConsiderAction later
            // reads those defaults as the income rates.
            if (tracker == null) return;
            snapshot.ManualIncomeLast5s = tracker.ManualIncomeLast5Seconds;
            snapshot.CustomerIncomeLast5s = tracker.CustomerIncomeLast5Seconds;
            snapshot.ManualPassiveIncomeRatio = tracker.ManualPassiveIncomeRatio;
            snapshot.ActiveIncomePerSecond = tracker.ActiveIncomePerSecond;
            snapshot.PassiveIncomePerSecond = tracker.PassiveIncomePerSecond;
        }

        private static void CapturePacketStormMetrics(InternetCafeGameContext context, CoreRuntimeDebugSnapshot snapshot)
        {
            PacketStormService service = context.PacketStorm;
            PacketStormState state = service != null ? service.State : null;
            // If the service or its state is missing, the packet storm fields keep their defaults.
            // The affected-customer count below is read from the service, not from the state.
            if (state == null) return;
            snapshot.PacketStormGameplayEnabled = state.GameplayEnabled;
            snapshot.PacketStormIsActive = state.IsActive;
            snapshot.PacketStormRemainingSeconds = state.RemainingSeconds;
            snapshot.PacketStormDurationSeconds = state.DurationSeconds;
            snapshot.PacketStormCustomerIncomeMultiplier = state.CustomerIncomeMultiplier;
            snapshot.PacketStormFreezeCustomerTimers = state.FreezeCustomerSessionTimers;
            snapshot.PacketStormAddSessionSecondsOnEndMultiplier = state.AddSessionSecondsOnEndMultiplier;
            snapshot.PacketStormDoubleRemainingSessionOnce = state.DoubleRemainingSessionOnce;
            snapshot.PacketStormTriggeredTotal = state.TriggeredTotal;
            snapshot.PacketStormBonusIncomeEarnedTotal = state.BonusIncomeEarnedTotal;
            snapshot.PacketStormAffectedCustomersThisEvent = service.AffectedCustomersThisEvent;
            snapshot.PacketStormExtraSessionSecondsGrantedTotal = state.ExtraSessionSecondsGrantedTotal;
            // For example, a storm bonus of 200 against 1,000 total customer income gives 0.2.
            // This depends on Capture having already set TotalCustomerIncome.
            snapshot.PacketStormBonusIncomeCustomerIncomeRatio = snapshot.TotalCustomerIncome > BigDouble.Zero
                ? (float)BigDouble.Divide(state.BonusIncomeEarnedTotal, snapshot.TotalCustomerIncome).ToDoubleClamped(0.0, 1000000.0)
                : 0.0f;
        }

        /// <summary>
        /// The accumulators start at infinity, so the first finite candidate wins. Because
        /// ConsiderAction rejects full ties, the earlier category wins when two actions take equal
        /// time and cost the same: research first, then the researcher hire, the starter PC, and
        /// ready PCs last.
        /// </summary>
        private static void CaptureMeaningfulActionMetrics(InternetCafeGameContext context, CoreRuntimeDebugSnapshot snapshot)
        {
            if (context == null || context.Wallet == null) return;

            BigDouble currentMoney = context.Wallet.CurrentMoney;
            string nearestName = string.Empty;
            BigDouble nearestCost = BigDouble.Zero;
            float nearestActiveSeconds = float.PositiveInfinity;
            float nearestPassiveSeconds = float.PositiveInfinity;

            ConsiderResearchActions(context, currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
            ConsiderResearcherHire(context, currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
            ConsiderStarterPc(context, currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
            ConsiderReadyPcOffers(context, currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);

            // A candidate whose time is infinite can never replace the starting infinity, so a
            // value still infinite here means no action was affordable at the current income. In
            // that case the -1 defaults remain.
            if (float.IsPositiveInfinity(nearestActiveSeconds)) return;
            snapshot.NearestMeaningfulActionName = nearestName;
            snapshot.NearestMeaningfulActionCost = nearestCost;
            snapshot.NearestMeaningfulActionActiveTTNMA = nearestActiveSeconds;
            snapshot.NearestMeaningfulActionPassiveTTNMA = nearestPassiveSeconds;
        }

        /// <summary>
        /// Only research in Decoded status is offered. Single-mode research offers one purchase
        /// cost. Every other mode offers each of its choices, named "Research: Choice".
        /// </summary>
        private static void ConsiderResearchActions(
            InternetCafeGameContext context,
            BigDouble currentMoney,
            CoreRuntimeDebugSnapshot snapshot,
            ref string nearestName,
            ref BigDouble nearestCost,
            ref float nearestActiveSeconds,
            ref float nearestPassiveSeconds)
        {
            if (context.Research == null) return;
            System.Collections.Generic.IReadOnlyList<ResearchDefinition> definitions = context.Research.GetResearchDefinitions();
            for (int i = 0; definitions != null && i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (definition == null || context.Research.GetResearchStatus(definition.ResearchId) != ResearchStatus.Decoded) continue;
                if (definition.ChoiceMode == ResearchChoiceMode.Single)
                {
                    ConsiderAction(definition.DisplayName, context.Research.GetResearchPurchaseCost(definition.ResearchId), currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
                    continue;
                }

                System.Collections.Generic.IReadOnlyList<ResearchChoiceDefinition> choices = definition.Choices;
                for (int j = 0; choices != null && j < choices.Count; j++)
                {
                    ResearchChoiceDefinition choice = choices[j];
                    // HasChoiceBeenSelected is keyed by research id alone, so once any choice of a
                    // research is picked, all of that research's remaining choices are skipped.
                    if (choice == null || context.Research.HasChoiceBeenSelected(definition.ResearchId)) continue;
                    ConsiderAction(definition.DisplayName + ": " + choice.DisplayName, context.Research.GetResearchChoicePurchaseCost(definition.ResearchId, choice.ChoiceId), currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
                }
            }
        }

        private static void ConsiderResearcherHire(
            InternetCafeGameContext context,
            BigDouble currentMoney,
            CoreRuntimeDebugSnapshot snapshot,
            ref string nearestName,
            ref BigDouble nearestCost,
            ref float nearestActiveSeconds,
            ref float nearestPassiveSeconds)
        {
            // Hiring a researcher counts only after the research panel has been revealed.
            if (context.Research == null || !context.Research.State.IsResearchPanelRevealed) return;
            ConsiderAction("Hire Researcher", context.Research.GetNextResearcherCost(), currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
        }

        private static void ConsiderStarterPc(
            InternetCafeGameContext context,
            BigDouble currentMoney,
            CoreRuntimeDebugSnapshot snapshot,
            ref string nearestName,
            ref BigDouble nearestCost,
            ref float nearestActiveSeconds,
            ref float nearestPassiveSeconds)
        {
            // The starter PC is a candidate only until it is bought, and only while some slot
            // within network capacity is empty. Without a balance config its cost falls back to
            // 1000.
            if (context.Pcs == null || context.Pcs.HasPurchasedStarterPc || !HasAvailableEmptySlot(context)) return;
            BigDouble starterCost = context.BalanceConfig != null ? context.BalanceConfig.GetAdjustedCost(context.BalanceConfig.StarterPcPrice) : new BigDouble(1000.0);
            ConsiderAction("Buy Starter PC", starterCost, currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
        }

        private static void ConsiderReadyPcOffers(
            InternetCafeGameContext context,
            BigDouble currentMoney,
            CoreRuntimeDebugSnapshot snapshot,
            ref string nearestName,
            ref BigDouble nearestCost,
            ref float nearestActiveSeconds,
            ref float nearestPassiveSeconds)
        {
            // Ready PC offers need only a slot within network capacity, which may already hold a
            // PC, unlike the starter PC, which needs an empty one.
            if (!HasAvailableTargetSlot(context) || context.ReadyPcs == null) return;
            System.Collections.Generic.IReadOnlyList<ReadyPcOffer> offers = context.ReadyPcs.GetCurrentOffers();
            for (int i = 0; offers != null && i < offers.Count; i++)
            {
                ReadyPcOffer offer = offers[i];
                if (offer != null) ConsiderAction("Ready PC: " + offer.DisplayName, offer.Price, currentMoney, snapshot, ref nearestName, ref nearestCost, ref nearestActiveSeconds, ref nearestPassiveSeconds);
            }
        }

        private static bool HasAvailableEmptySlot(InternetCafeGameContext context)
        {
            if (context == null || context.Pcs == null || context.Pcs.Slots == null) return false;
            for (int i = 0; i < context.Pcs.Slots.Count; i++)
            {
                PcSlotRuntime slot = context.Pcs.Slots[i];
                if (slot != null && slot.IsAvailableByNetworkCapacity && !slot.HasPc) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike HasAvailableEmptySlot, this ignores whether the slot already holds a PC.
        /// </summary>
        private static bool HasAvailableTargetSlot(InternetCafeGameContext context)
        {
            if (context == null || context.Pcs == null || context.Pcs.Slots == null) return false;
            for (int i = 0; i < context.Pcs.Slots.Count; i++)
            {
                PcSlotRuntime slot = context.Pcs.Slots[i];
                if (slot != null && slot.IsAvailableByNetworkCapacity) return true;
            }
            return false;
        }

        /// <summary>
        /// Blank names and non-positive costs are ignored. The remaining cost is floored at zero,
        /// so an action that is already affordable scores 0 seconds. For example, with a cost of
        /// 500, money of 200, active income of 30/s and passive income of 10/s, the remaining 300
        /// gives 10 active seconds and 30 passive seconds.
        /// </summary>
        private static void ConsiderAction(
            string actionName,
            BigDouble actionCost,
            BigDouble currentMoney,
            CoreRuntimeDebugSnapshot snapshot,
            ref string nearestName,
            ref BigDouble nearestCost,
            ref float nearestActiveSeconds,
            ref float nearestPassiveSeconds)
        {
            if (string.IsNullOrWhiteSpace(actionName) || actionCost <= BigDouble.Zero) return;
            BigDouble remainingCost = BigDouble.Max(BigDouble.Zero, actionCost - currentMoney);
            float activeSeconds = CalculateTimeToAffordSeconds(remainingCost, snapshot.ActiveIncomePerSecond);
            // Candidates are ranked by active time only. On an equal time the cheaper cost wins.
            // The passive time is calculated only for the winner.
            if (activeSeconds > nearestActiveSeconds) return;
            if (activeSeconds == nearestActiveSeconds && actionCost >= nearestCost) return;

            nearestName = actionName;
            nearestCost = actionCost;
            nearestActiveSeconds = activeSeconds;
            nearestPassiveSeconds = CalculateTimeToAffordSeconds(remainingCost, snapshot.PassiveIncomePerSecond);
        }

        /// <summary>
        /// Returns 0 when nothing more is owed and infinity when there is no income. Otherwise it
        /// returns the cost divided by the income rate, clamped to 1,000,000 seconds.
        /// </summary>
        private static float CalculateTimeToAffordSeconds(BigDouble remainingCost, BigDouble incomePerSecond)
        {
            if (remainingCost <= BigDouble.Zero) return 0.0f;
            if (incomePerSecond <= BigDouble.Zero) return float.PositiveInfinity;
            return (float)BigDouble.Divide(remainingCost, incomePerSecond).ToDoubleClamped(0.0, 1000000.0);
        }
    }
}
