/*
 * Shows the generated Ready PC offers as a column of card views and hides any cards beyond the
 * offer count. It reuses preplaced cards and the scene template before it instantiates copies of
 * the template. Render rebuilds the card list and stamps each visible card with its offer,
 * selection, tags, lock reason and affordability, registering each card index with a price
 * tracker. Later money changes go through UpdateAffordability, which hands this view to the
 * tracker as the listener for its per-index callbacks. Selection is held here and pushed to the
 * cards, card clicks return through HandleOfferSelected to the Initialize listener, and an
 * optional label can show a message over the list.
 */
using System.Collections.Generic;
using UnityEngine;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class ReadyPCListView : MonoBehaviour, IPriceAffordabilityListener
    {
        [SerializeField, Tooltip("Content root that owns Ready PC cards.")]
        private RectTransform contentRoot;
        [SerializeField, Tooltip("Card prefab or scene template used when more Ready PC cards are needed.")]
        private ReadyPCCardView cardTemplate;
        [SerializeField, Tooltip("When enabled, preplaced cards are reused before template instances are created.")]
        private bool reusePreplacedCardsFirst = true;
        [SerializeField, Tooltip("Optional preplaced Ready PC card views reused before instantiating from the template.")]
        private ReadyPCCardView[] preplacedCards;
        [SerializeField, Tooltip("Optional TextMeshPro label showing the generated offer count.")]
        private TMPro.TMP_Text countText;
        /// <summary>
        /// Left empty, TryCreateEmptyStateText assigns the label it builds, and later calls reuse
        /// that label.
        /// </summary>
        [SerializeField, Tooltip("Optional TextMeshPro label shown instead of cards when the list is empty on purpose (every PC already beats every Ready PC). Left empty, a label is created over the list at runtime.")]
        private TMPro.TMP_Text emptyStateText;

        private const float EmptyStateHeight = 200f;
        private const float EmptyStateFontSize = 36f;

        /// <summary>
        /// Cards in display order: preplaced ones, then the scene template, then runtime copies. A
        /// card's position here is the item index given to the tracker, so callbacks map straight
        /// back to cards by index.
        /// </summary>
        private readonly List<ReadyPCCardView> cards = new List<ReadyPCCardView>();
        /// <summary>
        /// Every card instantiated from the template. BuildCardCache clears cards, and this list
        /// lets it add these cards back.
        /// </summary>
        private readonly List<ReadyPCCardView> createdCards = new List<ReadyPCCardView>();
        /// <summary>
        /// Holds one price per visible card index. Render fills it and UpdateAffordability consults
        /// it.
        /// </summary>
        private readonly PriceAffordabilityTracker affordability = new PriceAffordabilityTracker();

        private System.Action<ReadyPcOffer> offerSelected;
        private ReadyPcOffer selectedOffer;
        /// <summary>
        /// Each flag limits its warning to one log per view instance.
        /// </summary>
        private bool warnedMissingTemplate;
        private bool warnedMissingContentRoot;

        // True when the bulk update just changed whether the selected Ready PC
        // card is affordable.
        private bool selectedAffordabilityChanged;

        private void Awake()
        {
            BuildCardCache();
        }

        public void Initialize(System.Action<ReadyPcOffer> listener)
        {
            offerSelected = listener;
            BuildCardCache();
        }

        public void Render(IReadOnlyList<ReadyPcOffer> offers, ReadyPcOffer selected)
        {
            Render(offers, selected, null);
        }

        public void Render(
            IReadOnlyList<ReadyPcOffer> offers,
            ReadyPcOffer selected,
            IReadOnlyDictionary<string, IReadOnlyList<PCStoreImpactTagModel>> tagsByOfferId)
        {
            Render(offers, selected, tagsByOfferId, null);
        }

        // Fetches the affordability money ONCE and stamps + diff-tracks every
        // visible Ready PC card.
        public void Render(
            IReadOnlyList<ReadyPcOffer> offers,
            ReadyPcOffer selected,
            IReadOnlyDictionary<string, IReadOnlyList<PCStoreImpactTagModel>> tagsByOfferId,
            IReadOnlyDictionary<string, string> lockReasonsByOfferId)
        {
            selectedOffer = selected;
            // A null offer list counts as zero, so every card is hidden and the tracker is left
            // empty.
            int count = offers != null ? offers.Count : 0;
            // Capacity can stay below count when no card can be created. Then only cards.Count
            // offers are shown, while the count label still reports the full count.
            EnsureCardCapacity(count);
            SetCount(count);

            // Money is read once for the whole pass. Without money, every card with an offer is
            // marked affordable.
            bool hasMoney = PCStorePriceStyle.TryGetCurrentMoney(out BigDouble money);
            // Cleared before the loop so that indices from an earlier, longer list are not kept.
            affordability.Clear();
            for (int i = 0; i < cards.Count; i++)
            {
                ReadyPCCardView card = cards[i];
                if (card == null)
                {
                    continue;
                }

                // Example: with 3 offers and 5 cards, indices 0 to 2 are shown and indices 3 and 4
                // are deactivated.
                bool visible = i < count;
                card.gameObject.SetActive(visible);
                if (!visible)
                {
                    continue;
                }

                ReadyPcOffer offer = offers[i];
                // The callback is set on every render, so cards created since the last pass are
                // wired as well.
                card.Initialize(HandleOfferSelected);
                card.Render(offer, IsSelected(offer), TryGetTags(tagsByOfferId, offer), TryGetLockReason(lockReasonsByOfferId, offer));
                // A null offer is still passed to the card, but SetAffordable is not called for it
                // and the card is not tracked.
                if (offer != null)
                {
                    card.SetAffordable(!hasMoney || PCStorePriceStyle.CanAfford(money, offer.Price));
                    // The tracker index is the card's position i, which
                    // OnPriceAffordabilityChanged maps back to cards[i].
                    affordability.Add(i, offer.Price);
                }
            }

            // Settle gets the same money used for the marks above. Without money the entries are
            // dropped, so nothing is tracked until the next Render.
            if (hasMoney)
            {
                affordability.Settle(money);
            }
            else
            {
                affordability.Clear();
            }
        }

        // Money-changed path: re-evaluates only the visible cards. Returns true
        // when the selected card's affordability changed.
        public bool UpdateAffordability(BigDouble money)
        {
            // Reset first so that the return value reflects only the callbacks made during this
            // call.
            selectedAffordabilityChanged = false;
            affordability.UpdateMoney(money, this);
            return selectedAffordabilityChanged;
        }

        void IPriceAffordabilityListener.OnPriceAffordabilityChanged(int itemIndex, bool affordable)
        {
            // Indices outside the list and destroyed card slots are ignored.
            ReadyPCCardView card = itemIndex >= 0 && itemIndex < cards.Count ? cards[itemIndex] : null;
            if (card == null)
            {
                return;
            }

            card.SetAffordable(affordable);
            // Only raises the flag; the selection itself is left unchanged.
            if (IsSelected(card.Offer))
            {
                selectedAffordabilityChanged = true;
            }
        }

        /// <summary>
        /// Only active cards are updated. Hidden cards pick up their selection on the next Render.
        /// </summary>
        public void SetSelected(ReadyPcOffer offer)
        {
            selectedOffer = offer;
            for (int i = 0; i < cards.Count; i++)
            {
                ReadyPCCardView card = cards[i];
                if (card != null && card.gameObject.activeSelf)
                {
                    card.SetSelected(IsSelected(card.Offer));
                }
            }
        }

        /// <summary>
        /// Finds the active card showing the offer with this id, matched ordinally, and asks it for
        /// its interaction target. Returns false for a blank id or no match, or when the first
        /// matching card has no target; later matches are not tried.
        /// </summary>
        public bool TryGetOfferTarget(string offerId, out RectTransform target)
        {
            target = null;
            if (string.IsNullOrWhiteSpace(offerId))
            {
                return false;
            }

            // Rebuilds the list from its sources first. Cards that are inactive in the hierarchy
            // are then skipped, so hidden cards never match.
            BuildCardCache();
            for (int i = 0; i < cards.Count; i++)
            {
                ReadyPCCardView card = cards[i];
                ReadyPcOffer offer = card != null ? card.Offer : null;
                if (card == null || !card.gameObject.activeInHierarchy || offer == null || !string.Equals(offer.OfferId, offerId, System.StringComparison.Ordinal))
                {
                    continue;
                }

                return card.TryGetInteractionTarget(out target);
            }

            return false;
        }

        /// <summary>
        /// Card highlights are updated before the outside listener runs.
        /// </summary>
        private void HandleOfferSelected(ReadyPcOffer offer)
        {
            selectedOffer = offer;
            SetSelected(selectedOffer);
            offerSelected?.Invoke(offer);
        }

        /// <summary>
        /// Offers match by id, not by reference, so a newly built offer with the same id still
        /// counts as selected. A null on either side is never selected.
        /// </summary>
        private bool IsSelected(ReadyPcOffer offer)
        {
            return offer != null && selectedOffer != null && offer.OfferId == selectedOffer.OfferId;
        }

        private static IReadOnlyList<PCStoreImpactTagModel> TryGetTags(
            IReadOnlyDictionary<string, IReadOnlyList<PCStoreImpactTagModel>> tagsByOfferId,
            ReadyPcOffer offer)
        {
            // A missing dictionary, a null offer or an absent id each yield null tags.
            return tagsByOfferId != null
                && offer != null
                && tagsByOfferId.TryGetValue(offer.OfferId, out IReadOnlyList<PCStoreImpactTagModel> tags)
                ? tags
                : null;
        }

        private static string TryGetLockReason(
            IReadOnlyDictionary<string, string> lockReasonsByOfferId,
            ReadyPcOffer offer)
        {
            // Never returns null: every missing case, and a null value stored in the dictionary,
            // becomes an empty string.
            return lockReasonsByOfferId != null
                && offer != null
                && lockReasonsByOfferId.TryGetValue(offer.OfferId, out string reason)
                ? reason ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Grows the card list up to count and never shrinks it.
        /// </summary>
        private void EnsureCardCapacity(int count)
        {
            BuildCardCache();
            while (cards.Count < count)
            {
                ReadyPCCardView card = CreateCard();
                if (card == null)
                {
                    // Stops at the first failure, so the warning is logged once and the list stays
                    // short.
                    WarnMissingTemplateOnce(count);
                    return;
                }

                cards.Add(card);
            }
        }

        /// <summary>
        /// Returns null when there is no template or no parent. New copies start inactive and are
        /// left for Render to show.
        /// </summary>
        private ReadyPCCardView CreateCard()
        {
            if (cardTemplate == null)
            {
                return null;
            }

            // With no content root, copies are placed next to the template under its parent.
            Transform parent = contentRoot != null ? contentRoot : cardTemplate.transform.parent;
            if (parent == null)
            {
                WarnMissingContentRootOnce();
                return null;
            }

            ReadyPCCardView card = Instantiate(cardTemplate, parent);
            card.gameObject.SetActive(false);
            createdCards.Add(card);
            return card;
        }

        /// <summary>
        /// Rebuilt from scratch on each call, in a fixed order. Preplaced cards are skipped when
        /// reusePreplacedCardsFirst is off.
        /// </summary>
        private void BuildCardCache()
        {
            cards.Clear();

            if (reusePreplacedCardsFirst && preplacedCards != null)
            {
                for (int i = 0; i < preplacedCards.Length; i++)
                {
                    AddCardIfValid(preplacedCards[i]);
                }
            }

            // A prefab asset has no valid scene, so the template joins the list only when it is an
            // object in a scene.
            if (cardTemplate != null && cardTemplate.gameObject.scene.IsValid())
            {
                AddCardIfValid(cardTemplate);
            }

            for (int i = 0; i < createdCards.Count; i++)
            {
                AddCardIfValid(createdCards[i]);
            }
        }

        private void AddCardIfValid(ReadyPCCardView card)
        {
            // Keeps a card that is listed twice from appearing twice, for example a template that
            // is also among the preplaced cards.
            if (card != null && !cards.Contains(card))
            {
                cards.Add(card);
            }
        }

        public void SetEmptyMessage(string message)
        {
            // A null or empty message hides the label. A label is created only when there is text
            // to show, and if creation fails the call does nothing.
            bool show = !string.IsNullOrEmpty(message);
            if (emptyStateText == null)
            {
                if (!show || !TryCreateEmptyStateText())
                {
                    return;
                }
            }

            if (show)
            {
                emptyStateText.text = message;
            }

            emptyStateText.gameObject.SetActive(show);
        }

        private bool TryCreateEmptyStateText()
        {
            // The label becomes a sibling of the content root, so that root needs a parent.
            if (contentRoot == null || contentRoot.parent == null)
            {
                return false;
            }

            // Shared Ready PC font: pull it from an existing card (the template in the scene).
            TMPro.TMP_Text cardText = cardTemplate != null ? cardTemplate.GetComponentInChildren<TMPro.TMP_Text>(true) : null;

            // Takes the parent's layer so the label renders with the rest of the list.
            GameObject go = new GameObject("ReadyPcEmptyStateText", typeof(RectTransform)) { layer = contentRoot.parent.gameObject.layer };
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(contentRoot.parent, false);

            // Match the ready list's LayoutGroup padding so the text aligns with the card column.
            UnityEngine.UI.LayoutGroup layout = contentRoot.GetComponent<UnityEngine.UI.LayoutGroup>();
            // Example with the fallback padding of 30: offsetMin (30, -230) and offsetMax (-30,
            // -30) give a band 200 high. It stretches across the width less 30 on each side and
            // starts 30 below the top.
            RectOffset padding = layout != null ? layout.padding : new RectOffset(30, 30, 30, 30);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(padding.left, -padding.top - EmptyStateHeight);
            rect.offsetMax = new Vector2(-padding.right, -padding.top);

            // When a text exists under the template, inactive ones included, its font, material
            // and color are copied.
            TMPro.TextMeshProUGUI text = go.AddComponent<TMPro.TextMeshProUGUI>();
            if (cardText != null)
            {
                text.font = cardText.font;
                text.fontSharedMaterial = cardText.fontSharedMaterial;
                text.color = cardText.color;
            }

            text.fontSize = EmptyStateFontSize;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            // Set as a non-raycast target so the label does not catch clicks meant for the list.
            text.raycastTarget = false;

            emptyStateText = text;
            return true;
        }

        private void SetCount(int count)
        {
            if (countText != null)
            {
                // The count is formatted for the region before it goes into the localized string.
                countText.text = Loc.Format("pcstore.ready_pc.count", RegionalFormat.FormatInteger(count));
            }
        }

        /// <summary>
        /// Logs at most once per view, with the count that could not be reached.
        /// </summary>
        private void WarnMissingTemplateOnce(int requestedCount)
        {
            if (warnedMissingTemplate)
            {
                return;
            }

            warnedMissingTemplate = true;
            Debug.LogWarning($"ReadyPCListView needs {requestedCount} cards, but no card template/prefab is assigned for extra items.", this);
        }

        private void WarnMissingContentRootOnce()
        {
            if (warnedMissingContentRoot)
            {
                return;
            }

            warnedMissingContentRoot = true;
            Debug.LogWarning("ReadyPCListView needs a content root or template parent before it can create extra cards.", this);
        }
    }
}
