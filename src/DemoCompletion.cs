/*
 * Tracks two milestones, DemoCompleted and then HundredPercent, and publishes the reached,
 * acknowledged and pending-changed event structs declared here. The service listens to runtime
 * events but ignores them until Reevaluate has run once since the last Restore, so the expected
 * order is Restore, SetComponentCatalog, then Reevaluate. After that, each subscribed event and
 * each Acknowledge call recomputes the single pending milestone from research completion and the
 * installed PC parts. DemoCompleted is always pending before HundredPercent.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public readonly struct DemoCompletionMilestoneReached
    {
        public DemoCompletionMilestoneReached(DemoCompletionMilestone milestone)
        {
            Milestone = milestone;
        }

        public DemoCompletionMilestone Milestone { get; }
    }

    public readonly struct DemoCompletionMilestoneAcknowledged
    {
        public DemoCompletionMilestoneAcknowledged(DemoCompletionMilestone milestone)
        {
            Milestone = milestone;
        }

        public DemoCompletionMilestone Milestone { get; }
    }

    public readonly struct DemoCompletionPendingChanged
    {
        public DemoCompletionPendingChanged(
            DemoCompletionMilestone previousMilestone,
            DemoCompletionMilestone currentMilestone)
        {
            PreviousMilestone = previousMilestone;
            CurrentMilestone = currentMilestone;
        }

        public DemoCompletionMilestone PreviousMilestone { get; }

        public DemoCompletionMilestone CurrentMilestone { get; }
    }

    /// <summary>
    /// Derives complete-demo milestones from the existing runtime services. The
    /// acknowledged and reached flags are the only completion state restored
    /// from a save; pending milestones are recalculated on every load.
    /// </summary>
    public sealed class DemoCompletionService
    {
        private readonly GameRuntimeState runtimeState;
        private readonly PcService pcs;
        private readonly ResearchService research;
        private readonly RuntimeEventDispatcher events;
        private PcComponentCatalog componentCatalog;
        /// <summary>
        /// At most one milestone is pending at a time. It is None until the first evaluation after
        /// a restore.
        /// </summary>
        private DemoCompletionMilestone pendingMilestone;
        /// <summary>
        /// Gate for event-driven re-evaluation. Restore clears it and Reevaluate sets it, so events
        /// raised while a save is still being applied are ignored.
        /// </summary>
        private bool evaluationStarted;
        private bool demoCompletedAcknowledged;
        /// <summary>
        /// A latch: once set, it is never cleared here, except when Restore overwrites it.
        /// </summary>
        private bool hundredPercentReached;
        private bool hundredPercentAcknowledged;
        private bool gameCompleteAcknowledged;
        private bool gameHundredPercentAcknowledged;

        public DemoCompletionService(
            GameRuntimeState runtimeState,
            PcService pcs,
            ResearchService research,
            RuntimeEventDispatcher events)
        {
            this.runtimeState = runtimeState;
            this.pcs = pcs;
            this.research = research;
            this.events = events;

            // The handlers ignore the event payload and only trigger a re-check. With a null
            // dispatcher nothing is subscribed, and the state changes only through Reevaluate and
            // Acknowledge.
            events?.Subscribe<DemoCompleted>(_ => ReevaluateAfterRuntimeChange());
            events?.Subscribe<ResearchCompleted>(_ => ReevaluateAfterRuntimeChange());
            events?.Subscribe<ResearchChoiceSelected>(_ => ReevaluateAfterRuntimeChange());
            events?.Subscribe<PcPurchased>(_ => ReevaluateAfterRuntimeChange());
            events?.Subscribe<PcComponentInstalled>(_ => ReevaluateAfterRuntimeChange());
            events?.Subscribe<PcComponentReplaced>(_ => ReevaluateAfterRuntimeChange());
            events?.Subscribe<CurrentNetworkChanged>(_ => ReevaluateAfterRuntimeChange());
        }

        public DemoCompletionMilestone PendingMilestone => pendingMilestone;

        public bool DemoCompletedAcknowledged => demoCompletedAcknowledged;

        public bool HundredPercentReached => hundredPercentReached;

        public bool HundredPercentAcknowledged => hundredPercentAcknowledged;

        public bool GameCompleteAcknowledged => gameCompleteAcknowledged;

        public bool GameHundredPercentAcknowledged => gameHundredPercentAcknowledged;

        /// <summary>
        /// Treat every non-repeatable research node as final demo content. Choice
        /// completion must be remembered per parent branch, while normal nodes
        /// may be reported through the research service's current state.
        /// </summary>
        public bool IsGameFinished
        {
            get
            {
                // Research must report IsDemoCompleted before any definition is checked. With a
                // null or empty definition list, that flag alone gives true.
                if (research == null || !research.IsDemoCompleted)
                {
                    return false;
                }

                IReadOnlyList<ResearchDefinition> definitions = research.GetResearchDefinitions();
                for (int i = 0; definitions != null && i < definitions.Count; i++)
                {
                    ResearchDefinition definition = definitions[i];
                    // Null entries, entries with a blank id and repeatable nodes never block
                    // completion.
                    if (definition == null || definition.Repeatable || string.IsNullOrWhiteSpace(definition.ResearchId))
                    {
                        continue;
                    }

                    // The && binds tighter than ||. So a node counts if it is completed, or if it
                    // is a ChoiceAorB node whose choice was selected, even when the chosen branch
                    // itself does not report completed.
                    bool complete = research.IsResearchCompleted(definition.ResearchId)
                        || definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB
                        && research.HasChoiceBeenSelected(definition.ResearchId);
                    if (!complete)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Until a catalog is set, IsHundredPercentComplete returns false, so only DemoCompleted
        /// can become pending.
        /// </summary>
        public void SetComponentCatalog(PcComponentCatalog catalog)
        {
            componentCatalog = catalog;
        }

        /// <summary>
        /// Re-reads the currently available completion conditions without
        /// requiring a fresh runtime event. Bootstrap calls this after restoring
        /// the catalog, research, PCs, and network state.
        /// </summary>
        public void Reevaluate()
        {
            evaluationStarted = true;
            EvaluateCurrentState();
        }

        /// <summary>
        /// Clears an unread milestone and marks it permanently announced. The
        /// caller owns presentation side effects and decides whether a periodic
        /// save is appropriate for its context.
        /// </summary>
        public bool Acknowledge(DemoCompletionMilestone milestone)
        {
            // Only the milestone that is currently pending can be acknowledged. None or a stale
            // milestone returns false, changes nothing and publishes no event.
            if (milestone == DemoCompletionMilestone.None || milestone != pendingMilestone)
            {
                return false;
            }

            DemoCompletionMilestone previous = pendingMilestone;

            // Acknowledging HundredPercent also marks it reached. Any other pending milestone,
            // which here can only be DemoCompleted, sets both completion-acknowledged flags.
            if (milestone == DemoCompletionMilestone.HundredPercent)
            {
                gameHundredPercentAcknowledged = true;
                hundredPercentReached = true;
                hundredPercentAcknowledged = true;
            }
            else
            {
                gameCompleteAcknowledged = true;
                demoCompletedAcknowledged = true;
            }

            // This recomputation can move straight from DemoCompleted to HundredPercent when every
            // PC is already maxed. That path publishes PendingChanged but never MilestoneReached.
            pendingMilestone = CalculatePendingMilestone();
            // Acknowledged is published before PendingChanged, so listeners see the
            // acknowledgement first.
            events?.Publish(new DemoCompletionMilestoneAcknowledged(milestone));
            if (previous != pendingMilestone)
            {
                events?.Publish(new DemoCompletionPendingChanged(previous, pendingMilestone));
            }
            return true;
        }

        internal void Restore(
            bool savedDemoCompletedAcknowledged,
            bool savedHundredPercentReached,
            bool savedHundredPercentAcknowledged,
            bool savedGameCompleteAcknowledged,
            bool savedGameHundredPercentAcknowledged)
        {
            demoCompletedAcknowledged = savedDemoCompletedAcknowledged;
            hundredPercentAcknowledged = savedHundredPercentAcknowledged;
            // An acknowledged hundred-percent milestone implies it was reached, even if the saved
            // reached flag is false.
            hundredPercentReached = savedHundredPercentReached || savedHundredPercentAcknowledged;
            gameCompleteAcknowledged = savedGameCompleteAcknowledged;
            gameHundredPercentAcknowledged = savedGameHundredPercentAcknowledged;
            // The pending milestone is not saved. It is cleared here and rebuilt by the next
            // Reevaluate.
            pendingMilestone = DemoCompletionMilestone.None;
            evaluationStarted = false;
        }

        private void ReevaluateAfterRuntimeChange()
        {
            if (evaluationStarted)
            {
                EvaluateCurrentState();
            }
        }

        private void EvaluateCurrentState()
        {
            DemoCompletionMilestone previous = pendingMilestone;
            // The reached flag only ever turns on here. A PC falling behind a newly unlocked part
            // later does not clear it.
            if (!hundredPercentReached && IsHundredPercentComplete())
            {
                hundredPercentReached = true;
            }

            pendingMilestone = CalculatePendingMilestone();

            // MilestoneReached fires only for a new non-None milestone. PendingChanged also fires
            // when the pending milestone drops back to None.
            if (pendingMilestone != DemoCompletionMilestone.None && previous != pendingMilestone)
            {
                events?.Publish(new DemoCompletionMilestoneReached(pendingMilestone));
            }
            if (previous != pendingMilestone)
            {
                events?.Publish(new DemoCompletionPendingChanged(previous, pendingMilestone));
            }
        }

        private DemoCompletionMilestone CalculatePendingMilestone()
        {
            // Once the hundred-percent milestone is acknowledged, nothing is ever pending again.
            // Before that, nothing is pending until IsGameFinished.
            if (gameHundredPercentAcknowledged || !IsGameFinished)
            {
                return DemoCompletionMilestone.None;
            }

            if (!gameCompleteAcknowledged)
            {
                return DemoCompletionMilestone.DemoCompleted;
            }

            // A HundredPercent that is already pending stays pending even if the PCs stop being
            // maxed, for example after research unlocks a better part. It is cleared only by
            // acknowledgement or by IsGameFinished turning false.
            return pendingMilestone == DemoCompletionMilestone.HundredPercent
                || IsHundredPercentComplete()
                ? DemoCompletionMilestone.HundredPercent
                : DemoCompletionMilestone.None;
        }

        private bool IsHundredPercentComplete()
        {
            // Any missing service or catalog, an unfinished demo, a physical slot count of zero or
            // less, or fewer slots than that count all fail the check early.
            if (runtimeState == null
                || pcs == null
                || research == null
                || !research.IsDemoCompleted
                || componentCatalog == null
                || runtimeState.PhysicalPcSlotCount <= 0
                || pcs.Slots == null
                || pcs.Slots.Count < runtimeState.PhysicalPcSlotCount)
            {
                return false;
            }

            Dictionary<PcComponentType, PcComponentDefinition> bestUnlockedParts = BuildBestUnlockedParts();
            // Every required component type needs at least one unlocked catalog part. Otherwise no
            // PC could be judged maxed.
            if (bestUnlockedParts.Count < PcComponentRules.RequiredComponentCount)
            {
                return false;
            }

            // Only slot indexes 0 through PhysicalPcSlotCount−1 are checked. Each of them must
            // exist, be active and hold a maxed PC. Slots beyond that count are ignored.
            for (int i = 0; i < runtimeState.PhysicalPcSlotCount; i++)
            {
                if (!pcs.TryGetSlot(i, out PcSlotRuntime slot)
                    || slot == null
                    || !slot.IsActive
                    || !IsPcMaxed(slot.Pc, bestUnlockedParts))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a map from each required component type to the best part research has unlocked
        /// for it. Parts are compared with PCStoreProgressComparison.IsComponentUpgrade.
        /// </summary>
        private Dictionary<PcComponentType, PcComponentDefinition> BuildBestUnlockedParts()
        {
            Dictionary<PcComponentType, PcComponentDefinition> result =
                new Dictionary<PcComponentType, PcComponentDefinition>();

            IReadOnlyList<PcComponentDefinitionAsset> catalogComponents = componentCatalog.GetAll();
            for (int i = 0; catalogComponents != null && i < catalogComponents.Count; i++)
            {
                PcComponentDefinitionAsset component = catalogComponents[i];
                if (component == null
                    || !PcComponentRules.IsRequiredComponentType(component.ComponentType)
                    || !research.IsComponentUnlocked(component))
                {
                    continue;
                }

                PcComponentDefinition runtime = component.ToRuntimeDefinition();
                // The first unlocked part of a type is taken as is. A later part replaces it only
                // if it is an upgrade, so between equal parts the earlier catalog entry stays.
                if (!result.TryGetValue(runtime.ComponentType, out PcComponentDefinition current)
                    || PCStoreProgressComparison.IsComponentUpgrade(current, runtime))
                {
                    result[runtime.ComponentType] = runtime;
                }
            }

            return result;
        }

        private static bool IsPcMaxed(
            PcRuntime pc,
            IReadOnlyDictionary<PcComponentType, PcComponentDefinition> bestUnlockedParts)
        {
            if (pc == null || !pc.IsComplete || pc.Components == null)
            {
                return false;
            }

            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                PcComponentType type = requiredTypes[i];
                PcComponentDefinition installed = PCStoreProgressComparison.FindComponent(pc.Components, type);
                // A part counts as maxed unless the best unlocked part is an upgrade over it.
                // Installing a part equal to the best, or better than it, passes. A missing part,
                // or a type with no unlocked best, fails.
                if (installed == null
                    || !bestUnlockedParts.TryGetValue(type, out PcComponentDefinition bestUnlocked)
                    || PCStoreProgressComparison.IsComponentUpgrade(installed, bestUnlocked))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
