/*
 * Spawns and updates one target card per slot snapshot under a content root. Render reloads the
 * snapshots from PCStoreTargetSlotSnapshot.FromCurrentRuntime and hides any card under the root
 * that this view did not spawn. It then grows or trims the spawned cards to match the snapshot
 * count and initializes and renders each one with its selected state and upgrade flag. GetSnapshot
 * lets the layer look up a snapshot from the last Render by slot index. If the content root or
 * prefab is missing, the view warns once for each and destroys all spawned cards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Builds visible target-PC cards for the Select/Switch PC folder layer.
    /// </summary>
    public sealed class PCStoreTargetPcListView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Content root that will receive dynamically spawned target PC cards.")]
        private RectTransform contentRoot;

        [SerializeField]
        [Tooltip("Prefab used for each visible Select/Switch PC target card.")]
        private PCStoreTargetPcCardView cardPrefab;

        /// <summary>
        /// Non-null snapshots from the last Render, in runtime order. The entry at position i feeds
        /// spawnedCards[i].
        /// </summary>
        private readonly List<PCStoreTargetSlotSnapshot> snapshots = new List<PCStoreTargetSlotSnapshot>();
        /// <summary>
        /// Cards this view instantiated. Any other card under contentRoot counts as a template or
        /// leftover and gets hidden.
        /// </summary>
        private readonly List<PCStoreTargetPcCardView> spawnedCards = new List<PCStoreTargetPcCardView>();

        private PCStoreSelectSwitchPcLayerView owner;
        private bool warnedMissingContentRoot;
        /// <summary>
        /// Each warning flag limits its message to one log per view.
        /// </summary>
        private bool warnedMissingPrefab;

        public void Initialize(PCStoreSelectSwitchPcLayerView layerOwner)
        {
            owner = layerOwner;
            // Hides template cards as soon as the owner is set, before the first Render.
            DisableTemplateAndLegacyCards();
        }

        public void Render(int currentSelectedSlotIndex)
        {
            Render(currentSelectedSlotIndex, null);
        }

        public void Render(int currentSelectedSlotIndex, IReadOnlyList<PcAffordableUpgradeSummary> affordableUpgradeSummaries)
        {
            RefreshSnapshots();
            // Cards already in spawnedCards are skipped, so only foreign cards are hidden here.
            DisableTemplateAndLegacyCards();

            int visibleCount = snapshots.Count;
            if (!EnsureCanSpawn())
            {
                // With no root or prefab nothing can be shown, so every previously spawned card is
                // destroyed.
                TrimSpawnedCards(0);
                return;
            }

            EnsureSpawnedCardCount(visibleCount);
            for (int i = 0; i < spawnedCards.Count; i++)
            {
                PCStoreTargetPcCardView card = spawnedCards[i];
                if (card == null)
                {
                    continue;
                }

                if (i >= visibleCount)
                {
                    DestroySpawnedCard(i);
                    // DestroySpawnedCard removes the entry and shifts later cards down, so
                    // stepping i back revisits the same position.
                    i--;
                    continue;
                }

                PCStoreTargetSlotSnapshot snapshot = snapshots[i];
                // The summary is looked up by the snapshot's slot number, not by its position in
                // the list.
                PcAffordableUpgradeSummary affordableUpgradeSummary = GetAffordableUpgradeSummary(affordableUpgradeSummaries, snapshot.SlotIndex);
                card.gameObject.SetActive(true);
                card.Initialize(owner);
                // Only the card whose SlotIndex equals currentSelectedSlotIndex is marked
                // selected. For example, passing 2 selects the card for slot 2, and passing -1
                // selects none.
                card.Render(snapshot, snapshot.SlotIndex == currentSelectedSlotIndex, affordableUpgradeSummary != null && affordableUpgradeSummary.HasAnyAffordableUpgrade);
            }
        }

        /// <summary>
        /// Linear search over the last rendered snapshots. It returns null when no snapshot has
        /// that slot, including before the first Render.
        /// </summary>
        public PCStoreTargetSlotSnapshot GetSnapshot(int slotIndex)
        {
            for (int i = 0; i < snapshots.Count; i++)
            {
                PCStoreTargetSlotSnapshot snapshot = snapshots[i];
                if (snapshot != null && snapshot.SlotIndex == slotIndex)
                {
                    return snapshot;
                }
            }

            return null;
        }

        private static PcAffordableUpgradeSummary GetAffordableUpgradeSummary(IReadOnlyList<PcAffordableUpgradeSummary> summaries, int slotIndex)
        {
            // Summaries are indexed directly by slot number. An entry counts only if its own
            // SlotIndex matches. For example, slot 3 reads summaries[3], and if that entry reports
            // SlotIndex 5 the card shows no badge.
            if (summaries == null || slotIndex < 0 || slotIndex >= summaries.Count)
            {
                return null;
            }

            PcAffordableUpgradeSummary summary = summaries[slotIndex];
            return summary != null && summary.SlotIndex == slotIndex ? summary : null;
        }

        private bool EnsureCanSpawn()
        {
            if (contentRoot == null)
            {
                if (!warnedMissingContentRoot)
                {
                    warnedMissingContentRoot = true;
                    Debug.LogWarning("PCStoreTargetPcListView requires a content root for spawned target cards.", this);
                }

                return false;
            }

            if (cardPrefab == null)
            {
                if (!warnedMissingPrefab)
                {
                    warnedMissingPrefab = true;
                    Debug.LogWarning("PCStoreTargetPcListView requires a PC target card prefab.", this);
                }

                return false;
            }

            return true;
        }

        private void EnsureSpawnedCardCount(int visibleCount)
        {
            // Order matters. Destroyed entries are dropped first so the count is accurate, extras
            // are trimmed next, and then missing cards are instantiated.
            RemoveMissingSpawnedCards();
            TrimSpawnedCards(visibleCount);

            while (spawnedCards.Count < visibleCount)
            {
                // New cards are parented under contentRoot and added to spawnedCards, so the
                // template-hiding pass skips them later.
                PCStoreTargetPcCardView card = Instantiate(cardPrefab, contentRoot);
                card.gameObject.SetActive(true);
                spawnedCards.Add(card);
            }
        }

        private void RemoveMissingSpawnedCards()
        {
            // Walks backwards so that RemoveAt does not skip the entry after a removed one.
            for (int i = spawnedCards.Count - 1; i >= 0; i--)
            {
                if (spawnedCards[i] == null)
                {
                    spawnedCards.RemoveAt(i);
                }
            }
        }

        private void TrimSpawnedCards(int visibleCount)
        {
            // Destroys from the end down to visibleCount. For example, 5 cards with visibleCount 3
            // destroys the cards at positions 4 and 3.
            for (int i = spawnedCards.Count - 1; i >= visibleCount; i--)
            {
                DestroySpawnedCard(i);
            }
        }

        private void DestroySpawnedCard(int index)
        {
            if (index < 0 || index >= spawnedCards.Count)
            {
                return;
            }

            PCStoreTargetPcCardView card = spawnedCards[index];
            // The entry is removed before the null check, so references to cards already destroyed
            // elsewhere are still dropped from the list.
            spawnedCards.RemoveAt(index);
            if (card == null)
            {
                return;
            }

            // Destroy is deferred and works in play mode, while edit-mode code must use
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(card.gameObject);
            }
            else
            {
                DestroyImmediate(card.gameObject);
            }
        }

        private void RefreshSnapshots()
        {
            // Null entries are dropped here, so Render can read snapshots[i] without a null check.
            snapshots.Clear();
            IReadOnlyList<PCStoreTargetSlotSnapshot> currentSnapshots = PCStoreTargetSlotSnapshot.FromCurrentRuntime();
            for (int i = 0; i < currentSnapshots.Count; i++)
            {
                if (currentSnapshots[i] != null)
                {
                    snapshots.Add(currentSnapshots[i]);
                }
            }
        }

        private void DisableTemplateAndLegacyCards()
        {
            if (contentRoot == null)
            {
                return;
            }

            // The true argument includes inactive children, so templates already hidden are found
            // again and kept hidden.
            PCStoreTargetPcCardView[] cards = contentRoot.GetComponentsInChildren<PCStoreTargetPcCardView>(true);
            for (int i = 0; i < cards.Length; i++)
            {
                if (cards[i] == null || spawnedCards.Contains(cards[i]))
                {
                    continue;
                }

                cards[i].gameObject.SetActive(false);
            }
        }
    }
}
