/*
 * Shows one canteen item row and reports clicks to a callback as the row's item key. Initialize
 * stores the callback and hooks the button. Render can then be called any number of times to
 * refresh the key, colours, icon, texts and tooltip. A click does nothing until Render has set a
 * non-empty key, and OnDestroy unhooks the button.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // One list row for a canteen item: icon, name, level, next-up price.
    public sealed class CanteenItemRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Background colour of the selected row.")]
        private Color selectedBackgroundColor = new Color(0f, 0f, 0.5f, 1f);

        [SerializeField]
        [Tooltip("Text colour of the selected row.")]
        private Color selectedTextColor = Color.white;

        [SerializeField]
        [Tooltip("Text colour of the other rows.")]
        private Color normalTextColor = Color.black;

        [SerializeField]
        [Tooltip("Text colour of rows whose item is still locked by research.")]
        private Color lockedTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        [SerializeField]
        [Tooltip("Icon tint of rows whose item is still locked by research.")]
        private Color lockedIconColor = new Color(1f, 1f, 1f, 0.35f);

        [SerializeField]
        [Tooltip("Row background. Navy while selected, transparent otherwise.")]
        private Image background;

        [SerializeField]
        [Tooltip("Item icon, shown at an integer scale of its 24x24 sprite.")]
        private Image iconImage;

        [SerializeField]
        [Tooltip("Item name column.")]
        private TMP_Text nameText;

        [SerializeField]
        [Tooltip("Level column, for example Lv 3/5.")]
        private TMP_Text levelText;

        [SerializeField]
        [Tooltip("Next level price column.")]
        private TMP_Text priceText;

        [SerializeField]
        [Tooltip("Button that selects this row's item.")]
        private Button button;

        [SerializeField]
        [Tooltip("Tooltip trigger with the item description or its research hint.")]
        private TooltipTriggerView tooltip;

        /// <summary>
        /// selectCallback is set by Initialize, and itemKey by the latest Render. HandleClicked
        /// reads both.
        /// </summary>
        private Action<string> selectCallback;
        private string itemKey;

        public void Initialize(Action<string> onSelected)
        {
            selectCallback = onSelected;
            if (button != null)
            {
                // Removing the listener before adding it keeps a single listener when Initialize
                // is called more than once.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        public void Render(
            string key,
            Sprite icon,
            string itemName,
            string level,
            string price,
            bool locked,
            bool selected,
            string tooltipTitle,
            string tooltipBody)
        {
            itemKey = key;

            if (background != null)
            {
                background.color = selected ? selectedBackgroundColor : Color.clear;
            }

            if (iconImage != null)
            {
                // The sprite is reassigned only when it changes. The image is hidden while there
                // is no icon.
                if (iconImage.sprite != icon)
                {
                    iconImage.sprite = icon;
                }

                iconImage.enabled = icon != null;
                // Locked rows use lockedIconColor as the icon tint. White leaves the sprite's own
                // colours unchanged.
                iconImage.color = locked ? lockedIconColor : Color.white;
            }

            // Selection wins over lock, so a selected locked row uses selectedTextColor. The other
            // rows use lockedTextColor when locked and normalTextColor otherwise.
            Color textColor = selected ? selectedTextColor : locked ? lockedTextColor : normalTextColor;
            SetText(nameText, itemName, textColor);
            SetText(levelText, level, textColor);
            SetText(priceText, price, textColor);

            if (tooltip != null)
            {
                tooltip.SetTooltipContent(tooltipTitle, tooltipBody);
            }
        }

        /// <summary>
        /// Removes the click handler when the row is destroyed, so a longer-lived button does not
        /// call into it.
        /// </summary>
        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        /// <summary>
        /// Clicks before Render, or on a row rendered with a null or empty key, are ignored. A
        /// missing callback is skipped.
        /// </summary>
        private void HandleClicked()
        {
            if (!string.IsNullOrEmpty(itemKey))
            {
                selectCallback?.Invoke(itemKey);
            }
        }

        /// <summary>
        /// A missing label is skipped, so each column is optional.
        /// </summary>
        private static void SetText(TMP_Text label, string text, Color color)
        {
            if (label != null)
            {
                label.text = text;
                label.color = color;
            }
        }
    }
}
