/*
 * Drives one Canteen product card. Initialize stores the card's index and click callback and
 * subscribes the action button once. Render sets the loaded look, icon, texts, appeal bar and
 * action button from the caller's values, writing only what changed. RenderInfoTooltips fills the
 * three info tooltips separately. A click plays the button's click sound, if it has one, and then
 * passes the stored index to the callback. OnDestroy removes the button subscription.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One Canteen product card, wired in the Editor.
    /// The card has one action button whose label and state come from Render (price while not owned, then Load or
    /// Remove). While the product is loaded in a slot the card shows its pressed background, the striped overlay and
    /// the slot number.
    /// Initialize(index, onClick) wires the action button; Render drives the card's look on every refresh and
    /// RenderInfoTooltips fills the effect, Appeal and Active tooltips.
    /// </summary>
    public sealed class CanteenProductCardView : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize. While it is null a click does nothing beyond its sound.
        /// </summary>
        Action<int> clickCallback;
        /// <summary>
        /// Looked up once in Initialize. It stays null when the button has no ButtonClickSfx
        /// component, and then clicks play no sound from here.
        /// </summary>
        ButtonClickSfx actionClickSfx;
        /// <summary>
        /// The index the caller gave in Initialize, sent back unchanged on every click so one
        /// shared callback can tell the cards apart.
        /// </summary>
        int cardIndex;

        [Header("Loaded look")]
        [SerializeField]
        [Tooltip("Pressed card background shown while the product is loaded in a slot.")]
        GameObject pressedVisual;
        [SerializeField]
        [Tooltip("Striped overlay on the display shown while the product is loaded in a slot.")]
        GameObject loadedStripe;
        [SerializeField]
        [Tooltip("Slot number in the display corner, shown while the product is loaded.")]
        TMP_Text slotNumberText;

        [Header("Product")]
        [SerializeField]
        [Tooltip("Large product icon on the display.")]
        Image iconImage;
        [SerializeField]
        [Tooltip("Product name under the display.")]
        TMP_Text nameText;

        [Header("Effect")]
        [SerializeField]
        [Tooltip("Group title of the effect box: the effect name.")]
        TMP_Text effectNameText;
        [SerializeField]
        [Tooltip("Effect description line.")]
        TMP_Text effectText;
        [SerializeField]
        [Tooltip("\"Appeal:\" label.")]
        TMP_Text appealLabel;
        [SerializeField]
        [Tooltip("Appeal bar: the product's appeal relative to the most appealing Canteen product.")]
        Win98ProgressBar appealBar;
        [SerializeField]
        [Tooltip("\"Active:\" label.")]
        TMP_Text activeLabel;
        [SerializeField]
        [Tooltip("Customers who currently have this product's effect.")]
        TMP_Text activeValueText;
        [SerializeField]
        [Tooltip("Tooltip over the effect name and effect text.")]
        TooltipTriggerView effectTooltip;
        [SerializeField]
        [Tooltip("Tooltip over the Appeal row (label and bar).")]
        TooltipTriggerView appealTooltip;
        [SerializeField]
        [Tooltip("Tooltip over the Active row (label and value).")]
        TooltipTriggerView activeTooltip;

        [Header("Action")]
        [SerializeField]
        [Tooltip("The card's one button: price while not owned, then Load or Remove.")]
        Button actionButton;
        [SerializeField]
        [Tooltip("Label of the action button.")]
        TMP_Text actionLabel;
        [SerializeField]
        [Tooltip("Tooltip on the action button.")]
        TooltipTriggerView actionTooltip;

        /// <summary>
        /// Can be called more than once. The latest index and callback replace the earlier ones.
        /// </summary>
        public void Initialize(int index, Action<int> onClick)
        {
            cardIndex = index;
            clickCallback = onClick;
            if (actionButton != null)
            {
                actionClickSfx = actionButton.GetComponent<ButtonClickSfx>();
                // Removing before adding keeps exactly one HandleActionClicked subscription.
                // Without it, a second Initialize call would make each click invoke the callback
                // twice.
                actionButton.onClick.RemoveListener(HandleActionClicked);
                actionButton.onClick.AddListener(HandleActionClicked);
            }
        }

        public void Render(Sprite icon, string productName, string effectName, string effect, string appealCaption,
            float appeal01, string activeCaption, string activeValue, int loadedSlotIndex, string actionText,
            bool actionEnabled, string tooltipTitle, string tooltipBody, Color normalTextColor, Color disabledTextColor)
        {
            // Any negative slot index means the product is not loaded. Zero and above is a
            // zero-based slot.
            bool loaded = loadedSlotIndex >= 0;
            SetActive(pressedVisual, loaded);
            SetActive(loadedStripe, loaded);
            if (slotNumberText != null)
            {
                SetActive(slotNumberText.gameObject, loaded);
                // The slot number is shown one-based. For example, slot index 0 displays as 1 and
                // index 2 as 3.
                if (loaded)
                    SetText(slotNumberText, RegionalFormat.FormatInteger(loadedSlotIndex + 1));
            }
            if (iconImage != null)
            {
                // The sprite is assigned only when it differs, which avoids redundant setter work
                // on every refresh.
                if (iconImage.sprite != icon)
                    iconImage.sprite = icon;
                // This runs on every Render, including when the sprite is unchanged or null.
                CanteenMachinesPanelView.FitProductIcon(iconImage);
                // A null icon hides the image instead of drawing an empty sprite.
                iconImage.enabled = icon != null;
            }
            SetText(nameText, productName);
            SetText(effectNameText, effectName);
            SetText(effectText, effect);
            SetText(appealLabel, appealCaption);
            SetText(activeLabel, activeCaption);
            SetText(activeValueText, activeValue);
            if (appealBar != null)
                appealBar.SetNormalizedValue(appeal01);
            // Interactable is written only when it changes, so an unchanged state causes no button
            // state update on each refresh.
            if (actionButton != null && actionButton.interactable != actionEnabled)
                actionButton.interactable = actionEnabled;
            SetText(actionLabel, actionText);
            if (actionLabel != null)
            {
                // The label colour follows actionEnabled, with both colours supplied by the
                // caller. A disabled button gets the disabled colour even though the button also
                // greys itself.
                Color labelColor = actionEnabled ? normalTextColor : disabledTextColor;
                if (actionLabel.color != labelColor)
                    actionLabel.color = labelColor;
            }
            if (actionTooltip != null)
                actionTooltip.SetTooltipContent(tooltipTitle, tooltipBody);
        }

        /// <summary>
        /// These tooltips are kept separate from Render, so callers can refresh them on their own
        /// schedule.
        /// </summary>
        public void RenderInfoTooltips(string effectTitle, string effectBody, string appealTitle, string appealBody,
            string activeTitle, string activeBody)
        {
            if (effectTooltip != null)
                effectTooltip.SetTooltipContent(effectTitle, effectBody);
            if (appealTooltip != null)
                appealTooltip.SetTooltipContent(appealTitle, appealBody);
            if (activeTooltip != null)
                activeTooltip.SetTooltipContent(activeTitle, activeBody);
        }

        void OnDestroy()
        {
            // This removes the subscription made in Initialize so the button no longer calls into
            // this card.
            if (actionButton != null)
                actionButton.onClick.RemoveListener(HandleActionClicked);
        }

        void HandleActionClicked()
        {
            // The sound is played before the callback runs, so it sounds before whatever state
            // change the callback makes.
            if (actionClickSfx != null)
                actionClickSfx.PlayClickSfxBeforeStateChanges();
            // If no callback was set, nothing further happens.
            clickCallback?.Invoke(cardIndex);
        }

        /// <summary>
        /// A null target is ignored, and SetActive is called only when the state would change.
        /// </summary>
        static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
                target.SetActive(active);
        }

        /// <summary>
        /// A null label is ignored. The text is compared by value, so setting the same string again
        /// does not touch the label.
        /// </summary>
        static void SetText(TMP_Text label, string text)
        {
            if (label != null && label.text != text)
                label.text = text;
        }
    }
}
