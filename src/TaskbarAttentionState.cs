/*
 * Tracks which taskbar buttons need an attention marker: a set of unacknowledged research ids and
 * one flag for the PC store. Callers report discoveries and store changes together with whether
 * the matching panel is open, and clear state by resolving or acknowledging.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    // Pure coordinator: no GameObject fields and no Unity UI references.
    internal sealed class TaskbarAttentionState
    {
        /// <summary>
        /// Ordinal comparison keeps ids differing only in case apart; repeated ids collapse to one
        /// entry.
        /// </summary>
        private readonly HashSet<string> pendingResearchIds = new HashSet<string>(StringComparer.Ordinal);
        private bool hasPendingPcStoreAttention;

        internal bool HasPendingResearchAttention => pendingResearchIds.Count > 0;
        internal bool HasPendingPcStoreAttention => hasPendingPcStoreAttention;

        internal void Reset()
        {
            pendingResearchIds.Clear();
            hasPendingPcStoreAttention = false;
        }

        internal void NotifyResearchDiscovered(string researchId, bool researchPanelActive)
        {
            if (string.IsNullOrWhiteSpace(researchId))
            {
                return;
            }

            // An open panel shows the discovery at once, so any earlier pending entry is dropped
            // instead.
            if (researchPanelActive)
            {
                pendingResearchIds.Remove(researchId);
                return;
            }

            pendingResearchIds.Add(researchId);
        }

        internal void ResolveResearch(string researchId)
        {
            if (string.IsNullOrWhiteSpace(researchId))
            {
                return;
            }

            pendingResearchIds.Remove(researchId);
        }

        internal void NotifyPcStoreChanged(bool pcStorePanelActive)
        {
            hasPendingPcStoreAttention = !pcStorePanelActive;
        }

        internal void AcknowledgeResearch()
        {
            pendingResearchIds.Clear();
        }

        internal void AcknowledgePcStore()
        {
            hasPendingPcStoreAttention = false;
        }
    }
}
