/*
 * Tracks research progress while the game runs. It records which research ids are revealed,
 * decoded and completed, along with completion order, purchase amounts, progress values, selected
 * and skipped choices, applied effect ids and choice switch counts. The mark methods cascade:
 * completing an id also decodes it, and decoding also reveals it. Blank ids are ignored by every
 * reader and writer. The restore methods clear collections and refill them from saved data through
 * the same validation that live updates use. ResearchState extends the runtime state with
 * researcher counts, panel and pipeline state, the active research id, a ManualResearchState
 * holding clamped 0-to-1 positions and ±1 directions, and the ActiveResearchPackage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public class ResearchRuntimeState
    {
        private readonly HashSet<string> revealedResearchIds = new HashSet<string>();
        private readonly HashSet<string> decodedResearchIds = new HashSet<string>();
        private readonly HashSet<string> completedResearchIds = new HashSet<string>();
        /// <summary>
        /// Keeps first-completion order, which the HashSet does not. Every path that adds a
        /// completed id updates both collections together.
        /// </summary>
        private readonly List<string> completedResearchIdsInOrder = new List<string>();
        /// <summary>
        /// Holds one amount per research; the first recorded amount is kept (see
        /// RecordResearchPurchaseAmount).
        /// </summary>
        private readonly Dictionary<string, BigDouble> purchaseAmountByResearchId = new Dictionary<string, BigDouble>();
        private readonly Dictionary<string, float> progressByResearchId = new Dictionary<string, float>();
        private readonly Dictionary<string, string> selectedChoiceByResearchId = new Dictionary<string, string>();
        /// <summary>
        /// Each research's skipped set is replaced as a whole on every selection or restore.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> skippedChoiceIdsByResearchId = new Dictionary<string, HashSet<string>>();
        private readonly HashSet<string> appliedEffectIds = new HashSet<string>();
        /// <summary>
        /// Only positive counts are ever stored here.
        /// </summary>
        private readonly Dictionary<string, int> choiceSwitchCountByResearchId = new Dictionary<string, int>();

        /// <summary>
        /// These properties expose the live collections as read-only views, so callers see later
        /// changes.
        /// </summary>
        public IReadOnlyCollection<string> RevealedResearchIds => revealedResearchIds;
        public IReadOnlyCollection<string> DecodedResearchIds => decodedResearchIds;
        public IReadOnlyCollection<string> CompletedResearchIds => completedResearchIds;
        public IReadOnlyList<string> CompletedResearchIdsInOrder => completedResearchIdsInOrder;
        public IReadOnlyDictionary<string, float> ProgressByResearchId => progressByResearchId;
        public IReadOnlyDictionary<string, string> SelectedChoiceByResearchId => selectedChoiceByResearchId;
        public IReadOnlyCollection<string> AppliedEffectIds => appliedEffectIds;
        public IReadOnlyDictionary<string, int> ChoiceSwitchCountByResearchId => choiceSwitchCountByResearchId;
        public ResearchModifiers Modifiers { get; } = new ResearchModifiers();

        public bool IsDecoded(string researchId)
        {
            return !string.IsNullOrWhiteSpace(researchId) && decodedResearchIds.Contains(researchId);
        }

        public bool IsRevealed(string researchId)
        {
            return !string.IsNullOrWhiteSpace(researchId) && revealedResearchIds.Contains(researchId);
        }

        public bool IsCompleted(string researchId)
        {
            return !string.IsNullOrWhiteSpace(researchId) && completedResearchIds.Contains(researchId);
        }

        public bool HasSelectedChoice(string researchId)
        {
            return !string.IsNullOrWhiteSpace(researchId) && selectedChoiceByResearchId.ContainsKey(researchId);
        }

        public string GetSelectedChoiceId(string researchId)
        {
            // Returns an empty string when nothing is selected, rather than null.
            return !string.IsNullOrWhiteSpace(researchId) && selectedChoiceByResearchId.TryGetValue(researchId, out var choiceId)
                ? choiceId
                : string.Empty;
        }

        public IReadOnlyCollection<string> GetSkippedChoiceIds(string researchId)
        {
            // Returns the stored set itself when present, or a shared empty array when there is
            // none.
            return !string.IsNullOrWhiteSpace(researchId) && skippedChoiceIdsByResearchId.TryGetValue(researchId, out var skippedChoiceIds)
                ? skippedChoiceIds
                : Array.Empty<string>();
        }

        internal void MarkRevealed(string researchId)
        {
            AddId(revealedResearchIds, researchId);
        }

        internal void MarkDecoded(string researchId)
        {
            // Decoding implies revealing.
            AddId(decodedResearchIds, researchId);
            MarkRevealed(researchId);
        }

        internal void MarkCompleted(string researchId)
        {
            // Add returns false on a repeat, so the order list receives each id only once, at its
            // first completion. The call then cascades to decoded and revealed; a blank id is
            // dropped there by AddId.
            if (!string.IsNullOrWhiteSpace(researchId) && completedResearchIds.Add(researchId))
            {
                completedResearchIdsInOrder.Add(researchId);
            }

            MarkDecoded(researchId);
        }

        internal void RecordResearchPurchaseAmount(string researchId, BigDouble amount)
        {
            // Only the first amount recorded per research is kept: recording 100 and then 250
            // leaves 100. Negative amounts are stored as zero.
            if (!string.IsNullOrWhiteSpace(researchId) && !purchaseAmountByResearchId.ContainsKey(researchId))
            {
                purchaseAmountByResearchId[researchId] = BigDouble.Max(BigDouble.Zero, amount);
            }
        }

        internal bool TryGetResearchPurchaseAmount(string researchId, out BigDouble amount)
        {
            if (!string.IsNullOrWhiteSpace(researchId) && purchaseAmountByResearchId.TryGetValue(researchId, out amount))
            {
                // Clamps again on read, so a non-negative result is guaranteed whatever was
                // stored.
                amount = BigDouble.Max(BigDouble.Zero, amount);
                return true;
            }

            amount = BigDouble.Zero;
            return false;
        }

        internal void SetProgress(string researchId, float progress)
        {
            if (!string.IsNullOrWhiteSpace(researchId))
            {
                // Negative progress is stored as 0; there is no upper bound.
                progressByResearchId[researchId] = progress < 0f ? 0f : progress;
            }
        }

        internal float GetProgressOrZero(string researchId)
        {
            return !string.IsNullOrWhiteSpace(researchId) && progressByResearchId.TryGetValue(researchId, out var progress)
                ? (progress < 0f ? 0f : progress)
                : 0f;
        }

        internal void SelectChoice(string researchId, string choiceId, IEnumerable<string> allChoiceIds)
        {
            if (string.IsNullOrWhiteSpace(researchId) || string.IsNullOrWhiteSpace(choiceId))
            {
                return;
            }

            // Replaces any earlier selection. The skipped set is rebuilt as every other non-blank
            // id, so choices a, b and c with b selected give skipped {a, c}. The switch count is
            // not changed here; that is done by IncrementChoiceSwitchCount.
            selectedChoiceByResearchId[researchId] = choiceId;
            var skipped = new HashSet<string>();
            if (allChoiceIds != null)
            {
                foreach (var id in allChoiceIds)
                {
                    if (!string.IsNullOrWhiteSpace(id) && id != choiceId)
                    {
                        skipped.Add(id);
                    }
                }
            }

            skippedChoiceIdsByResearchId[researchId] = skipped;
        }

        public int GetChoiceSwitchCount(string researchId)
        {
            // A missing or non-positive count reads as 0.
            return !string.IsNullOrWhiteSpace(researchId) && choiceSwitchCountByResearchId.TryGetValue(researchId, out var count) && count > 0
                ? count
                : 0;
        }

        internal void IncrementChoiceSwitchCount(string researchId)
        {
            if (!string.IsNullOrWhiteSpace(researchId))
            {
                // Builds on GetChoiceSwitchCount, so the first increment of an unknown id stores
                // 1.
                choiceSwitchCountByResearchId[researchId] = GetChoiceSwitchCount(researchId) + 1;
            }
        }

        internal void RestoreChoiceSwitchCounts(IReadOnlyDictionary<string, int> countsByResearchId)
        {
            // Replaces all counts. Zero or negative values and blank keys are dropped, and null
            // input leaves the dictionary empty.
            choiceSwitchCountByResearchId.Clear();
            if (countsByResearchId == null)
            {
                return;
            }

            foreach (var pair in countsByResearchId)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key) && pair.Value > 0)
                {
                    choiceSwitchCountByResearchId[pair.Key] = pair.Value;
                }
            }
        }

        internal bool HasAppliedEffect(string effectId)
        {
            return !string.IsNullOrWhiteSpace(effectId) && appliedEffectIds.Contains(effectId);
        }

        internal void MarkAppliedEffect(string effectId)
        {
            AddId(appliedEffectIds, effectId);
        }

        internal void ClearAppliedEffectIds()
        {
            // After this call HasAppliedEffect reports false for every id until the ids are marked
            // again.
            appliedEffectIds.Clear();
        }

        internal void RestoreCompletedIds(IEnumerable<string> researchIds)
        {
            // Resets only completed ids, their order and purchase amounts; revealed and decoded
            // sets are left as they are. Unlike MarkCompleted, restored ids are not cascaded into
            // decoded or revealed.
            completedResearchIds.Clear();
            completedResearchIdsInOrder.Clear();
            purchaseAmountByResearchId.Clear();
            RestoreCompletedResearchIds(researchIds);
        }

        internal void RestoreDataDrivenState(
            IEnumerable<string> revealedIds,
            IEnumerable<string> decodedIds,
            IEnumerable<string> completedIds,
            IReadOnlyDictionary<string, BigDouble> purchaseAmountsByResearch,
            IReadOnlyDictionary<string, float> progressById,
            IReadOnlyDictionary<string, string> selectedChoiceByResearch,
            IReadOnlyDictionary<string, IReadOnlyCollection<string>> skippedChoiceIdsByResearch,
            IEnumerable<string> appliedIds)
        {
            // Clears every collection except choice switch counts and Modifiers, which this method
            // leaves as they are.
            revealedResearchIds.Clear();
            decodedResearchIds.Clear();
            completedResearchIds.Clear();
            completedResearchIdsInOrder.Clear();
            purchaseAmountByResearchId.Clear();
            progressByResearchId.Clear();
            selectedChoiceByResearchId.Clear();
            skippedChoiceIdsByResearchId.Clear();
            appliedEffectIds.Clear();

            RestoreIds(revealedResearchIds, revealedIds);
            RestoreIds(decodedResearchIds, decodedIds);
            // Completed ids keep the order of the input, with blanks and repeats dropped. As in
            // RestoreCompletedIds, they are not cascaded into decoded or revealed.
            RestoreCompletedResearchIds(completedIds);
            RestoreIds(appliedEffectIds, appliedIds);

            if (purchaseAmountsByResearch != null)
            {
                foreach (var pair in purchaseAmountsByResearch)
                {
                    // Recording goes through the first-wins method, but the dictionary was just
                    // cleared, so each key is taken with its amount clamped to zero or more.
                    RecordResearchPurchaseAmount(pair.Key, pair.Value);
                }
            }

            if (progressById != null)
            {
                foreach (var pair in progressById)
                {
                    // Uses SetProgress so negative saved progress is stored as 0.
                    SetProgress(pair.Key, pair.Value);
                }
            }

            if (selectedChoiceByResearch != null)
            {
                foreach (var pair in selectedChoiceByResearch)
                {
                    // Pairs whose research id or choice id is blank are dropped.
                    if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                    {
                        selectedChoiceByResearchId[pair.Key] = pair.Value;
                    }
                }
            }

            if (skippedChoiceIdsByResearch != null)
            {
                foreach (var pair in skippedChoiceIdsByResearch)
                {
                    if (string.IsNullOrWhiteSpace(pair.Key))
                    {
                        continue;
                    }

                    // Copies the ids into a new set that does not depend on the caller's
                    // collection, dropping blank ids.
                    var skipped = new HashSet<string>();
                    RestoreIds(skipped, pair.Value);
                    skippedChoiceIdsByResearchId[pair.Key] = skipped;
                }
            }
        }

        internal Dictionary<string, List<string>> CopySkippedChoiceIdsByResearchId()
        {
            // Copies each set into a new list, so the caller can change the result without
            // affecting this state.
            var result = new Dictionary<string, List<string>>();
            foreach (var pair in skippedChoiceIdsByResearchId)
            {
                result[pair.Key] = new List<string>(pair.Value);
            }

            return result;
        }

        private void RestoreCompletedResearchIds(IEnumerable<string> researchIds)
        {
            if (researchIds == null)
            {
                return;
            }

            // Blank ids are filtered out before the two completed collections are updated
            // together.
            foreach (var researchId in researchIds.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                if (completedResearchIds.Add(researchId))
                {
                    completedResearchIdsInOrder.Add(researchId);
                }
            }
        }

        private static void AddId(HashSet<string> target, string id)
        {
            // Blank ids are ignored, which is the guard shared by every Mark and Restore helper.
            if (!string.IsNullOrWhiteSpace(id))
            {
                target.Add(id);
            }
        }

        private static void RestoreIds(HashSet<string> target, IEnumerable<string> ids)
        {
            if (ids == null)
            {
                return;
            }

            foreach (var id in ids)
            {
                AddId(target, id);
            }
        }
    }

    public sealed class ManualResearchState
    {
        public float Charge01 { get; internal set; }

        public float CursorPosition01 { get; internal set; }

        /// <summary>
        /// The zones start at 0.15 and 0.75, moving in opposite directions.
        /// </summary>
        public float SuccessZonePosition01 { get; internal set; } = 0.15f;

        public float DangerZonePosition01 { get; internal set; } = 0.75f;

        public int CursorDirection { get; internal set; } = 1;

        public int SuccessZoneDirection { get; internal set; } = 1;

        public int DangerZoneDirection { get; internal set; } = -1;

        public bool LegacyNewbieUnlocked { get; internal set; }

        internal void Restore(
            float charge01,
            float cursorPosition01,
            float successZonePosition01,
            float dangerZonePosition01,
            int cursorDirection,
            int successZoneDirection,
            int dangerZoneDirection,
            bool legacyNewbieUnlocked)
        {
            // Positions and charge are clamped into [0, 1], and the directions are reduced to ±1.
            Charge01 = UnityEngine.Mathf.Clamp01(charge01);
            CursorPosition01 = UnityEngine.Mathf.Clamp01(cursorPosition01);
            SuccessZonePosition01 = UnityEngine.Mathf.Clamp01(successZonePosition01);
            DangerZonePosition01 = UnityEngine.Mathf.Clamp01(dangerZonePosition01);
            CursorDirection = NormalizeDirection(cursorDirection);
            SuccessZoneDirection = NormalizeDirection(successZoneDirection);
            DangerZoneDirection = NormalizeDirection(dangerZoneDirection);
            LegacyNewbieUnlocked = legacyNewbieUnlocked;
        }

        private static int NormalizeDirection(int direction)
        {
            // Zero and positive values map to 1 and negatives map to -1, so 0 gives 1 and -3 gives
            // -1.
            return direction >= 0 ? 1 : -1;
        }
    }

    public sealed class ResearchState : ResearchRuntimeState
    {
        public bool IsResearchPanelRevealed { get; internal set; }

        public int ResearcherCount { get; internal set; }

        public int ScriptKiddieCount { get; internal set; }

        public int PhreakerCount { get; internal set; }

        public int HackerCount { get; internal set; }

        public int EliteCount { get; internal set; }

        /// <summary>
        /// Negative counts contribute 0, so counts of 2, -1, 3, 0 and 0 give a total of 5.
        /// </summary>
        public int TotalResearcherCount => Math.Max(0, ResearcherCount) + Math.Max(0, ScriptKiddieCount) + Math.Max(0, PhreakerCount) + Math.Max(0, HackerCount) + Math.Max(0, EliteCount);

        public bool PcStoreUnlockedForDebug { get; internal set; }

        public ResearchPipelineState PipelineState { get; internal set; }

        public string ActiveResearchId { get; internal set; }

        public ManualResearchState ManualResearch { get; } = new ManualResearchState();

        public ActiveResearchPackage ActivePackage { get; } = new ActiveResearchPackage();

        public float OpenInternetCafeSignalScanProgress { get; internal set; }
    }
}
