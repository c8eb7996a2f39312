/*
 * Builds and maintains the list of research items shown in a research panel, creating one
 * ResearchItemView per research id on demand and reusing it on later refreshes. Refresh is the
 * full pass: it first decides which content roots to show, then renders completed research in
 * completion order (when requested) followed by the remaining uncompleted definitions, placing
 * each item at the next sibling slot of its root. The ids rendered by that pass are kept in
 * visibleResearchIds. RefreshInteraction and RefreshProgress are lighter passes over that set that
 * return false whenever the existing views cannot simply be updated in place. Per-id callback
 * objects are cached so item buttons get stable delegates that forward to the current owner panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ResearchItemsAreaView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root for Hardware research items. Empty in this phase.")]
        private RectTransform hardwareContentRoot;

        [SerializeField]
        [Tooltip("Root for Research category items.")]
        private RectTransform researchContentRoot;

        [SerializeField]
        [Tooltip("Root for Finance research items. Empty in this phase.")]
        private RectTransform financeContentRoot;

        [SerializeField]
        [Tooltip("Research item prefab used for all data-driven research items.")]
        private ResearchItemView researchItemPrefab;

        /// <summary>
        /// Views keyed by research id. Entries are never removed, so a view is created once and
        /// afterwards only shown or hidden.
        /// </summary>
        private readonly Dictionary<string, ResearchItemView> researchItemViewsById = new Dictionary<string, ResearchItemView>();
        /// <summary>
        /// Created once per id, so the delegates handed to an item keep the same identity across
        /// refreshes; only Owner changes.
        /// </summary>
        private readonly Dictionary<string, ResearchItemCallbacks> callbacksByResearchId = new Dictionary<string, ResearchItemCallbacks>();
        /// <summary>
        /// Ids rendered by the latest full pass. Cleared at the start of each
        /// RefreshDataDrivenResearch and read by the lighter refresh methods.
        /// </summary>
        private readonly HashSet<string> visibleResearchIds = new HashSet<string>();
        /// <summary>
        /// Keeps the missing-prefab warning to one log per component instance instead of one per
        /// item per refresh.
        /// </summary>
        private bool warnedMissingResearchItemPrefab;

        public void Refresh(ResearchService research, ResearchPanelView owner, bool showCompletedResearch)
        {
            // A null service counts as not revealed, so nothing renders and every root is hidden.
            bool revealed = research != null && research.State.IsResearchPanelRevealed;
            int hardwareItems = 0;
            int financeItems = 0;

            // Counting comes before activation so the hardware and finance roots appear only when
            // at least one item would be placed in them; the research root shows whenever the
            // panel is revealed.
            CountDataDrivenItems(research, revealed, showCompletedResearch, ref hardwareItems, ref financeItems);

            SetActive(hardwareContentRoot, revealed && hardwareItems > 0);
            SetActive(researchContentRoot, revealed);
            SetActive(financeContentRoot, revealed && financeItems > 0);

            RefreshDataDrivenResearch(research, owner, revealed, showCompletedResearch);
        }

        internal bool RefreshInteraction(ResearchService research, bool showCompletedResearch)
        {
            // If the rendered set no longer matches what a full pass would produce for the current
            // state and flag, no item is touched.
            if (!HasMatchingVisibleResearch(research, showCompletedResearch))
            {
                return false;
            }

            // Stops at the first item that reports false, so true means every visible item updated
            // its interaction state.
            foreach (string researchId in visibleResearchIds)
            {
                if (!researchItemViewsById.TryGetValue(researchId, out ResearchItemView itemView) ||
                    itemView == null ||
                    !itemView.RefreshInteraction(research))
                {
                    return false;
                }
            }

            return true;
        }

        internal bool RefreshProgress(ResearchService research)
        {
            // Unlike RefreshInteraction, this does not re-check which research should be visible.
            // It only requires each recorded id to still have an active view whose own progress
            // refresh succeeds. An empty set returns true.
            foreach (string researchId in visibleResearchIds)
            {
                if (!researchItemViewsById.TryGetValue(researchId, out ResearchItemView itemView) ||
                    itemView == null ||
                    !itemView.gameObject.activeSelf ||
                    !itemView.RefreshProgress(research))
                {
                    return false;
                }
            }

            return true;
        }

        private static void SetActive(Component component, bool active)
        {
            // Null components are ignored, and SetActive is skipped when the state already
            // matches.
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        private void RefreshDataDrivenResearch(
            ResearchService research,
            ResearchPanelView owner,
            bool revealed,
            bool showCompletedResearch)
        {
            // Clearing first means any id not re-added below is hidden by the final loop.
            visibleResearchIds.Clear();
            // Next free sibling index per root, starting at 0 for a root not yet seen.
            Dictionary<RectTransform, int> nextSiblingIndexByRoot = new Dictionary<RectTransform, int>();
            if (research != null && revealed)
            {
                // Completed items go first, in completion order rather than definition order, so
                // they sit above uncompleted items in their root.
                if (showCompletedResearch)
                {
                    IReadOnlyList<string> completedResearchIds = research.State.CompletedResearchIdsInOrder;
                    for (int i = 0; i < completedResearchIds.Count; i++)
                    {
                        string completedResearchId = completedResearchIds[i];
                        // The id must still resolve to a definition, still be completed and still
                        // be renderable.
                        if (research.TryGetResearchDefinition(completedResearchId, out ResearchDefinition completedDefinition) &&
                            research.IsResearchCompleted(completedResearchId) &&
                            ShouldRenderDataDrivenDefinition(research, completedDefinition, true))
                        {
                            RefreshDataDrivenResearchItem(research, owner, completedDefinition, nextSiblingIndexByRoot);
                        }
                    }
                }

                IReadOnlyList<ResearchDefinition> definitions = research.GetResearchDefinitions();
                for (int i = 0; i < definitions.Count; i++)
                {
                    ResearchDefinition definition = definitions[i];
                    // Completed definitions are skipped here whatever the flag is, because they
                    // were either placed in the pass above or are hidden. No id is placed twice in
                    // one pass.
                    if (!ShouldRenderDataDrivenDefinition(research, definition, showCompletedResearch) ||
                        research.IsResearchCompleted(definition.ResearchId))
                    {
                        continue;
                    }

                    RefreshDataDrivenResearchItem(research, owner, definition, nextSiblingIndexByRoot);
                }
            }

            // Hides every cached view not rendered this pass, including views for definitions that
            // are no longer returned.
            foreach (KeyValuePair<string, ResearchItemView> pair in researchItemViewsById)
            {
                if (!visibleResearchIds.Contains(pair.Key))
                {
                    SetActive(pair.Value, false);
                }
            }
        }

        private void RefreshDataDrivenResearchItem(
            ResearchService research,
            ResearchPanelView owner,
            ResearchDefinition definition,
            Dictionary<RectTransform, int> nextSiblingIndexByRoot)
        {
            // An existing view is reparented if its category now maps to a different root.
            ResearchItemView itemView = GetOrCreateResearchItemView(definition.ResearchId, GetContentRoot(definition.Category));
            // The id is not added to visibleResearchIds, so HasMatchingVisibleResearch will later
            // report a mismatch for it.
            if (itemView == null)
            {
                WarnMissingResearchItemPrefab();
                return;
            }

            string researchId = definition.ResearchId;
            visibleResearchIds.Add(researchId);
            // Actions are passed only when an owner exists; without one the item receives null
            // actions.
            ResearchItemCallbacks callbacks = GetCallbacks(researchId, owner);
            itemView.RefreshDefinition(
                research,
                definition,
                research.GetResearchStatus(definition.ResearchId),
                owner != null ? callbacks.PurchaseAction : null,
                owner != null ? callbacks.PurchaseChoiceAction : null,
                owner != null ? callbacks.PinNextAction : null);
            // Activation comes after RefreshDefinition, so a newly created view, which starts
            // inactive, is filled before it appears.
            SetActive(itemView, true);

            // This also fails when the view has no parent, in which case no ordering is applied.
            if (itemView.transform.parent is not RectTransform parent)
            {
                return;
            }

            // For example, three items rendered into the research root take indices 0, 1 and 2,
            // while items in another root count from 0 on their own. Hidden siblings end up after
            // the rendered ones.
            nextSiblingIndexByRoot.TryGetValue(parent, out int nextSiblingIndex);
            itemView.transform.SetSiblingIndex(nextSiblingIndex);
            nextSiblingIndexByRoot[parent] = nextSiblingIndex + 1;
        }

        /// <summary>
        /// The category groups mirror GetContentRoot. Any other category lands in the research
        /// root, which needs no count.
        /// </summary>
        private void CountDataDrivenItems(
            ResearchService research,
            bool revealed,
            bool showCompletedResearch,
            ref int hardwareItems,
            ref int financeItems)
        {
            if (research == null || !revealed)
            {
                return;
            }

            IReadOnlyList<ResearchDefinition> definitions = research.GetResearchDefinitions();
            for (int i = 0; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (!ShouldRenderDataDrivenDefinition(research, definition, showCompletedResearch))
                {
                    continue;
                }

                switch (definition.Category)
                {
                    case ResearchCategory.Hardware:
                    case ResearchCategory.Network:
                        hardwareItems++;
                        break;
                    case ResearchCategory.Market:
                    case ResearchCategory.Cafe:
                    case ResearchCategory.Customers:
                    case ResearchCategory.Finance:
                        financeItems++;
                        break;
                }
            }
        }

        private bool HasMatchingVisibleResearch(ResearchService research, bool showCompletedResearch)
        {
            // When the panel is hidden, the set matches only if nothing is recorded as visible.
            if (research == null || !research.State.IsResearchPanelRevealed)
            {
                return visibleResearchIds.Count == 0;
            }

            int expectedVisibleItems = 0;
            IReadOnlyList<ResearchDefinition> definitions = research.GetResearchDefinitions();
            for (int i = 0; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (!ShouldRenderDataDrivenDefinition(research, definition, showCompletedResearch))
                {
                    continue;
                }

                // Each renderable definition must be recorded, have a live view and be active.
                expectedVisibleItems++;
                string researchId = definition.ResearchId;
                if (!visibleResearchIds.Contains(researchId) ||
                    !researchItemViewsById.TryGetValue(researchId, out ResearchItemView itemView) ||
                    itemView == null ||
                    !itemView.gameObject.activeSelf)
                {
                    return false;
                }
            }

            // Catches extra recorded ids. For example, 4 renderable definitions against 5 recorded
            // ids returns false.
            return expectedVisibleItems == visibleResearchIds.Count;
        }

        private ResearchItemCallbacks GetCallbacks(string researchId, ResearchPanelView owner)
        {
            if (!callbacksByResearchId.TryGetValue(researchId, out ResearchItemCallbacks callbacks))
            {
                callbacks = new ResearchItemCallbacks(researchId);
                callbacksByResearchId.Add(researchId, callbacks);
            }

            // Reassigned on every call, so the callbacks forward to the latest owner passed to
            // Refresh.
            callbacks.Owner = owner;
            return callbacks;
        }

        private static bool ShouldRenderDataDrivenDefinition(
            ResearchService research,
            ResearchDefinition definition,
            bool showCompletedResearch)
        {
            // A definition is shown when it is revealed or listed by the packet sniffer. Completed
            // ones are shown only when the flag is set.
            if (research == null ||
                definition == null ||
                (!research.IsResearchRevealed(definition.ResearchId) &&
                 !IsListedByPacketSniffer(research, definition.ResearchId)))
            {
                return false;
            }

            return showCompletedResearch || !research.IsResearchCompleted(definition.ResearchId);
        }

        private static bool IsListedByPacketSniffer(ResearchService research, string researchId)
        {
            // An id is listed when it is queued for decode, or when the packet sniffer is unlocked
            // and the active package contains it.
            return research.IsResearchQueuedForDecode(researchId) ||
                (research.IsPacketSnifferUnlocked() &&
                 research.State.ActivePackage != null &&
                 research.State.ActivePackage.Contains(researchId));
        }

        private RectTransform GetContentRoot(ResearchCategory category)
        {
            switch (category)
            {
                case ResearchCategory.Hardware:
                case ResearchCategory.Network:
                    // Falls back to the research root when the dedicated root is unassigned.
                    return hardwareContentRoot != null ? hardwareContentRoot : researchContentRoot;
                case ResearchCategory.Market:
                case ResearchCategory.Cafe:
                case ResearchCategory.Customers:
                case ResearchCategory.Finance:
                    return financeContentRoot != null ? financeContentRoot : researchContentRoot;
                default:
                    return researchContentRoot;
            }
        }

        private ResearchItemView GetOrCreateResearchItemView(
            string researchId,
            RectTransform parent)
        {
            // A blank id returns null and nothing is cached.
            if (string.IsNullOrWhiteSpace(researchId))
            {
                return null;
            }

            // A cached view that was destroyed compares equal to null in Unity, so it is replaced
            // by a new instance below.
            if (researchItemViewsById.TryGetValue(researchId, out ResearchItemView existingView) &&
                existingView != null)
            {
                if (parent != null && existingView.transform.parent != parent)
                {
                    existingView.transform.SetParent(parent, false);
                }

                return existingView;
            }

            // A null parent falls back to the research root. If that is also unassigned, nothing
            // is created.
            if (parent == null)
            {
                parent = researchContentRoot;
            }

            ResearchItemView prefab = ResolveResearchItemPrefab();
            if (parent == null || prefab == null)
            {
                return null;
            }

            ResearchItemView instance = Instantiate(prefab, parent);
            instance.name = $"ResearchItem_{researchId}";
            // Created inactive; RefreshDataDrivenResearchItem activates it after filling it.
            instance.gameObject.SetActive(false);
            // The indexer overwrites any entry whose view was destroyed.
            researchItemViewsById[researchId] = instance;
            return instance;
        }

        private ResearchItemView ResolveResearchItemPrefab()
        {
            if (researchItemPrefab != null)
            {
                return researchItemPrefab;
            }

            // Falls back to a ResearchItemView placed under the research root and uses it as the
            // template.
            return FindPreplacedResearchItemView();
        }

        private ResearchItemView FindPreplacedResearchItemView()
        {
            if (researchContentRoot == null)
            {
                return null;
            }

            // The search includes inactive children.
            ResearchItemView[] candidates = researchContentRoot.GetComponentsInChildren<ResearchItemView>(true);
            for (int i = 0; i < candidates.Length; i++)
            {
                // Skips views already registered for an id, so a live item is not used as the
                // template.
                if (candidates[i] != null && !researchItemViewsById.ContainsValue(candidates[i]))
                {
                    return candidates[i];
                }
            }

            return null;
        }

        private void WarnMissingResearchItemPrefab()
        {
            if (warnedMissingResearchItemPrefab)
            {
                return;
            }

            warnedMissingResearchItemPrefab = true;
            Debug.LogWarning($"Missing {nameof(researchItemPrefab)}. Assign PF_ResearchItem or place a ResearchItemView under {nameof(researchContentRoot)}.", this);
        }

        /// <summary>
        /// Holds an id and the current owner. The three delegates are created once in the
        /// constructor and then handed to the item on every refresh.
        /// </summary>
        private sealed class ResearchItemCallbacks
        {
            private readonly string researchId;

            public ResearchItemCallbacks(string researchId)
            {
                this.researchId = researchId;
                PurchaseAction = Purchase;
                PurchaseChoiceAction = PurchaseChoice;
                PinNextAction = PinNext;
            }

            public ResearchPanelView Owner { get; set; }
            public UnityEngine.Events.UnityAction PurchaseAction { get; }
            public Action<string> PurchaseChoiceAction { get; }
            public UnityEngine.Events.UnityAction PinNextAction { get; }

            private void Purchase()
            {
                // With no owner assigned, each action does nothing.
                Owner?.TryPurchaseResearch(researchId);
            }

            private void PurchaseChoice(string choiceId)
            {
                Owner?.TryPurchaseResearchChoice(researchId, choiceId);
            }

            private void PinNext()
            {
                Owner?.TryPinNextResearch(researchId);
            }
        }
    }
}
