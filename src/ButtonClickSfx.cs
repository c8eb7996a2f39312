using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays the UI click sound when the Button on this GameObject is clicked, and the hover sound
    /// when the pointer enters it. Both go through UiSfxService; an optional override clip replaces
    /// the default click for this button.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ButtonClickSfx : MonoBehaviour, IPointerEnterHandler
    {
        [SerializeField]
        [Tooltip("Button that triggers the click sound. Leave empty to use the Button on this GameObject.")]
        private Button button;

        [SerializeField]
        [Tooltip("Optional clip that replaces the default click sound for this button.")]
        private AudioClip overrideClip;

        [SerializeField]
        [Tooltip("When disabled, the default click plays even with an override clip assigned.")]
        private bool clickSfxOverrideEnabled = true;

        [SerializeField]
        [Tooltip("When enabled, the override clip plays on the first click only; later clicks play the default.")]
        private bool overrideOnFirstClickOnly;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale applied to this button's sounds on top of the service volume.")]
        private float volumeScale = 1f;

        private bool hoverSfxSuppressed;
        private bool firstClickPlayed;
        private int lastClickFrame = -1;

        /// <summary>
        /// Returns the ButtonClickSfx on the button's GameObject, adding one when it has none. A
        /// null button gives null.
        /// </summary>
        public static ButtonClickSfx Ensure(Button button)
        {
            if (button == null)
            {
                return null;
            }

            ButtonClickSfx clickSfx = button.GetComponent<ButtonClickSfx>();
            if (clickSfx == null)
            {
                clickSfx = button.gameObject.AddComponent<ButtonClickSfx>();
            }

            clickSfx.Bind(button);
            return clickSfx;
        }

        /// <summary>
        /// Mutes or restores the hover sound of the button's ButtonClickSfx. A button without one
        /// plays no hover sound, so it is left as it is.
        /// </summary>
        public static void SetHoverSfxSuppressed(Button button, bool suppressed)
        {
            ButtonClickSfx clickSfx = button != null ? button.GetComponent<ButtonClickSfx>() : null;
            if (clickSfx != null)
            {
                clickSfx.hoverSfxSuppressed = suppressed;
            }
        }

        private void Awake()
        {
            Bind(button != null ? button : GetComponent<Button>());
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        /// <summary>
        /// Plays the click sound now, for handlers whose click changes state (a purchase, a
        /// re-render) that would otherwise disable or rebuild the button first. The click listener
        /// of the same frame then stays silent, so one click plays one sound.
        /// </summary>
        public void PlayClickSfxBeforeStateChanges()
        {
            PlayClick();
        }

        /// <summary>
        /// Keeps the override clip for the first click only; every later click plays the default.
        /// </summary>
        public void PinFirstClickOverrideClip()
        {
            overrideOnFirstClickOnly = true;
        }

        public void SetOverrideClip(AudioClip clip)
        {
            overrideClip = clip;
        }

        public void SetClickSfxOverrideEnabled(bool enabled)
        {
            clickSfxOverrideEnabled = enabled;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            UiSfxService service = UiSfxService.Instance;
            if (hoverSfxSuppressed || service == null || button == null || !button.interactable)
            {
                return;
            }

            service.PlayButtonHover(null, volumeScale);
        }

        private void Bind(Button target)
        {
            if (target == null)
            {
                return;
            }

            if (button != null && button != target)
            {
                button.onClick.RemoveListener(HandleClicked);
            }

            button = target;
            // Removing first keeps repeated binds from playing two sounds per click.
            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
        }

        private void HandleClicked()
        {
            PlayClick();
        }

        private void PlayClick()
        {
            // A click already sounded this frame, early or from the listener, plays no second one.
            if (lastClickFrame == Time.frameCount)
            {
                return;
            }

            lastClickFrame = Time.frameCount;
            UiSfxService service = UiSfxService.Instance;
            if (service == null)
            {
                return;
            }

            AudioClip clip = null;
            if (clickSfxOverrideEnabled && overrideClip != null && !(overrideOnFirstClickOnly && firstClickPlayed))
            {
                clip = overrideClip;
            }

            firstClickPlayed = true;
            service.PlayButtonClick(clip, volumeScale);
        }
    }
}
