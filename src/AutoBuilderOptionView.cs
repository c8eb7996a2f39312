/*
 * Shows one Auto Builder option row and forwards its clicks. Initialize hooks the row's button to
 * a caller callback that runs after a click sound, and subscribes to a pointer relay so holding
 * the mouse tints the mark. Render stores the on and locked state, blocks the button while locked,
 * and recolours the label and lock icon. ApplyMark combines that stored state with the pressed
 * flag, so press events and renders can arrive in any order and still give the same mark.
 * Initialize must run before clicks reach the callback, and OnDestroy removes both subscriptions.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // One selectable Auto Builder option: a classic Win98 radio or check box with
    // a label. The whole row is the click target; the mark follows the state, the
    // label greys while the option is locked.
    public sealed class AutoBuilderOptionView : MonoBehaviour
    {
        [SerializeField, Tooltip("Click target covering the whole row.")]
        private Button button;
        [SerializeField, Tooltip("Radio / check box image; its sprite follows the state.")]
        private Image mark;
        [SerializeField, Tooltip("Row label.")]
        private TMP_Text label;
        [SerializeField, Tooltip("Optional padlock shown while the rule is locked by research.")]
        private Image lockIcon;
        [SerializeField, Tooltip("Optional tooltip trigger; it explains why a locked rule is locked.")]
        private TooltipTriggerView tooltip;

        [SerializeField, Tooltip("Mark sprite while the option is off.")]
        private Sprite offSprite;

        [SerializeField, Tooltip("Mark sprite while the option is on.")]
        private Sprite onSprite;

        [SerializeField, Tooltip("Mark sprite while the option is locked.")]
        private Sprite lockedSprite;

        [SerializeField, Tooltip("Tint of the mark while the mouse button is held on it: the white face turns Win98 grey, the mark stays.")]
        private Color pressedTint = new Color32(192, 192, 192, 255);

        [SerializeField, Tooltip("Label colour while the option can be used.")]
        private Color textColor = new Color32(51, 51, 51, 255);

        [SerializeField, Tooltip("Label colour while the option is locked.")]
        private Color lockedTextColor = new Color32(128, 128, 128, 255);

        /// <summary>
        /// Set by Initialize and stays null until then; HandleClicked calls it after the click
        /// sound.
        /// </summary>
        private System.Action clicked;
        private ButtonClickSfx clickSfx;
        private AutoBuilderPointerRelay relay;
        /// <summary>
        /// The state from the last Render and the last press event is kept here, so ApplyMark needs
        /// no arguments when called from either path.
        /// </summary>
        private bool shownOn;
        private bool shownLocked;
        private bool pressed;

        public void Initialize(System.Action onClick)
        {
            clicked = onClick;
            if (button != null)
            {
                // Removing before adding means a second Initialize call leaves one listener, not
                // two that would each run the callback.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
                clickSfx = ButtonClickSfx.Ensure(button);
                // The relay is subscribed only once, so repeated Initialize calls do not stack
                // HandlePressChanged handlers.
                if (relay == null)
                {
                    relay = AutoBuilderPointerRelay.Ensure(button);
                    relay.PressChanged += HandlePressChanged;
                }
            }
        }

        public void Render(bool isOn, bool isLocked)
        {
            shownOn = isOn;
            shownLocked = isLocked;
            if (button != null)
            {
                // A non-interactable button is also what the relay checks on pointer down, so a
                // locked row never shows the pressed tint.
                button.interactable = !isLocked;
            }
            ApplyMark();
            if (label != null)
            {
                label.color = isLocked ? lockedTextColor : textColor;
            }
            // Comparing with activeSelf first skips SetActive when the icon is already in the
            // wanted state.
            if (lockIcon != null && lockIcon.gameObject.activeSelf != isLocked)
            {
                lockIcon.gameObject.SetActive(isLocked);
            }
        }

        public void SetTooltip(string title, string body)
        {
            if (tooltip != null)
            {
                tooltip.SetTooltipContent(title, body);
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
            if (relay != null)
            {
                relay.PressChanged -= HandlePressChanged;
            }
        }

        private void HandlePressChanged(bool down)
        {
            pressed = down;
            ApplyMark();
        }

        private void ApplyMark()
        {
            if (mark == null)
            {
                return;
            }
            // Locked takes priority over on: Render(true, true) shows lockedSprite, and
            // Render(true, false) shows onSprite.
            Sprite sprite = shownLocked ? lockedSprite : shownOn ? onSprite : offSprite;
            if (mark.sprite != sprite)
            {
                mark.sprite = sprite;
            }
            // A press recorded before the row was locked stops tinting as soon as Render locks it;
            // the mark returns to white.
            Color wanted = pressed && !shownLocked ? pressedTint : Color.white;
            if (mark.color != wanted)
            {
                mark.color = wanted;
            }
        }

        private void HandleClicked()
        {
            if (clickSfx != null)
            {
                // The sound plays before the callback runs, because the callback may change the
                // state the sound depends on.
                clickSfx.PlayClickSfxBeforeStateChanges();
            }
            // Until Initialize supplies a callback, a click only plays the sound.
            clicked?.Invoke();
        }
    }
}
