/*
 * Shows one market's flagship marker on the globe and reports clicks on it with the market index
 * given to Initialize. Render applies the sprite, button state and city colour only when the stage
 * changes, but compares and updates the city text on every call. The hover stripes need three
 * inputs at once: the pointer inside, the badge interactable and no postcard hovered. Each method
 * that changes one of those inputs ends in RefreshHover. Initialize sets the cached stage back to
 * -1, so the next Render applies every stage visual again.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Globe flagship badge: the stage marker over the city name, clickable,
    /// with hover stripes while the pointer is over an interactable badge.
    /// </summary>
    public sealed class FranchiseWorldFlagshipBadgeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Indexed directly by stage; a stage outside 0..Length-1 leaves the current sprite in
        /// place.
        /// </summary>
        [SerializeField, Tooltip("Marker sprites: locked, available (not planted), then open 1..5 (fill of the market).")]
        private Sprite[] markerSprites = Array.Empty<Sprite>();

        [SerializeField, Tooltip("City colour of a planted flagship.")]
        private Color plantedColor = Color.black;

        [SerializeField, Tooltip("City colour while not planted or locked.")]
        private Color waitingColor = new Color32(128, 128, 128, 255);

        [SerializeField, Tooltip("Button on the badge.")]
        private Button button;

        [SerializeField, Tooltip("The marker picture.")]
        private Image marker;

        [SerializeField, Tooltip("City name under the marker.")]
        private TMP_Text cityText;

        [SerializeField, Tooltip("The owner's hover stripes.")]
        private GameObject hoverVisual;

        [SerializeField, Tooltip("Tooltip on the badge (market, cafes).")]
        private TooltipTriggerView tooltip;

        [SerializeField, Tooltip("His blink indicator on the marker, on while this flagship can be planted next (P2.8).")]
        private UiBlinkIndicator markerBlink;

        private Action<int> clicked;
        /// <summary>
        /// Last stage applied by Render; -1 makes the next Render with any other stage redo the
        /// sprite, button and colour.
        /// </summary>
        private int stage = -1;
        /// <summary>
        /// True until the first Render sets it from the stage.
        /// </summary>
        private bool interactable = true;
        private bool pointerInside;
        /// <summary>
        /// While a postcard is hovered, the stripes stay off even with the pointer inside.
        /// </summary>
        private bool postcardHovered;

        public int Market { get; private set; } = -1;

        public Button Button => button;

        public void Initialize(int market, Action<int> onClick)
        {
            Market = market;
            clicked = onClick;
            stage = -1;
            if (button != null)
            {
                // Removing before adding keeps a single listener when Initialize runs again on the
                // same badge.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
            SetActive(hoverVisual, false);
        }

        public void Render(int newStage, string city)
        {
            if (newStage != stage)
            {
                stage = newStage;
                if (marker != null && newStage >= 0 && newStage < markerSprites.Length)
                {
                    marker.sprite = markerSprites[newStage];
                }
                // Any stage of 0 or below turns interaction off; stage 1 enables the button but
                // keeps the waiting colour, since the planted colour needs stage 2.
                interactable = newStage > 0;
                if (button != null && button.interactable != interactable)
                {
                    button.interactable = interactable;
                }
                if (cityText != null)
                {
                    // Planted colour from stage 2 on; waiting colour while not planted or locked.
                    cityText.color = newStage >= 2 ? plantedColor : waitingColor;
                }
                // Turning interaction off drops the stripes at once if the pointer is still
                // inside; becoming interactable does not show them until the next pointer or
                // postcard call.
                if (!interactable)
                {
                    RefreshHover();
                }
            }
            // An ordinal check skips rewriting an unchanged label on repeated Render calls; a null
            // city leaves the label as it is.
            if (cityText != null && city != null && !string.Equals(cityText.text, city, StringComparison.Ordinal))
            {
                cityText.text = city;
            }
        }

        public void SetTooltip(string title, string body)
        {
            if (tooltip != null)
            {
                tooltip.SetTooltipContent(title, body);
            }
        }

        public void SetBlinking(bool on)
        {
            // Does nothing when there is no indicator or it is already in the requested state.
            if (markerBlink == null || markerBlink.enabled == on)
            {
                return;
            }
            markerBlink.enabled = on;
            // Switching the blink off forces the marker image back on, whatever state the blink
            // left it in.
            if (!on && marker != null)
            {
                marker.enabled = true;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            RefreshHover();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            RefreshHover();
        }

        public void SetPostcardHovered(bool hovered)
        {
            postcardHovered = hovered;
            RefreshHover();
        }

        /// <summary>
        /// Clears both hover inputs, so a badge that is enabled again starts without stripes.
        /// </summary>
        private void OnDisable()
        {
            pointerInside = false;
            postcardHovered = false;
            SetActive(hoverVisual, false);
        }

        private void RefreshHover()
        {
            SetActive(hoverVisual, pointerInside && interactable && !postcardHovered);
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
            // Reports the market index given to Initialize; a click before a handler is set does
            // nothing.
            clicked?.Invoke(Market);
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Calls SetActive only when the active state actually changes.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
