/*
 * Holds the intro tutorial's persistent data: step flags, the two running totals, the recorded
 * starter PC slot and id, the tutorial processor id and the seen panel tutorials. Mutators return
 * true only when something actually changed, which callers use to decide whether to publish. A
 * goal completes when a positive amount pushes its total past the threshold, or when
 * RecalculateCompletedGoals re-checks stored totals. Flags are only set, never cleared, except
 * when Restore overwrites everything.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class IntroProgressionState
    {
        public bool IntroOverviewAcknowledged { get; private set; }
        public bool HasBoughtStarterPc { get; private set; }
        public bool FirstMoneyGoalCompleted { get; private set; }
        public bool FirstTutorialPartInstalled { get; private set; }
        public bool CafeViewUnlocked { get; private set; }
        public bool OpeningReadinessCompleted { get; private set; }
        public bool CafeOpened { get; private set; }
        public bool ResearchUnlocked { get; private set; }
        public bool IntroTutorialCompleted { get; private set; }
        public BigDouble FirstMoneyGoalEarned { get; private set; }
        public BigDouble OpeningReadinessEarned { get; private set; }

        /// <summary>
        /// -1 means no slot is recorded. Any negative input is normalized to it.
        /// </summary>
        public int StarterPcSlotIndex { get; private set; } = UnassignedStarterPcSlotIndex;

        public string StarterPcId { get; private set; } = string.Empty;

        /// <summary>
        /// Starts at the same id ResolveFirstTutorialPartId falls back to.
        /// </summary>
        public string FirstTutorialPartId { get; private set; } = "cpu_amx_k6x_266";

        public const int UnassignedStarterPcSlotIndex = -1;
        private const string LegacyStarterProcessorTutorialPartId = "cpu_intek_p2_233x";
        /// <summary>
        /// MarkPanelTutorialSeen keeps this list free of duplicates and in the order ids were first
        /// seen.
        /// </summary>
        private readonly List<string> panelTutorialsSeen = new List<string>();

        public IReadOnlyList<string> PanelTutorialsSeen => panelTutorialsSeen;

        public bool HasSeenPanelTutorial(string panelTutorialId)
        {
            // An empty or null id counts as unseen.
            return !string.IsNullOrEmpty(panelTutorialId) && panelTutorialsSeen.Contains(panelTutorialId);
        }

        internal bool MarkPanelTutorialSeen(string panelTutorialId)
        {
            if (string.IsNullOrEmpty(panelTutorialId) || panelTutorialsSeen.Contains(panelTutorialId))
            {
                return false;
            }

            panelTutorialsSeen.Add(panelTutorialId);
            return true;
        }

        /// <summary>
        /// Replays each id through MarkPanelTutorialSeen, so empty and duplicate ids from the input
        /// are dropped. A null list leaves the set empty.
        /// </summary>
        internal void RestorePanelTutorialsSeen(IReadOnlyList<string> panelTutorialIds)
        {
            panelTutorialsSeen.Clear();
            for (int i = 0; panelTutorialIds != null && i < panelTutorialIds.Count; i++)
            {
                MarkPanelTutorialSeen(panelTutorialIds[i]);
            }
        }

        internal bool MarkIntroOverviewAcknowledged()
        {
            if (IntroOverviewAcknowledged)
            {
                return false;
            }

            IntroOverviewAcknowledged = true;
            return true;
        }

        /// <summary>
        /// Recording a purchase also marks the overview acknowledged. A negative slot becomes -1
        /// and a null id becomes empty. Re-recording the same PC returns false, while the first
        /// purchase or a changed slot or id returns true.
        /// </summary>
        internal bool RecordStarterPc(int slotIndex, string pcId)
        {
            bool changed = !HasBoughtStarterPc;
            HasBoughtStarterPc = true;

            if (!IntroOverviewAcknowledged)
            {
                IntroOverviewAcknowledged = true;
                changed = true;
            }

            int nextSlotIndex = slotIndex >= 0 ? slotIndex : UnassignedStarterPcSlotIndex;
            if (StarterPcSlotIndex != nextSlotIndex)
            {
                StarterPcSlotIndex = nextSlotIndex;
                changed = true;
            }

            string nextPcId = pcId ?? string.Empty;
            if (StarterPcId != nextPcId)
            {
                StarterPcId = nextPcId;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Non-positive amounts are ignored, and the total keeps growing after completion. True is
        /// returned only by the call that crosses the threshold. Example: requirement 20 with 15
        /// earned, adding 10 gives 25 and true, and a later 5 gives 30 and false.
        /// </summary>
        internal bool AddFirstMoneyGoalEarned(BigDouble amount, BigDouble requiredAmount)
        {
            if (amount <= BigDouble.Zero)
            {
                return false;
            }

            FirstMoneyGoalEarned += amount;
            if (!FirstMoneyGoalCompleted && IsThresholdReached(FirstMoneyGoalEarned, requiredAmount))
            {
                FirstMoneyGoalCompleted = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works the same way as the first money goal, but for the opening readiness total.
        /// </summary>
        internal bool AddOpeningReadinessEarned(BigDouble amount, BigDouble requiredAmount)
        {
            if (amount <= BigDouble.Zero)
            {
                return false;
            }

            OpeningReadinessEarned += amount;
            if (!OpeningReadinessCompleted && IsThresholdReached(OpeningReadinessEarned, requiredAmount))
            {
                OpeningReadinessCompleted = true;
                return true;
            }

            return false;
        }

        internal bool MarkFirstMoneyGoalCompleted()
        {
            if (FirstMoneyGoalCompleted)
            {
                return false;
            }

            FirstMoneyGoalCompleted = true;
            return true;
        }

        /// <summary>
        /// Installing the tutorial part also unlocks the cafe view. Returns true if either flag
        /// changed.
        /// </summary>
        internal bool MarkFirstTutorialPartInstalled()
        {
            bool changed = false;
            if (!FirstTutorialPartInstalled)
            {
                FirstTutorialPartInstalled = true;
                changed = true;
            }

            if (!CafeViewUnlocked)
            {
                CafeViewUnlocked = true;
                changed = true;
            }

            return changed;
        }

        internal bool MarkCafeViewUnlocked()
        {
            if (CafeViewUnlocked)
            {
                return false;
            }

            CafeViewUnlocked = true;
            return true;
        }

        internal bool MarkCafeOpened()
        {
            if (CafeOpened)
            {
                return false;
            }

            CafeOpened = true;
            return true;
        }

        internal bool MarkResearchUnlocked()
        {
            if (ResearchUnlocked)
            {
                return false;
            }

            ResearchUnlocked = true;
            return true;
        }

        internal bool MarkIntroTutorialCompleted()
        {
            if (IntroTutorialCompleted)
            {
                return false;
            }

            IntroTutorialCompleted = true;
            return true;
        }

        /// <summary>
        /// A blank stored id takes the resolved one. A stored id equal to
        /// LegacyStarterProcessorTutorialPartId is replaced while the part is not installed and the
        /// resolved id differs. Any other stored id is kept even if the config names another part.
        /// </summary>
        internal void EnsureFirstTutorialPartId(string firstTutorialPartId)
        {
            string resolved = ResolveFirstTutorialPartId(firstTutorialPartId);
            if (!string.IsNullOrWhiteSpace(FirstTutorialPartId)
                && !FirstTutorialPartInstalled
                && string.Equals(FirstTutorialPartId, LegacyStarterProcessorTutorialPartId, System.StringComparison.Ordinal)
                && !string.Equals(FirstTutorialPartId, resolved, System.StringComparison.Ordinal))
            {
                FirstTutorialPartId = resolved;
                return;
            }

            if (string.IsNullOrWhiteSpace(FirstTutorialPartId))
            {
                FirstTutorialPartId = resolved;
            }
        }

        /// <summary>
        /// Sets flags without reporting them, so callers publish separately if needed. A total
        /// saved under a higher requirement completes once a lower amount is passed in.
        /// </summary>
        internal void RecalculateCompletedGoals(BigDouble firstMoneyGoalAmount, BigDouble openingReadinessAmount)
        {
            if (!FirstMoneyGoalCompleted && IsThresholdReached(FirstMoneyGoalEarned, firstMoneyGoalAmount))
            {
                FirstMoneyGoalCompleted = true;
            }

            if (!OpeningReadinessCompleted && IsThresholdReached(OpeningReadinessEarned, openingReadinessAmount))
            {
                OpeningReadinessCompleted = true;
            }
        }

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
                              string firstTutorialPartId)
        {
            // A bought starter PC forces the overview to count as acknowledged, just as
            // RecordStarterPc does. Negative totals clamp to zero and the slot and ids are
            // normalized. The panel tutorial list is left alone.
            IntroOverviewAcknowledged = introOverviewAcknowledged || hasBoughtStarterPc;
            HasBoughtStarterPc = hasBoughtStarterPc;
            FirstMoneyGoalCompleted = firstMoneyGoalCompleted;
            FirstTutorialPartInstalled = firstTutorialPartInstalled;
            CafeViewUnlocked = cafeViewUnlocked;
            OpeningReadinessCompleted = openingReadinessCompleted;
            CafeOpened = cafeOpened;
            ResearchUnlocked = researchUnlocked;
            IntroTutorialCompleted = introTutorialCompleted;

            FirstMoneyGoalEarned = firstMoneyGoalEarned < BigDouble.Zero ? BigDouble.Zero : firstMoneyGoalEarned;
            OpeningReadinessEarned = openingReadinessEarned < BigDouble.Zero ? BigDouble.Zero : openingReadinessEarned;
            StarterPcSlotIndex = starterPcSlotIndex >= 0 ? starterPcSlotIndex : UnassignedStarterPcSlotIndex;
            StarterPcId = starterPcId ?? string.Empty;
            FirstTutorialPartId = ResolveFirstTutorialPartId(firstTutorialPartId);
        }

        private static bool IsThresholdReached(BigDouble currentAmount, BigDouble requiredAmount)
        {
            // A zero or negative requirement counts as met at once, even with nothing earned.
            return requiredAmount <= BigDouble.Zero || currentAmount >= requiredAmount;
        }

        private static string ResolveFirstTutorialPartId(string firstTutorialPartId)
        {
            // Surrounding whitespace is trimmed. A null or blank id falls back to the default.
            return string.IsNullOrWhiteSpace(firstTutorialPartId) ? "cpu_amx_k6x_266" : firstTutorialPartId.Trim();
        }
    }
}
