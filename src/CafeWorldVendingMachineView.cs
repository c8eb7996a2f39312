/*
 * Keeps the machine sprite's visibility in step with canteen ownership and plays its glint
 * animation. The component follows the game root singleton: it subscribes to the root's context
 * events, binds to the current context and, while enabled, listens to canteen events on that
 * context. Every bind and every canteen change or purchase refreshes ownership, which enables or
 * disables the renderer, and an effect start for a product this machine serves requests a glint.
 * Update steps through the glint frames on scaled time, then ShowIdle restores the idle sprite and
 * draws a new random rest. Other code reads the camera and customer markers, angles and key
 * through the properties.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // Vending-machine corner on the world map: a SpriteRenderer with an optional
    // sparkling glint that plays between random rests. Shown only while a canteen
    // machine is owned. The optional stage camera mount gives a fixed
    // machine-front camera.
    // The optional Customer Spot is where a customer on a Canteen trip stands to
    // "use a machine" (actor position, in front of the machine).
    [DisallowMultipleComponent]
    public sealed class CafeWorldVendingMachineView : MonoBehaviour
    {
        [Header("Visual")]
        [SerializeField, Tooltip("Machine renderer. Defaults to the SpriteRenderer on this GameObject.")]
        private SpriteRenderer machineRenderer;
        [SerializeField, Tooltip("Sprite shown between glints. Use a full animation cell so the glint frames line up pixel for pixel.")]
        private Sprite idleSprite;
        [SerializeField, Tooltip("Glint frames played in order, then the idle sprite returns.")]
        private Sprite[] glintFrames = Array.Empty<Sprite>();
        [SerializeField, Min(1f), Tooltip("Glint playback speed in frames per second.")]
        private float glintFramesPerSecond = 10f;
        [SerializeField, Tooltip("Play the frames every few seconds while idle. Off = only when a customer uses this machine.")]
        private bool glintWhileIdle = true;
        [SerializeField, Tooltip("Random rest time range in seconds between two glints (scaled time).")]
        private Vector2 glintRestSeconds = new Vector2(3f, 6f);
        [SerializeField, Tooltip("Sorting role offset added to the CafeWorldView depth order of the machine's base (0 = furniture, same as tables).")]
        private int sortingRoleOffset;
        [SerializeField, Tooltip("Child marker where a customer on a Canteen trip stands to use the machine (actor position, in front of the machine). Without it customers stay seated.")]
        private Transform customerSpot;
        [SerializeField, Tooltip("Optional child marker in the free strip in front of the machine. Customers on a room route walk here first, then step to the Customer Spot, and leave the same way.")]
        private Transform customerQueue;

        [Header("Canteen Trips")]
        [SerializeField, Tooltip("Canteen machine this world machine stands for (CanteenBalance machine key, e.g. Drinks, Snacks, Coffee, HotFood). Empty = the hall vending corner: shown while any machine is owned and serves every machine.")]
        private string machineKey = string.Empty;

        [Header("Stage Camera")]
        [SerializeField, Tooltip("Camera mount: a child at the machine front, at eye height. Its height above the machine's base becomes the stage camera height.")]
        private Transform cameraPoint;
        [SerializeField, Range(-60f, 60f), Tooltip("Stage camera yaw in degrees. 0 looks straight into the room; positive turns right.")]
        private float cameraYawDegrees = 28f;
        [SerializeField, Range(0f, 60f), Tooltip("Stage camera downward tilt in degrees.")]
        private float cameraPitchDegrees = 18f;

        private int glintFrameIndex = -1;
        private float glintTimer;
        private bool glintRequested;
        private InternetCafeGameRoot subscribedGameRoot;
        private InternetCafeGameContext context;
        private IDisposable canteenChangedSubscription;
        private IDisposable machinePurchasedSubscription;
        private IDisposable effectStartedSubscription;
        public Transform CameraPoint => cameraPoint;
        public Transform CustomerSpot => customerSpot;
        public Transform CustomerQueue => customerQueue;
        public string MachineKey => machineKey ?? string.Empty;
        public bool HasMachineKey => !string.IsNullOrEmpty(machineKey);
        public bool IsGlintRequested => glintRequested;
        public SpriteRenderer MachineRenderer => machineRenderer;
        public float CameraYawDegrees => cameraYawDegrees;
        public float CameraPitchDegrees => cameraPitchDegrees;
        /// <summary>
        /// This also needs the component to be active and enabled, while SetShown only toggles the
        /// renderer.
        /// </summary>
        public bool IsShown => isActiveAndEnabled && machineRenderer != null && machineRenderer.enabled;

        public void SetShown(bool shown)
        {
            if (machineRenderer != null && machineRenderer.enabled != shown) machineRenderer.enabled = shown;
        }

        public void PlayGlint()
        {
            if (glintFrames == null || glintFrames.Length == 0) return;
            // Index -1 with a zero timer makes the next Update show frame 0 at once; a glint
            // already playing restarts from the first frame. The request keeps Update stepping
            // even with glintWhileIdle off, until ShowIdle clears it.
            glintFrameIndex = -1;
            glintTimer = 0f;
            glintRequested = true;
        }

        public bool ServesProduct(string productKey)
        {
            // A machine without a key serves every product; otherwise the product must be found
            // and its machine key must match exactly, case included.
            if (!HasMachineKey) return true;
            return CanteenBalance.TryGetProduct(productKey, out CanteenProductDefinition product)
                && string.Equals(product.MachineKey, machineKey, StringComparison.Ordinal);
        }

        public bool IsOwnedIn(CanteenService canteen)
        {
            if (canteen == null) return false;
            if (!HasMachineKey) return canteen.IsAnyMachineOwned;
            return canteen.IsMachineOwned(machineKey);
        }

        private void Awake()
        {
            ResolveRenderer();
            // The machine stays hidden until an ownership refresh shows it.
            SetShown(false);
        }

        private void OnEnable()
        {
            ApplyWorldSortingOrder();
            ShowIdle();
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        private void Start()
        {
            // Start repeats the calls from OnEnable so a game root that appears after OnEnable is
            // still picked up; SubscribeToGameRoot returns early for the same root, so handlers
            // are not added twice.
            SubscribeToGameRoot();
            BindCurrentContextOrClear();
        }

        private void OnDisable()
        {
            UnsubscribeFromGameRoot();
            // Binding null disposes the canteen subscriptions and, since IsOwnedIn(null) is false,
            // hides the renderer.
            BindContext(null);
        }

        private void Update()
        {
            if (machineRenderer == null || !machineRenderer.enabled || glintFrames == null || glintFrames.Length == 0) return;
            // With glintWhileIdle off, frames only advance after PlayGlint.
            if (!glintWhileIdle && !glintRequested) return;

            glintTimer -= UnityEngine.Time.deltaTime;
            // The timer counts down either the rest between glints or the current frame's time.
            if (glintTimer > 0f) return;

            glintFrameIndex++;
            // Past the last frame, ShowIdle restores the idle sprite, clears the request and
            // starts a new rest.
            if (glintFrameIndex >= glintFrames.Length)
            {
                ShowIdle();
                return;
            }
            // A null frame keeps the previous sprite but still takes one frame's time.
            if (glintFrames[glintFrameIndex] != null) machineRenderer.sprite = glintFrames[glintFrameIndex];
            // Adding rather than setting carries the overshoot: at 10 frames per second each frame
            // lasts 0.1 s, so a timer at -0.03 shows the next frame after 0.07 s.
            glintTimer += 1f / Mathf.Max(1f, glintFramesPerSecond);
            // After a long frame the timer is clamped to zero, so the next Update advances one
            // frame instead of several at once.
            if (glintTimer < 0f) glintTimer = 0f;
        }

        private void ResolveRenderer()
        {
            if (machineRenderer == null) machineRenderer = GetComponent<SpriteRenderer>();
        }

        private void SubscribeToGameRoot()
        {
            // With no instance the target is null, which drops any earlier root's handlers below.
            InternetCafeGameRoot gameRootReference = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            if (subscribedGameRoot == gameRootReference) return;

            UnsubscribeFromGameRoot();
            subscribedGameRoot = gameRootReference;

            if (subscribedGameRoot == null) return;
            subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
        }

        private void UnsubscribeFromGameRoot()
        {
            if (subscribedGameRoot == null) return;

            subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            subscribedGameRoot = null;
        }

        private void BindCurrentContextOrClear()
        {
            // A root without a context clears the binding and hides the machine.
            BindContext(subscribedGameRoot != null && subscribedGameRoot.HasContext ? subscribedGameRoot.Context : null);
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        private void HandleNewGameWaitingForCafeName()
        {
            BindContext(null);
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            // Switching contexts disposes the old context's subscriptions before storing the new
            // one.
            if (context != runtimeContext)
            {
                DisposeSubscriptions();
                context = runtimeContext;
            }

            // The three subscriptions are created and disposed together, so one null check stands
            // for all; a context bound while the component is inactive gets none.
            if (isActiveAndEnabled && context != null && context.Events != null && canteenChangedSubscription == null)
            {
                canteenChangedSubscription = context.Events.Subscribe<CanteenChanged>(_ => RefreshOwnership());
                machinePurchasedSubscription = context.Events.Subscribe<CanteenMachinePurchased>(_ => RefreshOwnership());
                effectStartedSubscription = context.Events.Subscribe<CanteenEffectStarted>(HandleEffectStarted);
            }

            // Ownership is refreshed on every bind, including a repeat bind of the same context.
            RefreshOwnership();
        }

        private void DisposeSubscriptions()
        {
            canteenChangedSubscription?.Dispose();
            canteenChangedSubscription = null;
            machinePurchasedSubscription?.Dispose();
            machinePurchasedSubscription = null;
            effectStartedSubscription?.Dispose();
            effectStartedSubscription = null;
        }

        private void HandleEffectStarted(CanteenEffectStarted effectStarted)
        {
            if (ServesProduct(effectStarted.ProductKey)) PlayGlint();
        }

        private void RefreshOwnership()
        {
            SetShown(IsOwnedIn(context != null ? context.Canteen : null));
        }

        private void ShowIdle()
        {
            glintFrameIndex = -1;
            glintRequested = false;
            // With the default range the next glint starts 3 to 6 seconds later.
            glintTimer = UnityEngine.Random.Range(glintRestSeconds.x, glintRestSeconds.y);
            if (machineRenderer != null && idleSprite != null) machineRenderer.sprite = idleSprite;
        }

        private void ApplyWorldSortingOrder()
        {
            if (machineRenderer == null) return;
            // Outside a CafeWorldView the renderer keeps its existing sorting order.
            CafeWorldView worldView = GetComponentInParent<CafeWorldView>();
            if (worldView == null) return;

            Bounds bounds = machineRenderer.bounds;
            // The bottom-centre of the sprite bounds anchors the depth order at the machine's
            // base; it is computed only in OnEnable, so moving the machine later leaves the order
            // unchanged.
            Vector3 anchor = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            machineRenderer.sortingOrder = worldView.GetWorldSortingOrder(anchor, sortingRoleOffset);
        }
    }
}
