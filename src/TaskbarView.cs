/*
 * A Unity taskbar that shows one button per main panel, keeps each button hidden until the intro
 * or research state unlocks its panel, and routes button clicks, number-key shortcuts and
 * mouse-wheel scrolling to a MainPanelRouter. It takes its two data sources separately: Bind
 * supplies the router, whose PanelChanged event drives button selection, and BindRuntimeContext
 * supplies the game context, whose events trigger availability, attention and clock refreshes.
 * Subscriptions are made only while the component is active and enabled; OnEnable restores them
 * and OnDisable drops them. RefreshAvailability is the central recompute: it sets router
 * availability, then button visibility, then the clock tray width, then button widths, then
 * attention flashes. The clock tray is sized to the widest text the clock can show, and the panel
 * buttons shrink to fit the room left beside it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace InternetCafeIdle
{
    public sealed class TaskbarView : MonoBehaviour
    {
        /// <summary>
        /// The tooltip text is rebuilt at most once per this many unscaled seconds. A forced
        /// refresh ignores the countdown and restarts it.
        /// </summary>
        private const float PlaytimeTooltipRefreshIntervalSeconds = 1f;
        /// <summary>
        /// Shrunk buttons stop at this width instead of splitting the budget further, so on a very
        /// narrow row the buttons can run past the clock.
        /// </summary>
        private const float MinTaskbarButtonWidth = 120f;
        /// <summary>
        /// Pixels taken off every auto-width button's authored width while clockTrayIconReserve is
        /// positive (see ActiveButtonNarrowing).
        /// </summary>
        private const float TaskbarButtonNarrowing = 5f;

        [SerializeField]
        [Tooltip("Start taskbar button. It remains visible in the taskbar shell.")]
        private TaskbarButtonView startButton;
        [SerializeField]
        [Tooltip("Start menu toggled by the Start taskbar button.")]
        private StartMenuView startMenu;
        [SerializeField]
        [Tooltip("Dashboard taskbar button. Dashboard is available from start.")]
        private TaskbarButtonView dashboardButton;
        [SerializeField]
        [Tooltip("Cafe View taskbar button. It appears after intro or research unlocks the Cafe View panel.")]
        private TaskbarButtonView cafeViewButton;
        [SerializeField]
        [Tooltip("PC Store taskbar button. Opens the PC Parts phase of the store.")]
        private TaskbarButtonView pcStoreButton;
        [SerializeField]
        [Tooltip("Optional legacy locked Defrag button. It is always hidden; the Defrag button below appears once the panel unlocks.")]
        private TaskbarButtonView defragPreviewButton;
        [SerializeField]
        [Tooltip("Defrag taskbar button. It stays hidden until research or the F7 debug key unlocks the Defrag panel.")]
        private TaskbarButtonView defragButton;
        [SerializeField]
        [Tooltip("Licences taskbar button. It stays hidden until the CD Key Ledger research unlocks the Licences panel.")]
        private TaskbarButtonView licencesButton;
        [SerializeField]
        [Tooltip("Optional Canteen taskbar button. It stays hidden until the Staff Room Kettle research opens the Canteen panel.")]
        private TaskbarButtonView canteenPreviewButton;
        [SerializeField]
        [Tooltip("Optional Franchise taskbar button. It stays hidden until the Franchise Binder research opens the Franchise panel.")]
        private TaskbarButtonView franchisePreviewButton;
        [SerializeField]
        [Tooltip("Research taskbar button. It starts locked until future research UI binding reveals it.")]
        private TaskbarButtonView researchButton;
        [SerializeField]
        [Tooltip("Reports taskbar button. It stays hidden until the Registry Editor research unlocks the Reports panel.")]
        private TaskbarButtonView reportsButton;
        [SerializeField]
        [Tooltip("TextMeshPro clock label for the taskbar.")]
        private TMP_Text clockText;

        /// <summary>
        /// Handles returned by context.Events. A non-empty list doubles as the "already subscribed"
        /// flag that SubscribeToRuntimeEventsIfActive checks, so the list must be cleared whenever
        /// its handles are disposed.
        /// </summary>
        private readonly List<IDisposable> runtimeSubscriptions = new List<IDisposable>();
        /// <summary>
        /// Holds pending Research and PC Store attention between events. It is reset only when a
        /// different context is bound, so it survives disable and enable.
        /// </summary>
        private readonly TaskbarAttentionState attentionState = new TaskbarAttentionState();
        /// <summary>
        /// Scratch list rebuilt on every wheel scroll. It holds the reachable panels sorted by
        /// their buttons' sibling order.
        /// </summary>
        private readonly List<PanelId> scrollNavigablePanels = new List<PanelId>();
        /// <summary>
        /// Panels whose buttons were available at the last ConfigureAvailability. Adding a panel to
        /// this set plays that button's attention effect once; removing it lets the effect play
        /// again on the next unlock.
        /// </summary>
        private readonly HashSet<PanelId> visiblePanelButtons = new HashSet<PanelId>();
        /// <summary>
        /// Set by lag-junk events that arrive while Defrag is not the current panel. Cleared when
        /// the router switches to Defrag or a new context is bound.
        /// </summary>
        private bool hasPendingDefragAttention;
        private MainPanelRouter mainPanelRouter;
        private InternetCafeGameContext context;
        /// <summary>
        /// These two flags guard the += on router and start-menu events. Bind and OnEnable can
        /// therefore both call the subscribe methods without attaching a handler twice.
        /// </summary>
        private bool isRouterSubscribed;
        private bool isStartMenuSubscribed;
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Found on, or added to, the clock label by EnsurePlaytimeTooltip on the first refresh
        /// that has a clock label.
        /// </summary>
        private TooltipTriggerView playtimeTooltip;
        private float playtimeTooltipRefreshTimer;
        /// <summary>
        /// taskbarRect and taskbarCanvas are cached on the first pointer check and reused for every
        /// later wheel event.
        /// </summary>
        private RectTransform taskbarRect;
        private Canvas taskbarCanvas;
        /// <summary>
        /// When not null, this text replaces the formatted game time on the clock, and the tray is
        /// sized to at least its width.
        /// </summary>
        private string clockOverride;
        /// <summary>
        /// The authored tray size, tray position and text insets are captured while clockTraySize.x
        /// is not positive, which in practice means the first FitClockTray call that finds a tray.
        /// Every later fit is measured against this baseline, so the tray is never fitted relative
        /// to its already-resized self.
        /// </summary>
        private Vector2 clockTraySize;
        private Vector2 clockTrayPosition;
        private float clockTextLeftInset;
        /// <summary>
        /// Width reserved at the clock's left edge for a tray icon. Zero means no icon, which also
        /// switches off ActiveButtonNarrowing.
        /// </summary>
        private float clockTrayIconReserve;
        private float clockTextHorizontalInset;
        private AutoBuilderTrayIconView autoBuilderTrayIcon;
        /// <summary>
        /// The cached widest clock-text width, where -1 means not yet measured. clockProbeDayKey
        /// records the day key at which it was measured, so a change of day can invalidate it.
        /// </summary>
        private float clockTextWidestWidth = -1f;
        private int clockProbeDayKey = -1;

        // Each button gives up a few pixels once a tray icon claims room beside the clock.
        private float ActiveButtonNarrowing => clockTrayIconReserve > 0f ? TaskbarButtonNarrowing : 0f;

        /// <summary>
        /// The panels that wheel scrolling may visit. The order here only decides which candidate
        /// is tested first, because BuildScrollNavigablePanels re-sorts them by each button's
        /// position in the taskbar.
        /// </summary>
        private static readonly PanelId[] PanelScrollCandidates =
        {
            PanelId.Dashboard,
            PanelId.CafeView,
            PanelId.PCStore,
            PanelId.Licences,
            PanelId.Research,
            PanelId.Defrag,
            PanelId.Canteen,
            PanelId.Franchise,
            PanelId.Reports
        };

        /// <summary>
        /// Raised from HandleStartMenuVisibilityChanged only when the start menu becomes visible,
        /// not when it hides.
        /// </summary>
        public event Action StartMenuOpened;

        public bool IsStartMenuOrWindowVisible => startMenu != null && startMenu.IsMenuOrWindowVisible;

        public bool IsAutoBuilderWindowVisible => startMenu != null && startMenu.IsAutoBuilderWindowVisible;

        /// <summary>
        /// Forwards to the start menu. Without a start menu reference the call does nothing.
        /// </summary>
        public void ToggleAutoBuilderWindow()
        {
            if (startMenu != null)
            {
                startMenu.ToggleAutoBuilderWindow();
            }
        }

        /// <summary>
        /// Old router handlers and button listeners are removed before the new router is stored,
        /// because UnsubscribeFromRouter detaches from whatever is in mainPanelRouter and rebinding
        /// must not stack click listeners. Availability is refreshed only after the field is set,
        /// so SetPanelAvailable reaches the new router. With a null router, buttons get no click
        /// listeners, panel highlights are cleared, and every attention flash turns off because
        /// CanShowPanelAttention needs a router.
        /// </summary>
        public void Bind(MainPanelRouter router)
        {
            BindLanguageChangedEvent();
            UnsubscribeFromRouter();
            RemoveManagedButtonListeners();

            mainPanelRouter = router;
            RefreshAvailability();
            SubscribeToStartMenu();

            if (mainPanelRouter == null)
            {
                ClearSelection();
                RefreshAttentionStates();
                return;
            }

            AddManagedButtonListeners();
            SubscribeToRouter();
            // PanelChanged reports only later switches, so the current panel is highlighted here
            // by hand.
            ApplyPanelSelection(mainPanelRouter.CurrentPanelId);
            RefreshAttentionStates();
        }

        public void SetClockText(string text)
        {
            if (clockText != null)
            {
                // A null text is shown as an empty label rather than passed to TextMeshPro.
                clockText.text = text ?? string.Empty;
            }
        }

        // Called when a tray icon shows or hides, so the clock makes room for, or gives back, its
        // strip. An unchanged width leaves the layout alone.
        public void SetClockTrayIconReserve(float reserve)
        {
            // Negative reserves count as zero. Passing the same width again (for example 24 then
            // 24) returns before any layout work.
            reserve = Mathf.Max(0f, reserve);
            if (Mathf.Approximately(reserve, clockTrayIconReserve))
            {
                return;
            }

            clockTrayIconReserve = reserve;
            FitClockTray(clockOverride);

            // The tray sits in the same row as the buttons, so they are fitted again once it has
            // been resized.
            FitTaskbarButtons();
        }

        /// <summary>
        /// When the same context is bound again, the attention state is kept and handlers are only
        /// re-subscribed if the list is empty, such as after a disable. A different context first
        /// disposes the old event handles and resets attention, so flags raised for one game never
        /// show up in another. Subscriptions are deferred to OnEnable if the component is currently
        /// inactive.
        /// </summary>
        public void BindRuntimeContext(InternetCafeGameContext runtimeContext)
        {
            BindLanguageChangedEvent();
            if (ReferenceEquals(context, runtimeContext))
            {
                SubscribeToRuntimeEventsIfActive();
                RefreshClockText();
                RefreshPlaytimeTooltip(force: true);
                RefreshAvailability();
                return;
            }

            ClearRuntimeSubscriptions();
            context = runtimeContext;
            attentionState.Reset();
            hasPendingDefragAttention = false;
            SubscribeToRuntimeEventsIfActive();
            RefreshClockText();
            RefreshPlaytimeTooltip(force: true);
            RefreshAvailability();
        }

        public bool TryGetPanelButtonTarget(PanelId panelId, out RectTransform target)
        {
            // Returns false when the panel has no button, or when its button is inactive in the
            // hierarchy.
            return TryGetButtonTarget(GetPanelButtonView(panelId), out target);
        }

        public bool TryGetStartButtonTarget(out RectTransform target)
        {
            return TryGetButtonTarget(startButton, out target);
        }

        /// <summary>
        /// Prefers the inner Button's RectTransform and falls back to the view's own transform. The
        /// result is false, with target null, when the view is missing or inactive, so callers can
        /// point at a button only when it can actually be seen.
        /// </summary>
        private static bool TryGetButtonTarget(TaskbarButtonView buttonView, out RectTransform target)
        {
            target = null;
            if (buttonView == null || !buttonView.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (buttonView.Button != null &&
                buttonView.Button.gameObject.activeInHierarchy)
            {
                target = buttonView.Button.transform as RectTransform;
            }

            if (target == null)
            {
                target = buttonView.transform as RectTransform;
            }

            return target != null &&
                   target.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Re-establishes every subscription that OnDisable dropped. The router subscription
        /// succeeds only if Bind has already stored a router. Clock, tooltip and availability are
        /// refreshed because any events raised while disabled were missed.
        /// </summary>
        private void OnEnable()
        {
            BindLanguageChangedEvent();
            SubscribeToRouter();
            SubscribeToStartMenu();
            SubscribeToRuntimeEventsIfActive();
            RefreshClockText();
            RefreshPlaytimeTooltip(force: true);
            RefreshAvailability();
        }

        private void Update()
        {
            // The tooltip countdown runs before the early returns, so playtime keeps updating
            // while input is blocked or no router is bound.
            RefreshPlaytimeTooltip();

            // Shortcuts and the wheel are ignored without a router, while a TMP input field or one
            // of its children is selected (so typed digits do not switch panels), and while the UI
            // root blocks navigation.
            if (mainPanelRouter == null ||
                IsTextInputFocused() ||
                (InternetCafeUiRoot.Instance != null && InternetCafeUiRoot.Instance.IsNavigationInputBlocked))
            {
                return;
            }

            // The else-if chain switches at most one panel per frame. The top-row digit and the
            // keypad digit both count. Licences, Reports, Canteen and Franchise have no key.
            if (IsShortcutPressed(KeyCode.Alpha1, KeyCode.Keypad1))
            {
                TryShowPanelShortcut(PanelId.Dashboard);
            }
            else if (IsShortcutPressed(KeyCode.Alpha2, KeyCode.Keypad2))
            {
                TryShowPanelShortcut(PanelId.CafeView);
            }
            else if (IsShortcutPressed(KeyCode.Alpha3, KeyCode.Keypad3))
            {
                TryShowPanelShortcut(PanelId.PCStore);
            }
            else if (IsShortcutPressed(KeyCode.Alpha4, KeyCode.Keypad4))
            {
                TryShowPanelShortcut(PanelId.Research);
            }
            else if (IsShortcutPressed(KeyCode.Alpha5, KeyCode.Keypad5))
            {
                TryShowPanelShortcut(PanelId.Defrag);
            }

            // Wheel handling still runs in a frame where a shortcut fired; the wheel then steps
            // from the panel the shortcut just selected.
            TryHandlePanelScroll();
        }

        /// <summary>
        /// Click listeners are kept here and are only removed in OnDestroy and Bind. The four
        /// button flashes are turned off, but the pending flags in attentionState and
        /// hasPendingDefragAttention remain, so the refresh in OnEnable can show them again.
        /// </summary>
        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            UnsubscribeFromRouter();
            UnsubscribeFromStartMenu();
            ClearRuntimeSubscriptions();
            SetPanelAttention(PanelId.CafeView, false);
            SetPanelAttention(PanelId.Research, false);
            SetPanelAttention(PanelId.PCStore, false);
            SetPanelAttention(PanelId.Defrag, false);
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            UnsubscribeFromRouter();
            UnsubscribeFromStartMenu();
            ClearRuntimeSubscriptions();
            RemoveManagedButtonListeners();
        }

        /// <summary>
        /// Research needs both the intro flag and a revealed research panel. Cafe View unlocks
        /// through the intro or a research modifier. Dashboard and PC Store are always available.
        /// The router is updated first because ConfigureAvailability reads availability back from
        /// it. Without a router, only the Start, Dashboard and PC Store buttons end up visible.
        /// </summary>
        public void RefreshAvailability()
        {
            bool researchUnlocked = context != null &&
                                    context.Intro != null &&
                                    context.Intro.State.ResearchUnlocked &&
                                    context.Research != null &&
                                    context.Research.IsResearchPanelRevealed();
            bool cafeViewUnlocked = IsTaskbarPanelUnlocked("CafeView");

            if (mainPanelRouter != null)
            {
                mainPanelRouter.SetPanelAvailable(PanelId.Dashboard, true);
                mainPanelRouter.SetPanelAvailable(PanelId.CafeView, cafeViewUnlocked);
                mainPanelRouter.SetPanelAvailable(PanelId.PCStore, true);
                mainPanelRouter.SetPanelAvailable(PanelId.Licences, IsLicencesPanelUnlocked());
                mainPanelRouter.SetPanelAvailable(PanelId.Research, researchUnlocked);
                mainPanelRouter.SetPanelAvailable(PanelId.Defrag, IsDefragPanelUnlocked());
                mainPanelRouter.SetPanelAvailable(PanelId.Reports, IsReportsPanelUnlocked());
                mainPanelRouter.SetPanelAvailable(PanelId.Canteen, IsCanteenPanelUnlocked());
                mainPanelRouter.SetPanelAvailable(PanelId.Franchise, IsFranchisePanelUnlocked());
            }

            // The returned icon is stored so the next refresh passes it back in rather than
            // starting from nothing.
            autoBuilderTrayIcon = AutoBuilderTrayIconView.Ensure(autoBuilderTrayIcon, this, clockText);
            ConfigureAvailability();
            FitClockTray(clockOverride);
            FitTaskbarButtons();
            RefreshAttentionStates();
        }

        /// <summary>
        /// Fitting only runs when the clock tray is a direct child of the same
        /// HorizontalLayoutGroup row as the Dashboard button; otherwise button widths are left
        /// alone. The first pass sums what the row must keep for non-button children and spacing,
        /// and what the buttons would like. The second pass writes each button's width.
        /// </summary>
        private void FitTaskbarButtons()
        {
            float narrowing = ActiveButtonNarrowing;

            RectTransform row = dashboardButton != null
                ? dashboardButton.transform.parent as RectTransform
                : null;
            RectTransform clockTray = clockText != null
                ? clockText.transform.parent as RectTransform
                : null;
            HorizontalLayoutGroup layout = row != null ? row.GetComponent<HorizontalLayoutGroup>() : null;
            if (layout == null || clockTray == null || clockTray.parent != row)
            {
                return;
            }

            float layoutWidth = 0f;
            float autoWidthBudget = 0f;
            int spacingGapCount = 0;
            int autoWidthButtonCount = 0;
            for (int index = 0; index < row.childCount; index++)
            {
                RectTransform child = row.GetChild(index) as RectTransform;
                // Inactive children and children that ignore layout take no width and add no
                // spacing gap.
                if (child == null || !child.gameObject.activeSelf)
                {
                    continue;
                }
                LayoutElement childLayout = child.GetComponent<LayoutElement>();
                if (childLayout != null && childLayout.ignoreLayout)
                {
                    continue;
                }
                spacingGapCount++;

                TaskbarButtonView buttonView = child.GetComponent<TaskbarButtonView>();
                // The Start button and the clock keep their own width.
                if (buttonView != null && buttonView != startButton)
                {
                    autoWidthButtonCount++;
                    autoWidthBudget += buttonView.AuthoredWidth - narrowing;
                }
                else
                {
                    // The Start button and any child without a TaskbarButtonView are counted at
                    // their current sizeDelta width.
                    layoutWidth += child.sizeDelta.x;
                }
            }

            // Room between the row's left padding and the clock, after the fixed-width children
            // and the spacing between all laid-out children.
            float budget = clockTray.localPosition.x +
                           clockTray.rect.xMin -
                           layout.spacing -
                           (row.rect.xMin + layout.padding.left) -
                           layoutWidth -
                           layout.spacing * Mathf.Max(0, spacingGapCount - 1);

            // Share the budget evenly only when the authored widths do not fit, never going below
            // the minimum button width.
            float autoWidth = autoWidthButtonCount > 0 && autoWidthBudget > budget
                ? Mathf.Max(MinTaskbarButtonWidth, Mathf.Floor(budget / autoWidthButtonCount))
                : float.MaxValue;
            // Example: the clock's left edge is at 300, the inner left edge is at -400, spacing is
            // 4, fixed widths total 180, and 6 children give 5 gaps, so budget = 300-4+400-180-20
            // = 496. Four buttons authored at 150 want 600, so autoWidth = max(120, floor(496/4))
            // = 124, and each button gets min(124, 150) = 124.
            for (int index = 0; index < row.childCount; index++)
            {
                TaskbarButtonView buttonView = row.GetChild(index).GetComponent<TaskbarButtonView>();
                // This pass also sets widths on inactive buttons. When the authored widths already
                // fit, autoWidth is float.MaxValue, and each button simply gets its authored width
                // minus the narrowing.
                if (buttonView != null && buttonView != startButton)
                {
                    buttonView.SetLayoutWidth(Mathf.Min(autoWidth, buttonView.AuthoredWidth - narrowing));
                }
            }

            // Queues a layout rebuild so the layout group applies the new widths on its next pass.
            LayoutRebuilder.MarkLayoutForRebuild(row);
        }

        /// <summary>
        /// Canteen and Franchise are resolved by object name if their fields are empty. The Defrag
        /// preview button gets no click handler.
        /// </summary>
        private void AddManagedButtonListeners()
        {
            AddButtonListener(startButton, ToggleStartMenu);
            AddButtonListener(dashboardButton, ShowDashboardPanel);
            AddButtonListener(cafeViewButton, ShowCafeViewPanel);
            AddButtonListener(pcStoreButton, ShowPcStorePanel);
            AddButtonListener(researchButton, ShowResearchPanel);
            AddButtonListener(defragButton, ShowDefragPanel);
            AddButtonListener(licencesButton, ShowLicencesPanel);
            AddButtonListener(reportsButton, ShowReportsPanel);
            AddButtonListener(ResolvePreviewButton(ref canteenPreviewButton, "CanteenButton", "CanteenButtonLocked"), ShowCanteenPanel);
            AddButtonListener(ResolvePreviewButton(ref franchisePreviewButton, "FranchiseButton", "FranchiseButtonLocked"), ShowFranchisePanel);
        }

        /// <summary>
        /// Clears managed listeners from every button field, including the preview fields, so a
        /// rebind starts from a clean set.
        /// </summary>
        private void RemoveManagedButtonListeners()
        {
            RemoveButtonListeners(startButton);
            RemoveButtonListeners(dashboardButton);
            RemoveButtonListeners(cafeViewButton);
            RemoveButtonListeners(pcStoreButton);
            RemoveButtonListeners(defragPreviewButton);
            RemoveButtonListeners(defragButton);
            RemoveButtonListeners(licencesButton);
            RemoveButtonListeners(canteenPreviewButton);
            RemoveButtonListeners(franchisePreviewButton);
            RemoveButtonListeners(researchButton);
            RemoveButtonListeners(reportsButton);
        }

        /// <summary>
        /// Button visibility comes from the router's answers, not from the unlock checks, which
        /// makes the router the single source of truth. With no router, Dashboard and PC Store
        /// default to shown and everything else to hidden.
        /// </summary>
        private void ConfigureAvailability()
        {
            SetButtonAvailable(startButton, true);
            ConfigurePanelAvailability(
                dashboardButton,
                PanelId.Dashboard,
                mainPanelRouter == null || mainPanelRouter.IsPanelAvailable(PanelId.Dashboard));
            ConfigurePanelAvailability(
                cafeViewButton,
                PanelId.CafeView,
                mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.CafeView));
            ConfigurePanelAvailability(
                pcStoreButton,
                PanelId.PCStore,
                mainPanelRouter == null || mainPanelRouter.IsPanelAvailable(PanelId.PCStore));
            bool defragAvailable = mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Defrag);
            ConfigurePanelAvailability(defragButton, PanelId.Defrag, defragAvailable);
            // The preview is hidden only when it is a separate object. If the name search lands on
            // defragButton itself, that button is handled by the ConfigurePanelAvailability call
            // above.
            TaskbarButtonView resolvedDefragPreview = ResolvePreviewButton(ref defragPreviewButton, "DefragButton", "DefragButtonLocked");
            if (resolvedDefragPreview != null && resolvedDefragPreview != defragButton)
            {
                SetButtonAvailable(resolvedDefragPreview, false);
            }
            ConfigurePanelAvailability(
                licencesButton,
                PanelId.Licences,
                mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Licences));
            TaskbarButtonView canteenButton = ResolvePreviewButton(ref canteenPreviewButton, "CanteenButton", "CanteenButtonLocked");
            ConfigurePanelAvailability(
                canteenButton,
                PanelId.Canteen,
                mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Canteen));
            TaskbarButtonView franchiseButton = ResolvePreviewButton(ref franchisePreviewButton, "FranchiseButton", "FranchiseButtonLocked");
            ConfigurePanelAvailability(
                franchiseButton,
                PanelId.Franchise,
                mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Franchise));
            ConfigurePanelAvailability(
                researchButton,
                PanelId.Research,
                mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Research));
            ConfigurePanelAvailability(
                reportsButton,
                PanelId.Reports,
                mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Reports));
        }

        /// <summary>
        /// Attention is acknowledged before the refresh, so opening a panel clears its own flash in
        /// the same step.
        /// </summary>
        private void HandlePanelChanged(PanelId panelId)
        {
            AcknowledgePanelAttention(panelId);
            ApplyPanelSelection(panelId);
            RefreshAttentionStates();
        }

        /// <summary>
        /// Each panel button is highlighted only when its panel is the given one. The Start button
        /// follows the start menu's visibility instead of the panel.
        /// </summary>
        private void ApplyPanelSelection(PanelId panelId)
        {
            SetButtonSelected(dashboardButton, panelId == PanelId.Dashboard);
            SetButtonSelected(cafeViewButton, panelId == PanelId.CafeView);
            SetButtonSelected(pcStoreButton, panelId == PanelId.PCStore);
            SetButtonSelected(licencesButton, panelId == PanelId.Licences);
            SetButtonSelected(researchButton, panelId == PanelId.Research);
            SetButtonSelected(defragButton, panelId == PanelId.Defrag);
            SetButtonSelected(reportsButton, panelId == PanelId.Reports);
            SetButtonSelected(canteenPreviewButton, panelId == PanelId.Canteen);
            SetButtonSelected(franchisePreviewButton, panelId == PanelId.Franchise);
            SetButtonSelected(startButton, startMenu != null && startMenu.IsVisible);
        }

        /// <summary>
        /// Passes -1 cast to PanelId so no panel button matches. The Start button still follows the
        /// menu.
        /// </summary>
        private void ClearSelection()
        {
            ApplyPanelSelection((PanelId)(-1));
        }

        /// <summary>
        /// Escape goes to the start menu first, which may close an open menu or window. When it
        /// consumes nothing, the start menu is shown, so the method reports true whenever a start
        /// menu exists.
        /// </summary>
        public bool TryHandleEscape()
        {
            if (startMenu == null)
            {
                Debug.LogWarning("TaskbarView requires a StartMenuView reference.", this);
                return false;
            }

            if (startMenu.TryHandleEscape())
            {
                return true;
            }

            startMenu.Show();
            return true;
        }

        private void ToggleStartMenu()
        {
            if (startMenu == null)
            {
                Debug.LogWarning("TaskbarView requires a StartMenuView reference.", this);
                return;
            }

            startMenu.Toggle();
        }

        /// <summary>
        /// Dashboard, Cafe View and PC Store clicks go straight to ShowPanel with no availability
        /// check.
        /// </summary>
        private void ShowDashboardPanel()
        {
            ShowPanel(PanelId.Dashboard);
        }

        private void ShowCafeViewPanel()
        {
            ShowPanel(PanelId.CafeView);
        }

        private void ShowPcStorePanel()
        {
            ShowPanel(PanelId.PCStore);
        }

        /// <summary>
        /// The remaining handlers check availability first. A click on a visible button whose panel
        /// the router does not list as available does nothing, and the start menu stays open.
        /// </summary>
        private void ShowLicencesPanel()
        {
            if (mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Licences))
            {
                ShowPanel(PanelId.Licences);
            }
        }

        private void ShowResearchPanel()
        {
            if (mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Research))
            {
                ShowPanel(PanelId.Research);
            }
        }

        private void ShowDefragPanel()
        {
            if (mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Defrag))
            {
                ShowPanel(PanelId.Defrag);
            }
        }

        private void ShowReportsPanel()
        {
            if (mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Reports))
            {
                ShowPanel(PanelId.Reports);
            }
        }

        private void ShowCanteenPanel()
        {
            if (mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Canteen))
            {
                ShowPanel(PanelId.Canteen);
            }
        }

        private void ShowFranchisePanel()
        {
            if (mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(PanelId.Franchise))
            {
                ShowPanel(PanelId.Franchise);
            }
        }

        /// <summary>
        /// Events that can change what is unlocked call RefreshAvailability, which also refreshes
        /// attention. GameTimeAdvanced only redraws the clock. Choice and discovery events update
        /// attention without a full refresh.
        /// </summary>
        private void SubscribeToRuntimeEvents()
        {
            if (context == null)
            {
                return;
            }

            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchPanelRevealed>(_ => RefreshAvailability()));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchCompleted>(HandleResearchCompleted));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchChoiceSelected>(HandleResearchChoiceSelected));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchDiscovered>(HandleResearchDiscovered));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(HandleResearchEffectsChanged));
            runtimeSubscriptions.Add(context.Events.Subscribe<IntroProgressionChanged>(_ => RefreshAvailability()));
            runtimeSubscriptions.Add(context.Events.Subscribe<DefragUnlockedForDebug>(_ => RefreshAvailability()));
            // The event's own time is used, so the clock shows the advanced value without reading
            // context.Clock again.
            runtimeSubscriptions.Add(context.Events.Subscribe<GameTimeAdvanced>(advanced => RefreshClockText(advanced.NewTime)));
            runtimeSubscriptions.Add(context.Events.Subscribe<DefragLagJunkAdded>(HandleDefragLagJunkAdded));
        }

        /// <summary>
        /// Subscribes only while active and enabled, and only when the list is empty. A call made
        /// while disabled is picked up later by OnEnable.
        /// </summary>
        private void SubscribeToRuntimeEventsIfActive()
        {
            if (!isActiveAndEnabled || runtimeSubscriptions.Count > 0)
            {
                return;
            }

            SubscribeToRuntimeEvents();
        }

        /// <summary>
        /// Null handles are skipped. The list is always emptied, so the next subscribe call is not
        /// blocked.
        /// </summary>
        private void ClearRuntimeSubscriptions()
        {
            for (int index = 0; index < runtimeSubscriptions.Count; index++)
            {
                runtimeSubscriptions[index]?.Dispose();
            }

            runtimeSubscriptions.Clear();
        }

        private void SubscribeToRouter()
        {
            if (!isActiveAndEnabled || mainPanelRouter == null || isRouterSubscribed)
            {
                return;
            }

            mainPanelRouter.PanelChanged += HandlePanelChanged;
            isRouterSubscribed = true;
        }

        /// <summary>
        /// The flag is cleared even when the router is null, so a later SubscribeToRouter is never
        /// wrongly skipped.
        /// </summary>
        private void UnsubscribeFromRouter()
        {
            if (mainPanelRouter != null && isRouterSubscribed)
            {
                mainPanelRouter.PanelChanged -= HandlePanelChanged;
            }

            isRouterSubscribed = false;
        }

        private void SubscribeToStartMenu()
        {
            if (!isActiveAndEnabled || startMenu == null || isStartMenuSubscribed)
            {
                return;
            }

            startMenu.VisibilityChanged += HandleStartMenuVisibilityChanged;
            isStartMenuSubscribed = true;
        }

        private void UnsubscribeFromStartMenu()
        {
            if (startMenu != null && isStartMenuSubscribed)
            {
                startMenu.VisibilityChanged -= HandleStartMenuVisibilityChanged;
            }

            isStartMenuSubscribed = false;
        }

        /// <summary>
        /// The Start button's highlight tracks the menu in both directions, but StartMenuOpened
        /// fires only on show.
        /// </summary>
        private void HandleStartMenuVisibilityChanged(bool visible)
        {
            SetButtonSelected(startButton, visible);
            if (visible)
            {
                StartMenuOpened?.Invoke();
            }
        }

        /// <summary>
        /// The start menu is hidden first, so choosing a panel from the taskbar also closes the
        /// menu. The router decides what showing the panel means.
        /// </summary>
        private void ShowPanel(PanelId panelId)
        {
            if (startMenu != null)
            {
                startMenu.Hide();
            }

            if (mainPanelRouter != null)
            {
                mainPanelRouter.ShowPanel(panelId);
            }
        }

        /// <summary>
        /// Relies on Update's guard for a non-null router. A shortcut for an unavailable panel is
        /// dropped without hiding the start menu.
        /// </summary>
        private void TryShowPanelShortcut(PanelId panelId)
        {
            if (!mainPanelRouter.IsPanelAvailable(panelId))
            {
                return;
            }

            ShowPanel(panelId);
        }

        /// <summary>
        /// The wheel is ignored when it has not moved, when the pointer is outside the taskbar or
        /// covered by other UI, or when navigation is blocked. It needs at least two reachable
        /// panels, and it does nothing when the current panel is not among them, for example while
        /// an unavailable panel is showing.
        /// </summary>
        private void TryHandlePanelScroll()
        {
            float scrollDeltaY = Input.mouseScrollDelta.y;
            if (Mathf.Approximately(scrollDeltaY, 0f) ||
                !IsPointerInsideTaskbar() ||
                (InternetCafeUiRoot.Instance != null && InternetCafeUiRoot.Instance.IsNavigationInputBlocked) ||
                UiWheelOcclusion.IsPointerCoveredByOtherUi(transform))
            {
                return;
            }

            BuildScrollNavigablePanels();
            if (scrollNavigablePanels.Count <= 1)
            {
                return;
            }

            int currentIndex = scrollNavigablePanels.IndexOf(mainPanelRouter.CurrentPanelId);
            if (currentIndex < 0)
            {
                return;
            }

            // Wheel up moves to the panel behind in the taskbar (the ones to the left), and the
            // candidates are in taskbar order, so "behind" is the previous index. The lists wrap,
            // because a user scrolling the panel list expects to pass "Reports" and come back to
            // "Dashboard" rather than have the wheel die at either end.
            int direction = scrollDeltaY > 0f ? -1 : 1;
            // Example: the list is Dashboard, Cafe View, PC Store and the current index is 0.
            // Wheel up gives direction -1, so (0-1+3)%3 = 2, which selects PC Store. Adding Count
            // before the modulo keeps the index from going negative.
            int nextIndex = (currentIndex + direction + scrollNavigablePanels.Count) % scrollNavigablePanels.Count;
            ShowPanel(scrollNavigablePanels[nextIndex]);
        }

        /// <summary>
        /// Builds the list by insertion sort on sibling index. Example: Dashboard at sibling 1 goes
        /// in first, Cafe View at sibling 3 is appended, and PC Store at sibling 2 is inserted
        /// before Cafe View because 2 &lt; 3.
        /// </summary>
        private void BuildScrollNavigablePanels()
        {
            scrollNavigablePanels.Clear();
            for (int index = 0; index < PanelScrollCandidates.Length; index++)
            {
                PanelId panelId = PanelScrollCandidates[index];
                TaskbarButtonView buttonView = GetPanelButtonView(panelId);
                Button button = buttonView != null ? buttonView.Button : null;
                // A panel is reachable only when its button is shown in the hierarchy, enabled and
                // interactable, and the router lists the panel as available.
                if (buttonView == null ||
                    !buttonView.gameObject.activeInHierarchy ||
                    button == null ||
                    !button.isActiveAndEnabled ||
                    !button.IsInteractable() ||
                    mainPanelRouter.IsPanelAvailable(panelId) == false)
                {
                    continue;
                }

                // Insert in taskbar order rather than candidate order, so the next/previous panel
                // is the one the user sees, regardless of how the panels unlocked.
                int siblingIndex = buttonView.transform.GetSiblingIndex();
                int insertAt = scrollNavigablePanels.Count;
                for (int placed = 0; placed < scrollNavigablePanels.Count; placed++)
                {
                    TaskbarButtonView placedView = GetPanelButtonView(scrollNavigablePanels[placed]);
                    if (placedView != null && siblingIndex < placedView.transform.GetSiblingIndex())
                    {
                        insertAt = placed;
                        break;
                    }
                }

                scrollNavigablePanels.Insert(insertAt, panelId);
            }
        }

        /// <summary>
        /// The rect and canvas are looked up once and cached. Screen-space overlay canvases need a
        /// null camera for the hit test; other render modes use the canvas's world camera.
        /// </summary>
        private bool IsPointerInsideTaskbar()
        {
            if (taskbarRect == null)
            {
                taskbarRect = transform as RectTransform;
                taskbarCanvas = taskbarRect != null ? taskbarRect.GetComponentInParent<Canvas>() : null;
            }

            if (taskbarRect == null)
            {
                return false;
            }

            Camera eventCamera = taskbarCanvas != null && taskbarCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? taskbarCanvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(taskbarRect, Input.mousePosition, eventCamera);
        }

        private static bool IsShortcutPressed(KeyCode alphaKey, KeyCode keypadKey)
        {
            return Input.GetKeyDown(alphaKey) || Input.GetKeyDown(keypadKey);
        }

        /// <summary>
        /// Any selected object that is, or sits inside, a TMP_InputField counts as typing.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selectedObject = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            return selectedObject != null && selectedObject.GetComponentInParent<TMP_InputField>() != null;
        }

        /// <summary>
        /// Resolves attention for the finished research. The store check then uses the definition's
        /// own or stored choice, since the choice id is empty. RefreshAvailability also refreshes
        /// attention, so newly unlocked buttons can flash straight away.
        /// </summary>
        private void HandleResearchCompleted(ResearchCompleted completed)
        {
            attentionState.ResolveResearch(completed.ResearchId);
            MarkPcStoreAttentionIfResearchChangesStore(completed.ResearchId, string.Empty);
            RefreshAvailability();
        }

        /// <summary>
        /// Whether Research is the current panel is passed on, so attentionState can decide whether
        /// the discovery needs a flash.
        /// </summary>
        private void HandleResearchDiscovered(ResearchDiscovered discovered)
        {
            attentionState.NotifyResearchDiscovered(
                discovered.ResearchId,
                IsPanelActive(PanelId.Research));
            RefreshResearchAttention();
        }

        private void HandleResearchEffectsChanged(ResearchEffectsChanged changed)
        {
            RefreshAvailability();
        }

        /// <summary>
        /// Unlike a completion, a selected choice checks that exact choice's effects for store
        /// changes.
        /// </summary>
        private void HandleResearchChoiceSelected(ResearchChoiceSelected choiceSelected)
        {
            attentionState.ResolveResearch(choiceSelected.ResearchId);
            MarkPcStoreAttentionIfResearchChangesStore(choiceSelected.ResearchId, choiceSelected.ChoiceId);
            RefreshAttentionStates();
        }

        /// <summary>
        /// With no context bound, the clock shows RuntimeGameTime.StartTime().
        /// </summary>
        private void RefreshClockText()
        {
            RuntimeGameTime time = context != null ? context.Clock.CurrentTime : RuntimeGameTime.StartTime();
            RefreshClockText(time);
        }

        /// <summary>
        /// The override wins for the displayed text, but the day-change check below still uses the
        /// real game time.
        /// </summary>
        private void RefreshClockText(RuntimeGameTime time)
        {
            SetClockText(clockOverride ?? RegionalFormat.FormatGameDateTime(time, null));

            // The widest-text cache is probed at the date seen first, and the date is part of that
            // width. Re-fit only when the day key actually changes, so a steady clock does not
            // refit every tick.
            if (clockTextWidestWidth >= 0f && GetClockDayKey(time) != clockProbeDayKey)
            {
                clockTextWidestWidth = -1f;
                FitClockTray(clockOverride);
            }
        }

        /// <summary>
        /// Example: year 7, month 3, day 15 gives (700+3)*100+15 = 70315. Days 1–31 and months 1–12
        /// keep keys for different days distinct.
        /// </summary>
        private static int GetClockDayKey(RuntimeGameTime time)
        {
            return (time.Year * 100 + time.Month) * 100 + time.Day;
        }

        /// <summary>
        /// The clock text's authored left offset, captured in FitClockTray, before the tray-icon
        /// reserve is added.
        /// </summary>
        public float ClockTextLeftInset => clockTextLeftInset;

        /// <summary>
        /// Passing null restores the live clock. FitClockTray(null) then falls back to the widest
        /// measured clock width.
        /// </summary>
        public void SetClockOverride(string text)
        {
            clockOverride = text;
            RefreshClockText();
            FitClockTray(text);
        }

        /// <summary>
        /// The tray width is ceil(text width + the authored horizontal padding + the icon reserve +
        /// 2). An override is never narrower than the widest live clock. The tray grows leftward:
        /// with pivot x 0.5 and a width change from 160 to 200, leftShift is 40, the centre moves
        /// 20 left and the half-width grows 20, so the right edge stays put.
        /// </summary>
        private void FitClockTray(string text)
        {
            RectTransform tray = clockText != null ? clockText.transform.parent as RectTransform : null;
            if (tray == null)
            {
                return;
            }

            if (clockTraySize.x <= 0f)
            {
                clockTraySize = tray.sizeDelta;
                clockTrayPosition = tray.anchoredPosition;
                clockTextLeftInset = clockText.rectTransform.offsetMin.x;
                // The tray width minus the text width at capture time, which is the text's
                // combined left and right padding inside the tray.
                clockTextHorizontalInset = clockTraySize.x - clockText.rectTransform.rect.width;
                // NoWrap keeps the text on one line, so GetPreferredValues returns its full
                // single-line width.
                clockText.textWrappingMode = TextWrappingModes.NoWrap;
            }

            // Push the text right by the tray icon's width so the time never runs under it.
            RectTransform trimmedText = clockText.rectTransform;
            trimmedText.offsetMin = new Vector2(clockTextLeftInset + clockTrayIconReserve, trimmedText.offsetMin.y);

            // Fit to the width the text is actually drawn at, which the trim above subtracts from.
            float preferredWidth =
                Mathf.Ceil((text != null
                               ? clockText.GetPreferredValues(text).x
                               : GetWidestClockTextWidth()) +
                           clockTextHorizontalInset +
                           clockTrayIconReserve + 2f);
            if (text != null)
            {
                preferredWidth = Mathf.Max(
                    preferredWidth,
                    Mathf.Ceil(GetWidestClockTextWidth() + clockTextHorizontalInset + clockTrayIconReserve + 2f));
            }
            // An unchanged width returns here, which also skips refitting the buttons.
            if (Mathf.Approximately(preferredWidth, tray.sizeDelta.x))
            {
                return;
            }

            float leftShift = preferredWidth - clockTraySize.x;
            tray.sizeDelta = new Vector2(preferredWidth, clockTraySize.y);
            tray.anchoredPosition = clockTrayPosition - new Vector2(leftShift * (1f - tray.pivot.x), 0f);
            // The buttons are refitted because the tray is in their row and has just changed
            // width.
            FitTaskbarButtons();
        }

        // The tray is sized to fit its widest possible content (see FitClockTray), so the buttons
        // are sized around that same width rather than around whatever time happens to be
        // showing right now. Otherwise a wide time grows the tray and the next clock tick
        // shrinks it back.
        private float GetWidestClockTextWidth()
        {
            if (clockTextWidestWidth >= 0f)
            {
                return clockTextWidestWidth;
            }

            // Probing uses the game's own date/time format at the current date; an overridden
            // tray keeps this width as a floor.
            RuntimeGameTime time = context != null ? context.Clock.CurrentTime : RuntimeGameTime.StartTime();
            clockProbeDayKey = GetClockDayKey(time);
            int year = time.Year;
            int month = time.Month;
            int day = time.Day;
            // These starting values are kept if no sample measures wider than zero.
            int probeHour = 22;
            int probeMinute = 58;
            float hourWidth = 0f;
            float minuteWidth = 0f;

            // Hour digits and minute digits are probed independently: find the widest hour with
            // the minute held, then the widest minute with that hour held.
            for (int hour = 0; hour <= 23; hour++)
            {
                float width = MeasureClockSample(year, month, day, hour, probeMinute);
                if (width > hourWidth)
                {
                    hourWidth = width;
                    probeHour = hour;
                }
            }
            for (int minute = 0; minute <= 59; minute++)
            {
                float width = MeasureClockSample(year, month, day, probeHour, minute);
                if (width > minuteWidth)
                {
                    minuteWidth = width;
                    probeMinute = minute;
                }
            }

            // The minute loop includes minute 58 with the widest hour, so its maximum is never
            // below the hour maximum. Only the minute result needs to be kept.
            float widest = minuteWidth;
            clockTextWidestWidth = widest;
            return widest;
        }

        /// <summary>
        /// The year and month come from the game clock. DateTime.DaysInMonth requires month 1–12
        /// and year 1–9999.
        /// </summary>
        private float MeasureClockSample(int year, int month, int day, int hour, int minute)
        {
            // Clamp the day to the month so month/day lengths do not produce an invalid date.
            int sampleDay = Mathf.Min(day, DateTime.DaysInMonth(year, month));
            string sample = RegionalFormat.FormatGameDateTime(
                new RuntimeGameTime(year, month, sampleDay, hour, minute), null);
            return clockText.GetPreferredValues(sample).x;
        }

        /// <summary>
        /// The countdown uses unscaled time, so a zero time scale does not freeze the tooltip, and
        /// negative deltas are clamped. At 0.016 s per frame, a refresh happens about every 63
        /// frames. The tooltip is emptied when no context is bound or the game root has no context.
        /// </summary>
        private void RefreshPlaytimeTooltip(bool force = false)
        {
            if (!force)
            {
                playtimeTooltipRefreshTimer -= Mathf.Max(0f, Time.unscaledDeltaTime);
                if (playtimeTooltipRefreshTimer > 0f)
                {
                    return;
                }
            }

            playtimeTooltipRefreshTimer = PlaytimeTooltipRefreshIntervalSeconds;
            EnsurePlaytimeTooltip();
            if (playtimeTooltip == null)
            {
                return;
            }

            if (context == null || !InternetCafeGameRoot.HasInstance || !InternetCafeGameRoot.Instance.HasContext)
            {
                playtimeTooltip.SetTooltipContent(string.Empty, string.Empty);
                return;
            }

            playtimeTooltip.SetTooltipContent(
                Loc.Get("taskbar.clock.playtime_title"),
                Loc.Format(
                    "taskbar.clock.playtime_body",
                    PlaytimeService.FormatDuration(context.Playtime.SessionSeconds),
                    PlaytimeService.FormatDuration(context.Playtime.TotalSeconds)));
        }

        /// <summary>
        /// Reuses a tooltip component already on the clock label, or adds one. raycastTarget is set
        /// on every refresh so the label keeps receiving the pointer events that show the tooltip.
        /// </summary>
        private void EnsurePlaytimeTooltip()
        {
            if (clockText == null)
            {
                return;
            }

            if (playtimeTooltip == null)
            {
                playtimeTooltip = clockText.GetComponent<TooltipTriggerView>();
                if (playtimeTooltip == null)
                {
                    playtimeTooltip = clockText.gameObject.AddComponent<TooltipTriggerView>();
                }
            }

            Graphic graphic = clockText;
            if (graphic != null)
            {
                graphic.raycastTarget = true;
            }
        }

        /// <summary>
        /// Each flash is recomputed from current router, panel and pending state, so this is safe
        /// to call after any change.
        /// </summary>
        private void RefreshAttentionStates()
        {
            RefreshCafeViewAttention();
            RefreshResearchAttention();
            RefreshPcStoreAttention();
            RefreshDefragAttention();
        }

        /// <summary>
        /// Cafe View flashes only while it is available and not showing, and the context reports
        /// that the cafe can be opened from the intro. It keeps no pending flag of its own.
        /// </summary>
        private void RefreshCafeViewAttention()
        {
            bool canFlash = CanShowPanelAttention(PanelId.CafeView) && !IsPanelActive(PanelId.CafeView);
            if (!canFlash)
            {
                SetPanelAttention(PanelId.CafeView, false);
                return;
            }

            SetPanelAttention(PanelId.CafeView, context != null && context.CanOpenCafeFromIntro());
        }

        /// <summary>
        /// Research flashes when available, not current, and attentionState holds a pending
        /// discovery.
        /// </summary>
        private void RefreshResearchAttention()
        {
            SetPanelAttention(
                PanelId.Research,
                CanShowPanelAttention(PanelId.Research) &&
                !IsPanelActive(PanelId.Research) &&
                attentionState.HasPendingResearchAttention);
        }

        /// <summary>
        /// PC Store follows the same three conditions, using the store flag in attentionState.
        /// </summary>
        private void RefreshPcStoreAttention()
        {
            SetPanelAttention(
                PanelId.PCStore,
                CanShowPanelAttention(PanelId.PCStore) &&
                !IsPanelActive(PanelId.PCStore) &&
                attentionState.HasPendingPcStoreAttention);
        }

        /// <summary>
        /// Defrag follows the same rule, using the flag kept in this class.
        /// </summary>
        private void RefreshDefragAttention()
        {
            SetPanelAttention(
                PanelId.Defrag,
                CanShowPanelAttention(PanelId.Defrag) &&
                !IsPanelActive(PanelId.Defrag) &&
                hasPendingDefragAttention);
        }

        /// <summary>
        /// Junk that arrives while Defrag is showing clears the pending flag instead of setting it,
        /// because the user is already looking at the panel.
        /// </summary>
        private void HandleDefragLagJunkAdded(DefragLagJunkAdded added)
        {
            hasPendingDefragAttention = !IsPanelActive(PanelId.Defrag);
            RefreshDefragAttention();
        }

        /// <summary>
        /// Only research whose effects touch the store can flag PC Store, and the flag is raised
        /// only when the store is not showing.
        /// </summary>
        private void MarkPcStoreAttentionIfResearchChangesStore(string researchId, string choiceId)
        {
            if (!DoesResearchChangePcStore(researchId, choiceId))
            {
                return;
            }

            attentionState.NotifyPcStoreChanged(IsPanelActive(PanelId.PCStore));
            RefreshPcStoreAttention();
        }

        /// <summary>
        /// Cafe View needs no acknowledgement here, because its flash is recomputed from the
        /// context on every refresh.
        /// </summary>
        private void AcknowledgePanelAttention(PanelId panelId)
        {
            switch (panelId)
            {
                case PanelId.Research:
                    attentionState.AcknowledgeResearch();
                    break;

                case PanelId.PCStore:
                    attentionState.AcknowledgePcStore();
                    break;

                case PanelId.Defrag:
                    hasPendingDefragAttention = false;
                    break;
            }
        }

        /// <summary>
        /// An unknown research id gives false. A given choice id that is found uses that choice's
        /// effects. Otherwise an A/B research uses whichever choice the service reports as
        /// selected, and any other research uses its single-choice effects.
        /// </summary>
        private bool DoesResearchChangePcStore(string researchId, string choiceId)
        {
            ResearchService researchService = context != null ? context.Research : null;
            if (researchService == null ||
                !researchService.TryGetResearchDefinition(researchId, out ResearchDefinition definition) ||
                definition == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(choiceId) &&
                definition.TryGetChoice(choiceId, out ResearchChoiceDefinition selectedChoice))
            {
                return EffectsChangePcStore(selectedChoice.Effects);
            }

            if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
            {
                string completedChoiceId = researchService.GetSelectedChoiceId(definition.ResearchId);
                return definition.TryGetChoice(completedChoiceId, out ResearchChoiceDefinition completedChoice) &&
                       EffectsChangePcStore(completedChoice.Effects);
            }

            return EffectsChangePcStore(definition.SingleChoiceEffects);
        }

        /// <summary>
        /// A null list or null entries count as no store change.
        /// </summary>
        private static bool EffectsChangePcStore(IReadOnlyList<ResearchEffectDefinition> effects)
        {
            for (int index = 0; effects != null && index < effects.Count; index++)
            {
                ResearchEffectDefinition effect = effects[index];
                if (effect != null && EffectChangesPcStore(effect.EffectType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An effect type not listed here is never treated as a store change, so a new
        /// store-affecting type must be added to this list before PC Store can flash for it.
        /// </summary>
        private static bool EffectChangesPcStore(ResearchEffectType effectType)
        {
            switch (effectType)
            {
                case ResearchEffectType.UnlockHardwareTier:
                case ResearchEffectType.PcStorePricePercent:
                case ResearchEffectType.ReadyPcPricePercent:
                case ResearchEffectType.MarketDiscountPercent:
                case ResearchEffectType.MarketDiscountChanceBonus:
                case ResearchEffectType.UnlockComponentTier:
                case ResearchEffectType.UnlockPcStoreTag:
                case ResearchEffectType.ReadyPcMarkupReduction:
                case ResearchEffectType.ReadyPcQualityFloorBonus:
                case ResearchEffectType.BuildCostReduction:
                case ResearchEffectType.BuildCostMultiplier:
                case ResearchEffectType.ReadyPcPriceMultiplier:
                case ResearchEffectType.MarketDiscountMagnitudeBonus:
                case ResearchEffectType.MarketRefreshIntervalMultiplier:
                case ResearchEffectType.ReadyPcOfferCountBonus:
                case ResearchEffectType.ReadyPcQualityMultiplier:
                case ResearchEffectType.BuildQualityMultiplier:
                case ResearchEffectType.MarketHighTierWeightBonus:
                case ResearchEffectType.UnlockBuildPanel:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Attention is shown only for panels the router currently lists as available.
        /// </summary>
        private bool CanShowPanelAttention(PanelId panelId)
        {
            return mainPanelRouter != null && mainPanelRouter.IsPanelAvailable(panelId);
        }

        /// <summary>
        /// Without a router, no panel counts as current.
        /// </summary>
        private bool IsPanelActive(PanelId panelId)
        {
            return mainPanelRouter != null && mainPanelRouter.CurrentPanelId == panelId;
        }

        /// <summary>
        /// Only Cafe View, Research, PC Store and Defrag have flashes. Any other panel id is
        /// ignored.
        /// </summary>
        private void SetPanelAttention(PanelId panelId, bool active)
        {
            switch (panelId)
            {
                case PanelId.CafeView:
                    SetButtonAttention(cafeViewButton, active);
                    break;

                case PanelId.Research:
                    SetButtonAttention(researchButton, active);
                    break;

                case PanelId.PCStore:
                    SetButtonAttention(pcStoreButton, active);
                    break;

                case PanelId.Defrag:
                    SetButtonAttention(defragButton, active);
                    break;
            }
        }

        private static void AddButtonListener(TaskbarButtonView buttonView, UnityEngine.Events.UnityAction callback)
        {
            if (buttonView == null)
            {
                return;
            }

            buttonView.AddClickListener(callback);
        }

        private static void RemoveButtonListeners(TaskbarButtonView buttonView)
        {
            if (buttonView != null)
            {
                buttonView.RemoveAllManagedListeners();
            }
        }

        private static void SetButtonInteractable(TaskbarButtonView buttonView, bool interactable)
        {
            if (buttonView != null)
            {
                buttonView.SetInteractable(interactable);
            }
        }

        /// <summary>
        /// The attention effect plays the first time a panel becomes available, and again after
        /// each time it was hidden. A hidden panel's button is also deselected, so a highlight
        /// cannot linger on an invisible button. A null button still updates the set.
        /// </summary>
        private void ConfigurePanelAvailability(
            TaskbarButtonView buttonView,
            PanelId panelId,
            bool available)
        {
            SetButtonAvailable(buttonView, available);
            if (available)
            {
                if (visiblePanelButtons.Add(panelId))
                {
                    PlayButtonAttention(buttonView);
                }
                return;
            }

            SetButtonSelected(buttonView, false);
            visiblePanelButtons.Remove(panelId);
        }

        private static void SetButtonSelected(TaskbarButtonView buttonView, bool selected)
        {
            if (buttonView != null)
            {
                buttonView.SetSelected(selected);
            }
        }

        /// <summary>
        /// Visibility and interactability are always set together, so a shown button can be clicked
        /// and a hidden one cannot.
        /// </summary>
        private static void SetButtonAvailable(TaskbarButtonView buttonView, bool available)
        {
            if (buttonView == null)
            {
                return;
            }

            buttonView.SetVisible(available);
            buttonView.SetInteractable(available);
        }

        /// <summary>
        /// Panels are identified by string here. Without a context nothing is unlocked. Cafe View
        /// can be unlocked by the intro state; every panel can be unlocked through the research
        /// modifiers.
        /// </summary>
        private bool IsTaskbarPanelUnlocked(string panelId)
        {
            if (context == null)
            {
                return false;
            }

            if (string.Equals(panelId, "CafeView", StringComparison.Ordinal) &&
                context.Intro != null &&
                context.Intro.State.CafeViewUnlocked)
            {
                return true;
            }

            return context != null &&
                   context.Research != null &&
                   context.Research.Modifiers != null &&
                   context.Research.Modifiers.IsTaskbarPanelUnlocked(panelId);
        }

        /// <summary>
        /// The debug unlock on the Defrag service also counts, alongside research.
        /// </summary>
        private bool IsDefragPanelUnlocked()
        {
            return IsTaskbarPanelUnlocked("Defrag") ||
                   (context != null && context.Defrag != null &&
                    context.Defrag.IsUnlockedForDebug);
        }

        private bool IsLicencesPanelUnlocked()
        {
            return IsTaskbarPanelUnlocked("Licences");
        }

        private bool IsReportsPanelUnlocked()
        {
            return IsTaskbarPanelUnlocked("Reports");
        }

        private bool IsCanteenPanelUnlocked()
        {
            return IsTaskbarPanelUnlocked("Canteen");
        }

        private bool IsFranchisePanelUnlocked()
        {
            return IsTaskbarPanelUnlocked("Franchise");
        }

        /// <summary>
        /// Canteen and Franchise map to the preview fields, which may still be null until
        /// ResolvePreviewButton has filled them.
        /// </summary>
        private TaskbarButtonView GetPanelButtonView(PanelId panelId)
        {
            switch (panelId)
            {
                case PanelId.Dashboard:
                    return dashboardButton;
                case PanelId.CafeView:
                    return cafeViewButton;
                case PanelId.PCStore:
                    return pcStoreButton;
                case PanelId.Licences:
                    return licencesButton;
                case PanelId.Research:
                    return researchButton;
                case PanelId.Defrag:
                    return defragButton;
                case PanelId.Reports:
                    return reportsButton;
                case PanelId.Canteen:
                    return canteenPreviewButton;
                case PanelId.Franchise:
                    return franchisePreviewButton;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Searches every child, active or not. The first button in GetComponentsInChildren order
        /// whose object name matches any given name wins and is cached through the ref. When
        /// nothing matches, null is returned and the search runs again on the next call.
        /// </summary>
        private TaskbarButtonView ResolvePreviewButton(ref TaskbarButtonView buttonView, params string[] names)
        {
            if (buttonView != null)
            {
                return buttonView;
            }

            TaskbarButtonView[] buttons = GetComponentsInChildren<TaskbarButtonView>(true);
            for (int buttonIndex = 0; buttons != null && buttonIndex < buttons.Length; buttonIndex++)
            {
                TaskbarButtonView button = buttons[buttonIndex];
                if (button == null)
                {
                    continue;
                }
                for (int nameIndex = 0; names != null && nameIndex < names.Length; nameIndex++)
                {
                    if (button.gameObject.name == names[nameIndex])
                    {
                        buttonView = button;
                        return buttonView;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Subscribes once, and only while active, enabled and with a game root present. OnDisable
        /// disposes the subscription, so OnEnable can make it again.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            if (!isActiveAndEnabled || languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                _ =>
                {
                    // RefreshAvailability still fits the tray with the old cached width. The cache
                    // is then cleared and the tray refitted, so the new language's format is
                    // measured.
                    RefreshAvailability();
                    RefreshPlaytimeTooltip(force: true);
                    clockTextWidestWidth = -1f;
                    FitClockTray(clockOverride);
                    RefreshClockText();
                });
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private static void SetButtonAttention(TaskbarButtonView buttonView, bool active)
        {
            if (buttonView != null)
            {
                buttonView.SetAttention(active);
            }
        }

        private static void PlayButtonAttention(TaskbarButtonView buttonView)
        {
            if (buttonView != null)
            {
                buttonView.PlayAttentionEffect();
            }
        }
    }
}
