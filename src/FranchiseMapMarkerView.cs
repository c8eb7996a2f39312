using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// FranchiseMapMarkerView is a city marker on the network modal's map. It
    /// shows the city's marker icon and carries the city tooltip, and clicking
    /// it selects the city. The panel sizes the icon at an integer pixel scale.
    /// </summary>
    public sealed class FranchiseMapMarkerView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Marker image, shown at an integer scale of its pixel sprite.")]
        private Image iconImage;

        [SerializeField]
        [Tooltip("Button that selects this marker's city.")]
        private Button button;

        [SerializeField]
        [Tooltip("Tooltip trigger with the city name, region and income.")]
        private TooltipTriggerView tooltip;

        private Action<string> selectCallback;
        private string cityKey;

        /// <summary>
        /// Null when the marker's transform is not a RectTransform.
        /// </summary>
        public RectTransform RectTransform => transform as RectTransform;

        public void Initialize(Action<string> onSelected)
        {
            selectCallback = onSelected;
            if (button != null)
            {
                // Removing before adding means repeated Initialize calls leave one listener, so a
                // click fires the callback once.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        public void Render(string key, Sprite sprite, string tooltipTitle, string tooltipBody)
        {
            cityKey = key;
            // Unlike the branch row, the Image stays enabled when sprite is null.
            if (iconImage != null && iconImage.sprite != sprite)
            {
                iconImage.sprite = sprite;
            }

            if (tooltip != null)
            {
                tooltip.SetTooltipContent(tooltipTitle, tooltipBody);
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        private void HandleClicked()
        {
            // Clicks before the first Render, or with an empty key, do nothing. The callback is
            // optional.
            if (!string.IsNullOrEmpty(cityKey))
            {
                selectCallback?.Invoke(cityKey);
            }
        }
    }
}
