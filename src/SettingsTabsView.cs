/*
 * Runs a tabbed settings window in which five tab buttons each select one page, and the window
 * root can be shown or hidden. Every state change ends in ApplyState, which resizes the panel for
 * the active tab. ApplyState also activates the assigned page root and selected visual that match
 * activeTab and deactivates the other assigned ones. Button listeners exist only while the
 * component is enabled: OnEnable adds them, and OnDisable and OnDestroy remove them. Other code
 * can switch tabs through SetActiveTab and observe switches through TabChanged.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class SettingsTabsView : MonoBehaviour
    {
        /// <summary>
        /// ApplyPanelHeight uses these panel heights: the Game tab gets the taller value and every
        /// other tab gets the default.
        /// </summary>
        private const float DefaultPanelHeight = 800f;
        private const float GamePanelHeight = 890f;

        [SerializeField]
        [Tooltip("Optional root hidden when the Settings window close button is clicked. Uses this GameObject when empty.")]
        private GameObject settingsRoot;

        [SerializeField]
        [Tooltip("Optional X button that closes the Settings window.")]
        private Button closeButton;

        [SerializeField]
        [Tooltip("Button that opens the Game settings page.")]
        private Button gameButton;

        [SerializeField]
        [Tooltip("Button that opens the Video settings page.")]
        private Button videoButton;

        [SerializeField]
        [Tooltip("Button that opens the CRT settings page.")]
        private Button crtButton;

        [SerializeField]
        [Tooltip("Button that opens the Sound settings page.")]
        private Button soundButton;

        [SerializeField]
        [Tooltip("Button that opens the Credits page.")]
        private Button creditsButton;

        [SerializeField]
        [Tooltip("Game settings page root.")]
        private GameObject gamePageRoot;

        [SerializeField]
        [Tooltip("Video settings page root.")]
        private GameObject videoPageRoot;

        [SerializeField]
        [Tooltip("CRT settings page root.")]
        private GameObject crtPageRoot;

        [SerializeField]
        [Tooltip("Sound settings page root.")]
        private GameObject soundPageRoot;

        [SerializeField]
        [Tooltip("Credits page root.")]
        private GameObject creditsPageRoot;

        [SerializeField]
        [Tooltip("Optional selected visual shown while the Game tab is active.")]
        private GameObject gameSelectedVisual;

        [SerializeField]
        [Tooltip("Optional selected visual shown while the Video tab is active.")]
        private GameObject videoSelectedVisual;

        [SerializeField]
        [Tooltip("Optional selected visual shown while the CRT tab is active.")]
        private GameObject crtSelectedVisual;

        [SerializeField]
        [Tooltip("Optional selected visual shown while the Sound tab is active.")]
        private GameObject soundSelectedVisual;

        [SerializeField]
        [Tooltip("Optional selected visual shown while the Credits tab is active.")]
        private GameObject creditsSelectedVisual;

        [SerializeField]
        [Tooltip("Tab shown when this view initializes.")]
        private Tab defaultTab;

        private Tab activeTab;
        /// <summary>
        /// ResolveSettingsPanelRect caches the panel here once it finds it. While no panel can be
        /// located this stays null and the search repeats on each call.
        /// </summary>
        private RectTransform settingsPanelRect;

        public event Action<Tab> TabChanged;

        public Tab ActiveTab => activeTab;
        /// <summary>
        /// Both properties fall back to this component's own GameObject when settingsRoot is
        /// unassigned.
        /// </summary>
        public bool IsVisible => ResolveSettingsRoot().activeInHierarchy;
        public Transform WindowRoot => ResolveSettingsRoot().transform;

        private void Awake()
        {
            // Awake runs before the first OnEnable, so the default tab is already set when
            // OnEnable first calls ApplyState.
            activeTab = defaultTab;
            ConfigureDecorativeRaycasts();
            ApplyState();
        }

        private void OnEnable()
        {
            // Rebinding and reapplying on every enable keeps the listeners and the visible page in
            // step with activeTab after the window is hidden and shown again.
            BindButtons();
            ConfigureDecorativeRaycasts();
            ApplyState();
        }

        private void OnDisable()
        {
            UnbindButtons();
        }

        private void OnDestroy()
        {
            UnbindButtons();
        }

        public void Show()
        {
            ResolveSettingsRoot().SetActive(true);
            ApplyState();
        }

        public void Hide()
        {
            // When settingsRoot is unassigned this deactivates this GameObject. That triggers
            // OnDisable, which drops the button listeners until the object is enabled again.
            ResolveSettingsRoot().SetActive(false);
        }

        public void SetActiveTab(Tab tab)
        {
            // This runs even when tab equals the current tab, so TabChanged is raised on every
            // call. The event fires after ApplyState, so handlers see the new page already active.
            activeTab = tab;
            ApplyState();
            TabChanged?.Invoke(activeTab);
        }

        private void BindButtons()
        {
            BindButton(gameButton, ShowGame);
            BindButton(videoButton, ShowVideo);
            BindButton(crtButton, ShowCRT);
            BindButton(soundButton, ShowSound);
            BindButton(creditsButton, ShowCredits);
            // The close button reuses Hide, so closing from the X follows the same path as a Hide
            // call from other code.
            BindButton(closeButton, Hide);
        }

        private void UnbindButtons()
        {
            UnbindButton(gameButton, ShowGame);
            UnbindButton(videoButton, ShowVideo);
            UnbindButton(crtButton, ShowCRT);
            UnbindButton(soundButton, ShowSound);
            UnbindButton(creditsButton, ShowCredits);
            UnbindButton(closeButton, Hide);
        }

        private void ShowGame()
        {
            SetActiveTab(Tab.Game);
        }

        private void ShowVideo()
        {
            SetActiveTab(Tab.Video);
        }

        private void ShowCRT()
        {
            SetActiveTab(Tab.CRT);
        }

        private void ShowSound()
        {
            SetActiveTab(Tab.Sound);
        }

        private void ShowCredits()
        {
            SetActiveTab(Tab.Credits);
        }

        private void ApplyState()
        {
            // Each target gets a per-tab boolean, so only the page and highlight matching the
            // active tab end up active; unassigned targets are skipped.
            ApplyPanelHeight();
            SetActiveIfAssigned(gamePageRoot, activeTab == Tab.Game);
            SetActiveIfAssigned(videoPageRoot, activeTab == Tab.Video);
            SetActiveIfAssigned(crtPageRoot, activeTab == Tab.CRT);
            SetActiveIfAssigned(soundPageRoot, activeTab == Tab.Sound);
            SetActiveIfAssigned(creditsPageRoot, activeTab == Tab.Credits);

            SetActiveIfAssigned(gameSelectedVisual, activeTab == Tab.Game);
            SetActiveIfAssigned(videoSelectedVisual, activeTab == Tab.Video);
            SetActiveIfAssigned(crtSelectedVisual, activeTab == Tab.CRT);
            SetActiveIfAssigned(soundSelectedVisual, activeTab == Tab.Sound);
            SetActiveIfAssigned(creditsSelectedVisual, activeTab == Tab.Credits);
        }

        private void ApplyPanelHeight()
        {
            RectTransform panelRect = ResolveSettingsPanelRect();
            if (panelRect == null)
            {
                return;
            }

            // For example, switching from Game to Sound shrinks the panel from 890 to 800 along
            // its vertical axis and keeps its current anchors.
            float nextHeight = activeTab == Tab.Game ? GamePanelHeight : DefaultPanelHeight;
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, nextHeight);
        }

        private RectTransform ResolveSettingsPanelRect()
        {
            if (settingsPanelRect != null)
            {
                return settingsPanelRect;
            }

            // Walks upward from the Game page root to the ancestor whose parent is the settings
            // root and treats that ancestor as the panel. If the Game page root is unassigned or
            // not under the settings root, the walk ends at null and no height is applied. An
            // ancestor that is a plain Transform rather than a RectTransform also yields null.
            Transform settingsRootTransform = ResolveSettingsRoot().transform;
            Transform current = gamePageRoot != null ? gamePageRoot.transform : null;
            while (current != null && current.parent != settingsRootTransform)
            {
                current = current.parent;
            }

            settingsPanelRect = current as RectTransform;
            return settingsPanelRect;
        }

        private GameObject ResolveSettingsRoot()
        {
            return settingsRoot != null ? settingsRoot : gameObject;
        }

        private void ConfigureDecorativeRaycasts()
        {
            DisableGraphicRaycasts(gameSelectedVisual);
            DisableGraphicRaycasts(videoSelectedVisual);
            DisableGraphicRaycasts(crtSelectedVisual);
            DisableGraphicRaycasts(soundSelectedVisual);
            DisableGraphicRaycasts(creditsSelectedVisual);
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            // Removing before adding keeps a single listener even though OnEnable can run many
            // times over the component's life.
            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private static void UnbindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(action);
            }
        }

        private static void SetActiveIfAssigned(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            // Passing true includes inactive children, so visuals that are hidden at the moment
            // are configured too. With raycastTarget off, pointer clicks pass through the
            // highlight graphics to whatever lies beneath them.
            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = false;
            }
        }

        public enum Tab
        {
            Game,
            Video,
            CRT,
            Sound,
            Credits
        }
    }
}
