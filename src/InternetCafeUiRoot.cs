/*
 * Acts as the single scene-level coordinator for the game's UGUI shell. Whenever the runtime
 * context, the number notation or the new-game naming state changes, it binds the statistics, log,
 * taskbar, research and Cafe View panels to the current game context. It also exposes the hover
 * tooltip, the confirmation dialog and PC Store navigation through the static Instance. Most of
 * the code drives the intro tutorial: GetIntroTutorialStep derives the step from the intro
 * progression state plus a few session flags, and RefreshIntroTutorial turns that step into a
 * message and a placement. Game events, panel switches, PC Store target changes and dashboard
 * selection changes all funnel into RefreshIntroTutorial. Subscriptions are made in Start and
 * OnEnable and torn down in OnDisable and OnDestroy, while Update polls escape handling, the
 * one-time web storage warning and licence game suspension every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using InternetCafeIdle;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Central UI entry point for the InternetCafeIdle interface shell.
    /// Owns the root Canvas and the shared UI panels.
    /// </summary>
    public sealed class InternetCafeUiRoot : MonoBehaviour, IIntroTutorialRuntimeTargetProvider
    {
        /// <summary>
        /// Set in Awake, where the last UI root to wake replaces any earlier one. It is cleared in
        /// OnDestroy only while it still points at this instance, so destroying a root that has
        /// already been replaced does not clear the newer one.
        /// </summary>
        public static InternetCafeUiRoot Instance { get; private set; }

        [Header("Canvas")]
        [SerializeField, Tooltip("Canvas that owns the InternetCafeIdle UGUI shell.")]
        private Canvas canvas;

        [Header("Main Panel")]
        [SerializeField, Tooltip("Routes the central main panel between gameplay screens.")]
        private MainPanelRouter mainPanelRouter;

        [SerializeField, Tooltip("Bottom taskbar view for panel navigation and clock display.")]
        private TaskbarView taskbarView;

        public CafeLogView CafeLog => cafeLogView;
        public TaskbarView Taskbar => taskbarView;

        [Header("Statistics Panel")]
        [SerializeField, Tooltip("Statistics HUD area view.")]
        private StatisticsHudView statisticsHudView;

        public StatisticsHudView Statistics => statisticsHudView;

        [Header("Cafe Log")]
        [SerializeField, Tooltip("Cafe log area view.")]
        private CafeLogView cafeLogView;

        [SerializeField, Tooltip("Optional Cafe Log tab/category view. Resolved from this UI root when empty.")]
        private CafeLogCategoriesView cafeLogCategoriesView;

        [Header("Dashboard Panel")]
        [SerializeField, Tooltip("Dashboard panel view for runtime UI refreshes.")]
        private DashboardPanelView dashboardPanelView;

        [SerializeField, Tooltip("Optional Dashboard selected PC Cafe View preview. Resolved from this UI root when empty.")]
        private DashboardSelectedPcCafeView dashboardSelectedPcCafeView;

        [Header("Research Panel")]
        [SerializeField, Tooltip("Research panel view for runtime UI refreshes.")]
        private ResearchPanelView researchPanelView;

        [Header("PC Store Panel")]
        [SerializeField, Tooltip("Optional PC Store panel view used for first-new-game tab handoff.")]
        private PCStorePanelView pcStorePanelView;

        [Header("Cafe View Panel")]
        [SerializeField, Tooltip("Optional Cafe View panel view. Resolved from the Cafe View panel root when empty.")]
        private CafeViewPanelView cafeViewPanelView;

        [Header("First Run")]
        [SerializeField, Tooltip("Optional modal shown on fresh saves so the player can name the cafe before play starts.")]
        private NewGameCafeNameView newGameCafeNameView;

        [Header("Tooltip")]
        [SerializeField, Tooltip("Optional scene tooltip instance used by TooltipTriggerView components in this UI canvas.")]
        private TooltipView tooltipView;

        [SerializeField, Tooltip("Optional tooltip prefab spawned under Tooltip Layer when Tooltip View is not assigned.")]
        private TooltipView tooltipViewPrefab;

        [SerializeField, Tooltip("Optional parent for a spawned tooltip prefab. Uses the Canvas transform when empty.")]
        private RectTransform tooltipLayer;

        public TooltipView TooltipView => tooltipView;

        [Header("Intro Tutorial")]
        [SerializeField, Tooltip("Optional scene tutorial tooltip instance. Auto-resolved from this UI root's children when empty.")]
        private TutorialTooltipView tutorialTooltipView;

        [SerializeField, Tooltip("Optional manual tutorial presentation config. Auto-resolved from this UI root's children when empty.")]
        private IntroTutorialPresentationView introTutorialPresentationView;

        [Header("Confirmation Dialog")]
        [SerializeField, Tooltip("Shared confirmation dialog used by UI panels in this canvas.")]
        private ConfirmationDialogView confirmationDialog;

        [Header("Achievements")]
        [SerializeField, Tooltip("Optional parent of the achievement unlock toast spawned from Resources/InternetCafeIdle/PF_AchievementToast. Uses the Canvas transform when empty.")]
        private RectTransform achievementToastParent;

        /// <summary>
        /// Context most recently bound by RefreshAll, or null when no runtime context exists.
        /// Handlers that fire outside RefreshAll, such as panel switches and selected-PC visibility
        /// changes, use it to recompute the Cafe Log tab state.
        /// </summary>
        private InternetCafeGameContext lastBoundContext;
        /// <summary>
        /// Context the intro tutorial is attached to; every step, message and target lookup reads
        /// intro progression from here. ClearIntroTutorialSubscriptions sets it to null, so the
        /// next bind to any non-null context takes the full reset path in BindIntroTutorial.
        /// </summary>
        private InternetCafeGameContext introTutorialContext;
        /// <summary>
        /// Disposable handles for the game-event subscriptions made in
        /// SubscribeIntroTutorialEventsIfActive. A non-empty list is what marks the events as
        /// already subscribed.
        /// </summary>
        private readonly List<IDisposable> introTutorialSubscriptions = new List<IDisposable>();
        private InternetCafeGameRoot subscribedGameRoot;
        private GameSettingsService subscribedSettingsService;
        /// <summary>
        /// Object that last showed the shared tooltip. MoveTooltip and owner-specific HideTooltip
        /// calls from any other object are ignored, so one trigger leaving cannot hide or move a
        /// tooltip that another trigger has just opened.
        /// </summary>
        private UnityEngine.Object tooltipOwner;
        /// <summary>
        /// Last message sent to the intro bubble. Each refresh compares it ordinally with the new
        /// message so the bubble is only rewritten when the text actually differs.
        /// </summary>
        private string activeIntroTutorialMessage = string.Empty;
        private string activeAffordableUpgradeTutorialMessage = string.Empty;
        /// <summary>
        /// Step that the two presentation phases below belong to. When GetIntroTutorialStep returns
        /// a different step, both phases restart from their first value.
        /// </summary>
        private IntroTutorialStepId introTutorialPresentationPhaseStep;
        /// <summary>
        /// UI-only sub-phases walked by Next buttons inside the PC Store: the starter PC phase goes
        /// SelectStarterPc, TargetDesk, Cost and the processor phase goes Selected, TargetDesk,
        /// Cost. Neither is written to the intro progression state.
        /// </summary>
        private StarterPcTutorialPresentationPhase starterPcTutorialPresentationPhase;
        private ProcessorTutorialPresentationPhase processorTutorialPresentationPhase;
        /// <summary>
        /// Latched true the first time Cafe View is the current panel while the cafe view is
        /// unlocked and the cafe is still closed. It moves the tutorial from CafeViewUnlocked to
        /// CafeOpeningFunds and lasts until the tutorial context changes.
        /// </summary>
        private bool introCafeViewVisitedDuringSession;
        /// <summary>
        /// Set after the tutorial is marked completed from the Research panel. It keeps a closing
        /// MiniGames step alive until the player presses its button or opens the Start menu.
        /// </summary>
        private bool miniGamesTutorialPending;
        /// <summary>
        /// This field and the target, indicator target, offset and anchor flags below mirror what
        /// was last shown. RefreshIntroTutorial uses them to tell a step change (full Show) from a
        /// message or placement change (in-place update) from no change at all.
        /// </summary>
        private IntroTutorialStepId activeIntroTutorialStep;
        private RectTransform activeIntroTutorialTarget;
        /// <summary>
        /// Second tutorial bubble, cloned from tutorialTooltipView on first need, for the
        /// affordable-upgrade hint. This component creates it and destroys it in OnDestroy.
        /// </summary>
        private TutorialTooltipView affordableUpgradeTutorialTooltipView;
        private bool isAffordableUpgradeTutorialVisible;
        private RectTransform activeAffordableUpgradeTutorialTarget;
        private RectTransform activeIntroTutorialIndicatorTarget;
        private Vector2 activeIntroTutorialOffset;
        private bool activeIntroTutorialUsesExactAnchor;
        private bool activeIntroTutorialUsesDefaultPosition;
        /// <summary>
        /// Guards the router's PanelChanged subscription, because a C# event gives no way to ask
        /// whether a handler is already attached.
        /// </summary>
        private bool introTutorialRouterSubscribed;
        private TaskbarView subscribedIntroTutorialTaskbarView;
        private PCStorePanelView subscribedIntroTutorialPcStoreView;
        /// <summary>
        /// Pending one-frame placement retry, kept so that a fresh refresh or a hide can stop it.
        /// </summary>
        private Coroutine introTutorialPlacementRetryRoutine;
        /// <summary>
        /// Timer that holds the intro starting message for IntroStartupMessageDurationSeconds
        /// before the overview text and its Next button appear.
        /// </summary>
        private Coroutine introTutorialStartupRoutine;
        /// <summary>
        /// Context whose startup timer state is held in the two flags below. It is tracked
        /// separately from introTutorialContext and is not cleared on disable, so a completed
        /// startup survives a disable and enable with the same context.
        /// </summary>
        private InternetCafeGameContext introTutorialStartupContext;
        private bool introTutorialStartupCompleted;
        /// <summary>
        /// Limits the missing-action-button warning to one log until a later action button show
        /// succeeds.
        /// </summary>
        private bool introActionButtonWarningLogged;
        /// <summary>
        /// Set once the processor step has redirected the PC Store to the processor parts of the
        /// tutorial slot during the current store visit. It is cleared whenever another panel
        /// becomes current, so the next visit redirects again.
        /// </summary>
        private bool routedIntroProcessorStepDuringPcStoreEntry;
        private CafeViewPanelView subscribedCafeViewOpenDoorsView;
        private DashboardSelectedPcCafeView subscribedDashboardSelectedPcCafeView;
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Pending is raised by QueueWebStorageWarningIfNeeded and consumed by
        /// TryShowWebStorageWarning; Shown stops the warning from being queued again for the
        /// lifetime of this component.
        /// </summary>
        private bool webStorageWarningPending;
        private bool webStorageWarningShown;
        /// <summary>
        /// Resolved lazily from the Licences panel root by ResolveLicencesPanelView and cached once
        /// found.
        /// </summary>
        private LicencesPanelView licencesPanelView;
        /// <summary>
        /// Controller for per-panel help bubbles. EnsurePanelTutorial creates it once; it is bound
        /// on enable, unbound and cancelled on disable, ticked from LateUpdate and disposed in
        /// OnDestroy.
        /// </summary>
        private PanelTutorialController panelTutorial;

        /// <summary>
        /// Lets tooltip triggers check whether the shared tooltip currently belongs to them. A null
        /// owner never matches, even when no owner is recorded.
        /// </summary>
        internal bool IsTooltipOwner(UnityEngine.Object owner)
        {
            return owner != null && tooltipOwner == owner;
        }

        /// <summary>
        /// Registers the singleton and creates or finds the tooltip, tutorial bubble, presentation
        /// config and achievement toast before any panel is shown, then hides the intro bubble and
        /// clears its cached state. Missing references are only logged. A missing MainPanelRouter
        /// is the one case that stops the method early, which leaves the taskbar unbound and no
        /// default panel shown.
        /// </summary>
        private void Awake()
        {
            // A duplicate root only produces a warning; the newer instance still replaces Instance
            // on the next line.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning(
                    "Duplicate InternetCafeUiRoot detected. Keep only one UI root active in the scene.",
                    this);
            }

            Instance = this;
            EnsureTooltipView();
            EnsureTutorialTooltipView();
            EnsureIntroTutorialPresentationView();
            EnsureAchievementToastView();
            HideIntroTutorial();

            if (canvas == null)
            {
                Debug.LogWarning("InternetCafeUiRoot has no Canvas assigned.", this);
            }

            if (statisticsHudView == null)
            {
                Debug.LogWarning("InternetCafeUiRoot has no StatisticsHudView assigned.", this);
            }

            if (cafeLogView == null)
            {
                Debug.LogWarning("InternetCafeUiRoot has no CafeLogView assigned.", this);
            }

            if (dashboardPanelView == null)
            {
                Debug.LogWarning("InternetCafeUiRoot has no DashboardPanelView assigned.", this);
            }

            if (researchPanelView == null)
            {
                Debug.LogWarning("InternetCafeUiRoot has no ResearchPanelView assigned.", this);
            }

            if (mainPanelRouter == null)
            {
                Debug.LogWarning("InternetCafeUiRoot requires a MainPanelRouter reference.", this);
                return;
            }

            if (taskbarView != null)
            {
                taskbarView.Bind(mainPanelRouter);
            }
            else
            {
                Debug.LogWarning("InternetCafeUiRoot has no TaskbarView assigned.", this);
            }

            // Shows the router's default panel last, after the taskbar has been bound to the
            // router.
            mainPanelRouter.ShowPanel(mainPanelRouter.DefaultPanel);
        }

        /// <summary>
        /// Repeats the subscriptions made in OnEnable. Each subscribe method returns early when it
        /// is already attached, so this second call only has an effect if the game root, settings
        /// service or application events appeared after OnEnable ran.
        /// </summary>
        private void Start()
        {
            BindLanguageChangedEvent();
            SubscribeToRuntimeRoot();
            SubscribeToSettingsService();
            RefreshAll();
            QueueWebStorageWarningIfNeeded();
        }

        /// <summary>
        /// Runs on every enable, including the first one, which comes before Start. Dashboard
        /// selection and the panel tutorial are hooked only here. RefreshAll then rebinds every
        /// view and re-subscribes the intro tutorial through BindIntroTutorial.
        /// </summary>
        private void OnEnable()
        {
            BindLanguageChangedEvent();
            SubscribeToRuntimeRoot();
            SubscribeToSettingsService();
            SubscribeDashboardSelectedPcChanged();
            EnsurePanelTutorial();
            RefreshAll();
            QueueWebStorageWarningIfNeeded();
        }

        /// <summary>
        /// Polls three things each frame in a fixed order: the queued web storage warning, licence
        /// game suspension, and then the escape key.
        /// </summary>
        private void Update()
        {
            TryShowWebStorageWarning();
            SyncLicenceGameSuspension();

            if (!WasEscapePressedThisFrame())
            {
                return;
            }

            HandleEscapePressed();
        }

        // Re-anchors the panel-help bubble after layouts and in-panel tab
        // changes (which happen in late update) have settled this frame.
        private void LateUpdate()
        {
            panelTutorial?.LateTick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Creates the panel tutorial controller once and binds it on every enable; without a
        /// router nothing is created or bound. The lambdas read introTutorialContext and the
        /// presentation view when they are called, so the controller follows later context rebinds.
        /// The second lambda reports whether any intro tutorial step is currently active.
        /// </summary>
        private void EnsurePanelTutorial()
        {
            if (mainPanelRouter == null)
            {
                return;
            }

            if (panelTutorial == null)
            {
                panelTutorial = new PanelTutorialController(
                    mainPanelRouter,
                    () =>
                    {
                        InternetCafeGameContext context = introTutorialContext;
                        return context != null ? context.Intro : null;
                    },
                    () => GetIntroTutorialStep() != IntroTutorialStepId.None,
                    CreatePanelTutorialTooltipView,
                    () =>
                    {
                        return introTutorialPresentationView != null
                            ? introTutorialPresentationView.RuntimeIndicatorPrefab
                            : null;
                    });
            }

            panelTutorial.Bind();
        }

        /// <summary>
        /// Factory handed to the panel tutorial controller; it returns null when no tutorial bubble
        /// exists among this root's children. The skip button is hidden on the source before
        /// Instantiate so the copy does not start with it visible. RefreshIntroTutorialSkip
        /// re-shows it on the source at the next intro refresh if it still applies.
        /// </summary>
        private TutorialTooltipView CreatePanelTutorialTooltipView()
        {
            // Spawn the panel help bubble as a sibling of the intro tutorial
            // tooltip so it gets the same themed skin/auto-fit, but a separate
            // instance so it never steals presentation of the onboarding line.
            EnsureTutorialTooltipView();
            if (tutorialTooltipView == null)
            {
                return null;
            }

            tutorialTooltipView.HideSkipButton();
            TutorialTooltipView panelView = Instantiate(
                tutorialTooltipView,
                tutorialTooltipView.transform.parent);
            panelView.name = tutorialTooltipView.name + " Panel Tutorial";
            panelView.Hide();
            return panelView;
        }

        /// <summary>
        /// Escape goes to the first handler that consumes it, in this order. Nothing happens while
        /// a modal is up: cafe naming, BIOS boot or the confirmation dialog. Next comes the licence
        /// mini game, but only when no Start menu, taskbar window or auto-builder window is open,
        /// then the PC Store selection layer, and finally the taskbar. For example, with the
        /// selection layer open and the licence game not consuming the key, Escape closes that
        /// layer and the taskbar never sees it.
        /// </summary>
        private void HandleEscapePressed()
        {
            if (IsEscapeBlockedByModal())
            {
                return;
            }

            LicencesPanelView licencesView = ResolveLicencesPanelView();
            if (licencesView != null
                && !IsStartMenuOrWindowVisible()
                && !(taskbarView != null && taskbarView.IsAutoBuilderWindowVisible)
                && licencesView.TryHandleGameEscape())
            {
                return;
            }

            PCStorePanelView pcStoreView = ResolvePcStorePanelView();
            if (pcStoreView != null && pcStoreView.TryCloseSelectionLayer())
            {
                return;
            }

            taskbarView?.TryHandleEscape();
        }

        // Safari isolates iframe storage, so the player is warned once.
        // The warning waits until the player has reached the main UI and no
        // other modal is up.
        private void QueueWebStorageWarningIfNeeded()
        {
            if (!webStorageWarningShown && !webStorageWarningPending && WebGLFileTransferBridge.IsSafariIframe())
            {
                webStorageWarningPending = true;
            }
        }

        /// <summary>
        /// Called every frame. It returns until the warning is pending and the game has reached a
        /// usable point: the confirmation dialog exists but is not visible, a runtime context is
        /// loaded, and cafe naming is finished. Both flags are flipped before the dialog is shown,
        /// so polling opens it only once.
        /// </summary>
        private void TryShowWebStorageWarning()
        {
            if (!webStorageWarningPending
                || webStorageWarningShown
                || confirmationDialog == null
                || confirmationDialog.IsVisible
                || !InternetCafeGameRoot.HasInstance
                || !InternetCafeGameRoot.Instance.HasContext
                || InternetCafeGameRoot.Instance.IsWaitingForCafeName)
            {
                return;
            }

            webStorageWarningPending = false;
            webStorageWarningShown = true;
            confirmationDialog.ShowMessage(
                Loc.Get("web.storage.warning.title"),
                Loc.Get("web.storage.warning.body"),
                Loc.Get("web.storage.warning.acknowledge"),
                null);
        }

        /// <summary>
        /// True while the new-game cafe name prompt is waiting, the BIOS boot animation runs, or
        /// the confirmation dialog is visible. Escape handling, navigation blocking and licence
        /// game suspension all share this check.
        /// </summary>
        private bool IsEscapeBlockedByModal()
        {
            return (InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.IsWaitingForCafeName)
                   || BiosBootAnimator.IsBootActive
                   || (confirmationDialog != null && confirmationDialog.IsVisible);
        }

        /// <summary>
        /// Reads the Input System keyboard first. When there is no current keyboard or the key was
        /// not pressed there, it falls back to the legacy Input manager, so escape is detected
        /// through either input path.
        /// </summary>
        private static bool WasEscapePressedThisFrame()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                return true;
            }

            return Input.GetKeyDown(KeyCode.Escape);
        }

        /// <summary>
        /// Navigation shortcuts are blocked by any modal, by the early intro steps, by the licence
        /// game owning the keyboard, or while the PC Store selection layer is open. Resolving the
        /// PC Store view here may cache it on first use.
        /// </summary>
        public bool IsNavigationInputBlocked
        {
            get
            {
                if (IsEscapeBlockedByModal() || IsIntroNavigationShortcutBlocked() || IsLicenceGameKeyboardActive())
                {
                    return true;
                }

                PCStorePanelView pcStoreView = ResolvePcStorePanelView();
                return pcStoreView != null && pcStoreView.IsSelectionLayerOpen;
            }
        }

        /// <summary>
        /// With no intro context bound, shortcuts are blocked whenever a game root exists, which
        /// includes the time while the root has no context yet, and allowed when there is none.
        /// Otherwise the decision is delegated, together with whether any opening readiness has
        /// been earned.
        /// </summary>
        private bool IsIntroNavigationShortcutBlocked()
        {
            if (introTutorialContext == null)
            {
                return InternetCafeGameRoot.HasInstance;
            }

            IntroProgressionState state = introTutorialContext.Intro != null ? introTutorialContext.Intro.State : null;
            bool hasOpeningFundsProgress = state != null && state.OpeningReadinessEarned > BigDouble.Zero;
            return ShouldBlockNavigationShortcutsForIntro(
                GetIntroTutorialStep(),
                hasOpeningFundsProgress);
        }

        /// <summary>
        /// No step, or any step whose enum value is at or above MiniGames, never blocks. Every
        /// earlier step blocks, except CafeViewUnlocked once opening readiness is above zero.
        /// Example: CafeViewUnlocked with 0 earned is blocked, with 10 earned it is not, and
        /// BuyStarterPc is blocked regardless of earnings.
        /// </summary>
        private static bool ShouldBlockNavigationShortcutsForIntro(
            IntroTutorialStepId step,
            bool hasOpeningFundsProgress)
        {
            if (step == IntroTutorialStepId.None || step >= IntroTutorialStepId.MiniGames)
            {
                return false;
            }

            return step != IntroTutorialStepId.CafeViewUnlocked || !hasOpeningFundsProgress;
        }

        /// <summary>
        /// Hides the tooltip and both tutorials, releases every subscription, and unlocks the Cafe
        /// Log tab so it is not left locked while this root is inactive. Clearing the intro
        /// subscriptions also drops introTutorialContext. As a result, the next enable's RefreshAll
        /// resets the tutorial presentation phases, the Cafe View visit flag and the pending mini
        /// games hint.
        /// </summary>
        private void OnDisable()
        {
            HideTooltip();
            panelTutorial?.Unbind();
            panelTutorial?.Cancel();
            HideIntroTutorial();
            ClearIntroTutorialSubscriptions();
            UnsubscribeIntroTutorialRouter();
            UnsubscribeCafeViewOpenDoors();
            UnsubscribeDashboardSelectedPcCafeView();
            UnsubscribeDashboardSelectedPcChanged();
            UnlockCafeLogCategories();
            ClearLanguageChangedEvent();
            UnsubscribeFromRuntimeRoot();
            UnsubscribeFromSettingsService();
        }

        /// <summary>
        /// Repeats the OnDisable teardown, which has no further effect when it has already run,
        /// because each unsubscribe method clears its tracked reference. It then destroys the
        /// affordable-upgrade bubble clone that this component created and disposes the panel
        /// tutorial.
        /// </summary>
        private void OnDestroy()
        {
            ClearIntroTutorialSubscriptions();
            UnsubscribeIntroTutorialRouter();
            UnsubscribeCafeViewOpenDoors();
            UnsubscribeDashboardSelectedPcCafeView();
            UnsubscribeDashboardSelectedPcChanged();
            UnlockCafeLogCategories();
            ClearLanguageChangedEvent();
            UnsubscribeFromRuntimeRoot();
            UnsubscribeFromSettingsService();

            if (affordableUpgradeTutorialTooltipView != null)
            {
                Destroy(affordableUpgradeTutorialTooltipView.gameObject);
                affordableUpgradeTutorialTooltipView = null;
            }

            panelTutorial?.Dispose();
            panelTutorial = null;

            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Refreshes all bound UI panels from the current runtime context.
        /// </summary>
        public void RefreshAll()
        {
            // All three checks must pass before a context is used. If any fails, every
            // context-dependent view is detached: the intro tutorial is unbound, the Cafe View
            // gets Bind(null), the Open Doors handler is dropped and the Cafe Log signal is marked
            // unavailable. The name prompt and the taskbar availability are still refreshed.
            if (!InternetCafeGameRoot.HasInstance
                || !InternetCafeGameRoot.Instance.HasContext
                || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                lastBoundContext = null;
                BindIntroTutorial(null);
                SubscribeDashboardSelectedPcCafeView();
                RefreshCafeLogState(null);
                SubscribeCafeViewOpenDoors(null);
                CafeViewPanelView detachedCafeView = ResolveCafeViewPanelView();
                if (detachedCafeView != null)
                {
                    detachedCafeView.Bind(null);
                }

                if (newGameCafeNameView != null)
                {
                    newGameCafeNameView.RefreshVisibility();
                }

                if (taskbarView != null)
                {
                    taskbarView.RefreshAvailability();
                }

                HideIntroTutorial();
                return;
            }

            // With a context, the views are bound first and the intro tutorial last, so intro
            // targets are looked up after the views have been bound to this context. Cafe Log
            // state is recomputed at the end because it reads the current panel and the
            // selected-PC view state.
            lastBoundContext = context;
            // Hands the Ready PCs panel's generation config to the context's Ready PCs service
            // before any view refreshes. This is skipped when the PC Store view or its Ready PCs
            // panel cannot be resolved.
            ShareReadyPcGenerationConfig(context);
            if (newGameCafeNameView != null)
            {
                newGameCafeNameView.RefreshVisibility();
            }

            if (statisticsHudView != null)
            {
                statisticsHudView.Bind(context);
                statisticsHudView.RefreshNow();
            }

            if (cafeLogView != null)
            {
                cafeLogView.Bind(context);
            }

            // The selected-PC cafe preview subscription does not depend on the context, so both
            // branches refresh it.
            SubscribeDashboardSelectedPcCafeView();

            if (taskbarView != null)
            {
                taskbarView.BindRuntimeContext(context);
                taskbarView.RefreshAvailability();
            }

            if (dashboardPanelView != null)
            {
                // The dashboard is only refreshed here; it is not handed the context.
                dashboardPanelView.RefreshAll();
            }

            if (researchPanelView != null)
            {
                researchPanelView.Bind(context);
                researchPanelView.RefreshNow();
            }

            CafeViewPanelView cafeView = ResolveCafeViewPanelView();
            if (cafeView != null)
            {
                // The Open Doors request is routed to HandleOpenDoorsRequested. The subscription
                // is keyed on the view instance, so repeated refreshes leave it unchanged.
                SubscribeCafeViewOpenDoors(cafeView);
                cafeView.Bind(context);
                cafeView.RefreshNow();
            }

            BindIntroTutorial(context);
            RefreshIntroTutorial();
            RefreshCafeLogState(context);
        }

        /// <summary>
        /// Opens the PC Store for a concrete dashboard included-part slot without changing money or parts.
        /// </summary>
        /// <param name="slotIndex">Zero-based dashboard PC slot index.</param>
        /// <param name="category">Included part category that the player wants to inspect.</param>
        public void OpenPcStoreForIncludedPart(int slotIndex, PcComponentType category)
        {
            // Does nothing when there is no router or the PC Store panel is not available yet.
            // Otherwise it switches to the store and then points the parts list at the given slot
            // and category.
            if (mainPanelRouter == null || !mainPanelRouter.IsPanelAvailable(PanelId.PCStore))
            {
                return;
            }

            mainPanelRouter.ShowPanel(PanelId.PCStore);

            PCStorePanelView storePanel = ResolvePcStorePanelView();
            if (storePanel != null)
            {
                storePanel.ShowPCPartsForTarget(slotIndex, category);
                storePanel.Refresh();
            }
        }

        /// <summary>
        /// Opens the PC Store Ready PCs list targeted at a concrete dashboard slot, ready for an instant swap purchase.
        /// </summary>
        /// <param name="slotIndex">Zero-based target dashboard slot index.</param>
        public void OpenPcStoreForReadyPcPurchase(int slotIndex)
        {
            // Uses the same guard as OpenPcStoreForIncludedPart; the Ready PCs list is targeted at
            // the slot after the store panel is shown.
            if (mainPanelRouter == null || !mainPanelRouter.IsPanelAvailable(PanelId.PCStore))
            {
                return;
            }

            mainPanelRouter.ShowPanel(PanelId.PCStore);

            PCStorePanelView storePanel = ResolvePcStorePanelView();
            if (storePanel != null)
            {
                storePanel.ShowReadyPCsForTarget(slotIndex);
                storePanel.Refresh();
            }
        }

        /// <summary>
        /// Requests an icon for a PC component id (same lookup the PC Store uses).
        /// Returns false when no PC Store panel or icon is available.
        /// </summary>
        public bool TryGetPcComponentIcon(string componentId, out Sprite icon)
        {
            // The store view is resolved lazily from the panel root with inactive children
            // included, so the icon lookup can work before the store panel has ever been opened.
            PCStorePanelView storePanel = ResolvePcStorePanelView();
            if (storePanel != null)
            {
                return storePanel.TryGetComponentIcon(componentId, out icon);
            }

            icon = null;
            return false;
        }

        public void ShowTooltip(
            UnityEngine.Object owner,
            string title,
            string body,
            Vector2 screenPosition,
            RectTransform anchorRect = null)
        {
            // Forwards with no icon comparison content and no width override.
            ShowTooltip(
                owner,
                title,
                body,
                TooltipIconCompareContent.None,
                screenPosition,
                anchorRect);
        }

        /// <summary>
        /// Records the owner before showing; MoveTooltip and owner-specific HideTooltip compare
        /// against this owner. Nothing happens when no tooltip view exists and no prefab is set to
        /// create one. A maxWidthOverride of 0 is passed through to the view unchanged.
        /// </summary>
        public void ShowTooltip(
            UnityEngine.Object owner,
            string title,
            string body,
            TooltipIconCompareContent iconCompareContent,
            Vector2 screenPosition,
            RectTransform anchorRect = null,
            float maxWidthOverride = 0f)
        {
            EnsureTooltipView();

            if (tooltipView == null)
            {
                return;
            }

            tooltipOwner = owner;
            tooltipView.Show(title, body, iconCompareContent, screenPosition, anchorRect, maxWidthOverride);
        }

        /// <summary>
        /// Only the current owner can move the tooltip, and only when the view follows the pointer.
        /// A null owner matches only while no owner is recorded.
        /// </summary>
        public void MoveTooltip(
            UnityEngine.Object owner,
            Vector2 screenPosition,
            RectTransform anchorRect = null)
        {
            EnsureTooltipView();

            if (tooltipView == null || tooltipOwner != owner || !tooltipView.FollowPointer)
            {
                return;
            }

            tooltipView.UpdatePosition(screenPosition, anchorRect);
        }

        /// <summary>
        /// With no owner argument the tooltip is hidden unconditionally, as OnDisable does; with an
        /// owner, only that owner's tooltip is hidden. Ownership is cleared even when no tooltip
        /// view exists.
        /// </summary>
        public void HideTooltip(UnityEngine.Object owner = null)
        {
            if (owner != null && tooltipOwner != owner)
            {
                return;
            }

            tooltipOwner = null;
            if (tooltipView != null)
            {
                tooltipView.Hide();
            }
        }

        /// <summary>
        /// Returns false and logs when no dialog is assigned, which tells callers that nothing was
        /// shown. A null or empty cancelLabel becomes the localized common cancel text, and cancel
        /// may be null.
        /// </summary>
        public bool TryShowConfirmation(
            string title,
            string message,
            string confirmLabel,
            Action confirm,
            Action cancel = null,
            string cancelLabel = null)
        {
            if (confirmationDialog == null)
            {
                Debug.LogWarning("InternetCafeUiRoot requires a ConfirmationDialogView reference.", this);
                return false;
            }

            string resolvedCancelLabel = string.IsNullOrEmpty(cancelLabel) ? Loc.Get("common.cancel") : cancelLabel;
            confirmationDialog.Show(
                title,
                message,
                confirmLabel,
                resolvedCancelLabel,
                confirm,
                cancel);
            return true;
        }

        /// <summary>
        /// Creates the tooltip from the prefab only when no instance is assigned and a prefab is
        /// set. Its parent is tooltipLayer, else the canvas, else this object. The copy takes the
        /// prefab's name instead of Unity's "(Clone)" suffix and starts hidden.
        /// </summary>
        private void EnsureTooltipView()
        {
            if (tooltipView != null || tooltipViewPrefab == null)
            {
                return;
            }

            Transform parent = tooltipLayer != null
                ? tooltipLayer
                : canvas != null
                    ? canvas.transform
                    : transform;

            tooltipView = Instantiate(tooltipViewPrefab, parent);
            tooltipView.name = tooltipViewPrefab.name;
            tooltipView.Hide();
        }

        /// <summary>
        /// Loads the toast prefab from Resources and instantiates it under achievementToastParent,
        /// else the canvas, else this object. With instantiateInWorldSpace false, the prefab's
        /// local layout is kept under the new parent. The instance is not stored, and a missing
        /// prefab only logs a warning.
        /// </summary>
        private void EnsureAchievementToastView()
        {
            AchievementToastView toastPrefab = Resources.Load<AchievementToastView>(
                "InternetCafeIdle/PF_AchievementToast");
            if (toastPrefab == null)
            {
                Debug.LogWarning(
                    "Achievement unlock toasts are disabled: no prefab at Resources/InternetCafeIdle/PF_AchievementToast.",
                    this);
                return;
            }

            Transform parent = achievementToastParent != null
                ? achievementToastParent
                : canvas != null
                    ? canvas.transform
                    : transform;
            AchievementToastView toastView = Instantiate(toastPrefab, parent, false);
            toastView.name = toastPrefab.name;
        }

        /// <summary>
        /// Lazily finds the scene tutorial bubble among this root's children, inactive ones
        /// included, and hides it as soon as it is found. Once found, it is kept and the search is
        /// not repeated.
        /// </summary>
        private void EnsureTutorialTooltipView()
        {
            if (tutorialTooltipView != null)
            {
                return;
            }

            tutorialTooltipView = GetComponentInChildren<TutorialTooltipView>(true);
            if (tutorialTooltipView != null)
            {
                tutorialTooltipView.Hide();
            }
        }

        /// <summary>
        /// Same lazy lookup for the presentation config, without hiding anything.
        /// </summary>
        private void EnsureIntroTutorialPresentationView()
        {
            if (introTutorialPresentationView != null)
            {
                return;
            }

            introTutorialPresentationView = GetComponentInChildren<IntroTutorialPresentationView>(true);
        }

        /// <summary>
        /// Tracks two context identities. A new startup context cancels the startup timer and
        /// resets the startup and warning flags. If the tutorial context is unchanged, only the
        /// subscriptions are re-ensured, each of which ignores repeated calls. Otherwise the old
        /// event subscriptions are dropped, the panel tutorial is cancelled and all session
        /// presentation state returns to its initial values before the new context is subscribed.
        /// Passing null detaches everything.
        /// </summary>
        private void BindIntroTutorial(InternetCafeGameContext context)
        {
            if (!ReferenceEquals(introTutorialStartupContext, context))
            {
                CancelIntroTutorialStartup();
                introTutorialStartupContext = context;
                introTutorialStartupCompleted = false;
                introActionButtonWarningLogged = false;
            }

            if (ReferenceEquals(introTutorialContext, context))
            {
                SubscribeIntroTutorialEventsIfActive();
                SubscribeIntroTutorialRouter();
                return;
            }

            ClearIntroTutorialSubscriptions();
            panelTutorial?.Cancel();
            introTutorialContext = context;
            routedIntroProcessorStepDuringPcStoreEntry = false;
            introTutorialPresentationPhaseStep = IntroTutorialStepId.None;
            starterPcTutorialPresentationPhase = StarterPcTutorialPresentationPhase.SelectStarterPc;
            processorTutorialPresentationPhase = ProcessorTutorialPresentationPhase.Selected;
            introCafeViewVisitedDuringSession = false;
            miniGamesTutorialPending = false;
            activeIntroTutorialStep = IntroTutorialStepId.None;
            activeIntroTutorialMessage = string.Empty;
            activeIntroTutorialTarget = null;
            activeIntroTutorialIndicatorTarget = null;
            activeIntroTutorialOffset = Vector2.zero;
            activeIntroTutorialUsesExactAnchor = false;
            activeIntroTutorialUsesDefaultPosition = false;
            if (introTutorialPresentationView != null)
            {
                introTutorialPresentationView.HideAllIndicators();
            }

            SubscribeIntroTutorialEventsIfActive();
            SubscribeIntroTutorialRouter();
        }

        /// <summary>
        /// Subscribes only while this component is active, a context is bound and no subscriptions
        /// exist yet, so calling it on every refresh never adds handlers twice. Progress, manual
        /// income, money and part install or replace events re-run the tutorial refresh; cafe
        /// status changes go to HandleCafeStatusChanged instead.
        /// </summary>
        private void SubscribeIntroTutorialEventsIfActive()
        {
            if (!isActiveAndEnabled || introTutorialContext == null || introTutorialSubscriptions.Count > 0)
            {
                return;
            }

            introTutorialSubscriptions.Add(introTutorialContext.Events.Subscribe<IntroProgressionChanged>(
                _ => RefreshIntroTutorial()));
            introTutorialSubscriptions.Add(introTutorialContext.Events.Subscribe<PcManualIncomeEarned>(
                _ => RefreshIntroTutorial()));
            introTutorialSubscriptions.Add(introTutorialContext.Events.Subscribe<MoneyChanged>(
                _ => RefreshIntroTutorial()));
            introTutorialSubscriptions.Add(introTutorialContext.Events.Subscribe<PcComponentInstalled>(
                _ => RefreshIntroTutorial()));
            introTutorialSubscriptions.Add(introTutorialContext.Events.Subscribe<PcComponentReplaced>(
                _ => RefreshIntroTutorial()));
            introTutorialSubscriptions.Add(introTutorialContext.Events.Subscribe<CafeStatusChanged>(
                _ => HandleCafeStatusChanged()));
        }

        /// <summary>
        /// Disposes each handle, skipping null entries, empties the list and forgets the context.
        /// Callers that rebind must set introTutorialContext again afterwards, as BindIntroTutorial
        /// does.
        /// </summary>
        private void ClearIntroTutorialSubscriptions()
        {
            for (int i = 0; i < introTutorialSubscriptions.Count; i++)
            {
                introTutorialSubscriptions[i]?.Dispose();
            }

            introTutorialSubscriptions.Clear();
            introTutorialContext = null;
        }

        /// <summary>
        /// The PC Store and taskbar subscriptions are refreshed on every call, because the store
        /// view is resolved lazily and may appear after the first call. The router's PanelChanged
        /// handler is attached once and guarded by introTutorialRouterSubscribed, and nothing is
        /// attached while this component is inactive.
        /// </summary>
        private void SubscribeIntroTutorialRouter()
        {
            SubscribeIntroTutorialPcStoreView();
            SubscribeIntroTutorialTaskbarView();

            if (!isActiveAndEnabled || mainPanelRouter == null || introTutorialRouterSubscribed)
            {
                return;
            }

            mainPanelRouter.PanelChanged += HandleIntroTutorialPanelChanged;
            introTutorialRouterSubscribed = true;
        }

        /// <summary>
        /// The flag is cleared even when the router is missing, so a later subscribe attempt is not
        /// skipped.
        /// </summary>
        private void UnsubscribeIntroTutorialRouter()
        {
            UnsubscribeIntroTutorialPcStoreView();
            UnsubscribeIntroTutorialTaskbarView();

            if (mainPanelRouter != null && introTutorialRouterSubscribed)
            {
                mainPanelRouter.PanelChanged -= HandleIntroTutorialPanelChanged;
            }

            introTutorialRouterSubscribed = false;
        }

        /// <summary>
        /// Moves the StartMenuOpened subscription to the current taskbarView. It returns early when
        /// already attached to that instance, including when both references are null, and while
        /// this component is inactive.
        /// </summary>
        private void SubscribeIntroTutorialTaskbarView()
        {
            if (!isActiveAndEnabled || subscribedIntroTutorialTaskbarView == taskbarView)
            {
                return;
            }

            UnsubscribeIntroTutorialTaskbarView();
            subscribedIntroTutorialTaskbarView = taskbarView;

            if (subscribedIntroTutorialTaskbarView != null)
            {
                subscribedIntroTutorialTaskbarView.StartMenuOpened += HandleIntroTutorialStartMenuOpened;
            }
        }

        private void UnsubscribeIntroTutorialTaskbarView()
        {
            if (subscribedIntroTutorialTaskbarView != null)
            {
                subscribedIntroTutorialTaskbarView.StartMenuOpened -= HandleIntroTutorialStartMenuOpened;
            }

            subscribedIntroTutorialTaskbarView = null;
        }

        /// <summary>
        /// Opening the Start menu ends the closing MiniGames hint; this is a no-op unless that hint
        /// is pending.
        /// </summary>
        private void HandleIntroTutorialStartMenuOpened()
        {
            DismissMiniGamesTutorial();
        }

        /// <summary>
        /// Follows the lazily resolved PC Store view. Whenever the store reports that an intro
        /// tutorial target changed, the intro bubble is refreshed and re-placed.
        /// </summary>
        private void SubscribeIntroTutorialPcStoreView()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            PCStorePanelView pcStoreView = ResolvePcStorePanelView();
            if (subscribedIntroTutorialPcStoreView == pcStoreView)
            {
                return;
            }

            UnsubscribeIntroTutorialPcStoreView();
            subscribedIntroTutorialPcStoreView = pcStoreView;

            if (subscribedIntroTutorialPcStoreView != null)
            {
                subscribedIntroTutorialPcStoreView.IntroTutorialTargetChanged += HandleIntroTutorialTargetChanged;
            }
        }

        private void UnsubscribeIntroTutorialPcStoreView()
        {
            if (subscribedIntroTutorialPcStoreView != null)
            {
                subscribedIntroTutorialPcStoreView.IntroTutorialTargetChanged -= HandleIntroTutorialTargetChanged;
            }

            subscribedIntroTutorialPcStoreView = null;
        }

        private void HandleIntroTutorialTargetChanged()
        {
            RefreshIntroTutorial();
        }

        /// <summary>
        /// Restarts both phase machines whenever the step differs from the one they were tracking.
        /// Only BuyStarterPc with an active store is then driven by the store: a starter selection
        /// moves SelectStarterPc to TargetDesk but never pulls Cost back, and losing the selection
        /// returns to SelectStarterPc. Example: pick a card and the phase becomes TargetDesk, press
        /// Next for Cost, clear the selection for SelectStarterPc.
        /// </summary>
        private void SynchronizeIntroTutorialPresentationPhase(IntroTutorialStepId step)
        {
            if (introTutorialPresentationPhaseStep != step)
            {
                introTutorialPresentationPhaseStep = step;
                starterPcTutorialPresentationPhase = StarterPcTutorialPresentationPhase.SelectStarterPc;
                processorTutorialPresentationPhase = ProcessorTutorialPresentationPhase.Selected;
            }

            PCStorePanelView pcStoreView;
            if (step != IntroTutorialStepId.BuyStarterPc || !TryGetActivePcStorePanel(out pcStoreView))
            {
                return;
            }

            if (pcStoreView.HasStarterPcSelection)
            {
                if (starterPcTutorialPresentationPhase == StarterPcTutorialPresentationPhase.SelectStarterPc)
                {
                    starterPcTutorialPresentationPhase = StarterPcTutorialPresentationPhase.TargetDesk;
                }
            }
            else
            {
                starterPcTutorialPresentationPhase = StarterPcTutorialPresentationPhase.SelectStarterPc;
            }
        }

        /// <summary>
        /// Runs on every panel switch. Leaving the PC Store re-arms the one-time processor
        /// redirection for the next store visit. Opening Research may complete the tutorial first,
        /// so the refresh that follows already sees the completed state. The Cafe Log lock is
        /// recomputed afterwards because it depends on the current panel.
        /// </summary>
        private void HandleIntroTutorialPanelChanged(PanelId panelId)
        {
            if (panelId != PanelId.PCStore)
            {
                routedIntroProcessorStepDuringPcStoreEntry = false;
            }
            else
            {
                // Pre-target the PC Store at the dashboard's selected PC so
                // the Incl. Parts pane-swap tutorial appears on the very next
                // frame instead of a frame after the entry refresh.
                ApplyDashboardTargetToPcStore();
            }

            if (panelId == PanelId.Research)
            {
                TryCompleteIntroTutorialFromResearchPanel();
            }

            RefreshIntroTutorial();
            RefreshCafeLogState(lastBoundContext);
        }

        /// <summary>
        /// A negative SelectedSlotIndex means no dashboard PC is selected; the store then keeps
        /// whatever target it already had.
        /// </summary>
        private void ApplyDashboardTargetToPcStore()
        {
            if (dashboardPanelView == null || dashboardPanelView.SelectedSlotIndex < 0)
            {
                return;
            }

            PCStorePanelView pcStorePanel = ResolvePcStorePanelView();
            if (pcStorePanel != null)
            {
                pcStorePanel.SetTargetForStoreEntry(dashboardPanelView.SelectedSlotIndex);
            }
        }

        /// <summary>
        /// Entry point for event handlers. Any pending retry is dropped because this refresh
        /// supersedes it, and one new retry is allowed if placement fails.
        /// </summary>
        private void RefreshIntroTutorial()
        {
            CancelIntroTutorialPlacementRetry();
            RefreshIntroTutorial(true);
        }

        /// <summary>
        /// Order matters here. The store may first be redirected to the processor parts, which
        /// changes store targets, and the Cafe View visit is latched, which can change the step.
        /// Only then is the step derived, the phases synced, the startup timer managed, and the
        /// message and placement resolved. Comparing against the cached active state re-shows the
        /// bubble only on a step change and updates it in place on a message or placement change.
        /// When nothing changed, the bubble is left alone but indicators, the action button, the
        /// affordable hint and skip are still refreshed.
        /// </summary>
        private void RefreshIntroTutorial(bool allowPlacementRetry)
        {
            EnsureTutorialTooltipView();
            EnsureIntroTutorialPresentationView();
            RouteIntroProcessorStepToPcStoreIfNeeded();
            UpdateIntroCafeViewVisitedState();
            IntroTutorialStepId step = GetIntroTutorialStep();
            if (step == IntroTutorialStepId.None)
            {
                HideIntroTutorial();
                return;
            }

            SynchronizeIntroTutorialPresentationPhase(step);
            UpdateIntroTutorialStartup(step);
            string message = GetIntroTutorialMessage(step);
            IntroTutorialPlacement placement = ResolveIntroTutorialPlacement(step);
            RectTransform target = placement.Target;
            Vector2 offset = placement.Offset;
            bool stepChanged = activeIntroTutorialStep != step;
            bool messageChanged = !string.Equals(activeIntroTutorialMessage, message, StringComparison.Ordinal);
            bool placementChanged = activeIntroTutorialTarget != target
                                    || activeIntroTutorialIndicatorTarget != placement.RuntimeIndicatorTarget
                                    || activeIntroTutorialOffset != offset
                                    || activeIntroTutorialUsesExactAnchor != placement.UsesExactAnchor
                                    || activeIntroTutorialUsesDefaultPosition != placement.UsesDefaultPosition;

            // With no tutorial bubble in the hierarchy nothing is drawn. The cached state is still
            // recorded as if the bubble had been shown, and the indicators and the affordable hint
            // are hidden.
            if (tutorialTooltipView == null)
            {
                HideAffordableUpgradeTutorial();
                activeIntroTutorialStep = step;
                activeIntroTutorialMessage = message;
                activeIntroTutorialTarget = target;
                activeIntroTutorialIndicatorTarget = placement.RuntimeIndicatorTarget;
                activeIntroTutorialOffset = offset;
                activeIntroTutorialUsesExactAnchor = placement.UsesExactAnchor;
                activeIntroTutorialUsesDefaultPosition = placement.UsesDefaultPosition;
                if (introTutorialPresentationView != null)
                {
                    introTutorialPresentationView.HideAllIndicators();
                }
                return;
            }

            // placed stays true when nothing needed updating; only the TryShow and TrySet calls
            // can report that a target could not be used.
            bool placed = true;
            if (stepChanged)
            {
                // Default-position steps such as the intro overview use Show and SetMessage, which
                // report no failure. Anchored steps use the exact-anchor variants when the
                // presentation config supplied an anchor, otherwise the target plus offset. A
                // default-constructed placement, returned when no target was found, has a null
                // Target and neither flag set, so it goes down the TryShowAt path with a null
                // target.
                if (placement.UsesDefaultPosition)
                {
                    tutorialTooltipView.Show(message, true);
                }
                else
                {
                    placed = placement.UsesExactAnchor
                        ? tutorialTooltipView.TryShowAtAnchor(message, target, true)
                        : tutorialTooltipView.TryShowAt(message, target, offset, true);
                }
            }
            else if (messageChanged || placementChanged)
            {
                if (placement.UsesDefaultPosition)
                {
                    tutorialTooltipView.SetMessage(message, false);
                }
                else
                {
                    placed = placement.UsesExactAnchor
                        ? tutorialTooltipView.TrySetMessageAtAnchor(message, target, false)
                        : tutorialTooltipView.TrySetMessageAt(message, target, offset, false);
                }
            }

            // On failure the cache is reset to None, so the next refresh counts as a step change
            // and calls Show again. The retry coroutine starts only from a refresh that allowed
            // it, and the retry itself passes false, so a target still missing after one frame
            // does not cause repeated retries.
            if (!placed)
            {
                HideAffordableUpgradeTutorial();
                activeIntroTutorialStep = IntroTutorialStepId.None;
                activeIntroTutorialMessage = string.Empty;
                activeIntroTutorialTarget = null;
                activeIntroTutorialIndicatorTarget = null;
                activeIntroTutorialOffset = Vector2.zero;
                activeIntroTutorialUsesExactAnchor = false;
                activeIntroTutorialUsesDefaultPosition = false;
                if (introTutorialPresentationView != null)
                {
                    introTutorialPresentationView.HideAllIndicators();
                }

                if (allowPlacementRetry)
                {
                    introTutorialPlacementRetryRoutine = StartCoroutine(RetryIntroTutorialPlacementNextFrame());
                }
                return;
            }

            // Indicators and the action button are refreshed only after a successful placement.
            // The affordable hint and the skip button follow the cache update.
            if (introTutorialPresentationView != null)
            {
                introTutorialPresentationView.ShowIndicator(placement.IndicatorRoot, placement.RuntimeIndicatorTarget);
            }
            RefreshIntroTutorialAction(step);

            activeIntroTutorialStep = step;
            activeIntroTutorialMessage = message;
            activeIntroTutorialTarget = target;
            activeIntroTutorialIndicatorTarget = placement.RuntimeIndicatorTarget;
            activeIntroTutorialOffset = offset;
            activeIntroTutorialUsesExactAnchor = placement.UsesExactAnchor;
            activeIntroTutorialUsesDefaultPosition = placement.UsesDefaultPosition;
            RefreshAffordableUpgradeTutorial(step);
            RefreshIntroTutorialSkip(step);
        }

        /// <summary>
        /// Skip is offered only while a real intro step is active and the tutorial is not yet
        /// completed; the MiniGames closing hint never shows it.
        /// </summary>
        private void RefreshIntroTutorialSkip(IntroTutorialStepId step)
        {
            if (tutorialTooltipView == null)
            {
                return;
            }

            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            IntroProgressionState introState = intro != null ? intro.State : null;
            if (step == IntroTutorialStepId.None
                || step == IntroTutorialStepId.MiniGames
                || introState == null
                || introState.IntroTutorialCompleted)
            {
                tutorialTooltipView.HideSkipButton();
                return;
            }

            tutorialTooltipView.TryShowSkipButton(HandleIntroTutorialSkipRequested);
        }

        /// <summary>
        /// Ignored when the tutorial is already complete or a confirmation dialog is open, so
        /// repeated clicks do not stack dialogs. The message depends on progress: before the
        /// starter PC purchase and before the cafe opens, the text includes the full-balance
        /// opening readiness amount; after that a generic message is used.
        /// </summary>
        private void HandleIntroTutorialSkipRequested()
        {
            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            if (intro == null
                || intro.State.IntroTutorialCompleted
                || (confirmationDialog != null && confirmationDialog.IsVisible))
            {
                return;
            }

            string openingReadiness = BigDoubleFormatter.FormatMoneyFullBalance(intro.GetOpeningReadinessAmount());
            string message;
            if (!intro.State.HasBoughtStarterPc)
            {
                message = Loc.Format("tutorial.skip.message_starter_pc", openingReadiness);
            }
            else if (!intro.State.CafeOpened)
            {
                message = Loc.Format("tutorial.skip.message_open_cafe", openingReadiness);
            }
            else
            {
                message = Loc.Get("tutorial.skip.message");
            }

            TryShowConfirmation(
                Loc.Get("tutorial.skip.title"),
                message,
                Loc.Get("tutorial.skip.confirm"),
                ConfirmIntroTutorialSkip);
        }

        /// <summary>
        /// Runs from the dialog's confirm action. A failed skip is only logged, and the tutorial is
        /// refreshed either way so the bubble reflects whatever state resulted.
        /// </summary>
        private void ConfirmIntroTutorialSkip()
        {
            if (introTutorialContext == null)
            {
                return;
            }

            RuntimeActionResult result = introTutorialContext.SkipIntroTutorial();
            if (result.Failed)
            {
                Debug.LogWarning("Intro tutorial skip failed: " + result.FailureReason + " " + result.Message, this);
            }

            RefreshIntroTutorial();
        }

        /// <summary>
        /// Shows a second bubble at the selected dashboard PC's included-parts area during
        /// CafeOpeningFunds, while the Dashboard is current and that PC has at least one affordable
        /// upgrade. The affordability analysis only runs when a target exists. Like the main
        /// bubble, it is shown fresh when hidden and updated in place only when the message or
        /// target changes; a failed placement hides it.
        /// </summary>
        private void RefreshAffordableUpgradeTutorial(IntroTutorialStepId step)
        {
            RectTransform target = null;
            bool hasTarget = dashboardPanelView != null
                             && dashboardPanelView.TryGetSelectedPcIncludedPartsTutorialTarget(out target);
            bool hasAffordableUpgrade = hasTarget && HasAffordableUpgradeForSelectedDashboardPc();
            PanelId currentPanelId = mainPanelRouter != null ? mainPanelRouter.CurrentPanelId : (PanelId)(-1);
            if (!ShouldShowAffordableUpgradeTutorial(step, currentPanelId, hasTarget, hasAffordableUpgrade))
            {
                HideAffordableUpgradeTutorial();
                return;
            }

            EnsureAffordableUpgradeTutorialTooltipView();
            if (affordableUpgradeTutorialTooltipView == null)
            {
                HideAffordableUpgradeTutorial();
                return;
            }

            string message = Loc.Get("tutorial.step.cafe_opening_funds.upgrade_available");
            bool messageChanged = !string.Equals(
                activeAffordableUpgradeTutorialMessage,
                message,
                StringComparison.Ordinal);
            bool targetChanged = activeAffordableUpgradeTutorialTarget != target;
            bool placed = true;
            if (!isAffordableUpgradeTutorialVisible)
            {
                placed = affordableUpgradeTutorialTooltipView.TryShowAt(
                    message,
                    target,
                    IntroAffordableUpgradeTooltipOffset,
                    true);
            }
            else if (messageChanged || targetChanged)
            {
                placed = affordableUpgradeTutorialTooltipView.TrySetMessageAt(
                    message,
                    target,
                    IntroAffordableUpgradeTooltipOffset,
                    false);
            }

            if (!placed)
            {
                HideAffordableUpgradeTutorial();
                return;
            }

            isAffordableUpgradeTutorialVisible = true;
            activeAffordableUpgradeTutorialMessage = message;
            activeAffordableUpgradeTutorialTarget = target;
        }

        /// <summary>
        /// Clones the main tutorial bubble once, under the same parent, and requires the main
        /// bubble to exist. The skip button is hidden on the source first so the clone does not
        /// carry it.
        /// </summary>
        private void EnsureAffordableUpgradeTutorialTooltipView()
        {
            if (affordableUpgradeTutorialTooltipView != null || tutorialTooltipView == null)
            {
                return;
            }

            tutorialTooltipView.HideSkipButton();
            affordableUpgradeTutorialTooltipView = Instantiate(
                tutorialTooltipView,
                tutorialTooltipView.transform.parent);
            affordableUpgradeTutorialTooltipView.name = tutorialTooltipView.name + " Affordable Upgrade";
            affordableUpgradeTutorialTooltipView.Hide();
        }

        /// <summary>
        /// Passes SelectedSlotIndex + 1 to the analyzer and reads the entry at SelectedSlotIndex,
        /// checking that the summary really belongs to that slot. Example: with slot 2 selected, 3
        /// is passed, and summaries[2] must report SlotIndex 2 and at least one affordable upgrade.
        /// A shorter result, a null entry or a missing catalog yields false.
        /// </summary>
        private bool HasAffordableUpgradeForSelectedDashboardPc()
        {
            if (introTutorialContext == null
                || introTutorialContext.ComponentCatalog == null
                || dashboardPanelView == null
                || dashboardPanelView.SelectedSlotIndex < 0)
            {
                return false;
            }

            int slotIndex = dashboardPanelView.SelectedSlotIndex;
            IReadOnlyList<PcAffordableUpgradeSummary> summaries = PCStoreUpgradeAvailabilityAnalyzer
                .AnalyzeAffordableUpgrades(
                    introTutorialContext,
                    introTutorialContext.ComponentCatalog,
                    slotIndex + 1);
            if (summaries == null || slotIndex >= summaries.Count)
            {
                return false;
            }

            PcAffordableUpgradeSummary summary = summaries[slotIndex];
            return summary != null && summary.SlotIndex == slotIndex && summary.HasAnyAffordableUpgrade;
        }

        /// <summary>
        /// All four conditions must hold. For example, the same affordable upgrade shows nothing
        /// while the PC Store panel is current, or during any step other than CafeOpeningFunds.
        /// </summary>
        private static bool ShouldShowAffordableUpgradeTutorial(
            IntroTutorialStepId step,
            PanelId panelId,
            bool hasTarget,
            bool hasAffordableUpgrade)
        {
            return step == IntroTutorialStepId.CafeOpeningFunds
                   && panelId == PanelId.Dashboard
                   && hasTarget
                   && hasAffordableUpgrade;
        }

        /// <summary>
        /// Clears the cached message and target along with the visible flag, so the next show is
        /// treated as fresh.
        /// </summary>
        private void HideAffordableUpgradeTutorial()
        {
            if (affordableUpgradeTutorialTooltipView != null)
            {
                affordableUpgradeTutorialTooltipView.Hide();
            }

            isAffordableUpgradeTutorialVisible = false;
            activeAffordableUpgradeTutorialMessage = string.Empty;
            activeAffordableUpgradeTutorialTarget = null;
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one handler attached, however many
        /// times OnEnable runs.
        /// </summary>
        private void SubscribeDashboardSelectedPcChanged()
        {
            if (dashboardPanelView == null)
            {
                return;
            }

            dashboardPanelView.SelectedPcChanged -= HandleDashboardSelectedPcChanged;
            dashboardPanelView.SelectedPcChanged += HandleDashboardSelectedPcChanged;
        }

        private void UnsubscribeDashboardSelectedPcChanged()
        {
            if (dashboardPanelView != null)
            {
                dashboardPanelView.SelectedPcChanged -= HandleDashboardSelectedPcChanged;
            }
        }

        /// <summary>
        /// A new dashboard selection changes which PC's included-parts area and upgrades the
        /// affordable hint uses, so the tutorial is refreshed.
        /// </summary>
        private void HandleDashboardSelectedPcChanged()
        {
            RefreshIntroTutorial();
        }

        /// <summary>
        /// The timer runs only for IntroOverview before startup completes; any other step, or a
        /// completed startup, cancels it. At most one timer runs at a time, and none is started
        /// while this component is inactive.
        /// </summary>
        private void UpdateIntroTutorialStartup(IntroTutorialStepId step)
        {
            if (step != IntroTutorialStepId.IntroOverview || introTutorialStartupCompleted)
            {
                CancelIntroTutorialStartup();
                return;
            }

            if (introTutorialStartupRoutine == null && isActiveAndEnabled)
            {
                introTutorialStartupRoutine = StartCoroutine(CompleteIntroTutorialStartup());
            }
        }

        /// <summary>
        /// Waits in real time, so Time.timeScale does not affect it. The routine field is cleared
        /// first so a later cancel does not try to stop a finished coroutine. If the player has
        /// moved past the overview, the flag is left unset. Otherwise startup is marked complete
        /// and the cached step and message are cleared, so the refresh treats the overview as a new
        /// step and re-shows the bubble with the overview text and its Next button.
        /// </summary>
        private IEnumerator CompleteIntroTutorialStartup()
        {
            yield return new WaitForSecondsRealtime(IntroStartupMessageDurationSeconds);

            introTutorialStartupRoutine = null;
            if (!isActiveAndEnabled || GetIntroTutorialStep() != IntroTutorialStepId.IntroOverview)
            {
                yield break;
            }

            introTutorialStartupCompleted = true;
            activeIntroTutorialStep = IntroTutorialStepId.None;
            activeIntroTutorialMessage = string.Empty;

            RefreshIntroTutorial();
        }

        /// <summary>
        /// Leaves introTutorialStartupCompleted unchanged, so a cancelled timer is simply started
        /// again by the next IntroOverview refresh.
        /// </summary>
        private void CancelIntroTutorialStartup()
        {
            if (introTutorialStartupRoutine == null)
            {
                return;
            }

            StopCoroutine(introTutorialStartupRoutine);
            introTutorialStartupRoutine = null;
        }

        /// <summary>
        /// Picks at most one action for the step: the overview once startup has completed, the
        /// MiniGames dismissal with the "got it" label, the starter PC target-desk phase, or the
        /// processor Selected and TargetDesk phases. The last two apply only while the PC Store is
        /// current, and Cost phases show no button. If the bubble has no usable button, one warning
        /// is logged until a later show succeeds.
        /// </summary>
        private void RefreshIntroTutorialAction(IntroTutorialStepId step)
        {
            if (tutorialTooltipView == null)
            {
                return;
            }

            Action action = null;
            string actionLabel = "tutorial.action.next";
            if (step == IntroTutorialStepId.IntroOverview && introTutorialStartupCompleted)
            {
                action = HandleIntroOverviewContinue;
            }
            else if (step == IntroTutorialStepId.MiniGames)
            {
                action = DismissMiniGamesTutorial;
                actionLabel = "tutorial.action.got_it";
            }
            else if (step == IntroTutorialStepId.BuyStarterPc
                     && IsPcStorePanelActive()
                     && starterPcTutorialPresentationPhase == StarterPcTutorialPresentationPhase.TargetDesk)
            {
                action = HandleStarterPcTargetDeskContinue;
            }
            else if (step == IntroTutorialStepId.UpgradeProcessor
                     && IsPcStorePanelActive()
                     && processorTutorialPresentationPhase != ProcessorTutorialPresentationPhase.Cost)
            {
                action = HandleProcessorTutorialContinue;
            }

            if (action == null)
            {
                tutorialTooltipView.HideActionButton();
                return;
            }

            if (tutorialTooltipView.TryShowActionButton(Loc.Get(actionLabel), action))
            {
                introActionButtonWarningLogged = false;
                return;
            }

            if (!introActionButtonWarningLogged)
            {
                Debug.LogWarning(
                    "TutorialTooltipView requires an action Button and TMP_Text for tutorial Next actions.",
                    tutorialTooltipView);
                introActionButtonWarningLogged = true;
            }
        }

        /// <summary>
        /// Hides the button immediately, then records the acknowledgement on the intro service.
        /// GetIntroTutorialStep returns BuyStarterPc once IntroOverviewAcknowledged is set.
        /// </summary>
        private void HandleIntroOverviewContinue()
        {
            if (tutorialTooltipView != null)
            {
                tutorialTooltipView.HideActionButton();
            }

            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            if (intro == null)
            {
                return;
            }

            intro.AcknowledgeIntroOverview();
        }

        /// <summary>
        /// Clearing the pending flag makes GetIntroTutorialStep return None for the completed
        /// tutorial, so the refresh hides the bubble.
        /// </summary>
        private void DismissMiniGamesTutorial()
        {
            if (!miniGamesTutorialPending)
            {
                return;
            }

            miniGamesTutorialPending = false;
            RefreshIntroTutorial();
        }

        /// <summary>
        /// Re-checks the step and phase because the button callback can arrive after either has
        /// changed. Advancing to Cost makes the next refresh target the starter PC purchase button.
        /// </summary>
        private void HandleStarterPcTargetDeskContinue()
        {
            if (GetIntroTutorialStep() != IntroTutorialStepId.BuyStarterPc
                || starterPcTutorialPresentationPhase != StarterPcTutorialPresentationPhase.TargetDesk)
            {
                return;
            }

            starterPcTutorialPresentationPhase = StarterPcTutorialPresentationPhase.Cost;
            RefreshIntroTutorial();
        }

        /// <summary>
        /// Advances Selected to TargetDesk to Cost, one click at a time. In Cost, or on any other
        /// step, a click does nothing.
        /// </summary>
        private void HandleProcessorTutorialContinue()
        {
            if (GetIntroTutorialStep() != IntroTutorialStepId.UpgradeProcessor)
            {
                return;
            }

            if (processorTutorialPresentationPhase == ProcessorTutorialPresentationPhase.Selected)
            {
                processorTutorialPresentationPhase = ProcessorTutorialPresentationPhase.TargetDesk;
            }
            else if (processorTutorialPresentationPhase == ProcessorTutorialPresentationPhase.TargetDesk)
            {
                processorTutorialPresentationPhase = ProcessorTutorialPresentationPhase.Cost;
            }
            else
            {
                return;
            }

            RefreshIntroTutorial();
        }

        /// <summary>
        /// Waits a single frame so targets created or laid out this frame can be found, then
        /// refreshes once without allowing a further retry.
        /// </summary>
        private IEnumerator RetryIntroTutorialPlacementNextFrame()
        {
            yield return null;

            introTutorialPlacementRetryRoutine = null;
            if (isActiveAndEnabled)
            {
                RefreshIntroTutorial(false);
            }
        }

        private void CancelIntroTutorialPlacementRetry()
        {
            if (introTutorialPlacementRetryRoutine == null)
            {
                return;
            }

            StopCoroutine(introTutorialPlacementRetryRoutine);
            introTutorialPlacementRetryRoutine = null;
        }

        /// <summary>
        /// Stops both coroutines, hides the bubble, the affordable hint and the indicators, and
        /// resets the display cache so the next refresh re-shows from scratch. The presentation
        /// phases, the visit flag and the mini games flag are not touched.
        /// </summary>
        private void HideIntroTutorial()
        {
            CancelIntroTutorialPlacementRetry();
            CancelIntroTutorialStartup();

            if (tutorialTooltipView != null)
            {
                tutorialTooltipView.Hide();
            }

            HideAffordableUpgradeTutorial();

            if (introTutorialPresentationView != null)
            {
                introTutorialPresentationView.HideAllIndicators();
            }

            activeIntroTutorialStep = IntroTutorialStepId.None;
            activeIntroTutorialMessage = string.Empty;
            activeIntroTutorialTarget = null;
            activeIntroTutorialIndicatorTarget = null;
            activeIntroTutorialOffset = Vector2.zero;
            activeIntroTutorialUsesExactAnchor = false;
            activeIntroTutorialUsesDefaultPosition = false;
        }

        /// <summary>
        /// Checks run in progression order, and the first unmet condition decides. No state gives
        /// None. A completed tutorial gives MiniGames while that hint is pending and Research is
        /// not current, else None. Without a starter PC: IntroOverview until acknowledged, then
        /// BuyStarterPc. With the first money goal open: ClickStarterPc until anything is earned,
        /// then FirstMoneyGoal. Then come UpgradeProcessor, GrandOpeningComplete (None while
        /// Research is current), OpeningReady, and CafeOpeningFunds or CafeViewUnlocked depending
        /// on a visit this session.
        /// </summary>
        private IntroTutorialStepId GetIntroTutorialStep()
        {
            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            IntroProgressionState state = intro != null ? intro.State : null;
            if (state == null)
            {
                return IntroTutorialStepId.None;
            }

            if (state.IntroTutorialCompleted)
            {
                if (miniGamesTutorialPending
                    && mainPanelRouter != null
                    && mainPanelRouter.CurrentPanelId != PanelId.Research)
                {
                    return IntroTutorialStepId.MiniGames;
                }

                return IntroTutorialStepId.None;
            }

            if (!state.HasBoughtStarterPc)
            {
                return state.IntroOverviewAcknowledged
                    ? IntroTutorialStepId.BuyStarterPc
                    : IntroTutorialStepId.IntroOverview;
            }

            if (!state.FirstMoneyGoalCompleted)
            {
                return state.FirstMoneyGoalEarned > BigDouble.Zero
                    ? IntroTutorialStepId.FirstMoneyGoal
                    : IntroTutorialStepId.ClickStarterPc;
            }

            if (!state.FirstTutorialPartInstalled)
            {
                return IntroTutorialStepId.UpgradeProcessor;
            }

            if (state.CafeOpened && state.ResearchUnlocked)
            {
                return mainPanelRouter == null || mainPanelRouter.CurrentPanelId != PanelId.Research
                    ? IntroTutorialStepId.GrandOpeningComplete
                    : IntroTutorialStepId.None;
            }

            // A non-null state implies introTutorialContext is non-null here, since the state was
            // read through it.
            if (introTutorialContext.CanOpenCafeFromIntro())
            {
                return IntroTutorialStepId.OpeningReady;
            }

            if (state.CafeViewUnlocked && introCafeViewVisitedDuringSession)
            {
                return IntroTutorialStepId.CafeOpeningFunds;
            }

            return state.CafeViewUnlocked
                ? IntroTutorialStepId.CafeViewUnlocked
                : IntroTutorialStepId.None;
        }

        /// <summary>
        /// Latches the visit only while Cafe View is current, the view is unlocked and the cafe is
        /// still closed. Once set, it stays until BindIntroTutorial resets it for a new context.
        /// </summary>
        private void UpdateIntroCafeViewVisitedState()
        {
            if (introCafeViewVisitedDuringSession || !IsCafeViewPanelActive())
            {
                return;
            }

            IntroProgressionState state = introTutorialContext != null && introTutorialContext.Intro != null
                ? introTutorialContext.Intro.State
                : null;
            if (state != null && state.CafeViewUnlocked && !state.CafeOpened)
            {
                introCafeViewVisitedDuringSession = true;
            }
        }

        /// <summary>
        /// Maps the step, plus the store phase when the PC Store is current, to a localization key.
        /// Outside the store, BuyStarterPc and UpgradeProcessor use texts pointing at the store.
        /// Steps without a case, including None, give an empty string.
        /// </summary>
        private string GetIntroTutorialMessage(IntroTutorialStepId step)
        {
            switch (step)
            {
                case IntroTutorialStepId.IntroOverview:
                    if (!introTutorialStartupCompleted)
                    {
                        return Loc.Get("tutorial.step.intro_starting");
                    }

                    return Loc.Get("tutorial.step.intro_overview");

                case IntroTutorialStepId.BuyStarterPc:
                {
                    if (!IsPcStorePanelActive())
                    {
                        return Loc.Get("tutorial.step.buy_starter_pc");
                    }

                    switch (starterPcTutorialPresentationPhase)
                    {
                        case StarterPcTutorialPresentationPhase.TargetDesk:
                            return Loc.Get("tutorial.step.buy_starter_pc.target_desk");
                        case StarterPcTutorialPresentationPhase.Cost:
                            return Loc.Get("tutorial.step.buy_starter_pc.cost");
                        default:
                            return Loc.Get("tutorial.step.buy_starter_pc");
                    }
                }

                case IntroTutorialStepId.ClickStarterPc:
                    return Loc.Get("tutorial.step.click_starter_pc");

                case IntroTutorialStepId.FirstMoneyGoal:
                    return GetFirstMoneyGoalMessage();

                case IntroTutorialStepId.UpgradeProcessor:
                {
                    if (!IsPcStorePanelActive())
                    {
                        return Loc.Get("tutorial.step.upgrade_processor.open_store");
                    }

                    switch (processorTutorialPresentationPhase)
                    {
                        case ProcessorTutorialPresentationPhase.Selected:
                            return Loc.Get("tutorial.step.upgrade_processor.selected");
                        case ProcessorTutorialPresentationPhase.TargetDesk:
                            return Loc.Get("tutorial.step.upgrade_processor.target_desk");
                        default:
                            return Loc.Get("tutorial.step.upgrade_processor.cost");
                    }
                }

                case IntroTutorialStepId.CafeViewUnlocked:
                    return Loc.Get("tutorial.step.cafe_view_unlocked");

                case IntroTutorialStepId.CafeOpeningFunds:
                    return GetCafeOpeningFundsTutorialMessage();

                // The wording depends on whether Cafe View, where the Open Doors target is looked
                // up, is the current panel.
                case IntroTutorialStepId.OpeningReady:
                    return IsCafeViewPanelActive()
                        ? Loc.Get("tutorial.step.opening_ready.open_doors")
                        : Loc.Get("tutorial.step.opening_ready");

                case IntroTutorialStepId.GrandOpeningComplete:
                    return Loc.Get("tutorial.step.research_available");

                case IntroTutorialStepId.MiniGames:
                    return Loc.Get("tutorial.step.mini_games");
            }

            return string.Empty;
        }

        /// <summary>
        /// Progress is capped at the goal so the text never shows more than the target. Example:
        /// 120 earned against a goal of 100 shows 100 of 100, while 40 earned shows 40 of 100. A
        /// missing intro service or state gives the fallback text.
        /// </summary>
        private string GetFirstMoneyGoalMessage()
        {
            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            IntroProgressionState state = intro != null ? intro.State : null;
            if (intro == null || state == null)
            {
                return Loc.Get("tutorial.first_money.fallback");
            }

            BigDouble goalAmount = intro.GetFirstMoneyGoalAmount();
            BigDouble progress = state.FirstMoneyGoalEarned;
            if (progress > goalAmount)
            {
                progress = goalAmount;
            }

            return Loc.Format(
                "tutorial.first_money.progress",
                BigDoubleFormatter.FormatMoney(progress),
                BigDoubleFormatter.FormatMoney(goalAmount));
        }

        /// <summary>
        /// Formats through the same status key twice: first the closed title and body, then that
        /// result with a progress cue. The cue shows current money capped at the opening readiness
        /// amount, so 500 held against 400 needed reads 400 of 400. With no intro service a fixed
        /// fallback amount is used, and with no wallet the money counts as zero.
        /// </summary>
        private string GetCafeOpeningFundsTutorialMessage()
        {
            string closedStatus = Loc.Format(
                "tutorial.cafe_view.status",
                Loc.Get("tutorial.cafe_view.closed_title"),
                Loc.Get("tutorial.cafe_view.closed_body"));

            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            BigDouble openingReadiness = intro != null
                ? intro.GetOpeningReadinessAmount()
                : (BigDouble)250;
            BigDouble currentMoney = introTutorialContext != null && introTutorialContext.Wallet != null
                ? introTutorialContext.Wallet.CurrentMoney
                : BigDouble.Zero;
            BigDouble displayedMoney = currentMoney > openingReadiness ? openingReadiness : currentMoney;
            string cue = Loc.Format(
                "tutorial.cafe_view.opening_progress_button",
                BigDoubleFormatter.FormatMoneyFullBalance(displayedMoney),
                BigDoubleFormatter.FormatMoneyFullBalance(openingReadiness));

            return Loc.Format("tutorial.cafe_view.status", closedStatus, cue);
        }

        /// <summary>
        /// Subscribes once to application language changes, and only when the game root exists and
        /// this component is active. On a change, the intro bubble text is recomputed and the panel
        /// tutorial is told about the new language. If the root is absent now, a later Start or
        /// OnEnable tries again.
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
                    RefreshIntroTutorial();
                    panelTutorial?.HandleLanguageChanged();
                });
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        /// <summary>
        /// Starts from the automatic placement, then lets the presentation config override it: a
        /// config anchor replaces the target and offset entirely, otherwise only the config's
        /// indicators are attached. When the PC Store phase demands a runtime target, that target
        /// replaces the configured indicators; it is applied even when the config has nothing for
        /// the step. This component is passed to the config as the
        /// IIntroTutorialRuntimeTargetProvider.
        /// </summary>
        private IntroTutorialPlacement ResolveIntroTutorialPlacement(IntroTutorialStepId step)
        {
            IntroTutorialPlacement placement = ResolveAutomaticIntroTutorialPlacement(step);
            bool requiresRuntimeTarget = TryGetRequiredIntroTutorialRuntimeTarget(
                out RectTransform requiredRuntimeTarget);

            IntroTutorialPresentationView presentation = introTutorialPresentationView;
            if (presentation != null
                && presentation.TryResolve(
                    step,
                    this,
                    out RectTransform exactAnchor,
                    out GameObject indicatorRoot,
                    out RectTransform runtimeIndicatorTarget))
            {
                if (requiresRuntimeTarget)
                {
                    indicatorRoot = null;
                    runtimeIndicatorTarget = requiredRuntimeTarget;
                }

                return exactAnchor != null
                    ? IntroTutorialPlacement.AtExactAnchor(exactAnchor, indicatorRoot, runtimeIndicatorTarget)
                    : placement.WithIndicators(indicatorRoot, runtimeIndicatorTarget);
            }

            if (requiresRuntimeTarget)
            {
                return placement.WithIndicators(null, requiredRuntimeTarget);
            }

            return placement;
        }

        /// <summary>
        /// For each step the in-panel element is preferred (the starter PC slot, the processor card
        /// or the Open Doors button), with the taskbar button of the panel to open as the fallback.
        /// The intro overview uses the default position, and MiniGames points at the Start button.
        /// When nothing is found, the default placement carries no target.
        /// </summary>
        private IntroTutorialPlacement ResolveAutomaticIntroTutorialPlacement(IntroTutorialStepId step)
        {
            RectTransform target;
            switch (step)
            {
                case IntroTutorialStepId.IntroOverview:
                    return IntroTutorialPlacement.AtDefaultPosition();

                case IntroTutorialStepId.BuyStarterPc:
                    return TryGetTaskbarTarget(PanelId.PCStore, out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;

                case IntroTutorialStepId.ClickStarterPc:
                case IntroTutorialStepId.FirstMoneyGoal:
                    if (TryGetStarterPcTarget(out target))
                    {
                        return new IntroTutorialPlacement(target, IntroPcSlotTooltipOffset);
                    }
                    return TryGetTaskbarTarget(PanelId.Dashboard, out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;

                case IntroTutorialStepId.UpgradeProcessor:
                    if (TryGetIntroProcessorCardTarget(out target))
                    {
                        return new IntroTutorialPlacement(target, IntroProcessorCardTooltipOffset);
                    }
                    return TryGetTaskbarTarget(PanelId.PCStore, out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;

                case IntroTutorialStepId.CafeViewUnlocked:
                    return TryGetTaskbarTarget(PanelId.CafeView, out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;

                case IntroTutorialStepId.CafeOpeningFunds:
                    if (TryGetOpenDoorsTarget(out target))
                    {
                        return new IntroTutorialPlacement(target, IntroCafeOpeningFundsTooltipOffset);
                    }
                    return TryGetTaskbarTarget(PanelId.CafeView, out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;

                case IntroTutorialStepId.OpeningReady:
                    if (TryGetOpenDoorsTarget(out target))
                    {
                        return new IntroTutorialPlacement(target, IntroOpenDoorsTooltipOffset);
                    }
                    return TryGetTaskbarTarget(PanelId.CafeView, out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;

                case IntroTutorialStepId.GrandOpeningComplete:
                    return TryGetTaskbarTarget(PanelId.Research, out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;

                case IntroTutorialStepId.MiniGames:
                    return taskbarView != null && taskbarView.TryGetStartButtonTarget(out target)
                        ? new IntroTutorialPlacement(target, IntroTaskbarTooltipOffset)
                        : default;
            }

            return default;
        }

        /// <summary>
        /// Uses the recorded starter PC slot, or slot 0 when the recorded index is negative:
        /// StarterPcSlotIndex -1 gives slot 0, and 3 gives slot 3.
        /// </summary>
        private bool TryGetStarterPcTarget(out RectTransform target)
        {
            target = null;
            if (dashboardPanelView == null)
            {
                return false;
            }

            int slotIndex = 0;
            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            IntroProgressionState state = intro != null ? intro.State : null;
            if (state != null && state.StarterPcSlotIndex >= 0)
            {
                slotIndex = state.StarterPcSlotIndex;
            }

            return dashboardPanelView.TryGetPcSlotTarget(slotIndex, out target);
        }

        /// <summary>
        /// Works only while the PC Store is current. It asks the intro service which processor the
        /// first tutorial part is and looks up that processor among the selected PC's parts in the
        /// store.
        /// </summary>
        private bool TryGetIntroProcessorCardTarget(out RectTransform target)
        {
            target = null;
            if (mainPanelRouter == null
                || mainPanelRouter.CurrentPanelId != PanelId.PCStore
                || introTutorialContext == null
                || introTutorialContext.Intro == null)
            {
                return false;
            }

            IntroProgressionService intro = introTutorialContext.Intro;
            if (!intro.TryGetFirstTutorialProcessorTarget(out int slotIndex, out string processorComponentId))
            {
                return false;
            }

            PCStorePanelView pcStoreView = ResolvePcStorePanelView();
            return pcStoreView != null
                   && pcStoreView.TryGetSelectedPcPartTarget(processorComponentId, out target);
        }

        /// <summary>
        /// Resolves a named runtime target, and each id resolves only while its own phase is
        /// current, so an id for an earlier or later phase returns false. Starter targets also
        /// require the BuyStarterPc step and an active store view, while processor targets leave
        /// the step check to TryGetIntroProcessorRuntimeTarget. Without a router nothing resolves.
        /// </summary>
        bool IIntroTutorialRuntimeTargetProvider.TryGetIntroTutorialRuntimeTarget(
            IntroTutorialRuntimeTargetId targetId,
            out RectTransform target)
        {
            target = null;
            if (mainPanelRouter == null)
            {
                return false;
            }

            switch (targetId)
            {
                case IntroTutorialRuntimeTargetId.StarterDashboardPcSlot:
                    return mainPanelRouter.CurrentPanelId == PanelId.Dashboard
                           && TryGetStarterPcTarget(out target);

                case IntroTutorialRuntimeTargetId.StarterReadyPcCard:
                    return GetIntroTutorialStep() == IntroTutorialStepId.BuyStarterPc
                           && starterPcTutorialPresentationPhase == StarterPcTutorialPresentationPhase.SelectStarterPc
                           && TryGetActivePcStorePanel(out PCStorePanelView cardStoreView)
                           && cardStoreView.TryGetStarterPcCardTutorialTarget(out target);

                case IntroTutorialRuntimeTargetId.StarterReadyPcTargetDesk:
                    return GetIntroTutorialStep() == IntroTutorialStepId.BuyStarterPc
                           && starterPcTutorialPresentationPhase == StarterPcTutorialPresentationPhase.TargetDesk
                           && TryGetActivePcStorePanel(out PCStorePanelView targetDeskStoreView)
                           && targetDeskStoreView.TryGetStarterPcTargetDeskTutorialTarget(out target);

                case IntroTutorialRuntimeTargetId.StarterReadyPcPurchaseButton:
                    return GetIntroTutorialStep() == IntroTutorialStepId.BuyStarterPc
                           && starterPcTutorialPresentationPhase == StarterPcTutorialPresentationPhase.Cost
                           && TryGetActivePcStorePanel(out PCStorePanelView purchaseStoreView)
                           && purchaseStoreView.TryGetStarterPcPurchaseTutorialTarget(out target);

                case IntroTutorialRuntimeTargetId.IntroProcessorSelectedSummary:
                    return processorTutorialPresentationPhase == ProcessorTutorialPresentationPhase.Selected
                           && TryGetIntroProcessorRuntimeTarget(targetId, out target);

                case IntroTutorialRuntimeTargetId.IntroProcessorTargetDesk:
                    return processorTutorialPresentationPhase == ProcessorTutorialPresentationPhase.TargetDesk
                           && TryGetIntroProcessorRuntimeTarget(targetId, out target);

                case IntroTutorialRuntimeTargetId.IntroProcessorCostButton:
                    return processorTutorialPresentationPhase == ProcessorTutorialPresentationPhase.Cost
                           && TryGetIntroProcessorRuntimeTarget(targetId, out target);
            }

            return false;
        }

        /// <summary>
        /// Applies only in the PC Store during BuyStarterPc or UpgradeProcessor. It maps the
        /// current phase to its runtime target id and resolves it through the explicit interface
        /// implementation above. Every other step returns false.
        /// </summary>
        private bool TryGetRequiredIntroTutorialRuntimeTarget(out RectTransform target)
        {
            target = null;
            if (!IsPcStorePanelActive())
            {
                return false;
            }

            IntroTutorialRuntimeTargetId targetId;
            switch (GetIntroTutorialStep())
            {
                case IntroTutorialStepId.BuyStarterPc:
                    switch (starterPcTutorialPresentationPhase)
                    {
                        case StarterPcTutorialPresentationPhase.SelectStarterPc:
                            targetId = IntroTutorialRuntimeTargetId.StarterReadyPcCard;
                            break;
                        case StarterPcTutorialPresentationPhase.TargetDesk:
                            targetId = IntroTutorialRuntimeTargetId.StarterReadyPcTargetDesk;
                            break;
                        default:
                            targetId = IntroTutorialRuntimeTargetId.StarterReadyPcPurchaseButton;
                            break;
                    }

                    break;
                case IntroTutorialStepId.UpgradeProcessor:
                    switch (processorTutorialPresentationPhase)
                    {
                        case ProcessorTutorialPresentationPhase.Selected:
                            targetId = IntroTutorialRuntimeTargetId.IntroProcessorSelectedSummary;
                            break;
                        case ProcessorTutorialPresentationPhase.TargetDesk:
                            targetId = IntroTutorialRuntimeTargetId.IntroProcessorTargetDesk;
                            break;
                        default:
                            targetId = IntroTutorialRuntimeTargetId.IntroProcessorCostButton;
                            break;
                    }

                    break;
                default:
                    return false;
            }

            return ((IIntroTutorialRuntimeTargetProvider)this)
                .TryGetIntroTutorialRuntimeTarget(targetId, out target);
        }

        /// <summary>
        /// Requires the UpgradeProcessor step, an active PC Store view and a known tutorial
        /// processor. The id then selects the summary, target-desk or purchase element for that
        /// processor component id.
        /// </summary>
        private bool TryGetIntroProcessorRuntimeTarget(
            IntroTutorialRuntimeTargetId targetId,
            out RectTransform target)
        {
            target = null;
            if (GetIntroTutorialStep() != IntroTutorialStepId.UpgradeProcessor
                || !TryGetActivePcStorePanel(out PCStorePanelView pcStoreView)
                || introTutorialContext == null
                || introTutorialContext.Intro == null
                || !introTutorialContext.Intro.TryGetFirstTutorialProcessorTarget(
                    out int slotIndex,
                    out string processorComponentId))
            {
                return false;
            }

            switch (targetId)
            {
                case IntroTutorialRuntimeTargetId.IntroProcessorSelectedSummary:
                    return pcStoreView.TryGetSelectedPcPartSummaryTutorialTarget(
                        processorComponentId,
                        out target);

                case IntroTutorialRuntimeTargetId.IntroProcessorTargetDesk:
                    return pcStoreView.TryGetSelectedPcPartTargetDeskTutorialTarget(
                        processorComponentId,
                        out target);

                case IntroTutorialRuntimeTargetId.IntroProcessorCostButton:
                    return pcStoreView.TryGetSelectedPcPartPurchaseTutorialTarget(
                        processorComponentId,
                        out target);
            }

            return false;
        }

        /// <summary>
        /// Requires both that the router reports the PC Store as current and that the resolved view
        /// itself is active and enabled.
        /// </summary>
        private bool TryGetActivePcStorePanel(out PCStorePanelView storePanelView)
        {
            storePanelView = null;
            if (!IsPcStorePanelActive())
            {
                return false;
            }

            storePanelView = ResolvePcStorePanelView();
            return storePanelView != null && storePanelView.isActiveAndEnabled;
        }

        private bool IsPcStorePanelActive()
        {
            return mainPanelRouter != null && mainPanelRouter.CurrentPanelId == PanelId.PCStore;
        }

        private bool IsCafeViewPanelActive()
        {
            return mainPanelRouter != null && mainPanelRouter.CurrentPanelId == PanelId.CafeView;
        }

        private bool TryGetTaskbarTarget(PanelId panelId, out RectTransform target)
        {
            target = null;
            return taskbarView != null && taskbarView.TryGetPanelButtonTarget(panelId, out target);
        }

        /// <summary>
        /// Resolves only while Cafe View is the current panel; on any other panel the Open Doors
        /// placements fall back to the Cafe View taskbar button.
        /// </summary>
        private bool TryGetOpenDoorsTarget(out RectTransform target)
        {
            target = null;
            if (mainPanelRouter == null || mainPanelRouter.CurrentPanelId != PanelId.CafeView)
            {
                return false;
            }

            CafeViewPanelView cafeView = ResolveCafeViewPanelView();
            return cafeView != null && cafeView.TryGetOpenDoorsButtonTarget(out target);
        }

        /// <summary>
        /// Uses the game root's current context rather than the tutorial's. An already-open cafe
        /// fails quietly and other failures are logged. On success, everything is refreshed to show
        /// the open cafe and a save is requested, whose failure is only logged.
        /// </summary>
        private void HandleOpenDoorsRequested()
        {
            if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            RuntimeActionResult result = context.TryOpenCafeFromIntro();
            if (result.Failed)
            {
                if (result.FailureReason != RuntimeFailureReason.CafeAlreadyOpen)
                {
                    Debug.LogWarning("Open the Doors failed: " + result.FailureReason + " " + result.Message, this);
                }
                return;
            }

            RefreshAll();

            if (InternetCafeGameRoot.HasInstance)
            {
                RuntimeActionResult saveResult = InternetCafeGameRoot.Instance.RequestSave();
                if (saveResult.Failed)
                {
                    Debug.LogWarning("Open the Doors save request failed: " + saveResult.FailureReason + " " + saveResult.Message, this);
                }
            }
        }

        /// <summary>
        /// Keyed on the view instance: the same instance returns early, a different one moves the
        /// handler, and null just unsubscribes, as RefreshAll does when no context is bound.
        /// </summary>
        private void SubscribeCafeViewOpenDoors(CafeViewPanelView cafeView)
        {
            if (subscribedCafeViewOpenDoorsView == cafeView)
            {
                return;
            }

            UnsubscribeCafeViewOpenDoors();
            subscribedCafeViewOpenDoorsView = cafeView;

            if (subscribedCafeViewOpenDoorsView != null)
            {
                subscribedCafeViewOpenDoorsView.OpenDoorsRequested += HandleOpenDoorsRequested;
            }
        }

        private void UnsubscribeCafeViewOpenDoors()
        {
            if (subscribedCafeViewOpenDoorsView != null)
            {
                subscribedCafeViewOpenDoorsView.OpenDoorsRequested -= HandleOpenDoorsRequested;
            }

            subscribedCafeViewOpenDoorsView = null;
        }

        /// <summary>
        /// Same instance-keyed pattern for the selected-PC cafe preview's visibility event, whose
        /// changes only affect the Cafe Log tab lock.
        /// </summary>
        private void SubscribeDashboardSelectedPcCafeView()
        {
            DashboardSelectedPcCafeView cafeView = ResolveDashboardSelectedPcCafeView();
            if (subscribedDashboardSelectedPcCafeView == cafeView)
            {
                return;
            }

            UnsubscribeDashboardSelectedPcCafeView();
            subscribedDashboardSelectedPcCafeView = cafeView;

            if (subscribedDashboardSelectedPcCafeView != null)
            {
                subscribedDashboardSelectedPcCafeView.VisibilityChanged += HandleDashboardSelectedPcCafeVisibilityChanged;
            }
        }

        private void UnsubscribeDashboardSelectedPcCafeView()
        {
            if (subscribedDashboardSelectedPcCafeView != null)
            {
                subscribedDashboardSelectedPcCafeView.VisibilityChanged -= HandleDashboardSelectedPcCafeVisibilityChanged;
            }

            subscribedDashboardSelectedPcCafeView = null;
        }

        private void HandleDashboardSelectedPcCafeVisibilityChanged()
        {
            RefreshCafeLogState(lastBoundContext);
        }

        /// <summary>
        /// Reached only through the intro tutorial's event subscription, so it runs only while a
        /// tutorial context is bound and this component is active.
        /// </summary>
        private void HandleCafeStatusChanged()
        {
            DashboardSelectedPcCafeView selectedPcCafeView = ResolveDashboardSelectedPcCafeView();
            if (selectedPcCafeView != null)
            {
                selectedPcCafeView.RefreshNow();
            }

            // Once the cafe opens, the Cafe Log tab becomes a live signal.
            RefreshCafeLogState(introTutorialContext);
        }

        /// <summary>
        /// The cafe signal is available only when the context's cafe status is Open; a null context
        /// or state counts as closed. Example: on the Dashboard with the selected PC showing its
        /// cafe view, the Cafe tab is locked even though the Cafe View panel is not current.
        /// </summary>
        private void RefreshCafeLogState(InternetCafeGameContext context)
        {
            CafeLogCategoriesView categoriesView = ResolveCafeLogCategoriesView();
            if (categoriesView == null)
            {
                return;
            }

            bool cafeOpen = context != null && context.State != null
                                            && context.State.CafeStatus == CafeStatus.Open;
            categoriesView.SetCafeSignalAvailable(cafeOpen);

            // The selected-PC and the full Cafe View both show live customer
            // activity, so the Cafe tab is locked whenever either is active.
            bool cafeViewPanelActive = mainPanelRouter != null
                                       && mainPanelRouter.CurrentPanelId == PanelId.CafeView;
            DashboardSelectedPcCafeView selectedPcCafeView = ResolveDashboardSelectedPcCafeView();
            bool selectedPcCafeViewActive = mainPanelRouter != null
                                            && mainPanelRouter.CurrentPanelId == PanelId.Dashboard
                                            && selectedPcCafeView != null
                                            && selectedPcCafeView.IsShowingCafeView;
            categoriesView.SetCafeTabLocked(cafeViewPanelActive || selectedPcCafeViewActive);
        }

        /// <summary>
        /// Releases the tab lock only; signal availability is left as it was.
        /// </summary>
        private void UnlockCafeLogCategories()
        {
            CafeLogCategoriesView categoriesView = ResolveCafeLogCategoriesView();
            if (categoriesView != null)
            {
                categoriesView.SetCafeTabLocked(false);
            }
        }

        /// <summary>
        /// Completes the tutorial only after the cafe has opened and research is unlocked, and only
        /// once. A failed completion leaves miniGamesTutorialPending false, so no closing hint
        /// appears.
        /// </summary>
        private void TryCompleteIntroTutorialFromResearchPanel()
        {
            IntroProgressionService intro = introTutorialContext != null ? introTutorialContext.Intro : null;
            IntroProgressionState state = intro != null ? intro.State : null;
            if (state == null
                || state.IntroTutorialCompleted
                || !state.CafeOpened
                || !state.ResearchUnlocked)
            {
                return;
            }

            RuntimeActionResult result = intro.MarkIntroTutorialCompleted();
            // The tutorial's closing beat: research is open, so point at
            // the mini games. The step completes once the player opens
            // the Start menu (HandleIntroTutorialStartMenuOpened).
            miniGamesTutorialPending = result.Succeeded;
        }

        /// <summary>
        /// Runs on every refresh but acts once per store visit, and only while the intro service
        /// still names a tutorial processor target. The store is switched to the processor parts
        /// for that slot and refreshed. Canvases are then forced to update so the processor
        /// elements have their layout before this same refresh resolves the placement.
        /// </summary>
        private void RouteIntroProcessorStepToPcStoreIfNeeded()
        {
            if (routedIntroProcessorStepDuringPcStoreEntry
                || mainPanelRouter == null
                || mainPanelRouter.CurrentPanelId != PanelId.PCStore
                || introTutorialContext == null
                || introTutorialContext.Intro == null
                || !introTutorialContext.Intro.TryGetFirstTutorialProcessorTarget(
                    out int slotIndex,
                    out string processorComponentId))
            {
                return;
            }

            PCStorePanelView pcStoreView = ResolvePcStorePanelView();
            if (pcStoreView == null)
            {
                return;
            }

            routedIntroProcessorStepDuringPcStoreEntry = true;
            pcStoreView.ShowPCPartsForTarget(slotIndex, PcComponentType.Processor);
            pcStoreView.Refresh();
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Tracks the game root instance, so a replaced root is unsubscribed before the new one is
        /// hooked. Both context changes and the new-game naming wait trigger a full refresh.
        /// </summary>
        private void SubscribeToRuntimeRoot()
        {
            InternetCafeGameRoot runtimeRoot = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance
                : null;

            if (subscribedGameRoot == runtimeRoot)
            {
                return;
            }

            UnsubscribeFromRuntimeRoot();
            subscribedGameRoot = runtimeRoot;

            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
                subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
            }
        }

        private void UnsubscribeFromRuntimeRoot()
        {
            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
                subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            }

            subscribedGameRoot = null;
        }

        /// <summary>
        /// Same instance-tracking pattern for the settings service. A number notation change
        /// triggers RefreshAll, so bound views and tutorial texts are rebuilt with the new
        /// formatting.
        /// </summary>
        private void SubscribeToSettingsService()
        {
            GameSettingsService settingsService = GameSettingsService.HasInstance
                ? GameSettingsService.Instance
                : null;

            if (subscribedSettingsService == settingsService)
            {
                return;
            }

            UnsubscribeFromSettingsService();
            subscribedSettingsService = settingsService;

            if (subscribedSettingsService != null)
            {
                subscribedSettingsService.NumberNotationChanged += HandleNumberNotationChanged;
            }
        }

        private void UnsubscribeFromSettingsService()
        {
            if (subscribedSettingsService != null)
            {
                subscribedSettingsService.NumberNotationChanged -= HandleNumberNotationChanged;
            }

            subscribedSettingsService = null;
        }

        private void HandleNumberNotationChanged()
        {
            RefreshAll();
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext context)
        {
            RefreshAll();
        }

        private void HandleNewGameWaitingForCafeName()
        {
            RefreshAll();
        }

        /// <summary>
        /// Does nothing when the context, its Ready PCs service or the Ready PCs panel is missing.
        /// </summary>
        private void ShareReadyPcGenerationConfig(InternetCafeGameContext context)
        {
            PCStorePanelView pcStorePanel = ResolvePcStorePanelView();
            ReadyPCsPanelView readyPcsPanel = pcStorePanel != null
                ? pcStorePanel.ResolveReadyPcsPanelView()
                : null;

            if (context != null && context.ReadyPcs != null && readyPcsPanel != null)
            {
                context.ReadyPcs.SetDefaultConfig(readyPcsPanel.GenerationConfig);
            }
        }

        /// <summary>
        /// Returns the serialized view when one is set. Otherwise it searches the PC Store panel
        /// root, inactive children included, and caches the first match. A failed search is not
        /// cached, so it is tried again on the next call.
        /// </summary>
        private PCStorePanelView ResolvePcStorePanelView()
        {
            if (pcStorePanelView != null)
            {
                return pcStorePanelView;
            }

            GameObject pcStoreRoot;
            if (mainPanelRouter == null
                || !mainPanelRouter.TryGetPanelRoot(PanelId.PCStore, out pcStoreRoot)
                || pcStoreRoot == null)
            {
                return null;
            }

            pcStorePanelView = pcStoreRoot.GetComponentInChildren<PCStorePanelView>(true);
            return pcStorePanelView;
        }

        private bool IsLicenceGameKeyboardActive()
        {
            LicencesPanelView licencesView = ResolveLicencesPanelView();
            return licencesView != null && licencesView.IsGameKeyboardActive;
        }

        /// <summary>
        /// Runs every frame, so the licence game is suspended while a modal, the Start menu or a
        /// taskbar window is up, and resumed as soon as none is.
        /// </summary>
        private void SyncLicenceGameSuspension()
        {
            LicencesPanelView licencesView = ResolveLicencesPanelView();
            if (licencesView != null)
            {
                bool suspended = IsEscapeBlockedByModal() || IsStartMenuOrWindowVisible();
                licencesView.SetGameSuspended(suspended);
            }
        }

        private bool IsStartMenuOrWindowVisible()
        {
            return taskbarView != null && taskbarView.IsStartMenuOrWindowVisible;
        }

        /// <summary>
        /// Same lazy resolve-and-cache pattern as ResolvePcStorePanelView, using the Licences panel
        /// root.
        /// </summary>
        private LicencesPanelView ResolveLicencesPanelView()
        {
            if (licencesPanelView != null)
            {
                return licencesPanelView;
            }

            GameObject licencesRoot;
            if (mainPanelRouter == null
                || !mainPanelRouter.TryGetPanelRoot(PanelId.Licences, out licencesRoot)
                || licencesRoot == null)
            {
                return null;
            }

            licencesPanelView = licencesRoot.GetComponentInChildren<LicencesPanelView>(true);
            return licencesPanelView;
        }

        /// <summary>
        /// Same lazy resolve-and-cache pattern, using the Cafe View panel root.
        /// </summary>
        private CafeViewPanelView ResolveCafeViewPanelView()
        {
            if (cafeViewPanelView != null)
            {
                return cafeViewPanelView;
            }

            GameObject cafeViewRoot;
            if (mainPanelRouter == null
                || !mainPanelRouter.TryGetPanelRoot(PanelId.CafeView, out cafeViewRoot)
                || cafeViewRoot == null)
            {
                return null;
            }

            cafeViewPanelView = cafeViewRoot.GetComponentInChildren<CafeViewPanelView>(true);
            return cafeViewPanelView;
        }

        /// <summary>
        /// Searches this root's own children, inactive ones included, rather than a panel root, and
        /// caches the first match.
        /// </summary>
        private CafeLogCategoriesView ResolveCafeLogCategoriesView()
        {
            if (cafeLogCategoriesView != null)
            {
                return cafeLogCategoriesView;
            }

            cafeLogCategoriesView = GetComponentInChildren<CafeLogCategoriesView>(true);
            return cafeLogCategoriesView;
        }

        /// <summary>
        /// Same child search and caching as ResolveCafeLogCategoriesView, for the dashboard's
        /// selected-PC cafe preview.
        /// </summary>
        private DashboardSelectedPcCafeView ResolveDashboardSelectedPcCafeView()
        {
            if (dashboardSelectedPcCafeView != null)
            {
                return dashboardSelectedPcCafeView;
            }

            dashboardSelectedPcCafeView = GetComponentInChildren<DashboardSelectedPcCafeView>(true);
            return dashboardSelectedPcCafeView;
        }

        /// <summary>
        /// Immutable description of where the intro bubble goes: a target with an offset, an exact
        /// anchor with a zero offset, or the default position. Indicators are attached afterwards
        /// with WithIndicators, which keeps every other field. default(IntroTutorialPlacement)
        /// means no target and neither flag set.
        /// </summary>
        private struct IntroTutorialPlacement
        {
            public IntroTutorialPlacement(RectTransform target, Vector2 offset)
            {
                Target = target;
                Offset = offset;
                IndicatorRoot = null;
                RuntimeIndicatorTarget = null;
                UsesExactAnchor = false;
                UsesDefaultPosition = false;
            }

            public static IntroTutorialPlacement AtDefaultPosition()
            {
                return new IntroTutorialPlacement(true);
            }

            public static IntroTutorialPlacement AtExactAnchor(
                RectTransform anchor,
                GameObject indicatorRoot,
                RectTransform runtimeIndicatorTarget)
            {
                return new IntroTutorialPlacement(anchor, indicatorRoot, runtimeIndicatorTarget);
            }

            public IntroTutorialPlacement WithIndicators(
                GameObject indicatorRoot,
                RectTransform runtimeIndicatorTarget)
            {
                return new IntroTutorialPlacement(
                    Target,
                    Offset,
                    indicatorRoot,
                    runtimeIndicatorTarget,
                    UsesExactAnchor,
                    UsesDefaultPosition);
            }

            private IntroTutorialPlacement(
                RectTransform anchor,
                GameObject indicatorRoot,
                RectTransform runtimeIndicatorTarget)
            {
                Target = anchor;
                Offset = Vector2.zero;
                IndicatorRoot = indicatorRoot;
                RuntimeIndicatorTarget = runtimeIndicatorTarget;
                UsesExactAnchor = true;
                UsesDefaultPosition = false;
            }

            private IntroTutorialPlacement(
                RectTransform target,
                Vector2 offset,
                GameObject indicatorRoot,
                RectTransform runtimeIndicatorTarget,
                bool usesExactAnchor,
                bool usesDefaultPosition)
            {
                Target = target;
                Offset = offset;
                IndicatorRoot = indicatorRoot;
                RuntimeIndicatorTarget = runtimeIndicatorTarget;
                UsesExactAnchor = usesExactAnchor;
                UsesDefaultPosition = usesDefaultPosition;
            }

            private IntroTutorialPlacement(bool usesDefaultPosition)
            {
                Target = null;
                Offset = Vector2.zero;
                IndicatorRoot = null;
                RuntimeIndicatorTarget = null;
                UsesExactAnchor = false;
                UsesDefaultPosition = usesDefaultPosition;
            }

            public RectTransform Target { get; }
            public Vector2 Offset { get; }
            public GameObject IndicatorRoot { get; }
            public RectTransform RuntimeIndicatorTarget { get; }
            public bool UsesExactAnchor { get; }
            public bool UsesDefaultPosition { get; }
        }

        /// <summary>
        /// Values are in the order the Next button walks them. The first value is what
        /// SynchronizeIntroTutorialPresentationPhase and BindIntroTutorial reset to.
        /// </summary>
        private enum ProcessorTutorialPresentationPhase
        {
            Selected,
            TargetDesk,
            Cost
        }

        /// <summary>
        /// Same ordering rule for the starter PC purchase: SelectStarterPc comes from the store's
        /// selection state, while TargetDesk to Cost comes from the Next button.
        /// </summary>
        private enum StarterPcTutorialPresentationPhase
        {
            SelectStarterPc,
            TargetDesk,
            Cost
        }

        /// <summary>
        /// Offsets passed with a target to TryShowAt and TrySetMessageAt, one per kind of target;
        /// exact-anchor and default-position placements do not use them.
        /// </summary>
        private static readonly Vector2 IntroTaskbarTooltipOffset = new Vector2(0f, 112f);
        private static readonly Vector2 IntroPcSlotTooltipOffset = new Vector2(230f, 16f);
        private static readonly Vector2 IntroProcessorCardTooltipOffset = new Vector2(260f, 0f);
        private static readonly Vector2 IntroCafeOpeningFundsTooltipOffset = new Vector2(0f, -96f);
        private static readonly Vector2 IntroAffordableUpgradeTooltipOffset = new Vector2(-1f, 0f);
        private static readonly Vector2 IntroOpenDoorsTooltipOffset = new Vector2(0f, -96f);
        /// <summary>
        /// Real-time seconds that the intro starting message stays up before the overview text and
        /// its Next button replace it.
        /// </summary>
        private const float IntroStartupMessageDurationSeconds = 2f;
    }
}
