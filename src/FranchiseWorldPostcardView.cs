/*
 * Shows one city postcard as an empty field or a planted storefront, and reports clicks on it by
 * market index. Initialize binds the market and click callback and must run before clicks report a
 * real market. Render drives the planted or empty look; RenderMail drives a mailed, unread or read
 * look and also hides the whole postcard. Both methods share the cached state field, so each
 * repaints only when its computed value differs. Pointer hover toggles a local highlight and tells
 * the enclosing flagship badge, if any, that a postcard is hovered.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One city postcard: an empty field with its name, or a flagship storefront
    /// once that market has one. Clicking a planted postcard reports its market.
    /// </summary>
    public sealed class FranchiseWorldPostcardView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        [Tooltip("Button on the postcard.")]
        private Button button;

        [SerializeField]
        [Tooltip("Sky and ground of a planted postcard.")]
        private GameObject pictureRoot;

        [SerializeField]
        [Tooltip("Empty field shown until the flagship is planted.")]
        private GameObject emptyField;

        [SerializeField]
        [Tooltip("The storefront picture.")]
        private Image storefront;

        [SerializeField]
        [Tooltip("City name (or \"?\").")]
        private TMP_Text label;

        [SerializeField]
        [Tooltip("The owner's hover stripes (HOVER_BORDER).")]
        private GameObject hoverVisual;

        [SerializeField]
        [Tooltip("Tooltip on the postcard.")]
        private TooltipTriggerView tooltip;

        [SerializeField]
        [Tooltip("Storefront tint while the postcard is still empty.")]
        private Color emptyStoreColor = new Color32(128, 128, 128, 56);

        [SerializeField]
        [Tooltip("Label colour of a planted postcard.")]
        private Color labelColor = Color.black;

        [SerializeField]
        [Tooltip("Label colour of an empty postcard.")]
        private Color emptyLabelColor = new Color32(144, 144, 144, 255);

        /// <summary>
        /// Callback given the market index on click; null until Initialize, and a null callback
        /// makes clicks do nothing.
        /// </summary>
        private Action<int> clicked;
        private string lastLabel;
        /// <summary>
        /// Last drawn look: -1 means nothing drawn yet, Render stores 0 (empty) or 1 (planted), and
        /// RenderMail stores 0 (not mailed), 2 (mailed, unread) or 3 (mailed, read).
        /// </summary>
        private int state = -1;

        /// <summary>
        /// Stays -1 until Initialize, so a click before then reports -1.
        /// </summary>
        public int Market { get; private set; } = -1;

        public Button Button => button;

        public void Initialize(int market, Action<int> onClick)
        {
            Market = market;
            clicked = onClick;
            // Resetting to -1 makes the next Render or RenderMail repaint regardless of what was
            // shown before.
            state = -1;

            if (button != null)
            {
                // Removing first keeps repeated Initialize calls from stacking duplicate
                // listeners, which would report the market several times per click.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }

            SetActive(hoverVisual, false);
        }

        /// <summary>
        /// Repaints the postcard only when the visible bits change. Returns
        /// whether the planted state changed.
        /// </summary>
        public bool Render(bool planted, string labelText)
        {
            int next = planted ? 1 : 0;
            // Against the initial -1, both 0 and 1 count as a change, so the first call always
            // paints.
            bool changed = next != state;

            if (changed)
            {
                state = next;
                SetActive(pictureRoot, planted);
                SetActive(emptyField, !planted);

                if (storefront != null)
                {
                    storefront.color = planted ? Color.white : emptyStoreColor;
                }

                if (label != null)
                {
                    label.color = planted ? labelColor : emptyLabelColor;
                }

                if (button != null && button.interactable != planted)
                {
                    button.interactable = planted;
                }

                // An empty postcard cannot be clicked, so any leftover hover highlight is cleared
                // here.
                if (!planted)
                {
                    SetActive(hoverVisual, false);
                }
            }

            // The label is checked on its own, even when the planted state is unchanged; a null
            // labelText keeps the current text.
            if (label != null && labelText != null && !string.Equals(lastLabel, labelText, StringComparison.Ordinal))
            {
                lastLabel = labelText;
                label.text = labelText;
            }

            // Reports only a planted-state change; a label-only update still returns false.
            return changed;
        }

        /// <summary>
        /// Repaints a postcard's mail state only on change. Returns whether
        /// anything changed.
        /// </summary>
        public bool RenderMail(bool mailed, bool read)
        {
            // For example, mailed and unread gives 2, and unmailed gives 0 whatever read is.
            int next = !mailed ? 0
                : read ? 3
                : 2;
            if (next == state)
            {
                return false;
            }

            state = next;
            // An unmailed postcard hides its whole game object, which also runs OnDisable and
            // clears the hover.
            SetActive(gameObject, mailed);
            SetActive(pictureRoot, mailed && read);
            SetActive(emptyField, mailed && !read);

            if (button != null && button.interactable != mailed)
            {
                button.interactable = mailed;
            }

            return true;
        }

        public void SetTooltip(string title, string body)
        {
            if (tooltip != null)
            {
                tooltip.SetTooltipContent(title, body);
            }
        }

        /// <summary>
        /// Forgets the shown label and state, so the next render repaints both.
        /// </summary>
        public void ForgetText()
        {
            lastLabel = null;
            state = -1;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The highlight shows only for states 1, 2 and 3, never for an empty or unpainted
            // postcard, while the badge is told of the hover in every case.
            SetActive(hoverVisual, state >= 1);
            SetBadgeHover(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetActive(hoverVisual, false);
            SetBadgeHover(false);
        }

        // A hover must not outlive its card: exit does not fire on a disabled
        // postcard, so the hover and the badge's postcard hover are cleared here.
        private void OnDisable()
        {
            SetActive(hoverVisual, false);
            SetBadgeHover(false);
        }

        private void SetBadgeHover(bool postcardHovered)
        {
            // The search starts at the parent because GetComponentInParent also checks the object
            // it is called on.
            FranchiseWorldFlagshipBadgeView badge = transform.parent != null
                ? transform.parent.GetComponentInParent<FranchiseWorldFlagshipBadgeView>()
                : null;
            if (badge != null)
            {
                badge.SetPostcardHovered(postcardHovered);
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
            clicked?.Invoke(Market);
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Skipping calls when activeSelf already matches avoids redundant enable or disable
            // callbacks.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
