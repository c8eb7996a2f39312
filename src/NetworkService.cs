/*
 * Tracks which network connection the cafe is on and derives its effective stats. The current
 * definition is resolved through the catalog, mirrored into GameRuntimeState as an id, and
 * combined with research modifiers to give capacity, ping, line quality and customer multipliers.
 * A network switch or a ResearchEffectsChanged event publishes a CurrentNetworkChanged snapshot,
 * except while a research rebuild is open. BeginResearchRebuild and EndResearchRebuild bracket
 * such a batch and publish at most one change event when the outermost bracket closes. The
 * research service and catalog can be attached after construction, and attaching research
 * republishes the stats.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class NetworkService
    {
        private readonly GameRuntimeState state;
        private readonly RuntimeEventDispatcher events;
        private NetworkConnectionCatalog catalog;
        private ResearchService research;
        /// <summary>
        /// Nesting count of open research rebuilds; change events are held back while it is above
        /// zero.
        /// </summary>
        private int researchRebuildDepth;
        /// <summary>
        /// Network seen when the outermost rebuild began, compared against CurrentNetwork when that
        /// rebuild ends.
        /// </summary>
        private NetworkConnectionDefinition networkBeforeResearchRebuild;

        public NetworkConnectionDefinition CurrentNetwork { get; private set; }

        public NetworkService(
            GameRuntimeState state,
            RuntimeEventDispatcher events,
            NetworkConnectionCatalog catalog = null,
            bool applyStartingNetwork = false)
        {
            this.state = state ?? throw new ArgumentNullException(nameof(state));
            this.events = events;
            // Subscribed before SetCatalog runs. Research is still null at this point, so any
            // event SetCatalog publishes here carries unmodified stats.
            this.events?.Subscribe<ResearchEffectsChanged>(_ => PublishCurrentNetworkSnapshot());
            SetCatalog(catalog, applyStartingNetwork);
        }

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
            // Republishes so listeners see stats with the research bonuses applied.
            PublishCurrentNetworkSnapshot();
        }

        public void SetCatalog(NetworkConnectionCatalog networkCatalog, bool applyStartingNetwork)
        {
            catalog = networkCatalog;
            // A persisted id in the game state wins over the catalog's starting network, so a
            // loaded save keeps its connection.
            NetworkConnectionDefinition persisted = ResolveNetwork(state.CurrentNetworkId);
            if (persisted != null)
            {
                SetCurrentNetworkInternal(persisted, publish: true);
                return;
            }

            if (applyStartingNetwork && catalog != null)
            {
                NetworkConnectionDefinition starting = catalog.GetStartingNetwork();
                if (starting != null)
                {
                    SetCurrentNetworkInternal(starting, publish: true);
                    return;
                }
            }

            // With no persisted match and no starting network the current network is cleared, and
            // the stored id becomes an empty string.
            SetCurrentNetworkInternal(null, publish: true);
        }

        public RuntimeActionResult SetCurrentNetwork(NetworkConnectionDefinition definition)
        {
            if (definition == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Network definition is required.");
            }

            SetCurrentNetworkInternal(definition, publish: true);
            return RuntimeActionResult.Success();
        }

        public RuntimeActionResult TrySetCurrentNetworkById(string networkId)
        {
            if (!TryGetById(networkId, out NetworkConnectionDefinition definition))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Network definition id is not available.");
            }

            return SetCurrentNetwork(definition);
        }

        public bool TryGetById(string networkId, out NetworkConnectionDefinition definition)
        {
            definition = null;
            // Returns false with a null definition when no catalog is set.
            return catalog != null && catalog.TryGetById(networkId, out definition);
        }

        public bool TryGetByTier(int tier, out NetworkConnectionDefinition definition)
        {
            definition = null;
            return catalog != null && catalog.TryGetByTier(tier, out definition);
        }

        public int GetCurrentNetworkTier()
        {
            if (CurrentNetwork == null || catalog == null)
            {
                // -1 stands for no current network or a network the catalog has no tier for, so
                // any request for tier 0 or higher will try to advance.
                return -1;
            }

            return catalog.TryGetTierById(CurrentNetwork.Id, out int tier) ? tier : -1;
        }

        public RuntimeActionResult TryAdvanceToNetworkTier(int tier)
        {
            // Never downgrades: asking for tier 1 while on tier 2 succeeds without changing
            // anything.
            if (GetCurrentNetworkTier() >= tier)
            {
                return RuntimeActionResult.Success();
            }

            return TryGetByTier(tier, out NetworkConnectionDefinition definition)
                ? SetCurrentNetwork(definition)
                : RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Network tier is not available.");
        }

        public int GetNetworkCapacity()
        {
            // Without a current network, the capacity stored in the game state is used as the
            // base.
            int baseCapacity = CurrentNetwork != null ? CurrentNetwork.NetworkCapacity : state.NetworkCapacity;
            int bonus = research != null && research.Modifiers != null ? research.Modifiers.NetworkCapacityBonus : 0;
            int capacity = baseCapacity + bonus;
            // Clamped at zero: a base of 10 with a bonus of -15 gives -5, which is returned as 0.
            return capacity >= 0 ? capacity : 0;
        }

        // How many PCs to render in the hall, bounded by both the network capacity
        // and the hall's physical seat count.
        public int GetVisiblePcSlotCount()
        {
            int capacity = GetNetworkCapacity();
            if (capacity < 0) capacity = 0;
            if (state.PhysicalPcSlotCount <= 0) return 0;
            int hallMax = GetHallSeatCapacity();
            if (capacity > hallMax) capacity = hallMax;
            // Example: capacity 20, 15 hall seats and 12 physical slots give 12; capacity 8 gives
            // 8.
            return capacity >= state.PhysicalPcSlotCount ? state.PhysicalPcSlotCount : capacity;
        }

        public int GetHallSeatCapacity()
        {
            // Falls back to 15 seats when research modifiers are unavailable.
            return research != null && research.Modifiers != null ? research.Modifiers.HallSeatCapacity : 15;
        }

        public int GetMedianPingMs()
        {
            int baseValue = CurrentNetwork != null ? CurrentNetwork.MedianPingMs : 0;
            float reduction = research != null && research.Modifiers != null ? research.Modifiers.NetworkPingReduction : 0f;
            // The cast truncates toward zero: 180 ms with a reduction of 0.25 gives 135. A
            // reduction above 1 would go negative and is clamped to 0.
            int value = (int)(baseValue * (1f - reduction));
            return value >= 0 ? value : 0;
        }

        public int GetLineQualityPercent()
        {
            int baseValue = CurrentNetwork != null ? CurrentNetwork.LineQualityPercent : 0;
            int bonus = research != null && research.Modifiers != null ? research.Modifiers.NetworkLineQualityBonus : 0;
            int value = baseValue + bonus;
            if (value < 0) return 0;
            // Clamped to 0..100: a base of 90 plus a bonus of 20 reports 100.
            return value <= 100 ? value : 100;
        }

        public float GetCustomerIntervalMultiplier()
        {
            // Tier 2 returns 0.70. Any tier outside 1 to 3, including 0 when research is missing,
            // returns 1.
            return GetCustomerUpgradeTier() switch
            {
                1 => 0.85f,
                2 => 0.70f,
                3 => 0.50f,
                _ => 1f
            };
        }

        public float GetCustomerSessionDurationMultiplier()
        {
            // Mirrors the income table: tier 3 returns 1.50, and unknown tiers return 1.
            return GetCustomerUpgradeTier() switch
            {
                1 => 1.15f,
                2 => 1.30f,
                3 => 1.50f,
                _ => 1f
            };
        }

        public float GetCustomerIncomeMultiplier()
        {
            return GetCustomerUpgradeTier() switch
            {
                1 => 1.15f,
                2 => 1.30f,
                3 => 1.50f,
                _ => 1f
            };
        }

        private int GetCustomerUpgradeTier()
        {
            return research != null && research.Modifiers != null
                ? research.Modifiers.CafeRatePlanTier
                : 0;
        }

        private NetworkConnectionDefinition ResolveNetwork(string networkId)
        {
            // Returns null for a missing catalog, a blank id or an unknown id.
            return catalog == null || string.IsNullOrWhiteSpace(networkId)
                ? null
                : catalog.TryGetById(networkId, out NetworkConnectionDefinition definition) ? definition : null;
        }

        internal void BeginResearchRebuild()
        {
            // Only the outermost begin records the starting network; nested begins just deepen the
            // count.
            if (researchRebuildDepth == 0)
            {
                networkBeforeResearchRebuild = CurrentNetwork;
            }

            researchRebuildDepth++;
        }

        internal void EndResearchRebuild()
        {
            // An unbalanced end at depth zero is ignored, and inner ends return after
            // decrementing.
            if (researchRebuildDepth <= 0 || --researchRebuildDepth > 0)
            {
                return;
            }

            NetworkConnectionDefinition previous = networkBeforeResearchRebuild;
            networkBeforeResearchRebuild = null;
            // Switches that return to the same network within the batch publish nothing.
            if (previous == CurrentNetwork)
            {
                return;
            }

            events?.Publish(new CurrentNetworkChanged(
                previous,
                CurrentNetwork,
                GetNetworkCapacity(),
                GetMedianPingMs(),
                GetLineQualityPercent()));
        }

        private void SetCurrentNetworkInternal(NetworkConnectionDefinition definition, bool publish)
        {
            NetworkConnectionDefinition previous = CurrentNetwork;
            CurrentNetwork = definition;
            // The id is written to game state even when the event is suppressed, so the stored id
            // stays in step during rebuilds.
            state.SetCurrentNetworkId(definition != null ? definition.Id : string.Empty);

            // No event for an identical definition or inside a rebuild; EndResearchRebuild reports
            // the net change instead.
            if (!publish || previous == definition || researchRebuildDepth > 0)
            {
                return;
            }

            events?.Publish(new CurrentNetworkChanged(
                previous,
                CurrentNetwork,
                GetNetworkCapacity(),
                GetMedianPingMs(),
                GetLineQualityPercent()));
        }

        private void PublishCurrentNetworkSnapshot()
        {
            // Skipped during rebuilds so a batch of research effects does not send a snapshot per
            // step.
            if (researchRebuildDepth > 0)
            {
                return;
            }

            // Previous and current are the same object, which marks a stats refresh rather than a
            // switch.
            events?.Publish(new CurrentNetworkChanged(
                CurrentNetwork,
                CurrentNetwork,
                GetNetworkCapacity(),
                GetMedianPingMs(),
                GetLineQualityPercent()));
        }

    }
}
