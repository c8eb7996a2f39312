/*
 * Drives the research panel UI from the game's research service. Runtime events never redraw
 * directly; they only set dirty flags, and Update clears those flags on separate throttled timers
 * that use unscaled time. RefreshNow does a full pass (structure, data banks, decoder) at once and
 * clears every flag, and a per-frame guard lets it run once per frame per context. The structure
 * pass shows or hides the locked and available roots and redraws the researcher and item views.
 * The lighter interaction and progress passes fall back to queueing a full state refresh when a
 * child view cannot update in place. Player actions (hire, purchase, pin) call the service, log
 * failures and then refresh.
 */
using System.Collections.Generic;
using System;
using InternetCafeIdle.Research;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ResearchPanelView : MonoBehaviour
    {
        /// <summary>
        /// Floor for the interaction refresh interval, applied in OnValidate and again in Update,
        /// so even a zero inspector value refreshes prices and tooltips at most five times a second
        /// (1 / 0.2).
        /// </summary>
        private const float MinimumInteractionRefreshIntervalSeconds = 0.2f;

        [SerializeField]
        [Tooltip("Visual-only discovery signal area.")]
        private GameObject DiscoverySignalArea;

        [SerializeField]
        [Tooltip("CRT-style visual for the discovery signal scan area. Auto-resolved under DiscoverySignalArea when empty.")]
        private ResearchSignalScanView DiscoverySignalView;

        [SerializeField]
        [Tooltip("Data banks preview view driven by active research progress.")]
        private ResearchDataBanksView DataBanksArea;

        [SerializeField]
        [Tooltip("Visual-only research package decoder area.")]
        private GameObject ResearchPackageDecoder;

        [SerializeField]
        [Tooltip("Visual-only research package decoder text and mini progress view.")]
        private ResearchPackageDecoderView ResearchPackageDecoderView;

        [SerializeField]
        [Tooltip("Optional loop SFX player for the decoder. Auto-resolved under ResearchPackageDecoder when empty.")]
        private ResearchDecodingLoopSfxPlayer ResearchDecodingLoopSfxPlayer;

        [SerializeField]
        [Tooltip("Researcher hiring and output view.")]
        private ResearcherAreaView ResearcherArea;

        [SerializeField]
        [FormerlySerializedAs("DiscoveredResearchArea")]
        [Tooltip("Research item list view.")]
        private ResearchItemsAreaView ResearchItemsArea;

        [SerializeField]
        [Tooltip("Root shown while research is still locked.")]
        private GameObject ResearchLockedRoot;

        [SerializeField]
        [Tooltip("Root shown once research is revealed.")]
        private GameObject ResearchAvailableRoot;

        [SerializeField]
        [Tooltip("Refreshes this research panel whenever it is enabled.")]
        private bool refreshOnEnable = true;

        [Header("Refresh Timing")]
        [SerializeField]
        [Tooltip("Seconds between queued affordability, price, tooltip, and researcher interaction refreshes. Progress uses the Data Banks and Decoder intervals.")]
        private float researchVisualRefreshIntervalSeconds = 1f;

        /// <summary>
        /// OnValidate clamps this and the decoder interval to at least 0.05 s.
        /// </summary>
        [SerializeField]
        [Tooltip("Seconds between queued progress updates for the Data Banks visual.")]
        private float dataBanksUpdateIntervalSeconds = 1f;

        [SerializeField]
        [Tooltip("Seconds between queued progress updates for the Decoder visual.")]
        private float decoderUpdateIntervalSeconds = 1f;

        /// <summary>
        /// Clamped to zero or more; this is the length of the drain animation and how long
        /// RefreshDataBanks waits before pinning the banks at zero.
        /// </summary>
        [SerializeField]
        [Tooltip("Seconds used to drain Data Banks after a research package finishes decoding, before the next signal scan starts.")]
        private float dataBanksCompletionDrainSeconds = 2f;

        private InternetCafeGameContext context;
        /// <summary>
        /// Handles returned by event subscriptions. They are disposed when rebinding to another
        /// context and on disable.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        private float researchVisualRefreshTimerSeconds;
        private float researchProgressRefreshTimerSeconds;
        private float dataBanksUpdateTimerSeconds;
        private float decoderUpdateTimerSeconds;
        /// <summary>
        /// Accumulates unscaled seconds for the 0.5 s wait-state poll in TickWaitStateWatch.
        /// </summary>
        private float waitStateWatchTimerSeconds;
        private ResearchWaitState lastWatchedWaitState;
        /// <summary>
        /// All flags start true, so every kind of work counts as pending until the first full
        /// refresh clears them.
        /// </summary>
        private bool researchStructureRefreshQueued = true;
        private bool researchInteractionRefreshQueued = true;
        private bool researchProgressRefreshQueued = true;
        private bool dataBanksRefreshQueued = true;
        private bool decoderRefreshQueued = true;
        /// <summary>
        /// Together with lastFullRefreshContext, this lets RefreshNow skip a second full pass in
        /// the same frame for the same context when nothing is queued.
        /// </summary>
        private int lastFullRefreshFrame = -1;

        private InternetCafeGameContext lastFullRefreshContext;
        /// <summary>
        /// Per-frame stamps so repeated hire requests in one frame hire at most once. The stamp is
        /// written before the context check, so a request with no context still uses up the frame.
        /// </summary>
        private int lastHireInternRequestFrame = -1;
        private int lastHireScriptKiddieRequestFrame = -1;
        private int lastHireAdvancedResearcherRequestFrame = -1;
        /// <summary>
        /// Key of the package whose completion drain has already started, so the drain animation
        /// plays once per package.
        /// </summary>
        private string lastDataBanksDrainPackageKey = string.Empty;
        /// <summary>
        /// A negative value means no drain is recorded.
        /// </summary>
        private float lastDataBanksDrainStartedUnscaledTime = -1f;
        private bool warnedMissingResearchPackageDecoderView;

        /// <summary>
        /// The researcher view gets its back reference here, before any refresh calls it.
        /// </summary>
        private void Awake()
        {
            if (ResearcherArea != null)
            {
                ResearcherArea.Bind(this);
            }
        }

        /// <summary>
        /// BindToCurrentContext always ends in a RefreshNow, so the panel refreshes even when
        /// refreshOnEnable is false. When it is true, this second call is skipped by the same-frame
        /// guard unless something was queued in between.
        /// </summary>
        private void OnEnable()
        {
            BindToCurrentContext();
            if (refreshOnEnable)
            {
                RefreshNow();
            }
        }

        /// <summary>
        /// Binding again covers a context that appeared after OnEnable. For the same context with
        /// live subscriptions, Bind only refreshes, and the frame guard skips that refresh if a
        /// full pass already ran this frame.
        /// </summary>
        private void Start()
        {
            BindToCurrentContext();
            RefreshNow();
        }

        private void Update()
        {
            if (context == null)
            {
                return;
            }

            // Unscaled time keeps the refresh cadence running when Time.timeScale is zero.
            float deltaTime = Time.unscaledDeltaTime;

            // Structure refreshes are not throttled. They also clear the interaction and progress
            // flags, so the two ticks below do nothing this frame.
            if (researchStructureRefreshQueued)
            {
                RefreshResearchStructure();
                RefreshDataBanks();
                RefreshDecoder();
            }

            // Example: a setting of 1 gives 1 s, and 0.1 is raised to 0.2 s.
            float interactionIntervalSeconds =
                Mathf.Max(MinimumInteractionRefreshIntervalSeconds, researchVisualRefreshIntervalSeconds);
            // The item progress list follows the faster of the two visual intervals, floored at
            // 0.05 s. Example: 1 s and 0.5 s give 0.5 s.
            float progressIntervalSeconds =
                Mathf.Max(0.05f, Mathf.Min(dataBanksUpdateIntervalSeconds, decoderUpdateIntervalSeconds));

            // Each timer only advances while its flag is queued, so an idle panel does no work.
            TickQueuedRefresh(
                ref researchVisualRefreshTimerSeconds,
                interactionIntervalSeconds,
                ref researchInteractionRefreshQueued,
                deltaTime,
                RefreshResearchInteraction);

            TickQueuedRefresh(
                ref researchProgressRefreshTimerSeconds,
                progressIntervalSeconds,
                ref researchProgressRefreshQueued,
                deltaTime,
                RefreshResearchProgress);

            TickQueuedRefresh(
                ref dataBanksUpdateTimerSeconds,
                dataBanksUpdateIntervalSeconds,
                ref dataBanksRefreshQueued,
                deltaTime,
                RefreshDataBanks);

            TickQueuedRefresh(
                ref decoderUpdateTimerSeconds,
                decoderUpdateIntervalSeconds,
                ref decoderRefreshQueued,
                deltaTime,
                RefreshDecoder);

            TickWaitStateWatch(deltaTime);
        }

        /// <summary>
        /// Polls the service's wait state every 0.5 s and queues a decoder refresh when it differs
        /// from the last value seen. The decoder then still waits for its own timer, and any time
        /// left over past 0.5 s is dropped when the timer resets.
        /// </summary>
        private void TickWaitStateWatch(float deltaTime)
        {
            waitStateWatchTimerSeconds += deltaTime;
            if (waitStateWatchTimerSeconds < 0.5f)
            {
                return;
            }

            waitStateWatchTimerSeconds = 0f;
            ResearchService research = context != null ? context.Research : null;
            // With no service the default state is compared, so losing the service counts as a
            // change if the last state was not the default.
            ResearchWaitState current = research != null
                ? research.GetResearchWaitState()
                : default;

            if (!current.IsSameAs(lastWatchedWaitState))
            {
                lastWatchedWaitState = current;
                decoderRefreshQueued = true;
            }
        }

        /// <summary>
        /// Editor hook that keeps the inspector values inside the ranges Update and the drain logic
        /// expect.
        /// </summary>
        private void OnValidate()
        {
            researchVisualRefreshIntervalSeconds = Mathf.Max(MinimumInteractionRefreshIntervalSeconds, researchVisualRefreshIntervalSeconds);
            dataBanksUpdateIntervalSeconds = Mathf.Max(0.05f, dataBanksUpdateIntervalSeconds);
            decoderUpdateIntervalSeconds = Mathf.Max(0.05f, decoderUpdateIntervalSeconds);
            dataBanksCompletionDrainSeconds = Mathf.Max(0f, dataBanksCompletionDrainSeconds);
        }

        private void OnDisable()
        {
            // The decoding loop sound is stopped before the context is dropped, so it cannot keep
            // playing on a hidden panel.
            SetResearchDecodingLoopActive(false);
            ClearSubscriptions();
            context = null;
            // The frame guard is reset so a re-enable in the same frame does a full refresh
            // instead of being skipped.
            lastFullRefreshFrame = -1;

            lastFullRefreshContext = null;
        }

        /// <summary>
        /// For the same context, subscriptions are only added when the list is empty, for example
        /// when an earlier bind had a null context and subscribed to nothing. For a new context,
        /// the old subscriptions are disposed before the new ones are added. Passing null clears
        /// everything, and the refresh then shows the locked root.
        /// </summary>
        public void Bind(InternetCafeGameContext runtimeContext)
        {
            if (ReferenceEquals(context, runtimeContext))
            {
                if (subscriptions.Count == 0)
                {
                    SubscribeToRuntimeEvents();
                }
                RefreshNow();
                return;
            }

            ClearSubscriptions();
            context = runtimeContext;
            SubscribeToRuntimeEvents();
            RefreshNow();
        }

        public void RefreshNow()
        {
            // Flags are read before they are cleared, so queued work always forces a full pass
            // even if one already ran this frame.
            bool hasPendingRefresh = HasPendingRefresh();
            if (lastFullRefreshFrame == Time.frameCount
                && ReferenceEquals(lastFullRefreshContext, context)
                && !hasPendingRefresh)
            {
                return;
            }

            // Resetting the timers makes the next queued refresh wait a full interval after this
            // pass.
            ResetRefreshTimers();
            researchStructureRefreshQueued = false;
            researchInteractionRefreshQueued = false;
            researchProgressRefreshQueued = false;
            dataBanksRefreshQueued = false;
            decoderRefreshQueued = false;

            // The structure pass redraws the item list in full, so the interaction and progress
            // passes do not need to run here.
            RefreshResearchStructure();
            RefreshDataBanks();
            RefreshDecoder();

            lastFullRefreshFrame = Time.frameCount;
            lastFullRefreshContext = context;
        }

        /// <summary>
        /// With no service, research counts as not revealed and only the locked root is shown.
        /// </summary>
        private void RefreshResearchStructure()
        {
            researchStructureRefreshQueued = false;
            researchInteractionRefreshQueued = false;
            researchProgressRefreshQueued = false;

            ResearchService research = context != null ? context.Research : null;
            bool revealed = research != null && research.IsResearchPanelRevealed();

            SetActive(ResearchLockedRoot, !revealed);
            SetActive(ResearchAvailableRoot, revealed);
            SetActive(ResearchPackageDecoder, revealed);

            // The researcher view refreshes first, and its ShowCompletedResearch value is read
            // afterwards for the item list.
            if (ResearcherArea != null)
            {
                ResearcherArea.Refresh(research);
            }
            if (ResearchItemsArea != null)
            {
                bool showCompletedResearch = ResearcherArea != null && ResearcherArea.ShowCompletedResearch;
                // Begin and End wrap the item refresh in try/finally, so the quote pass is always
                // closed even if the item view throws.
                research?.BeginChoiceSwitchQuotePass();
                try
                {
                    ResearchItemsArea.Refresh(research, this, showCompletedResearch);
                }
                finally
                {
                    research?.EndChoiceSwitchQuotePass();
                }
            }
        }

        /// <summary>
        /// Light pass for affordability, prices and tooltips. When the roots no longer match the
        /// reveal state, the reveal changed since the last structure pass, so a full state refresh
        /// is queued instead of patching the view in place.
        /// </summary>
        private void RefreshResearchInteraction()
        {
            researchInteractionRefreshQueued = false;
            ResearchService research = context != null ? context.Research : null;
            bool revealed = research != null && research.IsResearchPanelRevealed();

            if (!HasExpectedActiveState(ResearchLockedRoot, !revealed)
                || !HasExpectedActiveState(ResearchAvailableRoot, revealed)
                || !HasExpectedActiveState(ResearchPackageDecoder, revealed))
            {
                QueueStateRefresh();
                return;
            }

            if (ResearcherArea != null)
            {
                ResearcherArea.Refresh(research);
            }

            bool showCompletedResearch = ResearcherArea != null && ResearcherArea.ShowCompletedResearch;
            research?.BeginChoiceSwitchQuotePass();
            bool refreshed;
            try
            {
                // A missing item view counts as refreshed. A false result means the view could not
                // update in place, so the full structure pass is queued.
                refreshed = ResearchItemsArea == null || ResearchItemsArea.RefreshInteraction(research, showCompletedResearch);
            }
            finally
            {
                research?.EndChoiceSwitchQuotePass();
            }
            if (!refreshed)
            {
                QueueStateRefresh();
            }
        }

        /// <summary>
        /// Updates only item progress. If the item view cannot apply it in place, a full state
        /// refresh is queued.
        /// </summary>
        private void RefreshResearchProgress()
        {
            researchProgressRefreshQueued = false;
            ResearchService research = context != null ? context.Research : null;

            if (ResearchItemsArea != null)
            {
                if (!ResearchItemsArea.RefreshProgress(research))
                {
                    QueueStateRefresh();
                }
            }
        }

        /// <summary>
        /// Three cases. While decoding, the banks show live progress. Once discovered, the banks
        /// drain once per package. Otherwise they sit at zero and the drain key is cleared, so the
        /// next discovery drains again.
        /// </summary>
        private void RefreshDataBanks()
        {
            dataBanksRefreshQueued = false;
            ResearchService research = context != null ? context.Research : null;
            ResearchUiSnapshot activeResearch = ResearchUiSnapshot.FromActiveResearch(research);

            if (DataBanksArea != null)
            {
                if (activeResearch.IsDecoding)
                {
                    ClearDataBanksDrainKey();
                    DataBanksArea.SetTotalProgress01(activeResearch.Progress01);
                }
                else if (activeResearch.IsDiscovered)
                {
                    // Example with a 2 s drain started at t = 10: a refresh at t = 11 leaves the
                    // animation running, and one at t = 12.5 pins the banks at zero.
                    string packageKey = GetDataBanksDrainPackageKey(research, activeResearch);
                    if (lastDataBanksDrainPackageKey != packageKey)
                    {
                        lastDataBanksDrainPackageKey = packageKey;
                        lastDataBanksDrainStartedUnscaledTime = Time.unscaledTime;
                        DataBanksArea.PlayDrainFromToZero(1f, dataBanksCompletionDrainSeconds);
                    }
                    else if (lastDataBanksDrainStartedUnscaledTime < 0f
                        || Time.unscaledTime - lastDataBanksDrainStartedUnscaledTime >= dataBanksCompletionDrainSeconds)
                    {
                        DataBanksArea.SetTotalProgress01(0f);
                    }
                }
                else
                {
                    ClearDataBanksDrainKey();
                    DataBanksArea.SetTotalProgress01(0f);
                }
            }
        }

        /// <summary>
        /// Refreshes the decoder and signal scan visuals and turns the loop sound on or off.
        /// </summary>
        private void RefreshDecoder()
        {
            decoderRefreshQueued = false;
            ResearchService research = context != null ? context.Research : null;
            bool revealed = research != null && research.IsResearchPanelRevealed();
            ResearchUiSnapshot activeResearch = ResearchUiSnapshot.FromActiveResearch(research);
            // The loop sound plays only while research is revealed, a package is decoding, and
            // this panel is enabled and active in the hierarchy.
            SetResearchDecodingLoopActive(revealed
                && activeResearch.IsDecoding
                && isActiveAndEnabled
                && gameObject.activeInHierarchy);

            var decoder = ResolveResearchPackageDecoderView();
            if (decoder != null)
            {
                decoder.Refresh(research, activeResearch);
            }
            else if (revealed)
            {
                WarnMissingResearchPackageDecoderView();
            }

            // The signal scan view is resolved, or added, on the first call. It is refreshed
            // whether or not research is revealed.
            var signalScanView = ResolveDiscoverySignalView();
            if (signalScanView != null)
            {
                signalScanView.Refresh(research, activeResearch);
            }
        }

        /// <summary>
        /// Adds deltaTime while queued and runs the action once the interval is reached. The action
        /// clears its own flag. Example: interval 1 s and 0.4 s frames give 0.4, 0.8, 1.2, so it
        /// fires on the third frame and the extra 0.2 s is dropped.
        /// </summary>
        private void TickQueuedRefresh(ref float timerSeconds, float intervalSeconds, ref bool queued, float deltaTime, Action refreshAction)
        {
            if (!queued)
            {
                return;
            }

            timerSeconds += deltaTime;
            if (timerSeconds < intervalSeconds)
            {
                return;
            }

            timerSeconds = 0f;
            refreshAction?.Invoke();
        }

        private void ResetRefreshTimers()
        {
            researchVisualRefreshTimerSeconds = 0f;
            researchProgressRefreshTimerSeconds = 0f;
            dataBanksUpdateTimerSeconds = 0f;
            decoderUpdateTimerSeconds = 0f;
        }

        /// <summary>
        /// Queuing first makes HasPendingRefresh true, so the RefreshNow call cannot be skipped by
        /// the same-frame guard.
        /// </summary>
        internal void NotifyCompletedResearchVisibilityChanged(bool show)
        {
            QueueStateRefresh();
            RefreshNow();
        }

        public void TryHireIntern()
        {
            if (lastHireInternRequestFrame == Time.frameCount)
            {
                return;
            }

            lastHireInternRequestFrame = Time.frameCount;

            if (context == null)
            {
                return;
            }

            // If the service says the hire is not possible, the method returns without logging or
            // refreshing.
            if (!context.Research.CanHireResearcher(ResearcherType.Intern))
            {
                return;
            }

            var result = context.Research.TryHireResearcher(ResearcherType.Intern);
            if (result.Failed)
            {
                Debug.LogWarning($"Hire Intern failed: {result.FailureReason} {result.Message}", this);
            }

            // The panel refreshes even after a failed hire. The frame guard may skip this call
            // when nothing is queued and a full pass already ran this frame.
            RefreshNow();
        }

        /// <summary>
        /// Works like TryHireIntern, with its own frame stamp.
        /// </summary>
        public void TryHireScriptKiddie()
        {
            if (lastHireScriptKiddieRequestFrame == Time.frameCount)
            {
                return;
            }

            lastHireScriptKiddieRequestFrame = Time.frameCount;

            if (context == null)
            {
                return;
            }

            if (!context.Research.CanHireResearcher(ResearcherType.ScriptKiddie))
            {
                return;
            }

            var result = context.Research.TryHireResearcher(ResearcherType.ScriptKiddie);
            if (result.Failed)
            {
                Debug.LogWarning($"Hire Script Kiddie failed: {result.FailureReason} {result.Message}", this);
            }

            RefreshNow();
        }

        /// <summary>
        /// One frame stamp is shared by every type passed here, so a second advanced hire of any
        /// type in the same frame is ignored.
        /// </summary>
        public void TryHireAdvancedResearcher(ResearcherType type)
        {
            if (lastHireAdvancedResearcherRequestFrame == Time.frameCount)
            {
                return;
            }

            lastHireAdvancedResearcherRequestFrame = Time.frameCount;

            if (context == null || !context.Research.CanHireResearcher(type))
            {
                return;
            }

            var result = context.Research.TryHireResearcher(type);
            if (result.Failed)
            {
                Debug.LogWarning($"Hire {type} failed: {result.FailureReason} {result.Message}", this);
            }

            RefreshNow();
        }

        /// <summary>
        /// Has no frame guard and no affordability pre-check. The service result alone decides
        /// success, and failures are logged as warnings.
        /// </summary>
        public void TryPurchaseResearch(string researchId)
        {
            if (context == null)
            {
                return;
            }

            var result = context.Research.TryPurchaseResearch(researchId);
            if (result.Failed)
            {
                Debug.LogWarning($"Purchase research failed: {result.FailureReason} {result.Message}", this);
            }

            // If nothing is queued and a full pass already ran this frame, this call is skipped.
            // It only runs when some handler has set a flag.
            RefreshNow();
        }

        /// <summary>
        /// Same flow as TryPurchaseResearch, for a choice within a research item.
        /// </summary>
        public void TryPurchaseResearchChoice(string researchId, string choiceId)
        {
            if (context == null)
            {
                return;
            }

            var result = context.Research.TryPurchaseResearchChoice(researchId, choiceId);
            if (result.Failed)
            {
                Debug.LogWarning($"Purchase research choice failed: {result.FailureReason} {result.Message}", this);
            }

            RefreshNow();
        }

        public void TryPinNextResearch(string researchId)
        {
            if (context == null)
            {
                return;
            }

            var result = context.Research.TryPinNextResearch(researchId);
            if (result.Failed)
            {
                Debug.LogWarning($"Pin next research failed: {result.FailureReason} {result.Message}", this);
            }

            // Pinning queues a full state refresh first, so the following RefreshNow always runs.
            QueueStateRefresh();
            RefreshNow();
        }

        /// <summary>
        /// With no context available, the panel still refreshes with whatever context it currently
        /// holds, which may be null.
        /// </summary>
        private void BindToCurrentContext()
        {
            if (InternetCafeGameRoot.HasInstance
                && InternetCafeGameRoot.Instance.HasContext
                && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext runtimeContext))
            {
                Bind(runtimeContext);
                return;
            }

            RefreshNow();
        }

        /// <summary>
        /// Matches each event to the narrowest refresh it needs. Reveal, hires, signal found,
        /// start, discovery, completion and choices queue a full state refresh. Research progress
        /// queues progress, data banks and decoder. Signal scan progress queues only the decoder.
        /// Money changes queue only the interaction pass. With no context nothing is added, which
        /// lets Bind try again later.
        /// </summary>
        private void SubscribeToRuntimeEvents()
        {
            if (context == null)
            {
                return;
            }

            subscriptions.Add(context.Events.Subscribe<ResearchPanelRevealed>(_ => QueueStateRefresh()));
            subscriptions.Add(context.Events.Subscribe<ResearcherHired>(_ => QueueStateRefresh()));

            subscriptions.Add(context.Events.Subscribe<ResearchSignalScanProgressChanged>(_ => QueueSignalProgressRefresh()));
            subscriptions.Add(context.Events.Subscribe<ResearchSignalFound>(_ => QueueStateRefresh()));

            subscriptions.Add(context.Events.Subscribe<ResearchStarted>(_ => QueueStateRefresh()));
            subscriptions.Add(context.Events.Subscribe<ResearchProgressChanged>(_ => QueueResearchProgressRefresh()));
            subscriptions.Add(context.Events.Subscribe<ResearchDiscovered>(_ => QueueStateRefresh()));
            subscriptions.Add(context.Events.Subscribe<ResearchCompleted>(_ => QueueStateRefresh()));
            subscriptions.Add(context.Events.Subscribe<ResearchChoiceSelected>(_ => QueueStateRefresh()));
            subscriptions.Add(context.Events.Subscribe<ManualResearchOutputTierChanged>(HandleManualResearchOutputTierChanged));
            subscriptions.Add(context.Events.Subscribe<MoneyChanged>(_ => QueueInteractionRefresh()));
        }

        /// <summary>
        /// Besides the full state refresh, the change is passed to the researcher view so it can
        /// react to the new tier.
        /// </summary>
        private void HandleManualResearchOutputTierChanged(ManualResearchOutputTierChanged change)
        {
            QueueStateRefresh();
            ResearcherArea?.HandleManualResearchOutputTierChanged(change);
        }

        private void QueueStateRefresh()
        {
            researchStructureRefreshQueued = true;
            researchInteractionRefreshQueued = true;
            researchProgressRefreshQueued = true;
            dataBanksRefreshQueued = true;
            decoderRefreshQueued = true;
        }

        private void QueueInteractionRefresh()
        {
            researchInteractionRefreshQueued = true;
        }

        private void QueueResearchProgressRefresh()
        {
            researchProgressRefreshQueued = true;
            dataBanksRefreshQueued = true;
            decoderRefreshQueued = true;
        }

        private void QueueSignalProgressRefresh()
        {
            decoderRefreshQueued = true;
        }

        /// <summary>
        /// True when any refresh flag is set. RefreshNow uses it to bypass its same-frame guard.
        /// </summary>
        private bool HasPendingRefresh()
        {
            return researchStructureRefreshQueued
                || researchInteractionRefreshQueued
                || researchProgressRefreshQueued
                || dataBanksRefreshQueued
                || decoderRefreshQueued;
        }

        /// <summary>
        /// Skips null entries. The list is emptied afterwards so Bind can tell that nothing is
        /// subscribed.
        /// </summary>
        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }

        /// <summary>
        /// Ignores null targets and only calls SetActive when the state actually changes.
        /// </summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// A missing root counts as matching, so unassigned optional roots never force a state
        /// refresh.
        /// </summary>
        private static bool HasExpectedActiveState(GameObject target, bool active)
        {
            return target == null || target.activeSelf == active;
        }

        /// <summary>
        /// Builds the key that decides when a new drain animation starts. Example: primary id a and
        /// secondary id b give "a|b". With no service, or when both package ids are blank or there
        /// is no active package, the snapshot's research id is used instead.
        /// </summary>
        private static string GetDataBanksDrainPackageKey(ResearchService research, ResearchUiSnapshot activeResearch)
        {
            if (research == null)
            {
                return activeResearch.ResearchId;
            }

            string primaryResearchId = research.State.ActivePackage != null ? research.State.ActivePackage.PrimaryResearchId : string.Empty;
            string secondaryResearchId = research.State.ActivePackage != null ? research.State.ActivePackage.SecondaryResearchId : string.Empty;
            if (string.IsNullOrWhiteSpace(primaryResearchId) && string.IsNullOrWhiteSpace(secondaryResearchId))
            {
                return activeResearch.ResearchId;
            }

            return primaryResearchId + "|" + secondaryResearchId;
        }

        /// <summary>
        /// Forgets the drained package, so the next discovered package starts a new drain.
        /// </summary>
        private void ClearDataBanksDrainKey()
        {
            lastDataBanksDrainPackageKey = string.Empty;
            lastDataBanksDrainStartedUnscaledTime = -1f;
        }

        /// <summary>
        /// A component found under the decoder area, inactive children included, is stored in the
        /// serialized field, so the search runs only until a view is found.
        /// </summary>
        private ResearchPackageDecoderView ResolveResearchPackageDecoderView()
        {
            if (ResearchPackageDecoderView != null)
            {
                return ResearchPackageDecoderView;
            }

            if (ResearchPackageDecoder != null)
            {
                ResearchPackageDecoderView = ResearchPackageDecoder.GetComponentInChildren<ResearchPackageDecoderView>(true);
            }

            return ResearchPackageDecoderView;
        }

        /// <summary>
        /// Does nothing when no loop player can be found.
        /// </summary>
        private void SetResearchDecodingLoopActive(bool active)
        {
            ResearchDecodingLoopSfxPlayer player = ResolveResearchDecodingLoopSfxPlayer();
            if (player != null)
            {
                player.SetDecodingLoopActive(active);
            }
        }

        /// <summary>
        /// Searches the decoder subtree first, then the whole panel, including inactive objects,
        /// and stores the result in the field.
        /// </summary>
        private ResearchDecodingLoopSfxPlayer ResolveResearchDecodingLoopSfxPlayer()
        {
            if (ResearchDecodingLoopSfxPlayer != null)
            {
                return ResearchDecodingLoopSfxPlayer;
            }

            if (ResearchPackageDecoder != null)
            {
                ResearchDecodingLoopSfxPlayer = ResearchPackageDecoder.GetComponentInChildren<ResearchDecodingLoopSfxPlayer>(true);
            }

            if (ResearchDecodingLoopSfxPlayer == null)
            {
                ResearchDecodingLoopSfxPlayer = GetComponentInChildren<ResearchDecodingLoopSfxPlayer>(true);
            }

            return ResearchDecodingLoopSfxPlayer;
        }

        /// <summary>
        /// When the signal area has no scan view, one is added to it. After that, this returns a
        /// view whenever the area is assigned, and null only when there is no area.
        /// </summary>
        private ResearchSignalScanView ResolveDiscoverySignalView()
        {
            if (DiscoverySignalView != null)
            {
                return DiscoverySignalView;
            }

            if (DiscoverySignalArea == null)
            {
                return null;
            }

            DiscoverySignalView = DiscoverySignalArea.GetComponentInChildren<ResearchSignalScanView>(true);
            if (DiscoverySignalView == null)
            {
                DiscoverySignalView = DiscoverySignalArea.AddComponent<ResearchSignalScanView>();
            }

            return DiscoverySignalView;
        }

        /// <summary>
        /// Logs at most once for the lifetime of this component.
        /// </summary>
        private void WarnMissingResearchPackageDecoderView()
        {
            if (warnedMissingResearchPackageDecoderView)
            {
                return;
            }

            warnedMissingResearchPackageDecoderView = true;
            Debug.LogWarning("Missing ResearchPackageDecoderView. Assign it in ResearchPanelView or add it under ResearchPackageDecoder.", this);
        }
    }
}
