/*
 * Tracks the intro tutorial by listening for PC purchase, manual income, processor install or
 * replace, and money events, and turning them into flags on the shared IntroProgressionState.
 * Whenever a step is newly reached it publishes an IntroProgressionChanged carrying a fixed change
 * id. The steps run in order: starter PC bought, first money goal earned on that PC, tutorial
 * processor installed, opening readiness funded, cafe opened, research unlocked, and tutorial
 * completed. SetBalanceConfig and Restore recompute goals from stored totals and re-check live PC
 * slots without publishing. Some steps also adjust the wallet. Debug methods force steps by
 * earning whatever money is still missing.
 */
using System;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class IntroProgressionService
    {
        /// <summary>
        /// The processor step is open only after the starter PC is bought and the money goal is
        /// met, and only until the tutorial part is marked installed.
        /// EnsureFirstProcessorUpgradeMoney and TryGetFirstTutorialProcessorTarget both depend on
        /// this window.
        /// </summary>
        public bool IsFirstTutorialProcessorStepActive => State.HasBoughtStarterPc
                                                         && State.FirstMoneyGoalCompleted
                                                         && !State.FirstTutorialPartInstalled;

        /// <summary>
        /// These ids are carried by IntroProgressionChanged so listeners can tell which step moved.
        /// Each one is published only when the matching state mutation reports a change.
        /// </summary>
        private const string IntroOverviewAcknowledgedChangeId = "IntroOverviewAcknowledged";
        private const string StarterPcBoughtChangeId = "StarterPcBought";
        private const string FirstMoneyGoalCompletedChangeId = "FirstMoneyGoalCompleted";
        private const string FirstTutorialPartInstalledChangeId = "FirstTutorialPartInstalled";
        private const string OpeningReadinessCompletedChangeId = "OpeningReadinessCompleted";
        private const string CafeOpenedChangeId = "CafeOpened";
        private const string ResearchUnlockedChangeId = "ResearchUnlocked";
        private const string IntroTutorialCompletedChangeId = "IntroTutorialCompleted";

        /// <summary>
        /// gameState, pcs and research are checked for null before use, so progress can still be
        /// tracked when any of them is absent.
        /// </summary>
        private readonly GameRuntimeState gameState;
        private readonly WalletService wallet;
        private readonly PcService pcs;
        private readonly ResearchService research;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Both are set after construction. Until SetBalanceConfig runs, goal amounts and the
        /// tutorial part id use hard-coded defaults. Until a catalog is set, only an exact
        /// processor id match completes the processor step.
        /// </summary>
        private BalanceConfig balanceConfig;
        private PcComponentCatalog componentCatalog;

        /// <summary>
        /// The one state object this service mutates. Outside callers can read it, but its setters
        /// are private.
        /// </summary>
        public IntroProgressionState State { get; } = new IntroProgressionState();

        public IntroProgressionService(GameRuntimeState gameState,
                                       WalletService wallet,
                                       PcService pcs,
                                       ResearchService research,
                                       RuntimeEventDispatcher events)
        {
            this.gameState = gameState;
            this.wallet = wallet;
            this.pcs = pcs;
            this.research = research;
            this.events = events;

            // Handlers are subscribed at construction, so events advance progress even before any
            // config is set. With a null dispatcher nothing is received or published.
            events?.Subscribe<PcPurchased>(HandlePcPurchased);
            events?.Subscribe<PcManualIncomeEarned>(HandlePcManualIncomeEarned);
            events?.Subscribe<PcComponentInstalled>(HandlePcComponentInstalled);
            events?.Subscribe<PcComponentReplaced>(HandlePcComponentReplaced);
            events?.Subscribe<MoneyEarned>(HandleMoneyEarned);
        }

        /// <summary>
        /// The config must be stored first because the part id and goal amounts read from it.
        /// Recalculating goals before the processor check lets a money goal that the new amount
        /// satisfies enable that check at once. Closing the processor step there also stops the
        /// wallet top-up that follows. None of the changes made here are published.
        /// </summary>
        public void SetBalanceConfig(BalanceConfig config)
        {
            balanceConfig = config;
            State.EnsureFirstTutorialPartId(GetConfiguredFirstTutorialPartId());
            State.RecalculateCompletedGoals(GetFirstMoneyGoalAmount(), GetOpeningReadinessAmount());
            TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(false);
            EnsureFirstProcessorUpgradeMoney();
            // This only rewrites a wallet that has never earned or spent and has no starter PC
            // behind it, so an untouched start matches the configured starter price.
            ReconcileUnstartedWalletToStarterPrice();
        }

        public void SetComponentCatalog(PcComponentCatalog catalog)
        {
            componentCatalog = catalog;
        }

        /// <summary>
        /// This getter and the next two supply the amounts that prices and goals compare against.
        /// Each falls back to a fixed default (1000, 20, 250) when its source is missing.
        /// </summary>
        public BigDouble GetStarterPcPrice()
        {
            return pcs == null ? (BigDouble)1000 : pcs.GetStarterPcPrice();
        }

        public BigDouble GetFirstMoneyGoalAmount()
        {
            return balanceConfig != null ? balanceConfig.FirstMoneyGoalAmount : (BigDouble)20;
        }

        public BigDouble GetOpeningReadinessAmount()
        {
            return balanceConfig != null ? balanceConfig.OpeningReadinessAmount : (BigDouble)250;
        }

        /// <summary>
        /// Succeeds only while the processor step is open, a part id is set and a starter PC slot
        /// can be found. componentId is filled in even on failure, and slotIndex stays -1 when no
        /// slot is found.
        /// </summary>
        public bool TryGetFirstTutorialProcessorTarget(out int slotIndex, out string componentId)
        {
            slotIndex = -1;
            componentId = State.FirstTutorialPartId;
            if (!IsFirstTutorialProcessorStepActive || string.IsNullOrWhiteSpace(componentId) || !TryFindStarterPc(out slotIndex, out _))
            {
                return false;
            }

            return slotIndex >= 0;
        }

        /// <summary>
        /// Resets every flag and total for a new game, with no starter slot or id and the
        /// configured part id. It gives the wallet the starter price as current money with nothing
        /// earned or spent, and publishes nothing.
        /// </summary>
        public void ApplyFreshSaveDefaults()
        {
            State.Restore(false,
                          false,
                          false,
                          false,
                          false,
                          false,
                          false,
                          false,
                          false,
                          BigDouble.Zero,
                          BigDouble.Zero,
                          IntroProgressionState.UnassignedStarterPcSlotIndex,
                          string.Empty,
                          GetConfiguredFirstTutorialPartId());
            wallet?.Restore(GetStarterPcPrice(), BigDouble.Zero, BigDouble.Zero);
        }

        public void AcknowledgeIntroOverview()
        {
            // Repeat calls change nothing and publish nothing.
            if (State.MarkIntroOverviewAcknowledged())
            {
                PublishChanged(IntroOverviewAcknowledgedChangeId);
            }
        }

        /// <summary>
        /// Opening requires the processor step. Unlike MarkIntroTutorialCompleted, a second call
        /// fails with CafeAlreadyOpen instead of succeeding silently.
        /// </summary>
        public RuntimeActionResult MarkCafeOpenedByOpenDoors()
        {
            if (!State.FirstTutorialPartInstalled)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "The tutorial processor must be installed before the cafe can be marked open for intro progression.");
            }

            if (!State.MarkCafeOpened())
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.CafeAlreadyOpen,
                    "Cafe is already marked open for intro progression.");
            }

            PublishChanged(CafeOpenedChangeId);
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Research can unlock only after the cafe is open. An already unlocked step is reported
        /// with the ResearchAlreadyCompleted reason.
        /// </summary>
        public RuntimeActionResult MarkResearchUnlockedAfterCafeOpen()
        {
            if (!State.CafeOpened)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "Cafe must be marked open before research can be unlocked for intro progression.");
            }

            if (!State.MarkResearchUnlocked())
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchAlreadyCompleted,
                    "Research is already unlocked for intro progression.");
            }

            PublishChanged(ResearchUnlockedChangeId);
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Returns success whether or not the flag was already set. Only the first call publishes.
        /// </summary>
        public RuntimeActionResult MarkIntroTutorialCompleted()
        {
            if (State.MarkIntroTutorialCompleted())
            {
                PublishChanged(IntroTutorialCompletedChangeId);
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Seen panel tutorials are not published as changes. The result only tells whether the id
        /// was new.
        /// </summary>
        public bool MarkPanelTutorialSeen(string panelTutorialId)
        {
            return State.MarkPanelTutorialSeen(panelTutorialId);
        }

        /// <summary>
        /// Skipping first reconciles with the runtime, so a starter PC bought while this service
        /// missed the event still counts, and with no starter PC it fails. It then forces the money
        /// goal, the processor step (which also unlocks the cafe view) and completion. Opening
        /// readiness, cafe opened and research are left as they are.
        /// </summary>
        public RuntimeActionResult SkipIntroTutorial()
        {
            if (State.IntroTutorialCompleted)
            {
                return RuntimeActionResult.Success();
            }

            ReconcileFromRuntime();

            if (!State.HasBoughtStarterPc)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "The starter PC must be bought before the intro tutorial can be skipped.");
            }

            // All three marks run before any publish, so a listener reacting to the first change
            // already sees the later flags set. Each change is published only if its flag was
            // newly set.
            bool firstMoneyAdded = State.MarkFirstMoneyGoalCompleted();
            bool firstPartAdded = State.MarkFirstTutorialPartInstalled();
            bool completionAdded = State.MarkIntroTutorialCompleted();

            if (firstMoneyAdded)
            {
                PublishChanged(FirstMoneyGoalCompletedChangeId);
            }

            if (firstPartAdded)
            {
                PublishChanged(FirstTutorialPartInstalledChangeId);
            }

            if (completionAdded)
            {
                PublishChanged(IntroTutorialCompletedChangeId);
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Debug shortcut that needs a live starter PC in a real slot. If the goal is already met,
        /// it only re-checks the processor.
        /// </summary>
        internal RuntimeActionResult CompleteFirstMoneyGoalForDebug()
        {
            ReconcileFromRuntime();
            if (!State.HasBoughtStarterPc || !TryFindStarterPc(out var slotIndex, out var pcId) || !pcs.TryGetSlot(slotIndex, out var slot) || slot == null || slot.Pc == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.PcSlotEmpty, "Debug tutorial completion requires a starter PC.");
            }

            if (State.FirstMoneyGoalCompleted)
            {
                TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(true);
                return RuntimeActionResult.Success();
            }

            // The shortfall is earned through the wallet, then published as manual income from the
            // starter PC. The service's own HandlePcManualIncomeEarned subscriber credits it to
            // the goal. Example: goal 20 with 12 earned means 8 is earned and published, bringing
            // the total to 20. With no dispatcher the goal is not credited, so the method reports
            // failure.
            BigDouble goalAmount = GetFirstMoneyGoalAmount();
            BigDouble missingAmount = BigDouble.Max(BigDouble.Zero, goalAmount - State.FirstMoneyGoalEarned);
            if (missingAmount > BigDouble.Zero)
            {
                var earn = wallet.Earn(missingAmount, "Debug tutorial completion");
                if (earn.Failed)
                {
                    return earn;
                }

                slot.Pc.AddManualRevenue(missingAmount);
                events?.Publish(new PcManualIncomeEarned(slotIndex, pcId, missingAmount, slot.Pc.TotalManualRevenue));
            }
            else
            {
                // Nothing is missing, so the stored total already meets the goal, or the goal is
                // zero or negative. Recalculating sets the flag, and it is published here because
                // no income event will be.
                State.RecalculateCompletedGoals(goalAmount, GetOpeningReadinessAmount());
                if (State.FirstMoneyGoalCompleted)
                {
                    PublishChanged(FirstMoneyGoalCompletedChangeId);
                }
            }

            return State.FirstMoneyGoalCompleted
                ? RuntimeActionResult.Success()
                : RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "Debug tutorial completion could not satisfy the first money goal.");
        }

        /// <summary>
        /// Debug shortcut gated only on the money goal, not on the processor actually fitted.
        /// Marking it also unlocks the cafe view.
        /// </summary>
        internal RuntimeActionResult MarkFirstTutorialPartInstalledForDebug()
        {
            if (!State.FirstMoneyGoalCompleted)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "Debug tutorial completion requires the first money goal before the processor step.");
            }

            if (State.MarkFirstTutorialPartInstalled())
            {
                PublishChanged(FirstTutorialPartInstalledChangeId);
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Debug shortcut that earns the readiness shortfall and credits it to the readiness total
        /// directly. It then makes sure the wallet holds at least the goal amount. Example: goal
        /// 250 with 100 earned means 150 is earned and readiness reaches 250.
        /// </summary>
        internal RuntimeActionResult CompleteOpeningReadinessForDebug()
        {
            if (!State.HasBoughtStarterPc || !State.FirstTutorialPartInstalled)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "Debug tutorial completion requires the starter PC processor step.");
            }

            BigDouble goalAmount = GetOpeningReadinessAmount();
            BigDouble missingReadiness = BigDouble.Max(BigDouble.Zero, goalAmount - State.OpeningReadinessEarned);
            if (missingReadiness > BigDouble.Zero)
            {
                var earn = wallet.Earn(missingReadiness, "Debug tutorial completion");
                if (earn.Failed)
                {
                    return earn;
                }
            }

            // The add returns false for a zero shortfall. The recalculation catches that case, and
            // publishing on either result covers both ways of completing.
            if (!State.OpeningReadinessCompleted)
            {
                bool added = State.AddOpeningReadinessEarned(missingReadiness, goalAmount);
                State.RecalculateCompletedGoals(GetFirstMoneyGoalAmount(), goalAmount);
                if (added || State.OpeningReadinessCompleted)
                {
                    PublishChanged(OpeningReadinessCompletedChangeId);
                }
            }

            // Success needs the readiness flag, a wallet, and a balance that covers the goal after
            // the top-up.
            wallet?.EnsureMinimumBalance(goalAmount);
            return State.OpeningReadinessCompleted && wallet != null && wallet.CanAfford(goalAmount)
                ? RuntimeActionResult.Success()
                : RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "Debug tutorial completion could not fund the cafe opening.");
        }

        /// <summary>
        /// Restores saved values, then fills in the part id and optionally pulls state from live
        /// systems. It then recalculates goals and re-checks the processor silently, and tops up
        /// money for the processor step. Unlike SetBalanceConfig, it never resets the wallet to the
        /// starter price.
        /// </summary>
        internal void Restore(bool introOverviewAcknowledged,
                              bool hasBoughtStarterPc,
                              bool firstMoneyGoalCompleted,
                              bool firstTutorialPartInstalled,
                              bool cafeViewUnlocked,
                              bool openingReadinessCompleted,
                              bool cafeOpened,
                              bool researchUnlocked,
                              bool introTutorialCompleted,
                              BigDouble firstMoneyGoalEarned,
                              BigDouble openingReadinessEarned,
                              int starterPcSlotIndex,
                              string starterPcId,
                              string firstTutorialPartId,
                              bool reconcileExistingRuntimeTruth)
        {
            State.Restore(introOverviewAcknowledged,
                          hasBoughtStarterPc,
                          firstMoneyGoalCompleted,
                          firstTutorialPartInstalled,
                          cafeViewUnlocked,
                          openingReadinessCompleted,
                          cafeOpened,
                          researchUnlocked,
                          introTutorialCompleted,
                          firstMoneyGoalEarned,
                          openingReadinessEarned,
                          starterPcSlotIndex,
                          starterPcId,
                          firstTutorialPartId);
            // State.Restore already turns a blank id into the default. This call also replaces the
            // LegacyStarterProcessorTutorialPartId value with the configured id while the part is
            // not installed.
            State.EnsureFirstTutorialPartId(GetConfiguredFirstTutorialPartId());

            if (reconcileExistingRuntimeTruth)
            {
                ReconcileFromRuntime();
            }

            State.RecalculateCompletedGoals(GetFirstMoneyGoalAmount(), GetOpeningReadinessAmount());
            TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(false);
            EnsureFirstProcessorUpgradeMoney();
        }

        private void HandlePcPurchased(PcPurchased purchased)
        {
            // Buying any other PC id does not count as the starter PC. It only triggers a
            // processor re-check.
            if (!string.Equals(purchased.PcId, "starter_pc", StringComparison.Ordinal))
            {
                TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(true);
                return;
            }

            // Recording also acknowledges the overview. It publishes StarterPcBought on the first
            // purchase or when the slot or id changed.
            if (State.RecordStarterPc(purchased.SlotIndex, purchased.PcId))
            {
                PublishChanged(StarterPcBoughtChangeId);
            }
        }

        /// <summary>
        /// Only income from the recorded starter PC counts toward the first money goal.
        /// </summary>
        private void HandlePcManualIncomeEarned(PcManualIncomeEarned incomeEarned)
        {
            if (!IsStarterPcReference(incomeEarned.SlotIndex, incomeEarned.PcId))
            {
                return;
            }

            // When this income completes the goal, it immediately checks whether the tutorial
            // processor is already fitted. If the step stays open, the wallet is topped up for the
            // upgrade.
            if (State.AddFirstMoneyGoalEarned(incomeEarned.Amount, GetFirstMoneyGoalAmount()))
            {
                PublishChanged(FirstMoneyGoalCompletedChangeId);
                TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(true);
                EnsureFirstProcessorUpgradeMoney();
            }
        }

        /// <summary>
        /// Every MoneyEarned amount counts toward readiness, whatever its source, once the starter
        /// PC exists and while the cafe is not open. Counting stops when readiness completes, and
        /// nothing counts when there is no game state.
        /// </summary>
        private void HandleMoneyEarned(MoneyEarned moneyEarned)
        {
            if (State.OpeningReadinessCompleted
                || !State.HasBoughtStarterPc
                || gameState == null
                || gameState.CafeStatus == CafeStatus.Open)
            {
                return;
            }

            if (State.AddOpeningReadinessEarned(moneyEarned.Amount, GetOpeningReadinessAmount()))
            {
                PublishChanged(OpeningReadinessCompletedChangeId);
            }
        }

        /// <summary>
        /// Only processor changes can affect the processor step. Installs and replacements take the
        /// same publishing path.
        /// </summary>
        private void HandlePcComponentInstalled(PcComponentInstalled installed)
        {
            if (installed.ComponentType == PcComponentType.Processor)
            {
                TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(true);
            }
        }

        private void HandlePcComponentReplaced(PcComponentReplaced replaced)
        {
            if (replaced.ComponentType == PcComponentType.Processor)
            {
                TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(true);
            }
        }

        /// <summary>
        /// The money goal must come first. A processor fitted early is picked up by the first call
        /// made after the goal completes. Passing false keeps load-time updates silent.
        /// </summary>
        private void TryMarkFirstTutorialPartInstalledFromCurrentStarterPc(bool publishChange)
        {
            if (!State.FirstMoneyGoalCompleted || !HasRequiredProcessorInstalledOnStarterPc())
            {
                return;
            }

            if (State.MarkFirstTutorialPartInstalled() && publishChange)
            {
                PublishChanged(FirstTutorialPartInstalledChangeId);
            }
        }

        /// <summary>
        /// The slot is compared only when one is recorded. The id is then matched against the
        /// recorded id, or against "starter_pc" when none was recorded. Example: with slot 2
        /// recorded and no id, income from slot 2 with "starter_pc" counts, and income from slot 3
        /// does not.
        /// </summary>
        private bool IsStarterPcReference(int slotIndex, string pcId)
        {
            if (!State.HasBoughtStarterPc)
            {
                return false;
            }

            if (State.StarterPcSlotIndex >= 0 && slotIndex != State.StarterPcSlotIndex)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(State.StarterPcId))
            {
                return string.Equals(pcId, State.StarterPcId, StringComparison.Ordinal);
            }

            return string.Equals(pcId, "starter_pc", StringComparison.Ordinal);
        }

        /// <summary>
        /// Brings state up to date with the live PC, game and research services without publishing.
        /// Flags are only ever set here, though the recorded starter slot and id can be overwritten
        /// with unassigned values.
        /// </summary>
        private void ReconcileFromRuntime()
        {
            if (TryFindStarterPc(out int starterSlotIndex, out string starterPcId))
            {
                State.RecordStarterPc(starterSlotIndex, starterPcId);
            }
            else if (pcs != null && pcs.HasPurchasedStarterPc)
            {
                // The PC service reports a starter purchase but no slot holds it. The purchase is
                // kept, but the slot and id are cleared.
                State.RecordStarterPc(IntroProgressionState.UnassignedStarterPcSlotIndex, string.Empty);
            }

            if (State.FirstMoneyGoalCompleted && HasRequiredProcessorInstalledOnStarterPc())
            {
                State.MarkFirstTutorialPartInstalled();
            }

            if (gameState != null && gameState.CafeStatus == CafeStatus.Open)
            {
                State.MarkCafeOpened();
            }

            // Research counts as unlocked only while the cafe is open and the research panel is
            // revealed.
            if (gameState != null && gameState.CafeStatus == CafeStatus.Open && research != null && research.IsResearchPanelRevealed())
            {
                State.MarkResearchUnlocked();
            }

            if (research != null && research.Modifiers != null && research.Modifiers.IsTaskbarPanelUnlocked("CafeView"))
            {
                State.MarkCafeViewUnlocked();
            }
        }

        /// <summary>
        /// Acts only before anything has happened: no starter PC in either service, and nothing
        /// earned or spent. A non-positive price is never written.
        /// </summary>
        private void ReconcileUnstartedWalletToStarterPrice()
        {
            if (wallet == null
                || State.HasBoughtStarterPc
                || (pcs != null && pcs.HasPurchasedStarterPc)
                || wallet.TotalEarned != BigDouble.Zero
                || wallet.TotalSpent != BigDouble.Zero)
            {
                return;
            }

            BigDouble starterPrice = GetStarterPcPrice();
            if (starterPrice > BigDouble.Zero && wallet.CurrentMoney != starterPrice)
            {
                wallet.Restore(starterPrice, BigDouble.Zero, BigDouble.Zero);
            }
        }

        /// <summary>
        /// Searches in three stages. It tries the recorded slot if it holds a known starter id,
        /// then the first slot in order that does. Last, it tries the recorded slot holding any PC,
        /// whatever its id.
        /// </summary>
        private bool TryFindStarterPc(out int slotIndex, out string pcId)
        {
            slotIndex = -1;
            pcId = string.Empty;
            if (pcs == null || pcs.Slots == null)
            {
                return false;
            }

            if (State.StarterPcSlotIndex >= 0
                && pcs.TryGetSlot(State.StarterPcSlotIndex, out var remembered)
                && remembered != null
                && remembered.HasPc
                && IsKnownStarterPcId(remembered.Pc.PcId))
            {
                slotIndex = remembered.SlotIndex;
                pcId = remembered.Pc.PcId;
                return true;
            }

            for (int i = 0; i < pcs.Slots.Count; i++)
            {
                var slot = pcs.Slots[i];
                if (slot != null && slot.HasPc && IsKnownStarterPcId(slot.Pc.PcId))
                {
                    slotIndex = slot.SlotIndex;
                    pcId = slot.Pc.PcId;
                    return true;
                }
            }

            if (State.StarterPcSlotIndex >= 0
                && pcs.TryGetSlot(State.StarterPcSlotIndex, out var fallback)
                && fallback != null
                && fallback.HasPc)
            {
                slotIndex = fallback.SlotIndex;
                pcId = fallback.Pc.PcId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// "starter_pc" is always accepted, in addition to any recorded id.
        /// </summary>
        private bool IsKnownStarterPcId(string pcId)
        {
            return string.Equals(pcId, "starter_pc", StringComparison.Ordinal)
                   || (!string.IsNullOrWhiteSpace(State.StarterPcId)
                       && string.Equals(pcId, State.StarterPcId, StringComparison.Ordinal));
        }

        /// <summary>
        /// The step counts as done when the starter PC's processor is exactly the tutorial part.
        /// With a catalog, it also counts when PCStoreProgressComparison.IsComponentSameOrDowngrade
        /// holds for that processor against the part's runtime definition.
        /// </summary>
        private bool HasRequiredProcessorInstalledOnStarterPc()
        {
            if (!TryFindStarterPc(out int slotIndex, out _)
                || !pcs.TryGetSlot(slotIndex, out var slot)
                || slot == null
                || slot.Pc == null
                || slot.Pc.Components == null)
            {
                return false;
            }

            PcComponentDefinition processor = PCStoreProgressComparison.FindComponent(slot.Pc.Components, PcComponentType.Processor);
            if (processor == null)
            {
                return false;
            }

            if (string.Equals(processor.Id, State.FirstTutorialPartId, StringComparison.Ordinal))
            {
                return true;
            }

            return componentCatalog != null
                   && componentCatalog.TryGetById(State.FirstTutorialPartId, out var firstTutorialPart)
                   && firstTutorialPart != null
                   && PCStoreProgressComparison.IsComponentSameOrDowngrade(processor, firstTutorialPart.ToRuntimeDefinition());
        }

        /// <summary>
        /// Default id used when no config is set. It matches the state's own fallback.
        /// </summary>
        private string GetConfiguredFirstTutorialPartId()
        {
            return balanceConfig != null ? balanceConfig.FirstTutorialPartId : "cpu_amx_k6x_266";
        }

        /// <summary>
        /// Runs on load and when the money goal completes. Outside the processor step it leaves the
        /// wallet untouched.
        /// </summary>
        private void EnsureFirstProcessorUpgradeMoney()
        {
            if (!IsFirstTutorialProcessorStepActive || wallet == null)
            {
                return;
            }

            wallet.EnsureMinimumBalance((BigDouble)450);
        }

        /// <summary>
        /// All change notifications go through here. With no dispatcher they are dropped.
        /// </summary>
        private void PublishChanged(string changeId)
        {
            events?.Publish(new IntroProgressionChanged(changeId));
        }
    }
}
