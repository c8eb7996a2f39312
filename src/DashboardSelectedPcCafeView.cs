/*
 * Switches a dashboard monitor between a live cafe preview and a no-signal screen, and steers a
 * dedicated preview camera toward the selected PC. Refresh stores the game context and slot, and
 * RefreshNow works out whether the cafe is open and that slot holds a PC. From that answer it
 * configures the render-texture interaction view, toggles the two monitor objects (raising
 * VisibilityChanged only on a real change) and sets the focus slot. Update then eases the camera
 * each frame toward a target built from the PC's rendered world bounds. When nothing is focused,
 * the target falls back to the camera position and size captured the first time a camera was
 * available.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class DashboardSelectedPcCafeView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Cafe View monitor content shown when the cafe is open and the selected dashboard slot contains a PC.")]
        private GameObject CafeView;

        [SerializeField]
        [Tooltip("No-signal monitor content shown before the cafe opens, when no PC is selected, or when the selected slot is empty.")]
        private GameObject NoSignal;

        [Header("Focus")]
        [SerializeField]
        [Tooltip("Cafe world view used to resolve the selected PC world bounds. Auto-resolved from the scene when empty.")]
        private CafeWorldView cafeWorldView;

        [SerializeField]
        [Tooltip("Dedicated camera used only by the dashboard selected PC Cafe View preview.")]
        private Camera focusCamera;

        [SerializeField]
        [Tooltip("World-space offset applied to the PC bounds center before focusing the preview camera, authored for front-layout desks. The vertical part is mirrored for back-layout desks.")]
        private Vector2 focusOffset = new Vector2(0f, -0.45f);

        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra world-space padding around the selected PC while calculating preview zoom.")]
        private float focusPadding = 0.5f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Minimum orthographic size used by the selected PC preview camera.")]
        private float minimumOrthographicSize = 1.55f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds used to smooth the preview camera into the selected PC focus.")]
        private float focusTransitionSeconds = 0.18f;

        /// <summary>
        /// Stays null until Refresh supplies it, so any refresh before that shows NoSignal.
        /// </summary>
        private InternetCafeGameContext context;
        private int selectedSlotIndex = -1;
        /// <summary>
        /// Tracked apart from selectedSlotIndex: it is -1 whenever the preview is hidden, and
        /// SetFocusSlot compares against it to skip redundant retargeting.
        /// </summary>
        private int focusSlotIndex = -1;
        /// <summary>
        /// The camera's starting position and size, captured once and used as the target when no PC
        /// is focused.
        /// </summary>
        private Vector3 defaultCameraPosition;
        private Vector3 targetCameraPosition;
        /// <summary>
        /// Velocity state that SmoothDamp carries between frames; it is reset whenever the focus
        /// slot changes.
        /// </summary>
        private Vector3 cameraVelocity;
        private float defaultOrthographicSize;
        private float targetOrthographicSize;
        private float orthographicSizeVelocity;
        private CafeViewRenderTextureView interactionView;
        private bool hasDefaultCameraState;
        private bool warnedMissingCafeView;
        private bool warnedMissingNoSignal;
        private bool warnedMissingInteractionView;
        /// <summary>
        /// Set on quit so OnDisable does nothing during application teardown: no interaction
        /// reconfiguring, child toggling or VisibilityChanged event.
        /// </summary>
        private bool isApplicationQuitting;

        public event System.Action VisibilityChanged;

        public bool IsShowingCafeView { get; private set; }

        /// <summary>
        /// Captures the camera defaults before any refresh can set a focus target, so the fallback
        /// is the camera's authored state.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CaptureDefaultCameraState();
        }

        private void OnEnable()
        {
            ResolveReferences();
            CaptureDefaultCameraState();
            // Re-evaluates with whatever context and slot were stored last; before the first
            // Refresh that means NoSignal and the default camera target.
            RefreshNow();
        }

        private void OnDisable()
        {
            if (isApplicationQuitting)
            {
                return;
            }

            // Returns to the hidden state. SetFocusSlot(-1) only retargets the camera to its
            // default; the camera moves there once Update runs again.
            ConfigureInteraction(false, -1);
            SetShowingCafeView(false);
            SetFocusSlot(-1);
        }

        private void OnApplicationQuit()
        {
            isApplicationQuitting = true;
        }

        private void Update()
        {
            TickCameraFocus();
        }

        public void Refresh(InternetCafeGameContext runtimeContext, int slotIndex)
        {
            context = runtimeContext;
            selectedSlotIndex = slotIndex;
            RefreshNow();
        }

        /// <summary>
        /// References are resolved before ConfigureInteraction so a late-found interaction view is
        /// used, and defaults are captured before SetFocusSlot so the fallback target exists.
        /// </summary>
        public void RefreshNow()
        {
            ResolveReferences();
            CaptureDefaultCameraState();
            var shouldShowCafeView = ShouldShowCafeView();
            ConfigureInteraction(shouldShowCafeView, shouldShowCafeView ? selectedSlotIndex : -1);
            SetShowingCafeView(shouldShowCafeView);
            SetFocusSlot(shouldShowCafeView ? selectedSlotIndex : -1);
        }

        /// <summary>
        /// Returns true only when the cafe status is Open, the slot index resolves through
        /// context.Pcs, the slot is not locked by capacity and it holds a PC. Any null link in that
        /// chain gives false.
        /// </summary>
        private bool ShouldShowCafeView()
        {
            if (context == null || context.State == null || context.State.CafeStatus != CafeStatus.Open)
            {
                return false;
            }

            if (selectedSlotIndex < 0 ||
                context.Pcs == null ||
                !context.Pcs.TryGetSlot(selectedSlotIndex, out var slot) ||
                slot == null ||
                slot.IsLockedByCapacity)
            {
                return false;
            }

            return slot.HasPc;
        }

        /// <summary>
        /// Both children are set on every call, so an object toggled by hand is corrected. The
        /// event fires only when the flag changes, and since the flag starts false, a first call
        /// with false raises nothing.
        /// </summary>
        private void SetShowingCafeView(bool showCafeView)
        {
            if (CafeView == null)
            {
                WarnOnce(ref warnedMissingCafeView, "DashboardSelectedPcCafeView requires a CafeView GameObject reference.", this);
            }

            if (NoSignal == null)
            {
                WarnOnce(ref warnedMissingNoSignal, "DashboardSelectedPcCafeView requires a NoSignal GameObject reference.", this);
            }

            SetActiveIfAssigned(CafeView, showCafeView);
            SetActiveIfAssigned(NoSignal, !showCafeView);

            if (IsShowingCafeView == showCafeView)
            {
                return;
            }

            IsShowingCafeView = showCafeView;
            VisibilityChanged?.Invoke();
        }

        /// <summary>
        /// Zeroing the velocities makes the camera start its move to a new PC from rest rather than
        /// carry momentum from the previous target.
        /// </summary>
        private void SetFocusSlot(int slotIndex)
        {
            if (focusSlotIndex == slotIndex)
            {
                return;
            }

            focusSlotIndex = slotIndex;
            cameraVelocity = Vector3.zero;
            orthographicSizeVelocity = 0f;
            UpdateCameraTarget();
        }

        /// <summary>
        /// The target is recomputed every frame so the camera follows bounds that move. Outside
        /// play mode, or with a zero transition time, the camera snaps. Unscaled delta time keeps
        /// the easing running while Time.timeScale is 0. Size is eased only for orthographic
        /// cameras.
        /// </summary>
        private void TickCameraFocus()
        {
            if (focusCamera == null)
            {
                return;
            }

            UpdateCameraTarget();
            if (focusTransitionSeconds <= 0f || !Application.isPlaying)
            {
                ApplyCameraState(targetCameraPosition, targetOrthographicSize);
                return;
            }

            var cameraTransform = focusCamera.transform;
            var deltaTime = Time.unscaledDeltaTime;
            cameraTransform.position = Vector3.SmoothDamp(
                cameraTransform.position,
                targetCameraPosition,
                ref cameraVelocity,
                focusTransitionSeconds,
                Mathf.Infinity,
                deltaTime);

            if (focusCamera.orthographic)
            {
                focusCamera.orthographicSize = Mathf.SmoothDamp(
                    focusCamera.orthographicSize,
                    targetOrthographicSize,
                    ref orthographicSizeVelocity,
                    focusTransitionSeconds,
                    Mathf.Infinity,
                    deltaTime);
            }
        }

        /// <summary>
        /// Example: bounds extents (2, 1), aspect 1.78. halfWidth = 2 / 1.78 ≈ 1.12, so the
        /// required half height is max(1, 1.12) + 0.5 ≈ 1.62, which beats the 1.55 minimum.
        /// Dividing by aspect turns the horizontal extent into the orthographic size needed to fit
        /// it.
        /// </summary>
        private void UpdateCameraTarget()
        {
            if (focusCamera == null)
            {
                return;
            }

            // Covers a camera assigned after Awake and OnEnable had no camera to capture.
            if (!hasDefaultCameraState)
            {
                CaptureDefaultCameraState();
            }

            if (focusSlotIndex < 0 ||
                cafeWorldView == null ||
                !cafeWorldView.TryGetRenderedPcWorldBounds(focusSlotIndex, out var bounds))
            {
                targetCameraPosition = defaultCameraPosition;
                targetOrthographicSize = defaultOrthographicSize;
                return;
            }

            // Back-layout desks flip only the vertical offset, so the default -0.45 becomes +0.45.
            var verticalOffset = cafeWorldView.IsRenderedPcBackLayout(focusSlotIndex)
                ? -focusOffset.y
                : focusOffset.y;
            var focusCenter = bounds.center + new Vector3(focusOffset.x, verticalOffset, 0f);
            // Z is kept from the default so the camera keeps its depth relative to the scene.
            targetCameraPosition = new Vector3(
                focusCenter.x,
                focusCenter.y,
                defaultCameraPosition.z);

            // Clamped so a zero or negative aspect cannot divide by zero or flip the sign.
            var aspect = Mathf.Max(0.01f, focusCamera.aspect);
            var halfWidth = bounds.extents.x / aspect;
            var requiredHalfHeight = Mathf.Max(bounds.extents.y, halfWidth) + focusPadding;
            targetOrthographicSize = Mathf.Max(minimumOrthographicSize, requiredHalfHeight);
        }

        private void ApplyCameraState(Vector3 position, float orthographicSize)
        {
            if (focusCamera == null)
            {
                return;
            }

            focusCamera.transform.position = position;
            if (focusCamera.orthographic)
            {
                focusCamera.orthographicSize = orthographicSize;
            }
        }

        /// <summary>
        /// Each reference is looked up only while it is still null. The child search includes
        /// inactive objects because CafeView's children may be inactive while NoSignal is shown.
        /// </summary>
        private void ResolveReferences()
        {
            if (cafeWorldView == null)
            {
                cafeWorldView = FindFirstObjectByType<CafeWorldView>();
            }

            if (interactionView == null && CafeView != null)
            {
                interactionView = CafeView.GetComponent<CafeViewRenderTextureView>();
                if (interactionView == null)
                {
                    interactionView = CafeView.GetComponentInChildren<CafeViewRenderTextureView>(true);
                }
            }
        }

        /// <summary>
        /// The missing-view warning is raised only when interaction is being enabled, so hiding the
        /// preview without an interaction view stays silent.
        /// </summary>
        private void ConfigureInteraction(bool enabled, int slotIndex)
        {
            if (interactionView == null)
            {
                if (enabled)
                {
                    WarnOnce(ref warnedMissingInteractionView,
                        "DashboardSelectedPcCafeView requires a CafeViewRenderTextureView under its CafeView root for PC interaction.",
                        this);
                }
                return;
            }

            interactionView.ConfigureInteraction(enabled, slotIndex);
        }

        /// <summary>
        /// Runs at most once after a camera exists. Later calls return early because the camera may
        /// already have been moved toward a PC.
        /// </summary>
        private void CaptureDefaultCameraState()
        {
            if (hasDefaultCameraState || focusCamera == null)
            {
                return;
            }

            defaultCameraPosition = focusCamera.transform.position;
            defaultOrthographicSize = focusCamera.orthographicSize;
            targetCameraPosition = defaultCameraPosition;
            targetOrthographicSize = defaultOrthographicSize;
            hasDefaultCameraState = true;
        }

        private static void SetActiveIfAssigned(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// The flag is passed by ref so each missing reference logs a single warning for the
        /// component's lifetime.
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
