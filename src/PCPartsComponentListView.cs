/*
 * Keeps a pool of component card views inside a scroll list and fills them from a component list
 * on each Render call, then handles selection, affordability and scrolling for those cards. The
 * pool is rebuilt from preplaced cards, a scene-placed template and copies made earlier, and it
 * grows from the template when more cards are needed. Cards past the list length are hidden, not
 * destroyed. Every Render overload forwards to the nine-parameter one, which records each card's
 * affordability price by index so UpdateAffordability can later update cards through the listener
 * callback. Scroll helpers find a card by component Id, move the content so the card sits inside a
 * padded viewport, and check that at least half of it shows. Mouse-wheel suppression zeroes the
 * parent ScrollRect's sensitivity and restores it on disable or destroy.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCPartsComponentListView : MonoBehaviour, IPriceAffordabilityListener
    {
        /// <summary>
        /// Inset applied to every side of the viewport before scrolling or visibility tests;
        /// GetPaddedViewportRect caps it at a quarter of the viewport width and height.
        /// </summary>
        private const float ScrollVisibilityPadding = 12f;
        /// <summary>
        /// Share of the card that must lie inside the padded viewport to count as visible, or share
        /// of the viewport when the card is larger than it.
        /// </summary>
        private const float MinimumVisibleRatio = 0.5f;

        [SerializeField]
        [Tooltip("Content root that owns component cards.")]
        private RectTransform contentRoot;

        [SerializeField]
        [Tooltip("Card prefab or scene template used when more cards are needed than the preplaced list provides.")]
        private PCPartsComponentCardView cardTemplate;

        [SerializeField]
        [Tooltip("Optional preplaced card views reused before instantiating from the template.")]
        private PCPartsComponentCardView[] preplacedCards;

        [SerializeField]
        [Tooltip("When enabled, preplaced cards are reused before template instances are created.")]
        private bool reusePreplacedCardsFirst = true;

        /// <summary>
        /// Ordered card pool: card i renders components[i], and i is also the index given to the
        /// affordability tracker. BuildCardCache rebuilds it.
        /// </summary>
        private readonly List<PCPartsComponentCardView> cards = new List<PCPartsComponentCardView>();
        /// <summary>
        /// Every card instantiated from the template, kept so each BuildCardCache call puts them
        /// back into the pool instead of instantiating again.
        /// </summary>
        private readonly List<PCPartsComponentCardView> createdCards = new List<PCPartsComponentCardView>();
        /// <summary>
        /// Holds one price per rendered card index; it is cleared and refilled on every full
        /// Render.
        /// </summary>
        private readonly PriceAffordabilityTracker affordability = new PriceAffordabilityTracker();

        private Action<PcComponentDefinitionAsset> componentSelected;
        private PcComponentDefinitionAsset selectedComponent;
        private ScrollRect parentScrollRect;
        /// <summary>
        /// ScrollRect whose sensitivity is currently zeroed; null means nothing is suppressed.
        /// </summary>
        private ScrollRect suppressedMouseWheelScrollRect;
        /// <summary>
        /// Sensitivity that ScrollRect had before suppression, written back on restore.
        /// </summary>
        private float originalMouseWheelScrollSensitivity;
        private bool warnedMissingTemplate;
        private bool warnedMissingContentRoot;

        /// <summary>
        /// Fills the pool early so a Render or lookup before Initialize still sees the preplaced
        /// cards.
        /// </summary>
        private void Awake()
        {
            BuildCardCache();
        }

        /// <summary>
        /// Restores wheel sensitivity so a disabled list does not leave the parent scroll view
        /// unable to scroll.
        /// </summary>
        private void OnDisable()
        {
            SetMouseWheelScrollingSuppressed(false);
        }

        private void OnDestroy()
        {
            SetMouseWheelScrollingSuppressed(false);
        }

        /// <summary>
        /// Stores the callback run after a card click; calling again replaces the previous
        /// listener.
        /// </summary>
        public void Initialize(Action<PcComponentDefinitionAsset> listener)
        {
            componentSelected = listener;
            BuildCardCache();
        }

        /// <summary>
        /// Each overload adds one optional argument and passes null for the next, so every call
        /// ends in the nine-parameter Render.
        /// </summary>
        public void Render(PcComponentType category, IReadOnlyList<PcComponentDefinitionAsset> components)
        {
            Render(category, components, null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected)
        {
            Render(category, components, selected, null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            ResearchService research)
        {
            Render(category, components, selected, research, null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            ResearchService research,
            IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>> tagsByComponent)
        {
            Render(category, components, selected, research, tagsByComponent, null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            ResearchService research,
            IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>> tagsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent)
        {
            Render(category, components, selected, research, tagsByComponent, upgradeAvailabilityByComponent, null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            ResearchService research,
            IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>> tagsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, string> lockReasonsByComponent)
        {
            Render(category, components, selected, research, tagsByComponent, upgradeAvailabilityByComponent, lockReasonsByComponent, null);
        }

        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            ResearchService research,
            IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>> tagsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, string> lockReasonsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> displayPricesByComponent)
        {
            Render(
                category,
                components,
                selected,
                research,
                tagsByComponent,
                upgradeAvailabilityByComponent,
                lockReasonsByComponent,
                displayPricesByComponent,
                null);
        }

        /// <summary>
        /// Shows components[i] on card i, hides extra cards, and resolves lock state, tags, upgrade
        /// flags, display price and affordability for each card from the optional maps; any null
        /// map counts as empty.
        /// </summary>
        public void Render(
            PcComponentType category,
            IReadOnlyList<PcComponentDefinitionAsset> components,
            PcComponentDefinitionAsset selected,
            ResearchService research,
            IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>> tagsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, string> lockReasonsByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> displayPricesByComponent,
            IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> affordabilityPricesByComponent)
        {
            // Keeps the selection only when it belongs to the category being shown; a selected
            // part of another type clears the highlight.
            selectedComponent = selected != null && selected.ComponentType == category ? selected : null;
            // A null list renders as empty, so every card is hidden.
            var count = components == null ? 0 : components.Count;
            // This can create fewer cards than requested when no template is usable; the loop
            // covers only cards that exist, so the extra components are not shown.
            EnsureCardCapacity(count);
            // When current money cannot be read, every card is shown as affordable and the tracker
            // ends up empty.
            var hasMoney = PCStorePriceStyle.TryGetCurrentMoney(out var money);
            // Cleared before the loop so prices from an earlier, longer list do not stay under
            // stale indexes.
            affordability.Clear();

            for (var i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                if (card == null)
                {
                    continue;
                }

                // Hidden cards stay in the pool for reuse by a later, longer list.
                var active = i < count;
                card.gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }

                var component = components[i];
                // Research locking applies only when a ResearchService is passed.
                var locked = research != null && !research.IsComponentUnlocked(component);
                var lockReason = TryGetLockReason(lockReasonsByComponent, component);
                var hasCustomLockReason = !string.IsNullOrWhiteSpace(lockReason);
                // A non-blank custom lock reason locks the card even when research reports the
                // part as unlocked.
                var shouldShowLocked = locked || hasCustomLockReason;

                card.Initialize(HandleComponentSelected);
                var tags = TryGetTags(tagsByComponent, component);
                // Locked cards never show as upgrades, and a map entry counts only when its value
                // is true.
                var isUpgrade = !shouldShowLocked && IsUpgradeAvailable(upgradeAvailabilityByComponent, component);
                var displayPrice = ResolveDisplayPrice(displayPricesByComponent, component);
                // When research locks the part, its reason is shown in place of any custom lock
                // reason.
                card.Render(
                    component,
                    component == selectedComponent,
                    shouldShowLocked,
                    locked ? research.GetLockedReason(component) : lockReason,
                    tags,
                    isUpgrade,
                    displayPrice);

                if (component != null)
                {
                    // Unlike isUpgrade, any key in the map marks a candidate whatever its value;
                    // an entry of false gives candidate true but isUpgrade false.
                    card.SetUpgradeCandidate(
                        !shouldShowLocked &&
                        upgradeAvailabilityByComponent != null &&
                        upgradeAvailabilityByComponent.ContainsKey(component));
                    // Price chain: affordability map, then display map, then the component's own
                    // Price.
                    var affordPrice = affordabilityPricesByComponent != null && affordabilityPricesByComponent.TryGetValue(component, out var affordValue)
                        ? affordValue
                        : displayPrice;
                    card.SetAffordable(!hasMoney || PCStorePriceStyle.CanAfford(money, affordPrice));
                    // The index stored here is the one OnPriceAffordabilityChanged later receives.
                    affordability.Add(i, affordPrice);
                }
            }

            // The tracker is settled against money only when money was read; otherwise it is
            // cleared, so later UpdateAffordability calls have no stored prices to act on.
            if (hasMoney)
            {
                affordability.Settle(money);
            }
            else
            {
                affordability.Clear();
            }
        }

        /// <summary>
        /// Passes new money to the tracker, which reports through OnPriceAffordabilityChanged using
        /// the card indexes recorded by the last Render.
        /// </summary>
        public void UpdateAffordability(BigDouble money)
        {
            affordability.UpdateMoney(money, this);
        }

        void IPriceAffordabilityListener.OnPriceAffordabilityChanged(int itemIndex, bool affordable)
        {
            // Indexes outside the current pool, or cards that were destroyed, are ignored.
            if (itemIndex >= 0 && itemIndex < cards.Count && cards[itemIndex] != null)
            {
                cards[itemIndex].SetAffordable(affordable);
            }
        }

        /// <summary>
        /// Only active cards are updated, and unlike Render the component's category is not
        /// checked.
        /// </summary>
        public void SetSelected(PcComponentDefinitionAsset component)
        {
            selectedComponent = component;
            for (var i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                if (card != null && card.gameObject.activeSelf)
                {
                    card.SetSelected(card.Component == selectedComponent);
                }
            }
        }

        /// <summary>
        /// True stops any running scroll motion and sets the parent ScrollRect's sensitivity to
        /// zero; false restores the saved value.
        /// </summary>
        public void SetMouseWheelScrollingSuppressed(bool suppressed)
        {
            if (!suppressed)
            {
                RestoreMouseWheelScrollSensitivity();
                return;
            }

            var scrollRect = ResolveParentScrollRect();
            if (scrollRect == null)
            {
                return;
            }

            // If the parent ScrollRect changed since the last suppression, the old one gets its
            // sensitivity back first.
            if (suppressedMouseWheelScrollRect != null && suppressedMouseWheelScrollRect != scrollRect)
            {
                RestoreMouseWheelScrollSensitivity();
            }

            // The original value is saved only on the first suppression, so repeated calls do not
            // save the zero as the original.
            if (suppressedMouseWheelScrollRect == null)
            {
                suppressedMouseWheelScrollRect = scrollRect;
                originalMouseWheelScrollSensitivity = scrollRect.scrollSensitivity;
            }

            suppressedMouseWheelScrollRect.StopMovement();
            suppressedMouseWheelScrollRect.scrollSensitivity = 0f;
        }

        /// <summary>
        /// Resolves an active card for a stable component ID. The caller owns the
        /// list lifecycle and therefore controls whether this target is still valid.
        /// </summary>
        public bool TryGetComponentTarget(string componentId, out RectTransform target)
        {
            // target can be left set to the card's rect even when the result is false because too
            // little of the card shows, so callers should check the return value.
            target = null;
            return TryFindComponentCard(componentId, out var card) &&
                   card.TryGetTargetRect(out target) &&
                   IsTargetVisibleInScrollViewport(target);
        }

        /// <summary>
        /// Moves the matching card to the nearest viewport bound instead of
        /// centering it, preserving a usable 50% visible slice even when one
        /// card is much taller than the scroll viewport.
        /// </summary>
        public bool TryScrollComponentIntoView(string componentId)
        {
            if (!TryFindComponentCard(componentId, out var card) ||
                !card.TryGetTargetRect(out var target))
            {
                return false;
            }

            // The result comes from the visibility test after scrolling, not from
            // ScrollTargetIntoView.
            ScrollTargetIntoView(target);
            return IsTargetVisibleInScrollViewport(target);
        }

        private bool TryFindComponentCard(string componentId, out PCPartsComponentCardView foundCard)
        {
            foundCard = null;
            if (string.IsNullOrWhiteSpace(componentId))
            {
                return false;
            }

            // Rebuilt first so cards created or reassigned since the last Render are searched too.
            BuildCardCache();
            for (var i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                // Inactive cards may still hold a component from an earlier, longer list, so they
                // are skipped; the first active card with an exactly matching Id wins.
                if (card == null || !card.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var component = card.Component;
                if (component != null && string.Equals(component.Id, componentId, StringComparison.Ordinal))
                {
                    foundCard = card;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null selections are ignored. The highlight is updated before the listener runs, so it
        /// sees the new selection.
        /// </summary>
        private void HandleComponentSelected(PcComponentDefinitionAsset component)
        {
            if (component == null)
            {
                return;
            }

            selectedComponent = component;
            SetSelected(selectedComponent);
            componentSelected?.Invoke(component);
        }

        /// <summary>
        /// Creation stops at the first failure and warns once; the pool then stays shorter than
        /// count.
        /// </summary>
        private void EnsureCardCapacity(int count)
        {
            BuildCardCache();
            while (cards.Count < count)
            {
                var created = CreateCard();
                if (created == null)
                {
                    WarnMissingTemplateOnce(count);
                    return;
                }

                cards.Add(created);
            }
        }

        private PCPartsComponentCardView CreateCard()
        {
            if (cardTemplate == null)
            {
                return null;
            }

            // A prefab asset used as template has no parent, so with no content root it cannot
            // produce cards.
            var parent = contentRoot != null ? contentRoot : cardTemplate.transform.parent;
            if (parent == null)
            {
                WarnMissingContentRootOnce();
                return null;
            }

            var created = Instantiate(cardTemplate, parent);
            // New cards start hidden; Render activates the ones it needs.
            created.gameObject.SetActive(false);
            createdCards.Add(created);
            return created;
        }

        /// <summary>
        /// Pool order is preplaced cards (only when reusePreplacedCardsFirst is set; otherwise they
        /// are not used at all), then the template if it lives in a scene, then instantiated
        /// copies. Duplicates are skipped.
        /// </summary>
        private void BuildCardCache()
        {
            cards.Clear();

            if (reusePreplacedCardsFirst && preplacedCards != null)
            {
                for (var i = 0; i < preplacedCards.Length; i++)
                {
                    AddCardIfValid(preplacedCards[i]);
                }
            }

            // scene.IsValid() is false for a prefab asset, so only a scene-placed template also
            // serves as a card.
            if (cardTemplate != null && cardTemplate.gameObject.scene.IsValid())
            {
                AddCardIfValid(cardTemplate);
            }

            for (var i = 0; i < createdCards.Count; i++)
            {
                AddCardIfValid(createdCards[i]);
            }
        }

        private void AddCardIfValid(PCPartsComponentCardView card)
        {
            if (card != null && !cards.Contains(card))
            {
                cards.Add(card);
            }
        }

        /// <summary>
        /// Moves content by the smallest offset that brings the card's nearer edge inside the
        /// padded viewport. Example: padded viewport y from -188 to 188 and card top at 250 give a
        /// y delta of -62, which lowers the card's top to 188.
        /// </summary>
        private bool ScrollTargetIntoView(RectTransform target)
        {
            if (target == null ||
                !TryGetScrollContext(out var scrollRect, out var viewport, out var content))
            {
                return false;
            }

            // Updates layout so cards activated by a recent Render have real bounds before they
            // are measured.
            Canvas.ForceUpdateCanvases();

            var targetBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, target);
            var viewportRect = GetPaddedViewportRect(viewport.rect);
            var scrollDelta = Vector2.zero;

            if (scrollRect.horizontal)
            {
                if (targetBounds.min.x < viewportRect.xMin)
                {
                    scrollDelta.x = viewportRect.xMin - targetBounds.min.x;
                }
                else if (targetBounds.max.x > viewportRect.xMax)
                {
                    scrollDelta.x = viewportRect.xMax - targetBounds.max.x;
                }
            }

            if (scrollRect.vertical)
            {
                // Top is tested before bottom, so a card taller than the viewport is aligned by
                // its top edge; horizontally the left edge is tested first.
                if (targetBounds.max.y > viewportRect.yMax)
                {
                    scrollDelta.y = viewportRect.yMax - targetBounds.max.y;
                }
                else if (targetBounds.min.y < viewportRect.yMin)
                {
                    scrollDelta.y = viewportRect.yMin - targetBounds.min.y;
                }
            }

            if (scrollDelta == Vector2.zero)
            {
                return true;
            }

            // Inertia is stopped so the scroll view does not carry the content away from the
            // computed position.
            scrollRect.StopMovement();
            content.anchoredPosition += scrollDelta;
            // A second update makes the visibility check that follows measure the moved position.
            Canvas.ForceUpdateCanvases();
            return true;
        }

        /// <summary>
        /// With no scroll context the card counts as visible. Example: padded viewport height 376
        /// and card height 600 need min(600, 376) × 0.5 = 188 visible units.
        /// </summary>
        private bool IsTargetVisibleInScrollViewport(RectTransform target)
        {
            if (target == null ||
                !TryGetScrollContext(out _, out var viewport, out _))
            {
                return true;
            }

            var targetBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, target);
            var viewportRect = GetPaddedViewportRect(viewport.rect);
            var visibleWidth = Mathf.Min(targetBounds.max.x, viewportRect.xMax) - Mathf.Max(targetBounds.min.x, viewportRect.xMin);
            var visibleHeight = Mathf.Min(targetBounds.max.y, viewportRect.yMax) - Mathf.Max(targetBounds.min.y, viewportRect.yMin);
            // Zero or negative overlap means the card is fully outside the padded viewport.
            if (visibleWidth <= 0f || visibleHeight <= 0f)
            {
                return false;
            }

            var requiredVisibleWidth = Mathf.Min(targetBounds.size.x, viewportRect.width) * MinimumVisibleRatio;
            var requiredVisibleHeight = Mathf.Min(targetBounds.size.y, viewportRect.height) * MinimumVisibleRatio;
            return visibleWidth >= requiredVisibleWidth && visibleHeight >= requiredVisibleHeight;
        }

        private bool TryGetScrollContext(out ScrollRect scrollRect, out RectTransform viewport, out RectTransform content)
        {
            scrollRect = ResolveParentScrollRect();
            viewport = null;
            content = null;
            if (scrollRect == null)
            {
                return false;
            }

            // Missing viewport falls back to the ScrollRect's own rect, missing content to
            // contentRoot.
            viewport = scrollRect.viewport != null
                ? scrollRect.viewport
                : scrollRect.transform as RectTransform;
            content = scrollRect.content != null
                ? scrollRect.content
                : contentRoot;

            return viewport != null && content != null;
        }

        /// <summary>
        /// Searches contentRoot's ancestors first, then this object's, including inactive ones, and
        /// caches the result after the first hit.
        /// </summary>
        private ScrollRect ResolveParentScrollRect()
        {
            if (parentScrollRect == null && contentRoot != null)
            {
                parentScrollRect = contentRoot.GetComponentInParent<ScrollRect>(true);
            }

            if (parentScrollRect == null)
            {
                parentScrollRect = GetComponentInParent<ScrollRect>(true);
            }

            return parentScrollRect;
        }

        /// <summary>
        /// Clears the saved state so the next suppression saves a fresh original value.
        /// </summary>
        private void RestoreMouseWheelScrollSensitivity()
        {
            if (suppressedMouseWheelScrollRect != null)
            {
                suppressedMouseWheelScrollRect.scrollSensitivity = originalMouseWheelScrollSensitivity;
            }

            suppressedMouseWheelScrollRect = null;
            originalMouseWheelScrollSensitivity = 0f;
        }

        /// <summary>
        /// Padding is min(12, width/4, height/4), never below zero. Example: a 40×400 viewport
        /// gives padding 10 and a padded width of 20.
        /// </summary>
        private static Rect GetPaddedViewportRect(Rect viewportRect)
        {
            var padding = Mathf.Min(
                ScrollVisibilityPadding,
                Mathf.Max(0f, viewportRect.width * 0.25f),
                Mathf.Max(0f, viewportRect.height * 0.25f));
            return Rect.MinMaxRect(
                viewportRect.xMin + padding,
                viewportRect.yMin + padding,
                viewportRect.xMax - padding,
                viewportRect.yMax - padding);
        }

        private static IReadOnlyList<PCStoreImpactTagModel> TryGetTags(
            IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>> tagsByComponent,
            PcComponentDefinitionAsset component)
        {
            return tagsByComponent != null && component != null && tagsByComponent.TryGetValue(component, out var tags)
                ? tags
                : null;
        }

        /// <summary>
        /// A null component or a missing map entry falls back to the component's Price, or to zero
        /// when there is no component.
        /// </summary>
        private static BigDouble ResolveDisplayPrice(
            IReadOnlyDictionary<PcComponentDefinitionAsset, BigDouble> displayPricesByComponent,
            PcComponentDefinitionAsset component)
        {
            if (displayPricesByComponent != null && component != null && displayPricesByComponent.TryGetValue(component, out var displayPrice))
            {
                return displayPrice;
            }

            return component != null ? component.Price : BigDouble.Zero;
        }

        private static bool IsUpgradeAvailable(
            IReadOnlyDictionary<PcComponentDefinitionAsset, bool> upgradeAvailabilityByComponent,
            PcComponentDefinitionAsset component)
        {
            return upgradeAvailabilityByComponent != null
                && component != null
                && upgradeAvailabilityByComponent.TryGetValue(component, out var available)
                && available;
        }

        /// <summary>
        /// A missing key or null value becomes an empty string, which Render treats as no custom
        /// reason.
        /// </summary>
        private static string TryGetLockReason(
            IReadOnlyDictionary<PcComponentDefinitionAsset, string> lockReasonsByComponent,
            PcComponentDefinitionAsset component)
        {
            return lockReasonsByComponent != null
                && component != null
                && lockReasonsByComponent.TryGetValue(component, out var lockReason)
                ? lockReason ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Warns only once for the life of this component, whatever count is later requested.
        /// </summary>
        private void WarnMissingTemplateOnce(int requestedCount)
        {
            if (warnedMissingTemplate)
            {
                return;
            }

            warnedMissingTemplate = true;
            Debug.LogWarning(
                "PCPartsComponentListView needs " + requestedCount + " cards, but no card template/prefab is assigned for extra items.",
                this);
        }

        private void WarnMissingContentRootOnce()
        {
            if (warnedMissingContentRoot)
            {
                return;
            }

            warnedMissingContentRoot = true;
            Debug.LogWarning("PCPartsComponentListView needs a content root or template parent before it can create extra cards.", this);
        }
    }
}
