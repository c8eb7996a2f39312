/*
 * Routes clicks on one UGUI Button to the shared UiSfxService, passing this component's optional
 * override clip and volume scale. The button is found lazily: the serialized reference first, then
 * this GameObject, then its children including inactive ones, with a single warning if none
 * exists. Awake registers the click handler and OnDestroy removes it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays a default or per-button click sound when a child/this Button is clicked.
    /// The sound is played through the shared UiSfxService.
    /// </summary>
    public sealed class UiButtonSound : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("UGUI button that triggers the click sound. Auto-resolved on this GameObject first, then on its children. Leave empty to auto-detect.")]
        private Button button;

        [SerializeField]
        [Tooltip("Optional clip that overrides the default click sound for this button. When empty, UiSfxService plays its default clip.")]
        private AudioClip overrideClickSound;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale applied to this button's click sound on top of the default host volume.")]
        private float volumeScale = 1f;

        /// <summary>
        /// Limits the missing-button warning to one log per component, since ResolveButton runs
        /// again on every read of the Button property.
        /// </summary>
        private bool warnedMissingButton;

        /// <summary>
        /// The resolved Button, or null when none could be found.
        /// </summary>
        public Button Button => ResolveButton() ? button : null;

        private void Awake()
        {
            ResolveButton();
            AddClickListener();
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
            var defaultSound = UiSfxService.Instance;
            // With no service instance the click is silently ignored.
            if (defaultSound == null)
            {
                return;
            }

            if (overrideClickSound != null)
            {
                defaultSound.PlayButtonClick(overrideClickSound, volumeScale);
                return;
            }

            // A null clip makes the service pick its default, fixed or random; the service
            // multiplies its click volume by volumeScale and clamps, e.g. 0.8 × 0.5 = 0.4.
            defaultSound.PlayButtonClick(null, volumeScale);
        }

        private void AddClickListener()
        {
            if (!ResolveButton())
            {
                return;
            }

            // Removing first keeps a single registration if this runs more than once.
            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
        }

        private bool ResolveButton()
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            if (button == null)
            {
                // Passing true also searches inactive children.
                button = GetComponentInChildren<Button>(true);
            }

            if (button == null && !warnedMissingButton)
            {
                warnedMissingButton = true;
                Debug.LogWarning("UiButtonSound could not find a Button on this GameObject or its children.", this);
            }

            return button != null;
        }
    }
}
