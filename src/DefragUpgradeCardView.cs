/*
 * One upgrade card. Initialize binds it once to an upgrade type, and Render redraws it from the
 * defrag service on every panel refresh. A click plays the button sound and then hands the upgrade
 * to the owner's callback; the owner performs the purchase and redraws the card.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace InternetCafeIdle
{
    // One upgrade card: icon, name, segmented level bar, and a buy button
    // showing the cost or Max at the cap. Buying goes through the callback.
    public sealed class DefragUpgradeCardView : MonoBehaviour
    {
        [SerializeField, Tooltip("Upgrade icon.")]
        private Image iconImage;
        [SerializeField, Tooltip("Upgrade name label.")]
        private TMP_Text titleText;
        [SerializeField, Tooltip("Segmented bar showing the upgrade level.")]
        private Win98SegmentedProgressBar levelBar;
        [SerializeField, Tooltip("Button that buys the next level.")]
        private Button buyButton;
        [SerializeField, Tooltip("Buy button label showing the cost or Max.")]
        private TMP_Text buyLabel;
        [SerializeField, Tooltip("Tooltip trigger on the buy button.")]
        private TooltipTriggerView buyTooltip;
        [SerializeField, Tooltip("Optional level caption, for example Level 2/4. Leave empty to show only the level bar.")]
        private TMP_Text levelText;

        /// <summary>
        /// Set by Initialize. While it is null, a click only plays the sound.
        /// </summary>
        private Action<DefragUpgradeType> purchaseCallback;
        /// <summary>
        /// Set by Initialize through ButtonClickSfx.Ensure on the buy button.
        /// </summary>
        private ButtonClickSfx buyClickSfx;

        /// <summary>
        /// Holds the enum default until Initialize runs.
        /// </summary>
        public DefragUpgradeType Upgrade { get; private set; }

        /// <summary>
        /// Removes the listener before adding it, so a second call leaves one listener. A null icon
        /// keeps the template's sprite.
        /// </summary>
        public void Initialize(DefragUpgradeType upgrade, Sprite icon, Action<DefragUpgradeType> onPurchase)
        {
            Upgrade = upgrade;
            purchaseCallback = onPurchase;

            if (iconImage != null && icon != null)
            {
                iconImage.sprite = icon;
            }
            if (buyButton != null)
            {
                buyButton.onClick.RemoveListener(HandleBuyClicked);
                buyButton.onClick.AddListener(HandleBuyClicked);
                buyClickSfx = ButtonClickSfx.Ensure(buyButton);
            }
        }

        /// <summary>
        /// A null service leaves the card as it was last drawn.
        /// </summary>
        public void Render(DefragService defrag)
        {
            if (defrag == null)
            {
                return;
            }

            int level = defrag.GetUpgradeLevel(Upgrade);
            bool maxed = defrag.IsUpgradeMaxed(Upgrade);
            string title = Loc.Get(DefragUpgrades.GetNameKey(Upgrade));

            if (titleText != null)
            {
                titleText.text = title;
            }
            if (levelBar != null)
            {
                // Casts to float first to avoid integer division. For example, level 2 of 4 gives
                // 0.5.
                levelBar.SetNormalizedValue((float)level / defrag.MaxUpgradeLevel);
            }
            if (levelText != null)
            {
                levelText.text = Loc.Format("defrag.upgrade.level",
                    RegionalFormat.FormatInteger(level), RegionalFormat.FormatInteger(defrag.MaxUpgradeLevel));
            }
            if (buyLabel != null)
            {
                // At the cap the label shows Max instead of a cost.
                buyLabel.text = maxed
                    ? Loc.Get("defrag.upgrade.max")
                    : DefragDisplayFormat.FormatDataSize(defrag.GetUpgradeCost(Upgrade));
            }
            if (buyButton != null)
            {
                // The enabled state comes from CanAffordUpgrade alone, separately from the maxed
                // check above.
                buyButton.interactable = defrag.CanAffordUpgrade(Upgrade);
            }
            if (buyTooltip != null)
            {
                string description = Loc.Get(DefragUpgrades.GetDescriptionKey(Upgrade));
                string currentSpec = DefragUpgrades.FormatSpec(Upgrade, level);
                // At the cap the tooltip shows only the current spec. Otherwise it shows the
                // current spec and the spec at level + 1.
                buyTooltip.SetTooltipContent(title, maxed
                    ? Loc.Format("defrag.upgrade.tooltip.max", description, currentSpec)
                    : Loc.Format("defrag.upgrade.tooltip.next",
                        description, currentSpec, DefragUpgrades.FormatSpec(Upgrade, level + 1)));
            }
        }

        /// <summary>
        /// Removes the click listener that Initialize added.
        /// </summary>
        private void OnDestroy()
        {
            if (buyButton != null)
            {
                buyButton.onClick.RemoveListener(HandleBuyClicked);
            }
        }

        /// <summary>
        /// The sound plays first, so it comes before the purchase changes state and triggers a
        /// redraw.
        /// </summary>
        private void HandleBuyClicked()
        {
            if (buyClickSfx != null)
            {
                buyClickSfx.PlayClickSfxBeforeStateChanges();
            }
            purchaseCallback?.Invoke(Upgrade);
        }
    }
}
