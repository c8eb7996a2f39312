/*
 * Builds four upgrade cards from one template on the first render and maps each card index to a
 * DefragUpgradeType by casting. Render stores the latest service, and Purchase uses it to buy and
 * then redraws every card.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace InternetCafeIdle
{
    // The Upgrades block fills in the card template four times and buys
    // upgrades through the defrag service.
    public sealed class DefragUpgradesView : MonoBehaviour
    {
        /// <summary>
        /// Cards 0 to 3 are cast straight to DefragUpgradeType, so the enum order sets which card
        /// shows which upgrade.
        /// </summary>
        private const int UpgradeCount = 4;

        [SerializeField, Tooltip("Upgrade card used as the template for all four upgrades. The first upgrade reuses it.")]
        private DefragUpgradeCardView cardTemplate;
        [SerializeField, Tooltip("Icons in upgrade order: Spindle Speed, Seek Time, Read-ahead Cache, Disk Cleanup. Empty keeps the template icon.")]
        private Sprite[] icons = new Sprite[UpgradeCount];
        [SerializeField, Tooltip("Played after a successful upgrade purchase, on top of the button click. Optional.")]
        private AudioClip purchaseClip;

        private readonly List<DefragUpgradeCardView> cards = new();
        /// <summary>
        /// The latest service passed to Render. Purchase ignores clicks until it is set.
        /// </summary>
        private DefragService defrag;

        public void Render(DefragService defragService)
        {
            defrag = defragService;
            EnsureCards();
            for (int i = 0; i < cards.Count; i++)
            {
                cards[i].Render(defrag);
            }
        }

        private void EnsureCards()
        {
            // Cards are built only once. Without a template, nothing is built.
            if (cardTemplate == null || cards.Count == UpgradeCount)
            {
                return;
            }

            cards.Clear();
            for (int i = 0; i < UpgradeCount; i++)
            {
                // Card 0 is the template itself; the others are clones placed as its siblings.
                DefragUpgradeCardView card = i == 0
                    ? cardTemplate
                    : Instantiate(cardTemplate, cardTemplate.transform.parent);
                DefragUpgradeType upgrade = (DefragUpgradeType)i;
                card.name = "DefragUpgrade_" + upgrade;
                // A short or null icon array passes null, which keeps the template icon.
                card.Initialize(upgrade, icons != null && i < icons.Length ? icons[i] : null, Purchase);
                cards.Add(card);
            }
        }

        private void Purchase(DefragUpgradeType upgrade)
        {
            if (defrag == null)
            {
                return;
            }

            // A failure is only logged. A success also plays the purchase clip on top of the
            // card's click sound.
            RuntimeActionResult result = defrag.TryPurchaseUpgrade(upgrade);
            if (result.Failed)
            {
                Debug.LogWarning($"Defrag upgrade purchase failed: {result.FailureReason} {result.Message}", this);
            }
            else if (purchaseClip != null && UiSfxService.Instance != null)
            {
                UiSfxService.Instance.PlayButtonClick(purchaseClip);
            }

            // Redraws after both outcomes, so levels, costs and affordability update at once.
            Render(defrag);
        }
    }
}
