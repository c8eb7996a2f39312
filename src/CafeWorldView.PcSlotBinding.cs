/*
 * Manages one PC slot in the cafe world view. It spawns the PC prefab instance, drives the screen
 * and mouse sprite animations, applies hover and press offsets and sorting orders, and answers hit
 * tests and customer seat, stand and approach positions. The constructor fixes the sorting orders
 * and records where the screen renderers sit in the template. RenderPc can be called repeatedly:
 * it reuses or recreates the instance, sets up the screen, places it and configures the mouse.
 * ShowWaitingBlackScreen, ShowArrivingBlueScreen and ShowSeatedScreen move the screen between
 * states, while TickScreen and TickMouse advance frames from per-frame deltas. All per-instance
 * screen state is cleared together by DestroyCurrentInstance.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        private sealed partial class CafeWorldPcSlotBinding
        {
            /// <summary>
            /// Starting frame rate for the screen animation. InitializeScreen replaces it with the
            /// visual set's rate, and DestroyCurrentInstance puts it back to 4.
            /// </summary>
            private float screenFramesPerSecond = 4f;
            /// <summary>
            /// Stays at identity scale until CaptureAuthoredScreenTransforms records the prefab's
            /// own screen scales.
            /// </summary>
            private Vector3 authoredNormalScreenLocalScale = Vector3.one;
            private Vector3 authoredLargeScreenLocalScale = Vector3.one;
            /// <summary>
            /// Divisor that turns screen offset pixels into local units. ApplyScreenPlacement
            /// overwrites it from the visual set and falls back to 24 when there is none.
            /// </summary>
            private float screenBodyPixelsPerUnit = 24f;
            /// <summary>
            /// These mouse timing defaults match the fallbacks in ConfigureMouse, so behaviour is
            /// the same before and after a call without a visual set.
            /// </summary>
            private float mouseFramesPerSecond = 6f;
            /// <summary>
            /// Each Vector2 is a min/max range in seconds. NextMouseDuration orders the two ends,
            /// so (5, 2) is treated as (2, 5).
            /// </summary>
            private Vector2 mouseMovingDurationSeconds = new Vector2(2f, 5f);
            private Vector2 mouseRestDurationSeconds = new Vector2(0.5f, 2f);

            /// <summary>
            /// Stores the slot's fixed placement data and anchor points and derives every sorting
            /// order once. It applies the orders to the furniture and ends with the mouse hidden,
            /// so nothing PC-related shows until RenderPc runs.
            /// </summary>
            public CafeWorldPcSlotBinding(
                int slotIndex,
                UnityEngine.Object debugOwner,
                Transform spawnParent,
                GameObject templateObject,
                SpriteRenderer templateScreenRenderer,
                SpriteRenderer templateLargeScreenRenderer,
                SpriteRenderer mouseRenderer,
                GameObject[] furnitureObjects,
                CafeWorldPcTableBinding tableBinding,
                bool usesBackLayout,
                Sprite fallbackSprite,
                Vector3 localPosition,
                Quaternion localRotation,
                Vector3 localScale,
                Transform customerSeatPoint,
                Transform customerStandPoint,
                Transform customerApproachPoint,
                int slotBaseSortingOrder,
                int tableSortingOffset,
                int pcSortingOffset,
                int seatedCustomerSortingOffset,
                int chairSortingOffset,
                int moneySortingOffset)
            {
                SlotIndex = slotIndex;
                DebugOwner = debugOwner;
                this.spawnParent = spawnParent;
                TemplateObject = templateObject;
                this.mouseRenderer = mouseRenderer;
                this.usesBackLayout = usesBackLayout;
                // The mouse's authored local position and sprite are captured here as the base
                // that feedback offsets are added to and that HideMouse restores.
                mouseLocalPosition = this.mouseRenderer != null
                    ? this.mouseRenderer.transform.localPosition
                    : Vector3.zero;
                fallbackMouseSprite = this.mouseRenderer != null
                    ? this.mouseRenderer.sprite
                    : null;
                // Gives each slot its own deterministic random sequence for mouse start frames and
                // phase durations. The +1 keeps slot 0 from multiplying to zero.
                mouseRandom = new System.Random((slotIndex + 1) * 486187739);
                // Index paths are recorded against the template so that ResolveScreenRenderer can
                // find the matching renderers on each spawned instance. A null template or
                // renderer is passed through as null.
                normalScreenRendererChildIndexPath = BuildChildIndexPath(
                    templateObject != null ? templateObject.transform : null,
                    templateScreenRenderer != null ? templateScreenRenderer.transform : null);
                largeScreenRendererChildIndexPath = BuildChildIndexPath(
                    templateObject != null ? templateObject.transform : null,
                    templateLargeScreenRenderer != null ? templateLargeScreenRenderer.transform : null);
                this.furnitureObjects = furnitureObjects;
                this.tableBinding = tableBinding;
                FallbackSprite = fallbackSprite;
                this.localPosition = localPosition;
                this.localRotation = localRotation;
                this.localScale = localScale;
                this.customerSeatPoint = customerSeatPoint;
                this.customerStandPoint = customerStandPoint;
                this.customerApproachPoint = customerApproachPoint;
                this.slotBaseSortingOrder = slotBaseSortingOrder;
                // In the back layout every order is tied to the table: the seated customer sits
                // one below it and the chair two below. The PC goes at least three above the
                // table, and money goes between the table and the PC.
                if (usesBackLayout && tableBinding != null)
                {
                    int tableOrder = tableBinding.SortingOrder;
                    tableSortingOrder = tableOrder;
                    seatedCustomerSortingOrder = tableOrder - 1;
                    chairSortingOrder = tableOrder - 2;
                    // Example: table 10, base 5, PC offset 2 and money offset 4 give pc = max(7,
                    // 13) = 13 and money = max(11, min(9, 11)) = 11.
                    pcSortingOrder = Mathf.Max(slotBaseSortingOrder + pcSortingOffset, tableOrder + 3);
                    moneySortingOrder = Mathf.Max(
                        tableOrder + 1,
                        Mathf.Min(slotBaseSortingOrder + moneySortingOffset, pcSortingOrder - 2));
                    // In the back layout, money brought to the foreground draws at the PC's order.
                    moneyForegroundSortingOrder = pcSortingOrder;
                }
                else
                {
                    tableSortingOrder = slotBaseSortingOrder + tableSortingOffset;
                    seatedCustomerSortingOrder = slotBaseSortingOrder + seatedCustomerSortingOffset;
                    pcSortingOrder = slotBaseSortingOrder + pcSortingOffset;
                    chairSortingOrder = slotBaseSortingOrder + chairSortingOffset;
                    moneySortingOrder = slotBaseSortingOrder + moneySortingOffset;
                    // In the front layout, foreground money shares the seated customer's order
                    // rather than the PC's.
                    moneyForegroundSortingOrder = slotBaseSortingOrder + seatedCustomerSortingOffset;
                }

                ApplyFurnitureSortingOrders();
                HideMouse();
            }

            public void SetFurnitureActive(bool active)
            {
                if (furnitureObjects == null)
                {
                    return;
                }

                for (int i = 0; i < furnitureObjects.Length; i++)
                {
                    GameObject furnitureObject = furnitureObjects[i];
                    // Only objects whose own active flag differs are toggled, which avoids
                    // redundant SetActive calls. Null entries are skipped.
                    if (furnitureObject != null && furnitureObject.activeSelf != active)
                    {
                        furnitureObject.SetActive(active);
                    }
                }

                // Sorting orders are reapplied after toggling, including when nothing changed.
                ApplyFurnitureSortingOrders();
            }

            public void SetTableFurnitureActive(bool active)
            {
                tableBinding?.SetFurnitureActive(active);
            }

            /// <summary>
            /// Falls back to this slot's own index when there is no table binding.
            /// </summary>
            public int TableSlotBase => tableBinding != null ? tableBinding.SlotBase : SlotIndex;

            /// <summary>
            /// Does nothing without a prefab or spawn parent. A new instance is made only when none
            /// exists or the prefab changed. A screen size change on the same instance just
            /// re-initialises the screen, and placement, sprite, mouse and sorting are refreshed on
            /// every call.
            /// </summary>
            public void RenderPc(
                GameObject prefab,
                Sprite sprite,
                bool applySprite,
                CafeWorldPcVisualSet visualSet,
                CafeWorldPcScreenSize screenSize,
                CafeWorldPcClassVisual classVisual,
                CafeWorldMouseFrameSet resolvedMouseFrames)
            {
                if (prefab == null || spawnParent == null)
                {
                    return;
                }

                if (currentInstance == null || currentPrefab != prefab)
                {
                    // Destroying first also releases any acquired screen and clears all screen
                    // state, so InitializeScreen starts from scratch for the new instance.
                    DestroyCurrentInstance();
                    currentPrefab = prefab;
                    currentInstance = UnityEngine.Object.Instantiate(prefab, spawnParent, false);
                    currentInstance.name = prefab.name;
                    currentInstance.transform.localPosition = localPosition;
                    currentInstance.transform.localRotation = localRotation;
                    currentInstance.transform.localScale = localScale;

                    // Runs after the transform is set, because InitializeScreen resolves renderers
                    // on the new instance and leaves it on the waiting black screen.
                    InitializeScreen(visualSet, screenSize);
                }
                else if (requestedScreenSize != screenSize)
                {
                    InitializeScreen(visualSet, screenSize);
                }

                // Runs on every render so class-specific screen offsets follow the current
                // classVisual even when the instance is reused.
                ApplyScreenPlacement(classVisual, visualSet);

                if (applySprite)
                {
                    // A null sprite falls back to the slot's FallbackSprite.
                    ApplySprite(currentInstance, sprite != null ? sprite : FallbackSprite);
                }

                ConfigureMouse(resolvedMouseFrames, visualSet);
                ApplyPcSortingOrder(currentInstance);

                if (!currentInstance.activeSelf)
                {
                    currentInstance.SetActive(true);
                }

                // ShowMouse also reapplies the feedback offset, so a freshly spawned instance
                // picks up any hover lift already set.
                ShowMouse();
            }

            public void TickScreen(float deltaTime)
            {
                // Only the seated animated state plays frames. Black, blue and uninitialised
                // screens stay still.
                if (!HasActivePc
                    || screenRenderer == null
                    || screenState != CafeWorldPcScreenState.SeatedAnimated
                    || screenDefinition == null)
                {
                    return;
                }

                // A single-frame screen has nothing to cycle, so the timer is left alone.
                if (screenValidFrameCount <= 1)
                {
                    return;
                }

                screenFrameTimerSeconds += Mathf.Max(0f, deltaTime);
                // The 0.1 floor keeps the divisor positive, capping a frame at 10 seconds. At 4
                // fps a frame lasts 0.25 s.
                float frameDuration = 1f / Mathf.Max(0.1f, screenFramesPerSecond);
                bool changedFrame = false;
                // The loop catches up after long frames. Example: at 0.25 s per frame, 0.6 s
                // advances two frames and keeps 0.1 s toward the next.
                while (screenFrameTimerSeconds >= frameDuration)
                {
                    screenFrameTimerSeconds -= frameDuration;
                    screenFrameIndex = (screenFrameIndex + 1) % screenValidFrameCount;
                    changedFrame = true;
                }

                if (changedFrame)
                {
                    // The sprite is reassigned only when the index moved, not on every tick.
                    ApplyScreenFrame();
                }
            }

            public void TickMouse(float deltaTime)
            {
                // Animates only while the PC is active, the mouse object is visible, a customer is
                // using it, and the frame set has more than one valid frame.
                if (!HasActivePc
                    || mouseRenderer == null
                    || !mouseRenderer.gameObject.activeInHierarchy
                    || !mouseInUse
                    || mouseFrames == null
                    || mouseFrames.ValidFrameCount <= 1)
                {
                    return;
                }

                float clampedDeltaTime = Mathf.Max(0f, deltaTime);
                mousePhaseRemainingSeconds -= clampedDeltaTime;
                // When a phase ends, the mouse alternates between moving and resting, draws a new
                // duration from the matching range, and restarts from frame 0.
                if (mousePhaseRemainingSeconds <= 0f)
                {
                    mouseMoving = !mouseMoving;
                    mousePhaseRemainingSeconds = mouseMoving
                        ? NextMouseDuration(mouseMovingDurationSeconds)
                        : NextMouseDuration(mouseRestDurationSeconds);
                    mouseFrameTimerSeconds = 0f;
                    mouseFrameIndex = 0;
                    ApplyMouseFrame();
                }

                // While resting, ApplyMouseFrame shows frame 0, so there is nothing to advance.
                if (!mouseMoving)
                {
                    return;
                }

                mouseFrameTimerSeconds += clampedDeltaTime;
                // Same catch-up scheme as the screen. At the default 6 fps a frame lasts about
                // 0.167 s.
                float frameDuration = 1f / Mathf.Max(0.1f, mouseFramesPerSecond);
                bool changedFrame = false;
                while (mouseFrameTimerSeconds >= frameDuration)
                {
                    mouseFrameTimerSeconds -= frameDuration;
                    mouseFrameIndex = (mouseFrameIndex + 1) % mouseFrames.ValidFrameCount;
                    changedFrame = true;
                }

                if (changedFrame)
                {
                    ApplyMouseFrame();
                }
            }

            /// <summary>
            /// Repeating the same value is a no-op, so the running animation isn't restarted.
            /// </summary>
            public void SetMouseInUse(bool inUse)
            {
                if (mouseInUse == inUse)
                {
                    return;
                }

                mouseInUse = inUse;
                mouseFrameTimerSeconds = 0f;
                // Taking the mouse into use starts at a random frame and in a moving phase, so
                // several PCs don't animate in step. The Max(1, …) keeps the range argument of
                // Next at least 1 when the set has no valid frames. Releasing it resets to frame
                // 0.
                mouseFrameIndex = inUse && mouseFrames != null
                    ? mouseRandom.Next(Mathf.Max(1, mouseFrames.ValidFrameCount))
                    : 0;
                mouseMoving = inUse;
                mousePhaseRemainingSeconds = inUse
                    ? NextMouseDuration(mouseMovingDurationSeconds)
                    : 0f;
                ApplyMouseFrame();
            }

            public void ShowWaitingBlackScreen()
            {
                // Returns when already black, so repeat calls don't release and reset playback
                // again.
                if (screenRenderer == null || screenState == CafeWorldPcScreenState.WaitingBlack)
                {
                    return;
                }

                ResetScreenPlayback();
                screenState = CafeWorldPcScreenState.WaitingBlack;
                screenRenderer.gameObject.SetActive(true);
                screenRenderer.sprite = blackScreenSprite;
                // The black tint makes the sprite draw black. The renderer is enabled only if a
                // black sprite exists.
                screenRenderer.color = Color.black;
                screenRenderer.enabled = blackScreenSprite != null;
                FitScreenToGlass(blackScreenSprite);
            }

            public void ShowArrivingBlueScreen()
            {
                ShowBlueScreen(CafeWorldPcScreenState.ArrivingBlue);
            }

            /// <summary>
            /// Picks a random animated screen for the served size, filtered by the licence-key
            /// predicate and by usage.IsInUse. If none can be picked, it falls back to the seated
            /// blue state.
            /// </summary>
            public void ShowSeatedScreen(
                Func<string, bool> canPlayLicenceKey,
                CafeWorldPcScreenUsage usage)
            {
                // A screen that is already seated, blue or animated is kept, so repeat calls don't
                // pick a new animation.
                if (screenRenderer == null
                    || screenState == CafeWorldPcScreenState.SeatedBlue
                    || screenState == CafeWorldPcScreenState.SeatedAnimated)
                {
                    return;
                }

                // Resetting first releases whatever screen this slot had acquired before a new one
                // is picked.
                ResetScreenPlayback();
                if (screenVisualSet == null
                    || !screenVisualSet.TryPickRandomAnimatedScreen(
                        servedScreenSize,
                        canPlayLicenceKey,
                        usage != null ? usage.IsInUse : (Func<CafeWorldPcScreenDefinition, bool>)null,
                        out screenDefinition))
                {
                    ShowBlueScreen(CafeWorldPcScreenState.SeatedBlue);
                    return;
                }

                // The usage and the name returned by Acquire are kept so ReleaseShownScreen can
                // hand the same name back later.
                screenUsage = usage;
                acquiredScreenName = usage != null ? usage.Acquire(screenDefinition) : null;

                screenState = CafeWorldPcScreenState.SeatedAnimated;
                screenValidFrameCount = screenDefinition.ValidFrameCount;
                screenRenderer.gameObject.SetActive(true);
                // White clears the black tint left by the waiting screen.
                screenRenderer.color = Color.white;
                ApplyScreenFrame();
            }

            public void HidePc()
            {
                DestroyCurrentInstance();
                HideMouse();
            }

            /// <summary>
            /// Prefers the renderer bounds. Otherwise it builds a thin box around the instance
            /// pivot; for example, half size (0.5, 0.75) gives a size of (1, 1.5, 0.01). Each
            /// half-size is floored at 0.01.
            /// </summary>
            public bool TryGetWorldBounds(Vector2 fallbackHalfSize, out Bounds bounds)
            {
                bounds = default;
                if (!HasActivePc)
                {
                    return false;
                }

                if (TryGetRendererBounds(out bounds))
                {
                    return true;
                }

                Vector3 center = currentInstance.transform.position;
                bounds = new Bounds(
                    center,
                    new Vector3(
                        Mathf.Max(0.01f, fallbackHalfSize.x) * 2f,
                        Mathf.Max(0.01f, fallbackHalfSize.y) * 2f,
                        0.01f));
                return true;
            }

            /// <summary>
            /// Hover lift is stored even without an instance, so it applies once one is spawned.
            /// </summary>
            public void SetHoverLift(Vector2 liftPixelOffset)
            {
                hoverLiftPixels = liftPixelOffset;
                ApplyFeedbackOffset();
            }

            public void ApplyUseFeedback(Vector2 pressPixelOffset)
            {
                // While pressed, the press offset replaces the hover lift rather than adding to
                // it.
                isPressed = true;
                pressPixels = pressPixelOffset;
                ApplyFeedbackOffset();
            }

            public void ResetUseFeedback()
            {
                isPressed = false;
                pressPixels = Vector2.zero;
                if (currentInstance == null)
                {
                    return;
                }

                // Scale and rotation go back to the slot values. The position is then recomputed,
                // which keeps any hover lift still set.
                Transform root = currentInstance.transform;
                root.localScale = localScale;
                root.localRotation = localRotation;
                ApplyFeedbackOffset();
            }

            /// <summary>
            /// Converts the active pixel offset into local units using the pixels-per-unit of the
            /// first SpriteRenderer found, including inactive ones. Example: a press of (0, -2) at
            /// 16 pixels per unit moves the PC by -0.125. With no sprite the offset is zero.
            /// </summary>
            private void ApplyFeedbackOffset()
            {
                if (currentInstance == null)
                {
                    return;
                }

                Vector2 pixelOffset = isPressed ? pressPixels : hoverLiftPixels;
                Vector3 positionOffset = Vector3.zero;
                if (pixelOffset != Vector2.zero)
                {
                    SpriteRenderer spriteRenderer = currentInstance.GetComponentInChildren<SpriteRenderer>(true);
                    if (spriteRenderer != null && spriteRenderer.sprite != null)
                    {
                        float pixelsPerUnit = Mathf.Max(1f, spriteRenderer.sprite.pixelsPerUnit);
                        positionOffset = new Vector3(
                            pixelOffset.x / pixelsPerUnit,
                            pixelOffset.y / pixelsPerUnit,
                            0f);
                    }
                }

                // The offset is added to the stored base positions, never to the current ones, so
                // repeated calls don't accumulate drift. The mouse moves by the same amount.
                currentInstance.transform.localPosition = localPosition + positionOffset;
                if (mouseRenderer != null)
                {
                    mouseRenderer.transform.localPosition = mouseLocalPosition + positionOffset;
                }
            }

            /// <summary>
            /// Tests the point in XY only. distanceSqr is measured from the padded bounds center,
            /// so a smaller value means the point is nearer the middle, and it stays at
            /// float.MaxValue on a miss.
            /// </summary>
            public bool TryContainsWorldPoint(
                Vector3 worldPoint,
                Vector2 hitPadding,
                Vector2 fallbackHalfSize,
                out float distanceSqr)
            {
                distanceSqr = float.MaxValue;
                if (currentInstance == null || !currentInstance.activeInHierarchy)
                {
                    return false;
                }

                if (TryGetRendererBounds(out Bounds bounds))
                {
                    Bounds paddedBounds = bounds;
                    // Bounds.Expand grows the total size, so padding is doubled to widen each side
                    // by hitPadding.
                    paddedBounds.Expand(new Vector3(
                        hitPadding.x * 2f,
                        hitPadding.y * 2f,
                        0f));
                    if (!ContainsWorldPoint2D(paddedBounds, worldPoint))
                    {
                        return false;
                    }

                    Vector2 offset = new Vector2(
                        worldPoint.x - paddedBounds.center.x,
                        worldPoint.y - paddedBounds.center.y);
                    distanceSqr = offset.sqrMagnitude;
                    return true;
                }

                Vector3 center = currentInstance.transform.position;
                // In the fallback box, a negative padding is clamped to zero and each half-size is
                // floored at 0.01.
                float halfWidth = Mathf.Max(0.01f, fallbackHalfSize.x) + Mathf.Max(0f, hitPadding.x);
                float halfHeight = Mathf.Max(0.01f, fallbackHalfSize.y) + Mathf.Max(0f, hitPadding.y);
                if (Mathf.Abs(worldPoint.x - center.x) > halfWidth || Mathf.Abs(worldPoint.y - center.y) > halfHeight)
                {
                    return false;
                }

                Vector2 fallbackOffset = new Vector2(worldPoint.x - center.x, worldPoint.y - center.y);
                distanceSqr = fallbackOffset.sqrMagnitude;
                return true;
            }

            /// <summary>
            /// Returns the top center of the renderer bounds plus the offset, or the instance pivot
            /// plus the offset when there are no usable bounds.
            /// </summary>
            public bool TryGetFeedbackWorldPosition(Vector2 offset, out Vector3 worldPosition)
            {
                worldPosition = Vector3.zero;
                if (currentInstance == null || !currentInstance.activeInHierarchy)
                {
                    return false;
                }

                if (TryGetRendererBounds(out Bounds bounds))
                {
                    worldPosition = new Vector3(
                        bounds.center.x + offset.x,
                        bounds.max.y + offset.y,
                        bounds.center.z);
                    return true;
                }

                worldPosition = currentInstance.transform.position + new Vector3(offset.x, offset.y, 0f);
                return true;
            }

            /// <summary>
            /// An authored seat point wins. Otherwise the PC's slot position plus the offset is
            /// taken in spawn-parent space, converted to world space and then into the root's local
            /// space.
            /// </summary>
            public bool TryGetSeatLocalPosition(Transform root, Vector2 offset, out Vector3 rootLocalPosition)
            {
                rootLocalPosition = Vector3.zero;
                if (root == null)
                {
                    return false;
                }

                if (customerSeatPoint != null)
                {
                    rootLocalPosition = root.InverseTransformPoint(customerSeatPoint.position);
                    return true;
                }

                if (spawnParent == null)
                {
                    return false;
                }

                Vector3 pcLocalPosition = localPosition + new Vector3(offset.x, offset.y, 0f);
                Vector3 pcWorldPosition = spawnParent.TransformPoint(pcLocalPosition);
                rootLocalPosition = root.InverseTransformPoint(pcWorldPosition);
                return true;
            }

            /// <summary>
            /// Uses the authored stand point when present. Otherwise it adds standOffsetFromSeat,
            /// in root-local units, to the seat position. It fails only when the seat position
            /// can't be resolved.
            /// </summary>
            public bool TryGetStandLocalPosition(
                Transform root,
                Vector2 seatOffset,
                Vector2 standOffsetFromSeat,
                out Vector3 rootLocalPosition)
            {
                rootLocalPosition = Vector3.zero;
                if (root == null)
                {
                    return false;
                }

                if (customerStandPoint != null)
                {
                    rootLocalPosition = root.InverseTransformPoint(customerStandPoint.position);
                    return true;
                }

                if (!TryGetSeatLocalPosition(root, seatOffset, out Vector3 seatLocalPosition))
                {
                    return false;
                }

                rootLocalPosition = seatLocalPosition + new Vector3(
                    standOffsetFromSeat.x,
                    standOffsetFromSeat.y,
                    0f);
                return true;
            }

            /// <summary>
            /// Falls back through the stand position, which may itself fall back to the seat, then
            /// moves it up or down by approachOffsetFromStand in root-local Y.
            /// </summary>
            public bool TryGetApproachLocalPosition(
                Transform root,
                Vector2 seatOffset,
                Vector2 standOffsetFromSeat,
                float approachOffsetFromStand,
                out Vector3 rootLocalPosition)
            {
                rootLocalPosition = Vector3.zero;
                if (root == null)
                {
                    return false;
                }

                if (customerApproachPoint != null)
                {
                    rootLocalPosition = root.InverseTransformPoint(customerApproachPoint.position);
                    return true;
                }

                if (!TryGetStandLocalPosition(root, seatOffset, standOffsetFromSeat, out Vector3 standLocalPosition))
                {
                    return false;
                }

                rootLocalPosition = standLocalPosition + new Vector3(0f, approachOffsetFromStand, 0f);
                return true;
            }

            /// <summary>
            /// Each non-null furniture object gets the order chosen for it by
            /// ResolveFurnitureSortingOrder from the orders fixed in the constructor.
            /// </summary>
            public void ApplyFurnitureSortingOrders()
            {
                if (furnitureObjects == null)
                {
                    return;
                }

                for (int i = 0; i < furnitureObjects.Length; i++)
                {
                    GameObject furnitureObject = furnitureObjects[i];
                    if (furnitureObject == null)
                    {
                        continue;
                    }

                    ApplySortingOrder(furnitureObject, ResolveFurnitureSortingOrder(furnitureObject));
                }
            }

            /// <summary>
            /// Clears every per-instance field so a later RenderPc treats the slot as empty. The
            /// mouse is left to HideMouse.
            /// </summary>
            private void DestroyCurrentInstance()
            {
                if (currentInstance != null)
                {
                    UnityEngine.Object.Destroy(currentInstance);
                }

                currentInstance = null;
                currentPrefab = null;
                normalScreenRenderer = null;
                largeScreenRenderer = null;
                screenRenderer = null;
                screenVisualSet = null;
                blackScreenSprite = null;
                // Releasing comes before screenDefinition is cleared, so the acquired screen name
                // is handed back to its usage.
                ReleaseShownScreen();
                screenDefinition = null;
                hasAuthoredScreenTransforms = false;
                fittedScreenPixels = Vector2.zero;
                requestedScreenSize = CafeWorldPcScreenSize.Small;
                servedScreenSize = CafeWorldPcScreenSize.Small;
                // Returning to Uninitialized lets the next InitializeScreen reach
                // ShowWaitingBlackScreen without its early return.
                screenState = CafeWorldPcScreenState.Uninitialized;
                screenFramesPerSecond = 4f;
                screenFrameTimerSeconds = 0f;
                screenFrameIndex = 0;
                screenValidFrameCount = 0;
                requestsLargeScreen = false;
                isUsingFallbackScreenRenderer = false;
            }

            private void InitializeScreen(CafeWorldPcVisualSet visualSet, CafeWorldPcScreenSize screenSize)
            {
                bool requestLarge = screenSize != CafeWorldPcScreenSize.Small;
                // Renderers are resolved again on each call because the instance may be new.
                // Capturing the authored transforms happens only once per instance.
                normalScreenRenderer = ResolveScreenRenderer(currentInstance, normalScreenRendererChildIndexPath);
                largeScreenRenderer = ResolveScreenRenderer(currentInstance, largeScreenRendererChildIndexPath);
                CaptureAuthoredScreenTransforms();
                requestsLargeScreen = requestLarge;
                requestedScreenSize = screenSize;

                SpriteRenderer requestedRenderer = requestLarge ? largeScreenRenderer : normalScreenRenderer;
                SpriteRenderer otherRenderer = requestLarge ? normalScreenRenderer : largeScreenRenderer;
                // If the requested renderer is missing, the other one is used and
                // isUsingFallbackScreenRenderer records the substitution.
                screenRenderer = requestedRenderer != null ? requestedRenderer : otherRenderer;
                isUsingFallbackScreenRenderer =
                    requestedRenderer == null
                    && otherRenderer != null;
                // Served size follows the renderer actually used. Example: a non-Small request on
                // a prefab with only a normal screen is served Small. A Small request on a prefab
                // with only a large screen is served Medium.
                servedScreenSize = screenRenderer != null && screenRenderer == largeScreenRenderer
                    ? (requestLarge ? screenSize : CafeWorldPcScreenSize.Medium)
                    : CafeWorldPcScreenSize.Small;

                // Both screens are hidden first. ShowWaitingBlackScreen later reactivates only the
                // chosen one.
                SetScreenRendererActive(normalScreenRenderer, false);
                SetScreenRendererActive(largeScreenRenderer, false);
                screenVisualSet = visualSet;
                blackScreenSprite = null;
                ReleaseShownScreen();
                screenDefinition = null;
                // The state is reset so the ShowWaitingBlackScreen call below doesn't return early
                // on an instance that was already black.
                screenState = CafeWorldPcScreenState.Uninitialized;
                screenFramesPerSecond = visualSet != null ? visualSet.ScreenFramesPerSecond : 4f;
                screenFrameTimerSeconds = 0f;
                screenFrameIndex = 0;
                screenValidFrameCount = 0;
                if (screenRenderer == null)
                {
                    return;
                }

                Sprite blackScreen = visualSet != null ? visualSet.GetBlackScreenSprite(servedScreenSize) : null;
                // Without a black sprite for the served size, the renderer's existing sprite is
                // used, and the black tint then darkens it.
                blackScreenSprite = blackScreen != null ? blackScreen : screenRenderer.sprite;
                ShowWaitingBlackScreen();
            }

            private void ConfigureMouse(
                CafeWorldMouseFrameSet resolvedMouseFrames,
                CafeWorldPcVisualSet visualSet)
            {
                // Timing values are refreshed on every call. Frame state is reset only when a
                // different frame set object arrives, so re-rendering the same PC doesn't restart
                // the mouse.
                mouseFramesPerSecond = visualSet != null ? visualSet.MouseFramesPerSecond : 6f;
                mouseMovingDurationSeconds = visualSet != null
                    ? visualSet.MouseMovingDurationSeconds
                    : new Vector2(2f, 5f);
                mouseRestDurationSeconds = visualSet != null
                    ? visualSet.MouseRestDurationSeconds
                    : new Vector2(0.5f, 2f);
                if (ReferenceEquals(mouseFrames, resolvedMouseFrames))
                {
                    return;
                }

                mouseFrames = resolvedMouseFrames;
                mouseFrameTimerSeconds = 0f;
                // Same start rule as SetMouseInUse: a random frame and a fresh moving phase when
                // in use, otherwise frame 0 and no phase.
                mouseFrameIndex = mouseInUse && mouseFrames != null
                    ? mouseRandom.Next(Mathf.Max(1, mouseFrames.ValidFrameCount))
                    : 0;
                mouseMoving = mouseInUse;
                mousePhaseRemainingSeconds = mouseInUse
                    ? NextMouseDuration(mouseMovingDurationSeconds)
                    : 0f;
                ApplyMouseFrame();
            }

            private void ShowMouse()
            {
                if (mouseRenderer == null)
                {
                    return;
                }

                // The object is activated before the frame and offset are applied, so the mouse
                // shows its current frame at the lifted position.
                if (!mouseRenderer.gameObject.activeSelf)
                {
                    mouseRenderer.gameObject.SetActive(true);
                }

                ApplyMouseFrame();
                ApplyFeedbackOffset();
            }

            /// <summary>
            /// Counters are reset even without a renderer, so a later SetMouseInUse(true) starts
            /// fresh.
            /// </summary>
            private void HideMouse()
            {
                mouseInUse = false;
                mouseMoving = false;
                mouseFrameTimerSeconds = 0f;
                mousePhaseRemainingSeconds = 0f;
                mouseFrameIndex = 0;
                if (mouseRenderer == null)
                {
                    return;
                }

                // The authored position and sprite are restored before the object is deactivated,
                // leaving it clean for the next show.
                mouseRenderer.transform.localPosition = mouseLocalPosition;
                mouseRenderer.sprite = fallbackMouseSprite;
                mouseRenderer.enabled = fallbackMouseSprite != null;
                if (mouseRenderer.gameObject.activeSelf)
                {
                    mouseRenderer.gameObject.SetActive(false);
                }
            }

            private void ApplyMouseFrame()
            {
                if (mouseRenderer == null)
                {
                    return;
                }

                // Frame 0 is shown whenever the mouse is resting or unused. A missing frame set or
                // null frame falls back to the authored sprite, and the renderer is disabled when
                // neither exists.
                int displayedFrameIndex = mouseInUse && mouseMoving ? mouseFrameIndex : 0;
                Sprite mouseFrame = mouseFrames != null
                    ? mouseFrames.GetValidFrame(displayedFrameIndex)
                    : null;
                mouseRenderer.sprite = mouseFrame != null ? mouseFrame : fallbackMouseSprite;
                mouseRenderer.enabled = mouseRenderer.sprite != null;
            }

            private float NextMouseDuration(Vector2 range)
            {
                // The range ends are ordered and the minimum is floored at 0.01 so a phase always
                // has positive length. Example: (5, 2) with a random value of 0.5 gives 3.5
                // seconds, and (0, 0) always gives 0.01.
                float minimum = Mathf.Max(0.01f, Mathf.Min(range.x, range.y));
                float maximum = Mathf.Max(minimum, Mathf.Max(range.x, range.y));
                return Mathf.Lerp(minimum, maximum, (float)mouseRandom.NextDouble());
            }

            /// <summary>
            /// Both blue states hide the screen renderer's object rather than drawing a sprite. The
            /// color is reset to white so a later frame isn't drawn black.
            /// </summary>
            private void ShowBlueScreen(CafeWorldPcScreenState blueState)
            {
                if (screenRenderer == null || screenState == blueState)
                {
                    return;
                }

                ResetScreenPlayback();
                screenState = blueState;
                screenRenderer.color = Color.white;
                screenRenderer.gameObject.SetActive(false);
            }

            /// <summary>
            /// Leaves screenState alone. Each caller sets the new state right after.
            /// </summary>
            private void ResetScreenPlayback()
            {
                ReleaseShownScreen();
                screenDefinition = null;
                screenFrameTimerSeconds = 0f;
                screenFrameIndex = 0;
                screenValidFrameCount = 0;
            }

            private void ApplyScreenFrame()
            {
                if (screenRenderer == null)
                {
                    return;
                }

                // A null definition or frame clears the sprite and disables the renderer, and
                // FitScreenToGlass still receives that null.
                Sprite frame = screenDefinition != null
                    ? screenDefinition.GetValidFrame(screenFrameIndex)
                    : null;
                screenRenderer.sprite = frame;
                screenRenderer.enabled = frame != null;
                FitScreenToGlass(frame);
            }

            private void ReleaseShownScreen()
            {
                // The name is cleared after release, so later calls pass null instead of the same
                // name again.
                screenUsage?.Release(acquiredScreenName);
                acquiredScreenName = null;
            }

            private void CaptureAuthoredScreenTransforms()
            {
                // Runs once per instance, because ApplyScreenPlacement moves the active screen.
                // Capturing again after a size change would record the shifted position as the
                // authored one.
                if (hasAuthoredScreenTransforms)
                {
                    return;
                }

                hasAuthoredScreenTransforms = true;
                if (normalScreenRenderer != null)
                {
                    authoredNormalScreenLocalPosition = normalScreenRenderer.transform.localPosition;
                    authoredNormalScreenLocalScale = normalScreenRenderer.transform.localScale;
                }

                if (largeScreenRenderer != null)
                {
                    authoredLargeScreenLocalPosition = largeScreenRenderer.transform.localPosition;
                    authoredLargeScreenLocalScale = largeScreenRenderer.transform.localScale;
                }
            }

            /// <summary>
            /// Restores each screen to its authored transform and then shifts only the active one
            /// by the class offset. This way switching the active renderer leaves no offset behind
            /// on the other. fittedScreenPixels is cleared before fitting the current sprite.
            /// </summary>
            private void ApplyScreenPlacement(
                CafeWorldPcClassVisual classVisual,
                CafeWorldPcVisualSet visualSet)
            {
                screenOffsetPixels = classVisual != null
                    ? classVisual.ScreenOffsetPixels
                    : Vector2.zero;
                screenGlassPixels = classVisual != null
                    ? classVisual.ScreenGlassPixels
                    : Vector2Int.zero;
                screenBodyPixelsPerUnit = visualSet != null
                    ? visualSet.ScreenPixelsPerUnit
                    : 24f;

                if (normalScreenRenderer != null)
                {
                    normalScreenRenderer.transform.localPosition = ResolveScreenLocalPosition(
                        authoredNormalScreenLocalPosition,
                        normalScreenRenderer == screenRenderer);
                    normalScreenRenderer.transform.localScale = authoredNormalScreenLocalScale;
                }

                if (largeScreenRenderer != null)
                {
                    largeScreenRenderer.transform.localPosition = ResolveScreenLocalPosition(
                        authoredLargeScreenLocalPosition,
                        largeScreenRenderer == screenRenderer);
                    largeScreenRenderer.transform.localScale = authoredLargeScreenLocalScale;
                }

                fittedScreenPixels = Vector2.zero;
                FitScreenToGlass(screenRenderer != null ? screenRenderer.sprite : null);
            }

            /// <summary>
            /// Example: an offset of (12, -6) pixels at 24 pixels per unit moves the active screen
            /// by (0.5, -0.25) local units. An inactive screen keeps its authored position.
            /// </summary>
            private Vector3 ResolveScreenLocalPosition(
                Vector3 authoredLocalPosition,
                bool isActiveScreen)
            {
                if (!isActiveScreen)
                {
                    return authoredLocalPosition;
                }

                return authoredLocalPosition + new Vector3(
                    screenOffsetPixels.x / screenBodyPixelsPerUnit,
                    screenOffsetPixels.y / screenBodyPixelsPerUnit,
                    0f);
            }
        }
    }
}
