/*
 * Decides which log channel may show each system-level event type or catalog message.
 * TryGetChannel is the single event-to-channel map. Allows checks an event against a channel, and
 * AllowsMessage applies the same check to a catalog definition found by id. The Combined channel
 * bypasses every filter.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// Bridges the message taxonomy and cafe event vocabulary without mixing system chrome into
    /// in-character feedback. This policy supports generic channel/event filtering by rejecting
    /// cross-channel publication attempts.
    /// </summary>
    public static class CafeLogSystemMessagePolicy
    {
        /// <summary>Product-neutral normal System rate: one bounded envelope every 45 seconds.</summary>
        public const double NormalMessageCooldownSeconds = 45.0;

        /// <summary>Local saves may repeat at most once every five minutes.</summary>
        public const double AutosaveMessageIntervalSeconds = 300.0;

        /// <summary>
        /// Only five event types have a channel; any other type returns false with System as a
        /// placeholder out value, so callers must check the return value before using channel.
        /// </summary>
        public static bool TryGetChannel(CafeLogEventType eventType, out CafeLogChannel channel)
        {
            switch (eventType)
            {
                case CafeLogEventType.ResearchCompleted:
                case CafeLogEventType.AutosaveCompleted:
                case CafeLogEventType.LicencePurchased:
                    channel = CafeLogChannel.System;
                    return true;
                case CafeLogEventType.LagSurchargeStarted:
                    channel = CafeLogChannel.Technical;
                    return true;
                case CafeLogEventType.RuntimeWarning:
                    channel = CafeLogChannel.Warning;
                    return true;
                default:
                    channel = CafeLogChannel.System;
                    return false;
            }
        }

        /// <summary>
        /// For example, LagSurchargeStarted is allowed on Technical and Combined but not on System,
        /// and an unmapped event type appears only on Combined.
        /// </summary>
        public static bool Allows(CafeLogChannel channel, CafeLogEventType eventType)
        {
            if (channel == CafeLogChannel.Combined) return true;
            CafeLogChannel expected;
            return TryGetChannel(eventType, out expected) && channel == expected;
        }

        /// <summary>
        /// A definition passes only if it exists, is tagged with this channel, and its trigger maps
        /// to the same channel; a System-tagged definition triggered by RuntimeWarning is rejected
        /// because that trigger maps to Warning.
        /// </summary>
        public static bool AllowsMessage(CafeLogChannel channel, string definitionId)
        {
            if (channel == CafeLogChannel.Combined) return true;
            CafeLogMessageDefinition definition;
            return CafeLogMessageCatalog.TryGetById(definitionId, out definition) && definition.Channel == channel && Allows(channel, definition.Trigger);
        }

        /// <summary>
        /// Exactly five failure reasons count as actionable; any other reason returns false.
        /// </summary>
        public static bool IsActionableRuntimeWarning(RuntimeFailureReason reason)
        {
            return reason == RuntimeFailureReason.Unknown
                || reason == RuntimeFailureReason.RuntimeNotStarted
                || reason == RuntimeFailureReason.InvalidPhysicalSlotCount
                || reason == RuntimeFailureReason.InvalidNetworkCapacity
                || reason == RuntimeFailureReason.SaveUnavailable;
        }
    }
}
