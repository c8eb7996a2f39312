/*
 * Shows the selected Build target PC, with its icon and name, plus buttons to switch the target or
 * step to the previous or next one. Switch clicks are re-raised as SwitchTargetClicked for the
 * owner to handle. Previous and next clicks go straight to a PCStoreTargetController taken from a
 * parent PCStorePanelView and cached. Visibility decides whether the switch buttons are
 * interactable and which navigation state root is active. Button listeners are rebound on Awake
 * and OnEnable and removed on OnDestroy.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class BuildTargetSelectedView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for this Build target group. Uses this GameObject when empty.")]
        private GameObject root;
        [SerializeField]
        [Tooltip("Optional image for the selected target PC.")]
        private Image targetIcon;
        [SerializeField]
        [Tooltip("TextMeshPro label for the selected target PC.")]
        private TMP_Text targetText;

        [Header("Target Controls")]
        [SerializeField]
        [Tooltip("Primary Switch Target button. Both Switch Target buttons trigger the same selection action.")]
        private Button switchTargetButton;
        [SerializeField]
        [Tooltip("Secondary Switch Target button used by the alternate target-control state.")]
        private Button secondarySwitchTargetButton;
        [SerializeField]
        [Tooltip("Button that selects the previous available PC Store target slot.")]
        private Button previousTargetButton;
        [SerializeField]
        [Tooltip("Button that selects the next available PC Store target slot.")]
        private Button nextTargetButton;
        [SerializeField]
        [Tooltip("Optional visual root shown when multiple target slots are available.")]
        private GameObject multipleTargetsStateRoot;
        [SerializeField]
        [Tooltip("Optional visual root shown when only one target slot is available.")]
        private GameObject singleTargetStateRoot;

        /// <summary>
        /// Passed by reference to PcIconVisualResolver.ResolveVisualDefaults on every read of
        /// VisualDefaults, so that call may set it.
        /// </summary>
        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// Filled lazily by ResolveTargetController and reused once it is non-null.
        /// </summary>
        private PCStoreTargetController targetController;

        public event Action SwitchTargetClicked;

        private void Awake()
        {
            BindButtons();
            ConfigureDecorativeRaycasts();
            // Hiding in Awake also disables both switch buttons and hides the navigation controls
            // before the first Render.
            SetVisible(false);
        }

        private void OnEnable()
        {
            BindButtons();
            ConfigureDecorativeRaycasts();
        }

        private void OnDestroy()
        {
            if (switchTargetButton != null)
            {
                switchTargetButton.onClick.RemoveListener(HandleSwitchTargetClicked);
            }

            if (secondarySwitchTargetButton != null)
            {
                secondarySwitchTargetButton.onClick.RemoveListener(HandleSwitchTargetClicked);
            }

            if (previousTargetButton != null)
            {
                previousTargetButton.onClick.RemoveListener(HandlePreviousTargetClicked);
            }

            if (nextTargetButton != null)
            {
                nextTargetButton.onClick.RemoveListener(HandleNextTargetClicked);
            }
        }

        public void Render(BuildPreviewModel model)
        {
            if (model == null || !model.HasTarget)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetIcon(GetIcon(model));
            SetText(targetText, model.TargetDisplayName);
            // Navigation is re-evaluated on every Render, so the previous and next buttons follow
            // the controller's current count of available targets.
            RefreshTargetNavigation(true, true);
        }

        public void SetVisible(bool visible)
        {
            GameObject targetRoot = root != null ? root : gameObject;
            targetRoot.SetActive(visible);
            if (switchTargetButton != null)
            {
                // The switch buttons only become non-interactable here; their own GameObjects are
                // not deactivated.
                switchTargetButton.interactable = visible;
            }

            if (secondarySwitchTargetButton != null)
            {
                secondarySwitchTargetButton.interactable = visible;
            }

            // Hiding passes targetVisible false, which turns off the navigation buttons and both
            // state roots.
            RefreshTargetNavigation(visible, true);
        }

        private void BindButtons()
        {
            if (switchTargetButton != null)
            {
                // Removing before adding keeps a single listener, because UnityEvent.AddListener
                // would otherwise stack a duplicate on each Awake and OnEnable.
                switchTargetButton.onClick.RemoveListener(HandleSwitchTargetClicked);
                switchTargetButton.onClick.AddListener(HandleSwitchTargetClicked);
            }

            if (secondarySwitchTargetButton != null)
            {
                secondarySwitchTargetButton.onClick.RemoveListener(HandleSwitchTargetClicked);
                secondarySwitchTargetButton.onClick.AddListener(HandleSwitchTargetClicked);
            }

            if (previousTargetButton != null)
            {
                previousTargetButton.onClick.RemoveListener(HandlePreviousTargetClicked);
                previousTargetButton.onClick.AddListener(HandlePreviousTargetClicked);
            }

            if (nextTargetButton != null)
            {
                nextTargetButton.onClick.RemoveListener(HandleNextTargetClicked);
                nextTargetButton.onClick.AddListener(HandleNextTargetClicked);
            }
        }

        private void HandleSwitchTargetClicked()
        {
            SwitchTargetClicked?.Invoke();
        }

        private void HandlePreviousTargetClicked()
        {
            PCStoreTargetController controller = ResolveTargetController();
            // If no controller can be found, the click does nothing.
            controller?.TryMoveTarget(-1);
        }

        private void HandleNextTargetClicked()
        {
            PCStoreTargetController controller = ResolveTargetController();
            controller?.TryMoveTarget(1);
        }

        private void RefreshTargetNavigation(bool targetVisible, bool allowNavigation)
        {
            PCStoreTargetController controller = ResolveTargetController();
            // Navigation shows only when all four conditions hold. For example, a visible target
            // whose controller reports several targets shows the previous and next buttons. With
            // no controller found, the buttons stay hidden and the single-target root shows
            // instead.
            bool navigationAvailable = targetVisible && allowNavigation && controller != null && controller.HasMultipleAvailableTargets;
            SetButtonVisible(previousTargetButton, navigationAvailable);
            SetButtonVisible(nextTargetButton, navigationAvailable);
            if (multipleTargetsStateRoot != null)
            {
                multipleTargetsStateRoot.SetActive(navigationAvailable);
            }

            if (singleTargetStateRoot != null)
            {
                // When the target is hidden, both state roots end up inactive.
                singleTargetStateRoot.SetActive(targetVisible && !navigationAvailable);
            }
        }

        private PCStoreTargetController ResolveTargetController()
        {
            if (targetController != null)
            {
                return targetController;
            }

            // The true argument lets the search include inactive parents, starting from this
            // GameObject.
            PCStorePanelView panel = GetComponentInParent<PCStorePanelView>(true);
            // A missing panel or controller leaves the cache null, so the search runs again on the
            // next call.
            targetController = panel != null ? panel.TargetController : null;
            return targetController;
        }

        private Sprite GetIcon(BuildPreviewModel model)
        {
            if (model == null)
            {
                return null;
            }

            return PcIconVisualResolver.ResolveSlotIcon(VisualDefaults, model.TargetIcon, model.TargetHasPc, model.TargetIsComplete);
        }

        private PcVisualDefaults VisualDefaults
        {
            get
            {
                return PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            }
        }

        private void SetIcon(Sprite icon)
        {
            if (targetIcon == null)
            {
                return;
            }

            PcIconVisualResolver.ApplyIcon(targetIcon, icon);
        }

        private void ConfigureDecorativeRaycasts()
        {
            if (targetIcon != null)
            {
                // The icon is decorative; turning off its raycast target keeps it from taking
                // clicks.
                targetIcon.raycastTarget = false;
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private static void SetButtonVisible(Button button, bool visible)
        {
            if (button == null)
            {
                return;
            }

            button.interactable = visible;
            // Hidden buttons are both deactivated and made non-interactable, and shown buttons get
            // both back.
            button.gameObject.SetActive(visible);
        }
    }
}
