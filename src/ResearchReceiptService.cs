/*
 * Writes a cafe log note for each research purchase by comparing the game state before and after
 * it. When a purchase starts, the service stores its research id, choice id, switch flag and a
 * snapshot of the context. The matching finish event then triggers Post, which takes a second
 * snapshot, builds a payload from both snapshots, and records it. Plain purchases finish on
 * ResearchCompleted and switches finish on ResearchChoiceSelected.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class ResearchReceiptService
    {
        private readonly InternetCafeGameContext context;
        /// <summary>
        /// Only one purchase is tracked at a time, so a new start overwrites any earlier purchase
        /// that has not finished.
        /// </summary>
        private bool hasPending;
        private string pendingResearchId;
        private string pendingChoiceId;
        private bool pendingIsSwitch;
        private ResearchReceiptSnapshot before;

        public ResearchReceiptService(InternetCafeGameContext context)
        {
            this.context = context ?? throw new ArgumentNullException("context");
            context.Events.Subscribe<ResearchPurchaseStarting>(OnPurchaseStarting);
            context.Events.Subscribe<ResearchCompleted>(OnResearchCompleted);
            context.Events.Subscribe<ResearchChoiceSelected>(OnChoiceSelected);
        }

        private void OnPurchaseStarting(ResearchPurchaseStarting value)
        {
            hasPending = true;
            pendingResearchId = value.ResearchId;
            // A null choice is stored as an empty string, so the payload builder never receives
            // null here.
            pendingChoiceId = value.ChoiceId ?? string.Empty;
            pendingIsSwitch = value.IsSwitch;
            before = ResearchReceiptSnapshot.Capture(context);
        }

        private void OnResearchCompleted(ResearchCompleted value)
        {
            // A switch purchase ignores completion events and waits for its choice selection
            // instead. The research id must also match the pending purchase.
            if (!hasPending || pendingIsSwitch || value.ResearchId != pendingResearchId)
            {
                return;
            }

            Post();
        }

        private void OnChoiceSelected(ResearchChoiceSelected value)
        {
            if (!hasPending || !pendingIsSwitch || value.ResearchId != pendingResearchId)
            {
                return;
            }

            Post();
        }

        private void Post()
        {
            // The pending state is cleared first, so it is consumed even when nothing gets logged.
            hasPending = false;
            if (context.CafeLog == null || context.Research == null ||
                !context.Research.TryGetResearchDefinition(pendingResearchId, out ResearchDefinition research) ||
                !research.WritesCafeLog)
            {
                return;
            }

            ResearchReceiptSnapshot after = ResearchReceiptSnapshot.Capture(context);
            string payload = ResearchReceiptCatalog.BuildPayload(
                context,
                research,
                pendingChoiceId,
                pendingIsSwitch,
                before,
                after);
            // An empty payload means the catalog had nothing to report, so no note is recorded.
            if (!string.IsNullOrEmpty(payload))
            {
                context.CafeLog.RecordResearchNote(payload);
            }
        }
    }
}
