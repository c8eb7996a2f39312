/*
 * Binds an optional UGUI Toggle and/or Button to the sync flag of a shared
 * CafeViewCameraController and tints a graphic and label to match it. References left empty in the
 * inspector are filled from this object, a CafeViewRenderTextureView on it or a parent, and that
 * view's source camera. A button click flips the flag and a toggle change sets it, each after
 * activating the configured profile; listeners are added once per enable and removed on disable.
 * The controller's SyncChanged event also triggers a refresh, so changes made elsewhere update the
 * visuals, and a refresh writes the flag back into the Toggle without raising its change event.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Local-only visual/control surface for the shared Cafe View Sync Boost.
    /// It reads and toggles the shared CafeViewCameraController state, but does
    /// not change progression, saves, employees, rewards, or minigame balance.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class CafeViewCameraSyncToggleView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Shared Cafe View camera controller. Resolved from the local CafeViewRenderTextureView when empty.")]
        private CafeViewCameraController controller;

        [SerializeField]
        [Tooltip("Profile activated before toggling sync from this control.")]
        private CafeViewCameraProfileId profileId = CafeViewCameraProfileId.CafeLogMiniView;

        [SerializeField]
        [Tooltip("Optional UGUI Toggle/checkmark controlled by the sync state.")]
        private Toggle toggle;

        [SerializeField]
        [Tooltip("Optional UGUI Button. Use this instead of Toggle when the control should flip sync on each click.")]
        private Button toggleButton;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label tinted by the sync state. Text is not overwritten.")]
        private TMP_Text label;

        [SerializeField]
        [Tooltip("Optional UI graphic tinted by sync state, such as a checkmark, background, or icon.")]
        private Graphic stateGraphic;

        [SerializeField]
        [Tooltip("Graphic color when sync is disabled.")]
        private Color inactiveColor = new Color32(40, 45, 52, 235);

        [SerializeField]
        [Tooltip("Graphic color when sync is enabled.")]
        private Color activeColor = new Color32(44, 138, 75, 240);

        private CafeViewRenderTextureView renderTextureView;
        /// <summary>
        /// Both flags stop a second AddListener, since Awake and OnEnable both call BindListener on
        /// first activation.
        /// </summary>
        private bool buttonListenerBound;
        private bool toggleListenerBound;
        /// <summary>
        /// Set while RefreshVisual writes the toggle, so HandleToggleValueChanged ignores that
        /// write.
        /// </summary>
        private bool refreshingToggle;

        private void Awake()
        {
            ResolveReferences();
            BindListener();
            RefreshVisual();
        }

        private void OnEnable()
        {
            ResolveReferences();
            BindListener();
            // Controller events are subscribed only from OnEnable, and OnDisable removes them.
            SubscribeToController();
            RefreshVisual();
        }

        private void OnDisable()
        {
            // OnDestroy repeats this; the cleared flags and removing an absent event handler make
            // the second pass harmless.
            UnbindListener();
            UnsubscribeFromController();
        }

        private void OnDestroy()
        {
            UnbindListener();
            UnsubscribeFromController();
        }

        private void HandleButtonClicked()
        {
            ResolveReferences();
            // Without a controller a click does nothing, not even a visual refresh.
            if (controller == null)
            {
                return;
            }

            controller.ActivateProfile(profileId);
            // Reads the current state, so each click flips it.
            controller.SetSyncEnabled(!controller.SyncEnabled);
            // Refreshes here whether or not SyncChanged also fires for this change.
            RefreshVisual();
        }

        private void HandleToggleValueChanged(bool isOn)
        {
            // Skips changes coming from RefreshVisual's own write.
            if (refreshingToggle)
            {
                return;
            }

            ResolveReferences();
            if (controller == null)
            {
                return;
            }

            controller.ActivateProfile(profileId);
            controller.SetSyncEnabled(isOn);
            RefreshVisual();
        }

        private void ResolveReferences()
        {
            if (renderTextureView == null)
            {
                renderTextureView = GetComponent<CafeViewRenderTextureView>();
                if (renderTextureView == null)
                {
                    // A component on this object wins; otherwise the nearest one up the hierarchy
                    // is used.
                    renderTextureView = GetComponentInParent<CafeViewRenderTextureView>();
                }
            }

            if (controller == null && renderTextureView != null && renderTextureView.SourceCamera != null)
            {
                controller = renderTextureView.SourceCamera.GetComponent<CafeViewCameraController>();
            }

            if (toggle == null)
            {
                toggle = GetComponent<Toggle>();
            }

            if (toggleButton == null)
            {
                toggleButton = GetComponent<Button>();
            }

            if (stateGraphic == null)
            {
                stateGraphic = ResolveStateGraphic();
            }

            // The label is searched only when a toggle or button exists, taking the first TMP_Text
            // among children, inactive ones included.
            if (label == null && (toggle != null || toggleButton != null))
            {
                label = GetComponentInChildren<TMP_Text>(true);
            }
        }

        private void BindListener()
        {
            if (toggle != null && !toggleListenerBound)
            {
                toggle.onValueChanged.AddListener(HandleToggleValueChanged);
                toggleListenerBound = true;
            }

            if (toggleButton != null && !buttonListenerBound)
            {
                toggleButton.onClick.AddListener(HandleButtonClicked);
                buttonListenerBound = true;
            }
        }

        private void UnbindListener()
        {
            if (toggle != null && toggleListenerBound)
            {
                toggle.onValueChanged.RemoveListener(HandleToggleValueChanged);
            }

            if (toggleButton != null && buttonListenerBound)
            {
                toggleButton.onClick.RemoveListener(HandleButtonClicked);
            }

            // Cleared even when the references are null, so a later BindListener can add the
            // listeners again.
            toggleListenerBound = false;
            buttonListenerBound = false;
        }

        private void SubscribeToController()
        {
            if (controller != null)
            {
                // Removing before adding keeps a single subscription if this runs twice without an
                // unsubscribe in between.
                controller.SyncChanged -= HandleSyncChanged;
                controller.SyncChanged += HandleSyncChanged;
            }
        }

        private void UnsubscribeFromController()
        {
            if (controller != null)
            {
                controller.SyncChanged -= HandleSyncChanged;
            }
        }

        /// <summary>
        /// The event argument is ignored; RefreshVisual reads the state from the controller itself.
        /// </summary>
        private void HandleSyncChanged(bool _)
        {
            RefreshVisual();
        }

        private void RefreshVisual()
        {
            // With no controller the control shows the disabled state.
            bool enabled = controller != null && controller.SyncEnabled;

            if (toggle != null)
            {
                // SetIsOnWithoutNotify already avoids onValueChanged; the flag covers any listener
                // reached through another path.
                refreshingToggle = true;
                toggle.SetIsOnWithoutNotify(enabled);
                refreshingToggle = false;
            }

            if (stateGraphic != null)
            {
                stateGraphic.color = enabled ? activeColor : inactiveColor;
            }

            if (label != null)
            {
                // The label turns white when sync is on and a fixed Color32 otherwise; its text is
                // never changed.
                label.color = enabled ? Color.white : (Color)new Color32(205, 211, 218, 255);
            }
        }

        /// <summary>
        /// Order: the toggle's checkmark graphic, the toggle's target graphic, the button's target
        /// graphic, then a Graphic on the button object, else null.
        /// </summary>
        private Graphic ResolveStateGraphic()
        {
            if (toggle != null)
            {
                if (toggle.graphic != null)
                {
                    return toggle.graphic;
                }

                if (toggle.targetGraphic != null)
                {
                    return toggle.targetGraphic;
                }
            }

            if (toggleButton != null && toggleButton.targetGraphic != null)
            {
                return toggleButton.targetGraphic;
            }

            return toggleButton != null ? toggleButton.GetComponent<Graphic>() : null;
        }
    }
}
