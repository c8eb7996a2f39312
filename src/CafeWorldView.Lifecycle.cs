/*
 * Runs the cafe world view's lifecycle: Unity callbacks subscribe to the game root and the hall
 * stage source, bind the current runtime context, and tear everything down again on disable.
 * RefreshNow rebuilds every PC slot and table from the context's slot view models, filters them by
 * network capacity and the opened hall stage, and then reports newly visible tables through
 * TableShown. Events from the bound context either trigger a full refresh or feed the customer,
 * money bill and trait popup handlers. Money amounts are merged per slot or per vending machine
 * and spawn no more often than the spawn interval. Sorting orders come from world Y plus a
 * normalized ladder of role offsets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        /// <summary>
        /// Raised once for each table slot base that the shown-table tracker reports as new after a
        /// refresh, in the order the tracker returns them.
        /// </summary>
        public event Action<int> TableShown;

        /// <summary>
        /// Sorting settings, slot bindings and the actor pool are prepared before any context is
        /// bound, because the first bind ends in RefreshNow, which walks slotBindings.
        /// </summary>
        private void Awake()
        {
            NormalizeWorldSortingSettings();
            RebuildSlotBindings();
            EnsureCustomerActorPool();
            EnsureResearchPropsView();
        }

        /// <summary>
        /// Slot bindings are rebuilt before BindCurrentContextOrClear for the same reason. The hall
        /// stage subscription comes first so the opened-stage filter is in place for the refresh
        /// that the bind triggers.
        /// </summary>
        private void OnEnable()
        {
            NormalizeWorldSortingSettings();
            RebuildSlotBindings();
            EnsureCustomerActorPool();
            SubscribeToHallStageView();
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        /// <summary>
        /// Repeats the game root subscription and bind. If no game root instance existed during
        /// OnEnable, this picks it up. When the root is unchanged, SubscribeToGameRoot returns
        /// early, but the bind still refreshes the world.
        /// </summary>
        private void Start()
        {
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        /// <summary>
        /// PC screens and mice tick on scaled delta time. Trait popups tick on unscaled time, set
        /// inside TickTraitPopups.
        /// </summary>
        private void Update()
        {
            TickPcScreens(Time.deltaTime);
            TickPcMice(Time.deltaTime);
            TickCustomerTrips();
            TickMoneyBillBursts();
            TickWorldMoneyTags();
            TickTraitPopups();
        }

        /// <summary>
        /// Event subscriptions are released first so no handler runs against half-cleared state.
        /// Then feedback coroutines, pooled effects, actors and PCs are stopped or hidden. The
        /// context is dropped and the tracker reset, so a later enable starts from a clean binding.
        /// </summary>
        private void OnDisable()
        {
            ClearRuntimeSubscriptions();
            UnsubscribeFromGameRoot();
            UnsubscribeFromHallStageView();
            StopAllPcUseFeedback();
            DeactivateMoneyBillBursts();
            DeactivateWorldMoneyTags();
            DeactivateTraitPopups();
            ClearCustomerActors();
            HideAllPcs();
            context = null;
            tableShownTracker.Reset();
        }

        /// <summary>
        /// Only the currency sprite catalog is released here; everything else is torn down in
        /// OnDisable.
        /// </summary>
        private void OnDestroy()
        {
            DisposeMoneyCurrencySpriteCatalog();
        }

        // ------------------------------------------------------------
        // Hall expansion: only tables inside the opened stage render.
        // ------------------------------------------------------------
        public int OpenedHallSeats => OpenedStageSource?.OpenedHallSeats ?? 15;
        /// <summary>
        /// Resolves to null when there is no hall stage view or when it does not implement the
        /// opened-stage interface.
        /// </summary>
        private ICafeHallOpenedStageSource OpenedStageSource => hallStageView != null ? hallStageView as ICafeHallOpenedStageSource : null;
        /// <summary>
        /// With no opened-stage source, every table counts as opened. With one, the source's opened
        /// seat count is the cutoff.
        /// </summary>
        private bool IsTableOpened(int tableSlotBase)
        {
            ICafeHallOpenedStageSource source = OpenedStageSource;
            return IsTableOpenedAt(source != null, tableSlotBase, source != null ? source.OpenedHallSeats : 0);
        }

        /// <summary>
        /// A table is open when its first slot index is below the opened seat count. Example: with
        /// 15 opened seats, a table at base 12 renders and a table at base 15 does not.
        /// </summary>
        private static bool IsTableOpenedAt(bool hasOpenedStageSource, int tableSlotBase, int openedHallSeats)
        {
            return !hasOpenedStageSource || tableSlotBase < openedHallSeats;
        }

        /// <summary>
        /// Re-subscribes only when the resolved source differs from the stored one, so repeated
        /// calls from OnEnable and RefreshNow never attach the handler twice.
        /// </summary>
        private void SubscribeToHallStageView()
        {
            ICafeHallOpenedStageSource source = OpenedStageSource;
            if (ReferenceEquals(subscribedOpenedStageSource, source)) return;
            UnsubscribeFromHallStageView();
            subscribedOpenedStageSource = source;
            if (subscribedOpenedStageSource != null)
                subscribedOpenedStageSource.OpenedStageChanged += HandleOpenedStageChanged;
        }

        /// <summary>
        /// Clearing the stored source lets the next SubscribeToHallStageView attach again.
        /// </summary>
        private void UnsubscribeFromHallStageView()
        {
            if (subscribedOpenedStageSource == null) return;
            subscribedOpenedStageSource.OpenedStageChanged -= HandleOpenedStageChanged;
            subscribedOpenedStageSource = null;
        }

        /// <summary>
        /// Ignores stage changes when no context is bound. It also ignores them when the subscribed
        /// game root has no context or holds a different one, which avoids refreshing a stale
        /// context. With no subscribed root, a bound context is enough.
        /// </summary>
        private void HandleOpenedStageChanged()
        {
            if (context == null
                || subscribedGameRoot != null
                && (!subscribedGameRoot.HasContext || !ReferenceEquals(subscribedGameRoot.Context, context)))
            {
                return;
            }

            // A non-live change clears the tracker and actors before refreshing; a live change
            // refreshes with its existing on-screen state.
            if (subscribedOpenedStageSource != null && !subscribedOpenedStageSource.IsOpenedStageChangeLive)
                PrepareNonLiveOpenedStageChange();

            RefreshNow();
        }

        private void PrepareNonLiveOpenedStageChange()
        {
            // A fresh-save advance has no prior on-screen occupants, so do not
            // announce the empty-to-occupied transition as a newly shown table.
            tableShownTracker.Reset();
            // Customer actors from the previous stage are dropped so the refresh rebuilds them
            // from state.
            ClearCustomerActors();
        }

        /// <summary>
        /// With no context, hides every slot, clears actors and resets the tracker. Otherwise, all
        /// table furniture is switched off first. Each rendered slot then switches its own
        /// furniture and its table furniture back on. This order matters: the table pass must run
        /// before the slot pass, or tables of hidden slots would stay lit.
        /// </summary>
        public void RefreshNow()
        {
            if (context == null)
            {
                tableShownTracker.Reset();
                HideAllSlots();
                ClearCustomerActors();
                return;
            }

            // Checked on every refresh because the hall stage view may now resolve to a different
            // source than at enable time.
            SubscribeToHallStageView();

            // visualDefaultsProvider is passed by ref, so the resolver can store a provider on the
            // field for later refreshes.
            PcVisualDefaults visualDefaults = PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            IReadOnlyList<DashboardPcSlotViewModel> pcSlots = DashboardPcSlotViewModel.FromContext(context);
            for (int i = 0; i < tableBindings.Count; i++)
                tableBindings[i].SetFurnitureActive(false);

            for (int i = 0; i < slotBindings.Count; i++)
            {
                CafeWorldPcSlotBinding binding = slotBindings[i];
                DashboardPcSlotViewModel model = FindSlotModel(pcSlots, binding.SlotIndex);
                // A slot renders only when a model exists for its index, it passes the
                // network-capacity check (skipped when hideLockedSlots is false), and its table
                // lies inside the opened stage. A PC additionally needs the model to report HasPc.
                bool shouldRenderSlot = model != null
                    && (!hideLockedSlots || model.IsVisibleByNetworkCapacity)
                    && IsTableOpened(binding.TableSlotBase);
                bool shouldRenderPc = shouldRenderSlot && model.HasPc;

                binding.SetFurnitureActive(shouldRenderSlot);
                if (shouldRenderSlot)
                    binding.SetTableFurnitureActive(true);
                if (!shouldRenderPc)
                {
                    binding.HidePc();
                    continue;
                }

                PcComponentClass visualClass = model.VisualClass;
                CafeWorldPcClassVisual classVisual = ResolveClassVisual(visualClass);
                GameObject prefab = ResolvePrefab(classVisual, binding);
                // A missing prefab hides just this PC and warns once for the binding; the loop
                // goes on with the other slots.
                if (prefab == null)
                {
                    WarnMissingVisualOnce(binding);
                    binding.HidePc();
                    continue;
                }

                // Missing mouse frames only produce a warning; the PC still renders, with null
                // mouse frames.
                CafeWorldMouseFrameSet mouseFrames = null;
                if (visualSet == null || !visualSet.TryGetMouseFrames(visualClass, binding.UsesBackLayout, out mouseFrames))
                    WarnMissingMouseFramesOnce(binding, visualClass);

                // Screen size comes from the visual set when one is assigned, and otherwise from
                // the static per-class default.
                binding.RenderPc(
                    prefab,
                    ResolveSprite(model, visualDefaults, classVisual, binding),
                    ShouldApplySprite(classVisual),
                    visualSet,
                    visualSet != null ? visualSet.ResolveScreenSize(visualClass) : CafeWorldPcVisualSet.GetScreenSizeForClass(visualClass),
                    classVisual,
                    mouseFrames);

                // After rendering, a fallback screen renderer warns once. A front-layout PC with
                // no screen renderer also warns once, but only when the visual set has at least
                // one valid screen. Back layouts never get the missing-screen warning.
                if (binding.HasActivePc && binding.IsUsingFallbackScreenRenderer)
                    WarnFallbackScreenOnce(binding);
                else if (visualSet != null && visualSet.HasAnyValidScreen && binding.HasActivePc && !binding.UsesBackLayout && !binding.HasScreenRenderer)
                    WarnMissingScreenOnce(binding);
            }

            // Actors and table announcements run after the slot loop, so they see the final
            // furniture state.
            RefreshCustomerActorsFromState();
            RaiseShownTables();
        }

        /// <summary>
        /// Collects the slot bases of active tables into a reused buffer, and the tracker decides
        /// which of them are new. Announcements are copied into an array before listeners run. This
        /// keeps the loop independent of the tracker's list if a listener causes another
        /// RefreshNow.
        /// </summary>
        private void RaiseShownTables()
        {
            visibleTableSlotBaseBuffer.Clear();
            for (int i = 0; i < tableBindings.Count; i++)
            {
                if (tableBindings[i] != null && tableBindings[i].IsFurnitureActive)
                    visibleTableSlotBaseBuffer.Add(tableBindings[i].SlotBase);
            }

            IReadOnlyList<int> announcements = tableShownTracker.Observe(visibleTableSlotBaseBuffer);
            // The tracker has already observed the buffer at this point, so its state advances
            // even when no one listens.
            if (announcements.Count == 0 || TableShown == null)
                return;

            var newlyShown = new int[announcements.Count];
            for (int i = 0; i < newlyShown.Length; i++)
                newlyShown[i] = announcements[i];
            for (int i = 0; i < newlyShown.Length; i++)
                TableShown?.Invoke(newlyShown[i]);
        }

        /// <summary>
        /// Returns the closest binding whose padded hit area contains the point. On equal distance
        /// the earlier binding wins, because only strictly smaller distances replace the best
        /// match. Returns false with -1 when nothing is hit.
        /// </summary>
        public bool TryGetRenderedPcSlotAtWorldPoint(Vector3 worldPoint, out int slotIndex)
        {
            slotIndex = -1;
            float bestDistanceSq = float.MaxValue;
            for (int i = 0; i < slotBindings.Count; i++)
            {
                CafeWorldPcSlotBinding binding = slotBindings[i];
                if (binding == null || !binding.TryContainsWorldPoint(worldPoint, pcHitPadding, fallbackPcHitHalfSize, out float distanceSq))
                    continue;

                if (distanceSq >= bestDistanceSq)
                    continue;

                bestDistanceSq = distanceSq;
                slotIndex = binding.SlotIndex;
            }

            return slotIndex >= 0;
        }

        /// <summary>
        /// Returns false with a zero vector when the index has no binding or the binding cannot
        /// supply a feedback position.
        /// </summary>
        public bool TryGetRenderedPcFeedbackWorldPosition(int slotIndex, out Vector3 worldPosition)
        {
            worldPosition = Vector3.zero;
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            return binding != null && binding.TryGetFeedbackWorldPosition(feedbackWorldOffset, out worldPosition);
        }

        /// <summary>
        /// Bindings without usable bounds fall back to fallbackPcHitHalfSize inside
        /// TryGetWorldBounds.
        /// </summary>
        public bool TryGetRenderedPcWorldBounds(int slotIndex, out Bounds bounds)
        {
            bounds = default;
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            return binding != null && binding.TryGetWorldBounds(fallbackPcHitHalfSize, out bounds);
        }

        public bool IsRenderedPcBackLayout(int slotIndex)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            return binding != null && binding.UsesBackLayout;
        }

        /// <summary>
        /// Only one slot carries hover lift at a time: the previous slot is reset to zero before
        /// the new one is lifted. An index that FindSlotBinding cannot resolve just clears the
        /// current lift.
        /// </summary>
        public void SetRenderedPcHoverLift(int slotIndex)
        {
            if (hoverLiftSlotIndex == slotIndex)
                return;

            FindSlotBinding(hoverLiftSlotIndex)?.SetHoverLift(Vector2.zero);
            hoverLiftSlotIndex = slotIndex;
            FindSlotBinding(slotIndex)?.SetHoverLift(pcHoverLiftPixels);
        }

        /// <summary>
        /// Presses never stack: a running animation for the same slot is stopped and its offset
        /// reset before a new coroutine is stored. Returns false when the slot has no active PC.
        /// </summary>
        public bool TryPlayRenderedPcUseFeedback(int slotIndex)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            if (binding == null || !binding.HasActivePc)
                return false;

            if (pcUseFeedbackRoutines.TryGetValue(slotIndex, out Coroutine existingRoutine) && existingRoutine != null)
                StopCoroutine(existingRoutine);

            binding.ResetUseFeedback();
            Coroutine routine = StartCoroutine(PlayRenderedPcUseFeedback(slotIndex, binding));
            pcUseFeedbackRoutines[slotIndex] = routine;
            return true;
        }

        /// <summary>
        /// Holds the press offset each frame for at least 0.01 seconds of unscaled time, so it
        /// still plays while the time scale is zero. Example: 0.12 seconds at 60 fps lasts about 8
        /// frames. If the PC disappears, the routine unregisters itself and ends without resetting
        /// the offset.
        /// </summary>
        private IEnumerator PlayRenderedPcUseFeedback(int slotIndex, CafeWorldPcSlotBinding binding)
        {
            float pressSeconds = Mathf.Max(0.01f, pcUseFeedbackPressSeconds);
            float elapsed = 0f;
            while (elapsed < pressSeconds)
            {
                if (binding == null || !binding.HasActivePc)
                {
                    pcUseFeedbackRoutines.Remove(slotIndex);
                    yield break;
                }

                binding.ApplyUseFeedback(pcUseFeedbackPressPixels);
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (binding != null)
                binding.ResetUseFeedback();
            pcUseFeedbackRoutines.Remove(slotIndex);
        }

        /// <summary>
        /// The offsets are reset on every binding afterwards, because stopped coroutines never
        /// reach their own reset.
        /// </summary>
        private void StopAllPcUseFeedback()
        {
            foreach (KeyValuePair<int, Coroutine> pair in pcUseFeedbackRoutines)
            {
                if (pair.Value != null)
                    StopCoroutine(pair.Value);
            }
            pcUseFeedbackRoutines.Clear();

            for (int i = 0; i < slotBindings.Count; i++)
                slotBindings[i]?.ResetUseFeedback();
        }

        public int GetWorldSortingOrder(Vector3 worldPosition, int roleOffset)
        {
            return GetWorldSortingBaseOrder(worldPosition) + roleOffset;
        }

        /// <summary>
        /// Enforces this draw order: table &lt; PC &lt; seated customer &lt; chair &lt; walking
        /// customer. Seated customers stay at least 3 above the PC so that money has a non-empty
        /// range from PC+1 to seated−2. Example: table 0 and PC 0 give PC 1, seated 4, chair 5,
        /// walking 6, and money 2.
        /// </summary>
        private void NormalizeWorldSortingSettings()
        {
            worldSortingUnitsPerY = Mathf.Max(1f, worldSortingUnitsPerY);
            pcSortingOffset = Mathf.Max(tableSortingOffset + 1, pcSortingOffset);
            seatedCustomerSortingOffset = Mathf.Max(pcSortingOffset + 3, seatedCustomerSortingOffset);
            chairSortingOffset = Mathf.Max(seatedCustomerSortingOffset + 1, chairSortingOffset);
            walkingCustomerSortingOffset = Mathf.Max(chairSortingOffset + 1, walkingCustomerSortingOffset);
            moneySortingOffset = Mathf.Clamp(moneySortingOffset, pcSortingOffset + 1, seatedCustomerSortingOffset - 2);
        }

        /// <summary>
        /// Higher world Y gives a lower order, so objects lower on screen draw on top. Example:
        /// base 0, 100 units per Y, y = −2.35 gives order 235.
        /// </summary>
        private int GetWorldSortingBaseOrder(Vector3 worldPosition)
        {
            return worldSortingBaseOrder + Mathf.RoundToInt(-worldPosition.y * Mathf.Max(1f, worldSortingUnitsPerY));
        }

        /// <summary>
        /// Tries these anchors in order: stand point, seat point, the slot position transformed by
        /// the spawn parent, the template, and finally this view's own transform.
        /// </summary>
        private int GetSlotBaseSortingOrder(Transform standPoint, Transform seatPoint, Transform spawnParent, Vector3 localSlotPosition, GameObject templateObject)
        {
            if (standPoint != null)
                return GetWorldSortingBaseOrder(standPoint.position);

            if (seatPoint != null)
                return GetWorldSortingBaseOrder(seatPoint.position);

            if (spawnParent != null)
                return GetWorldSortingBaseOrder(spawnParent.TransformPoint(localSlotPosition));

            if (templateObject != null)
                return GetWorldSortingBaseOrder(templateObject.transform.position);

            return GetWorldSortingBaseOrder(transform.position);
        }

        /// <summary>
        /// Prefers the lowest sprite edge of the furniture. Back layouts measure every shared
        /// furniture object; front layouts measure only the slot's own chairs. When nothing can be
        /// measured, it falls back to the anchor points.
        /// </summary>
        private int GetSlotDepthBaseSortingOrder(CafeWorldPcSlotEntry slot, GameObject[] sharedFurnitureObjects, bool usesBackLayout, Transform spawnParent, Vector3 localSlotPosition)
        {
            if (TryGetFurnitureGroundY(usesBackLayout ? sharedFurnitureObjects : slot.FurnitureObjects, !usesBackLayout, out float groundY))
                return GetWorldSortingBaseOrder(new Vector3(0f, groundY, 0f));

            return GetSlotBaseSortingOrder(slot.CustomerStandPoint, slot.CustomerSeatPoint, spawnParent, localSlotPosition, slot.SceneTemplate);
        }

        /// <summary>
        /// Takes the lowest world-space bottom edge over all sprite renderers of the chosen
        /// objects, including inactive children. Returns false when nothing was measured, leaving
        /// groundY at float.MaxValue.
        /// </summary>
        internal static bool TryGetFurnitureGroundY(GameObject[] furnitureObjects, bool chairsOnly, out float groundY)
        {
            groundY = float.MaxValue;
            if (furnitureObjects == null)
                return false;

            for (int i = 0; i < furnitureObjects.Length; i++)
            {
                GameObject furnitureObject = furnitureObjects[i];
                if (furnitureObject == null || chairsOnly && !CafeWorldPcSlotBinding.IsChairFurniture(furnitureObject))
                    continue;

                SpriteRenderer[] renderers = furnitureObject.GetComponentsInChildren<SpriteRenderer>(true);
                for (int j = 0; j < renderers.Length; j++)
                {
                    if (TryGetSpriteWorldRect(renderers[j], out Vector2 min, out _))
                        groundY = Mathf.Min(groundY, min.y);
                }
            }

            return groundY < float.MaxValue;
        }

        /// <summary>
        /// Mirrors the sprite's local bounds for the flip flags, transforms all four corners and
        /// takes their min and max. This gives an axis-aligned rect even under rotation or negative
        /// scale. Example: local x from −0.5 to 1.5 with flipX becomes −1.5 to 0.5.
        /// </summary>
        internal static bool TryGetSpriteWorldRect(SpriteRenderer renderer, out Vector2 min, out Vector2 max)
        {
            min = Vector2.zero;
            max = Vector2.zero;
            if (renderer == null || renderer.sprite == null)
                return false;

            Bounds localBounds = renderer.sprite.bounds;
            float minX = renderer.flipX ? -localBounds.max.x : localBounds.min.x;
            float maxX = renderer.flipX ? -localBounds.min.x : localBounds.max.x;
            float minY = renderer.flipY ? -localBounds.max.y : localBounds.min.y;
            float maxY = renderer.flipY ? -localBounds.min.y : localBounds.max.y;
            Transform transform = renderer.transform;
            Vector3 p00 = transform.TransformPoint(new Vector3(minX, minY, 0f));
            Vector3 p10 = transform.TransformPoint(new Vector3(maxX, minY, 0f));
            Vector3 p01 = transform.TransformPoint(new Vector3(minX, maxY, 0f));
            Vector3 p11 = transform.TransformPoint(new Vector3(maxX, maxY, 0f));
            min = new Vector2(
                Mathf.Min(Mathf.Min(p00.x, p10.x), Mathf.Min(p01.x, p11.x)),
                Mathf.Min(Mathf.Min(p00.y, p10.y), Mathf.Min(p01.y, p11.y)));
            max = new Vector2(
                Mathf.Max(Mathf.Max(p00.x, p10.x), Mathf.Max(p01.x, p11.x)),
                Mathf.Max(Mathf.Max(p00.y, p10.y), Mathf.Max(p01.y, p11.y)));
            return true;
        }

        /// <summary>
        /// Instance is read only when HasInstance is true. Handlers move to a new root only when
        /// the instance actually changed.
        /// </summary>
        private void SubscribeToGameRoot()
        {
            InternetCafeGameRoot nextRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            if (subscribedGameRoot == nextRoot)
                return;

            UnsubscribeFromGameRoot();
            subscribedGameRoot = nextRoot;
            if (subscribedGameRoot == null)
                return;

            subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
        }

        private void UnsubscribeFromGameRoot()
        {
            if (subscribedGameRoot == null)
                return;

            subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            subscribedGameRoot = null;
        }

        /// <summary>
        /// Binds null when there is no root or the root has no context, which clears the world
        /// through RefreshNow.
        /// </summary>
        private void BindCurrentContextOrClear()
        {
            if (subscribedGameRoot != null && subscribedGameRoot.HasContext)
            {
                BindContext(subscribedGameRoot.Context);
                return;
            }

            BindContext(null);
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        /// <summary>
        /// While a new game waits for a cafe name, the world stays cleared until a context arrives.
        /// </summary>
        private void HandleNewGameWaitingForCafeName()
        {
            BindContext(null);
        }

        /// <summary>
        /// For the same context, it only makes sure subscriptions exist and refreshes, keeping
        /// actors and effects. For a new context, the old subscriptions, actors, money effects,
        /// tracker state and vending-machine cache are dropped before the swap, so nothing from the
        /// previous context carries over.
        /// </summary>
        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            if (ReferenceEquals(context, runtimeContext))
            {
                SubscribeToRuntimeEventsIfActive();
                RefreshNow();
                return;
            }

            ClearRuntimeSubscriptions();
            ClearCustomerActors();
            DeactivateMoneyBillBursts();
            DeactivateWorldMoneyTags();
            tableShownTracker.Reset();
            vendingMachineCacheValid = false;
            context = runtimeContext;
            SubscribeToRuntimeEventsIfActive();
            RefreshNow();
        }

        private void SubscribeToRuntimeEventsIfActive()
        {
            // A non-empty subscription list means this context is already subscribed, so repeated
            // binds stay idempotent. Nothing is subscribed while the component is inactive.
            if (!isActiveAndEnabled || context == null || context.Events == null || runtimeSubscriptions.Count > 0)
                return;

            // Events that change slot structure, PC contents, revenue or network trigger a full
            // refresh. Customer, income, trait and canteen events go to dedicated handlers.
            runtimeSubscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<ReadyPcInstalled>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<ReadyPcReplaced>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<BuildPcInstalled>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<BuildPcReplaced>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcBecameComplete>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcRevenueChanged>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcQualityFloorApplied>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<CurrentNetworkChanged>(_ => RefreshNow()));
            runtimeSubscriptions.Add(context.Events.Subscribe<CustomerArriving>(HandleCustomerArriving));
            runtimeSubscriptions.Add(context.Events.Subscribe<CustomerSeated>(HandleCustomerSeated));
            runtimeSubscriptions.Add(context.Events.Subscribe<CustomerDeparting>(HandleCustomerDeparting));
            runtimeSubscriptions.Add(context.Events.Subscribe<CustomerDeparted>(HandleCustomerDeparted));
            runtimeSubscriptions.Add(context.Events.Subscribe<CanteenTripStarted>(HandleCanteenTripStarted));
            runtimeSubscriptions.Add(context.Events.Subscribe<PcManualIncomeEarned>(HandleManualIncomeEarned));
            runtimeSubscriptions.Add(context.Events.Subscribe<CustomerIncomeEarned>(HandleCustomerIncomeEarned));
            runtimeSubscriptions.Add(context.Events.Subscribe<CustomerTipEarned>(HandleCustomerTipEarned));
            runtimeSubscriptions.Add(context.Events.Subscribe<ComponentTraitTriggered>(HandleComponentTraitTriggered));
            runtimeSubscriptions.Add(context.Events.Subscribe<CustomerSessionRepeated>(HandleCustomerSessionRepeated));
            runtimeSubscriptions.Add(context.Events.Subscribe<CanteenSale>(HandleCanteenSale));
            // Registers this view as the customers' walk-distance source;
            // ClearRuntimeSubscriptions removes it again.
            context.Customers?.SetWalkDistanceSource(this);
        }

        private void ClearRuntimeSubscriptions()
        {
            // Empties the list after disposing, so the next SubscribeToRuntimeEventsIfActive can
            // run again.
            context?.Customers?.ClearWalkDistanceSource(this);
            for (int i = 0; i < runtimeSubscriptions.Count; i++)
                runtimeSubscriptions[i]?.Dispose();
            runtimeSubscriptions.Clear();
        }

        /// <summary>
        /// Manual income flags its burst as manual; customer income and tips, below, do not.
        /// </summary>
        private void HandleManualIncomeEarned(PcManualIncomeEarned incomeEarned)
        {
            QueueMoneyBillBurst(incomeEarned.SlotIndex, incomeEarned.Amount, true);
        }

        private void HandleCustomerIncomeEarned(CustomerIncomeEarned incomeEarned)
        {
            QueueMoneyBillBurst(incomeEarned.SlotIndex, incomeEarned.Amount, false);
        }

        private void HandleCustomerTipEarned(CustomerTipEarned tipEarned)
        {
            QueueMoneyBillBurst(tipEarned.SlotIndex, tipEarned.Amount, false);
        }

        /// <summary>
        /// Canteen sales are merged per vending machine instead of per slot. Non-positive amounts
        /// and machine keys that do not resolve are dropped.
        /// </summary>
        private void HandleCanteenSale(CanteenSale sale)
        {
            if (sale.Amount <= BigDouble.Zero)
                return;

            CafeWorldVendingMachineView machine = ResolveVendingMachine(sale.MachineKey);
            if (machine == null)
                return;

            PendingMoneyBillBurst pending = FindPendingMoneyBillBurst(machine);
            if (pending == null)
            {
                pending = new PendingMoneyBillBurst(machine);
                pendingMoneyBillBursts.Add(pending);
            }

            AddToPendingMoneyBillBurst(pending, sale.Amount, false);
        }

        /// <summary>
        /// Shows up to two component icons 0.35 units above the money spawn point, 40 orders above
        /// that slot's money order. Nothing shows if the slot has no PC or no spawn position.
        /// </summary>
        private void HandleComponentTraitTriggered(ComponentTraitTriggered triggered)
        {
            if (context == null || !context.Pcs.TryGetSlot(triggered.SlotIndex, out PcSlotRuntime slot) || slot == null || slot.Pc == null)
                return;

            if (!TryGetMoneyBillSpawnWorldPosition(triggered.SlotIndex, out Vector3 worldPosition))
                return;

            ResolveTraitIcons(slot.Pc, triggered.TraitType, out Sprite first, out Sprite second);
            GetTraitPopup().Activate(worldPosition + new Vector3(0f, 0.35f, 0f), first, second, GetMoneySortingOrder(triggered.SlotIndex, worldPosition) + 40);
        }

        /// <summary>
        /// Uses the first monitor component whose icon lookup succeeds. No popup appears when no
        /// monitor icon is found.
        /// </summary>
        private void HandleCustomerSessionRepeated(CustomerSessionRepeated repeated)
        {
            if (context == null || InternetCafeUiRoot.Instance == null
                || !context.Pcs.TryGetSlot(repeated.SlotIndex, out PcSlotRuntime slot)
                || slot == null || slot.Pc == null || slot.Pc.Components == null
                || !TryGetMoneyBillSpawnWorldPosition(repeated.SlotIndex, out Vector3 worldPosition))
            {
                return;
            }

            Sprite monitorIcon = null;
            for (int i = 0; i < slot.Pc.Components.Count && monitorIcon == null; i++)
            {
                PcComponentDefinition component = slot.Pc.Components[i];
                if (component != null && component.ComponentType == PcComponentType.Monitor)
                    InternetCafeUiRoot.Instance.TryGetPcComponentIcon(component.Id, out monitorIcon);
            }

            if (monitorIcon == null)
                return;

            GetTraitPopup().Activate(
                worldPosition + new Vector3(0f, 0.35f, 0f),
                monitorIcon,
                null,
                GetMoneySortingOrder(repeated.SlotIndex, worldPosition) + 40);
        }

        /// <summary>
        /// Reuses the first inactive popup, or else creates one parented to this view. The pool
        /// only grows and is never trimmed.
        /// </summary>
        private CafeWorldTraitPopup GetTraitPopup()
        {
            for (int i = 0; i < traitPopupPool.Count; i++)
            {
                if (!traitPopupPool[i].IsActive)
                    return traitPopupPool[i];
            }

            var row = new GameObject("CafeWorldTraitPopup_" + traitPopupPool.Count);
            row.transform.SetParent(transform, false);
            var popup = row.AddComponent<CafeWorldTraitPopup>();
            traitPopupPool.Add(popup);
            return popup;
        }

        private void TickTraitPopups()
        {
            for (int i = 0; i < traitPopupPool.Count; i++)
                traitPopupPool[i].Tick(Time.unscaledDeltaTime);
        }

        private void DeactivateTraitPopups()
        {
            for (int i = 0; i < traitPopupPool.Count; i++)
                traitPopupPool[i].Deactivate();
        }

        /// <summary>
        /// Fills first and second from components that contribute to the trait, in list order, and
        /// stops once second is set.
        /// </summary>
        private static void ResolveTraitIcons(PcRuntime pc, PcTraitType traitType,
            out Sprite first, out Sprite second)
        {
            first = null;
            second = null;
            if (pc == null || pc.Components == null || InternetCafeUiRoot.Instance == null)
                return;

            for (int i = 0; i < pc.Components.Count; i++)
            {
                PcComponentDefinition component = pc.Components[i];
                if (component == null || !ComponentTraitService.ContributesToTrait(component.ComponentType, traitType))
                    continue;

                InternetCafeUiRoot.Instance.TryGetPcComponentIcon(component.Id, out Sprite icon);
                if (first == null)
                    first = icon;
                else
                {
                    second = icon;
                    return;
                }
            }
        }

        /// <summary>
        /// Pending amounts are merged per slot; zero or negative earnings are ignored.
        /// </summary>
        private void QueueMoneyBillBurst(int slotIndex, BigDouble earnedAmount, bool isManual)
        {
            if (earnedAmount <= BigDouble.Zero)
                return;

            PendingMoneyBillBurst pending = FindPendingMoneyBillBurst(slotIndex);
            if (pending == null)
            {
                pending = new PendingMoneyBillBurst(slotIndex);
                pendingMoneyBillBursts.Add(pending);
            }

            AddToPendingMoneyBillBurst(pending, earnedAmount, isManual);
        }

        /// <summary>
        /// Adds the amount to the entry, and a manual flag stays set until the next spawn. If the
        /// cooldown has passed and the spawn succeeds, the entry is zeroed and the cooldown
        /// restarts. Example: with a 0.25 s interval, 5 earned at t=10 spawns at once; 3 at 10.1
        /// and 2 at 10.2 wait as 5 for a flush at or after 10.25.
        /// </summary>
        private void AddToPendingMoneyBillBurst(PendingMoneyBillBurst pending, BigDouble earnedAmount, bool isManual)
        {
            float now = Time.unscaledTime;
            pending.Amount += earnedAmount;
            if (isManual)
                pending.IsManual = true;

            if (now >= pending.NextSpawnTime && SpawnPendingMoneyBillBurst(pending))
            {
                pending.Amount = BigDouble.Zero;
                pending.IsManual = false;
                pending.NextSpawnTime = now + moneyBillSpawnIntervalSeconds;
            }
        }

        private bool SpawnPendingMoneyBillBurst(PendingMoneyBillBurst pending)
        {
            // Entries without a machine are slot bursts; entries with a machine use the machine
            // burst path and ignore the manual flag.
            return pending.Machine == null
                ? SpawnMoneyBillBurst(pending.SlotIndex, pending.Amount, pending.IsManual)
                : SpawnMachineMoneyBillBurst(pending.Machine, pending.Amount);
        }

        /// <summary>
        /// Spawns each entry with a positive amount whose cooldown has passed. A failed spawn keeps
        /// its amount and retries on a later call. Entries are zeroed but never removed.
        /// </summary>
        private void FlushPendingMoneyBillBursts()
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < pendingMoneyBillBursts.Count; i++)
            {
                PendingMoneyBillBurst pending = pendingMoneyBillBursts[i];
                if (pending.Amount <= BigDouble.Zero || now < pending.NextSpawnTime)
                    continue;

                if (SpawnPendingMoneyBillBurst(pending))
                {
                    pending.Amount = BigDouble.Zero;
                    pending.IsManual = false;
                    pending.NextSpawnTime = now + moneyBillSpawnIntervalSeconds;
                }
            }
        }

        /// <summary>
        /// Machine entries are skipped, so a machine entry can never be mistaken for a slot entry
        /// that happens to share its SlotIndex.
        /// </summary>
        private PendingMoneyBillBurst FindPendingMoneyBillBurst(int slotIndex)
        {
            for (int i = 0; i < pendingMoneyBillBursts.Count; i++)
            {
                if (pendingMoneyBillBursts[i].Machine == null && pendingMoneyBillBursts[i].SlotIndex == slotIndex)
                    return pendingMoneyBillBursts[i];
            }

            return null;
        }

        /// <summary>
        /// Matches by reference, so each machine view keeps at most one pending entry.
        /// </summary>
        private PendingMoneyBillBurst FindPendingMoneyBillBurst(CafeWorldVendingMachineView machine)
        {
            for (int i = 0; i < pendingMoneyBillBursts.Count; i++)
            {
                if (pendingMoneyBillBursts[i].Machine == machine)
                    return pendingMoneyBillBursts[i];
            }

            return null;
        }

    }
}
