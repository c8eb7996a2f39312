/*
 * Builds a read-only summary for the dashboard's network monitor from the game context in one
 * pass. FromContext reads the network service when present and otherwise falls back to capacity
 * values in the game state. It counts occupied visible PC slots and copies Packet Storm state and
 * visual telemetry, substituting neutral values for any missing service. The private constructor
 * is the single normalization point: it clamps counts and percentages, fills blank names with
 * localized fallbacks, and derives the status text and load ratio. As a result, Empty and
 * FromContext yield values within the same ranges.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Immutable Dashboard read model for the compact network monitor. It adapts network, occupancy
    /// and Packet Storm disturbance/visual telemetry state.
    /// </summary>
    public readonly struct DashboardNetworkSnapshot
    {
        public string NetworkName { get; }
        public string GatewayName { get; }
        public Sprite Icon { get; }
        public int ConnectedMachineCount { get; }
        public int NetworkCapacity { get; }
        public int PhysicalSlotCount { get; }
        public int MedianPingMs { get; }
        public int LineQualityPercent { get; }
        public string StatusText { get; }
        public float LoadNormalized { get; }
        public bool IsPacketStormGameplayEnabled { get; }
        public bool IsPacketStormActive { get; }
        public float PacketStormRemainingSeconds { get; }
        public float PacketStormDurationSeconds { get; }
        public double PacketStormCustomerIncomeMultiplier { get; }
        public bool PacketStormFreezeCustomerTimers { get; }
        public float PacketStormVisualPingMs { get; }
        public bool PacketStormVisualBadPing { get; }
        /// <summary>
        /// Sample lists are stored as the references passed in and are null when the Packet Storm
        /// service is absent; the sample version is carried alongside them.
        /// </summary>
        public IReadOnlyList<float> PacketStormVisualPingSamples { get; }
        public IReadOnlyList<bool> PacketStormVisualBadSamples { get; }
        public int PacketStormVisualSampleVersion { get; }

        private DashboardNetworkSnapshot(
            string networkName,
            string gatewayName,
            Sprite icon,
            int connectedMachineCount,
            int networkCapacity,
            int physicalSlotCount,
            int medianPingMs,
            int lineQualityPercent,
            bool isPacketStormGameplayEnabled,
            bool isPacketStormActive,
            float packetStormRemainingSeconds,
            float packetStormDurationSeconds,
            double packetStormCustomerIncomeMultiplier,
            bool packetStormFreezeCustomerTimers,
            float packetStormVisualPingMs,
            bool packetStormVisualBadPing,
            IReadOnlyList<float> packetStormVisualPingSamples,
            IReadOnlyList<bool> packetStormVisualBadSamples,
            int packetStormVisualSampleVersion)
        {
            // Blank or whitespace names, including a definition's DisplayName or GatewayName, are
            // replaced with localized fallbacks.
            NetworkName = string.IsNullOrWhiteSpace(networkName)
                ? Loc.Get("dashboard.network.name_fallback")
                : networkName;
            GatewayName = string.IsNullOrWhiteSpace(gatewayName)
                ? Loc.Get("dashboard.network.gateway_fallback")
                : gatewayName;
            Icon = icon;
            // Counts and ping are floored at 0 and line quality is clamped to 0–100 before the
            // derived status and load below read them.
            ConnectedMachineCount = Mathf.Max(0, connectedMachineCount);
            NetworkCapacity = Mathf.Max(0, networkCapacity);
            PhysicalSlotCount = Mathf.Max(0, physicalSlotCount);
            MedianPingMs = Mathf.Max(0, medianPingMs);
            LineQualityPercent = Mathf.Clamp(lineQualityPercent, 0, 100);
            // Full only when a positive capacity is reached or exceeded; with capacity 0 the
            // status stays ok.
            StatusText = NetworkCapacity > 0 && ConnectedMachineCount >= NetworkCapacity
                ? Loc.Get("dashboard.network.status.full")
                : Loc.Get("dashboard.network.status.ok");
            // Ratio of connected machines to capacity, clamped to 0–1: 3 of 4 gives 0.75, and 5 of
            // 4 gives 1. Zero capacity gives 0 instead of dividing by zero.
            LoadNormalized = NetworkCapacity > 0
                ? Mathf.Clamp01(ConnectedMachineCount / (float)NetworkCapacity)
                : 0f;
            IsPacketStormGameplayEnabled = isPacketStormGameplayEnabled;
            IsPacketStormActive = isPacketStormActive;
            PacketStormRemainingSeconds = Mathf.Max(0f, packetStormRemainingSeconds);
            PacketStormDurationSeconds = Mathf.Max(0f, packetStormDurationSeconds);
            // Non-positive multipliers fall back to 1, the same neutral value Empty and
            // FromContext pass when no storm state exists.
            PacketStormCustomerIncomeMultiplier =
                packetStormCustomerIncomeMultiplier > 0d ? packetStormCustomerIncomeMultiplier : 1d;
            PacketStormFreezeCustomerTimers = packetStormFreezeCustomerTimers;
            PacketStormVisualPingMs = Mathf.Max(0f, packetStormVisualPingMs);
            // An active storm forces the bad-ping visual on even when the telemetry does not
            // report it.
            PacketStormVisualBadPing = packetStormVisualBadPing || isPacketStormActive;
            PacketStormVisualPingSamples = packetStormVisualPingSamples;
            PacketStormVisualBadSamples = packetStormVisualBadSamples;
            PacketStormVisualSampleVersion = packetStormVisualSampleVersion;
        }

        /// <summary>
        /// Returns Empty when the context or its state is missing. A missing network or Packet
        /// Storm service only substitutes defaults for that service's own fields.
        /// </summary>
        public static DashboardNetworkSnapshot FromContext(InternetCafeGameContext context)
        {
            if (context == null || context.State == null)
                return Empty();

            NetworkConnectionDefinition network = context.Network != null
                ? context.Network.CurrentNetwork
                : null;

            int capacity = context.Network != null
                ? context.Network.GetNetworkCapacity()
                : context.State.NetworkCapacity;
            // Without a network service, visible slots are the state's network capacity clamped to
            // the physical slot count; for example, capacity 6 with 4 physical slots gives 4.
            int visibleSlots = context.Network != null
                ? context.Network.GetVisiblePcSlotCount()
                : Mathf.Clamp(
                    context.State.NetworkCapacity,
                    0,
                    context.State.PhysicalPcSlotCount);

            PacketStormState packetStorm = context.PacketStorm != null
                ? context.PacketStorm.State
                : null;

            // Argument order must match the private constructor's parameter list. With no network
            // definition, the gateway argument receives the fallback-capacity text rather than a
            // gateway name.
            return new DashboardNetworkSnapshot(
                GetCompactNetworkName(network),
                network != null ? network.GatewayName : Loc.Get("dashboard.network.fallback_capacity"),
                network != null ? network.Icon : null,
                CountConnectedMachines(context, visibleSlots),
                capacity,
                context.State.PhysicalPcSlotCount,
                context.Network != null ? context.Network.GetMedianPingMs() : 0,
                context.Network != null ? context.Network.GetLineQualityPercent() : 0,
                packetStorm != null && packetStorm.GameplayEnabled,
                packetStorm != null && packetStorm.IsActive,
                packetStorm != null ? packetStorm.RemainingSeconds : 0f,
                packetStorm != null ? packetStorm.DurationSeconds : 0f,
                packetStorm != null ? packetStorm.CustomerIncomeMultiplier : 1d,
                packetStorm != null && packetStorm.FreezeCustomerSessionTimers,
                context.PacketStorm != null ? context.PacketStorm.CurrentVisualPingMs : 0f,
                context.PacketStorm != null && context.PacketStorm.IsVisualBadPing,
                context.PacketStorm != null ? context.PacketStorm.VisualPingSamples : null,
                context.PacketStorm != null ? context.PacketStorm.VisualBadSamples : null,
                context.PacketStorm != null ? context.PacketStorm.VisualSampleVersion : 0);
        }

        /// <summary>
        /// Neutral snapshot for a missing context or state: fallback names, zero counts and timers,
        /// income multiplier 1 and null sample lists.
        /// </summary>
        private static DashboardNetworkSnapshot Empty()
        {
            return new DashboardNetworkSnapshot(
                Loc.Get("dashboard.network.name_fallback"),
                Loc.Get("dashboard.network.gateway_fallback"),
                null,
                0,
                0,
                0,
                0,
                0,
                false,
                false,
                0f,
                0f,
                1d,
                false,
                0f,
                false,
                null,
                null,
                0);
        }

        // Gateway id → localized short connection label.
        private static string GetCompactNetworkName(NetworkConnectionDefinition network)
        {
            // Without a definition, the name uses the same fallback key as the constructor.
            if (network == null)
                return Loc.Get("dashboard.network.name_fallback");

            // Known ids map to dedicated localization keys, and some map to differently named
            // keys, such as dialup_56_6 to dialup_v90. Any other id shows the definition's
            // DisplayName.
            switch (network.Id)
            {
                case "dialup_26_6":
                    return Loc.Get("dashboard.network.connection.dialup_26_6");
                case "dialup_28_8":
                    return Loc.Get("dashboard.network.connection.dialup_28_8");
                case "dialup_33_6":
                    return Loc.Get("dashboard.network.connection.dialup_33_6");
                case "dialup_56_6":
                    return Loc.Get("dashboard.network.connection.dialup_v90");
                case "isdn_basic":
                    return Loc.Get("dashboard.network.connection.isdn_basic");
                case "isdn_dual":
                    return Loc.Get("dashboard.network.connection.isdn_128k");
                case "adsl_early":
                    return Loc.Get("dashboard.network.connection.adsl_early");
                default:
                    return network.DisplayName;
            }
        }

        /// <summary>
        /// Counts visible slots that hold a PC, without checking for a seated customer. Slots at or
        /// beyond visibleSlotCount are not examined, and a missing PC service gives 0.
        /// </summary>
        private static int CountConnectedMachines(
            InternetCafeGameContext context,
            int visibleSlotCount)
        {
            if (context == null || context.Pcs == null)
                return 0;

            int count = 0;
            // A negative slot count is treated as 0, so the loop simply does not run.
            int safeVisibleSlots = Mathf.Max(0, visibleSlotCount);
            for (int i = 0; i < safeVisibleSlots; i++)
            {
                if (context.Pcs.TryGetSlot(i, out PcSlotRuntime slot)
                    && slot != null
                    && slot.HasPc)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
