using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Franchise globe: a RawImage showing the software-rasterised globe of markets and the call
    /// booth, with hover readouts, drag to turn and snap zoom. Market state comes from the game's
    /// Franchise world through the binder.
    /// </summary>
    [RequireComponent(typeof(RawImage))]
    public sealed class FranchiseGlobeView : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IInitializePotentialDragHandler, IDragHandler, IPointerMoveHandler, IPointerExitHandler, IScrollHandler
    {
        /// <summary>Length of the launch choreography, in seconds.</summary>
        public const double RevealEndSeconds = 2.7;
        /// <summary>Two clicks this close together are one double click.</summary>
        public const double DoubleClickMs = 500.0;
        /// <summary>Pick result for the call booth.</summary>
        public const int CallMarker = -9;

        [SerializeField, Min(2), Tooltip("Canvas units per globe texel. 8 = 4 screen pixels at 1080p and 8 at 2160p (canvas reference 3840x2160), so every texel is a whole number of pixels.")]
        private int texelCanvasUnits = 8;
        [SerializeField, Tooltip("Globe buffer size (texels) used while the RawImage has no size yet.")]
        private Vector2Int fallbackBufferSize = new Vector2Int(232, 188);
        [SerializeField, Tooltip("RawImage that shows the globe. Leave empty to use the RawImage on this GameObject.")]
        private RawImage targetImage;
        [SerializeField, Tooltip("Follow the game's Franchise world service. Turn off when the frame is driven from code (previews, tests).")]
        private bool bindToGameWorld = true;
        [SerializeField, Tooltip("Sparse drifting clouds over the globe (the mockup's Extras toggle).")]
        private bool extras = true;
        [SerializeField, Tooltip("Faint twinkling stars in space. Off = the approved mockup v4 look (it never showed its stars).")]
        private bool stars;
        [SerializeField, Range(15, 120), Tooltip("Highest globe redraw rate (frames per second).")]
        private int maxFramesPerSecond = 60;

        private FranchiseGlobeGeometry geometry;
        private FranchiseGlobeRenderer globeRenderer;
        private FranchiseGlobeCamera globeCamera;
        private FranchiseGlobeEffects effects;
        private FranchiseGlobeBinder binder;
        private FranchiseGlobeFrame frame;
        private Texture2D texture;
        private RectTransform rectTransform;
        private InternetCafeGameRoot subscribedGameRoot;
        private InternetCafeGameContext context;
        private double visibleTexelsX;
        private double visibleTexelsY;
        private bool sizeDirty = true;
        private double lastRenderMs = double.NegativeInfinity;
        private double lastUpdateMs = double.NaN;
        private double revealSeconds = -1.0;             // >=0 while the launch choreography plays
        private int selected = -1;
        private int[] pulseScratch;                      // holds binder.GetAffected's list
        private int hover = -1;
        private bool pointerDown;
        private Vector2 dragStartLocal;
        private double dragYaw0;
        private double dragTilt0;
        private double dragMoved;
        private double lastClickMs = double.NegativeInfinity;
        private int lastClickPick = -1;

        // ---- events (the view fires; the screen owns the rest) -------------------------

        public event Action<int> MarketClicked;
        public event Action<int> MarketDoubleClicked;
        public event Action CallClicked;
        public event Action<int> FlagshipSiteClicked;
        public event Action<int> HoverChanged;
        /// <summary>Fired once when the launch choreography ends.</summary>
        public event Action RevealFinished;
        /// <summary>Fired when the binder reports that the away replay has finished.</summary>
        public event Action AwayReplayFinished;
        /// <summary>Fired when the renderer reports that the Market Finale has ended.</summary>
        public event Action FinaleFinished;

        /// <summary>The frame the view draws — stage, pulse markets, effect clock.</summary>
        public FranchiseGlobeFrame Frame { get { return frame; } }
        public FranchiseGlobeCamera GlobeCamera { get { return globeCamera; } }
        public FranchiseGlobeEffects Effects { get { return effects; } }
        public FranchiseGlobeRenderer GlobeRenderer { get { return globeRenderer; } }
        public FranchiseGlobeBinder Binder { get { return binder; } }
        public int SelectedMarket { get { return selected; } }
        public int HoveredMarket { get { return hover; } }
        public bool IsRevealing { get { return revealSeconds >= 0.0; } }
        public bool IsAwayReplaying { get { return binder != null && binder.AwayReplayActive; } }
        /// <summary>True while the Market Finale runs; presses on the globe are ignored then.</summary>
        public bool IsFinaleRunning { get { return effects != null && effects.FinaleRunning; } }
        public int Zoom { get { return globeCamera != null ? globeCamera.Zoom : 0; } }
        /// <summary>The unscaled clock the effects use, in ms.</summary>
        public double NowMs { get { return Time.unscaledTimeAsDouble * 1000.0; } }
        /// <summary>Where the pointer last moved over the globe, in this RectTransform's local space
        /// (the screen reads a held still pointer between moves without cursor APIs).</summary>
        public Vector2 PointerLocalPosition { get; private set; }
        /// <summary>Detail clouds on/off (the mockup's Extras checkbox). Re-renders only.</summary>
        public bool Extras
        {
            get { return extras; }
            set { extras = value; }
        }
        /// <summary>Space field on/off — visually identical in the approved mockup, so new surfaces
        /// default off to match it.</summary>
        public bool Stars
        {
            get { return stars; }
            set { stars = value; }
        }

        /// <summary>
        /// Creation also runs from OnEnable and AttachGameWorld; EnsureCreated makes repeated calls
        /// return early.
        /// </summary>
        private void Awake()
        {
            EnsureCreated();
        }

        /// <summary>
        /// Clears both clocks so the first LateUpdate after enabling renders at once with a zero
        /// step, instead of one long step covering the disabled time.
        /// </summary>
        private void OnEnable()
        {
            if (!EnsureCreated()) return;
            sizeDirty = true;
            lastRenderMs = double.NegativeInfinity;
            lastUpdateMs = double.NaN;
            globeCamera.LastInputMs = NowMs;
            binder.RequestResync();
            if (bindToGameWorld) BindToCurrentRuntime();
        }

        private void Start()
        {
            // Second bind attempt, made after every object's Awake and OnEnable have run. Bind
            // returns early when neither the context nor the attachment has changed.
            if (bindToGameWorld && geometry != null) BindToCurrentRuntime();
        }

        private void OnDisable()
        {
            UnsubscribeFromRuntimeRoot();
            // Clearing context means the next OnEnable's Bind sees a change and attaches again.
            if (binder != null && context != null) binder.Detach();
            context = null;
            pointerDown = false;
            if (globeCamera != null) globeCamera.EndDrag();
        }

        private void OnDestroy()
        {
            UnsubscribeFromRuntimeRoot();
            if (binder != null) binder.Dispose();
            if (texture != null)
            {
                Destroy(texture);
                texture = null;
            }
        }

        private void OnValidate()
        {
            texelCanvasUnits = Mathf.Max(2, texelCanvasUnits);
            fallbackBufferSize = new Vector2Int(Mathf.Max(16, fallbackBufferSize.x), Mathf.Max(16, fallbackBufferSize.y));
        }

        private void OnRectTransformDimensionsChange()
        {
            sizeDirty = true;
        }

        /// <summary>
        /// Idempotent: geometry is the "created" flag. When no shared geometry exists, the
        /// component disables itself and every caller that checks the result bails out.
        /// </summary>
        private bool EnsureCreated()
        {
            if (geometry != null) return true;
            geometry = FranchiseGlobeGeometry.Shared;
            if (geometry == null)
            {
                enabled = false;
                return false;
            }
            if (targetImage == null) targetImage = GetComponent<RawImage>();
            rectTransform = transform as RectTransform;
            frame = new FranchiseGlobeFrame();
            globeCamera = new FranchiseGlobeCamera();
            effects = new FranchiseGlobeEffects(geometry);
            binder = new FranchiseGlobeBinder(effects, globeCamera);
            binder.AwayReplayFinished += HandleAwayReplayFinished;
            // Sized to the market count so GetAffected can list every market without allocating.
            pulseScratch = new int[geometry.Markets.Length];
            globeRenderer = new FranchiseGlobeRenderer(geometry, fallbackBufferSize.x, fallbackBufferSize.y);
            // Starts at the fallback size; ApplySize resizes once the RectTransform has a usable
            // size.
            globeCamera.Configure(globeRenderer.Width, globeRenderer.Height);
            globeCamera.SnapZoom();
            return true;
        }

        private void BindToCurrentRuntime()
        {
            SubscribeToRuntimeRoot();
            InternetCafeGameContext runtimeContext;
            if (InternetCafeGameRoot.HasInstance
                && InternetCafeGameRoot.Instance.HasContext
                && InternetCafeGameRoot.TryGetContext(out runtimeContext))
                Bind(runtimeContext);
            else
                Bind(null);
        }

        private void SubscribeToRuntimeRoot()
        {
            InternetCafeGameRoot currentRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            if (subscribedGameRoot == currentRoot) return;
            UnsubscribeFromRuntimeRoot();
            subscribedGameRoot = currentRoot;
            if (subscribedGameRoot != null)
                subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
        }

        private void UnsubscribeFromRuntimeRoot()
        {
            if (subscribedGameRoot != null)
                subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            subscribedGameRoot = null;
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            Bind(runtimeContext);
        }

        private void Bind(InternetCafeGameContext runtimeContext)
        {
            // Skips only when nothing would change: same context, and either no context or still
            // attached. A same, non-null context whose binder was detached is attached again.
            if (context == runtimeContext && (context == null || binder.IsAttached)) return;
            context = runtimeContext;
            if (context == null || context.FranchiseWorld == null)
            {
                binder.Detach();
                return;
            }
            binder.Attach(context.FranchiseWorld.Sim, context.Events, () => NowMs);
        }

        /// <summary>
        /// Turns on following the game world and rebinds this GlobeView to the currently loaded one.
        /// Safe to call multiple times.
        /// </summary>
        public void AttachGameWorld()
        {
            if (!EnsureCreated()) return;
            bindToGameWorld = true;
            // Detaching and clearing context forces Bind to reattach even when the loaded context
            // is the same object.
            binder.Detach();
            context = null;
            if (isActiveAndEnabled)
                BindToCurrentRuntime();
        }

        private void LateUpdate()
        {
            if (geometry == null) return;
            double now = NowMs;
            double updateDt = double.IsNaN(lastUpdateMs) ? 0.0 : (now - lastUpdateMs) / 1000.0;
            lastUpdateMs = now;
            if (revealSeconds >= 0.0)
            {
                // Each update advances the launch clock by 0 to 0.25 s. A 2 s hitch therefore
                // moves it only 0.25 s, and a clock that runs backwards does not rewind it.
                revealSeconds += Math.Min(0.25, Math.Max(0.0, updateDt));
                if (revealSeconds > RevealEndSeconds)
                {
                    // Reset before raising the event so RevealFinished fires once, and a handler
                    // may call PlayReveal to restart.
                    revealSeconds = -1.0;
                    if (RevealFinished != null) RevealFinished();
                }
            }
            // Rate gate with 0.5 ms slack, so a frame arriving slightly early is not skipped. At
            // 60 fps the gap must be at least 1000/60 - 0.5 ≈ 16.17 ms. Rates below 15 are raised
            // to 15.
            if (now - lastRenderMs < 1000.0 / Mathf.Max(15, maxFramesPerSecond) - 0.5) return;
            if (sizeDirty) ApplySize();
            // Step is zero on the first render after enabling and capped at 0.1 s, so a stall does
            // not fling the camera.
            double frameDt = double.IsInfinity(lastRenderMs) ? 0.0 : Math.Min(0.1, (now - lastRenderMs) / 1000.0);
            lastRenderMs = now;
            RenderNow(now, frameDt);
        }

        /// <summary>Steps the camera/effects and renders one frame with an explicit clock and step.</summary>
        private void RenderNow(double now, double dt)
        {
            if (binder.IsAttached)
                binder.Update(frame, now);
            frame.Selected = selected;
            frame.Hover = hover;
            frame.Extras = extras;
            frame.Stars = stars;
            frame.RevealSeconds = revealSeconds;
            // The camera steps before Render so the frame shows this step's pose.
            globeCamera.Step(dt, now, effects);
            globeRenderer.Render(frame, globeCamera, effects, now);
            // Checked after Render, which is where the finale's end is detected.
            if (globeRenderer.ConsumeFinaleEnded())
            {
                if (FinaleFinished != null) FinaleFinished();
            }
            // No texture exists before the first ApplySize; until then frames render but are not
            // shown.
            if (texture != null)
            {
                // One uint per RGBA32 texel; Pixels must hold exactly width*height entries for
                // CopyFrom.
                texture.GetPixelData<uint>(0).CopyFrom(globeRenderer.Pixels);
                texture.Apply(false);
            }
        }

        private void ApplySize()
        {
            sizeDirty = false;
            Rect rect = rectTransform != null ? rectTransform.rect : new Rect();
            int texelCanvas = Mathf.Max(2, texelCanvasUnits);
            int width = fallbackBufferSize.x;
            int height = fallbackBufferSize.y;
            visibleTexelsX = width;
            visibleTexelsY = height;
            // Rects smaller than 16 texels on either side (128 canvas units at the default 8) keep
            // the fallback buffer.
            if (rect.width >= texelCanvas * 16 && rect.height >= texelCanvas * 16)
            {
                visibleTexelsX = rect.width / texelCanvas;
                visibleTexelsY = rect.height / texelCanvas;
                // Rounds up so a partial last texel gets a column. Example: 1860 / 8 = 232.5
                // visible, so the buffer is 233 wide. The 0.0001 stops float noise such as
                // 232.00001 from adding a column.
                width = (int)Math.Ceiling(visibleTexelsX - 0.0001);
                height = (int)Math.Ceiling(visibleTexelsY - 0.0001);
            }
            // The texture is only recreated when the buffer size changes, or when it does not
            // exist yet.
            if (texture == null || globeRenderer.Width != width || globeRenderer.Height != height)
            {
                globeRenderer.Resize(width, height);
                globeCamera.Configure(width, height);
                if (texture != null) Destroy(texture);
                texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "FranchiseGlobe",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
            }
            if (targetImage != null)
            {
                targetImage.texture = texture;
                // Shows only the visible part of the buffer. For 232.5 of 233 texels, uvWidth ≈
                // 0.99785.
                double uvWidth = visibleTexelsX / width;
                double uvHeight = visibleTexelsY / height;
                // Negative height flips V so buffer row 0, the top row of the globe, appears at
                // the top of the image.
                targetImage.uvRect = new Rect(0f, (float)uvHeight, (float)uvWidth, (float)-uvHeight);
            }
        }

        /// <summary>
        /// Selects a market and (when face is true) turns the camera to it.
        /// </summary>
        public void SelectMarket(int market, bool face = true)
        {
            selected = market;
            if (geometry == null) return;
            if (face && market >= 0 && market < geometry.Markets.Length)
                FaceMarket(market);
        }

        /// <summary>Turns the camera to face a market's centre.</summary>
        public void FaceMarket(int market)
        {
            if (globeCamera != null && market >= 0 && market < geometry.Markets.Length)
                globeCamera.Face(geometry.Markets[market].Latitude, geometry.Markets[market].Longitude);
        }

        /// <summary>
        /// Turns the camera to face a map region's centre.
        /// </summary>
        public void FaceRegion(int region)
        {
            // Only regions 0 to 3 are accepted.
            if (globeCamera != null && region >= 0 && region < 4)
                globeCamera.Face(FranchiseGlobeGeometry.RegionCentreLatitude[region],
                    FranchiseGlobeGeometry.RegionCentreLongitude[region]);
        }

        /// <summary>Turn to a latitude/longitude (preview tool).</summary>
        public void FaceLatLon(double latitude, double longitude, bool slow = false)
        {
            if (globeCamera != null) globeCamera.Face(latitude, longitude, slow);
        }

        /// <summary>Snap to a zoom level (0 world, 1 region).</summary>
        public void SetZoom(int zoom)
        {
            if (globeCamera != null) globeCamera.SetZoom(zoom);
        }

        /// <summary>Zoom to the region view.</summary>
        public void ZoomIn() { SetZoom(1); }

        public void ZoomOut() { SetZoom(0); }

        /// <summary>Show the given markets with their pulse rings (idempotent — safe to call each refresh).</summary>
        public void SetPulse(int[] markets, int count)
        {
            if (frame != null) frame.SetPulse(markets, count);
        }

        /// <summary>Recomputes a project's action footprint from the live sim and pulses exactly those
        /// markets.</summary>
        public void SetPulse(FranchiseWorldActionKind kind, int target)
        {
            if (binder == null) return;
            // pulseScratch is reused; only its first count entries are valid.
            int count = binder.GetAffected(kind, target, pulseScratch);
            frame.SetPulse(pulseScratch, count);
        }

        public void ClearPulse()
        {
            if (frame != null) frame.SetPulse(null, 0);
        }

        /// <summary>Starts (or restarts) the launch choreography.</summary>
        public void PlayReveal()
        {
            revealSeconds = 0.0;
        }

        /// <summary>
        /// Replays an away result from its before state to its after state, starting now.
        /// </summary>
        public void PlayAwayReplay(FranchiseWorldAwayResult result)
        {
            if (result != null && binder != null) binder.StartAwayReplay(result.Before, result.After, NowMs);
        }

        /// <summary>Starts the Market Finale 300ms from now, from the camera's current heading in degrees.</summary>
        public void PlayFinale()
        {
            if (effects == null) return;
            // Yaw is in radians; the finale takes degrees with the opposite sign.
            effects.StartFinale(NowMs + 300.0, -globeCamera.Yaw / (Math.PI / 180.0));
        }

        /// <summary>Stops the launch/finale/away timelines without moving the camera.</summary>
        public void StopMoments()
        {
            revealSeconds = -1.0;
            if (effects != null) effects.StopFinale();
            if (binder != null) binder.StopAwayReplay();
        }

        /// <summary>Region-wave milestone motion.</summary>
        public void PlayRegionWave(int region)
        {
            if (binder != null) binder.PlayRegionWave(region, NowMs);
        }

        /// <summary>Call-milestone motion: blinks the call booth's dot.</summary>
        public void PlayMilestoneBlink()
        {
            if (effects != null) effects.Blink(NowMs);
        }

        /// <summary>
        /// Externally marks user input (keys, UI hotkeys). Pointer input over the view already does this.
        /// </summary>
        public void NotifyUserInput()
        {
            if (globeCamera != null) globeCamera.LastInputMs = NowMs;
        }

        /// <summary>Asks the binder to refresh from the world on its next update.</summary>
        public void Resync()
        {
            if (binder != null) binder.RequestResync();
        }

        /// <summary>True while the market's squeeze is recent.</summary>
        public bool IsSqueezeRecent(int market)
        {
            return effects != null && effects.IsSqueezeRecent(market, NowMs);
        }

        /// <summary>The call booth's position in this RectTransform's local space (callout anchor).</summary>
        public bool TryGetCallCanvasPosition(out Vector2 localPosition)
        {
            localPosition = new Vector2();
            int x, y;
            if (globeRenderer == null || !globeRenderer.TryGetCallTexel(out x, out y)) return false;
            // +0.5 anchors the callout to the texel's centre rather than its corner.
            localPosition = TexelToLocal(x + 0.5, y + 0.5);
            return true;
        }

        /// <summary>A market's projected centre in this RectTransform's local space (callout anchor) —
        /// false when it can't be projected.</summary>
        public bool TryGetMarketCanvasPosition(int market, out Vector2 localPosition)
        {
            localPosition = new Vector2();
            double screenX, screenY;
            if (globeRenderer == null || market < 0
                || market >= geometry.Markets.Length
                || !globeRenderer.TryProject(geometry.Markets[market].Centre, out screenX, out screenY)) return false;
            // Truncates to the texel the market was drawn in, then takes that texel's centre, so
            // the anchor matches the drawn pixel.
            localPosition = TexelToLocal((int)screenX + 0.5, (int)screenY + 0.5);
            return true;
        }

        /// <summary>Globe-buffer texel in this RectTransform's local space.</summary>
        public Vector2 TexelToLocal(double x, double y)
        {
            if (globeRenderer == null) return new Vector2();
            Rect rect = rectTransform.rect;
            double width = visibleTexelsX > 0.0 ? visibleTexelsX : globeRenderer.Width;
            double height = visibleTexelsY > 0.0 ? visibleTexelsY : globeRenderer.Height;
            // Buffer y grows downward and local y upward, hence the measurement from yMax.
            return new Vector2((float)(rect.xMin + x / width * rect.width),
                (float)(rect.yMax - y / height * rect.height));
        }

        private bool TryGetLocal(PointerEventData eventData, out Vector2 local)
        {
            if (geometry == null)
            {
                local = new Vector2();
                return false;
            }
            // Prefers the press camera during a press; otherwise uses the enter camera, which is
            // null for a Screen Space Overlay canvas.
            Camera cam = eventData.pressEventCamera != null ? eventData.pressEventCamera : eventData.enterEventCamera;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, cam, out local);
        }

        /// <summary>Local point → globe-buffer texel using the visible texel area of the RectTransform.</summary>
        private bool LocalToTexel(Vector2 local, out int x, out int y)
        {
            Rect rect = rectTransform.rect;
            x = -1;
            y = -1;
            // A zero-size rect has no texel mapping; reports a miss with x and y at -1.
            if (rect.width <= 0f || rect.height <= 0f) return false;
            double width = visibleTexelsX > 0.0 ? visibleTexelsX : globeRenderer.Width;
            double height = visibleTexelsY > 0.0 ? visibleTexelsY : globeRenderer.Height;
            x = (int)Math.Floor((local.x - rect.xMin) / rect.width * width);
            y = (int)Math.Floor((rect.yMax - local.y) / rect.height * height);
            // Points past the buffer edge count as misses.
            return x >= 0 && y >= 0 && x < globeRenderer.Width && y < globeRenderer.Height;
        }

        /// <summary>Local-space delta converted to mockup-scale pixels (3 per globe texel).</summary>
        private double LocalToMockupPixels(float localDelta)
        {
            // Example at 8 canvas units per texel: 16 local units = 2 texels = 6 mockup pixels.
            return localDelta / Mathf.Max(2, texelCanvasUnits) * 3.0;
        }

        /// <summary>
        /// Topmost pick: the call booth wins; otherwise the market (and whether a flagship site was hit).
        /// </summary>
        private int Pick(Vector2 local, out bool onCall, out bool isSite)
        {
            onCall = false;
            isSite = false;
            int texelX, texelY;
            if (!LocalToTexel(local, out texelX, out texelY)) return -1;
            // The call booth is tested first so it wins over any market drawn under it.
            if (globeRenderer.IsOnCall(texelX, texelY))
            {
                onCall = true;
                return CallMarker;
            }
            return globeRenderer.MarketAt(texelX, texelY, out isSite);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Any press counts as input, including presses ignored during the finale or from other
            // buttons.
            NotifyUserInput();
            if (eventData.button != PointerEventData.InputButton.Left || IsFinaleRunning) return;
            Vector2 local;
            if (!TryGetLocal(eventData, out local)) return;
            pointerDown = true;
            dragStartLocal = local;
            dragYaw0 = globeCamera.Yaw;
            dragTilt0 = globeCamera.Tilt;
            dragMoved = 0.0;
            globeCamera.BeginDrag();
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // The mockup's drag threshold is 5 screen pixels; below it a press is a (double) click.
            eventData.useDragThreshold = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            Vector2 local;
            if (!pointerDown || !TryGetLocal(eventData, out local)) return;
            NotifyUserInput();
            // Offsets are measured from the press point, not the previous event, and applied to
            // the yaw and tilt captured at press time.
            double deltaPixelsX = LocalToMockupPixels(local.x - dragStartLocal.x);
            // Negated because local y points up.
            double deltaPixelsY = -LocalToMockupPixels(local.y - dragStartLocal.y);
            // Keeps the largest excursion, so dragging away and back still counts as a drag.
            dragMoved = Math.Max(dragMoved, Math.Abs(deltaPixelsX) + Math.Abs(deltaPixelsY));
            // The globe turns only once movement exceeds 4 mockup pixels; hover is cleared while
            // it turns.
            if (dragMoved > 4.0)
            {
                globeCamera.DragTo(dragYaw0, dragTilt0, deltaPixelsX, deltaPixelsY);
                SetHover(-1);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!pointerDown) return;
            pointerDown = false;
            globeCamera.EndDrag();
            // Presses that moved 5 mockup pixels or more end as drags and fire no click.
            if (dragMoved >= 5.0) return;
            Vector2 local;
            if (!TryGetLocal(eventData, out local)) return;
            double now = NowMs;
            bool onCall, isSite;
            int pick = Pick(local, out onCall, out isSite);
            // Two clicks within 500ms = double click, unless the earlier one hit the call booth.
            bool isDouble = now - lastClickMs < DoubleClickMs && lastClickPick != CallMarker;
            // After a double click the timer resets, so a third quick click starts a new pair
            // instead of firing another double.
            lastClickMs = isDouble ? double.NegativeInfinity : now;
            // Recorded for misses too (-1).
            lastClickPick = pick;
            if (onCall)
            {
                if (CallClicked != null) CallClicked();
                return;
            }
            if (pick < 0) return;
            // Order for a site hit: FlagshipSiteClicked, then MarketClicked, then
            // MarketDoubleClicked if it was a double.
            if (isSite && FlagshipSiteClicked != null) FlagshipSiteClicked(pick);
            if (MarketClicked != null) MarketClicked(pick);
            if (isDouble && MarketDoubleClicked != null) MarketDoubleClicked(pick);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            Vector2 local;
            if (!TryGetLocal(eventData, out local)) return;
            // Stored before the drag check so the position stays current during drags.
            PointerLocalPosition = local;
            // Hover is frozen while the globe is being turned.
            if (pointerDown && dragMoved > 4.0) return;
            bool onCall, isSite;
            // No hover during the launch choreography.
            SetHover(IsRevealing ? -1 : Pick(local, out onCall, out isSite));
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetHover(-1);
        }

        public void OnScroll(PointerEventData eventData)
        {
            NotifyUserInput();
            // Only the sign matters: one event means one zoom step, whatever its size.
            if (eventData.scrollDelta.y > 0f) ZoomIn();
            else if (eventData.scrollDelta.y < 0f) ZoomOut();
        }

        private void SetHover(int market)
        {
            // HoverChanged fires only on change.
            if (market == hover) return;
            hover = market;
            if (HoverChanged != null) HoverChanged(market);
        }

        private void HandleAwayReplayFinished()
        {
            if (AwayReplayFinished != null) AwayReplayFinished();
        }
    }
}
