/*
 * Reports why a store item is locked for a target slot. It asks the game context for an install
 * quote and turns two failure reasons into a message: the item is already installed, or it is not
 * an upgrade. The quote's own message is preferred, with a localized text as the fallback. Any
 * other failure, a null quote or bad input gives no lock reason.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class PCStorePurchaseLockAnalyzer
    {
        /// <summary>
        /// Only components that have a lock reason appear, keyed by asset.
        /// </summary>
        public static IReadOnlyDictionary<PcComponentDefinitionAsset, string> AnalyzeComponentLocks(InternetCafeGameContext context, int targetSlotIndex, IReadOnlyList<PcComponentDefinitionAsset> components)
        {
            var results = new Dictionary<PcComponentDefinitionAsset, string>();
            if (components == null)
            {
                return results;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinitionAsset component = components[i];
                if (TryGetComponentLockReason(context, targetSlotIndex, component, out string reason))
                {
                    results[component] = reason;
                }
            }

            return results;
        }

        /// <summary>
        /// Keyed by OfferId, so a later offer with the same id overwrites an earlier one.
        /// </summary>
        public static IReadOnlyDictionary<string, string> AnalyzeReadyPcLocks(InternetCafeGameContext context, int targetSlotIndex, IReadOnlyList<ReadyPcOffer> offers)
        {
            var results = new Dictionary<string, string>();
            if (offers == null)
            {
                return results;
            }

            for (int i = 0; i < offers.Count; i++)
            {
                ReadyPcOffer offer = offers[i];
                if (TryGetReadyPcLockReason(context, targetSlotIndex, offer, out string reason))
                {
                    results[offer.OfferId] = reason;
                }
            }

            return results;
        }

        /// <summary>
        /// Returns false with an empty reason for null input, a negative slot, a null quote or any
        /// failure other than the two handled here.
        /// </summary>
        public static bool TryGetComponentLockReason(InternetCafeGameContext context, int targetSlotIndex, PcComponentDefinitionAsset component, out string reason)
        {
            reason = string.Empty;
            if (context == null || component == null || targetSlotIndex < 0)
            {
                return false;
            }

            PcComponentInstallQuote quote = context.GetComponentInstallQuote(targetSlotIndex, component.ToRuntimeDefinition());
            if (quote == null)
            {
                return false;
            }

            switch (quote.FailureReason)
            {
                case PcComponentInstallFailureReason.ComponentAlreadyInstalled:
                    reason = string.IsNullOrWhiteSpace(quote.Message) ? Loc.Get("pcstore.message.component_already_installed") : quote.Message;
                    return true;
                case PcComponentInstallFailureReason.ComponentNotAnUpgrade:
                    reason = string.IsNullOrWhiteSpace(quote.Message) ? Loc.Get("pcstore.message.component_not_upgrade") : quote.Message;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pinned starter offers are never reported as locked.
        /// </summary>
        public static bool TryGetReadyPcLockReason(InternetCafeGameContext context, int targetSlotIndex, ReadyPcOffer offer, out string reason)
        {
            reason = string.Empty;
            if (context == null || offer == null || targetSlotIndex < 0 || offer.IsPinnedStarter)
            {
                return false;
            }

            ReadyPcInstallQuote quote = context.GetReadyPcOfferInstallQuote(targetSlotIndex, offer);
            if (quote == null)
            {
                return false;
            }

            switch (quote.FailureReason)
            {
                case ReadyPcInstallFailureReason.IdenticalPcAlreadyInstalled:
                    reason = string.IsNullOrWhiteSpace(quote.Message) ? Loc.Get("pcstore.message.ready_pc_already_installed") : quote.Message;
                    return true;
                case ReadyPcInstallFailureReason.ReadyPcNotAnUpgrade:
                    reason = string.IsNullOrWhiteSpace(quote.Message) ? Loc.Get("pcstore.message.ready_pc_not_upgrade") : quote.Message;
                    return true;
                default:
                    return false;
            }
        }
    }
}
