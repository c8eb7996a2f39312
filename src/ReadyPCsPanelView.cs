/*
 * Runs a store panel that lists ready-made PC offers, previews the selected one against a target
 * desk slot, and carries out buy-and-install. GetOffers builds the lineup in stages: only a
 * synthesized starter offer until the starter PC is bought, nothing while the intro's first money
 * goal is open, and after that the offers generated by the context's offer store or a local
 * fallback. RenderOffers is the central refresh. It rebuilds the list, re-resolves the selection
 * by id, renders the preview, and raises the tutorial event when the starter card's selection
 * state flips. When the lineup changes, it may also move the target to the weakest desk. Input
 * arrives from the target controller's TargetChanged, from the preview view's requests, and from
 * game-context event subscriptions that re-render while enabled; money changes are throttled
 * through LateUpdate. OnEnable binds all of these and OnDisable releases them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class ReadyPCsPanelView : MonoBehaviour
    {
        /// <summary>
        /// Compared ordinally against IntroProgressionChanged.ChangeId; a match invalidates the
        /// offer store, so the lineup is generated anew once the intro gate in GetOffers opens.
        /// </summary>
        private const string FirstMoneyGoalCompletedChangeId = "FirstMoneyGoalCompleted";
        /// <summary>
        /// Desk slot that the starter PC is previewed and installed at; for the starter offer the
        /// target controller is bypassed and the target is pinned here.
        /// </summary>
        private const int StarterPcTargetSlotIndex = 0;
        /// <summary>
        /// Shared by the synthesized starter offer and the list view's tutorial target lookup;
        /// because ResolveSelectedOffer matches by OfferId, a starter selection survives re-renders
        /// only while this id stays the same.
        /// </summary>
        private const string StarterReadyPcOfferId = "starter_pc_offer";

        [SerializeField]
        [Tooltip("Generation config used to create Ready PC runtime offers.")]
        private ReadyPcGenerationConfig generationConfig;

        [SerializeField]
        [Tooltip("List view that renders generated Ready PC offer cards.")]
        private ReadyPCListView listView;

        [SerializeField]
        [Tooltip("Optional preview view for the selected Ready PC offer.")]
        private ReadyPCPreviewView previewView;

        /// <summary>
        /// Fallback used only when the runtime context cannot be resolved or has no ReadyPcs store.
        /// </summary>
        private readonly ReadyPcOfferStore localOfferStore = new ReadyPcOfferStore();
        /// <summary>
        /// Re-resolved by OfferId against each fresh list in RenderOffers, so it becomes null once
        /// its offer leaves the lineup.
        /// </summary>
        private ReadyPcOffer selectedOffer;
        private PCStoreTargetController targetController;
        /// <summary>
        /// Incremented before each debug regeneration, so successive context-menu calls pass
        /// different values to Regenerate.
        /// </summary>
        private int debugGenerationIndex;
        /// <summary>
        /// Each warned flag limits its warning to one log per component instance.
        /// </summary>
        private bool warnedMissingConfig;
        private bool warnedMissingListView;
        private bool warnedMissingTargetController;
        /// <summary>
        /// Both listener flags prevent double subscription, because Initialize and
        /// BindTargetController run again from OnEnable, Refresh and SetTargetController.
        /// </summary>
        private bool previewListenerBound;
        private bool targetControllerListenerBound;
        /// <summary>
        /// -1 means no target desk, and it is the only negative value assigned. Offer tags, locks,
        /// upgrade analysis and the install preview all read this index.
        /// </summary>
        private int currentTargetSlotIndex = -1;

        /// <summary>
        /// Disposables for the context and application event subscriptions; ClearRuntimeEvents
        /// disposes and clears them together.
        /// </summary>
        private readonly List<IDisposable> runtimeSubscriptions = new List<IDisposable>();
        /// <summary>
        /// Compared by reference, so rebinding to the same context does nothing, while a different
        /// context replaces every subscription.
        /// </summary>
        private InternetCafeGameContext subscribedContext;
        /// <summary>
        /// Reset to false at the start of each GetOffers call, so only the generated-offers path
        /// can set it; it decides whether an empty list shows the no-upgrades message.
        /// </summary>
        private bool lineupBeatsEveryOffer;
        /// <summary>
        /// Set on enable and whenever the lineup signature changes; consumed by the next
        /// RenderOffers that runs while active, which then tries one retarget.
        /// </summary>
        private bool retargetPending;
        /// <summary>
        /// Starts null, so the first render always counts as a lineup change.
        /// </summary>
        private string lastOfferSignature;
        /// <summary>
        /// Minimum unscaled time between full re-renders triggered by money changes.
        /// </summary>
        private const float WalletRefreshIntervalSeconds = 0.25f;
        private bool walletRefreshQueued;
        /// <summary>
        /// Starts at the interval, so a refresh queued before any render is not held back; every
        /// RenderOffers resets it to zero.
        /// </summary>
        private float secondsSinceRender = WalletRefreshIntervalSeconds;

        /// <summary>
        /// Raised when the intro tutorial's pointer target may have moved: when the starter card's
        /// selection flips during a render, on every accepted selection, and when an existing
        /// selection is cleared.
        /// </summary>
        public event Action IntroTutorialTargetChanged;

        public ReadyPcGenerationConfig GenerationConfig => generationConfig;

        public bool HasStarterPcSelection => selectedOffer != null && selectedOffer.IsPinnedStarter;

        /// <summary>
        /// The card is a target only before the starter is selected; once it is selected, the
        /// tutorial moves to the preview's purchase and desk targets below.
        /// </summary>
        public bool TryGetStarterPcCardTutorialTarget(out RectTransform target)
        {
            target = null;
            if (HasStarterPcSelection)
            {
                return false;
            }

            return listView != null
                && listView.TryGetOfferTarget(StarterReadyPcOfferId, out target);
        }

        /// <summary>
        /// Valid only while the starter offer is selected and a preview view is assigned.
        /// </summary>
        public bool TryGetStarterPcPurchaseTutorialTarget(out RectTransform target)
        {
            target = null;
            return HasStarterPcSelection
                && previewView != null
                && previewView.TryGetBuyAndInstallTarget(out target);
        }

        public bool TryGetStarterPcTargetDeskTutorialTarget(out RectTransform target)
        {
            target = null;
            return HasStarterPcSelection
                && previewView != null
                && previewView.TryGetTargetDeskTutorialTarget(out target);
        }

        /// <summary>
        /// Order matters. retargetPending is set first so the render in this call may retarget. The
        /// controller is bound before rendering so that currentTargetSlotIndex is current when
        /// tags, locks and the upgrade candidate are computed.
        /// </summary>
        private void OnEnable()
        {
            retargetPending = true;
            Initialize();
            BindTargetController();
            BindRuntimeEvents();
            RenderOffers();
            TrySelectFirstUpgradeCandidate();
        }

        /// <summary>
        /// Releases all three kinds of subscription so a disabled panel receives no callbacks, and
        /// drops any queued wallet refresh; OnEnable recomputes everything.
        /// </summary>
        private void OnDisable()
        {
            ClearRuntimeEvents();
            UnbindTargetController();
            UnbindPreviewRequests();
            walletRefreshQueued = false;
        }

        /// <summary>
        /// Money changes only queue a refresh; the full render happens here at most once per
        /// interval. Unscaled time keeps this running when timeScale is zero. Example: money
        /// changes 0.05s after a render, so the render waits until 0.25s have accumulated.
        /// </summary>
        private void LateUpdate()
        {
            secondsSinceRender += Time.unscaledDeltaTime;
            if (walletRefreshQueued
                && secondsSinceRender >= WalletRefreshIntervalSeconds)
            {
                RenderOffers();
            }
        }

        /// <summary>
        /// Can be called repeatedly. The list view gets the selection callback again on each call,
        /// and preview binding is guarded by its flag.
        /// </summary>
        public void Initialize()
        {
            if (listView != null)
            {
                listView.Initialize(OnReadyPcSelected);
            }
            else if (!warnedMissingListView)
            {
                warnedMissingListView = true;
                Debug.LogWarning("ReadyPCsPanelView requires a ReadyPCListView reference.", this);
            }

            BindPreviewRequests();
        }

        /// <summary>
        /// Switching controllers unbinds from the old one before replacing it; passing the same
        /// controller just re-reads its slot. Only the preview is re-rendered here, not the offer
        /// list.
        /// </summary>
        public void SetTargetController(PCStoreTargetController controller)
        {
            if (targetController != controller)
            {
                UnbindTargetController();
                targetController = controller;
            }

            BindTargetController();
            RenderPreview();
        }

        /// <summary>
        /// Same binding and render sequence as OnEnable, but it neither forces a retarget nor
        /// auto-selects an upgrade candidate.
        /// </summary>
        public void Refresh()
        {
            Initialize();
            BindTargetController();
            BindRuntimeEvents();
            RenderOffers();
        }

        /// <summary>
        /// Selects the first offer, in list order, that the analyzer flags as an upgrade for the
        /// current target. OnReadyPcSelected refuses locked offers, so this returns true only if
        /// the selection actually took. With no target, no context or no candidate, the selection
        /// is cleared.
        /// </summary>
        public bool TrySelectFirstUpgradeCandidate()
        {
            if (currentTargetSlotIndex < 0 || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                ClearSelectedOffer();
                return false;
            }

            IReadOnlyList<ReadyPcOffer> offers = GetOffers();
            IReadOnlyDictionary<string, bool> upgradeCandidates = PCStoreUpgradeAvailabilityAnalyzer.AnalyzeReadyPcs(
                context,
                currentTargetSlotIndex,
                offers);
            for (int index = 0; index < offers.Count; index++)
            {
                ReadyPcOffer offer = offers[index];
                if (offer != null && upgradeCandidates.TryGetValue(offer.OfferId, out bool canUpgrade) && canUpgrade)
                {
                    OnReadyPcSelected(offer);
                    return selectedOffer != null && selectedOffer.OfferId == offer.OfferId;
                }
            }

            ClearSelectedOffer();
            return false;
        }

        /// <summary>
        /// Context-menu action that forces a new lineup from whichever store is in use and drops
        /// the selection before re-rendering.
        /// </summary>
        [ContextMenu("Regenerate Ready PC Offers")]
        public void RegenerateReadyPcOffersForDebug()
        {
            debugGenerationIndex++;
            GetOfferStore().Regenerate(generationConfig, debugGenerationIndex);
            selectedOffer = null;
            RenderOffers();
        }

        private void RenderOffers()
        {
            // Any throttled wallet refresh is satisfied by this render.
            walletRefreshQueued = false;
            secondsSinceRender = 0f;
            // Captured before re-resolution so that a change in the starter card's selection can
            // be detected after the list re-renders.
            bool wasStarterCardShown = selectedOffer != null
                && selectedOffer.IsPinnedStarter;
            IReadOnlyList<ReadyPcOffer> offers = GetOffers();
            // A new signature marks the lineup as changed, which arms the weakest-desk retarget at
            // the end of this render.
            string offerSignature = BuildOfferSignature(offers);
            if (offerSignature != lastOfferSignature)
            {
                lastOfferSignature = offerSignature;
                retargetPending = true;
            }

            // Keeps the selection only if an offer with the same id is still listed, and switches
            // it to that new instance.
            selectedOffer = ResolveSelectedOffer(offers, selectedOffer);

            if (listView != null)
            {
                listView.Render(
                    offers,
                    selectedOffer,
                    BuildOfferTags(offers),
                    BuildOfferLocks(offers));
                // Null clears any earlier message; text appears only when the list is empty and
                // the store reports that the current lineup beats every offer.
                string emptyMessage = null;
                if (offers.Count == 0 && lineupBeatsEveryOffer)
                {
                    emptyMessage = Loc.Get("pcstore.ready_pc.no_upgrades");
                }

                listView.SetEmptyMessage(emptyMessage);
            }

            RenderPreview();
            bool isStarterCardShown = selectedOffer != null
                && selectedOffer.IsPinnedStarter;
            if (wasStarterCardShown != isStarterCardShown)
            {
                IntroTutorialTargetChanged?.Invoke();
            }

            // An inactive component keeps the flag set, so the retarget is attempted on a later
            // active render.
            if (retargetPending && isActiveAndEnabled)
            {
                retargetPending = false;
                TryRetargetToWeakestDesk(offers);
            }
        }

        /// <summary>
        /// Moves the target only when the current desk has no unlocked offer and the weakest desk
        /// has at least one. Example: target desk 2 has every offer locked and weakest desk 0 has
        /// one unlocked offer, so SetTarget(0) is called. If the weakest desk is already the
        /// target, nothing happens.
        /// </summary>
        private bool TryRetargetToWeakestDesk(IReadOnlyList<ReadyPcOffer> offers)
        {
            if (targetController == null || currentTargetSlotIndex < 0
                || offers == null || offers.Count == 0
                || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                || context == null || context.Pcs == null)
            {
                return false;
            }

            int weakestSlotIndex = ReadyPcPlayerWindow.Capture(
                context.Pcs).WeakestSlotIndex;
            if (weakestSlotIndex < 0
                || weakestSlotIndex == currentTargetSlotIndex
                || HasUnlockedOffer(context, currentTargetSlotIndex, offers)
                || !HasUnlockedOffer(context, weakestSlotIndex, offers))
            {
                return false;
            }

            targetController.SetTarget(weakestSlotIndex);
            return true;
        }

        /// <summary>
        /// Returns true at the first non-null offer that has no lock reason for the slot; an empty
        /// list gives false.
        /// </summary>
        private static bool HasUnlockedOffer(
            InternetCafeGameContext context,
            int slotIndex,
            IReadOnlyList<ReadyPcOffer> offers)
        {
            for (int index = 0; index < offers.Count; index++)
            {
                if (offers[index] != null
                    && !PCStorePurchaseLockAnalyzer.TryGetReadyPcLockReason(
                        context, slotIndex, offers[index], out _))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A cheap fingerprint built from the count plus the first and last ids, not from every id.
        /// Example: offers a, b, c give "3|a|c", and a null or empty list gives "0". A change only
        /// in the middle offers keeps the same signature.
        /// </summary>
        private static string BuildOfferSignature(IReadOnlyList<ReadyPcOffer> offers)
        {
            if (offers == null || offers.Count == 0)
            {
                return "0";
            }

            ReadyPcOffer first = offers[0];
            ReadyPcOffer last = offers[offers.Count - 1];
            return offers.Count.ToString()
                + "|" + (first != null ? first.OfferId : string.Empty)
                + "|" + (last != null ? last.OfferId : string.Empty);
        }

        private IReadOnlyList<ReadyPcOffer> GetOffers()
        {
            // A new list on every call, so callers never hold the store's own collection.
            List<ReadyPcOffer> offers = new List<ReadyPcOffer>();
            lineupBeatsEveryOffer = false;
            if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                && context != null
                && context.Pcs != null
                && !context.Pcs.HasPurchasedStarterPc)
            {
                ReadyPcOffer starterOffer = CreateStarterPcOffer(context);
                if (starterOffer != null)
                {
                    offers.Add(starterOffer);
                }

                return offers;
            }

            // The starter is bought but the first money goal is not yet met: the store is
            // invalidated so generation starts fresh once the goal completes, and the list stays
            // empty.
            if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext starterContext)
                && starterContext != null
                && starterContext.Intro != null
                && !starterContext.Intro.State.FirstMoneyGoalCompleted)
            {
                GetOfferStore().Invalidate();
                return offers;
            }

            // Without a config the list stays empty and one warning is logged.
            if (generationConfig == null)
            {
                if (offers.Count == 0 && !warnedMissingConfig)
                {
                    warnedMissingConfig = true;
                    Debug.LogWarning("ReadyPCsPanelView requires a ReadyPcGenerationConfig reference.", this);
                }

                return offers;
            }

            ReadyPcOfferStore offerStore = GetOfferStore();
            IReadOnlyList<ReadyPcOffer> generatedOffers = offerStore.GenerateIfNeeded(generationConfig);
            lineupBeatsEveryOffer = offerStore.LineupBeatsEveryOffer;
            // Null entries are dropped while copying.
            for (int index = 0; generatedOffers != null && index < generatedOffers.Count; index++)
            {
                if (generatedOffers[index] != null)
                {
                    offers.Add(generatedOffers[index]);
                }
            }

            return offers;
        }

        /// <summary>
        /// Prefers the context's store so the panel shows the lineup the game state holds; the
        /// local store serves otherwise.
        /// </summary>
        private ReadyPcOfferStore GetOfferStore()
        {
            if (InternetCafeGameRoot.HasInstance
                && InternetCafeGameRoot.Instance.HasContext
                && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                && context != null
                && context.ReadyPcs != null)
            {
                return context.ReadyPcs;
            }

            return localOfferStore;
        }

        /// <summary>
        /// Selection callback from the list view. A locked offer is not adopted; the list is
        /// re-rendered with the existing selection instead.
        /// </summary>
        private void OnReadyPcSelected(ReadyPcOffer offer)
        {
            if (TryGetReadyPcPurchaseLockReason(offer, out string lockReason))
            {
                RenderOffers();
                return;
            }

            selectedOffer = offer;
            if (listView != null)
            {
                listView.SetSelected(selectedOffer);
            }

            RenderPreview();
            IntroTutorialTargetChanged?.Invoke();
        }

        /// <summary>
        /// With no selection, the preview shows only the target desk snapshot, or null if there is
        /// no target.
        /// </summary>
        private void RenderPreview()
        {
            if (previewView == null)
            {
                return;
            }

            if (selectedOffer == null)
            {
                previewView.RenderTargetOnly(BuildTargetSnapshot());
                return;
            }

            ReadyPCInstallPreviewModel previewModel = BuildPreviewModel();
            previewView.Render(previewModel);
        }

        private ReadyPCInstallPreviewModel BuildPreviewModel()
        {
            if (selectedOffer == null)
            {
                return ReadyPCInstallPreviewModel.NoSelection();
            }

            // Checked before the target test, so the starter preview never needs a chosen target
            // slot.
            if (selectedOffer.IsPinnedStarter)
            {
                return BuildStarterPcPreviewModel(selectedOffer);
            }

            if (currentTargetSlotIndex < 0)
            {
                return ReadyPCInstallPreviewModel.NoTarget(selectedOffer);
            }

            if (InternetCafeGameRoot.HasInstance
                && InternetCafeGameRoot.Instance.HasContext
                && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                return ReadyPCInstallPreviewBuilder.Build(context, selectedOffer, currentTargetSlotIndex);
            }

            // With no context the target is dropped, and later renders treat the panel as
            // untargeted until a controller or selection sets one again.
            currentTargetSlotIndex = -1;
            return ReadyPCInstallPreviewModel.NoTarget(selectedOffer);
        }

        private PCStoreTargetSlotSnapshot BuildTargetSnapshot()
        {
            if (currentTargetSlotIndex < 0
                || !InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context)
                || !PCStoreTargetSlotSnapshot.TryFromContext(context, currentTargetSlotIndex, out PCStoreTargetSlotSnapshot snapshot))
            {
                return null;
            }

            return snapshot;
        }

        private void BindPreviewRequests()
        {
            if (previewView == null || previewListenerBound)
            {
                return;
            }

            previewView.TargetSelectionRequested += HandleTargetSelectionRequested;
            previewView.BuyAndInstallRequested += HandleBuyAndInstallRequested;
            previewListenerBound = true;
        }

        /// <summary>
        /// The flag is reset even when previewView is null, so a later BindPreviewRequests can
        /// subscribe again.
        /// </summary>
        private void UnbindPreviewRequests()
        {
            if (previewView != null && previewListenerBound)
            {
                previewView.TargetSelectionRequested -= HandleTargetSelectionRequested;
                previewView.BuyAndInstallRequested -= HandleBuyAndInstallRequested;
            }

            previewListenerBound = false;
        }

        /// <summary>
        /// Re-reads the controller's slot on every call, even when already bound, and maps null to
        /// -1.
        /// </summary>
        private void BindTargetController()
        {
            if (targetController == null)
            {
                return;
            }

            if (!targetControllerListenerBound)
            {
                targetController.TargetChanged += HandleTargetChanged;
                targetControllerListenerBound = true;
            }

            currentTargetSlotIndex = targetController.CurrentTargetSlotIndex ?? -1;
        }

        private void UnbindTargetController()
        {
            if (targetController != null && targetControllerListenerBound)
            {
                targetController.TargetChanged -= HandleTargetChanged;
            }

            targetControllerListenerBound = false;
        }

        /// <summary>
        /// The starter offer pins the target to desk 0 instead of opening selection; other offers
        /// need the controller's selection flow.
        /// </summary>
        private void HandleTargetSelectionRequested()
        {
            if (selectedOffer != null && selectedOffer.IsPinnedStarter)
            {
                currentTargetSlotIndex = StarterPcTargetSlotIndex;
                RenderPreview();
                return;
            }

            if (targetController == null)
            {
                if (!warnedMissingTargetController)
                {
                    warnedMissingTargetController = true;
                    Debug.LogWarning("ReadyPCsPanelView requires a PCStoreTargetController reference for target selection.", this);
                }

                return;
            }

            targetController.OpenSelection(HandleTargetSelectedFromSelection);
        }

        /// <summary>
        /// Updates only the preview, with no list re-render, unlike HandleTargetChanged.
        /// </summary>
        private void HandleTargetSelectedFromSelection(int slotIndex)
        {
            currentTargetSlotIndex = slotIndex;
            RenderPreview();
        }

        /// <summary>
        /// Tags and locks depend on the slot, so the list is re-rendered; auto-selection may then
        /// clear the current selection.
        /// </summary>
        private void HandleTargetChanged(int? slotIndex)
        {
            currentTargetSlotIndex = slotIndex ?? -1;
            RenderOffers();
            TrySelectFirstUpgradeCandidate();
        }

        /// <summary>
        /// Does nothing when already subscribed to the same context; without a context, existing
        /// subscriptions are released.
        /// </summary>
        private void BindRuntimeEvents()
        {
            if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                ClearRuntimeEvents();
                return;
            }

            if (ReferenceEquals(subscribedContext, context))
            {
                return;
            }

            ClearRuntimeEvents();
            subscribedContext = context;
            // Each gameplay event below triggers a full re-render only while the panel is active.
            runtimeSubscriptions.Add(context.Events.Subscribe<HardwareUnlockChanged>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcStoreTagsChanged>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchCompleted>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<MarketOffersRefreshed>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcPurchased>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcBecameComplete>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcRevenueChanged>(
                _ => RenderOffersIfShown()));
            runtimeSubscriptions.Add(context.Events.Subscribe<IntroProgressionChanged>(
                HandleIntroProgressionChanged));
            // Intro progression and money have their own handlers.
            runtimeSubscriptions.Add(context.Events.Subscribe<MoneyChanged>(HandleMoneyChanged));
            // A language change re-renders so every Loc text refreshes.
            runtimeSubscriptions.Add(
                InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                    _ => RenderOffersIfShown()));
        }

        /// <summary>
        /// Only patches affordability inside the list. If the list reports a change, a full render
        /// is queued for LateUpdate instead of running on every money tick.
        /// </summary>
        private void HandleMoneyChanged(MoneyChanged changed)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (listView != null && listView.UpdateAffordability(changed.CurrentMoney))
            {
                walletRefreshQueued = true;
            }
        }

        /// <summary>
        /// Invalidation happens only for the first-money-goal change id; a re-render while shown
        /// follows every intro change.
        /// </summary>
        private void HandleIntroProgressionChanged(IntroProgressionChanged changed)
        {
            if (string.Equals(
                    changed.ChangeId,
                    FirstMoneyGoalCompletedChangeId,
                    StringComparison.Ordinal))
            {
                GetOfferStore().Invalidate();
            }

            RenderOffersIfShown();
        }

        private void RenderOffersIfShown()
        {
            if (isActiveAndEnabled)
            {
                RenderOffers();
            }
        }

        /// <summary>
        /// Null entries are skipped; clearing subscribedContext lets the next BindRuntimeEvents
        /// subscribe afresh.
        /// </summary>
        private void ClearRuntimeEvents()
        {
            for (int index = 0; index < runtimeSubscriptions.Count; index++)
            {
                runtimeSubscriptions[index]?.Dispose();
            }

            runtimeSubscriptions.Clear();
            subscribedContext = null;
        }

        /// <summary>
        /// Context and research stay null when no context resolves, and are passed to the analyzer
        /// that way.
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyList<PCStoreImpactTagModel>> BuildOfferTags(
            IReadOnlyList<ReadyPcOffer> offers)
        {
            InternetCafeGameContext context = null;
            ResearchService research = null;
            if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext resolvedContext))
            {
                context = resolvedContext;
                research = resolvedContext != null ? resolvedContext.Research : null;
            }

            return PCStoreImpactAnalyzer.AnalyzeReadyPcOptions(context, currentTargetSlotIndex, offers, research);
        }

        private IReadOnlyDictionary<string, string> BuildOfferLocks(
            IReadOnlyList<ReadyPcOffer> offers)
        {
            InternetCafeGameContext context = null;
            if (InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext resolvedContext))
            {
                context = resolvedContext;
            }

            return PCStorePurchaseLockAnalyzer.AnalyzeReadyPcLocks(
                context, currentTargetSlotIndex, offers);
        }

        /// <summary>
        /// With no context this reports no lock, with an empty reason, so the selection is allowed.
        /// </summary>
        private bool TryGetReadyPcPurchaseLockReason(ReadyPcOffer offer, out string reason)
        {
            reason = string.Empty;
            if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                return false;
            }

            return PCStorePurchaseLockAnalyzer.TryGetReadyPcLockReason(
                context, currentTargetSlotIndex, offer, out reason);
        }

        /// <summary>
        /// On each failure path a warning is logged and only the preview is re-rendered; the
        /// selection is kept.
        /// </summary>
        private void HandleBuyAndInstallRequested()
        {
            if (selectedOffer == null)
            {
                Debug.LogWarning("Ready PC Buy and Install requires a selected Ready PC.", this);
                RenderPreview();
                return;
            }

            if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                Debug.LogWarning("Ready PC Buy and Install requires an initialized runtime context.", this);
                RenderPreview();
                return;
            }

            // The starter purchase does not use currentTargetSlotIndex. On success the selection
            // is cleared and the target pinned to desk 0 before the re-render.
            if (selectedOffer.IsPinnedStarter)
            {
                RuntimeActionResult starterResult = context.TryPurchaseStarterPc();
                if (starterResult.Failed)
                {
                    Debug.LogWarning("Starter PC purchase failed: " + starterResult.FailureReason + " " + starterResult.Message, this);
                    RenderPreview();
                    return;
                }

                selectedOffer = null;
                currentTargetSlotIndex = StarterPcTargetSlotIndex;
                RenderOffers();
                if (InternetCafeUiRoot.Instance != null)
                {
                    InternetCafeUiRoot.Instance.RefreshAll();
                }

                return;
            }

            // Ordinary offers need a chosen target desk.
            if (currentTargetSlotIndex < 0)
            {
                Debug.LogWarning("Ready PC Buy and Install requires a selected target slot.", this);
                RenderPreview();
                return;
            }

            ReadyPcInstallResult result = context.TryInstallReadyPcOffer(currentTargetSlotIndex, selectedOffer);
            if (result.Failed)
            {
                Debug.LogWarning("Ready PC Buy and Install failed: " + result.FailureReason + " " + result.Message, this);
                RenderPreview();
                return;
            }

            // After a successful install the list is re-rendered, and the selection survives only
            // if its id is still in the lineup. Then the controller's selection layer and the
            // whole UI are refreshed.
            RenderOffers();
            if (targetController != null)
            {
                targetController.RefreshSelectionLayerIfOpen();
            }

            if (InternetCafeUiRoot.Instance != null)
            {
                InternetCafeUiRoot.Instance.RefreshAll();
            }
        }

        /// <summary>
        /// The tutorial event fires only if something was actually deselected.
        /// </summary>
        private void ClearSelectedOffer()
        {
            bool hadSelection = selectedOffer != null;
            selectedOffer = null;
            listView?.SetSelected(null);
            RenderPreview();
            if (hadSelection)
            {
                IntroTutorialTargetChanged?.Invoke();
            }
        }

        /// <summary>
        /// Matches by OfferId and returns the instance from the new list, so the selection refers
        /// to the current object.
        /// </summary>
        private static ReadyPcOffer ResolveSelectedOffer(IReadOnlyList<ReadyPcOffer> offers, ReadyPcOffer selected)
        {
            if (offers == null || selected == null)
            {
                return null;
            }

            for (int index = 0; index < offers.Count; index++)
            {
                ReadyPcOffer offer = offers[index];
                if (offer != null && offer.OfferId == selected.OfferId)
                {
                    return offer;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the starter offer from the starter build configured in Pcs, or returns null if
        /// the starter is already bought or no build is configured. Quality is normalized from the
        /// revenue's weighted score. The price comes from Intro when one exists and from Pcs
        /// otherwise.
        /// </summary>
        private static ReadyPcOffer CreateStarterPcOffer(InternetCafeGameContext context)
        {
            if (context == null || context.Pcs == null || context.Pcs.HasPurchasedStarterPc || !context.Pcs.HasStarterPcBuildConfigured)
            {
                return null;
            }

            IReadOnlyList<PcComponentDefinition> components = context.Pcs.GetStarterPcComponents();
            PcRevenueCalculation revenue = context.Pcs.CalculateStarterPcRevenue();
            int quality = PcQualityClassifier.NormalizeOverallQuality(revenue.WeightedScore);
            BigDouble price = context.Intro != null
                ? context.Intro.GetStarterPcPrice()
                : context.Pcs.GetStarterPcPrice();
            return new ReadyPcOffer(
                StarterReadyPcOfferId,
                Loc.Get("pcstore.pc_name.starter"),
                null,
                components,
                quality,
                PcQualityClassifier.GetClass(quality),
                revenue.PcMinuteRevenue,
                CalculateBasePartsCost(components),
                price,
                10000,
                "starter_pc",
                true,
                false,
                0f);
        }

        /// <summary>
        /// Always targets desk 0 with target switching disabled. Without a context, it returns an
        /// unbuyable no-target model carrying the runtime-unavailable text.
        /// </summary>
        private static ReadyPCInstallPreviewModel BuildStarterPcPreviewModel(ReadyPcOffer offer)
        {
            if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                ReadyPCInstallPreviewModel unavailable = ReadyPCInstallPreviewModel.NoTarget(offer);
                unavailable.CanSwitchTarget = false;
                unavailable.BlockedReasonText = Loc.Get("pcstore.message.runtime_unavailable");
                return unavailable;
            }

            ReadyPCInstallPreviewModel model = ReadyPCInstallPreviewModel.NoTarget(offer, context);
            model.HasTarget = true;
            model.CanSwitchTarget = false;
            model.TargetSlotIndex = StarterPcTargetSlotIndex;
            model.TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(StarterPcTargetSlotIndex);

            // Desk state is filled in only when slot 0 exists; otherwise the model keeps the
            // defaults from NoTarget.
            if (context.Pcs != null && context.Pcs.TryGetSlot(StarterPcTargetSlotIndex, out PcSlotRuntime slot) && slot != null)
            {
                PcRuntime targetPc = slot.Pc;
                model.TargetHasPc = targetPc != null;
                model.TargetIsComplete = targetPc != null && targetPc.IsComplete;
                model.TargetHasAnyParts = targetPc != null && targetPc.Components != null && targetPc.Components.Count > 0;
                model.TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(slot.SlotIndex);
            }

            // The quote decides buyability and the blocked text, while the displayed price and
            // final cost both come from the offer.
            RuntimeActionResult quote = context.GetStarterPcPurchaseQuote();
            BigDouble price = offer != null ? offer.Price : BigDouble.Zero;
            model.Price = price;
            model.FinalCost = price;
            model.PriceText = BigDoubleFormatter.FormatMoneyCost(price);
            model.FinalCostText = BigDoubleFormatter.FormatMoneyCost(price);
            model.CanBuyAndInstall = quote.Succeeded;
            model.IsFinalCostUnaffordable = quote.FailureReason == RuntimeFailureReason.InsufficientFunds;
            model.BlockedReasonText = quote.Succeeded ? null : GetStarterPcBlockedText(quote);
            return model;
        }

        /// <summary>
        /// Sums base prices and skips null parts; a null list gives zero. Example: parts priced
        /// 100, 200 and a null entry total 300.
        /// </summary>
        private static BigDouble CalculateBasePartsCost(IReadOnlyList<PcComponentDefinition> components)
        {
            BigDouble total = BigDouble.Zero;
            if (components == null)
            {
                return total;
            }

            for (int index = 0; index < components.Count; index++)
            {
                PcComponentDefinition component = components[index];
                if (component != null)
                {
                    total += component.BasePrice;
                }
            }

            return total;
        }

        /// <summary>
        /// Maps known failure reasons to localized messages. Any other reason shows the quote's own
        /// message, or a generic text when that is blank.
        /// </summary>
        private static string GetStarterPcBlockedText(RuntimeActionResult quote)
        {
            switch (quote.FailureReason)
            {
                case RuntimeFailureReason.InsufficientFunds:
                    return Loc.Get("pcstore.message.not_enough_money");

                case RuntimeFailureReason.StarterPcAlreadyPurchased:
                    return Loc.Get("pcstore.message.starter_already_purchased_short");

                case RuntimeFailureReason.PcSlotLockedByCapacity:
                    return Loc.Get("pcstore.message.starter_slot_locked_network_capacity");

                case RuntimeFailureReason.PcSlotOccupied:
                    return Loc.Get("pcstore.message.starter_slot_occupied");

                case RuntimeFailureReason.InvalidPcSlot:
                    return Loc.Get("pcstore.message.starter_slot_unavailable");

                default:
                    return string.IsNullOrWhiteSpace(quote.Message)
                        ? Loc.Get("pcstore.message.starter_unavailable")
                        : quote.Message;
            }
        }
    }
}
