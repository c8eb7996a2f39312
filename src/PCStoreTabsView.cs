/*
 * Switches the PC store between three pages through a tab strip. Each tab has two flags. The
 * visible flag hides or shows the button, page and selected visual; the available flag only turns
 * the button's interactivity on or off. A tab can be opened only when both flags are set, and
 * Build also needs a page root. SetActiveTab, SetTabAvailable and SetTabVisible all end in
 * ApplyState, which redraws everything from the flags and the active tab. When the active tab
 * becomes unusable, a fallback is chosen: Ready PCs first, then PC Parts, then Build.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCStoreTabsView : MonoBehaviour
    {
        public enum Tab
        {
            PCParts = 0,
            ReadyPCs = 1,
            Build = 2
        }

        [SerializeField]
        [Tooltip("Button that opens the PC Parts page.")]
        private Button pcPartsButton;

        [SerializeField]
        [Tooltip("Button that opens the Ready PCs page.")]
        private Button readyPCsButton;

        [SerializeField]
        [Tooltip("Button that opens the Build page when a Build page root is assigned.")]
        private Button buildButton;

        [SerializeField]
        [Tooltip("Selected/pressed visual shown only while PC Parts is active.")]
        private GameObject pcPartsSelectedVisual;

        [SerializeField]
        [Tooltip("Selected/pressed visual shown only while Ready PCs is active.")]
        private GameObject readyPCsSelectedVisual;

        [SerializeField]
        [Tooltip("Selected/pressed visual shown only while Build is active.")]
        private GameObject buildSelectedVisual;

        [SerializeField]
        [Tooltip("PC Parts page root shown by the PC Parts tab.")]
        private GameObject pcPartsPage;

        [SerializeField]
        [Tooltip("Ready PCs page root shown by the Ready PCs tab.")]
        private GameObject readyPCsPage;

        [SerializeField]
        [Tooltip("Build page root shown by the Build tab.")]
        private GameObject buildPage;

        /// <summary>
        /// Starts at the enum's zero value, PCParts, until a tab is set.
        /// </summary>
        private Tab activeTab;
        /// <summary>
        /// Ensures the missing-Build-page warning is logged only once per instance.
        /// </summary>
        private bool warnedMissingBuildPage;
        /// <summary>
        /// Unlike the other flags, this starts false, so the Build tab stays hidden until
        /// SetTabVisible turns it on.
        /// </summary>
        private bool buildVisible;
        private AutoBuilderStoreButtonView autoBuilderButton;
        private bool pcPartsAvailable = true;
        private bool readyPCsAvailable = true;
        private bool buildAvailable = true;
        private bool pcPartsVisible = true;
        private bool readyPCsVisible = true;

        public event Action<Tab> TabChanged;

        public GameObject PcPartsPage
        {
            get { return pcPartsPage; }
        }

        public GameObject ReadyPCsPage
        {
            get { return readyPCsPage; }
        }

        public GameObject BuildPage
        {
            get { return buildPage; }
        }

        public Tab ActiveTab
        {
            get { return activeTab; }
        }

        private void Awake()
        {
            if (pcPartsButton != null)
            {
                // Attaches a localization key to the parts button's label; the search includes
                // inactive children.
                LocalizedTextView.Ensure(pcPartsButton.GetComponentInChildren<TMPro.TMP_Text>(true), "pcstore.tab.components");
            }

            // The stored reference is passed back in and replaced by the result. The view also
            // receives the Ready PCs button and all three buttons.
            autoBuilderButton = AutoBuilderStoreButtonView.Ensure(
                autoBuilderButton,
                readyPCsButton,
                new Button[] { pcPartsButton, readyPCsButton, buildButton });
            BindButtons();
            ConfigureDecorativeRaycasts();
            // Applying the current tab here raises TabChanged, so listeners are told the starting
            // tab.
            SetActiveTab(activeTab);
        }

        private void OnEnable()
        {
            BindButtons();
            ConfigureDecorativeRaycasts();
            SetActiveTab(activeTab);
        }

        private void OnDestroy()
        {
            UnbindButtons();
        }

        public void SetActiveTab(Tab tab)
        {
            // A Build request with no page root logs a warning once, then redraws the current tab
            // without changing it or raising TabChanged.
            if (tab == Tab.Build && buildPage == null)
            {
                if (!warnedMissingBuildPage)
                {
                    warnedMissingBuildPage = true;
                    Debug.LogWarning("PCStoreTabsView cannot open Build tab because no Build page root is assigned.", this);
                }
                ApplyState(activeTab);
                return;
            }

            // An unusable tab is replaced by the fallback order instead of being refused.
            if (!IsTabAvailable(tab))
            {
                tab = ResolveAvailableTab(tab);
            }

            activeTab = tab;
            ApplyState(activeTab);
            // Raised even when the tab did not change, so re-clicking the active tab still
            // notifies listeners.
            TabChanged?.Invoke(activeTab);
        }

        public void SetTabAvailable(Tab tab, bool available)
        {
            switch (tab)
            {
                case Tab.PCParts:
                    pcPartsAvailable = available;
                    break;
                case Tab.ReadyPCs:
                    readyPCsAvailable = available;
                    break;
                case Tab.Build:
                    buildAvailable = available;
                    break;
            }

            // If the flag change made the active tab unusable, the view switches tabs, which also
            // raises TabChanged. Otherwise it only redraws.
            if (!IsTabAvailable(activeTab))
            {
                SetActiveTab(ResolveAvailableTab(activeTab));
                return;
            }

            ApplyState(activeTab);
        }

        public void SetTabVisible(Tab tab, bool visible)
        {
            switch (tab)
            {
                case Tab.PCParts:
                    pcPartsVisible = visible;
                    break;
                case Tab.ReadyPCs:
                    readyPCsVisible = visible;
                    break;
                case Tab.Build:
                    buildVisible = visible;
                    break;
            }

            // Hiding the active tab also makes it unusable, so this leads to the same fallback
            // switch.
            if (!IsTabAvailable(activeTab))
            {
                SetActiveTab(ResolveAvailableTab(activeTab));
                return;
            }

            ApplyState(activeTab);
        }

        private void BindButtons()
        {
            if (pcPartsButton != null)
            {
                pcPartsButton.onClick.RemoveListener(ShowPCParts);
                pcPartsButton.onClick.AddListener(ShowPCParts);
            }

            if (readyPCsButton != null)
            {
                readyPCsButton.onClick.RemoveListener(ShowReadyPCs);
                readyPCsButton.onClick.AddListener(ShowReadyPCs);
            }

            if (buildButton != null)
            {
                buildButton.onClick.RemoveListener(ShowBuild);
                buildButton.onClick.AddListener(ShowBuild);
            }
        }

        private void UnbindButtons()
        {
            if (pcPartsButton != null)
            {
                pcPartsButton.onClick.RemoveListener(ShowPCParts);
            }

            if (readyPCsButton != null)
            {
                readyPCsButton.onClick.RemoveListener(ShowReadyPCs);
            }

            if (buildButton != null)
            {
                buildButton.onClick.RemoveListener(ShowBuild);
            }
        }

        private void ShowPCParts()
        {
            SetActiveTab(Tab.PCParts);
        }

        private void ShowReadyPCs()
        {
            SetActiveTab(Tab.ReadyPCs);
        }

        private void ShowBuild()
        {
            SetActiveTab(Tab.Build);
        }

        private void ApplyState(Tab tab)
        {
            // A page is shown only when it is the active tab and its visible flag is set. The
            // available flag is not checked here.
            SetActiveIfAssigned(pcPartsPage, pcPartsVisible && tab == Tab.PCParts);
            SetActiveIfAssigned(readyPCsPage, readyPCsVisible && tab == Tab.ReadyPCs);
            SetActiveIfAssigned(buildPage, buildVisible && tab == Tab.Build);

            SetActiveIfAssigned(pcPartsSelectedVisual, pcPartsVisible && tab == Tab.PCParts);
            SetActiveIfAssigned(readyPCsSelectedVisual, readyPCsVisible && tab == Tab.ReadyPCs);
            SetActiveIfAssigned(buildSelectedVisual, buildVisible && tab == Tab.Build);

            // The button's GameObject follows only the visible flag, so a visible but unavailable
            // tab still shows its button.
            SetActiveIfAssigned(pcPartsButton != null ? pcPartsButton.gameObject : null, pcPartsVisible);
            SetActiveIfAssigned(readyPCsButton != null ? readyPCsButton.gameObject : null, readyPCsVisible);
            SetActiveIfAssigned(buildButton != null ? buildButton.gameObject : null, buildVisible);

            // Interactivity follows both flags; for Build it also needs a page root, so the Build
            // button is disabled when no page is assigned.
            SetInteractableIfAssigned(pcPartsButton, IsTabAvailable(Tab.PCParts));
            SetInteractableIfAssigned(readyPCsButton, IsTabAvailable(Tab.ReadyPCs));
            SetInteractableIfAssigned(buildButton, IsTabAvailable(Tab.Build));
        }

        private Tab ResolveAvailableTab(Tab preferredTab)
        {
            if (IsTabAvailable(preferredTab))
            {
                return preferredTab;
            }

            // When no tab is available, Build is returned without checking its flags. ApplyState
            // then shows no page if Build is hidden.
            if (IsTabAvailable(Tab.ReadyPCs))
            {
                return Tab.ReadyPCs;
            }

            if (IsTabAvailable(Tab.PCParts))
            {
                return Tab.PCParts;
            }

            return Tab.Build;
        }

        private bool IsTabAvailable(Tab tab)
        {
            switch (tab)
            {
                case Tab.PCParts:
                    return pcPartsVisible && pcPartsAvailable;
                case Tab.ReadyPCs:
                    return readyPCsVisible && readyPCsAvailable;
                case Tab.Build:
                    // Build is the only tab that also needs its page root to be assigned.
                    return buildVisible && buildAvailable && buildPage != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Selected visuals sit over the buttons. Turning off their raycasts lets clicks reach the
        /// buttons beneath.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            DisableGraphicRaycasts(pcPartsSelectedVisual);
            DisableGraphicRaycasts(readyPCsSelectedVisual);
            DisableGraphicRaycasts(buildSelectedVisual);
        }

        private static void SetActiveIfAssigned(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void SetInteractableIfAssigned(Button button, bool interactable)
        {
            if (button != null)
            {
                button.interactable = interactable;
            }
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            // Includes inactive children, so graphics that are hidden now still stop blocking
            // clicks once they are shown.
            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = false;
            }
        }
    }
}
