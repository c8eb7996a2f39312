using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// One PC position as set up in the inspector. TryValidate reports only the first problem it
    /// meets.
    /// </summary>
    [Serializable]
    public sealed class CafeWorldPcSlotEntry
    {
        /// <summary>
        /// Transform used as this PC prefab's spawn point.
        /// </summary>
        [SerializeField]
        [Tooltip("Transform used as this PC prefab's spawn point.")]
        private Transform spawnPoint;

        /// <summary>
        /// Scene PC object used as placement reference and fallback clone when no prefab is configured.
        /// </summary>
        [SerializeField]
        [Tooltip("Scene PC object used as placement reference and fallback clone when no prefab is configured.")]
        private GameObject sceneTemplate;

        /// <summary>
        /// Normal Screen renderer used below level 6.
        /// </summary>
        [SerializeField]
        [Tooltip("Normal Screen SpriteRenderer used by CafeWorld PC visuals below level 6.")]
        private SpriteRenderer screenRenderer;

        /// <summary>
        /// Large Screen renderer used at level 6 or above.
        /// </summary>
        [SerializeField]
        [Tooltip("Large Screen SpriteRenderer used by CafeWorld PC visuals at level 6 or above.")]
        private SpriteRenderer largeScreenRenderer;

        /// <summary>
        /// Separate Mouse renderer. It may live outside the PC prefab hierarchy.
        /// </summary>
        [SerializeField]
        [Tooltip("Separate Mouse SpriteRenderer for this PC position. It may live outside the Scene Template hierarchy.")]
        private SpriteRenderer mouseRenderer;

        /// <summary>
        /// Furniture that belongs to this exact PC position, normally its chair.
        /// </summary>
        [SerializeField]
        [Tooltip("Furniture local to this PC position, normally its chair. These objects follow this position's network visibility.")]
        private GameObject[] furnitureObjects;

        /// <summary>
        /// Local point where the customer is placed while seated at this position.
        /// </summary>
        [SerializeField]
        [Tooltip("Exact local point where the customer is placed while seated at this PC.")]
        private Transform customerSeatPoint;

        /// <summary>
        /// Local point where the customer stands before sitting or after the session ends.
        /// </summary>
        [SerializeField]
        [Tooltip("Exact local point where the customer stands before sitting or after standing up.")]
        private Transform customerStandPoint;

        /// <summary>
        /// Local point used before walking to the stand point.
        /// </summary>
        [SerializeField]
        [Tooltip("Exact local point used before walking to this PC's stand point.")]
        private Transform customerApproachPoint;

        public Transform SpawnPoint => spawnPoint;
        public GameObject SceneTemplate => sceneTemplate;
        public SpriteRenderer ScreenRenderer => screenRenderer;
        public SpriteRenderer LargeScreenRenderer => largeScreenRenderer;
        public SpriteRenderer MouseRenderer => mouseRenderer;
        public GameObject[] FurnitureObjects => furnitureObjects;
        public Transform CustomerSeatPoint => customerSeatPoint;
        public Transform CustomerStandPoint => customerStandPoint;
        public Transform CustomerApproachPoint => customerApproachPoint;

        /// <summary>
        /// True when no field of this position is assigned.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return spawnPoint == null &&
                    sceneTemplate == null &&
                    screenRenderer == null &&
                    largeScreenRenderer == null &&
                    mouseRenderer == null &&
                    !HasAnyFurniture() &&
                    customerSeatPoint == null &&
                    customerStandPoint == null &&
                    customerApproachPoint == null;
            }
        }

        public UnityEngine.Object DebugOwner
        {
            get
            {
                if (sceneTemplate != null)
                {
                    return sceneTemplate;
                }

                // A destroyed spawn point compares equal to null, so a plain null is returned
                // instead of the destroyed object.
                return spawnPoint != null ? spawnPoint : null;
            }
        }

        public bool TryValidate(out string validationError)
        {
            return TryValidate(true, out validationError);
        }

        /// <summary>
        /// Structural validation for one PC position. Screen renderers are checked only when
        /// <paramref name="requireScreenRenderers"/> is set.
        /// </summary>
        public bool TryValidate(bool requireScreenRenderers, out string validationError)
        {
            validationError = null;

            // Checked first so an entirely blank entry gets its own message instead of "Spawn
            // Point is missing".
            if (IsEmpty)
            {
                validationError = "the position is empty";
                return false;
            }

            if (spawnPoint == null)
            {
                validationError = "Spawn Point is missing";
                return false;
            }

            if (sceneTemplate == null)
            {
                validationError = "Scene Template is missing";
                return false;
            }

            // The mouse renderer is required either way. Only the screens may be skipped.
            if (requireScreenRenderers && (
                screenRenderer == null ||
                largeScreenRenderer == null))
            {
                validationError = "normal Screen or Large Screen Renderer is missing";
                return false;
            }

            if (mouseRenderer == null)
            {
                validationError = "Mouse Renderer is missing";
                return false;
            }

            // Assigned screens must sit on the template or under it. The mouse is exempt and may
            // live elsewhere.
            if ((screenRenderer != null && !IsTemplateRenderer(screenRenderer)) ||
                (largeScreenRenderer != null && !IsTemplateRenderer(largeScreenRenderer)))
            {
                validationError = "screen renderers must belong to the Scene Template hierarchy";
                return false;
            }

            if (!HasAnyFurniture())
            {
                validationError = "slot furniture/chair is missing";
                return false;
            }

            if (customerSeatPoint == null ||
                customerStandPoint == null ||
                customerApproachPoint == null)
            {
                validationError = "Customer Seat, Stand, or Approach point is missing";
                return false;
            }

            return true;
        }

        private bool IsTemplateRenderer(SpriteRenderer renderer)
        {
            return sceneTemplate != null &&
                renderer != null &&
                (renderer.transform == sceneTemplate.transform ||
                    renderer.transform.IsChildOf(sceneTemplate.transform));
        }

        private bool HasAnyFurniture()
        {
            // A missing array, or one holding only null entries, counts as no furniture.
            if (furnitureObjects == null)
            {
                return false;
            }

            for (int index = 0; index < furnitureObjects.Length; index++)
            {
                if (furnitureObjects[index] != null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Research-feature presentation for the cafe world: the dog's biscuit visit and lost item fetches,
    /// lost items next to the PCs, and the animated water cooler. Sprites come from a Resources theme asset;
    /// a missing theme logs one warning and leaves lost items and the cooler hidden. The dog is found
    /// among the cafe world's children.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CafeWorldResearchPropsView : MonoBehaviour
    {
        /// <summary>
        /// The root scale also multiplies the sprite offset set in ApplyCoolerSprite.
        /// </summary>
        private const float CoolerScale = 3f;

        /// <summary>
        /// Sorting role offset passed to the cafe world's sorting for the cooler.
        /// </summary>
        private const int CoolerSortingRoleOffset = -100;

        /// <summary>
        /// The lost item sits this much to the RIGHT of the PC's rendered bounds.
        /// </summary>
        private const float LostItemGapFromPc = 0.05f;

        /// <summary>
        /// The lost item's bottom edge starts this high above the rendered PC bottom edge.
        /// </summary>
        private const float LostItemHeightAbovePcBottom = 0.22f;

        /// <summary>
        /// Click target padding around a lost item's rendered bounds.
        /// </summary>
        private const float ClickPadding = 0.08f;

        /// <summary>
        /// Lost item positions are re-derived at this cadence.
        /// </summary>
        private const float LostItemRefreshSeconds = 0.5f;

        private CafeWorldView cafeWorld;
        private CafeWorldDogView dog;
        private CafeWorldResearchPropsTheme theme;
        private InternetCafeGameRoot subscribedGameRoot;
        private InternetCafeGameContext context;
        private DogBiscuitTin dogBiscuits;
        private LostAndFoundBox lostAndFound;
        private Transform coolerRoot;
        private SpriteRenderer coolerRenderer;
        private readonly List<SpriteRenderer> lostItemRenderers = new List<SpriteRenderer>();
        /// <summary>
        /// Parallel to lostItemRenderers: the slot each renderer shows, or -1 when unused.
        /// </summary>
        private readonly List<int> lostItemRendererSlots = new List<int>();
        private readonly List<SpriteRenderer> hiddenDecorCoolers = new List<SpriteRenderer>();
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        private bool lostItemsDirty;
        private float lostItemRefreshTimer;
        /// <summary>
        /// -1 means the idle sprite is shown rather than a dispense frame.
        /// </summary>
        private int coolerFrameIndex = -1;
        private int dogFetchSlot = -1;
        private float coolerFrameTimer;
        private bool warnedMissingTheme;

        /// <summary>
        /// Local position of the cooler root under the cafe world.
        /// </summary>
        public static readonly Vector3 CoolerLocalPosition = new Vector3(-8.12f, 7.02f, 0f);

        /// <summary>
        /// Local point in the cafe world where customers stand at the cooler.
        /// </summary>
        public static readonly Vector3 CoolerSpotLocalPosition =
            new Vector3(-8.12f, 5.77f, 0f);

        /// <summary>The biscuit tin of the bound context, null when unbound.</summary>
        public DogBiscuitTin DogBiscuits => dogBiscuits;

        /// <summary>The lost &amp; found box, wallet-credited on claim.</summary>
        public LostAndFoundBox LostAndFound => lostAndFound;

        /// <summary>True while the cooler renderer is enabled.</summary>
        public bool IsCoolerShown =>
            coolerRenderer != null && coolerRenderer.enabled;

        private void Awake()
        {
            cafeWorld = GetComponent<CafeWorldView>();
            // Loaded once. A missing theme is not retried while this component lives.
            theme = CafeWorldResearchPropsTheme.Load();
        }

        /// <summary>
        /// Start repeats these calls so a game root that appeared after OnEnable is picked up.
        /// Repeated calls with the same root return early and never double-subscribe.
        /// </summary>
        private void OnEnable()
        {
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        private void Start()
        {
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        /// <summary>
        /// Unbinding here cancels any dog visit and hides the props while disabled.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeFromGameRoot();
            BindContext(null);
        }

        private void Update()
        {
            if (context == null)
            {
                return;
            }

            dogBiscuits?.Tick(Time.deltaTime);
            lostAndFound?.Tick(Time.deltaTime);
            TrySendDogToFetch();

            // Unscaled time keeps lost-item positions refreshing while the time scale is zero. The
            // tin and box ticks above use scaled time and pause with it.
            lostItemRefreshTimer -= Time.unscaledDeltaTime;
            if (lostItemsDirty || lostItemRefreshTimer <= 0f)
            {
                RefreshLostItems();
            }

            RefreshCooler();
        }

        /// <summary>
        /// True when <paramref name="worldPoint"/> is on a clickable lost item or the ready dog.
        /// </summary>
        public bool IsClickTarget(Vector3 worldPoint)
        {
            // Uses the same tests as TryHandleClick, so a point reported here is also handled
            // there.
            return FindLostItemAt(worldPoint) >= 0 || IsOnClickableDog(worldPoint);
        }

        /// <summary>
        /// A lost item claims on tap (with the desk money burst); a click on the ready dog sends it
        /// to a customer right away.
        /// </summary>
        public bool TryHandleClick(Vector3 worldPoint)
        {
            // Lost items are tested before the dog, so a click over both claims the item.
            int item = FindLostItemAt(worldPoint);
            if (item >= 0)
            {
                int slotIndex = lostItemRendererSlots[item];
                BigDouble claimed;
                if (lostAndFound != null && lostAndFound.TryClaim(slotIndex, out claimed))
                {
                    cafeWorld?.PlayDeskMoneyBurst(slotIndex, claimed);
                }

                // Refreshing right away hides the claimed item in the same frame instead of at the
                // next refresh. It runs whether or not the claim succeeded.
                RefreshLostItems();
                return true;
            }

            if (!IsOnClickableDog(worldPoint))
            {
                return false;
            }

            TrySendDogToCustomer();
            return true;
        }

        /// <summary>
        /// World-space point where a customer stands at the cooler. False when the cooler is hidden.
        /// </summary>
        public bool TryGetCoolerSpotWorldPosition(out Vector3 worldPosition)
        {
            worldPosition = Vector3.zero;
            // A hidden cooler has no spot, so customers are not sent there.
            if (!IsCoolerShown || cafeWorld == null)
            {
                return false;
            }

            // Derived through the café world's transform, so the spot follows that object's
            // position and scale.
            worldPosition = cafeWorld.transform.TransformPoint(CoolerSpotLocalPosition);
            return true;
        }

        private void SubscribeToGameRoot()
        {
            InternetCafeGameRoot root = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance : null;
            if (subscribedGameRoot == root)
            {
                return;
            }

            UnsubscribeFromGameRoot();
            subscribedGameRoot = root;
            if (subscribedGameRoot == null)
            {
                return;
            }

            subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
        }

        private void UnsubscribeFromGameRoot()
        {
            if (subscribedGameRoot == null)
            {
                return;
            }

            subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            subscribedGameRoot = null;
        }

        private void BindCurrentContextOrClear()
        {
            BindContext(subscribedGameRoot != null && subscribedGameRoot.HasContext
                ? subscribedGameRoot.Context
                : null);
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        /// <summary>
        /// Clears the props while a new game waits for its café name.
        /// </summary>
        private void HandleNewGameWaitingForCafeName()
        {
            BindContext(null);
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            // The rebind is skipped only when nothing would change: the same context, and it is
            // null, already subscribed, or the component is inactive. Subscriptions hold only the
            // cooler-trip handler, so with no Events the list stays empty, and binding the same
            // context again releases and rebuilds the tin and the box.
            if (context == runtimeContext &&
                (runtimeContext == null || subscriptions.Count > 0 || !isActiveAndEnabled))
            {
                return;
            }

            // Release first, so the old box's Changed handler and the old event subscription never
            // outlive the switch.
            ReleaseContext();
            context = runtimeContext;
            // An inactive component keeps the context but builds nothing. A later bind of the same
            // context while active gets past the guard above because no subscriptions exist yet.
            // With no box, these refreshes hide every lost item and the cooler.
            if (context == null || !isActiveAndEnabled)
            {
                RefreshLostItems();
                RefreshCooler();
                return;
            }

            dogBiscuits = new DogBiscuitTin(context.Customers, context.Research, context.CafeLog);
            if (theme != null && theme.HasLostItems)
            {
                lostAndFound = new LostAndFoundBox(
                    context.Events, context.Customers, context.Wallet,
                    context.Research, context.CafeLog, null);
                lostAndFound.Changed += HandleLostItemsChanged;
            }
            else
            {
                WarnMissingThemeOnce();
            }

            if (context.Events != null)
            {
                subscriptions.Add(context.Events.Subscribe<WaterCoolerTripReturned>(
                    HandleCoolerTripReturned));
            }

            lostItemsDirty = true;
        }

        private void ReleaseContext()
        {
            for (int index = 0; index < subscriptions.Count; index++)
            {
                subscriptions[index]?.Dispose();
            }
            subscriptions.Clear();

            CafeWorldDogView runtimeDog = ResolveDog();
            runtimeDog?.CancelVisit();
            dogBiscuits = null;
            if (lostAndFound != null)
            {
                lostAndFound.Changed -= HandleLostItemsChanged;
                lostAndFound.Dispose();
                lostAndFound = null;
            }
            context = null;
        }

        private void HandleLostItemsChanged()
        {
            lostItemsDirty = true;
        }

        private void HandleCoolerTripReturned(WaterCoolerTripReturned returned)
        {
            // Posts the cooler line on about 40% of returns.
            if (context != null && context.CafeLog != null && UnityEngine.Random.value < 0.4f)
            {
                context.CafeLog.PostCustomerLine(
                    returned.SlotIndex, "clv2.cafeworld.cooler", 0);
            }
        }

        private CafeWorldDogView ResolveDog()
        {
            // Cached after the first find; inactive children are included. A destroyed dog
            // compares equal to null, so it is searched for again.
            if (dog == null && cafeWorld != null)
            {
                dog = cafeWorld.GetComponentInChildren<CafeWorldDogView>(true);
            }

            return dog;
        }

        private bool IsOnClickableDog(Vector3 worldPoint)
        {
            CafeWorldDogView runtimeDog = ResolveDog();
            Bounds bounds;
            return dogBiscuits != null && dogBiscuits.IsReady &&
                runtimeDog != null && !runtimeDog.IsVisitActive &&
                runtimeDog.TryGetRendererBounds(out bounds) &&
                Contains(bounds, worldPoint, ClickPadding);
        }

        /// <summary>
        /// Sends the ready dog to the nearest seated customer with service time left. Customers on a
        /// canteen trip or not shown seated are skipped.
        /// </summary>
        private void TrySendDogToCustomer()
        {
            CafeWorldDogView runtimeDog = ResolveDog();
            if (dogBiscuits == null || !dogBiscuits.IsReady ||
                runtimeDog == null || runtimeDog.IsVisitActive ||
                cafeWorld == null || context == null || context.Customers == null)
            {
                return;
            }

            IReadOnlyList<CustomerSessionRuntime> sessions = context.Customers.State.ActiveSessions;
            Vector3 seatChair = runtimeDog.transform.position;
            int targetCustomerId = 0;
            float bestDistance = float.MaxValue;
            Vector3 bestStand = Vector3.zero;
            Vector3 bestPoint = Vector3.zero;
            for (int index = 0; index < sessions.Count; index++)
            {
                CustomerSessionRuntime session = sessions[index];
                if (session == null || session.RemainingSeconds <= 0f)
                {
                    continue;
                }

                Vector3 standPoint;
                Vector3 seatPoint;
                CanteenTripInfo trip;
                if (context.Canteen != null &&
                    context.Canteen.TryGetTrip(session.CustomerId, out trip))
                {
                    continue;
                }

                if (!cafeWorld.IsCustomerShownSeated(session.CustomerId) ||
                    !cafeWorld.TryGetCustomerStandWorldPositions(
                        session.SlotIndex, out standPoint, out seatPoint))
                {
                    continue;
                }

                // Squared distance in the XY plane from the dog's current position to each stand
                // point. z is ignored, and squared values rank the same as distances.
                float distance = (new Vector2(standPoint.x, standPoint.y) - new Vector2(seatChair.x, seatChair.y)).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    targetCustomerId = session.CustomerId;
                    bestStand = standPoint;
                    bestPoint = seatPoint;
                }
            }

            // Customer id 0 means no target was found, so a session whose id is 0 is never chosen.
            if (targetCustomerId == 0)
            {
                return;
            }

            // The visit completes on arrival at the customer; a cancelled visit cancels the tin's visit.
            int customerId = targetCustomerId;
            // The tin and customer id are captured in locals so both callbacks act on this tin and
            // this customer, even if a later bind replaces dogBiscuits.
            DogBiscuitTin tin = dogBiscuits;
            // The dog's visit starts before the tin's visit. If the tin then refuses, the dog's
            // visit is cancelled, so the dog never walks out without a tin visit behind it.
            bool visitStarted = runtimeDog.TryStartVisit(
                bestPoint,
                bestStand,
                4f,
                2.5f,
                () => tin.CompleteVisit(customerId),
                tin.CancelVisit);
            if (!visitStarted)
            {
                return;
            }

            if (!tin.TryBeginVisit(customerId))
            {
                runtimeDog.CancelVisit();
            }
        }

        /// <summary>
        /// Sends the idle dog to fetch a lost item the box hands out. One fetch at a time, and never
        /// during a biscuit visit.
        /// </summary>
        private void TrySendDogToFetch()
        {
            int fetchSlot;
            // dogFetchSlot is -1 while no fetch is in flight. Both visit callbacks reset it, so
            // only one fetch runs at a time. A biscuit visit in progress also blocks fetching.
            if (dogFetchSlot >= 0 || lostAndFound == null || cafeWorld == null ||
                (dogBiscuits != null && dogBiscuits.VisitCustomerId != 0) ||
                !lostAndFound.TryGetItemToFetch(out fetchSlot))
            {
                return;
            }

            Vector3 stand;
            Vector3 approach;
            CafeWorldDogView runtimeDog = ResolveDog();
            if (runtimeDog == null || runtimeDog.IsVisitActive ||
                !cafeWorld.TryGetCustomerStandWorldPositions(fetchSlot, out stand, out approach))
            {
                return;
            }

            StartDogFetch(runtimeDog, lostAndFound, fetchSlot, stand, approach);
        }

        /// <summary>
        /// Starts one fetch visit; on arrival the box pays out the item with the desk money burst.
        /// </summary>
        private void StartDogFetch(
            CafeWorldDogView resolvedDog,
            LostAndFoundBox box,
            int slotIndex,
            Vector3 stand,
            Vector3 approach)
        {
            // The box and slot are captured, so the payout on arrival goes to the box that started
            // the fetch.
            bool visitStarted = resolvedDog.TryStartVisit(
                approach,
                stand,
                4f,
                2.5f,
                () =>
                {
                    dogFetchSlot = -1;
                    BigDouble claimed;
                    if (box.TryFetchByDog(slotIndex, out claimed))
                    {
                        cafeWorld?.PlayDeskMoneyBurst(slotIndex, claimed);
                    }
                },
                () => { dogFetchSlot = -1; });
            if (visitStarted)
            {
                dogFetchSlot = slotIndex;
            }
        }

        private int FindLostItemAt(Vector3 worldPoint)
        {
            if (lostAndFound == null)
            {
                return -1;
            }

            for (int index = 0; index < lostItemRenderers.Count; index++)
            {
                SpriteRenderer renderer = lostItemRenderers[index];
                if (renderer != null && renderer.enabled &&
                    Contains(renderer.bounds, worldPoint, ClickPadding))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Derives lost item positions from the PCs' actual rendered bounds, so rebuilds and presentation
        /// syncs cannot leave stale positions behind.
        /// </summary>
        private void RefreshLostItems()
        {
            lostItemsDirty = false;
            lostItemRefreshTimer = LostItemRefreshSeconds;

            IReadOnlyList<LostItem> items = lostAndFound != null
                ? lostAndFound.Items : null;
            int used = 0;
            // Items whose sprite, PC bounds or sorting order cannot be resolved get no renderer.
            // Renderer index and item index can therefore differ, and lostItemRendererSlots
            // records which slot each renderer shows.
            for (int index = 0; items != null && index < items.Count; index++)
            {
                LostItem item = items[index];
                Sprite sprite = theme != null ? theme.GetLostItemSprite(item.Kind) : null;
                Bounds pcBounds;
                int pcSortingOrder;
                if (sprite == null || cafeWorld == null ||
                    !cafeWorld.TryGetRenderedPcWorldBounds(item.SlotIndex, out pcBounds) ||
                    !cafeWorld.TryGetDeskPropSortingOrder(item.SlotIndex, out pcSortingOrder))
                {
                    continue;
                }

                SpriteRenderer renderer = GetLostItemRenderer(used);
                renderer.sprite = sprite;
                float itemHalfWidth = sprite.bounds.extents.x;
                // Puts the item just right of the PC and slightly above its bottom. For example,
                // PC max.x 2.0, min.y 1.0 and sprite extents 0.3 by 0.2 give x = 2.0 + 0.05 + 0.3
                // = 2.35 and y = 1.0 + 0.22 + 0.2 = 1.42.
                renderer.transform.position = new Vector3(
                    pcBounds.max.x + LostItemGapFromPc + itemHalfWidth,
                    pcBounds.min.y + LostItemHeightAbovePcBottom +
                        sprite.bounds.extents.y,
                    pcBounds.center.z);
                // Cancels the parent's world scale so the sprite draws at its own unit size and
                // matches the offsets taken from sprite.bounds. For example, a parent lossyScale
                // of 2 gives a localScale of 0.5. Abs ignores mirroring, and the 0.0001 floor
                // avoids division by zero.
                Vector3 parentScale = transform.lossyScale;
                renderer.transform.localScale = new Vector3(
                    1f / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                    1f / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                    1f);
                // Uses the same sorting order as that PC's desk props.
                renderer.sortingOrder = pcSortingOrder;
                renderer.enabled = true;
                lostItemRendererSlots[used] = item.SlotIndex;
                used++;
            }

            // Unused renderers stay pooled but are disabled and unmapped (-1), so clicks cannot
            // hit them.
            for (int index = used; index < lostItemRenderers.Count; index++)
            {
                if (lostItemRenderers[index] != null)
                {
                    lostItemRenderers[index].enabled = false;
                }

                lostItemRendererSlots[index] = -1;
            }
        }

        private SpriteRenderer GetLostItemRenderer(int index)
        {
            // Grows the pool until the index exists. New renderers start disabled and only show
            // once positioned.
            while (lostItemRenderers.Count <= index)
            {
                GameObject renderObject = new GameObject(
                    "LostItem_" + lostItemRenderers.Count);
                renderObject.transform.SetParent(transform, false);
                SpriteRenderer renderer = renderObject.AddComponent<SpriteRenderer>();
                renderer.enabled = false;
                CopySortingLayer(renderer);
                lostItemRenderers.Add(renderer);
                lostItemRendererSlots.Add(-1);
            }

            return lostItemRenderers[index];
        }

        /// <summary>
        /// Shows the cooler while the water cooler research is unlocked, enough hall seats are opened and
        /// the theme has cooler sprites; otherwise it is hidden and the decor coolers are restored.
        /// The canteen is told whether the cooler is standing.
        /// </summary>
        private void RefreshCooler()
        {
            // Runs every frame, so the canteen is told about the cooler every frame. More than 15
            // opened hall seats means at least 16.
            bool shouldShow =
                context != null &&
                context.Research != null &&
                context.Research.IsGameFeatureUnlocked("WaterCooler") &&
                cafeWorld != null &&
                cafeWorld.OpenedHallSeats > 15 &&
                theme != null &&
                theme.HasCooler;
            context?.Canteen?.SetCoolerStanding(shouldShow);
            if (!shouldShow)
            {
                // Decor coolers are restored only when the cooler goes from shown to hidden, not
                // on every hidden frame.
                if (coolerRenderer != null && coolerRenderer.enabled)
                {
                    coolerRenderer.enabled = false;
                    RestoreDecorCoolers();
                }

                return;
            }

            if (coolerRenderer == null)
            {
                // CreateCooler leaves the renderer disabled, so the show branch below always runs
                // after creation.
                CreateCooler();
            }

            // The show steps run only on the hidden-to-shown change. The sprite is set before
            // sorting because the sorting reads the renderer bounds, which depend on the sprite.
            if (!coolerRenderer.enabled)
            {
                coolerRenderer.enabled = true;
                coolerFrameIndex = -1; // play the dispense animation from its first frame
                ApplyCoolerSprite(theme.CoolerIdleSprite);
                ApplyCoolerSorting();
                HideDecorCoolers();
            }

            TickCoolerAnimation();
        }

        private void CreateCooler()
        {
            GameObject root = new GameObject("WaterCooler");
            coolerRoot = root.transform;
            coolerRoot.SetParent(cafeWorld.transform, false);
            coolerRoot.localPosition = CoolerLocalPosition;
            coolerRoot.localScale = new Vector3(CoolerScale, CoolerScale, 1f);

            GameObject spriteObject = new GameObject("Sprite");
            spriteObject.transform.SetParent(coolerRoot, false);
            coolerRenderer = spriteObject.AddComponent<SpriteRenderer>();
            coolerRenderer.enabled = false;
            CopySortingLayer(coolerRenderer);
        }

        /// <summary>
        /// Loops the dispense frames while the cooler customer is in the wait window of his trip;
        /// otherwise shows the idle cooler.
        /// </summary>
        private void TickCoolerAnimation()
        {
            Sprite[] frames = theme.CoolerDispenseFrames;
            CanteenService service = context.Canteen;
            CanteenTripInfo trip;
            // Animates only inside the wait window [OutSeconds, OutSeconds + WaitSeconds). For
            // example, Out 3 and Wait 2 animate from 3 s up to, but not including, 5 s elapsed.
            bool outPhase = frames != null && frames.Length > 0 && service != null &&
                service.CoolerCustomerId != 0 &&
                service.TryGetTrip(service.CoolerCustomerId, out trip) &&
                trip.ElapsedSeconds >= trip.OutSeconds &&
                trip.ElapsedSeconds < trip.OutSeconds + trip.WaitSeconds;

            if (!outPhase)
            {
                // Switches back to the idle sprite only once on leaving the window. Index -1 marks
                // the idle sprite as shown.
                if (coolerFrameIndex >= 0)
                {
                    coolerFrameIndex = -1;
                    ApplyCoolerSprite(theme.CoolerIdleSprite);
                }

                return;
            }

            coolerFrameTimer -= Time.deltaTime;
            // With index -1 the first frame shows at once, whatever the timer holds.
            if (coolerFrameIndex >= 0 && coolerFrameTimer > 0f)
            {
                return;
            }

            // Wraps around. With 4 frames the sequence is 0, 1, 2, 3, 0.
            coolerFrameIndex = (coolerFrameIndex + 1) % frames.Length;
            // For example, 8 frames per second gives 0.125 s per frame. The timer runs on scaled
            // time, so the loop pauses with the game.
            coolerFrameTimer = 1f / theme.CoolerFramesPerSecond;
            ApplyCoolerSprite(frames[coolerFrameIndex] != null ? frames[coolerFrameIndex] : theme.CoolerIdleSprite);
        }

        /// <summary>
        /// Sets the cooler sprite and shifts sprites wider than the idle cooler by half their extra
        /// width, so the body stays aligned with the idle cooler.
        /// </summary>
        private void ApplyCoolerSprite(Sprite sprite)
        {
            if (coolerRenderer == null || sprite == null)
            {
                return;
            }

            coolerRenderer.sprite = sprite;
            Sprite idleSprite = theme != null ? theme.CoolerIdleSprite : null;
            // Half the width difference, in units. For example, a 48 px frame against a 32 px idle
            // sprite at 16 pixels per unit gives (48 - 32) * 0.5 / 16 = 0.5, which becomes 1.5
            // world units under the root's scale of 3. A narrower frame shifts left, and the idle
            // sprite itself gives 0.
            float extraLeftPixels =
                idleSprite != null && sprite.pixelsPerUnit > 0f
                    ? (sprite.rect.width - idleSprite.rect.width) * 0.5f / sprite.pixelsPerUnit
                    : 0f;
            coolerRenderer.transform.localPosition = new Vector3(extraLeftPixels, 0f, 0f);
        }

        private void ApplyCoolerSorting()
        {
            // Bottom-of-bounds reference at the cooler's center, off the renderer's world bounds.
            Bounds bounds = coolerRenderer.bounds;
            coolerRenderer.sortingOrder =
                cafeWorld.GetWorldSortingOrder(
                    new Vector3(bounds.center.x, bounds.min.y, bounds.center.z),
                    CoolerSortingRoleOffset);
        }

        /// <summary>
        /// Hides the cafe world's renderers that show the idle cooler sprite while the spot cooler is
        /// shown; RestoreDecorCoolers brings them back.
        /// </summary>
        private void HideDecorCoolers()
        {
            // Restoring first keeps the list from collecting the same renderer twice.
            RestoreDecorCoolers();
            Sprite cooler = theme != null ? theme.CoolerIdleSprite : null;
            if (cooler == null || cafeWorld == null)
            {
                return;
            }

            SpriteRenderer[] renderers = cafeWorld.GetComponentsInChildren<SpriteRenderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                SpriteRenderer renderer = renderers[index];
                // Matches by sprite reference and skips this view's own cooler, which already
                // shows the idle sprite. Only enabled renderers are recorded, so one hidden by
                // something else is not turned back on by RestoreDecorCoolers.
                if (renderer != null && renderer != coolerRenderer &&
                    renderer.sprite == cooler && renderer.enabled)
                {
                    renderer.enabled = false;
                    hiddenDecorCoolers.Add(renderer);
                }
            }
        }

        private void RestoreDecorCoolers()
        {
            for (int index = 0; index < hiddenDecorCoolers.Count; index++)
            {
                if (hiddenDecorCoolers[index] != null)
                {
                    hiddenDecorCoolers[index].enabled = true;
                }
            }

            hiddenDecorCoolers.Clear();
        }

        private void CopySortingLayer(SpriteRenderer target)
        {
            // Same sorting layer and material as the dog.
            SpriteRenderer layerSource = ResolveDog() != null
                ? ResolveDog().GetComponent<SpriteRenderer>() : null;
            if (layerSource != null)
            {
                target.sortingLayerID = layerSource.sortingLayerID;
                target.sharedMaterial = layerSource.sharedMaterial;
            }
        }

        /// <summary>
        /// Only x and y are tested, and edges count. Padding widens each side, so a 1-unit bounds
        /// becomes a 1.16-unit target.
        /// </summary>
        private static bool Contains(Bounds bounds, Vector3 worldPoint, float padding)
        {
            return worldPoint.x >= bounds.min.x - padding &&
                worldPoint.x <= bounds.max.x + padding &&
                worldPoint.y >= bounds.min.y - padding &&
                worldPoint.y <= bounds.max.y + padding;
        }

        private void WarnMissingThemeOnce()
        {
            // Warns once per component instance; the flag is never reset.
            if (warnedMissingTheme)
            {
                return;
            }

            warnedMissingTheme = true;
            Debug.LogWarning(
                "CafeWorldResearchPropsView: " +
                "Resources/InternetCafeIdle/CafeWorldResearchPropsTheme is missing or incomplete " +
                "(run Tools/Internet Cafe Idle/Cafe World/Build Research Props Theme). " +
                "Lost items and the water cooler stay hidden.", this);
        }
    }
}
