/*
 * Sizes a RenderTexture to the on-screen RawImage, points the source camera at it and shows it in
 * the image, re-checks the size whenever canvases are about to render, and puts back the camera's
 * and image's earlier textures on disable. When interaction is enabled, pointer events on the
 * image become clicks on PC slots: a screen point is mapped to a normalized image point, then to a
 * camera ray hitting a fixed Z plane, and CafeWorldView hit-tests that world point. Direct clicks,
 * repeating holds and timed hover clicks all go through the context's manual click service, while
 * per-slot use feedback is played when a PcManualIncomeEarned event arrives. The game root's
 * current context is bound lazily from OnEnable, Start, Update or any click check, and
 * ConfigureInteraction can limit interaction to a single slot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Renders the cafe camera into a runtime RenderTexture for the Cafe View UI.
    /// Keep interaction enabled on the main Cafe View camera. Passive preview/thumbnail cameras should use
    /// the serialized checkbox below instead of wiring a custom script.
    /// </summary>
    public sealed class CafeViewRenderTextureView : MonoBehaviour,
        IPointerClickHandler,
        IPointerDownHandler,
        IPointerUpHandler,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        /// <summary>
        /// Requested cap on either texture side; ClampToMaxTextureSize also caps it at the GPU's
        /// SystemInfo.maxTextureSize and scales both sides together.
        /// </summary>
        [SerializeField, Min(1)]
        [Tooltip("Maximum runtime RenderTexture dimension. Larger RawImage sizes are scaled down while preserving aspect.")]
        private int maxTextureSize = 2048;

        /// <summary>
        /// Changing this at runtime makes EnsureRenderTexture rebuild the texture on the next
        /// refresh, because the filter mode is part of its reuse check.
        /// </summary>
        [SerializeField]
        [Tooltip("Use point filtering for pixel art.")]
        private bool pointFilter = true;

        [SerializeField]
        [Tooltip("2D camera rendered into the Cafe View UI texture.")]
        private Camera sourceCamera;

        [SerializeField]
        [Tooltip("RawImage that displays the runtime RenderTexture. Uses this GameObject's RawImage when empty.")]
        private RawImage targetImage;

        /// <summary>
        /// Also toggles the RawImage's raycastTarget, so a passive view does not receive pointer
        /// events at all.
        /// </summary>
        [SerializeField]
        [Tooltip("Enables Cafe View pointer clicks, hover markers, hold/hover-click income, and manual PC use feedback. Disable this for passive preview monitors.")]
        private bool interactionEnabled = true;

        [Header("Cafe View Clicks")]
        [SerializeField]
        [Tooltip("CafeWorldView used to resolve RawImage clicks to runtime PC slots. Auto-resolved from the scene when empty.")]
        private CafeWorldView cafeWorldView;

        /// <summary>
        /// Pointer rays from the camera are intersected with the plane z = this value, so it must
        /// match the depth at which PCs and props are hit-tested.
        /// </summary>
        [SerializeField]
        [Tooltip("World Z plane used when converting RawImage pointer positions into CafeWorld coordinates.")]
        private float clickWorldPlaneZ;

        [Header("PC Click SFX")]
        [SerializeField]
        [Tooltip("SFX played after a direct Cafe View PC click successfully earns manual income. Leave empty to disable.")]
        private AudioClip pcClickSfx;

        [SerializeField]
        [Range(0f, 2f)]
        [Tooltip("Volume multiplier applied to the Cafe View PC click SFX.")]
        private float pcClickSfxVolume = 1f;

        /// <summary>
        /// Root whose RuntimeContextChanged and NewGameWaitingForCafeName events are currently
        /// hooked; null when none is hooked.
        /// </summary>
        private InternetCafeGameRoot subscribedGameRoot;
        private InternetCafeGameContext context;
        /// <summary>
        /// Holds at most one entry, the PcManualIncomeEarned subscription, because
        /// SubscribeToRuntimeEventsIfActive refuses to add while the list is non-empty.
        /// </summary>
        private readonly List<System.IDisposable> runtimeSubscriptions = new List<System.IDisposable>();
        private RenderTexture runtimeTexture;
        private Canvas targetCanvas;
        /// <summary>
        /// Textures the image and camera had before this component bound its own; written once per
        /// enable cycle and put back by CleanupRenderTexture(true).
        /// </summary>
        private Texture previousImageTexture;
        private RenderTexture previousCameraTargetTexture;
        private RawImage storedRaycastTargetImage;
        /// <summary>
        /// A value of -1 means no aspect was captured, so restoring leaves the camera's aspect
        /// alone.
        /// </summary>
        private float previousCameraAspect = -1f;
        private int currentWidth;
        private int currentHeight;
        private float manualHoldTimer;
        private float hoverClickTimer;
        private Vector2 lastPointerScreenPosition;
        private int heldSlotIndex = -1;
        private int hoveredSlotIndex = -1;
        /// <summary>
        /// -1 means every slot is allowed; any value of 0 or more limits clicks, hover and feedback
        /// to that slot and disables research prop clicks.
        /// </summary>
        private int restrictedInteractionSlotIndex = -1;
        private bool hasStoredPreviousBindings;
        /// <summary>
        /// Set together with storedRaycastTargetImage so the original raycastTarget is restored on
        /// the same image it was read from, even if targetImage is reassigned.
        /// </summary>
        private bool hasStoredTargetRaycastState;
        private bool previousTargetImageRaycastTarget;
        private bool isPointerInside;
        private bool isPointerDown;
        /// <summary>
        /// When set, the next left click is swallowed once; OnPointerDown clears it and
        /// CancelPointerGesture(true) sets it.
        /// </summary>
        private bool suppressNextPointerClick;
        private bool hoverClickActive;
        private bool manualHoldActive;
        /// <summary>
        /// Set after a hold repeat fires, so the click Unity sends on release is not counted as an
        /// extra direct click.
        /// </summary>
        private bool manualHoldTriggered;
        private bool warnedMissingCamera;
        private bool warnedMissingTargetImage;
        private bool warnedMissingCafeWorld;

        public Camera SourceCamera => sourceCamera;
        public RawImage TargetImage => targetImage;

        /// <summary>
        /// Switches interaction on or off and optionally limits it to one slot; any index below -1
        /// is treated as -1, so -5 means no restriction.
        /// </summary>
        public void ConfigureInteraction(bool enabled, int restrictedSlotIndex = -1)
        {
            int normalizedRestrictedSlotIndex = Mathf.Max(-1, restrictedSlotIndex);
            // Repeating the current settings returns early, so an in-progress press or hover is
            // not interrupted.
            if (interactionEnabled == enabled
                && restrictedInteractionSlotIndex == normalizedRestrictedSlotIndex)
            {
                return;
            }

            interactionEnabled = enabled;
            restrictedInteractionSlotIndex = normalizedRestrictedSlotIndex;
            // Pending press, hold and hover state belonged to the old settings and is dropped,
            // which also clears the hover lift and hand cursor.
            ResetInteractionState();

            // While inactive only the fields change; OnEnable applies the raycast state and
            // context binding later.
            if (!isActiveAndEnabled)
            {
                return;
            }

            ResolveReferences();
            StoreTargetRaycastState();
            SetTargetRaycastEnabled(interactionEnabled);

            // Enabling binds the current context; disabling drops the event subscription, root
            // hooks and context so no feedback arrives for a passive view.
            if (interactionEnabled)
            {
                SubscribeToGameRoot();
                BindCurrentContextOrClear();
                return;
            }

            ClearRuntimeSubscriptions();
            UnsubscribeFromGameRoot();
            context = null;
        }

        /// <summary>
        /// Ends a press or hold without producing a click; with suppressClick the next
        /// OnPointerClick is ignored and OnPointerUp does not start the hover delay.
        /// </summary>
        public void CancelPointerGesture(bool suppressClick)
        {
            isPointerDown = false;
            manualHoldActive = false;
            manualHoldTriggered = false;
            heldSlotIndex = -1;
            StopHoverClick();

            if (suppressClick)
            {
                suppressNextPointerClick = true;
            }
        }

        /// <summary>
        /// Order matters: a suppressed click or one ending a hold is consumed first, then a
        /// research prop under the pointer takes priority over a PC, and the click SFX plays only
        /// when a direct PC click succeeds.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!interactionEnabled || !IsPrimaryPointer(eventData))
            {
                return;
            }

            CapturePointerPosition(eventData);

            if (suppressNextPointerClick)
            {
                suppressNextPointerClick = false;
                manualHoldTriggered = false;
                return;
            }

            if (manualHoldTriggered)
            {
                manualHoldTriggered = false;
                return;
            }

            if (TryHandleWorldPropClick(eventData.position))
            {
                return;
            }

            if (TryHandleManualClick(eventData.position))
            {
                PlayPcClickSfx();
            }
        }

        /// <summary>
        /// Starts a possible hold on the PC under the pointer. Hover clicking is stopped while
        /// pressed, and a press on a research prop never starts a hold so the prop keeps its click.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!interactionEnabled || !IsPrimaryPointer(eventData))
            {
                return;
            }

            CapturePointerPosition(eventData);
            isPointerInside = true;
            RefreshHoveredSlot(lastPointerScreenPosition);
            StopHoverClick();
            suppressNextPointerClick = false;

            if (IsWorldPropAtScreenPosition(eventData.position))
            {
                return;
            }

            if (!TryGetSlotAtScreenPosition(eventData.position, out int slotIndex)
                || !CanManualClickSlot(slotIndex))
            {
                return;
            }

            isPointerDown = true;
            heldSlotIndex = slotIndex;
            manualHoldTriggered = false;
            // Without the hold unlock, manualHoldActive stays false and the press only produces
            // the normal click; when unlocked, the first repeat waits one full interval.
            manualHoldActive = TryGetManualHoldInterval(out manualHoldTimer);
        }

        /// <summary>
        /// Ends the press regardless of button. Unless the gesture was cancelled with click
        /// suppression, the hover timer is restarted at a full interval so a hover click does not
        /// land right after the direct click.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            if (!interactionEnabled)
            {
                return;
            }

            CapturePointerPosition(eventData);
            bool releasedAfterHold = suppressNextPointerClick;
            isPointerDown = false;
            manualHoldActive = false;
            heldSlotIndex = -1;
            RefreshHoveredSlot(lastPointerScreenPosition);

            if (!releasedAfterHold)
            {
                DelayHoverClickIfAvailable();
            }
        }

        /// <summary>
        /// Entering resets the hover timer, so if the slot under the pointer is clickable a hover
        /// click can fire on the next Update without waiting an interval.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!interactionEnabled)
            {
                return;
            }

            CapturePointerPosition(eventData);
            isPointerInside = true;
            hoverClickActive = false;
            hoverClickTimer = 0f;
            RefreshHoveredSlot(lastPointerScreenPosition);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!interactionEnabled)
            {
                return;
            }

            CapturePointerPosition(eventData);
            isPointerInside = false;
            ClearHoveredSlot();
            StopHoverClick();
        }

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Captures the pre-existing camera and image textures before anything is rebound, then
        /// hooks Canvas.willRenderCanvases so the texture size is re-checked before each canvas
        /// render.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            StorePreviousBindings();
            StoreTargetRaycastState();
            SetTargetRaycastEnabled(interactionEnabled);

            if (RequiresRuntimeContext())
            {
                SubscribeToGameRoot();
                BindCurrentContextOrClear();
            }

            Canvas.willRenderCanvases += HandleWillRenderCanvases;
            RefreshNow();
        }

        /// <summary>
        /// Repeats the binding done in OnEnable so a game root that appears after this component is
        /// enabled is still picked up.
        /// </summary>
        private void Start()
        {
            if (RequiresRuntimeContext())
            {
                SubscribeToGameRoot();
                BindCurrentContextOrClear();
            }
        }

        /// <summary>
        /// SubscribeToGameRoot is a no-op while the root is unchanged, so calling it each frame
        /// only matters when the root instance appears or is replaced.
        /// </summary>
        private void Update()
        {
            if (!RequiresRuntimeContext())
            {
                return;
            }

            SubscribeToGameRoot();
            if (context == null)
            {
                BindCurrentContextOrClear();
            }

            if (interactionEnabled)
            {
                // Hold repeats run before the hover target is refreshed, and hover clicking runs
                // last so it sees this frame's hovered slot.
                UpdateManualHold();
                UpdateHoverTarget();
                UpdateHoverClick();
            }
        }

        /// <summary>
        /// Releases everything bound in OnEnable and restores the camera, image texture and raycast
        /// state, passing true so the stored bindings are cleared and captured fresh on the next
        /// enable.
        /// </summary>
        private void OnDisable()
        {
            Canvas.willRenderCanvases -= HandleWillRenderCanvases;
            ResetHoverState();
            isPointerDown = false;
            manualHoldActive = false;
            manualHoldTriggered = false;
            heldSlotIndex = -1;
            ClearRuntimeSubscriptions();
            UnsubscribeFromGameRoot();
            context = null;
            RestoreTargetRaycastState();
            CleanupRenderTexture(true);
        }

        /// <summary>
        /// Repeats the OnDisable cleanup; the steps tolerate running twice because each one checks
        /// or resets its own state.
        /// </summary>
        private void OnDestroy()
        {
            Canvas.willRenderCanvases -= HandleWillRenderCanvases;
            ResetHoverState();
            ClearRuntimeSubscriptions();
            UnsubscribeFromGameRoot();
            RestoreTargetRaycastState();
            CleanupRenderTexture(true);
        }

        private void OnRectTransformDimensionsChange()
        {
            RefreshNow();
        }

        /// <summary>
        /// Rebuilds or reuses the runtime texture for the image's current pixel size and binds it;
        /// called before each canvas render, so it relies on EnsureRenderTexture returning early
        /// when nothing changed.
        /// </summary>
        public void RefreshNow()
        {
            if (!isActiveAndEnabled || !Application.isPlaying)
            {
                return;
            }

            ResolveReferences();

            // With the camera or image missing, any runtime texture is released and a warning is
            // logged only once per missing reference.
            if (sourceCamera == null)
            {
                WarnOnce(ref warnedMissingCamera, "CafeViewRenderTextureView requires a source Camera.", this);
                CleanupRenderTexture(false);
                return;
            }

            if (targetImage == null)
            {
                WarnOnce(ref warnedMissingTargetImage, "CafeViewRenderTextureView requires a target RawImage.", this);
                CleanupRenderTexture(false);
                return;
            }

            Vector2Int textureSize = GetTargetTextureSize();
            // A zero-size image, such as a collapsed layout, releases the texture rather than
            // creating an empty one.
            if (textureSize.x <= 0 || textureSize.y <= 0)
            {
                CleanupRenderTexture(false);
                return;
            }

            EnsureRenderTexture(textureSize.x, textureSize.y);
            ApplyBindings();
        }

        private void HandleWillRenderCanvases()
        {
            RefreshNow();
        }

        /// <summary>
        /// Falls back to the RawImage on this GameObject and recomputes the canvas each call, since
        /// the image may be reparented; the scene search for CafeWorldView runs only while the
        /// reference is still empty.
        /// </summary>
        private void ResolveReferences(bool resolveCafeWorld = true)
        {
            if (targetImage == null)
            {
                targetImage = GetComponent<RawImage>();
            }

            targetCanvas = targetImage != null
                ? targetImage.canvas != null ? targetImage.canvas : targetImage.GetComponentInParent<Canvas>(true)
                : null;

            if (resolveCafeWorld && cafeWorldView == null)
            {
                cafeWorldView = FindFirstObjectByType<CafeWorldView>();
            }
        }

        private bool RequiresRuntimeContext()
        {
            return interactionEnabled;
        }

        /// <summary>
        /// Runs once per enable cycle; later calls keep the first capture so the component's own
        /// texture is never recorded as the previous one.
        /// </summary>
        private void StorePreviousBindings()
        {
            if (hasStoredPreviousBindings)
            {
                return;
            }

            previousImageTexture = targetImage != null ? targetImage.texture : null;
            previousCameraTargetTexture = sourceCamera != null ? sourceCamera.targetTexture : null;
            previousCameraAspect = sourceCamera != null ? sourceCamera.aspect : -1f;
            hasStoredPreviousBindings = true;
        }

        /// <summary>
        /// Calling this again for the same image does nothing, so the original value is not
        /// overwritten by the one this component set; for a new image the old image is restored
        /// first.
        /// </summary>
        private void StoreTargetRaycastState()
        {
            if (targetImage == null || storedRaycastTargetImage == targetImage)
            {
                return;
            }

            RestoreTargetRaycastState();
            storedRaycastTargetImage = targetImage;
            previousTargetImageRaycastTarget = targetImage.raycastTarget;
            hasStoredTargetRaycastState = true;
        }

        private void RestoreTargetRaycastState()
        {
            if (storedRaycastTargetImage != null && hasStoredTargetRaycastState)
            {
                storedRaycastTargetImage.raycastTarget = previousTargetImageRaycastTarget;
            }

            storedRaycastTargetImage = null;
            previousTargetImageRaycastTarget = false;
            hasStoredTargetRaycastState = false;
        }

        private void SetTargetRaycastEnabled(bool raycastTarget)
        {
            if (targetImage != null)
            {
                targetImage.raycastTarget = raycastTarget;
            }
        }

        /// <summary>
        /// Uses the pixel-adjusted rect when a canvas is known, so the texture matches the image's
        /// size in screen pixels rather than its unscaled local size.
        /// </summary>
        private Vector2Int GetTargetTextureSize()
        {
            RectTransform rectTransform = targetImage != null ? targetImage.rectTransform : null;
            if (rectTransform == null)
            {
                return Vector2Int.zero;
            }

            Rect adjustedRect = targetCanvas != null
                ? RectTransformUtility.PixelAdjustRect(rectTransform, targetCanvas)
                : rectTransform.rect;
            int width = Mathf.RoundToInt(Mathf.Abs(adjustedRect.width));
            int height = Mathf.RoundToInt(Mathf.Abs(adjustedRect.height));

            return ClampToMaxTextureSize(width, height);
        }

        /// <summary>
        /// Keeps aspect when either side exceeds the limit. Example: 4000 x 1000 with a 2048 limit
        /// gives scale = min(0.512, 2.048) = 0.512 and a 2048 x 512 texture.
        /// </summary>
        private Vector2Int ClampToMaxTextureSize(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return Vector2Int.zero;
            }

            int maxAllowedSize = Mathf.Max(1, Mathf.Min(maxTextureSize, SystemInfo.maxTextureSize));
            if (width <= maxAllowedSize && height <= maxAllowedSize)
            {
                return new Vector2Int(width, height);
            }

            float scale = Mathf.Min(maxAllowedSize / (float)width, maxAllowedSize / (float)height);
            return new Vector2Int(
                Mathf.Max(1, Mathf.FloorToInt(width * scale)),
                Mathf.Max(1, Mathf.FloorToInt(height * scale)));
        }

        /// <summary>
        /// Reuses the texture while width, height and filter match; otherwise the old one is
        /// released and detached without restoring, and a new one with a depth buffer, no mips and
        /// no MSAA is created.
        /// </summary>
        private void EnsureRenderTexture(int width, int height)
        {
            FilterMode filter = pointFilter ? FilterMode.Point : FilterMode.Bilinear;
            if (runtimeTexture != null
                && currentWidth == width
                && currentHeight == height
                && runtimeTexture.filterMode == filter)
            {
                return;
            }

            CleanupRenderTexture(false);

            runtimeTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = gameObject.name + "_CafeViewRT",
                filterMode = filter,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                antiAliasing = 1
            };
            runtimeTexture.Create();

            currentWidth = width;
            currentHeight = height;
        }

        /// <summary>
        /// Setting the camera's aspect from the texture keeps its projection in step with the
        /// image, for example 1600 x 900 gives 1.777; a full uvRect makes the image show the whole
        /// texture.
        /// </summary>
        private void ApplyBindings()
        {
            if (runtimeTexture == null)
            {
                return;
            }

            sourceCamera.targetTexture = runtimeTexture;
            sourceCamera.aspect = runtimeTexture.width / (float)runtimeTexture.height;

            targetImage.texture = runtimeTexture;
            targetImage.uvRect = new Rect(0f, 0f, 1f, 1f);
        }

        /// <summary>
        /// Only unbinds the camera and image if they still reference this runtime texture, so
        /// textures assigned elsewhere are left alone. With false the slots are set to null and
        /// stored bindings kept; with true the captured ones are put back and forgotten.
        /// </summary>
        private void CleanupRenderTexture(bool restorePreviousBindings)
        {
            if (sourceCamera != null && sourceCamera.targetTexture == runtimeTexture)
            {
                sourceCamera.targetTexture = restorePreviousBindings ? previousCameraTargetTexture : null;

                if (restorePreviousBindings && previousCameraAspect > 0f)
                {
                    sourceCamera.aspect = previousCameraAspect;
                }
            }

            if (targetImage != null && targetImage.texture == runtimeTexture)
            {
                targetImage.texture = restorePreviousBindings ? previousImageTexture : null;
            }

            if (runtimeTexture != null)
            {
                runtimeTexture.Release();
                Destroy(runtimeTexture);
                runtimeTexture = null;
            }

            currentWidth = 0;
            currentHeight = 0;

            if (restorePreviousBindings)
            {
                hasStoredPreviousBindings = false;
                previousImageTexture = null;
                previousCameraTargetTexture = null;
                previousCameraAspect = -1f;
            }
        }

        /// <summary>
        /// Compares the root's current instance with the one already hooked and moves the event
        /// handlers over only when it differs.
        /// </summary>
        private void SubscribeToGameRoot()
        {
            InternetCafeGameRoot nextRoot = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance
                : null;

            if (subscribedGameRoot == nextRoot)
            {
                return;
            }

            UnsubscribeFromGameRoot();
            subscribedGameRoot = nextRoot;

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

        /// <summary>
        /// Binds the root's context when it has one, otherwise binds null, which drops the event
        /// subscription.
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
        /// A new game waiting for a cafe name unbinds the context, so clicks are refused until
        /// RuntimeContextChanged supplies a new one.
        /// </summary>
        private void HandleNewGameWaitingForCafeName()
        {
            BindContext(null);
        }

        /// <summary>
        /// Rebinding the same context only makes sure the subscription exists; a different context
        /// first disposes the old subscription so events from it stop arriving.
        /// </summary>
        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            if (ReferenceEquals(context, runtimeContext))
            {
                SubscribeToRuntimeEventsIfActive();
                return;
            }

            ClearRuntimeSubscriptions();
            context = runtimeContext;
            SubscribeToRuntimeEventsIfActive();
        }

        /// <summary>
        /// Subscribes only when interaction is on, the component is active, a context with an event
        /// bus exists and nothing is subscribed yet.
        /// </summary>
        private void SubscribeToRuntimeEventsIfActive()
        {
            if (!RequiresRuntimeContext()
                || !isActiveAndEnabled
                || context == null
                || context.Events == null
                || runtimeSubscriptions.Count > 0)
            {
                return;
            }

            runtimeSubscriptions.Add(context.Events.Subscribe<PcManualIncomeEarned>(HandleManualIncomeEarned));
        }

        private void ClearRuntimeSubscriptions()
        {
            for (int i = 0; i < runtimeSubscriptions.Count; i++)
            {
                runtimeSubscriptions[i]?.Dispose();
            }

            runtimeSubscriptions.Clear();
        }

        /// <summary>
        /// Plays the rendered PC use feedback for every income event on an allowed slot, whichever
        /// path produced the click; the click SFX is played separately and only for direct clicks.
        /// </summary>
        private void HandleManualIncomeEarned(PcManualIncomeEarned incomeEarned)
        {
            if (!interactionEnabled)
            {
                return;
            }

            if (!IsInteractionSlotAllowed(incomeEarned.SlotIndex))
            {
                return;
            }

            PlayManualPcFeedback(incomeEarned.SlotIndex);
        }

        /// <summary>
        /// Counts down in unscaled time so repeats continue while the game is paused or slowed.
        /// Adding the interval keeps the cadence: with 0.5 s and a timer at -0.02, the next repeat
        /// is due in 0.48 s. One failed click or a lost unlock ends the hold.
        /// </summary>
        private void UpdateManualHold()
        {
            if (!manualHoldActive || !isPointerDown || heldSlotIndex < 0)
            {
                return;
            }

            manualHoldTimer -= Time.unscaledDeltaTime;
            if (manualHoldTimer > 0f)
            {
                return;
            }

            if (!TryExecuteManualClick(heldSlotIndex, ManualClickSource.Hold) || !TryGetManualHoldInterval(out float holdIntervalSeconds))
            {
                manualHoldActive = false;
                return;
            }

            manualHoldTriggered = true;
            manualHoldTimer += holdIntervalSeconds;
        }

        /// <summary>
        /// Polls the mouse position each frame, as pointer move events are not handled; a pointer
        /// that leaves the drawn image area is treated as having exited.
        /// </summary>
        private void UpdateHoverTarget()
        {
            if (!isPointerInside)
            {
                ClearHoveredSlot();
                StopHoverClick();
                return;
            }

            if (!TryGetCurrentPointerScreenPosition(out Vector2 screenPosition))
            {
                return;
            }

            if (!TryGetNormalizedImagePoint(screenPosition, out _))
            {
                isPointerInside = false;
                ClearHoveredSlot();
                StopHoverClick();
                return;
            }

            isPointerInside = true;
            RefreshHoveredSlot(screenPosition);
        }

        /// <summary>
        /// The hover timer is reset to a full interval after each click rather than adding to it,
        /// so frame overshoot is dropped; the 0.01 s floor keeps it from firing every frame.
        /// </summary>
        private void UpdateHoverClick()
        {
            if (!CanRunHoverClick())
            {
                StopHoverClick();
                return;
            }

            if (!TryGetHoverClickInterval(out float intervalSeconds))
            {
                StopHoverClick();
                return;
            }

            if (!hoverClickActive)
            {
                hoverClickActive = true;
            }

            hoverClickTimer -= Time.unscaledDeltaTime;
            if (hoverClickTimer > 0f)
            {
                return;
            }

            if (!TryExecuteManualClick(hoveredSlotIndex, ManualClickSource.Hover))
            {
                StopHoverClick();
                return;
            }

            // Conditions are checked again after the click because the click can change the slot
            // or the unlocks.
            if (!CanRunHoverClick() || !TryGetHoverClickInterval(out intervalSeconds))
            {
                StopHoverClick();
                return;
            }

            hoverClickTimer = Mathf.Max(0.01f, intervalSeconds);
        }

        /// <summary>
        /// Research props are hit-tested at the same world point as PCs; a restricted view returns
        /// null from ResolveResearchProps, so its clicks never reach props.
        /// </summary>
        private bool TryHandleWorldPropClick(Vector2 screenPosition)
        {
            CafeWorldResearchPropsView props = ResolveResearchProps();
            return props != null && TryGetWorldPointAtScreenPosition(screenPosition, out Vector3 worldPoint)
                ? props.TryHandleClick(worldPoint)
                : false;
        }

        private bool IsWorldPropAtScreenPosition(Vector2 screenPosition)
        {
            CafeWorldResearchPropsView props = ResolveResearchProps();
            return props != null && TryGetWorldPointAtScreenPosition(screenPosition, out Vector3 worldPoint)
                ? props.IsClickTarget(worldPoint)
                : false;
        }

        private CafeWorldResearchPropsView ResolveResearchProps()
        {
            if (restrictedInteractionSlotIndex >= 0)
            {
                return null;
            }

            ResolveReferences();
            return cafeWorldView != null ? cafeWorldView.ResearchProps : null;
        }

        private bool TryHandleManualClick(Vector2 screenPosition)
        {
            return TryGetSlotAtScreenPosition(screenPosition, out int slotIndex)
                && TryExecuteManualClick(slotIndex, ManualClickSource.Direct);
        }

        private void PlayPcClickSfx()
        {
            if (pcClickSfx != null && UiSfxService.Instance != null)
            {
                UiSfxService.Instance.PlayButtonClick(pcClickSfx, pcClickSfxVolume);
            }
        }

        /// <summary>
        /// Goes through CanManualClickSlot first, so context and ManualClick are known to be
        /// present before ClickPc is called; success means the result is not marked as failed.
        /// </summary>
        private bool TryExecuteManualClick(int slotIndex, ManualClickSource source)
        {
            if (!CanManualClickSlot(slotIndex))
            {
                return false;
            }

            RuntimeActionResult result = context.ManualClick.ClickPc(slotIndex, source);
            return !result.Failed;
        }

        private bool CanRunHoverClick()
        {
            return isActiveAndEnabled
                && isPointerInside
                && !isPointerDown
                && hoveredSlotIndex >= 0
                && CanManualClickSlot(hoveredSlotIndex);
        }

        /// <summary>
        /// A slot is clickable only when it passes the restriction, a context with ManualClick and
        /// Pcs exists, the slot lookup returns a non-null runtime and that runtime reports
        /// IsActive.
        /// </summary>
        private bool CanManualClickSlot(int slotIndex)
        {
            if (!IsInteractionSlotAllowed(slotIndex)
                || !TryGetActiveContext(out InternetCafeGameContext activeContext)
                || activeContext.ManualClick == null
                || activeContext.Pcs == null
                || !activeContext.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime runtime)
                || runtime == null)
            {
                return false;
            }

            return runtime.IsActive;
        }

        private bool IsInteractionSlotAllowed(int slotIndex)
        {
            return restrictedInteractionSlotIndex < 0
                || restrictedInteractionSlotIndex == slotIndex;
        }

        /// <summary>
        /// Succeeds only when the hold modifier is unlocked and its interval is positive; a zero
        /// interval counts as unavailable.
        /// </summary>
        private bool TryGetManualHoldInterval(out float intervalSeconds)
        {
            intervalSeconds = 0f;
            if (!TryGetActiveContext(out InternetCafeGameContext activeContext)
                || activeContext.Research == null
                || activeContext.Research.Modifiers == null
                || !activeContext.Research.Modifiers.IsManualHoldUnlocked)
            {
                return false;
            }

            intervalSeconds = activeContext.Research.Modifiers.ManualHoldIntervalSeconds;
            return intervalSeconds > 0f;
        }

        private bool TryGetHoverClickInterval(out float intervalSeconds)
        {
            intervalSeconds = 0f;
            if (!TryGetActiveContext(out InternetCafeGameContext activeContext)
                || activeContext.Research == null
                || activeContext.Research.Modifiers == null
                || !activeContext.Research.Modifiers.IsHoverClickUnlocked)
            {
                return false;
            }

            intervalSeconds = activeContext.Research.Modifiers.HoverClickIntervalSeconds;
            return intervalSeconds > 0f;
        }

        /// <summary>
        /// Tries to bind a context on demand when none is held, so click checks work even before
        /// Update has run.
        /// </summary>
        private bool TryGetActiveContext(out InternetCafeGameContext activeContext)
        {
            if (context == null)
            {
                SubscribeToGameRoot();
                BindCurrentContextOrClear();
            }

            activeContext = context;
            return activeContext != null;
        }

        /// <summary>
        /// Logs once if no CafeWorldView exists; otherwise maps the screen point to the world plane
        /// and asks CafeWorldView which rendered PC slot is there.
        /// </summary>
        private bool TryGetSlotAtScreenPosition(Vector2 screenPosition, out int slotIndex)
        {
            slotIndex = -1;
            ResolveReferences();

            if (cafeWorldView == null)
            {
                WarnOnce(ref warnedMissingCafeWorld, "CafeViewRenderTextureView requires a CafeWorldView in the scene for PC click hit testing.", this);
                return false;
            }

            if (!TryGetWorldPointAtScreenPosition(screenPosition, out Vector3 worldPoint))
            {
                return false;
            }

            return cafeWorldView.TryGetRenderedPcSlotAtWorldPoint(worldPoint, out slotIndex);
        }

        /// <summary>
        /// Turns an image point into a world point. The normalized point is scaled to the camera's
        /// texture pixels, for example (0.5, 0.25) on 1024 x 512 gives (512, 128); because the
        /// camera renders into that texture, ScreenPointToRay reads it in texture space. Fails if
        /// the ray misses the plane.
        /// </summary>
        private bool TryGetWorldPointAtScreenPosition(Vector2 screenPosition, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (sourceCamera == null || targetImage == null)
            {
                return false;
            }

            if (!TryGetNormalizedImagePoint(screenPosition, out Vector2 normalizedPoint))
            {
                return false;
            }

            // Without a runtime texture the camera's own pixel size is used, floored at 1 to avoid
            // a zero-size space.
            int textureWidth = runtimeTexture != null ? runtimeTexture.width : Mathf.Max(1, sourceCamera.pixelWidth);
            int textureHeight = runtimeTexture != null ? runtimeTexture.height : Mathf.Max(1, sourceCamera.pixelHeight);
            Vector3 cameraTexturePoint = new Vector3(
                normalizedPoint.x * textureWidth,
                normalizedPoint.y * textureHeight,
                0f);

            Ray ray = sourceCamera.ScreenPointToRay(cameraTexturePoint);
            Plane plane = new Plane(Vector3.forward, new Vector3(0f, 0f, clickWorldPlaneZ));
            if (!plane.Raycast(ray, out float enter))
            {
                return false;
            }

            worldPoint = ray.GetPoint(enter);
            return true;
        }

        /// <summary>
        /// Maps a screen point to 0..1 texture coordinates through the image's rect and uvRect.
        /// Example: xMin -200, width 400, local x 100 gives 0.75; with uvRect x 0.1 and width 0.5
        /// it becomes 0.1 + 0.375 = 0.475. Points outside the rect or outside 0..1 fail.
        /// </summary>
        public bool TryGetNormalizedImagePoint(
            Vector2 screenPosition,
            out Vector2 normalizedPoint)
        {
            normalizedPoint = Vector2.zero;
            RectTransform rectTransform = targetImage != null ? targetImage.rectTransform : null;
            if (rectTransform == null)
            {
                return false;
            }

            Camera eventCamera = GetCanvasEventCamera();
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rectTransform,
                    screenPosition,
                    eventCamera,
                    out Vector2 localPoint))
            {
                return false;
            }

            Rect rect = rectTransform.rect;
            if (Mathf.Approximately(rect.width, 0f)
                || Mathf.Approximately(rect.height, 0f)
                || localPoint.x < rect.xMin
                || localPoint.x > rect.xMax
                || localPoint.y < rect.yMin
                || localPoint.y > rect.yMax)
            {
                return false;
            }

            Vector2 displayNormalizedPoint = new Vector2(
                (localPoint.x - rect.xMin) / rect.width,
                (localPoint.y - rect.yMin) / rect.height);

            Rect uvRect = targetImage.uvRect;
            normalizedPoint = new Vector2(
                uvRect.x + (displayNormalizedPoint.x * uvRect.width),
                uvRect.y + (displayNormalizedPoint.y * uvRect.height));

            return normalizedPoint.x >= 0f
                && normalizedPoint.x <= 1f
                && normalizedPoint.y >= 0f
                && normalizedPoint.y <= 1f;
        }

        /// <summary>
        /// Screen Space Overlay canvases need a null camera for RectTransformUtility conversions;
        /// other modes use the canvas's world camera.
        /// </summary>
        private Camera GetCanvasEventCamera()
        {
            if (targetCanvas == null || targetCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return targetCanvas.worldCamera;
        }

        private void CapturePointerPosition(PointerEventData eventData)
        {
            if (eventData == null)
            {
                return;
            }

            lastPointerScreenPosition = eventData.position;
        }

        /// <summary>
        /// Reads Input.mousePosition directly and always returns true; the value also becomes the
        /// stored last pointer position.
        /// </summary>
        private bool TryGetCurrentPointerScreenPosition(out Vector2 screenPosition)
        {
            screenPosition = Input.mousePosition;
            lastPointerScreenPosition = screenPosition;
            return true;
        }

        /// <summary>
        /// Only slots that are currently clickable count as hovered, so inactive PCs get no lift or
        /// hand cursor.
        /// </summary>
        private void RefreshHoveredSlot(Vector2 screenPosition)
        {
            int nextHoveredSlotIndex = -1;
            if (TryGetSlotAtScreenPosition(screenPosition, out int slotIndex)
                && CanManualClickSlot(slotIndex))
            {
                nextHoveredSlotIndex = slotIndex;
            }

            SetHoveredSlot(nextHoveredSlotIndex);
        }

        /// <summary>
        /// A change of slot resets the hover timer to zero, so a newly hovered PC can get its first
        /// hover click on the next Update.
        /// </summary>
        private void SetHoveredSlot(int slotIndex)
        {
            if (hoveredSlotIndex == slotIndex)
            {
                return;
            }

            hoveredSlotIndex = slotIndex;
            hoverClickActive = false;
            hoverClickTimer = 0f;
            ApplyHoverFeedback();
        }

        private void ClearHoveredSlot()
        {
            if (hoveredSlotIndex < 0)
            {
                return;
            }

            hoveredSlotIndex = -1;
            ApplyHoverFeedback();
        }

        /// <summary>
        /// Passes -1 when nothing is hovered, which lowers the lifted PC and returns the cursor
        /// from the hand.
        /// </summary>
        private void ApplyHoverFeedback()
        {
            if (cafeWorldView != null)
            {
                cafeWorldView.SetRenderedPcHoverLift(hoveredSlotIndex);
            }

            InternetCafeCursorController.SetHand(hoveredSlotIndex >= 0);
        }

        private void StopHoverClick()
        {
            hoverClickActive = false;
            hoverClickTimer = 0f;
        }

        /// <summary>
        /// With a hovered slot and hover clicking unlocked, the next hover click waits one full
        /// interval; otherwise the timer is zero.
        /// </summary>
        private void DelayHoverClickIfAvailable()
        {
            hoverClickActive = false;
            if (hoveredSlotIndex >= 0 && TryGetHoverClickInterval(out float intervalSeconds))
            {
                hoverClickTimer = Mathf.Max(0.01f, intervalSeconds);
                return;
            }

            hoverClickTimer = 0f;
        }

        private void PlayManualPcFeedback(int slotIndex)
        {
            ResolveReferences();

            if (cafeWorldView != null)
            {
                cafeWorldView.TryPlayRenderedPcUseFeedback(slotIndex);
            }
        }

        /// <summary>
        /// Calls ApplyHoverFeedback even if nothing was hovered, so the lift and hand cursor are
        /// cleared whenever this view is disabled or reconfigured.
        /// </summary>
        private void ResetHoverState()
        {
            isPointerInside = false;
            isPointerDown = false;
            hoveredSlotIndex = -1;
            StopHoverClick();
            ApplyHoverFeedback();
        }

        private void ResetInteractionState()
        {
            ResetHoverState();
            isPointerDown = false;
            manualHoldActive = false;
            manualHoldTriggered = false;
            heldSlotIndex = -1;
            suppressNextPointerClick = false;
        }

        /// <summary>
        /// Only the left button starts presses or clicks; a null event counts as not primary.
        /// </summary>
        private static bool IsPrimaryPointer(PointerEventData eventData)
        {
            return eventData != null && eventData.button == PointerEventData.InputButton.Left;
        }

        /// <summary>
        /// Each flag is set on the first warning and never cleared, so each message is logged once
        /// per component instance.
        /// </summary>
        private static void WarnOnce(ref bool warned, string message, Object context)
        {
            if (warned)
            {
                return;
            }

            warned = true;
            Debug.LogWarning(message, context);
        }
    }
}
