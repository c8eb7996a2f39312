/*
 * Renders one city picker row from values passed in by its owner and reports clicks back with the
 * row's city key. Initialize wires the button to a callback. After that, Render can be called any
 * number of times to restyle the row for the current selection and lock state. The row never
 * changes its own look when clicked; the selected appearance changes only on the next Render.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// FranchiseBranchRowView is one row of the network modal's city picker. It
    /// shows the marker icon, city name, region, level and income. Its tooltip
    /// carries the city description or its research hint. Clicking the row
    /// selects its city.
    /// </summary>
    public sealed class FranchiseBranchRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Row background. Navy while selected, transparent otherwise.")]
        private Image background;

        [SerializeField]
        [Tooltip("Background colour of the selected row.")]
        private Color selectedBackgroundColor = new Color(0.00f, 0.00f, 0.50f, 1f);

        [SerializeField]
        [Tooltip("Marker icon, the same sprite the city shows on the map.")]
        private Image iconImage;

        [SerializeField]
        [Tooltip("City name column.")]
        private TMP_Text cityText;

        [SerializeField]
        [Tooltip("Region column.")]
        private TMP_Text regionText;

        [SerializeField]
        [Tooltip("Level column, for example 3/5 or Max.")]
        private TMP_Text levelText;

        [SerializeField]
        [Tooltip("Income per second column.")]
        private TMP_Text incomeText;

        [SerializeField]
        [Tooltip("Button that selects this row's city.")]
        private Button button;

        [SerializeField]
        [Tooltip("Tooltip trigger with the city description or its research hint.")]
        private TooltipTriggerView tooltip;

        [SerializeField]
        [Tooltip("Text colour of the selected row.")]
        private Color selectedTextColor = Color.white;

        [SerializeField]
        [Tooltip("Text colour of the other rows.")]
        private Color normalTextColor = Color.black;

        [SerializeField]
        [Tooltip("Text colour of rows whose region is still locked by research.")]
        private Color lockedTextColor = new Color(0.50f, 0.50f, 0.50f, 1f);

        /// <summary>
        /// Set by Initialize. When it is null, clicks do nothing.
        /// </summary>
        private Action<string> selectCallback;
        /// <summary>
        /// Key last passed to Render. It is empty until then, so clicks before the first Render are
        /// ignored.
        /// </summary>
        private string cityKey;

        public void Initialize(Action<string> onSelected)
        {
            selectCallback = onSelected;
            if (button != null)
            {
                // Removing the handler first keeps a second Initialize from registering it twice.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        public void Render(string key, Sprite icon, string city, string region, string level,
                           string income, bool locked, bool selected, string tooltipTitle, string tooltipBody)
        {
            cityKey = key;
            if (background != null)
            {
                background.color = selected ? selectedBackgroundColor : Color.clear;
            }

            if (iconImage != null)
            {
                // The sprite is reassigned only when it differs, and a null icon hides the image
                // instead of leaving it drawn.
                if (iconImage.sprite != icon)
                {
                    iconImage.sprite = icon;
                }

                iconImage.enabled = icon != null;
            }

            // Selected wins over locked: a locked, selected row uses selectedTextColor, while a
            // locked, unselected row uses lockedTextColor.
            Color textColor = selected ? selectedTextColor : locked ? lockedTextColor : normalTextColor;
            SetText(cityText, city, textColor);
            SetText(regionText, region, textColor);
            SetText(levelText, level, textColor);
            SetText(incomeText, income, textColor);

            if (tooltip != null)
            {
                // Tooltip content is replaced on every Render with whatever title and body were
                // passed.
                tooltip.SetTooltipContent(tooltipTitle, tooltipBody);
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                // Detaches the handler so the button no longer calls into a destroyed row.
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        private void HandleClicked()
        {
            if (!string.IsNullOrEmpty(cityKey))
            {
                selectCallback?.Invoke(cityKey);
            }
        }

        private static void SetText(TMP_Text label, string text, Color color)
        {
            // Unassigned columns are skipped, so a row prefab may leave any of them out.
            if (label != null)
            {
                label.text = text;
                label.color = color;
            }
        }
    }
}
