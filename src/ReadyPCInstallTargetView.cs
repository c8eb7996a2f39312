/*
 * Shows which PC slot a Ready PC or parts purchase will go into, with that slot's icon and name
 * and the buttons for changing it. Three Render overloads take different preview sources, but they
 * share icon resolution through PcIconVisualResolver and the same label and navigation refresh.
 * The switch buttons only raise SwitchTargetClicked for a listener to handle. The previous and
 * next buttons call TryMoveTarget on the PCStoreTargetController taken from the parent
 * PCStorePanelView. Navigation buttons and the multiple-targets root appear only when the target
 * is visible, navigation is allowed, and that controller reports more than one available target.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace InternetCafeIdle
{
    public sealed class ReadyPCInstallTargetView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the Ready PC target group. Uses this GameObject when empty.")]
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
        /// Filled through a ref by PcIconVisualResolver when VisualDefaults is read.
        /// </summary>
        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// Cached by ResolveTargetController once a parent panel provides it; while null, it is
        /// looked up again on each use.
        /// </summary>
        private PCStoreTargetController targetController;

        public event System.Action SwitchTargetClicked;

        /// <summary>
        /// Reports the group's RectTransform to the tutorial. It returns true only when this
        /// component is active and enabled and the group is active in the hierarchy, but target may
        /// still be set when it returns false.
        /// </summary>
        public bool TryGetTutorialTarget(out RectTransform target)
        {
            GameObject tutorialRoot = root != null ? root : gameObject;
            target = tutorialRoot != null ? tutorialRoot.transform as RectTransform : null;
            return isActiveAndEnabled && target != null && tutorialRoot.activeInHierarchy;
        }

        /// <summary>
        /// Binds and hides on creation; OnEnable binds again, and BindButtons keeps that from
        /// adding duplicate listeners.
        /// </summary>
        private void Awake()
        {
            BindButtons();
            ConfigureDecorativeRaycasts();
            SetVisible(false);
        }

        private void OnEnable()
        {
            BindButtons();
            ConfigureDecorativeRaycasts();
        }

        /// <summary>
        /// Removes the same handlers BindButtons added.
        /// </summary>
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

        /// <summary>
        /// SetVisible(true) makes both switch buttons interactable, so the next call must come
        /// after it to apply CanSwitchTarget. The same flag also gates previous/next navigation for
        /// this model.
        /// </summary>
        public void Render(ReadyPCInstallPreviewModel model)
        {
            if (model == null || !model.HasTarget)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetIcon(GetIcon(model));
            SetText(targetText, model.TargetDisplayName);
            SetSwitchTargetInteractable(model.CanSwitchTarget);
            RefreshTargetNavigation(targetVisible: true, allowNavigation: model.CanSwitchTarget);
        }

        /// <summary>
        /// Parts previews and slot snapshots always allow navigation and leave the switch buttons
        /// interactable as SetVisible set them.
        /// </summary>
        public void Render(PcPartsInstallPreviewModel model)
        {
            if (model == null || !model.HasTarget)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetIcon(GetIcon(model));
            SetText(targetText, model.TargetDisplayName);
            RefreshTargetNavigation(targetVisible: true, allowNavigation: true);
        }

        public void Render(PCStoreTargetSlotSnapshot snapshot)
        {
            if (snapshot == null)
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            SetIcon(GetIcon(snapshot));
            SetText(targetText, snapshot.TargetDisplayName);
            RefreshTargetNavigation(targetVisible: true, allowNavigation: true);
        }

        /// <summary>
        /// Hiding disables the switch buttons and hides navigation and both state roots. Showing
        /// re-enables the switch buttons, and navigation then depends on the controller.
        /// </summary>
        public void SetVisible(bool visible)
        {
            (root != null ? root : gameObject).SetActive(visible);
            if (switchTargetButton != null)
            {
                switchTargetButton.interactable = visible;
            }
            if (secondarySwitchTargetButton != null)
            {
                secondarySwitchTargetButton.interactable = visible;
            }
            RefreshTargetNavigation(targetVisible: visible, allowNavigation: true);
        }

        private void SetSwitchTargetInteractable(bool interactable)
        {
            if (switchTargetButton != null)
            {
                switchTargetButton.interactable = interactable;
            }
            if (secondarySwitchTargetButton != null)
            {
                secondarySwitchTargetButton.interactable = interactable;
            }
        }

        /// <summary>
        /// Removing before adding keeps each handler registered once, because this runs from both
        /// Awake and OnEnable.
        /// </summary>
        private void BindButtons()
        {
            if (switchTargetButton != null)
            {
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

        /// <summary>
        /// Steps one slot back or forward; nothing happens if no controller is found.
        /// </summary>
        private void HandlePreviousTargetClicked()
        {
            ResolveTargetController()?.TryMoveTarget(-1);
        }

        private void HandleNextTargetClicked()
        {
            ResolveTargetController()?.TryMoveTarget(1);
        }

        private void RefreshTargetNavigation(bool targetVisible, bool allowNavigation)
        {
            PCStoreTargetController controller = ResolveTargetController();
            // All four conditions must hold; with no controller, or only one available target, the
            // group falls back to the single-target state.
            bool showNavigation = targetVisible && allowNavigation && controller != null && controller.HasMultipleAvailableTargets;

            SetButtonVisible(previousTargetButton, showNavigation);
            SetButtonVisible(nextTargetButton, showNavigation);

            if (multipleTargetsStateRoot != null)
            {
                multipleTargetsStateRoot.SetActive(showNavigation);
            }

            // The single-target root shows only when the target is visible and navigation is not,
            // so both roots are hidden while the group is hidden.
            if (singleTargetStateRoot != null)
            {
                singleTargetStateRoot.SetActive(targetVisible && !showNavigation);
            }
        }

        private PCStoreTargetController ResolveTargetController()
        {
            if (targetController != null)
            {
                return targetController;
            }

            // Searches parents, including inactive ones. A null result leaves the cache empty, so
            // later calls search again.
            PCStorePanelView panel = GetComponentInParent<PCStorePanelView>(true);
            targetController = panel != null ? panel.TargetController : null;
            return targetController;
        }

        private Sprite GetIcon(ReadyPCInstallPreviewModel model)
        {
            if (model == null)
            {
                return null;
            }

            return PcIconVisualResolver.ResolveSlotIcon(
                VisualDefaults,
                model.TargetIcon,
                model.TargetHasPc,
                model.TargetIsComplete);
        }

        private Sprite GetIcon(PcPartsInstallPreviewModel model)
        {
            if (model == null)
            {
                return null;
            }

            return PcIconVisualResolver.ResolveSlotIcon(
                VisualDefaults,
                model.TargetIcon,
                model.TargetHasPc,
                model.TargetIsComplete);
        }

        private Sprite GetIcon(PCStoreTargetSlotSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return null;
            }

            return PcIconVisualResolver.ResolveSlotIcon(
                VisualDefaults,
                snapshot.Icon,
                snapshot.HasPc,
                snapshot.IsComplete);
        }

        /// <summary>
        /// Each read goes through the resolver, which reuses the provider cached in
        /// visualDefaultsProvider.
        /// </summary>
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

        /// <summary>
        /// The icon is decorative, so it is kept from catching pointer events.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            if (targetIcon != null)
            {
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

        /// <summary>
        /// Interactable state and active state are set together, so a hidden button is also
        /// disabled.
        /// </summary>
        private static void SetButtonVisible(Button button, bool visible)
        {
            if (button == null)
            {
                return;
            }

            button.interactable = visible;
            button.gameObject.SetActive(visible);
        }
    }
}
