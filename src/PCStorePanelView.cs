using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InternetCafeIdle
{
    /// <summary>
    /// Explicit PC Store panel wrapper that switches between the PC Parts, Ready PCs, and Build subpanels.
    /// </summary>
    /// <remarks>
    /// Wire the tab button click events to the public ShowPCPartsTab, ShowReadyPCsTab, and ShowBuildTab methods. The
    /// matching subpanels use their own button controls and do not require boot wiring when this wrapper is assigned.
    /// </remarks>
    public sealed class PCStorePanelView : MonoBehaviour
    {
        private static readonly string TitleLocalizationKey = "pcstore.panel.title";
        private static readonly string PCPartsTabNameLocalizationKey = "pcstore.panel.tab.pc_parts";
        private static readonly string ReadyPCsTabNameLocalizationKey = "pcstore.panel.tab.ready_pcs";
        private static readonly string BuildTabNameLocalizationKey = "pcstore.panel.tab.build";

        /// <summary>Explicit PC Store tabs view attached to the PCStoreTabs GameObject.</summary>
        [SerializeField, Tooltip("Explicit PC Store tabs view attached to the PCStoreTabs GameObject.")] private PCStoreTabsView tabsView;

        /// <summary>Optional fallback PC Parts page root. Prefer assigning page roots on PCStoreTabsView.</summary>
        [SerializeField, Tooltip("Optional fallback PC Parts page root. Prefer assigning page roots on PCStoreTabsView.")] private GameObject pcPartsPanelRoot;
        /// <summary>Optional PC Parts panel consumer of the shared PC Store target controller. Resolved from PC Parts root when empty.</summary>
        [SerializeField, Tooltip("Optional PC Parts panel consumer of the shared PC Store target controller. Resolved from PC Parts root when empty.")] private PCPartsPanelView pcPartsPanelView;
        /// <summary>Ready PCs panel root shown when the Ready PCs tab is selected.</summary>
        [SerializeField, Tooltip("Ready PCs panel root shown when the Ready PCs tab is selected.")] private GameObject readyPcsPanelRoot;
        /// <summary>Optional Ready PCs panel view. Resolved from Ready PCs root when empty.</summary>
        [SerializeField, Tooltip("Optional Ready PCs panel view. Resolved from Ready PCs root when empty.")] private ReadyPCsPanelView readyPcsPanelView;
        /// <summary>Optional fallback Build page root. Prefer assigning page roots on PCStoreTabsView.</summary>
        [SerializeField, Tooltip("Optional fallback Build page root. Prefer assigning page roots on PCStoreTabsView.")] private GameObject buildPanelRoot;
        /// <summary>Optional Build panel view. Resolved from Build root when empty.</summary>
        [SerializeField, Tooltip("Optional Build panel view. Resolved from Build root when empty.")] private BuildPanelView buildPanelView;
        /// <summary>Optional title label for this panel.</summary>
        [SerializeField, Tooltip("Optional title label for this panel.")] private TMP_Text titleText;
        /// <summary>Optional active tab label for this panel.</summary>
        [SerializeField, Tooltip("Optional active tab label for this panel.")] private TMP_Text activeTabText;
        /// <summary>Shared PC Store target controller used by subpanels that need a selected target slot.</summary>
        [SerializeField, Tooltip("Shared PC Store target controller used by subpanels that need a selected target slot.")] private PCStoreTargetController targetController;
        /// <summary>Generic Select/Switch PC layer used by PC Store target selection.</summary>
        [SerializeField, Tooltip("Generic Select/Switch PC layer used by PC Store target selection.")] private PCStoreSelectSwitchPcLayerView selectSwitchPcLayerView;

        /// <summary>
        /// Ready PCs is the starting tab because it is the only tab that is never locked.
        /// </summary>
        private PCStoreTabsView.Tab activeTab = PCStoreTabsView.Tab.ReadyPCs;
        private readonly List<IDisposable> runtimeSubscriptions = new List<IDisposable>();
        private bool warnedMissingPcPartsRoot;
        private bool warnedMissingReadyPcsRoot;
        private bool warnedMissingBuildRoot;
        private bool tabsViewListenerBound;
        private InternetCafeGameContext subscribedContext;
        private IDisposable languageChangedSubscription;
        private RectTransform mainPanelRect;
        private Canvas mainPanelCanvas;
        private ReadyPCsPanelView subscribedIntroTutorialReadyPcsPanel;

        /// <summary>
        /// Gets the shared target selection controller used by subordinate PC Store panels.
        /// </summary>
        public PCStoreTargetController TargetController
        {
            get
            {
                return targetController;
            }
        }

        /// <summary>
        /// Gets whether the generic Select/Switch PC layer is open.
        /// </summary>
        public bool IsSelectionLayerOpen
        {
            get
            {
                return selectSwitchPcLayerView != null && selectSwitchPcLayerView.IsOpen;
            }
        }

        /// <summary>
        /// Raised when the Ready PCs panel reports a change of its intro tutorial target.
        /// </summary>
        public event Action IntroTutorialTargetChanged;

        private void Awake()
        {
            InitializeTargetSelection();
            BindTabsView();
        }

        private void OnEnable()
        {
            InitializeTargetSelection();
            BindTabsView();
            BindLanguageChangedEvent();
            BindRuntimeEvents();
            Refresh();
        }

        private void Update()
        {
            float scrollY = Input.mouseScrollDelta.y;
            // Approximately filters out zero-delta frames before any of the more costly pointer
            // and occlusion checks run.
            if (Mathf.Approximately(scrollY, 0f) || !CanHandleCategoryScroll())
            {
                return;
            }

            // Wheel up (positive y) steps to the previous category and wheel down to the next one.
            // For example, y = 1.0 gives -1 and y = -0.5 gives +1. Only the sign is used, so one
            // wheel event moves at most one category.
            int direction = scrollY > 0f ? -1 : 1;
            if (activeTab == PCStoreTabsView.Tab.PCParts)
            {
                PCPartsPanelView panelView = ResolvePcPartsPanelView();
                panelView?.TrySelectAdjacentCategory(direction);
                return;
            }

            if (activeTab == PCStoreTabsView.Tab.Build)
            {
                BuildPanelView panelView = ResolveBuildPanelView();
                panelView?.TrySelectAdjacentCategory(direction);
            }
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            ClearRuntimeEvents();
            // The tutorial handler is detached while the panel is disabled. OnEnable reattaches it
            // through InitializeTargetSelection, because the tracked panel is cleared here.
            UnbindIntroTutorialReadyPcsPanel();
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            ClearRuntimeEvents();
            UnbindTabsView();
            UnbindIntroTutorialReadyPcsPanel();
        }

        /// <summary>
        /// Refreshes panel state before opening or after tutorial/game state changes.
        /// </summary>
        public void Refresh()
        {
            BindRuntimeEvents();
            // The sole target is selected before the active subpanel refreshes, so that panel
            // already sees that target when it redraws.
            targetController?.TrySelectSoleAvailableTarget();
            // This first sync takes the tabs view's current tab, so that RefreshTabAvailability
            // checks the tab the player actually sees rather than a stale field value.
            SyncActiveTabFromTabsView();
            RefreshTabAvailability();
            // This second sync is needed because the first one ran before tab availability
            // changed. It re-reads the tabs view after SetTabAvailable and falls back to Ready PCs
            // again if the tab is now locked. Without it, activeTab could disagree with the tabs
            // view's own selection.
            SyncActiveTabFromTabsView();
            SetFallbackTabRoots();
            SetHeaderText();
            RefreshActivePanel();
        }

        /// <summary>
        /// Shows the PC Parts tab.
        /// </summary>
        public void ShowPCPartsTab()
        {
            SetActiveTab(PCStoreTabsView.Tab.PCParts);
        }

        /// <summary>
        /// Shows the Ready PCs tab.
        /// </summary>
        public void ShowReadyPCsTab()
        {
            SetActiveTab(PCStoreTabsView.Tab.ReadyPCs);
        }

        /// <summary>
        /// Shows the Build tab.
        /// </summary>
        public void ShowBuildTab()
        {
            SetActiveTab(PCStoreTabsView.Tab.Build);
        }

        /// <summary>
        /// Closes the Select/Switch PC layer when it owns current navigation.
        /// </summary>
        public bool TryCloseSelectionLayer()
        {
            // This returns true only when the layer was open and is now closed, so the caller can
            // treat the input as handled.
            if (selectSwitchPcLayerView == null || !selectSwitchPcLayerView.IsOpen)
            {
                return false;
            }

            selectSwitchPcLayerView.Close();
            return true;
        }

        /// <summary>
        /// Sets the shared PC Store target before opening another PC Store surface.
        /// </summary>
        /// <param name="slotIndex">Owned slot index to reuse.</param>
        public void SetTargetForStoreEntry(int slotIndex)
        {
            // A negative slot is ignored. Otherwise the shared target changes without switching
            // tabs. Target selection is wired first so the controller already knows the selection
            // layer.
            if (slotIndex < 0)
            {
                return;
            }

            InitializeTargetSelection();
            targetController?.SetTarget(slotIndex);
        }

        /// <summary>
        /// Shows the Ready PCs tab for a specific owned PC target.
        /// </summary>
        /// <param name="slotIndex">Owned slot index to reuse.</param>
        public void ShowReadyPCsForTarget(int slotIndex)
        {
            // A negative slot is ignored before any tab change, so no target is set and Ready PCs
            // is not opened.
            if (slotIndex < 0)
            {
                return;
            }

            InitializeTargetSelection();
            targetController?.SetTarget(slotIndex);
            ShowReadyPCsTab();
        }

        /// <summary>
        /// Shows the PC Parts tab for a specific owned PC target and preselects a component category.
        /// </summary>
        /// <param name="slotIndex">Owned slot index to reuse.</param>
        /// <param name="category">Component category to preselect in the PC Parts list.</param>
        public void ShowPCPartsForTarget(int slotIndex, PcComponentType category)
        {
            InitializeTargetSelection();
            targetController?.SetTarget(slotIndex);
            ShowPCPartsTab();
            // The slot is also passed to the parts panel directly, and the category is applied
            // only after the tab switch has been requested.
            PCPartsPanelView panelView = ResolvePcPartsPanelView();
            if (panelView != null)
            {
                panelView.SetTargetSlotForExternalFlow(slotIndex);
                panelView.SelectCategoryForExternalFlow(category);
            }
        }

        /// <summary>
        /// Gets a cached component icon sprite for an owned target card.
        /// </summary>
        /// <param name="componentId">Component id to resolve.</param>
        /// <param name="icon">Resolved icon sprite, or null when unavailable.</param>
        /// <returns>True when the icon can be reused by the caller.</returns>
        public bool TryGetComponentIcon(string componentId, out Sprite icon)
        {
            PCPartsPanelView partsPanelView = ResolvePcPartsPanelView();
            if (partsPanelView != null)
            {
                return partsPanelView.TryGetComponentIcon(componentId, out icon);
            }

            // When no parts panel resolves, the out value is always null and the result false.
            icon = null;
            return false;
        }

        /// <summary>
        /// Gets the selected PC Parts list row as a UI cursor target.
        /// </summary>
        /// <param name="componentId">Expected selected component id.</param>
        /// <param name="target">Receives the selected row, or null.</param>
        /// <returns>True when the selected component row is active in the list.</returns>
        public bool TryGetSelectedPcPartTarget(string componentId, out RectTransform target)
        {
            // Unlike the tutorial getters, this lookup does not check which tab is active.
            target = null;
            PCPartsPanelView partsPanelView = ResolvePcPartsPanelView();
            return partsPanelView != null && partsPanelView.TryGetSelectedComponentTarget(componentId, out target);
        }

        /// <summary>
        /// Gets the selected part-list row only while PC Parts is active.
        /// </summary>
        /// <param name="componentId">Expected selected component id.</param>
        /// <param name="target">Receives the selected row, or null.</param>
        /// <returns>True when the selected component row is active in the list.</returns>
        public bool TryGetSelectedPcPartPurchaseTutorialTarget(string componentId, out RectTransform target)
        {
            target = null;
            // Tutorial targets are reported only while this panel is enabled and PC Parts is the
            // active tab, so the tutorial never points at a hidden page.
            if (!isActiveAndEnabled || activeTab != PCStoreTabsView.Tab.PCParts)
            {
                return false;
            }

            PCPartsPanelView partsPanelView = ResolvePcPartsPanelView();
            return partsPanelView != null && partsPanelView.TryGetSelectedComponentPurchaseTarget(componentId, out target);
        }

        /// <summary>
        /// Gets the selected part detail summary only while PC Parts is active.
        /// </summary>
        /// <param name="componentId">Expected selected component id.</param>
        /// <param name="target">Receives the detail summary, or null.</param>
        /// <returns>True when the selected component detail is active and open.</returns>
        public bool TryGetSelectedPcPartSummaryTutorialTarget(string componentId, out RectTransform target)
        {
            target = null;
            if (!isActiveAndEnabled || activeTab != PCStoreTabsView.Tab.PCParts)
            {
                return false;
            }

            PCPartsPanelView partsPanelView = ResolvePcPartsPanelView();
            return partsPanelView != null && partsPanelView.TryGetSelectedComponentSummaryTarget(componentId, out target);
        }

        /// <summary>
        /// Gets the selected part detail target-desk control only while PC Parts is active.
        /// </summary>
        /// <param name="componentId">Expected selected component id.</param>
        /// <param name="target">Receives the target-desk control, or null.</param>
        /// <returns>True when the target-desk control is visible, open, and interactable.</returns>
        public bool TryGetSelectedPcPartTargetDeskTutorialTarget(string componentId, out RectTransform target)
        {
            target = null;
            if (!isActiveAndEnabled || activeTab != PCStoreTabsView.Tab.PCParts)
            {
                return false;
            }

            PCPartsPanelView partsPanelView = ResolvePcPartsPanelView();
            return partsPanelView != null && partsPanelView.TryGetSelectedComponentTargetDeskTarget(componentId, out target);
        }

        /// <summary>
        /// Gets whether the Ready PCs tab has a selected packaged starter PC candidate.
        /// </summary>
        public bool HasStarterPcSelection
        {
            get
            {
                // Ready PCs is the only tab the intro leaves open, so the starter PC checks
                // require that tab.
                if (!isActiveAndEnabled || activeTab != PCStoreTabsView.Tab.ReadyPCs)
                {
                    return false;
                }

                ReadyPCsPanelView readyPanelView = ResolveReadyPcsPanelView();
                return readyPanelView != null && readyPanelView.HasStarterPcSelection;
            }
        }

        /// <summary>
        /// Gets the selected Ready PCs card only when that tab is active.
        /// </summary>
        /// <param name="target">Receives the selected card root, or null.</param>
        /// <returns>True when a selected card is opened and active.</returns>
        public bool TryGetStarterPcCardTutorialTarget(out RectTransform target)
        {
            target = null;
            if (!isActiveAndEnabled || activeTab != PCStoreTabsView.Tab.ReadyPCs)
            {
                return false;
            }

            ReadyPCsPanelView readyPanelView = ResolveReadyPcsPanelView();
            return readyPanelView != null && readyPanelView.TryGetStarterPcCardTutorialTarget(out target);
        }

        /// <summary>
        /// Gets the selected Ready PCs purchase button only when that tab is active.
        /// </summary>
        /// <param name="target">Receives the purchase button, or null.</param>
        /// <returns>True when a selected purchase button is opened and active.</returns>
        public bool TryGetStarterPcPurchaseTutorialTarget(out RectTransform target)
        {
            target = null;
            if (!isActiveAndEnabled || activeTab != PCStoreTabsView.Tab.ReadyPCs)
            {
                return false;
            }

            ReadyPCsPanelView readyPanelView = ResolveReadyPcsPanelView();
            return readyPanelView != null && readyPanelView.TryGetStarterPcPurchaseTutorialTarget(out target);
        }

        /// <summary>
        /// Gets the selected Ready PCs target-desk button only when that tab is active.
        /// </summary>
        /// <param name="target">Receives the target-desk button, or null.</param>
        /// <returns>True when the selected starter PC target-desk button is opened and active.</returns>
        public bool TryGetStarterPcTargetDeskTutorialTarget(out RectTransform target)
        {
            target = null;
            if (!isActiveAndEnabled || activeTab != PCStoreTabsView.Tab.ReadyPCs)
            {
                return false;
            }

            ReadyPCsPanelView readyPanelView = ResolveReadyPcsPanelView();
            return readyPanelView != null && readyPanelView.TryGetStarterPcTargetDeskTutorialTarget(out target);
        }

        private void SetActiveTab(PCStoreTabsView.Tab tab)
        {
            if (!IsTabAllowedForIntro(tab))
            {
                tab = PCStoreTabsView.Tab.ReadyPCs;
            }

            // When a tabs view exists, activeTab is not assigned here. It changes only through the
            // TabChanged callback, so the tabs view stays the single source of the selected tab.
            if (tabsView != null)
            {
                tabsView.SetActiveTab(tab);
                return;
            }

            // This applies only without a tabs view. With no Build root, the warning is logged
            // once and activeTab stays unchanged, so Refresh redraws the previous tab.
            if (tab == PCStoreTabsView.Tab.Build && buildPanelRoot == null)
            {
                if (!warnedMissingBuildRoot)
                {
                    Debug.LogWarning("PCStorePanelView cannot open Build tab because no Build panel root is assigned.", this);
                    warnedMissingBuildRoot = true;
                }

                Refresh();
                return;
            }

            activeTab = tab;
            Refresh();
        }

        /// <summary>
        /// This runs only when there is no tabs view. Each missing-root warning is logged once, and
        /// only while its tab is active. A missing Build root is skipped silently here because
        /// SetActiveTab already warns about it.
        /// </summary>
        private void SetFallbackTabRoots()
        {
            if (tabsView != null)
            {
                return;
            }

            bool showPcParts = activeTab == PCStoreTabsView.Tab.PCParts;
            bool showReadyPcs = activeTab == PCStoreTabsView.Tab.ReadyPCs;
            bool showBuild = activeTab == PCStoreTabsView.Tab.Build;
            if (pcPartsPanelRoot != null)
            {
                pcPartsPanelRoot.SetActive(showPcParts);
            }
            else if (showPcParts && !warnedMissingPcPartsRoot)
            {
                warnedMissingPcPartsRoot = true;
                Debug.LogWarning("PCStorePanelView requires a PC Parts panel root reference.", this);
            }

            if (readyPcsPanelRoot != null)
            {
                readyPcsPanelRoot.SetActive(showReadyPcs);
            }
            else if (showReadyPcs && !warnedMissingReadyPcsRoot)
            {
                warnedMissingReadyPcsRoot = true;
                Debug.LogWarning("PCStorePanelView requires a Ready PCs panel root reference.", this);
            }

            SetActiveIfAssigned(buildPanelRoot, showBuild);
        }

        private void SetHeaderText()
        {
            if (titleText != null)
            {
                titleText.text = Loc.Get(TitleLocalizationKey);
            }

            if (activeTabText != null)
            {
                activeTabText.text = GetTabDisplayName(activeTab);
            }
        }

        private void RefreshActivePanel()
        {
            if (activeTab == PCStoreTabsView.Tab.ReadyPCs)
            {
                ReadyPCsPanelView readyPanelView = ResolveReadyPcsPanelView();
                if (readyPanelView != null)
                {
                    readyPanelView.Refresh();
                }
            }

            if (activeTab == PCStoreTabsView.Tab.Build)
            {
                BuildPanelView buildPanelViewComponent = ResolveBuildPanelView();
                if (buildPanelViewComponent != null)
                {
                    buildPanelViewComponent.Refresh();
                }
            }
        }

        private void InitializeTargetSelection()
        {
            // The controller receives the selection layer before any subpanel receives the
            // controller.
            if (targetController != null && selectSwitchPcLayerView != null)
            {
                targetController.SetSelectionLayerView(selectSwitchPcLayerView);
            }

            PCPartsPanelView panelView = ResolvePcPartsPanelView();
            if (panelView != null)
            {
                panelView.SetTargetController(targetController);
            }

            ReadyPCsPanelView readyPanelView = ResolveReadyPcsPanelView();
            if (readyPanelView != null)
            {
                BindIntroTutorialReadyPcsPanel(readyPanelView);
                readyPanelView.SetTargetController(targetController);
            }

            BuildPanelView buildPanelViewComponent = ResolveBuildPanelView();
            if (buildPanelViewComponent != null)
            {
                buildPanelViewComponent.SetTargetController(targetController);
            }
        }

        private void BindTabsView()
        {
            // Awake and OnEnable both call this. The flag keeps TabChanged from being subscribed
            // twice. The listener is removed only in OnDestroy, so activeTab keeps following the
            // tabs view while this panel is disabled.
            if (tabsView == null || tabsViewListenerBound)
            {
                return;
            }

            tabsView.TabChanged += HandleTabsViewChanged;
            tabsViewListenerBound = true;
            SyncActiveTabFromTabsView();
        }

        private void UnbindTabsView()
        {
            if (tabsView != null && tabsViewListenerBound)
            {
                tabsView.TabChanged -= HandleTabsViewChanged;
            }

            // The flag is reset even when tabsView is already gone, so a later BindTabsView can
            // subscribe again.
            tabsViewListenerBound = false;
        }

        private void HandleTabsViewChanged(PCStoreTabsView.Tab tab)
        {
            // A locked tab is routed back through SetActiveTab(ReadyPCs), which calls
            // tabsView.SetActiveTab. Ready PCs is always allowed, so any TabChanged raised by that
            // call is accepted and this cannot recurse more than once.
            if (!IsTabAllowedForIntro(tab))
            {
                SetActiveTab(PCStoreTabsView.Tab.ReadyPCs);
                return;
            }

            // This path updates only the header and the active subpanel. Tab availability and
            // fallback roots are left alone because the tabs view already owns page visibility.
            activeTab = tab;
            SetHeaderText();
            RefreshActivePanel();
        }

        private void SyncActiveTabFromTabsView()
        {
            if (tabsView != null)
            {
                activeTab = tabsView.ActiveTab;
            }

            if (!IsTabAllowedForIntro(activeTab))
            {
                activeTab = PCStoreTabsView.Tab.ReadyPCs;
            }
        }

        private void RefreshTabAvailability()
        {
            bool introTabsAvailable = AreNonReadyTabsAvailableForIntro();
            bool buildUnlocked = IsBuildPanelUnlocked();
            if (tabsView != null)
            {
                // Build stays hidden until research unlocks it. Once visible, it is still
                // unavailable until the first money goal is met. Ready PCs is always available.
                tabsView.SetTabVisible(PCStoreTabsView.Tab.Build, buildUnlocked);
                tabsView.SetTabAvailable(PCStoreTabsView.Tab.ReadyPCs, true);
                tabsView.SetTabAvailable(PCStoreTabsView.Tab.PCParts, introTabsAvailable);
                tabsView.SetTabAvailable(PCStoreTabsView.Tab.Build, introTabsAvailable && buildUnlocked);
            }

            // IsTabAllowed repeats the same checks used for the tab buttons, so activeTab never
            // points at a tab the player could not select.
            if (!IsTabAllowed(activeTab))
            {
                activeTab = PCStoreTabsView.Tab.ReadyPCs;
            }
        }

        private void BindRuntimeEvents()
        {
            // With no live context, old subscriptions are dropped. subscribedContext is reset as a
            // result, so a later context always gets a fresh subscription.
            if (!InternetCafeGameRoot.HasInstance || !InternetCafeGameRoot.Instance.HasContext || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                ClearRuntimeEvents();
                return;
            }

            // Refresh and OnEnable both call this, and Refresh also runs from these event
            // handlers. The identity check keeps repeat calls from adding duplicate subscriptions.
            if (subscribedContext == context)
            {
                return;
            }

            ClearRuntimeEvents();
            subscribedContext = context;
            runtimeSubscriptions.Add(context.Events.Subscribe<IntroProgressionChanged>(_ => Refresh()));
            runtimeSubscriptions.Add(context.Events.Subscribe<CurrentNetworkChanged>(_ => Refresh()));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(_ => Refresh()));
        }

        private void BindLanguageChangedEvent()
        {
            // Any previous subscription is disposed first, so enabling the panel again never
            // leaves two language handlers attached.
            ClearLanguageChangedEvent();

            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => Refresh());
            }
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private void ClearRuntimeEvents()
        {
            for (int index = 0; index < runtimeSubscriptions.Count; index++)
            {
                // Entries are disposed in order. The list is cleared and the stored context is
                // reset afterward, so a later bind starts empty.
                runtimeSubscriptions[index]?.Dispose();
            }

            runtimeSubscriptions.Clear();
            subscribedContext = null;
        }

        private bool CanHandleCategoryScroll()
        {
            if (IsSelectionLayerOpen || IsTextInputFocused())
            {
                return false;
            }

            if (InternetCafeUiRoot.Instance != null && InternetCafeUiRoot.Instance.IsNavigationInputBlocked)
            {
                return false;
            }

            GameObject activePage;
            if (activeTab == PCStoreTabsView.Tab.PCParts)
            {
                activePage = GetPcPartsPageRoot();
            }
            else if (activeTab == PCStoreTabsView.Tab.Build)
            {
                activePage = GetBuildPageRoot();
            }
            else
            {
                return false;
            }

            // Wheel paging needs four things: the page is visible in the hierarchy, the pointer is
            // over the main panel, and no other UI covers that panel. Otherwise a wheel meant for
            // another scroll view would also page categories.
            return activePage != null && activePage.activeInHierarchy && IsPointerInsideMainPanel() && !UiWheelOcclusion.IsPointerCoveredByOtherUi(mainPanelRect);
        }

        private bool IsPointerInsideMainPanel()
        {
            // The router rect and its canvas are looked up lazily and cached. The lookup is
            // retried on each call while no router has been found.
            if (mainPanelRect == null)
            {
                MainPanelRouter mainPanelRouter = GetComponentInParent<MainPanelRouter>();
                mainPanelRect = mainPanelRouter != null ? mainPanelRouter.transform as RectTransform : null;
                mainPanelCanvas = mainPanelRect != null ? mainPanelRect.GetComponentInParent<Canvas>() : null;
            }

            if (mainPanelRect == null)
            {
                return false;
            }

            // Screen Space Overlay canvases need a null camera for the hit test. Other render
            // modes use the canvas world camera.
            Camera eventCamera = mainPanelCanvas != null && mainPanelCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? mainPanelCanvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(mainPanelRect, Input.mousePosition, eventCamera);
        }

        private static bool IsTextInputFocused()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selectedObject = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            // GetComponentInParent also matches children of an input field, such as its text area.
            // While any part of a text field is selected, the wheel is left to it.
            return selectedObject != null && selectedObject.GetComponentInParent<TMP_InputField>() != null;
        }

        /// <summary>
        /// This currently just forwards to IsTabAllowed. The callers use it for tabs picked from
        /// the tabs view or held in activeTab.
        /// </summary>
        private bool IsTabAllowedForIntro(PCStoreTabsView.Tab tab)
        {
            return IsTabAllowed(tab);
        }

        private static bool IsTabAllowed(PCStoreTabsView.Tab tab)
        {
            if (tab == PCStoreTabsView.Tab.ReadyPCs)
            {
                return true;
            }

            if (!AreNonReadyTabsAvailableForIntro())
            {
                return false;
            }

            return tab != PCStoreTabsView.Tab.Build || IsBuildPanelUnlocked();
        }

        /// <summary>
        /// Unlike the intro gate, Build counts as locked whenever the context or research is
        /// missing.
        /// </summary>
        private static bool IsBuildPanelUnlocked()
        {
            return InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                && context != null
                && context.Research != null
                && context.Research.IsBuildPanelUnlocked();
        }

        /// <summary>
        /// Non-Ready tabs are treated as unlocked when there is no game root, context or intro
        /// state. The only intro gate is FirstMoneyGoalCompleted.
        /// </summary>
        private static bool AreNonReadyTabsAvailableForIntro()
        {
            return !InternetCafeGameRoot.HasInstance
                || !InternetCafeGameRoot.Instance.HasContext
                || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                || context == null
                || context.Intro == null
                || context.Intro.State.FirstMoneyGoalCompleted;
        }

        private PCPartsPanelView ResolvePcPartsPanelView()
        {
            if (pcPartsPanelView != null)
            {
                return pcPartsPanelView;
            }

            GameObject partsRoot = GetPcPartsPageRoot();
            if (partsRoot == null)
            {
                return null;
            }

            // The search includes inactive objects because page roots are often hidden when this
            // runs. A found view is cached in the serialized field. A missing root returns null
            // without caching, so the search is retried later.
            pcPartsPanelView = partsRoot.GetComponentInChildren<PCPartsPanelView>(true);
            return pcPartsPanelView;
        }

        internal ReadyPCsPanelView ResolveReadyPcsPanelView()
        {
            if (readyPcsPanelView != null)
            {
                return readyPcsPanelView;
            }

            GameObject readyRoot = GetReadyPCsPageRoot();
            if (readyRoot == null)
            {
                return null;
            }

            readyPcsPanelView = readyRoot.GetComponentInChildren<ReadyPCsPanelView>(true);
            return readyPcsPanelView;
        }

        private void BindIntroTutorialReadyPcsPanel(ReadyPCsPanelView readyPanel)
        {
            // InitializeTargetSelection runs from Awake, OnEnable and several public methods.
            // Rebinding the same panel is a no-op, which keeps the handler from being attached
            // more than once.
            if (subscribedIntroTutorialReadyPcsPanel == readyPanel)
            {
                return;
            }

            UnbindIntroTutorialReadyPcsPanel();
            subscribedIntroTutorialReadyPcsPanel = readyPanel;
            if (subscribedIntroTutorialReadyPcsPanel != null)
            {
                subscribedIntroTutorialReadyPcsPanel.IntroTutorialTargetChanged += HandleIntroTutorialTargetChanged;
            }
        }

        private void UnbindIntroTutorialReadyPcsPanel()
        {
            if (subscribedIntroTutorialReadyPcsPanel != null)
            {
                subscribedIntroTutorialReadyPcsPanel.IntroTutorialTargetChanged -= HandleIntroTutorialTargetChanged;
            }

            subscribedIntroTutorialReadyPcsPanel = null;
        }

        private void HandleIntroTutorialTargetChanged()
        {
            IntroTutorialTargetChanged?.Invoke();
        }

        private BuildPanelView ResolveBuildPanelView()
        {
            if (buildPanelView != null)
            {
                return buildPanelView;
            }

            GameObject buildRoot = GetBuildPageRoot();
            if (buildRoot == null)
            {
                return null;
            }

            buildPanelView = buildRoot.GetComponentInChildren<BuildPanelView>(true);
            return buildPanelView;
        }

        private GameObject GetPcPartsPageRoot()
        {
            // An assigned fallback root on this component takes precedence over the tabs view's
            // page.
            if (pcPartsPanelRoot != null)
            {
                return pcPartsPanelRoot;
            }

            return tabsView != null ? tabsView.PcPartsPage : null;
        }

        private GameObject GetReadyPCsPageRoot()
        {
            if (readyPcsPanelRoot != null)
            {
                return readyPcsPanelRoot;
            }

            return tabsView != null ? tabsView.ReadyPCsPage : null;
        }

        private GameObject GetBuildPageRoot()
        {
            if (buildPanelRoot != null)
            {
                return buildPanelRoot;
            }

            return tabsView != null ? tabsView.BuildPage : null;
        }

        private static void SetActiveIfAssigned(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static string GetTabDisplayName(PCStoreTabsView.Tab tab)
        {
            switch (tab)
            {
                case PCStoreTabsView.Tab.ReadyPCs:
                    return Loc.Get(ReadyPCsTabNameLocalizationKey);
                case PCStoreTabsView.Tab.Build:
                    return Loc.Get(BuildTabNameLocalizationKey);
                // Any tab other than Ready PCs or Build, including PC Parts, gets the PC Parts
                // label.
                default:
                    return Loc.Get(PCPartsTabNameLocalizationKey);
            }
        }
    }
}
